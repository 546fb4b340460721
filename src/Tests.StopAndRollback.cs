/*
 * Exercises the installer's stop, close and rollback behaviour end to end. Reflection first checks
 * that the Core helpers exist; then real process trees, an off-screen SetupForm and a generated
 * PowerShell script drive the stop button, the install confirmation and the window close. Private
 * members are reached through CoreCall, GetFormField, SetFld and Call, and SetupForm.AskHook is
 * swapped for a delegate that records each question and answers it, with the old hook put back in
 * a finally block. The rollback test builds a throwaway temp tree, registry key and scheduled
 * task, lets a fake install change them, stops it with Yes, and compares every artefact with its
 * saved original. The closing helpers build dashboard log text and classify DashCheck results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;

internal static partial class Tests
{
 /// <summary>
 /// Runs in a fixed order: it checks the pure helpers first, then KillTree on its own, then one
 /// SetupForm that is reused for the stop, confirm and close scenarios. That form's state, such as
 /// page, running, job and cur, carries from one scenario to the next.
 /// </summary>
 static void RunInstallStopAndCloseTests()
 {
  // ---- Stop/Rollback/Safety ----
  Check("q115 fallback 'WebRequest อัตโนมัติไม่ผ่าน' = แดงจริง (ไม่ใช่เหลืองรออัปเดต)",
    Core.IsRealFail("MT5 3 | Client | ERROR | ตั้ง WebRequest อัตโนมัติไม่ผ่าน: เปิด MT5 ตัวแรก > Tools > Options"));
  // Both Instance and Static flags are passed so the nested type and the methods below are found
  // whatever their modifiers. The pt found here is reused later to create job objects.
  Type pt = typeof(Core).GetNestedType("ProcJob", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
  Check("q115 Core.ProcJob (Job Object) + Descendants + KillTree + IsProtected exist",
    pt != null && typeof(Core).GetMethod("KillTree", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null
    && typeof(Core).GetMethod("Descendants", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null
    && typeof(Core).GetMethod("IsProtected", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null);
  // Any exception from a missing method or a non-bool result leaves prot false, so the check fails
  // instead of aborting the whole run.
  bool prot = false; try {
   // Four names must be reported as protected, including forms with and without the .exe suffix.
   // The two ordinary process names must not be, so a guard that protects everything fails too.
   prot = (bool)CoreCall("IsProtected", "TeamViewer.exe") && (bool)CoreCall("IsProtected", "TeamViewer_Service") && (bool)CoreCall("IsProtected", "mstsc.exe") && (bool)CoreCall("IsProtected", "hermes") && !(bool)CoreCall("IsProtected", "powershell.exe") && !(bool)CoreCall("IsProtected", "terminal64.exe");
  } catch { }
  Check("q115 KillTree never kills TeamViewer/mstsc/hermes (IsProtected)", prot);

  // confirm dialog text (must show port / count / family / steps BEFORE install)
  string ask = null;
  // Called with port 3, count 11, family "B" and two steps. The check below expects the port to
  // appear zero-padded, so 3 must render as "03".
  try { ask = (string)CoreCall("ConfirmText", 3, 11, "B", new List<string[]> { new string[] { "ติดตั้ง MT5", "install_mt5.ps1", "" }, new string[] { "ใส่ EA", "install_ea.ps1", "" } }); } catch { }
  Check("q115 ConfirmText = เลขพอร์ต 03 + จำนวน MT5 11 + ตระกูล B + ขั้นตอน + ยืนยัน/ย้อนกลับ",
    ask != null && ask.Contains("ยืนยันเริ่มติดตั้ง") && ask.Contains("03") && ask.Contains("จำนวน MT5: 11") && ask.Contains("ตระกูล EA: B")
    && ask.Contains("ติดตั้ง MT5") && ask.Contains("ย้อนกลับ"));

  // ---- KillTree test rig (helper powershell that launches a child that outlives it) ----
  Process t1 = StartTree();
  // Children are gathered before the kill so TreeGone and KillAll can still track them after the
  // parent is gone.
  List<int> kids1 = WaitForChildren(t1.Id);
  // A kill count of at least 2 is required, which means the parent plus at least one child. A
  // value of -1 means the call threw.
  int killed = -1; try { killed = (int)CoreCall("KillTree", t1.Id); } catch { }
  bool killDt = TreeGone(t1.Id, kids1, 3000);
  // Cleanup runs whatever the outcome, so stray sleeping processes do not outlive the test.
  KillAll(t1.Id, kids1);
  string nameKt = "q115 KillTree kills powershell + child it launched < 3s (kids " + kids1.Count
   + ", killed " + killed + ")";
  Check(nameKt, kids1.Count >= 1 && killed >= 2 && killDt);

  // ---- page-1 'กำลังติดตั้ง' page: visible button that works + inside the page ----
  var f = new SetupForm("");
  // The form is disposed in the outer finally even if any check throws.
  try
  {
   // Placed far off-screen but still shown, because a child control's Visible only reports true
   // once its parent chain is visible, and the checks below depend on that.
   f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-4000, -4000);
   f.ShowInTaskbar = false;
   f.Show(); Application.DoEvents();
   Panel[] pages = GetFormField(f, "pages") as Panel[];
   Button bStop = GetFormField(f, "bStop") as Button;
   Button bNext = GetFormField(f, "bNext") as Button;
   Label stepLbl = GetFormField(f, "stepLbl") as Label;
   // The running flag is forced on before switching to page index 3, as it would be during an
   // install.
   SetFld(f, "running", true);
   Call(f, "ShowPage", 3); Application.DoEvents();
   // The Bottom and Right bounds against the page's ClientSize confirm the button sits inside page
   // 3 and is not clipped.
   Check("q115 page 'กำลังติดตั้ง' has visible button 'หยุดติดตั้ง' inside page",
     bStop != null && pages != null && bStop.Parent == pages[3] && bStop.Visible && bStop.Enabled
     && bStop.Text == "หยุดติดตั้ง" && bStop.Bottom <= pages[3].ClientSize.Height && bStop.Right <= pages[3].ClientSize.Width);

   // fake in-flight job: a child that would outlive the installer if not killed
   object job = pt != null ? System.Activator.CreateInstance(pt, true) : null;
   Process cur = StartTree();
   // Registers the test process with the job object injected below, so the form's stop path has a
   // real job and current process to act on.
   if (job != null) pt.GetMethod("Add", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(job, new object[] { cur });
   List<int> killList = WaitForChildren(cur.Id);
   SetFld(f, "job", job); SetFld(f, "cur", cur);
   bool dt = false;
   // stop asks first; answer Yes
   Func<string, bool> qh1 = SetupForm.AskHook;
   SetupForm.AskHook = delegate(string m) { return true; };
   // If the button field is missing, StopInstall is invoked directly so the kill path is still
   // exercised.
   try { if (bStop != null) bStop.PerformClick(); else Call(f, "StopInstall");
     Application.DoEvents(); dt = TreeGone(cur.Id, killList, 3000); } catch { }
   finally { SetupForm.AskHook = qh1; }
   KillAll(cur.Id, killList); Application.DoEvents();
   Check("q115 click หยุดติดตั้ง -> script + child gone < 3s (kids " + killList.Count + ")", killList.Count >= 1 && dt);
   Check("q115 after stop: 'หยุดแล้ว — กดติดตั้งใหม่ได้' + running false + stop hidden + ปุ่ม ติดตั้งใหม่",
     stepLbl != null && stepLbl.Text.Contains("หยุดแล้ว — กดติดตั้งใหม่ได้") && !(bool)GetFormField(f, "running")
     && bStop != null && !bStop.Visible && bNext != null && bNext.Visible && bNext.Text == "ติดตั้งใหม่");

   // ---- Install on page 5: the confirm summary comes FIRST (No = nothing starts) ----
   string asked = null;
   // The hook answers No and records the prompt, so the test can prove the summary is shown and
   // that declining starts nothing.
   Func<string, bool> qh; qh = SetupForm.AskHook;
   SetupForm.AskHook = delegate(string m) { asked = m; return false; };
   // Both boxes are null-checked, so a renamed field makes only the check below fail rather than
   // throw here.
   TextBox cuBox = GetFormField(f, "urlBox") as TextBox; TextBox ccBox = GetFormField(f, "codeBox") as TextBox;
   if (cuBox != null) cuBox.Text = "https://script.google.com/macros/s/AKfycbTEST123/exec";
   if (ccBox != null) ccBox.Text = "abc";
   // The password box and pwOkFor are given the same text before Next is pressed on page 5.
   try
   {
    ((TextBox)GetFormField(f, "dpwBox")).Text = "1234"; SetFld(f, "pwOkFor", "1234");
    Call(f, "ShowPage", 5); Application.DoEvents();
    Call(f, "Next"); Application.DoEvents();
   }
   finally { SetupForm.AskHook = qh; }
   // Declining must leave the form on page 5 with running still false.
   Check("q115 Install (Password page) asks confirm summary first; No = stays, not running",
     asked != null && asked.Contains("ยืนยันเริ่มติดตั้ง") && asked.Contains("จำนวน MT5") && asked.Contains("ตระกูล EA")
     && (int)GetFormField(f, "page") == 5 && !(bool)GetFormField(f, "running"));

   // ---- X guard: X while installing must ask; Yes kills everything and closes, No keeps going ----
   Process t2 = StartTree();
   // Uses a fresh job and process tree because the earlier tree has already been killed.
   object job2 = pt != null ? System.Activator.CreateInstance(pt, true) : null;
   if (job2 != null) pt.GetMethod("Add", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(job2, new object[] { t2 });
   List<int> kids2 = WaitForChildren(t2.Id);
   SetFld(f, "job", job2); SetFld(f, "cur", t2); SetFld(f, "running", true);
   Call(f, "ShowPage", 3);
   string xAsked = null; SetupForm.AskHook = delegate(string m) { xAsked = m; return false; };
   // Close raises the closing path while running is true. Answering No must keep the form shown
   // and undisposed, and keep the script process alive.
   try { f.Close(); Application.DoEvents(); } finally { SetupForm.AskHook = qh; }
   bool xKept = !f.IsDisposed && f.Visible && !t2.HasExited;
   Check("q115 X while installing asks 'ต้องการยกเลิกการติดตั้งใช่ไหม'; No = window stays, script keeps running",
     xAsked != null && xAsked.StartsWith("ต้องการยกเลิกการติดตั้งใช่ไหม") && xKept);
   SetupForm.AskHook = delegate(string m) { return true; };
   bool dt2 = false;
   // The second Close answers Yes. The tree must be gone within the 3000 ms given to TreeGone
   // before the window is accepted as closed.
   try { f.Close(); Application.DoEvents(); dt2 = TreeGone(t2.Id, kids2, 3000); } finally { SetupForm.AskHook = qh; }
   KillAll(t2.Id, kids2);
   // Either disposed or hidden counts as closed.
   Check("q115 X + Yes = kill script + child < 3s then window closes (no orphan) (kids " + kids2.Count + ")",
     kids2.Count >= 1 && dt2 && (f.IsDisposed || !f.Visible));
  }
  finally { if (f != null) f.Dispose(); }
 }

 // ================= Rollback evidence tests =================
 static bool TaskExists(string name)
 {
  // Any launch failure counts as the task not existing.
  try
  {
   // schtasks /Query exits with code 0 only when the named task is found.
   ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", "/Query /TN \"" + name + "\"");
   psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
   // Both redirected streams are read to the end before waiting, so the child is not left blocked
   // on a full pipe. The wait is capped at 15 s.
   using (Process p = Process.Start(psi)) { p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd(); p.WaitForExit(15000); return p.ExitCode == 0; }
  }
  catch { return false; }
 }
 /// <summary>
 /// Compares a file on disk with expected bytes. A missing or unreadable file, or a different
 /// length, returns false before any byte is compared.
 /// </summary>
 static bool SameBytes(string f, byte[] b)
 {
  try { byte[] a = File.ReadAllBytes(f); if (a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }
  catch { return false; }
 }
 /// <summary>
 /// Mirrors a real interrupted install inside a temp folder: a generated script makes changes, the
 /// stop is declined and then confirmed, and every change must be undone.
 /// </summary>
 static void RunRollbackTests()
 {
  // Only the presence of the three fields is checked here; their values are not read.
  Check("q115r Core.Rollback + RollbackSafe + CancelAsk/RollbackBusy/RollbackDone exist",
    typeof(Core).GetMethod("Rollback", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null
    && typeof(Core).GetMethod("RollbackSafe", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null
    && typeof(Core).GetField("CancelAsk", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null
    && typeof(Core).GetField("RollbackBusy", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null
    && typeof(Core).GetField("RollbackDone", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null);

  // ---- safety guard (pure, no FS) ----
  bool safety = false; string prof;
  // Any exception leaves safety false.
  try
  {
   prof = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
   // Each protected system or user location must be refused. Only the one install-style folder at
   // the end may be accepted, so a guard that refuses everything also fails.
   safety = !(bool)CoreCall("RollbackSafe", "C:\\")
    && !(bool)CoreCall("RollbackSafe", prof)
    && !(bool)CoreCall("RollbackSafe", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))
    && !(bool)CoreCall("RollbackSafe", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))
    && !(bool)CoreCall("RollbackSafe", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MetaQuotes\\Terminal"))
    && !(bool)CoreCall("RollbackSafe", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
    && !(bool)CoreCall("RollbackSafe", "C:\\Windows\\System32")
    && (bool)CoreCall("RollbackSafe", "C:\\LazyTrader\\MetaTrader 5 01");
  }
  catch { }
  Check("q115r RollbackSafe refuses drive root / profile / Desktop / AppData / MetaQuotes\\Terminal / Program Files / Windows", safety);

  // ---- mid-install: a fake install ps1 that DOES a bit of work then waits ----
  string root = Path.Combine(Path.GetTempPath(), "lt_q115r_" + Guid.NewGuid().ToString("N"));
  // The GUID-named root keeps parallel or repeated runs apart. The process id in the task name
  // does the same for the scheduled task.
  string scripts = Path.Combine(root, "scripts"); string data = Path.Combine(root, "box");
  string termRoot = Path.Combine(root, "Terminal");
  string tName = "LazyTrader_Q115R_" + Process.GetCurrentProcess().Id;
  string regKey = "Software\\LazyTrader_Q115R_Test";
  Process t3 = null; List<int> kids3 = new List<int>();
  try
  {
   Directory.CreateDirectory(scripts); Directory.CreateDirectory(data);
   // The fake script dot-sources lib.ps1 from its own folder, so the embedded copy must sit beside
   // it in scripts.
   using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("scripts/lib.ps1"))
   using (FileStream o = File.Create(Path.Combine(scripts, "lib.ps1"))) s.CopyTo(o);
   // pre-existing files (must be restored byte-identical)
   string prePath = Path.Combine(data, "pre.ini");
   // Eight fixed bytes that the rollback must restore exactly.
   byte[] pre = new byte[] { 0xFF, 0xFE, 0x41, 0x00, 0x0D, 0x00, 0x0A, 0x00 };
   File.WriteAllBytes(prePath, pre);
   string cfgDir = Path.Combine(data, "dd\\config");
   string cfgFile = Path.Combine(cfgDir, "common.ini");
   Directory.CreateDirectory(cfgDir);
   byte[] cfgPre = Encoding.Unicode.GetBytes("[Common]\r\nLogin=1\r\n");
   File.WriteAllBytes(cfgFile, cfgPre);
   // This file is never touched by the script. Its survival proves the rollback removes only
   // journaled items.
   string keepFile = Path.Combine(data, "dd\\keep_user.txt"); File.WriteAllText(keepFile, "user");
   string oldMt = Path.Combine(termRoot, "OLDHASH"); Directory.CreateDirectory(oldMt);
   // An existing terminal data folder whose origin points elsewhere. It must survive, unlike the
   // NEWHASH folder the script creates.
   File.WriteAllText(Path.Combine(oldMt, "origin.txt"), Path.Combine(data, "old"), Encoding.Unicode);
   using (RegistryKey k = Registry.CurrentUser.CreateSubKey(regKey)) { k.SetValue("pre", "keep"); }  // pre-existing value
   string mtDir = Path.Combine(data, "LT\\MetaTrader 5 01");
   string hashDir = Path.Combine(termRoot, "NEWHASH");
   string lnkPath = Path.Combine(data, "Desktop\\MT5 1.lnk");
   string journal = Path.Combine(root, "ยกเลิก\\journal.txt");
   // Before each change the script calls a J-* function from lib.ps1. It then starts a hidden
   // sleeping powershell child, prints Q115R_READY and sleeps, so the stop happens mid-install
   // with a live tree.
   string ps = ". (Join-Path $PSScriptRoot 'lib.ps1')\r\n"
    + "J-Path " + QuotePsString(mtDir) + "; J-Mt5 " + QuotePsString(mtDir) + "\r\n"
    + "New-Item -ItemType Directory -Force " + QuotePsString(mtDir) + " | Out-Null; Set-Content -LiteralPath " + QuotePsString(mtDir + "\\terminal64.exe") + " 'x'\r\n"
    + "New-Item -ItemType Directory -Force " + QuotePsString(hashDir) + " | Out-Null; [IO.File]::WriteAllText(" + QuotePsString(hashDir + "\\origin.txt") + ", " + QuotePsString(mtDir) + ", [Text.Encoding]::Unicode)\r\n"
    + "J-Path " + QuotePsString(prePath) + "; [IO.File]::WriteAllText(" + QuotePsString(prePath) + ", 'changed')\r\n"
    + "J-Dir " + QuotePsString(cfgDir) + "; [IO.File]::WriteAllText(" + QuotePsString(cfgFile) + ", 'changed'); Set-Content -LiteralPath " + QuotePsString(cfgDir + "\\servers.dat") + " 'new'\r\n"
    + "J-Path " + QuotePsString(lnkPath) + "; New-Item -ItemType Directory -Force " + QuotePsString(Path.GetDirectoryName(lnkPath)) + " | Out-Null; Set-Content -LiteralPath " + QuotePsString(lnkPath) + " 'lnk'\r\n"
    + "J-Task " + QuotePsString(tName) + "; Register-ScheduledTask -TaskName " + QuotePsString(tName) + " -Action (New-ScheduledTaskAction -Execute 'cmd.exe' -Argument '/c exit') -Trigger (New-ScheduledTaskTrigger -Once -At (Get-Date).AddYears(1)) -Force | Out-Null\r\n"
    + "J-Reg 'HKCU:\\" + regKey + "' 'LazyTrader_Bridge'; New-ItemProperty -Path 'HKCU:\\" + regKey + "' -Name 'LazyTrader_Bridge' -Value 'x' -PropertyType String -Force | Out-Null\r\n"
    + "J-Reg 'HKCU:\\" + regKey + "' 'pre'; Set-ItemProperty -Path 'HKCU:\\" + regKey + "' -Name 'pre' -Value 'changed'\r\n"
    + "Start-Process powershell -ArgumentList '-NoProfile -Command Start-Sleep 120' -WindowStyle Hidden\r\n"
    + "'Q115R_READY'\r\nStart-Sleep 120\r\n'Q115R_END'\r\n";
   string fake = Path.Combine(scripts, "fake_install.ps1");
   // Written with a BOM so Windows PowerShell reads any non-ASCII path text in it as UTF-8.
   File.WriteAllText(fake, ps, new UTF8Encoding(true));

   using (var f = new SetupForm(""))
   {
    f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-4000, -4000);
    f.ShowInTaskbar = false; f.Show(); Application.DoEvents();
    Type pt = typeof(Core).GetNestedType("ProcJob", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
    Button bStop = GetFormField(f, "bStop") as Button;
    Label stepLbl = GetFormField(f, "stepLbl") as Label;
    // A fresh job object is injected so that processes started by RunPs can be killed as one tree.
    SetFld(f, "job", pt != null ? System.Activator.CreateInstance(pt, true) : null);
    SetFld(f, "journal", journal);
    SetFld(f, "termRootOv", termRoot);   // fail-safe: never the real Program Files
    SetFld(f, "scripts", scripts);
    // Page 3 with running set to true is the state the stop button acts on.
    SetFld(f, "running", true); Call(f, "ShowPage", 3); Application.DoEvents();
    // run the fake install on a background thread
    bool ready = false;
    // The callback runs on the worker thread. It only sets a flag, which the UI loop polls.
    Action<string> cb = delegate(string l) { if (l.Contains("Q115R_READY")) ready = true; };
    // RunPs blocks until the script ends, so it runs on a background thread that will not keep the
    // test process alive.
    Thread th = new Thread(delegate() { try { Call(f, "RunPs", fake, "", cb); } catch { } });
    th.IsBackground = true; th.Start();
    // Polls for up to 900 × 100 ms, which is 90 s, pumping messages so the form stays responsive.
    for (int i = 0; i < 900 && !ready; i++) { Thread.Sleep(100); Application.DoEvents(); }
    // The current process is read from the form only after READY, when the script and its child
    // are both running.
    t3 = GetFormField(f, "cur") as Process; if (t3 != null) kids3 = WaitForChildren(t3.Id);
    // Every artefact must exist and pre.ini must differ before the rollback can be judged.
    bool changed = ready && Directory.Exists(mtDir) && File.Exists(lnkPath) && TaskExists(tName)
     && File.Exists(journal) && !SameBytes(prePath, pre);
    string nameMid = "q115r mid-install: fake step created MT5 folder + shortcut + task + journal (ready " + ready
     + ", kids " + kids3.Count + ", inst " + Directory.Exists(mtDir) + ", lnk " + File.Exists(lnkPath) + ", task " + TaskExists(tName) + ", journal " + File.Exists(journal) + ", preChanged " + !SameBytes(prePath, pre) + ")";
    Check(nameMid, changed && kids3.Count >= 1);

    // ---- stop while installing asks first; decline = nothing removed ----
    string askLive = null;
    Func<string, bool> qh2 = SetupForm.AskHook;
    // Declining must leave running true, the script alive and the created folder in place.
    SetupForm.AskHook = delegate(string m) { askLive = m; return false; };
    try { if (bStop != null) bStop.PerformClick(); Application.DoEvents(); } finally { SetupForm.AskHook = qh2; }
    Check("q115r หยุดติดตั้ง asks 'ต้องการยกเลิกการติดตั้งใช่ไหม'; No = keeps installing, nothing removed",
      askLive != null && askLive.StartsWith("ต้องการยกเลิกการติดตั้งใช่ไหม") && (bool)GetFormField(f, "running") && t3 != null && !t3.HasExited && Directory.Exists(mtDir));

    // ---- Yes: full stop + rollback; check tree gone < 3s and every artefact removed/restored ----
    List<string> seen = new List<string>();
    SetupForm.AskHook = delegate(string m) { return true; };
    // Samples the step label every 20 ms and records each distinct text seen during the stop.
    System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer(); watch.Interval = 20;
    watch.Tick += delegate { if (stepLbl != null) { string x = stepLbl.Text; if (!seen.Contains(x)) seen.Add(x); } };
    watch.Start();
    bool treeGone = false;
    try
    {
     // The Yes path is expected to kill the tree and run the rollback.
     if (bStop != null) bStop.PerformClick();
     Application.DoEvents();
     treeGone = t3 != null && TreeGone(t3.Id, kids3, 3000);
    }
    finally { SetupForm.AskHook = qh2; watch.Stop(); }
    Check("q115r Yes = script + child killed < 3s (kids " + kids3.Count + ")", treeGone);

    // MT5 dir gone (its top new dir LT removed), new hash dir gone, shortcut gone, new config file gone
    Check("q115r rollback: created MT5 folder (top new dir) + new data dir + shortcut + new config file removed",
      !Directory.Exists(Path.Combine(data, "LT")) && !Directory.Exists(hashDir) && !File.Exists(lnkPath) && !File.Exists(Path.Combine(cfgDir, "servers.dat")));
    // pre-existing originals restored BYTE-IDENTICAL; user file + old MT5 untouched
    Check("q115r rollback: pre-existing files byte-identical (pre.ini UTF-16 + config\\common.ini) ; user file + old MT5 data dir untouched",
      SameBytes(prePath, pre) && SameBytes(cfgFile, cfgPre) && File.Exists(keepFile) && File.Exists(Path.Combine(oldMt, "origin.txt")));
    // Bridge must be absent and pre back to "keep". A missing key fails the check.
    bool regOk = false; using (RegistryKey k = Registry.CurrentUser.OpenSubKey(regKey))
    { regOk = k != null && k.GetValue("LazyTrader_Bridge") == null && (k.GetValue("pre") as string) == "keep"; }
    Check("q115r rollback: scheduled task removed + HKCU Run-style value removed + pre-existing value restored", !TaskExists(tName) && regOk);
    // The rollback log is expected beside the journal file.
    string rbLog = Path.Combine(Path.GetDirectoryName(journal), "rollback_log.txt");
    string rbLogText = File.Exists(rbLog) ? File.ReadAllText(rbLog, Encoding.UTF8) : "";
    // The first progress message must come before the last completion message in the log box,
    // proving the order.
    Check("q115r progress 'กำลังลบข้อมูลที่ติดตั้งไป...' then 'ยกเลิกเรียบร้อย' + rollback_log.txt",
      (GetFormField(f, "logBox") as TextBox).Text.IndexOf("กำลังลบข้อมูลที่ติดตั้งไป") >= 0
      && (GetFormField(f, "logBox") as TextBox).Text.IndexOf("กำลังลบข้อมูลที่ติดตั้งไป") < (GetFormField(f, "logBox") as TextBox).Text.LastIndexOf("ยกเลิกเรียบร้อย")
      && stepLbl != null && stepLbl.Text.Contains("ยกเลิกเรียบร้อย") && rbLogText.Contains("ยกเลิกเรียบร้อย") && rbLogText.Contains("ลบ") && rbLogText.Contains("คืน"));
    // Gives the worker up to 5 s to return after its script was killed.
    th.Join(5000);
   }
  }
  catch (Exception ex) { Check("q115r crashed: " + (ex.InnerException ?? ex).Message, false); }
  finally
  {
   // Cleanup in finally runs even after a crash, so no processes, task, registry key or temp files
   // are left behind.
   if (t3 != null) KillAll(t3.Id, kids3);
   if (TaskExists(tName)) { try { Process.Start(new ProcessStartInfo("schtasks.exe", "/Delete /TN \"" + tName + "\" /F") { UseShellExecute = false, CreateNoWindow = true }).WaitForExit(15000); } catch { } }
   // With the second argument false, a missing key does not throw.
   try { Registry.CurrentUser.DeleteSubKeyTree(regKey, false); } catch { }
   try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch { }
  }
 }

 // ================= Dashboard heartbeat test helpers =================
 // raw dashboard rows = "KK\tB\tT\tSYM (TF)\tlevel\r\n"
 static string BuildDashboardLog(params string[] keys)
 {
  // Each level becomes one row. The seconds digit cycles k % 10, so rows 1 to 10 get 20:15:00.100
  // to 20:15:09.100 and the 11th wraps back to 20:15:00.100.
  StringBuilder sb = new StringBuilder(); int k = 0;
  foreach (string lv in keys)
   sb.Append("KK\t0\t20:15:0" + (k++ % 10) + ".100\tLT_T001_Testing (XAUUSDm,H1)\t" + lv + "\r\n");
  return sb.ToString();
 }
 /// <summary>
 /// Each entry is read as a status in t[0] and a text in t[1].
 /// </summary>
 static List<string[]> RunDashCheck(string ea, string term) { return (List<string[]>)CoreCall("DashCheck", ea, term); }
 /// <summary>
 /// A null result returns false, so no bad entry is found.
 /// </summary>
 static bool HasBadEntry(List<string[]> r, string must) { if (r == null) return false; foreach (string[] t in r) if (t[0] == "bad" && t[1].Contains(must)) return true; return false; }
 /// <summary>
 /// A null result counts as bad, so a failed call cannot pass as clean.
 /// </summary>
 static bool AnyBad(List<string[]> r) { if (r == null) return true; foreach (string[] t in r) if (t[0] == "bad") return true; return false; }
 /// <summary>
 /// True only when some "good" entry mentions "hb". A null result returns false.
 /// </summary>
 static bool HeartbeatGood(List<string[]> r) { if (r == null) return false; foreach (string[] t in r) if (t[0] == "good" && t[1].Contains("hb")) return true; return false; }
}
