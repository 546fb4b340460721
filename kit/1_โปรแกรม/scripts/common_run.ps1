# Shared start of the kit scripts (dot-sourced after $Vps and $OutName are set): the kit's paths,
# the port rows of VPS $Vps, the MT5 tags and the result file $outf.
. "$PSScriptRoot\lib.ps1"
$prog = Split-Path $PSScriptRoot
$cfg = "$prog\ตั้งค่า"; $eaRoot = "$prog\EA"; $tpl = "$prog\MT5_ต้นแบบ"; $portFile = "$prog\ข้อมูลพอร์ต.txt"
$outf = "$(Split-Path $prog)\ผลติดตั้ง\VPS_$('{0:D2}' -f $Vps)\$OutName"

# Port file: "key = value   <- note" lines, then rows vps|MT5|port|password|server (empty = the key's value)
$hdr = @{}; $rows = @()
foreach ($l in Get-Content -LiteralPath $portFile -Encoding UTF8) {
    if ($l -match '^\s*(\d+)\|([^|]*)\|([^|]*)\|([^|]*)\|([^|]*)') {
        if ([int]$Matches[1] -eq $Vps) { $rows += [pscustomobject]@{ Tag = $Matches[2].Trim(); Port = $Matches[3].Trim(); Pw = $Matches[4]; Server = $Matches[5].Trim() } }
    } elseif ($l -match '^\s*([^#=]+?)\s*=\s*(.*?)\s*(<-.*)?$') { $hdr[$Matches[1]] = $Matches[2] }
}
foreach ($r in $rows) {
    if (-not $r.Pw) { $r.Pw = $hdr['รหัสผ่านเดโม_ทุกพอร์ต'] }
    if (-not $r.Server) { $r.Server = $hdr['เซิร์ฟเวอร์'] }
}

# MT5 tags of this VPS: its first MT5 "0N", then (N-1)*10+1 .. N*10; -Pick keeps "0N" and the listed ones ("0" = none)
function Tags($Pick) {
    $m = '{0:D2}' -f $Vps
    $all = @($m) + @((($Vps - 1) * 10 + 1)..($Vps * 10) | ForEach-Object { "$_" })
    if (-not $Pick) { return $all }
    $p = @("$Pick" -split '[,\s]+')   # "1,2" from -File, "1 2" from -Command
    $all | Where-Object { $_ -eq $m -or $p -contains $_ }
}

# Print a line and keep it in the result file; Res prints the result line the setup reads
function Say($t) {
    $t
    $d = Split-Path $outf
    if (-not (Test-Path -LiteralPath $d)) { New-Item -ItemType Directory -Force $d | Out-Null }
    Add-Content -LiteralPath $outf $t -Encoding UTF8
}
function Res($tag, $what, $res, $text) { Say "MT5 $tag | $what | $res | $text" }
