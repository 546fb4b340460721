using System;
using System.Collections.Generic;

// Uninstall from page "ตั้งค่า EA".
static partial class Core {
    internal static List<string> UninstallRun(List<string> tags, string basePath, string termRoot, List<string> runningExes) { throw Todo(10); }
    internal static List<string> ShortcutDirs() { throw Todo(10); }
    internal static List<string> RemoveShortcuts(List<string> dirs, List<string> tags, string basePath, object opt) { throw Todo(10); }
}
