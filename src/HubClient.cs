using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// ─── ระบบกลาง (hub) ฝั่งตัวติดตั้ง ───────────────────────────────────────────
// วางรหัสเชื่อมเครื่องจากหน้าโปรไฟล์บนเว็บ แล้วจับคู่ "ครั้งเดียว" เพื่อรับ pc_token
// เก็บใน setup.ini

internal static class Hub
{
    /// <summary>
    /// HubDefault is only the starting value. Base is a mutable static that Http prepends to every
    /// request path, so changing Base redirects all hub calls made after the change.
    /// </summary>
    public const string HubDefault = "https://hub.example";
    public static string Base = HubDefault;
    /// <summary>
    /// The Hub methods take the ini path as a parameter and do not read this constant themselves.
    /// </summary>
    public const string IniPath = @"C:\GarmeRa\setup.ini";

    /// <summary>
    /// Login returns these constants as its note. IsHardNote compares against them to decide
    /// whether the form stays open. PendingNote is the only message that is not treated as hard.
    /// </summary>
    public const string PendingNote = "ยังเชื่อมระบบกลางไม่ได้ ติดตั้งต่อได้ จะเชื่อมให้อัตโนมัติภายหลัง";
    public const string NeedCode    = "วางรหัสเชื่อมเครื่องจากหน้าโปรไฟล์บนเว็บก่อน หรือกด ข้าม ติดตั้งต่อ";
    public const string BadCode     = "รหัสนี้หมดอายุหรือใช้ไปแล้ว ( ใช้ได้ 60 วินาที ครั้งเดียว ) ขอรหัสใหม่ที่หน้าโปรไฟล์บนเว็บ";
    public const string PcLimit     = "บัญชีนี้เชื่อมครบ 10 เครื่องแล้ว ลบเครื่องเก่าบนเว็บก่อน แล้วเชื่อมใหม่";
    public const string TooFast     = "กดถี่เกินไป รอสักครู่แล้วกด เชื่อมเครื่อง อีกครั้ง";
    public const string BadReq      = "ส่งข้อมูลเครื่องไม่ครบ ลองใหม่อีกครั้ง หรือกด ข้าม ติดตั้งต่อ";
    public const string Linked      = "✓ เชื่อมกับบัญชีแล้ว กำลังไปหน้าติดตั้ง...";

    /// <summary>
    /// Runs once before Hub is first used. It asks for the 0x3000 protocol plus TLS 1.2 together,
    /// and falls back to TLS 1.2 alone if the runtime rejects that combination. A failure in the
    /// fallback is ignored.
    /// </summary>
    static Hub()
    {
        // 0x3000 = TLS 1.3
        try { ServicePointManager.SecurityProtocol = (SecurityProtocolType)0x3000 | SecurityProtocolType.Tls12; }
        catch { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { } }
    }

    /// <summary>
    /// Finds the first string-valued occurrence of the key anywhere in the text, at any nesting
    /// level. Numbers, booleans and null never match and give null. For example, {"pc_id":"a\"b"}
    /// with key pc_id captures a\"b, which Unescape turns into a"b.
    /// </summary>
    public static string ExtractJsonValue(string json, string key)
    {
        if (json == null) return null;
        var m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
    }
    /// <summary>
    /// Doubles backslashes before escaping quotes, so the backslashes added for quotes are not
    /// doubled again. Null becomes an empty JSON string.
    /// </summary>
    private static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

    /// <summary>รหัสเชื่อมเครื่อง → token รูปแบบ base64url ( ยอม "LT-" นำหน้า ) ไม่ผ่าน → null</summary>
    public static string PairToken(string code)
    {
        // For example, " lt-AbCd_1234 " is trimmed, loses its case-insensitive prefix once, and
        // gives "AbCd_1234", nine characters, which passes. Null or anything outside 8 to 128
        // base64url characters returns null.
        var t = (code ?? "").Trim();
        if (t.StartsWith("LT-", StringComparison.OrdinalIgnoreCase)) t = t.Substring(3).Trim();
        return Regex.IsMatch(t, @"^[A-Za-z0-9_-]{8,128}$") ? t : null;
    }

    // ส่ง POST JSON ผ่าน TLS — คืน HTTP status ( -1 = เชื่อมเครือข่ายไม่ได้ ) + body
    private static int Http(string path, string json, string pcToken, out string body)
    {
        // Body stays null unless a response stream is read. A Bearer header is added only when
        // pcToken is non-null; Register passes null, Refresh passes the stored token.
        body = null;
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(Base + path);
            req.Method = "POST";
            // Both the connect timeout and the read/write timeout are 10 seconds. A timeout
            // surfaces as a WebException with no response and is returned as -1.
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            req.UserAgent = "GarmeRa-Setup/" + Core.AppVersion;
            req.ContentType = "application/json";
            if (pcToken != null) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + pcToken;
            var b = Encoding.UTF8.GetBytes(json);
            req.ContentLength = b.Length;
            using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                body = r.ReadToEnd();
                return (int)resp.StatusCode;
            }
        }
        catch (WebException ex)
        {
            // Non-2xx statuses arrive as a WebException carrying a response. Its body is still
            // read so callers can inspect it. If reading the body fails, the status is returned
            // with body null.
            var resp = ex.Response as HttpWebResponse;
            if (resp == null) return -1;
            try { using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) body = r.ReadToEnd(); } catch { }
            return (int)resp.StatusCode;
        }
        catch { return -1; }
    }

    private static string PcName()
    {
        // Falls back to "pc" and cuts long names to 64 characters before they are sent as pc_name.
        var n = Environment.MachineName ?? "pc";
        return n.Length > 64 ? n.Substring(0, 64) : n;
    }

    /// <summary>
    /// Filled from the register response. Expires may be null when expires_at is missing.
    /// </summary>
    public class Registration { public string PcId, PcToken, Expires; }

    /// <summary>pair_token → pc_id + pc_token + expires</summary>
    public static int Register(string pairToken, out Registration reg)
    {
        reg = null;
        string body;
        int code = Http("/api/pc/register",
            "{\"pair_token\":\"" + Esc(pairToken) + "\",\"pc_name\":\"" + Esc(PcName()) + "\",\"loader_ver\":\"" + Esc(Core.AppVersion) + "\"}",
            null, out body);
        // Only a 200 response is parsed. A 200 lacking pc_id or pc_token is reported as 502 with
        // reg null, so Login shows PendingNote for it.
        if (code == 200)
        {
            reg = new Registration { PcId = ExtractJsonValue(body, "pc_id"), PcToken = ExtractJsonValue(body, "pc_token"), Expires = ExtractJsonValue(body, "expires_at") };
            if (string.IsNullOrEmpty(reg.PcId) || string.IsNullOrEmpty(reg.PcToken)) { reg = null; return 502; }
        }
        return code;
    }

    /// <summary>ต่ออายุสิทธิ์ — 200 สำเร็จ / 401|410 ต้องเชื่อมใหม่ / อย่างอื่น = คงสิทธิ์เดิม</summary>
    public static int Refresh(string pcToken, out string expires)
    {
        string body;
        // Sends an empty JSON object authenticated by the token. Expires is set only on 200 and
        // can still be null there.
        int code = Http("/api/pc/refresh", "{}", pcToken, out body);
        expires = code == 200 ? ExtractJsonValue(body, "expires_at") : null;
        return code;
    }

    /// <summary>
    /// Splits each line at its first '=', so "a=b=c" gives key a and value b=c. Lines with no '='
    /// or a leading '=' are dropped. Later duplicate keys overwrite earlier ones. A missing or
    /// unreadable file yields an empty dictionary.
    /// </summary>
    public static Dictionary<string, string> ReadIni(string path)
    {
        var d = new Dictionary<string, string>();
        try
        {
            if (File.Exists(path))
                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int i = raw.IndexOf('=');
                    if (i > 0) d[raw.Substring(0, i)] = raw.Substring(i + 1);
                }
        }
        catch { }
        return d;
    }
    /// <summary>
    /// Rewrites the whole file from the dictionary, creating the folder first. Lines that ReadIni
    /// dropped are not written back. Errors are swallowed, so callers never learn that a write
    /// failed.
    /// </summary>
    private static void WriteIni(string path, Dictionary<string, string> d)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var kv in d) lines.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
        }
        catch { }
    }

    private static bool Stored(Dictionary<string, string> d)
    {
        string a, b;
        // Both hub_pc_id and hub_pc_token must be present and non-empty.
        return d.TryGetValue("hub_pc_id", out a) && a.Length > 0 && d.TryGetValue("hub_pc_token", out b) && b.Length > 0;
    }

    // มีสิทธิ์เดิมไหม → กลับ 1 = ผ่านได้เลย / 0 = ไม่มี หรือสิทธิ์ถูกเพิกถอน / -1 = เชื่อมเครือข่ายไม่ได้
    private static int CheckStored(string iniPath, Dictionary<string, string> d)
    {
        // Mutates d in place and persists it, so the caller's dictionary reflects any refresh or
        // revocation.
        if (!Stored(d)) return 0;
        string exp;
        int code = Refresh(d["hub_pc_token"], out exp);
        if (code == 200)
        {
            if (!string.IsNullOrEmpty(exp)) d["hub_expires"] = exp;
            d["hub_pending"] = "0";
            WriteIni(iniPath, d);
            return 1;
        }
        // 401 or 410 means the stored rights are gone: the credentials are removed and pending is
        // set to 1. Any other code, including -1, 429 and 5xx, leaves the file untouched and
        // returns -1, keeping the old rights.
        if (code == 401 || code == 410)
        {
            d.Remove("hub_pc_id"); d.Remove("hub_pc_token"); d.Remove("hub_expires");
            d["hub_pending"] = "1";
            WriteIni(iniPath, d);
            return 0;
        }
        return -1;
    }

    /// <summary>ลอง "เชื่อมครั้งเดียว" จากรหัสที่วาง — ถ้ามีสิทธิ์เดิมต่ออายุให้แล้วยกหยุด ผลลัพธ์ระบุใน note</summary>
    public static bool Login(string iniPath, string code, out string note)
    {
        // Stored credentials are checked first. A code pasted while a valid pc_token exists is
        // ignored, and a network failure during refresh returns PendingNote without trying the
        // code.
        var d = ReadIni(iniPath);
        note = null;
        int chk = CheckStored(iniPath, d);
        if (chk == 1) return true;
        if (chk == -1) { note = PendingNote; return false; }

        // Reached only when nothing was stored or the stored rights were just revoked.
        string tok = PairToken(code);
        if (tok == null) { note = NeedCode; return false; }

        Registration reg;
        int c = Register(tok, out reg);
        if (c == 200 && reg != null)
        {
            d["hub_pc_id"] = reg.PcId;
            d["hub_pc_token"] = reg.PcToken;
            if (reg.Expires != null) d["hub_expires"] = reg.Expires;
            d["hub_pending"] = "0";
            WriteIni(iniPath, d);
            return true;
        }

        // Every failed registration marks the ini as pending. For example, 409 maps to PcLimit,
        // while -1, 502 or any unlisted status maps to PendingNote.
        d["hub_pending"] = "1";
        WriteIni(iniPath, d);
        note = c == 401 || c == 403 ? BadCode
             : c == 429 ? TooFast
             : c == 409 ? PcLimit
             : c == 400 ? BadReq
             : PendingNote;
        return false;
    }

    public static bool IsHardNote(string note)
    {
        // Null and PendingNote are soft, so the form continues installing instead of waiting for a
        // new code.
        return note == NeedCode || note == BadCode || note == PcLimit || note == TooFast || note == BadReq;
    }

    /// <summary>กด "ข้าม" → ไปหน้าติดตั้งเลย ตั้ง hub_pending=1 ไว้เชื่อมภายหลัง ( ไม่กระทบสิทธิ์เดิม )</summary>
    public static void Skip(string iniPath)
    {
        var d = ReadIni(iniPath);
        // Writes only when no credentials are stored, so an existing pc_token and its pending flag
        // are left as they are.
        if (!Stored(d)) { d["hub_pending"] = "1"; WriteIni(iniPath, d); }
    }

    // ยังต้องให้กรอกรหัสไหม → true = ขึ้นฟอร์ม "เชื่อมเครื่อง"
    public static bool NeedLogin(string iniPath)
    {
        var d = ReadIni(iniPath);
        // Refreshes stored rights as a side effect. Only a definite 0 asks for the code, so a
        // network failure (-1) lets installation continue.
        return CheckStored(iniPath, d) == 0;
    }

    // มีสิทธิ์เดิม/ต่ออายุได้ = ผ่านเลย; ไม่มี → showLogin
    public static bool Gate(string iniPath, Func<bool> showLogin)
    {
        // showLogin is called only when a code is needed, and its result becomes the gate's
        // result.
        if (!NeedLogin(iniPath)) return true;
        return showLogin();
    }
}

// ─── ฟอร์ม "เชื่อมเครื่องกับบัญชี" — แสดงเฉพาะเครื่องที่ยังไม่ได้เชื่อม ────────

internal class HubLoginForm : Form
{
    /// <summary>
    /// Set true by Go or Done. The caller reads it after the form closes to decide whether to
    /// continue.
    /// </summary>
    public bool Proceed;
    private string ini;
    private Label lNote;
    private TextBox codeBox;
    private Button bLink, bSkip;
    /// <summary>
    /// Set on the UI thread for the whole duration of a login and cleared in Done. It blocks a
    /// second DoLogin and any Skip that would write the same ini concurrently.
    /// </summary>
    private volatile bool busy;

    public HubLoginForm(string iniPath)
    {
        ini = iniPath;
        Text = "GarmeRa Setup v" + Core.AppVersion;
        BackColor = SetupForm.Background; ForeColor = Color.White;
        ClientSize = new Size(460, 330);
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        Font = UiFonts.Body(11, FontStyle.Regular);
        // เหมือน SetupForm: แสดงฟอร์มจริงแต่โปร่งใสสุด ไม่อยู่ใน taskbar — กันบังหน้าต่างติดตั้งตอนทดสอบ
        if (SetupForm.TestMode)
        {
            // In test mode the form is nearly invisible, placed off-screen and kept out of the
            // taskbar, but it is still shown.
            Opacity = 0.01;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-8000, -8000);
        }
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var brand = new Brand { Left = 20, Top = 18, Width = 420, Height = 56, BackColor = SetupForm.Background,
                                Font = UiFonts.Wordmark(24) };
        Controls.Add(brand);
        Lbl("เชื่อมเครื่องนี้กับบัญชีเว็บของคุณ", 84, Color.White, Font, 28);
        Lbl("คัดลอก \"รหัสเชื่อมเครื่อง\" จากหน้าโปรไฟล์บนเว็บ แล้ววางที่นี่", 112, SetupForm.Muted,
            UiFonts.Body(9.5f, FontStyle.Regular), 24);

        // MaxLength 140 leaves room for 128 token characters plus the LT- prefix and surrounding
        // spaces, which PairToken strips.
        codeBox = new TextBox { Left = 60, Top = 146, Width = 340, Font = UiFonts.Body(12, FontStyle.Regular),
                                TextAlign = HorizontalAlignment.Center, MaxLength = 140,
                                BackColor = Color.White, ForeColor = Color.FromArgb(31, 31, 31) };
        Controls.Add(codeBox);

        bLink = new Button { Text = "เชื่อมเครื่อง", Left = 60, Top = 192, Width = 160, Height = 38,
                             FlatStyle = FlatStyle.Flat, BackColor = SetupForm.Yellow, ForeColor = SetupForm.Background,
                             Font = UiFonts.Body(10.5f, FontStyle.Bold), Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
        bLink.FlatAppearance.BorderSize = 0;
        // The button always uses the background path. Only direct callers pass sync=true.
        bLink.Click += delegate { DoLogin(false); };
        Controls.Add(bLink);

        bSkip = new Button { Text = "ข้าม ติดตั้งต่อ", Left = 240, Top = 192, Width = 160, Height = 38,
                             FlatStyle = FlatStyle.Flat, BackColor = SetupForm.Background, ForeColor = Color.White,
                             Font = UiFonts.Body(10.5f, FontStyle.Regular), Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
        bSkip.FlatAppearance.BorderColor = SetupForm.Muted; bSkip.FlatAppearance.BorderSize = 1;
        bSkip.Click += delegate { Skip(); };
        Controls.Add(bSkip);

        // This label is kept in a field because Done and DoLogin rewrite its text and colour.
        lNote = Lbl("", 242, SetupForm.Yellow, UiFonts.Body(10, FontStyle.Regular), 70);

        // Pressing Enter in the code box triggers the link button.
        AcceptButton = bLink;
    }

    private Label Lbl(string t, int y, Color c, Font f, int h)
    {
        var l = new Label { Text = t, ForeColor = c, BackColor = SetupForm.Background, Font = f, AutoSize = false,
                            TextAlign = ContentAlignment.MiddleCenter, Left = 20, Width = 420, Top = y, Height = h };
        Controls.Add(l);
        return l;
    }

    /// <summary>
    /// In test mode the form is not closed, so only Proceed signals the outcome.
    /// </summary>
    private void Go() { Proceed = true; if (!SetupForm.TestMode) Close(); }

    /// <summary>กด "ข้าม ติดตั้งต่อ" — ไม่ยุ่งระบบกลาง ตั้งธงรอเชื่อมภายหลัง</summary>
    public void Skip()
    {
        if (busy) return;
        Hub.Skip(ini);
        Go();
    }

    /// <summary>กด "เชื่อมเครื่อง" — ระบบกลางตอบก่อน UI ค่อยไป; sync=true = ทำงานในเธรดเดียวกัน</summary>
    public void DoLogin(bool sync)
    {
        if (busy) return;
        busy = true;
        bLink.Enabled = false;
        lNote.ForeColor = Color.White; lNote.Text = "กำลังเชื่อมเครื่อง...";
        // The text is captured on the UI thread before the worker starts, since the worker must
        // not touch the control.
        string code = codeBox.Text;
        // The sync path runs the network calls on the calling thread and calls Done directly,
        // without BeginInvoke.
        if (sync) { string n; bool ok = Hub.Login(ini, code, out n); Done(ok, n); return; }
        System.Threading.ThreadPool.QueueUserWorkItem(delegate
        {
            string n = null; bool ok = false;
            // Any exception from Login becomes PendingNote with ok false, so the form treats it
            // like a network outage and proceeds.
            try { ok = Hub.Login(ini, code, out n); } catch { n = Hub.PendingNote; }
            // BeginInvoke moves Done onto the UI thread. If the form's handle no longer exists,
            // the exception is swallowed and Done never runs.
            try { Action a = delegate { Done(ok, n); }; BeginInvoke(a); } catch { }
        });
    }

    // ไม่สำเร็จ + error ชัดเจน → ค้างข้อความไว้ ให้แก้รหัส หรือกด ข้าม
    // ไม่สำเร็จเพราะเน็ต/ระบบกลางล่ม → 3.5 วินาที ไป ติดตั้งต่อ ตั้ง hub_pending ให้เชื่อมตอนหลัง
    private void Done(bool ok, string note)
    {
        busy = false;
        bLink.Enabled = true;
        // Hard errors keep the form open with the message, so the user can correct the code or
        // skip.
        if (!ok && Hub.IsHardNote(note))
        {
            lNote.ForeColor = SetupForm.Yellow; lNote.Text = note;
            return;
        }
        // Proceed is set immediately, before the delay, on both success and soft failure.
        Proceed = true;
        if (ok) { lNote.ForeColor = SetupForm.Good; lNote.Text = Hub.Linked; }
        else { lNote.ForeColor = SetupForm.Yellow; lNote.Text = note ?? Hub.PendingNote; }
        if (!SetupForm.TestMode)
        {
            // Go runs after 1.2 seconds on success or 3.5 seconds on a soft failure. Test mode
            // skips the timer entirely.
            var t = new System.Windows.Forms.Timer { Interval = ok ? 1200 : 3500 };
            // Stopping first makes the one-shot timer call Go only once.
            t.Tick += delegate { t.Stop(); Go(); };
            t.Start();
        }
    }
}
