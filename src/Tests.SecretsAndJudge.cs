/*
 * Self-tests run inside the program. They feed fake inputs to core routines and to an off-screen
 * SetupForm, and pass each outcome to Check. Covered areas are scrubbing of the port data file,
 * scanning the embedded payload zip, building the pick argument, the judge's crash hint, failure
 * classification, started-tag detection, and the done page's colours. Most calls go by member name
 * through CoreCall or Call inside try/catch, so a missing or throwing member leaves the result
 * null and the check fails instead of aborting the run. StartedMt5JudgeTests mutates the shared
 * er/er2 dictionaries step by step, so its steps must stay in order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static partial class Tests {
    /// <summary>
    /// Writes the body to a temporary .ps1 file and runs it without a profile. It returns stdout,
    /// plus stderr after a "STDERR" marker. The prepended line makes PowerShell emit UTF-8, which
    /// matches the StandardOutputEncoding set below.
    /// </summary>
    public static string RunPowerShell(string body) {
        // The GUID in "N" format (32 hex digits, no dashes) gives every call its own script file,
        // so concurrent calls never overwrite each other.
        string f = Path.Combine(Path.GetTempPath(), "lt_q45_" + Guid.NewGuid().ToString("N") + ".ps1");
        // UTF8Encoding(true) writes a byte-order mark. Windows PowerShell reads BOM-less scripts
        // in the ANSI code page, which would garble non-ASCII text in the body.
        File.WriteAllText(f, "[Console]::OutputEncoding=[Text.Encoding]::UTF8\n" + body, new UTF8Encoding(true));
        try {
            using (Process p = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + f + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 })) {
                // Stderr is drained asynchronously while stdout is read synchronously. Reading
                // both pipes one after the other can deadlock once the unread pipe's buffer fills.
                Task<string> errReader = p.StandardError.ReadToEndAsync();
                string o = p.StandardOutput.ReadToEnd();
                // Stdout has already reached end of stream here, and the wait is capped at 180000
                // ms (3 minutes).
                p.WaitForExit(180000);
                return o + (errReader.Result.Length > 0 ? "\nSTDERR " + errReader.Result : "");
            }
        } finally {
            // Deletion is best-effort, so a locked file cannot replace the returned output or an
            // exception thrown inside the try.
            try { File.Delete(f); } catch {}
        }
    }

    /// <summary>
    /// Builds a single-quoted PowerShell literal, which expands neither $ nor backticks. Embedded
    /// quotes are doubled, so it's becomes 'it''s'.
    /// </summary>
    private static string QuotePsString(string s) { return "'" + s.Replace("'", "''") + "'"; }

    /// <summary>Scanner verified on FAKE data: blocks stuffed files, passes
    /// customer templates (empty values, comments, safe file names).</summary>
    public static List<string> SecretHits(string rel, string text) {
        var hits = new List<string>();
        string name = rel.Replace('\\', '/');
        // Keeps only the last path segment. Without a slash, LastIndexOf returns -1 and
        // Substring(0) keeps the whole name.
        name = name.Substring(name.LastIndexOf('/') + 1);
        // The match is case-insensitive. "secret", "token" and "credential" match anywhere in the
        // name, and .key/.pem/.env only at the end, so "app.ENV" is a hit.
        if (Regex.IsMatch(name, @"(?i)secret|\.key$|\.pem$|รหัสใช้งาน|token|credential|\.env$")) hits.Add(rel + ":0:filename");
        // Null text stands for entries that were not read, such as binaries or large files; they
        // get only the file-name check.
        if (text == null) return hits;
        // Removing CR lets CRLF and LF files split into the same lines; reported line numbers are
        // 1-based.
        var lines = text.Replace("\r", "").Split('\n');
        for (int i = 0; i < lines.Length; i++) {
            // Every pattern is tried on every line, so one line can produce several hits with
            // different labels.
            foreach (var p in SecretPats)
                if (Regex.IsMatch(lines[i], p[1])) hits.Add(rel + ":" + (i + 1) + ":" + p[0]);
        }
        return hits;
    }

    private static void PortTemplateAndPayloadTests() {
        // Stuffed fake file: a header password value, a row with a long number, a row password and
        // an api_key line. The check expects at least four hits.
        var bad = SecretHits(@"1_โปรแกรม/ข้อมูลพอร์ต.txt",
            "รหัสผ่านเดโม_ทุกพอร์ต = Fake1234*   <- x\n" +
            "1|01|123456789||\n" +
            "1|2|เลขพอร์ต|fakepw|\n" +
            "api_key=abcdef123456\n");
        // Same path as above, so the file name itself must not be a hit. The blank header,
        // placeholder rows and a code line that reads from a dictionary must give zero hits.
        var clean = SecretHits(@"1_โปรแกรม/ข้อมูลพอร์ต.txt",
            "รหัสผ่านเดโม_ทุกพอร์ต =          <- กรอกในหน้าโปรแกรม\n" +
            "1|01|เลขพอร์ต||\n1|1|เลขพอร์ต||\n" +
            "$pw = $kv['x']\n");
        Check("q49 secret scanner catches fake pw/login/key, passes template (" + bad.Count + "/" + clean.Count + ")",
            bad.Count >= 4 && clean.Count == 0);

        // x) Port-file blanking: templates +
        //    sandbox live data lose ALL passwords, MT5 logins and row passwords,
        //    so a bad ZIP can never deliver them.
        string src =
            "\uFEFFรหัสผ่านเดโม_ทุกพอร์ต = Fake1234*         <- รหัสผ่านที่ใช้ทุกพอร์ต\n" +
            "เซิร์ฟเวอร์=Exness-MT5TrialX    <- s\n" +
            "MaxBars=5001\n" +
            "# VPS|MT5|เลขพอร์ต|รหัสผ่าน|เซิร์ฟเวอร์\n" +
            "1|01|เลขพอร์ต||\n1|1|123456789||Exness-MT5Trial17\n1|2|223456789|own|S\n";
        string cleaned = null;
        // Sanitizing works on raw bytes. Any exception leaves cleaned null, which fails the check
        // below.
        try { cleaned = Encoding.UTF8.GetString((byte[])CoreCall("SanitizeUserDataBytes", new object[] { Encoding.UTF8.GetBytes(src) })); } catch {}
        // Values must be gone, including the server in row 1|1, which must come back as exactly
        // "1|1|…||". Row skeletons, MaxBars, the arrow comment after the header and the leading
        // BOM must all survive.
        bool scrub = cleaned != null
            && !cleaned.Contains("Fake1234") && !cleaned.Contains("123456789") && !cleaned.Contains("223456789") && !cleaned.Contains("own")
            && cleaned.Contains("1|1|เลขพอร์ต||") && cleaned.Contains("1|2|เลขพอร์ต||") && cleaned.Contains("1|01|เลขพอร์ต||")
            && cleaned.Contains("MaxBars=5001") && cleaned.Contains("<- รหัสผ่านที่ใช้ทุกพอร์ต") && cleaned.StartsWith("\uFEFF");
        // The follow-up only runs on a scrubbed result, because it needs the cleaned lines.
        if (scrub) {
            // Setting a password later (ApplyPassword) still works on the template.
            string[] lines = cleaned.TrimStart('\uFEFF').Replace("\r", "").Split('\n');
            // Expects the header to read "= Np9$x" and row 1|1 to carry the password in its fourth
            // field.
            string[] set = Core.ApplyPassword(lines, "Np9$x", new List<string> { "1" });
            scrub = set[0].StartsWith("รหัสผ่านเดโม_ทุกพอร์ต = Np9$x") && Array.IndexOf(set, "1|1|เลขพอร์ต|Np9$x|") >= 0;
        }
        Check("q49 port template: pw/login/row-pw/row-server wiped, rows+MaxBars kept, UI ApplyPassword still works", scrub);

        // y) Payload scan: the REAL ZIP has no secret values anywhere, and the
        //    port file is the clean template.
        var hits = new List<string>(); int scanned = 0; bool tmpl = false;
        // A missing resource leaves zs null, so the loop is skipped and scanned stays 0, which
        // fails the check on purpose.
        using (Stream zs = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload/kit.zip"))
        if (zs != null) using (var z = new System.IO.Compression.ZipArchive(zs, System.IO.Compression.ZipArchiveMode.Read)) {
            foreach (var ze in z.Entries) {
                // Names ending in "/" are directory entries with no content.
                if (ze.FullName.EndsWith("/")) continue;
                string ext = Path.GetExtension(ze.Name).ToLowerInvariant();
                string txt = null;
                // Only extensions listed in SecretTextExt and entries under 4 MiB (4,194,304
                // bytes) are read; others keep txt null.
                if (Array.IndexOf(SecretTextExt, ext) >= 0 && ze.Length < 4 * 1048576L)
                    using (var rd = new StreamReader(ze.Open(), Encoding.UTF8, true)) txt = rd.ReadToEnd();
                if (txt != null) scanned++;
                // A template needs a "…||" placeholder row, no pipe-bounded run of five or more
                // digits (e.g. "|123456789|"), and a header with nothing after "=" except an
                // optional arrow comment. (?m) makes ^ and $ match per line.
                if (ze.FullName == @"1_โปรแกรม/ข้อมูลพอร์ต.txt" && txt != null)
                    tmpl = txt.Contains("เลขพอร์ต||") && !Regex.IsMatch(txt, @"\|\s*\d{5,}\s*\|") && Regex.IsMatch(txt, @"(?m)^\s*รหัสผ่านเดโม_ทุกพอร์ต\s*=\s*(<-.*)?$");
                // Every file entry goes through SecretHits, unread ones too, so their names are
                // still checked.
                hits.AddRange(SecretHits(ze.FullName, txt));
            }
        }
        // Each hit is written to the report so a failing check shows the offending path and line.
        foreach (var h in hits) ReportBuilder.AppendLine("  hit " + h);
        // scanned > 0 stops an empty or missing zip from passing with zero hits.
        Check("q49 payload has no password/login/key values (scanned " + scanned + " text files, hits " + hits.Count + ")", scanned > 0 && hits.Count == 0);
        Check("q49 payload port file = empty template (customer fills via UI)", tmpl);
    }

    /// <summary>Crashed-MT5 diagnosis (AVX), optional
    /// MT5 pick (sub-range wave), UI checkboxes, page fits or scrolls.</summary>
    private static void PickArgAndSetupUiTests() {
        // a+b) PickArg: default pick = empty (full wave unchanged); subsets = "-Pick 1,3".
        Func<int, bool[]> firstN = n => { var m = new bool[10]; for (int i = 0; i < n; i++) m[i] = true; return m; };
        // firstN(n) is a 10-element tick mask with the first n set. The expected strings pair the
        // second argument 2 with labels 11 and 12.
        object def = null, one = null, second = null, none = null;
        try {
            def = CoreCall("PickArg", new object[] { firstN(10), 1 });
            one = CoreCall("PickArg", new object[] { firstN(1), 1 });
            second = CoreCall("PickArg", new object[] { firstN(2), 2 });
            none = CoreCall("PickArg", new object[] { firstN(0), 1 });
        } catch {}
        // The "as string" casts make a null or non-string result fail rather than throw.
        Check("q68 pick all = no arg (default 11-port unchanged)", (def as string) == "");
        Check("q68 pick MT5 1 only = ' -Pick 1'", (one as string) == " -Pick 1");
        Check("q68 vps2 first two = ' -Pick 11,12'", (second as string) == " -Pick 11,12");
        Check("q68 pick none = client 01 only ' -Pick 0'", (none as string) == " -Pick 0");

        // c) Judge: FAIL + AVX-crash detail -> Thai hint; other error -> none.
        var peEr = new Dictionary<string, string>();
        var peRl = new Dictionary<string, string>();
        // Keys are "step | MT5 n". peEr holds the status and peRl the full detail line that
        // carries the crash code.
        peEr["ติดตั้ง MT5 | MT5 9"] = "ERROR";
        peRl["ติดตั้ง MT5 | MT5 9"] = "MT5 9 | Master | ERROR | MT5 เปิดแล้วดับเอง (0xC000001D = x) ; CPU y ; AVX ไม่มี";
        var res = Core.Judge(peEr, peRl, new List<string>(), null, null);
        // Hint is looked up as a public field by name. If it is absent, hf is null and both judge
        // checks fail.
        var hf = typeof(Core.Verdict).GetField("Hint");
        string jh = hf == null ? null : hf.GetValue(res) as string;
        Check("q68 judge AVX crash -> Thai hint (cause + fix)", jh != null && jh.Contains("AVX") && jh.Contains("ผู้ให้บริการ VPS"));
        // The same key is overwritten with a detail line lacking the crash code, so Hint must come
        // back null.
        peEr["ติดตั้ง MT5 | MT5 9"] = "ERROR";
        peRl["ติดตั้ง MT5 | MT5 9"] = "MT5 9 | Master | ERROR | clone ไม่ผ่าน";
        res = Core.Judge(peEr, peRl, new List<string>(), null, null);
        Check("q68 judge other error -> no AVX hint", hf != null && hf.GetValue(res) == null);

        // d) SetupForm MT5 picker: 10 checkboxes, labels
        //    from real port (11-20 for VPS 02), unticking all but the first MT5 changes
        //    the plan to '-Vps 2 -Pick 11', and the page fits or scrolls.
        using (SetupForm f = new SetupForm("")) {
            try {
                // Placing the form far off-screen and hiding it from the taskbar lets it lay out
                // real controls without appearing to the user.
                f.StartPosition = FormStartPosition.Manual; f.Location = new System.Drawing.Point(-4000, -4000); f.ShowInTaskbar = false; f.Show();
                Call(f, "ShowPage", new object[] { 1 }); Application.DoEvents();
                var boxes = GetFormField(f, "mtBox") as CheckBox[];
                var vb = (ComboBox)GetFormField(f, "vpsBox");
                var cm5 = (CheckBox)GetFormField(f, "cMt5"); var cea = (CheckBox)GetFormField(f, "cEa");
                var pages = (Panel[])GetFormField(f, "pages");
                var pwMsg = GetFormField(f, "pwMsg") as Control;
                // Changing SelectedIndex fires the form's handlers; DoEvents lets them relabel the
                // checkboxes before they are read.
                vb.SelectedIndex = 0; Application.DoEvents();
                bool map = boxes != null && boxes.Length == 10;
                for (int i = 0; i < 10; i++) map = map && boxes[i].Checked && boxes[i].Text == (i + 1).ToString() && boxes[i].Visible;
                Check("q68 10 MT5 checkboxes, default all ticked, labels 1-10", map);
                vb.SelectedIndex = 1; Application.DoEvents();
                map = boxes != null && boxes.Length == 10;
                // VPS index 1 must relabel box i as 11+i, i.e. 11 to 20.
                for (int i = 0; i < 10; i++) map = map && boxes[i].Text == (11 + i).ToString();
                Check("q68 VPS 02 labels 11-20", map);
                List<string[]> plan = null;
                try { plan = Call(f, "Plan", new object[0]) as List<string[]>; } catch {}
                // Plan rows are string arrays with the argument at index 2. With all ten ticked,
                // no row may carry -Pick.
                Check("q68 plan all ticked = '-Vps 2' (unchanged)", plan != null && plan.Count == 3 && plan[0][2] == "-Vps 2" && !plan[1][2].Contains("-Pick"));
                // only first ticked -> wave '-Pick 11'
                if (boxes != null) for (int i = 1; i < boxes.Length; i++) boxes[i].Checked = false;
                plan = null;
                try { plan = Call(f, "Plan", new object[0]) as List<string[]>; } catch {}
                // Rows 0 and 1 must pick 11, while row 2 must be exactly "-Vps 2" with no pick.
                Check("q68 plan only first = mt5+ea '-Pick 11', restart no pick", plan != null && plan.Count == 3
                    && plan[0][2] == "-Vps 2 -Pick 11" && plan[1][2].Contains("-Vps 2 -Fam") && plan[1][2].Contains(" -Pick 11")
                    && plan[2][2] == "-Vps 2");
                // checkbox row sits between MT5 step and EA step, inside the page width
                bool rowOk = boxes != null && boxes.Length == 10 && cm5.Bottom <= boxes[0].Top && !(boxes[0].Bottom > cea.Top);
                // Each box must end at least 4 px inside the page's client width, share the first
                // box's top, and start at or after the previous box's right edge.
                if (rowOk) for (int i = 0; i < 10; i++) rowOk = rowOk && boxes[i].Right <= pages[1].ClientSize.Width - 4 && boxes[i].Top == boxes[0].Top
                    && (i == 0 || boxes[i-1].Right <= boxes[i].Left);
                Control selectAll = null;
                // Looks up a control on page 6 by a text prefix; if several match, the last one
                // wins.
                foreach (Control c in pages[6].Controls) if (c.Text.StartsWith("ดึงเลขพอร์ตทุกพอร์ตจากหน้าบัญชีบนเว็บโบรกเกอร์")) selectAll = c;
                // rowH is one line of text in the form's font, used as the room needed below
                // pwMsg.
                int rowH = System.Windows.Forms.TextRenderer.MeasureText("ทดสอบ Ag", f.Font).Height;
                // Verify the row itself and scrolling support.
                Check("q68 checkbox row between MT5 step and EA step, no overlap, page fits (" + (pwMsg == null ? -1 : pwMsg.Top + rowH) + "<=" + pages[1].ClientSize.Height + " or scrolls : superseded by Q126 small screens scroll)",
                    rowOk && pwMsg != null && selectAll != null && ((pwMsg.Top + rowH <= pages[1].ClientSize.Height) || pages[1].AutoScroll));
                f.Close();
            } finally { f.Dispose(); }
        }
    }

    /// <summary>
    /// Reads a public field by name. A null object or a missing field gives null, which callers
    /// guard with a null check before casting.
    /// </summary>
    private static object GetFieldValue(object v, string n) { if (v == null) return null; var fi = v.GetType().GetField(n); return fi == null ? null : fi.GetValue(v); }

    /// <summary>Crash-only failure policy, CpuWarning removed,
    /// started-MT5 detection, MarkerWaitSec=300.</summary>
    private static void StartedMt5JudgeTests() {
        // a) CpuWarning removed
        Check("q96 CpuWarning removed (AVX only on real 0xC000001D)", typeof(Core).GetMethod("CpuWarning", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) == null);
        // b) IsRealFail: missing exe/copy error/crash = real, soft approvals = wait
        object r1 = null, r2 = null, r3 = null, r4 = null, r5 = null;
        // Expected results: missing executable, copy error and crash code are real failures;
        // failed login and an EA that did not load are soft.
        try {
            r1 = CoreCall("IsRealFail", new object[] { "MT5 5 | Master | ERROR | ติดตั้งไม่สำเร็จ (ไม่มี terminal64.exe) กดซ้ำอีกครั้ง" });
            r2 = CoreCall("IsRealFail", new object[] { "MT5 5 | Master | FAIL | ล็อกอินไม่ผ่าน" });
            r3 = CoreCall("IsRealFail", new object[] { "MT5 5 | B005.ex5 | ERROR | Cannot find path 'C:\\x' because it does not exist." });
            r4 = CoreCall("IsRealFail", new object[] { "MT5 6 | B006.ex5 | FAIL | EA ไม่โหลด" });
            r5 = CoreCall("IsRealFail", new object[] { "MT5 7 | Master | ERROR | MT5 เปิดแล้วดับเอง (0xC000001D = x)" });
        } catch {}
        // "is bool" guards against a null result, which would remain if the call threw.
        Check("q96 IsRealFail: missing exe/copy error/crash = real ; login/EA not loaded = soft",
            (r1 is bool && (bool)r1) && (r2 is bool && !(bool)r2) && (r3 is bool && (bool)r3) && (r4 is bool && !(bool)r4) && (r5 is bool && (bool)r5));
        // c) JudgeRun: EA not loaded + started MT5 without marker = WAIT
        var er = new Dictionary<string, string>();
        var er2 = new Dictionary<string, string>();
        // Scenario: tag 5 installed but its EA failed softly, tag 6 has no data folder after 120
        // s, tag 7 passed, and 01 was skipped.
        er["ติดตั้ง MT5 | MT5 5"] = "PASS"; er["ติดตั้ง EA | MT5 5"] = "FAIL"; er2["ติดตั้ง EA | MT5 5"] = "MT5 5 | B005.ex5 | FAIL | EA ไม่โหลด";
        er["ติดตั้ง MT5 | MT5 6"] = "ERROR"; er2["ติดตั้ง MT5 | MT5 6"] = "MT5 6 | Master | ERROR | ไม่พบโฟลเดอร์ข้อมูลหลังเปิด 120 วิ (MT5 เปิดอยู่ 1 ตัว)";
        er["ติดตั้ง MT5 | MT5 7"] = "PASS";
        er["ติดตั้ง EA | MT5 01"] = "ข้าม";
        var gr = new List<string>();
        var egr = new List<string> { "01", "5", "6", "7" };
        var wav = new List<string> { "5", "6", "7" };
        object pr = null;
        // All of 5, 6 and 7 count as started, so the expected outcome is Ok, Fail 0, no Bad lines
        // and Wait exactly "5,6,7".
        try { pr = CoreCall("JudgeRun", new object[] { er, er2, gr, egr, wav, new List<string> { "01", "5", "6", "7" } }); } catch {}
        var w = GetFieldValue(pr, "Wait") as List<string>;
        Check("q96 started MT5 + soft fail/no marker = wait (yellow), not fail ; summary ok",
            pr != null && (bool)GetFieldValue(pr, "Ok") && (int)GetFieldValue(pr, "Fail") == 0 && ((List<string>)GetFieldValue(pr, "Bad")).Count == 0 && w != null && string.Join(",", w.ToArray()) == "5,6,7");
        // d) MT5 not started (no data dir, not running) = real fail
        object pr2 = null;
        // Only 01 and 5 are started here. Tags 6 and 7 must land in Bad, even though 7 passed,
        // while 5 stays pending.
        try { pr2 = CoreCall("JudgeRun", new object[] { er, er2, gr, egr, wav, new List<string> { "01", "5" } }); } catch {}
        string bad = pr2 == null ? "" : string.Join("\n", ((List<string>)GetFieldValue(pr2, "Bad")).ToArray());
        Check("q96 MT5 not started (no data dir, not running) = red", pr2 != null && !(bool)GetFieldValue(pr2, "Ok") && bad.Contains("MT5 6") && bad.Contains("MT5 7") && !bad.Contains("MT5 5"));
        // e) crash still red + AVX hint
        er["ติดตั้ง MT5 | MT5 7"] = "ERROR"; er2["ติดตั้ง MT5 | MT5 7"] = "MT5 7 | Master | ERROR | MT5 เปิดแล้วดับเอง (0xC000001D = x)";
        object pr3 = null;
        try { pr3 = CoreCall("JudgeRun", new object[] { er, er2, gr, egr, wav, new List<string> { "01", "5", "6", "7" } }); } catch {}
        Check("q96 real crash in started MT5 stays red + AVX hint", pr3 != null && !(bool)GetFieldValue(pr3, "Ok") && (int)GetFieldValue(pr3, "Fail") == 1 && GetFieldValue(pr3, "Hint") != null);
        // Restores tag 7 to its earlier state so the summary and Finish below judge the same data
        // as pr.
        er["ติดตั้ง MT5 | MT5 7"] = "PASS"; er2.Remove("ติดตั้ง MT5 | MT5 7");
        // f) final summary headline + yellow per MT5, no red
        object s = null;
        // Summary rows are [kind, text]; pr comes from the first judge run.
        try { s = CoreCall("Summary", new object[] { pr }) as List<string[]>; } catch {}
        string ss = ""; bool sawWarn = false; bool hasBadLine = false;
        // Joins the row texts, watches for the pending warn line for tag 5, and notes any "bad"
        // row.
        if (s != null) foreach (var line in (List<string[]>)s) { ss = ss + line[1] + "\n"; if (line[0] == "warn" && line[1].Contains("MT5 5 กำลังอัปเดตครั้งแรก — เปิดเองได้ปกติ")) sawWarn = true;
            if (line[0] == "bad") hasBadLine = true; }
        Check("q96 summary: success headline + 'ผ่าน 2   รอ 3   ไม่ผ่าน 0   ข้าม 1' + yellow per MT5, no red, no AVX",
            s != null && ss.StartsWith("✔ ติดตั้งเสร็จเรียบร้อย") && ss.Contains("ผ่าน 2   รอ 3   ไม่ผ่าน 0   ข้าม 1") && sawWarn && !hasBadLine && !ss.Contains("AVX"));
        // g) StartedTags: data dir | running process | origin.txt, not just exe
        string wavRoot = Path.Combine(Path.GetTempPath(), "lt_q96_" + Guid.NewGuid().ToString("N"));
        string t1 = Path.Combine(wavRoot, "MetaTrader 5 ");
        string termDir = Path.Combine(wavRoot, "Terminal");
        // Tag folders are the prefix plus the tag. Tags 5, 6, 7 and 9 get only an executable, and
        // tag 8 gets no folder.
        foreach (string tg in new[] { "5", "6", "7", "9" }) { Directory.CreateDirectory(t1 + tg); File.WriteAllText(Path.Combine(t1 + tg, "terminal64.exe"), "x"); }
        // MQL5 and logs subfolders give tag 5 a data directory.
        foreach (string sub in new[] { "MQL5", "logs" }) Directory.CreateDirectory(Path.Combine(t1 + "5", sub));
        // origin.txt is written in UTF-16 and points at tag 9's folder.
        string or9 = Path.Combine(termDir, "H9"); Directory.CreateDirectory(or9); File.WriteAllText(Path.Combine(or9, "origin.txt"), t1 + "9", System.Text.Encoding.Unicode);
        object st = null;
        // The running-process path for tag 6 is upper-cased, so matching it requires a
        // case-insensitive comparison.
        try { st = CoreCall("StartedTags", new object[] { new List<string> { "5", "6", "7", "8", "9" }, t1, termDir, new List<string> { Path.Combine(t1 + "6", "terminal64.exe").ToUpperInvariant() } }); } catch {}
        Check("q96 StartedTags = 5 (data dir) 6 (running) 9 (origin) ; 7 exe only, 8 none = not started",
            st is List<string> && string.Join(",", ((List<string>)st).ToArray()) == "5,6,9");
        // Cleanup is best-effort and does not affect the result.
        try { Directory.Delete(wavRoot, true); } catch {}
        // h) MarkerWaitSec = 300
        var fi = typeof(SetupForm).GetField("MarkerWaitSec", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        Check("q96 marker poll up to ~5 min", fi != null && (int)fi.GetRawConstantValue() == 300);
        // j) done page: green success headline + yellow pending line
        using (SetupForm f = new SetupForm("")) {
            // Loads the form's results, result lines and expectations with the same data the judge
            // tests used.
            var rsD = GetFormField(f, "results") as Dictionary<string, string>; var rlD = GetFormField(f, "resLines") as Dictionary<string, string>; var expD = GetFormField(f, "expect") as List<string>;
            foreach (var kv0 in er) rsD[kv0.Key] = kv0.Value; foreach (var kv1 in er2) rlD[kv1.Key] = kv1.Value; expD.AddRange(egr);
            // finOk stays false if Finish throws.
            bool finOk = false; try { Call(f, "Finish", new object[] { gr, wav, new List<string> { "01", "5", "6", "7" } }); finOk = true; } catch {}
            var doneLbl = GetFormField(f, "doneLbl") as RichTextBox;
            bool stepsYellow = false; bool headGreen = false;
            if (doneLbl != null) {
                int ti = doneLbl.Text.IndexOf("MT5 6 กำลังอัปเดตครั้งแรก — เปิดเองได้ปกติ");
                // Selecting five characters of the tag 6 pending line exposes its colour, which is
                // compared by ARGB with SetupForm.Yellow.
                if (ti >= 0) { doneLbl.Select(ti, 5); stepsYellow = doneLbl.SelectionColor.ToArgb() == SetupForm.Yellow.ToArgb(); }
                // The first three characters of the headline must carry SetupForm.Good.
                doneLbl.Select(0, 3);
                headGreen = doneLbl.Text.StartsWith("✔ ติดตั้งเสร็จเรียบร้อย") && doneLbl.SelectionColor.ToArgb() == SetupForm.Good.ToArgb();
            }
            Check("q96 done page: green success headline + yellow pending line", finOk && doneLbl != null && headGreen && stepsYellow && !doneLbl.Text.Contains("AVX"));
        }
        // k) payload unchanged by the crash-only policy (manifest still 100 + .set)
        int ex5 = 0, setN = 0;
        foreach (var lm in Core.ManifestFiles(Core.PayloadManifest()) ) {
            // Counts manifest paths (third field) of the form LT_B plus three digits, a slash-free
            // name and _Course; the same is done for .set below.
            if (System.Text.RegularExpressions.Regex.IsMatch(lm[2], @"^1_โปรแกรม/EA/B_คอร์ส/LT_B\d{3}_[^/]+_Course\.ex5$")) ex5++;
            if (System.Text.RegularExpressions.Regex.IsMatch(lm[2], @"^1_โปรแกรม/EA/B_คอร์ส/LT_B\d{3}_[^/]+_Course\.set$")) setN++;
        }
        // Expects exactly 100 of each kind.
        Check("q96 payload has 100 course EAs + 100 .set (" + ex5 + "/" + setN + ")", ex5 == 100 && setN == 100);
    }
}
