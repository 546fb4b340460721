/*
 * Runs a step-by-step setup wizard. ShowPage shows one page panel at a time and rewrites the
 * header, subtitle and buttons for it. Next checks the current page's inputs and picks the next
 * page. The path ends in DoInstall or RunEaUpdate, which write the choices into IniValues and call
 * SaveIni before switching to page 3 and calling StartInstall. A Gmail check stores lic_gmail,
 * lic_bid and lic_sig, and demo mode needs them. In demo mode DemoLock pins the step checkboxes
 * and the VPS combo through lockVal snapshots. StopInstall and CancelInstall end a run, and
 * CancelInstall can also undo it from the journal file.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

// GarmeRa EA Setup
partial class SetupForm : Form
{
    // wide enough that the longest combo item is never clipped
    private int ComboFit(ComboBox cb, Func<int,string> txt)
    {
        // m holds the widest text width measured so far, in pixels, using the form's Font.
        int m = 0;
        for (int i = 0; i < cb.Items.Count; i++)
        {
            // When txt is given it gets a 1-based position, so the measured labels can differ from
            // the item objects themselves.
            string s = txt != null ? txt(i + 1) : cb.Items[i].ToString();
            m = Math.Max(m, TextRenderer.MeasureText(s, Font).Width);
        }
        // Adds the scroll bar width plus a fixed 24-pixel margin; for example, widest text 180
        // with a 17-pixel scroll bar returns 221.
        return m + SystemInformation.VerticalScrollBarWidth + 24;
    }

    void RunEaUpdate() {
        // Does nothing while an install is running or when PrepareUpdate refuses; otherwise
        // family, sheet and picks are written to disk before the progress page starts the install.
        if (running || !PrepareUpdate()) return;
        IniValues["fam"]=Fam(); KeepSheet(); KeepPicks(); SaveIni();
        ShowPage(3);
        StartInstall();
    }

    void PaintGPill(object s,PaintEventArgs e){
        // Clears to the parent's back colour, or Card when there is no parent, so the corners
        // outside the rounded shape blend in.
        var b=(Button)s; var g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.Clear(b.Parent!=null?b.Parent.BackColor:Card);
        // The diameter comes from the button height, so the two end arcs form full round caps.
        int d=b.Height-1;
        // Two half-circle arcs at the left and right ends; CloseFigure joins them with the
        // straight top and bottom edges.
        using(var gp=new GraphicsPath()){ gp.AddArc(0,0,d,d,90,180); gp.AddArc(b.Width-1-d,0,d,d,270,180); gp.CloseFigure();
          using(Brush br=new SolidBrush(Color.White)) g.FillPath(br,gp); using(Pen pn=new Pen(Color.FromArgb(116,119,117))) g.DrawPath(pn,gp); }
        // The glyph is an 18-pixel square placed 16 pixels from the left and centred vertically
        // (height 40 gives oy 11); rc is inset 2 pixels so the 3.2-pixel stroke stays inside it.
        float G=18,ox=16,oy=(b.Height-G)/2; var rc=new RectangleF(ox+2,oy+2,G-4,G-4);
        using(Pen p=new Pen(Color.FromArgb(234,67,53),3.2f)) g.DrawArc(p,rc,200,120);
        using(Pen p=new Pen(Color.FromArgb(251,188,5),3.2f)) g.DrawArc(p,rc,140,62);
        using(Pen p=new Pen(Color.FromArgb(52,168,83),3.2f)) g.DrawArc(p,rc,40,102);
        // The last arc is drawn with a horizontal bar from the centre to just past the right edge
        // of rc.
        using(Pen p=new Pen(Color.FromArgb(66,133,244),3.2f)){ g.DrawArc(p,rc,-10,52); g.DrawLine(p,rc.Left+rc.Width/2,rc.Top+rc.Height/2,rc.Right+1.5f,rc.Top+rc.Height/2); }
        // Text starts 10 pixels after the glyph (x = 44) and keeps 8 pixels free on the right.
        var tr=new Rectangle((int)(ox+G+10),0,b.Width-(int)(ox+G+10)-8,b.Height);
        TextRenderer.DrawText(g,b.Text,b.Font,tr,b.ForeColor,TextFormatFlags.VerticalCenter);
    }

    void UpdGs() {
        // Copies the two scripts named in Core.UpdFiles in order and stops at the first script
        // that is missing or fails to copy.
        for (int i=0;i<2;i++) {
            string fn = Core.UpdFiles[i]; string t = Core.UpdScript(fn);
            if (t==null) { Say("ไม่พบไฟล์ "+fn+" ในตัวติดตั้ง"); return; }
            // When ClipHook is set it receives the text instead of the system clipboard.
            try { if (ClipHook!=null) ClipHook(t); else Clipboard.SetText(t, TextDataFormat.UnicodeText); }
            catch(Exception ex) { Say("คัดลอกไม่สำเร็จ: "+ex.Message); return; }
            // After each successful copy, the step text for that index is passed to Say.
            Say(Core.UpdGsStep(i));
        }
    }

    void CopyScript(string fn, Button b) {
        string t = Core.UpdScript(fn);
        if (t==null) { Say("ไม่พบไฟล์ "+fn+" ในตัวติดตั้ง"); return; }
        try { if (ClipHook!=null) ClipHook(t); else Clipboard.SetText(t, TextDataFormat.UnicodeText); }
        catch(Exception ex) { Say("คัดลอกไม่สำเร็จ: "+ex.Message); return; }
        // The label is rebuilt from UpdBtnText each time, so repeated clicks never stack tick
        // marks.
        b.Text = Core.UpdBtnText(fn) + " ✔";
    }

    void ShowPage(int n) {
        page = n;
        // Exactly one page panel is visible afterwards; n must index both eight-entry title arrays
        // below.
        for (int i=0;i<pages.Length;i++) pages[i].Visible = (i==n);
        string[] ht = { "รหัสใช้งาน", "ตั้งค่า EA", "ตั้งค่า Dashboard", "กำลังติดตั้ง", "เสร็จสิ้น", "ตั้งค่า Dashboard Password", "บัญชีเทรด", "Telegram Dashboard" };
        // The page 1 subtitle depends on the demo checkbox and the page 3 subtitle on the update
        // checkbox, so both are worked out again on every call.
        string[] hs = { "ใส่รหัสที่ได้รับจาก GarmeRa",
            (demoChk!=null && demoChk.Checked) ? "ทดลองระบบ Dashboard บน MT5 4 ตัว" : "เลือกเครื่อง VPS และตระกูล EA",
            "เชื่อม EA กับแดชบอร์ด", Core.RunNote(cUpd!=null && cUpd.Checked), "ดูผลการติดตั้งด้านล่าง", "ต้องตั้ง Password ก่อนติดตั้ง",
            "เลือกโบรกเกอร์ + ตรวจเลขพอร์ต + ดึงเลขพอร์ต + รหัส",
            "แจ้งเตือนผลเทรดเข้า Telegram ( ไม่บังคับ )" };
        hTitle.Text = ht[n]; hSub.Text = hs[n];
        bBack.Visible = n>=1; bBack.Enabled=!running;
        // Next is hidden on the progress page and says install on PgPw and PgTg, because Next
        // calls DoInstall from those pages.
        bNext.Visible = n!=3; bNext.Text = n==PgPw||n==PgTg ? "ติดตั้ง" : (n==4 ? "เสร็จ" : "ถัดไป >");
        if (n==4 && bDoneDash!=null) bDoneDash.Text = DashMode() ? "เปิดหน้า Dashboard" : "เปิด Telegram";
        bCancel.Visible = n!=4;
        // Stop is shown only on page 3 while an install is running.
        if (bStop!=null) { bStop.Visible = (n==3 && running); bStop.Enabled = true; }
        bUninst.Visible = false; bUninst.Enabled=!running;
        if (bUninst.Parent!=null) bUninst.Parent.PerformLayout();
        if (side!=null) side.Invalidate();
        // Section numbers move up by one in dash mode: 6.1, 7.1 and 7.2 instead of 5.1, 6.1 and
        // 6.2.
        if (installHeader!=null && resultHeader!=null && resultSubHeader!=null) { int installNo = DashMode()?6:5; installHeader.Text = installNo+".1 รอติดตั้งจนครบทุกขั้น"; resultHeader.Text = (installNo+1)+".1 อ่านผลสรุป"; resultSubHeader.Text = (installNo+1)+".2 เลือกเปิดได้เลย"; }
        if (glb!=null) glb.Visible = (n==0);
        if (swBox!=null) swBox.Visible = (n==1);
        if (n==1) EaFlow();
        if (bGuide!=null) { bGuide.Text="คู่มือ "+GuideRange(); bGuide.Visible=true; if(bGuide.Parent!=null) bGuide.Parent.PerformLayout(); }
        if (n==0) LoginCard();
        if (n==1) CountFams();
        if (bUpdEa!=null) bUpdEa.Visible = false;
        // DemoLock also calls EaFlow, so page 1 runs EaFlow twice on each visit.
        if (n==1) DemoLock();
        FitScrollWidth();
    }

    void Next() {
        // Page order is 0, PgAcc, 1, then either 2, PgPw and install in dash mode, or PgTg and
        // install otherwise.
        if (page==0) {
            // CheckKey returns "OK" or "EXPIRED"; any other result is shown as an invalid key.
            string kr = Core.CheckKey(keyBox.Text, DateTime.Today);
            if (kr!="OK") {
                keyMsg.ForeColor=BadColor;
                keyMsg.Text = kr=="EXPIRED" ? "รหัสหมดอายุแล้ว ติดต่อ GarmeRa เพื่อต่ออายุ" : "คีย์รหัสไม่ถูกต้อง";
                keyBox.Focus(); return;
            }
            keyMsg.Text="";
            // The key is stored trimmed and upper-cased; in TestMode nothing is written to disk.
            IniValues["key"]=keyBox.Text.Trim().ToUpperInvariant();
            if (!TestMode) SaveIni();
            // With false, an empty Gmail passes unless demo is ticked.
            if (!CheckGmail(false)) return;
            IniValues["demo"] = demoChk.Checked ? "1" : "0";
            if (!TestMode) SaveIni();
            ShowPage(PgAcc); return;
        } else if (page==PgAcc) { ShowPage(1); return;
        } else if (page==1) {
            // Demo needs a saved licence proof; without one the user is sent back to page 0 with
            // the Gmail box focused.
            if (demoChk.Checked && !Core.LicSaved(Get("lic_bid"),Get("lic_sig"))) { ShowPage(0); gmailMsg.ForeColor=BadColor; gmailMsg.Text="ทดลองเดโม ต้องใส่ Gmail ที่ปลดล็อกแล้ว"; gmailBox.Focus(); return; }
            // The EA update path skips every other check on this page.
            if (cEaUpd!=null && cEaUpd.Checked) { RunEaUpdate(); return; }
            if (cEa.Checked && Fam()=="") { Say("เลือกตระกูล EA อย่างน้อย 1 ตระกูล (ตอนนี้เปิดใช้ได้: B)"); return; }
            bool any = cMt5.Checked || cEa.Checked || cRst.Checked;
            // PreInstall checks the password and account count whenever a step is ticked or
            // uninstall is not; an error sends the user back to the accounts page.
            if (any || !cUninst.Checked) { string err = Core.PreInstall(cMt5.Checked, cEa.Checked, cRst.Checked, pwBox.Text, accounts.Count); pwMsg.Text = err??""; if (err!=null) { ShowPage(PgAcc); pwBox.Focus(); return; } }
            if (!any && !cUninst.Checked) { MessageBox.Show("เลือกอย่างน้อย 1 ขั้น",Text,MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
            // Uninstall runs right here; the wizard stays on page 1 if it returns null or no other
            // step is ticked.
            if (cUninst.Checked) { if (DoUninstall(BasePath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MetaQuotes\\Terminal"))==null || !any) return; }
            ShowPage(DashMode() ? 2 : PgTg); return;
        } else if (page==PgTg) {
            string tgt=tgToken.Text.Trim(), tgc=tgChat.Text.Trim();
            // Token and chat must both be filled or both be empty, checked by comparing their
            // emptiness.
            if ((tgt=="")!=(tgc=="")) { tgMsg.ForeColor=BadColor; tgMsg.Text="ใส่ให้ครบทั้ง Bot Token และ Chat ID หรือเว้นว่างทั้งคู่"; return; }
            // Only the token is format-checked here; the chat ID is not.
            if (tgt!="" && !Core.TgTokenOk(tgt)) { tgMsg.ForeColor=BadColor; tgMsg.Text="✖ Bot Token หรือ Chat ID ไม่ถูกต้อง"; tgToken.Focus(); return; }
            DoInstall(); return;
        } else if (page==2) {
            string dg = Core.DashGate(cEa.Checked, urlBox.Text, codeBox.Text);
            if (dg != null) {
                sheetMsg.Text = dg; sheetMsg.ForeColor = BadColor;
                // Picks the box to focus by comparing with DashGate's exact URL message, so that
                // text must match Core's wording.
                bool badUrl = urlBox.Text.Trim()=="" || dg=="ต้องใส่ลิงก์ที่ขึ้นต้น https://script.google.com/macros/s/ และลงท้าย /exec (กด Deploy > New deployment > Web app แล้วก๊อปลิงก์)";
                (badUrl ? urlBox : codeBox).Focus(); return;
            }
            ShowPage(PgPw); return;
        } else if (page==PgPw) {
            string pw = dpwBox.Text;
            if (pw=="") { dpwMsg.ForeColor=BadColor; dpwMsg.Text="ต้องตั้ง Password ก่อนติดตั้ง"; dpwBox.Focus(); return; }
            // pwOkFor holds the last accepted password; a different one calls SetDashPw(true) and
            // does not install on this click.
            if (pw!=pwOkFor) { SetDashPw(true); return; }
            DoInstall(); return;
        } else if (page==3 && !running) { if (ConfirmRun()) StartInstall();
        } else if (page==4) { Close(); }
    }

    void DoInstall() {
        if (!ConfirmRun()) return;
        // When ports must be saved and SavePassword fails, the user goes back to the accounts page
        // and the ini file is not saved.
        if (Core.SavesPorts(cMt5.Checked, pwBox.Text) && !SavePassword()) { ShowPage(PgAcc); return; }
        // The VPS number is stored 1-based.
        IniValues["vps"]=(vpsBox.SelectedIndex+1).ToString(); IniValues["fam"]=Fam();
        KeepSheet(); KeepPicks();
        // Telegram settings are written only outside dash mode; otherwise the stored values stay
        // as they were.
        if (!DashMode()) {
            IniValues["tg_token"]=tgToken.Text.Trim(); IniValues["tg_chat"]=tgChat.Text.Trim();
        }
        SaveIni();
        ShowPage(3); StartInstall();
    }

    void GmailLogin() {   // every click opens a Gmail prompt
        if (running) return;
        string typed = AskGmail(gmailBox.Text.Trim());
        // A null result means the prompt was cancelled, and the box keeps its old text.
        if (typed==null) return;
        gmailBox.Text = typed.Trim();
        CheckGmail(true); LoginCard();
    }

    // Gmail prompt as a dialog centred on the main window, without a taskbar item
    string AskGmail(string cur) {
        // When askGmail is set it replaces the dialog completely.
        if (askGmail!=null) return askGmail(cur);
        using (Form f=GmailForm(cur)) {
            Point p=PointToScreen(Point.Empty);
            f.StartPosition=FormStartPosition.Manual;
            // Centres the dialog over the client area in screen coordinates.
            f.Location=new Point(p.X+(ClientSize.Width-f.Width)/2, p.Y+(ClientSize.Height-f.Height)/2);
            // Reads the box by the name "gmailIn" that GmailForm gives it; if that name changes,
            // Find returns an empty array and [0] throws.
            return f.ShowDialog(this)==DialogResult.OK ? f.Controls.Find("gmailIn",true)[0].Text : null;
        }
    }

    internal Form GmailForm(string cur) {
        Form f=new Form(); f.Text="ล็อกอินด้วย Gmail";
        f.FormBorderStyle=FormBorderStyle.FixedDialog; f.MaximizeBox=false; f.MinimizeBox=false; f.ShowInTaskbar=false;
        f.BackColor=Card; f.ForeColor=InkColor; f.Font=Font;
        Label l=new Label(); l.AutoSize=true; l.Left=20; l.Top=18; l.Text="ใส่ Gmail ที่ลงทะเบียนกับเว็บ GarmeRa";
        l.Font=StyleKit.Bold; l.ForeColor=InkColor; l.BackColor=Card; f.Controls.Add(l);
        TextBox tb=new TextBox(); tb.Name="gmailIn"; tb.Left=20; tb.Top=l.Bottom+10; tb.Width=320; tb.Text=cur??"";
        tb.BackColor=Field; tb.ForeColor=InkColor; tb.BorderStyle=BorderStyle.FixedSingle; f.Controls.Add(tb);
        Button ok=new Button(); ok.Text="OK"; ok.DialogResult=DialogResult.OK;
        ok.FlatStyle=FlatStyle.Flat; ok.BackColor=Yellow; ok.ForeColor=Background; ok.Font=StyleKit.Bold;
        ok.Size=new Size(96,34); ok.UseVisualStyleBackColor=false;
        ok.FlatAppearance.BorderSize=0; ok.FlatAppearance.MouseOverBackColor=YellowHi; f.Controls.Add(ok);
        // Width is the wider of the label and the box plus 20; with the box ending at 340 the
        // width is 360 and OK sits at left 244.
        int dw = Math.Max(tb.Right,l.Right)+20;
        ok.Left=dw-20-ok.Width; ok.Top=tb.Bottom+14; f.AcceptButton=ok;
        f.ClientSize=new Size(dw, ok.Bottom+18);
        // KeyPreview lets Escape close the dialog as Cancel even while the text box has focus.
        f.KeyPreview=true; f.KeyDown+=delegate(object s2,KeyEventArgs kx){
            if (kx.KeyCode==Keys.Escape) { f.DialogResult=DialogResult.Cancel; f.Close(); } };
        return f;
    }

    bool Licensed() {
        // Needs both a saved Gmail and a saved proof that Core.LicSaved accepts.
        return !string.IsNullOrEmpty(Get("lic_gmail")) && Core.LicSaved(Get("lic_bid"),Get("lic_sig"));
    }
    void SetDemo(bool d) {
        if (running) return;
        // Refusing demo also resets the checkbox, the ini value, the lock state and the tabs, so
        // the UI does not stay half-switched.
        if (d && !Licensed()) {   // demo needs an unlocked Gmail
            demoChk.Checked=false; IniValues["demo"]="0"; DemoLock(); TabSync();
            if (modeHint!=null) { modeHint.ForeColor=BadColor; modeHint.Text="ทดลองเดโม ต้องล็อกอิน Gmail ที่ปลดล็อกแล้วก่อน ( หน้า 1 ข้อ 1.2 )"; }
            return;
        }
        if (modeHint!=null) modeHint.ForeColor=Muted;
        demoChk.Checked=d; IniValues["demo"]= d?"1":"0";
        if (!TestMode) SaveIni();
        DemoLock(); TabSync();
    }
    void TabSync() {
        if (tabDemo==null || tabReal==null) return;
        bool demo=demoChk.Checked;
        foreach (Button b in new Button[]{tabDemo,tabReal}) {
            // The active tab is the one whose kind matches the demo checkbox; it gets the yellow
            // colours and the other gets Card.
            bool isD=(b==tabDemo), on=(isD==demo);
            b.BackColor=on?Yellow:Card; b.ForeColor=on?Background:InkColor; b.FlatAppearance.BorderSize=0;
            b.FlatAppearance.MouseOverBackColor=on?YellowHi:Line;
        }
        if (modeLbl!=null) {
            modeLbl.Text = demo ? "ติดตั้งเฉพาะบัญชีเดโม" : "ติดตั้งเฉพาะบัญชีจริง";
            modeHint.Text = demo ? "ถ้าจะติดตั้งบัญชีจริง กดแท็บ ตั้งค่าบัญชีจริง ด้านบนก่อนกด ถัดไป" : "ถ้าจะติดตั้งบัญชีเดโม กดแท็บ ตั้งค่าเดโม ด้านบนก่อนกด ถัดไป";
        }
    }

    void CheckPortUi() {
        string p=portBox.Text.Trim();
        // This is a format check only: 5 to 12 digits, so "1234" fails and "12345678" passes; no
        // online check is made.
        if (!Regex.IsMatch(p, @"^\d{5,12}$")) {
            portMsg.ForeColor=BadColor; portMsg.Text="✖ ไม่ผ่าน — เลขพอร์ตต้องเป็นตัวเลข 5-12 หลัก"; return;
        }
        portMsg.ForeColor=Muted; portMsg.Text="ยังตรวจออนไลน์ไม่ได้ — ข้ามไปขั้นที่ 2.4 ได้";
    }

    void TgChatUi() {
        string t=tgToken.Text.Trim();
        // The token's format is checked before any network call.
        if (!Core.TgTokenOk(t)) { tgMsg.ForeColor=BadColor; tgMsg.Text="✖ Bot Token หรือ Chat ID ไม่ถูกต้อง"; return; }
        Cursor=Cursors.WaitCursor; string id;
        // The finally block restores the cursor even if the fetch throws.
        try { id=Core.TgFetchChat(t); } finally { Cursor=Cursors.Default; }
        // A null ID means no message to the bot has been found yet.
        if (id==null) { tgMsg.ForeColor=BadColor; tgMsg.Text="ยังไม่พบข้อความ — ส่งข้อความหาบอทของคุณก่อน แล้วกดอีกครั้ง"; return; }
        tgChat.Text=id; tgMsg.ForeColor=Good; tgMsg.Text="✔ ได้ Chat ID แล้ว";
    }
    void TgTestUi() {
        Cursor=Cursors.WaitCursor; bool ok;
        // Sends a fixed test message and reports only success or failure.
        try { ok=Core.TgSend(tgToken.Text, tgChat.Text, "GarmeRa : ทดสอบส่งข้อความ ✔"); } finally { Cursor=Cursors.Default; }
        tgMsg.ForeColor=ok?Good:BadColor;
        tgMsg.Text = ok ? "✔ ส่งเข้า Telegram สำเร็จ" : "✖ Bot Token หรือ Chat ID ไม่ถูกต้อง";
    }

    // okClick = true only from the OK button ( empty then == cancel, not an error )
    bool CheckGmail(bool okClick) {
        // Starts in the error colour; the success paths change it.
        gmailMsg.ForeColor=BadColor;
        string email=gmailBox.Text.Trim();
        if (email=="") {
            if (!okClick && !demoChk.Checked) { gmailMsg.Text=""; return true; }   // nothing to verify
            gmailMsg.Text= demoChk.Checked? "ทดลองเดโม ต้องใส่ Gmail ที่ปลดล็อกแล้ว" : "ใส่ Gmail ก่อนกดตรวจสอบ ( ติดตั้งจริงเว้นว่างได้ )";
            gmailBox.Focus(); return false;
        }
        // GmailOk returns the normalised address, or null when the address is rejected.
        string em=Core.GmailOk(email);
        if (em==null) { gmailMsg.Text="เมลไม่ถูกต้อง"; gmailBox.Focus(); return false; }
        // same Gmail, device already registered
        bool again = em==Get("lic_gmail") && Core.LicSaved(Get("lic_bid"),Get("lic_sig"));
        gmailMsg.Text="กำลังตรวจสอบ Gmail…"; gmailMsg.ForeColor=Muted;
        // Disabling Next and the Gmail button blocks re-entry; DoEvents paints the status text
        // before the blocking call.
        bNext.Enabled=false; gmailBtn.Enabled=false; Cursor=Cursors.WaitCursor; Application.DoEvents();
        // r holds the status in [0], the proof parts in [1] and [2], and the message in [3]; the
        // buttons and cursor come back in finally.
        string[] r; try { r=Core.LicRegister(em,"1.0.13.1"); } finally { bNext.Enabled=true; gmailBtn.Enabled=true; Cursor=Cursors.Default; }
        // service down/slow : a device already registered with a saved proof still unlocks
        if (r[0]=="NET" && again) { gmailMsg.Text="✔ Gmail นี้ลงทะเบียนเครื่องนี้แล้ว ( ตรวจออนไลน์ไม่ได้ ใช้ที่บันทึกไว้ )"; gmailMsg.ForeColor=Good; return true; }
        if (r[0]!="OK") {
            // Any status other than NET removes the saved licence, so a rejection revokes an
            // earlier unlock; NET with no saved proof keeps the data but still fails.
            if (r[0]!="NET") { IniValues.Remove("lic_gmail"); IniValues.Remove("lic_bid"); IniValues.Remove("lic_sig"); if (!TestMode) SaveIni(); }
            gmailMsg.Text=r[3]; gmailMsg.ForeColor=BadColor; return false;
        }
        // Success stores the normalised address together with the returned proof.
        IniValues["lic_gmail"]=em; IniValues["lic_bid"]=r[1]; IniValues["lic_sig"]=r[2]; if (!TestMode) SaveIni();
        gmailMsg.Text=r[3]; gmailMsg.ForeColor=Good;
        return true;
    }

    void CheckKeyUi() {
        string kr = Core.CheckKey(keyBox.Text, DateTime.Today);
        // Shows the key result in place without changing page.
        if (kr=="OK") { keyMsg.ForeColor=Good; keyMsg.Text=Core.KeyOkText(keyBox.Text, DateTime.Today); return; }
        keyMsg.ForeColor=BadColor;
        keyMsg.Text = kr=="EXPIRED" ? "รหัสหมดอายุแล้ว ติดต่อ GarmeRa เพื่อต่ออายุ" : "คีย์รหัสไม่ถูกต้อง";
    }
    /// <summary>
    /// These are the controls that demo mode pins to their current values.
    /// </summary>
    Control[] LockCtl() { return new Control[]{ vpsBox, cUpd, cMt5, cEa, cRst, cUninst }; }
    void DemoLock() {
        bool on = demoChk!=null && demoChk.Checked;
        bool freshOn = on && !lastDemo;   // set the slate once, on entering Demo mode
        // The symbol box goes back to its first item only when switching into demo.
        if (freshOn && symBox!=null) symBox.SelectedIndex=0;
        lastDemo = on;
        // Kept false while this method changes boxes itself, so the restore handlers do not undo
        // those changes; set to on at the end.
        demoLocked = false;
        if (on) {       // no update in demo: clears the checkbox
            // Demo uses StepDefaults(false) for the steps, and update is always cleared.
            cUpd.Checked=false; bool[] d=Core.StepDefaults(false); cMt5.Checked=d[0]; cEa.Checked=d[1]; cRst.Checked=d[2]; cUninst.Checked=d[3];
            if (freshOn) cntBox.SelectedIndex=10;  // only on the switch into demo
            bUpdEa.Visible=false;
        }
        foreach (Control c in LockCtl()) {
            c.Enabled=true;   // never greyed — click re-checks instead
            CheckBox b=c as CheckBox; ComboBox z=c as ComboBox;
            // With AutoCheck off, clicks cannot toggle the box; lockVal stores the tick as 1 or 0
            // (or the combo index) that the handlers restore.
            if (b!=null) { b.AutoCheck=!on; b.ForeColor=on?Locked:InkColor; b.Cursor=on?Cursors.Default:Cursors.Hand; lockVal[c]=b.Checked?1:0; }
            if (z!=null) { lockVal[c]=z.SelectedIndex; }
            // lockHooked makes sure the handlers are attached only once over repeated calls; cc
            // captures each loop's own control for its delegate.
            if (!lockHooked) { Control cc=c;
                // belt and braces: restore any tick the AutoCheck toggle managed to flip
                if (b!=null) b.CheckedChanged+=delegate{ int v; if(demoLocked&&lockVal.TryGetValue(cc,out v)){ if((((CheckBox)cc).Checked?1:0)!=v) ((CheckBox)cc).Checked=(v==1); } };
                if (z!=null) z.SelectedIndexChanged+=delegate{ int v; if(demoLocked&&lockVal.TryGetValue(cc,out v)&&((ComboBox)cc).SelectedIndex!=v) ((ComboBox)cc).SelectedIndex=v; }; }
        }
        lockHooked=true; demoLocked=on;
        // Family checkboxes are hidden in demo and the demoLock panel is shown instead.
        foreach (CheckBox f in famChk) f.Visible = !on;
        demoLock.Visible = on;
        EaFlow();
    }

    void Preselect(bool found) {
        // found ticks update and chooses StepDefaults(found) for the four steps.
        cUpd.Checked = found;
        bool[] d = Core.StepDefaults(found);
        cMt5.Checked=d[0]; cEa.Checked=d[1]; cRst.Checked=d[2]; cUninst.Checked=d[3];
        // If no family is ticked, the first family in famKeys order that Core.FamEnabled allows
        // gets ticked.
        if (Fam()=="") for (int i=0;i<famChk.Length;i++) if (Core.FamEnabled(famKeys[i])) { famChk[i].Checked=true; break; }
    }

    /// <summary>
    /// Starts at 1 and adds one for each of the ten boxes that is ticked or not created; three
    /// ticked boxes of ten give 4.
    /// </summary>
    int MtCount() { int n=1; for (int i=0;i<10;i++) if (mtBox[i]==null || mtBox[i].Checked) n++; return n; }

    bool ConfirmRun() {
        // If Plan throws, an empty plan is used so the confirmation still appears.
        List<string[]> pl; try { pl = Plan(); } catch { pl = new List<string[]>(); }
        string mw = Core.Mt5OpenNote(RunningMt5());
        // The note about running MT5 from Mt5OpenNote is appended only when it is not null.
        return Ask(Core.ConfirmText(vpsBox.SelectedIndex+1, MtCount(), Fam(), pl) + (mw!=null ? "\n\n"+mw : ""));
    }

    // account folders under BasePath whose terminal64.exe is running now
    string[] RunningMt5() {
        // RunningMt5Ov, when set, replaces the process scan; TestMode returns an empty list.
        if (RunningMt5Ov!=null) return RunningMt5Ov();
        if (TestMode) return new string[0];
        List<string> r = new List<string>();
        // The inner catch skips any process whose main module cannot be read; finally disposes
        // every process.
        try { foreach (Process p in Process.GetProcessesByName("terminal64")) { try { try {
            string fn = p.MainModule.FileName;
            if (!fn.StartsWith(BasePath, StringComparison.OrdinalIgnoreCase)) continue;
            // The first path part after BasePath is the account folder; with BasePath C:\MT\ and
            // C:\MT\Acc1\terminal64.exe the result is Acc1.
            string acc = fn.Substring(BasePath.Length).Split('\\')[0].Trim();
            if (acc!="" && !r.Contains(acc)) r.Add(acc); } catch { } } finally { p.Dispose(); } } }
        catch { }
        r.Sort();   // deterministic order, not the
        return r.ToArray();   // process-list order
    }

    void StopInstall() {
        // signal the worker + kill its step — then bail NOW, never sleep or wait here
        running=false; runGen++;
        // cur is copied into a local once, so the null check and the kill use the same process.
        Process sp=cur; if(sp!=null){ try{ if(!sp.HasExited)Core.KillTree(sp.Id);}catch{} }
        Core.ProcJob sj=job; if(sj!=null) sj.Kill();   // the step + everything it spawned
        if (stepLbl!=null) stepLbl.Text="หยุดแล้ว — กดติดตั้งใหม่ได้";
        try { if (logBox!=null) LogLine("หยุดแล้ว — กดติดตั้งใหม่ได้"); } catch{}
        if (bStop!=null) bStop.Visible=false;
        // On the progress page, Next comes back labelled for a reinstall.
        if (page==3) { bNext.Visible=true; bNext.Text="ติดตั้งใหม่"; bNext.Enabled=true; }
        bBack.Enabled=true; if (bUninst!=null) bUninst.Enabled=true;   // nothing is writing now
    }

    // Yes = stop + roll back only what this run changed ( the journal ).
    // true when the caller may PROCEED; false = active install NOT stopped — caller must stay put.
    bool CancelInstall() {
        if (!running) { StopInstall(); return true; }   // nothing running : no undo of any kind
        if(!Ask("ต้องการยกเลิกการติดตั้งใช่ไหม\n\nYes = หยุดทันที + ลบเฉพาะของที่ติดตั้งไปรอบนี้ (ไฟล์เดิมในเครื่องคืนค่าเดิม ไม่แตะ MT5 ตัวอื่น)\nNo = ติดตั้งต่อ")){ return false; }
        // Keeps a reference to the current step so the wait below still has it after StopInstall.
        Process sp=cur; StopInstall();
        try { if(sp!=null) sp.WaitForExit(5000); } catch {}   // never let a frozen step keep the form locked
        // Rollback happens only when a journal path is set and the file exists; otherwise stopping
        // is all that happens.
        if (!string.IsNullOrEmpty(journal) && File.Exists(journal)) {
            if (stepLbl!=null) stepLbl.Text="กำลังลบข้อมูลที่ติดตั้งไป...";
            // DoEvents paints the status label before the blocking rollback.
            Application.DoEvents();
            // termRootOv, when set, replaces the terminal data root under AppData.
            string root = termRootOv ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MetaQuotes\\Terminal");
            Cursor=Cursors.WaitCursor;
            // The log callback swallows logging errors so the rollback keeps going.
            try { Core.Rollback(journal, root, m=>{ try { if(logBox!=null) LogLine(m); } catch{} }); }
            finally { Cursor=Cursors.Default; }
            if (stepLbl!=null) stepLbl.Text="ยกเลิกเรียบร้อย — กดติดตั้งใหม่ได้";
        }
        return true;
    }

    void MtLabels() {
        // VPS b (1-based) owns MT5 numbers (b-1)*10+1 to b*10; for b = 3 that is 21 to 30 with the
        // label "03".
        int b = vpsBox.SelectedIndex+1;
        if (cntBox!=null) cntBox.Invalidate();
        if (mtLbl!=null) mtLbl.Text = string.Format("เลือก MT5 ({0:D2} = Client ติดตั้งเสมอ · {1}-{2} = Master)",b,(b-1)*10+1,b*10);
        for (int i=0;i<10;i++) if (mtBox[i]!=null) mtBox[i].Text = ((b-1)*10+i+1).ToString();
    }

    string CountText(int n) {
        int start = vpsBox.SelectedIndex*10+1;
        // 2-digit VPS number
        string two = string.Format("{0:D2}", vpsBox.SelectedIndex+1);
        // n includes the VPS's own port, so n-1 MT5 numbers are listed; VPS index 2 with n = 4
        // gives "4   (03 + MT5 21-23)", and n = 2 gives just 21.
        if (n>1) return n + "   (" + two + " + MT5 " + (n==2 ? start.ToString() : start+"-"+(start+n-2)) + ")";
        return "1   ( พอร์ตบน " + two + " อย่างเดียว )";
    }
}
