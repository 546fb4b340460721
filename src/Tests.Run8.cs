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
  string tmp = Path.Combine(Path.GetTempPath(), "lt_run8_" + Guid.NewGuid().ToString("N")), cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), home = SetupForm.Home;
  string[] tags = { "01", "1", "2" };
  // setup.ini (DoInstall saves it), the terminals' data folders (AppData) and the stand-in's task list go to a temp folder.
  SetupForm.Home = tmp;
  Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", tmp); Environment.SetEnvironmentVariable("LT_SCHTASKS", Path.Combine(tmp, "tasks.txt"));
  // Full paths: off Windows "C:\..." is relative, and MONO_IOMAP maps backslashes in full paths only.
  Func<string, string> full = t => Path.GetFullPath(SetupForm.BasePath + t);
  foreach (string t in tags) if (Directory.Exists(full(t))) Directory.Delete(full(t), true);
  SetupForm f = Q128iForm(); Func<string, bool> ask = SetupForm.AskHook;
  try {
   SetupForm.AskHook = m => true;
   ((ComboBox)GetFormField(f, "vpsBox")).SelectedIndex = 0;
   foreach (string n in new[] { "cMt5", "cEa", "cRst" }) ((CheckBox)GetFormField(f, n)).Checked = true;
   ((CheckBox)GetFormField(f, "cUninst")).Checked = false;
   ((TextBox)GetFormField(f, "urlBox")).Text = "https://script.google.com/macros/s/FAKE_i8_URL/exec"; ((TextBox)GetFormField(f, "codeBox")).Text = "i8SecretCode";
   CheckBox[] mt = (CheckBox[])GetFormField(f, "mtBox"); for (int i = 0; i < 10; i++) mt[i].Checked = i < 2;
   // A crash in the run thread is recorded as a failed check: no use waiting for the done page then.
   int failed0 = failed; Call(f, "DoInstall");
   for (int i = 0; i < 1800 && (int)GetFormField(f, "page") != 4 && failed == failed0; i++) { Thread.Sleep(100); Application.DoEvents(); }
   ProgressBar bar = (ProgressBar)GetFormField(f, "bar");
   string log = ((TextBox)GetFormField(f, "logBox")).Text, done = ((RichTextBox)GetFormField(f, "doneLbl")).Text;
   bool made = true; foreach (string t in tags) made = made && File.Exists(Path.Combine(full(t), "terminal64.exe"));
   // The dashboard watch reads the logs the stand-ins left: MT5 1 and 2 have the EA, 01 has none.
   var dash = Core.DashCheckAll(Path.Combine(tmp, "MetaQuotes", "Terminal"), SetupForm.BasePath, DateTime.Now);
   lock (ReportBuilder) ReportBuilder.AppendLine("  whole install log:\n" + log + "  done page:\n" + done + "  dashboard: " + string.Join(" ; ", dash.ConvertAll(x => x[0] + " " + x[1]).ToArray()));
   Check("i8 whole install MT5+EA+restart VPS 1, 3 MT5 -> page เสร็จสิ้น, bar full, MT5 01/1/2 made, green verdict, dashboard rows MT5 1/2, no link/Code in log",
    (int)GetFormField(f, "page") == 4 && ((Label)GetFormField(f, "hTitle")).Text == "เสร็จสิ้น" && bar.Value == bar.Maximum && bar.Maximum == 300
    && made && dash.Count == 2 && dash[0][1].StartsWith("MT5 1: ") && dash[1][1].StartsWith("MT5 2: ") && done.StartsWith("✔ ติดตั้งเสร็จเรียบร้อย") && log.Contains("MT5 2 |") && log.Contains("ตั้งงาน")
    && !(log + done).Contains("FAKE_i8_URL") && !(log + done).Contains("i8SecretCode"));
  } finally {
   SetupForm.AskHook = ask; SetupForm.Home = home; Q128iDone(f);
   Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cfg); Environment.SetEnvironmentVariable("LT_SCHTASKS", null);
   foreach (string t in tags) try { Directory.Delete(full(t), true); } catch { }
   try { Directory.Delete(tmp, true); } catch { }
  }
 }
}
