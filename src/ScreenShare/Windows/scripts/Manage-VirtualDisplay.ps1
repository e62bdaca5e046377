<#
.SYNOPSIS
    Manages the ScreenShare virtual display. -Action Remove removes the IddSampleDriver device
    and its driver package from this PC (run elevated).
.DESCRIPTION
    Exits 0 when done, 3010 when Windows needs a restart to finish, and 1 on failure.
#>
param(
    [Parameter(Mandatory = $true)][ValidateSet('Remove')][string]$Action
)

$ErrorActionPreference = 'Stop'
$HardwareId = 'Root\IddSampleDriver'
$exitCode = 0

try {
    $packages = @(Get-CimInstance Win32_PnPSignedDriver | Where-Object { $_.HardWareID -eq $HardwareId } |
        ForEach-Object { $_.InfName } | Where-Object { $_ } | Select-Object -Unique)
    foreach ($device in @(Get-CimInstance Win32_PnPEntity | Where-Object { $_.HardwareID -contains $HardwareId })) {
        $output = & pnputil.exe /remove-device $device.PNPDeviceID
        if ($LASTEXITCODE -eq 3010) { $exitCode = 3010 }
        elseif ($LASTEXITCODE -ne 0) { throw "pnputil /remove-device: $output" }
    }
    foreach ($package in $packages) {
        $output = & pnputil.exe /delete-driver $package /uninstall /force
        if ($LASTEXITCODE -eq 3010) { $exitCode = 3010 }
        elseif ($LASTEXITCODE -ne 0) { throw "pnputil /delete-driver: $output" }
    }
    Write-Output "Removed $HardwareId ($($packages -join ', '))"
    exit $exitCode
}
catch {
    Write-Error $_.Exception.Message -ErrorAction Continue
    exit 1
}
