# Weekly restart of this VPS: a scheduled task every Saturday 08:00 (market closed); the MT5s open
# again from their Startup shortcuts.
param([int]$Vps = 1)
$OutName = 'ผล_ตั้งรีสตาร์ท.txt'
. "$PSScriptRoot\common_run.ps1"
$task = 'LazyTrader_Restart'
J-Task $task
schtasks.exe /Create /F /TN $task /SC WEEKLY /D SAT /ST 08:00 /TR 'shutdown /r /f /t 60' 2>&1 | Out-Null
Say "ตั้งงาน รีสตาร์ท VPS ทุกวันเสาร์ 08:00 ($task) | $(if ($LASTEXITCODE -eq 0) { 'PASS' } else { 'FAIL' })"
exit 0
