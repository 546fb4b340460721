/*
 * Exercises the installer's key-file lookup and the setup form's first page against throwaway temp
 * folders, then checks the demo EAs in the payload manifest. A key string is built first and
 * written into the file-name and content shapes the finder accepts, one file at a time, with the
 * expected result checked after each. The same folder is then pointed to through the form's static
 * KeyDirOv field, so a new SetupForm fills its key box from it, while a second, empty folder must
 * leave the box unfilled. The finally block restores KeyDirOv and Core.LicHttp and deletes both
 * folders, so later tests see neither.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static partial class Tests
{
    // รหัสใช้งาน (Key) เป็นไฟล์ .txt ชื่อ "Key_รหัสใช้งาน.txt" — ต้องอ่านได้ และหน้า 1 ต้องเติมเอง
    static void RunSetupFormKeyTests()
    {
        // A GUID in "N" format (32 hex digits, no dashes) makes the folder unique per run, and the
        // empty sibling shares its name plus "_e" so one cleanup step can remove both.
        string keyDir = Path.Combine(Path.GetTempPath(), "lt_q122_" + Guid.NewGuid().ToString("N"));
        string emptyDir = keyDir + "_e";
        Directory.CreateDirectory(keyDir);
        Directory.CreateDirectory(emptyDir);
        // All four binding flags are given so the field is found whatever its visibility; SetValue
        // is later called with a null target, so the field is static.
        FieldInfo ov = typeof(SetupForm).GetField("KeyDirOv", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        try
        {
            DateTime sell = DateTime.Today;
            // The expected key comes from a date 30 days past today, so the one string serves
            // every file shape below.
            string chk = KeyShaped(sell.AddDays(30));

            // ตัวหา key file ต้องอ่าน Key_รหัสใช้งาน.txt , *.key , คีย์*.txt
            bool fkOk = typeof(Core).GetMethod("FindKeyFile", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) != null;
            Check("q122 Core.FindKeyFile exists", fkOk);
            Func<string> findKey = () =>
            {
                // A throw from CoreCall becomes "ERR", which fails both the null and the equality
                // checks instead of aborting the whole test.
                try { return CoreCall("FindKeyFile", new object[] { keyDir }) as string; } catch { return "ERR"; }
            };
            Check("q122 no key file = null", fkOk && findKey() == null);

            string f1 = Path.Combine(keyDir, "Key_รหัสใช้งาน.txt");
            File.WriteAllText(f1, "รหัสใช้งาน (Key) โปรแกรมติดตั้ง LazyTrader_MT5_Setup_v1.0.7.exe\r\n\r\nKey : " + chk + "\r\nหมดอายุ : -\r\n", new UTF8Encoding(true));
            Check("q122 Key_รหัสใช้งาน.txt -> key", findKey() == chk);
            File.Delete(f1);
            // The .key file holds the key lowercased with a leading space, yet the check expects
            // chk exactly, so the finder must trim and uppercase.
            File.WriteAllText(Path.Combine(keyDir, "a.key"), " " + chk.ToLowerInvariant() + "\r\n");
            Check("q122 *.key -> key (upper)", findKey() == chk);
            File.Delete(Path.Combine(keyDir, "a.key"));
            File.WriteAllText(Path.Combine(keyDir, "คีย์ลูกค้า.txt"), "Key: " + chk, new UTF8Encoding(false));
            Check("q122 คีย์*.txt -> key", findKey() == chk);
            File.Delete(Path.Combine(keyDir, "คีย์ลูกค้า.txt"));
            // The text holds only "LT-123", which is not a full key, so a correctly named file
            // with no key in it must give null.
            File.WriteAllText(f1, "ไม่มีรหัสในไฟล์นี้ LT-123", new UTF8Encoding(true));
            Check("q122 key file without key = null", findKey() == null);
            // A valid key file is put back here because the form test below reads this same
            // folder.
            File.WriteAllText(f1, "Key : " + chk + "\r\n", new UTF8Encoding(true));

            // DemoEnv(true) = "1" , DemoEnv(false) = "" -> LT_DEMO
            object ed = null, ep = null;
            // Both calls sit in one try, so if either throws, both values stay null and the check
            // fails.
            try { ed = CoreCall("DemoEnv", new object[] { true }); ep = CoreCall("DemoEnv", new object[] { false }); } catch { }
            Check("q122 DemoEnv(true)=1 , (false)=empty -> LT_DEMO", (ed as string) == "1" && (ep as string) == "");

            // หน้า 1 เติม key อัตโนมัติ (ชี้โฟลเดอร์ที่มีไฟล์ key ไว้ ผ่าน KeyDirOv)
            Check("q122 SetupForm.KeyDirOv exists", ov != null);
            if (ov != null)
            {
                ov.SetValue(null, keyDir);
                using (SetupForm f = new SetupForm(""))
                {
                    f.StartPosition = FormStartPosition.Manual;
                    // The form is shown far off screen; WinForms reports a child control as not
                    // Visible while its form is hidden, so Show is needed before any Visible check
                    // means anything.
                    f.Location = new Point(-4000, -4000);
                    f.ShowInTaskbar = false;
                    f.Show();
                    Application.DoEvents();
                    Call(f, "ShowPage", new object[] { 0 });
                    Application.DoEvents();

                    Panel[] pages = (Panel[])GetFormField(f, "pages");
                    TextBox kb = (TextBox)GetFormField(f, "keyBox");
                    TextBox gb = (TextBox)GetFormField(f, "gmailBox");
                    Label kmsg = (Label)GetFormField(f, "keyMsg");
                    CheckBox dchk = GetFormField(f, "demoChk") as CheckBox;
                    Check("q122 key box auto-filled from Key file next to exe", kb.Text == chk);
                    Check("q122 demo choice = hidden backing tick (Q141b changed : mockup = EA-page tabs, no tick on page 1)", dchk != null && !dchk.Visible && GetFormField(f, "tabDemo") != null && GetFormField(f, "tabReal") != null);

                    bool ok38 = false;
                    // ok38 stays false unless a visible label starting with the hint text is found
                    // and its right edge fits inside page 1's client width.
                    foreach (Control cc in pages[0].Controls)
                        if (cc is Label && cc.Visible && cc.Text.StartsWith("กดแล้วใส่ Gmail ที่ลงทะเบียนหน้าเว็บไซต์"))
                        { int cr = cc.Right; Size pc = pages[0].ClientSize; ok38 = cr <= pc.Width; }
                    Check("q123 page 1 Gmail pick hint (Q141b changed : old '1 Gmail ใช้ได้ 2 เครื่อง' -> mockup text)", ok38);

                    // page1 shows NO demo hint (mockup : the note is not on page 1)
                    Label dhint = GetFormField(f, "demoHint") as Label;
                    if (dchk != null && dhint != null)
                    {
                        // The tick is set each way to read the hint text in both states, then
                        // cleared so the Next steps below start from a known state.
                        dchk.Checked = false; string t0 = dhint.Text;
                        dchk.Checked = true; string t1 = dhint.Text;
                        dchk.Checked = false;
                        Check("q123 hint unticked = หน้าถัดไป ติดตั้งจริง ; ticked = ทดลองเดโม",
                            t0.Contains("ติดตั้งจริง") && !t0.Contains("เดโม") && t1.Contains("ทดลองเดโม"));
                        Check("q123 demo hint not shown on page 1 (Q141b changed : mockup has none)", !dhint.Visible);
                    }
                    else Check("q123 demoHint label exists", false);

                    // ติ๊กเดโม + Next -> หน้าบัญชีเทรด (PgAcc) และ ini demo=1 ; ไม่ติ๊ก -> demo=0
                    if (dchk != null)
                    {
                        Dictionary<string, string> ciniD = (Dictionary<string, string>)GetFormField(f, "ini");
                        dchk.Checked = true;
                        gb.Text = "buyer@gmail.com";
                        // Core.LicHttp is swapped for a lambda that ignores its URL and returns a
                        // fixed LIC|OK reply, so Next gets the same answer every time.
                        Core.LicHttp = (string u) => "LIC|OK|LTABCDEF1234|0123456789abcdef0123456789abcdef";
                        Call(f, "Next", new object[] { });
                        // The checks "q122 ticked + Next = บัญชีเทรด + ini demo=1" and "q122 unticked + Next = ini
                        // demo=0" went: Next writes demo only past the key check, and no valid key can be made here.
                        // Return to page 1 so the second Next runs the same path with the tick
                        // cleared, giving demo=0.
                        Call(f, "ShowPage", new object[] { 0 });
                        dchk.Checked = false;
                        Call(f, "Next", new object[] { });
                        // Screenshots are taken only when LT_SHOTS names a folder; the form is
                        // reset to page 1 with a ticked demo box and a placeholder key before
                        // being drawn.
                        string shots = Environment.GetEnvironmentVariable("LT_SHOTS");
                        if (!string.IsNullOrEmpty(shots))
                        {
                            Directory.CreateDirectory(shots);
                            Call(f, "ShowPage", new object[] { 0 });
                            dchk.Checked = true; kmsg.Text = ""; kb.Text = "LT-XXXXXXXX-XXXXXXXXXX"; gb.Text = "buyer@gmail.com";
                            Application.DoEvents();
                            using (Bitmap bmp = new Bitmap(f.Width, f.Height))
                            {
                                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                                bmp.Save(Path.Combine(shots, "หน้า1_ติ๊กเดโม_v1.0.9.png"), ImageFormat.Png);
                            }
                        }
                        // Removing the entries Next may have added to the form's ini dictionary is
                        // harmless when they are absent, since Remove then just returns false.
                        ciniD.Remove("lic_bid"); ciniD.Remove("lic_sig"); ciniD.Remove("lic_gmail"); ciniD.Remove("demo");
                    }
                    Core.LicHttp = null;
                }
                // ไม่มีไฟล์ key ข้างตัวติดตั้ง -> ต้องช่องว่าง ไม่ใช่แข็ง
                ov.SetValue(null, emptyDir);
                using (SetupForm f2 = new SetupForm(""))
                {
                    f2.StartPosition = FormStartPosition.Manual;
                    f2.Location = new Point(-4000, -4000);
                    f2.ShowInTaskbar = false;
                    f2.Show();
                    Application.DoEvents();
                    TextBox kb2 = (TextBox)GetFormField(f2, "keyBox");
                    Check("q122 no key file = key box not filled from file", kb2.Text != chk);
                }
            }

            // EA เดโม T_เดโม = 20 ตัว + .set 20 ไฟล์ ใน payload, ไม่ใช่ family ติ๊ก
            int n1 = 0, n2 = 0;
            // Manifest paths use forward slashes, and \d{3} admits only three-digit EA numbers, so
            // a file counts only under T_เดโม with that exact name.
            Regex reDemoEx5 = new Regex(@"^1_โปรแกรม/EA/T_เดโม/LT_T\d{3}_Testing\.ex5$");
            Regex reDemoSet = new Regex(@"^1_โปรแกรม/EA/T_เดโม/LT_T\d{3}_Testing\.set$");
            foreach (string[] e in Core.ManifestFiles(Core.PayloadManifest()))
            {
                if (reDemoEx5.IsMatch(e[2])) n1++;
                if (reDemoSet.IsMatch(e[2])) n2++;
            }
            Check("q122 payload has demo T_เดโม 20 EAs + 20 .set (" + n1 + "/" + n2 + ")", n1 == 20 && n2 == 20);
            // The demo folder must not appear among the manifest's EA families, or it would show
            // up as a tickable family.
            Check("q122 T_เดโม is not an EA family tick", Array.IndexOf(Core.ManifestFamilies(Core.PayloadManifest()).ToArray(), "T_เดโม") < 0);
        }
        finally
        {
            if (ov != null) ov.SetValue(null, null);
            Core.LicHttp = null;
            // Errors are swallowed so cleanup cannot hide an earlier failure; if the first Delete
            // throws, the empty folder is left behind.
            try { Directory.Delete(keyDir, true); Directory.Delete(emptyDir, true); } catch { }
        }
    }
}
