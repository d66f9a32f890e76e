# Installs BoxScan R5 for the current user (Windows PowerShell 5.1 or pwsh): extracts the payload
# into the install folder, puts Uninstall.ps1 and R5Maintenance.ps1 beside the app and, on Windows,
# adds the Start menu shortcut and the uninstall entry. Settings, history and PDFs live outside the
# install folder and are never touched.
# Exit codes: 0 installed; 23 the app is running; 24 another R5 setup holds the setup mutex; 25 a
# newer R5 is installed; 1 any other failure, with its message on stderr.
param(
    [Parameter(Mandatory = $true)][string]$Payload,
    [Parameter(Mandatory = $true)][string]$Manifest
)
$ErrorActionPreference = 'Stop'
trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }

function ConvertTo-R5Version([string]$text) {
    # Missing parts count as 0, so 5.2.1 and 5.2.1.0 compare equal.
    $version = [Version]$text
    return New-Object Version $version.Major, $version.Minor, ([Math]::Max($version.Build, 0)), ([Math]::Max($version.Revision, 0))
}

$onWindows = $PSVersionTable.PSEdition -eq 'Desktop' -or $IsWindows
$installDir = [IO.Path]::Combine([Environment]::GetFolderPath('LocalApplicationData'), 'Programs', 'CalsaTra', 'BoxScan Standard R5')
$mutex = New-Object System.Threading.Mutex($false, 'CalsaTraBoxScanR5Setup')
try { $owned = $mutex.WaitOne(0) } catch [System.Threading.AbandonedMutexException] { $owned = $true }
if (-not $owned) {
    [Console]::Error.WriteLine('다른 R5 설치 또는 제거가 진행 중입니다.')
    exit 24
}
try {
    $manifestData = Get-Content -Raw -Encoding UTF8 -LiteralPath $Manifest | ConvertFrom-Json
    $exe = Join-Path $installDir $manifestData.executable
    # The installed version is read from the app's managed assembly, which carries the exe's
    # version: pwsh off Windows reads no version from a native exe.
    $assembly = [IO.Path]::ChangeExtension($exe, '.dll')
    if (Test-Path -LiteralPath $assembly) {
        $installed = ConvertTo-R5Version ([Diagnostics.FileVersionInfo]::GetVersionInfo($assembly).FileVersion)
        if ($installed -gt (ConvertTo-R5Version $manifestData.version)) {
            [Console]::Error.WriteLine("더 높은 버전의 R5($installed)가 설치되어 있습니다.")
            exit 25
        }
    }
    if (Get-Process -ErrorAction SilentlyContinue | Where-Object { $_.Path -eq $exe }) {
        [Console]::Error.WriteLine('BoxScan R5가 실행 중입니다.')
        exit 23
    }

    New-Item -ItemType Directory -Force -Path $installDir | Out-Null
    try { Expand-Archive -LiteralPath $Payload -DestinationPath $installDir -Force }
    catch { throw "설치 파일 $(Split-Path -Leaf $Payload)을(를) 풀지 못했습니다. $($_.Exception.Message)".Trim() }
    foreach ($script in 'Uninstall.ps1', 'R5Maintenance.ps1') {
        Copy-Item -LiteralPath (Join-Path $PSScriptRoot $script) -Destination $installDir -Force
    }
    if ($onWindows) {
        $shell = New-Object -ComObject WScript.Shell
        $link = $shell.CreateShortcut((Join-Path ([Environment]::GetFolderPath('Programs')) 'CalsaTra BoxScan Standard R5.lnk'))
        $link.TargetPath = $exe
        $link.WorkingDirectory = $installDir
        $link.Save()
        $key = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\CalsaTraBoxScanStandardR5'
        New-Item -Path $key -Force | Out-Null
        $uninstall = 'powershell.exe -NoProfile -ExecutionPolicy Bypass -File "' + (Join-Path $installDir 'Uninstall.ps1') + '"'
        $values = @{ DisplayName = 'CalsaTra BoxScan Standard R5'; DisplayVersion = [string]$manifestData.version; Publisher = 'CalsaTra';
            InstallLocation = $installDir; DisplayIcon = $exe; UninstallString = $uninstall }
        foreach ($name in $values.Keys) { Set-ItemProperty -LiteralPath $key -Name $name -Value $values[$name] }
        Set-ItemProperty -LiteralPath $key -Name NoModify -Value 1 -Type DWord
        Set-ItemProperty -LiteralPath $key -Name NoRepair -Value 1 -Type DWord
    }
    & (Join-Path $installDir 'R5Maintenance.ps1') -Keep $PSScriptRoot
    exit 0
}
finally {
    $mutex.ReleaseMutex()
    $mutex.Dispose()
}
