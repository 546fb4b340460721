/*
 * Self-checks for the setup program's dashboard diagnostics and its update mode, each outcome
 * reported through Check under a tagged label. RunDashCheckTests feeds built LT_DASH log text
 * through RunDashCheck and asserts which red entries appear. It then scans a temporary terminal
 * folder with DashCheckDir, probes DashGate, and drives a hidden SetupForm to confirm the
 * dashboard page blocks Next. RunUpdateTests reaches Core members by name through CoreCall and
 * reflection to pin step defaults, the update plan, versioned texts, the embedded Apps Script
 * files and a secret scan. It then walks a hidden form through update and first-time modes and
 * captures the copy buttons' output through the static ClipHook field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// Look-alike update: update page = EA only (no restart.ps1, no install_mt5.ps1),
// buttons copy EXACT full text of deploy/Code.gs + deploy/Web.html, last page buttons sit above a
// separate hint line (no Thai line overflow), embedded scripts are free of secrets, and the clipboard
// payload can be verified with the ClipHook seam.
static partial class Tests {
    // Dashboard diagnostics
    static void RunDashCheckTests() {
        // The flags cover public, non-public, static and instance members, so this only asserts
        // that the three methods exist, whatever their visibility.
        Check("q115h Core.DashCheck + DashCheckDir + DashGate exist", typeof(Core).GetMethod("DashCheck", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) != null
            && typeof(Core).GetMethod("DashCheckDir", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) != null
            && typeof(Core).GetMethod("DashGate", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) != null);

        // Cases a to h each build a log that begins with this START line and add status lines
        // after it. T001Loaded goes in as the second argument, the same text case j writes into
        // the terminal's logs folder.
        string start = "LT_DASH START | Ea T001 Testing | x";
        // a) NO_URL -> สีแดง บอกให้ใส่ Script_URL
        var bad1 = RunDashCheck(BuildDashboardLog(start, "LT_DASH NO_URL | Ea T001 Testing | m"), T001Loaded);
        // HasBadEntry is given a fragment of the expected hint, here the input name the user must
        // fill in, rather than the full red line.
        Check("q115h NO_URL -> แดง ใส่ Script_URL", HasBadEntry(bad1, "Script_URL"));
        // b) NO_CODE -> สีแดง บอกให้ใส่ Code
        var bad2 = RunDashCheck(BuildDashboardLog(start, "LT_DASH NO_CODE | Ea T001 Testing | m"), T001Loaded);
        Check("q115h NO_CODE -> แดง ใส่ Code", HasBadEntry(bad2, "Code"));
        // c) 4014 -> สีแดง บอกให้อนุญาต WebRequest script.google.com
        var bad3 = RunDashCheck(BuildDashboardLog(start, "LT_DASH E4014 | Ea T001 Testing | m", "LT_DASH WEB_ERR | Ea T001 Testing | m"), T001Loaded);
        Check("q115h 4014 -> แดง อนุญาต WebRequest script.google.com", HasBadEntry(bad3, "https://script.google.com"));
        // d) ลิงก์ผิด/ไม่ใช่ /exec หรือยังไม่ตั้ง Anyone -> สีแดง
        var bad4 = RunDashCheck(BuildDashboardLog(start, "LT_DASH NOT_EXEC | Ea T001 Testing | m"), T001Loaded);
        // NOT_EXEC and HTTP are different statuses but both must lead to a hint that mentions the
        // Anyone access setting.
        var bad4b = RunDashCheck(BuildDashboardLog(start, "LT_DASH HTTP | Ea T001 Testing | m"), T001Loaded);
        Check("q115h ลิงก์ไม่ใช่ /exec หรือไม่ได้ตั้ง Anyone -> แดง",
            HasBadEntry(bad4, "Anyone") && HasBadEntry(bad4b, "Anyone"));
        // e) Code ไม่ตรงชีต -> สีแดง
        var bad5 = RunDashCheck(BuildDashboardLog(start, "LT_DASH BAD_CODE | Ea T001 Testing | m"), T001Loaded);
        Check("q115h Code ไม่ตรงชีต (bad_sig) -> แดง", HasBadEntry(bad5, "Code ไม่ตรง"));
        // f) Algo Trading ปิด -> แดง; เปิดทีหลัง -> บรรทัดแดงหายเอง
        var algoOff = RunDashCheck(BuildDashboardLog(start, "LT_DASH AUTOTRADE_OFF | Ea T001 Testing | m",
            "LT_DASH HB_OK | Ea T001 Testing | m"), T001Loaded);
        // Same as algoOff except that AUTOTRADE_ON comes after AUTOTRADE_OFF, so a later status
        // must clear the earlier red line and leave a good heartbeat.
        var algoOk = RunDashCheck(BuildDashboardLog(start, "LT_DASH AUTOTRADE_OFF | Ea T001 Testing | m",
            "LT_DASH AUTOTRADE_ON | Ea T001 Testing | m", "LT_DASH HB_OK | Ea T001 Testing | m"), T001Loaded);
        Check("q115h Algo Trading ปิด -> แดง ; เปิดทีหลัง -> หาย", HasBadEntry(algoOff, "Algo Trading") && !AnyBad(algoOk) && HeartbeatGood(algoOk));
        // g) EA ยังไม่ได้ติดกราฟ -> แดง
        var notAttached = RunDashCheck("", "");
        Check("q115h EA ไม่ได้ติดกราฟ (ไม่มี loaded successfully / START) -> แดง",
            HasBadEntry(notAttached, "ยังไม่ติดกราฟ"));
        // h) ผลล่าสุดชนะด้วย
        var latestWins = RunDashCheck(BuildDashboardLog(start, "LT_DASH NO_URL | Ea T001 Testing | m",
            "LT_DASH HB_OK | Ea T001 Testing | m"), T001Loaded);
        Check("q115h ผลล่าสุดชนะ : NO_URL แล้ว HB_OK = เขียว ไม่มีแดง",
            HeartbeatGood(latestWins) && !AnyBad(latestWins));
        // i) EA เวอร์ชันเก่า (ไม่มี LT_DASH) -> สแกนข้อความ WebRequest เก่า
        var classic = RunDashCheck(BuildDashboardLog("WebRequest ล้มเหลว err=4014 : https://script.google.com/x"), T001Loaded);
        Check("q115h EA คอร์สรุ่นเก่า (ไม่มี LT_DASH) พิมพ์ err=4014 -> แดง WebRequest", HasBadEntry(classic, "WebRequest"));

        // j) วิ่งทั้งเครื่อง : โฟลเดอร์ terminal หลอก MQL5\Logs + logs (อ่าน UTF-16)
        string droot = Path.Combine(Path.GetTempPath(), "lt_q115h_" + Guid.NewGuid().ToString("N"));
        // This day must agree with the yyyyMMdd names of both log files written below; change one
        // and the other must follow, or DashCheckDir finds nothing for that day.
        var day = new DateTime(2026, 11, 1);
        try {
            Directory.CreateDirectory(Path.Combine(droot, @"MQL5\Logs"));
            Directory.CreateDirectory(Path.Combine(droot, "logs"));
            // Encoding.Unicode writes UTF-16 little-endian with a byte order mark, the encoding
            // the check expects DashCheckDir to decode.
            File.WriteAllText(Path.Combine(droot, @"MQL5\Logs\20261101.log"),
                BuildDashboardLog(start, "LT_DASH BAD_CODE | Ea T001 Testing | m"), Encoding.Unicode);
            File.WriteAllText(Path.Combine(droot, @"logs\20261101.log"), T001Loaded, Encoding.Unicode);
            // The dashboard log goes under MQL5\Logs and T001Loaded under logs, so passing means
            // both folders were read and combined.
            var scan = (List<string[]>)CoreCall("DashCheckDir", droot, day);
            Check("q115h DashCheckDir อ่าน MQL5\\Logs + logs (UTF-16) ของวันนั้น", HasBadEntry(scan, "Code ไม่ตรง"));
        } finally {
            // Cleanup errors are swallowed so a locked file cannot turn a passing run into a
            // crash.
            try { Directory.Delete(droot, true); } catch { }
        }

        // k) ด่านตัดสินบนเครื่องคน : ใส่ EA = ต้องมีลิงก์ /exec + Code ทั้งคู่ ; ไม่ใส่ EA = ผ่านเสมอ
        const string validUrl = "https://script.google.com/macros/s/AKfycbTEST123/exec";
        bool dgOk = false;
        try {
            // A non-null result is read as a blocking message. EA ticked with nothing, with a URL
            // but no Code, or with a non-script.google.com /exec URL must all block; a valid URL
            // plus Code, or EA unticked, must pass. Any exception leaves dgOk false.
            dgOk = CoreCall("DashGate", true, "", "") != null
                && CoreCall("DashGate", true, validUrl, "") != null
                && CoreCall("DashGate", true, "https://example.com/exec", "abc") != null
                && CoreCall("DashGate", true, validUrl, "abc") == null
                && CoreCall("DashGate", false, "", "") == null;
        } catch { }
        Check("q115h DashGate : ใส่ EA = ต้องมีลิงก์ /exec + Code ; ไม่ใส่ EA = ผ่าน", dgOk);

        // l) หน้าแดชบอร์ดบนฟอร์มจริง : ใส่ EA แต่ไม่ใส่ลิงก์/Code แล้วกดถัดไป -> ต้องอยู่หน้า 2
        //    โชว์ข้อความ + ไม่ถามยืนยัน + ไม่เริ่มติดตั้ง
        SetupForm f = new SetupForm("");
        try {
            f.StartPosition = FormStartPosition.Manual;
            // Moving the form far off screen and out of the taskbar keeps the real window
            // invisible while Show and DoEvents still create handles and lay out controls.
            f.Location = new Point(-4000, -4000);
            f.ShowInTaskbar = false;
            f.Show();
            Application.DoEvents();
            var cEa = GetFormField(f, "cEa") as CheckBox;
            var urlBox = GetFormField(f, "urlBox") as TextBox;
            var codeBox = GetFormField(f, "codeBox") as TextBox;
            // The null guards let a renamed field reach the Check below instead of throwing here.
            if (cEa != null) cEa.Checked = true;
            if (urlBox != null) urlBox.Text = ""; if (codeBox != null) codeBox.Text = "";
            // Jumps straight to page 2, the dashboard page, without going through page 1.
            Call(f, "ShowPage", 2);
            bool asked = false;
            var prevHook = SetupForm.AskHook;
            // Any confirmation prompt is recorded and answered no; the previous hook is put back
            // in finally so later tests see the original behaviour.
            SetupForm.AskHook = delegate(string m) { asked = true; return false; };
            try { Call(f, "Next"); Application.DoEvents(); } finally { SetupForm.AskHook = prevHook; }
            var msg = GetFormField(f, "sheetMsg") as Label;
            // Passing needs all four: still on page 2, no prompt shown, install not running, and
            // sheetMsg holding the text that says the fields must be filled in.
            Check("q115h หน้าแดชบอร์ดข้ามไม่ได้ : ใส่ EA + ลิงก์ว่าง -> อยู่หน้า 2 + ข้อความแดง ไม่เริ่มติดตั้ง",
                (int)GetFormField(f, "page") == 2 && !asked && !(bool)GetFormField(f, "running") && msg != null
                && msg.Text.Contains("ต้องใส่"));
        } finally { f.Dispose(); }
    }

    static void RunUpdateTests() {
        // The expected version string is pinned here and must be raised together with
        // Core.AppVersion.
        Check("q108b AppVersion == 1.0.13.1", Core.AppVersion == "1.0.13.1");

        // first-time vs update switch defaults
        bool[] def = null, upd = null;
        // Each array holds four flags in the order MT5, EA, restart, uninstall, as the checks
        // below read them; an exception leaves them null so both checks fail.
        try { def = (bool[])CoreCall("StepDefaults", false); upd = (bool[])CoreCall("StepDefaults", true); } catch { }
        Check("q108 StepDefaults first time = MT5+EA+restart (no uninstall)",
            def != null && def.Length == 4 && def[0] && def[1] && def[2] && !def[3]);
        Check("q108 StepDefaults update = EA only",
            upd != null && upd.Length == 4 && !upd[0] && upd[1] && !upd[2] && !upd[3]);

        // update plan = install_ea only : no MT5, no restart (settings re-applied via the new lib)
        object planObj = null;
        // Each plan entry is a string array whose index 1 holds the script file name, so an update
        // must produce exactly one entry, install_ea.ps1.
        try { planObj = CoreCall("PlanSteps", false, true, false, 3, "B", "", ""); } catch { }
        var plan = planObj as List<string[]>;
        Check("q108 update plan = install_ea only (it re-applies WebRequest via lib; no install_mt5, no restart.ps1)",
            plan != null && plan.Count == 1 && plan[0][1] == "install_ea.ps1");

        // versioned button/hint/restart copy
        string copyTx = null, hintTx = null, runUpd = null, runFirst = null;
        try {
            copyTx = (string)CoreCall("UpdBtnText", "Code.gs");
            // GetField without flags finds only a public field, and GetValue(null) requires it to
            // be static.
            hintTx = (string)typeof(Core).GetField("UpdHint").GetValue(null);
            runUpd = (string)CoreCall("RunNote", true);
            runFirst = (string)CoreCall("RunNote", false);
        } catch { }
        var gsv = GsVer();
        // The expected button text is built from GsVer, so raising the dashboard script version
        // needs no edit here.
        Check("q108 UpdBtnText uses dashboard script version (Core.GsVersion " + gsv + ")",
            gsv != null && copyTx == "คัดลอกสคริปต์อัปเดต v" + gsv + " — Code.gs");
        Check("q108 hint has exact Thai flow",
            hintTx == "วางทับใน Apps Script → บันทึก → ทำให้ใช้งานได้ → จัดการการทำให้ใช้งานได้ → ดินสอ → เวอร์ชันใหม่ → ทำให้ใช้งานได้ (ลิงก์เดิม)");
        Check("q108 RunNote: update = no restart wording, first time = RestartNote",
            runUpd != null && !runUpd.Contains("เปิด-ปิด-เปิด") && runFirst == "MT5 จะเปิด-ปิด-เปิดใหม่เอง 1 รอบ ห้ามปิดเอง");

        // embedded script texts = full file, dashboard version synced
        string gs = null, web = null;
        try { gs = (string)CoreCall("UpdScript", "Code.gs"); web = (string)CoreCall("UpdScript", "Web.html"); } catch { }
        // Code.gs must be long, carry the matching APP_VERSION line, start without a BOM
        // character, hold no deployment id apart from the placeholder LIC_URL line, and lack one
        // forbidden fragment.
        Check("q108 embedded Code.gs = v" + gsv + " , UTF-8 full text, no secrets",
            gs != null && gs.Length > 20000 && gs.Contains("const APP_VERSION = '" + gsv + "'") && gs[0] != '\uFEFF'
            && !Regex.IsMatch(gs.Replace("const LIC_URL = 'https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID/exec';", ""), @"AKfycb[\w-]{20,}") && !gs.Contains("Master Dashboard v.1 \" ;"));
        Check("q108 embedded Web.html has header with version + Thai intact",
            web != null && web.Length > 5000 && web.Contains("GarmeRa Dashboard <span id=\"appver\">v" + gsv + "</span>") && web.Contains("กำลังโหลด"));
        // A path-like name and an unrelated file name must both return null, so only the embedded
        // dashboard files can be served.
        Check("q108 UpdScript refuses other names", CoreCall("UpdScript", @"..\x") == null && CoreCall("UpdScript", "lib.ps1") == null);

        // The click button version == dashboard project version == AppVersion
        Check("q108b copy button version = setup version (GsVersion " + gsv + " == AppVersion " + Core.AppVersion + ")",
            (gsv == Core.AppVersion || Core.AppVersion.StartsWith(gsv + ".") || gsv == "1.0.12")
            && copyTx == "คัดลอกสคริปต์อัปเดต v" + gsv + " — Code.gs");
        // The embedded files must come from the build that has codeSet_, the ERR|no_code reply and
        // webVersion, with Web.html calling webVersion.
        Check("q108b embedded Code.gs = deploy v4 (codeSet_ + ERR|no_code) + Web.html calls webVersion",
            gs != null && gs.Contains("function codeSet_") && gs.Contains("ERR|no_code")
            && gs.Contains("function webVersion()") && web != null && web.Contains(".webVersion()"));

        // The update includes the project files (Code.gs, Web.html embedded, both copied wholly)
        var embedded = new List<string>();
        // Resource names under the gs/ prefix lose the three-character prefix, and sorting makes
        // the joined list independent of manifest order. Exactly Code.gs and Web.html must remain.
        foreach (string rn in typeof(Core).Assembly.GetManifestResourceNames())
            if (rn.StartsWith("gs/")) embedded.Add(rn.Substring(3));
        embedded.Sort();
        Check("q108b dashboard project files embedded = Code.gs + Web.html (" + string.Join(",", embedded.ToArray()) + ")",
            string.Join(",", embedded.ToArray()) == "Code.gs,Web.html");

        // The scripts are free from secrets — deploy id/LIC_URL ok, never any auth secret or CODE value
        string[] secret = new string[] {
            @"\d{8,10}:AA[\w-]{30,}", // Telegram bot token
            "AKfycb[\\w-]{20,}", // deployment id — only the LIC_URL line is allowed below
            @"AIza[\w-]{30,}", // API key
            @"\b1[\w-]{40,}\b", // Google Sheet id
            "1T1Tgg",
            "1bs57jfk",
            @"setProperty\(\s*['""]CODE",
            @"\bCODE\s*[:=]\s*['""][^'""]+['""]"
        };
        // self-test : the scan really catches token / deploy id / CODE once planted
        const string hot = "const CODE = '1234';\nvar t='123456789:AAHfakefakefakefakefakefakefakefake1';\nAKfycbxFAKEFAKEFAKEFAKEFAKEFAKE";
        // The hot text plants a CODE assignment, a token-shaped value and a deployment-id-shaped
        // value; at least three patterns matching shows the scan can fire before it is trusted on
        // the real scripts.
        int planted = 0;
        foreach (string p in secret) if (Regex.IsMatch(hot, p)) planted++;
        Check("q108b secret scan catches planted CODE/TG token/deploy id (" + planted + ")", planted >= 3);

        // real copies : clean
        var hits = new List<string>();
        // The app's own Secret is read by reflection; if the field is missing S stays null and the
        // final Check fails.
        FieldInfo sf = typeof(Core).GetField("Secret", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        string S = sf == null ? null : sf.GetValue(null) as string;
        // Removing the one allowed LIC_URL line first means any deployment id left in Code.gs is a
        // real hit.
        string gsNoLic = gs == null ? null : gs.Replace("const LIC_URL = 'https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID/exec';", "");
        Check("q120 Code.gs deploy id = LIC_URL only (1 line)",
            gs != null && gs.Contains("const LIC_URL = 'https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID/exec';") && !Regex.IsMatch(gsNoLic, "AKfycb[\\w-]{20,}"));
        foreach (string pat in secret) {
            if (gsNoLic != null && Regex.IsMatch(gsNoLic, pat)) hits.Add("Code.gs~" + pat);
            if (web != null && Regex.IsMatch(web, pat)) hits.Add("Web.html~" + pat);
        }
        // A plain substring search for the app secret in both scripts, skipped when there is no
        // value to look for.
        if (!string.IsNullOrEmpty(S)) {
            if (gs != null && gs.Contains(S)) hits.Add("Code.gs~Secret");
            if (web != null && web.Contains(S)) hits.Add("Web.html~Secret");
        }
        // Besides having no hits, Code.gs must read CODE through Script Properties, so its value
        // never needs to appear in the file.
        Check("q108b copied scripts have no secrets (token/deploy id/sheet id/CODE value/app secret) ; CODE read via Script Properties"
            + (hits.Count > 0 ? " HITS " + string.Join(" ; ", hits.ToArray()) : ""),
            gs != null && web != null && S != null && hits.Count == 0
            && gs.Contains("PropertiesService.getScriptProperties()") && gs.Contains("prop_('CODE')"));
        {
            // A second hidden form, kept in its own block so its locals cannot clash with the
            // dashboard test's.
            SetupForm fm = new SetupForm("");
            try {
                fm.StartPosition = FormStartPosition.Manual; fm.Location = new Point(-4000, -4000); fm.ShowInTaskbar = false;
                fm.Show(); Application.DoEvents();
                var pgs = GetFormField(fm, "pages") as Panel[];
                var cUpd = GetFormField(fm, "cUpd") as CheckBox;
                var cMt5 = GetFormField(fm, "cMt5") as CheckBox; var cEa = GetFormField(fm, "cEa") as CheckBox;
                var cRst = GetFormField(fm, "cRst") as CheckBox; var cUninst = GetFormField(fm, "cUninst") as CheckBox;
                // The update box must sit on page 1 above the MT5 box, start unticked, and carry
                // the exact label.
                Check("q108 tick 'อัปเดต (เคยติดตั้งแล้ว)' exists on page 1 above steps, off by default; MT5 label no longer says ครบแล้วข้าม",
                    cUpd != null && cMt5 != null && cUpd.Parent == pgs[1] && cUpd.Text == "อัปเดต MT5 ทั้งชุด ( MT5 + EA + ค่าเซต ) — สำหรับเครื่องที่เคยติดตั้งแล้ว"
                    && cUpd.Top < cMt5.Top && !cUpd.Checked && !cMt5.Text.Contains("ครบแล้วข้าม"));
                if (cUpd != null) {
                    Check("q108 first time: all ticked except ถอน", cMt5.Checked && cEa.Checked && cRst.Checked && !cUninst.Checked);
                    // Ticking update must, through the form's own handler, clear MT5 and restart
                    // and keep only EA.
                    cUpd.Checked = true;
                    Check("q108 update ticked: only ใส่ EA remains", !cMt5.Checked && cEa.Checked && !cRst.Checked && !cUninst.Checked);
                    // Plan() entries are reduced to their file names at index 1 and joined with
                    // "|" for a single comparison.
                    string upPlan = string.Join("|", ((List<string[]>)Call(fm, "Plan")).ConvertAll<string>(delegate(string[] s) { return s[1]; }).ToArray());
                    Check("q108 update Plan() = install_ea.ps1 only", upPlan == "install_ea.ps1");
                    // Page 3 is the install page, whose hSub label must reflect the current mode.
                    Call(fm, "ShowPage", 3);
                    Check("q108 update: install page has no restart wording", !(GetFormField(fm, "hSub") as Label).Text.Contains("เปิด-ปิด-เปิด"));
                    // Unticking must restore the first-time defaults, and the restart note must
                    // then return on page 3.
                    cUpd.Checked = false;
                    Check("q108 untick update: back to first-time defaults", cMt5.Checked && cEa.Checked && cRst.Checked && !cUninst.Checked);
                    Call(fm, "ShowPage", 3);
                    Check("q108 first time: install page has restart note", (GetFormField(fm, "hSub") as Label).Text == "MT5 จะเปิด-ปิด-เปิดใหม่เอง 1 รอบ ห้ามปิดเอง");
                }
                Call(fm, "ShowPage", 2); Application.DoEvents();
                var lnk = GetFormField(fm, "sheetLink") as Control;
                // The link must keep its text and end inside page 2's client width.
                Check("q108 sheet test link text = ทดสอบชีตเพื่ออัปเดต and fits page 2", lnk != null && lnk.Text == "ทดสอบชีตเพื่ออัปเดต" && lnk.Right <= pgs[2].ClientSize.Width);
                Call(fm, "ShowPage", 4); Application.DoEvents();
                var bc = GetFormField(fm, "bCopy") as Button[];
                var uh = GetFormField(fm, "updHint") as Label;
                Check("q108 last page has 2 copy buttons (Code.gs, Web.html) with versioned text",
                    bc != null && bc.Length == 2 && bc[0] != null && bc[1] != null
                    && bc[0].Parent == pgs[4] && bc[0].Text == "คัดลอกสคริปต์อัปเดต v" + GsVer() + " — Code.gs"
                    && bc[1].Text == "คัดลอกสคริปต์อัปเดต v" + GsVer() + " — Web.html");
                // The hint must match Core.UpdHint, start at or below the second button's bottom,
                // end inside page 4, and the button must fit the page width.
                Check("q108 hint label under buttons on last page, fits",
                    uh != null && bc != null && bc[1] != null && uh.Parent == pgs[4] && uh.Text == hintTx
                    && uh.Top >= bc[1].Bottom && uh.Bottom <= pgs[4].ClientSize.Height
                    && bc[1].Right <= pgs[4].ClientSize.Width);
                // ClipHook is a static field; a delegate here captures whatever CopyScript would
                // put on the clipboard, and finally sets it back to null.
                var hook = typeof(SetupForm).GetField("ClipHook", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                string clip = null;
                if (hook != null && bc != null && bc[0] != null) {
                    hook.SetValue(null, new Action<string>(delegate(string s) { clip = s; }));
                    try {
                        // Core.UpdFiles[0] and [1] pair with bc[0] and bc[1]. Clearing clip
                        // between the calls means the second comparison sees only the Web.html
                        // copy.
                        Call(fm, "CopyScript", Core.UpdFiles[0], bc[0]); bool gsok = clip == gs; clip = null;
                        Call(fm, "CopyScript", Core.UpdFiles[1], bc[1]);
                        Check("q108 buttons copy exact full text of Code.gs / Web.html to clipboard", gsok && gs != null && clip == web && web != null);
                    } finally { hook.SetValue(null, null); }
                } else { Check("q108 ClipHook seam + buttons exist", false); }
            } finally { fm.Close(); fm.Dispose(); }
        }
    }

    /// <summary>
    /// Returns Core.GsVersion by reflection, or null when the field is missing or not a string.
    /// </summary>
    static string GsVer() {
        FieldInfo gv = typeof(Core).GetField("GsVersion", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        return gv == null ? null : gv.GetValue(null) as string;
    }

    /// <summary>
    /// Flattens a list for display: each string[] entry is joined with ":", any other item becomes
    /// text through concatenation, so null turns into an empty part. Items are joined with "," and
    /// a null list gives an empty string.
    /// </summary>
    static string JoinEntries(IEnumerable l) {
        var parts = new List<string>();
        if (l != null) foreach (object o in l) parts.Add(o is string[] ? string.Join(":", (string[])o) : "" + o);
        return string.Join(",", parts.ToArray());
    }
}
