# Removes BoxScan R5 for the current user: the install folder and, on Windows, the Start menu
# shortcut and the uninstall entry. Settings, history and PDFs are kept.
# Exit codes: 0 removed; 23 the app is running; 24 another R5 setup holds the setup mutex; 1 any
# other failure, with its message on stderr.
$ErrorActionPreference = 'Stop'
trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }

$onWindows = $PSVersionTable.PSEdition -eq 'Desktop' -or $IsWindows
$installDir = [IO.Path]::Combine([Environment]::GetFolderPath('LocalApplicationData'), 'Programs', 'CalsaTra', 'BoxScan Standard R5')
$mutex = New-Object System.Threading.Mutex($false, 'CalsaTraBoxScanR5Setup')
try { $owned = $mutex.WaitOne(0) } catch [System.Threading.AbandonedMutexException] { $owned = $true }
if (-not $owned) {
    [Console]::Error.WriteLine('다른 R5 설치 또는 제거가 진행 중입니다.')
    exit 24
}
try {
    $exe = Join-Path $installDir 'CalsaTra.BoxScan.Standard.R5.exe'
    if (Get-Process -ErrorAction SilentlyContinue | Where-Object { $_.Path -eq $exe }) {
        [Console]::Error.WriteLine('BoxScan R5가 실행 중입니다. 알림 영역에서 종료한 뒤 다시 시도하세요.')
        exit 23
    }
    # This script may run from the install folder; leave it before removing the folder.
    Set-Location -LiteralPath ([IO.Path]::GetTempPath())
    if (Test-Path -LiteralPath $installDir) { Remove-Item -LiteralPath $installDir -Recurse -Force }
    if ($onWindows) {
        Remove-Item -LiteralPath (Join-Path ([Environment]::GetFolderPath('Programs')) 'CalsaTra BoxScan Standard R5.lnk') -Force -ErrorAction SilentlyContinue
        Remove-Item -LiteralPath 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\CalsaTraBoxScanStandardR5' -Recurse -Force -ErrorAction SilentlyContinue
    }
    exit 0
}
finally {
    $mutex.ReleaseMutex()
    $mutex.Dispose()
}
