using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

// Uninstall from page "ตั้งค่า EA".
static partial class Core {
    // One line per MT5 tag. Only the course EA and preset files of UninstFams go; a running terminal
    // holds its files open, so that MT5 is skipped and the user is asked to close it.
    internal static List<string> UninstallRun(List<string> tags, string basePath, string termRoot, List<string> runningExes) {
        List<string> r = new List<string>();
        foreach (string t in tags) {
            // dir keeps the Windows form that origin.txt names; full is where the files are (off Windows
            // "C:\..." is relative, and Mono finds it by its backslashes only as a full path).
            string dir = basePath + t, full = Path.GetFullPath(dir);
            // Folder plus separator, so that MT5 1 is not taken for MT5 10.
            string pre = Slash(dir) + "\\";
            if (!Directory.Exists(full)) { r.Add("MT5 " + t + ": ไม่พบโฟลเดอร์ MT5 ข้าม"); continue; }
            if (runningExes.Exists(x => Slash(x).StartsWith(pre, StringComparison.OrdinalIgnoreCase))) {
                r.Add("MT5 " + t + ": เปิดอยู่ ไม่ได้ลบ — ปิด MT5 ตัวนี้แล้วถอนใหม่"); continue;
            }
            // Data lives in the install folder (portable) and in every Terminal\<hash> whose origin.txt
            // names that folder.
            List<string> dds = new List<string> { full };
            dds.AddRange(OriginDirs(termRoot, dir));
            int n = 0;
            foreach (string dd in dds) n += CourseDel(dd, "LazyTrader", UninstFams);
            r.Add("MT5 " + t + ": ลบ " + n + " ไฟล์");
        }
        return r;
    }

    internal static IEnumerable<string[]> UninstFamsFor(List<string> fams) {
        List<string[]> l = new List<string[]>();
        foreach (string f in fams) l.Add(new[] { f, f + "_คอร์ส" });
        return l;
    }

    // Course folders under the GarmeRa brand folder, for any family named.
    internal static int UninstallCourse(string dataDir, IList<string> fams) {
        return CourseDel(dataDir, "GarmeRa", UninstFamsFor(new List<string>(fams)));
    }

    // Removes *.ex5 in MQL5\Experts\<brand>\<folder> and *.set in MQL5\Presets\<brand>\<folder>, then
    // the folder once empty; the brand parents and any other file stay. Returns the files removed.
    static int CourseDel(string dataDir, string brand, IEnumerable<string[]> fams) {
        int n = 0;
        foreach (string[] d in fams) foreach (string[] k in new[] { new[] { "Experts", "*.ex5" }, new[] { "Presets", "*.set" } }) {
            string f = Path.Combine(dataDir, "MQL5\\" + k[0] + "\\" + brand + "\\" + d[1]);
            if (!Directory.Exists(f)) continue;
            string[] fs = Directory.GetFiles(f, k[1]);
            Recycle(fs);
            foreach (string x in fs) if (!File.Exists(x)) n++;
            if (Directory.GetFileSystemEntries(f).Length == 0) Directory.Delete(f);
        }
        return n;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT { public IntPtr hwnd; public uint func; public string from, to; public ushort flags; public bool aborted; public IntPtr maps; public string title; }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    // The ask text promises the recycle bin: one shell call per folder keeps hundreds of files fast.
    static void Recycle(string[] files) {
        if (files.Length == 0) return;
        // FO_DELETE with ALLOWUNDO | NOCONFIRMATION | SILENT | NOERRORUI; the list is double-null ended.
        SHFILEOPSTRUCT op = new SHFILEOPSTRUCT { func = 3, from = string.Join("\0", files) + "\0\0", flags = 0x40 | 0x10 | 0x4 | 0x400 };
        try { SHFileOperation(ref op); }
        // No shell recycle bin off Windows: plain delete.
        catch (DllNotFoundException) { foreach (string x in files) File.Delete(x); }
    }

    // Desktop (own and public) and pinned taskbar, where the install puts its MT5 shortcuts.
    internal static List<string> ShortcutDirs() {
        return new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\TaskBar") };
    }

    // Removes "MT5 <tag>.lnk" when the shortcut points into that MT5's install folder (the target path
    // is stored as text in the .lnk), so a same-named shortcut of another MT5 stays. Returns those removed.
    internal static List<string> RemoveShortcuts(List<string> dirs, List<string> tags, string basePath, object opt) {
        List<string> r = new List<string>();
        foreach (string d in dirs) foreach (string t in tags) {
            string l = Path.Combine(d, "MT5 " + t + ".lnk");
            if (!File.Exists(l)) continue;
            byte[] b = File.ReadAllBytes(l);
            string s = Encoding.Default.GetString(b) + Encoding.Unicode.GetString(b) + (b.Length > 1 ? Encoding.Unicode.GetString(b, 1, b.Length - 1) : "");
            if (s.IndexOf(basePath + t + "\\", StringComparison.OrdinalIgnoreCase) < 0) continue;
            File.Delete(l); r.Add(l);
        }
        return r;
    }
}
