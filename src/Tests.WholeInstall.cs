using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

static partial class Tests
{
 // One whole install as the program joins it (DoInstall -> StartInstall -> the kit's scripts
 // through the MT5 stand-ins): MT5 + EA + restart for VPS 1 with 3 MT5 (01, 1, 2).
 static void RunWholeInstallCheck(){
  // On Windows the scripts would install the real MT5 and a weekly reboot task.
  if (Path.DirectorySeparatorChar == '\\') { lock (ReportBuilder) ReportBuilder.AppendLine("  skip whole install: runs the MT5 stand-ins, not on Windows"); return; }
  string tmp = Path.Combine(Path.GetTempPath(), "lt_run8_" + Guid.NewGuid().ToString("N")), cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
  string[] tags = { "01", "1", "2" };
  // The program's own roots, as a real start has them (C:\LazyTrader under the working folder): the kit
  // extracted there, setup.ini and the drop folder beside it; both are put back after.
  string ini = Path.Combine(SetupForm.Home, "setup.ini"), drop = Path.Combine(SetupForm.Home, "ใส่EAใหม่ที่นี่", "B002_Mine.ex5");
  string iniWas = File.Exists(ini) ? File.ReadAllText(ini) : null;
  SetupForm.KitRoot = null;
  // The terminals' data folders (AppData) and the stand-in's task list go to a temp folder.
  Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", tmp); Environment.SetEnvironmentVariable("LT_SCHTASKS", Path.Combine(tmp, "tasks.txt"));
  // Full paths: off Windows "C:\..." is relative, and MONO_IOMAP maps backslashes in full paths only.
  Func<string, string> full = t => Path.GetFullPath(SetupForm.BasePath + t);
  foreach (string t in tags) if (Directory.Exists(full(t))) Directory.Delete(full(t), true);
  SetupForm f = OpenWizard(); Func<string, bool> ask = SetupForm.AskHook; Action<string> show = SetupForm.ShowHook;
  try {
   SetupForm.AskHook = m => true; SetupForm.ShowHook = m => { };
   // As a start's Shown does: the kit is extracted and the drop folder made; an EA of the user's goes in.
   Call(f, "Prepare"); for (int i = 0; i < 600 && !(bool)GetFormField(f, "ready"); i++) { Thread.Sleep(100); Application.DoEvents(); }
   File.WriteAllText(drop, "");
   ((TextBox)GetFormField(f, "pwBox")).Text = "i8Pass";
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
   string term = Path.Combine(tmp, "MetaQuotes", "Terminal");
   var dash = Core.DashCheckAll(term, SetupForm.BasePath, DateTime.Now);
   // The preset MT5 1's EA starts with carries the dashboard link and Code.
   string dd = (string)CoreCall("DataDir", SetupForm.BasePath + "1", term), mq = Path.Combine(dd ?? tmp, "MQL5"), set = Path.Combine(mq, "Presets", "LazyTrader", "B", "LT_B001_EMAPrice_Free.set");
   string preset = File.Exists(set) ? File.ReadAllText(set) : "";
   lock (ReportBuilder) ReportBuilder.AppendLine("  whole install log:\n" + log + "  done page:\n" + done + "  dashboard: " + string.Join(" ; ", dash.ConvertAll(x => x[0] + " " + x[1]).ToArray()));
   Check("i8 whole install MT5+EA+restart VPS 1, 3 MT5 -> page เสร็จสิ้น, bar full, MT5 01/1/2 made, dropped EA to MT5 2, green verdict, dashboard rows MT5 1/2, no link/Code in log but in MT5 1's preset",
    (int)GetFormField(f, "page") == 4 && ((Label)GetFormField(f, "hTitle")).Text == "เสร็จสิ้น" && bar.Value == bar.Maximum && bar.Maximum == 300
    && made && dash.Count == 2 && dash[0][1].StartsWith("MT5 1: ") && dash[1][1].StartsWith("MT5 2: ") && done.StartsWith("✔ ติดตั้งเสร็จเรียบร้อย") && log.Contains("ตั้งงาน")
    && log.Contains("EA จากโฟลเดอร์ใส่EAใหม่ที่นี่ : 1 ตัว") && log.Contains("MT5 2 | B002.ex5 | PASS | ใส่ B002_Mine.ex5")
    && !(log + done).Contains("FAKE_i8_URL") && !(log + done).Contains("i8SecretCode")
    && preset.Contains("Script_URL=https://script.google.com/macros/s/FAKE_i8_URL/exec") && preset.Contains("Code=i8SecretCode"));
   // Uninstall of the same MT5s takes the course EA and its preset out of MT5 1's data folder, nothing else.
   foreach (string k in new[] { "Experts", "Presets" }) { Directory.CreateDirectory(Path.Combine(mq, k, "LazyTrader", "B_คอร์ส")); File.WriteAllText(Path.Combine(mq, k, "LazyTrader", "B_คอร์ส", "LT_B050_X." + (k == "Experts" ? "ex5" : "set")), ""); }
   string[] un = (string[])Call(f, "DoUninstall", SetupForm.BasePath, term);
   Check("i14 uninstall MT5 01/1/2 after the install: MT5 1's course EA + preset go, its B EA stays (" + string.Join(" ; ", un ?? new string[0]) + ")",
    un != null && Array.IndexOf(un, "MT5 1: ลบ 2 ไฟล์") >= 0 && File.Exists(Path.Combine(mq, "Experts", "LazyTrader", "B", "LT_B001_EMAPrice_Free.ex5")));
  } finally {
   SetupForm.AskHook = ask; SetupForm.ShowHook = show; CloseWizard(f);
   if (iniWas == null) File.Delete(ini); else File.WriteAllText(ini, iniWas);
   try { File.Delete(drop); } catch { }
   Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cfg); Environment.SetEnvironmentVariable("LT_SCHTASKS", null);
   foreach (string t in tags) try { Directory.Delete(full(t), true); } catch { }
   try { Directory.Delete(tmp, true); } catch { }
  }
 }
}
