# Deletes the temporary folders that earlier R5 setups left behind (a setup removes only the files
# it wrote, so its folder stays when anything else is in it). -Keep names the folder of the setup
# that is running now.
param([string]$Keep = '')
$keepPath = if ($Keep) { [IO.Path]::GetFullPath($Keep).TrimEnd('\', '/') } else { '' }
Get-ChildItem -LiteralPath ([IO.Path]::GetTempPath()) -Directory -Filter 'CalsaTraBoxScanR5-Setup-*' -ErrorAction SilentlyContinue |
    Where-Object { $_.FullName.TrimEnd('\', '/') -ne $keepPath } |
    ForEach-Object { Remove-Item -LiteralPath $_.FullName -Recurse -Force -ErrorAction SilentlyContinue }
