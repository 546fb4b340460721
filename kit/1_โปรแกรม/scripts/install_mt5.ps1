# Install the MT5s of VPS -Vps: each at BasePath+tag, cloned from MT5_ต้นแบบ (else by mt5setup.exe),
# shortcuts on the Desktop and in Startup, started once with its account from the port file.
# -Only <tag>: that MT5 only ; -Pick 1,2: the first MT5 plus these ("0": the first only).
param([int]$Vps = 1, [string]$Only = '', [string]$Pick = '', [string]$BasePath = 'C:\LazyTrader\MetaTrader 5 ')
$OutName = 'ผล_ติดตั้งMT5.txt'
. "$PSScriptRoot\common_run.ps1"
$tags = if ($Only) { @($Only) } else { @(Tags $Pick) }
foreach ($tag in $tags) {
    $dir = "$BasePath$tag"
    $row = $rows | Where-Object { $_.Tag -eq $tag } | Select-Object -First 1
    Say "== MT5 $tag ($dir) =="
    if (-not (Test-Path -LiteralPath "$dir\terminal64.exe")) {
        J-Path $dir
        New-Item -ItemType Directory -Force $dir | Out-Null
        if (Test-Path -LiteralPath "$tpl\terminal64.exe") { Copy-Item "$tpl\*" $dir -Recurse -Force }
        else { Start-Process (Native "$cfg\mt5setup.exe") "/auto /path:`"$(Native $dir)`"" -Wait }
    }
    if (-not (Test-Path -LiteralPath "$dir\terminal64.exe")) { Res $tag 'Master' 'ERROR' 'ติดตั้งไม่สำเร็จ (ไม่มี terminal64.exe) กดซ้ำอีกครั้ง'; continue }
    foreach ($s in [Environment]::GetFolderPath('Desktop'), [Environment]::GetFolderPath('Startup')) {
        if (-not $s) { continue }
        $lnk = "$s\MT5 $tag.lnk"; J-Path $lnk
        try { $k = (New-Object -ComObject WScript.Shell).CreateShortcut($lnk); $k.TargetPath = "$dir\terminal64.exe"; $k.Save() }
        catch { Say "สร้างทางลัด $lnk ไม่ได้ (ต้องใช้ Windows)" }
    }
    # the account goes in a start-up config that MT5 reads once; it is removed again after the start
    $ini = "$dir\config\lt_start.ini"; J-Path $ini
    $port = if ($row -and $row.Port -match '^\d+$') { $row.Port }
    $c = @('[Common]'); if ($port) { $c += "Login=$port", "Password=$($row.Pw)", "Server=$($row.Server)" }
    New-Item -ItemType Directory -Force "$dir\config" | Out-Null
    Set-Content -LiteralPath $ini $c -Encoding Unicode
    $d = Data-Dir $dir
    if (-not $d) { J-Mt5 $dir }
    $pat = "*'$port': authorized on*"
    $n0 = if ($d) { Log-Count $d $pat } else { 0 }
    Stop-Mt5 $dir
    Start-Process (Native "$dir\terminal64.exe") "/config:`"$(Native $ini)`""
    for ($t = 0; $t -lt 120; $t++) {
        $d = Data-Dir $dir
        if ($d -and (-not $port -or (Log-Count $d $pat) -gt $n0)) { break }
        Start-Sleep 1
    }
    Remove-Item -LiteralPath $ini -ErrorAction SilentlyContinue
    if (-not $d) { Res $tag 'Master' 'ERROR' "ไม่พบโฟลเดอร์ข้อมูลหลังเปิด 120 วิ (MT5 เปิดอยู่ $(@(Get-Process terminal64 -ErrorAction SilentlyContinue).Count) ตัว)" }
    elseif (-not $port) { Res $tag 'Master' 'PASS' 'ติดตั้งแล้ว (ยังไม่มีเลขพอร์ตในไฟล์ข้อมูลพอร์ต: ล็อกอินเองใน MT5)' }
    elseif ($t -lt 120) { Res $tag 'Master' 'PASS' "ติดตั้งแล้ว ล็อกอินพอร์ต $port ($($row.Server))" }
    else { Res $tag 'Master' 'FAIL' "ล็อกอินไม่ผ่าน (พอร์ต $port): ตรวจรหัสผ่าน/เซิร์ฟเวอร์ในไฟล์ข้อมูลพอร์ต" }
}
exit 0
