using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

// Licence key and Gmail licence (page "รหัสใช้งาน").
static partial class Core {
    internal static Func<string, string> LicHttp;
    // The key's check part is HMAC-SHA256(Secret, "LT-<date>") as 10 upper-case hex digits, so a
    // key cannot be made from its shape and date alone. It must never reach the dashboard scripts.
    internal static readonly string Secret = "f229aac66bffa37e32a2d4d0f113073d";
    const string LicUrl = "https://script.google.com/macros/s/YOUR_SCRIPT_ID/exec";
    const string KeyPat = @"\bLT-([0-9]{8})-([A-Z0-9]{8,})\b";

    // "OK" up to and including the expiry day; a key past its date is "EXPIRED" (refused whatever
    // its check part), and anything else is "BAD".
    internal static string CheckKey(string key, DateTime today) {
        Match m = Regex.Match((key ?? "").Trim().ToUpperInvariant(), "^" + KeyPat + "$");
        DateTime exp;
        if (!m.Success || !KeyDate(m.Groups[1].Value, out exp)) return "BAD";
        if (exp < today.Date) return "EXPIRED";
        using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
            return m.Groups[2].Value == BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes("LT-" + m.Groups[1].Value)))
                .Replace("-", "").Substring(0, 10) ? "OK" : "BAD";
    }
    static bool KeyDate(string d, out DateTime exp) {
        return DateTime.TryParseExact(d, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out exp);
    }
    // Shown only after CheckKey said OK, so it reads just the date from the key.
    internal static string KeyOkText(string key, DateTime today) {
        Match m = Regex.Match((key ?? "").ToUpperInvariant(), KeyPat);
        DateTime exp;
        if (!m.Success || !KeyDate(m.Groups[1].Value, out exp)) return "";
        return "คีย์ถูกต้อง — เหลืออีก " + (int)(exp - today.Date).TotalDays + " วัน (หมด " + exp.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + ")"
            + "\nต่ออายุ/รับคีย์ใหม่: LINE OA @sample_oa หรือหน้าเว็บไซต์";
    }
    // The seller ships the key as Key_รหัสใช้งาน.txt, a *.key file or คีย์*.txt beside the program;
    // only text of the key's shape is taken, so a file name or a stray "LT-" is not.
    internal static string FindKeyFile(string dir) {
        try {
            foreach (string pat in new[] { "Key_รหัสใช้งาน.txt", "*.key", "คีย์*.txt" })
                foreach (string f in Directory.GetFiles(dir, pat)) {
                    Match m = Regex.Match(File.ReadAllText(f).ToUpperInvariant(), KeyPat);
                    if (m.Success) return m.Value;
                }
        } catch (Exception) { }   // a missing or unreadable folder holds no key
        return null;
    }

    internal static string GmailOk(string s) { return LicGmail(s); }
    // Trimmed, lower-case address, or null when it is not one.
    internal static string LicGmail(string s) {
        s = (s ?? "").Trim().ToLowerInvariant();
        return Regex.IsMatch(s, @"^[a-z0-9._%+-]+@[a-z0-9-]+(\.[a-z0-9-]+)+$") ? s : null;
    }
    // Names this PC to the licence web app (1 Gmail = 2 PCs). Built from the computer name, so it
    // needs neither the registry nor WMI and is the same on every run.
    internal static string LicMachineId() {
        return ShaBytes(Encoding.UTF8.GetBytes("LT|" + Environment.MachineName.ToUpperInvariant())).Substring(0, 16);
    }
    // {status, buyer id, signature, Thai message}; no reply or any failure is "NET".
    internal static string[] LicRegister(string gmail, string ver) {
        string url = LicUrl + "?action=lic_reg&gmail=" + Uri.EscapeDataString((gmail ?? "").Trim().ToLowerInvariant())
            + "&mid=" + LicMachineId() + "&v=" + Uri.EscapeDataString(ver ?? "");
        string body;
        try { body = LicHttp != null ? LicHttp(url) : LicFetch(url); } catch (Exception) { body = null; }
        return LicParse(body);
    }
    static string LicFetch(string url) {
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 15000; req.ReadWriteTimeout = 15000;
        using (var resp = req.GetResponse())
        using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
    }
    internal static string[] LicParse(string reply) {
        string[] p = (reply ?? "").Trim().Split(new[] { '|' }, 3);
        if (p.Length == 3 && p[0] == "LIC" && p[1] == "OK") {
            string[] bs = p[2].Split('|');
            if (bs.Length == 2 && LicSaved(bs[0], bs[1])) return new[] { "OK", bs[0], bs[1], "✔ Gmail ผ่าน — ลงทะเบียนเครื่องนี้แล้ว ใช้ทดลองเดโมได้" };
        }
        if (p.Length == 3 && p[0] == "LIC" && (p[1] == "FULL" || p[1] == "ERR"))
            return new[] { p[1], "", "", p[2].Trim() != "" ? p[2].Trim() : "Gmail นี้ใช้ไม่ได้" };
        return new[] { "NET", "", "", "ตรวจ Gmail ออนไลน์ไม่ได้ — เช็กอินเทอร์เน็ตแล้วลองใหม่" };
    }
    // A saved registration has the server's shapes: buyer id LT + 10, signature 32 lower hex.
    internal static bool LicSaved(string bid, string sig) {
        return bid != null && sig != null && Regex.IsMatch(bid, "^LT[A-Z0-9]{10}$") && Regex.IsMatch(sig, "^[0-9a-f]{32}$");
    }
    internal static Dictionary<string, string> LicEnv(string bid, string sig) {
        return new Dictionary<string, string> { { "LT_BUYER_ID", (bid ?? "").Trim() }, { "LT_LIC_SIG", (sig ?? "").Trim() } };
    }
}
