/*
 * Regression checks for hub pairing. Reflection finds the static members of Hub and the
 * HubLoginForm type by name. The checks then cover token parsing, register and refresh results,
 * and the form's skip and failure paths, run against a FakeHub whose address is swapped into
 * Hub.Base. Each scenario writes its own setup.ini under a unique temp folder and reads it back
 * through Hub.ReadIni. The finally block restores Base and deletes the folder, and the method ends
 * by checking the progress button's layout in SetupForm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

static partial class Tests
{
    /// <summary>
    /// Runs every pairing check in a fixed order. Later steps rely on the fake's status fields
    /// being reset by earlier ones and on Base still pointing at the fake until the offline step.
    /// </summary>
    static void PairingRegressionChecks()
    {
        var asm = typeof(Tests).Assembly;
        var hub = asm.GetType("Hub"); var lp = asm.GetType("HubLoginForm");
        // version label reads from the ONE constant
        Check("v1331 version label " + Core.AppVersion, (string)typeof(Core).GetField("AppVersion",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetRawConstantValue()
            == "1.0.13.1");
        // single-source guard still holds with the new endpoints (count "hub.<vpshost>", not the label)
        {
            // Read with GetValue rather than GetRawConstantValue. Only the prefix is compared, so
            // the label carries no host text.
            var defF = hub.GetField("HubDefault", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            Check("v1331 hub url starts https://hub.<vps host> (label w/o host = single-source count intact)",
                defF != null && ((string)defF.GetValue(null)).StartsWith("https://hub.example"));
        }
        // Each lookup includes NonPublic so private statics resolve. A missing method gives null,
        // which only tok is guarded against; the others would throw on Invoke.
        var tok = hub.GetMethod("PairToken", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        var login = hub.GetMethod("Login", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        var need = hub.GetMethod("NeedLogin", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        var mRead = hub.GetMethod("ReadIni", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        // --- PairToken: strip LT- prefix + whitespace, reject empty/junk ---
        Check("v1331 PairToken strips LT- + trims", tok != null
            && (string)tok.Invoke(null, new object[] { "  " + "LT-" + PairCode + " \r\n" }) == PairCode
            && (string)tok.Invoke(null, new object[] { PairCode }) == PairCode
            && (string)tok.Invoke(null, new object[] { "lt-" + PairCode }) == PairCode);
        // Null, empty, a bare prefix and a value holding a quote character must all come back as
        // null, not as an empty token.
        Check("v1331 PairToken rejects empty / junk", tok != null
            && tok.Invoke(null, new object[] { "" }) == null && tok.Invoke(null, new object[] { "LT-" }) == null
            && tok.Invoke(null, new object[] { "ab\"c" }) == null && tok.Invoke(null, new object[] { null }) == null);
        // Saved before any change so the finally block can put the real hub address back.
        string origBase = (string)hub.GetField("Base", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
        // The "N" format gives 32 hex digits with no dashes, so each run gets a fresh folder and
        // never reads an older run's ini.
        string tmp = Path.Combine(Path.GetTempPath(), "lt_v1331_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        // Each scenario name gets its own subfolder, created up front so Login and NeedLogin can
        // write setup.ini there.
        Func<string, string> iniPath = n => { var p = Path.Combine(tmp, n, "setup.ini"); Directory.CreateDirectory(Path.GetDirectoryName(p)); return p; };
        // Re-reads the file on every call, so each check sees what the hub code persisted, not a
        // cached copy.
        Func<string, Dictionary<string, string>> rd = p => (Dictionary<string, string>)mRead.Invoke(null, new object[] { p });
        try
        {
            // The fake is disposed before the offline step, which needs no server at all.
            using (var fake = new FakeHub())
            {
                hub.GetField("Base", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).SetValue(null, fake.Base);
                // --- register: pair_token body, store the pc jwt, NO user_id anywhere ---
                string f1 = iniPath("reg");
                // The third slot is Login's out parameter. Reflection writes the out value back
                // into this array, which is why a1[2] and the others are read after Invoke.
                var a1 = new object[] { f1, "LT-" + PairCode, null };
                bool r1 = (bool)login.Invoke(null, a1);
                Check("v1331 register body {pair_token,pc_name,loader_ver} no user_id", r1
                    && fake.LastBody != null && fake.LastBody.Contains("\"pair_token\":\"" + PairCode + "\"")
                    && fake.LastBody.Contains("\"loader_ver\":\"" + Core.AppVersion + "\"")
                    && !fake.LastBody.Contains("user_id"));
                Check("v1331 expires_at saved", rd(f1).ContainsKey("hub_expires")
                    && rd(f1)["hub_expires"] == "2026-12-05T00:00:00.000Z");
                // --- empty code: no network, thai ask ---
                int n0 = fake.Registers;
                string f2 = iniPath("empty");
                var a2 = new object[] { f2, "  ", null };
                bool r2 = (bool)login.Invoke(null, a2);
                Check("v1331 empty code : no register call + thai ask", !r2 && fake.Registers == n0
                    && (string)a2[2] != null && ((string)a2[2]).Contains("รหัสเชื่อมเครื่อง"));
                // --- 401 / 409 / 429 / 400: messages + not half-linked ---
                fake.RegStatus = 401;
                string f3 = iniPath("bad");
                var a3 = new object[] { f3, PairCode, null };
                bool r3 = (bool)login.Invoke(null, a3);
                Check("v1331 401 : thai 'expired, new code on web profile' + not linked", !r3
                    && (string)a3[2] != null && ((string)a3[2]).Contains("หมดอายุ")
                    && ((string)a3[2]).Contains("หน้าโปรไฟล์") && !rd(f3).ContainsKey("hub_pc_id"));
                fake.RegStatus = 409;
                var a4 = new object[] { iniPath("lim"), PairCode, null };
                login.Invoke(null, a4);
                Check("v1331 409 : thai pc limit", a4[2] != null && ((string)a4[2]).Contains("10 เครื่อง"));
                fake.RegStatus = 429;
                var a5 = new object[] { iniPath("fast"), PairCode, null };
                login.Invoke(null, a5);
                Check("v1331 429 : thai wait-retry", a5[2] != null && ((string)a5[2]).Contains("รอ"));
                fake.RegStatus = 400;
                var a6 = new object[] { iniPath("400"), PairCode, null };
                login.Invoke(null, a6);
                // The message must be non-empty and must not contain the status number, so the raw
                // status text is not shown to the user.
                Check("v1331 400 : thai text, not raw", a6[2] != null && ((string)a6[2]).Length > 0
                    && ((string)a6[2]).IndexOf("400") < 0);
                fake.RegStatus = 200;
                // --- reuse: stored valid token + live refresh -> NO login screen, NO 2nd PC ---
                string f7 = iniPath("reuse");
                // Pre-seeds a linked PC: NeedLogin must do exactly one refresh, send the stored
                // token as a Bearer header, and return false.
                File.WriteAllLines(f7, new[] { "key=LT-TEST", "hub_pc_id=pc_144", "hub_pc_token=" + fake.Token }, Encoding.UTF8);
                int regBefore = fake.Registers, refBefore = fake.Refreshes;
                Check("v1331 reuse : stored valid token -> no login screen",
                    !(bool)need.Invoke(null, new object[] { f7 })
                    && fake.Refreshes == refBefore + 1
                    && fake.LastAuth == "Bearer " + fake.Token);
                // With stored credentials, a second code is accepted without a new register call
                // and the pc id stays the same.
                var a7 = new object[] { f7, PairCode2, null };
                Check("v1331 reuse : pasting a code again does not create 2nd PC",
                    (bool)login.Invoke(null, a7) && fake.Registers == regBefore
                    && rd(f7)["hub_pc_id"] == "pc_144");
                Check("v1331 reuse : expires_at updated from refresh", rd(f7).ContainsKey("hub_expires")
                    && rd(f7)["hub_expires"] == "2026-12-06T00:00:00.000Z");
                // refresh 401 / 410 -> pairing screen (need() true), creds cleared
                foreach (int rs in new[] { 401, 410 })
                {
                    // Both refresh statuses must send the user back to pairing and remove the
                    // stored id and token from the ini.
                    fake.RefreshStatus = rs;
                    string fr = iniPath("rev" + rs);
                    File.WriteAllLines(fr, new[] { "hub_pc_id=pc_144", "hub_pc_token=" + fake.Token }, Encoding.UTF8);
                    Check("v1331 refresh " + rs + " -> pairing screen + old creds cleared",
                        (bool)need.Invoke(null, new object[] { fr })
                        && !rd(fr).ContainsKey("hub_pc_token") && !rd(fr).ContainsKey("hub_pc_id"));
                }
                // Cleared so later refresh calls do not inherit the 410.
                fake.RefreshStatus = 0;
                // --- skip: straight to setup, NO register, hub_pending=1 ---
                var lpT = lp;
                // CreateControl builds the form and its child controls without showing it, so its
                // methods can run headless.
                using (var pp = (Form)Activator.CreateInstance(lpT, new object[] { iniPath("skip") }))
                {
                    pp.CreateControl();
                    int n3 = fake.Registers;
                    // Skip is looked up optionally; the check fails rather than throws if it is
                    // missing, though Proceed itself is not null-checked.
                    var skip = lpT.GetMethod("Skip", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (skip != null) skip.Invoke(pp, null);
                    var proceed = lpT.GetField("Proceed", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // The ini path is rebuilt with Path.Combine; it names the same file
                    // iniPath("skip") created.
                    Check("v1331 skip : proceeds, no register, hub_pending=1", skip != null
                        && (bool)proceed.GetValue(pp) && fake.Registers == n3
                        && rd(Path.Combine(tmp, "skip", "setup.ini")).ContainsKey("hub_pending")
                        && rd(Path.Combine(tmp, "skip", "setup.ini"))["hub_pending"] == "1");
                }
                // --- ui: bad code -> thai note + button back, does not proceed ---
                fake.RegStatus = 401;
                // With registration answering 401, DoLogin must fail and leave the form open.
                using (var lf = (Form)Activator.CreateInstance(lp, new object[] { iniPath("uibad") }))
                {
                    lf.CreateControl();
                    SetCode(lp, lf, PairCode);
                    lp.GetMethod("DoLogin", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .Invoke(lf, new object[] { true });
                    var proceed = lp.GetField("Proceed", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    bool note = false, linkOn = false;
                    Action<Control> walk = null;
                    // The delegate is declared as null first so the lambda can call itself and
                    // reach nested containers.
                    walk = x => { foreach (Control c in x.Controls)
                    { if (c.Text.Contains("หมดอายุ")) note = true;
                      // The link button must be enabled again after the failure, so the user can
                      // retry.
                      if (c is Button && c.Text.Trim() == "เชื่อมเครื่อง" && c.Enabled) linkOn = true;
                      walk(c); } };
                    walk(lf);
                    Check("v1331 ui bad code : stays (not proceed), thai note, can retry",
                        !(bool)proceed.GetValue(lf) && note && linkOn);
                }
                fake.RegStatus = 200;
            }
            // --- offline: can't reach hub -> stored link kept, proceed with setup ---
            hub.GetField("Base", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).SetValue(null, "http://127.0.0.1:1");
            string f9 = iniPath("off");
            // Offline with a stored link, NeedLogin must return false and must not clear the token
            // it could not verify.
            File.WriteAllLines(f9, new[] { "hub_pc_id=pc_144", "hub_pc_token=tok" }, Encoding.UTF8);
            Check("v1331 offline + stored link : straight to setup, creds kept",
                !(bool)need.Invoke(null, new object[] { f9 }) && rd(f9).ContainsKey("hub_pc_token"));
        }
        finally
        {
            // Restored even if a check throws, so later test groups talk to the real default
            // address.
            hub.GetField("Base", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).SetValue(null, origBase);
            // Cleanup errors are ignored so a locked file cannot hide the real test outcome.
            try { Directory.Delete(tmp, true); } catch { }
        }
        // --- Progress button in the 3.5 strip, right of the B row, on its line, Tag = url ---
        using (var sf0 = new SetupForm(""))
        {
            var fam = GetFormField(sf0, "famBox") as Control;
            var pb = GetFormField(sf0, "progBtn") as Control;
            var urlF = typeof(SetupForm).GetField("ProgressUrl", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // GetRawConstantValue means ProgressUrl must be a const; for a non-const field this
            // call throws.
            Check("v1331 progress url exact", urlF != null && (string)urlF.GetRawConstantValue()
                == "https://learn.trading-hub.example/optimize-progress/");
            Check("v1331 progress button in 3.5 family box, Tag = url", pb != null && fam != null
                && pb.Parent == fam && pb.Text.Contains("ดูความคืบหน้า EA Optimization")
                && (pb.Tag as string) == "https://learn.trading-hub.example/optimize-progress/");
            // If several checkboxes start with "B", the last one in Controls order is used.
            Control bRow = null;
            if (fam != null)
                foreach (Control c in fam.Controls) if (c is CheckBox && c.Text.StartsWith("B")) bRow = c;
            // Compares vertical centres with integer halves. For example, Top 100 with Height 24
            // gives 112, and Top 104 with Height 17 gives 104+8=112, a difference of 0, within the
            // 6 px allowed.
            Check("v1331 progress button right of B row, same line, no overlap", pb != null && bRow != null
                && pb.Left >= bRow.Right && Math.Abs(pb.Top + pb.Height / 2 - (bRow.Top + bRow.Height / 2)) <= 6);
        }
    }

    /// <summary>
    /// Reverses the string one UTF-16 char at a time.
    /// </summary>
    static string ReverseString(string s) { char[] c = s.ToCharArray(); Array.Reverse(c); return new string(c); }

    /// <summary>
    /// Counts non-overlapping occurrences of s, encoded as little-endian UTF-16, inside a raw byte
    /// buffer.
    /// </summary>
    static int CountUtf16(byte[] hay, string s)
    {
        byte[] nd = Encoding.Unicode.GetBytes(s);
        int c = 0;
        // The upper bound keeps i+j inside hay. A needle longer than the buffer skips the loop and
        // returns 0.
        for (int i = 0; i <= hay.Length - nd.Length; i++)
        {
            if (hay[i] != nd[0]) continue;
            int j = 1; while (j < nd.Length && hay[i + j] == nd[j]) j++;
            // After a match, i jumps to the needle's last byte and the loop's i++ moves past it.
            // For example, "aa" (61 00 61 00) in "aaaa" counts at 0 and 4, giving 2, never 3.
            if (j == nd.Length) { c++; i += nd.Length - 1; }
        }
        return c;
    }
}
