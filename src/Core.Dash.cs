using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

// Pages "Dashboard", "Dashboard Password" and "Telegram", and the dashboard update scripts.
static partial class Core {
    internal const string GsVersion = "1.0.12";
    internal static readonly string[] UpdFiles = { "Code.gs", "Web.html" };
    internal static Func<string, string, string> PwHttp;
    // Telegram Bot API GET seam: URL -> reply body; null means the real request.
    internal static Func<string, string> TgHttp;
    internal const string DashCopyUrl = "https://docs.google.com/spreadsheets/d/SHEET_ID/copy";   // the copy link's own target
    // The deploy steps after pasting both files; the last page shows it under the copy buttons.
    public const string UpdHint = "วางทับใน Apps Script → บันทึก → ทำให้ใช้งานได้ → จัดการการทำให้ใช้งานได้ → ดินสอ → เวอร์ชันใหม่ → ทำให้ใช้งานได้ (ลิงก์เดิม)";

    internal static bool IsWebUrl(string u) {
        Uri r; return Uri.TryCreate((u ?? "").Trim(), UriKind.Absolute, out r) && (r.Scheme == "https" || r.Scheme == "http");
    }
    internal static bool EndsWithExec(string u) { return (u ?? "").Trim().TrimEnd('/').EndsWith("/exec"); }
    internal static bool QrOk(string u) { return IsWebUrl(u) && EndsWithExec(u); }
    internal static string UpdBtnText(string file) { return "คัดลอกสคริปต์อัปเดต v" + GsVersion + " — " + file; }

    internal const string ExecHint = "ลิงก์ต้องลงท้าย /exec ( ทำให้ใช้งานได้ → เว็บแอป → คัดลอก URL ของเว็บแอป )";
    internal static bool IsSheetLink(string u) { return (u ?? "").Trim().ToLowerInvariant().StartsWith("https://docs.google.com/spreadsheets"); }
    // {kind, text}: only a tested /exec link is good; the rest is a yellow hint that never blocks.
    internal static string[] SheetState(string url, string code, int tested) {
        url = (url ?? "").Trim();
        if (url == "" && (code ?? "").Trim() == "") return new[] { "warn", "ยังไม่เชื่อมชีต — ใส่ลิงก์เว็บแอป + Code แล้วกดทดสอบ" };
        if (IsSheetLink(url)) return new[] { "warn", "นี่คือลิงก์ชีต ต้องใช้ลิงก์เว็บแอปที่ลงท้าย /exec (ทำให้ใช้งานได้ → เว็บแอป)" };
        if (!EndsWithExec(url)) return new[] { "warn", ExecHint };
        if (tested == 1) return new[] { "good", "✓ เชื่อมชีตแล้ว" };
        return new[] { "warn", tested < 0 ? "ยังไม่ได้ทดสอบ — กด ทดสอบชีตเพื่ออัปเดต" : "ทดสอบชีตไม่ผ่าน — ตรวจลิงก์ /exec และ Code แล้วกดทดสอบใหม่" };
    }
    // A Google web app answers 200, or redirects (302) to its content host; only a /exec link may redirect.
    internal static bool SheetTestOk(int status, string url) { return status == 200 || (status >= 300 && status < 400 && EndsWithExec(url)); }
    // null = Next may go on. Only the EA sends to the sheet, so without the EA step nothing is asked.
    internal static string DashGate(bool ea, string url, string code) {
        if (!ea) return null;
        url = (url ?? "").Trim();
        if (!url.StartsWith("https://script.google.com/macros/s/") || !EndsWithExec(url))
            return "ต้องใส่ลิงก์ที่ขึ้นต้น https://script.google.com/macros/s/ และลงท้าย /exec (กด Deploy > New deployment > Web app แล้วก๊อปลิงก์)";
        return (code ?? "").Trim() == "" ? "ต้องใส่ Code ( ตัวเดียวกับ CODE ที่ตั้งใน Apps Script )" : null;
    }
    static string DashSig(string s) { return ShaBytes(Encoding.UTF8.GetBytes(s)); }
    // The read-only command poll the EA makes, as a test EA (login 0, magic 0); Code.gs checks the
    // same signature, so the Code proves itself without travelling in the URL.
    internal static string PingUrl(string url, string code, long ts) {
        return url + "?action=cmd&login=0&ea=LT_SETUP_TEST&magic=0&ts=" + ts + "&webapp_url=" + Uri.EscapeDataString(url)
            + "&sig=" + DashSig("0|LT_SETUP_TEST|0|" + ts + "|" + code);
    }
    // {kind, text}: NONE (empty queue) or CMD|... means the signed poll was accepted.
    internal static string[] PingVerdict(string body) {
        string r = (body ?? "").Trim();
        return r == "NONE" || r.StartsWith("CMD|") ? new[] { "good", "✔ ส่งข้อมูลขึ้นชีตได้ — ลิงก์และ Code ถูกต้อง" } : WebBad(r);
    }
    // Code.gs refuses with ERR|<why>; an HTML page means the web app is not open to everyone.
    static string[] WebBad(string r) {
        string m = r == "" ? "✖ เว็บแอปไม่ตอบ — ตรวจลิงก์ /exec และอินเทอร์เน็ต แล้วลองใหม่"
            : r == "ERR|bad_sig" ? "✖ Code ไม่ตรงกับ CODE ในเว็บแอป — ตรวจ Code แล้วลองใหม่"
            : r == "ERR|no_code" ? "✖ เว็บแอปยังไม่ได้ตั้ง CODE ( Apps Script → ⚙ → พร็อพเพอร์ตีของสคริปต์ )"
            : r == "ERR|old_ts" ? "✖ เวลาเครื่องนี้ไม่ตรง — ตั้งเวลา Windows ให้ตรงแล้วลองใหม่"
            : r.StartsWith("<") ? "✖ ได้หน้าเว็บแทนคำตอบ — ตั้งผู้มีสิทธิ์เข้าถึงเว็บแอปเป็น ทุกคน แล้วทำให้ใช้งานได้ใหม่"
            : "✖ เว็บแอปตอบไม่ถูกต้อง: " + (r.Length > 60 ? r.Substring(0, 60) : r);
        return new[] { "bad", m };
    }
    internal static string PwRuleError(string pw) {
        pw = pw ?? "";
        return pw.Length < 4 || pw.Length > 32 || Regex.IsMatch(pw, @"\s") ? "✖ Password ต้องยาว 4-32 ตัว และไม่มีช่องว่าง" : null;
    }
    // Form body for Code.gs doPost; signed like the ping, the Code itself is never sent.
    internal static string SetPwBody(string pw, long ts, string code) {
        return "action=set_pw&pw=" + Uri.EscapeDataString(pw) + "&ts=" + ts + "&sig=" + DashSig(pw + "|" + ts + "|" + code);
    }
    internal static string[] SetPwVerdict(string reply) {
        string r = (reply ?? "").Trim();
        return r == "PW|OK" ? new[] { "good", "✔ ตั้ง Password ของ Dashboard แล้ว" } : WebBad(r);
    }

    // Telegram's own tokens are 8-10 digits and 35 chars; only the shape is checked, loosely.
    internal static bool TgTokenOk(string t) { return Regex.IsMatch((t ?? "").Trim(), @"^\d{5,12}:[A-Za-z0-9_-]{30,}$"); }
    // The newest message's chat (the last one in getUpdates); null when nobody wrote to the bot.
    internal static string TgChatId(string json) {
        MatchCollection m = Regex.Matches(json ?? "", @"""chat""\s*:\s*\{[^{}]*?""id""\s*:\s*(-?\d+)");
        return m.Count == 0 ? null : m[m.Count - 1].Groups[1].Value;
    }
    static string TgGet(string url) {
        try {
            if (TgHttp != null) return TgHttp(url);
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (WebClient w = new WebClient { Encoding = Encoding.UTF8 }) return w.DownloadString(url);
        } catch (WebException e) {
            // Telegram explains a refusal in a JSON body with a 4xx status.
            if (e.Response == null) return null;
            try { using (StreamReader r = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd(); } catch { return null; }
        } catch { return null; }
    }
    internal static string TgFetchChat(string token) { return TgChatId(TgGet("https://api.telegram.org/bot" + (token ?? "").Trim() + "/getUpdates")); }
    internal static bool TgSend(string token, string chat, string text) {
        string r = TgGet("https://api.telegram.org/bot" + (token ?? "").Trim() + "/sendMessage?chat_id=" + Uri.EscapeDataString((chat ?? "").Trim())
            + "&text=" + Uri.EscapeDataString(text ?? ""));
        return r != null && Regex.IsMatch(r, @"""ok""\s*:\s*true");
    }

    // Only the two dashboard files, from the gs/ resources; any other name gets nothing.
    internal static string UpdScript(string file) {
        if (Array.IndexOf(UpdFiles, file) < 0) return null;
        using (Stream s = typeof(Core).Assembly.GetManifestResourceStream("gs/" + file)) {
            if (s == null) return null;
            using (StreamReader r = new StreamReader(s, Encoding.UTF8, true)) return r.ReadToEnd();
        }
    }
    // Said after each copy: Code.gs first, then Web.html; the deploy comes only after the second.
    internal static string UpdGsStep(int i) {
        return i == 0
            ? "คัดลอก Code.gs แล้ว — ยังไม่เสร็จ มี 2 ขั้น\n1. ใน Apps Script เปิดไฟล์ Code.gs ลบของเดิม วางทับ แล้วกด บันทึก\n2. กด ตกลง เพื่อคัดลอก Web.html ( ขั้น 2/2 ) แล้วค่อย ทำให้ใช้งานได้ → เวอร์ชันใหม่"
            : "ขั้น 2/2 คัดลอก Web.html แล้ว\n1. ใน Apps Script เปิดไฟล์ Web.html ลบของเดิม วางทับ แล้วกด บันทึก\n2. ทำให้ใช้งานได้ → จัดการการทำให้ใช้งานได้ → ดินสอ → เวอร์ชันใหม่ → ทำให้ใช้งานได้ ( ลิงก์เดิมใช้ต่อได้ )";
    }
}
