using System;
using System.Collections.Generic;

// The install run: PowerShell steps, result lines, judging and the dashboard watch.
static partial class Core {
    internal class Verdict { public bool Ok; public int Fail; public List<string> Bad = new List<string>(), Wait = new List<string>(); public string Hint; }
    internal static string PsArgs(string script, string args) { throw Todo(8); }
    internal static Dictionary<string, string> SheetEnv(string url, string code) { throw Todo(8); }
    internal static string DemoEnv(bool demo) { throw Todo(8); }
    internal static string ResultOf(string line) { throw Todo(8); }
    internal static string[] ParseExpect(string line) { throw Todo(8); }
    internal static List<string> MissingMarkers(List<string> expect, string basePath, string termRoot) { throw Todo(8); }
    internal static List<string> StartedTags(List<string> expect, string basePath, string termRoot, List<string> running) { throw Todo(8); }
    internal static Verdict JudgeRun(Dictionary<string, string> results, Dictionary<string, string> lines, List<string> errs, List<string> expect, List<string> noMarker, List<string> started) { throw Todo(8); }
    internal static List<string[]> Summary(Verdict v) { throw Todo(8); }
    internal static List<string[]> DashCheckAll(string termRoot, string basePath, DateTime now) { throw Todo(8); }
    internal static bool IsRealFail(string line) { throw Todo(8); }
    internal static Verdict Judge(Dictionary<string, string> results, Dictionary<string, string> lines, List<string> errs, List<string> expect, List<string> noMarker) { throw Todo(8); }
}
