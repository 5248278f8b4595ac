@echo off
rem Installs the exam server's certificate into the machine's trusted root store.
certutil -addstore -f Root "%~dp0certificate.cer"
exit /b %errorlevel%
