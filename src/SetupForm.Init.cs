using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// The wizard's window, fields and constructor.
partial class SetupForm : Form {
    internal const int PX = 24, PW = 508;           // page content: left margin and width (right edge 532)
    internal const int MarkerWaitSec = 300;         // marker wait: polled every 5 s up to this
    internal const string ProgressUrl = "https://learn.trading-hub.example/optimize-progress/";
    internal static string BasePath = @"C:\LazyTrader\MetaTrader 5 ";   // + tag = one MT5 folder
    // setup.ini, the kit and the drop folder live here. A full path (the same on Windows): off Windows
    // "C:\..." is relative, and Mono finds such a path by its backslashes only once it is full.
    internal static string Home = Path.GetFullPath(@"C:\LazyTrader");
    static string DropDir { get { return Path.Combine(Home, "ใส่EAใหม่ที่นี่"); } }   // the user's own EAs
    internal static int PgPw = 5, PgAcc = 6, PgTg = 7;
    internal static TextFormatFlags ComboFlags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
    internal static bool TestMode;
    internal static string KitRoot, KeyDirOv;
    internal static Func<string, bool> AskHook;
    internal static Action<string> ShowHook, ClipHook, OpenHook;
    internal static Func<string[]> RunningMt5Ov;
    internal static List<string> ShortcutDirsOv;
    Action guideHook;
    Func<string, string> askGmail;
    string termRootOv;

    // chrome
    int page; Panel[] pages; Panel side, headP, shotPanel; Panel swBox; Control glb;
    Label hTitle, hSub, verLbl; Label bGuide; Button bBack, bNext, bCancel, bUninst;
    // page 0
    TextBox keyBox, gmailBox; Button keyBtn, gmailBtn, chgBtn, webBtn, manBtn; Label keyMsg, loginLbl, gmailMsg, demoNo, demoHint;
    Control gmailHeading; CheckBox demoChk;
    // page 1
    Button tabDemo, tabReal, progBtn, bUpdEa; ComboBox vpsBox, symBox, cntBox; Label tierLbl, demoLock, demoTime, mtLbl, modeLbl, modeHint;
    RBox famBox; string[] famKeys; CheckBox[] famChk; int famY, famRowH, updY;
    CheckBox cUpd, cEaUpd, cMt5, cEa, cRst, cUninst; CheckBox[] mtBox = new CheckBox[10];
    HLabel[] eaH; Control[] eaReal, eaDemo; List<Control[]> eaRows;
    // page 6
    ComboBox brokerBox; TextBox portBox, pwBox; Button portBtn, eyeBtn; Label portMsg, savedOk, savedList, pwLbl, pwMsg;
    LinkLabel exnLink, pullLink; RBox savedBox; List<Control[]> accRows; int accX, accW; Control accTop;
    // page 7
    TextBox tgToken, tgChat; Button tgEye, bTgChat, bTgTest; Label tgMsg;
    // page 2
    LinkLabel copyLink, dashLink, dashShare, qrLink; TextBox urlBox, codeBox; Button sheetLink, bRef, bPing, bDelTest, bUpdGs;
    Label sheetHint, sheetMsg, pingMsg;
    // page 3, 4, 5
    HLabel installHeader, resultHeader, resultSubHeader; Label stepLbl, updHint, dpwMsg; ProgressBar bar; TextBox logBox; Button bStop;
    RichTextBox doneLbl; Button bDoneMt5, bDoneDash, bDoneWeb, bSetPw; Button[] bCopy = new Button[2];
    TextBox dpwBox; Button dpwEye;

    // state
    Dictionary<string, string> ini = new Dictionary<string, string>();
    Dictionary<string, string> IniValues { get { return ini; } }
    volatile bool running, ready;
    int runGen, tier = 3, sheetTested = -1, closeTry;
    Process cur; Core.ProcJob job; string journal, envUrl, envCode, envSym, pwOkFor, only;
    Dictionary<string, string> results = new Dictionary<string, string>(), resLines = new Dictionary<string, string>();
    List<string> expect = new List<string>(), accounts = new List<string>();
    bool lastDemo, lockHooked, demoLocked, stepTicking, cntSync;
    Dictionary<Control, int> lockVal = new Dictionary<Control, int>();
    string root, prog, scripts, eaRoot;

    bool IsPackaged { get { return Core.HasPayload(); } }
    IEnumerable<string> Fams {
        get {
            if (IsPackaged) return Core.ManifestFamilies(Core.PayloadManifest());
            // With no EA folder the family list is empty.
            return Directory.Exists(eaRoot) ? Core.Families(Directory.GetDirectories(eaRoot).Select(Path.GetFileName).ToList()) : new List<string>();
        }
    }

    int[] Order() { return DashMode() ? StepOrder : TgOrder; }
    string[] Titles() { return DashMode() ? StepTitles : TgTitles; }
    // The tier's notify column decides between the Dashboard pages and the Telegram page.
    bool DashMode() { string[][] t = Core.TierTable; return tier >= 0 && tier < t.Length && t[tier][2] == "Dashboard"; }
    void Ui(MethodInvoker f) { InvokeOnUi(f); }

    public SetupForm(string only) {
        this.only = only;
        Text = "LazyTrader VPS Setup v" + Core.AppVersion;
        Font = UiFonts.Body(10f, FontStyle.Regular);
        BackColor = Background; ForeColor = InkColor;
        FormBorderStyle = FormBorderStyle.Sizable; AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(758, 600); MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterScreen;
        // In test mode the form is still built and laid out, but it is nearly invisible,
        // off-screen and kept out of the taskbar.
        if (TestMode) { Opacity = 0.01; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Location = new Point(-8000, -8000); }
        // If the icon cannot be read, the default icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        // The packaged build keeps its kit in a fixed folder; otherwise the kit is the program's own folder.
        root = KitRoot ?? (IsPackaged ? Path.Combine(Home, "GarmeRa_VPS") : Path.GetDirectoryName(Application.ExecutablePath));
        prog = Path.Combine(root, "1_โปรแกรม"); scripts = Path.Combine(prog, "scripts"); eaRoot = Path.Combine(prog, "EA");
        LoadIni();

        pages = new Panel[8];
        for (int i = 0; i < pages.Length; i++) {
            pages[i] = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Card, ForeColor = InkColor, Visible = false };
            Controls.Add(pages[i]);
        }
        var foot = new Panel { Dock = DockStyle.Bottom, Height = 68, BackColor = Background };
        bBack = Btn("< ย้อนกลับ", false); bNext = Btn("ถัดไป >", true); bCancel = Btn("ยกเลิก", false);
        bUninst = Btn("ถอนติดตั้งทั้งหมด", false); bUninst.Visible = false;
        bGuide = new LinkLabel { AutoSize = true, Text = "คู่มือ" }; StyleKit.StyleLink(bGuide); bGuide.BackColor = Background;
        foot.Controls.AddRange(new Control[] { bGuide, bUninst, bBack, bNext, bCancel });
        foot.Layout += delegate {
            // x starts 16 px in from the right, buttons are placed right to left with 8 px between
            // them, and t centres them in the 68 px footer.
            int x = foot.ClientSize.Width - 16, t = (foot.Height - bNext.Height) / 2;
            // Hidden buttons leave no gap (ShowPage lays the footer out again after it hides some);
            // before the window shows, every button reads hidden, so all are placed.
            foreach (Button b in new[] { bCancel, bNext, bBack }) { if (!b.Visible && foot.Visible) continue; x -= b.Width; b.Location = new Point(x, t); x -= 8; }
            bGuide.Location = new Point(16, (foot.Height - bGuide.Height) / 2);
            bUninst.Location = new Point(bGuide.Right + 12, t);
        };
        Controls.Add(foot);
        headP = new Panel { Dock = DockStyle.Top, Size = new Size(558, 80), BackColor = Background };
        hTitle = new Label { AutoSize = true, Left = PX, Top = 10, Font = UiFonts.Body(15f, FontStyle.Bold), ForeColor = InkColor };
        hSub = new Label { AutoSize = true, Left = PX, Top = 48, Font = UiFonts.Body(10f, FontStyle.Regular), ForeColor = Muted };
        verLbl = new Label { AutoSize = true, Top = 12, Text = "ตัวติดตั้ง VPS v" + Core.AppVersion, Font = UiFonts.Body(10f, FontStyle.Regular), ForeColor = Muted, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        swBox = new Panel { Size = new Size(274, 36), Top = 40, BackColor = Background, Anchor = AnchorStyles.Top | AnchorStyles.Right, Visible = false };
        headP.Controls.AddRange(new Control[] { hTitle, hSub, verLbl, swBox });
        // 558 is headP's initial width; the right anchor then keeps both controls 12 px from the
        // right edge as the header widens.
        verLbl.Left = 558 - 12 - verLbl.PreferredWidth; swBox.Left = 558 - 12 - swBox.Width;
        Controls.Add(headP);
        side = new Panel { Dock = DockStyle.Left, Size = new Size(200, 600), BackColor = Side };   // the window's height, for glb's anchor
        // DoubleBuffered is not public on Panel, so it is set by reflection to stop the side panel
        // flickering when PaintSteps repaints it.
        typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(side, true, null);
        side.Paint += PaintSteps;
        // 600 - 68 - 48 = 484, measured against side's initial 600-pixel height; the bottom anchor
        // keeps that distance from the bottom when the window resizes.
        glb = new Brand { Left = 12, Width = 176, Height = 40, Top = 600 - 68 - 48, BackColor = Side, Font = UiFonts.Wordmark(16), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        side.Controls.Add(glb);
        // Added last, side docks first and takes the window's full height; the header and footer
        // then span only the area to its right, and the pages fill what is left.
        Controls.Add(side);

        BuildPages();
        bNext.Click += delegate { Next(); };
        bBack.Click += delegate { Back(); };
        bCancel.Click += delegate { Close(); };
        bGuide.Click += delegate { ShowGuide(); };
        // termRootOv, when set, replaces the MetaQuotes terminal folder under AppData.
        bUninst.Click += delegate { DoUninstall(BasePath, termRootOv ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MetaQuotes\\Terminal")); };
        FormClosing += OnFormClosing;
        // Test mode skips both startup handlers. A packaged build prepares its kit once shown;
        // otherwise the only check is whether the program folder is missing.
        if (!TestMode) {
            if (IsPackaged) Shown += OnPrepareClick;
            else if (!Directory.Exists(prog)) Shown += OnMissingProgramFolder;
        }
        // Runs after BuildPages, because ShowPage needs the pages' controls.
        ShowPage(0);
    }

    // Back walks Order() backwards; the install page is never a place to go back to.
    void Back() {
        // Navigation is locked while an install is running.
        if (running) return;
        int[] o = Order(); int i = Array.IndexOf(o, page);
        // Steps back past the install page (3) as well. If the current page is not in Order(),
        // IndexOf gives -1 and nothing happens.
        do i--; while (i >= 0 && o[i] == 3);
        if (i >= 0) ShowPage(o[i]);
    }

    // Lays page 1 out from eaRows: rows whose controls all belong to the other mode are skipped.
    void EaFlow() {
        // eaRows is null until page 1 is built.
        if (eaRows == null) return;
        bool demo = demoChk.Checked;
        foreach (Control c in eaReal) c.Visible = !demo;
        foreach (Control c in eaDemo) c.Visible = demo;
        string[] nums = demo ? new[] { "3.1", "3.2", "3.3" } : new[] { "3.4", "3.5", "3.6" };
        // Replaces the first three characters of each header, so every header text must start with
        // a three-character number and eaH may hold at most three entries; "3.1 …" becomes "3.4 …"
        // in real mode.
        for (int i = 0; i < eaH.Length; i++) eaH[i].Text = nums[i] + eaH[i].Text.Substring(3);
        int y = 10;
        foreach (Control[] row in eaRows) {
            if (demo ? eaReal.Contains(row[0]) : eaDemo.Contains(row[0])) continue;   // the first control's mode decides
            int h = row.Max(c => c.Height);
            // Centres each control in the row's height: h = 30 and a 20 px control gives Top = y +
            // 5.
            foreach (Control c in row) c.Top = y + (h - c.Height) / 2;
            // A link followed by one control keeps that control 16 px to the link's right.
            if (row.Length == 2 && row[0] is LinkLabel) row[1].Left = row[0].Right + 16;
            // Header rows get a 6 px gap below them, other rows 4 px.
            y += h + (row[0] is HLabel ? 6 : 4);
        }
    }

    // Pages scroll vertically only: the content is kept within the page's width.
    void FitScrollWidth() {
        Panel p = pages[page];
        p.HorizontalScroll.Maximum = 0; p.HorizontalScroll.Visible = false;
    }
}
