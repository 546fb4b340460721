/*
 * Builds every page of the setup form in one pass: welcome with key check and email login, install
 * options, trading account, Telegram, Sheet, install progress, results and dashboard password.
 * Each page is laid out by a running y cursor that moves below each control as it is placed, and
 * most controls are kept in form fields that other form methods read later. Start values come from
 * saved settings through Get. One CardLayoutContext is shared by small handler objects for layout,
 * step toggles, checkbox resets, script copying and painting, so they all reach the same controls.
 * Fields must be filled before the flow and sync methods that use them (FamLayout, MtLabels,
 * EaFlow, AccFlow, TabSync, SheetMsg) are called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
partial class SetupForm : Form {
  /// <summary>
  /// Must run after pages, mtBox, bCopy and swBox exist, because it indexes and adds into them
  /// without creating them.
  /// </summary>
  void BuildPages(){
    // The context collects controls that are assigned below (card, StepChecks, UpgradeTitle,
    // UpgradeExplain). Every helper handler receives this one instance.
    var ctx=new CardLayoutContext();
    ctx.Setup=this;
    // a is the pixel height of one line of mixed Thai and Latin text in the form font. It serves
    // as the base unit for row heights, item heights and gaps on the later pages.
    int a=TextRenderer.MeasureText("ทดสอบ Ag",Font).Height;
  // --- หน้า 1: ยินดีต้อนรับ + คีย์ใช้งาน ---
    Font fL=UiFonts.Body(9.5f,FontStyle.Bold);
    var pWel=pages[0];
    var wel=CreateLabel(pWel,
      "ยินดีต้อนรับสู่ตัวติดตั้ง LazyTrader VPS\n\nโปรแกรมนี้จะติดตั้ง MT5 ตั้งค่าพอร์ต ใส่ EA และตั้งรีสตาร์ททุกเสาร์ ให้ครบในครั้งเดียว ไม่ต้องใช้สิทธิ์แอดมิน",
      PX,14,PW);
    int y=wel.Bottom+16;
    var hL1=new HLabel("1.1 รหัสใช้งาน ( Key )"); hL1.Left=PX; hL1.Top=y; pWel.Controls.Add(hL1);
    y=hL1.Bottom+8;
    keyBox=new TextBox{Left=PX,Top=y,Width=320,CharacterCasing=CharacterCasing.Upper};
    // The key is chosen in this order: a key file found in KeyDirOv (or the executable's folder
    // when KeyDirOv is null), then the saved "key" setting, then an empty string.
    keyBox.Text=Core.FindKeyFile(KeyDirOv??Path.GetDirectoryName(Application.ExecutablePath))??Get("key")??"";
    keyBox.BackColor=Field;keyBox.ForeColor=InkColor;keyBox.BorderStyle=BorderStyle.FixedSingle;keyBox.Font=UiFonts.Body(11,FontStyle.Regular);
    pWel.Controls.Add(keyBox);
    keyBtn=Btn("ตรวจสอบคีย์",false);
    // Centres the button on the text box vertically. For example, with a box 27 px high and a
    // button 33 px high, the button Top is keyBox.Top-3.
    keyBtn.Location=new Point(keyBox.Right+8,keyBox.Top+(keyBox.Height-keyBtn.Height)/2);
    keyBtn.Click+=delegate{CheckKeyUi();};
    pWel.Controls.Add(keyBtn);
    y=Math.Max(keyBox.Bottom,keyBtn.Bottom);
    // Tall enough for two lines of the bold message font plus 2 px, and never less than 46 px, so
    // that a two-line result does not clip.
    keyMsg=new Label{Left=PX,Top=y+10,Width=PW,Height=Math.Max(46,2*TextRenderer.MeasureText("ทดสอบ Ag",fL).Height+2),AutoSize=false,ForeColor=BadColor,Font=fL};
    pWel.Controls.Add(keyMsg);
    y=keyMsg.Bottom;
    // --- 1.2 Gmail login ---
    y+=16;
    gmailHeading=new HLabel("1.2 เข้าสู่ระบบด้วย Gmail ที่ลงทะเบียนกับเว็บ LazyTrader"); gmailHeading.Left=PX; gmailHeading.Top=y; pWel.Controls.Add(gmailHeading);
    y=gmailHeading.Bottom+8;
    gmailBox=new TextBox{Left=PX,Top=y,Width=320}; gmailBox.Text=Get("lic_gmail")??"";
    gmailBox.Visible=false;  // ช่องพิมพ์ซ่อนไว้ — กรอกผ่านปุ่ม "ล็อกอินด้วย Gmail" แทน
    pWel.Controls.Add(gmailBox);
    gmailBtn=new Button{Text="ล็อกอินด้วย Gmail",FlatStyle=FlatStyle.Flat,BackColor=Color.White,
      ForeColor=Color.FromArgb(31,31,31),Font=fL,Cursor=Cursors.Hand,UseVisualStyleBackColor=false};
    gmailBtn.FlatAppearance.BorderSize=0; gmailBtn.FlatAppearance.MouseOverBackColor=Color.White; gmailBtn.FlatAppearance.MouseDownBackColor=Color.White;
    Size szG=TextRenderer.MeasureText(gmailBtn.Text,fL);
    // The width is the measured text plus 62 px in total (16+18+10+18), which leaves room for the
    // drawn logo and the rounded edges painted by PaintGPill.
    gmailBtn.Size=new Size(szG.Width+16+18+10+18,szG.Height+16);   // โลโก้ G + pill สีขาว
    // Centres the button horizontally under the section heading, not under the page column.
    gmailBtn.Location=new Point(gmailHeading.Left+(gmailHeading.Width-gmailBtn.Width)/2,y);
    gmailBtn.Paint+=PaintGPill;
    gmailBtn.Click+=delegate{GmailLogin();};
    pWel.Controls.Add(gmailBtn);
    y=gmailBtn.Bottom+6;
    var hint=CreateLabel(pWel,"กดแล้วใส่ Gmail ที่ลงทะเบียนหน้าเว็บไซต์ หรือที่ใช้ปลดล็อก",PX,y+14,PW); hint.ForeColor=Muted;
    y=hint.Bottom;
    ctx.card=new RBox{Left=PX,Top=y+14,Width=PW,Border=StyleKit.CardLine,Radius=4};
    loginLbl=new Label{AutoSize=true,Left=12,Font=UiFonts.Body(9,FontStyle.Bold),ForeColor=InkColor,BackColor=Card};
    chgBtn=Btn("เปลี่ยนบัญชี",false); StyleKit.StyleLink(chgBtn);
    chgBtn.Click+=delegate{GmailLogin();};
    ctx.card.Controls.Add(loginLbl); ctx.card.Controls.Add(chgBtn);
    // The card is laid out by the shared context, which places loginLbl and chgBtn. Subscribing
    // before PerformLayout lets the first layout pass use the label text set by LoginCard.
    ctx.card.Layout+=ctx.OnCardLayout;
    pWel.Controls.Add(ctx.card); LoginCard(); ctx.card.PerformLayout();
    y=ctx.card.Bottom;
    gmailMsg=new Label{Left=PX,Top=y+10,Width=PW,Height=46,AutoSize=false,ForeColor=BadColor,Font=fL};
    pWel.Controls.Add(gmailMsg);
    y=gmailMsg.Bottom;
    // Changing the hidden email box clears the old result message and rebuilds the login card
    // text.
    gmailBox.TextChanged+=delegate{gmailMsg.Text="";LoginCard();};
    keyBox.TextChanged+=delegate{keyMsg.Text="";};
    // --- ส่วนท้าย: เว็บไซต์ / demo ---
    webBtn=Btn("เว็บไซต์ LazyTrader",false);
    StyleKit.StyleLink(webBtn);
    webBtn.Location=new Point(PX,y+8);
    webBtn.Tag="https://site.example";
    webBtn.Click+=OpenSiteHome;
    pWel.Controls.Add(webBtn);
    y=webBtn.Bottom+8;
    // Starts checked only when the saved "demo" setting is exactly "1". Any other value, or null,
    // leaves it unchecked.
    demoChk=new CheckBox{Left=PX,Top=y,AutoSize=true,Text="ติ๊ก = ทดลองเดโม ( EA 1 นาที 20 ตัว ) · ไม่ติ๊ก = ติดตั้งจริง",Checked=(Get("demo")=="1")};
    demoChk.ForeColor=InkColor;demoChk.Font=UiFonts.Body(11,FontStyle.Regular);
    pWel.Controls.Add(demoChk);
    demoChk.Visible=false;
    if(demoChk.Checked && !Licensed()) demoChk.Checked=false;   // ไม่ให้เดโมติดค้างถ้าไม่มีสิทธิ์
    demoNo=CreateLabel(pWel,"ถ้าไม่ต้องการทดลอง ไม่ต้องติ๊ก",46,y,0);demoNo.Visible=false;
    demoHint=CreateLabel(pWel,"หน้าถัดไป = ทดลองเดโม : ลง EA ฝึก T001-T020 (1 นาที Master/Client)",PX,y,PW);demoHint.Visible=false;
    EventHandler dh=delegate{demoHint.Text=demoChk.Checked
      ?"หน้าถัดไป = ทดลองเดโม : ลง EA ฝึก T001-T020 (1 นาที Master/Client)"
      :"หน้าถัดไป = ติดตั้งจริง : ลง EA ของคุณ B001-B100"; };
    // The handler is also called once here so that the hint text matches the starting checkbox
    // state before any user change.
    demoChk.CheckedChanged+=dh;dh(null,EventArgs.Empty);

    // --- ปุ่มคู่มือ PDF ---
    manBtn=Btn("คู่มือการติดตั้ง ( PDF )",false);
    manBtn.Left=PX;
    manBtn.Top=y;
    manBtn.Width=TextRenderer.MeasureText(manBtn.Text,manBtn.Font).Width+32;
    manBtn.Click+=delegate{OpenManual();};
    pWel.Controls.Add(manBtn);
    manBtn.Visible=false;

  // --- หน้า 2: การเลือกบัญชี (demo/real) + VPS + อะไรบ้าง ---
    var p2=pages[1];
    y=10;
    // The standard row height for checkboxes on page two: one text line plus 4 px.
    int cbH=a+4;                // ความสูงแถวของช่องติ๊ก
    tabDemo=Btn("ตั้งค่าเดโม",false);tabReal=Btn("ตั้งค่าบัญชีจริง",false);
    foreach(var tb in new Button[]{tabDemo,tabReal}){
      tb.Font=StyleKit.Bold;tb.FlatAppearance.BorderSize=0;
      // Both tabs are 134×32. The real-account tab starts at 138, which is 2 px margin + 134 + 2
      // px gap, so the two sit side by side inside swBox.
      tb.Size=new Size(134,32);tb.Top=2;tb.Left=(tb==tabDemo)?2:138;
      // Clips each tab to a rounded rectangle with radius 16, which gives a pill shape at this
      // height. The path is disposed once the Region has been built from it.
      using(var p=StyleKit.Round(new Rectangle(0,0,134,32),16))
        tb.Region=new Region(p);
      swBox.Controls.Add(tb);
    }
    tabDemo.Click+=delegate{SetDemo(true);};tabReal.Click+=delegate{SetDemo(false);};
    var tabNote=CreateLabel(p2,"แท็บสีเหลืองตอนกด ถัดไป = สิ่งที่จะติดตั้ง",PX,y,0);
    y+=a+2;
    var h34=new HLabel("3.4 เครื่อง VPS นี้คือเครื่องที่"); h34.Left=PX; h34.Top=y; p2.Controls.Add(h34);
    y=h34.Bottom+8;
    vpsBox=new ComboBox{Left=PX,Top=y,Width=230,DropDownStyle=ComboBoxStyle.DropDownList,
      FlatStyle=FlatStyle.Flat,BackColor=Field,ForeColor=InkColor,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=a+6};
    // Owner-draw keeps dropdown colours consistent with the theme. The same drawing block is
    // repeated for symBox, cntBox and brokerBox.
    vpsBox.DrawItem+=delegate(object s,DrawItemEventArgs e){
      // Index -1 is passed when there is no item to draw, for example while the list is empty.
      if(e.Index<0) return;
      // Highlights only real list rows. The closed box's edit area also reports Selected, so
      // ComboBoxEdit is excluded to keep it in the field colour.
      bool sel=(e.State & DrawItemState.Selected)!=0 && (e.State & DrawItemState.ComboBoxEdit)==0;
      using(var br=new SolidBrush(sel?Line:Field)) e.Graphics.FillRectangle(br,e.Bounds);
      TextRenderer.DrawText(e.Graphics,vpsBox.Items[e.Index].ToString(),vpsBox.Font,e.Bounds,InkColor,
        TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
    };
    // Adds 20 entries, "VPS 01" through "VPS 20", each followed by the range text Core.RangeText
    // gives for that number. Item index is always the VPS number minus one.
    for(int i=1;i<=20;i++) vpsBox.Items.Add(String.Format("VPS {0:D2}   ( {1} )",i,Core.RangeText(i)));
    vpsBox.Width=ComboFit(vpsBox,null);
    int vi;
    // The saved "vps" value is accepted only if it parses and falls between 1 and 20. For example,
    // "7" selects index 6, while "0", "25", text or null select index 0 (VPS 01).
    vpsBox.SelectedIndex = (int.TryParse(Get("vps"),out vi)&&vi>=1&&vi<=20) ? vi-1 : 0;
    // Changing the VPS recounts the families and relabels the terminal checkboxes, because both
    // depend on the chosen VPS.
    vpsBox.SelectedIndexChanged+=delegate{CountFams();MtLabels();};
    p2.Controls.Add(vpsBox);
    // Fills the rest of the column: its right edge lands at PX+PW, 8 px right of the VPS box.
    symBox=new ComboBox{Left=vpsBox.Right+8,Top=y,Width=PX+PW-vpsBox.Right-8,DropDownStyle=ComboBoxStyle.DropDownList,
      FlatStyle=FlatStyle.Flat,BackColor=Field,ForeColor=InkColor,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=a+6};
    symBox.DrawItem+=delegate(object s,DrawItemEventArgs e){
      if(e.Index<0) return;
      bool sel=(e.State & DrawItemState.Selected)!=0 && (e.State & DrawItemState.ComboBoxEdit)==0;
      using(var br=new SolidBrush(sel?Line:Field)) e.Graphics.FillRectangle(br,e.Bounds);
      TextRenderer.DrawText(e.Graphics,symBox.Items[e.Index].ToString(),symBox.Font,e.Bounds,InkColor,
        TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
    };
    // Core.SymIndex turns the saved "symbol" name into a list index, so the saved choice is
    // restored.
    symBox.Items.AddRange(Core.SymNames); symBox.SelectedIndex=Core.SymIndex(Get("symbol"));
    symBox.Width=ComboFit(symBox,null);
    p2.Controls.Add(symBox);
    y+=vpsBox.Height+8;
    var rMany=CreateLabel(p2,"เสาร์-อาทิตย์ ตลาดทองปิด ระบบรันบิตคอยน์ BTCUSD แทนให้อัตโนมัติ",PX,y,PW); y=rMany.Bottom;
    var rTwo=CreateLabel(p2,"( สแกนเครื่องก่อน: พบ 01 + MT5 1-3 จากเดโมแล้ว → ติดตั้งต่อ MT5 4-10 ให้เอง )",PX,y,PW); y=rTwo.Bottom+12;
    var h35=new HLabel("3.5 ตระกูล EA"); h35.Left=PX; h35.Top=y; p2.Controls.Add(h35);
    y=h35.Bottom+6;
    tierLbl=CreateLabel(p2,"ระดับของคุณ: "+TierName(),PX,y,0); y=tierLbl.Bottom;
    var tyDemo=CreateLabel(p2,"ปลดล็อกหลายชุด = รวมสิทธิ์ให้อัตโนมัติ",PX,y,0);y=tyDemo.Bottom+6;

    famBox=new RBox {Left=PX,Top=y,Width=PW,Height=108,AutoScroll=true};
    p2.Controls.Add(famBox);
    // Known families come first in Core.FamOrder order, then any extra key from Fams that is not
    // already listed. This gives one checkbox per family with no duplicates.
    var keys=new List<string>(Core.FamOrder);foreach(var k0 in Fams) if(!keys.Contains(k0)) keys.Add(k0);
    famKeys=keys.ToArray();famChk=new CheckBox[famKeys.Length];
    var selFams=Core.ParseFams(Get("fam"));
    for(int i=0;i<famKeys.Length;i++){
      // Families that are not enabled still show as Enabled controls, but AutoCheck is false, so a
      // click does not toggle them. They always start unchecked.
      bool avail=Core.FamEnabled(famKeys[i]);
      famChk[i]=new CheckBox{Left=PX,Top=y,AutoSize=false,Height=a+8,ForeColor=InkColor,Enabled=true,
        AutoCheck=avail,Cursor=avail?Cursors.Hand:Cursors.Default,
        Checked=avail && (selFams.Contains(famKeys[i])),
        Text=Core.FamLabel(famKeys[i],0,0)};
      if(!avail){
        // Unavailable boxes also get a CheckedChanged handler tied to the shared context, which
        // reacts to any change of their Checked state.
        var reset=new CheckBoxResetContext{Context=ctx,Checkbox=famChk[i]};
        reset.Checkbox.CheckedChanged+=reset.OnCheckboxReset;
      }
      famChk[i].BackColor=Card;famBox.Controls.Add(famChk[i]);
    }
    {
      progBtn=Btn("ดูความคืบหน้า EA Optimization",true);
      progBtn.AutoSize=true;
      progBtn.AutoSizeMode=AutoSizeMode.GrowAndShrink;
      progBtn.Padding=new Padding(6,0,6,0);
      progBtn.Tag=ProgressUrl;
      progBtn.Click+=OpenProgressPage;
      famBox.Controls.Add(progBtn);
    }
    // famY and famRowH must be set before FamLayout runs: the first row offset is 6 px and each
    // row is a+10 px.
    famY=6;famRowH=a+10;FamLayout();y=famBox.Bottom+6;
    // ล็อกตอนทดลอง
    demoLock=new Label{Left=PX,Top=y,Width=PW,Height=a*2+6,AutoSize=false,ForeColor=Yellow,Font=fL,Visible=false,
      Text="เดโม: ลง EA ฝึก T001-T020 (1 นาที) 1 MT5 = 1 EA — เลือกจำนวน MT5 ได้ ส่วนอื่นล็อก\nติดตั้งจริง = กดแท็บ ตั้งค่าบัญชีจริง ด้านบน"};
    p2.Controls.Add(demoLock);
    // This replaces the text assigned in the initializer above. AutoSize with a maximum width of
    // PW lets the text wrap and grow in height instead of being cut off.
    demoLock.Text="เดโม: ติดตั้ง MT5 4 ตัว = 01 ( Client ) + MT5 1-3 ( Master ) ล็อกไว้ ไม่ต้องเลือก — ทดลองระบบ แจ้งเตือนผ่าน Telegram";
    demoLock.AutoSize=true;demoLock.MaximumSize=new Size(PW,0);
    demoTime=CreateLabel(p2,"ใช้เวลาติดตั้งประมาณ 10-15 นาที",PX,y,0);demoTime.Font=fL;demoTime.ForeColor=BadColor;
    y+=8;
    var h36=new HLabel("3.6 ขั้นที่จะทำ"); h36.Left=PX; h36.Top=y; p2.Controls.Add(h36);
    y=h36.Bottom+6;
    cUpd=new CheckBox{Text="อัปเดต MT5 ทั้งชุด ( MT5 + EA + ค่าเซต ) — สำหรับเครื่องที่เคยติดตั้งแล้ว",Left=PX,Top=y,Height=cbH,ForeColor=InkColor,Checked=false};
    // The width is the measured text plus 34 px, capped at the column width PW, so the side button
    // can sit right after the text.
    p2.Controls.Add(cUpd);cUpd.Width=Math.Min(PW,TextRenderer.MeasureText(cUpd.Text,cUpd.Font).Width+34);
    bUpdEa=new Button{Text="อัปเดตไฟล์ EA",FlatStyle=FlatStyle.Flat,BackColor=Yellow,
      ForeColor=Background,Font=UiFonts.Body(9f,FontStyle.Bold),Cursor=Cursors.Hand,Visible=false};
    bUpdEa.FlatAppearance.BorderSize=0;
    bUpdEa.Size=new Size(TextRenderer.MeasureText(bUpdEa.Text,bUpdEa.Font).Width+20,cbH);
    // updY stores the vertical centre of this row (y + cbH/2) for later use by other form code.
    bUpdEa.Location=new Point(cUpd.Right+12,y+(cbH-bUpdEa.Height)/2);updY=y+cbH/2;
    bUpdEa.Click+=delegate{RunEaUpdate();};
    p2.Controls.Add(bUpdEa);y+=cbH;
    cEaUpd=new CheckBox{Text="อัปเดตเฉพาะไฟล์ EA ( ไม่แตะ MT5 และค่าเซต )",Left=PX,Top=y,Height=cbH,ForeColor=InkColor,Checked=false};
    p2.Controls.Add(cEaUpd);cEaUpd.Width=Math.Min(PW,TextRenderer.MeasureText(cEaUpd.Text,cEaUpd.Font).Width+34);y+=cbH;
    cMt5=new CheckBox{Text="ติดตั้ง MT5 + ใส่พอร์ต/รหัส/ตั้งค่า",Left=PX,Top=y,Width=PW,Height=cbH,ForeColor=InkColor,Checked=true};
    // The label sits one checkbox row below cMt5, indented to x=46 like the other sub-options of
    // the install step.
    var cntLbl=CreateLabel(p2,"จำนวน MT5 ที่จะติดตั้ง",46,y+cbH,0);
    cntBox=new ComboBox{Top=y+cbH,Width=230,DropDownStyle=ComboBoxStyle.DropDownList,
      FlatStyle=FlatStyle.Flat,BackColor=Field,ForeColor=InkColor,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=a+6};
    cntBox.Left=cntLbl.Right+8;
    cntBox.DrawItem+=delegate(object s,DrawItemEventArgs e){
      if(e.Index<0) return;
      bool sel=(e.State & DrawItemState.Selected)!=0 && (e.State & DrawItemState.ComboBoxEdit)==0;
      using(var br=new SolidBrush(sel?Line:Field)) e.Graphics.FillRectangle(br,e.Bounds);
      // Drawn text comes from CountText(index+1), not from the stored item string "1".."11". For
      // that reason ComboFit below measures with CountText as well.
      TextRenderer.DrawText(e.Graphics,CountText(e.Index+1),cntBox.Font,e.Bounds,InkColor,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
    };
    for(int i=1;i<=11;i++) cntBox.Items.Add(i.ToString());
    // Items run from 1 to 11, so index 10 selects the largest count, 11, by default.
    cntBox.SelectedIndex=10;
    cntBox.Width=ComboFit(cntBox,CountText);
    p2.Controls.Add(cntBox);
    // Centres the label on the combo box, which may be taller than the label.
    cntLbl.Top=cntBox.Top+(cntBox.Height-cntLbl.Height)/2;
    int my=cntBox.Height+4;
    mtLbl=CreateLabel(p2,"",46,y+cbH+my,0); mtLbl.ForeColor=Muted;
  // The row of terminal checkboxes starts below the combo box row plus one text line for mtLbl.
  int boxY=y+cbH+my+a;
  for(int k=0;k<10;k++){
    // Ten boxes on a 48 px pitch, each 47 px wide. For example, k=0 starts at 46 and k=9 at 478,
    // ending at 525.
    mtBox[k]=new CheckBox{Left=46+k*48,Top=boxY,Width=47,Height=cbH,ForeColor=InkColor,Checked=true,Cursor=Cursors.Hand};
    mtBox[k].CheckedChanged+=delegate{BoxesToCount();};
    p2.Controls.Add(mtBox[k]);
  }
  // The count combo drives the boxes, and each box drives the count back through BoxesToCount.
  // This handler is attached only after all ten boxes exist.
  cntBox.SelectedIndexChanged+=delegate{CountToBoxes();};
  // Called after the boxes are created, because it labels mtBox entries.
  MtLabels();
  int by2=boxY+cbH+2;
  cEa=new CheckBox{Text="ใส่ EA ตระกูลที่เลือก ติดกราฟ เปิด AutoTrading",Left=PX,Top=by2,Width=PW,Height=cbH,ForeColor=InkColor,Checked=true};
  cRst=new CheckBox{Text="ตั้งรีสตาร์ท + ล้างข้อมูลบวม ทุกเสาร์ 08:00 ( เวลาไทย )",Left=PX,Top=by2+cbH,Width=PW,Height=cbH,ForeColor=InkColor,Checked=true};
  cUninst=new CheckBox{Text="ถอนติดตั้ง ( ลบ EA LazyTrader ออกจาก MT5 ที่ติ๊ก )",Left=PX,Top=by2+2*cbH,Width=PW,Height=cbH,ForeColor=InkColor};
  p2.Controls.AddRange(new Control[]{cMt5,cEa,cRst,cUninst});
  y=by2+3*cbH+4;
  // The array position becomes each StepToggle's Index, so reordering this array changes which
  // option each index means.
  ctx.StepChecks=new CheckBox[]{cUpd,cEaUpd,cMt5,cEa,cRst,cUninst};
  for(int i=0;i<ctx.StepChecks.Length;i++){
    var toggle=new StepToggle{Context=ctx,Index=i};
    ctx.StepChecks[i].CheckedChanged+=toggle.OnStepTick;
  }
  // Outside test mode, the parent folder of BasePath is scanned for an existing install, together
  // with the saved "installed" value, and the result preselects the options.
  if(!TestMode){Preselect(Core.FoundInstall(Path.GetDirectoryName(BasePath.TrimEnd()),Get("installed")));}
  var gs=Guide(p2,0,PX,y);var hh=Guide(p2,1,PX,y);StyleKit.StyleLink(gs);StyleKit.StyleLink(hh);
  modeLbl=CreateLabel(p2,"ติดตั้งเฉพาะบัญชีจริง",PX,y,0);modeLbl.Font=UiFonts.Body(12.5f,FontStyle.Bold);modeLbl.ForeColor=Yellow;
  modeHint=CreateLabel(p2,"ถ้าจะติดตั้งบัญชีเดโม กดแท็บ ตั้งค่าเดโม ด้านบนก่อนกด ถัดไป",PX,y,PW);modeHint.ForeColor=Muted;
  // These arrays group headings, real-account controls and demo-only controls so that other form
  // methods can show or hide each group together.
  eaH=new HLabel[]{h34,h35,h36};eaReal=new Control[]{rTwo,tierLbl,tyDemo,famBox,cUpd,cEaUpd,cUninst};
  eaDemo=new Control[]{demoLock,demoTime};
  // Each entry is one visual row of page two. A row with several controls, such as VPS with
  // symbol, or all ten terminal boxes, is one array.
  eaRows=new List<Control[]>();
  eaRows.Add(new Control[]{tabNote});
  eaRows.Add(new Control[]{h34});                       // 3.4
  eaRows.Add(new Control[]{vpsBox,symBox});             // VPS + symbol
  eaRows.Add(new Control[]{rMany});
  eaRows.Add(new Control[]{rTwo});
  eaRows.Add(new Control[]{h35});                       // 3.5
  eaRows.Add(new Control[]{tierLbl});
  eaRows.Add(new Control[]{tyDemo});
  eaRows.Add(new Control[]{famBox});
  eaRows.Add(new Control[]{demoLock});
  eaRows.Add(new Control[]{demoTime});
  eaRows.Add(new Control[]{h36});                       // 3.6
  eaRows.Add(new Control[]{cUpd,bUpdEa});
  eaRows.Add(new Control[]{cEaUpd});
  eaRows.Add(new Control[]{cMt5});
  eaRows.Add(new Control[]{cntLbl,cntBox});
  eaRows.Add(new Control[]{mtLbl});
  eaRows.Add(mtBox);
  eaRows.Add(new Control[]{cEa});
  eaRows.Add(new Control[]{cRst});
  eaRows.Add(new Control[]{cUninst});
  eaRows.Add(new Control[]{gs,hh});
  eaRows.Add(new Control[]{modeLbl});
  eaRows.Add(new Control[]{modeHint});
  EaFlow();
    // TabSync runs on every demo checkbox change and once now, so the tabs start in step with the
    // loaded demo setting.
    demoChk.CheckedChanged+=delegate{TabSync();};TabSync();
  // --- หน้า 3: บัญชีเทรด (โบรกเกอร์ + พอร์ต + รหัส) ---
    var p3=pages[PgAcc];
    y=14;
    Font fS=UiFonts.Body(9.5f,FontStyle.Regular);
    // bx2 is the text column to the right of the badge (badge width + 12 px). bw2 is the width
    // left from there to the right edge at PX+PW.
    var bB21=new Badge("2.1"){Left=PX,Top=y};p3.Controls.Add(bB21);int bx2=PX+bB21.Width+12,bw2=PX+PW-bx2;
    var l21=CreateLabel(p3,"เลือกโบรกเกอร์ที่ใช้เปิดบัญชีเทรด",bx2,y+2,0);y=l21.Bottom+6;
    brokerBox=new ComboBox{Left=bx2,Top=y,DropDownStyle=ComboBoxStyle.DropDownList,FlatStyle=FlatStyle.Flat,
      BackColor=Field,ForeColor=InkColor,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=a+6};
    brokerBox.DrawItem+=delegate(object s,DrawItemEventArgs e){
      if(e.Index<0) return;
      bool sel=(e.State & DrawItemState.Selected)!=0 && (e.State & DrawItemState.ComboBoxEdit)==0;
      using(var br=new SolidBrush(sel?Line:Field)) e.Graphics.FillRectangle(br,e.Bounds);
      TextRenderer.DrawText(e.Graphics,brokerBox.Items[e.Index].ToString(),brokerBox.Font,e.Bounds,InkColor,
        TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
    };
    // There is only one broker entry, and it is preselected.
    brokerBox.Items.Add("Exness");brokerBox.SelectedIndex=0;
    brokerBox.Width=ComboFit(brokerBox,null);
    p3.Controls.Add(brokerBox);
    y=brokerBox.Bottom+6;
    var lBox=CreateLabel(p3,"รายการโบรกเกอร์จากเซิร์ฟเวอร์ LazyTrader — เพิ่มโบรกเกอร์ใหม่ได้โดยไม่ต้องแก้ตัวติดตั้ง",bx2,y,bw2);
    lBox.ForeColor=Muted;y=lBox.Bottom+14;
    // ขั้น 2.2 ตรวจสอบเลขพอร์ต
    var bB22=new Badge("2.2"){Left=PX,Top=y};p3.Controls.Add(bB22);
    var l22=CreateLabel(p3,"ตรวจเลขพอร์ต — ใส่เลขพอร์ตจริง 1 พอร์ต แล้วกดตรวจสอบ ว่าใช้หุ่นยนต์เทรดได้ไหม",bx2,y+2,bw2);y=l22.Bottom+6;
    portBox=new TextBox{Left=bx2,Width=200,BackColor=Field,ForeColor=InkColor,BorderStyle=BorderStyle.FixedSingle,
      Font=UiFonts.Body(11,FontStyle.Regular)};
    p3.Controls.Add(portBox);
    portBtn=Btn("ตรวจสอบเลขพอร์ต",false);StyleKit.StyleLink(portBtn);p3.Controls.Add(portBtn);
    // The button sits at y and the text box is then centred on it vertically, so the two share one
    // row.
    portBtn.Location=new Point(portBox.Right+8,y);
    portBox.Top=y+(portBtn.Height-portBox.Height)/2;
    y=portBtn.Bottom+6;
    // Because the message can wrap to several lines, any size change reruns AccFlow so the rows
    // below move down or up.
    portMsg=CreateLabel(p3,"",bx2,y,0);portMsg.Font=fL;portMsg.MaximumSize=new Size(bw2,0);portMsg.MinimumSize=new Size(0,a);portMsg.SizeChanged+=delegate{AccFlow();};
    portBtn.Click+=delegate{CheckPortUi();};
    portBox.TextChanged+=delegate{portMsg.Text="";};
    // Steps 2.3 to 2.5 are added as rows to accRows. AccFlow places them using accX, accW and
    // accTop (the port message label) set below.
    accRows=new List<Control[]>();
    var bB23=new Badge("2.3"){Left=PX};p3.Controls.Add(bB23);
    exnLink=new LinkLabel{Text="เปิดบัญชีเทรดใช้งาน",Tag="https://one.toexness.com/a/AFFILIATE_ID",
      LinkColor=Yellow,ActiveLinkColor=YellowHi,VisitedLinkColor=Yellow};
    StyleKit.StyleLink(exnLink);exnLink.Click+=OpenBrokerSignup;p3.Controls.Add(exnLink);
    var exnHint=CreateLabel(p3,"ปุ่มนี้และปุ่มตรวจสอบเลขพอร์ต เปลี่ยนตามโบรกเกอร์ที่เลือกในขั้นที่ 2.1 อัตโนมัติ ( ขั้นที่ 2.2 ผ่านแล้ว ข้ามได้ )",bx2,0,bw2);exnHint.ForeColor=Muted;
    var bB24=new Badge("2.4"){Left=PX};p3.Controls.Add(bB24);
    pullLink=new LinkLabel{Text="ดึงเลขพอร์ตจากเว็บโบรกเกอร์",LinkColor=Yellow,ActiveLinkColor=YellowHi,VisitedLinkColor=Yellow};
    StyleKit.StyleLink(pullLink);pullLink.Click+=delegate{PullPorts();};p3.Controls.Add(pullLink);
    var pHint=CreateLabel(p3,"ดึงเลขพอร์ตทุกพอร์ตจากหน้าบัญชีบนเว็บโบรกเกอร์ เพื่อนำไปใส่ใน MT5 แต่ละตัวให้อัตโนมัติ ไม่ต้องพิมพ์เอง ( ต้องเห็นทั้งเลขบัญชีและเซิร์ฟเวอร์เทรด )\nวิธีทำ: เปิดหน้าบัญชีบนเว็บโบรกเกอร์ → ถ้ายังไม่เห็นเซิร์ฟเวอร์ ให้กดลูกศรขยายบัญชีก่อน → กด Ctrl+A แล้ว Ctrl+C → กลับมากดปุ่มนี้",bx2,0,bw2);pHint.ForeColor=Muted;
    savedBox=new RBox{Left=bx2,Width=bw2,Border=Muted,Radius=6,Visible=false};
    p3.Controls.Add(savedBox);
    savedOk=new Label{Left=10,Top=8,AutoSize=true,ForeColor=Good,BackColor=Card,Font=fL,MaximumSize=new Size(bw2-20,0)};
    savedList=new Label{Left=10,AutoSize=true,ForeColor=InkColor,BackColor=Card,Font=fS,MaximumSize=new Size(bw2-20,0)};
    savedBox.Controls.Add(savedOk);savedBox.Controls.Add(savedList);
    // 2.5 รหัสพอร์ต MT5 — ช่องรหัสเดียว ใช้กับทุกพอร์ต
    var bB25=new Badge("2.5"){Left=PX};p3.Controls.Add(bB25);
    pwLbl=new Label{Text="Account Password เลขพอร์ต ( ทุกพอร์ตต้องตั้งรหัสเหมือนกัน )",AutoSize=true,ForeColor=InkColor,BackColor=Card,
      Font=fS,Left=bx2};
    pwBox=new TextBox{PasswordChar='•',BackColor=Field,ForeColor=InkColor,BorderStyle=BorderStyle.FixedSingle,
      Font=UiFonts.Body(11,FontStyle.Regular)};
    eyeBtn=new Button{Text="",FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,UseVisualStyleBackColor=false,
      BackColor=Field,TabStop=false};
    eyeBtn.FlatAppearance.BorderSize=1;eyeBtn.FlatAppearance.BorderColor=Line;
    eyeBtn.FlatAppearance.MouseOverBackColor=Line;eyeBtn.FlatAppearance.MouseDownBackColor=Side;
    eyeBtn.Paint+=PaintEye;
    // PasswordChar 0 means plain text. The click toggles between the bullet and '\0', then
    // repaints the eye so PaintEye can show the current state.
    eyeBtn.Click+=delegate{pwBox.PasswordChar=(pwBox.PasswordChar==0)?'•':'\0';eyeBtn.Invalidate();};
    pwBox.TextChanged+=delegate{pwMsg.Text="";};
    p3.Controls.AddRange(new Control[]{pwLbl,pwBox,eyeBtn});
    var pwHint=CreateLabel(p3,"กรอกรหัสนี้ช่องเดียว ; ข้อมูลในหน้านี้ไม่หายเมื่อกด ย้อนกลับ / ถัดไป จนกว่าจะปิดโปรแกรม",bx2,0,bw2);pwHint.ForeColor=Muted;
    pwMsg=CreateLabel(p3,"",bx2,0,0);pwMsg.ForeColor=BadColor;pwMsg.Font=fL;pwMsg.MaximumSize=new Size(bw2,0);
    accRows.Add(new Control[]{bB23,exnLink,exnHint});                // 2.3
    accRows.Add(new Control[]{bB24,pullLink,pHint,savedBox});        // 2.4
    accRows.Add(new Control[]{bB25,pwLbl,pwBox,eyeBtn,pwHint,pwMsg}); // 2.5 รหัสพอร์ต
    accX=bx2;accW=bw2;accTop=portMsg;
    AccFlow();
    // pw is the right edge of the content column. sw is one text box's preferred height, used for
    // the Sheet page rows.
    int pw=PX+PW,sw=pwBox.PreferredHeight;

  // --- หน้า 7: Telegram (ข้ามได้) ---
    var pTg=pages[PgTg];
    y=10;
    var tg0=CreateLabel(pTg,"ไม่บังคับ — ใช้หรือไม่ใช้ก็ได้ ถ้าไม่ใช้ กด ติดตั้ง ผ่านไปได้เลย",PX,y,PW);tg0.ForeColor=Yellow;
    y=tg0.Bottom+6;
    var hS1=new HLabel("4.1 สร้างบอท Telegram ( ดูคู่มือ )"){Left=PX,Top=y};pTg.Controls.Add(hS1);
    y=hS1.Bottom+8;
    var tg1=CreateLabel(pTg,"1. เปิด @BotFather แล้วพิมพ์ /newbot\n2. ครั้งที่ 1 : ตั้งชื่อบอท เช่น My Gold Alert\n3. ครั้งที่ 2 : ตั้งไอดีบอท — ห้ามมีช่องว่าง ใช้ _ แทน และต้องลงท้ายด้วย bot เช่น My_Gold_Alert_bot\n4. คัดลอก Bot Token ที่ได้ มาวางในขั้นที่ 4.2",PX,y,PW);tg1.ForeColor=Muted;
    y=tg1.Bottom+6;
    var tgLink=new LinkLabel{Text="เปิด @BotFather",LinkColor=Yellow,ActiveLinkColor=YellowHi,VisitedLinkColor=Yellow,
      Tag="https://t.me/BotFather",Location=new Point(PX,y)};
    StyleKit.StyleLink(tgLink);tgLink.Click+=OpenBotFather;pTg.Controls.Add(tgLink);
    var tgGuide=new LinkLabel{Text="คู่มือการสร้างบอท Telegram",LinkColor=Yellow,ActiveLinkColor=YellowHi,VisitedLinkColor=Yellow};
    StyleKit.StyleLink(tgGuide);tgGuide.Location=new Point(tgLink.Right+8,y);tgGuide.Click+=delegate{ShowGuide();};
    pTg.Controls.Add(tgGuide);
    y=tgLink.Bottom+16;
    var hS2=new HLabel("4.2 Bot Token"){Left=PX,Top=y};pTg.Controls.Add(hS2);
    y=hS2.Bottom+8;
    tgToken=new TextBox{PasswordChar='•',BackColor=Field,ForeColor=InkColor,BorderStyle=BorderStyle.FixedSingle,Font=UiFonts.Body(10,FontStyle.Regular)};
    tgToken.Text=Get("tg_token")??"";
    tgEye=new Button{Text="",FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,UseVisualStyleBackColor=false,
      BackColor=Field,TabStop=false};
    tgEye.FlatAppearance.BorderSize=1;tgEye.FlatAppearance.BorderColor=Line;
    tgEye.FlatAppearance.MouseOverBackColor=Line;tgEye.FlatAppearance.MouseDownBackColor=Side;
    tgEye.Paint+=PaintEye;
    tgEye.Click+=delegate{tgToken.PasswordChar=(tgToken.PasswordChar==0)?'•':'\0';tgEye.Invalidate();};
    pTg.Controls.Add(tgToken);pTg.Controls.Add(tgEye);
    int swT=tgToken.PreferredHeight;
    // The eye button is square-ish at swT+2 by swT and placed 3 px right of the token box, so it
    // lines up with the box height.
    tgToken.Bounds=new Rectangle(PX,y,300,swT);
    tgEye.Bounds=new Rectangle(tgToken.Right+3,y,swT+2,swT);
    y+=swT+16;
    var hS3=new HLabel("4.3 Chat ID"){Left=PX,Top=y};pTg.Controls.Add(hS3);
    y=hS3.Bottom+8;
    var tg2=CreateLabel(pTg,"ส่งข้อความอะไรก็ได้หาบอทของคุณ แล้วกดปุ่มนี้",PX,y,PW);tg2.ForeColor=Muted;
    y=tg2.Bottom+4;
    tgChat=new TextBox{BackColor=Field,ForeColor=InkColor,BorderStyle=BorderStyle.FixedSingle,Font=UiFonts.Body(10,FontStyle.Regular)};
    tgChat.Text=Get("tg_chat")??"";
    pTg.Controls.Add(tgChat);
    bTgChat=Btn("ดึง Chat ID",false);
    Size szTc=TextRenderer.MeasureText(bTgChat.Text,bTgChat.Font);
    bTgChat.Size=new Size(szTc.Width+30,Math.Max(swT+2,szTc.Height+10));
    // Centres the chat text box on the button, which is at least swT+2 high.
    tgChat.Bounds=new Rectangle(PX,y+(bTgChat.Height-swT)/2,200,swT);
    bTgChat.Location=new Point(tgChat.Right+10,y);bTgChat.Click+=delegate{TgChatUi();};
    pTg.Controls.Add(bTgChat);
    y=bTgChat.Bottom+16;
    var hS4=new HLabel("4.4 ทดสอบส่งข้อความ"){Left=PX,Top=y};pTg.Controls.Add(hS4);
    y=hS4.Bottom+8;
    bTgTest=Btn("ทดสอบส่งข้อความ",false);
    bTgTest.Width=TextRenderer.MeasureText(bTgTest.Text,bTgTest.Font).Width+36;
    bTgTest.Location=new Point(PX,y);bTgTest.Click+=delegate{TgTestUi();};
    pTg.Controls.Add(bTgTest);
    y=bTgTest.Bottom+6;
    var tg3=CreateLabel(pTg,"ระบบส่งข้อความทดสอบเข้า Telegram ของคุณ — เห็นข้อความ = ใช้ได้",PX,y,PW);tg3.ForeColor=Muted;
    y=tg3.Bottom+4;
    tgMsg=CreateLabel(pTg,"",PX,y,0);tgMsg.AutoSize=false;tgMsg.Size=new Size(PW,Math.Max(22,a+4));tgMsg.Font=fL;
    // Editing either Telegram field clears the last test message.
    tgToken.TextChanged+=delegate{tgMsg.Text="";};   // แก้ Token/Chat = ผลเดิมหมดอายุ
    tgChat.TextChanged+=delegate{tgMsg.Text="";};
    y=tgMsg.Bottom+6;
    var tg4=CreateLabel(pTg,"ผ่านแล้ว ระบบใส่ Bot Token + Chat ID ให้ EA ทุกตัวอัตโนมัติ ไม่ต้องไปกรอกเองใน EA",PX,y,PW);tg4.ForeColor=Muted;

  // --- หน้า 4: Google Sheet ---
    var p4=pages[2];
    y=10;
    var hS5=new HLabel("4.1 ทำสำเนาชีต Dashboard"){Left=PX,Top=y};p4.Controls.Add(hS5);
    y=hS5.Bottom+8;
    var s1=CreateLabel(p4,"4.1.1 กดลิงก์นี้ แล้วกดปุ่ม ทำสำเนา ( Make a copy )",PX,y,0);s1.ForeColor=InkColor;
    copyLink=new LinkLabel{Text="ทำสำเนาชีต Dashboard",LinkColor=Yellow,ActiveLinkColor=YellowHi,VisitedLinkColor=Yellow,
      Tag="https://docs.google.com/spreadsheets/d/SHEET_ID/copy"};
    StyleKit.StyleLink(copyLink);
    // Puts the link to the right of s1 but never past the right edge pw. If that would push it to
    // within 6 px of s1, the next line moves it under s1 at PX. For example, if s1 ends at 400 and
    // pw-width is 350, the link wraps.
    copyLink.Location=new Point(Math.Min(s1.Right+10,pw-copyLink.Width),y+(s1.Height-copyLink.Height)/2);
    if(copyLink.Left<s1.Right+6)copyLink.Location=new Point(PX,s1.Bottom+4);
    copyLink.Click+=delegate{OpenUrl(copyLink.Tag as string);};p4.Controls.Add(copyLink);
    y=Math.Max(s1.Bottom,copyLink.Bottom)+2;
    var s2=CreateLabel(p4,"4.1.2 ในชีตที่ทำสำเนาแล้ว กดเมนู ส่วนขยาย ( Extensions ) → Apps Script จะเปิดหน้าสคริปต์ขึ้นมา",PX,y,PW);s2.ForeColor=InkColor;
    y=s2.Bottom;
    urlBox=new TextBox{BackColor=Field,ForeColor=InkColor,BorderStyle=BorderStyle.FixedSingle,Font=UiFonts.Body(10,FontStyle.Regular)};
    codeBox=new TextBox{BackColor=Field,ForeColor=InkColor,BorderStyle=BorderStyle.FixedSingle,Font=UiFonts.Body(10,FontStyle.Regular)};
    sheetLink=Btn("ทดสอบชีตเพื่ออัปเดต",false);
    Size szSl=TextRenderer.MeasureText(sheetLink.Text,sheetLink.Font);
    // The button is at least 2 px taller than a text box, so text boxes can be centred on it.
    sheetLink.Size=new Size(szSl.Width+30,Math.Max(sw+2,szSl.Height+10));
    y+=16;hS5=new HLabel("4.2 Code"); hS5.Left=PX;hS5.Top=y;p4.Controls.Add(hS5);
    y=hS5.Bottom+8;
    var s3=CreateLabel(p4,"ในหน้า Apps Script กดรูปฟันเฟือง ⚙ ( การตั้งค่าโปรเจกต์ ) ด้านซ้าย → เลื่อนลงล่างสุด ช่อง พร็อพเพอร์ตีของสคริปต์ → ตั้ง CODE เช่น 1234 → ใส่ Code เดียวกันที่นี่",PX,y,PW);s3.ForeColor=InkColor;
    y=s3.Bottom+4;
    // Rows on this page are at least 28 px, the minimum height of the refresh buttons.
    int rowH=Math.Max(sw,28);
    p4.Controls.Add(codeBox);codeBox.Bounds=new Rectangle(PX,y+(rowH-sw)/2,120,sw);
    bRef=Btn("⟳",false);bRef.Font=UiFonts.Body(8.5f,FontStyle.Bold);
    Size refSz=TextRenderer.MeasureText("⟳",bRef.Font);
    bRef.Size=new Size(Math.Max(34,refSz.Width+14),Math.Max(28,refSz.Height+6));
    bRef.Left=codeBox.Right+8;
    // Centres a 28 px tall button within rowH. This assumes bRef's height is 28, which holds
    // unless the glyph measures taller than 22 px.
    bRef.Top=y+(rowH-28)/2;
    bRef.Click+=delegate{RefreshSheet();};p4.Controls.Add(bRef);
    y+=rowH+16;
    var hS6=new HLabel("4.3 ลิงก์เว็บแอป + ทดสอบชีต"); hS6.Left=PX;hS6.Top=y;p4.Controls.Add(hS6);
    y=hS6.Bottom+8;
    var s4=CreateLabel(p4,"ในหน้า Apps Script กด ทำให้ใช้งานได้ ( Deploy ) → การทำให้ใช้งานได้รายการใหม่ → เลือก เว็บแอป → ผู้มีสิทธิ์เข้าถึง: ทุกคน → ทำให้ใช้งานได้ → อนุญาตสิทธิ์ → คัดลอก URL ( ลงท้าย /exec ) มาวางที่นี่ แล้วกด ทดสอบชีตเพื่ออัปเดต",PX,y,PW);s4.ForeColor=InkColor;
    y=s4.Bottom+4;
    // This row is as tall as the taller of rowH and the test button.
    int rowH4=Math.Max(rowH,sheetLink.Height);
    sheetLink.Left=pw-sheetLink.Width;
    sheetLink.Top=y+(rowH4-sheetLink.Height)/2;
    p4.Controls.Add(sheetLink);
    Button bRef2=Btn("⟳",false);bRef2.Font=bRef.Font;bRef2.Size=bRef.Size;
    bRef2.Left=sheetLink.Left-8-bRef2.Width;bRef2.Top=y+(rowH4-28)/2;
    bRef2.Click+=delegate{RefreshSheet();};p4.Controls.Add(bRef2);
    p4.Controls.Add(urlBox);
    // The URL box stretches from PX to 8 px before the second refresh button, which is itself 8 px
    // left of the right-aligned test button.
    urlBox.Bounds=new Rectangle(PX,y+(rowH4-sw)/2,bRef2.Left-8-PX,sw);
    y+=rowH4+4;
    sheetHint=CreateLabel(p4,"ใส่ลิงก์+Code เสร็จ กดปุ่มนี้ ( ปุ่มทดสอบไม่เพิ่มข้อมูลลงชีต )",PX,y,0);
    sheetHint.ForeColor=Muted;sheetHint.Visible=false;
    sheetMsg=CreateLabel(p4,"",PX,y,0);sheetMsg.AutoSize=false;
    sheetMsg.Size=new Size(pw-PX,Math.Max(44,2*a+4));sheetMsg.Font=StyleKit.Bold;
    y=sheetMsg.Bottom+6;
    var s5=new HLabel("4.4 เปิด Dashboard"); s5.Left=PX;s5.Top=y;p4.Controls.Add(s5);
    y=s5.Bottom+8;
    dashLink=new LinkLabel{Text="เปิด Dashboard ส่วนตัว",LinkColor=Yellow,ActiveLinkColor=YellowHi,
      VisitedLinkColor=Yellow,Location=new Point(PX,y)};
    StyleKit.StyleLink(dashLink);
    dashLink.Click+=delegate{OpenUrl(dashLink.Tag as string);};p4.Controls.Add(dashLink);
    dashShare=new LinkLabel{Text="เปิด Dashboard สำหรับแชร์",LinkColor=Yellow,ActiveLinkColor=YellowHi,
      VisitedLinkColor=Yellow,Location=new Point(dashLink.Right+8,y)};
    StyleKit.StyleLink(dashShare);
    dashShare.Click+=delegate{OpenUrl(dashShare.Tag as string);};p4.Controls.Add(dashShare);
    y=dashLink.Bottom+16;
    var hS7=new HLabel("4.5 ทดสอบส่งข้อมูลขึ้นชีต"); hS7.Left=PX;hS7.Top=y;p4.Controls.Add(hS7);
    y=hS7.Bottom+8;
    bPing=Btn("ทดสอบส่งข้อมูลขึ้นชีต",false);bPing.Width=Math.Max(116,TextRenderer.MeasureText(bPing.Text,bPing.Font).Width+30);
    bPing.Left=PX;bPing.Top=y;bPing.Click+=delegate{Ping();};p4.Controls.Add(bPing);
    bDelTest=Btn("ลบข้อมูลทดสอบ",false);bDelTest.Width=Math.Max(116,TextRenderer.MeasureText(bDelTest.Text,bDelTest.Font).Width+30);
    bDelTest.Left=bPing.Right+8;bDelTest.Top=y;p4.Controls.Add(bDelTest);
    bDelTest.Click+=delegate{
      // This button only shows a notice in pingMsg; it sends nothing.
      pingMsg.ForeColor=Muted;
      pingMsg.Text="ปุ่มทดสอบไม่เขียนแถวลงชีต — ไม่มีข้อมูลทดสอบให้ลบ";
    };
    y=bPing.Bottom+6;
    var s6=CreateLabel(p4,"กดทดสอบส่ง แล้วดูใน Dashboard ที่เปิดไว้ว่าข้อมูลขึ้นไหม เสร็จแล้วกด ลบข้อมูลทดสอบ",PX,y,PW);s6.ForeColor=Muted;
    y=s6.Bottom+4;
    pingMsg=CreateLabel(p4,"",PX,y,0);pingMsg.AutoSize=false;pingMsg.Size=new Size(pw-PX,Math.Max(22,a+4));pingMsg.Font=StyleKit.Bold;
    y=pingMsg.Bottom+6;
    // Draws a 1 px frame just outside the URL and Code boxes on each page repaint. The bounds are
    // inflated by 1 so the line sits around the box border.
    p4.Paint+=delegate(object sp,PaintEventArgs pe){
      using(var pen=new Pen(Muted)){
        foreach(var t in new TextBox[]{urlBox,codeBox}){
          var rr=t.Bounds;rr.Inflate(1,1);pe.Graphics.DrawRectangle(pen,rr);
        }
      }
    };  // ขอบรอบช่อง URL / Code
    qrLink=new LinkLabel{Text="ส่ง Dashboard เข้ามือถือ",LinkColor=Yellow,ActiveLinkColor=YellowHi,
      VisitedLinkColor=Yellow,Location=new Point(PX,y),Visible=false};
    StyleKit.StyleLink(qrLink);
    qrLink.Click+=delegate{ShowQr(urlBox.Text.Trim());};p4.Controls.Add(qrLink);
    y=qrLink.Bottom+4;
    var s7=CreateLabel(p4,"ปุ่ม Dashboard ทั้ง 3 ใช้ได้เมื่อขั้น 4.3 ผ่านสีเขียว ; ข้อมูลหน้านี้ไม่หายเมื่อกด ย้อนกลับ / ถัดไป หายเมื่อกด X ปิดโปรแกรมเท่านั้น",PX,y,PW);s7.ForeColor=Muted;
    y=s7.Bottom+6;
    var gs7=Guide(p4,2,PX,y);StyleKit.StyleLink(gs7);
    y=gs7.Bottom+10;
    var upd=CreateLabel(p4,"สำหรับคนที่ติดตั้งครั้งแรกผ่านแล้ว และมี Dashboard ของตัวเองแล้วเท่านั้น — ติดตั้งครั้งแรกไม่ต้องกด",36,y+8,486);
    upd.ForeColor=Yellow;upd.Font=StyleKit.Bold;  // Yellow emphasis
    bUpdGs=Btn("อัปเดตสคริปต์ Dashboard v1.0.12",false);bUpdGs.Left=36;
    bUpdGs.Width=Math.Min(486,TextRenderer.MeasureText(bUpdGs.Text,bUpdGs.Font).Width+30);
    bUpdGs.Top=upd.Bottom+6;bUpdGs.Click+=delegate{UpdGs();};p4.Controls.Add(bUpdGs);
    var upd2=CreateLabel(p4,"คัดลอกโค้ดใหม่ → วางทับใน Apps Script → บันทึก → ทำให้ใช้งานได้ → จัดการการทำให้ใช้งานได้ → เวอร์ชันใหม่ ( ลิงก์เดิม ไม่ต้องเปลี่ยน )",36,bUpdGs.Bottom+6,486);
    upd2.ForeColor=Muted;
    ctx.UpgradeTitle=upd;ctx.UpgradeExplain=upd2;
    p4.Paint+=ctx.OnCardPaint;
    y=upd2.Bottom+8;
    // Saved values are loaded before the TextChanged handlers are attached, so loading does not
    // reset the test state.
    urlBox.Text=Get("sheet_url")??""; codeBox.Text=Get("sheet_code")??"";
    // Any edit to the URL or Code resets sheetTested to -1 and refreshes the message, so an
    // earlier test result no longer applies.
    urlBox.TextChanged+=delegate{sheetTested=-1;SheetMsg();};
    codeBox.TextChanged+=delegate{sheetTested=-1;SheetMsg();};
    sheetLink.Click+=delegate{TestSheet();};
    SheetMsg();
    int need=y+8;
    // room is the client height minus fixed chrome (68 + 60 px and the title panel). If the Sheet
    // page needs more, the form grows by the difference. For example, need 700 and room 650 add 50
    // px.
    int room=ClientSize.Height-68-hTitle.Parent.Height-60;
    if(need>room) ClientSize=new Size(ClientSize.Width,ClientSize.Height+(need-room));
  // --- หน้า 4: ติดตั้ง ---
    var p5=pages[3];
    installHeader=new HLabel("6.1 รอติดตั้งจนครบทุกขั้น"){Left=PX,Top=10};p5.Controls.Add(installHeader);
    stepLbl=CreateLabel(p5,"",PX,installHeader.Bottom+8,0);stepLbl.AutoSize=false;stepLbl.Size=new Size(PW,Math.Max(44,2*a+4));
    bar=new ProgressBar{Left=PX,Top=stepLbl.Bottom+2,Width=PW,Height=12};p5.Controls.Add(bar);
    logBox=new TextBox{Left=PX,Top=bar.Bottom+12,Width=PW,Height=226,Multiline=true,ReadOnly=true,
      ScrollBars=ScrollBars.Vertical,BackColor=Background,ForeColor=Color.FromArgb(205,213,235),
      BorderStyle=BorderStyle.FixedSingle,Font=new Font("Consolas",9)};
    p5.Controls.Add(logBox);
    bStop=Btn("หยุดติดตั้ง",false);bStop.Width=Math.Max(140,TextRenderer.MeasureText("หยุดติดตั้ง",bStop.Font).Width+32);
    bStop.Left=PX;bStop.Top=logBox.Bottom+10;bStop.Visible=false;
    bStop.ForeColor=BadColor;
    bStop.Click+=delegate{CancelInstall();};p5.Controls.Add(bStop);
  // --- หน้า 5: เสร็จสิ้น (สรุป + ปุ่มเปิดไฟล์) ---
    var p6=pages[4];
    resultHeader=new HLabel("7.1 อ่านผลสรุป"){Left=PX,Top=10};p6.Controls.Add(resultHeader);
    doneLbl=new RichTextBox{Left=PX,Top=resultHeader.Bottom+8,Width=PW,Height=180,Multiline=true,ReadOnly=true,
      BorderStyle=BorderStyle.None,BackColor=Card,ForeColor=InkColor,Font=UiFonts.Body(10.5f,FontStyle.Regular),
      ScrollBars=RichTextBoxScrollBars.Vertical,TabStop=false,DetectUrls=false};
    p6.Controls.Add(doneLbl);
    var sOpen=Btn("เปิดโฟลเดอร์ผล",false);sOpen.Left=PX;sOpen.Top=226;sOpen.Width=160;
    // Nothing happens when ResultDir returns null. The path is quoted so folders with spaces open
    // correctly.
    sOpen.Click+=delegate{string rd=ResultDir();if(rd!=null)Process.Start("explorer.exe","\""+rd+"\"");};
    p6.Controls.Add(sOpen);
    sOpen.Visible=false;
    bDoneMt5=Btn("เปิดโฟลเดอร์ MT5 ที่ติดตั้ง",false);
    bDoneDash=Btn("เปิดหน้า Dashboard",false);
    bDoneWeb=Btn("เปิดเว็บไซต์ LazyTrader",false);
    var dbs=new[]{bDoneMt5,bDoneDash,bDoneWeb};
    int dsum=0;foreach(var db in dbs)dsum+=TextRenderer.MeasureText(db.Text,db.Font).Width;
    // Each result button gets equal padding: the spare width after the 6 px gaps and the text
    // widths is split by 3, then clamped between 12 and 24. For example, PW 480 and text 390 give
    // 26, clamped to 24.
    int dg=6,dp=Math.Max(12,Math.Min(24,(PW-2*dg-dsum)/3));
    resultSubHeader=new HLabel("7.2 เลือกเปิดได้เลย"){Left=PX,Top=doneLbl.Bottom+16};p6.Controls.Add(resultSubHeader);
    int dy=resultSubHeader.Bottom+8,dx2=PX;
    // Lays the three buttons out left to right with a 6 px gap, each sized to its text plus the
    // shared padding.
    foreach(var db in dbs){db.Width=TextRenderer.MeasureText(db.Text,db.Font).Width+dp;
      db.Left=dx2;db.Top=dy;dx2=db.Right+dg;p6.Controls.Add(db);}
    var ny=CreateLabel(p6,"เห็นเฉพาะโฟลเดอร์ MT5 01 และ MT5 1-10 ; ไฟล์ระบบซ่อนไว้",PX,bDoneMt5.Bottom+6,PW);ny.ForeColor=Muted;
    bDoneMt5.Click+=OpenInstallFolder;
    bDoneDash.Click+=delegate{
      // If DashMode() is false, this button opens Telegram web instead of a dashboard link.
      if(!DashMode()){OpenUrl("https://web.telegram.org/");return;}
      string u=(urlBox.Text??"").Trim();
      if(u!="") OpenUrl(u);else Say("ยังไม่ได้ใส่ลิงก์ Dashboard");};
    bDoneWeb.Click+=OpenSiteFromGuide;
    for(int ci=0;ci<2;ci++){
      // Each copy button has its own context holding its index and the script file name from
      // Core.UpdFiles, so two handlers stay separate.
      var cp=new CopyScriptContext{Context=ctx,Index=ci,ScriptName=Core.UpdFiles[ci]};
      bCopy[ci]=Btn(Core.UpdBtnText(cp.ScriptName),false);
      // The width is measured with " ✔" appended, so the button has room for that mark; it is
      // capped at PW.
      bCopy[ci].Width=Math.Min(PW,TextRenderer.MeasureText(bCopy[ci].Text+" ✔",bCopy[ci].Font).Width+32);
      bCopy[ci].Left=PX;bCopy[ci].Top=sOpen.Bottom+10+ci*46;
      bCopy[ci].Click+=cp.OnCopyClick;
      p6.Controls.Add(bCopy[ci]);
    }
    updHint=CreateLabel(p6,"วางทับใน Apps Script → บันทึก → ทำให้ใช้งานได้ → จัดการการทำให้ใช้งานได้ → ดินสอ → เวอร์ชันใหม่ → ทำให้ใช้งานได้ (ลิงก์เดิม)",PX,bCopy[1].Bottom+8,PW);updHint.ForeColor=Muted;
    // The chained assignment hides the hint and both copy buttons at once.
    updHint.Visible=bCopy[1].Visible=bCopy[0].Visible=false;
  // --- หน้า 6: ตั้งรหัสผ่าน Dashboard ---
    var p7=pages[PgPw];
    y=10;
    var pwH=new HLabel("5.1 ตั้ง Dashboard Password"){Left=PX,Top=y};p7.Controls.Add(pwH);
    y=pwH.Bottom+8;
    var pwIn=CreateLabel(p7,"ต้องตั้ง Password สำหรับเปิดดู Dashboard ก่อน จึงจะกด ติดตั้ง ได้",PX,y,PW);pwIn.ForeColor=Muted;
    y=pwIn.Bottom+8;
    var dpL=new Label{Text="Dashboard Password",AutoSize=true,ForeColor=InkColor,BackColor=Card,Font=UiFonts.Body(9,FontStyle.Regular)};
    dpwBox=new TextBox{PasswordChar='•',BackColor=Field,ForeColor=InkColor,BorderStyle=BorderStyle.FixedSingle,
      Font=UiFonts.Body(10,FontStyle.Regular),MaxLength=32};
    dpwEye=new Button{Text="",FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,UseVisualStyleBackColor=false,
      BackColor=Field,TabStop=false};
    dpwEye.FlatAppearance.BorderSize=1;dpwEye.FlatAppearance.BorderColor=Line;
    dpwEye.FlatAppearance.MouseOverBackColor=Line;dpwEye.FlatAppearance.MouseDownBackColor=Side;
    dpwEye.Paint+=PaintEye;
    dpwEye.Click+=delegate{dpwBox.PasswordChar=(dpwBox.PasswordChar==0)?'•':'\0';dpwEye.Invalidate();};
    int te=dpwBox.PreferredHeight;
    bSetPw=Btn("ตั้ง Password",false);
    Size ss=TextRenderer.MeasureText(bSetPw.Text,bSetPw.Font);
    bSetPw.Size=new Size(ss.Width+30,Math.Max(te+2,ss.Height+10));
    bSetPw.Click+=delegate{SetDashPw(false);};
    dpwBox.TextChanged+=delegate{dpwMsg.Text="";};
    p7.Controls.AddRange(new Control[]{dpL,dpwBox,dpwEye,bSetPw});
    Size sT=dpL.PreferredSize;
    // The row height is the taller of the label and the set button, and each control is centred
    // vertically within it.
    int rowP=Math.Max(sT.Height,bSetPw.Height);
    dpL.Location=new Point(PX,y+(rowP-sT.Height)/2);
    bSetPw.Location=new Point(pw-bSetPw.Width,y+(rowP-bSetPw.Height)/2);
    dpwEye.Bounds=new Rectangle(bSetPw.Left-8-(te+2),y+(rowP-te)/2,te+2,te);
    // The password box fills the space between the label (+6 px) and the eye button (−3 px). The
    // eye sits 8 px left of the set button, which is right-aligned to pw.
    dpwBox.Bounds=new Rectangle(dpL.Left+sT.Width+6,y+(rowP-te)/2,dpwEye.Left-3-(dpL.Left+sT.Width+6),te);
    y+=rowP+8;
    var pwEx=CreateLabel(p7,"ตัวอย่าง 1234 ( 4-32 ตัว ไม่มีช่องว่าง ) ใช้เลขเดียวกับ Code ได้",PX,y,PW);pwEx.ForeColor=Muted;
    y=pwEx.Bottom+2;
    var pwEdit=CreateLabel(p7,"เปลี่ยน Password ภายหลังได้ที่ชีต Dashboard กล่องตั้งค่า ช่อง G4",PX,y,PW);pwEdit.ForeColor=Yellow;
    y=pwEdit.Bottom+2;
    dpwMsg=CreateLabel(p7,"",PX,y,0);dpwMsg.ForeColor=BadColor;dpwMsg.Font=fL;dpwMsg.MaximumSize=new Size(PW,0);
  }
}
