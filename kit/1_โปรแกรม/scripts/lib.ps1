# Shared functions of the kit scripts. Dot-sourced; stands alone (no other kit file needed).
[Console]::OutputEncoding = [Text.Encoding]::UTF8   # the setup reads our output as UTF-8 (Thai)
# Off Windows there is no drive C:; the powershell.exe stand-in names the folder that stands for it.
if ($env:LT_C_DRIVE -and -not (Get-PSDrive C -ErrorAction SilentlyContinue)) { New-PSDrive C FileSystem $env:LT_C_DRIVE | Out-Null }

# Path as the OS sees it (for programs started and for the journal, which the setup reads)
function Native($p) { $ExecutionContext.SessionState.Path.GetUnresolvedProviderPathFromPSPath($p) }
function Term-Root { "$([Environment]::GetFolderPath('ApplicationData'))\MetaQuotes\Terminal" }

# The data folders of the MT5 installed in $dir: Terminal\<hash> whose origin.txt names $dir, or $dir itself (portable)
function Data-Dir($dir) {
    foreach ($h in Get-ChildItem -LiteralPath (Term-Root) -Directory -ErrorAction SilentlyContinue) {
        $o = "$($h.FullName)\origin.txt"
        if ((Test-Path -LiteralPath $o) -and (Get-Content -LiteralPath $o -Raw -Encoding Unicode).Trim() -eq $dir) { return $h.FullName }
    }
    if (Test-Path -LiteralPath "$dir\MQL5") { return $dir }
}

# Lines of today's MT5 journal of data folder $d that match $like
function Log-Count($d, $like) {
    $f = "$d\logs\$(Get-Date -Format yyyyMMdd).log"
    if (Test-Path -LiteralPath $f) { @(Get-Content -LiteralPath $f -Encoding Unicode | Where-Object { $_ -like $like }).Count } else { 0 }
}

# Close the terminal running from $dir ("1" must not match "10": compare with the separator)
function Stop-Mt5($dir) {
    Get-Process terminal64 -ErrorAction SilentlyContinue | Where-Object { $_.Path -and $_.Path.StartsWith("$dir\", 'OrdinalIgnoreCase') } | Stop-Process -Force
}

# EA per slot k (1..10) of VPS $vps: LT_<fam>NNN_*.ex5 from $famDir; a file <fam>NNN* in the drop folder (any depth) wins
function Pick-EAsOv($famDir, $dropDir, $fam, $vps) {
    $m = @{}
    foreach ($k in 1..10) {
        $n = '{0}{1:D3}' -f $fam, (($vps - 1) * 10 + $k)
        $f = Get-ChildItem -LiteralPath $famDir -Filter "LT_$($n)_*.ex5" -File -ErrorAction SilentlyContinue | Select-Object -First 1
        if ($dropDir -and (Test-Path -LiteralPath $dropDir)) {
            $d = Get-ChildItem -LiteralPath $dropDir -Filter "$n*.ex5" -File -Recurse | Select-Object -First 1
            if ($d) { $f = $d }
        }
        if ($f) { $m[$k] = $f }
    }
    $m
}

# Let EAs of data folder $d call the dashboard web app (Tools > Options > Expert Advisors > WebRequest)
function Set-WebRequest($d) {
    $f = "$d\config\common.ini"
    $l = @()
    if (Test-Path -LiteralPath $f) { $l = @(Get-Content -LiteralPath $f -Encoding Unicode | Where-Object { $_ -notlike 'WebRequest*' }) }
    $i = [array]::IndexOf($l, '[Experts]')
    $add = 'WebRequest=1', 'WebRequestUrl=https://script.google.com;https://script.googleusercontent.com'
    if ($i -lt 0) { $l += @('[Experts]') + $add } else { $l = $l[0..$i] + $add + @($l | Select-Object -Skip ($i + 1)) }
    New-Item -ItemType Directory -Force "$d\config" | Out-Null
    Set-Content -LiteralPath $f $l -Encoding Unicode
}

# ---- journal: what this run changes, so that a cancel undoes only that ($env:LT_JOURNAL, UTF-8, tab-separated;
# undone last line first). FILE <path> <copy>: put the copy back ; NEW <path>: delete ; DIR <dir> <copies>: delete
# files added to dir, put the copies back ; MT5 <dir>: delete Terminal\<hash> whose origin.txt is dir ;
# TASK <name>: delete the task ; REG <key> <name> new|old [<value>]: delete or restore the value.
function J-Add($s) {
    if (-not $env:LT_JOURNAL) { return }
    New-Item -ItemType Directory -Force (Split-Path $env:LT_JOURNAL) | Out-Null
    Add-Content -LiteralPath $env:LT_JOURNAL $s -Encoding UTF8
}
function J-Copy { Native "$env:LT_JOURNAL.files\$([guid]::NewGuid().ToString('N'))" }
# Before creating or changing $p: keep its bytes, or note the top-most folder that does not exist yet
function J-Path($p) {
    if (-not $env:LT_JOURNAL) { return }
    $p = Native $p
    if (Test-Path -LiteralPath $p -PathType Leaf) {
        $c = J-Copy; New-Item -ItemType Directory -Force (Split-Path $c) | Out-Null
        Copy-Item -LiteralPath $p $c; J-Add "FILE`t$p`t$c"
    } elseif (-not (Test-Path -LiteralPath $p)) {
        while (($q = Split-Path $p) -and -not (Test-Path -LiteralPath $q)) { $p = $q }
        J-Add "NEW`t$p"
    }
}
function J-Mt5($dir) { J-Add "MT5`t$dir" }
function J-Dir($dir) {
    if (-not $env:LT_JOURNAL) { return }
    if (-not (Test-Path -LiteralPath $dir)) { return J-Path $dir }
    $c = J-Copy; New-Item -ItemType Directory -Force $c | Out-Null
    Get-ChildItem -LiteralPath $dir -File -Force | Copy-Item -Destination $c
    J-Add "DIR`t$(Native $dir)`t$c"
}
function J-Task($name) {
    schtasks.exe /Query /TN $name 2>&1 | Out-Null
    if ($LASTEXITCODE -ne 0) { J-Add "TASK`t$name" }
}
function J-Reg($key, $name) {
    if (-not (Get-PSDrive ($key -replace ':.*') -ErrorAction SilentlyContinue)) { return }   # no such drive (HKCU: off Windows): nothing to change
    $v = (Get-ItemProperty -LiteralPath $key -Name $name -ErrorAction SilentlyContinue).$name
    if ($null -eq $v) { J-Add "REG`t$key`t$name`tnew" } else { J-Add "REG`t$key`t$name`told`t$v" }
}
