/*
 * Event handlers, background workers and small helpers for a multi-page setup wizard. The pages
 * cover account checks, EA options, an optional Dashboard or Telegram link, a script-driven
 * install and a results page. The install runs on a worker thread, which reports to the UI only
 * through InvokeOnUi. Shared state such as results, expect, running and runGen links the output
 * parser, the marker wait and the finish step. runGen lets a superseded run notice it is stale and
 * exit without touching the form. Settings persist in a simple key=value file that LoadIni reads
 * and SaveIni writes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

partial class SetupForm : Form {
    /// <summary>
    /// Shared palette used by the form's painted controls and the nested helpers, such as the
    /// yellow dashed frame in OnCardPaint and the eye glyph colours.
    /// </summary>
    internal static readonly Color Background = Color.FromArgb(5, 7, 17);
    internal static readonly Color Card = Color.FromArgb(18, 24, 42);
    internal static readonly Color Side = Color.FromArgb(11, 15, 29);
    internal static readonly Color Field = Color.FromArgb(44, 56, 92);
    internal static readonly Color Line = Color.FromArgb(46, 56, 86);
    internal static readonly Color InkColor = Color.FromArgb(245, 247, 255);
    internal static readonly Color Muted = Color.FromArgb(157, 168, 197);
    internal static readonly Color Yellow = Color.FromArgb(255, 200, 61);
    internal static readonly Color YellowHi = Color.FromArgb(255, 216, 110);
    internal static readonly Color Good = Color.FromArgb(74, 222, 128);
    internal static readonly Color BadColor = Color.FromArgb(255, 107, 107);
    internal static readonly Color Locked = Color.FromArgb(205, 210, 225);   // greyish-white

    internal static readonly string[] StepTitles = { "รหัสใช้งาน", "บัญชีเทรด", "ตั้งค่า EA",
        "Dashboard", "Dashboard Password", "ติดตั้ง", "เสร็จสิ้น" };   // display order (nav)
    internal static readonly int[] StepOrder = { 0, 6, 1, 2, 5, 3, 4 };   // logical page index per display row
    internal static readonly string[] TgTitles = { "รหัสใช้งาน", "บัญชีเทรด", "ตั้งค่า EA", "Telegram", "ติดตั้ง", "เสร็จสิ้น" };
    /// <summary>
    /// Parallel to TgTitles by position. It matches StepOrder except that the Dashboard and
    /// Dashboard Password rows (pages 2 and 5) become one Telegram row mapped to page 7.
    /// </summary>
    internal static readonly int[] TgOrder = { 0, 6, 1, 7, 3, 4 };

    // ---------- guide : per page, rows of [sub-number, text] ; "h" = heading ----------
    static readonly string[][][] GuideData = {
        new[] { // 1 รหัสใช้งาน
            new[]{"1.1","ใส่รหัสใช้งาน ( Key ) ที่ได้รับจาก GarmeRa แล้วกด ตรวจสอบคีย์ — ขึ้นสีเขียว = ผ่าน"},
            new[]{"1.2","กด ล็อกอินด้วย Gmail แล้วใส่ Gmail ที่ลงทะเบียนหน้าเว็บไซต์ หรือที่ใช้ปลดล็อก กด OK — ผ่านแล้วขึ้น Gmail + ระดับ แรง + สิทธิ์ของคุณ แก้ไม่ได้ ; ยังไม่ได้ลงทะเบียน กดปุ่ม เว็บไซต์ GarmeRa"},
            new[]{"","ผ่านทั้ง 2 ช่อง แล้วกด ถัดไป"}
        },
        new[] { // 2 บัญชีเทรด
            new[]{"2.1","เลือกโบรกเกอร์ที่ใช้เปิดบัญชีเทรด"},
            new[]{"2.2","ใส่เลขพอร์ตจริง 1 พอร์ต ของโบรกเกอร์ที่เลือก กด ตรวจสอบเลขพอร์ต — ผ่าน = ใช้หุ่นยนต์ได้ ข้ามขั้น 2.3"},
            new[]{"2.3","ไม่ผ่าน = กด เปิดบัญชีเทรดใช้งาน สมัครบัญชีใหม่ แล้วกลับมาตรวจขั้น 2.2"},
            new[]{"2.4","ดึงเลขพอร์ตทุกพอร์ตจากเว็บโบรกเกอร์ เพื่อใส่ใน MT5 แต่ละตัวให้อัตโนมัติ: เปิดหน้าบัญชีบนเว็บ ให้เห็นทั้งเลขบัญชีและเซิร์ฟเวอร์เทรด ( บางโบรกต้องกดลูกศรขยายก่อน ) กด Ctrl+A, Ctrl+C แล้วกด ดึงเลขพอร์ตจากเว็บโบรกเกอร์"},
            new[]{"2.5","ใส่ Account Password เลขพอร์ต ( ตั้งให้เหมือนกันทุกพอร์ต ) แล้วกด ถัดไป"}
        },
        new[] { // 3 ตั้งค่า EA
            new[]{"","แท็บสีเหลืองตอนกด ถัดไป = สิ่งที่จะติดตั้ง ( เดโม หรือ บัญชีจริง อย่างใดอย่างหนึ่ง )"},
            new[]{"h","แท็บ ตั้งค่าเดโม"},
            new[]{"3.1","เลือกเครื่อง VPS และสกุลกราฟ"},
            new[]{"3.2","MT5 4 ตัว = 01 Client + MT5 1-3 ล็อกไว้ ไม่ต้องเลือก — ใช้เวลาติดตั้งประมาณ 10-15 นาที"},
            new[]{"3.3","ดูขั้นที่จะทำ ( ล็อกไว้ ) แล้วกด ถัดไป"},
            new[]{"h","แท็บ ตั้งค่าบัญชีจริง"},
            new[]{"3.4","เลือกเครื่อง VPS และสกุลกราฟ"},
            new[]{"3.5","ติ๊กตระกูล EA ที่ระดับแรงของคุณใช้ได้ ; เคยติดตั้งเดโมแล้ว ระบบติดตั้งต่อจาก MT5 4 ให้เอง"},
            new[]{"3.6","เลือกขั้นที่จะทำ: ติดตั้ง/อัปเดต, จำนวน MT5, ใส่ EA, ตั้งรีสตาร์ท — ติ๊ก ถอนติดตั้ง แล้วติ๊กอื่นออกให้เอง แล้วกด ถัดไป"}
        },
        new[] { // 4 Dashboard
            new[]{"4.1","4.1.1 กด ทำสำเนาชีต Dashboard แล้วกด ทำสำเนา ; 4.1.2 ในชีตที่ทำสำเนา กด ส่วนขยาย → Apps Script"},
            new[]{"4.2","ใน Apps Script กดฟันเฟือง ⚙ → เลื่อนลงล่างสุด ตั้ง CODE แล้วใส่ Code เดียวกันที่นี่"},
            new[]{"4.3","Apps Script กด ทำให้ใช้งานได้ → รายการใหม่ → เว็บแอป → ทุกคน → คัดลอก URL ( /exec ) มาวาง แล้วกด ทดสอบชีตเพื่ออัปเดต — ขึ้นสีเขียว = เชื่อมแล้ว"},
            new[]{"4.4","เปิด Dashboard ส่วนตัว"},
            new[]{"4.5","กด ทดสอบส่งข้อมูลขึ้นชีต ดูใน Dashboard ว่าข้อมูลขึ้น แล้วกด ลบข้อมูลทดสอบ จากนั้นกด ถัดไป"},
            new[]{"","อัปเดตสคริปต์ = เฉพาะคนที่ติดตั้งครั้งแรกผ่านแล้ว"}
        },
        new[] { // 5 Dashboard Password
            new[]{"5.1","ต้องตั้ง Password 4-32 ตัว ไม่มีช่องว่าง แล้วกด ตั้ง Password จากนั้นกด ติดตั้ง ; เปลี่ยนภายหลังได้ที่ชีต ช่อง G4"}
        },
        new[] { // 6 ติดตั้ง
            new[]{"6.1","รอจนแถบเต็ม ห้ามปิดโปรแกรม ( ระบบดาวน์โหลด EA ตามสิทธิ์ของคุณระหว่างนี้ ) ; ต้องการหยุด กด หยุดติดตั้ง"}
        },
        new[] { // 7 เสร็จสิ้น
            new[]{"7.1","อ่านผล: เขียว = ผ่าน, เหลือง = ควรดู, แดง = ต้องแก้"},
            new[]{"7.2","เลือกกด เปิดโฟลเดอร์ MT5 ที่ติดตั้ง / เปิดหน้า Dashboard ( แรง 0-2 = เปิด Telegram ) / เปิดเว็บไซต์ GarmeRa แล้วกด เสร็จ"}
        },
        new[] { // 8 Telegram
            new[]{"","ไม่บังคับ — ไม่ใช้ กด ติดตั้ง ผ่านไปได้เลย"},
            new[]{"4.1","เปิด @BotFather พิมพ์ /newbot → ครั้งที่ 1 ตั้งชื่อบอท → ครั้งที่ 2 ตั้งไอดีบอท ( ไม่มีช่องว่าง ใช้ _ ลงท้าย bot เช่น My_Gold_Alert_bot ) → คัดลอก Bot Token ; ดูคู่มือการสร้างบอท Telegram"},
            new[]{"4.2","วาง Bot Token"},
            new[]{"4.3","ส่งข้อความอะไรก็ได้หาบอทของคุณ แล้วกด ดึง Chat ID"},
            new[]{"4.4","กด ทดสอบส่งข้อความ — มีข้อความเข้า Telegram = ผ่าน ระบบใส่ให้ EA ทุกตัวเอง แล้วกด ติดตั้ง"}
        }
    };

    /// <summary>
    /// Picks the first .txt file in prog that has the marker text in any of its first three lines.
    /// It keeps a timestamped .bak copy under scripts, then rewrites the file with the lines
    /// returned by Core.ApplyPassword. Any IO failure is shown in pwMsg and yields false, so
    /// callers can stay on the page.
    /// </summary>
    private bool SavePassword() {
        try {
            string src = null;
            foreach (string f in Directory.GetFiles(prog, "*.txt")) {
                string[] all = File.ReadAllLines(f, Encoding.UTF8);
                bool has = false;
                for (int i = 0; i < all.Length && i < 3; i++) if (all[i].Contains("รหัสผ่านเดโม_ทุกพอร์ต")) has = true;
                if (has) { src = f; break; }
            }
            if (src == null) { pwMsg.Text = "ไม่พบไฟล์ข้อมูลพอร์ตในโฟลเดอร์ 1_โปรแกรม"; return false; }
            string backDir = Path.Combine(scripts, "สำรอง");
            Directory.CreateDirectory(backDir);
            // The yyyyMMdd_HHmmss stamp gives each save its own backup name. The overwrite flag
            // only matters when two saves land in the same second.
            File.Copy(src, Path.Combine(backDir, "ข้อมูลพอร์ต_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak"), true);
            // written with a BOM
            File.WriteAllLines(src, Core.ApplyPassword(File.ReadAllLines(src, Encoding.UTF8), pwBox.Text, accounts), new UTF8Encoding(true));
            return true;
        } catch (Exception ex) { pwMsg.Text = "บันทึกรหัสไม่สำเร็จ: " + ex.Message; return false; }
    }

    /// <summary>
    /// The eye is two Bezier curves that meet at the left and right tips, forming an almond, with a
    /// filled pupil inside. For a button 30 wide, ow is 21, oh is 11.76 and the pupil radius is
    /// about 4.5.
    /// </summary>
    void PaintEye(object s, PaintEventArgs e) {          // (O) drawn eye ; slash carries the strike state
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Button b = (Button)s;
        float cx = b.Width / 2f, cy = b.Height / 2f;
        float ow = b.Width * 0.70f, oh = ow * 0.56f;
        // One handler draws all three eye buttons; each follows the box it toggles.
        TextBox t = (b == dpwEye) ? dpwBox : (b == tgEye) ? tgToken : pwBox;
        // PasswordChar 0 means the text is visible, so the glyph turns yellow and gets the strike
        // line below.
        Color ink = t.PasswordChar != 0 ? InkColor : Yellow;   // yellow = password shown
        using (Pen pen = new Pen(ink, 1.8f))
        using (Brush fill = new SolidBrush(ink)) {
            using (GraphicsPath p = new GraphicsPath()) {
                // The upper curve's control points sit oh above the centre line and the lower
                // curve's sit oh below it. The two curves share their end points, so the path
                // closes without a gap.
                p.AddBezier(cx - ow / 2, cy, cx - ow / 4, cy - oh, cx + ow / 4, cy - oh, cx + ow / 2, cy);
                p.AddBezier(cx + ow / 2, cy, cx + ow / 4, cy + oh, cx - ow / 4, cy + oh, cx - ow / 2, cy);
                g.DrawPath(pen, p);
            }
            float r = oh * 0.38f;
            g.FillEllipse(fill, cx - r, cy - r, 2 * r, 2 * r);
            // The strike runs from the lower left to the upper right across 70% of the outline's
            // height.
            if (t.PasswordChar == 0) g.DrawLine(pen, cx - ow / 2, cy + oh * 0.7f, cx + ow / 2, cy - oh * 0.7f);  // diagonal strike
        }
    }

    // ---------- payload: packaged build syncs it ; otherwise the embedded scripts are extracted ----------
    bool Extract() {
        // In a packaged build the payload comes from Core.EnsurePayload, and ready caches success
        // for later calls. A failure shows a message box and returns false, leaving ready unset so
        // the next call retries.
        if (IsPackaged) {
            if (ready) return true;
            try { Core.EnsurePayload(root); ready = true; return true; }
            catch (Exception ex) { MessageBox.Show("เตรียมไฟล์ไม่สำเร็จ: " + ex.Message, Text); return false; }
        }
        try {
            // The presence of test_lib.ps1 is taken as proof of a full extraction, so it is
            // written last; a run that stopped partway is redone at the next call.
            if (File.Exists(Path.Combine(scripts, "test_lib.ps1"))) return true;   // already extracted
            DirectoryInfo di = Directory.CreateDirectory(scripts);
            di.Attributes |= FileAttributes.Hidden;
            Assembly asm = Assembly.GetExecutingAssembly();
            // OrderBy sorts on a bool key, and false comes before true, so every other resource is
            // copied first and the marker script last. The sort is stable, so the other resources
            // keep their manifest order.
            foreach (string rn in System.Linq.Enumerable.OrderBy(asm.GetManifestResourceNames(), n => n == "scripts/test_lib.ps1"))
                if (rn.StartsWith("scripts/"))
                    using (Stream s = asm.GetManifestResourceStream(rn), o = File.Create(Path.Combine(scripts, rn.Substring(8))))
                        s.CopyTo(o);
            return true;
        } catch (Exception ex) { MessageBox.Show("เตรียมไฟล์ไม่สำเร็จ: " + ex.Message, Text); return false; }
    }

    void Prepare() {
        // A failure to prepare the EA drop folder is ignored, so payload preparation still goes
        // ahead.
        try { Core.EnsureEaDrop(DropDir); } catch { }
        // Once the payload is ready, only the EA family count is refreshed and no thread is
        // started.
        if (ready) { CountFams(); return; }
        // Next stays disabled while the worker runs, so the wizard cannot advance onto a payload
        // that is only half prepared.
        bNext.Enabled = false;
        hSub.Text = "กำลังเตรียมไฟล์ติดตั้ง ( ครั้งแรกประมาณ 1-2 นาที )…";
        Cursor = Cursors.AppStarting;
        new Thread(Safe(delegate {
            string err = null;
            try { Core.EnsurePayload(root); ready = true; } catch (Exception ex) { err = ex.Message; }
            InvokeOnUi(delegate {
                // Re-showing the current page lets it redraw against the new ready state, whether
                // preparation succeeded or failed.
                Cursor = Cursors.Default; bNext.Enabled = true; ShowPage(page);
                if (err != null) MessageBox.Show("เตรียมไฟล์ไม่สำเร็จ: " + err + "\n"
                    + "พื้นที่ไดรฟ์ C: ต้องว่าง 400 MB ขึ้นไป แล้วเปิดโปรแกรมนี้ใหม่", Text);
            });
        })) { IsBackground = true }.Start();
    }

    string ResultDir() {
        // The selected VPS maps to a zero-padded folder name: index 0 gives VPS_01 and index 9
        // gives VPS_10. The first subfolder of root that contains that folder wins, and null means
        // none was found.
        string vps = string.Format("VPS_{0:D2}", vpsBox.SelectedIndex + 1);
        foreach (string d in Directory.GetDirectories(root)) {
            string c = Path.Combine(d, vps);
            if (Directory.Exists(c)) return c;
        }
        return null;
    }

    void OnFormClosing(object s, FormClosingEventArgs e) {   // confirm, then stop the run ; twice = force
        // Only a running install needs confirmation. In every other case the close goes ahead
        // untouched.
        if (!running) return;                            // normal close otherwise
        // closeTry counts close attempts during a run. On the second attempt the install is
        // stopped without asking again.
        closeTry++;
        try {
            if (closeTry >= 2) { StopInstall(); return; }     // already asked once → force
            if (!CancelInstall()) {                           // not confirmed → keep running
                e.Cancel = true;
                if (stepLbl != null) stepLbl.Text = "ติดตั้งต่อ — กด X / ยกเลิก อีกครั้ง = หยุดแล้วปิดทันที";
            }
        } catch {                                       // stop anyway and let the form close
            try { StopInstall(); } catch { }
            e.Cancel = false;
        }
    }
    /// <summary>
    /// BeginInvoke queues f without waiting for it. Calls made before the handle exists or after
    /// disposal are dropped, and a BeginInvoke that races with disposal is swallowed.
    /// </summary>
    void InvokeOnUi(MethodInvoker f) {               // runs f on the UI thread ; errors go to the crash report
        MethodInvoker run = delegate {
            try { f(); } catch (Exception ex) { Program.ShowCrash(ex); }
        };
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(run); } catch { }
    }

    /// <summary>
    /// Safe wraps worker-thread bodies. A ThreadAbortException ends the thread quietly, while any
    /// other exception goes to the crash report instead of killing the process.
    /// </summary>
    static ThreadStart Safe(ThreadStart b) { return delegate {       // crash out of a worker thread
        try { b(); } catch (ThreadAbortException) { } catch (Exception ex) { Program.ShowCrash(ex); } }; }
    /// <summary>
    /// The pool-callback variant has the same crash reporting but no special case for thread
    /// aborts.
    /// </summary>
    static WaitCallback SafeWc(WaitCallback b) { return delegate(object o) {   // crash out of pool callbacks
        try { b(o); } catch (Exception ex) { Program.ShowCrash(ex); } }; }

    /// <summary>
    /// A missing key yields null, so callers can tell "not saved" apart from an empty value.
    /// </summary>
    string Get(string k) { string v; return IniValues.TryGetValue(k, out v) ? v : null; }

    void LoadIni() {
        try {
            foreach (string ln in File.ReadAllLines(Path.Combine(Home, "setup.ini"), Encoding.UTF8)) {
                // Only the first '=' splits a line, so "a=b=c" stores key "a" with value "b=c".
                // Lines with no '=' or a leading '=' are skipped, and a later duplicate key
                // overwrites an earlier one.
                int i = ln.IndexOf('=');
                if (i > 0) IniValues[ln.Substring(0, i)] = ln.Substring(i + 1);
            }
        } catch { }
    }
    void SaveIni() {
        try {
            Directory.CreateDirectory(Home);
            List<string> L = new List<string>();
            // Entries are written in dictionary enumeration order, one key=value per line, which
            // LoadIni parses back.
            foreach (KeyValuePair<string, string> kv in IniValues) L.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(Path.Combine(Home, "setup.ini"), L.ToArray(), Encoding.UTF8);
        } catch { }
    }

    void OnMissingProgramFolder(object s, EventArgs e) {
        MessageBox.Show("ไม่พบโฟลเดอร์ 1_โปรแกรม ( วางโปรแกรมนี้ในโฟลเดอร์ GarmeRa_VPS )", Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        Close();
    }
    void OnPrepareClick(object s, EventArgs e) { Prepare(); }

    static void OpenSiteHome(object s, EventArgs e) { OpenUrl("https://guide-hub.example"); }
    static void OpenProgressPage(object s, EventArgs e) { OpenUrl(ProgressUrl); }
    static void OpenBrokerSignup(object s, EventArgs e) { OpenUrl("https://one.toexness.com/a/REFERRAL_ID"); }
    static void OpenBotFather(object s, EventArgs e) { OpenUrl("https://t.me/BotFather"); }
    static void OpenInstallFolder(object s, EventArgs e) {
        // The folder opened is the parent of BasePath after trailing whitespace is trimmed. The
        // quotes keep paths with spaces intact for explorer.
        string dir = Path.GetDirectoryName(BasePath.TrimEnd());
        if (Directory.Exists(dir)) Process.Start("explorer.exe", "\"" + dir + "\"");
    }
    static void OpenSiteFromGuide(object s, EventArgs e) { OpenUrl("https://guide-hub.example"); }

    // ---------- login card layout + upgrade box frame ----------
    sealed class CardLayoutContext {
        public RBox card;
        public CheckBox[] StepChecks;
        public Label UpgradeTitle;
        public Label UpgradeExplain;
        public SetupForm Setup;

        public void OnCardLayout(object s, LayoutEventArgs e) {
            // Label and button share one row when the button fits after a 4px gap with 12px spare.
            // For example, a card 500 wide with the label ending at 380 and a 100-wide button
            // gives 484 ≤ 488, so one row is used. Otherwise the button wraps below the label.
            if (Setup.loginLbl.Right + 4 + Setup.chgBtn.Width <= card.Width - 12) {   // one row
                int h = Math.Max(Setup.loginLbl.Height, Setup.chgBtn.Height);
                // In one-row mode the card is the taller control plus 40, and both controls are
                // centred vertically in it.
                card.Height = h + 40;
                Setup.loginLbl.Top = (card.Height - Setup.loginLbl.Height) / 2;
                Setup.chgBtn.Left = Setup.loginLbl.Right + 4;
                Setup.chgBtn.Top = (card.Height - Setup.chgBtn.Height) / 2;
                return;
            }
            Setup.loginLbl.Top = 10;                                                   // button below the label
            Setup.chgBtn.Left = 12;
            Setup.chgBtn.Top = Setup.loginLbl.Bottom + 4;
            // In the stacked layout the card height follows the button, leaving 20px below it.
            card.Height = Setup.chgBtn.Bottom + 20;
        }
        public void OnCardPaint(object s, PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Draws a dashed yellow rounded frame 505 wide from PX, running from 8px above the
            // upgrade title to 8px below the explanation.
            using (Pen pen = new Pen(Yellow) { DashStyle = DashStyle.Dash })
            using (GraphicsPath p = StyleKit.Round(new Rectangle(PX, UpgradeTitle.Top - 8, 505, UpgradeExplain.Bottom + 8 - (UpgradeTitle.Top - 8)), 6))
                e.Graphics.DrawPath(pen, p);
        }
    }

    sealed class CheckBoxResetContext {
        public CardLayoutContext Context;
        public CheckBox Checkbox;

        public void OnCheckboxReset(object s, EventArgs e) {
            // The guard avoids setting Checked when it is already false, so no extra change events
            // are raised.
            if (Checkbox.Checked) Checkbox.Checked = false;
        }
    }

    sealed class StepToggle {
        public CardLayoutContext Context;
        public int Index;

        public void OnStepTick(object s, EventArgs e) {
            // stepTicking guards against re-entry, because setting Checked below raises click and
            // check handlers again.
            if (Context.Setup.stepTicking) return;
            // The flag is set before any Checked assignment and cleared in finally, so an
            // exception cannot leave later ticks ignored.
            Context.Setup.stepTicking = true;
            try {
                // Snapshots all six step boxes so that Core.TickStep works on one consistent
                // state, not on boxes that change while it is being applied.
                bool[] cur = new bool[6];
                for (int i = 0; i < 6; i++) cur[i] = Context.StepChecks[i].Checked;
                // Index 0 first resets the four step boxes, positions 2 to 5, to their defaults
                // before TickStep computes the new state.
                if (Index == 0) {
                    // The defaults depend on whether the update option is checked. The four values
                    // fill positions 2 to 5 in order.
                    bool[] def = Core.StepDefaults(Context.Setup.cUpd.Checked);
                    cur[2] = def[0]; cur[3] = def[1]; cur[4] = def[2]; cur[5] = def[3];
                }
                bool[] next = Core.TickStep(Index, Context.StepChecks[Index].Checked, cur);
                // Only boxes whose value differs are written back, which keeps the number of
                // re-raised events to a minimum.
                for (int i = 0; i < 6; i++)
                    if (Context.StepChecks[i].Checked != next[i]) Context.StepChecks[i].Checked = next[i];
            } finally { Context.Setup.stepTicking = false; }
        }
    }

    sealed class CopyScriptContext {
        public CardLayoutContext Context;
        public int Index;
        public string ScriptName;

        public void OnCopyClick(object s, EventArgs e) {
            // Index picks which copy button CopyScript receives, so each button gets its own
            // feedback.
            Context.Setup.CopyScript(ScriptName, Context.Setup.bCopy[Index]);
        }
    }

    // ---------- demo settings: locked controls snap back to their fixed value ----------
    sealed class DemoLockContext {
        /// <summary>
        /// ControlRef is the control this context guards. OwnerForm.lockVal maps it to its fixed
        /// value: 0 or 1 for a checkbox, or a list index for a combo box.
        /// </summary>
        public Control ControlRef;
        public SetupForm OwnerForm;

        public void OnLockedCheckChanged(object s, EventArgs e) {
            int v;
            // Snapping back raises CheckedChanged once more. The value then matches, so the second
            // pass does nothing and the handler cannot loop.
            if (OwnerForm.demoLocked && OwnerForm.lockVal.TryGetValue(ControlRef, out v)) {
                CheckBox cb = (CheckBox)ControlRef;
                if ((cb.Checked ? 1 : 0) != v) cb.Checked = v == 1;
            }
        }
        public void OnLockedComboChanged(object s, EventArgs e) {
            int v;
            ComboBox cb = (ComboBox)ControlRef;
            // Controls absent from lockVal, or any control while demoLocked is false, may be
            // changed freely.
            if (OwnerForm.demoLocked && OwnerForm.lockVal.TryGetValue(ControlRef, out v) && cb.SelectedIndex != v)
                cb.SelectedIndex = v;
        }
    }

    // ---------- install worker: run the steps, wait for the MT5 markers, then finish ----------
    sealed class InstallRun {
        /// <summary>
        /// Each step is an array holding the display title at [0], the script file name at [1] and
        /// the script arguments at [2].
        /// </summary>
        public List<string[]> steps;
        /// <summary>
        /// gen is runGen as it was when this run started. A newer run increments runGen, and this
        /// one then stops at its next check.
        /// </summary>
        public int gen;
        public string pwSecret;
        public SetupForm OwnerForm;

        public void Run() {
            InstallFinishContext fin = new InstallFinishContext();
            fin.Run = this;
            fin.errs = new List<string>();
            // The loop stops early when the user stops the install or when a newer run supersedes
            // this one.
            for (int i = 0; i < steps.Count && OwnerForm.running && gen == OwnerForm.runGen; i++) {
                StepOutputContext sc = new StepOutputContext();
                sc.FinishContext = fin; sc.Run = this; sc.Index = i; sc.seen = 0; sc.StepSpec = steps[i];
                OwnerForm.InvokeOnUi(sc.UpdateStepLabel);
                // RunPs feeds each output line to OnOutputLine on this worker thread and returns
                // the script's exit code.
                int rc = OwnerForm.RunPs(Path.Combine(OwnerForm.scripts, sc.StepSpec[1]), sc.StepSpec[2], sc.OnOutputLine);
                // A non-zero exit code counts as an error only while running is still true, so
                // stopping on purpose is not reported as a step failure.
                if (rc != 0 && OwnerForm.running) fin.errs.Add(sc.StepSpec[0] + " ( หยุดกลางทาง รหัส " + rc + " )");
            }
            string term = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"MetaQuotes\Terminal");
            fin.miss = new List<string>();
            int waited = 0;
            // Polls every 5 seconds for the completion markers of each expected MT5 tag until none
            // are outstanding or MarkerWaitSec seconds have passed. With a limit of 60, for
            // example, there are 13 checks and 12 sleeps.
            while (OwnerForm.running && gen == OwnerForm.runGen && OwnerForm.expect.Count > 0) {
                MarkerWaitContext mw = new MarkerWaitContext();
                mw.FinishContext = fin; mw.Run = this;
                fin.miss = Core.MissingMarkers(OwnerForm.expect, BasePath, term);
                List<string> open = new List<string>();          // missing and not already failed
                // Tags that already have a non-PASS result line are not waited for, because a
                // failed terminal's marker is not awaited.
                foreach (string tag in fin.miss) {
                    bool failed = false;
                    lock (OwnerForm.results)
                        foreach (KeyValuePair<string, string> kv in OwnerForm.results)
                            if (kv.Key.EndsWith("| MT5 " + tag) && kv.Value != "PASS") failed = true;
                    if (!failed) open.Add(tag);
                }
                if (open.Count == 0 || waited >= MarkerWaitSec) break;
                mw.msg = "MT5 " + string.Join(", ", open.ToArray()) + " ยังไม่เสร็จ: กำลังอัปเดตครั้งแรก/รอป้าย GarmeRa_ok.txt ( รออีก " + (MarkerWaitSec - waited) + " วิ )";
                OwnerForm.InvokeOnUi(mw.ShowMessage);
                Thread.Sleep(5000);
                waited += 5;
            }
            lock (OwnerForm.results)
                fin.started = Core.StartedTags(new List<string>(OwnerForm.expect), BasePath, term, RunningExes());
            if (gen != OwnerForm.runGen) return;
            // stopped is captured before running is cleared, because clearing it first would make
            // every run look stopped.
            bool stopped = !OwnerForm.running;
            OwnerForm.running = false;
            if (!stopped) {
                // Rollback cleanup and the finish page run only for a run that was not stopped.
                Core.RollbackClean(OwnerForm.journal);
                OwnerForm.InvokeOnUi(fin.ShowFinish);
            }
        }

        sealed class InstallFinishContext {
            public InstallRun Run;
            public List<string> errs;
            public List<string> miss;
            public List<string> started;

            public void ShowFinish() {
                // The Stop button is hidden before the results page is shown, since the run is
                // over.
                if (Run.OwnerForm.bStop != null) Run.OwnerForm.bStop.Visible = false;
                Run.OwnerForm.Finish(errs, miss, started);
            }
        }

        sealed class StepOutputContext {
            public InstallFinishContext FinishContext;
            public InstallRun Run;
            public int Index;
            public int seen;
            public string[] StepSpec;

            public void UpdateStepLabel() {
                Run.OwnerForm.stepLbl.Text = string.Format("ขั้น {0}/{1} : {2}", Index + 1, Run.steps.Count, StepSpec[0]);
                // Each step owns 100 units of the progress bar. Step Index starts at Index*100.
                Run.OwnerForm.bar.Value = Index * 100;
            }
            public void OnOutputLine(string line) {
                // A non-null result marks a per-terminal outcome line. The tag comes from the "MT5
                // <tag> |" text in it.
                string res = Core.ResultOf(line);
                if (res != null) {
                    Match m = Regex.Match(line, @"MT5 (\S+) \|");
                    string key = StepSpec[0] + " | MT5 " + m.Groups[1].Value;
                    lock (Run.OwnerForm.results) {
                        Run.OwnerForm.results[key] = res;
                        // The stored line starts at the MT5 match and has the run's password
                        // masked. If the pattern is not found, m.Index is 0 and the whole line is
                        // stored under a key with an empty tag.
                        Run.OwnerForm.resLines[key] = Core.MaskSecret(line.Substring(m.Index), Run.pwSecret);
                    }
                    seen++;
                }
                // A line that declares expected tags replaces the whole expect list, and the
                // marker wait then polls for those tags.
                string[] exp = Core.ParseExpect(line);
                if (exp != null)
                    lock (Run.OwnerForm.results) {
                        Run.OwnerForm.expect.Clear();
                        Run.OwnerForm.expect.AddRange(exp);
                    }
                // A scheduled-job result line is stored under the step title alone, without an MT5
                // tag.
                Match job = Regex.Match(line, @"ตั้งงาน .*\| (PASS|FAIL)");
                if (job.Success)
                    lock (Run.OwnerForm.results) Run.OwnerForm.results[StepSpec[0]] = job.Groups[1].Value;
                // Progress rises 8 units per result line after a 5-unit start and is capped 5
                // short of the next step. At Index 2, three results give min(295, 229) = 229, and
                // twelve results give 295.
                int v = Math.Min(Index * 100 + 95, Index * 100 + 5 + seen * 8);
                // v is computed before the post, so the UI applies the value that belongs to this
                // line even when seen has moved on by then.
                Run.OwnerForm.InvokeOnUi(delegate {
                    Run.OwnerForm.LogLine(line);
                    Run.OwnerForm.bar.Value = v;
                });
            }
        }

        sealed class MarkerWaitContext {
            public InstallFinishContext FinishContext;
            public InstallRun Run;
            public string msg;

            public void ShowMessage() { Run.OwnerForm.stepLbl.Text = msg; }
        }
    }
}
