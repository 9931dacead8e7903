@echo off
rem Stand-in for the data project's exporter: copies the tables in Configs\Datas into Configs\<%1>.
setlocal
set "CONFIGS=%~dp0..\Configs"
dir /b /a-d "%CONFIGS%\Datas" >nul 2>nul || goto nodata
if not exist "%CONFIGS%\%~1" mkdir "%CONFIGS%\%~1"
copy /y "%CONFIGS%\Datas\*" "%CONFIGS%\%~1\" >nul
echo exported the tables in Configs\Datas to Configs\%~1
echo == succ ==
exit /b 0
:nodata
echo GenJob fail: Configs\Datas holds no table
echo == fail ==
exit /b 1
