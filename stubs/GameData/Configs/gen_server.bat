@echo off
rem Stand-in for the data project's server export: the stand-in exporter writes Configs\GameData-Server.
call "%~dp0..\Tools\export.bat" GameData-Server
