/*
 * Puts the setup form into preset states and describes preset dialogs by number, and renders a
 * message-box look-alike as one bitmap. It also handles the form's network and file actions:
 * pulling the port list through a script, masking secrets in log lines, testing the sheet web app,
 * setting the Dashboard password, and opening guides, the manual, QR codes and links. Each web
 * check runs on a background thread and posts its result back through InvokeOnUi. A result is
 * applied only if the URL or password box still holds the value that was tested. Sheet state lives
 * in sheetTested and pwOkFor, and SheetMsg redraws the sheet status and shortcut links from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;

/// <summary>
/// ตัวติดตั้ง.
/// </summary>
partial class SetupForm : Form
{
    /// <summary>
    /// Maps a number from 1 to 14 onto a preset page with sample text, colours and values, and
    /// returns true; any other number changes nothing and returns false.
    /// </summary>
    bool ShotState(int nn)
    {
        string tierName = TierName();
        switch (nn)
        {
            // Case 1 only switches to the first page; cases 2 and 3 use the same page and fill
            // both messages with the pass or fail wording.
            case 1: ShowPage(0); return true;
            case 2:
                ShowPage(0);
                keyMsg.ForeColor = Good;
                keyMsg.Text = "คีย์ถูกต้อง — เหลืออีก 120 วัน ( หมด " +
                              DateTime.Today.AddDays(120).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + ")" +
                              "\nต่ออายุ/รับคีย์ใหม่: LINE OA @setup_help หรือหน้าเว็บไซต์";
                gmailMsg.ForeColor = Good;
                gmailMsg.Text = "✔ Gmail ผ่าน — ระดับของคุณ: " + tierName + "\nระดับดึงจากเว็บไซต์ GarmeRa อัตโนมัติ แก้ไขในตัวติดตั้งไม่ได้";
                return true;
            case 3:
                ShowPage(0);
                keyMsg.ForeColor = BadColor;
                keyMsg.Text = "✖ คีย์รหัสไม่ถูกต้อง  /  ✖ รหัสหมดอายุแล้ว ติดต่อ GarmeRa เพื่อต่ออายุ";
                gmailMsg.ForeColor = BadColor;
                gmailMsg.Text = "✖ เมลไม่ถูกต้อง  /  ✖ ต้องใส่ Gmail ที่ลงทะเบียนหน้าเว็บไซต์ GarmeRa";
                return true;
            case 4:
            {
                ShowPage(PgAcc);
                // Sample data for the account page: a port number, two account rows and a saved
                // time of today at 09:00, after which AccFlow recomputes the page from them.
                portBox.Text = "12345678";
                portMsg.ForeColor = Good;
                portMsg.Text = "✔ ผ่าน — พอร์ตนี้ใช้หุ่นยนต์เทรดได้ ไปขั้นที่ 2.4 ได้เลย";
                accounts = new List<string>();
                accounts.Add("12345678 Exness-MT5Real8");
                accounts.Add("23456789 Exness-MT5Real8");
                SavedPorts(DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 09:00");
                pwBox.Text = "1234";
                pwMsg.Text = "✖ ใส่ Account Password เลขพอร์ตก่อน";
                AccFlow();
                return true;
            }
            case 5:
                // DemoLock runs first, then TabSync, before the page is shown and EaFlow refreshes
                // it.
                DemoLock();
                TabSync(); ShowPage(1); EaFlow();
                return true;
            // tier is set before the page is shown, so each page is drawn for the tier the preset
            // needs (0 here, 3 for cases 7 to 12).
            case 6: tier = 0; ShowPage(PgTg); return true;
            case 7:
            case 8:
            case 9:
                tier = 3;
                ShowPage(2);
                // Cases 7 to 9 share tier 3 and page 2; 7 leaves the messages as they are, 8 fills
                // both with errors, and 9 fills both with passes and shows the QR and Dashboard
                // links.
                if (nn == 8) { sheetMsg.ForeColor = BadColor; sheetMsg.Text = "✖ ลิงก์ต้องลงท้าย /exec"; pingMsg.ForeColor = BadColor; pingMsg.Text = "✖ ใส่ลิงก์เว็บแอป ( ลงท้าย /exec ) ก่อน แล้วกดทดสอบ"; }
                if (nn == 9)
                {
                    sheetMsg.ForeColor = Good; sheetMsg.Text = "✔ ลิงก์เว็บแอปผ่าน — เชื่อมชีตแล้ว ปุ่ม Dashboard ใช้ได้แล้ว";
                    pingMsg.ForeColor = Good; pingMsg.Text = "✔ ส่งข้อมูลขึ้นชีตสำเร็จ";
                    qrLink.Visible = true; dashLink.Visible = true; dashShare.Visible = true;
                }
                return true;
            case 10:
            case 11:
            case 12:
                tier = 3;
                // Cases 10 to 12 put a sample password in the box; 11 adds the missing-password
                // error and 12 the success line.
                ShowPage(PgPw);
                dpwBox.Text = "1234";
                if (nn == 11) DpwSay(BadColor, "✖ ต้องตั้ง Password ก่อนติดตั้ง");
                if (nn == 12) DpwSay(Good, "✔ ตั้ง Password แล้ว");
                return true;
            case 13:
                ShowPage(3);
                stepLbl.Text = "ขั้น 3/7 : ติดตั้ง EA ลง MT5";
                // Mimics a run in progress: step 3 of 7, bar at 30, Stop shown, Back disabled, and
                // a partial log.
                bar.Value = 30;
                bStop.Visible = true;
                bBack.Enabled = false;
                logBox.Text = "[1/7] เตรียมโฟลเดอร์ MT5 01 ... OK\r\n[2/7] ติดตั้ง MT5 1-10 ... OK\r\n" +
                              "[3/7] ติดตั้ง EA ลง MT5 ...";
                return true;
            case 14:
            {
                ShowPage(4);
                doneLbl.Clear();
                // Each row pairs a colour key ("good", "warn", "bad" or empty) with its text; an
                // empty key falls through to InkColor.
                string[][] rows = new[] { new[] {"good","✔ ติดตั้งเสร็จ MT5 11 ตัว"}, new[] {"warn","⚠ MT5 3 ยังไม่เปิด"},
                    new[] {"bad","✖ MT5 7 ติดตั้งไม่สำเร็จ"}, new[] {"","ตรวจ Dashboard จาก log MT5 :"},
                    new[] {"warn","ไม่พบ log MT5 ที่ติดตั้ง ( เปิด MT5 แล้วรอ 2 นาที )"} };
                foreach (string[] p in rows)
                {
                    // Moving the caret to the end with no selection makes SelectionColor apply to
                    // the text AppendText adds next, so each row keeps its own colour.
                    doneLbl.SelectionStart = doneLbl.TextLength; doneLbl.SelectionLength = 0;
                    doneLbl.SelectionColor = p[0] == "good" ? Good : p[0] == "warn" ? Yellow : p[0] == "bad" ? BadColor : InkColor;
                    doneLbl.AppendText(p[1] + "\n");
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns {title, text, buttons, icon} for dialog numbers 15 to 28, except 24, and null for
    /// anything else. Buttons are "YN" or "OK" and the icon is "?", "i" or "!", the same shape
    /// MsgShot takes.
    /// </summary>
    string[] DlgSpec(int nn)
    {
        // Most dialogs use the form's own caption as their title; cases 23 and 28 use their own.
        string H = Text;
        switch (nn)
        {
            case 15:
                return new[] { H, Core.ConfirmText(1, 11, "B", new List<string[]>()), "YN", "?" };
            case 16:
                return new[] { H, Core.ConfirmText(1, 11, "B", new List<string[]>()) + "\n\n" +
                    (Core.Mt5OpenNote(new string[] { "01", "3" }) ?? ""), "YN", "?" };
            case 17:
                return new[] { H, "ต้องการยกเลิกการติดตั้งใช่ไหม\n\nYes = หยุดทันที + ลบเฉพาะของที่ติดตั้งไปรอบนี้ " +
                    "(ไฟล์เดิมในเครื่องคืนค่าเดิม ไม่แตะ MT5 ตัวอื่น)\nNo = ติดตั้งต่อ", "YN", "?" };
            case 18:
            {
                List<string> rows;
                // UninstAskText fills rows through an out parameter, but only the returned text is
                // used here.
                return new[] { H, UninstAskText(out rows), "YN", "?" };
            }
            case 19:
                return new[] { H, UninstDoneText(new List<string>(new[] { "MT5 01 : ถอนแล้ว", "MT5 3 : เปิดอยู่ ข้าม ( ปิดเองแล้วกดใหม่ )" })), "OK", "i" };
            case 20: return new[] { H, "เลือกอย่างน้อย 1 ขั้น", "OK", "i" };
            case 21: return new[] { H, "เลือกตระกูล EA อย่างน้อย 1 ตระกูล (ตอนนี้เปิดใช้ได้: B)", "OK", "i" };
            case 22: return new[] { H, Core.UpdateAsk(1, ""), "YN", "?" };
            case 23: return new[] { "ดึงเลขพอร์ตจากเว็บ", "เสร็จ ( รหัส 0 )", "OK", "i" };
            case 25: return new[] { H, "ไม่พบคู่มือในตัวติดตั้ง — เปิดไฟล์ คู่มือ_A4.pdf ที่ส่งมาพร้อมตัวติดตั้งแทน", "OK", "i" };
            case 26: return new[] { H, Core.UpdGsStep(0), "OK", "i" };
            case 27: return new[] { H, "ไม่พบโฟลเดอร์ 1_โปรแกรม ( วางโปรแกรมนี้ในโฟลเดอร์ GarmeRa_VPS )", "OK", "i" };
            case 28: return new[] { "GarmeRa ตัวติดตั้ง", Core.CrashText(new InvalidOperationException("ตัวอย่างข้อผิดพลาด")), "OK", "!" };
        }
        // Null tells the caller the number has no dialog preset.
        return null;
    }

    /// <summary>
    /// พรีวิว Dialog Win11 เต็ม (ไตเติ้ล+✕ / ไอคอน / ปุ่มมุมขวา) — GDI ภาพเดียว.
    /// yn=true → ปุ่ม ใช่/ไม่.
    /// </summary>
    static Bitmap MsgShot(string title, string text, bool yn, string ic)
    {
        // Draws a title bar with ✕, an icon, wrapped text and a grey button strip with one or two
        // buttons into a 24-bit bitmap that the caller owns.
        Font f = new Font("Leelawadee UI", 9F);
        // GDI+ substitutes another family when a font is missing, so a different Name means
        // Leelawadee UI is not installed and Tahoma is used.
        if (f.Name != "Leelawadee UI") { f.Dispose(); f = new Font("Tahoma", 9F); }
        Size tsz;
        using (Bitmap bz = new Bitmap(1, 1))
        using (Graphics gz = Graphics.FromImage(bz))
        {
            gz.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // Measuring on a 1×1 scratch bitmap wraps the text at 470 px, and the 2 px added below
            // covers rounding.
            SizeF want = gz.MeasureString(text, f, 470);
            tsz = new Size((int)Math.Ceiling(want.Width) + 2, (int)Math.Ceiling(want.Height) + 2);
        }
        // btnH uses the PX constant, and BR is the gap in front of each button.
        int icon = 32, btnW = 88, btnH = PX, BR = 8;
        int btns = yn ? 2 : 1;
        // Width is the larger of the text row and the button row. Example: text 300 px wide gives
        // max(24+32+12+300+30, 12+2·96+12+60) = max(398, 276) = 398.
        int W = Math.Max(24 + icon + 12 + tsz.Width + 30, 12 + btns * (BR + btnW) + 12 + 60);
        // Height is the 31 px title bar, plus the taller of icon and text with 52 px of padding,
        // plus the 48 px button strip.
        int barH = 31, contentH = Math.Max(icon, tsz.Height) + 52, btnH2 = 48;
        int H = barH + contentH + btnH2;
        Bitmap bmp = new Bitmap(W, H, PixelFormat.Format24bppRgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (StringFormat s = new StringFormat
                { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(title, f, Brushes.Black, new RectangleF(10, 0, W - 50, barH), s);
            Rectangle xr = new Rectangle(W - 40, 0, 40, barH);
            TextRenderer.DrawText(g, "✕", f, xr, Color.Black,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // "?" selects the question icon and "!" the warning icon; any other code gets the
            // information icon.
            Icon si = ic == "?" ? SystemIcons.Question : ic == "!" ? SystemIcons.Warning
                : SystemIcons.Information;
            g.DrawIcon(si, new Rectangle(24, barH + PX, icon, icon));
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.DrawString(text, f, Brushes.Black,
                new RectangleF(24 + icon + 12, barH + PX, tsz.Width + 4, tsz.Height + 8));
            using (Brush bg2 = new SolidBrush(Color.FromArgb(240, 240, 240)))
                g.FillRectangle(bg2, 0, barH + contentH, W, btnH2);
            string[] labs = yn ? new[] { "ใช่", "ไม่" } : new[] { "OK" };
            for (int i = 0; i < btns; i++)
            {
                // Buttons are right-aligned, and the last one ends 12 px from the right edge. With
                // W = 398 and two buttons, the left edges are 398−12−192+8 = 202 and 398−12−96+8 =
                // 298.
                Rectangle br = new Rectangle(W - 12 - (btns - i) * (BR + btnW) + BR, barH + contentH + (btnH2 - btnH) / 2, btnW, btnH);
                // The second button ("ไม่") of a yes/no pair, or the only OK button, gets the 2 px
                // blue border that marks the default.
                bool p = !yn || i == 1;
                using (Brush b = new SolidBrush(Color.FromArgb(225, 225, 225))) g.FillRectangle(b, br);
                using (Pen pn = new Pen(p ? Color.FromArgb(0, 120, 215) : Color.FromArgb(173, 173, 173), p ? 2 : 1))
                    g.DrawRectangle(pn, br);
                using (StringFormat s = new StringFormat
                    { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(labs[i], f, Brushes.Black, br, s);
            }
            using (Pen pb = new Pen(Color.FromArgb(136, 136, 136)))
                g.DrawRectangle(pb, 0, 0, W - 1, H - 1);
        }
        // Only the font is released; the bitmap goes back to the caller.
        f.Dispose();
        return bmp;
    }

    /// <summary>
    /// ดึงเลขพอร์ตจากเว็บ — รหัส 0 เก็บรายการพอร์ตไว้ แล้วแสดงผล ( ซ่อนรหัสผ่าน ).
    /// </summary>
    void PullPorts()
    {
        // Extract must succeed before the script folder can be used; otherwise nothing runs.
        if (!Extract()) return;
        StringBuilder sb = new StringBuilder();
        this.Cursor = Cursors.WaitCursor;
        // Output lines reach the callback one at a time and are gathered under a lock on the
        // builder, then the exit code is returned.
        int code = RunPs(System.IO.Path.Combine(scripts, "pull_ports.ps1"), "",
            delegate(string l) { lock (sb) sb.AppendLine(l); });
        this.Cursor = Cursors.Default;
        string output = sb.ToString().Trim();
        // Only exit code 0 replaces accounts with the parsed output and stamps the save time; on
        // other codes the old list stays.
        if (code == 0) { accounts = Core.ParsePulled(output); SavedPorts(DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)); }
        // Empty output shows just the exit code; otherwise the output is shown with any text
        // matching the password box masked.
        MessageBox.Show(output == "" ? "เสร็จ ( รหัส " + code + " )" : Core.MaskSecret(output, pwBox.Text),
            "ดึงเลขพอร์ตจากเว็บ", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// เพิ่มบรรทัด log — ซ่อนลิงก์ Code และรหัสผ่าน.
    /// </summary>
    void LogLine(string line)
    {
        // Masks the sheet URL, then the Code, then the password, each taken from its box at the
        // time of logging.
        logBox.AppendText(Core.MaskSecret(Core.MaskSecret(Core.MaskSecret(line, urlBox.Text.Trim()),
            codeBox.Text.Trim()), pwBox.Text) + "\r\n");
    }

    /// <summary>
    /// Rebuilds the sheet status line and shortcut links from the two boxes and sheetTested.
    /// </summary>
    void SheetMsg()
    {
        // SheetState returns {state, message}; only "good" is shown green, and every other state
        // is shown yellow.
        string[] s = Core.SheetState(urlBox.Text, codeBox.Text, sheetTested);
        sheetMsg.Text = s[1];
        sheetMsg.ForeColor = s[0] == "good" ? Good : Yellow;
        // ปุ่มลัด Dashboard ขึ้นเมื่อเชื่อมผ่านแล้ว
        string u = urlBox.Text.Trim();
        // The Dashboard link appears only when the state is good and the URL is a web URL, and its
        // Tag holds that URL.
        bool onOk = s[0] == "good" && Core.IsWebUrl(u);
        if (dashLink != null) { dashLink.Tag = onOk ? u : null; dashLink.Visible = onOk; }
        // Here the share link is always hidden with its Tag cleared, while QR visibility depends
        // only on QrOk for the URL.
        if (dashShare != null) { dashShare.Tag = null; dashShare.Visible = false; }
        if (qrLink != null) qrLink.Visible = Core.QrOk(u);
    }

    /// <summary>
    /// Adds a yellow bold link to panel p from Core.Guides[i], where item 0 is the label and item 1
    /// is the guide file name kept in Tag.
    /// </summary>
    LinkLabel Guide(Panel p, int i, int x, int y)
    {
        LinkLabel l = new LinkLabel();
        l.Text = Core.Guides[i][0]; l.AutoSize = true;
        l.Font = UiFonts.Body(10f, FontStyle.Bold);
        l.LinkColor = Yellow; l.ActiveLinkColor = YellowHi; l.VisitedLinkColor = Yellow;
        l.Tag = Core.Guides[i][1];
        l.Location = new Point(x, y);
        // Reads Tag when clicked, so a later change to Tag changes which guide opens.
        l.Click += delegate { OpenGuide(l.Tag as string); };
        p.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// ไฟล์คู่มือในโฟลเดอร์ คู่มือ ของโปรแกรม — รับเฉพาะชื่อไฟล์ ไม่พบคืน null.</summary>
    string GuidePath(string f)
    {
        // Null prog, empty names and names with '\\', '/' or ':' return null. So "a.pdf" resolves
        // inside prog\คู่มือ, but "..\\a.pdf" or "C:x.pdf" do not.
        if (prog == null || string.IsNullOrEmpty(f) || f.IndexOfAny(new[] { '\\', '/', ':' }) >= 0) return null;
        string p = System.IO.Path.Combine(System.IO.Path.Combine(prog, "คู่มือ"), f);
        return System.IO.File.Exists(p) ? p : null;
    }

    /// <summary>
    /// Extracts the embedded manual to a fixed temp folder and opens it, reporting any failure
    /// through Say instead of throwing.
    /// </summary>
    void OpenManual()
    {
        // คู่มืออยู่ในตัวติดตั้ง — ถอดไป %TEMP% แล้วเปิดด้วยโปรแกรม PDF ในเครื่อง
        try
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GarmeRa_คู่มือ");
            string f = System.IO.Path.Combine(dir, "คู่มือ_A4.pdf");
            // A missing resource stream means the manual is not embedded, so the user is told to
            // use the PDF shipped alongside.
            using (System.IO.Stream s = typeof(Core).Assembly.GetManifestResourceStream("docs/manual_A4.pdf"))
            {
                if (s == null) { Say("ไม่พบคู่มือในตัวติดตั้ง — เปิดไฟล์ คู่มือ_A4.pdf ที่ส่งมาพร้อมตัวติดตั้งแทน"); return; }
                System.IO.Directory.CreateDirectory(dir);
                // The copy is rewritten only when it is missing or its length differs from the
                // resource, so an unchanged copy is reused.
                if (!System.IO.File.Exists(f) || new System.IO.FileInfo(f).Length != s.Length)
                    using (System.IO.FileStream o = System.IO.File.Create(f)) s.CopyTo(o);
            }
            // When OpenHook is set it receives the path instead of the shell launching the file.
            if (OpenHook != null) { OpenHook(f); return; }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(f) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Say("เปิดคู่มือไม่ได้ : " + ex.Message + "\nเปิดไฟล์ คู่มือ_A4.pdf ที่ส่งมาพร้อมตัวติดตั้งแทน (ต้องมีโปรแกรมอ่าน PDF เช่น Edge)");
        }
    }

    /// <summary>เปิดไฟล์คู่มือ ( ตัวติดตั้งแบบแพ็กต้องถอดไฟล์ก่อน )</summary>
    void OpenGuide(string f)
    {
        // A packaged build must extract its files first, or the guide folder may not exist yet.
        if (IsPackaged && !Extract()) return;
        string p = GuidePath(f);
        if (p == null) { Say("ไม่พบไฟล์คู่มือ " + f); return; }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true }); }
        catch (Exception ex) { Say("เปิดคู่มือไม่ได้ : " + ex.Message); }
    }

    /// <summary>
    /// แสดง QR ของลิงก์ พร้อมปุ่มคัดลอกลิงก์.
    /// </summary>
    void ShowQr(string url)
    {
        if (!Core.QrOk(url)) return;
        bool[,] m;
        // If encoding throws, m stays null and the window still opens, showing only the hint and
        // the copy button.
        try { m = QrCode.Encode(url); } catch { Say("ลิงก์ยาวเกินกว่าจะทำ QR — ใช้ปุ่มคัดลอกลิงก์แทน"); m = null; }
        Bitmap bmp; // ภาพ QR ต้อง dispose เองหลังปิดหน้าต่าง
        using (Form f = QrForm(url, m, out bmp)) { f.ShowDialog(this); if (bmp != null) bmp.Dispose(); }
    }

    /// <summary>หน้าต่างรูป QR + คำแนะนำสแกน + ปุ่มคัดลอกลิงก์</summary>
    Form QrForm(string u, bool[,] m, out Bitmap bmp)
    {
        Form f = new Form();
        f.Text = "ส่งเข้ามือถือ"; f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false; f.MinimizeBox = false; f.ShowInTaskbar = false;
        f.StartPosition = FormStartPosition.CenterParent;
        f.BackColor = Card; f.ForeColor = InkColor; f.Font = this.Font;
        // QR modules are drawn at scale 6. With no bitmap, the window uses a default content width
        // of 300.
        bmp = m != null ? QrCode.Render(m, 6) : null;
        // y is the running top edge as each control is stacked below the one before.
        int y = 16, wantW = 300;
        if (bmp != null)
        {
            PictureBox pb = new PictureBox(); pb.Image = bmp; pb.SizeMode = PictureBoxSizeMode.AutoSize;
            pb.Left = 20; pb.Top = y; f.Controls.Add(pb); y += bmp.Height + 8; wantW = bmp.Width;
        }
        Label lb = new Label(); lb.Text = "สแกนด้วยกล้องมือถือ เพื่อเปิด Dashboard";
        lb.AutoSize = true; lb.ForeColor = Muted; lb.BackColor = Card; lb.Left = 20; lb.Top = y; f.Controls.Add(lb);
        Button cp = Btn("คัดลอกลิงก์", true); cp.Width = 150; cp.Left = 20;
        cp.Top = y + lb.PreferredSize.Height + 10;
        cp.Click += delegate
        {
            // Clipboard errors are swallowed, and the button text changes only after a successful
            // copy.
            try { Clipboard.SetText(u); cp.Text = "คัดลอกแล้ว ✔"; }
            catch { }
        };
        f.Controls.Add(cp);
        // The window is 40 px wider than the wider of the QR image and the hint, and ends 16 px
        // below the copy button.
        f.ClientSize = new Size(Math.Max(wantW, lb.PreferredSize.Width) + 40, cp.Bottom + 16);
        return f;
    }

    /// <summary>
    /// Starts only web URLs, trimmed, through the shell; launch errors are ignored.
    /// </summary>
    static void OpenUrl(string u)
    {
        if (!Core.IsWebUrl(u)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.Trim()) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>เก็บลิงก์ชีต Code และสัญลักษณ์ลงค่า ini ทันที</summary>
    void KeepSheet()
    {
        IniValues["sheet_url"] = urlBox.Text.Trim(); IniValues["sheet_code"] = codeBox.Text.Trim();
        // One assignment stores the symbol code for the chosen index in both envSym and the ini
        // values.
        IniValues["symbol"] = envSym = Core.SymCode(symBox.SelectedIndex);
    }

    /// <summary>อ่านค่า ini ใหม่ เติมลิงก์/Code ลงกล่อง คงค่าเดิมที่ไฟล์ไม่มี แล้วทดสอบส่งข้อมูลขึ้นชีต</summary>
    void RefreshSheet()
    {
        // LoadIni replaces IniValues, so a copy is taken first to bring back keys the file lacks.
        Dictionary<string, string> keep = new Dictionary<string, string>(IniValues);
        LoadIni();
        string u = Get("sheet_url"), c = Get("sheet_code");
        // Boxes change only when the file has a non-empty value, so what the user typed survives a
        // blank entry.
        if (!string.IsNullOrEmpty(u)) urlBox.Text = u;
        if (!string.IsNullOrEmpty(c)) codeBox.Text = c;
        // Keys missing from the reloaded file are restored; for example, a symbol kept earlier but
        // absent from the file stays set.
        foreach (KeyValuePair<string, string> kv in keep) if (!IniValues.ContainsKey(kv.Key)) IniValues[kv.Key] = kv.Value;
        Ping();
    }

    /// <summary>
    /// Checks the URL and Code, then sends a timestamped GET to the web app on a background thread,
    /// and on success marks the sheet as tested.
    /// </summary>
    void Ping()
    {
        string u = urlBox.Text.Trim(), code = codeBox.Text.Trim();
        // The URL must be a web URL ending in /exec and the Code must not be empty; each failure
        // stops with its own message and no request is sent.
        if (!Core.IsWebUrl(u) || !Core.EndsWithExec(u)) { pingMsg.ForeColor = BadColor; pingMsg.Text = "✖ ใส่ลิงก์เว็บแอป ( ลงท้าย /exec ) ก่อน แล้วกดทดสอบ"; return; }
        if (code == "") { pingMsg.ForeColor = BadColor; pingMsg.Text = "✖ ใส่ Code ก่อน แล้วกดทดสอบ"; return; }
        pingMsg.ForeColor = Muted; pingMsg.Text = "กำลังทดสอบส่งข้อมูลขึ้นชีต…";
        bPing.Enabled = false;
        // Unix time in seconds, passed into the ping URL.
        long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        string reqUrl = Core.PingUrl(u, code, now);
        new Thread(Safe(delegate()
        {
            string body = null;
            try
            {
                // OR-ing in TLS 1.2 adds it without removing protocols already enabled for the
                // process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(reqUrl);
                r.Method = "GET"; r.Timeout = 15000; r.AllowAutoRedirect = true; r.UserAgent = "GarmeRaSetup";
                using (HttpWebResponse w = (HttpWebResponse)r.GetResponse())
                using (StreamReader rd = new StreamReader(w.GetResponseStream(), Encoding.UTF8))
                    body = rd.ReadToEnd();
            }
            catch (WebException e)
            {
                // An HTTP error still carries a response, so its body is read as well; failures
                // with no response leave body null for PingVerdict.
                HttpWebResponse er = e.Response as HttpWebResponse;
                if (er != null) { try { using (StreamReader rd = new StreamReader(er.GetResponseStream(), Encoding.UTF8)) body = rd.ReadToEnd(); } catch { } er.Close(); }
            }
            catch { }
            string[] v = Core.PingVerdict(body);
            InvokeOnUi(delegate
            {
                // Runs on the UI thread. The sheet counts as tested only if the box still holds
                // the URL that was pinged, so a result for an edited URL is dropped.
                bPing.Enabled = true;
                pingMsg.ForeColor = (v[0] == "good") ? Good : BadColor;
                pingMsg.Text = v[1];
                // ส่งข้อมูลผ่าน = ถือว่าเชื่อมชีตผ่าน
                if (v[0] == "good" && urlBox.Text.Trim() == u) { sheetTested = 1; SheetMsg(); }
            });
        })) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Sets sheetTested to -1 for an empty URL, otherwise GETs the URL in the background and sets 1
    /// or 0 from the status code and final address.
    /// </summary>
    void TestSheet()
    {
        string u = urlBox.Text.Trim();
        if (u == "") { sheetTested = -1; SheetMsg(); return; }
        sheetMsg.Text = "กำลังทดสอบชีต…"; sheetMsg.ForeColor = Muted; sheetLink.Enabled = false;
        new Thread(Safe(delegate()
        {
            // code stays 0 when no HTTP response arrives, and final stays the pasted URL unless a
            // response gives the address reached after redirects.
            int code = 0; string final = u;
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(u);
                r.Method = "GET"; r.Timeout = 10000; r.AllowAutoRedirect = true; r.UserAgent = "GarmeRaSetup";
                using (HttpWebResponse w = (HttpWebResponse)r.GetResponse()) { code = (int)w.StatusCode; final = w.ResponseUri.ToString(); }
            }
            catch (WebException e)
            {
                HttpWebResponse er = e.Response as HttpWebResponse;
                // Error statuses such as 404 keep their code, so SheetTestOk judges them rather
                // than treating them as no response.
                if (er != null) { code = (int)er.StatusCode; er.Close(); }
            }
            catch { }
            // ผ่านเมื่อที่อยู่ปลายทางหรือที่อยู่ที่ผู้ใช้วางเองผ่านเกณฑ์
            bool ok = Core.SheetTestOk(code, final) || Core.SheetTestOk(code, u);
            // The link is re-enabled in every case, but the verdict applies only if the URL box is
            // unchanged.
            InvokeOnUi(delegate { sheetLink.Enabled = true; if (urlBox.Text.Trim() == u) { sheetTested = ok ? 1 : 0; SheetMsg(); } });
        })) { IsBackground = true }.Start();
    }

    /// <summary>แสดงข้อความใต้ช่อง Password ของ Dashboard</summary>
    void DpwSay(Color c, string m) { dpwMsg.ForeColor = c; dpwMsg.Text = m; }

    /// <summary>
    /// ตั้ง Password ของ Dashboard ผ่านเว็บแอป — POST body จาก Core.SetPwBody.
    /// thenNext=true แล้วตั้งได้ → ไปหน้าถัดไป.
    /// </summary>
    void SetDashPw(bool thenNext)
    {
        string pw = dpwBox.Text, u = urlBox.Text.Trim(), code = codeBox.Text.Trim();
        // Checks run in order: the password rule, then the /exec URL, then the Code; the first
        // failure is shown and nothing is sent.
        string bad = Core.PwRuleError(pw);
        if (bad != null) { DpwSay(BadColor, bad); dpwBox.Focus(); return; }
        if (!Core.IsWebUrl(u) || !Core.EndsWithExec(u)) { DpwSay(BadColor, "✖ ใส่ลิงก์เว็บแอป ( ลงท้าย /exec ) ในหน้าแดชบอร์ดก่อน ( กด ย้อนกลับ ) หรือเว้นช่องนี้ว่างแล้วตั้งทีหลังที่ชีต ช่อง G4"); return; }
        if (code == "") { DpwSay(BadColor, "✖ ใส่ Code ในหน้าแดชบอร์ดก่อน ( กด ย้อนกลับ )"); return; }
        // Unix seconds go into the POST body together with the password and Code.
        long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        string body = Core.SetPwBody(pw, now, code);
        Action<string> fin = delegate(string r)
        {
            string[] v = Core.SetPwVerdict(r);
            bool ok = v[0] == "good";
            bSetPw.Enabled = true; bNext.Enabled = true;
            DpwSay(ok ? Good : BadColor, v[1]);
            // Any failure clears pwOkFor, so an earlier success no longer counts.
            if (!ok) pwOkFor = null;
            // pwOkFor is set only if the box still holds the password that was sent, and moving on
            // also needs the password page to be showing and no run in progress.
            if (ok && dpwBox.Text == pw)
            {
                pwOkFor = pw;
                if (thenNext && page == PgPw && !running) Next();
            }
        };
        string res;
        // When Core.PwHttp is set it is called at once on the UI thread, and an exception there
        // counts as a null reply.
        if (Core.PwHttp != null) { res = null; try { res = Core.PwHttp(u, body); } catch { } fin(res); return; }
        DpwSay(Muted, "กำลังตั้ง Password…"); bSetPw.Enabled = false; bNext.Enabled = false;
        new Thread(Safe(delegate()
        {
            string r = null;
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(u);
                rq.Method = "POST"; rq.Timeout = 15000; rq.AllowAutoRedirect = true; rq.UserAgent = "GarmeRaSetup";
                // The body goes as UTF-8 form data, and ContentLength is its byte count, not its
                // character count.
                rq.ContentType = "application/x-www-form-urlencoded";
                byte[] b = Encoding.UTF8.GetBytes(body);
                rq.ContentLength = b.Length;
                using (Stream s = rq.GetRequestStream()) s.Write(b, 0, b.Length);
                using (HttpWebResponse w = (HttpWebResponse)rq.GetResponse())
                using (StreamReader rd = new StreamReader(w.GetResponseStream(), Encoding.UTF8))
                    r = rd.ReadToEnd();
            }
            catch (WebException e)
            {
                HttpWebResponse er = e.Response as HttpWebResponse;
                if (er != null) { try { using (StreamReader rd = new StreamReader(er.GetResponseStream(), Encoding.UTF8)) r = rd.ReadToEnd(); } catch { } er.Close(); }
            }
            catch { }
            // fin touches controls, so it is posted to the UI thread, with null when no reply body
            // could be read.
            InvokeOnUi(delegate { fin(r); });
        })) { IsBackground = true }.Start();
    }
}
