# Stand-in for the Windows Unlocked Toolkit's installer, which belongs to the toolkit and not to this
# project (the real one builds each tool from its source). The setup embeds it as install.ps1 and runs
# it with WUT_MODE (install or uninstall) and WUT_TOOLS (ids, comma-separated). It records each tool in
# installed.ini in the toolkit's folder, and tells the setup how it went with ##WUT lines.
##WUT-POWERSHELL-BELOW##

# the tools it knows, with the versions in manifest.ini
$versions = @{ leanback = '1.2.0'; mediatabjump = '1.0.1'; autozoom = '1.1.0'; toolkit = '1.0.0' }

$ErrorActionPreference = 'Stop'
$dir = Join-Path ([Environment]::GetFolderPath('LocalApplicationData', 'DoNotVerify')) 'WindowsUnlockedToolkit'
$file = Join-Path $dir 'installed.ini'
$allOk = $true

foreach ($id in ($env:WUT_TOOLS -split ',' | ForEach-Object { $_.Trim() } | Where-Object { $_ })) {
    Write-Output "##WUT begin $id"
    if (-not $versions.ContainsKey($id)) {
        Write-Output "No tool called $id in this installer."
        Write-Output "##WUT end $id fail"
        $allOk = $false
        continue
    }
    try {
        # keep the other tools' lines, drop this one's old line
        $lines = @()
        if (Test-Path $file) { $lines = @(Get-Content $file | Where-Object { ($_ -split '=', 2)[0].Trim() -ne $id }) }
        if ($env:WUT_MODE -eq 'install') {
            Write-Output "Installing $id $($versions[$id])"
            $lines += "$id=$($versions[$id])"
        } else {
            Write-Output "Removing $id"
        }
        New-Item -ItemType Directory -Force -Path $dir | Out-Null
        Set-Content -Path $file -Value $lines -Encoding ASCII
        Write-Output "##WUT end $id ok"
    } catch {
        Write-Output $_.Exception.Message
        Write-Output "##WUT end $id fail"
        $allOk = $false
    }
}

if ($allOk) { Write-Output '##WUT done ok'; exit 0 }
Write-Output '##WUT done fail'
exit 1
