/*
 * Exercises the setup window and the rules behind it, recording each outcome through Check so that
 * a failure is reported rather than stopping the run. The pure rules on Core come first: the tick
 * exclusion step, the tier table and the symbol names. A real SetupForm is then shown off-screen,
 * and its controls, fetched by field name, are checked for text, colour, placement and size while
 * ShowPage moves between pages. Later checks reuse earlier state, such as the tick boxes set and
 * the page reached, so the order of the checks matters. The form is disposed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

internal static partial class Tests{
 static void RunSetupWindowChecks(){
  // Each call casts its result to bool[] inside its own try, so a missing method or a wrong return
  // type becomes a failed check and the next case still runs.
  bool[] r;
  // TickStep takes the index of the tick just changed, its new state and all six ticks, and returns
  // the ticks after the exclusion rules; each case feeds all-on or mixed input to show which ticks
  // get cleared.
  try{r=(bool[])CoreCall("TickStep",1,true,new bool[]{true,true,true,true,true,true});Check("q141 G7 eaupd on -> all others off",!r[0]&&r[1]&&!r[2]&&!r[3]&&!r[4]&&!r[5]);}catch(Exception e){Check("q141 G7 Rel36 missing "+e.Message,false);}
  // The input here already has index 1 off, and only index 5 may stay on; the case after it
  // asserts only indexes 1, 3 and 5 and leaves the rest unchecked.
  try{r=(bool[])CoreCall("TickStep",5,true,new bool[]{true,false,true,true,true,true});Check("q141 G7 un on -> upd/mt5/ea/rst off",!r[0]&&!r[1]&&!r[2]&&!r[3]&&!r[4]&&r[5]);}catch{Check("q141 G7 un",false);}
  try{r=(bool[])CoreCall("TickStep",3,true,new bool[]{false,true,false,true,false,true});Check("q141 G7 other on -> un + eaupd off",!r[1]&&r[3]&&!r[5]);}catch{Check("q141 G7 other",false);}
  try{r=(bool[])CoreCall("TickStep",0,true,new bool[]{true,true,true,true,true,true});Check("q141 G7 upd on -> mt5 off, eaupd/un off, ea on",r[0]&&!r[1]&&!r[2]&&r[3]&&!r[5]);}catch{Check("q141 G7 upd",false);}
  // If the field is absent, fi is null; if it holds another type, the as-cast yields null. Either
  // way tt is null and the check fails without throwing.
  var fi=typeof(Core).GetField("TierTable",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.Instance);
  var tt=fi==null?null:fi.GetValue(null) as string[][];
  // Column 1 of each row holds the tier label and column 2 the channel; the channel of row 1 is
  // not asserted.
  Check("q141 G15 TierTable 4 rows แรง 0 ( ฟรี )..แรง 3 ; 0-2 Telegram, 3 Dashboard",tt!=null&&tt.Length==4&&tt[0][1]=="แรง 0 ( ฟรี )"&&tt[1][1]=="แรง 1"&&tt[2][1]=="แรง 2"&&tt[3][1]=="แรง 3"&&tt[0][2]=="Telegram"&&tt[2][2]=="Telegram"&&tt[3][2]=="Dashboard");
  Check("q141 G14 SymNames mockup text",Core.SymNames[0]=="ทองคำ XAUUSD"&&Core.SymNames[1]=="บิตคอยน์ BTCUSD");
  var F=new SetupForm("");
  try{
   // A manual position far off-screen with no taskbar entry still creates the handles and runs
   // layout, and DoEvents lets pending messages finish before any size is read.
   F.StartPosition=FormStartPosition.Manual;F.Location=new Point(-4000,-4000);F.ShowInTaskbar=false;F.Show();Application.DoEvents();
   var pages=GetFormField(F,"pages") as Panel[];int pgPw=(int)typeof(SetupForm).GetField("PgPw",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.Instance).GetValue(null);
   // scrollable starts true and is ANDed with each page, so a single page without AutoScroll fails
   // the check.
   bool scrollable=true;foreach(var pn in pages)scrollable&=pn.AutoScroll;
   Check("q141 G16 window Sizable + every page AutoScroll",F.FormBorderStyle==FormBorderStyle.Sizable&&scrollable);
   // Headings are matched by exact text among the direct children of page 0 only.
   Control hk=null,hg=null;foreach(Control c in pages[0].Controls){if(c.Text=="1.1 รหัสใช้งาน ( Key )")hk=c;if(c.Text=="1.2 เข้าสู่ระบบด้วย Gmail ที่ลงทะเบียนกับเว็บ LazyTrader")hg=c;}
   Check("q141 G2 page-1 headings 1.1 / 1.2 mockup text",hk!=null&&hg!=null);
   var gb=GetFormField(F,"gmailBtn") as Button;
   Check("q141 G1 Gmail pill: text ล็อกอินด้วย Gmail, white, #1f1f1f",gb!=null&&gb.Text=="ล็อกอินด้วย Gmail"&&gb.BackColor.ToArgb()==Color.White.ToArgb()&&gb.ForeColor.ToArgb()==Color.FromArgb(31,31,31).ToArgb());
   // Centres are compared. A heading at Left 20 with Width 300 has its centre at 170, and a button
   // at Left 110 with Width 120 also centres at 170, a difference of 0, within the tolerance of 4.
   Check("q141 G1 pill centered under 1.2 (±4) and below it",gb!=null&&hg!=null&&gb.Top>=hg.Bottom&&Math.Abs(gb.Left+gb.Width/2-(hg.Left+hg.Width/2))<=4);
   var kb=GetFormField(F,"keyBox") as TextBox;
   // With the heading Bottom at 40 and the box Top at 49, 49-40-8 gives 1, which passes.
   Check("q141 G17 heading 1.1 -> key box gap 8 (±2)",hk!=null&&kb!=null&&Math.Abs(kb.Top-hk.Bottom-8)<=2);
   Button webb=GetFormField(F,"webBtn") as Button,manb=GetFormField(F,"manBtn") as Button;
   Check("q141 G3 website button เว็บไซต์ GarmeRa on page 1, opens Core.WebUrl",webb!=null&&webb.Parent==pages[0]&&webb.Text=="เว็บไซต์ LazyTrader"&&webb.Tag as string==(string)typeof(Core).GetField("WebUrl",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.Instance).GetValue(null));
   // If the measured text is 120 wide, the button may be at most 160 wide.
   Check("q141 G3 PDF button fits its text (not 250)",manb!=null&&manb.Width<=TextRenderer.MeasureText(manb.Text,manb.Font).Width+40);
   Call(F,"ShowPage",1);Application.DoEvents();
   // For each combo, mx is the widest item text. cntBox also measures CountText for 1 to 11, so
   // texts outside its item list count too. With mx 100 and a 17-pixel scrollbar, widths above 157
   // fail. Every failure is appended to szf, so one check reports all the combos.
   string szf="";foreach(var cn in new[]{"vpsBox","symBox","cntBox","brokerBox"}){var z=GetFormField(F,cn) as ComboBox;if(z==null){szf+=cn+" missing;";continue;}int mx=0;for(int i=0;i<z.Items.Count;i++)mx=Math.Max(mx,TextRenderer.MeasureText(z.GetItemText(z.Items[i]),z.Font).Width);if(cn=="cntBox")for(int c=1;c<=11;c++)mx=Math.Max(mx,TextRenderer.MeasureText((string)Call(F,"CountText",c),z.Font).Width);if(z.Width>mx+SystemInformation.VerticalScrollBarWidth+40)szf+=cn+" "+z.Width+">"+mx+";";}
   Check("q141 G4 dropdowns fit content "+szf,szf=="");
   var fgF=typeof(SetupForm).GetField("ComboFlags",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.Instance);
   // The mask tests only the HorizontalCenter bit, so other flags may be set alongside it.
   Check("q141 G4 dropdown text centered",fgF!=null&&((TextFormatFlags)fgF.GetValue(null)&TextFormatFlags.HorizontalCenter)!=0);
   var bb=GetFormField(F,"brokerBox") as ComboBox;
   Check("q141 G5 broker dropdown = Exness only, on PgAcc (Q141b changed : was EA page)",bb!=null&&bb.Parent==pages[6]&&bb.Items.Count==1&&bb.Items[0].ToString()=="Exness"&&bb.SelectedIndex==0);
   CheckBox cu=GetFormField(F,"cUpd") as CheckBox,ce=GetFormField(F,"cEaUpd") as CheckBox,c5=GetFormField(F,"cMt5") as CheckBox,c1=GetFormField(F,"cEa") as CheckBox,cr=GetFormField(F,"cRst") as CheckBox,cuz=GetFormField(F,"cUninst") as CheckBox;
   // The tick for the EA-only update must sit below the full-update tick (a 2-pixel overlap is
   // allowed), above cMt5, and left-aligned with the full-update tick within 2 pixels.
   Check("q141 G6 two stacked update ticks, mockup text",cu!=null&&ce!=null&&cu.Text=="อัปเดต MT5 ทั้งชุด ( MT5 + EA + ค่าเซต ) — สำหรับเครื่องที่เคยติดตั้งแล้ว"&&ce.Text=="อัปเดตเฉพาะไฟล์ EA ( ไม่แตะ MT5 และค่าเซต )"&&ce.Parent==pages[1]&&ce.Top>=cu.Bottom-2&&ce.Bottom<=c5.Top+2&&Math.Abs(ce.Left-cu.Left)<=2);
   Check("q141 G14 step texts bracket style",cr.Text=="ตั้งรีสตาร์ท + ล้างข้อมูลบวม ทุกเสาร์ 08:00 ( เวลาไทย )"&&cuz.Text=="ถอนติดตั้ง ( ลบ EA LazyTrader ออกจาก MT5 ที่ติ๊ก )");
   (GetFormField(F,"ini") as Dictionary<string,string>)["installed"]="1";Call(F,"ShowPage",1);Application.DoEvents();
   var bue=GetFormField(F,"bUpdEa") as Control;
   Check("q141 G6 yellow update-EA button not shown (replaced by tick)",bue==null||!bue.Visible);
   if(ce!=null){
    // The other ticks are set first and ce is ticked last. The assertion expects setting Checked
    // alone to apply the exclusion, with no further call.
    cu.Checked=false;c5.Checked=true;c1.Checked=true;cr.Checked=true;ce.Checked=true;
    Check("q141 G7 UI tick eaupd -> others off",!cu.Checked&&!c5.Checked&&!c1.Checked&&!cr.Checked&&!cuz.Checked);
    cuz.Checked=true;
    Check("q141 G7 UI tick un -> eaupd off",!ce.Checked&&cuz.Checked);
    c1.Checked=true;
    Check("q141 G7 UI tick ea -> un off",c1.Checked&&!cuz.Checked);
    // Both update ticks are cleared, so the later checks start from a plain install selection.
    ce.Checked=false;cu.Checked=false;
   }
   var pwCap=GetFormField(F,"pwLbl") as Control;var plk=GetFormField(F,"pullLink") as Control;var pb=GetFormField(F,"pwBox") as TextBox;
   // 0x2022 is the bullet character. UseSystemPasswordChar must be off because it takes precedence
   // over PasswordChar.
   Check("q141 G8 2.5 label + small dot mask",pwCap!=null&&pwCap.Text=="Account Password เลขพอร์ต ( ทุกพอร์ตต้องตั้งรหัสเหมือนกัน )"&&pb.PasswordChar==0x2022&&!pb.UseSystemPasswordChar&&pwCap.Right<=pages[1].ClientSize.Width);
   Check("q141 G9 pull link neutral text",plk!=null&&plk.Text=="ดึงเลขพอร์ตจากเว็บโบรกเกอร์");
   Label hT=GetFormField(F,"hTitle") as Label,hS=GetFormField(F,"hSub") as Label;
   // The header labels are shared by all pages, so each title is read right after its ShowPage
   // call.
   Call(F,"ShowPage",1);var t1=hT.Text;Call(F,"ShowPage",2);var t2=hT.Text;var s2=hS.Text;Call(F,"ShowPage",pgPw);var t3=hT.Text;var s3=hS.Text;
   Check("q141 G11 titles ตั้งค่า EA / ตั้งค่า Dashboard / ตั้งค่า Dashboard Password",t1=="ตั้งค่า EA"&&t2=="ตั้งค่า Dashboard"&&t3=="ตั้งค่า Dashboard Password"&&s3=="ต้องตั้ง Password ก่อนติดตั้ง");
   Check("q141 G10 Dashboard subtitle เชื่อม EA กับแดชบอร์ด",s2=="เชื่อม EA กับแดชบอร์ด");
   var bad="";var gre=new System.Text.RegularExpressions.Regex("Google Sheet|\\bIB\\b|Agent");
   // The header text is read after ShowPage, while the controls of pages[p] are scanned whatever
   // page is showing. The \b anchors let IB inside longer words pass.
   for(int p=0;p<pages.Length;p++){Call(F,"ShowPage",p==3?0:p);if(gre.IsMatch(hT.Text+" "+hS.Text))bad+="head"+p+";";foreach(Control c in pages[p].Controls)if(gre.IsMatch(c.Text??""))bad+=c.Text+";";}
   Check("q141 no Google Sheet / IB / Agent on customer screens "+bad,bad=="");
   // The source folder is the sibling "GarmeRa_Setup_ซอร์ส" of the folder named by LT_SRC_KIT; a
   // trailing backslash is trimmed so GetDirectoryName returns the parent and not the kit folder
   // itself.
   string kit=Environment.GetEnvironmentVariable("LT_SRC_KIT");string srcd=string.IsNullOrEmpty(kit)?"":System.IO.Path.Combine(System.IO.Path.GetDirectoryName(kit.TrimEnd('\\')),"GarmeRa_Setup_ซอร์ส");
   // If LT_SRC_KIT is unset, srcd is empty and the file names resolve against the working
   // directory.
   var bad2="";int nf=0;var pr=new System.Text.RegularExpressions.Regex("ราคา|ซื้อ|คอร์ส|\\bIB\\b|กำไร");
   foreach(string f2 in new[]{"Setup.cs","Hub.cs"}){
    // Missing files are skipped, but the check requires both to be found (nf==2).
    string fp=System.IO.Path.Combine(srcd,f2);if(!System.IO.File.Exists(fp))continue;nf++;
    string[] lns=System.IO.File.ReadAllLines(fp,System.Text.Encoding.UTF8);
    for(int i=0;i<lns.Length;i++)foreach(string s4 in StringLiterals(lns[i])){
     // A single capital letter joined by an underscore to that word is removed before matching, so
     // such identifiers inside strings are not flagged.
     string t4=System.Text.RegularExpressions.Regex.Replace(s4,"[A-Z]_คอร์ส","");
     // Hits are reported as file and 1-based line number.
     if(pr.IsMatch(t4))bad2+=f2+":"+(i+1)+";";
    }
   }
   Check("v1331fix no ราคา/ซื้อ/คอร์ส/IB/กำไร in customer strings ("+nf+" files) "+bad2,nf==2&&bad2=="");
   Check("v1331fix pair code text = 60 วินาที",Hub.BadCode.Contains("60 วินาที")&&!Hub.BadCode.Contains("10 นาที"));
   var dpw=GetFormField(F,"dpwBox") as TextBox;var dpm=GetFormField(F,"dpwMsg") as Control;
   // AskHook is swapped for a lambda that records the prompt and answers false. The finally block
   // restores it even if Next throws.
   c1.Checked=true;dpw.Text="";Call(F,"ShowPage",pgPw);string asked=null;var prev=SetupForm.AskHook;SetupForm.AskHook=m=>{asked=m;return false;};
   try{Call(F,"Next");}finally{SetupForm.AskHook=prev;}
   // asked staying null shows that the empty password stopped Next before any confirmation was
   // raised.
   Check("q141 G13 Password empty + ใส่ EA = stay, red msg, no confirm",(int)GetFormField(F,"page")==pgPw&&asked==null&&dpm.Text.Contains("ต้องตั้ง Password"));
   Call(F,"ShowPage",4);Application.DoEvents();
   Button bm=GetFormField(F,"bDoneMt5") as Button,bd=GetFormField(F,"bDoneDash") as Button,bw=GetFormField(F,"bDoneWeb") as Button;
   // One row means an equal Top, strictly increasing positions with gaps between the buttons, and
   // the last button inside the page width.
   Check("q141 G12 done page 3 buttons mockup text, one row, fit",bm!=null&&bd!=null&&bw!=null&&bm.Parent==pages[4]&&bm.Text=="เปิดโฟลเดอร์ MT5 ที่ติดตั้ง"&&bd.Text=="เปิดหน้า Dashboard"&&bw.Text=="เปิดเว็บไซต์ LazyTrader"&&bm.Top==bd.Top&&bd.Top==bw.Top&&bm.Right<bd.Left&&bd.Right<bw.Left&&bw.Right<=pages[4].ClientSize.Width);
   bool noExtra=true;foreach(Control c in pages[4].Controls)if(c.Visible&&(c.Text=="เปิดโฟลเดอร์ผล"||c.Text.StartsWith("คัดลอกสคริปต์อัปเดต")))noExtra=false;
   Check("q141 G12 old result/copy buttons not shown on done page",noExtra);
   // running is forced false before Back is clicked, and the page reached is then compared with
   // the password page index.
   SetFld(F,"running",false);((Button)GetFormField(F,"bBack")).PerformClick();
   Check("q141 G12 Back on done page -> Password page",(int)GetFormField(F,"page")==pgPw);
   F.Close();
  }finally{if(F!=null)F.Dispose();}
 }
 /// <summary>
 /// Searches only the direct children of p and returns the first one the predicate accepts, or null
 /// if none does.
 /// </summary>
 static Control Under(Control p,Func<Control,bool> f){foreach(Control c in p.Controls)if(f(c))return c;return null;}
}
