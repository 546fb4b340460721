using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

// Stopping a run: the process job, tree kill and rollback from the journal.
static partial class Core {
    internal static readonly string CancelAsk = "ต้องการยกเลิกการติดตั้งใช่ไหม\n\nYes = หยุดทันที + ลบเฉพาะของที่ติดตั้งไปรอบนี้ (ไฟล์เดิมในเครื่องคืนค่าเดิม ไม่แตะ MT5 ตัวอื่น)\nNo = ติดตั้งต่อ";
    internal static readonly string RollbackBusy = "กำลังลบข้อมูลที่ติดตั้งไป...";
    internal static readonly string RollbackDone = "ยกเลิกเรียบร้อย — กดติดตั้งใหม่ได้";

    // On Windows a Win32 job object: every process a step starts later is in it too, so Kill ends
    // them even after their parent has exited. The job is not kill-on-close, so the MT5 terminals a
    // finished run started live on when the job is disposed. Elsewhere there is no job: the added
    // processes are kept and Kill ends each one's tree as it stands.
    internal sealed class ProcJob : IDisposable {
        IntPtr h; readonly List<Process> ps = new List<Process>();
        internal ProcJob() { if (StopApi.Win) try { h = StopApi.CreateJobObject(IntPtr.Zero, null); } catch { } }
        public void Add(Process p) {
            lock (ps) ps.Add(p);
            if (h != IntPtr.Zero) try { StopApi.AssignProcessToJobObject(h, p.Handle); } catch { }
        }
        public void Kill() {
            if (h != IntPtr.Zero) try { StopApi.TerminateJobObject(h, 1); } catch { }
            Process[] a; lock (ps) a = ps.ToArray();
            foreach (Process p in a) try { if (!p.HasExited) KillTree(p.Id); } catch { }
        }
        public void Dispose() { if (h != IntPtr.Zero) { StopApi.CloseHandle(h); h = IntPtr.Zero; } }
    }
    // Win32 calls for the job object and the process list (Toolhelp), used only on Windows.
    static class StopApi {
        internal static readonly bool Win = Environment.OSVersion.Platform == PlatformID.Win32NT;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr CreateJobObject(IntPtr sa, string name);
        [DllImport("kernel32.dll")] internal static extern bool AssignProcessToJobObject(IntPtr job, IntPtr proc);
        [DllImport("kernel32.dll")] internal static extern bool TerminateJobObject(IntPtr job, uint code);
        [DllImport("kernel32.dll")] internal static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")] internal static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32FirstW")] internal static extern bool Process32First(IntPtr snap, ref PROCESSENTRY32 e);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32NextW")] internal static extern bool Process32Next(IntPtr snap, ref PROCESSENTRY32 e);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] internal struct PROCESSENTRY32 {
            public uint size, usage, pid; public IntPtr heap; public uint module, threads, ppid; public int prio; public uint flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string exe; }
    }
    // pid -> parent pid of every process now: Toolhelp on Windows, /proc/<pid>/stat elsewhere.
    static Dictionary<int, int> ParentPids() {
        Dictionary<int, int> m = new Dictionary<int, int>();
        if (StopApi.Win) {
            IntPtr s = StopApi.CreateToolhelp32Snapshot(2, 0);   // TH32CS_SNAPPROCESS
            if (s == new IntPtr(-1)) return m;
            try { StopApi.PROCESSENTRY32 e = new StopApi.PROCESSENTRY32 { size = (uint)Marshal.SizeOf(typeof(StopApi.PROCESSENTRY32)) };
                for (bool ok = StopApi.Process32First(s, ref e); ok; ok = StopApi.Process32Next(s, ref e)) m[(int)e.pid] = (int)e.ppid; }
            finally { StopApi.CloseHandle(s); }
        } else foreach (string d in Directory.GetDirectories("/proc")) {
            int pid; if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
            // "pid (name) state ppid ...": the name may hold spaces, so read after its last ')'
            try { string st = File.ReadAllText(d + "/stat"); m[pid] = int.Parse(st.Substring(st.LastIndexOf(')') + 2).Split(' ')[1]); } catch { }
        }
        return m;
    }
    internal static List<int> Descendants(int pid) {
        List<int> r = new List<int>();
        try { Dictionary<int, int> par = ParentPids();
            for (int i = -1; i < r.Count; i++) { int up = i < 0 ? pid : r[i];
                foreach (KeyValuePair<int, int> kv in par) if (kv.Value == up && kv.Key != up && kv.Key != pid && !r.Contains(kv.Key)) r.Add(kv.Key); } }
        catch { }
        return r;
    }
    // Remote-support tools: stopping a step must never cut the customer's way into the VPS.
    internal static bool IsProtected(string name) {
        string n = Regex.Replace((name ?? "").Trim().ToLowerInvariant(), @"\.exe$", "");
        return n.StartsWith("teamviewer") || n == "mstsc" || n == "hermes";
    }
    // The tree is read before the root dies, as its orphans lose the link to it.
    internal static int KillTree(int pid) {
        List<int> ids = Descendants(pid); ids.Insert(0, pid);
        int n = 0; DateTime t0 = DateTime.MinValue;
        foreach (int id in ids) try { using (Process p = Process.GetProcessById(id)) {
            // Windows reuses ids: an older process still naming a dead parent with this id is not ours.
            if (id == pid) t0 = p.StartTime; else if (p.StartTime < t0) continue;
            if (p.HasExited || IsProtected(p.ProcessName)) continue;
            p.Kill(); n++; } } catch { }
        return n;
    }

    // Refuses the places a rollback must never delete: drive roots, the profile, Desktop, AppData,
    // the MT5 data root, Program Files and Windows, and anything above them; pure string logic.
    internal static bool RollbackSafe(string dir) {
        Func<string, string> norm = p => (p ?? "").Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();
        string d = norm(dir);
        if (!Regex.IsMatch(d, @"^([a-z]:)?\\.")) return false;
        Func<Environment.SpecialFolder, string> sf = Environment.GetFolderPath;
        string[] sys = { sf(Environment.SpecialFolder.ProgramFiles), sf(Environment.SpecialFolder.ProgramFilesX86), sf(Environment.SpecialFolder.Windows),
            @"C:\Program Files", @"C:\Program Files (x86)", @"C:\Windows" };
        string[] keep = { sf(Environment.SpecialFolder.UserProfile), sf(Environment.SpecialFolder.DesktopDirectory), sf(Environment.SpecialFolder.ApplicationData),
            sf(Environment.SpecialFolder.LocalApplicationData), Path.Combine(sf(Environment.SpecialFolder.ApplicationData), @"MetaQuotes\Terminal") };
        foreach (string p in sys.Select(norm)) if (p != "" && (d == p || d.StartsWith(p + "\\") || p.StartsWith(d + "\\"))) return false;
        foreach (string p in keep.Select(norm)) if (p != "" && (d == p || p.StartsWith(d + "\\"))) return false;
        return true;
    }

    // Undoes the journal lib.ps1's J-* functions wrote, newest entry first, so a change is undone
    // before the one it built on. Each line is tab-separated:
    //   NEW  <path>                  the top-most new file/folder: deleted
    //   FILE <path> <backup>         a file that existed: its bytes copied back
    //   MT5  <mt5 dir>               the terminal data dirs whose origin.txt names it: deleted
    //   DIR  <dir> <backup dir>      a folder's files: added ones deleted, saved ones copied back
    //   TASK <name>                  a new scheduled task: deleted
    //   REG  <HKCU:\key> <value> new|old [<old text>]   a value: deleted or set back
    internal static void Rollback(string journal, string termRoot, Action<string> log) {
        List<string> said = new List<string>();
        Action<string> say = m => { said.Add(m); if (log != null) log(m); };
        say(RollbackBusy);
        string[] lines = File.Exists(journal) ? File.ReadAllLines(journal, Encoding.UTF8) : new string[0];
        for (int i = lines.Length - 1; i >= 0; i--) {
            string[] e = lines[i].Split('\t');
            try { RbUndo(e, termRoot, say); } catch (Exception ex) { say("! " + lines[i].Replace('\t', ' ') + " : " + ex.Message); }
        }
        say(RollbackDone);
        try { File.WriteAllLines(Path.Combine(Path.GetDirectoryName(journal), "rollback_log.txt"), said.ToArray(), Encoding.UTF8); } catch { }
    }
    static void RbUndo(string[] e, string termRoot, Action<string> say) {
        string k = e[0].Trim().ToUpperInvariant(), p = e.Length > 1 ? e[1] : "";
        if (k == "NEW") RbRemove(p, say);
        else if (k == "FILE" && File.Exists(e[2])) { Directory.CreateDirectory(Path.GetDirectoryName(p)); File.Copy(e[2], p, true); say("คืน " + p); }
        else if (k == "MT5") foreach (string d in OriginDirs(termRoot, p)) RbRemove(d, say);
        else if (k == "DIR" && Directory.Exists(e[2])) {
            string bak = e[2];
            if (Directory.Exists(p)) foreach (string f in Directory.GetFiles(p))
                if (!File.Exists(Path.Combine(bak, Path.GetFileName(f)))) RbRemove(f, say);
            foreach (string f in Directory.GetFiles(bak)) {
                string t = Path.Combine(p, Path.GetFileName(f));
                if (File.Exists(t) && File.ReadAllBytes(t).SequenceEqual(File.ReadAllBytes(f))) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(t)); File.Copy(f, t, true); say("คืน " + t); } }
        else if (k == "TASK") {
            ProcessStartInfo si = new ProcessStartInfo("schtasks.exe", "/Delete /TN \"" + p + "\" /F") { UseShellExecute = false, CreateNoWindow = true };
            using (Process x = Process.Start(si)) { x.WaitForExit(15000); if (x.ExitCode == 0) say("ลบ งานตั้งเวลา " + p); } }
        else if (k == "REG") {
            using (RegistryKey r = Registry.CurrentUser.OpenSubKey(Regex.Replace(p, @"^HKCU:\\?", "", RegexOptions.IgnoreCase), true)) {
                if (r == null) return;
                if (e[3] == "old") { r.SetValue(e[2], e.Length > 4 ? e[4] : ""); say("คืน " + p + " " + e[2]); }
                else if (r.GetValue(e[2]) != null) { r.DeleteValue(e[2], false); say("ลบ " + p + " " + e[2]); } } }
    }
    static void RbRemove(string p, Action<string> say) {
        if (File.Exists(p)) { File.Delete(p); say("ลบ " + p); }
        else if (!Directory.Exists(p)) return;
        else if (RollbackSafe(p)) { Directory.Delete(p, true); say("ลบ " + p); }
        else say("ข้าม (โฟลเดอร์ระบบ) " + p);
    }
    // After a normal finish nothing is to be undone: the journal and its copies (lib.ps1 keeps them in <journal>.files) go.
    internal static void RollbackClean(string journal) {
        if (string.IsNullOrEmpty(journal)) return;
        try { if (Directory.Exists(journal + ".files")) Directory.Delete(journal + ".files", true); File.Delete(journal); } catch { }
    }
}
