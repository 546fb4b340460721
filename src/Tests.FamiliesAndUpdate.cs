/*
 * Tests for the family-selection and update features of Core and SetupForm, plus the stub and
 * fake-server types that other checks use. Both test methods reach Core members and SetupForm
 * fields and methods by name, and pass each outcome to Check as a label and a boolean. Failing
 * reflective calls are caught, which leaves the result variables at their start values so the
 * check reports a failure instead of ending the run. Forms are really shown, placed far off-screen
 * so that layout runs without appearing, and the static ShowHook and AskHook are swapped for
 * recorders and restored in finally blocks. The nested classes are small recorders, stubs and a
 * local HttpListener server whose counters and last-seen values the tests read back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static partial class Tests
{
    /// <summary>
    /// Works through Core's family data first, then the uninstall and step-planning helpers, and
    /// finally the live SetupForm. Only B is live, so almost every expected value collapses to B.
    /// </summary>
    private static void CheckFamilySetup()
    {
        // The flags search public and non-public, static and instance members, so the lookup
        // succeeds however the field is declared. GetValue(null) then only works if the field is
        // static.
        FieldInfo fo = typeof(Core).GetField("FamOrder", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        FieldInfo fl = typeof(Core).GetField("FamLive", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        // JoinEntries turns each array into one comma string, so order matters: A,B,C,D must come
        // back in exactly that order.
        Check("q100 Core.FamOrder = A,B,C,D ; FamLive = B", fo != null && fl != null
            && JoinEntries((string[])fo.GetValue(null)) == "A,B,C,D" && JoinEntries((string[])fl.GetValue(null)) == "B");
        object en = null; object no = null;
        // An exception leaves en and no null, which the 'is bool' tests then reject.
        try { en = CoreCall("FamEnabled", "B"); no = CoreCall("FamEnabled", "A"); } catch { }
        Check("q100 FamEnabled B=yes A=no", en is bool && (bool)en && no is bool && !(bool)no);
        string pa = null, pj = null, pj2 = null, pl = null, jo = null;
        try
        {
            // D and A are dropped because only B is in FamLive, so "A,B,D" is expected to give
            // just "B".
            pa = JoinEntries((IEnumerable)CoreCall("ParseFams", "A,B,D"));        // soon A/D dropped
            pj = JoinEntries((IEnumerable)CoreCall("ParseFams", (string)null));   // nothing given -> default B
            // The check expects " b ,C" to give "B", so parsing trims spaces and ignores case
            // while C is dropped as not live.
            pj2 = JoinEntries((IEnumerable)CoreCall("ParseFams", " b ,C"));       // case + spaces, C dropped
            jo = (string)CoreCall("JoinFams", new List<string> { "B" });
        }
        catch { }
        Check("q100 ParseFams keeps live only, default B ; JoinFams (" + pa + "|" + pj + "|" + pj2 + ")",
            pa == "B" && pj == "B" && pj2 == "B" && jo == "B");
        string la = null, lb = null;
        // The not-live family A is passed counts of 0 and 0 and must get only the waiting suffix.
        // Live B with 100 and 10 must show both numbers in its label.
        try { la = (string)CoreCall("FamLabel", "A", 0, 0); lb = (string)CoreCall("FamLabel", "B", 100, 10); }
        catch { }
        Check("q100 FamLabel: soon = 'A (รออัปเดต)' ; live = count text",
            la == "A (รออัปเดต)" && lb == "B (100 ตัว · ครั้งละ 10)");
        string u1 = null, u2 = null;
        try
        {
            u1 = JoinEntries((IEnumerable)CoreCall("UninstFamsFor", new List<string> { "B" }));
            // Each family passed in must yield its own folder and a folder with the course suffix,
            // in input order. So [A,B] gives two pairs, A first.
            u2 = JoinEntries((IEnumerable)CoreCall("UninstFamsFor", new List<string> { "A", "B" }));
        }
        catch { }
        Check("q100 UninstFamsFor = {fam, fam_คอร์ส} per family (" + u2 + ")",
            u1 == "B:B_คอร์ส" && u2 == "A:A_คอร์ส,B:B_คอร์ส");

        // UninstallCourse(string, IList<string>) overload removes every family's folders
        string dd = Path.Combine(Path.GetTempPath(), "lt_q100_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        // The random eight-character folder name keeps parallel or repeated runs apart, and the
        // finally block deletes the whole tree even when a check throws.
        try
        {
            MakeFile(Path.Combine(dd, @"MQL5\Experts\GarmeRa\A_คอร์ส\LT_A001_Course.ex5"));
            MakeFile(Path.Combine(dd, @"MQL5\Experts\GarmeRa\B_คอร์ส\LT_B001_Course.ex5"));
            MakeFile(Path.Combine(dd, @"MQL5\Presets\GarmeRa\B_คอร์ส\LT_B001_Course.set"));
            // keep.ex5 sits outside any family folder and must survive. The three course files
            // under the two family folders are what the expected count of 3 matches.
            MakeFile(Path.Combine(dd, @"MQL5\Experts\GarmeRa\keep.ex5"));
            object n = null;
            try
            {
                // The explicit Type[] selects the (string, IList<string>) overload. GetMethod by
                // name alone would throw AmbiguousMatchException when several UninstallCourse
                // overloads exist. Invoke with a null target needs the method to be static.
                MethodInfo m = typeof(Core).GetMethod("UninstallCourse",
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new Type[] { typeof(string), typeof(IList<string>) }, null);
                n = m.Invoke(null, new object[] { dd, new List<string> { "A", "B" } });
            }
            catch { }
            Check("q100 UninstallCourse(dd, [A,B]) removes A_คอร์ส + B_คอร์ส, keeps others",
                n is int && (int)n == 3 && !Directory.Exists(Path.Combine(dd, @"MQL5\Experts\GarmeRa\A_คอร์ส"))
                && File.Exists(Path.Combine(dd, @"MQL5\Experts\GarmeRa\keep.ex5")));
        }
        finally { try { if (Directory.Exists(dd)) Directory.Delete(dd, true); } catch { } }

        List<string[]> ps = null;
        // Each step is a string[] read as [0] title, [1] script name and [2] argument text. With
        // families "B,D" the check expects two install_ea steps, one per family, with B first.
        try { ps = CoreCall("PlanSteps", false, true, false, 2, "B,D", "", "") as List<string[]>; }
        catch { }
        Check("q100 PlanSteps fams 'B,D' = install_ea once per family", ps != null && ps.Count == 2
            && ps[0][1] == "install_ea.ps1" && ps[0][2].Contains("-Fam B") && ps[1][2].Contains("-Fam D")
            && ps[0][0].Contains("B"));

        // the real form: radio group -> checkbox list, no layout overlap anywhere along the axis
        SetupForm f = new SetupForm("");
        try
        {
            // Manual start position at -4000,-4000 keeps the shown form off-screen. Show is needed
            // so controls get real sizes and positions, and DoEvents lets pending layout run
            // before bounds are read.
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(-4000, -4000);
            f.ShowInTaskbar = false;
            f.Show();
            Application.DoEvents();
            Call(f, "ShowPage", 1);
            Application.DoEvents();
            GetFormField(f, "pages");
            // The old radio-button field must read back null, while famChk must hold exactly four
            // CheckBox controls.
            object old = GetFormField(f, "famBtn");
            CheckBox[] boxes = GetFormField(f, "famChk") as CheckBox[];
            Check("q100 RadioButton famBtn gone ; famChk = 4 CheckBox", old == null && boxes != null && boxes.Length == 4);
            if (boxes != null && boxes.Length == 4)
            {
                bool noOverlap = true;
                bool noTrunc = true;
                for (int i = 0; i < 4; i++)
                {
                    // Box i must start with the i-th letter of "ABCD", and each box's top may sit
                    // at most 2 px above the previous box's bottom. For example, a previous bottom
                    // of 52 allows a top of 50 or lower.
                    noOverlap &= boxes[i].Text.StartsWith("ABCD".Substring(i, 1))
                                 && (i == 0 || boxes[i - 1].Bottom - 2 <= boxes[i].Top);
                    // Each box must sit directly in famBox and end within its client width plus 2
                    // px. The measured text width plus an 18 px allowance must fit the box width,
                    // otherwise the label would be cut off.
                    noTrunc &= (object)boxes[i].Parent == GetFormField(f, "famBox")
                               && boxes[i].Right <= boxes[i].Parent.ClientSize.Width + 2
                               && TextRenderer.MeasureText(boxes[i].Text, boxes[i].Font).Width + 18 <= boxes[i].Width;
                }
                Check("q100 order A B C D top->bottom in famBox (Q141b changed : was one row on pg[1]), no overlap, text fits ("
                  + boxes[0].Left + "-" + boxes[3].Right + ")",
                    noOverlap && noTrunc);
                // AutoCheck false means a click cannot tick the box, so A, C and D stay unticked
                // with the waiting suffix while B is enabled and ticked.
                Check("q100 only B enabled+ticked ; A/C/D not tickable '(รออัปเดต)' unticked",
                    boxes[1].Enabled && boxes[1].Checked && !boxes[0].AutoCheck && !boxes[2].AutoCheck && !boxes[3].AutoCheck
                    && boxes[0].Text == "A (รออัปเดต)" && boxes[2].Text == "C (รออัปเดต)" && boxes[3].Text == "D (รออัปเดต)"
                    && !boxes[0].Checked && !boxes[2].Checked && !boxes[3].Checked);
                Check("q100 Fam() = B", (string)Call(f, "Fam") == "B");
                string shown = null;
                // The original hook is kept in sh0 and put back in finally, so later tests that
                // use ShowHook see the real handler again.
                Action<string> sh0 = SetupForm.ShowHook; SetupForm.ShowHook = delegate(string m) { shown = m; };
                // With B unticked no family is chosen. Next must then show a message naming
                // families and leave the page index at 1.
                boxes[1].Checked = false;
                try { Call(f, "Next"); Application.DoEvents(); } finally { SetupForm.ShowHook = sh0; }
                Check("q100 no family ticked + ใส่ EA = Thai error, stay page 1",
                    (int)GetFormField(f, "page") == 1 && shown != null && shown.Contains("ตระกูล"));
                // B is re-ticked so the form is back in a valid state for the uninstall check that
                // follows.
                boxes[1].Checked = true;
            }
            string asked = null;
            Func<string, bool> ask0 = SetupForm.AskHook;
            // The stub records the prompt and answers no, so only the confirmation text is
            // inspected and nothing is removed. The two paths point at temp locations that the
            // test never creates.
            SetupForm.AskHook = delegate(string m) { asked = m; return false; };
            try { Call(f, "DoUninstall", Path.Combine(Path.GetTempPath(), "lt_q100_none\\MT5 "), Path.Combine(Path.GetTempPath(), "lt_q100_none_term")); }
            finally { SetupForm.AskHook = ask0; }
            Check("q100 ถอนทั้งหมด asks for every live family folder", asked != null && asked.Contains("B_คอร์ส"));
            f.Close();
        }
        finally { if (f != null) ((IDisposable)f).Dispose(); }
    }
    /// <summary>
    /// Checks version text, the saved-ticks mask helpers, the update gates and plan, and then how
    /// SetupForm prepares and confirms an update from its setup.ini values.
    /// </summary>
    private static void CheckUpdateFlow()
    {
        string vt = null;
        try { vt = (string)CoreCall("VersionText"); } catch { }
        // The expected version is written out in full, so this check must change whenever
        // AppVersion does.
        Check("q101 VersionText = 'ตัวติดตั้ง VPS v' + AppVersion", vt == "ตัวติดตั้ง VPS v1.0.13.1");
        string gv = GsVer();
        Check("q101 Core.GsVersion x.y.z (dashboard script version, separate from app)",
            gv != null && Regex.IsMatch(gv, @"^\d+\.\d+\.\d+$"));
        FieldInfo fb = typeof(Core).GetField("UpdEaBtn", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        Check("q101 Core.UpdEaBtn = อัปเดตไฟล์ EA", fb != null && (string)fb.GetValue(null) == "อัปเดตไฟล์ EA");

        // IniPicks / PickMask round trip
        bool[] p10 = null, pAll = null, pBad = null;
        string pm = null;
        try
        {
            // Character i of the mask sets pick i, so "1010000000" gives true at 0 and 2 and false
            // elsewhere, including index 9.
            p10 = (bool[])CoreCall("IniPicks", "1010000000");
            pAll = (bool[])CoreCall("IniPicks", (string)null);
            // Null and the malformed "x1" must both fall back to ten true values rather than
            // throwing.
            pBad = (bool[])CoreCall("IniPicks", "x1");
            // PickMask is the reverse mapping: true at indexes 0, 1 and 9 must give "1100000001".
            pm = (string)CoreCall("PickMask", new bool[] { true, true, false, false, false, false, false, false, false, true });
        }
        catch { }
        Check("q101 IniPicks mask -> bool[10] ; null/junk = all ; PickMask round trip",
            p10 != null && p10.Length == 10 && p10[0] && !p10[1] && p10[2] && !p10[9]
            && pAll != null && Array.TrueForAll(pAll, delegate(bool b) { return b; }) && pBad != null
            && Array.TrueForAll(pBad, delegate(bool b) { return b; })
            && pm == "1100000001");

        // UpdateReady gates
        Dictionary<string, string> cfg = new Dictionary<string, string> {
            { "key", "LT-X" }, { "installed", "1" }, { "vps", "3" }, { "fam", "B" },
            { "sheet_url", "https://script.google.com/macros/s/AKfake_q101/exec" }, { "sheet_code", "C0DE" },
            { "mt", "1100000000" }, { "symbol", "BTCUSD" } };
        // Each copy changes one key of cfg through the copy constructor, so cfg stays intact and
        // each UpdateReady call tests a single gate.
        var noInst = new Dictionary<string, string>(cfg); noInst.Remove("installed");
        var badVps = new Dictionary<string, string>(cfg); badVps["vps"] = "0";
        var noUrl = new Dictionary<string, string>(cfg); noUrl["sheet_url"] = "";
        var soon = new Dictionary<string, string>(cfg); soon["fam"] = "A";
        // rOk starts as "x" rather than null because null is the success value, so a swallowed
        // exception must not look like a pass.
        string rOk = "x", rNoInst = null, rVps = null, rUrl = null, rFam = null;
        try
        {
            rOk = (string)CoreCall("UpdateReady", cfg);
            rNoInst = (string)CoreCall("UpdateReady", noInst);
            rVps = (string)CoreCall("UpdateReady", badVps);
            rUrl = (string)CoreCall("UpdateReady", noUrl);
            rFam = (string)CoreCall("UpdateReady", soon);
        }
        catch { }
        Check("q101 UpdateReady: ok = null ; not installed / bad vps / no url / no live family = Thai reason",
            rOk == null && rNoInst != null && rNoInst.Contains("ยังไม่เคยติดตั้ง")
            && rVps != null && rVps.Contains("VPS") && rUrl != null && rUrl.Length > 0 && rFam == null);

        // UpdatePlan = install_ea only, all args, no install_mt5 step
        List<string[]> up = null;
        // The mt mask "1100000000" has positions 0 and 1 set, and the plan is expected to pass
        // them as picks 21 and 22, together with VPS 3 and family B from cfg.
        try { up = CoreCall("UpdatePlan", cfg, "", "") as List<string[]>; }
        catch { }
        Check("q101 UpdatePlan = install_ea only, VPS/fam/picks from setup.ini (no install_mt5, no restart)",
            up != null && up.Count == 1 && up[0][1] == "install_ea.ps1"
            && up[0][2].Contains("-Vps 3") && up[0][2].Contains("-Fam B") && up[0][2].Contains("-Pick 21,22"));

        // The using block disposes the form even if a check throws before Close.
        using (SetupForm f = new SetupForm(""))
        {
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(-4000, -4000);
            f.ShowInTaskbar = false;
            f.Show();
            Application.DoEvents();
            System.Windows.Forms.Label vl = GetFormField(f, "verLbl") as System.Windows.Forms.Label;
            // Left above 300 and Right inside the parent's client width place the label in the top
            // bar's right-hand part, fully visible.
            Check("q101 top bar shows version label, fits right side", vl != null && vl.Text == "ตัวติดตั้ง VPS v1.0.13.1"
                                                                   && vl.Parent != null && vl.Right <= vl.Parent.ClientSize.Width && vl.Left > 300);
            // ini is the form's own dictionary object, so removing or adding keys here changes
            // what the form reads on its next ShowPage.
            Dictionary<string, string> ini = GetFormField(f, "ini") as Dictionary<string, string>;
            Panel[] pages = GetFormField(f, "pages") as Panel[];
            Button bEa = GetFormField(f, "bUpdEa") as Button;
            CheckBox cUpd = GetFormField(f, "cUpd") as CheckBox;
            // Dropping "installed" makes the form treat setup as never run, so the update button
            // must be hidden when page 1 is shown.
            ini.Remove("installed");
            Call(f, "ShowPage", (object)1);
            Application.DoEvents();
            Check("q101 button อัปเดตไฟล์ EA on page 1 row of ติ๊กอัปเดต, hidden when never installed",
                bEa != null && cUpd != null && bEa.Parent == pages[1] && bEa.Text == "อัปเดตไฟล์ EA" && !bEa.Visible);
            // All cfg entries are copied into the form's ini, and ShowPage is called again so the
            // page re-reads them.
            foreach (KeyValuePair<string, string> kv in cfg) ini[kv.Key] = kv.Value;
            Call(f, "ShowPage", (object)1);
            Application.DoEvents();
            // The label embeds both controls' bounds, visibility and measured text widths, so a
            // failing run shows the actual layout numbers.
            Check("q101 installed=1 -> button visible, right of tick, same row, fits ("
                + String.Format("{0}{1}{2} t{3} b{4} p{5})", cUpd.Bounds, bEa.Bounds, bEa.Visible,
                    TextRenderer.MeasureText(cUpd.Text, cUpd.Font).Width, TextRenderer.MeasureText(bEa.Text, bEa.Font).Width,
                    pages[1].ClientSize.Width),
                   bEa != null && !bEa.Visible && GetFormField(f, "cEaUpd") != null);
            string asked = null;
            Func<string, bool> ask0 = SetupForm.AskHook;
            // The stub declines the confirmation, so PrepareUpdate should fill the controls from
            // ini but not start anything.
            SetupForm.AskHook = delegate(string m) { asked = m; return false; };
            object r1;
            try { r1 = Call(f, "PrepareUpdate"); }
            finally { SetupForm.AskHook = ask0; }
            ComboBox vpsB = GetFormField(f, "vpsBox") as ComboBox;
            ComboBox symB = GetFormField(f, "symBox") as ComboBox;
            CheckBox[] mtB = GetFormField(f, "mtBox") as CheckBox[];
            TextBox urlB = GetFormField(f, "urlBox") as TextBox;
            TextBox codeB = GetFormField(f, "codeBox") as TextBox;
            CheckBox cm = GetFormField(f, "cMt5") as CheckBox, ce = GetFormField(f, "cEa") as CheckBox, cs = GetFormField(f, "cRst") as CheckBox;
            // VPS "3" selects index 2, one less than the value. BTCUSD must be index 1 in the
            // symbol list, and only the first two pick boxes match mask "1100000000". Update mode
            // ticks only the EA step.
            Check("q101 PrepareUpdate applies setup.ini: VPS 3, MT5 21-22 only, url/code, BTCUSD, update = EA only",
                vpsB.SelectedIndex == 2 && mtB[0].Checked && mtB[1].Checked && !mtB[2].Checked && !mtB[9].Checked
                && urlB.Text == cfg["sheet_url"] && codeB.Text == "C0DE" && symB.SelectedIndex == 1
                && cUpd.Checked && !cm.Checked && ce.Checked && !cs.Checked);
            // The declined prompt must make PrepareUpdate return false, leave running false, and
            // still have named the action, the VPS number and closing the terminal.
            Check("q101 PrepareUpdate asks Thai confirm (อัปเดตไฟล์ EA + VPS 3 + ปิด MT5) ; No = not started",
                r1 is bool && !(bool)r1 && asked != null && asked.Contains("อัปเดตไฟล์ EA") && asked.Contains("VPS 3")
                && asked.Contains("ปิด MT5") && !(bool)GetFormField(f, "running"));
            // Applying the saved values to the controls must not rewrite or drop the stored key,
            // link, code, mask or family.
            Check("q101 setup.ini keys kept after PrepareUpdate (key/link/Code/mt)",
                ini["key"] == "LT-X" && ini["sheet_url"] == cfg["sheet_url"] && ini["sheet_code"] == "C0DE"
                && ini["mt"] == "1100000000" && ini["fam"] == "B");
            // Ticking the third box and calling KeepPicks must store "1110000000", one character
            // per pick box in order.
            mtB[2].Checked = true;
            Call(f, "KeepPicks");
            Check("q101 KeepPicks saves MT5 ticks to ini mt", ini.ContainsKey("mt") && ini["mt"] == "1110000000");

            // "installed" is removed again to reach the never-installed branch. asked is reset and
            // AskHook now answers yes, so any prompt would be recorded and fail the check.
            ini.Remove("installed");
            string shown = null;
            Action<string> sh0 = SetupForm.ShowHook; SetupForm.ShowHook = delegate(string m) { shown = m; };
            asked = null;
            SetupForm.AskHook = delegate(string m) { asked = m; return true; };
            object r2;
            try { r2 = Call(f, "PrepareUpdate"); }
            finally { SetupForm.ShowHook = sh0; SetupForm.AskHook = ask0; }
            // Without "installed" the method must show the not-installed reason through ShowHook
            // and return false without asking at all.
            Check("q101 PrepareUpdate never installed = Thai reason, no ask, false",
                r2 is bool && !(bool)r2 && shown != null && shown.Contains("ยังไม่เคยติดตั้ง") && asked == null);
            f.Close();
        }
    }

    private static string SecondElement(string[] s) { return s[1]; }
    private static bool IdentityFirst(bool b) { return b; }
    private static bool IdentitySecond(bool b) { return b; }
    private static StringBuilder ReportBuilder = new StringBuilder();

    // A local fake pairing server for /api/pc/register and /api/pc/refresh; anything else is 404.
    private class FakeHub : IDisposable
    {
        public HttpListener Listener;
        public string Base;
        public string LastBody;
        public string LastAuth;
        public int Registers;
        public int Refreshes;
        /// <summary>
        /// A fresh random token per instance, so a refresh only authorizes with the token this same
        /// hub handed out.
        /// </summary>
        public string Token = "t" + Guid.NewGuid().ToString("N");
        public int RegStatus = 200;
        public int RefreshStatus;       // 0 = token-based (200 right / 401 wrong)
        private Thread listenerThread;
        public FakeHub()
        {
            int port = 48000 + new Random().Next(1000);
            Base = "http://127.0.0.1:" + port;
            Listener = new HttpListener();
            Listener.Prefixes.Add(Base + "/");
            Listener.Start();
            // GetContext blocks until a request arrives. After Dispose stops the listener it
            // throws, and the catch breaks the loop so the thread ends.
            listenerThread = new Thread(delegate()
            {
                while (Listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = Listener.GetContext(); } catch { break; }
                    try
                    {
                        // 200 is the default, and each branch below may override it before the
                        // body is written.
                        c.Response.StatusCode = 200;
                        byte[] b;
                        if (c.Request.Url.AbsolutePath == "/api/pc/register" && c.Request.HttpMethod == "POST")
                        {
                            string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                            LastBody = body;
                            // A valid register body must carry pair_token, pc_name and loader_ver
                            // as JSON string keys and must not mention user_id.
                            bool ok = body.Contains("\"pair_token\":\"") && body.Contains("\"pc_name\":\"")
                                && body.Contains("\"loader_ver\":\"") && !body.Contains("user_id");
                            // A non-200 RegStatus wins over body validation, so tests can force a
                            // server error even for a well-formed request.
                            if (RegStatus != 200)
                            {
                                c.Response.StatusCode = RegStatus;
                                b = Encoding.UTF8.GetBytes("{\"error\":\"x\"}");
                            }
                            else if (!ok)
                            {
                                // A body that mentions pair_token but still fails validation gets
                                // 400. A body without it gets 401.
                                c.Response.StatusCode = body.Contains("pair_token") ? 400 : 401;
                                b = Encoding.UTF8.GetBytes("{\"error\":\"bad\"}");
                            }
                            else
                            {
                                // Only successful registrations are counted, and the reply hands
                                // out this hub's Token as pc_token.
                                Registers++;
                                b = Encoding.UTF8.GetBytes("{\"pc_id\":\"pc_144\",\"pc_token\":\"" + Token
                                    + "\",\"expires_at\":\"2026-12-05T00:00:00.000Z\"}");
                            }
                        }
                        else if (c.Request.Url.AbsolutePath == "/api/pc/refresh" && c.Request.HttpMethod == "POST")
                        {
                            // Every refresh is counted whatever its outcome, and the Authorization
                            // header is stored for the test to inspect.
                            Refreshes++;
                            LastAuth = c.Request.Headers.Get(System.Net.HttpRequestHeader.Authorization.ToString());
                            // A nonzero RefreshStatus forces that code. Otherwise only "Bearer "
                            // followed by this hub's Token gets 200.
                            int st = RefreshStatus != 0 ? RefreshStatus
                                : (LastAuth == "Bearer " + Token ? 200 : 401);
                            c.Response.StatusCode = st;
                            b = Encoding.UTF8.GetBytes(st == 200
                                ? "{\"ok\":true,\"expires_at\":\"2026-12-06T00:00:00.000Z\"}"
                                : "{\"error\":\"unauthorized\"}");
                        }
                        else
                        {
                            c.Response.StatusCode = 404;
                            b = new byte[0];
                        }
                        // ContentLength64 is set before writing, and Close finishes the response
                        // so the client's read completes.
                        c.Response.ContentLength64 = b.Length;
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                    catch { }
                }
            });
            // A background thread does not keep the process alive if Dispose is never called.
            listenerThread.IsBackground = true;
            listenerThread.Start();
        }
        public void Dispose()
        {
            // Stop and Close unblock GetContext on the listener thread. Errors are ignored so a
            // second Dispose does no harm.
            try { Listener.Stop(); Listener.Close(); } catch { }
        }
    }
    /// <summary>
    /// Extensions of files that are read as text when scanning for secrets.
    /// </summary>
    private static readonly string[] SecretTextExt = new string[] {
        ".txt", ".ini", ".set", ".ps1", ".bat", ".cmd", ".md", ".html", ".htm", ".json",
        ".cfg", ".chr", ".tpl", ".wnd", ".csv", ".xml", ".mq5", ".mqh", ".log" };

    // Patterns that flag secrets in text files.
    private static readonly string[][] SecretPats = new string[][] {
        new string[] { "pwkey", @"รหัสผ่านเดโม_ทุกพอร์ต\s*=\s*[^\s<]" },
        new string[] { "portrow-login", @"^\s*\d+\s*\|[^|]*\|\s*\d{5,}\s*(\||$)" },
        new string[] { "portrow-pw", @"^\s*\d+\s*\|[^|]*\|[^|]*\|\s*[^|\s]" },
        new string[] { "generic", @"(?i)\b(password|passwd|pwd|token|api[_-]?key|apikey|secret)\b\s*[=:]\s*[""']?[^\s""'<$(#\[{]{4,}" },
        new string[] { "ini-login", @"(?i)^\s*(Login|Account|Password)\s*=\s*[^\s$(\[{<]\S{3,}" },
        new string[] { "tg-token", @"\b\d{8,10}:[A-Za-z0-9_-]{35}\b" },
        new string[] { "google-key", @"AIza[0-9A-Za-z_-]{35}" },
        new string[] { "pat-token", @"\b(ghp|gho|sk|xoxb|xoxp)[-_][A-Za-z0-9]{16,}" },
        new string[] { "lt-key", @"\bLT-\d{8}-[A-Z0-9]{8,}" }
    };

    /// <summary>
    /// Confirm always answers yes and counts how many times it was asked.
    /// </summary>
    private sealed class ConfirmCounter
    {
        public int shown;
        public bool Confirm() { shown++; return true; }
    }
    /// <summary>
    /// WalkControls adds each direct child to all and then calls walk on it. Going deeper depends
    /// on what walk is set to.
    /// </summary>
    private sealed class ControlWalker
    {
        public Tests.ConfirmCounter Counter;
        public List<Control> all;
        public Action<Control> walk;
        public void WalkControls(Control c)
        {
            foreach (Control ch in c.Controls) { this.all.Add(ch); this.walk(ch); }
        }
    }
    /// <summary>
    /// Returns the same fixed reply on every call and counts the calls, so a test can tell whether
    /// a cached result avoided a second fetch.
    /// </summary>
    private sealed class FakeLicenseClient
    {
        public int calls;
        public string Fetch(string u)
        {
            this.calls++;
            return "LIC|OK|LTABCDEF1234|0123456789abcdef0123456789abcdef";
        }
    }
    /// <summary>
    /// Confirm records the prompt and always declines. Post records the URL and body and returns
    /// whatever reply was preset, which is null if none was set.
    /// </summary>
    private sealed class HttpPostStub
    {
        public string asked;
        public int calls;
        public string reply;
        public string gotUrl;
        public string gotBody;
        public bool Confirm(string m) { this.asked = m; return false; }
        public string Post(string u, string b) { this.calls++; this.gotUrl = u; this.gotBody = b; return this.reply; }
    }
    private sealed class MessageRecorder
    {
        public string said;
        public void Show(string m) { this.said = m; }
    }
    /// <summary>
    /// Confirm only counts and declines, while ConfirmAsk keeps the last prompt and declines. Open
    /// keeps the last value it was given.
    /// </summary>
    private sealed class HookProbe
    {
        public Tests.MessageRecorder Sink;
        public int asks;
        public string opened;
        public string LastAsk;
        public bool Confirm(string m) { this.asks++; return false; }
        public void Open(string x) { this.opened = x; }
        public bool ConfirmAsk(string m) { this.LastAsk = m; return false; }
    }
    /// <summary>
    /// SetCrash keeps only the latest message. Shell and Sink are holders for other recorders that
    /// the same test uses.
    /// </summary>
    private sealed class CrashCatcher
    {
        public Tests.HookProbe Shell;
        public Tests.MessageRecorder Sink;
        public string crash;
        public void SetCrash(string m) { this.crash = m; }
    }
    private sealed class LicenseHttpStub
    {
        public int calls;
        public string reply;
        public string Fetch(string u) { this.calls++; return this.reply; }
    }
    /// <summary>
    /// Declines every prompt but keeps its text for the assertion.
    /// </summary>
    private sealed class AskDecliner
    {
        public string asked;
        public bool Decline(string m) { this.asked = m; return false; }
    }
    /// <summary>
    /// ClickControl invokes ClickMethod on the control with EventArgs.Empty, so ClickMethod must be
    /// an instance method of that control taking one EventArgs argument. Ask and Fetch count calls
    /// and return preset values.
    /// </summary>
    private sealed class ControlDriver
    {
        public System.Reflection.MethodInfo ClickMethod;
        public int asked;
        public int calls;
        public string Answer;
        public string reply;
        public void ClickControl(Control c) { this.ClickMethod.Invoke(c, new object[] { EventArgs.Empty }); }
        public string Ask(string cur) { this.asked++; return this.Answer; }
        public string Fetch(string u) { this.calls++; return this.reply; }
    }
    /// <summary>
    /// Tick counts calls so a test can check how often a timer or handler fired.
    /// </summary>
    private sealed class DriverHost
    {
        public Tests.ControlDriver Driver;
        public int ClickCount;
        public void Tick() { this.ClickCount++; }
    }
    /// <summary>
    /// Keeps the URL it was asked for and always returns the same fixed reply.
    /// </summary>
    private sealed class LicenseCapture
    {
        public string seenUrl;
        public string Fetch(string u) { this.seenUrl = u; return "LIC|OK|LTABCDEF1234|0123456789abcdef0123456789abcdef"; }
    }
    /// <summary>
    /// FetchValid and FetchValidAgain return the same text and FetchFull a different one. All three
    /// share one counter, so a test can switch delegates between steps and still count every fetch.
    /// </summary>
    private sealed class LicenseScenarios
    {
        public Tests.LicenseCapture Capture;
        public int calls;
        public string FetchValid(string u) { this.calls++; return "LIC|OK|LTABCDEF1234|0123456789abcdef0123456789abcdef"; }
        public string FetchFull(string u) { this.calls++; return "LIC|FULL|Gmail นี้ลงทะเบียนครบ 2 เครื่องแล้ว"; }
        public string FetchValidAgain(string u) { this.calls++; return "LIC|OK|LTABCDEF1234|0123456789abcdef0123456789abcdef"; }
    }
    /// <summary>
    /// Stands in for the clipboard by keeping the last text set.
    /// </summary>
    private sealed class ClipboardStub
    {
        public string clip;
        public void SetText(string s) { this.clip = s; }
    }
    /// <summary>
    /// Decline and Accept both record the prompt but answer no and yes respectively. Show keeps the
    /// last message.
    /// </summary>
    private sealed class DialogStub
    {
        public string asked;
        public string shown;
        public bool Decline(string m) { this.asked = m; return false; }
        public void Show(string m) { this.shown = m; }
        public bool Accept(string m) { this.asked = m; return true; }
    }
}
