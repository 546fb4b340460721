using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// The install run: PowerShell steps, result lines, judging and the dashboard watch.
static partial class Core {
    // Pass and Skip carry the counts Summary prints; Bad holds the red lines, Wait the MT5 still updating.
    internal class Verdict { public bool Ok; public int Fail, Pass, Skip; public List<string> Bad = new List<string>(), Wait = new List<string>(); public string Hint; }
    internal const string Marker = "GarmeRa_ok.txt";   // written by the EA into MQL5\Files once it runs

    // -Command (not -File) so that quoted step args such as -EaDrop '<dir>' reach the script as values;
    // the link, Code and licence go by environment only, never on the command line.
    internal static string PsArgs(string script, string args) {
        return "-NoProfile -ExecutionPolicy Bypass -Command \"& '" + script.Replace("'", "''") + "' " + args + "; exit $LASTEXITCODE\"";
    }
    internal static Dictionary<string, string> SheetEnv(string url, string code) {
        return new Dictionary<string, string> { { "LT_SCRIPT_URL", (url ?? "").Trim() }, { "LT_CODE", (code ?? "").Trim() } };
    }
    internal static string DemoEnv(bool demo) { return demo ? "1" : ""; }

    // "MT5 <tag> | <what> | PASS|FAIL|ERROR|ข้าม | <text>", anywhere in the line (stderr lines carry "! ").
    static Match ResMatch(string line) { return Regex.Match(line ?? "", @"MT5 (\S+) \|[^|]*\| *(PASS|FAIL|ERROR|ข้าม) *\|(.*)"); }
    internal static string ResultOf(string line) { Match m = ResMatch(line); return m.Success ? m.Groups[2].Value : null; }
    // "EXPECT 1,2": the MT5s whose EA marker the run waits for.
    internal static string[] ParseExpect(string line) {
        Match m = Regex.Match(line ?? "", @"^\s*EXPECT\b(.*)$");
        return m.Success ? m.Groups[1].Value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries) : null;
    }
    // Red only for an ERROR that is not the first-start wait (no data folder yet): FAIL lines (login,
    // EA not loaded) are what a terminal still updating shows.
    internal static bool IsRealFail(string line) {
        Match m = ResMatch(line);
        return m.Success && m.Groups[2].Value == "ERROR" && !m.Groups[3].Value.Contains("ไม่พบโฟลเดอร์ข้อมูล");
    }

    // The Terminal\<hash> data folders whose origin.txt (UTF-16) names the MT5 installed in dir.
    static IEnumerable<string> OriginDirs(string termRoot, string dir) {
        if (!Directory.Exists(termRoot)) return new string[0];
        return Directory.GetDirectories(termRoot).Where(h => { string o = Path.Combine(h, "origin.txt");
            return File.Exists(o) && string.Equals(Slash(File.ReadAllText(o, Encoding.Unicode).Trim()), Slash(dir), StringComparison.OrdinalIgnoreCase); }).ToList();
    }
    static string Slash(string p) { return p.Replace('/', '\\').TrimEnd('\\'); }
    // The data folder of the MT5 installed in dir: the first of its OriginDirs, else dir itself when
    // it holds MQL5 and logs (portable); null when it never started.
    static string DataDir(string dir, string termRoot) {
        try { string h = OriginDirs(termRoot, dir).FirstOrDefault(); if (h != null) return h; } catch { }
        // Full path: off Windows "C:\..." is relative, and MONO_IOMAP maps backslashes in full paths only.
        string full = Path.GetFullPath(dir);
        return Directory.Exists(Path.Combine(full, "MQL5")) && Directory.Exists(Path.Combine(full, "logs")) ? full : null;
    }
    internal static List<string> MissingMarkers(List<string> expect, string basePath, string termRoot) {
        return expect.Where(t => { string d = DataDir(basePath + t, termRoot); return d == null || !File.Exists(Path.Combine(d, @"MQL5\Files\" + Marker)); }).ToList();
    }
    // Started = has a data folder, or its terminal64.exe is running; an exe alone is not enough.
    internal static List<string> StartedTags(List<string> expect, string basePath, string termRoot, List<string> running) {
        return expect.Where(t => DataDir(basePath + t, termRoot) != null
            || (running ?? new List<string>()).Any(p => string.Equals(p, Path.Combine(basePath + t, "terminal64.exe"), StringComparison.OrdinalIgnoreCase))).ToList();
    }

    // Real failures and step errors are red; a soft failure or a missing marker on an MT5 that started
    // is yellow (its first update can take minutes); on one that never started it is red.
    // started null = not known, taken as started.
    internal static Verdict JudgeRun(Dictionary<string, string> results, Dictionary<string, string> lines, List<string> errs, List<string> expect, List<string> noMarker, List<string> started) {
        Verdict v = new Verdict();
        var red = new HashSet<string>();
        var soft = new List<KeyValuePair<string, string>>();   // tag, line
        foreach (var kv in results ?? new Dictionary<string, string>()) {
            if (kv.Value == "PASS") { v.Pass++; continue; }
            if (kv.Value == "ข้าม") { v.Skip++; continue; }
            string line = null, tag = kv.Key.Contains("| MT5 ") ? kv.Key.Substring(kv.Key.LastIndexOf("| MT5 ") + 6) : null;
            // Without its line an ERROR counts as real.
            bool known = lines != null && lines.TryGetValue(kv.Key, out line);
            if (!known) line = kv.Key + " | " + kv.Value;
            if (tag != null && !(known ? IsRealFail(line) : kv.Value == "ERROR")) { soft.Add(new KeyValuePair<string, string>(tag, line)); continue; }
            v.Bad.Add(line);
            if (tag != null) red.Add(tag);
            if (line.Contains("0xC000001D")) v.Hint = "MT5 เปิดแล้วดับเอง (0xC000001D): CPU ของ VPS เครื่องนี้ไม่มีชุดคำสั่ง AVX ที่ MT5 ต้องใช้ แก้ได้โดยแจ้งผู้ให้บริการ VPS ให้ย้ายไปเครื่องที่ CPU รองรับ AVX หรือเปลี่ยนแพ็กเกจ VPS";
        }
        foreach (string e in errs ?? new List<string>()) v.Bad.Add(e);
        // A missing marker weighs like a soft failure, after them.
        foreach (string t in noMarker ?? new List<string>()) soft.Add(new KeyValuePair<string, string>(t, "MT5 " + t + " | ไม่ได้เปิด: ไม่พบโฟลเดอร์ข้อมูลและไม่ได้ทำงานอยู่"));
        foreach (var s in soft) {
            if (red.Contains(s.Key) || v.Wait.Contains(s.Key)) continue;
            if (started == null || started.Contains(s.Key)) v.Wait.Add(s.Key); else { v.Bad.Add(s.Value); red.Add(s.Key); }
        }
        v.Fail = v.Bad.Count;
        v.Ok = v.Fail == 0;
        return v;
    }
    internal static Verdict Judge(Dictionary<string, string> results, Dictionary<string, string> lines, List<string> errs, List<string> expect, List<string> noMarker) {
        return JudgeRun(results, lines, errs, expect, noMarker, null);
    }
    internal static List<string[]> Summary(Verdict v) {
        var r = new List<string[]> { v.Ok ? new[] { "good", "✔ ติดตั้งเสร็จเรียบร้อย" } : new[] { "bad", "✖ ติดตั้งไม่สำเร็จบางส่วน (ดูรายการสีแดง แล้วกดติดตั้งใหม่ได้)" },
            new[] { "", string.Format("ผ่าน {0}   รอ {1}   ไม่ผ่าน {2}   ข้าม {3}", v.Pass, v.Wait.Count, v.Fail, v.Skip) } };
        foreach (string t in v.Wait) r.Add(new[] { "warn", "MT5 " + t + " กำลังอัปเดตครั้งแรก — เปิดเองได้ปกติ" });
        foreach (string b in v.Bad) r.Add(new[] { "bad", "✖ " + b });
        if (v.Hint != null) r.Add(new[] { "bad", v.Hint });
        return r;
    }

    // ---- dashboard check from the MT5 logs: the EA prints "LT_DASH <KEY> | ..." lines ----
    static readonly Dictionary<string, string> DashBad = new Dictionary<string, string> {
        { "NO_URL", "ยังไม่ได้ใส่ลิงก์เว็บแอป (/exec) ในช่อง Script_URL ของ EA" },
        { "NO_CODE", "ยังไม่ได้ใส่ Code ในช่อง Code ของ EA (ใช้ Code เดียวกับในชีต)" },
        { "E4014", "MT5 ยังไม่อนุญาต WebRequest: Tools > Options > Expert Advisors ติ๊ก Allow WebRequest แล้วเพิ่ม https://script.google.com" },
        { "WEB_ERR", "ส่งข้อมูลขึ้นเว็บแอปไม่ได้: ตรวจอินเทอร์เน็ต และอนุญาต WebRequest ให้ https://script.google.com ใน MT5" },
        { "NOT_EXEC", "ลิงก์เว็บแอปใช้ไม่ได้: ต้องเป็นลิงก์ที่ลงท้าย /exec และตั้งสิทธิ์ผู้เข้าถึงเป็น Anyone (ทุกคน)" },
        { "HTTP", "ลิงก์เว็บแอปใช้ไม่ได้: ต้องเป็นลิงก์ที่ลงท้าย /exec และตั้งสิทธิ์ผู้เข้าถึงเป็น Anyone (ทุกคน)" },
        { "BAD_CODE", "Code ไม่ตรงกับในชีต: แก้ Code ใน EA ให้ตรงกับชีต" } };
    // The latest status wins; Algo Trading is a state of its own that only AUTOTRADE_ON clears.
    internal static List<string[]> DashCheck(string eaLog, string termLog) {
        var r = new List<string[]>();
        eaLog = eaLog ?? ""; termLog = termLog ?? "";
        if (!eaLog.Contains("LT_DASH START") && !termLog.Contains("loaded successfully")) {
            r.Add(new[] { "bad", "EA ยังไม่ติดกราฟ: เปิด MT5 แล้วลาก EA ใส่กราฟ (ติ๊ก Allow Algo Trading)" });
            return r;
        }
        string st = null, time = ""; bool algoOff = false;
        foreach (string l in eaLog.Split('\n')) {
            Match m = Regex.Match(l, @"LT_DASH (\w+)");
            string k = m.Success ? m.Groups[1].Value : l.Contains("4014") ? "E4014" : null;
            if (k == "AUTOTRADE_OFF" || k == "AUTOTRADE_ON") algoOff = k == "AUTOTRADE_OFF";
            else if (k != null) { st = k == "START" ? null : k; string[] f = l.Split('\t'); time = f.Length > 2 ? f[2] : ""; }
        }
        if (algoOff) r.Add(new[] { "bad", "Algo Trading ปิดอยู่: กดปุ่ม Algo Trading บนแถบเครื่องมือ MT5 ให้เป็นสีเขียว" });
        if (st == "HB_OK") r.Add(new[] { "good", "ส่งข้อมูลขึ้นแดชบอร์ดได้แล้ว (hb " + time + ")" });
        else if (st != null && DashBad.ContainsKey(st)) r.Add(new[] { "bad", DashBad[st] });
        else r.Add(new[] { "warn", "EA ติดกราฟแล้ว รอส่งข้อมูลขึ้นแดชบอร์ดครั้งแรก" + (st == null ? "" : " (" + st + ")") });
        return r;
    }
    // The EA log MQL5\Logs and the journal logs of that day, both UTF-16; a missing one reads as "".
    internal static List<string[]> DashCheckDir(string dir, DateTime day) {
        Func<string, string> rd = p => { try { return File.Exists(p) ? File.ReadAllText(p, Encoding.Unicode) : ""; } catch { return ""; } };
        string d = day.ToString("yyyyMMdd") + ".log";
        return DashCheck(rd(Path.Combine(dir, @"MQL5\Logs\" + d)), rd(Path.Combine(dir, @"logs\" + d)));
    }
    // Every MT5 under basePath that got our EAs (MQL5\Experts\LazyTrader), rows prefixed "MT5 <tag>: ".
    internal static List<string[]> DashCheckAll(string termRoot, string basePath, DateTime now) {
        var r = new List<string[]>();
        // Split by hand at the last separator, so a Windows basePath splits the same off Windows.
        int i = basePath.LastIndexOfAny(new[] { '\\', '/' });
        string parent = Path.GetFullPath(basePath.Substring(0, i + 1)), pre = basePath.Substring(i + 1);
        if (!Directory.Exists(parent)) return r;
        var tags = Directory.GetDirectories(parent, pre + "*").Select(x => Path.GetFileName(x).Substring(pre.Length));
        foreach (string tag in tags.OrderBy(t => t.PadLeft(3, '0')).ThenBy(t => -t.Length)) {
            string d = DataDir(basePath + tag, termRoot);
            if (d == null || !Directory.Exists(Path.Combine(d, @"MQL5\Experts\LazyTrader"))) continue;
            foreach (string[] x in DashCheckDir(d, now)) r.Add(new[] { x[0], "MT5 " + tag + ": " + x[1] });
        }
        return r;
    }
}
