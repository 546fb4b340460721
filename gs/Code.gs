/**
 * GarmeRa Dashboard — Code.gs (Google Apps Script, V8)
 *
 * The web-app side of the dashboard. It lives in the Apps Script project of the user's copy of
 * the Dashboard sheet and is deployed as a web app (execute as: me, access: anyone).
 *
 *  GET  <exec>                      the Dashboard page (Web.html), behind the Password in G4
 *  GET  <exec>?action=cmd&...       the EA's signed command poll; the installer's test uses it too
 *  GET  <exec>?action=ver           the script version, unsigned
 *  POST action=hb&...               the EA's signed heartbeat: account figures, then the poll
 *  POST action=ev&...               the EA's signed event line (start, AutoTrading off/on, ...)
 *  POST action=ack&...              the EA reports a command as carried out
 *  POST action=set_pw&pw&ts&sig     the installer sets the Dashboard Password (G4)
 *
 * Signature: lowercase hex SHA-256 of the request's fields joined by '|', then ts, then CODE,
 * e.g. login|ea|magic|ts|CODE for cmd and hb, login|ea|magic|kind|ts|CODE for ev,
 * login|ea|magic|id|ts|CODE for ack, pw|ts|CODE for set_pw. CODE is a Script Property
 * (Project settings ⚙ → Script properties → CODE); it never travels and is never written here.
 *
 * Replies are one line of plain text: NONE, CMD|id|command|lots, OK, PW|OK or ERR|<why>.
 */

const APP_VERSION = '1.0.12';
// The licence web app; it also tells the newest dashboard script version (action=gs_ver).
const LIC_URL = 'https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID/exec';

const SHEET_DASH = 'Dashboard';      // holds the settings box: F4/G4 Password, G5 version, G6 link
const SHEET_ACC = 'บัญชี';            // one row per EA (login + ea + magic)
const SHEET_CMD = 'คำสั่ง';           // commands queued from the Dashboard page
const SHEET_LOG = 'บันทึก';           // EA events, newest last
const PW_CELL = 'G4';
const VER_CELL = 'G5';
const URL_CELL = 'G6';

const TS_SKEW = 600;                 // seconds a signed request may be off the server clock
const STALE_MIN = 10;                // minutes without a heartbeat before an EA shows as offline
const CMD_RETRY_SEC = 120;           // a sent command not acknowledged by then is handed out again
const CMD_KEEP_DAYS = 7;             // finished commands older than this are removed
const LOG_KEEP = 500;                // rows kept in the event log
const SESSION_SEC = 6 * 3600;        // a Dashboard login lasts this long
const PRUNE_DAYS = 7;                // menu: accounts silent for longer are removed
const TEST_EA = 'LT_SETUP_TEST';     // the installer's test poll; it never writes a row

const COMMANDS = ['BUY', 'SELL', 'CLOSE_ALL', 'PAUSE', 'RESUME'];
const ST_WAIT = 'รอส่ง', ST_SENT = 'ส่งแล้ว', ST_DONE = 'เสร็จ', ST_CANCEL = 'ยกเลิก';

// Column order of the sheets; the header row is written when a sheet is created.
const ACC_HEAD = ['คีย์', 'Login', 'EA', 'Magic', 'สกุล', 'Balance', 'Equity', 'P/L วันนี้', 'P/L รวม',
  'ออเดอร์', 'Lots', 'Drawdown %', 'AutoTrading', 'เซิร์ฟเวอร์', 'VPS', 'อัปเดตล่าสุด'];
const ACC_COL = { key: 0, login: 1, ea: 2, magic: 3, sym: 4, bal: 5, eq: 6, pday: 7, ptot: 8, orders: 9,
  lots: 10, dd: 11, algo: 12, srv: 13, vps: 14, time: 15 };
const CMD_HEAD = ['ID', 'คีย์', 'คำสั่ง', 'Lots', 'สถานะ', 'สร้างเมื่อ', 'ส่งเมื่อ', 'เสร็จเมื่อ', 'ผล'];
const CMD_COL = { id: 0, key: 1, cmd: 2, lots: 3, st: 4, made: 5, sent: 6, done: 7, note: 8 };
const LOG_HEAD = ['เวลา', 'คีย์', 'เหตุการณ์', 'รายละเอียด'];

/* ------------------------------------------------------------------ entry points */

function doGet(e) {
  const p = (e && e.parameter) || {};
  try {
    switch (String(p.action || '')) {
      case '': return page_();
      case 'cmd': return text_(cmd_(p));
      case 'ver': return text_('VER|' + APP_VERSION);
      default: return text_('ERR|bad_action');
    }
  } catch (err) {
    return text_('ERR|' + errText_(err));
  }
}

function doPost(e) {
  const p = (e && e.parameter) || {};
  try {
    switch (String(p.action || '')) {
      case 'hb': return text_(hb_(p));
      case 'ev': return text_(ev_(p));
      case 'ack': return text_(ack_(p));
      case 'set_pw': return text_(setPw_(p));
      case 'cmd': return text_(cmd_(p));
      default: return text_('ERR|bad_action');
    }
  } catch (err) {
    return text_('ERR|' + errText_(err));
  }
}

function page_() {
  return HtmlService.createHtmlOutputFromFile('Web')
    .setTitle('GarmeRa Dashboard')
    .addMetaTag('viewport', 'width=device-width, initial-scale=1');
}

function text_(s) {
  return ContentService.createTextOutput(String(s)).setMimeType(ContentService.MimeType.TEXT);
}

// A reply line must stay one field: no '|' and no line breaks from an exception message.
function errText_(err) {
  return String((err && err.message) || err).replace(/[|\r\n]+/g, ' ').slice(0, 120);
}

/* ------------------------------------------------------------------ properties and signing */

function props_() {
  return PropertiesService.getScriptProperties();
}

function prop_(k) {
  return String(props_().getProperty(k) || '').trim();
}

function setProp_(k, v) {
  props_().setProperty(k, String(v));
}

// The installer and the EA both need CODE; without it every signed request is refused.
function codeSet_() {
  return prop_('CODE') !== '';
}

function sha256Hex_(s) {
  const bytes = Utilities.computeDigest(Utilities.DigestAlgorithm.SHA_256, String(s), Utilities.Charset.UTF_8);
  return bytes.map(function (b) { return ('0' + (b & 0xff).toString(16)).slice(-2); }).join('');
}

function sigOk_(fields, ts, sig, code) {
  const want = sha256Hex_(fields.map(String).concat([String(ts), code]).join('|'));
  return String(sig || '').toLowerCase() === want;
}

// '' when the request is signed with this sheet's CODE and a current ts, else the ERR reply.
function signedErr_(fields, p) {
  const code = prop_('CODE');
  if (!code) return 'ERR|no_code';
  const ts = Number(p.ts);
  if (!isFinite(ts) || Math.abs(Date.now() / 1000 - ts) > TS_SKEW) return 'ERR|old_ts';
  return sigOk_(fields, p.ts, p.sig, code) ? '' : 'ERR|bad_sig';
}

function key_(p) {
  return [String(p.login || '0'), String(p.ea || ''), String(p.magic || '0')].join('|');
}

/* ------------------------------------------------------------------ sheets */

function book_() {
  return SpreadsheetApp.getActiveSpreadsheet();
}

function sheet_(name, head) {
  const ss = book_();
  let sh = ss.getSheetByName(name);
  if (!sh) {
    sh = ss.insertSheet(name);
    sh.getRange(1, 1, 1, head.length).setValues([head]).setFontWeight('bold');
    sh.setFrozenRows(1);
  }
  return sh;
}

function accSheet_() { return sheet_(SHEET_ACC, ACC_HEAD); }
function cmdSheet_() { return sheet_(SHEET_CMD, CMD_HEAD); }
function logSheet_() { return sheet_(SHEET_LOG, LOG_HEAD); }

// The Dashboard sheet of the template already has the settings box; a blank book gets one.
function dashSheet_() {
  const ss = book_();
  let sh = ss.getSheetByName(SHEET_DASH);
  if (!sh) sh = ss.insertSheet(SHEET_DASH, 0);
  const labels = [['ตั้งค่า', ''], ['Password', ''], ['เวอร์ชันสคริปต์', ''], ['ลิงก์ Dashboard', '']];
  const box = sh.getRange('F3:G6');
  const cur = box.getValues();
  let changed = false;
  for (let i = 0; i < labels.length; i++) {
    if (cur[i][0] === '') { cur[i][0] = labels[i][0]; changed = true; }
  }
  if (changed) box.setValues(cur);
  return sh;
}

function rows_(sh) {
  const n = sh.getLastRow() - 1;
  if (n < 1) return [];
  return sh.getRange(2, 1, n, sh.getLastColumn()).getValues();
}

function findRow_(sh, col, value) {
  const n = sh.getLastRow() - 1;
  if (n < 1) return -1;
  const vals = sh.getRange(2, col + 1, n, 1).getValues();
  for (let i = 0; i < vals.length; i++) if (String(vals[i][0]) === value) return i + 2;
  return -1;
}

// Sheet writes from several EAs at once would interleave; one lock serialises them.
function locked_(fn) {
  const lock = LockService.getScriptLock();
  lock.waitLock(20000);
  try { return fn(); } finally { lock.releaseLock(); }
}

function num_(v) {
  const n = Number(v);
  return isFinite(n) ? n : 0;
}

/* ------------------------------------------------------------------ EA requests */

// Read-only: hands out the next command for this EA, or NONE. The installer's test poll
// (ea LT_SETUP_TEST, login 0) proves the link and the Code without writing a row.
function cmd_(p) {
  const err = signedErr_([p.login, p.ea, p.magic], p);
  if (err) return err;
  keepUrl_(p.webapp_url);
  if (String(p.ea) === TEST_EA) return 'NONE';
  return nextCmd_(key_(p));
}

// The heartbeat stores the EA's figures, then answers like the poll so one request does both.
function hb_(p) {
  const err = signedErr_([p.login, p.ea, p.magic], p);
  if (err) return err;
  if (String(p.ea) === TEST_EA) return 'NONE';
  const key = key_(p);
  locked_(function () {
    const sh = accSheet_();
    const row = [key, String(p.login), String(p.ea), String(p.magic), String(p.sym || ''),
      num_(p.bal), num_(p.eq), num_(p.pday), num_(p.ptot), num_(p.orders), num_(p.lots), num_(p.dd),
      String(p.algo) === '0' ? 'ปิด' : 'เปิด', String(p.srv || ''), String(p.vps || ''), new Date()];
    const r = findRow_(sh, ACC_COL.key, key);
    if (r > 0) sh.getRange(r, 1, 1, row.length).setValues([row]);
    else sh.appendRow(row);
  });
  keepUrl_(p.webapp_url);
  return nextCmd_(key);
}

function ev_(p) {
  const err = signedErr_([p.login, p.ea, p.magic, p.kind], p);
  if (err) return err;
  if (String(p.ea) === TEST_EA) return 'OK';
  locked_(function () { addLog_(key_(p), String(p.kind || ''), String(p.text || '')); });
  return 'OK';
}

function ack_(p) {
  const err = signedErr_([p.login, p.ea, p.magic, p.id], p);
  if (err) return err;
  const key = key_(p);
  return locked_(function () {
    const sh = cmdSheet_();
    const r = findRow_(sh, CMD_COL.id, String(p.id));
    if (r < 0) return 'ERR|no_cmd';
    const v = sh.getRange(r, 1, 1, CMD_HEAD.length).getValues()[0];
    if (String(v[CMD_COL.key]) !== key) return 'ERR|no_cmd';
    if (v[CMD_COL.st] !== ST_CANCEL) {
      v[CMD_COL.st] = ST_DONE; v[CMD_COL.done] = new Date(); v[CMD_COL.note] = String(p.res || 'ok');
      sh.getRange(r, 1, 1, CMD_HEAD.length).setValues([v]);
    }
    return 'OK';
  });
}

// The oldest waiting command for this EA; a sent one comes back if no ack came in time, so a
// lost reply does not lose the command (the EA skips an id it already carried out).
function nextCmd_(key) {
  const sh = SpreadsheetApp.getActiveSpreadsheet().getSheetByName(SHEET_CMD);
  if (!sh || sh.getLastRow() < 2) return 'NONE';
  return locked_(function () {
    const vals = rows_(sh);
    const now = new Date();
    for (let i = 0; i < vals.length; i++) {
      const v = vals[i];
      if (String(v[CMD_COL.key]) !== key) continue;
      const retry = v[CMD_COL.st] === ST_SENT && v[CMD_COL.sent] instanceof Date && (now - v[CMD_COL.sent]) / 1000 > CMD_RETRY_SEC;
      if (v[CMD_COL.st] !== ST_WAIT && !retry) continue;
      sh.getRange(i + 2, CMD_COL.st + 1, 1, 2).setValues([[ST_SENT, now]]);
      return ['CMD', v[CMD_COL.id], v[CMD_COL.cmd], v[CMD_COL.lots]].join('|');
    }
    return 'NONE';
  });
}

// The link the installer and the EA use, kept for the menu and the settings box (G6).
function keepUrl_(u) {
  u = String(u || '').trim();
  if (!/^https:\/\/script\.google\.com\/.+\/exec$/.test(u) || prop_('WEBAPP_URL') === u) return;
  setProp_('WEBAPP_URL', u);
  try { dashSheet_().getRange(URL_CELL).setValue(u); } catch (err) { }
}

function addLog_(key, kind, text) {
  const sh = logSheet_();
  sh.appendRow([new Date(), key, kind, text.slice(0, 300)]);
  const extra = sh.getLastRow() - 1 - LOG_KEEP;
  if (extra > 0) sh.deleteRows(2, extra);
}

/* ------------------------------------------------------------------ Dashboard Password */

function pw_() {
  return String(dashSheet_().getRange(PW_CELL).getValue()).trim();
}

function pwRuleOk_(pw) {
  return typeof pw === 'string' && pw.length >= 4 && pw.length <= 32 && !/\s/.test(pw);
}

// From the installer's page "Dashboard Password"; the same rule as there (4-32, no spaces).
function setPw_(p) {
  const pw = String(p.pw || '');
  const err = signedErr_([pw], p);
  if (err) return err;
  if (!pwRuleOk_(pw)) return 'ERR|bad_pw';
  locked_(function () {
    const sh = dashSheet_();
    sh.getRange(PW_CELL).setNumberFormat('@').setValue(pw);
    sh.getRange(VER_CELL).setValue(APP_VERSION);
  });
  return 'PW|OK';
}

/* ------------------------------------------------------------------ Dashboard page (Web.html) */

// The page compares this with its own header so a half-done update (one file pasted) shows.
function webVersion() {
  return { version: APP_VERSION, latest: latestVersion_() };
}

function latestVersion_() {
  if (LIC_URL.indexOf('YOUR_') >= 0) return '';
  const cache = CacheService.getScriptCache();
  let v = cache.get('gs_latest');
  if (v !== null) return v;
  v = '';
  try {
    const r = UrlFetchApp.fetch(LIC_URL + '?action=gs_ver', { muteHttpExceptions: true, followRedirects: true });
    const t = r.getContentText().trim();
    if (/^\d+\.\d+\.\d+$/.test(t)) v = t;
  } catch (err) { }
  cache.put('gs_latest', v, 21600);
  return v;
}

// A session remembers the hash of the Password it was opened with, so changing G4 ends it.
function webLogin(pw) {
  const want = pw_();
  if (!want) return { ok: false, msg: 'ยังไม่ได้ตั้ง Password — ตั้งในตัวติดตั้ง หรือที่ชีต Dashboard ช่อง G4' };
  if (String(pw || '') !== want) {
    Utilities.sleep(800);
    return { ok: false, msg: 'Password ไม่ถูกต้อง' };
  }
  const token = Utilities.getUuid();
  CacheService.getScriptCache().put('s_' + token, sha256Hex_(want), SESSION_SEC);
  return { ok: true, token: token };
}

function webLogout(token) {
  CacheService.getScriptCache().remove('s_' + String(token || ''));
  return { ok: true };
}

function session_(token) {
  const h = CacheService.getScriptCache().get('s_' + String(token || ''));
  if (!h || h !== sha256Hex_(pw_())) throw new Error('SESSION');
}

function ms_(d) {
  return d instanceof Date ? d.getTime() : 0;
}

// Everything the page shows, in plain values (the page cannot receive Date objects).
function webData(token) {
  try { session_(token); } catch (err) { return { ok: false, login: true }; }
  const now = Date.now();
  const accounts = rows_(accSheet_()).filter(function (v) { return String(v[ACC_COL.key]) !== ''; }).map(function (v) {
    const t = ms_(v[ACC_COL.time]);
    return {
      key: String(v[ACC_COL.key]), login: String(v[ACC_COL.login]), ea: String(v[ACC_COL.ea]), magic: String(v[ACC_COL.magic]),
      sym: String(v[ACC_COL.sym]), bal: num_(v[ACC_COL.bal]), eq: num_(v[ACC_COL.eq]), pday: num_(v[ACC_COL.pday]),
      ptot: num_(v[ACC_COL.ptot]), orders: num_(v[ACC_COL.orders]), lots: num_(v[ACC_COL.lots]), dd: num_(v[ACC_COL.dd]),
      algo: String(v[ACC_COL.algo]) !== 'ปิด', srv: String(v[ACC_COL.srv]), vps: String(v[ACC_COL.vps]),
      time: t, online: t > 0 && now - t < STALE_MIN * 60000
    };
  });
  accounts.sort(function (a, b) { return a.login === b.login ? a.ea.localeCompare(b.ea) : a.login.localeCompare(b.login); });
  const totals = accounts.reduce(function (s, a) {
    s.bal += a.bal; s.eq += a.eq; s.pday += a.pday; s.ptot += a.ptot; s.orders += a.orders; s.lots += a.lots;
    if (a.online) s.online++;
    if (!a.algo) s.algoOff++;
    return s;
  }, { bal: 0, eq: 0, pday: 0, ptot: 0, orders: 0, lots: 0, online: 0, algoOff: 0, count: accounts.length });
  return { ok: true, now: now, accounts: accounts, totals: totals, cmds: pendingCmds_(), events: lastEvents_(20) };
}

function pendingCmds_() {
  const sh = SpreadsheetApp.getActiveSpreadsheet().getSheetByName(SHEET_CMD);
  if (!sh) return [];
  return rows_(sh).filter(function (v) { return v[CMD_COL.st] === ST_WAIT || v[CMD_COL.st] === ST_SENT; }).map(function (v) {
    return { id: String(v[CMD_COL.id]), key: String(v[CMD_COL.key]), cmd: String(v[CMD_COL.cmd]), lots: num_(v[CMD_COL.lots]), st: String(v[CMD_COL.st]), made: ms_(v[CMD_COL.made]) };
  });
}

function lastEvents_(n) {
  const sh = SpreadsheetApp.getActiveSpreadsheet().getSheetByName(SHEET_LOG);
  if (!sh) return [];
  const last = sh.getLastRow();
  if (last < 2) return [];
  const from = Math.max(2, last - n + 1);
  return sh.getRange(from, 1, last - from + 1, LOG_HEAD.length).getValues().reverse().map(function (v) {
    return { time: ms_(v[0]), key: String(v[1]), kind: String(v[2]), text: String(v[3]) };
  });
}

// Queues a command for one EA; BUY and SELL need a lot size.
function webCommand(token, key, cmd, lots) {
  try { session_(token); } catch (err) { return { ok: false, login: true }; }
  cmd = String(cmd || '');
  if (COMMANDS.indexOf(cmd) < 0) return { ok: false, msg: 'คำสั่งไม่ถูกต้อง' };
  let l = 0;
  if (cmd === 'BUY' || cmd === 'SELL') {
    l = Math.round(num_(lots) * 100) / 100;
    if (l < 0.01 || l > 100) return { ok: false, msg: 'Lots ต้องอยู่ระหว่าง 0.01 - 100' };
  }
  key = String(key || '');
  if (findRow_(accSheet_(), ACC_COL.key, key) < 0) return { ok: false, msg: 'ไม่พบบัญชีนี้' };
  const id = locked_(function () {
    const sh = cmdSheet_();
    const next = Number(prop_('CMD_SEQ') || '0') + 1;
    setProp_('CMD_SEQ', next);
    sh.appendRow([String(next), key, cmd, l, ST_WAIT, new Date(), '', '', '']);
    return next;
  });
  return { ok: true, id: String(id) };
}

function webCancel(token, id) {
  try { session_(token); } catch (err) { return { ok: false, login: true }; }
  return locked_(function () {
    const sh = cmdSheet_();
    const r = findRow_(sh, CMD_COL.id, String(id));
    if (r < 0) return { ok: false, msg: 'ไม่พบคำสั่งนี้' };
    const st = sh.getRange(r, CMD_COL.st + 1).getValue();
    if (st !== ST_WAIT && st !== ST_SENT) return { ok: false, msg: 'คำสั่งนี้จบไปแล้ว' };
    sh.getRange(r, CMD_COL.st + 1).setValue(ST_CANCEL);
    return { ok: true };
  });
}

/* ------------------------------------------------------------------ sheet menu */

function onOpen() {
  SpreadsheetApp.getUi().createMenu('GarmeRa')
    .addItem('ตรวจการตั้งค่า', 'menuCheck')
    .addItem('แสดงลิงก์ Dashboard', 'menuLink')
    .addItem('ยกเลิกคำสั่งที่ค้าง', 'menuCancelCmds')
    .addItem('ลบบัญชีที่หยุดส่งเกิน ' + PRUNE_DAYS + ' วัน', 'menuPrune')
    .addItem('ล้างคำสั่งเก่า', 'menuCleanCmds')
    .addToUi();
}

function menuCheck() {
  const lines = [];
  lines.push('สคริปต์ v' + APP_VERSION);
  lines.push(codeSet_() ? '✔ ตั้ง CODE แล้ว' : '✖ ยังไม่ได้ตั้ง CODE — ⚙ การตั้งค่าโปรเจกต์ → พร็อพเพอร์ตีของสคริปต์ → เพิ่ม CODE');
  const pw = pw_();
  lines.push(pwRuleOk_(pw) ? '✔ ตั้ง Password แล้ว (ช่อง ' + PW_CELL + ')' : '✖ Password ช่อง ' + PW_CELL + ' ต้องยาว 4-32 ตัว ไม่มีช่องว่าง');
  const url = prop_('WEBAPP_URL');
  lines.push(url ? '✔ ตัวติดตั้งหรือ EA เชื่อมแล้ว' : '… ยังไม่มีการเชื่อมจากตัวติดตั้งหรือ EA — ทำให้ใช้งานได้ → เว็บแอป → ทุกคน');
  const acc = rows_(accSheet_());
  const now = Date.now();
  const online = acc.filter(function (v) { return now - ms_(v[ACC_COL.time]) < STALE_MIN * 60000; }).length;
  lines.push('EA ส่งข้อมูล ' + acc.length + ' ตัว ออนไลน์ ' + online + ' ตัว');
  SpreadsheetApp.getUi().alert('ตรวจการตั้งค่า', lines.join('\n'), SpreadsheetApp.getUi().ButtonSet.OK);
}

function menuLink() {
  const url = prop_('WEBAPP_URL');
  SpreadsheetApp.getUi().alert('ลิงก์ Dashboard', url || 'ยังไม่รู้ลิงก์ — ทดสอบจากตัวติดตั้งก่อน หรือดูที่ ทำให้ใช้งานได้ → จัดการการทำให้ใช้งานได้', SpreadsheetApp.getUi().ButtonSet.OK);
}

function menuCancelCmds() {
  const n = locked_(function () {
    const sh = cmdSheet_();
    const vals = rows_(sh);
    let c = 0;
    for (let i = 0; i < vals.length; i++) {
      if (vals[i][CMD_COL.st] === ST_WAIT || vals[i][CMD_COL.st] === ST_SENT) { sh.getRange(i + 2, CMD_COL.st + 1).setValue(ST_CANCEL); c++; }
    }
    return c;
  });
  SpreadsheetApp.getUi().alert('ยกเลิกคำสั่งที่ค้างแล้ว ' + n + ' รายการ');
}

function menuPrune() {
  const n = locked_(function () {
    const sh = accSheet_();
    const vals = rows_(sh);
    const limit = Date.now() - PRUNE_DAYS * 86400000;
    let c = 0;
    // Bottom up, so deleting a row does not shift the rows still to be checked.
    for (let i = vals.length - 1; i >= 0; i--) {
      if (ms_(vals[i][ACC_COL.time]) < limit) { sh.deleteRow(i + 2); c++; }
    }
    return c;
  });
  SpreadsheetApp.getUi().alert('ลบบัญชีที่หยุดส่งแล้ว ' + n + ' แถว');
}

function menuCleanCmds() {
  SpreadsheetApp.getUi().alert('ล้างคำสั่งเก่าแล้ว ' + cleanCmds() + ' แถว');
}

// Finished commands older than CMD_KEEP_DAYS go; from the menu, and daily from the trigger that
// setupTriggers sets, with no alert (a trigger has no sheet open). Returns the rows removed.
function cleanCmds() {
  return locked_(function () {
    const sh = cmdSheet_();
    const vals = rows_(sh);
    const limit = Date.now() - CMD_KEEP_DAYS * 86400000;
    let c = 0;
    for (let i = vals.length - 1; i >= 0; i--) {
      const st = vals[i][CMD_COL.st];
      if ((st === ST_DONE || st === ST_CANCEL) && ms_(vals[i][CMD_COL.made]) < limit) { sh.deleteRow(i + 2); c++; }
    }
    return c;
  });
}

// Run once from the Apps Script editor (▶ Run) before deploying: the run asks for the script's
// permissions, and the daily trigger for cleanCmds is set. Running it again keeps one trigger.
function setupTriggers() {
  const has = ScriptApp.getProjectTriggers().some(function (t) { return t.getHandlerFunction() === 'cleanCmds'; });
  if (!has) ScriptApp.newTrigger('cleanCmds').timeBased().everyDays(1).create();
}
