/*
 * Drives the installer's working pages: it keeps the terminal-count dropdown and the ten terminal
 * checkboxes in step, builds the step plan and starts it on a background thread, and runs each
 * PowerShell step with its settings passed in environment variables. Once a run ends, it shows the
 * verdict and polls terminal logs for the dashboard check. It also covers uninstall, laying out
 * the family and account controls, the per-page guide popup, and an offscreen screenshot mode for
 * tests. The flag cntSync, the result collections and the job handle are state shared between
 * these methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;


partial class SetupForm : Form {
  /// <summary>
  /// cntSync stops the two sync methods from re-triggering each other. Setting Checked here fires
  /// the box handlers, which call BoxesToCount and return at once while the flag is set.
  /// </summary>
  private void CountToBoxes() {
    if (cntSync || cntBox == null) {
      return;
    }
    cntSync = true;
    // The dropdown index is zero-based, so index 2 asks Core for the picks of count 3.
    bool[] m = Core.CountPicks(cntBox.SelectedIndex + 1);
    for (int i = 0; i < 10; i++) {
      if (mtBox[i] != null) {
        mtBox[i].Checked = m[i];
      }
    }
    cntSync = false;
  }

  private void BoxesToCount() {
    if (cntSync || cntBox == null) {
      return;
    }
    // Counts how many boxes from the first are checked in a row. A null box ends the run, just as
    // an unchecked one does.
    int pre = 0;
    while (pre < 10 && mtBox[pre] != null && mtBox[pre].Checked) {
      pre++;
    }
    // Any checked box after the first gap means the selection is not a leading run, so the count
    // is left as it is.
    for (int i = pre; i < 10; i++) {
      if (mtBox[i] != null && mtBox[i].Checked) {
        return;
      }
    }
    cntSync = true;
    // The new index is the length of the run. For example, boxes 0, 1 and 2 checked and the rest
    // clear give pre = 3.
    cntBox.SelectedIndex = pre;
    cntSync = false;
  }

  private string PickArg() {
    bool[] m = new bool[10];
    for (int i = 0; i < 10; i++) {
      // A box with no control counts as picked, so the mask never drops a slot that has no
      // checkbox.
      m[i] = mtBox[i] == null || mtBox[i].Checked;
    }
    return Core.PickArg(m, vpsBox.SelectedIndex + 1);
  }

  private List<string[]> Plan() {
    // The drop folder is passed only if it exists on disk; otherwise an empty string is sent.
    return Core.PlanSteps(cMt5.Checked, cEa.Checked, cRst.Checked, vpsBox.SelectedIndex + 1, Fam(), only + PickArg(), Directory.Exists(DropDir) ? DropDir : "");
  }

  private string Fam() {
    List<string> l = new List<string>();
    for (int i = 0; i < famChk.Length; i++) {
      if (Core.FamEnabled(famKeys[i]) && famChk[i].Checked) {
        l.Add(famKeys[i]);
      }
    }
    // In demo mode the user's choice is replaced by just the first enabled family in famKeys
    // order.
    if (demoChk != null && demoChk.Checked && famKeys.Length > 0) {
      l.Clear();
      foreach (string f in famKeys) {
        if (Core.FamEnabled(f)) {
          l.Add(f);
          break;
        }
      }
    }
    return Core.JoinFams(l);
  }

  private void FamLayout() {
    if (famChk == null) {
      return;
    }
    int y = famY;
    foreach (CheckBox cb in famChk) {
      // Each box gets its text width plus 24 px for the check glyph, and rows are placed famRowH −
      // 2 apart.
      cb.Width = TextRenderer.MeasureText(cb.Text, cb.Font).Width + 24;
      cb.Left = 10;
      cb.Top = y;
      y += famRowH - 2;
    }
    if (progBtn != null) {
      foreach (CheckBox cb in famChk) {
        // progBtn sits to the right of the first family box whose label starts with "B", centred
        // on that row.
        if (cb.Text.StartsWith("B")) {
          progBtn.Left = cb.Right + 8;
          progBtn.Top = cb.Top + (cb.Height - progBtn.Height) / 2;
          break;
        }
      }
    }
  }

  private void KeepPicks() {
    bool[] m = new bool[10];
    for (int i = 0; i < 10; i++) {
      m[i] = mtBox[i] == null || mtBox[i].Checked;
    }
    IniValues["mt"] = Core.PickMask(m);
  }

  private void UpdEaLayout() {
    Size ss = TextRenderer.MeasureText(cUpd.Text, cUpd.Font);
    Size bs = TextRenderer.MeasureText(bUpdEa.Text, bUpdEa.Font);
    cUpd.Width = ss.Width + PX;
    bUpdEa.Size = new Size(bs.Width + 20, cUpd.Height);
    // The button starts PX past the measured text. If it would run past the right edge (PX + PW),
    // it is pulled left to end at that edge, but never closer than 20 px to the text. With Left
    // 20, text 200, PX 16, PW 400 and a 200-wide button: bx = 236, and 436 > 416, so bx = max(240,
    // 216) = 240.
    int bx = cUpd.Left + ss.Width + PX;
    int right = PX + PW;
    if (bx + bUpdEa.Width > right) {
      bx = Math.Max(cUpd.Left + ss.Width + 20, right - bUpdEa.Width);
    }
    bUpdEa.Location = new Point(bx, cUpd.Top);
  }

  private bool PrepareUpdate() {
    // A non-null reason from Core means an update cannot go ahead; the reason is shown and nothing
    // is changed.
    string why = Core.UpdateReady(IniValues);
    if (why != null) {
      Say(why);
      return false;
    }
    int vN = Core.IniVps(IniValues);
    // The saved count is one-based, so it is shifted back down to a dropdown index.
    vpsBox.SelectedIndex = vN - 1;
    bool[] mt = Core.IniPicks(Get("mt"));
    for (int i = 0; i < 10; i++) {
      if (mtBox[i] != null) {
        mtBox[i].Checked = mt[i];
      }
    }
    List<string> fs = Core.ParseFams(Get("fam"));
    for (int i = 0; i < famChk.Length; i++) {
      // A saved family is re-checked only if it is still enabled.
      famChk[i].Checked = Core.FamEnabled(famKeys[i]) && fs.Contains(famKeys[i]);
    }
    symBox.SelectedIndex = Core.SymIndex(Get("symbol"));
    envSym = Core.SymCode(symBox.SelectedIndex);
    urlBox.Text = Get("sheet_url") ?? "";
    codeBox.Text = Get("sheet_code") ?? "";
    // Forces update mode: only the EA step stays on, while the terminal install, restore and
    // uninstall options are cleared.
    cUpd.Checked = true;
    cMt5.Checked = false;
    cEa.Checked = true;
    cRst.Checked = false;
    cUninst.Checked = false;
    // The user gets a last confirmation, which defaults to No, before the update is treated as
    // ready.
    return Ask(Core.UpdateAsk(vN, PickArg()));
  }

  private void CountFams() {
    if (famChk == null) {
      return;
    }
    int n = vpsBox.SelectedIndex + 1;
    for (int i = 0; i < famChk.Length; i++) {
      // Disabled families show zero counts without scanning the folders. Because the label widths
      // change, FamLayout runs afterwards.
      famChk[i].Text = Core.FamEnabled(famKeys[i])
        ? Core.FamLabel(famKeys[i], Core.CountEaAll(eaRoot, famKeys[i], DropDir), Core.CountEaForVps(eaRoot, famKeys[i], n, DropDir))
        : Core.FamLabel(famKeys[i], 0, 0);
    }
    FamLayout();
  }

  private void StartInstall() {
    InstallRun run = new InstallRun();
    run.OwnerForm = this;
    // If the payload cannot be extracted, the run does not start and the wizard returns to page 1.
    if (!Extract()) {
      ShowPage(1);
      return;
    }
    int vN = vpsBox.SelectedIndex + 1;
    Fam();
    string dest0 = ResultDir();
    if (dest0 == null) {
      // With no result folder yet, one is created under root, named from the count (e.g. VPS_03).
      Directory.CreateDirectory(Path.Combine(root, @"ผลติดตั้ง", "VPS_" + vN.ToString("D2")));
    }
    run.steps = Plan();
    // Each step gets 100 units of the progress bar, so 4 steps give a maximum of 400.
    bar.Maximum = run.steps.Count * 100;
    bar.Value = 0;
    logBox.Clear();
    results.Clear();
    resLines.Clear();
    expect.Clear();
    running = true;
    bBack.Enabled = false;
    if (job != null) {
      job.Dispose();
    }
    // Any earlier process job is disposed and a fresh one holds this run's child processes.
    job = new Core.ProcJob();
    // runGen is bumped and the run is tagged with it, so work can be matched to the run that
    // started it.
    run.gen = ++runGen;
    bNext.Visible = false;
    bStop.Visible = true;
    bStop.Enabled = true;
    run.pwSecret = pwBox.Text;
    try {
      // The journal goes under the result folder, or the temp folder if there is none, named by
      // start time, e.g. 20240102_030405_journal.txt. If that fails, journal is null and steps get
      // an empty LT_JOURNAL.
      string log = Path.Combine(ResultDir() ?? Path.GetTempPath(), "ยกเลิก");
      Directory.CreateDirectory(log);
      journal = Path.Combine(log, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_journal.txt");
    }
    catch {
      journal = null;
    }
    // The sheet fields are read here, on the UI thread, before the worker starts, because RunPs
    // builds each step's environment from these copies.
    envUrl = urlBox.Text.Trim();
    envCode = codeBox.Text.Trim();
    // A background thread does not keep the process alive once the window closes.
    new Thread(Safe(new ThreadStart(run.Run))) {
      IsBackground = true
    }.Start();
  }

  private int RunPs(string script, string args, Action<string> onLine) {
    ProcessStartInfo si = new ProcessStartInfo("powershell.exe", Core.PsArgs(script, args));
    si.UseShellExecute = false;
    si.CreateNoWindow = true;
    si.RedirectStandardOutput = true;
    si.RedirectStandardError = true;
    si.StandardOutputEncoding = Encoding.UTF8;
    si.StandardErrorEncoding = Encoding.UTF8;
    // Each step runs in the scripts folder. Its settings (sheet, licence, demo flag, symbol,
    // journal path) go in as environment variables, not arguments.
    si.WorkingDirectory = scripts;
    foreach (KeyValuePair<string, string> kv in Core.SheetEnv(envUrl, envCode)) {
      si.EnvironmentVariables[kv.Key] = kv.Value;
    }
    foreach (KeyValuePair<string, string> kv in Core.LicEnv(Get("lic_bid"), Get("lic_sig"))) {
      si.EnvironmentVariables[kv.Key] = kv.Value;
    }
    si.EnvironmentVariables["LT_DEMO"] = Core.DemoEnv(demoChk != null && demoChk.Checked);
    si.EnvironmentVariables["LT_SYMBOL"] = envSym;
    si.EnvironmentVariables["LT_JOURNAL"] = journal ?? "";
    {
      try {
        Process pr = Process.Start(si);
        // cur holds the step now running, and the job also takes it so it can be ended along with
        // the run.
        cur = pr;
        Core.ProcJob j = job;
        if (j != null) {
          j.Add(pr);
        }
        pr.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) {
          // Every standard-output line is passed on, blank ones included. Standard-error lines are
          // passed on only if non-blank, with a "! " prefix.
          if (e.Data != null) {
            onLine(e.Data);
          }
        };
        pr.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) {
          if (!string.IsNullOrWhiteSpace(e.Data)) {
            onLine("! " + e.Data);
          }
        };
        pr.BeginOutputReadLine();
        pr.BeginErrorReadLine();
        // The parameterless WaitForExit also waits for the async readers to finish, so all output
        // lines arrive before the exit code is returned.
        pr.WaitForExit();
        return pr.ExitCode;
      }
      catch (Exception e) {
        onLine("! " + e.Message);
        // If the process cannot start, the error is reported as a line and −1 is returned in place
        // of an exit code.
        return -1;
      }
    }
  }

  private bool Ask(string m) {
    // When AskHook is set it answers in place of the dialog. The dialog's default button is No.
    return AskHook == null ? MessageBox.Show(m, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes : AskHook(m);
  }

  private void Say(string m) {
    if (ShowHook != null) {
      ShowHook(m);
    }
    else {
      MessageBox.Show(m, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
  }

  private string UninstAskText(out List<string> tags) {
    bool[] vp = new bool[10];
    for (int i = 0; i < 10; i++) {
      vp[i] = mtBox[i] == null || mtBox[i].Checked;
    }
    // Null checkbox slots count as selected here too; Core turns the mask and count into the
    // terminal tags used below.
    tags = Core.UninstTags(vp, vpsBox.SelectedIndex + 1);
    List<string> list = new List<string>();
    foreach (string[] d in Core.UninstFams) {
      // Lists the two folders per family (column 1 of each UninstFams row) that the confirmation
      // text names.
      list.Add("Experts\\LazyTrader\\" + d[1] + " และ Presets\\LazyTrader\\" + d[1]);
    }
    return "ถอนติดตั้ง EA LazyTrader ออกจาก MT5: " + string.Join(", ", tags.ToArray()) + "\n\nจะลบเฉพาะไฟล์ในโฟลเดอร์ " + string.Join(" , ", list.ToArray()) + " (ย้ายลงถังขยะ)\nไม่แตะ EA อื่น กราฟ พอร์ต และลิงก์/Code ที่บันทึกไว้\nMT5 ที่เปิดอยู่จะข้าม (โปรแกรมไม่ปิดให้ ต้องปิดเอง)\n\nถอนติดตั้งเลยไหม?";
  }

  private static string UninstDoneText(List<string> r) {
    return "ผลการถอนติดตั้ง\n\n" + string.Join("\n", r.ToArray()) + "\n\nกด 'ติดตั้ง' เพื่อลงใหม่ได้ทันที";
  }

  private string[] DoUninstall(string basePath, string termRoot) {
    // Returns null, doing nothing, while an install is running or if the user declines.
    if (running) {
      return null;
    }
    List<string> tags;
    string ask = UninstAskText(out tags);
    if (!Ask(ask)) {
      return null;
    }
    Cursor = Cursors.WaitCursor;
    List<string> r;
    try {
      r = Core.UninstallRun(tags, basePath, termRoot, RunningExes());
      // The shortcut folders come from the override if one is set. In test mode the list is empty;
      // otherwise Core supplies them.
      List<string> ss = Core.RemoveShortcuts(ShortcutDirsOv ?? (TestMode ? new List<string>() : Core.ShortcutDirs()), tags, basePath, null);
      if (ss.Count > 0) {
        r.Add("ลบทางลัด MT5 บนเดสก์ท็อป/ทาสก์บาร์ " + ss.Count + " อัน");
      }
    }
    finally {
      // The wait cursor is reset even if uninstall throws; in that case the summary is skipped and
      // the exception goes on.
      Cursor = Cursors.Default;
    }
    Say(UninstDoneText(r));
    bNext.Enabled = true;
    bUninst.Enabled = true;
    return r.ToArray();
  }

  private static List<string> RunningExes() {
    List<string> l = new List<string>();
    // Collects the paths of running terminal64 processes so uninstall can skip terminals in use.
    // Processes whose module cannot be read are left out, and each Process is disposed.
    foreach (Process pr in Process.GetProcessesByName("terminal64")) {
      try {
        try {
          l.Add(pr.MainModule.FileName);
        }
        catch {
        }
      } finally {pr.Dispose();}
    }
    return l;
  }

  private void Finish(List<string> errs, List<string> noMarker, List<string> started) {
    bar.Value = bar.Maximum;
    Core.Verdict v;
    // results is locked while judging because the worker thread may still be writing to it.
    lock (results) {
      v = Core.JudgeRun(results, resLines, errs, expect, noMarker, started);
    }
    // The installed flag is saved only for a good verdict outside test mode.
    if (v.Ok && !TestMode) {
      IniValues["installed"] = "1";
      SaveIni();
    }
    doneLbl.Clear();
    doneLbl.ForeColor = InkColor;
    foreach (string[] x in Core.Summary(v)) {
      doneLbl.SelectionStart = doneLbl.TextLength;
      doneLbl.SelectionLength = 0;
      // Each summary row is [tag, text]. The tags good, warn and bad pick the colour, and anything
      // else uses the normal ink colour.
      doneLbl.SelectionColor = x[0] == "good" ? Good : x[0] == "warn" ? Yellow : x[0] == "bad" ? BadColor : InkColor;
      doneLbl.AppendText(x[1].Replace("\r", "") + "\n");
    }
    string[] s = Core.SheetState(urlBox.Text, codeBox.Text, sheetTested);
    doneLbl.SelectionStart = doneLbl.TextLength;
    doneLbl.SelectionLength = 0;
    doneLbl.SelectionColor = s[0] == "good" ? Good : Yellow;
    doneLbl.AppendText(s[1] + "\n");
    // The caret is moved back to the start so the summary is shown from the top.
    doneLbl.SelectionStart = 0;
    doneLbl.SelectionLength = 0;
    ShowPage(4);
    // The dashboard check runs only after a good run that included the EA step.
    if (v.Ok && cEa.Checked && !TestMode) {
      DashWatch();
    }
  }

  private void DashWatch() {
    string root = termRootOv ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"MetaQuotes\Terminal");
    ThreadPool.QueueUserWorkItem(SafeWc(delegate (object _) {
      List<string[]> fin = null;
      // Polls up to 15 times, 10 s apart (about 150 s), on a pool thread. It stops early once a
      // poll returns at least one row and every row is good; otherwise the last poll's rows are
      // shown.
      for (int i = 0; i < 15; i++) {
        Thread.Sleep(10000);
        fin = Core.DashCheckAll(root, BasePath, DateTime.Now);
        bool good = fin.Count > 0;
        foreach (string[] x in fin) if (x[0] != "good") good = false;
        if (good) break;
      }
      List<string[]> best = fin ?? new List<string[]>();
      InvokeOnUi(delegate () {
        // The form may have closed during the wait, so the UI append is skipped if it has been
        // disposed.
        if (IsDisposed) {
          return;
        }
        doneLbl.SelectionStart = doneLbl.TextLength;
        doneLbl.SelectionLength = 0;
        doneLbl.SelectionColor = InkColor;
        doneLbl.AppendText("ตรวจแดชบอร์ดจาก log MT5 :\n");
        if (best.Count == 0) {
          best.Add(new string[] { "warn", "ไม่พบ log MT5 ที่ติดตั้ง (เปิด MT5 แล้วรอ 2 นาที)" });
        }
        foreach (string[] x in best) {
          doneLbl.SelectionStart = doneLbl.TextLength;
          doneLbl.SelectionLength = 0;
          doneLbl.SelectionColor = x[0] == "good" ? Good : x[0] == "bad" ? BadColor : Yellow;
          doneLbl.AppendText(x[1] + "\n");
        }
      });
      try {
        StringBuilder b = new StringBuilder();
        b.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        foreach (string[] x in best) {
          b.AppendLine(x[0] + "\t" + x[1]);
        }
        // Writes the rows as tab-separated lines with a timestamp, in UTF-8 with a BOM. Any write
        // failure is ignored.
        File.WriteAllText(Path.Combine(ResultDir(), "ผล_ตรวจแดชบอร์ด.txt"), b.ToString(), new UTF8Encoding(true));
      }
      catch {
      }
    }));
  }

  private void AccFlow() {
    if (accRows == null || accTop == null) {
      return;
    }
    // Rows start 14 px below accTop. Each row's first control sets the row top, and the rest stack
    // beneath it.
    int y = accTop.Top + Math.Max(accTop.Height, 0) + 14;
    foreach (Control[] row in accRows) {
      row[0].Top = y;
      int y2 = y;
      for (int i = 1; i < row.Length; i++) {
        Control c = row[i];
        // Hidden RBox controls take no space. eyeBtn is skipped here because it is placed together
        // with pwBox.
        if (!c.Visible && c is RBox) {
          continue;
        }
        if (c == eyeBtn) continue;
        if (c == pwBox) {
          int eye = 28;
          // The password box leaves room for a 28 px eye button plus a 6 px gap, and the button is
          // centred on the box vertically.
          pwBox.Bounds = new Rectangle(accX, y2, accW - eye - 6, pwBox.Height);
          eyeBtn.Bounds = new Rectangle(pwBox.Right + 6, y2 + (pwBox.Height - eye) / 2, eye, eye);
          y2 = Math.Max(pwBox.Bottom, eyeBtn.Bottom) + 6;
          continue;
        }
        c.Left = accX;
        // A label in the first stacked slot is nudged down 2 px; an RBox gets 8 px below it, other
        // controls 6 px.
        c.Top = (i == 1 && c is Label) ? y2 + 2 : y2;
        y2 = c.Bottom + (c is RBox ? 8 : 6);
      }
      y = y2 + 8;
    }
  }

  private void SavedPorts(string @when) {
    if (savedBox == null) {
      return;
    }
    savedOk.Text = "✔ บันทึกในเครื่องแล้ว " + @when + " — เปิดครั้งหน้าขึ้นให้เอง ไม่ต้องดึงใหม่";
    savedList.Text = string.Join(" · ", accounts.ToArray()) + " ( " + accounts.Count + " พอร์ต )";
    savedList.Top = savedOk.Bottom + 4;
    savedBox.Height = savedList.Bottom + 8;
    // The saved box is shown only when there is at least one account. AccFlow then reflows the
    // rows under it.
    savedBox.Visible = accounts.Count > 0;
    AccFlow();
  }

  private string TierName() {
    // An index outside the fallback table gives an empty name.
    return tier < 0 || tier >= Core.TierTableFallback.Length ? "" : Core.TierTableFallback[tier][1];
  }

  private void LoginCard() {
    if (loginLbl == null) {
      return;
    }
    // The Gmail address is shown only when licensed; otherwise dashes appear.
    string g = Licensed() ? Get("lic_gmail") : "";
    loginLbl.Text = "หลังล็อกอิน: " + (g == "" ? "—" : g) + "  |  ระดับ: " + TierName() + "  |  สิทธิ์: " + (g == "" ? "—" : "ตามระดับของคุณ") + "  |";
    if (loginLbl.Parent != null) {
      loginLbl.Parent.PerformLayout();
    }
  }

  private int GuideStep() {
    // Maps the page index to a guide step, so page 2 uses step 3 and page 6 uses step 1.
    int[] m = {0, 2, 3, 5, 6, 4, 1, 7};
    return m[page];
  }

  private int PageNo() {
    // Step 7 is numbered like step 3. Outside dash mode, numbers from 5 up shift down by one; for
    // example, page 3 gives step 5, then n = 6, which is shown as 5.
    int s = GuideStep() == 7 ? 3 : GuideStep();
    int n = s + 1;
    return DashMode() || n < 5 ? n : n - 1;
  }

  private string[][] GuideRows() {
    string[][] src = GuideData[GuideStep()];
    string n = PageNo().ToString();
    string[][] rows = new string[src.Length][];
    for (int i = 0; i < src.Length; i++) {
      // Only the leading number before the first dot is replaced, so "3.2" on page 5 becomes
      // "5.2". Heading and plain rows have no such number and stay as they are.
      rows[i] = new string[] { Regex.Replace(src[i][0], @"^\d+(?=\.)", n), src[i][1] };
    }
    return rows;
  }

  private string GuideRange() {
    List<string> l = new List<string>();
    foreach (string[] r in GuideRows()) {
      if (Regex.IsMatch(r[0], @"\d")) l.Add(r[0]);
    }
    // Uses the first and last numbered keys, e.g. "5.1-5.3". A single key stands alone, and no
    // keys give "".
    return l.Count == 0 ? "" : l[0] + (l.Count > 1 ? "-" + l[l.Count - 1] : "");
  }

  private void ShowGuide() {
    // A test hook can stand in for the popup.
    if (guideHook != null) {
      guideHook();
      return;
    }
    Form f = new Form();
    f.FormBorderStyle = FormBorderStyle.None;
    f.StartPosition = FormStartPosition.Manual;
    f.BackColor = Yellow;
    f.ShowInTaskbar = false;
    f.Font = Font;
    // The one-pixel padding lets the yellow form colour show as a border around the filled card
    // panel.
    f.Padding = new Padding(1);
    try {
      Panel fp = new Panel();
      fp.Dock = DockStyle.Fill;
      fp.BackColor = Card;
      f.Controls.Add(fp);
      int gw = 520;
      int gy = 14;
      Label glh = new Label();
      glh.AutoSize = true;
      glh.Left = 18;
      glh.Top = gy;
      glh.Text = "คู่มือหน้า " + PageNo() + " ( " + GuideRange() + " )";
      glh.Font = StyleKit.Bold;
      glh.ForeColor = Yellow;
      glh.BackColor = Card;
      fp.Controls.Add(glh);
      Label gx = new Label();
      gx.AutoSize = true;
      gx.Text = "✕";
      gx.ForeColor = InkColor;
      gx.BackColor = Card;
      gx.Cursor = Cursors.Hand;
      gx.Font = StyleKit.Bold;
      fp.Controls.Add(gx);
      gx.Left = gw - 18 - gx.PreferredWidth;
      gx.Top = gy;
      gx.Click += delegate {
        f.Close();
      };
      gy = glh.Bottom + 8;
      foreach (string[] r in GuideRows()) {
        Label l;
        // The row key sets the style: "h" is a heading, "" is a wrapped paragraph, and any other
        // key is printed before the text as a step number.
        if (r[0] == "h") {
          l = new Label();
          l.AutoSize = true;
          l.Text = r[1];
          l.ForeColor = Yellow;
          l.Font = StyleKit.Bold;
          l.BackColor = Card;
        }
        else if (r[0] == "") {
          l = new Label();
          l.AutoSize = true;
          l.Text = r[1];
          l.ForeColor = InkColor;
          l.BackColor = Card;
          l.MaximumSize = new Size(gw - 36, 0);
        }
        else {
          l = new Label();
          l.AutoSize = true;
          l.Text = r[0] + "  " + r[1];
          l.ForeColor = InkColor;
          l.BackColor = Card;
          l.MaximumSize = new Size(gw - 36, 0);
        }
        l.Left = 18;
        l.Top = gy;
        fp.Controls.Add(l);
        gy = l.Bottom + 6;
      }
      f.ClientSize = new Size(gw + 2, gy + 14);
      Point at = PointToScreen(Point.Empty);
      // The popup is centred over this form's client area in screen coordinates.
      f.Location = new Point(at.X + (ClientSize.Width - f.Width) / 2, at.Y + (ClientSize.Height - f.Height) / 2);
      f.KeyPreview = true;
      f.KeyDown += delegate (object s, KeyEventArgs e) {
        if (e.KeyCode == Keys.Escape) {
          f.Close();
        }
      };
      f.ShowDialog(this);
    }
    finally {
      f.Dispose();
    }
  }

  internal static int Shots(string dir, string range) {
    // Screenshot mode: a missing payload is replaced by a temp kit folder.
    TestMode = true;
    Directory.CreateDirectory(dir);
    if (KitRoot == null && !Core.HasPayload()) {
      KitRoot = Path.Combine(Path.GetTempPath(), "LazyTrader_shots_kit");
    }
    // The range "lo-hi" picks the steps and defaults to 1–28. Each step is drawn four times, once
    // for each demo state and tier 0 or 3.
    int lo = 1, hi = 28;
    Match rm = Regex.Match(range ?? "", @"^(\d+)-(\d+)$");
    if (rm.Success) {
      lo = int.Parse(rm.Groups[1].Value);
      hi = int.Parse(rm.Groups[2].Value);
    }
    int n = 0;
    for (int st = lo; st <= hi; st++) {
      for (int demo = 0; demo <= 1; demo++) {
        foreach (int tier in new int[] { 0, 3 }) {
          Form holder = new Form();
          holder.StartPosition = FormStartPosition.Manual;
          // The non-top-level form is hosted in a borderless holder placed far off screen, so it
          // renders without being seen.
          holder.Location = new Point(-6000, 0);
          holder.ShowInTaskbar = false;
          holder.Size = new Size(200, 200);
          holder.FormBorderStyle = FormBorderStyle.None;
          try {
            SetupForm f = new SetupForm("");
            try {
              f.Opacity = 1;
              f.TopLevel = false;
              f.FormBorderStyle = FormBorderStyle.None;
              holder.Controls.Add(f);
              f.Location = Point.Empty;
              f.tier = tier;
              f.keyBox.Text = ""; f.gmailBox.Text = "";
              // demo 0 means demo is checked, so "m0" files show demo mode. Names look like
              // 07_m0_t3.png.
              f.demoChk.Checked = (demo == 0);
              holder.Show();
              f.Show();
              f.ClientSize = new Size(758, 600);
              Application.DoEvents();
              // Steps from 15 up are dialogs: 29 is the Gmail dialog, 24 is the QR window, and the
              // others come from DlgSpec. A step with no spec is skipped, and f is still disposed
              // in the finally block.
              if (st >= 15) {
                string png = Path.Combine(dir, string.Format("{0:D2}_m{1}_t{2}.png", st, demo, tier));
                if (st == 29) {
                  Form gf = f.GmailForm("");
                  try {
                    gf.StartPosition = FormStartPosition.Manual;
                    gf.Location = new Point(-6000, 0);
                    gf.Show();
                    Application.DoEvents();
                    using (Bitmap b = new Bitmap(gf.Width, gf.Height)) {
                      gf.DrawToBitmap(b, new Rectangle(0, 0, gf.Width, gf.Height));
                      b.Save(Path.Combine(dir, "29_gmail_dialog.png"), ImageFormat.Png);
                      n++;
                    }
                    gf.Close();
                  } finally { gf.Dispose(); }
                } else if (st == 24) {
                  string u = "https://lazytrader.example/macros/s/SAMPLE/exec";
                  Bitmap qb;
                  Form qf = f.QrForm(u, QrCode.Encode(u), out qb);
                  try {
                    qf.StartPosition = FormStartPosition.Manual;
                    qf.Location = new Point(-6000, 0);
                    qf.Show();
                    Application.DoEvents();
                    using (Bitmap b = new Bitmap(qf.Width, qf.Height)) {
                      qf.DrawToBitmap(b, new Rectangle(0, 0, qf.Width, qf.Height));
                      b.Save(png, ImageFormat.Png);
                      n++;
                    }
                    qf.Close();
                    if (qb != null) qb.Dispose();
                  } finally { qf.Dispose(); }
                } else {
                  string[] sp = f.DlgSpec(st);
                  if (sp == null) {
                    continue;
                  }
                  using (Bitmap b = MsgShot(sp[0], sp[1], sp[2] == "YN", sp[3])) {
                    b.Save(png, ImageFormat.Png);
                    n++;
                  }
                }
              } else {
                // Page steps whose state cannot be set up are skipped. Otherwise the page is
                // expanded by FitShot and shotPanel is captured.
                if (!f.ShotState(st)) {
                  continue;
                }
                f.FitShot();
                Application.DoEvents();
                f.Refresh();
                Panel full = f.shotPanel;
                using (Bitmap b = new Bitmap(full.Width, full.Height)) {
                  full.DrawToBitmap(b, new Rectangle(0, 0, full.Width, full.Height));
                  b.Save(Path.Combine(dir, string.Format("{0:D2}_m{1}_t{2}.png", st, demo, tier)), ImageFormat.Png);
                  n++;
                }
              }
            }
            finally {
              f.Dispose();
            }
          }
          finally {
            holder.Dispose();
          }
        }
      }
    }
    // Returns 0 if at least one image was written, otherwise 1.
    return n > 0 ? 0 : 1;
  }

  private void FitShot() {
    Panel pg = pages[page];
    int bottom = 0;
    foreach (Control c in pg.Controls) {
      if (c.Visible) {
        // AutoScrollPosition.Y is zero or negative, so subtracting it gives a control's bottom
        // with the page unscrolled.
        bottom = Math.Max(bottom, c.Bottom - pg.AutoScrollPosition.Y);
      }
    }
    int topH = headP != null ? headP.Height : 80;
    MinimumSize = Size.Empty;
    MaximumSize = Size.Empty;
    // The height fits the header, content and a fixed 156 px of margins, but never goes below 600.
    int h = Math.Max(600, 68 + topH + bottom + 14 + 60);
    Panel full = new Panel();
    full.BackColor = BackColor;
    full.ForeColor = ForeColor;
    full.Font = Font;
    full.Location = Point.Empty;
    full.Size = new Size(Math.Max(758, side.Width + 558), h);
    // The controls are copied to an array first, because adding each one to the panel removes it
    // from this form's Controls while the loop is running.
    Control[] cs = new Control[Controls.Count];
    Controls.CopyTo(cs, 0);
    full.SuspendLayout();
    foreach (Control c in cs) {
      full.Controls.Add(c);
    }
    full.ResumeLayout(true);
    // The panel goes into the parent (the offscreen holder), so the whole unscrolled page can be
    // drawn to a bitmap.
    Parent.Controls.Add(full);
    shotPanel = full;
    full.PerformLayout();
  }
}
