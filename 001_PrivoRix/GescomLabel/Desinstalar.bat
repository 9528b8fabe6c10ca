@echo off
REM Desinstala GescomLabel: deshace lo que hizo el instalador (002_InstaladorLabel, MainWindow.Instalar).
taskkill /im GescomLabel.exe /f >nul 2>&1
del "%ProgramData%\Microsoft\Windows\Start Menu\Programs\GescomLabel.lnk" 2>nul
del "%PUBLIC%\Desktop\GescomLabel.lnk" 2>nul
reg delete "HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\GescomLabel" /f >nul 2>&1
reg delete "HKLM\Software\Classes\.etiqueta" /f >nul 2>&1
reg delete "HKLM\Software\Classes\GescomLabel.Etiqueta" /f >nul 2>&1
REM La carpeta del programa va al final: con ella se borra este mismo archivo.
cd /d "%TEMP%"
rd /s /q "%ProgramFiles%\GescomLabel"
