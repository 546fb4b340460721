/*
 * Exercises the installer's uninstall, release naming, QR, setup-window and process-tree code
 * through reflection, driving private Core and SetupForm members via CoreCall, Call and
 * GetFormField, and records each outcome with Check. TestUninstallFlow builds a throwaway tree of
 * data and install folders under the temp path, runs UninstallRun against it several times, then
 * drives the form's DoUninstall with the AskHook and ShowHook delegates swapped in.
 * TestReleaseArtifacts covers the static helpers and then hands a sample /exec URL to TestSetupUi,
 * with KitRoot temporarily redirected. The last helpers start a small powershell tree and poll or
 * kill it by process id.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;

internal static partial class Tests
{
  //----- uninstall by data folder + course folders -------------------------
  static void TestUninstallFlow() {
    // Core exposes the family table the uninstall keeps in lock-step with the kit
    FieldInfo uf = typeof(Core).GetField("UninstFams", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
    // A missing field or a value of another type leaves fams null, so the check below fails
    // instead of throwing.
    string[][] fams = uf != null ? uf.GetValue(null) as string[][] : null;
    bool uOk = false;
    // A family counts only as an exact two-item pair, so extra entries in the table don't matter
    // as long as this pair is among them.
    if (fams != null) foreach (string[] fp in fams) if (fp.Length == 2 && fp[0] == "B" && fp[1] == "B_คอร์ส") uOk = true;
    Check("q99 Core.UninstFams family list holds B -> B_คอร์ส (A/C/D plug in later)", uOk);
    List<string> ton = null, tof = null;
    try {
      // Ticks at indexes 0 and 2 with top port 2 must give "02,11,13": the top port's two-digit
      // tag comes first, then one tag per ticked box. With no ticks and top port 1, only "01"
      // comes back.
      bool[] ticks = new bool[10];
      ticks[0] = true;
      ticks[2] = true;
      ton = CoreCall("UninstTags", new object[] { ticks, 2 }) as List<string>;
      tof = CoreCall("UninstTags", new object[] { new bool[10], 1 }) as List<string>;
    } catch {}
    Check("q99 UninstTags: top port 0N always + ticked MT5 numbers", ton != null && string.Join(",", ton.ToArray()) == "02,11,13" && tof != null && string.Join(",", tof.ToArray()) == "01");
    // A random eight-character suffix keeps parallel or leftover runs from sharing a folder.
    // Everything is created under tmp so the finally block can remove it all.
    string tmp = Path.Combine(Path.GetTempPath(), "lt_q99_" + Guid.NewGuid().ToString("N").Substring(0, 8));
    // The trailing space matters: idir + "1" gives "MetaTrader 5 1" and idir + "01" gives
    // "MetaTrader 5 01", the folder names UninstallRun is given as MT5 tags.
    string idir = Path.Combine(tmp, "MetaTrader 5 ");
    string codeA = Path.Combine(tmp, "Terminal");
    // dd stands for a terminal data folder under codeA. Its origin.txt is what ties it to the
    // install folder idir + "01".
    string dd = Path.Combine(codeA, "AAAA01");
    string mt5One = idir + "1";    // MT5 1, not running
    string mt5Two = idir + "2";    // MT5 2, running
    string codeSub = @"MQL5\Experts\LazyTrader";
    string prSub = @"MQL5\Presets\LazyTrader";
    try {
      Directory.CreateDirectory(dd);
      // origin.txt is written as UTF-16 text holding the install path, which is how MT5 01 gets
      // resolved to dd instead of to its own folder.
      File.WriteAllText(Path.Combine(dd, "origin.txt"), idir + "01", Encoding.Unicode);
      Directory.CreateDirectory(idir + "01");
      // Two course pairs, each an .ex5 plus a .set in the B family folders, are the 4 files MT5 01
      // is expected to report.
      foreach (string pn in new string[] { "LT_B001_EMAPrice_Course", "LT_B002_EMACross_Course" }) {
        MakeFile(Path.Combine(dd, codeSub + @"\B_คอร์ส\" + pn + ".ex5"));   // course EA
        MakeFile(Path.Combine(dd, prSub + @"\B_คอร์ส\" + pn + ".set"));    // course preset
      }
      // These files sit outside the course folders, or next to them, and must all survive, so they
      // show the deletion is limited to course files.
      string[] dataFiles = new string[] { codeSub + @"\LT_B001_Free.ex5", @"MQL5\Presets\LT_B001_Free.set",
        prSub + @"\other.set", @"MQL5\Profiles\Charts\Default\chart01.chr", @"config\common.ini", "LazyTrader_ok.txt" };
      foreach (string f in dataFiles) MakeFile(Path.Combine(dd, f));
      // MT5 1 and MT5 2 are found by folder name
      Directory.CreateDirectory(Path.Combine(mt5One, "logs"));      // not running
      // MT5 1 has no origin.txt link, so its own folder serves as the data dir. The one pair here
      // is the expected 2 deletions.
      MakeFile(Path.Combine(mt5One, codeSub + @"\B_คอร์ส\LT_B003_MACDCross_Course.ex5"));
      MakeFile(Path.Combine(mt5One, prSub + @"\B_คอร์ส\LT_B003_MACDCross_Course.set"));
      // A file in the course folder that isn't an .ex5/.set course pair must stay. That also keeps
      // the folder itself from being removed.
      MakeFile(Path.Combine(mt5One, codeSub + @"\B_คอร์ส\readme.txt"));  // not a course pair -> untouched
      Directory.CreateDirectory(Path.Combine(mt5Two, "logs"));      // running
      MakeFile(Path.Combine(mt5Two, codeSub + @"\B_คอร์ส\LT_B004_X_Course.ex5"));
      MakeFile(Path.Combine(mt5Two, prSub + @"\B_คอร์ส\LT_B004_X_Course.set"));
      List<string> running = new List<string>();
      // Marking MT5 2 as running takes only its terminal64.exe path in this list. Its files must
      // then be left in place.
      running.Add(Path.Combine(mt5Two, "terminal64.exe"));          // MT5 2 is running
      List<string> res = null;
      // The tag order "01","1","2","3" fixes the order of the result lines checked below. Tag "3"
      // has no folder at all.
      try { res = CoreCall("UninstallRun", new object[] { new List<string> { "01", "1", "2", "3" }, idir, codeA, running }) as List<string>; }
      catch (Exception sx) { Check("q99 UninstallRun threw " + (sx.InnerException != null ? sx.InnerException.Message : sx.Message), false); }
      string joined = res == null ? "" : string.Join(" | ", res.ToArray());
      // Four tags give four lines: MT5 01 and MT5 1 report counts, MT5 2 asks for MT5 to be
      // closed, MT5 3 is skipped.
      Check("q99 result: one Thai line per MT5 (" + joined + ")", res != null && res.Count == 4);
      Check("q99 MT5 01 (origin.txt data dir): ลบ 4 ไฟล์", res != null && res.Count == 4 && res[0] == "MT5 01: ลบ 4 ไฟล์");
      Check("q99 MT5 1 (portable data dir): ลบ 2 ไฟล์", res != null && res.Count == 4 && res[1] == "MT5 1: ลบ 2 ไฟล์");
      Check("q99 MT5 2 running: ask to close, nothing removed", res != null && res.Count == 4 && res[2].StartsWith("MT5 2: ") && res[2].Contains("ปิด MT5") && res[2].Contains("ไม่ได้ลบ") && File.Exists(Path.Combine(mt5Two, codeSub + @"\B_คอร์ส\LT_B004_X_Course.ex5")) && File.Exists(Path.Combine(mt5Two, prSub + @"\B_คอร์ส\LT_B004_X_Course.set")));
      Check("q99 MT5 3 not installed: skipped line", res != null && res.Count == 4 && res[3].StartsWith("MT5 3: ") && res[3].Contains("ข้าม"));
      // After MT5 01 is cleaned, its B_คอร์ส folders are gone while the parent LazyTrader folders
      // remain.
      Check("q99 01 course folders gone, LazyTrader parents stay",
        !Directory.Exists(Path.Combine(dd, codeSub + @"\B_คอร์ส")) && !Directory.Exists(Path.Combine(dd, prSub + @"\B_คอร์ส")) &&
        Directory.Exists(Path.Combine(dd, codeSub)) && Directory.Exists(Path.Combine(dd, prSub)));
      bool dataOk = true;
      foreach (string f in dataFiles) if (!File.Exists(Path.Combine(dd, f))) dataOk = false;
      Check("q99 nothing else touched (free EA, other presets, chart01.chr, common.ini, marker)", dataOk);
      Check("q99 MT5 1: course ex5/set gone, other file in folder kept",
        !File.Exists(Path.Combine(mt5One, codeSub + @"\B_คอร์ส\LT_B003_MACDCross_Course.ex5")) &&
        !File.Exists(Path.Combine(mt5One, prSub + @"\B_คอร์ส\LT_B003_MACDCross_Course.set")) &&
        File.Exists(Path.Combine(mt5One, codeSub + @"\B_คอร์ส\readme.txt")));
      // second uninstall = nothing left ("ลบ 0 ไฟล์", no error)
      List<string> res2 = null;
      // A second run on the same data must report zero deletions rather than fail on the
      // already-missing folders.
      try { res2 = CoreCall("UninstallRun", new object[] { new List<string> { "01" }, idir, codeA, new List<string>() }) as List<string>; } catch {}
      Check("q99 second uninstall = ลบ 0 ไฟล์ (no error)", res2 != null && res2.Count == 1 && res2[0] == "MT5 01: ลบ 0 ไฟล์");
      // big batch stays < 10 s
      for (int i = 1; i <= 200; i++) {
        // Numbering 1 to 200 with "D3" gives LT_B001 to LT_B200, and one .ex5 plus one .set each
        // makes the 400 files expected below.
        MakeFile(Path.Combine(dd, codeSub + @"\B_คอร์ส\LT_B" + i.ToString("D3") + "_X_Course.ex5"));
        MakeFile(Path.Combine(dd, prSub + @"\B_คอร์ส\LT_B" + i.ToString("D3") + "_X_Course.set"));
      }
      Stopwatch sw = Stopwatch.StartNew();
      List<string> res3 = null;
      try { res3 = CoreCall("UninstallRun", new object[] { new List<string> { "01" }, idir, codeA, new List<string>() }) as List<string>; } catch {}
      sw.Stop();
      // The free EA lies outside B_คอร์ส, so it must survive the batch even though its name also
      // starts with LT_B001.
      Check("q99 400 course files -> ลบ 400 ไฟล์ in " + sw.ElapsedMilliseconds + " ms (<10 s)", res3 != null && res3.Count == 1 && res3[0] == "MT5 01: ลบ 400 ไฟล์" && sw.ElapsedMilliseconds < 10000 && !Directory.Exists(Path.Combine(dd, codeSub + @"\B_คอร์ส")) && File.Exists(Path.Combine(dd, codeSub + @"\LT_B001_Free.ex5")));

      // Install page UI wiring : no uninstall-all button ;
      // the deletion itself asks first (Thai MsgBox) then shows one result line per MT5; install stays usable
      using (SetupForm sf = new SetupForm("")) {
        // The form is placed far off screen and kept out of the taskbar so it can be shown and
        // laid out without popping up during the run.
        sf.StartPosition = FormStartPosition.Manual;
        sf.Location = new Point(-4000, -4000);
        sf.ShowInTaskbar = false;
        sf.Show();
        Application.DoEvents();
        // Page 5 is assumed to hold the install buttons read next.
        try { Call(sf, "ShowPage", new object[] { 5 }); } catch {}
        Application.DoEvents();
        Button ibU = GetFormField(sf, "bUninst") as Button, ibN = GetFormField(sf, "bNext") as Button;
        // The uninstall-all button passes if it doesn't exist, has no parent or is hidden. The
        // only rule is that it can't be seen.
        Check("v1013 no uninstall-all button on screen (uninstall only via tick)", ibN != null && (ibU == null || ibU.Parent == null || !ibU.Visible));
        FieldInfo ah = typeof(SetupForm).GetField("AskHook", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        FieldInfo sh = typeof(SetupForm).GetField("ShowHook", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        string asked = null, shown = null;
        // A fresh course file gives the form-driven uninstall something to delete, so Yes and No
        // can be told apart.
        MakeFile(Path.Combine(dd, codeSub + @"\B_คอร์ส\LT_B005_Z_Course.ex5"));     // course file to remove
        // Selecting the first VPS entry and ticking every MT5 box sets up the state DoUninstall
        // reads to pick its targets.
        ComboBox uv1l = GetFormField(sf, "vpsBox") as ComboBox; if (uv1l != null) uv1l.SelectedIndex = 0; // first VPS entry
        CheckBox[] uv1e = GetFormField(sf, "mtBox") as CheckBox[]; if (uv1e != null) foreach (CheckBox uec in uv1e) if (uec != null) uec.Checked = true; // all MT5 ticked
        if (ah != null && sh != null) {
          // An AskHook that returns false stands for the user answering No. The prompt text is
          // captured so its wording can be checked.
          ah.SetValue(null, new Func<string, bool>(delegate(string m) { asked = m; return false; })); // user says No
          sh.SetValue(null, new Action<string>(delegate(string m) { shown = m; }));
          try { Call(sf, "DoUninstall", new object[] { idir, codeA }); } catch {}
          // After No, the file must still exist and ShowHook must never have run, so no result was
          // shown.
          Check("q99 Thai confirm first ; No = nothing removed", asked != null && asked.Contains("ถอน") && asked.Contains("B_คอร์ส") &&
            File.Exists(Path.Combine(dd, codeSub + @"\B_คอร์ส\LT_B005_Z_Course.ex5")) && shown == null);
          ah.SetValue(null, new Func<string, bool>(delegate(string m) { asked = m; return true; }));  // user says Yes
          try { Call(sf, "DoUninstall", new object[] { idir, codeA }); } catch {}
          // After Yes, one file goes from MT5 01, and MT5 1 also gets a line of its own in the
          // shown result.
          Check("q99 Yes = removed + result per MT5 shown", shown != null && shown.Contains("MT5 01: ลบ 1 ไฟล์") && shown.Contains("MT5 1: ") && !File.Exists(Path.Combine(dd, codeSub + @"\B_คอร์ส\LT_B005_Z_Course.ex5")));
          Check("q99 after uninstall: still on install page, install button usable", (int)GetFormField(sf, "page") == 5 && ibN.Visible && ibN.Enabled && ibN.Text == "ติดตั้ง" && ibU.Enabled);
          // Clearing both hooks puts the form back to its real dialogs for later tests.
          ah.SetValue(null, null); sh.SetValue(null, null);
        } else Check("q99 AskHook/ShowHook test seams exist", false);
      }
    } finally {
      // Cleanup errors are swallowed so a locked file can't hide the test results above.
      try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch {}
    }
  }

  //----- exe named LazyTrader_MT5_Setup_v<ver>.exe --------------------------
  static void TestReleaseArtifacts() {
    Check("q104 AppVersion x.y.z + exe name LazyTrader_MT5_Setup_v<ver>.exe",
      Regex.IsMatch("1.0.13.1", @"^\d+\.\d+\.\d+(\.\d+)?$") && Core.ExeName("1.0.13.1") == "LazyTrader_MT5_Setup_v1.0.13.1.exe");
    // Installer exes under any name, old or versioned, must stay out of the payload, while a guide
    // HTML file under 1_โปรแกรม must go in.
    Check("q104 payload excludes old + new exe names",
      !Core.PayloadInclude("LazyTrader_Setup.exe") && !Core.PayloadInclude("LazyTrader_MT5_Setup_v1.0.0.exe") && !Core.PayloadInclude(Core.ExeName("1.0.13.1")) && Core.PayloadInclude(@"1_โปรแกรม/คู่มือ/เชื่อมเว็บแอป.html"));
    // Index 0 is the default: a null symbol maps to 0, and the lookup ignores case ("btcusd" gives
    // 1).
    Check("q104 SymCode/SymIndex XAUUSD <-> BTCUSD (ค่าเริ่ม ทองคำ)", Core.SymCode(0) == "XAUUSD" && Core.SymCode(1) == "BTCUSD" && Core.SymIndex("btcusd") == 1 && Core.SymIndex(null) == 0 && Core.SymNames[0] == "ทองคำ XAUUSD" && Core.SymNames[1] == "บิตคอยน์ BTCUSD");
    bool[,] qm = null;
    try { qm = QrCode.Encode("https://script.google.com/macros/s/DUMMY_q104_0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ_0123/exec"); } catch {}
    int qn = qm == null ? 0 : qm.GetLength(0);
    // A QR side is 17 + 4v modules, so v ≤ 10 means at most 57 (v = 10 gives 57). Three corners
    // must be dark finder patterns, with a light ring at [1,1] and a dark core at [3,3].
    Check("q104 QR offline: size 17+4v (v<=10) + finder corners dark", qm != null && (qn - 17) % 4 == 0 && qn <= 57 && qm[0, 0] && qm[0, qn - 1] && qm[qn - 1, 0] && !qm[1, 1] && qm[3, 3]);
    // The matrix is rendered at 6 pixels per module and saved to the temp folder so it can be
    // looked at by hand. Failures here are ignored.
    try { using (Bitmap qb = QrCode.Render(qm, 6)) qb.Save(Path.Combine(Path.GetTempPath(), "lt_q104_qr.png"), ImageFormat.Png); } catch {}
    // Only a web URL ending in /exec passes. An empty string, a /dev URL and a local path ending
    // in /exec are all refused.
    Check("q104 QrOk: /exec web url only", Core.QrOk("https://script.google.com/macros/s/DUMMY_q104_0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ_0123/exec") && !Core.QrOk("") && !Core.QrOk("https://x.y/dev") && !Core.QrOk(@"C:\a/exec"));
    string qmf = null;
    try { qmf = Core.PayloadManifest(); } catch {}
    bool qmOk = qmf != null;
    // qg[1] holds the guide's file name. Each one must appear in the manifest under
    // 1_โปรแกรม/คู่มือ/.
    foreach (string[] qg in Core.Guides) if (qmf == null || !qmf.Contains(@"1_โปรแกรม/คู่มือ/" + qg[1])) qmOk = false;
    Check("q104 all guide HTML files are in the embedded payload manifest", qmOk);
    // run the UI check against the real kit (env LT_SRC_KIT > embedded kit)
    string q10Kit = Environment.GetEnvironmentVariable("LT_SRC_KIT");
    // KitRoot is static, so it is saved and put back in finally, and later tests see the original
    // kit even if TestSetupUi throws.
    string savedKit = SetupForm.KitRoot;
    if (!string.IsNullOrEmpty(q10Kit) && Directory.Exists(q10Kit)) SetupForm.KitRoot = q10Kit;
    try { TestSetupUi("https://script.google.com/macros/s/DUMMY_q104_0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ_0123/exec"); } finally { SetupForm.KitRoot = savedKit; }
  }

  // setup window: title, symbol dropdown, uninstall tick, links, guides, QR link, install notice
  static void TestSetupUi(string DU) {
    using (SetupForm sf = new SetupForm("")) {
      sf.StartPosition = FormStartPosition.Manual;
      sf.Location = new Point(-4000, -4000);
      sf.ShowInTaskbar = false;
      sf.Show();
      Application.DoEvents();
      try { Call(sf, "ShowPage", new object[] { 1 }); } catch {}
      Application.DoEvents();
      // pages is indexed by page number. The checks below read pages 1, 2, 6 and 7 from it.
      Panel[] qpg = GetFormField(sf, "pages") as Panel[];
      Check("q104 window title shows version", sf.Text == "LazyTrader VPS Setup v1.0.13.1");
      // Gold|BTC dropdown right of the VPS box, inside the page
      ComboBox qv2 = GetFormField(sf, "vpsBox") as ComboBox, qsy = GetFormField(sf, "symBox") as ComboBox;
      // The symbol box must sit on the same row to the right of the VPS box, hold exactly two
      // items and end within page 1's client width.
      Check("q104 symbol dropdown right of VPS, 2 items, fits page",
        qv2 != null && qsy != null && qsy.Parent == qpg[1] && qsy.Left >= qv2.Right && qsy.Top == qv2.Top &&
        qsy.Items.Count == 2 && qsy.Right <= qpg[1].ClientSize.Width);
      // XAU <-> BTC switch into ltsetup.ini + env
      if (qsy != null) {
        qsy.SelectedIndex = 1;
        // KeepSheet copies the selection into the ini dictionary and the envSym field. Both must
        // read BTCUSD after index 1 is picked.
        Call(sf, "KeepSheet", new object[] { });
        Dictionary<string, string> qd = GetFormField(sf, "ini") as Dictionary<string, string>;
        Check("q104 KeepSheet saves symbol=BTCUSD + env LT_SYMBOL", qd != null && qd.ContainsKey("symbol") && qd["symbol"] == "BTCUSD" && (string)GetFormField(sf, "envSym") == "BTCUSD");
        // Going back to index 0 and saving again returns the form to its default gold symbol
        // before the next checks.
        qsy.SelectedIndex = 0;
        Call(sf, "KeepSheet", new object[] { });
      }
      // uninstall-only checkbox sits on page 1 (under step ๑'s reset box)
      CheckBox qu = GetFormField(sf, "cUninst") as CheckBox, qr = GetFormField(sf, "cRst") as CheckBox;
      Check("q104 uninstall checkbox on page 1 under steps", qu != null && qr != null && qu.Parent == qpg[1] && qu.Text.StartsWith("ถอนติดตั้ง") && qu.Top > qr.Top && !qu.Checked);
      // account-provider links — Exness above pull link, gray note
      LinkLabel qex = GetFormField(sf, "exnLink") as LinkLabel, qpl = GetFormField(sf, "pullLink") as LinkLabel;
      bool qexNote = false;
      if (qpg != null)
        foreach (Control qc in qpg[6].Controls) {
          // The note counts only if it uses the Muted colour and ends no more than 2 pixels below
          // the top of the pull link.
          if (qc.Text.Contains("เปลี่ยนตามโบรกเกอร์") && qc.ForeColor.ToArgb() == SetupForm.Muted.ToArgb() && qc.Bottom <= qpl.Top + 2) qexNote = true;
        }
      Check("q104 Exness link above pull link + gray note (Q141b changed : PgAcc 2.3 note, was pg[1] 'EA ทุกตัวใช้กับบัญชี Exness')",
        qex != null && qpl != null && qex.Text == "เปิดบัญชีเทรดใช้งาน" && (qex.Tag as string) == "https://one.toexness.com/a/AFFILIATE_ID" && qex.Bottom <= qpl.Top && qex.LinkColor.ToArgb() == SetupForm.Yellow.ToArgb() && qexNote);
      // every guide link : label + Thai path (MT5 \ VPS) ; HTML files shipped in the kit hub
      List<string> qgl = new List<string>();
      bool qgOk = true;
      string qgBad = "";
      // Every page is scanned, and only link labels whose text starts with the guide prefix are
      // treated as guide links.
      for (int qi = 0; qpg != null && qi < qpg.Length; qi++)
        foreach (Control qc in qpg[qi].Controls) {
          LinkLabel ql = qc as LinkLabel;
          if (ql == null || !ql.Text.StartsWith("คู่มือ")) continue;
          // The bot guide on page 7 is only logged. It isn't resolved through GuidePath because it
          // isn't a kit guide.
          if (qi == 7 && ql.Text == "คู่มือการสร้างบอท Telegram") { qgl.Add(qi + ":" + ql.Text); continue; }  // Telegram bot guide, not a kit guide
          string qp = Call(sf, "GuidePath", new object[] { ql.Tag as string }) as string;
          qgl.Add(qi + ":" + ql.Text);
          // A guide fails if GuidePath can't resolve its Tag or its link colour isn't Yellow. The
          // names of failing guides are added to the check message.
          if (qp == null || ql.LinkColor.ToArgb() != SetupForm.Yellow.ToArgb()) { qgOk = false; qgBad += ql.Text + " "; }
        }
      Check("q104 guide links: page1 คู่มือติดตั้ง + คู่มือถอนติดตั้ง , page2 คู่มือเชื่อมเว็บแอป ; every target exists in payload (" + string.Join(",", qgl.ToArray()) + ") " + qgBad,
        qgOk && qgl.Contains("1:คู่มือติดตั้ง") && qgl.Contains("1:คู่มือถอนติดตั้ง") && qgl.Contains("2:คู่มือเชื่อมเว็บแอป"));
      // GuidePath must return null for a relative path that climbs out of the folder, for an
      // absolute path, and for a name that isn't in the kit.
      Check("q104 GuidePath refuses path tricks", Call(sf, "GuidePath", new object[] { @"..\scripts\lib.ps1" }) == null && Call(sf, "GuidePath", new object[] { "C:/x.html" }) == null && Call(sf, "GuidePath", new object[] { "nope.html" }) == null);
      // web-app guide : exact Thai menu path ; NEVER embeds anyone's secret
      string wgp = Call(sf, "GuidePath", new object[] { "เชื่อมเว็บแอป.html" }) as string;
      // When the guide can't be found, wg is empty, so the positive Contains check fails instead
      // of a file read throwing.
      string wg = wgp == null ? "" : File.ReadAllText(wgp, Encoding.UTF8);
      // The arrows and &lt; &gt; must match the HTML text exactly; the two negative checks keep
      // real web-app ids out of the shipped guide.
      Check("q104 web-app guide has exact Thai menu path + no secret",
        wg.Contains("ส่วนขยาย → Apps Script → ⚙ การตั้งค่าโปรเจกต์ → คุณสมบัติของสคริปต์ CODE (ตัวใหญ่หมด) + ค่าที่ตั้งเอง → &lt; &gt; เลือก setupTriggers ▶ เรียกใช้ → อนุญาต → ทำให้ใช้งานได้ → การทำให้ใช้งานได้รายการใหม่ → ⚙ เว็บแอป → ฉัน / ทุกคน → ทำให้ใช้งานได้ → คัดลอก URL ของเว็บแอป") &&
        !wg.Contains("AKfyc") && !wg.Contains("script.google.com/macros"));
      // link visibility : the QR link shows for a valid /exec link, hides otherwise
      TextBox qub = GetFormField(sf, "urlBox") as TextBox;
      LinkLabel qqr = GetFormField(sf, "qrLink") as LinkLabel;
      Call(sf, "ShowPage", new object[] { 2 });
      Application.DoEvents();
      bool qvis = false, qnov = true;
      if (qub != null && qqr != null) {
        // Each Text change is read back at once, so the QR link's visibility has to update as soon
        // as the text changes. The box is cleared afterwards.
        qub.Text = DU;
        qvis = qqr.Visible;
        qub.Text = "https://docs.google.com/spreadsheets/d/x";
        qnov = qqr.Visible;
        qub.Text = "";
      }
      // link text 'ส่ง Dashboard เข้ามือถือ'
      Check("q104 'ส่ง Dashboard เข้ามือถือ' (Q141b changed : was 'ส่งเข้ามือถือ') shown only for /exec link, on page 2",
        qqr != null && qqr.Text == "ส่ง Dashboard เข้ามือถือ" && qqr.Parent == qpg[2] && qvis && !qnov);
      Call(sf, "ShowPage", new object[] { 3 });
      // The cast to Label isn't checked, so a missing hSub field throws here instead of just
      // failing the check.
      Check("q104 install page notice", (GetFormField(sf, "hSub") as Label).Text == "MT5 จะเปิด-ปิด-เปิดใหม่เอง 1 รอบ ห้ามปิดเอง");
      Call(sf, "ShowPage", new object[] { 1 });
      CheckBox qmCb = GetFormField(sf, "cMt5") as CheckBox, qeCb = GetFormField(sf, "cEa") as CheckBox;
      //   uninstall-only : Next never trusts the click — it asks first (the Thai prompt) and stays on page 1
      bool qAsked = false;
      // The old AskHook is kept and restored in finally, so this stub can't leak into other tests
      // even if Next throws.
      Func<string, bool> qahOld = SetupForm.AskHook;
      SetupForm.AskHook = new Func<string, bool>(delegate(string m) { qAsked = true; return false; });
      try {
        // The MT5, EA and reset ticks are cleared so that only the uninstall tick is on, which
        // makes Next follow the uninstall-only path.
        if (qmCb != null) qmCb.Checked = false;
        if (qeCb != null) qeCb.Checked = false;
        if (qr != null) qr.Checked = false;
        qu.Checked = true;
        Call(sf, "Next", new object[] { });
      } finally {
        SetupForm.AskHook = qahOld;
      }
      // Next passes only if the prompt was raised and, once it was refused, the form is still on
      // page 1.
      Check("q104 uninstall-only Next: asks (Q99) and stays on page 1", qAsked && (int)GetFormField(sf, "page") == 1);
      sf.Close();
    }
  }

  // hidden powershell that starts one sleeping powershell child
  static Process StartTree() {
    // The outer powershell starts a hidden child powershell, and both sleep 120 seconds, giving a
    // two-level tree that lives long enough to be inspected and killed.
    ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
      "-NoProfile -Command \"Start-Process powershell -ArgumentList '-NoProfile -Command Start-Sleep 120' -WindowStyle Hidden; Start-Sleep 120\"");
    psi.UseShellExecute = false;
    psi.CreateNoWindow = true;
    return Process.Start(psi);
  }

  static List<int> ChildrenOf(int pid) {
    object found = null;
    // Any failure in Descendants, or a result that isn't a List<int>, gives an empty list, so
    // callers never get null.
    try { found = CoreCall("Descendants", new object[] { pid }); } catch {}
    List<int> list = found as List<int>;
    return list != null ? list : new List<int>();
  }

  // true once the root and every child are gone, false after ms milliseconds
  static bool TreeGone(int pid, List<int> kids, int ms) {
    // The root and every child are polled every 100 ms until none is alive or ms milliseconds have
    // passed.
    Stopwatch waited = Stopwatch.StartNew();
    while (waited.ElapsedMilliseconds < ms) {
      bool alive = false;
      List<int> all = new List<int>(kids);
      all.Add(pid);
      foreach (int id in all) {
        try {
          // GetProcessById throws for an id that is gone. The catch leaves alive unchanged, so a
          // missing process counts as gone.
          using (Process p = Process.GetProcessById(id)) alive |= !p.HasExited;
        } catch {}
      }
      if (!alive) return true;
      Thread.Sleep(100);
    }
    return false;
  }

  /// <summary>
  /// Each process in the tree is killed one at a time. Ids that have already exited throw, and the
  /// catch skips them.
  /// </summary>
  static void KillAll(int pid, List<int> kids) {
    List<int> all = new List<int>(kids);
    all.Add(pid);
    foreach (int id in all) {
      try {
        using (Process p = Process.GetProcessById(id)) p.Kill();
      } catch {}
    }
  }

  // polls up to ~10 s until the child shows up
  static List<int> WaitForChildren(int pid) {
    List<int> kids = new List<int>();
    // The wait comes before each lookup, so there is at least 100 ms before the first read. At
    // most 100 tries (about 10 s) are made, stopping at the first non-empty result.
    for (int n = 0; n < 100 && kids.Count == 0; n++) {
      Thread.Sleep(100);
      kids = ChildrenOf(pid);
    }
    // An empty list here means no child appeared within the time limit.
    return kids;
  }
}
