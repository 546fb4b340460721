using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

// Pages "บัญชีเทรด" and "ตั้งค่า EA": families, MT5 picks, step rules, tiers, the install plan.
static partial class Core {
    internal static readonly string[] FamOrder = { "A", "B", "C", "D" };
    internal static readonly string[] FamLive = { "B" };   // families that can be installed now
    // {tier, label, notify}
    internal static readonly string[][] TierTableFallback = {
        new[] { "0", "แรง 0 ( ฟรี )", "Telegram" }, new[] { "1", "แรง 1", "Telegram" },
        new[] { "2", "แรง 2", "Telegram" }, new[] { "3", "แรง 3", "Dashboard" } };
    internal static string[][] TierTable = TierTableFallback;
    internal static string TierSource = "fallback";

    internal static bool FamEnabled(string f) { return FamLive.Contains(f); }
    internal static string FamLabel(string fam, int count, int perRun) {
        return FamEnabled(fam) ? fam + " (" + count + " ตัว · ครั้งละ " + perRun + ")" : fam + " (รออัปเดต)";
    }
    // Live families only, upper-cased, no repeats; no saved choice means B.
    internal static List<string> ParseFams(string csv) {
        if (csv == null) return new List<string> { "B" };
        return csv.Split(',').Select(s => s.Trim().ToUpperInvariant()).Where(FamEnabled).Distinct().ToList();
    }
    internal static string JoinFams(List<string> fams) { return string.Join(",", fams); }
    // The count includes the Client (01), so n MT5 tick the first n-1 Master boxes.
    internal static bool[] CountPicks(int count) {
        var r = new bool[10];
        for (int i = 0; i < 10; i++) r[i] = i < count - 1;
        return r;
    }
    // {mt5, ea, restart, uninstall}
    internal static bool[] StepDefaults(bool update) { return update ? new[] { false, true, false, false } : new[] { true, true, true, false }; }
    // Step ticks {upd, eaUpd, mt5, ea, rst, uninst}: EA-only update and uninstall stand alone; a full
    // update replaces the MT5 install; any other tick clears the two that stand alone.
    internal static bool[] TickStep(int i, bool on, bool[] cur) {
        var r = (bool[])cur.Clone(); r[i] = on;
        if (!on) return r;
        if (i == 1 || i == 5) { for (int k = 0; k < r.Length; k++) r[k] = k == i; return r; }
        r[1] = r[5] = false;
        if (i == 0) r[2] = false;
        if (i == 2) r[0] = false;
        return r;
    }
    internal static string RunNote(bool update) {
        return update ? "อัปเดตไฟล์ EA ให้ MT5 ที่เลือก รอจนครบ ห้ามปิดโปรแกรม" : "MT5 จะเปิด-ปิด-เปิดใหม่เอง 1 รอบ ห้ามปิดเอง";
    }

    const string PwNeed = "✖ ใส่ Account Password เลขพอร์ตก่อน";
    // Pulled accounts are logged in with the one password, so it is needed once there are any.
    internal static string PasswordError(string pw, int accountCount) { return accountCount > 0 && string.IsNullOrEmpty(pw) ? PwNeed : null; }
    // The MT5 step logs in every port of the port file, typed by hand or pulled, so it always needs
    // the password; EA and restart steps never log in.
    internal static string PreInstall(bool mt5, bool ea, bool rst, string pw, int accountCount) { return mt5 && string.IsNullOrEmpty(pw) ? PwNeed : null; }
    internal static bool SavesPorts(bool mt5, string pw) { return mt5 && !string.IsNullOrEmpty(pw); }
    // Header "รหัสผ่านเดโม_ทุกพอร์ต = <pw>   <- note" and rows vps|MT5|port|password|server: a row
    // gets the password when its MT5 tag is one of the accounts, compared as written ("01" is not "1").
    internal static string[] ApplyPassword(string[] lines, string pw, List<string> accounts) {
        return lines.Select(l => {
            int c = l.IndexOf("<-");   // the header keeps its note
            if (l.StartsWith("รหัสผ่านเดโม_ทุกพอร์ต")) return "รหัสผ่านเดโม_ทุกพอร์ต = " + pw + (c < 0 ? "" : "         " + l.Substring(c));
            string[] f = l.Split('|');
            if (l.StartsWith("#") || f.Length < 5 || !accounts.Contains(f[1])) return l;
            f[3] = pw; return string.Join("|", f);
        }).ToArray();
    }
    // pull_ports.ps1 prints one "MT5 <tag> = <port> <server>" line per account found on the web.
    internal static List<string> ParsePulled(string output) {
        return Regex.Matches(output ?? "", @"^MT5 (\S+) =", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
    }
    internal static string CountArg(int count, int vps) { return PickArg(CountPicks(count), vps); }
    // Box i is MT5 (vps-1)*10+i+1; all picked needs no argument, none picked leaves the Client (0) only.
    internal static string PickArg(bool[] picked, int vps) {
        if (picked.All(b => b)) return "";
        var n = Enumerable.Range(0, picked.Length).Where(i => picked[i]).Select(i => ((vps - 1) * 10 + i + 1).ToString()).ToList();
        return " -Pick " + (n.Count == 0 ? "0" : string.Join(",", n));
    }
    // setup.ini "mt": one 1/0 per box; a missing or broken mask picks all.
    internal static string PickMask(bool[] picked) { return new string(picked.Select(b => b ? '1' : '0').ToArray()); }
    internal static bool[] IniPicks(string mask) {
        if (mask == null || !Regex.IsMatch(mask, "^[01]{10}$")) return Enumerable.Repeat(true, 10).ToArray();
        return mask.Select(c => c == '1').ToArray();
    }

    // Tier table {tier, label, notify}: a file, else the hub URL, else the built-in one.
    internal static Func<string, string> TierHttp;   // stands in for the GET of the URL (tests); null = real request
    internal static string[][] LoadTierTable(string path, string url) {
        string[][] t = null;
        try { if (File.Exists(path) && (t = ParseTiers(File.ReadAllText(path, Encoding.UTF8))) != null) TierSource = "file"; } catch { }
        if (t == null && !string.IsNullOrEmpty(url)) {
            string body; try { body = TierGet(url); } catch { body = null; }
            if ((t = ParseTiers(body)) != null) TierSource = "url";
        }
        if (t == null) { t = TierTableFallback; TierSource = "fallback"; }
        return TierTable = t;
    }
    static string TierGet(string url) {
        if (TierHttp != null) return TierHttp(url);
        using (var w = new WebClient { Encoding = Encoding.UTF8 }) return w.DownloadString(url);
    }
    // Every tier 0..3 in order, three fields each, or nothing.
    static string[][] ParseTiers(string text) {
        if (text == null) return null;
        var r = text.Split('\n').Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("#")).Select(l => l.Split('|')).ToArray();
        return r.Length == TierTableFallback.Length && r.Select((f, i) => f.Length == 3 && f[0] == i.ToString()).All(b => b) ? r : null;
    }

    // Update EA only: needs a finished install with its VPS and sheet link in setup.ini.
    internal static readonly string UpdEaBtn = "อัปเดตไฟล์ EA";
    internal static string UpdateReady(Dictionary<string, string> ini) {
        string s;
        if (!ini.TryGetValue("installed", out s) || s != "1") return "เครื่องนี้ยังไม่เคยติดตั้ง — ติดตั้งครั้งแรกให้ครบก่อน แล้วค่อยอัปเดตไฟล์ EA";
        int v = IniVps(ini);
        if (v < 1 || v > 20) return "ไม่พบเลข VPS ใน setup.ini — ติดตั้งใหม่อีกครั้งแล้วค่อยอัปเดต";
        if (!ini.TryGetValue("sheet_url", out s) || (s ?? "").Trim() == "") return "ยังไม่มีลิงก์ชีต Dashboard ใน setup.ini — ติดตั้งใหม่อีกครั้งแล้วค่อยอัปเดต";
        return null;
    }
    internal static int IniVps(Dictionary<string, string> ini) { string s; int v; return ini.TryGetValue("vps", out s) && int.TryParse(s, out v) ? v : 0; }
    internal static string UpdateAsk(int vps, string pickArg) {
        string p = (pickArg ?? "").Replace(" -Pick ", "");
        return "อัปเดตไฟล์ EA ให้ VPS " + vps + " : MT5 " + vps.ToString("D2") + (p == "" ? " และ " + RangeText(vps).Substring(4) : p == "0" ? "" : ", " + p.Replace(",", ", "))
            + "\n\nโปรแกรมจะปิด MT5 ที่เลือก ใส่ EA ใหม่ แล้วเปิดกลับเอง ( ไม่ติดตั้ง MT5 ใหม่ ไม่แตะพอร์ต )\nเริ่มอัปเดตเลยไหม?";
    }
    internal static List<string[]> UpdatePlan(Dictionary<string, string> ini, string extra, string dropDir) {
        string s; int v = IniVps(ini);
        return PlanSteps(false, true, false, v, JoinFams(ParseFams(ini.TryGetValue("fam", out s) ? s : null)), extra + PickArg(IniPicks(ini.TryGetValue("mt", out s) ? s : null), v), dropDir);
    }

    // Steps {title, script, args}: MT5 takes all extra args (-Only, -Pick), each family's EA step the
    // pick and the drop folder, the restart task the VPS only.
    internal static List<string[]> PlanSteps(bool mt5, bool ea, bool rst, int vps, string fams, string extra, string dropDir) {
        var r = new List<string[]>();
        string v = "-Vps " + vps, pick = Regex.Match(extra ?? "", @" -Pick \S+").Value;
        if (mt5) r.Add(new[] { "ติดตั้ง MT5", "install_mt5.ps1", v + extra });
        if (ea) foreach (string f in (fams ?? "").Split(','))
            r.Add(new[] { ("ติดตั้ง EA " + f).Trim(), "install_ea.ps1", v + (f == "" ? "" : " -Fam " + f) + pick + (string.IsNullOrEmpty(dropDir) ? "" : " -EaDrop '" + dropDir + "'") });
        if (rst) r.Add(new[] { "ตั้งรีสตาร์ท", "restart.ps1", v });
        return r;
    }
    internal static string ConfirmText(int vps, int mtCount, string fams, List<string[]> plan) {
        return "ยืนยันเริ่มติดตั้ง\n\nVPS " + vps.ToString("D2") + " ( " + RangeText(vps) + " )\nจำนวน MT5: " + mtCount + "\nตระกูล EA: " + (string.IsNullOrEmpty(fams) ? "-" : fams)
            + "\nขั้นตอน:\n" + string.Join("\n", plan.Select((s, i) => "  " + (i + 1) + ". " + s[0])) + "\n\nYes = เริ่มติดตั้ง   No = ย้อนกลับไปแก้";
    }
    internal static string Mt5OpenNote(string[] runningTags) {
        if (runningTags == null || runningTags.Length == 0) return null;
        return "⚠ MT5 " + string.Join(", ", runningTags) + " เปิดอยู่ — ตอนใส่ EA โปรแกรมจะปิดให้ก่อน แล้วเปิดใหม่เอง ( รอประมาณ 60 วิ )\nถ้ายังไม่อยากให้ปิด กด No แล้วเอาติ๊ก ใส่ EA ออก";
    }
    // The VPS's own port 0N always, then the ticked MT5 numbers.
    internal static List<string> UninstTags(bool[] picked, int vps) {
        var r = new List<string> { vps.ToString("D2") };
        for (int i = 0; i < picked.Length; i++) if (picked[i]) r.Add(((vps - 1) * 10 + i + 1).ToString());
        return r;
    }
    // {family, its course folder under Experts\LazyTrader and Presets\LazyTrader}: live families only.
    internal static string[][] UninstFams = { new[] { "B", "B_คอร์ส" } };
}
