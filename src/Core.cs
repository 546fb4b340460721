using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

// Core: the installer's rules and texts, one static class over several files (Core.*.cs).
static partial class Core {
    internal const string AppVersion = "1.0.13.1";
    internal static string WebUrl = "https://site.example";
    internal static readonly string[] SymNames = { "ทองคำ XAUUSD", "บิตคอยน์ BTCUSD" };
    // Guide links: {link text, page file in 1_โปรแกรม\คู่มือ}.
    internal static readonly string[][] Guides = {
        new[] { "คู่มือติดตั้ง", "ติดตั้ง.html" },
        new[] { "คู่มือถอนติดตั้ง", "ถอนติดตั้ง.html" },
        new[] { "คู่มือเชื่อมเว็บแอป", "เชื่อมเว็บแอป.html" } };

    internal static string CrashText(Exception ex) {
        return "เกิดข้อผิดพลาดที่ไม่คาดคิด: " + (ex == null ? "ไม่ทราบสาเหตุ" : ex.Message)
            + "\nบันทึกรายละเอียดไว้ที่ LazyTrader_setup_error.log ในโฟลเดอร์ Temp\nกด ตกลง แล้วปิดโปรแกรมเปิดใหม่ได้";
    }
    internal static string VersionText() { return "ตัวติดตั้ง VPS v" + AppVersion; }
    // Each VPS owns a block of ten MT5 numbers.
    internal static string RangeText(int vps) { return string.Format("MT5 {0}-{1}", (vps - 1) * 10 + 1, vps * 10); }
    internal static int SymIndex(string code) { return string.Equals(code, "BTCUSD", StringComparison.OrdinalIgnoreCase) ? 1 : 0; }
    internal static string SymCode(int i) { return i == 1 ? "BTCUSD" : "XAUUSD"; }
    internal static string MaskSecret(string text, string secret) {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(secret)) return text;
        return text.Replace(secret, "***");
    }
    // An earlier install left its flag in setup.ini or an MT5 folder under the install folder.
    internal static bool FoundInstall(string dir, string installedFlag) {
        if (installedFlag == "1") return true;
        try { return Directory.Exists(dir) && Directory.GetDirectories(dir, "MetaTrader 5 *").Length > 0; } catch { return false; }
    }
}
