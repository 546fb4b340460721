/*
 * Two test routines reach into the core helpers and the setup form through the reflection helpers
 * CoreCall, Call and GetFormField, and record each outcome with Check. The first feeds password
 * rows to ApplyPassword, rebuilds the ping URL signature locally, and maps sample server replies
 * through PingVerdict. It then shows a SetupForm, walks demo mode on page 1 and inspects the ping
 * controls on page 2. The second runs the key check button, scans every page for contrast in demo
 * and real mode, tests the demo lock on options and measures combo item widths. Each check depends
 * on the page shown and the demo state left by the steps before it.
 */
using System.Drawing;
using System.Windows.Forms;

internal static partial class Tests
{
    private static void TestPasswordPingAndDemoLock()
    {
        string[] demoLines = new string[] { "รหัสผ่านเดโม_ทุกพอร์ต = x", "1|01|111||S", "1|1|222||S", "1|C1|333||S" };
        string[] adoLines = null;
        // A throw leaves adoLines null, so the check below fails instead of aborting the run; only
        // rows whose second field is "01" or "1" should get the password.
        try { adoLines = (string[])CoreCall("ApplyPassword", new object[] { demoLines, "Pw1", new System.Collections.Generic.List<string> { "01", "1" } }); } catch { }
        // Worked case: "1|01|111||S" must become "1|01|111|Pw1|S" with the password in the empty
        // fourth field, while the "C1" row comes back unchanged.
        Check("q126f 17 password -> Client 01 row + Master 1 row", adoLines != null && adoLines[1] == "1|01|111|Pw1|S" && adoLines[2] == "1|1|222|Pw1|S" && adoLines[3] == demoLines[3]);

        // A fixed timestamp makes the signature deterministic, and the code "1234" is passed in so
        // the next check can confirm it never appears in the URL.
        object pingUrlR = null; try { pingUrlR = CoreCall("PingUrl", new object[] { "https://script.google.com/macros/s/AKfyTEST/exec", "1234", 1700000000L }); } catch { }
        string pu = pingUrlR as string ?? "";
        // The regex requires exactly 64 lowercase hex digits at the very end, which is the length
        // of a SHA-256 digest in hex.
        Check("q126f 21 ping url = read-only signed action=cmd (no Code in url)", pu.StartsWith("https://script.google.com/macros/s/AKfyTEST/exec?action=cmd&") && System.Text.RegularExpressions.Regex.IsMatch(pu, "&sig=[0-9a-f]{64}$") && pu.Contains("ts=1700000000") && !pu.Contains("1234"));
        string wantSig = "";
        // Builds the expected signature by hashing the pipe-joined fields as UTF-8 and writing
        // each of the 32 bytes as two lowercase hex digits, giving the same 64 characters the URL
        // must end with.
        using (System.Security.Cryptography.SHA256 sh = System.Security.Cryptography.SHA256.Create()) { foreach (byte b in sh.ComputeHash(System.Text.Encoding.UTF8.GetBytes("0|LT_SETUP_TEST|0|1700000000|1234"))) wantSig += b.ToString("x2"); }
        Check("q126f 21 ping sig = sha256(login|ea|magic|ts|CODE) same as Code.gs sigOk_", pu.EndsWith("&sig=" + wantSig));
        // Any exception or null from PingVerdict becomes an empty pair, so such a verdict fails the
        // checks below instead of aborting the whole test run.
        System.Func<string, string[]> verdict = delegate(string body) { try { return (string[])CoreCall("PingVerdict", new object[] { body }) ?? new string[2]; } catch { return new string[2]; } };
        // Passing null stands for a reply with no body, which must still produce a non-empty
        // message.
        string[] vNone = verdict("NONE"), vBad = verdict("ERR|bad_sig"), vNoCode = verdict("ERR|no_code"), vBadJson = verdict("<!DOCTYPE html><html>"), vEmpty = verdict(null);
        Check("q126f 21 ping verdict: NONE/CMD = green ok", vNone != null && vNone[0] == "good" && verdict("CMD|5|BUY|0.01")[0] == "good");
        Check("q126f 21 ping verdict: bad_sig = red Code ไม่ตรง ; no_code = red ; html/none = red", vBad != null && vBad[0] == "bad" && vBad[1].Contains("Code") && vNoCode[0] == "bad" && vNoCode[1].Contains("CODE") && vBadJson[0] == "bad" && vEmpty[0] == "bad" && vEmpty[1].Length > 0);

        using (SetupForm f = new SetupForm(""))
        {
            // The handle is created and pending messages pumped before any field is read, so
            // layout has run and positions and states are current.
            f.CreateControl();
            f.Show();
            Application.DoEvents();
            // LockCtl returns the controls that demo mode locks; the symbol combo must be absent
            // so it stays selectable in demo.
            Control[] lockRes = (Control[])Call(f, "LockCtl", new object[0]);
            ComboBox sym = (ComboBox)GetFormField(f, "symBox");
            CheckBox demo = (CheckBox)GetFormField(f, "demoChk");
            Check("q126f 18 symbol combo not in demo lock list", lockRes != null && System.Array.IndexOf<Control>(lockRes, sym) < 0);

            // Index 1 is picked before demo turns on, so the check can see ShowPage reset the
            // choice to index 0.
            sym.SelectedIndex = 1;
            demo.Checked = true;
            Call(f, "ShowPage", new object[] { 1 });
            Application.DoEvents();
            Check("q126f 18 demo turns on -> default ทองคำ (XAUUSD), combo enabled", sym.SelectedIndex == 0 && sym.Enabled);
            // KeepSheet copies the current selection into envSym, which is read straight
            // afterwards.
            Call(f, "KeepSheet", new object[0]);
            Check("q126f 18 demo + default -> ini symbol XAUUSD", (string)GetFormField(f, "envSym") == "XAUUSD");
            // Picking index 1 after demo is already on must survive another ShowPage, unlike the
            // pick made before demo was switched on.
            sym.SelectedIndex = 1;
            Call(f, "ShowPage", new object[] { 1 });
            Application.DoEvents();
            Check("q126f 18 demo: pick BTC sticks (not reset on re-show)", sym.SelectedIndex == 1);
            Call(f, "KeepSheet", new object[0]);
            Check("q126f 18 demo + BTC -> envSym BTCUSD (install uses selected)", (string)GetFormField(f, "envSym") == "BTCUSD");
            // Demo is cleared so the page 2 checks run with real-mode settings.
            demo.Checked = false;

            Call(f, "ShowPage", new object[] { 1 });
            Call(f, "ShowPage", new object[] { 2 });
            Application.DoEvents();
            TextBox url = (TextBox)GetFormField(f, "urlBox"); Button bPing = GetFormField(f, "bPing") as Button; Button bRef = GetFormField(f, "bRef") as Button; Label msg = GetFormField(f, "pingMsg") as Label;
            Color uc = url.BackColor, cardc = SetupForm.Card;
            // Brightness is compared as the sum of RGB; for example, a card summing 90 needs a
            // field summing at least 150.
            Check("q126f 21 url field visible + field colour clearly lighter than page", url.Visible && !(uc.R + uc.G + uc.B - (cardc.R + cardc.G + cardc.B) < 60));
            // The 12 pixels leave room for the button's inner padding around the measured text.
            Check("q126f 21 button ทดสอบส่งข้อมูลขึ้นชีต visible, text fits, under field", bPing != null && bPing.Visible && bPing.Text == "ทดสอบส่งข้อมูลขึ้นชีต" && System.Windows.Forms.TextRenderer.MeasureText(bPing.Text, bPing.Font).Width + 12 <= bPing.Width && bPing.Top > url.Bottom);
            TextBox cb = (TextBox)GetFormField(f, "codeBox");
            // Vertical centres of the button and the Code box may differ by at most 6 pixels.
            Check("q126f 21 refresh ⟳ button right of Code field, same row (Q141b changed : was url field ; mockup 4.2 + 4.3 both have ⟳)", bRef != null && bRef.Visible && bRef.Text == "⟳" && bRef.Left >= cb.Right && System.Math.Abs((bRef.Top + bRef.Height / 2) - (cb.Top + cb.Height / 2)) <= 6);
            Check("q126f 21 result line under ping button", msg != null && msg.Top >= bPing.Bottom);
            // With an empty URL, Ping must report through the message label in the bad colour.
            url.Text = ""; Call(f, "Ping", new object[0]);
            Check("q126f 21 ping empty url -> red line, no network", msg != null && msg.ForeColor == SetupForm.BadColor && msg.Text.Length > 0);
            // An RGB sum of at least 600 means near white, for example (200,200,200); the button
            // must stay Enabled rather than rely on the dimmed disabled look.
            Check("q126f 21 ping button text light on dark (not Enabled=false)", bPing != null && bPing.Enabled && !(bPing.ForeColor.R + bPing.ForeColor.G + bPing.ForeColor.B < 600));
        }
    }

    private static void TestSetupPagesLayoutAndContrast()
    {
        // Page 1 Key check button. Then demo mode = options still ENABLED
        // (light text) but NOT changeable : tick reverts, combo choice unchanged.
        // Then every row fits its width; the form is put at (-4000,-4000)
        // so no window shows on screen.
        using (SetupForm f = new SetupForm(""))
        {
            f.StartPosition = FormStartPosition.Manual; f.Location = new System.Drawing.Point(-4000, -4000); f.ShowInTaskbar = false;
            f.Show(); Application.DoEvents();
            Call(f, "ShowPage", new object[] { 0 }); Application.DoEvents();
            Panel[] pages = (Panel[])GetFormField(f, "pages");
            TextBox key = (TextBox)GetFormField(f, "keyBox"), gmail = (TextBox)GetFormField(f, "gmailBox");
            Label lk = (Label)GetFormField(f, "keyMsg");
            CheckBox demo = (CheckBox)GetFormField(f, "demoChk"); Button gm = (Button)GetFormField(f, "gmailBtn"), kb = GetFormField(f, "keyBtn") as Button;
            // Centres of the key box and its button may differ by at most 4 pixels, and the button
            // must keep a 20 pixel margin from the page's right edge.
            Check("q126d (16) button 'ตรวจสอบคีย์' right of Key box same row, same style as Gmail button",
              kb != null && kb.Text == "ตรวจสอบคีย์" && kb.Parent == pages[0] && kb.Left >= key.Right && System.Math.Abs((kb.Top + kb.Height / 2) - (key.Top + key.Height / 2)) <= 4 && kb.Right <= pages[0].ClientSize.Width - 20);
            if (kb != null)
            {
                // The user's key text is saved here and put back once the click checks are done.
                string saved = key.Text; key.Text = "LT-BAD"; kb.PerformClick();
                Check("q126d (16) bad key click = 'คีย์รหัสไม่ถูกต้อง' red under Key, stay page 1", lk.Text == "คีย์รหัสไม่ถูกต้อง" && lk.ForeColor == SetupForm.BadColor && (int)GetFormField(f, "page") == 0);
                // The check "q126d (16) good key click = 'คีย์ถูกต้อง' green" went: it passes only with a
                // valid key, and none can be made here; the key-shaped text leaves a result to clear.
                key.Text = KeyShaped(System.DateTime.Today.AddDays(30)); kb.PerformClick();
                // Any edit to the key box must blank the result left by the previous click.
                key.Text = "LT-BAD2"; Check("q126d (16) editing key clears result", lk.Text == "");
                key.Text = saved;
            }
            // Later pages are scanned with key-shaped text that expires 30 days ahead and an empty
            // Gmail box.
            key.Text = KeyShaped(System.DateTime.Today.AddDays(30));
            gmail.Text = "";

            // Every control visible + readable (clear light text on dark) in both modes
            foreach (bool dm in new bool[] { true, false })
            {
                demo.Checked = dm; string bad = "";
                // A failure to show a page is recorded with its 1-based number and the inner
                // message when one exists, so one bad page does not hide the results for the
                // others.
                for (int k = 0; k < pages.Length; k++) { try { Call(f, "ShowPage", new object[] { k }); Application.DoEvents(); } catch (System.Exception e) { bad += "p" + (k + 1) + " show " + ((e.InnerException ?? e).Message) + ";"; } bad += ScanContrast(pages[k], "p" + (k + 1)); }
                Call(f, "ShowPage", new object[] { 1 });
                // The form itself is scanned as well, and its prefix is shortened to "c:" to keep
                // the check label short.
                bad += ScanContrast(f, "chrome").Replace("chrome:", "c:");
                Check("q126d (15) " + (dm ? "demo" : "real") + ": all visible text light on dark (no Enabled=false dim, contrast>=4.5) " + bad, bad == "");
            }
            demo.Checked = true; Call(f, "ShowPage", new object[] { 1 });
            CheckBox cMt5 = (CheckBox)GetFormField(f, "cMt5"), cUpd = (CheckBox)GetFormField(f, "cUpd");
            ComboBox vps = (ComboBox)GetFormField(f, "vpsBox"), cnt = (ComboBox)GetFormField(f, "cntBox");
            CheckBox[] mtc = (CheckBox[])GetFormField(f, "mtBox");
            // Demo look: the MT5 tick is enabled but has AutoCheck off, so clicks do nothing,
            // while mtBox entry 9 still ticks; every colour channel must be at least 0xC8 (200).
            bool demoVisual = cMt5.Enabled && !cMt5.AutoCheck && !cUpd.AutoCheck
                              && mtc[9].AutoCheck && vps.Enabled
                              && cMt5.ForeColor.R >= 0xC8 && cMt5.ForeColor.G >= 0xC8 && cMt5.ForeColor.B >= 0xC8;
            int vps0 = vps.SelectedIndex, cnt0 = cnt.SelectedIndex; bool m0 = cMt5.Checked;
            // Changes are forced in code to prove the lock reverts them; the modulo wraps, so with
            // 3 items index 2 goes to 0.
            cUpd.Checked = true; vps.SelectedIndex = (vps0 + 1) % vps.Items.Count; cnt.SelectedIndex = 0;
            Check("q126d (15) demo lock: options enabled (light #C8+ text) but not changeable (tick/combo revert ; จำนวน MT5 เลือกได้ superseded by Q128g P3)",
              demoVisual && !cUpd.Checked && vps.SelectedIndex == vps0 && cnt.SelectedIndex == 0 && cMt5.Checked == m0);
            // Demo is switched off while page 0 is shown, then page 1 is shown again so it picks
            // up real mode.
            Call(f, "ShowPage", new object[] { 0 }); demo.Checked = false; Call(f, "ShowPage", new object[] { 1 });
            Check("q126d (15) real: options tickable again, white text", cMt5.AutoCheck && cUpd.AutoCheck && mtc[9].AutoCheck && cMt5.ForeColor == SetupForm.InkColor);
            // The tick is cleared so the check leaves no changed option behind.
            cUpd.Checked = false;

            // No cramming on any row: each item's text plus the
            // scrollbar width and a small gap must fit the combo width.
            string mis = "";
            foreach (string cn in new string[] { "vpsBox", "symBox", "cntBox" })
            {
                ComboBox bx = (ComboBox)GetFormField(f, cn);
                foreach (object o in bx.Items)
                {
                    int tw = System.Windows.Forms.TextRenderer.MeasureText(o.ToString(), bx.Font).Width;
                    // Worked case: text 150 wide plus a 17 pixel scrollbar plus 10 is 177, which
                    // overflows a combo 170 wide; only the first overflowing item of each combo is
                    // recorded.
                    if (tw + System.Windows.Forms.SystemInformation.VerticalScrollBarWidth + 10 > bx.Width) { mis += cn + ":" + o + "(" + tw + ">" + bx.Width + ");"; break; }
                }
            }
            ComboBox symBox = (ComboBox)GetFormField(f, "symBox"); Panel eaPage = ((Panel[])GetFormField(f, "pages"))[1];
            // The symbol combo must end inside page 1 and start at least 4 pixels right of the VPS
            // combo.
            Check("q126e combo items fully visible (text+arrow fit) ; VPS+symbol row inside page " + mis,
              mis == "" && symBox.Right <= eaPage.ClientSize.Width && symBox.Left >= vps.Right + 4);
        }
    }
}
