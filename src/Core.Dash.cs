using System;
using System.Collections.Generic;

// Pages "Dashboard", "Dashboard Password" and "Telegram", and the dashboard update scripts.
static partial class Core {
    internal const string GsVersion = "1.0.12";
    internal static readonly string[] UpdFiles = { "Code.gs", "Web.html" };
    internal static Func<string, string, string> PwHttp;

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
    internal static bool SheetTestOk(int status, string url) { throw Todo(6); }
    internal static string DashGate(bool ea, string url, string code) { throw Todo(6); }
    internal static string PingUrl(string url, string code, long ts) { throw Todo(6); }
    internal static string[] PingVerdict(string body) { throw Todo(6); }
    internal static string PwRuleError(string pw) { throw Todo(6); }
    internal static string SetPwBody(string pw, long ts, string code) { throw Todo(6); }
    internal static string[] SetPwVerdict(string reply) { throw Todo(6); }
    internal static bool TgTokenOk(string t) { throw Todo(6); }
    internal static string TgFetchChat(string token) { throw Todo(6); }
    internal static bool TgSend(string token, string chat, string text) { throw Todo(6); }
    internal static string UpdScript(string file) { throw Todo(6); }
    internal static string UpdGsStep(int i) { throw Todo(6); }
}
