using System;
using System.Collections.Generic;

// Licence key and Gmail licence (page "รหัสใช้งาน").
static partial class Core {
    internal static Func<string, string> LicHttp;
    internal static string CheckKey(string key, DateTime today) { throw Todo(4); }
    internal static string KeyOkText(string key, DateTime today) { throw Todo(4); }
    // Until issue 4 no key file is read.
    internal static string FindKeyFile(string dir) { return null; }
    internal static string GmailOk(string s) { throw Todo(4); }
    internal static string[] LicRegister(string gmail, string ver) { throw Todo(4); }
    internal static bool LicSaved(string bid, string sig) { return false; }
    internal static Dictionary<string, string> LicEnv(string bid, string sig) { throw Todo(4); }
    internal static string LicGmail(string s) { throw Todo(4); }
    internal static string LicMachineId() { throw Todo(4); }
    internal static string[] LicParse(string reply) { throw Todo(4); }
}
