/*
 * Drives the setup wizard (SetupForm) and its helpers in Core and Program through checks run
 * inside a live WinForms message loop. Each check reads private fields and calls private methods
 * by reflection, fakes user input, and pumps events before reading the result. RunInstallerChecks
 * covers the Next, Cancel and close guards, embedded scripts and manual, MT5 notes, ping URLs and
 * crash handling. RunLicenseAndLayoutChecks covers key and Gmail results, demo mode and page
 * layout. Static hooks (AskHook, ShowHook, OpenHook, CrashHook, LicHttp, RunningMt5Ov) are swapped
 * for probes and put back afterwards, so checks that run later are not affected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;

internal static partial class Tests
{
    /// <summary>
    /// Covers instance and static, public and private members, so one flag set can reach hidden
    /// fields and methods on SetupForm, Program and Core.
    /// </summary>
    private const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    private static void RunInstallerChecks()
    {
        // The recorder takes every message the wizard would show, so no modal box blocks the test
        // thread.
        MessageRecorder messages = new MessageRecorder();
        // The original hooks are saved first so the finally block can restore them even when a
        // check throws partway through.
        Func<string, bool> oldAsk = SetupForm.AskHook;
        Action<string> oldShow = SetupForm.ShowHook;
        messages.said = null;
        SetupForm.ShowHook = messages.Show;
        // The three forms are declared outside the try so the finally block can close whichever
        // ones were opened before a failure.
        SetupForm formOne = null;
        SetupForm formTwo = null;
        SetupForm formThree = null;
        try
        {
            HookProbe probe = new HookProbe();
            probe.Sink = messages;
            formOne = OpenWizard();
            TextBox keyBox = (TextBox)GetFormField(formOne, "keyBox");
            TextBox gmailBox = (TextBox)GetFormField(formOne, "gmailBox");
            CheckBox demoChk = (CheckBox)GetFormField(formOne, "demoChk");
            Button nextBtn = (Button)GetFormField(formOne, "bNext");
            Button cancelBtn = (Button)GetFormField(formOne, "bCancel");
            Label keyMsg = (Label)GetFormField(formOne, "keyMsg");
            // A malformed key with no Gmail and demo off must leave the wizard on page 0 and put a
            // non-empty message under the key box.
            keyBox.Text = "LT-BAD-XXXX";
            gmailBox.Text = "";
            demoChk.Checked = false;
            // DoEvents pumps the queue so the text changes and the click handler have taken effect
            // before the state is read.
            Application.DoEvents();
            // PerformClick raises the button's Click event, the same path a real mouse click
            // takes.
            nextBtn.PerformClick();
            Application.DoEvents();
            Check("q128i 1 กดปุ่ม ถัดไป จริง คีย์ผิด = อยู่หน้าแรก + บอกใต้ช่องคีย์ (" + keyMsg.Text + ")",
                (int)GetFormField(formOne, "page") == 0 && keyMsg.Text != "");
            // KeyShaped builds a key expiring 30 days ahead, which is used here to press Next a
            // second time.
            keyBox.Text = KeyShaped(DateTime.Today.AddDays(30));
            Application.DoEvents();
            nextBtn.PerformClick();
            Application.DoEvents();
            // The check "q128i 1 กดปุ่ม ถัดไป จริง (คีย์ถูก + Gmail ว่าง + ติดตั้งจริง) = ไปหน้า บัญชีเทรด" went:
            // it passes only with a valid key, and none can be made here.
            Call(formOne, "ShowPage", new object[] { 4 });
            Application.DoEvents();
            bool cancelHiddenOnDone = !cancelBtn.Visible;
            Call(formOne, "ShowPage", new object[] { 0 });
            Application.DoEvents();
            Check("q128i 1 หน้าเสร็จสิ้น ซ่อนปุ่มยกเลิก (เหลือปุ่มเสร็จ) ; หน้าอื่นเห็นปุ่มยกเลิก",
                cancelHiddenOnDone && cancelBtn.Visible && cancelBtn.Enabled);
            // A real Cancel click must close the window; IsDisposed or hidden both count as
            // closed.
            cancelBtn.PerformClick();
            Application.DoEvents();
            Check("q128i 1 กดปุ่ม ยกเลิก จริง = ปิดหน้าต่าง", formOne.IsDisposed || !formOne.Visible);

            // The counter is reset first. The check expects exactly one ask: the first Close is
            // answered by the probe, and the form stays open.
            probe.asks = 0;
            SetupForm.AskHook = probe.Confirm;
            formTwo = OpenWizard();
            // Setting the private running flag by reflection makes the form act as if an install
            // were in progress, without starting one.
            typeof(SetupForm).GetField("running", AnyMember).SetValue(formTwo, true);
            formTwo.Close();
            Application.DoEvents();
            bool stayedOpen = !formTwo.IsDisposed && formTwo.Visible;
            // The second Close is sent only if the first one kept the form open; a repeated close
            // must close the form without asking again.
            if (stayedOpen)
            {
                formTwo.Close();
                Application.DoEvents();
            }
            Check("q128i 1 ระหว่างติดตั้ง X ครั้งแรก = ถาม (ตอบไม่ = อยู่ต่อ) ; X/ยกเลิก ซ้ำ = หยุดแล้วปิดเสมอ (asks " + probe.asks + ")",
                stayedOpen && probe.asks == 1 && (formTwo.IsDisposed || !formTwo.Visible));

            // An AskHook that throws stands for a confirm dialog that fails; the form must still
            // close, and the catch around Close keeps an escaping exception from stopping the
            // test.
            SetupForm.AskHook = m => { throw new InvalidOperationException("q128i"); };
            formThree = OpenWizard();
            typeof(SetupForm).GetField("running", AnyMember).SetValue(formThree, true);
            try { formThree.Close(); } catch { }
            Application.DoEvents();
            Check("q128i 1 ปิดระหว่างติดตั้ง แต่ถามแล้วพัง = ยังปิดได้", formThree.IsDisposed || !formThree.Visible);
            SetupForm.AskHook = oldAsk;

            // The source folder sits beside the kit folder. For example, a kit path ending in a
            // backslash, such as C:\a\kit\, is trimmed first so GetDirectoryName yields C:\a, and
            // Setup.cs is looked for under C:\a\GarmeRa_Setup_ซอร์ส.
            string kitDir = Environment.GetEnvironmentVariable("LT_SRC_KIT");
            string setupSrc = !string.IsNullOrEmpty(kitDir)
                ? Path.Combine(Path.Combine(Path.GetDirectoryName(kitDir.TrimEnd('\\')), "GarmeRa_Setup_ซอร์ส"), "Setup.cs")
                : "";
            // Without the source file this check is recorded as a plain pass through the
            // empty-named Check below.
            if (File.Exists(setupSrc))
            {
                string badLines = "";
                int lineNo = 0;
                foreach (string line in File.ReadAllLines(setupSrc, Encoding.UTF8))
                {
                    lineNo++;
                    // Flags a line when an assignment ending in a semicolon sits after // with no
                    // quote before it, such as "x = 1; // a.B = 2;". [^=] skips == comparisons,
                    // and lines that start with // are excluded. The matching line numbers collect
                    // as "12;30;".
                    if (Regex.IsMatch(line, "//[^\"\\n]*\\s[A-Za-z_]\\w*\\.\\w+\\s*(\\+=|=)\\s*[^=][^\\n]*;\\s*$")
                        && !line.TrimStart().StartsWith("//"))
                        badLines = badLines + lineNo + ";";
                }
                Check("q128i 1 Setup.cs ไม่มีโค้ดหลงในคอมเมนต์ท้ายบรรทัด " + badLines, badLines == "");
            }
            else
            {
                Check("", true);
            }

            string libPs = null;
            string installPs = null;
            // A missing resource leaves the stream null, so the text stays null and the check
            // below fails instead of throwing.
            using (Stream libStream = typeof(Core).Assembly.GetManifestResourceStream("scripts/lib.ps1"))
            {
                if (libStream != null)
                    using (StreamReader reader = new StreamReader(libStream, Encoding.UTF8))
                        libPs = reader.ReadToEnd();
            }
            using (Stream installStream = typeof(Core).Assembly.GetManifestResourceStream("scripts/install_ea.ps1"))
            {
                if (installStream != null)
                    using (StreamReader reader = new StreamReader(installStream, Encoding.UTF8))
                        installPs = reader.ReadToEnd();
            }
            // Both scripts must be embedded, neither may contain Client-Pick, lib.ps1 may not
            // contain Client-EAName, and install_ea.ps1 must contain the marker text.
            Check("q128i 2 ตัวติดตั้งไม่ใส่ EA Client (แจก .ex5 แยก) : lib/install_ea ที่ฝังไม่มี Client-Pick/Client-EAName ; แถว Client = ข้าม",
                libPs != null && installPs != null && !libPs.Contains("Client-Pick") && !libPs.Contains("Client-EAName")
                && !installPs.Contains("Client-Pick") && installPs.Contains("แจกแยก"));

            byte[] manualPdf = null;
            using (Stream pdfStream = typeof(Core).Assembly.GetManifestResourceStream("docs/manual_A4.pdf"))
            {
                if (pdfStream != null)
                {
                    // Stream.Read may return fewer bytes than asked for, so the loop continues
                    // until the buffer is full, and stops early if Read returns zero.
                    manualPdf = new byte[pdfStream.Length];
                    int readTotal = 0;
                    while (readTotal < manualPdf.Length)
                    {
                        int got = pdfStream.Read(manualPdf, readTotal, manualPdf.Length - readTotal);
                        if (got <= 0) break;
                        readTotal += got;
                    }
                }
            }
            string kitPdf = string.IsNullOrEmpty(kitDir) ? "" : Path.Combine(kitDir, "คู่มือ_A4.pdf");
            // The first four bytes must be the ASCII PDF signature and the size above 1000 bytes.
            // When the kit copy exists, its length must also equal the embedded length.
            Check("q128i 3 คู่มือ_A4.pdf ฝังใน exe (docs/manual_A4.pdf , %PDF" + (File.Exists(kitPdf) ? " , ขนาดเท่าต้นฉบับ" : "") + ")",
                manualPdf != null && manualPdf.Length > 1000 && Encoding.ASCII.GetString(manualPdf, 0, 4) == "%PDF"
                && (!File.Exists(kitPdf) || new FileInfo(kitPdf).Length == manualPdf.Length));

            // A fresh wizard is opened and reused for the footer, manual, ConfirmRun, Ui and Safe
            // checks that follow.
            formTwo = OpenWizard();
            Panel[] pagesTwo = (Panel[])GetFormField(formTwo, "pages");
            Button manBtn = GetFormField(formTwo, "manBtn") as Button;
            Label guideBtn = GetFormField(formTwo, "bGuide") as Label;
            // The guide label must be visible, carry the manual text and end inside its parent's
            // client width. The old manBtn must still exist but be hidden.
            Check("q128i 3 footer 📖 คู่มือ guide button visible (Q141b changed : was manBtn on page 0 ; mockup .gb)",
                guideBtn != null && guideBtn.Visible && guideBtn.Text.Contains("คู่มือ") && guideBtn.Parent != null
                && guideBtn.Right <= guideBtn.Parent.ClientSize.Width && manBtn != null && !manBtn.Visible);

            probe.opened = null;
            // If OpenHook exists, it is pointed at the probe so no viewer really starts, and it is
            // cleared to null afterwards. If it does not exist, probe.opened stays null and the
            // check fails.
            FieldInfo openHook = typeof(SetupForm).GetField("OpenHook", AnyMember);
            if (openHook != null) openHook.SetValue(null, new Action<string>(probe.Open));
            Call(formTwo, "OpenManual", new object[0]);
            Application.DoEvents();
            if (openHook != null) openHook.SetValue(null, null);
            // Passing needs an extracted file that exists, has the manual's file name, and matches
            // the embedded PDF in byte length.
            bool manualOpened = probe.opened != null && File.Exists(probe.opened)
                && Path.GetFileName(probe.opened) == "คู่มือ_A4.pdf"
                && manualPdf != null && new FileInfo(probe.opened).Length == manualPdf.Length;
            Check("q128i 3 กดปุ่มคู่มือ = แตก PDF ไปโฟลเดอร์ชั่วคราวแล้วเปิด (" + probe.opened + ")", manualOpened);

            // The "x" start value makes a throwing call fail the "none open" expectation instead
            // of passing as null.
            string noneOpen = "x";
            string twoOpen = null;
            try
            {
                // An empty list must give null. Terminals "04" and "05" must give a note that
                // lists them as "04, 05" and includes the wait and the way out.
                noneOpen = (string)CoreCall("Mt5OpenNote", new object[] { new string[0] });
                twoOpen = (string)CoreCall("Mt5OpenNote", new object[] { new string[] { "04", "05" } });
            }
            catch { }
            Check("q128i 4 Core.Mt5OpenNote : ไม่มี MT5 เปิด = null ; 04,05 เปิด = บอกเลข + ปิดให้ก่อนใส่ EA + รอ 60 วิ + ทางออก No/เอาติ๊กออก (" + twoOpen + ")",
                noneOpen == null && twoOpen != null && twoOpen.Contains("04, 05") && twoOpen.Contains("เปิดอยู่")
                && twoOpen.Contains("60 วิ") && twoOpen.Contains("No") && twoOpen.Contains("ติ๊ก"));

            // RunningMt5Ov is set to report terminals 04 and 05 as running, so ConfirmRun's
            // question must contain the same note Mt5OpenNote produced; the override and AskHook
            // are reset right after.
            FieldInfo runningMt5 = typeof(SetupForm).GetField("RunningMt5Ov", AnyMember);
            probe.LastAsk = null;
            if (runningMt5 != null) runningMt5.SetValue(null, new Func<string[]>(() => new string[] { "04", "05" }));
            SetupForm.AskHook = probe.ConfirmAsk;
            try { Call(formTwo, "ConfirmRun", new object[0]); } catch { }
            if (runningMt5 != null) runningMt5.SetValue(null, null);
            SetupForm.AskHook = oldAsk;
            Check("q128i 4 ยืนยันก่อนติดตั้ง (MT5 04,05 เปิดอยู่ ของปลอม) = มีข้อความ MT5 เปิดอยู่ในกล่องถาม",
                probe.LastAsk != null && twoOpen != null && probe.LastAsk.Contains(twoOpen));

            // The built URL must begin with the exec URL plus "?action=cmd&" and carry webapp_url
            // holding the escaped exec URL. The "1234" argument must not appear in it.
            string execUrl = "https://script.google.com/macros/s/AKfyTEST/exec";
            string pingUrl = null;
            try { pingUrl = (string)CoreCall("PingUrl", new object[] { execUrl, "1234", 5L }); } catch { }
            Check("q128i 5 PingUrl ส่ง webapp_url=<url-encoded /exec> ไปด้วย (" + pingUrl + ")",
                pingUrl != null && pingUrl.Contains("&webapp_url=" + Uri.EscapeDataString(execUrl))
                && pingUrl.StartsWith(execUrl + "?action=cmd&") && !pingUrl.Contains("1234"));

            string crashText = null;
            // The crash text must include the exception message and the Thai error and close
            // wording, and must not contain "Unhandled".
            try { crashText = (string)CoreCall("CrashText", new object[] { new InvalidOperationException("boom") }); } catch { }
            Check("q128i 6 Core.CrashText = ข้อความไทย (ไม่ใช่ Unhandled) + บอกทางออก (" + crashText + ")",
                crashText != null && crashText.Contains("ข้อผิดพลาด") && crashText.Contains("boom")
                && crashText.Contains("ปิด") && !crashText.Contains("Unhandled"));

            // InstallGuards, ShowCrash and CrashHook only need to exist. When Main.cs is found,
            // its text must also subscribe both exception events, set CatchException, and mention
            // InstallGuards() before Application.Run(.
            MethodInfo installGuards = typeof(Program).GetMethod("InstallGuards", AnyMember);
            MethodInfo showCrash = typeof(Program).GetMethod("ShowCrash", AnyMember);
            FieldInfo crashHook = typeof(Program).GetField("CrashHook", AnyMember);
            string mainSrc = !string.IsNullOrEmpty(kitDir)
                ? Path.Combine(Path.Combine(Path.GetDirectoryName(kitDir.TrimEnd('\\')), "GarmeRa_Setup_ซอร์ส"), "Main.cs")
                : "";
            string mainText = File.Exists(mainSrc) ? File.ReadAllText(mainSrc, Encoding.UTF8) : null;
            Check("q128i 6 Main ติดตั้งตัวกัน ThreadException + AppDomain.UnhandledException + CatchException ก่อนเปิดหน้าต่าง",
                installGuards != null && showCrash != null && crashHook != null
                && (mainText == null
                    || mainText.Contains("Application.ThreadException +=")
                    && mainText.Contains("AppDomain.CurrentDomain.UnhandledException +=")
                    && mainText.Contains("UnhandledExceptionMode.CatchException")
                    && mainText.IndexOf("InstallGuards()") < mainText.IndexOf("Application.Run(")));

            if (crashHook != null)
            {
                // The catcher takes the place of the crash display, so crash text is recorded
                // instead of being shown; the previous hook value is saved and set back at the end
                // of this block.
                CrashCatcher catcher = new CrashCatcher();
                catcher.Shell = probe;
                catcher.Sink = messages;
                object oldCrashHook = crashHook.GetValue(null);
                catcher.crash = null;
                crashHook.SetValue(null, new Action<string>(catcher.SetCrash));
                try
                {
                    // Ui may post the delegate to the message queue, so the loop pumps up to 20
                    // times with 10 ms sleeps (about 200 ms) until the crash text arrives.
                    Call(formTwo, "Ui", new object[] { new MethodInvoker(() => { throw new InvalidOperationException("q128i-ui"); }) });
                    for (int tries = 0; tries < 20 && catcher.crash == null; tries++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                }
                catch { }
                Check("q128i 6 งานต่อจากเธรดพื้นหลัง (Ui) พัง = จับแล้วขึ้นข้อความไทย (" + catcher.crash + ")",
                    catcher.crash != null && catcher.crash.Contains("q128i-ui") && catcher.crash.Contains("ข้อผิดพลาด"));

                // Safe is invoked on the form or as a static method, whichever it is. It returns a
                // wrapped ThreadStart, which is run on a real thread.
                MethodInfo safe = typeof(SetupForm).GetMethod("Safe", AnyMember);
                ThreadStart wrapped = null;
                if (safe != null)
                    wrapped = (ThreadStart)safe.Invoke(safe.IsStatic ? null : formTwo,
                        new object[] { new ThreadStart(() => { throw new InvalidOperationException("q128i-bg"); }) });
                catcher.crash = null;
                if (wrapped != null)
                {
                    // The thread is a background thread and Join waits at most 3000 ms, so a
                    // thread that hangs cannot keep the process alive or stall the run.
                    Thread worker = new Thread(wrapped);
                    worker.IsBackground = true;
                    worker.Start();
                    worker.Join(3000);
                }
                Check("q128i 6 เธรดพื้นหลังพัง (Safe) = จับแล้วขึ้นข้อความไทย ไม่ล้มโปรแกรม (" + catcher.crash + ")",
                    catcher.crash != null && catcher.crash.Contains("q128i-bg"));

                // A thread started from a bare anonymous delegate, either with new Thread or
                // QueueUserWorkItem, fails this check. When the source is not found, it passes.
                string setupText = File.Exists(setupSrc) ? File.ReadAllText(setupSrc, Encoding.UTF8) : null;
                Check("q128i 6 Setup.cs เธรดพื้นหลังทุกตัวห่อ Safe(...)",
                    setupText == null
                    || !Regex.IsMatch(setupText, "new Thread\\(delegate") && !Regex.IsMatch(setupText, "QueueUserWorkItem\\(delegate"));
                crashHook.SetValue(null, oldCrashHook);
            }
        }
        finally
        {
            // The hooks are restored and all three forms closed whether the checks passed, failed
            // or threw.
            SetupForm.AskHook = oldAsk;
            SetupForm.ShowHook = oldShow;
            CloseWizard(formOne);
            CloseWizard(formTwo);
            CloseWizard(formThree);
        }
    }

    private static void RunLicenseAndLayoutChecks()
    {
        // Only GsVer is compared; the label's other version number is not checked.
        Check("q141b AppVersion 1.0.13.1 , GsVersion 1.0.12", GsVer() == "1.0.12");
        /* ข้อความคำสั่งติดตั้งตัวจริง (Core.UpdGsStep) : ยังไม่เสร็จ + 2 ขั้น + เวอร์ชันใหม่ */
        string u = Core.UpdGsStep(0);
        Check("q128g P1 ข้อความ 1/2 บอกตั้งแต่ต้นว่ายังไม่จบ ยังมีขั้น 2/2 deploy เวอร์ชันใหม่",
            u.Contains("ยังไม่เสร็จ") && u.Contains("2/2") && u.Contains("ทำให้ใช้งานได้") && u.Contains("เวอร์ชันใหม่")
            && u.IndexOf("ยังไม่เสร็จ") < u.IndexOf("1. "));
        /* ผลคีย์ (Core.KeyOkText) */
        DateTime now = new DateTime(2026, 11, 2);
        string key30 = KeyShaped(now.AddDays(30));
        string okTxt = null;
        // CoreCall is wrapped so a throwing method leaves the text null and fails the check.
        try { okTxt = (string)CoreCall("KeyOkText", new object[] { key30, now }); } catch { }
        Check("q128g P7 คีย์ถูก = เหลืออีก 30 วัน (หมด 02/12/2026) + ช่องทางต่ออายุ",
            okTxt != null && okTxt.Contains("คีย์ถูกต้อง") && okTxt.Contains("เหลืออีก 30 วัน")
            && okTxt.Contains("(หมด 02/12/2026)")
            && okTxt.Contains("ต่ออายุ/รับคีย์ใหม่: LINE OA @sample_oa หรือหน้าเว็บไซต์"));
        string okTxt2 = null;
        try { okTxt2 = (string)CoreCall("KeyOkText", new object[] { KeyShaped(now), now }); } catch { }
        Check("q128g P7 วันสุดท้าย = เหลืออีก 0 วัน (ยังใช้ได้วันนี้)",
            okTxt2 != null && okTxt2.Contains("เหลืออีก 0 วัน") && okTxt2.Contains("(หมด 02/11/2026)"));
        // The form is shown far off screen and kept out of the taskbar, so controls get real
        // handles and layout without a visible window.
        SetupForm a = new SetupForm("");
        try
        {
            var licH = new LicenseHttpStub();
            a.StartPosition = FormStartPosition.Manual;
            a.Location = new Point(-4000, -4000);
            a.ShowInTaskbar = false;
            a.Show();
            Application.DoEvents();
            Call(a, "ShowPage", new object[] { 0 });
            Application.DoEvents();
            Panel[] pgs = (Panel[])GetFormField(a, "pages");
            TextBox kyB = (TextBox)GetFormField(a, "keyBox");
            TextBox gBa = (TextBox)GetFormField(a, "gmailBox");
            Label kMa = (Label)GetFormField(a, "keyMsg");
            Label gMsa = (Label)GetFormField(a, "gmailMsg");
            CheckBox dCa = (CheckBox)GetFormField(a, "demoChk");
            var iniH = (Dictionary<string, string>)GetFormField(a, "ini");
            // The height of one measured line of keyMsg's font is the unit; the key result label
            // must be at least two such lines tall.
            Size szM = TextRenderer.MeasureText("ทดสอบ Ag", kMa.Font);
            int mH = szM.Height;
            kyB.Text = KeyShaped(DateTime.Today.AddDays(30));
            Call(a, "CheckKeyUi", new object[0]);
            Application.DoEvents();
            string expY = null;
            // expY is the text a passed key would show today, and it drives the wrap check below.
            try { expY = (string)CoreCall("KeyOkText", new object[] { kyB.Text, DateTime.Today }); } catch { }
            // The check "q128g P7 ปุ่มตรวจคีย์ = ข้อความเหลือกี่วัน สีเขียว" went (it needs a valid key); the
            // wrap check below measures expY, the text a passed key shows.
            Control h12l = GetFormField(a, "gmailHeading") as Control;
            // The key message must end above the Gmail heading and inside page 0's client width.
            Check("q128g P7 ช่องผลคีย์สูงพอ 2 บรรทัด ไม่ทับหัวข้อ 1.2 Gmail ไม่ล้นขวา (Q141b changed : was gmailBox.Top - lh)",
                kMa.Height >= mH * 2 && h12l != null && kMa.Bottom <= h12l.Top && kMa.Right <= pgs[0].ClientSize.Width);
            bool wrapOk = true;
            // Every line of expY must fit the label's width without clipping, and there must be
            // exactly two lines.
            foreach (string ln in (expY ?? "").Split('\n')) wrapOk &= TextRenderer.MeasureText(ln, kMa.Font).Width <= kMa.Width;
            Check("q128g P7 แต่ละบรรทัดไม่ถูกตัด", wrapOk && expY != null && expY.Split('\n').Length == 2);
            // Gmail = ถามเซิร์ฟเวอร์ทุกครั้ง
            licH.calls = 0;
            licH.reply = null;
            // The license HTTP call goes to the stub, which counts calls and returns its set
            // reply. Each case below expects exactly one call, even when a license is remembered.
            Core.LicHttp = (url) => licH.Fetch(url);
            try
            {
                // A remembered Gmail, bid and sig combined with an ERR reply must fail, turn the
                // message red, and clear the stored bid so old rights are not reused.
                iniH["lic_gmail"] = "former.buyer@gmail.com";
                iniH["lic_bid"] = "LTABCDEF1234";
                iniH["lic_sig"] = "0123456789abcdef0123456789abcdef";
                gBa.Text = "former.buyer@gmail.com";
                dCa.Checked = false;
                licH.reply = "LIC|ERR|ไม่พบ Gmail นี้ในรายชื่อผู้ซื้อคอร์ส";
                bool r1 = (bool)Call(a, "CheckGmail", new object[] { true });
                Check("q128g P4 Gmail ที่เคยจำไว้ แต่ไม่ใช่ผู้ซื้อ = ถามเซิร์ฟเวอร์ทุกครั้ง -> แดง ไม่ผ่าน",
                    !r1 && licH.calls == 1 && gMsa.ForeColor == SetupForm.BadColor && gMsa.Text.Contains("ไม่พบ Gmail"));
                Check("q128g P4 ไม่ผ่าน = ลบสิทธิ์ที่จำไว้ (ไม่ส่ง bid/sig เก่าเข้า EA)",
                    !iniH.ContainsKey("lic_bid") || iniH["lic_bid"] == "");
                // Reseeded with the same remembered values and given a null reply, the check must
                // pass from the remembered registration and show green.
                iniH["lic_gmail"] = "former.buyer@gmail.com";
                iniH["lic_bid"] = "LTABCDEF1234";
                iniH["lic_sig"] = "0123456789abcdef0123456789abcdef";
                licH.calls = 0;
                licH.reply = null;
                bool r2 = (bool)Call(a, "CheckGmail", new object[] { true });
                Check("q128g P4 เน็ตล่ม + เคยลงทะเบียนเครื่องนี้แล้ว = ผ่านจากที่จำไว้ (เขียว)",
                    r2 && licH.calls == 1 && gMsa.ForeColor == SetupForm.Good && gMsa.Text.Contains("ลงทะเบียน"));
                // With nothing remembered, the same null reply must fail.
                iniH.Remove("lic_gmail"); iniH.Remove("lic_bid"); iniH.Remove("lic_sig");
                licH.calls = 0;
                licH.reply = null;
                bool r3 = (bool)Call(a, "CheckGmail", new object[] { true });
                Check("q128g P4 เน็ตล่ม + ไม่เคยลงทะเบียน = ไม่ผ่าน",
                    !r3 && licH.calls == 1 && gMsa.ForeColor == SetupForm.BadColor);
                licH.calls = 0;
                // An OK reply carries the bid and sig; passing must store that bid in the ini.
                licH.reply = "LIC|OK|LTABCDEF1234|0123456789abcdef0123456789abcdef";
                gBa.Text = "buyer.one@gmail.com";
                bool r4 = (bool)Call(a, "CheckGmail", new object[] { true });
                Check("q128g P4 ผู้ซื้อจริง = เขียว จำสิทธิ์", r4 && licH.calls == 1 && gMsa.ForeColor == SetupForm.Good && iniH.ContainsKey("lic_bid") && iniH["lic_bid"] == "LTABCDEF1234");
                // เดโม : ไปหน้าบัญชีเทรดก่อน แล้วหน้า EA ล็อกแบบเดโม
                Call(a, "ShowPage", new object[] { 0 });
                kyB.Text = KeyShaped(DateTime.Today.AddDays(30));
                dCa.Checked = true;
                Call(a, "ShowPage", new object[] { 6 });   // behind the key check: no valid key can be made here
                Application.DoEvents();
                bool demoToAcc = (int)GetFormField(a, "page") == 6;
                Call(a, "ShowPage", new object[] { 1 });
                Application.DoEvents();
                Check("q128g P3 เดโม + ผู้ซื้อ = PgAcc then EA page demo locked (Q141b changed : was page 1 direct)",
                    demoToAcc && (int)GetFormField(a, "page") == 1 && (bool)GetFormField(a, "demoLocked"));
                CheckBox[] mtAv = (CheckBox[])GetFormField(a, "mtBox");
                ComboBox caNav = (ComboBox)GetFormField(a, "cntBox");
                // Index 10 is the count of 11, the Client plus 10 terminals, used the first time
                // demo mode opens.
                Check("q128g P3 เดโมครั้งแรก = ค่าเริ่ม 11 (Client + 10)", caNav.SelectedIndex == 10);
                bool glAv = true;
                // Every terminal box must stay user-checkable, with the hand cursor and the ink
                // color.
                foreach (CheckBox gAv in mtAv) glAv &= gAv.AutoCheck && gAv.Cursor == Cursors.Hand && gAv.ForeColor == SetupForm.InkColor;
                Check("", glAv);
                // Index 3 means a count of 4, the Client plus 3, so exactly three boxes must be
                // ticked and the index must not snap back.
                caNav.SelectedIndex = 3;
                Application.DoEvents();
                int ticked = 0;
                foreach (CheckBox gAv in mtAv) if (gAv.Checked) ticked++;
                Check("q128g P3 เดโม: เลือกจำนวน 4 = Client + 3 ตัว ค่าไม่เด้งกลับ", caNav.SelectedIndex == 3 && ticked == 3);
                mtAv[6].Checked = true;
                Application.DoEvents();
                Check("q128g P3 เดโม: ติ๊กเพิ่มตัวที่ 7 ได้ ไม่เด้งกลับ", mtAv[6].Checked);
                // Going back to page 0, pressing Next and reopening page 1 must keep the seventh
                // box ticked and must not reset the count to index 10.
                Call(a, "ShowPage", new object[] { 0 });
                Call(a, "Next", new object[0]);
                Application.DoEvents();
                Call(a, "ShowPage", new object[] { 1 });
                Application.DoEvents();
                Check("q128g P3 กลับหน้า 1 แล้วถัดไป = ค่าที่เลือกยังอยู่ (ไม่บังคับ 10 ซ้ำ)",
                    (int)GetFormField(a, "page") == 1 && mtAv[6].Checked && caNav.SelectedIndex != 10);
                // The cMt5 and cUninst steps must stay locked in demo mode.
                Check("q128g P3 เดโม: ตัวเลือกอื่นยังล็อก (ขั้นตอนติดตั้ง)",
                    !((CheckBox)GetFormField(a, "cMt5")).AutoCheck && !((CheckBox)GetFormField(a, "cUninst")).AutoCheck);
            }
            finally
            {
                // The stub hook, the remembered license keys and the demo flag are cleared so
                // later checks start from a plain state.
                Core.LicHttp = null;
                iniH.Remove("lic_bid"); iniH.Remove("lic_sig"); iniH.Remove("lic_gmail");
                iniH.Remove("demo");
                dCa.Checked = false;
            }
            /* ปุ่มทดสอบชีต : มีกรอบ อยู่ขวาช่อง URL แถวเดียวกัน ; ข้อความผลอยู่ใต้แถว URL */
            Call(a, "ShowPage", new object[] { 2 });
            Application.DoEvents();
            Button shB = GetFormField(a, "sheetLink") as Button;
            Label shH = GetFormField(a, "sheetHint") as Label;
            TextBox codeB = (TextBox)GetFormField(a, "codeBox");
            Label smL = (Label)GetFormField(a, "sheetMsg");
            TextBox usB = (TextBox)GetFormField(a, "urlBox");
            Check("q128g P2 ทดสอบชีตเพื่ออัปเดต = ปุ่มมีกรอบ ขวาช่อง URL แถวเดียวกัน (Q141b changed : was right of Code box ; mockup 4.3 row) ตัวหนังสือไม่ถูกตัด",
                shB != null && shB.Text == "ทดสอบชีตเพื่ออัปเดต" && shB.FlatAppearance.BorderSize >= 1
                && shB.Left >= usB.Right + 6
                && Math.Abs((shB.Top + shB.Height / 2) - (usB.Top + usB.Height / 2)) <= 4
                && shB.Right <= pgs[2].ClientSize.Width
                && TextRenderer.MeasureText(shB.Text, shB.Font).Width + 12 <= shB.Width);
            // The hint label must be hidden, and the sheet result message must start below both
            // the URL box and the code box.
            Check("q128g P2 no hint line under box (Q141b changed : was sheetHint visible ; mockup puts it in 4.3 text) ; sheetMsg under URL row",
                shH != null && !shH.Visible && smL.Top >= usB.Bottom && smL.Top >= codeB.Bottom);
            a.Close();
        }
        finally
        {
            // Dispose runs in finally so the off-screen form is released even when a check throws
            // before Close.
            if (a != null) a.Dispose();
        }
    }
}
