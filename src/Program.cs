/*
 * Entry point of the setup program. It first installs crash handlers, then lets an optional
 * leading "--hub" argument set the hub address. It then checks for the test, screenshot and pack
 * modes, each of which returns an exit code without showing the installer. Otherwise it sets DPI
 * awareness, requires the hub login gate to pass, and runs the setup form.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

static class Program {
 /// <summary>
 /// When set, ShowCrash hands the crash text here instead of showing a dialog, and the three-dialog
 /// cap is skipped.
 /// </summary>
 internal static Action<string> CrashHook;
 /// <summary>
 /// Counts crash dialogs; it is incremented atomically so that crashes on several threads still
 /// show at most three.
 /// </summary>
 static int crashShown;
 // DPI: PMv2 ก่อน
 [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError=true)]
 static extern bool SetProcessDpiAwarenessContext(IntPtr v);
 [System.Runtime.InteropServices.DllImport("user32.dll")]
 static extern bool SetProcessDPIAware();
 internal static void InstallGuards(){
  try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); } catch { }
  Application.ThreadException += (s,e)=>ShowCrash(e.Exception);
  AppDomain.CurrentDomain.UnhandledException += (s,e)=>ShowCrash(e.ExceptionObject as Exception);
 }
 internal static void ShowCrash(Exception ex){
  try {
   string text=Core.CrashText(ex);
   // The log is written before the hook or dialog, so every crash is recorded even once the dialog
   // cap is reached.
   try { File.AppendAllText(Path.Combine(Path.GetTempPath(),"LazyTrader_setup_error.log"),DateTime.Now.ToString("s")+" "+(ex==null?"":ex.ToString())+Environment.NewLine,new UTF8Encoding(false)); } catch { }
   // hook สำหรับ selftest; แสดง error ไม่เกิน 3 ครั้ง
   var h=CrashHook; if(h!=null){ h(text); return; }
   if(Interlocked.Increment(ref crashShown)>3) return;
   MessageBox.Show(text,"LazyTrader ตัวติดตั้ง",MessageBoxButtons.OK,MessageBoxIcon.Warning);
  } catch { }
 }

 [STAThread]
 static int Main(string[] args){
  InstallGuards();
  if(args.Length>=2 && args[0]=="--hub"){
   // Removes the two hub arguments so the later mode checks find their flag at index 0, and
   // trailing slashes are trimmed from the address.
   Hub.Base=args[1].TrimEnd('/'); var rest=new string[args.Length-2];
   Array.Copy(args,2,rest,0,rest.Length); args=rest;
  }
  if(args.Length==2 && args[0]=="--selftest") return Tests.Run(args[1]);
  if(args.Length>=2 && args[0]=="--shots") return SetupForm.Shots(args[1], args.Length>2?args[2]:null);
  // build ชุดติดตั้ง แล้วเขียนผลลง packed.txt
  if(args.Length==3 && args[0]=="--pack"){ int p=Core.Pack(args[1],args[2]); File.WriteAllText(Path.Combine(args[2],"packed.txt"), p.ToString()); if(p<=0) return 1; return 0; }
  // เตรียม payload + ตรวจ manifest → ไฟล์ผล (fail-safe เขียน ERROR)
  if(args.Length==3 && args[0]=="--selftest-payload"){
   try {
    string man=Core.PayloadManifest();
    string how=Core.EnsurePayload(args[1]);
    var bad=Core.VerifyKit(args[1],man,true);
    // Exits with 1 when any file fails verification.
    File.WriteAllText(args[2], how+" | files "+Core.ManifestFiles(man).Count+" | bad "+bad.Count+((bad.Count>0)?" "+string.Join(",",bad.ToArray()):""), new UTF8Encoding(true)); return bad.Count==0?0:1;
   } catch(Exception e){ File.WriteAllText(args[2],"ERROR "+e.Message, new UTF8Encoding(true)); return 2; }
  }
  // -4 requests per-monitor v2 awareness; the older call is used only if this one throws.
  try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { try { SetProcessDPIAware(); } catch { } }
  Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
  // login ผ่าน = ยืนยันสิทธิ์ แล้วเปิดตัวติดตั้ง
  if(!Hub.Gate(Path.Combine(SetupForm.Home,"setup.ini"),delegate(){ using(var h=new HubLoginForm(Path.Combine(SetupForm.Home,"setup.ini"))){ Application.Run(h); return h.Proceed; }})) return 0;
  Application.Run(new SetupForm(args.Length==2 && args[0]=="--only" ? " -Only "+args[1] : ""));
  return 0;
 }
}
