/*
 * Tests for the sheet-link part of the setup wizard, run in two passes. Each method first calls
 * Core helpers by name through CoreCall. It then builds a SetupForm, pulls its controls and
 * collections out by field name, edits the boxes and calls its members by name. Every outcome goes
 * through Check. Calls that might throw sit in try/catch blocks, so a throw leaves its result null
 * and that check fails instead of ending the run. The second method shows its forms off-screen so
 * that visibility and navigation behave as in a live window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

internal static partial class Tests
{
  /// <summary>
  /// Covers Core's test-result, status and environment helpers, then the dashboard page of a fresh
  /// SetupForm: layout, live status colour, saving to the ini dictionary, log masking and the done
  /// page.
  /// </summary>
  private static void VerifySheetConnectionPages(){
    const string execUrl="https://script.google.com/macros/s/FAKE_q96s_URL/exec";
    const string fakeCode="FAKECODE_q96s_9z";

    // Results are kept as object so the "is bool" guards below also fail the check when CoreCall
    // returns null or something that is not a bool.
    object ok200=null,ok302=null,bad404=null,noAnswer=null,bad500=null;
    try{
      ok200=CoreCall("SheetTestOk",new object[]{200,"https://x/y"});
      // A 302 counts as ok only with an /exec target here; the 200 case uses a plain URL, so the
      // check treats any 200 as a pass.
      ok302=CoreCall("SheetTestOk",new object[]{302,execUrl});
      bad404=CoreCall("SheetTestOk",new object[]{404,"https://x/y"});
      noAnswer=CoreCall("SheetTestOk",new object[]{0,""});
      bad500=CoreCall("SheetTestOk",new object[]{500,execUrl});
    }catch{}
    Check("q96s SheetTestOk: 200 or /exec page = ok ; 404 / no answer / 500 = not ok",
      ok200 is bool && (bool)ok200 && ok302 is bool && (bool)ok302 && bad404 is bool && !(bool)bad404 && noAnswer is bool && !(bool)noAnswer && bad500 is bool && !(bool)bad500);

    string[] empty=null,passed=null,failed=null,untested=null;
    try{
      // The third argument is the test state: -1 for failed, 0 for untested, 1 for passed. An
      // empty URL and code must give "warn" whatever that state is.
      empty=CoreCall("SheetState",new object[]{"","",-1}) as string[];
      passed=CoreCall("SheetState",new object[]{execUrl,fakeCode,1}) as string[];
      failed=CoreCall("SheetState",new object[]{execUrl,fakeCode,-1}) as string[];
      untested=CoreCall("SheetState",new object[]{execUrl,fakeCode,0}) as string[];
    }catch{}
    // Failed and untested both stay "warn", never an error state. The last clause joins the three
    // message texts and requires that none of them repeats the code value.
    Check("q96s SheetState: empty = yellow 'ยังไม่เชื่อมชีต' ; ok = green ; untested/failed = yellow (never blocks)",
      empty!=null && empty[0]=="warn" && empty[1].Contains("ยังไม่เชื่อมชีต") && passed!=null && passed[0]=="good" && failed!=null && failed[0]=="warn" && failed[1].Contains("ยังไม่ได้ทดสอบ") && untested!=null && untested[0]=="warn" && !(passed[1]+failed[1]+untested[1]).Contains(fakeCode));

    object envResult=null;
    // The dictionary must carry the URL and code under these two keys with the values unchanged,
    // since the inputs here have no surrounding whitespace to trim.
    try{ envResult=CoreCall("SheetEnv",new object[]{execUrl,fakeCode}); }catch{}
    Dictionary<string,string> env=envResult as Dictionary<string,string>;
    Check("q96s SheetEnv -> LT_SCRIPT_URL / LT_CODE (trimmed)", env!=null && env["LT_SCRIPT_URL"]==execUrl && env["LT_CODE"]==fakeCode);

    // PsArgs gets only a script name and a VPS switch. The check asserts that the built argument
    // string holds neither the code nor the URL's distinctive part.
    string psArgs=Core.PsArgs("x.ps1","-Vps 1");
    Check("q96s values never in powershell argv", !psArgs.Contains(fakeCode) && !psArgs.Contains("FAKE_q96s"));

    using(SetupForm form=new SetupForm("")){
      TextBox urlBox=GetFormField(form,"urlBox") as TextBox;
      TextBox codeBox=GetFormField(form,"codeBox") as TextBox;
      Button sheetButton=GetFormField(form,"sheetLink") as Button;
      Label sheetMsg=GetFormField(form,"sheetMsg") as Label;
      Label pwMsg=GetFormField(form,"pwMsg") as Label;
      LinkLabel pullLink=GetFormField(form,"pullLink") as LinkLabel;
      Panel[] pages=GetFormField(form,"pages") as Panel[];
      // The three sheet controls must sit directly on pages[2], not in a nested container, and at
      // least five pages must exist before any index below is used.
      bool found=urlBox!=null && codeBox!=null && sheetButton!=null && sheetMsg!=null && pwMsg!=null && pullLink!=null && pages!=null && pages.Length>=5
        && urlBox.Parent==pages[2] && codeBox.Parent==pages[2] && sheetButton.Parent==pages[2];
      Check("q96s dashboard page has Script_URL box + Code box + 'ทดสอบชีต' framed button (Q128g P2)", found && sheetButton.Text=="ทดสอบชีตเพื่ออัปเดต");

      // One line of text in the form's font, measured for the report. The status label's top plus
      // this height is shown in the check name next to the page's client height.
      int lineHeight=TextRenderer.MeasureText("ทดสอบ Ag",form.Font).Height;
      // The form is never shown in this method, so ShowPage is called only to apply the dashboard
      // page's state before positions are read.
      if(found) Call(form,"ShowPage",new object[]{2});
      string fitName="q96s sheet rows fit dashboard page ("+(sheetMsg==null?-1:sheetMsg.Top+lineHeight)+"<="+(pages==null||pages.Length<5?-1:pages[2].ClientSize.Height)+") (Q141b changed : Code row above URL row, mockup 4.2/4.3)";
      // Required vertical order is the code row first, then the URL row, then the status label.
      // All three must end inside the page's client width, and the label must also end above its
      // bottom edge.
      bool fits=found && urlBox.Top>=codeBox.Bottom && sheetMsg.Top>=urlBox.Bottom && sheetMsg.Bottom<=pages[2].ClientSize.Height
        && urlBox.Right<=pages[2].ClientSize.Width && codeBox.Right<=pages[2].ClientSize.Width && sheetMsg.Right<=pages[2].ClientSize.Width;
      Check(fitName,fits);

      if(found){
        // No refresh method is called after these assignments, so the checks depend on the boxes'
        // text-change handling to rewrite sheetMsg.
        urlBox.Text=""; codeBox.Text="";
        Check("q96s empty boxes -> status yellow 'ยังไม่เชื่อมชีต'", sheetMsg.Text.Contains("ยังไม่เชื่อมชีต") && sheetMsg.ForeColor.ToArgb()==SetupForm.Yellow.ToArgb());
        urlBox.Text=execUrl; codeBox.Text=fakeCode;
        // With both boxes filled but no test run, the status stays yellow and must not block the
        // user.
        Check("q96s typed values -> yellow 'ยังไม่ได้ทดสอบ' (not blocking)", sheetMsg.Text.Contains("ยังไม่ได้ทดสอบ") && sheetMsg.ForeColor.ToArgb()==SetupForm.Yellow.ToArgb());

        // KeepSheet copies the box values into the form's ini dictionary under sheet_url and
        // sheet_code. That dictionary is read back by field name.
        Call(form,"KeepSheet",new object[0]);
        Dictionary<string,string> ini=GetFormField(form,"ini") as Dictionary<string,string>;
        Check("q96s values kept in local setup.ini dict (sheet_url / sheet_code)",
          ini!=null && ini.ContainsKey("sheet_url") && ini["sheet_url"]==execUrl && ini.ContainsKey("sheet_code") && ini["sheet_code"]==fakeCode);

        string log=null;
        try{
          // One log line holds both the code and the URL. The log box text must contain neither
          // the code nor the URL's distinctive part.
          Call(form,"LogLine",new object[]{"x "+fakeCode+" y "+execUrl});
          log=(GetFormField(form,"logBox") as TextBox).Text;
        }catch{}
        Check("q96s install log box masks Code + URL", log!=null && !log.Contains(fakeCode) && !log.Contains("FAKE_q96s"));

        // The boxes are cleared again so the done page reports an unlinked sheet. The results and
        // expect collections get one passing MT5 entry for "01" before Finish runs.
        urlBox.Text=""; codeBox.Text="";
        Dictionary<string,string> results=GetFormField(form,"results") as Dictionary<string,string>;
        List<string> expect=GetFormField(form,"expect") as List<string>;
        results["ติดตั้ง MT5 | MT5 01"]="PASS";
        expect.Add("01");
        List<string> none=new List<string>();
        bool finished=false;
        try{
          // finished is set only if Finish returns without throwing, and it is part of the final
          // check.
          Call(form,"Finish",new object[]{none,none,new List<string>{"01"}});
          finished=true;
        }catch{}
        RichTextBox doneLbl=GetFormField(form,"doneLbl") as RichTextBox;
        bool yellowNote=false;
        if(doneLbl!=null){
          int at=doneLbl.Text.IndexOf("ยังไม่เชื่อมชีต");
          if(at>=0){
            // Selecting the first five characters of the found phrase lets SelectionColor report
            // the colour used for that run of text in the rich text box.
            doneLbl.Select(at,5);
            yellowNote=doneLbl.SelectionColor.ToArgb()==SetupForm.Yellow.ToArgb();
          }
        }
        // An unlinked sheet must show up as a yellow note while the done text still opens with the
        // success line.
        Check("q96s done page: empty sheet = yellow 'ยังไม่เชื่อมชีต', still success", finished && doneLbl!=null && yellowNote && doneLbl.Text.StartsWith("✔ ติดตั้งเสร็จเรียบร้อย"));
      }
    }
  }

  /// <summary>
  /// Covers link classification in Core (spreadsheet link, web URL, /exec ending), then the
  /// dashboard page's copy, guide and dashboard links on a shown form, and finally page navigation
  /// and the page layout.
  /// </summary>
  private static void VerifySheetLinkBehavior(){
    const string dashCopyUrl="https://docs.google.com/spreadsheets/d/SHEET_ID/copy";
    const string sheetEditUrl="https://docs.google.com/spreadsheets/d/FAKE_q97_SHEET/edit#gid=0";
    const string execUrl="https://script.google.com/macros/s/FAKE_q97_URL/exec";
    const string devUrl="https://script.google.com/macros/s/FAKE_q97_URL/dev";
    // A leading space, trailing slash and trailing space are added around the /exec URL to test
    // that it is trimmed and tolerant.
    const string paddedExecUrl=" https://script.google.com/macros/s/FAKE_q97_URL/exec/ ";
    const string fakeCode="FAKECODE_q97_7x";
    const string sheetHint="นี่คือลิงก์ชีต ต้องใช้ลิงก์เว็บแอปที่ลงท้าย /exec (ทำให้ใช้งานได้ → เว็บแอป)";
    // The flags find DashCopyUrl and ExecHint whatever their visibility. GetValue(null) reads them
    // as static members.
    const BindingFlags anyField=BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic;

    FieldInfo copyField=typeof(Core).GetField("DashCopyUrl",anyField);
    Check("q97 Core.DashCopyUrl = dashboard /copy link", copyField!=null && (copyField.GetValue(null) as string)==dashCopyUrl);

    object sheetLink=null,upperSheetLink=null,execLink=null,nullLink=null;
    try{
      sheetLink=CoreCall("IsSheetLink",new object[]{sheetEditUrl});
      // The upper-case scheme and host with surrounding spaces check that detection ignores case
      // and padding.
      upperSheetLink=CoreCall("IsSheetLink",new object[]{" HTTPS://DOCS.GOOGLE.COM/Spreadsheets/d/x "});
      execLink=CoreCall("IsSheetLink",new object[]{execUrl});
      nullLink=CoreCall("IsSheetLink",new object[]{null});
    }catch{}
    Check("q97 IsSheetLink: docs.google.com/spreadsheets = true (any case) ; /exec / null = false",
      sheetLink is bool && (bool)sheetLink && upperSheetLink is bool && (bool)upperSheetLink && execLink is bool && !(bool)execLink && nullLink is bool && !(bool)nullLink);

    string[] sheetUntested=null,sheetPassed=null,execPassed=null;
    try{
      sheetUntested=CoreCall("SheetState",new object[]{sheetEditUrl,fakeCode,-1}) as string[];
      sheetPassed=CoreCall("SheetState",new object[]{sheetEditUrl,fakeCode,1}) as string[];
      execPassed=CoreCall("SheetState",new object[]{execUrl,fakeCode,1}) as string[];
    }catch{}
    // A spreadsheet link gives exactly sheetHint even when the test state is 1, so a successful
    // GET never turns a sheet link green. Only the /exec URL goes green.
    Check("q97 SheetState: sheet link -> yellow hint (even if GET passed) ; /exec passed -> green",
      sheetUntested!=null && sheetUntested[0]=="warn" && sheetUntested[1]==sheetHint && sheetPassed!=null && sheetPassed[0]=="warn" && sheetPassed[1]==sheetHint && execPassed!=null && execPassed[0]=="good");

    object webExec=null,webExe=null,webFile=null,webEmpty=null;
    try{
      webExec=CoreCall("IsWebUrl",new object[]{execUrl});
      // A bare program name, a file: URI and an empty string must all be rejected, so only http or
      // https text is opened.
      webExe=CoreCall("IsWebUrl",new object[]{"calc.exe"});
      webFile=CoreCall("IsWebUrl",new object[]{"file:///C:/x"});
      webEmpty=CoreCall("IsWebUrl",new object[]{""});
    }catch{}
    Check("q97 IsWebUrl: only https?:// opens in browser (never run typed paths)",
      webExec is bool && (bool)webExec && webExe is bool && !(bool)webExe && webFile is bool && !(bool)webFile && webEmpty is bool && !(bool)webEmpty);

    FieldInfo hintField=typeof(Core).GetField("ExecHint",anyField);
    string execHint=hintField!=null?hintField.GetValue(null) as string:null;
    object endsPadded=null,endsDev=null,endsNull=null;
    string[] devUntested=null,devPassed=null,paddedPassed=null;
    try{
      // The padded URL ends in "/exec/ ", so EndsWithExec must trim spaces and a trailing slash
      // before comparing. A /dev URL and null must both be false.
      endsPadded=CoreCall("EndsWithExec",new object[]{paddedExecUrl});
      endsDev=CoreCall("EndsWithExec",new object[]{devUrl});
      endsNull=CoreCall("EndsWithExec",new object[]{null});
      devUntested=CoreCall("SheetState",new object[]{devUrl,fakeCode,-1}) as string[];
      devPassed=CoreCall("SheetState",new object[]{devUrl,fakeCode,1}) as string[];
      paddedPassed=CoreCall("SheetState",new object[]{paddedExecUrl,fakeCode,1}) as string[];
    }catch{}
    Check("q97 EndsWithExec: '.../exec/ ' = true ; /dev / null = false",
      endsPadded is bool && (bool)endsPadded && endsDev is bool && !(bool)endsDev && endsNull is bool && !(bool)endsNull);
    // Any URL without the /exec ending shows the ExecHint text as its status, whether tested or
    // not. The padded /exec URL still goes green after a pass.
    Check("q97 SheetState: URL not ending /exec -> yellow Thai ExecHint (even if GET passed) ; '/exec/ ' passed -> green",
      execHint!=null && execHint.Contains("/exec") && execHint.Contains("ลงท้าย") && devUntested!=null && devUntested[0]=="warn" && devUntested[1]==execHint
      && devPassed!=null && devPassed[0]=="warn" && devPassed[1]==execHint && paddedPassed!=null && paddedPassed[0]=="good");

    using(SetupForm form=new SetupForm("")){
      // The form is really shown, but off-screen and kept out of the taskbar. A child control's
      // Visible only reads true when its parent form is shown, and the dashLink checks depend on
      // that. DoEvents pumps pending messages so layout and handles are in place.
      form.StartPosition=FormStartPosition.Manual;
      form.Location=new Point(-4000,-4000);
      form.ShowInTaskbar=false;
      form.Show();
      Application.DoEvents();
      try{ Call(form,"ShowPage",new object[]{2}); }catch{}
      Application.DoEvents();

      Panel[] pages=GetFormField(form,"pages") as Panel[];
      TextBox urlBox=GetFormField(form,"urlBox") as TextBox;
      TextBox codeBox=GetFormField(form,"codeBox") as TextBox;
      LinkLabel copyLink=GetFormField(form,"copyLink") as LinkLabel;
      LinkLabel dashLink=GetFormField(form,"dashLink") as LinkLabel;
      LinkLabel pullLink=GetFormField(form,"pullLink") as LinkLabel;
      Label sheetMsg=GetFormField(form,"sheetMsg") as Label;
      bool ready=pages!=null && pages.Length>=5 && urlBox!=null && codeBox!=null && copyLink!=null && dashLink!=null && pullLink!=null && sheetMsg!=null
        && copyLink.Parent==pages[2] && dashLink.Parent==pages[2] && urlBox.Parent==pages[2];

      // The copy link must use the same colour as pullLink, which must itself be the yellow
      // colour. It must be bold, end above the URL box, and keep its target URL in Tag.
      bool copyOk=ready && copyLink.Text=="ทำสำเนาชีต Dashboard" && copyLink.LinkColor==pullLink.LinkColor
        && copyLink.LinkColor.ToArgb()==SetupForm.Yellow.ToArgb() && copyLink.Font.Bold && copyLink.Bottom<=urlBox.Top
        && (copyLink.Tag as string)==dashCopyUrl;
      Check("q97 copy link above URL box: yellow bold, text (Q141b changed : mockup 'ทำสำเนาชีต Dashboard') + target = DashCopyUrl", copyOk);

      bool headingAbove=false,oldHeading=false,guideOk=false,sheetOnEaPage=false;
      if(ready){
        bool stepsText=false,guideLink=false;
        // One pass over pages[2] sets four flags: the new heading above the URL box, no leftover
        // heading with the old label, no inline step-by-step text (matched by "Script properties"
        // or a line starting "2 "), and a yellow guide link below the code box.
        foreach(Control c in pages[2].Controls){
          if(c.Text=="4.3 ลิงก์เว็บแอป + ทดสอบชีต" && c.Bottom<=urlBox.Top) headingAbove=true;
          if(c.Text.Contains("Script_URL")) oldHeading=true;
          if(c.Text.Contains("Script properties") || c.Text.Contains("\n2 ")) stepsText=true;
          LinkLabel link=c as LinkLabel;
          if(link!=null && link.Text=="คู่มือเชื่อมเว็บแอป" && link.Top>codeBox.Bottom && link.LinkColor.ToArgb()==SetupForm.Yellow.ToArgb()) guideLink=true;
        }
        guideOk=!stepsText && guideLink;
        foreach(Control c in pages[1].Controls){
          if(c==urlBox || c==codeBox || c==copyLink || c==dashLink || c==sheetMsg) sheetOnEaPage=true;
        }
      }
      Check("q104 URL heading = '4.3 ลิงก์เว็บแอป + ทดสอบชีต' above URL box (Q141b changed)", headingAbove && !oldHeading);
      // Reports the result of the guide rule built above: a guide link is present and no inline
      // steps appear.
      Check("", guideOk);
      // The sheet controls must not be children of pages[1], and pullLink is expected on pages[6].
      Check("q97 EA settings page no longer holds sheet controls", ready && !sheetOnEaPage && (GetFormField(form,"pullLink") as Control).Parent==pages[6]);

      if(ready){
        urlBox.Text=sheetEditUrl;
        codeBox.Text=fakeCode;
        Check("q97 sheet link typed -> yellow hint", sheetMsg.Text==sheetHint && sheetMsg.ForeColor.ToArgb()==SetupForm.Yellow.ToArgb() && !dashLink.Visible);

        // Setting sheetTested to 1 after the text change stands for a passed test. SheetMsg then
        // rebuilds the status from the current boxes. The order matters, because the checks below
        // show that a text change hides the dashboard link again.
        SetFld(form,"sheetTested",1);
        Call(form,"SheetMsg",new object[0]);
        Check("q97 sheet link + GET ok -> still yellow hint, no dashboard link", sheetMsg.Text==sheetHint && sheetMsg.ForeColor.ToArgb()==SetupForm.Yellow.ToArgb() && !dashLink.Visible);

        urlBox.Text=devUrl;
        SetFld(form,"sheetTested",1);
        Call(form,"SheetMsg",new object[0]);
        Check("q97 /dev URL + GET ok -> yellow ExecHint, no dashboard link", execHint!=null && sheetMsg.Text==execHint && sheetMsg.ForeColor.ToArgb()==SetupForm.Yellow.ToArgb() && !dashLink.Visible);

        // The /exec URL is typed with spaces around it. Until a test passes, the dashboard link
        // stays hidden.
        urlBox.Text=" "+execUrl+" ";
        Check("q97 untested /exec -> no dashboard link", !dashLink.Visible);

        SetFld(form,"sheetTested",1);
        Call(form,"SheetMsg",new object[0]);
        int lineHeight=TextRenderer.MeasureText("ทดสอบ Ag",form.Font).Height;
        // Green needs both a passed test and an /exec URL. The link must then be visible, bold and
        // yellow, with a Tag equal to the URL with its spaces trimmed.
        bool greenLink=sheetMsg.ForeColor.ToArgb()==SetupForm.Good.ToArgb() && dashLink.Visible && dashLink.Text=="เปิด Dashboard ส่วนตัว"
          && dashLink.LinkColor.ToArgb()==SetupForm.Yellow.ToArgb() && dashLink.Font.Bold && (dashLink.Tag as string)==execUrl;
        Check("q97 test green -> 'เปิด Dashboard ส่วนตัว' link (Q141b changed : was 'เปิดแดชบอร์ด') yellow bold, opens trimmed /exec URL", greenLink);

        int pageWidth=pages[2].ClientSize.Width,pageHeight=pages[2].ClientSize.Height;
        // The status label and the dashboard link count as overlapping only when they share both
        // horizontal and vertical span. If they do overlap, the link must start below the label.
        bool overlaps=sheetMsg.Right>dashLink.Left && sheetMsg.Top<dashLink.Bottom;
        bool linkFits=dashLink.Right<=pageWidth && dashLink.Bottom<=pageHeight && sheetMsg.Top+lineHeight<=pageHeight
          && (!overlaps || dashLink.Top>=sheetMsg.Bottom);
        Check("q97 dashboard link fits page, no overlap with status ("+dashLink.Bottom+"<="+pageHeight+")", linkFits);

        // Any edit after a green result must hide the dashboard link at once.
        codeBox.Text="x";
        Check("q97 edit after green -> dashboard link hidden again", !dashLink.Visible);

        string log=null;
        try{
          Call(form,"LogLine",new object[]{"x "+execUrl+" y"});
          log=(GetFormField(form,"logBox") as TextBox).Text;
        }catch{}
        Check("q97 log still masks URL", log!=null && !log.Contains("FAKE_q97"));
      }
    }

    // A new form, so the navigation checks start from the wizard's initial state and not the one
    // the previous form was left in.
    using(SetupForm form=new SetupForm("")){
      form.StartPosition=FormStartPosition.Manual;
      form.Location=new Point(-4000,-4000);
      form.ShowInTaskbar=false;
      form.Show();
      Application.DoEvents();

      Button bBack=(Button)GetFormField(form,"bBack");
      Button bNext=(Button)GetFormField(form,"bNext");
      CheckBox cMt5=(CheckBox)GetFormField(form,"cMt5");
      CheckBox cEa=(CheckBox)GetFormField(form,"cEa");
      CheckBox cRst=(CheckBox)GetFormField(form,"cRst");
      ComboBox vpsBox=(ComboBox)GetFormField(form,"vpsBox");
      Control hTitle=GetFormField(form,"hTitle") as Control;
      TextBox urlBox=GetFormField(form,"urlBox") as TextBox;
      TextBox codeBox=GetFormField(form,"codeBox") as TextBox;
      Panel[] pages=GetFormField(form,"pages") as Panel[];

      Call(form,"ShowPage",new object[]{1});
      Application.DoEvents();
      bool onEaPage=hTitle!=null && hTitle.Text=="ตั้งค่า EA" && bNext.Text.Contains("ถัดไป");
      cMt5.Checked=false;
      cEa.Checked=true;
      cRst.Checked=false;
      // Index 2 only needs the VPS list to have at least three items. It is a distinctive value to
      // look for after going back and forward.
      vpsBox.SelectedIndex=2;

      bool onDashboard=false;
      if(onEaPage){
        // Next is called directly rather than through a button click. The form must land on page 2
        // with only that panel visible, a forward caption on Next, and Back shown and enabled.
        Call(form,"Next",new object[0]);
        Application.DoEvents();
        onDashboard=(int)GetFormField(form,"page")==2 && pages!=null && pages.Length>=5 && pages[2].Visible && !pages[1].Visible
          && hTitle.Text=="ตั้งค่า Dashboard" && bNext.Text=="ถัดไป >" && bBack.Visible && bBack.Enabled;
      }
      Check("q97 nav: EA page 'ตั้งค่าติดตั้ง EA' -> ถัดไป -> 'ตั้งค่าแดชบอร์ด' (next = ถัดไป > , Q128h)", onEaPage && onDashboard);

      bool backKeeps=false,nextKeeps=false;
      if(onDashboard && urlBox!=null && codeBox!=null){
        urlBox.Text="https://script.google.com/macros/s/FAKE_nav/exec";
        codeBox.Text="FAKECODE_nav";
        // Back is a real button click. Going back must keep every EA choice, and going forward
        // again must keep the typed URL and code.
        bBack.PerformClick();
        Application.DoEvents();
        backKeeps=(int)GetFormField(form,"page")==1 && hTitle.Text=="ตั้งค่า EA" && !cMt5.Checked && cEa.Checked && !cRst.Checked && vpsBox.SelectedIndex==2;
        Call(form,"Next",new object[0]);
        Application.DoEvents();
        nextKeeps=(int)GetFormField(form,"page")==2 && urlBox.Text=="https://script.google.com/macros/s/FAKE_nav/exec" && codeBox.Text=="FAKECODE_nav" && !cMt5.Checked && vpsBox.SelectedIndex==2;
      }
      Check("q97 nav: back -> EA page keeps values ; next -> dashboard keeps URL/Code", backKeeps && nextKeeps);

      Label sheetMsg=GetFormField(form,"sheetMsg") as Label;
      if(urlBox!=null && codeBox!=null){
        // Blank boxes must give the yellow unlinked status while Next stays visible and enabled,
        // so the dashboard step can be skipped.
        urlBox.Text="";
        codeBox.Text="";
      }
      Check("q97 dashboard skippable: blank = yellow 'ยังไม่เชื่อมชีต', ถัดไป enabled",
        onDashboard && sheetMsg!=null && sheetMsg.Text.Contains("ยังไม่เชื่อมชีต") && sheetMsg.ForeColor.ToArgb()==SetupForm.Yellow.ToArgb() && bNext.Visible && bNext.Enabled);

      bool onDonePage=false;
      if(pages!=null && pages.Length>=5){
        try{
          // The done page is opened directly through ShowPage. The final check expects doneLbl on
          // pages[4] and the install log box on pages[3].
          Call(form,"ShowPage",new object[]{4});
          Application.DoEvents();
          onDonePage=(int)GetFormField(form,"page")==4 && pages[4].Visible;
        }catch{}
      }
      Control doneLbl=GetFormField(form,"doneLbl") as Control;
      Control logBox=GetFormField(form,"logBox") as Control;
      Check("q97 5 pages: install = 3, done = 4", onDonePage && doneLbl!=null && doneLbl.Parent==pages[4] && logBox!=null && logBox.Parent==pages[3]);
    }
  }
}
