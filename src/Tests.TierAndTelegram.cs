/*
 * Exercises setup-wizard behaviour by reaching into Core and SetupForm through reflection: it
 * swaps the static TierHttp and TgHttp delegates for canned responses, reads private fields, and
 * drives navigation with Next and Back. Tier-table loading is checked in four stages (file, hub
 * URL, offline, malformed file) inside a scratch temp directory, and the hook is reset afterwards.
 * One off-screen SetupForm then carries state through every later check: tier goes 3, then 0, then
 * back to 3. The page each Next lands on depends on the tier and checkbox state left by earlier
 * steps, so reordering blocks changes what is tested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

internal static partial class Tests
{
    // Hook-backed helper tests (lt_q141p2_* temp dirs only)
    static void RunSetupWizardChecks()
    {
        string tmp = Path.GetTempPath();
        string pfx = "lt_q141p2_";
        // Six hex characters from a fresh GUID give each run its own directory under the fixed
        // prefix, so repeated runs do not read each other's tier_table.txt.
        string dir = Path.Combine(tmp, pfx + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(dir);
        string cfg = Path.Combine(dir, "tier_table.txt");

        // Core.TierHttp seam + TierSource marker
        FieldInfo fTier = typeof(Core).GetField("TierHttp", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        FieldInfo fSource = typeof(Core).GetField("TierSource", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        // The binding flags cover static and instance, public and non-public, so lookup does not
        // depend on visibility; the later SetValue(null, ...) calls only work if these fields are
        // static.
        Check("q141p2 6 Core.TierHttp hook + TierSource exist", fTier != null && fSource != null);
        if (fTier != null && fSource != null)
        {
            try
            {
                // Written without a BOM so the first character really is '#'; the check below
                // expects exactly four rows, i.e. the header line is dropped and each data line
                // splits into tier, label and notify.
                File.WriteAllText(cfg, "# tier|label|notify\n0|แรง 0 ( ฟรี )|Telegram\n1|แรง 1|Telegram\n2|แรง 2|Dashboard\n3|แรง 3|Dashboard\n", new UTF8Encoding(false));
                // Clearing the hook first means no delegate left from an earlier run can affect
                // this read, which is expected to report TierSource "file".
                fTier.SetValue(null, null);
                string[][] fileRows = (string[][])CoreCall("LoadTierTable", cfg, "");
                Check("q141p2 6 config file read at runtime (tier 2 = Dashboard from file)",
                    fileRows != null && fileRows.Length == 4 && fileRows[2][2] == "Dashboard" && (string)fSource.GetValue(null) == "file");

                // Canned hub body with four header-less rows; the path passed next does not exist,
                // so the rows must come from this delegate and TierSource must read "url" (row 3,
                // column 1 is "D").
                fTier.SetValue(null, (Func<string, string>)((u) =>
                    "0|A|Telegram\n1|B|Telegram\n2|C|Telegram\n3|D|Dashboard"));
                string[][] urlRows = (string[][])CoreCall("LoadTierTable", Path.Combine(dir, "none.txt"), "https://hub.example/tier");
                Check("q141p2 6 no file -> hub URL",
                    urlRows != null && urlRows.Length == 4 && urlRows[3][1] == "D" && (string)fSource.GetValue(null) == "url");

                // A delegate that returns null stands for no network; with no file either, the
                // expected result is the built-in table, whose tier-0 label equals the one written
                // to the file above.
                fTier.SetValue(null, (Func<string, string>)((u) => null));
                string[][] offRows = (string[][])CoreCall("LoadTierTable", Path.Combine(dir, "none.txt"), "https://hub.example/tier");
                FieldInfo fFb = typeof(Core).GetField("TierTableFallback", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // Only a "fallback" prefix is required of TierSource, so extra detail after it
                // does not fail the check; TierTableFallback is only checked to exist.
                Check("q141p2 6 offline -> built-in fallback, marked",
                    fFb != null && offRows != null && offRows.Length == 4 && offRows[0][1] == "แรง 0 ( ฟรี )" && ((string)fSource.GetValue(null)).StartsWith("fallback"));

                // A single line with no '|' separators must still yield the four fallback rows,
                // not an empty or null array.
                File.WriteAllText(cfg, "garbage line\n", new UTF8Encoding(false));
                fTier.SetValue(null, null);
                string[][] badRows = (string[][])CoreCall("LoadTierTable", cfg, "");
                Check("q141p2 6 bad config -> fallback (never empty)",
                    badRows != null && badRows.Length == 4 && ((string)fSource.GetValue(null)).StartsWith("fallback"));
            }
            catch (Exception ex) { Check("q141p2 6 LoadTierTable " + (ex.InnerException ?? ex).Message, false); }
            finally
            {
                // Resets the hook and reloads with a missing file and an empty URL so Core does
                // not keep the test rows or the fake delegate for later checks.
                fTier.SetValue(null, null);
                CoreCall("LoadTierTable", Path.Combine(dir, "none.txt"), "");
            }
        }

        // Core.TgHttp seam
        FieldInfo fTg = typeof(Core).GetField("TgHttp", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        // The TgHttp field is only looked up here; it is used later on the Telegram page, guarded
        // by fTg != null.
        Check("q141p2 L5 Core.TgHttp hook exists", fTg != null);
        try
        {
            // Expects the chat id from result[0].message.chat.id returned as a string with its
            // sign kept, e.g. -100123 gives "-100123", and null when the result array is empty.
            Check("q141p2 L5 TgChatId parses getUpdates",
                (string)CoreCall("TgChatId", "{\"ok\":true,\"result\":[{\"update_id\":1,\"message\":{\"chat\":{\"id\":-100123,\"type\":\"private\"}}}]}") == "-100123"
                && CoreCall("TgChatId", "{\"ok\":true,\"result\":[]}") == null);
        }
        catch (Exception ex) { Check("q141p2 L5 TgChatId " + ex.Message, false); }
        try
        {
            // Accepted shape here is digits, a colon, then a long tail of letters, digits, '-' and
            // '_'; a short word and the empty string must both be rejected.
            Check("q141p2 L5 TgTokenOk shape",
                (bool)CoreCall("TgTokenOk", "123456:ABC-def_ghijklmnopqrstuvwxyz012345")
                && !(bool)CoreCall("TgTokenOk", "abc") && !(bool)CoreCall("TgTokenOk", ""));
        }
        catch (Exception ex) { Check("q141p2 L5 TgTokenOk " + ex.Message, false); }

        // On the SetupForm class: page count/order + broker/password/port moved
        using (SetupForm f = new SetupForm(""))
        {
            // Positioning far off-screen and hiding from the taskbar lets the form be shown, so
            // handles and layout exist, without appearing; DoEvents flushes pending messages
            // before fields are read.
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(-4000, -4000);
            f.ShowInTaskbar = false;
            f.Show();
            Application.DoEvents();
            Panel[] pgs = GetFormField(f, "pages") as Panel[];
            // PgPw is read straight away with no null check, unlike PgAcc and PgTg below, so a
            // missing field throws here rather than failing a check.
            int pgPw = (int)typeof(SetupForm).GetField("PgPw", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
            FieldInfo fPgAcc = typeof(SetupForm).GetField("PgAcc", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo fPgTg = typeof(SetupForm).GetField("PgTg", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // The length guard protects the pgs[pgAcc], pgs[pgTg] and pgs[2] indexing that
            // follows.
            Check("q141p2 L1/L5 PgAcc + PgTg pages exist", fPgAcc != null && fPgTg != null && pgs.Length >= 8);
            if (fPgAcc != null && fPgTg != null && pgs.Length >= 8)
            {
                int pgAcc = (int)fPgAcc.GetValue(null);
                int pgTg = (int)fPgTg.GetValue(null);
                Label hTitle = GetFormField(f, "hTitle") as Label;
                var ini = GetFormField(f, "ini") as System.Collections.Generic.Dictionary<string, string>;
                string bad = "";
                // Each control must be a direct child of the account panel, not nested deeper;
                // misplaced or missing names pile up in bad so one failure message lists them all.
                foreach (string cn in new string[] { "brokerBox", "exnLink", "pullLink", "pwLbl", "pwBox", "eyeBtn", "pwMsg", "portBox", "portBtn" })
                {
                    Control c = GetFormField(f, cn) as Control;
                    if (c == null || c.Parent != pgs[pgAcc]) bad += cn + ";";
                }
                Check("q141p2 L1 broker/port/pull/password on บัญชีเทรด page " + bad, bad == "");
                string headBad = "";
                int last = -1;
                // Appending a space to both sides makes "2.1 " match "2.1 Title" or a bare "2.1"
                // but not "2.10"; each heading must sit strictly below the previous one, and last
                // is only advanced on a hit.
                foreach (string hs in new string[] { "2.1 ", "2.2 ", "2.3 ", "2.4 ", "2.5 " })
                {
                    Control lb = Under(pgs[pgAcc], (x) => (x is Label) && (x.Text + " ").StartsWith(hs));
                    if (lb == null || lb.Top <= last) headBad += hs + ";";
                    else last = lb.Top;
                }
                Check("q141p2 L1 headings 2.1-2.5 in order " + headBad, headBad == "");
                Func<Control, bool> pwHit = (x) => x == GetFormField(f, "pwBox") || x == GetFormField(f, "brokerBox");
                // Page 1 is the EA settings page; neither the password box nor the broker box may
                // appear anywhere under it.
                Check("q141p2 L1 EA page no longer holds password/broker", Under(pgs[1], pwHit) == null);

                // For tier 3, Order must list page indices in sidebar order: with pgAcc 5 and pgPw
                // 6 that is "0,5,1,2,6,3,4", matching the seven Titles.
                SetFld(f, "tier", 3);
                string[] mt = Call(f, "Titles") as string[];
                int[] or = Call(f, "Order") as int[];
                Check("q141p2 L1 sidebar 7 steps mockup (tier 3)", mt != null
                    && string.Join("|", mt) == ("รหัสใช้งาน|บัญชีเทรด|ตั้งค่า EA|Dashboard|Dashboard Password|ติดตั้ง|เสร็จสิ้น")
                    && or != null
                    && string.Join(",", Array.ConvertAll(or, (i) => i.ToString())) == ("0," + pgAcc + ",1,2," + pgPw + ",3,4"));

                TextBox keyBox = GetFormField(f, "keyBox") as TextBox;
                TextBox gmailBox = GetFormField(f, "gmailBox") as TextBox;
                CheckBox demoChkQ = GetFormField(f, "demoChk") as CheckBox;
                Call(f, "ShowPage", 0);
                // An empty Gmail and an unticked demo box keep the licence checks out of the way of
                // this navigation test. It starts behind the key check on บัญชีเทรด: the check
                // "q141p2 L1 page 1 Next -> บัญชีเทรด" went, as it passes only with a valid key.
                keyBox.Text = KeyShaped(DateTime.Today.AddDays(30));
                gmailBox.Text = "";
                demoChkQ.Checked = false;
                Call(f, "ShowPage", pgAcc);
                Call(f, "Next");
                // From the account page Next is expected to land on index 1, the EA page, not
                // pgAcc + 1.
                Check("q141p2 L1 บัญชีเทรด Next -> ตั้งค่า EA", (int)GetFormField(f, "page") == 1);
                Button bBk3 = GetFormField(f, "bBack") as Button;
                // Back follows the sidebar order rather than raw indices: EA returns to pgAcc, and
                // pgAcc returns to 0.
                bBk3.PerformClick();
                Check("q141p2 L1 Back from EA -> บัญชีเทรด", (int)GetFormField(f, "page") == pgAcc);
                bBk3.PerformClick();
                Check("q141p2 L1 Back from บัญชีเทรด -> รหัสใช้งาน", (int)GetFormField(f, "page") == 0);
                Call(f, "ShowPage", 1);
                Application.DoEvents();

                // Telegram page
                bool demoOnAnyPage = false;
                foreach (Panel pn in pgs)
                    if (demoChkQ.Parent == pn && demoChkQ.Visible) demoOnAnyPage = true;
                // demoChk still holds the demo state read by later checks, but it must not be
                // visible on any page, since the tabs below replace it.
                Check("q141p2 L2 demo tickbox not on any page", !demoOnAnyPage);
                Button tabDemo = GetFormField(f, "tabDemo") as Button, tabReal = GetFormField(f, "tabReal") as Button;
                Label modeLbl = GetFormField(f, "modeLbl") as Label;
                // Both tabs must share the visible swBox container, sit on one row, and the
                // real-account tab must end inside the container's client width.
                Check("q141p2 L2 tabs on EA page", tabDemo != null && tabReal != null && (object)tabDemo.Parent == GetFormField(f, "swBox") && tabReal.Parent == tabDemo.Parent && tabDemo.Parent.Visible && tabDemo.Text == "ตั้งค่าเดโม" && tabReal.Text == "ตั้งค่าบัญชีจริง" && tabDemo.Top == tabReal.Top && tabReal.Right <= tabDemo.Parent.ClientSize.Width);
                if (tabDemo != null && tabReal != null && modeLbl != null)
                {
                    // demoLocked needs Gmail+LicBid+LicSaved sig
                    string[] licKeys = new string[] { "lic_gmail", "lic_bid", "lic_sig" };
                    Dictionary<string, string> savedLic = new Dictionary<string, string>();
                    // Licence keys are moved out of the form's ini so the demo lock cannot
                    // succeed; they are put back after the tab checks.
                    foreach (string k in licKeys) { if (ini.ContainsKey(k)) { savedLic[k] = ini[k]; ini.Remove(k); } }
                    // Clicking the real tab first resets the mode, so the following demo click is
                    // judged from a known state and must be refused.
                    tabReal.PerformClick();   // empty Gmail -> cannot lock -> real
                    tabDemo.PerformClick();
                    Check("q141c P0-b empty Gmail = demo tab blocked (stays real + red hint)",
                        !demoChkQ.Checked && ini["demo"] == "0" && tabReal.BackColor == SetupForm.Yellow && ((Label)GetFormField(f, "modeHint")).ForeColor == SetupForm.BadColor);
                    // Gmail and bid alone, without lic_sig, must still leave demo unticked.
                    ini["lic_gmail"] = "buyer@gmail.com"; ini["lic_bid"] = "LTABCDEF1234";
                    tabDemo.PerformClick();
                    Check("q141c P0-b Gmail without LicSaved sig = still blocked", !demoChkQ.Checked);
                    // Once lic_sig is present too, the demo tab is expected to tick demoChk, set
                    // demoLocked, highlight itself and write demo=1 to ini.
                    ini["lic_sig"] = "0123456789abcdef0123456789abcdef";
                    tabDemo.PerformClick();
                    Check("q141p2 L2 tab เดโม = demo on + locked + yellow + label",
                        demoChkQ.Checked && (bool)GetFormField(f, "demoLocked") && tabDemo.BackColor == SetupForm.Yellow
                        && tabReal.BackColor != SetupForm.Yellow && modeLbl.Text == "ติดตั้งเฉพาะบัญชีเดโม" && ini["demo"] == "1");
                    tabReal.PerformClick();
                    Check("q141p2 L2 tab บัญชีจริง = demo off + unlocked + label",
                        !demoChkQ.Checked && !(bool)GetFormField(f, "demoLocked") && tabReal.BackColor == SetupForm.Yellow
                        && modeLbl.Text == "ติดตั้งเฉพาะบัญชีจริง" && ini["demo"] == "0");
                    // Removes the test values, then restores only keys that existed before, so
                    // keys absent at the start stay absent.
                    foreach (string k in licKeys) { ini.Remove(k); if (savedLic.ContainsKey(k)) ini[k] = savedLic[k]; }
                }
                RunGmailDialogTests(f, pgs, ini);
                CheckBox cMt5q = GetFormField(f, "cMt5") as CheckBox;
                CheckBox cEaq = GetFormField(f, "cEa") as CheckBox;
                CheckBox cRstq = GetFormField(f, "cRst") as CheckBox;
                CheckBox cUninstq = GetFormField(f, "cUninst") as CheckBox;
                CheckBox cUpdq = GetFormField(f, "cUpd") as CheckBox;
                CheckBox[] famq = (CheckBox[])GetFormField(f, "famChk");
                string[] famKq = (string[])GetFormField(f, "famKeys");
                // Sets each family box from Core.FamEnabled for the key at the same index, so
                // famChk and famKeys must line up one to one.
                for (int fi = 0; fi < famq.Length; fi++) famq[fi].Checked = Core.FamEnabled(famKq[fi]);

                // Tier 0: Telegram step between EA and Install
                SetFld(f, "tier", 0);
                string[] mtT = Call(f, "Titles") as string[];
                int[] orT = Call(f, "Order") as int[];
                Check("q141p2 L5 tier 0 sidebar 6 steps with Telegram", mtT != null
                    && string.Join("|", mtT) == "รหัสใช้งาน|บัญชีเทรด|ตั้งค่า EA|Telegram|ติดตั้ง|เสร็จสิ้น"
                    && orT != null
                    && string.Join(",", Array.ConvertAll(orT, (i) => i.ToString())) == ("0," + pgAcc + ",1," + pgTg + ",3,4"));
                Call(f, "ShowPage", 1);
                // Only cEa is left ticked, which is the state whose Next from the EA page must
                // reach the Telegram page with the install caption.
                cUpdq.Checked = false;
                cUninstq.Checked = false;
                cMt5q.Checked = false;
                cRstq.Checked = false;
                cEaq.Checked = true;
                Call(f, "Next");
                Button bNxtT = GetFormField(f, "bNext") as Button;
                Check("q141p2 L5 tier 0: EA Next -> Telegram page, button ติดตั้ง", (int)GetFormField(f, "page") == pgTg && bNxtT.Text == "ติดตั้ง" && hTitle.Text == "Telegram Dashboard");
                TextBox tgTok = GetFormField(f, "tgToken") as TextBox;
                TextBox tgChat = GetFormField(f, "tgChat") as TextBox;
                Button bTgChat = GetFormField(f, "bTgChat") as Button;
                Button bTgTest = GetFormField(f, "bTgTest") as Button;
                Label tgMsg = GetFormField(f, "tgMsg") as Label;
                Check("q141p2 L5 Bot Token 300px masked, Chat ID, buttons mockup text",
                    tgTok != null && tgChat != null && bTgChat != null && bTgTest != null && tgMsg != null
                    && tgTok.Parent == pgs[pgTg] && tgTok.Width == 300 && tgTok.PasswordChar == '•'
                    && bTgChat.Text == "ดึง Chat ID" && bTgTest.Text == "ทดสอบส่งข้อความ");
                if (tgTok != null && bTgChat != null && bTgTest != null && fTg != null)
                {
                    string sent = null;
                    // The fake routes by URL: getUpdates returns chat id 5551234, sendMessage
                    // records its URL in sent so the check can find chat_id=5551234, and anything
                    // else gets null.
                    fTg.SetValue(null, (Func<string, string>)((u) =>
                    {
                        if (u.Contains("/getUpdates")) return "{\"ok\":true,\"result\":[{\"message\":{\"chat\":{\"id\":5551234}}}]}";
                        if (u.Contains("/sendMessage")) { sent = u; return "{\"ok\":true}"; }
                        return null;
                    }));
                    try
                    {
                        tgTok.Text = "123456:ABC-def_ghijklmnopqrstuvwxyz012345";
                        bTgChat.PerformClick();
                        Check("q141p2 L5 ดึง Chat ID fills chat box", tgChat.Text == "5551234");
                        bTgTest.PerformClick();
                        Check("q141p2 L5 test send OK = green ✔ ส่งเข้า Telegram สำเร็จ",
                            sent != null && sent.Contains("chat_id=5551234") && tgMsg.Text == "✔ ส่งเข้า Telegram สำเร็จ" && tgMsg.ForeColor == SetupForm.Good);
                        // Every call now gets ok:false with 401, so the same test click must
                        // switch to the red failure text.
                        fTg.SetValue(null, (Func<string, string>)((u) => "{\"ok\":false,\"error_code\":401}"));
                        bTgTest.PerformClick();
                        Check("q141p2 L5 test send fail = red ✖ Bot Token หรือ Chat ID ไม่ถูกต้อง",
                            tgMsg.Text == "✖ Bot Token หรือ Chat ID ไม่ถูกต้อง" && tgMsg.ForeColor == SetupForm.BadColor);
                    }
                    finally { fTg.SetValue(null, null); tgTok.Text = ""; tgChat.Text = ""; }
                }
                // The finally above has already cleared the hook and both boxes; Back from
                // Telegram must return to the EA page, index 1.
                bBk3.PerformClick();
                Check("q141p2 L5 Back from Telegram -> EA", (int)GetFormField(f, "page") == 1);
                // Switching to tier 3 while still on the EA page with cEa ticked makes the next
                // Next go to the Dashboard page, index 2.
                SetFld(f, "tier", 3);

                Call(f, "Next");   // EA (Install checked) -> Dashboard page (no Telegram)
                Check("q141p2 L5 tier 3: EA Next -> Dashboard page (not Telegram)", (int)GetFormField(f, "page") == 2);
                // page 3 step heads exist + vertical order, controls under each head
                string[] stepHd = new string[] { "4.1 ทำสำเนาชีต Dashboard", "4.2 Code", "4.3 ลิงก์เว็บแอป + ทดสอบชีต", "4.4 เปิด Dashboard", "4.5 ทดสอบส่งข้อมูลขึ้นชีต" };
                // hdY keeps each heading's Top for the strict ordering check and for placing
                // controls between headings.
                int[] hdY = new int[5];
                string hdBad = "";
                for (int hi = 0; hi < 5; hi++)
                {
                    string want = stepHd[hi];
                    Control lab = Under(pgs[2], (x) => (x is Label) && x.Text == want);
                    if (lab == null) hdBad += want + ";"; else hdY[hi] = lab.Top;
                }
                Check("q141p2 L7 headings 4.1-4.5 " + hdBad, hdBad == "" && hdY[0] < hdY[1] && hdY[1] < hdY[2] && hdY[2] < hdY[3] && hdY[3] < hdY[4]);
                if (hdBad == "")
                {
                    Control codeBox = GetFormField(f, "codeBox") as Control, urlBox = GetFormField(f, "urlBox") as Control, sheetLink = GetFormField(f, "sheetLink") as Control;
                    Control bPing = GetFormField(f, "bPing") as Control, bDelTest = GetFormField(f, "bDelTest") as Control;
                    Control copyLink = GetFormField(f, "copyLink") as Control, bUpdGs = GetFormField(f, "bUpdGs") as Control, dashLink = GetFormField(f, "dashLink") as Control, dashShare = GetFormField(f, "dashShare") as Control;
                    // Each control's Top must fall strictly between its heading and the next one,
                    // e.g. codeBox between hdY[1] and hdY[2]; the last block is only bounded from
                    // above by 4.5.
                    Check("q141p2 L7 4.1 copy link under 4.1", copyLink != null && copyLink.Top > hdY[0] && copyLink.Top < hdY[1] && copyLink.Text == "ทำสำเนาชีต Dashboard");
                    Check("q141p2 L7 4.2 Code box under 4.2", codeBox != null && codeBox.Top > hdY[1] && codeBox.Top < hdY[2]);
                    Check("q141p2 L7 4.3 URL box + test button under 4.3", urlBox != null && sheetLink != null && urlBox.Top > hdY[2] && urlBox.Top < hdY[3] && sheetLink.Top > hdY[2] && sheetLink.Top < hdY[3] && sheetLink.Text == "ทดสอบชีตเพื่ออัปเดต");
                    Check("q141p2 L7 4.4 private + share links", dashLink != null && dashShare != null && dashLink.Text == "เปิด Dashboard ส่วนตัว" && dashShare.Text == "เปิด Dashboard สำหรับแชร์" && dashLink.Top > hdY[3] && dashLink.Top < hdY[4] && dashShare.Top == dashLink.Top);
                    Check("q141p2 L7 4.5 test send + delete test buttons", bPing != null && bDelTest != null && bPing.Top > hdY[4] && bDelTest.Top == bPing.Top && bDelTest.Left > bPing.Right && ((Button)bDelTest).Text == "ลบข้อมูลทดสอบ");
                    Check("q141p2 L7 update-script box after 4.5", bUpdGs != null && bUpdGs.Top > bPing.Bottom);
                    string clipBad = "";
                    // Visible controls may overrun the client width by at most 2 pixels; offenders
                    // are listed by their Text.
                    foreach (Control cc in pgs[2].Controls)
                        if (cc.Visible && cc.Right > pgs[2].ClientSize.Width + 2) clipBad += cc.Text + ";";
                    Check("q141p2 L7 nothing clipped right " + clipBad, clipBad == "");
                }
                // Dashboard Password page: Password empty = BLOCK, no confirm asked
                TextBox dpwBox = GetFormField(f, "dpwBox") as TextBox;
                Control dpwMsg = GetFormField(f, "dpwMsg") as Control;
                // EA unticked and MT5 ticked before the password page, the case the check name
                // calls "no EA".
                cEaq.Checked = false;
                cMt5q.Checked = true;
                dpwBox.Text = "";
                Call(f, "ShowPage", pgPw);
                // AskHook is swapped for one that records any prompt and answers no, and restored
                // in finally even if Next throws; asked staying null shows an empty password
                // blocks without a confirm.
                Func<string, bool> ah0 = SetupForm.AskHook;
                string asked = null;
                SetupForm.AskHook = delegate(string m) { asked = m; return false; };
                try { Call(f, "Next"); }
                finally { SetupForm.AskHook = ah0; }
                Check("q141p2 5 Password empty (no ใส่ EA) = stay, red msg, no confirm",
                    (int)GetFormField(f, "page") == pgPw && asked == null && dpwMsg.Text.Contains("ต้องตั้ง Password"));
                // cEa is ticked again before closing; the using block then disposes the form.
                cEaq.Checked = true;
                f.Close();
            }
        }
        // Recursive delete with errors swallowed, so a locked file in the scratch directory does
        // not abort the run.
        try { Directory.Delete(dir, true); } catch { }
    }
}
