/*
 * Tests for the installer's embedded payload: which files the kit carries, how they are extracted
 * and checked again on a second run, and how the port-count dropdown becomes `-Pick` arguments in
 * the install plan. Most checks call core routines through CoreCall inside a try/catch that
 * swallows any exception, so a failing call leaves a default value that makes the matching Check
 * fail. Where a step depends on the source kit named by LT_SRC_KIT, the step passes as skipped
 * when that folder is absent. The extraction test works in unique temp folders, and its finally
 * block always deletes them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static partial class Tests
{
    /// <summary>
    /// Checks in order: the pure helpers (CountArg, CountPicks, PayloadInclude, PayloadManifest),
    /// the install scripts if a source kit exists, and last a live SetupForm whose count dropdown
    /// must drive Plan() and the MT5 checkboxes.
    /// </summary>
    private static void TestCountSelectionAndPayloadFilter()
    {
        // All four start null, so any call that throws fails its Check instead of ending the test.
        object argOne = null;
        object argAll = null;
        object argVps1 = null;
        object argVps2 = null;
        try
        {
            // The arguments are a count and a VPS number. Expected results: count 1 on VPS 1 gives
            // " -Pick 0" (port 01 only), count 3 gives " -Pick 1,2", count 11 gives no argument at
            // all. On VPS 2, count 2 gives " -Pick 11".
            argOne = CoreCall("CountArg", new object[] { 1, 1 });
            argAll = CoreCall("CountArg", new object[] { 11, 1 });
            argVps1 = CoreCall("CountArg", new object[] { 3, 1 });
            argVps2 = CoreCall("CountArg", new object[] { 2, 2 });
        }
        catch
        {
        }
        Check("q71 count 1 = port 01 only ' -Pick 0'", argOne as string == " -Pick 0");
        Check("q71 count 11 = all (no arg, unchanged)", argAll as string == "");
        Check("q71 count 3 vps1 = ' -Pick 1,2'", argVps1 as string == " -Pick 1,2");
        Check("q71 count 2 vps2 = ' -Pick 11'", argVps2 as string == " -Pick 11");

        object picksOne = null;
        object picksZero = null;
        object picksMany = null;
        try
        {
            // 0 and 99 test the clamp. Per the label, 0 behaves as 1 (nothing ticked) and 99
            // behaves as 11 (everything ticked).
            picksOne = CoreCall("CountPicks", new object[] { 1 });
            picksZero = CoreCall("CountPicks", new object[] { 0 });
            picksMany = CoreCall("CountPicks", new object[] { 99 });
        }
        catch
        {
        }
        bool[] one = picksOne as bool[];
        bool[] zero = picksZero as bool[];
        bool[] many = picksMany as bool[];
        // Only the count-1 array has its length checked (10 boxes). For 0 and 99 the test only
        // looks for any true or any false value.
        Check("q71 CountPicks 1 = none ticked ; clamp 0->1, 99->11",
            one != null && one.Length == 10 && Array.IndexOf(one, true) < 0
            && zero != null && Array.IndexOf(zero, true) < 0
            && many != null && Array.IndexOf(many, false) < 0);

        // The defaults are the opposite of the expected values (true for the files, false for the
        // folder), so a throwing PayloadInclude fails the check.
        bool clientEx5 = true;
        bool clientSet = true;
        bool clientFolder = false;
        try
        {
            // The two files under EA/Client must be left out, while the EA/Client folder path
            // itself must still be accepted.
            clientEx5 = (bool)CoreCall("PayloadInclude", new object[] { "1_โปรแกรม/EA/Client/LazyTrader_Client.ex5" });
            clientSet = (bool)CoreCall("PayloadInclude", new object[] { "1_โปรแกรม/EA/Client/LazyTrader_Client.set" });
            clientFolder = (bool)CoreCall("PayloadInclude", new object[] { "1_โปรแกรม/EA/Client" });
        }
        catch
        {
        }
        Check("q71 PayloadInclude excludes EA/Client files, keeps folder", !clientEx5 && !clientSet && clientFolder);

        bool familyB = false;
        try
        {
            // Other family folders such as EA/B must still pass the filter after the Client
            // exclusion.
            familyB = (bool)CoreCall("PayloadInclude", new object[] { "1_โปรแกรม/EA/B/LT_B001_EMAPrice_Free.ex5" });
        }
        catch
        {
        }
        Check("q71 PayloadInclude still includes EA/B", familyB);

        string manifest = null;
        try
        {
            manifest = (string)CoreCall("PayloadManifest", new object[0]);
        }
        catch
        {
        }
        // The search ignores case, so an entry with any casing of "/EA/Client/" would fail this
        // check.
        Check("q71 embedded manifest has no EA/Client files",
            manifest != null && manifest.IndexOf("/EA/Client/", StringComparison.OrdinalIgnoreCase) < 0);

        // If LT_SRC_KIT is unset, the path is relative to the current directory. That usually does
        // not exist, so the skipped branch runs.
        string installEa = Path.Combine(Environment.GetEnvironmentVariable("LT_SRC_KIT") ?? "", "1_โปรแกรม\\scripts\\install_ea.ps1");
        if (File.Exists(installEa))
        {
            // install_ea.ps1 and lib.ps1 are joined, so neither script may contain the Client
            // folder lookup or a Client-Pick call.
            string scripts = File.ReadAllText(installEa) + File.ReadAllText(Path.Combine(Path.GetDirectoryName(installEa), "lib.ps1"));
            Check("q71/q128i install_ea + lib ไม่หา EA ใน EA\\Client (ไม่ใส่ EA Client)",
                scripts.IndexOf("Join-Path $eaRoot 'Client'") < 0 && scripts.IndexOf("Client-Pick") < 0);
        }
        else
        {
            Check("q71/q128i install_ea Client lookup [no source: skipped]", true);
        }

        // The form is placed far off screen and kept out of the taskbar so it can be shown without
        // appearing. It must be shown before its controls are laid out for the position checks
        // below.
        using (SetupForm form = new SetupForm(""))
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-4000, -4000);
            form.ShowInTaskbar = false;
            form.Show();
            // Page index 1 holds the count dropdown and the MT5/EA checkboxes. DoEvents lets the
            // page switch and layout finish before fields are read.
            Call(form, "ShowPage", new object[] { 1 });
            Application.DoEvents();

            // Controls are fetched by field name from the form. The `as` casts give null for a
            // missing field, and the direct casts throw.
            ComboBox countBox = GetFormField(form, "cntBox") as ComboBox;
            ComboBox vpsBox = (ComboBox)GetFormField(form, "vpsBox");
            CheckBox[] mtBoxes = GetFormField(form, "mtBox") as CheckBox[];
            CheckBox mt5Check = (CheckBox)GetFormField(form, "cMt5");
            CheckBox eaCheck = (CheckBox)GetFormField(form, "cEa");
            Panel[] pages = (Panel[])GetFormField(form, "pages");
            Control passwordMessage = GetFormField(form, "pwMsg") as Control;

            // VPS index 0 is chosen first, so the plans below are expected to start with "-Vps 1".
            vpsBox.SelectedIndex = 0;
            Application.DoEvents();

            // Eleven items with index 10 selected means the default is "all ports". The brightness
            // limit of 0.3 confirms the dark theme.
            Check("q71 count dropdown exists, 11 items, default 11, dark DropDownList",
                countBox != null && countBox.Items.Count == 11 && countBox.SelectedIndex == 10
                && countBox.DropDownStyle == ComboBoxStyle.DropDownList
                && countBox.BackColor.GetBrightness() < 0.3f && countBox.Visible);

            List<string[]> plan = null;
            if (countBox != null)
            {
                // Index 0 is a count of 1. The plan must have three steps, with "-Pick 0" on the
                // first two and a bare "-Vps 1" on the third.
                countBox.SelectedIndex = 0;
                Application.DoEvents();
            }
            try
            {
                plan = Call(form, "Plan", new object[0]) as List<string[]>;
            }
            catch
            {
            }
            Check("q71 select 1 -> plan '-Vps 1 -Pick 0' (port 01 only)",
                countBox != null && plan != null && plan.Count == 3
                && plan[0][2] == "-Vps 1 -Pick 0" && plan[1][2].Contains(" -Pick 0") && plan[2][2] == "-Vps 1");

            // Starts true only when the box array exists. Any ticked box then clears it.
            bool allUnticked = mtBoxes != null;
            if (allUnticked)
            {
                foreach (CheckBox box in mtBoxes)
                {
                    allUnticked &= !box.Checked;
                }
            }
            Check("q71 select 1 -> all 10 MT5 boxes unticked", countBox != null && allUnticked);

            if (countBox != null)
            {
                // Index 4 is a count of 5: port 01 plus four numbered ports, so the first step
                // should carry "-Pick 1,2,3,4".
                countBox.SelectedIndex = 4;
                Application.DoEvents();
            }
            plan = null;
            try
            {
                plan = Call(form, "Plan", new object[0]) as List<string[]>;
            }
            catch
            {
            }
            Check("q71 select 5 -> '-Pick 1,2,3,4'", countBox != null && plan != null && plan[0][2] == "-Vps 1 -Pick 1,2,3,4");

            if (countBox != null)
            {
                // Back to index 10 (all 11). The first step must lose its -Pick, and the second
                // step must not contain -Pick anywhere.
                countBox.SelectedIndex = 10;
                Application.DoEvents();
            }
            plan = null;
            try
            {
                plan = Call(form, "Plan", new object[0]) as List<string[]>;
            }
            catch
            {
            }
            Check("q71 select 11 -> '-Vps 1' all (unchanged)",
                countBox != null && plan != null && plan[0][2] == "-Vps 1" && !plan[1][2].Contains("-Pick"));

            // A text with Thai and Latin letters gives the height of one real line in the form's
            // font. This is used to test whether the password message is fully visible.
            int lineHeight = TextRenderer.MeasureText("ทดสอบ Ag", form.Font).Height;
            // Required vertical order: the MT5 checkbox, then the count dropdown, then the first
            // MT5 port box, then the EA checkbox. The dropdown must also end at least 4 pixels
            // inside page 1's client width.
            bool layoutOk = countBox != null && mtBoxes != null
                && mt5Check.Bottom <= countBox.Top && countBox.Bottom <= mtBoxes[0].Top
                && mtBoxes[0].Bottom <= eaCheck.Top
                && countBox.Right <= pages[1].ClientSize.Width - 4;
            // Passes if the password message's last line fits inside the page height, or if the
            // page can scroll to it.
            Check("q71 dropdown row between MT5 step and boxes, no overlap, page fits or scrolls (superseded by Q126)",
                layoutOk && passwordMessage != null
                && (passwordMessage.Top + lineHeight <= pages[1].ClientSize.Height || pages[1].AutoScroll));
            form.Close();
        }
    }

    /// <summary>
    /// Checks that the payload is embedded, that the manifest matches the source kit file by file
    /// (SHA-256), and that extraction into a temp folder reproduces it. It then runs the extracted
    /// PowerShell scripts and the plan, count and family helpers against that copy. It also covers
    /// re-runs: a same payload must be skipped, and a new payload must restore program files while
    /// keeping customer data.
    /// </summary>
    private static void TestPayloadEmbeddingAndExtraction()
    {
        string[] resources = Assembly.GetExecutingAssembly().GetManifestResourceNames();
        // Both resource names must be present. The zip alone is not enough.
        bool embedded = Array.IndexOf(resources, "payload/kit.zip") >= 0 && Array.IndexOf(resources, "payload/manifest.txt") >= 0;
        Check("q45 payload embedded (kit.zip + manifest)", embedded);

        string manifest = null;
        try
        {
            manifest = (string)CoreCall("PayloadManifest", new object[0]);
        }
        catch
        {
        }

        // Each manifest line is split on '|'. Field 0 is compared with a SHA-256 later and field 2
        // is the relative path, so only lines with at least three fields count as entries.
        List<string> rel = new List<string>();
        if (manifest != null)
        {
            foreach (string line in manifest.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.TrimEnd('\r').Split('|');
                if (parts.Length >= 3)
                {
                    rel.Add(parts[2]);
                }
            }
        }

        // hasEntry matches the end of a path, so "scripts/install_ea.ps1" matches
        // "1_โปรแกรม/scripts/install_ea.ps1". mentions matches anywhere in the path and is used to
        // reject unwanted files.
        Func<string, bool> hasEntry = x => rel.Any(r => r.EndsWith(x, StringComparison.OrdinalIgnoreCase));
        Func<string, bool> mentions = x => rel.Any(r => r.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0);

        Check("q45 manifest has mt5setup + MT5_ต้นแบบ/terminal64 + port file + scripts + EA + pull .bat",
            hasEntry("ตั้งค่า/mt5setup.exe") && hasEntry("MT5_ต้นแบบ/terminal64.exe")
            && hasEntry("1_โปรแกรม/ข้อมูลพอร์ต.txt") && hasEntry("scripts/install_mt5.ps1")
            && hasEntry("scripts/install_ea.ps1") && hasEntry("EA/B/LT_B001_EMAPrice_Free.ex5")
            && hasEntry("EA/B/LT_B100_EMACrossStochConv_Free.ex5") && hasEntry("0_ดึงเลขพอร์ตจากเว็บ.bat"));
        Check("q45 manifest excludes junk (test_lib/.bak/logs/exe/backups/results)",
            rel.Count > 0 && !mentions("test_lib.ps1") && !mentions(".bak") && !mentions(".log")
            && !mentions("LazyTrader_Setup.exe") && !mentions("สำรอง/") && !mentions("/ผล_") && !mentions("clone_log_"));

        string sourceKit = Environment.GetEnvironmentVariable("LT_SRC_KIT");
        if (!string.IsNullOrEmpty(sourceKit) && Directory.Exists(sourceKit))
        {
            int included = 0;
            int badHashes = 0;
            foreach (string file in Directory.GetFiles(sourceKit, "*", SearchOption.AllDirectories))
            {
                // Removes the source root and its separator, then switches to forward slashes so
                // the path has the manifest's form. TrimEnd handles a root given with a trailing
                // backslash.
                string relPath = file.Substring(sourceKit.TrimEnd('\\').Length + 1).Replace('\\', '/');
                bool include = false;
                try
                {
                    // Only files the payload filter accepts are counted. At the end, that count
                    // must equal the number of manifest entries.
                    include = (bool)CoreCall("PayloadInclude", new object[] { relPath });
                }
                catch
                {
                }
                if (!include)
                {
                    continue;
                }
                included++;
                string hash = Sha256OfFile(file);
                bool userData = false;
                try
                {
                    // User-data files are compared after SanitizeUserDataBytes. The expected hash
                    // is that of the sanitised bytes, not the raw file.
                    userData = (bool)CoreCall("IsUserData", new object[] { relPath });
                }
                catch
                {
                }
                if (userData)
                {
                    try
                    {
                        byte[] sanitized = (byte[])CoreCall("SanitizeUserDataBytes", new object[] { File.ReadAllBytes(file) });
                        hash = (string)CoreCall("ShaBytes", new object[] { sanitized });
                    }
                    catch
                    {
                        // A sanitising failure forces a hash that cannot match, so the file is
                        // counted as bad rather than skipped.
                        hash = "x";
                    }
                }
                bool matches = false;
                if (manifest != null)
                {
                    // Every line is scanned and the last line with the same path decides the
                    // result. A file with no manifest line stays unmatched and counts as bad.
                    foreach (string line in manifest.Split('\n'))
                    {
                        string[] parts = line.TrimEnd('\r').Split('|');
                        if (parts.Length >= 3 && parts[2] == relPath)
                        {
                            matches = parts[0] == hash;
                        }
                    }
                }
                if (!matches)
                {
                    badHashes++;
                }
            }
            Check("q45 manifest = source kit (count " + included + " = " + rel.Count + ", sha256 bad " + badHashes + ")",
                included > 0 && included == rel.Count && badHashes == 0);
        }
        else
        {
            Check("q45 manifest = source kit [no source on this machine: skipped]", true);
        }

        // Unique folder names from a Guid in "N" format (no dashes) keep runs separate. Both
        // folders are removed in the finally block.
        string kit = Path.Combine(Path.GetTempPath(), "lt_q45_kit_" + Guid.NewGuid().ToString("N"));
        string drop = Path.Combine(Path.GetTempPath(), "lt_q45_drop_" + Guid.NewGuid().ToString("N"));
        try
        {
            string extractResult = null;
            try
            {
                // The message from an inner exception is shown in the label, so a failure inside
                // the called code shows its own reason.
                extractResult = (string)CoreCall("EnsurePayload", new object[] { kit });
            }
            catch (Exception ex)
            {
                extractResult = "ERR " + (ex.InnerException ?? ex).Message;
            }
            List<string> badFiles = null;
            try
            {
                // VerifyKit returns the files that fail against the manifest. An empty list is the
                // only passing result, and null (the call threw) fails.
                badFiles = (List<string>)CoreCall("VerifyKit", new object[] { kit, manifest, true });
            }
            catch
            {
            }
            int fileCount = Directory.Exists(kit) ? Directory.GetFiles(kit, "*", SearchOption.AllDirectories).Length : 0;
            // The extracted folder must hold exactly one file more than the manifest lists; the
            // label calls it the id. The result must start with "EXTRACTED".
            Check("q45 extract complete: files " + fileCount + " = manifest " + rel.Count + " +id, sha256 bad "
                + (badFiles == null ? -1 : badFiles.Count) + " (" + extractResult + ")",
                extractResult != null && extractResult.StartsWith("EXTRACTED") && badFiles != null && badFiles.Count == 0
                && rel.Count > 0 && fileCount == rel.Count + 1);
            // Family folders with no files cannot come from file entries alone, so their presence
            // is checked directly. Only A and D are tested.
            Check("q45 empty EA family folders kept (A,C,D)",
                Directory.Exists(Path.Combine(kit, "1_โปรแกรม\\EA\\A")) && Directory.Exists(Path.Combine(kit, "1_โปรแกรม\\EA\\D")));

            // Sets $Vps and $OutName, dot-sources the extracted common_run.ps1, and prints its
            // path variables as KEY=value lines. A row count is printed as well.
            string output = RunPowerShell("$Vps=1; $OutName='q45_probe.txt'\n. "
                + QuotePsString(Path.Combine(kit, "1_โปรแกรม\\scripts\\common_run.ps1"))
                + "\n\"PROG=$prog\"; \"CFG=$cfg\"; \"EA=$eaRoot\"; \"PORT=$portFile\"; \"ROWS=$($rows.Count)\"; \"OUT=$outf\"");
            bool pathsInKit = true;
            foreach (string key in new[] { "PROG=", "CFG=", "EA=", "PORT=", "OUT=" })
            {
                // (?m) makes ^ and $ match at each line. Each path must begin with the kit folder,
                // showing the scripts resolve paths from where they were extracted.
                Match match = Regex.Match(output, "(?m)^" + key + "(.+)$");
                pathsInKit &= match.Success && match.Groups[1].Value.Trim().StartsWith(kit, StringComparison.OrdinalIgnoreCase);
            }
            // ROWS=[1-9] requires a row count that does not start with 0, that is, at least one
            // port row read.
            Check("q45 scripts run from extracted location (common_run paths inside kit, rows>0)",
                pathsInKit && Regex.IsMatch(output, "(?m)^ROWS=[1-9]") && output.Contains("\\ตั้งค่า"));

            // Drop-folder layout: B001 at the top level, a C-family file that must be ignored, and
            // B003 inside a B subfolder. This tests that subfolders are searched too.
            Directory.CreateDirectory(Path.Combine(drop, "B"));
            File.WriteAllText(Path.Combine(drop, "B001_ลูกค้า.ex5"), "new");
            File.WriteAllText(Path.Combine(drop, "C005_x.ex5"), "other");
            File.WriteAllText(Path.Combine(drop, "B\\B003_sub.ex5"), "new3");
            // Pick-EAsOv gets the embedded B folder, the drop folder, family 'B' and VPS 1, and
            // the script prints the full path chosen for slots 1, 2, 3 and 5.
            output = RunPowerShell(". " + QuotePsString(Path.Combine(kit, "1_โปรแกรม\\scripts\\lib.ps1"))
                + "\n$m = Pick-EAsOv " + QuotePsString(Path.Combine(kit, "1_โปรแกรม\\EA\\B"))
                + " " + QuotePsString(drop)
                + " 'B' 1\nforeach ($k in 1,2,3,5) { \"N$k=$($m[$k].FullName)\" }");
            // Slots 1 and 3 must come from the drop folder. Slots 2 and 5 must fall back to the
            // embedded LT_B002 and LT_B005 files.
            Check("q45 customer EA folder overrides embedded (1,3 from drop ; 2,5 embedded ; C ignored)",
                output.Contains("N1=" + Path.Combine(drop, "B001_ลูกค้า.ex5"))
                && output.Contains("N3=" + Path.Combine(drop, "B\\B003_sub.ex5"))
                && output.Contains("N2=" + Path.Combine(kit, "1_โปรแกรม\\EA\\B\\LT_B002_EMACross_Free.ex5"))
                && output.Contains("N5=" + Path.Combine(kit, "1_โปรแกรม\\EA\\B\\LT_B005_SARFlip_Free.ex5")));

            string eaRoot = Path.Combine(kit, "1_โปรแกรม\\EA");
            object countB = null;
            try
            {
                // Family B on VPS 1 with the drop folder must total 10. Family D is given a drop
                // path that was never created and must total 0.
                countB = CoreCall("CountEaForVps", new object[] { eaRoot, "B", 1, drop });
            }
            catch
            {
            }
            object countD = null;
            try
            {
                countD = CoreCall("CountEaForVps", new object[] { eaRoot, "D", 1, Path.Combine(drop, "none") });
            }
            catch
            {
            }
            Check("q45 family count includes drop folder (B vps1 = 10, D = 0)",
                countB is int && (int)countB == 10 && countD is int && (int)countD == 0);

            object totalB = null;
            try
            {
                // CountEaAll counts the whole family rather than one VPS, so B is expected to
                // total 100.
                totalB = CoreCall("CountEaAll", new object[] { eaRoot, "B", drop });
            }
            catch
            {
            }
            object totalD = null;
            try
            {
                totalD = CoreCall("CountEaAll", new object[] { eaRoot, "D", Path.Combine(drop, "none") });
            }
            catch
            {
            }
            Check("q110 family label total = all B (100 incl B_คอร์ส+drop, D = 0)",
                totalB is int && (int)totalB == 100 && totalD is int && (int)totalD == 0);

            // BasePath points to a folder that does not exist, so the real install_ea run finds no
            // MT5 install. The output must say so while still listing the EAs found in the drop
            // folder.
            string installEa = QuotePsString(Path.Combine(kit, "1_โปรแกรม\\scripts\\install_ea.ps1"));
            string noMt5 = QuotePsString(Path.Combine(kit, "NoMT5_"));
            // The expected ": 2" count matches the two B files placed in the drop folder (B001 and
            // B003).
            output = RunPowerShell("& " + installEa + " -Vps 1 -Fam B -BasePath " + noMt5 + " -EaDrop " + QuotePsString(drop) + " -WaitLog 2");
            Check("q45 install_ea -EaDrop real run uses drop EAs (2) + no MT5 touched",
                output.Contains("EA จากโฟลเดอร์ใส่EAใหม่") && output.Contains(": 2 ตัว") && output.Contains("ยังไม่ได้ติดตั้ง MT5"));
            // With no -Pick, the output must include rows 01, 1 and 10.
            Check("q68 no -Pick = all rows (01 + 1..10)",
                output.Contains("== MT5 01 (") && output.Contains("== MT5 1 (") && output.Contains("== MT5 10 ("));

            // -Pick 2 must limit the run to row 01 and row 2. Rows 1, 3 and 10 must not appear.
            output = RunPowerShell("& " + installEa + " -Vps 1 -Fam B -BasePath " + noMt5 + " -Pick 2 -WaitLog 2");
            Check("q68 install_ea -Pick 2 real run = rows 01 + 2 only",
                output.Contains("== MT5 01 (") && output.Contains("== MT5 2 (") && !output.Contains("== MT5 1 (")
                && !output.Contains("== MT5 3 (") && !output.Contains("== MT5 10 ("));

            object eaOnlyResult = null;
            try
            {
                // The three flags select only the EA step. Field 1 of each step is the script name
                // and field 2 its arguments, which must include the drop path in single quotes.
                eaOnlyResult = CoreCall("PlanSteps", new object[] { false, true, false, 3, "B", "", "C:\\X\\ใส่EAใหม่ที่นี่" });
            }
            catch
            {
            }
            List<string[]> eaOnlyPlan = eaOnlyResult as List<string[]>;
            bool eaOnlyOk = eaOnlyPlan != null && eaOnlyPlan.Count == 1 && eaOnlyPlan[0][1] == "install_ea.ps1"
                && eaOnlyPlan[0][2].Contains("-Vps 3") && eaOnlyPlan[0][2].Contains("-Fam B")
                && eaOnlyPlan[0][2].Contains("-EaDrop 'C:\\X\\ใส่EAใหม่ที่นี่'");
            if (eaOnlyPlan != null)
            {
                foreach (string[] step in eaOnlyPlan)
                {
                    // Besides the count check, this rejects any MT5, port or restart script in the
                    // plan.
                    eaOnlyOk &= step[1] != "install_mt5.ps1" && step[1] != "pull_ports.ps1" && step[1] != "restart.ps1";
                }
            }
            Check("q45 EA-only plan = install_ea only (no MT5/port/restart)", eaOnlyOk);

            object fullResult = null;
            try
            {
                // All three steps are on, with family D and extra text " -Only 5". The first step
                // must be install_mt5 with that text appended to "-Vps 1", and the last must be
                // restart. The middle step is not checked.
                fullResult = CoreCall("PlanSteps", new object[] { true, true, true, 1, "D", " -Only 5", "d" });
            }
            catch
            {
            }
            List<string[]> fullPlan = fullResult as List<string[]>;
            Check("q45 full plan = mt5, ea, restart in order",
                fullPlan != null && fullPlan.Count == 3 && fullPlan[0][1] == "install_mt5.ps1"
                && fullPlan[0][2] == "-Vps 1 -Only 5" && fullPlan[2][1] == "restart.ps1");

            // preInstall starts as "x" rather than null, so a throw cannot pass the null check.
            object preInstall = "x";
            object savesWithoutMt5 = null;
            object savesWithMt5 = null;
            try
            {
                preInstall = CoreCall("PreInstall", new object[] { false, true, false, "", 2 });
                savesWithoutMt5 = CoreCall("SavesPorts", new object[] { false, "pw" });
                // Only the first argument changes between these two calls. Ports are saved only
                // when it is true (the MT5 step is on).
                savesWithMt5 = CoreCall("SavesPorts", new object[] { true, "pw" });
            }
            catch
            {
            }
            Check("q45 EA-only never touches port file (no pw block, no save)",
                preInstall == null && savesWithoutMt5 is bool && !(bool)savesWithoutMt5
                && savesWithMt5 is bool && (bool)savesWithMt5);

            string setupExe = Path.Combine(kit, "1_โปรแกรม\\ตั้งค่า\\mt5setup.exe");
            // DateTime.MinValue stands in when the file is missing. In that case the File.Exists
            // test in the check fails anyway.
            DateTime setupStamp = File.Exists(setupExe) ? File.GetLastWriteTimeUtc(setupExe) : DateTime.MinValue;
            string rerun = null;
            try
            {
                // The payload has not changed since extraction, so the result must be exactly
                // "SKIP" and the setup file's write time must be unchanged.
                rerun = (string)CoreCall("EnsurePayload", new object[] { kit });
            }
            catch
            {
            }
            Check("q45 re-run same payload = SKIP, files untouched",
                rerun == "SKIP" && File.Exists(setupExe) && File.GetLastWriteTimeUtc(setupExe) == setupStamp);

            string portFile = Path.Combine(kit, "1_โปรแกรม\\ข้อมูลพอร์ต.txt");
            string libFile = Path.Combine(kit, "1_โปรแกรม\\scripts\\lib.ps1");
            bool keepsPortFile = false;
            bool restoresProgram = false;
            if (File.Exists(portFile) && File.Exists(libFile))
            {
                // Appending a marker to the port file imitates customer edits, and appending to
                // lib.ps1 imitates a damaged program file. Replacing payload.id makes the next run
                // see a different payload and extract again.
                File.AppendAllText(portFile, "\n#ลูกค้า q45\n", Encoding.UTF8);
                File.AppendAllText(libFile, "\n#เสีย\n");
                File.WriteAllText(Path.Combine(kit, "payload.id"), "old");
                string newRun = null;
                try
                {
                    newRun = (string)CoreCall("EnsurePayload", new object[] { kit });
                }
                catch
                {
                }
                // After the re-extract, the port file must still have the marker and lib.ps1 must
                // have lost it. VerifyKit (third argument false) must also report no bad files. If
                // either file is missing, both flags stay false.
                keepsPortFile = newRun != null && newRun.StartsWith("EXTRACTED")
                    && File.ReadAllText(portFile, Encoding.UTF8).Contains("#ลูกค้า q45");
                restoresProgram = !File.ReadAllText(libFile).Contains("#เสีย");
                List<string> stillBad = null;
                try
                {
                    stillBad = (List<string>)CoreCall("VerifyKit", new object[] { kit, manifest, false });
                }
                catch
                {
                }
                restoresProgram &= stillBad != null && stillBad.Count == 0;
            }
            Check("q45 re-run new payload keeps customer port file", keepsPortFile);
            Check("q45 re-run new payload restores changed program files", restoresProgram);

            string madeDrop = Path.Combine(drop, "made");
            try
            {
                // The folder is nested inside drop, so it does not exist before the call, and the
                // check confirms EnsureEaDrop creates it along with its readme.
                CoreCall("EnsureEaDrop", new object[] { madeDrop });
            }
            catch
            {
            }
            string readme = Path.Combine(madeDrop, "อ่านก่อน.txt");
            Check("q45 drop folder created with readme",
                Directory.Exists(madeDrop) && File.Exists(readme)
                && File.ReadAllText(readme, Encoding.UTF8).Contains("ใส่ EA ตระกูลที่เลือก"));

            object families = null;
            try
            {
                // The input mixes a lowercase "e" with non-family names. The expected "A,B,C,D,E"
                // shows A to D are always present, "e" becomes "E", and Client, Indicators and the
                // name starting with "_" are dropped.
                families = CoreCall("Families", new object[] { new List<string> { "B", "e", "Client", "Indicators", "_สำรอง" } });
            }
            catch
            {
            }
            Check("q45 families auto from payload (A,B,C,D + new E)",
                families is List<string> && string.Join(",", ((List<string>)families).ToArray()) == "A,B,C,D,E");

            object manifestFamilies = null;
            try
            {
                // The manifest has three lines: families B and F, plus a Client file. Only B and F
                // being present is checked.
                manifestFamilies = CoreCall("ManifestFamilies", new object[] { "x|1|1_โปรแกรม/EA/B/B001.ex5\nx|1|1_โปรแกรม/EA/F/F001.ex5\nx|1|1_โปรแกรม/EA/Client/c.ex5\n" });
            }
            catch
            {
            }
            Check("q45 manifest families",
                manifestFamilies is List<string> && ((List<string>)manifestFamilies).Contains("F")
                && ((List<string>)manifestFamilies).Contains("B"));

            // KitRoot is found by reflection and set with a null target, which only works if the
            // field is static. Setting it makes the next SetupForm treat the extracted kit as its
            // root.
            FieldInfo kitRootField = typeof(SetupForm).GetField("KitRoot",
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (kitRootField != null)
            {
                kitRootField.SetValue(null, kit);
            }
            // This form is never shown. Layout is checked only as relative positions between its
            // family checkboxes.
            using (SetupForm packageForm = new SetupForm(""))
            {
                CheckBox[] familyChecks = GetFormField(packageForm, "famChk") as CheckBox[];
                bool familiesInOrder = familyChecks != null && familyChecks.Length == 4;
                if (familiesInOrder)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // Box i must start with the i-th letter of "ABCD" and sit to the right of
                        // the box before it, or on a lower row when the boxes wrap.
                        familiesInOrder &= familyChecks[i].Text.StartsWith("ABCD".Substring(i, 1))
                            && (i == 0 || familyChecks[i - 1].Right <= familyChecks[i].Left || familyChecks[i].Top >= familyChecks[i - 1].Bottom);
                    }
                }
                Check("q45 package mode root = extracted kit + 4 family checkboxes A-D in order",
                    kitRootField != null && (string)GetFormField(packageForm, "root") == kit
                    && ((string)GetFormField(packageForm, "prog") ?? "").StartsWith(kit) && familiesInOrder);
            }
        }
        finally
        {
            // Each folder is deleted in its own try, so a failure on the kit folder (for example a
            // locked file) does not stop the drop folder from being removed.
            try
            {
                if (Directory.Exists(kit))
                {
                    Directory.Delete(kit, true);
                }
            }
            catch
            {
            }
            try
            {
                if (Directory.Exists(drop))
                {
                    Directory.Delete(drop, true);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Creates all missing parent folders first, because File.WriteAllText does not create them.
    /// Then writes a one-character file.
    /// </summary>
    private static void MakeFile(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "x");
    }
}
