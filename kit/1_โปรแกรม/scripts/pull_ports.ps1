# Port numbers from the broker's web page: the user copies the accounts page (Ctrl+A, Ctrl+C); each
# account number not yet in the port file goes into the next row without a port, with the server shown
# after it. Prints "MT5 <tag> = <port> <server>" for every row whose port is on the page.
. "$PSScriptRoot\lib.ps1"
$portFile = "$(Split-Path $PSScriptRoot)\ข้อมูลพอร์ต.txt"
$acc = [ordered]@{}; $last = $null
# account = 6-12 digits that are not part of an amount ; server = <broker>-MT5<...>
foreach ($m in [regex]::Matches("$(Get-Clipboard -Raw)", '(?<![\d.,])#?(\d{6,12})(?![\d.,])|\b([A-Za-z][\w.]*-MT5[\w.-]*)')) {
    if ($m.Groups[1].Success) { $last = $m.Groups[1].Value; if (-not $acc.Contains($last)) { $acc[$last] = '' } }
    elseif ($last -and -not $acc[$last]) { $acc[$last] = $m.Groups[2].Value }
}
if ($acc.Count -eq 0) { 'ไม่เจอเลขพอร์ตในข้อความที่คัดลอก: เปิดหน้าบัญชีบนเว็บโบรกเกอร์ กด Ctrl+A แล้ว Ctrl+C แล้วกดอีกครั้ง'; exit 1 }
$lines = @(Get-Content -LiteralPath $portFile -Encoding UTF8)
$new = @($acc.Keys | Where-Object { $k = $_; -not ($lines -match "^\s*\d+\|[^|]*\|\s*$k\s*\|") })
$out = @(); $filled = 0
for ($i = 0; $i -lt $lines.Count; $i++) {
    if ($lines[$i] -notmatch '^(\s*\d+)\|([^|]*)\|([^|]*)\|([^|]*)\|([^|]*)(.*)$') { continue }
    $v, $tag, $port, $pw, $srv, $rest = $Matches[1], $Matches[2].Trim(), $Matches[3].Trim(), $Matches[4], $Matches[5].Trim(), $Matches[6]
    if ($port -notmatch '^\d+$' -and $filled -lt $new.Count) {
        $port = $new[$filled]; $srv = $acc[$port]; $filled++
        $lines[$i] = "$v|$tag|$port|$pw|$srv$rest"
    }
    if ($acc.Contains($port)) { $out += "MT5 $tag = $port $(if ($acc[$port]) { $acc[$port] } else { $srv })" }
}
if ($filled) {
    New-Item -ItemType Directory -Force "$PSScriptRoot\สำรอง" | Out-Null
    Copy-Item -LiteralPath $portFile "$PSScriptRoot\สำรอง\ข้อมูลพอร์ต_$(Get-Date -Format yyyyMMdd_HHmmss).bak"
    Set-Content -LiteralPath $portFile $lines -Encoding UTF8
}
"เจอบนเว็บ $($acc.Count) บัญชี | แถวที่มีเลขพอร์ตแล้ว $(@($lines -match '^\s*\d+\|[^|]*\|\s*\d+\s*\|').Count)"
$out
if ($new.Count -gt $filled) { "ไม่มีแถวว่างพอ: ยังไม่ได้ใส่ $($new.Count - $filled) บัญชี" }
exit 0
