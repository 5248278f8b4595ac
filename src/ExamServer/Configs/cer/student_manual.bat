@echo off
rem For a student PC, run by hand as administrator: installs the certificate and maps the exam
rem domain to the exam server's address.
set HOSTS=%SystemRoot%\System32\drivers\etc\hosts
set IP=127.0.0.1
set DOMAIN=exam.evlaria.local
certutil -addstore -f Root "%~dp0certificate.cer"
findstr /v /c:" %DOMAIN%" "%HOSTS%" > "%TEMP%\hosts.tmp"
echo %IP% %DOMAIN%>> "%TEMP%\hosts.tmp"
copy /y "%TEMP%\hosts.tmp" "%HOSTS%" > nul
ipconfig /flushdns > nul
echo Done: %DOMAIN% is %IP%
pause
