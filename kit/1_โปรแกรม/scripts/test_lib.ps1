# The setup takes this file as the sign that the scripts are unpacked. Run alone, it checks that lib.ps1 loads.
. "$PSScriptRoot\lib.ps1"
if (Get-Command Pick-EAsOv -ErrorAction SilentlyContinue) { 'lib.ps1 OK' } else { 'lib.ps1 FAIL'; exit 1 }
