@echo off
rem Restarts the Conciliator client service; WCFClient.RestartClient runs it from the service's folder.
net stop "Conciliator.Client"
net start "Conciliator.Client"
