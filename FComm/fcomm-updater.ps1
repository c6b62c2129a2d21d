# FComm updater: waits for the server to end, unpacks the update package into the install folder
# (or, with -ServiceApplied, only restarts after the update service installed it) and starts FComm
# again. While it works it holds -LockFile.
param(
    [int]$FCommPid,
    [string]$ZipPath,
    [string]$TargetDir,
    [switch]$Restart,
    [string]$FromVersion,
    [string]$ToVersion,
    [string]$RuntimeFile,
    [string]$LockFile,
    [switch]$ServiceApplied
)
$ErrorActionPreference = 'Stop'

if ($LockFile) { New-Item -ItemType File -Force -Path $LockFile -Value "$PID $FromVersion -> $ToVersion" | Out-Null }
try {
    $server = Get-Process -Id $FCommPid -ErrorAction SilentlyContinue
    if ($server -and -not $server.WaitForExit(120000)) { Stop-Process -Id $FCommPid -Force }
    if ($RuntimeFile -and (Test-Path $RuntimeFile)) {
        $runtime = Get-Content $RuntimeFile -Raw | ConvertFrom-Json
        if ($runtime.Pid -eq $FCommPid) { Remove-Item -Force $RuntimeFile }
    }
    if (-not $ServiceApplied) { Expand-Archive -Path $ZipPath -DestinationPath $TargetDir -Force }
}
finally {
    if ($LockFile) { Remove-Item -Force -ErrorAction SilentlyContinue $LockFile }
}

if ($Restart) {
    $exe = Join-Path $TargetDir 'FComm.exe'
    if (-not (Test-Path $exe)) { $exe = Join-Path $TargetDir 'FComm' }
    Start-Process -FilePath $exe -WorkingDirectory $TargetDir
}
