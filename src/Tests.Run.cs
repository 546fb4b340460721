using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

// The self-test runner (--selftest FILE) and the harness members the checks share.
static partial class Tests
{
 static int passed, failed; static string runFile, group;
 // Two distinct well-formed pairing codes (Hub.PairToken: 8-128 of A-Z a-z 0-9 _ -, no LT- prefix);
 // the second is pasted on the reuse path, where the stored link must win.
 const string PairCode = "q144PairA1b2C3d4", PairCode2 = "q144PairZ9y8X7w6";
 // MT5 terminal journal line for EA T001: "loaded successfully" marks the EA attached, no error.
 const string T001Loaded = "KK\t0\t20:14:59.000\tExperts\texpert LT_T001_Testing (XAUUSDm,H1) loaded successfully\r\n";

 public static int Run(string file){
  runFile = file; File.WriteAllText(file, "", new UTF8Encoding(false));
  // Same text rendering as Main sets before its windows, so measured sizes match a real start.
  Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
  // TestMode: no ini save, no drive scan, no dashboard watch, pairing window stays open. Message
  // boxes would wait for a click nobody gives: the hooks answer instead (No, as the default button).
  SetupForm.TestMode = true; SetupForm.ShowHook = m => { }; SetupForm.AskHook = m => false;
  // An error caught by the crash guards while a group runs is a failure of that group.
  Program.CrashHook = t => Check(group + " crash " + t, false);
  // Forms run on the embedded kit, extracted as a packaged start does. KitRoot is set again before
  // each group, because one (q45) leaves it on a temp kit it has deleted.
  string kit = Path.Combine(Path.GetTempPath(), "lt_selftest_kit");
  try { Core.EnsurePayload(kit); } catch { kit = null; }
  foreach (Action g in new Action[] { PairingRegressionChecks, RunSetupFormKeyTests, RunInstallerChecks,
   RunLicenseAndLayoutChecks, TestPasswordPingAndDemoLock, TestSetupPagesLayoutAndContrast, RunSetupWindowChecks,
   RunSetupWizardChecks, RunKeyAndAccountTests, PortTemplateAndPayloadTests, PickArgAndSetupUiTests,
   StartedMt5JudgeTests, VerifySheetConnectionPages, VerifySheetLinkBehavior, TestCountSelectionAndPayloadFilter,
   TestPayloadEmbeddingAndExtraction, TestUninstallFlow, TestReleaseArtifacts, RunInstallStopAndCloseTests,
   RunRollbackTests, RunDashCheckTests, RunUpdateTests, CheckFamilySetup, CheckUpdateFlow, RunWholeInstallCheck }) {
   group = g.Method.Name; SetupForm.KitRoot = kit;
   try { g(); Application.DoEvents(); }
   catch (Exception e) {
    if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
    lock (ReportBuilder) ReportBuilder.AppendLine(e.StackTrace);
    Check(group + " threw " + e.GetType().Name + ": " + e.Message, false);
   }
  }
  Program.CrashHook = null;
  lock (ReportBuilder) { ReportBuilder.AppendLine(passed + " passed, " + failed + " failed"); Flush(); }
  return failed == 0 ? 0 : 1;
 }

 // One line per check; notes the checks put in ReportBuilder (e.g. "  hit ...") go out just before
 // it. Labels carry runtime text, so line breaks are flattened. Never throws.
 static void Check(string label, bool ok){
  lock (ReportBuilder) {
   if (ok) passed++; else failed++;
   ReportBuilder.AppendLine((ok ? "PASS " : "FAIL ") + (label ?? "").Replace("\r", " ").Replace("\n", " "));
   Flush();
  }
 }
 // Written as it goes, so a run that hangs or dies still leaves what it did.
 static void Flush(){
  try { string t = ReportBuilder.ToString(); ReportBuilder.Length = 0; Console.Write(t); File.AppendAllText(runFile, t, new UTF8Encoding(false)); } catch { }
 }

 // Types a code into the pairing window's private code box.
 static void SetCode(Type loginForm, Form f, string code){
  ((TextBox)loginForm.GetField("codeBox", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(f)).Text = code;
 }

 // A wizard shown off screen: PerformClick needs a visible window, and layout runs for real.
 static SetupForm OpenWizard(){
  var f = new SetupForm("");
  f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-4000, -4000); f.ShowInTaskbar = false;
  f.Show(); Application.DoEvents();
  return f;
 }
 // Closes a form from OpenWizard whatever state a check left it in; running is cleared first so
 // closing does not ask to stop an install.
 static void CloseWizard(SetupForm f){
  if (f == null || f.IsDisposed) return;
  try { SetFld(f, "running", false); f.Close(); } catch { }
  try { f.Dispose(); } catch { }
 }

 // Every visible control with text under root fails when disabled (greyed text) or when its text
 // colour against the first opaque back colour up the parents has a WCAG contrast below 4.5.
 // Returns "" when clean, else "tag:desc;" entries.
 static string ScanContrast(Control root, string tag){
  string bad = "";
  foreach (Control c in root.Controls) {
   if (!c.Visible) continue;
   if (!string.IsNullOrEmpty(c.Text)) {
    Control b = c; while (b.BackColor.A < 255 && b.Parent != null) b = b.Parent;
    double l1 = Lum(c is LinkLabel ? ((LinkLabel)c).LinkColor : c.ForeColor), l2 = Lum(b.BackColor);
    double k = (Math.Max(l1, l2) + 0.05) / (Math.Min(l1, l2) + 0.05);
    string d = tag + ":" + (c.Name != "" ? c.Name : c.GetType().Name) + " '" + (c.Text.Length > 30 ? c.Text.Substring(0, 30) : c.Text) + "' ";
    if (!c.Enabled) bad += d + "disabled;"; else if (k < 4.5) bad += d + k.ToString("0.0") + ";";
   }
   bad += ScanContrast(c, tag);
  }
  return bad;
 }
 // WCAG relative luminance of an sRGB colour.
 static double Lum(Color c){
  Func<int, double> f = v => { double x = v / 255.0; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); };
  return 0.2126 * f(c.R) + 0.7152 * f(c.G) + 0.0722 * f(c.B);
 }

 // The contents (as written) of the string literals in one C# source line: "…" with \ escapes and
 // @"…" with doubled quotes; char literals and comments are skipped, so a '"' starts no string.
 static IEnumerable<string> StringLiterals(string s){
  var r = new List<string>(); int i = 0, n = s.Length;
  while (i < n) {
   char c = s[i];
   if (c == '/' && i + 1 < n && s[i + 1] == '/') break;
   if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); if (e < 0) break; i = e + 2; continue; }
   if (c == '\'') { i++; while (i < n && s[i] != '\'') i += s[i] == '\\' ? 2 : 1; i++; continue; }
   if (c == '"') {
    bool vb = i > 0 && s[i - 1] == '@' || i > 1 && s[i - 1] == '$' && s[i - 2] == '@';
    int j = i + 1;
    while (j < n) { if (!vb && s[j] == '\\') j += 2; else if (s[j] != '"') j++; else if (vb && j + 1 < n && s[j + 1] == '"') j += 2; else break; }
    j = Math.Min(j, n); r.Add(s.Substring(i + 1, j - i - 1)); i = j + 1; continue;
   }
   i++;
  }
  return r;
 }
 // Key-shaped text for a date (the form a key takes, not a valid key: nothing here makes one).
 static string KeyShaped(DateTime d){ return "LT-" + d.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "-SHAPE0NLY"; }
}
