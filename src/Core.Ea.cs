using System;
using System.Collections.Generic;
using System.Linq;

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
    internal static bool[] Rel36(int i, bool on, bool[] cur) {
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

    internal static string PreInstall(bool mt5, bool ea, bool rst, string pw, int accountCount) { throw Todo(5); }
    internal static bool SavesPorts(bool mt5, string pw) { throw Todo(5); }
    internal static string[] ApplyPassword(string[] lines, string pw, List<string> accounts) { throw Todo(5); }
    internal static List<string> ParsePulled(string output) { throw Todo(5); }
    internal static string PickArg(bool[] picked, int vps) { throw Todo(5); }
    internal static string PickMask(bool[] picked) { throw Todo(5); }
    internal static bool[] IniPicks(string mask) { throw Todo(5); }
    internal static string UpdateReady(Dictionary<string, string> ini) { throw Todo(5); }
    internal static int IniVps(Dictionary<string, string> ini) { throw Todo(5); }
    internal static string UpdateAsk(int vps, string pickArg) { throw Todo(5); }
    internal static List<string[]> PlanSteps(bool mt5, bool ea, bool rst, int vps, string fams, string extra, string dropDir) { throw Todo(5); }
    internal static string ConfirmText(int vps, int mtCount, string fams, List<string[]> plan) { throw Todo(5); }
    internal static string Mt5OpenNote(string[] runningTags) { throw Todo(5); }
    // The VPS's own MT5 ("0N") first, then the global number of each ticked MT5.
    internal static List<string> UninstTags(bool[] picked, int vps) {
        List<string> t = new List<string> { vps.ToString("D2") };
        for (int i = 0; i < 10; i++) if (picked[i]) t.Add(((vps - 1) * 10 + i + 1).ToString());
        return t;
    }
    // {family, course folder under Experts\LazyTrader and Presets\LazyTrader}; A/C/D plug in later.
    internal static string[][] UninstFams = { new[] { "B", "B_คอร์ส" } };
}
