using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

// The kit and its payload: the build packs the kit folder (--pack) into payload/kit.zip and a
// manifest of "sha256|size|path" lines, both embedded; the program extracts them at start.
static partial class Core {
    const string PortFile = "1_โปรแกรม/ข้อมูลพอร์ต.txt";
    internal static bool HasPayload() { return typeof(Core).Assembly.GetManifestResourceInfo("payload/kit.zip") != null; }
    static Stream Res(string name) {
        Stream s = typeof(Core).Assembly.GetManifestResourceStream(name);
        if (s == null) throw new FileNotFoundException("ไม่มีชุดไฟล์ติดตั้งในโปรแกรมนี้ (" + name + ")");
        return s;
    }
    internal static string PayloadManifest() { using (var r = new StreamReader(Res("payload/manifest.txt"), Encoding.UTF8)) return r.ReadToEnd(); }
    internal static List<string[]> ManifestFiles(string manifest) {
        return manifest.Split('\n').Select(l => l.TrimEnd('\r').Split('|')).Where(e => e.Length >= 3).ToList();
    }
    internal static List<string> ManifestFamilies(string manifest) {
        return Families(ManifestFiles(manifest).Select(e => Regex.Match(e[2], "^1_โปรแกรม/EA/([^/]+)/")).Where(m => m.Success).Select(m => m.Groups[1].Value).ToList());
    }
    // A family is a one-letter folder (Client, Indicators, B_คอร์ส, T_เดโม, _backups are not); A-D always show.
    internal static List<string> Families(List<string> folders) {
        return folders.Where(f => Regex.IsMatch(f, "^[A-Za-z]$")).Select(f => f.ToUpperInvariant()).Concat(FamOrder).Distinct().OrderBy(f => f, StringComparer.Ordinal).ToList();
    }
    // The setup exes, the Client EA (handed out separately) and leftovers of earlier runs stay out.
    internal static bool PayloadInclude(string rel) {
        return !Regex.IsMatch(rel, @"(?i)(^|/)test_lib\.ps1$|\.bak|\.log|สำรอง/|/ผล_|clone_log_|^1_โปรแกรม/EA/Client/|(^|/)LazyTrader_(Setup|MT5_Setup_v[^/]*)\.exe$");
    }
    internal static bool IsUserData(string rel) { return string.Equals(rel, PortFile, StringComparison.OrdinalIgnoreCase); }
    // The port file ships as an empty template: the shared password blanked (its "<-" note kept),
    // every row reduced to vps|MT5|เลขพอร์ต||. The customer fills it in through the program.
    internal static byte[] SanitizeUserDataBytes(byte[] data) {
        bool bom = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF;
        string[] lines = Encoding.UTF8.GetString(data, bom ? 3 : 0, data.Length - (bom ? 3 : 0)).Split('\n');
        for (int i = 0; i < lines.Length; i++) {
            string cr = lines[i].EndsWith("\r") ? "\r" : "", l = lines[i].TrimEnd('\r');
            Match m = Regex.Match(l, @"^(\s*รหัสผ่านเดโม_ทุกพอร์ต\s*=\s*)([^<]*?)(\s*<-.*)?$"), r = Regex.Match(l, @"^(\s*\d+\s*\|[^|]*)\|");
            if (m.Success) l = m.Groups[1].Value + new string(' ', m.Groups[2].Length) + m.Groups[3].Value;
            else if (r.Success) l = r.Groups[1].Value + "|เลขพอร์ต||";
            lines[i] = l + cr;
        }
        byte[] text = Encoding.UTF8.GetBytes(string.Join("\n", lines));
        return bom ? new byte[] { 0xEF, 0xBB, 0xBF }.Concat(text).ToArray() : text;
    }
    internal static string ShaBytes(byte[] data) {
        using (var h = SHA256.Create()) return string.Concat(h.ComputeHash(data).Select(b => b.ToString("x2")));
    }
    static string Rel(string root, string path) { return path.Substring(root.TrimEnd('/', '\\').Length + 1).Replace('\\', '/'); }
    // Writes OUT/kit.zip and OUT/manifest.txt from the kit folder SRC; returns the file count.
    // Folders get their own entries so empty family folders survive; .exe entries carry unix mode
    // 755 so the stand-ins stay runnable where the kit is unpacked on Linux.
    internal static int Pack(string src, string outDir) {
        Directory.CreateDirectory(outDir);
        var man = new StringBuilder(); int n = 0;
        using (var z = ZipFile.Open(Path.Combine(outDir, "kit.zip"), ZipArchiveMode.Create)) {
            foreach (string d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories).Select(d => Rel(src, d)).Where(PayloadInclude).OrderBy(d => d, StringComparer.Ordinal))
                z.CreateEntry(d + "/");
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
                string rel = Rel(src, f); if (!PayloadInclude(rel)) continue;
                byte[] b = File.ReadAllBytes(f); if (IsUserData(rel)) b = SanitizeUserDataBytes(b);
                ZipArchiveEntry e = z.CreateEntry(rel);
                if (rel.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) e.ExternalAttributes = 0x81ED << 16;
                using (Stream o = e.Open()) o.Write(b, 0, b.Length);
                man.Append(ShaBytes(b) + "|" + b.Length + "|" + rel + "\n"); n++;
            }
        }
        File.WriteAllText(Path.Combine(outDir, "manifest.txt"), man.ToString(), new UTF8Encoding(false));
        return n;
    }
    [DllImport("libc", SetLastError = true)] static extern int chmod(string path, int mode);
    // Extracts the embedded kit into dir unless dir\payload.id already names this payload. Program
    // files are overwritten; the customer's port file is kept once it exists.
    internal static string EnsurePayload(string dir) {
        string id = ShaBytes(Encoding.UTF8.GetBytes(PayloadManifest())), idFile = Path.Combine(dir, "payload.id");
        if (File.Exists(idFile) && File.ReadAllText(idFile).Trim() == id) return "SKIP";
        int n = 0, kept = 0;
        using (var z = new ZipArchive(Res("payload/kit.zip"), ZipArchiveMode.Read))
            foreach (ZipArchiveEntry e in z.Entries) {
                // A folder entry ("EA/A/") has no name: its folder is made and nothing else.
                string d = Path.GetDirectoryName(Path.Combine(dir, e.FullName)), to = Path.Combine(d, e.Name);
                Directory.CreateDirectory(d);
                if (e.Name == "") continue;
                if (IsUserData(e.FullName) && File.Exists(to)) { kept++; continue; }
                e.ExtractToFile(to, true); n++;
                if ((e.ExternalAttributes >> 16 & 0x40) != 0 && Environment.OSVersion.Platform == PlatformID.Unix) chmod(to, 0x1ED);
            }
        File.WriteAllText(idFile, id);
        return "EXTRACTED " + n + (kept > 0 ? " (kept " + kept + ")" : "");
    }
    // The manifest paths that are missing or differ in dir; without strict the customer's files are skipped.
    internal static List<string> VerifyKit(string dir, string manifest, bool strict) {
        var bad = new List<string>();
        foreach (string[] e in ManifestFiles(manifest)) {
            if (!strict && IsUserData(e[2])) continue;
            string p = Path.Combine(dir, e[2]);
            if (!File.Exists(p) || ShaBytes(File.ReadAllBytes(p)) != e[0]) bad.Add(e[2]);
        }
        return bad;
    }
    internal static void EnsureEaDrop(string dir) {
        string f = Path.Combine(dir, "อ่านก่อน.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        if (!File.Exists(f)) File.WriteAllText(f, "ใส่ EA ตระกูลที่เลือกในโฟลเดอร์นี้ (ชื่อไฟล์ขึ้นต้นด้วยตระกูลและเลข 3 หลัก เช่น B001_ชื่อ.ex5)\r\n"
            + "ตัวติดตั้งจะใช้ EA เลขเดียวกันในโฟลเดอร์นี้แทนตัวที่มากับโปรแกรม\r\n", new UTF8Encoding(true));
    }
    // EA numbers of family fam in dir: LT_B001_x.ex5 in the kit, B001_x.ex5 in the drop folder.
    static IEnumerable<int> EaNums(string dir, string fam, bool deep) {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return new int[0];
        var re = new Regex("^(LT_)?" + Regex.Escape(fam) + @"(\d{3})(_|\.)", RegexOptions.IgnoreCase);
        return Directory.GetFiles(dir, "*.ex5", deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .Select(f => re.Match(Path.GetFileName(f))).Where(m => m.Success).Select(m => int.Parse(m.Groups[2].Value));
    }
    static string Sub(string root, string name) { return string.IsNullOrEmpty(root) ? null : Path.Combine(root, name); }
    internal static int CountEaAll(string eaRoot, string fam, string dropDir) {
        return EaNums(Sub(eaRoot, fam), fam, false).Concat(EaNums(Sub(eaRoot, fam + "_คอร์ส"), fam, false)).Concat(EaNums(dropDir, fam, true)).Distinct().Count();
    }
    // The slots of this VPS (its ten MT5 numbers) that have an EA in the kit or the drop folder.
    internal static int CountEaForVps(string eaRoot, string fam, int vps, string dropDir) {
        return EaNums(Sub(eaRoot, fam), fam, false).Concat(EaNums(dropDir, fam, true)).Distinct().Count(k => k > (vps - 1) * 10 && k <= vps * 10);
    }
    internal static string ExeName(string ver) { return "LazyTrader_MT5_Setup_v" + ver + ".exe"; }
}
