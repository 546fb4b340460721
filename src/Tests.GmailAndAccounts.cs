/*
 * Checks the setup form's Gmail licence dialog, sheet link display, guide link, back navigation,
 * password page and log masking, along with the Core licence and account helpers. Private
 * SetupForm fields and methods are reached by name through GetFormField, SetFld and Call, and
 * static Core methods through CoreCall; each outcome goes to Check. Scripted driver objects stand
 * in for the network and the user: they replace Core.LicHttp and the form's askGmail and guideHook
 * delegates, and each runner sets these back to null when it finishes. RunGmailDialogTests works
 * on a form and ini map it is given and restores them in a finally block, while
 * RunKeyAndAccountTests builds its own off-screen form and disposes it.
 */
using System;
using System.Collections.Generic;

internal static partial class Tests {
    // ---------- Gmail pill, sheet UX, early version guard ----------
    private static void RunGmailDialogTests(SetupForm f, System.Windows.Forms.Panel[] pg, Dictionary<string, string> ini) {
        // The driver stands in for both the Gmail prompt (Ask, counted in asked) and the licence
        // fetch (Fetch, counted in calls, answering with reply), so each check can tell whether
        // the user was asked and whether the server was reached.
        var drv = new ControlDriver();
        // Control.OnClick is protected, so it is found by reflection and handed to the driver;
        // ClickControl can then raise a click on any control, including ones without PerformClick.
        drv.ClickMethod = typeof(System.Windows.Forms.Control).GetMethod("OnClick",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Action<System.Windows.Forms.Control> clickBtn = drv.ClickControl;
        // เคลียร์ lic_* เดิม(ของจริงในเครื่อง dev) กัน prompt หลอก
        string[] licKeys = { "lic_gmail", "lic_bid", "lic_sig" };
        var licBak = new Dictionary<string, string>();
        // Any stored lic_* values are moved into licBak and removed, so the form starts with no
        // login and the "not saved" checks see only what this test writes; the finally block puts
        // them back.
        foreach (var k in licKeys) { if (ini.ContainsKey(k)) { licBak[k] = ini[k]; ini.Remove(k); } }
        // GetFormField returns null for an unknown name, so these as-casts yield null instead of
        // throwing.
        var gmailBtn = GetFormField(f, "gmailBtn") as System.Windows.Forms.Control;
        var chgBtn = GetFormField(f, "chgBtn") as System.Windows.Forms.Control;
        var gmailBox = GetFormField(f, "gmailBox") as System.Windows.Forms.TextBox;
        var urlBox = GetFormField(f, "urlBox") as System.Windows.Forms.TextBox;
        var codeBox = GetFormField(f, "codeBox") as System.Windows.Forms.TextBox;
        var gmailMsg = GetFormField(f, "gmailMsg") as System.Windows.Forms.Label;
        var loginLbl = GetFormField(f, "loginLbl") as System.Windows.Forms.Label;
        // The counters start at zero because the checks compare absolute counts: calls must stay 0
        // after the three rejected inputs, become 1 after the non-purchaser and 2 after the
        // purchaser.
        drv.asked = 0; drv.calls = 0;
        drv.Answer = null;
        // An OK reply carries a buyer id and a signature after the status, which are expected to
        // land in lic_bid and lic_sig.
        drv.reply = "LIC|OK|LTABCDEF1234|0123456789abcdef0123456789abcdef";
        string urlSave = urlBox.Text, codeSave = codeBox.Text;
        // From here on the prompt and the network are scripted, so everything up to the finally
        // must run inside try to make sure these delegates are always removed.
        SetFld(f, "askGmail", new Func<string, string>(drv.Ask));
        Core.LicHttp = drv.Fetch;
        try {
            // host.Tick is later installed as guideHook and counts how many times the guide is
            // opened.
            var host = new DriverHost();
            host.Driver = drv;
            // ปุ่ม Gmail เปิด dialog , เลือกบัญชีต้อง re-verify
            Call(f, "ShowPage", 0);
            gmailBox.Text = "";
            drv.Answer = null;
            // A null Answer acts as a cancelled dialog: asked rises to 1 but Fetch is never
            // reached.
            clickBtn(gmailBtn);
            Check("q141c P0-a Gmail pill opens the Gmail dialog", drv.asked == 1);
            Check("q141c P0-a dialog cancelled = blocked (no server call, nothing saved, card no mail)",
              drv.calls == 0 && !ini.ContainsKey("lic_gmail") && !loginLbl.Text.Contains("@"));
            // Input made only of spaces is handled like empty input: a red message and no server
            // call.
            drv.Answer = "  "; clickBtn(gmailBtn);
            Check("q141c P0-a no Gmail typed = blocked + red msg",
              drv.calls == 0 && !ini.ContainsKey("lic_gmail") && gmailMsg.ForeColor == SetupForm.BadColor && gmailMsg.Text != "");
            // Text without an address shape fails before any fetch, so calls is still 0 and the
            // exact Thai error text is shown.
            drv.Answer = "not-a-mail"; clickBtn(gmailBtn);
            Check("q141c P0-a bad Gmail = 'เมลไม่ถูกต้อง', no call",
              drv.calls == 0 && gmailMsg.Text == "เมลไม่ถูกต้อง" && !ini.ContainsKey("lic_gmail") && !loginLbl.Text.Contains("not-a-mail"));
            // An ERR reply is the first answer that reaches the server; calls becomes 1 and
            // nothing is written to ini.
            drv.reply = "LIC|ERR|Gmail นี้ไม่อยู่ในรายชื่อผู้ซื้อ";
            drv.Answer = "stranger@gmail.com"; clickBtn(gmailBtn);
            Check("q141c P0-a non-purchaser Gmail = blocked, not saved, card not showing it",
              drv.calls == 1 && !ini.ContainsKey("lic_gmail") && gmailMsg.ForeColor == SetupForm.BadColor && !loginLbl.Text.Contains("stranger"));
            // With the OK reply restored, this purchaser is the second server call and all three
            // lic_* keys must hold the reply's values.
            drv.reply = "LIC|OK|LTABCDEF1234|0123456789abcdef0123456789abcdef";
            drv.Answer = "buyer.one@gmail.com"; clickBtn(gmailBtn);
            Check("q141c P0-a purchaser Gmail = LicRegister + lic_gmail/bid/sig saved",
              drv.calls == 2 && ini.ContainsKey("lic_gmail") && ini["lic_gmail"] == "buyer.one@gmail.com"
              && ini["lic_bid"] == "LTABCDEF1234" && ini["lic_sig"] == "0123456789abcdef0123456789abcdef");
            Check("q141c P0-a login card shows the Gmail + green msg",
              loginLbl.Text.Contains("buyer.one@gmail.com") && gmailMsg.ForeColor == SetupForm.Good);
            // askedNow is taken here so the check needs exactly one more prompt, whatever came
            // before; a cancelled change-account dialog must leave the current login in place.
            int askedNow = drv.asked; drv.Answer = null; // กด cancel ใน dialog เปลี่ยนบัญชี
            clickBtn(chgBtn);
            Check("q141c P0-a เปลี่ยนบัญชี reopens the same dialog ; cancel keeps the login",
              drv.asked == askedNow + 1 && ini.ContainsKey("lic_gmail") && loginLbl.Text.Contains("buyer.one@gmail.com"));
            // GmailForm is called directly with an empty string to build the dialog without
            // showing it, so its controls can be inspected; using disposes it afterwards.
            var g = Call(f, "GmailForm", "") as System.Windows.Forms.Form;
            if (g == null) { Check("q141c P0-a GmailForm exists", false); }
            else {
                using (g) {
                    bool hasLabel = false, hasOk = false, hasBox = false;
                    // AllControls walks nested containers, so the label, OK button and box are
                    // found at any depth.
                    foreach (System.Windows.Forms.Control w in AllControls(g)) {
                        if (w.Text == "ใส่ Gmail ที่ลงทะเบียนกับเว็บ GarmeRa") hasLabel = true;
                        if (w is System.Windows.Forms.Button && w.Text == "OK") hasOk = true;
                        if (w is System.Windows.Forms.TextBox) hasBox = true;
                    }
                    // A non-null AcceptButton means Enter confirms, and a back colour other than
                    // SystemColors.Control counts as the dark style.
                    Check("q141c P0-a Gmail dialog = label + box + OK, dark styled",
                      hasLabel && hasOk && hasBox && g.AcceptButton != null && g.BackColor != System.Drawing.SystemColors.Control);
                }
            }
            var dashShare = GetFormField(f, "dashShare") as System.Windows.Forms.Control;
            var dashLink = GetFormField(f, "dashLink") as System.Windows.Forms.Control;
            string priv = "https://script.google.com/macros/s/AKfycbPRIVATE123/exec";
            urlBox.Text = priv; codeBox.Text = "1234";
            // sheetTested = 1 makes SheetMsg take its "tested" branch; the check expects the
            // private URL only in dashLink.Tag and the share control hidden and not holding it.
            SetFld(f, "sheetTested", 1); Call(f, "SheetMsg");
            Check("q141c P1 sheet pass: private link on, share link hidden + no private URL",
              dashLink != null && dashLink.Tag as string == priv
              && dashShare != null && !dashShare.Visible
              && (dashShare.Tag as string) != priv);
            // ClickCount is reset before the hook is installed, so the check can expect exactly
            // one guide opening.
            host.ClickCount = 0;
            SetFld(f, "guideHook", new Action(host.Tick));
            Call(f, "ShowPage", 7);
            System.Windows.Forms.Control tg = null;
            // The link is found by its exact text on page index 7; if it is missing, tg stays
            // null, nothing is clicked and the check fails.
            foreach (System.Windows.Forms.Control w in AllControls(pg[7])) if (w.Text == "คู่มือการสร้างบอท Telegram") tg = w;
            if (tg != null) clickBtn(tg);
            Check("q141c P1 TG guide link opens the TG guide section", tg != null && host.ClickCount == 1 && (int)Call(f, "GuideStep") == 7);
            // Version guard
            var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(SetupForm).Assembly.Location);
            // The version is read from the file of the assembly that holds SetupForm, and the
            // actual values go into the check name so a failing run shows them.
            Check("q141c P2 FileVersion/ProductVersion = 1.0.13.1 (" + fvi.FileVersion + "/" + fvi.ProductVersion + ")",
              fvi.FileVersion == "1.0.13.1" && fvi.ProductVersion == "1.0.13.1");
        } finally {
            // Cleanup order: delegates off first, then the form state this test changed, then ini,
            // then page 0.
            Core.LicHttp = null;
            SetFld(f, "askGmail", null);
            SetFld(f, "guideHook", null);
            urlBox.Text = urlSave; codeBox.Text = codeSave;
            // -1 resets the sheet test state, and SheetMsg is called again so the display matches
            // it.
            SetFld(f, "sheetTested", -1); Call(f, "SheetMsg");
            // Each key is removed and only keys that had a backup are written back, so keys that
            // were absent before stay absent.
            foreach (var k in licKeys) { ini.Remove(k); if (licBak.ContainsKey(k)) ini[k] = licBak[k]; }
            gmailBox.Text = "";
            Call(f, "ShowPage", 0);
        }
    }

    /// <summary>
    /// Depth-first pre-order: each child comes right before its own descendants, e.g. a panel
    /// holding one button gives [panel, button].
    /// </summary>
    private static List<System.Windows.Forms.Control> AllControls(System.Windows.Forms.Control r) {
        var list = new List<System.Windows.Forms.Control>();
        foreach (System.Windows.Forms.Control w in r.Controls) { list.Add(w); list.AddRange(AllControls(w)); }
        return list;
    }
    /// <summary>
    /// The field is always looked up on SetupForm, whatever the type of o, across instance and
    /// static, public and non-public members; an unknown name gives null instead of an exception.
    /// </summary>
    private static object GetFormField(object o, string n) {
        var fi = typeof(SetupForm).GetField(n, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        return fi == null ? null : fi.GetValue(o);
    }
    /// <summary>
    /// An unknown field name is ignored without error, so a wrong name leaves the form unchanged.
    /// </summary>
    private static void SetFld(object o, string n, object v) {
        var fi = typeof(SetupForm).GetField(n, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        if (fi != null) fi.SetValue(o, v);
    }
    /// <summary>
    /// Returns null when no method has that name; an exception thrown inside the method comes out
    /// wrapped by Invoke.
    /// </summary>
    private static object Call(object o, string n, params object[] a) {
        var m = typeof(SetupForm).GetMethod(n, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        return m == null ? null : m.Invoke(o, a);
    }
    /// <summary>
    /// Unlike Call, a missing Core method throws MissingMethodException, and the call is made with
    /// a null target, so only static methods work; callers catch this so the result stays unset and
    /// the check fails.
    /// </summary>
    private static object CoreCall(string n, params object[] a) {
        var m = typeof(Core).GetMethod(n, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        if (m == null) throw new MissingMethodException("Core." + n);
        return m.Invoke(null, a);
    }

    private static void RunKeyAndAccountTests() {
        // licCapture records the last URL passed to LicHttp, so the register URL can be checked
        // without any network.
        var licCapture = new LicenseCapture();
        // The first line is the global password line with a trailing "<-" note; the other lines
        // are pipe rows whose fourth field is the password, e.g. "1|2|333|old|S" must become
        // "1|2|333|Np9$x|S", while the "01" row and the row with text in place of a number must
        // stay unchanged.
        string[] portLines = new string[] {
            "รหัสผ่านเดโม_ทุกพอร์ต = Abc12345*         <- รหัสผ่านที่ใช้ทุกพอร์ต",
            "1|01|111||",
            "1|1|222||Exness-MT5Trial17",
            "1|2|333|old|S",
            "1|3|เลขพอร์ต||",
        };
        string[] rs = null;
        // Any exception, including a missing method, is swallowed so rs stays null and the checks
        // fail instead of stopping the run.
        try { rs = (string[])CoreCall("ApplyPassword", portLines, "Np9$x", new List<string> { "1", "2" }); } catch { }
        Check("r2 password -> global key", rs != null && rs[0].StartsWith("รหัสผ่านเดโม_ทุกพอร์ต = Np9$x") && rs[0].Contains("<-"));
        Check("r2 password -> every parsed account row",
          rs != null && rs[2] == "1|1|222|Np9$x|Exness-MT5Trial17" && rs[3] == "1|2|333|Np9$x|S"
          && rs[4] == portLines[4] && rs[1] == portLines[1]);
        object parsed = null;
        // The input is a summary line followed by "MT5 n = login server" lines; the expected
        // result is the n values in order, giving "1,12".
        try { parsed = CoreCall("ParsePulled", "เจอบนเว็บ 2 บัญชี | แถวที่มีเลขพอร์ตแล้ว 2\nMT5 1 = 222 Exness-MT5Trial17\nMT5 12 = 999 Exness-MT5Real39"); } catch { }
        Check("r2 parse pulled accounts",
          parsed is List<string> && string.Join(",", ((List<string>)parsed).ToArray()) == "1,12");
        // The "x" placeholders mean a null result can only come from the call itself.
        object nopw = "x", nofill = "x", withpw = "x";
        try {
            // A message is expected only for an empty password with accounts (2); zero accounts,
            // or a non-empty password, must give null.
            nopw = CoreCall("PasswordError", "", 2);
            nofill = CoreCall("PasswordError", "", 0);
            withpw = CoreCall("PasswordError", "pw", 2);
        } catch { }
        Check("r2 empty password + accounts = blocked", nopw is string && ((string)nopw).Length > 0 && nofill == null && withpw == null);
        object masked = null;
        // The secret must disappear while the rest, here Login=222, stays readable.
        try { masked = CoreCall("MaskSecret", "Password=Np9$x Login=222", "Np9$x"); } catch { }
        Check("r2 mask secret", masked is string && !((string)masked).Contains("Np9$x") && ((string)masked).Contains("Login=222"));
        // LicGmail trims and lower-cases a valid address, and returns null for plain text, for
        // empty input and for "a@b".
        Check("q120 gmail ok/lower", Core.LicGmail(" Buyer.One@Gmail.com ") == "buyer.one@gmail.com");
        Check("q120 gmail junk", Core.LicGmail("hello") == null && Core.LicGmail("") == null && Core.LicGmail("a@b") == null);
        string mid = Core.LicMachineId();
        // Calling it twice proves the machine id is stable: 16 lower-case hex characters each
        // time.
        Check("q120 machine id 16 hex stable", mid != null && System.Text.RegularExpressions.Regex.IsMatch(mid, "^[0-9a-f]{16}$") && mid == Core.LicMachineId());
        // LicParse returns an array: [0] status, [1] buyer id, [2] signature, [3] message; null or
        // non-LIC text gives NET, and a buyer id such as "XX" must not count as OK.
        var okL = Core.LicParse("LIC|OK|LTABCDEF1234|0123456789abcdef0123456789abcdef");
        Check("q120 parse OK", okL[0] == "OK" && okL[1] == "LTABCDEF1234" && okL[2] == "0123456789abcdef0123456789abcdef");
        Check("q120 parse FULL thai", Core.LicParse("LIC|FULL|ครบ 2 เครื่องแล้ว")[0] == "FULL" && Core.LicParse("LIC|FULL|ครบ 2 เครื่องแล้ว")[3].Contains("2 เครื่อง"));
        Check("q120 parse ERR thai", Core.LicParse("LIC|ERR|รูปแบบ Gmail ไม่ถูกต้อง")[0] == "ERR");
        Check("q120 parse offline/html = NET thai",
          Core.LicParse(null)[0] == "NET" && Core.LicParse("<html>")[0] == "NET" && Core.LicParse(null)[3].Contains("อินเทอร์เน็ต"));
        Check("q120 parse bad bid = not OK", Core.LicParse("LIC|OK|XX|0123456789abcdef0123456789abcdef")[0] != "OK");
        // LicRegister : URL action=lic_reg ลงท้าย v= ผ่าน LicHttp ปลอม (ไม่แตะเน็ต)
        licCapture.seenUrl = null;
        Core.LicHttp = licCapture.Fetch;
        var ok = Core.LicRegister("Buyer@gmail.com", "1.0.6");
        Check("q120 register url action/gmail/mid/v",
          ok[0] == "OK" && licCapture.seenUrl != null
          && licCapture.seenUrl.StartsWith("https://script.google.com/macros/s/YOUR_SCRIPT_ID/exec?action=lic_reg&gmail=buyer%40gmail.com&mid=" + mid)
          && licCapture.seenUrl.EndsWith("&v=1.0.6"));
        // A fetch that throws WebException simulates being offline; LicRegister must turn it into
        // a NET result instead of throwing.
        Core.LicHttp = delegate (string u) { throw new System.Net.WebException("offline"); };
        Check("q120 register offline = NET", Core.LicRegister("buyer@gmail.com", "1.0.6")[0] == "NET");
        // The buyer id is trimmed, while the signature is passed through as given.
        var env = Core.LicEnv(" LTABCDEF1234 ", "s");
        Check("q120 env LT_BUYER_ID/LT_LIC_SIG", env["LT_BUYER_ID"] == "LTABCDEF1234" && env["LT_LIC_SIG"] == "s");
        // LicSaved is true only when both the id and the signature are non-empty.
        Check("q120 saved check", Core.LicSaved("LTABCDEF1234", "0123456789abcdef0123456789abcdef") && !Core.LicSaved(null, null) && !Core.LicSaved("LTABCDEF1234", ""));
        Core.LicHttp = null;
        // The form is placed far off screen and kept out of the taskbar, but it is really shown,
        // so handles and layout exist; DoEvents runs the pending messages before values are read.
        var f = new SetupForm("");
        try {
            f.StartPosition = System.Windows.Forms.FormStartPosition.Manual; f.Location = new System.Drawing.Point(-4000, -4000); f.ShowInTaskbar = false;
            f.Show(); System.Windows.Forms.Application.DoEvents();
            // Page indexes in this code start at 0, so index 0 is the screen the check names call
            // page 1.
            var pages = (System.Windows.Forms.Panel[])GetFormField(f, "pages");
            bool hasKeyLabel = false;
            foreach (System.Windows.Forms.Control w in pages[0].Controls) if (w is System.Windows.Forms.Label && w.Text == "1.1 รหัสใช้งาน ( Key )") hasKeyLabel = true;
            Check("r2 key label 'รหัสใช้งาน (Key)'", hasKeyLabel);
            var keyBox = (System.Windows.Forms.TextBox)GetFormField(f, "keyBox");
            var pwBox = GetFormField(f, "pwBox") as System.Windows.Forms.TextBox;
            var logBox = (System.Windows.Forms.TextBox)GetFormField(f, "logBox");
            var vpsBox = (System.Windows.Forms.ComboBox)GetFormField(f, "vpsBox");
            var famChk = GetFormField(f, "famChk") as System.Windows.Forms.CheckBox[];
            var cRst = (System.Windows.Forms.CheckBox)GetFormField(f, "cRst");
            var eyeBtn = GetFormField(f, "eyeBtn") as System.Windows.Forms.Control;
            var pwLbl = GetFormField(f, "pwLbl") as System.Windows.Forms.Control;
            var pullLink = GetFormField(f, "pullLink") as System.Windows.Forms.Control;
            var pwMsg = GetFormField(f, "pwMsg") as System.Windows.Forms.Control;
            Call(f, "ShowPage", 0);
            System.Windows.Forms.Application.DoEvents();
            Check("r2 back hidden on page 1", !((System.Windows.Forms.Button)GetFormField(f, "bBack")).Visible);
            // A marker key is set so the final back step can prove the text survives a round trip.
            keyBox.Text = "LT-TEST-KEEP";
            Call(f, "ShowPage", 1);
            System.Windows.Forms.Application.DoEvents();
            System.Windows.Forms.Button bb = (System.Windows.Forms.Button)GetFormField(f, "bBack"), bn = (System.Windows.Forms.Button)GetFormField(f, "bNext"), bc = (System.Windows.Forms.Button)GetFormField(f, "bCancel");
            // The layout check compares edges: back ends before next begins, next ends before
            // cancel begins, and back and next share the same top.
            Check("r2 back visible page 2 + order back|next|cancel",
              bb.Visible && bb.Enabled && bb.Text.Contains("ย้อนกลับ")
              && bb.Right <= bn.Left && bn.Right <= bc.Left && bb.Top == bn.Top);
            // Page-2 controls are changed before moving on, so the back steps can show these
            // values are kept.
            vpsBox.SelectedIndex = 4; famChk[1].Checked = false; cRst.Checked = false;
            if (pwBox != null) pwBox.Text = "Pw#1";
            Call(f, "ShowPage", 4);
            System.Windows.Forms.Application.DoEvents();
            bool b4on = bb.Visible && bb.Enabled;
            // From index 4, back is expected to go to 5, then 2, then 1, so back follows the
            // wizard's own order and not index minus one.
            bb.PerformClick(); bool b5on = (int)GetFormField(f, "page") == 5 && bb.Visible && bb.Enabled;
            bb.PerformClick(); bool b2back = (int)GetFormField(f, "page") == 2 && bb.Visible && bb.Enabled;
            bb.PerformClick();
            Check("r2 back page 5 -> 4 -> Password -> 3 -> 2 (Q128h)", b4on && b5on && b2back && (int)GetFormField(f, "page") == 1);
            Check("r2 back keeps page-2 values", vpsBox.SelectedIndex == 4 && !famChk[1].Checked && !cRst.Checked && pwBox != null && pwBox.Text == "Pw#1");
            // famChk[1] is ticked again before the last back; if that back lands on index 6, one
            // more click is given, and either way the test expects index 0 with the key unchanged.
            famChk[1].Checked = true;
            bb.PerformClick();
            if ((int)GetFormField(f, "page") == 6) bb.PerformClick();
            Check("r2 back page 2 -> 1 keeps key", (int)GetFormField(f, "page") == 0 && keyBox.Text == "LT-TEST-KEEP");
            // Each fetch delegate is taken once from the scenario object, whose calls field counts
            // server requests.
            Func<string, string> kgFunc = null, membFunc = null, regFunc = null;
            var g = new LicenseScenarios();
            g.Capture = licCapture;
            var gmail = GetFormField(f, "gmailBox") as System.Windows.Forms.TextBox;
            var keyMsg = (System.Windows.Forms.Label)GetFormField(f, "keyMsg");
            bool hasGmailLabel = false;
            foreach (System.Windows.Forms.Control w in pages[0].Controls) if (w is System.Windows.Forms.Label && w.Text == "1.2 เข้าสู่ระบบด้วย Gmail ที่ลงทะเบียนกับเว็บ LazyTrader") hasGmailLabel = true;
            Check("q120 page1 gmail label + box under key", hasGmailLabel && gmail != null && gmail.Top > keyBox.Bottom && gmail.Parent == pages[0]);
            // oldKey is kept so the key box can be restored after the Gmail checks.
            string oldKey = keyBox.Text;
            // These start behind the key check (no valid key can be made here): CheckGmail is the
            // step Next takes after it, and page 6 follows only when it returns true.
            keyBox.Text = KeyShaped(DateTime.Today.AddDays(30));
            // calls is reset so each following check can compare absolute or relative request
            // counts.
            g.calls = 0;
            // iniMap is the form's own settings map, where a successful CheckGmail must write the
            // licence values.
            var iniMap = (Dictionary<string, string>)GetFormField(f, "ini");
            if (gmail != null) {
                // CheckGmail(false) is called directly; badly formed text is rejected before any
                // fetch, so calls stays 0.
                gmail.Text = "bad"; if (kgFunc == null) kgFunc = g.FetchValid; Core.LicHttp = kgFunc; Call(f, "CheckGmail", false);
                Check("q120 bad gmail = stay page 1 + thai msg, no call", (int)GetFormField(f, "page") == 0 && ((System.Windows.Forms.Label)GetFormField(f, "gmailMsg")).Text == "เมลไม่ถูกต้อง" && g.calls == 0);
                // A FULL reply must keep the user on index 0 and show the server's message.
                if (membFunc == null) membFunc = g.FetchFull; Core.LicHttp = membFunc;
                gmail.Text = "buyer@gmail.com"; Call(f, "CheckGmail", false);
                Check("q120 FULL = stay page 1 + thai msg", (int)GetFormField(f, "page") == 0 && ((System.Windows.Forms.Label)GetFormField(f, "gmailMsg")).Text.Contains("2 เครื่อง") && g.calls == 1);
                // A throwing fetch must also keep index 0 and show the Thai internet message.
                Core.LicHttp = delegate (string u) { throw new System.Net.WebException("offline"); };
                Call(f, "CheckGmail", false);
                Check("q120 offline = stay page 1 + thai msg", (int)GetFormField(f, "page") == 0 && ((System.Windows.Forms.Label)GetFormField(f, "gmailMsg")).Text.Contains("อินเทอร์เน็ต"));
                if (regFunc == null) regFunc = g.FetchValidAgain; Core.LicHttp = regFunc;
                // With an OK reply, CheckGmail returns true and stores the buyer id, signature and
                // Gmail in ini.
                bool okG = (bool)Call(f, "CheckGmail", false);
                Check("q120 OK = page 2 + ini lic_bid/sig/gmail", okG && iniMap != null && iniMap.ContainsKey("lic_bid") && iniMap["lic_bid"] == "LTABCDEF1234" && iniMap["lic_sig"] == "0123456789abcdef0123456789abcdef" && iniMap["lic_gmail"] == "buyer@gmail.com");
                // Asking again with the same Gmail must still reach the server (one more call)
                // instead of relying on the saved values.
                Call(f, "ShowPage", 0); int again = g.calls; okG = (bool)Call(f, "CheckGmail", false);
                Check("q120 same gmail again = asks server again (superseded by Q128g P4 : ถามทุกครั้ง กัน Gmail ไม่ใช่ผู้ซื้อ)", okG && g.calls == again + 1);
                // When LT_SHOTS names a folder, a PNG of each of the first five pages is written
                // there, rendered with DrawToBitmap from the off-screen form.
                var shots = Environment.GetEnvironmentVariable("LT_SHOTS");
                if (!string.IsNullOrEmpty(shots)) {
                    System.IO.Directory.CreateDirectory(shots);
                    keyMsg.Text = "";
                    keyBox.Text = "LT-XXXXXXXX-XXXXXXXXXX";
                    string[] labs = new string[] { "1_รหัสและGmail", "2_ตั้งค่าEA", "3_แดชบอร์ด", "4_กำลังติดตั้ง", "5_เสร็จ" };
                    for (int i = 0; i < 5; i++) {
                        Call(f, "ShowPage", i); System.Windows.Forms.Application.DoEvents();
                        using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height)) {
                            f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                            bmp.Save(System.IO.Path.Combine(shots, "หน้า" + labs[i] + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
            } else Check("q120 gmail box exists", false);
            // The fetch, key and stored licence values are cleared so the later checks start
            // without a login.
            Core.LicHttp = null;
            keyBox.Text = oldKey;
            if (iniMap != null) { iniMap.Remove("lic_bid"); iniMap.Remove("lic_sig"); iniMap.Remove("lic_gmail"); }
            Call(f, "ShowPage", 0); System.Windows.Forms.Application.DoEvents();
            // running = true simulates an install in progress; on index 3 back must then be hidden
            // or disabled.
            SetFld(f, "running", true);
            Call(f, "ShowPage", 3); System.Windows.Forms.Application.DoEvents();
            Check("r2 back disabled while installing", !bb.Visible || !bb.Enabled);
            SetFld(f, "running", false);
            Call(f, "ShowPage", 6); System.Windows.Forms.Application.DoEvents();
            // The box starts masked with '•'; one eye click must clear the mask ('\0') and a
            // second must restore it.
            Check("r2 password masked by default", pwBox != null && pwBox.PasswordChar == '•');
            bool eyeOn = false, eyeOff = false;
            if (eyeBtn is System.Windows.Forms.Button) { ((System.Windows.Forms.Button)eyeBtn).PerformClick(); eyeOn = pwBox.PasswordChar == '\0'; ((System.Windows.Forms.Button)eyeBtn).PerformClick(); eyeOff = pwBox.PasswordChar == '•'; }
            Check("r2 eye toggles show/hide", eyeOn && eyeOff);
            // Vertical order must be pull link, label, box; the box must end before the eye, the
            // eye must fit within the parent width minus 4, their centres must be within 4 pixels,
            // and the box must be at least 80 wide.
            Check("r2 password row right of pull link, no overlap, fits",
              pullLink != null && pwLbl != null && pwBox != null && eyeBtn != null
              && eyeBtn.Visible
              && pwLbl.Text == "Account Password เลขพอร์ต ( ทุกพอร์ตต้องตั้งรหัสเหมือนกัน )"
              && pullLink.Bottom <= pwLbl.Top && pwLbl.Bottom <= pwBox.Top
              && pwBox.Right <= eyeBtn.Left && eyeBtn.Right <= eyeBtn.Parent.ClientSize.Width - 4
              && Math.Abs(pwBox.Top + pwBox.Height / 2 - (eyeBtn.Top + eyeBtn.Height / 2)) <= 4
              && pwBox.Width >= 80);
            bool hintBelow = false;
            // The hint is matched by its text and must sit between the bottom of the pull link and
            // the top of the password label.
            foreach (System.Windows.Forms.Control w in pages[6].Controls)
                if (w.Text.StartsWith("ดึงเลขพอร์ตทุกพอร์ตจากหน้าบัญชีบนเว็บโบรกเกอร์")
                    && w.Text.Contains("Ctrl+A แล้ว Ctrl+C")
                    && w.Top >= pullLink.Bottom && w.Bottom <= pwLbl.Top) hintBelow = true;
            Check("r2 hint below pull link (Q141 2.4)", hintBelow);
            // Two accounts with an empty password: Next from index 1 must stop on the password
            // page (index 6) with an inline message; navigation runs only when the accounts field
            // exists.
            SetFld(f, "accounts", new List<string> { "1", "2" });
            pwBox.Text = "";
            if (pwMsg != null && typeof(SetupForm).GetField("accounts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public) != null) { Call(f, "ShowPage", 1); Call(f, "Next"); System.Windows.Forms.Application.DoEvents(); }
            Check("r2 empty password blocks install + inline msg", (int)GetFormField(f, "page") == 6 && pwMsg != null && pwMsg.Visible && pwMsg.Text.Length > 0);
            // Accounts are cleared again after the blocking check.
            SetFld(f, "accounts", new List<string>());
            pwBox.Text = "Secr3t!x";
            logBox.Clear();
            // The logged line holds the password currently in pwBox; the log must keep Login=1 but
            // drop the secret.
            Call(f, "LogLine", "12:00 Password=Secr3t!x Login=1");
            Check("r2 password not in log", logBox.Text.Contains("Login=1") && !logBox.Text.Contains("Secr3t!x"));
            // Close comes first, and Dispose in finally runs even when a step above throws.
            f.Close();
        } finally { f.Dispose(); }
    }
    /// <summary>
    /// The file stream is hashed, and BitConverter's "AB-CD-…" text is turned into 64 lower-case
    /// hex characters by removing the dashes and lower-casing.
    /// </summary>
    private static string Sha256OfFile(string p) {
        using (var h = System.Security.Cryptography.SHA256.Create())
        using (var fs = System.IO.File.OpenRead(p)) {
            var b = h.ComputeHash(fs);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }
}
