using System;
using System.Diagnostics;

// Stopping a run: the process job, tree kill and rollback from the journal.
static partial class Core {
    internal sealed class ProcJob : IDisposable {
        internal ProcJob() { }
        public void Add(Process p) { }
        public void Kill() { throw Todo(9); }
        public void Dispose() { }
    }
    internal static int KillTree(int pid) { throw Todo(9); }
    internal static void Rollback(string journal, string termRoot, Action<string> log) { throw Todo(9); }
    internal static void RollbackClean(string journal) { throw Todo(9); }
}
