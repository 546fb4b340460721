# Put the EAs of family -Fam into the MT5s of VPS -Vps: MT5 k gets EA <Fam>NNN (NNN = its number) from
# EA\<Fam>, or from -EaDrop (the customer's folder) when it holds one, with its preset, the course EAs of
# EA\<Fam>_คอร์ส, WebRequest for the dashboard, then MT5 is opened again with the EA on a chart.
# The first MT5 (Client) is skipped: its EA is handed out separately (แจกแยก).
param([int]$Vps = 1, [string]$Fam = 'B', [string]$BasePath = 'C:\LazyTrader\MetaTrader 5 ', [string]$EaDrop = '', [string]$Pick = '', [int]$WaitLog = 60)
$OutName = "ผล_ติดตั้งEA_$Fam.txt"
. "$PSScriptRoot\common_run.ps1"
$famDir = "$eaRoot\$Fam"
if ($env:LT_DEMO -eq '1') { $Fam = 'T'; $famDir = "$eaRoot\T_เดโม" }   # demo: the Testing EAs
$sub = Split-Path $famDir -Leaf; $course = "$($famDir)_คอร์ส"
$sym = if ($env:LT_SYMBOL) { $env:LT_SYMBOL } else { 'XAUUSD' }
$picks = Pick-EAsOv $famDir $EaDrop $Fam $Vps
# What the EA would otherwise ask the user for: the dashboard link and Code and the licence (the setup's
# environment), the Telegram bot (setup.ini, saved beside the MT5 folders before the run). Never printed.
$setup = @{}; $f = "$(Split-Path $BasePath)\setup.ini"
if (Test-Path -LiteralPath $f) { foreach ($l in Get-Content -LiteralPath $f -Encoding UTF8) { if ($l -match '^([^=]+)=(.*)$') { $setup[$Matches[1]] = $Matches[2] } } }
$all = [ordered]@{ Script_URL = $env:LT_SCRIPT_URL; Code = $env:LT_CODE; tg_token = $setup['tg_token']; tg_chat = $setup['tg_chat']; LT_BUYER_ID = $env:LT_BUYER_ID; LT_LIC_SIG = $env:LT_LIC_SIG }
$inputs = [ordered]@{}; foreach ($k in $all.Keys) { if ($all[$k]) { $inputs[$k] = $all[$k] } }
if ($EaDrop) { Say "EA จากโฟลเดอร์ใส่EAใหม่ที่นี่ : $(@($picks.Values | Where-Object { $_.FullName -notlike "$(Native $famDir)*" }).Count) ตัว" }
$started = @()
foreach ($tag in Tags $Pick) {
    $dir = "$BasePath$tag"
    Say "== MT5 $tag ($dir) =="
    if ($tag -eq ('{0:D2}' -f $Vps)) { Res $tag 'Client' 'ข้าม' 'EA ของ Client แจกแยก ใส่เองใน MT5 นี้'; continue }
    if (-not (Test-Path -LiteralPath "$dir\terminal64.exe")) { Res $tag $Fam 'FAIL' 'ยังไม่ได้ติดตั้ง MT5'; continue }
    $ea = $picks[[int]$tag - ($Vps - 1) * 10]
    $what = '{0}{1:D3}.ex5' -f $Fam, [int]$tag
    if (-not $ea) { Res $tag $what 'ข้าม' "ไม่มี EA ช่องนี้ในชุด $Fam"; continue }
    $d = Data-Dir $dir
    if (-not $d) { Res $tag $what 'ERROR' 'ไม่พบโฟลเดอร์ข้อมูลของ MT5 นี้: ติดตั้ง MT5 ก่อน'; continue }
    Stop-Mt5 $dir
    $exp = "$d\MQL5\Experts\LazyTrader\$sub"; $pre = "$d\MQL5\Presets\LazyTrader\$sub"
    $set = [IO.Path]::ChangeExtension($ea.FullName, '.set')
    $to = @($exp, $pre, "$d\config")
    if (Test-Path -LiteralPath $course) { $to += "$($exp)_คอร์ส", "$($pre)_คอร์ส" }
    foreach ($x in $to) { J-Dir $x; New-Item -ItemType Directory -Force $x | Out-Null }
    Copy-Item -LiteralPath $ea.FullName $exp -Force
    if (Test-Path -LiteralPath $course) { Copy-Item "$course\*.ex5" "$($exp)_คอร์ส" -Force; Copy-Item "$course\*.set" "$($pre)_คอร์ส" -Force }
    Set-WebRequest $d
    # the EA writes its marker once it runs; an old one must not count for this run
    $mk = "$d\MQL5\Files\GarmeRa_ok.txt"; J-Path $mk; Remove-Item -LiteralPath $mk -ErrorAction SilentlyContinue
    $ini = "$dir\config\lt_start.ini"; J-Path $ini
    $c = '[StartUp]', "Expert=LazyTrader\$sub\$($ea.BaseName)", "Symbol=$sym", 'Period=H1'
    # The preset the EA starts with: the kit's lines, the values above in place of its own
    $p = @(); if (Test-Path -LiteralPath $set) { $p = @(Get-Content -LiteralPath $set | Where-Object { $inputs.Keys -notcontains ($_ -split '=')[0].Trim() }) }
    $p += @($inputs.Keys | ForEach-Object { "$_=$($inputs[$_])" })
    if ($p) { Set-Content -LiteralPath "$pre\$($ea.BaseName).set" $p -Encoding Unicode; $c += "ExpertParameters=LazyTrader\$sub\$($ea.BaseName).set" }
    New-Item -ItemType Directory -Force "$dir\config" | Out-Null
    Set-Content -LiteralPath $ini $c -Encoding Unicode
    $pat = "*expert $($ea.BaseName) (*loaded successfully*"
    $n0 = Log-Count $d $pat
    Start-Process (Native "$dir\terminal64.exe") "/config:`"$(Native $ini)`""
    for ($t = 0; $t -lt $WaitLog -and (Log-Count $d $pat) -le $n0; $t++) { Start-Sleep 1 }
    Remove-Item -LiteralPath $ini -ErrorAction SilentlyContinue
    if ((Log-Count $d $pat) -gt $n0) { Res $tag $what 'PASS' "ใส่ $($ea.Name) แล้ว EA ติดกราฟ $sym H1" } else { Res $tag $what 'FAIL' 'EA ไม่โหลด' }
    $started += $tag
}
# the setup waits for the marker of these MT5s
if ($started) { Say "EXPECT $($started -join ',')" }
exit 0
