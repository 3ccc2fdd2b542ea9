@echo off
rem Stand-in for the MagicWand native helper (win-x64), which is not in the source tree: a batch
rem script, unpacked as magicwand-helper.cmd, that hands the helper's job to PowerShell. It waits
rem for the parent process, copies staging over the install, restores the backup zip when the
rem copy fails and restarts the app when asked. %1 is the HelperConfig JSON path.
set "MW_CONFIG=%~1"
powershell -NoProfile -ExecutionPolicy Bypass -Command ^
 "$c = Get-Content -Raw $env:MW_CONFIG | ConvertFrom-Json;" ^
 "if ($c.logFilePath) { Start-Transcript -Append -Path $c.logFilePath | Out-Null };" ^
 "$p = Get-Process -Id $c.parentPid -ErrorAction SilentlyContinue;" ^
 "if ($p -and -not $p.WaitForExit($c.waitTimeoutSeconds * 1000)) { 'Parent still running; update not applied'; exit 1 };" ^
 "try { Copy-Item -Path (Join-Path $c.stagingDir '*') -Destination $c.installDir -Recurse -Force -ErrorAction Stop }" ^
 "catch { 'Copy failed; restoring backup'; if ($c.backupPath) { Expand-Archive -Path $c.backupPath -DestinationPath $c.installDir -Force }; exit 1 };" ^
 "if ($c.restartAfterUpdate -and $c.executablePath) { if ($c.restartArgs) { Start-Process $c.executablePath -ArgumentList $c.restartArgs } else { Start-Process $c.executablePath } }"
del "%MW_CONFIG%"
