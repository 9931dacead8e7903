@echo off
rem Stand-in for the data project's client export: the stand-in exporter writes Configs\GameData-Client.
call "%~dp0..\Tools\export.bat" GameData-Client
