using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

static partial class Tests
{
 // Issue 8: one whole install as the program joins it (DoInstall -> StartInstall -> the kit's scripts
 // through the MT5 stand-ins): MT5 + EA + restart for VPS 1 with 3 MT5 (01, 1, 2).
 static void RunWholeInstallCheck(){
  // On Windows the scripts would install the real MT5 and a weekly reboot task.
  if (Path.DirectorySeparatorChar == '\\') { lock (ReportBuilder) ReportBuilder.AppendLine("  skip whole install: runs the MT5 stand-ins, not on Windows"); return; }
  string tmp = Path.Combine(Path.GetTempPath(), "lt_run8_" + Guid.NewGuid().ToString("N")), cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
  string[] tags = { "01", "1", "2" };
  // The terminals' data folders (AppData) and the stand-in's task list go to a temp folder.
  Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", tmp); Environment.SetEnvironmentVariable("LT_SCHTASKS", Path.Combine(tmp, "tasks.txt"));
  foreach (string t in tags) if (Directory.Exists(SetupForm.BasePath + t)) Directory.Delete(SetupForm.BasePath + t, true);
  SetupForm f = Q128iForm(); Func<string, bool> ask = SetupForm.AskHook;
  try {
   SetupForm.AskHook = m => true;
   ((ComboBox)GetFormField(f, "vpsBox")).SelectedIndex = 0;
   foreach (string n in new[] { "cMt5", "cEa", "cRst" }) ((CheckBox)GetFormField(f, n)).Checked = true;
   ((CheckBox)GetFormField(f, "cUninst")).Checked = false;
   CheckBox[] mt = (CheckBox[])GetFormField(f, "mtBox"); for (int i = 0; i < 10; i++) mt[i].Checked = i < 2;
   Call(f, "DoInstall");
   for (int i = 0; i < 1800 && (int)GetFormField(f, "page") != 4; i++) { Thread.Sleep(100); Application.DoEvents(); }
   ProgressBar bar = (ProgressBar)GetFormField(f, "bar");
   string log = ((TextBox)GetFormField(f, "logBox")).Text, done = ((RichTextBox)GetFormField(f, "doneLbl")).Text;
   bool made = true; foreach (string t in tags) made = made && File.Exists(Path.Combine(SetupForm.BasePath + t, "terminal64.exe"));
   lock (ReportBuilder) ReportBuilder.AppendLine("  whole install log:\n" + log + "  done page:\n" + done);
   Check("i8 whole install MT5+EA+restart VPS 1, 3 MT5 -> page เสร็จสิ้น, bar full, MT5 01/1/2 made, green verdict",
    (int)GetFormField(f, "page") == 4 && ((Label)GetFormField(f, "hTitle")).Text == "เสร็จสิ้น" && bar.Value == bar.Maximum && bar.Maximum == 300
    && made && done.StartsWith("✔ ติดตั้งเสร็จเรียบร้อย") && log.Contains("MT5 2 |") && log.Contains("ตั้งงาน"));
  } finally {
   SetupForm.AskHook = ask; Q128iDone(f);
   Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cfg); Environment.SetEnvironmentVariable("LT_SCHTASKS", null);
   try { Directory.Delete(tmp, true); } catch { }
  }
 }
}
