@echo off
rem Maps the exam domain to the exam server's address in the hosts file.
set HOSTS=%SystemRoot%\System32\drivers\etc\hosts
set IP=127.0.0.1
set DOMAIN=exam.evlaria.local
findstr /v /c:" %DOMAIN%" "%HOSTS%" > "%TEMP%\hosts.tmp"
echo %IP% %DOMAIN%>> "%TEMP%\hosts.tmp"
copy /y "%TEMP%\hosts.tmp" "%HOSTS%" > nul
ipconfig /flushdns > nul
exit /b %errorlevel%
