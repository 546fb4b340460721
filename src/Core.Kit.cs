using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// The kit and its payload.
static partial class Core {
    internal static bool HasPayload() { return typeof(Core).Assembly.GetManifestResourceInfo("payload/kit.zip") != null; }
    internal static string PayloadManifest() { throw Todo(7); }
    internal static List<string[]> ManifestFiles(string manifest) { throw Todo(7); }
    internal static List<string> ManifestFamilies(string manifest) { throw Todo(7); }
    internal static List<string> Families(List<string> folders) { throw Todo(7); }
    internal static string EnsurePayload(string dir) { throw Todo(7); }
    internal static List<string> VerifyKit(string dir, string manifest, bool strict) { throw Todo(7); }
    internal static int Pack(string src, string outDir) { throw Todo(7); }
    internal static void EnsureEaDrop(string dir) { throw Todo(7); }
    // Until issue 7 the kit's EAs are not counted.
    internal static int CountEaAll(string eaRoot, string fam, string dropDir) { return 0; }
    internal static int CountEaDrop(string eaRoot, string fam, int vps, string dropDir) { return 0; }
    internal static string ExeName(string ver) { throw Todo(7); }
    internal static bool PayloadInclude(string rel) { throw Todo(7); }
}
