@echo off
rem Pulls the port numbers from the web app into the port file (same as the link in the program).
powershell -NoProfile -ExecutionPolicy Bypass -File "%~dp0scripts\pull_ports.ps1"
pause
