<#
.SYNOPSIS
    Checks, and unless -ValidateOnly configures, what the ScreenShare client needs on this PC:
    the bundled IddSampleDriver virtual display driver with its 2K / 4K modes, the certificate
    its package is signed with, and the firewall rule for receiver discovery.
.DESCRIPTION
    Writes one JSON result to -ResultPath (read by SetupService) and exits 0 when the run
    succeeded. Inspection runs as the user; configuration runs elevated.
#>
param(
    [Parameter(Mandatory = $true)][string]$ClientPath,
    [Parameter(Mandatory = $true)][string]$DriverFolder,
    [Parameter(Mandatory = $true)][string]$ResultPath,
    [switch]$ValidateOnly,
    [switch]$TrustBundledCertificate
)

$ErrorActionPreference = 'Stop'
$HardwareId = 'Root\IddSampleDriver'
$InfName = 'IddSampleDriver.inf'
$ChecksumFile = 'IddSampleDriver.sha256'
$CertificateFile = 'IddSampleDriver.cer'
# The driver reads the monitors' modes from this file: the monitor count, then "width, height, refresh" lines.
$ModesFile = 'C:\IddSampleDriver\option.txt'
$RequiredModes = @('1280, 720, 60', '1920, 1080, 60', '2560, 1440, 60', '3840, 2160, 60')
$FirewallRule = 'ScreenShare 设备发现'
$AnnouncePort = 48621

$result = [ordered]@{
    success = $false; driverInstalled = $false; driverPresent = $false; driverModesConfigured = $false
    firewallConfigured = $false; rebootRequired = $false; configured = $false; bundledVerified = $false
    errorCode = ''; message = ''; certificateTrusted = $false; requiresCertificateTrust = $false
    canTrustBundledCertificate = $false; certificateSubject = ''; certificateThumbprint = ''
    certificateNotAfterUtc = ''; privateNetworkAvailable = $false; networkProfileSummary = ''
}

function Write-Result {
    $folder = Split-Path -Parent $ResultPath
    if ($folder) { New-Item -ItemType Directory -Force -Path $folder | Out-Null }
    [IO.File]::WriteAllText($ResultPath, ($result | ConvertTo-Json -Compress), (New-Object Text.UTF8Encoding $false))
}

# Every file named in the checksum list must be there with that SHA-256, and the list must name the INF.
function Test-Bundle {
    $list = Join-Path $DriverFolder $ChecksumFile
    if (-not (Test-Path -LiteralPath $list)) { return $false }
    $entries = @(Get-Content -LiteralPath $list | Where-Object { $_.Trim() } | ForEach-Object {
        $parts = $_.Trim() -split '\s+\*?', 2
        [pscustomobject]@{ Hash = $parts[0]; Name = $parts[1] }
    })
    if (-not ($entries | Where-Object { $_.Name -eq $InfName })) { return $false }
    foreach ($entry in $entries) {
        $file = Join-Path $DriverFolder $entry.Name
        if (-not (Test-Path -LiteralPath $file)) { return $false }
        if ((Get-FileHash -LiteralPath $file -Algorithm SHA256).Hash -ne $entry.Hash.ToUpperInvariant()) { return $false }
    }
    return $true
}

function Get-BundledCertificate {
    $file = Join-Path $DriverFolder $CertificateFile
    if (-not (Test-Path -LiteralPath $file)) { return $null }
    return New-Object Security.Cryptography.X509Certificates.X509Certificate2 $file
}

function Test-CertificateTrusted($certificate) {
    foreach ($store in 'Cert:\LocalMachine\Root', 'Cert:\LocalMachine\TrustedPublisher') {
        if (-not (Test-Path (Join-Path $store $certificate.Thumbprint))) { return $false }
    }
    return $true
}

function Get-DriverDevice {
    @(Get-CimInstance Win32_PnPEntity | Where-Object { $_.HardwareID -contains $HardwareId })
}

function Test-Modes {
    if (-not (Test-Path -LiteralPath $ModesFile)) { return $false }
    $lines = @(Get-Content -LiteralPath $ModesFile | ForEach-Object { ($_ -replace '\s', '') })
    foreach ($mode in $RequiredModes) { if ($lines -notcontains ($mode -replace '\s', '')) { return $false } }
    return $true
}

function Test-Firewall {
    $rules = @(Get-NetFirewallRule -DisplayName $FirewallRule -ErrorAction SilentlyContinue | Where-Object { $_.Enabled -eq 'True' })
    foreach ($rule in $rules) {
        $program = ($rule | Get-NetFirewallApplicationFilter).Program
        if ($program -eq $ClientPath -and ($rule.Profile.ToString() -match 'Private')) { return $true }
    }
    return $false
}

function Read-State {
    $result.bundledVerified = Test-Bundle
    if (-not $result.bundledVerified) { $result.errorCode = 'driver_integrity_failed' }
    $devices = Get-DriverDevice
    $result.driverPresent = $devices.Count -gt 0
    $result.driverInstalled = @($devices | Where-Object { $_.ConfigManagerErrorCode -eq 0 }).Count -gt 0
    $result.driverModesConfigured = Test-Modes
    $result.firewallConfigured = Test-Firewall
    $certificate = Get-BundledCertificate
    if ($certificate) {
        $result.certificateSubject = $certificate.Subject
        $result.certificateThumbprint = $certificate.Thumbprint
        $result.certificateNotAfterUtc = $certificate.NotAfter.ToUniversalTime().ToString('o')
        $result.certificateTrusted = Test-CertificateTrusted $certificate
        $result.requiresCertificateTrust = -not $result.certificateTrusted -and -not $result.driverInstalled
        $result.canTrustBundledCertificate = $result.bundledVerified
    }
    $profiles = @(Get-NetConnectionProfile -ErrorAction SilentlyContinue)
    $result.privateNetworkAvailable = @($profiles | Where-Object { $_.NetworkCategory -ne 'Public' }).Count -gt 0
    $result.networkProfileSummary = ($profiles | ForEach-Object { "$($_.Name)：$($_.NetworkCategory)" }) -join "`n"
}

# Creates the root-enumerated device node and installs the driver on it, as the PnP manager does for hardware.
function Install-DriverDevice($inf) {
    Add-Type -Namespace ScreenShare -Name DeviceSetup -MemberDefinition @'
[StructLayout(LayoutKind.Sequential)] public struct SP_DEVINFO_DATA { public int cbSize; public Guid ClassGuid; public int DevInst; public IntPtr Reserved; }
[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool SetupDiGetINFClass(string inf, out Guid classGuid, System.Text.StringBuilder className, int size, IntPtr required);
[DllImport("setupapi.dll", SetLastError = true)] public static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid classGuid, IntPtr parent);
[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool SetupDiCreateDeviceInfo(IntPtr set, string className, ref Guid classGuid, string description, IntPtr parent, int flags, ref SP_DEVINFO_DATA data);
[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool SetupDiSetDeviceRegistryProperty(IntPtr set, ref SP_DEVINFO_DATA data, int property, byte[] buffer, int size);
[DllImport("setupapi.dll", SetLastError = true)] public static extern bool SetupDiCallClassInstaller(int function, IntPtr set, ref SP_DEVINFO_DATA data);
[DllImport("setupapi.dll", SetLastError = true)] public static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
[DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool UpdateDriverForPlugAndPlayDevices(IntPtr window, string hardwareId, string inf, int flags, out bool reboot);
'@
    $type = [ScreenShare.DeviceSetup]
    $classGuid = [Guid]::Empty
    $className = New-Object Text.StringBuilder 64
    if (-not $type::SetupDiGetINFClass($inf, [ref]$classGuid, $className, 64, [IntPtr]::Zero)) { throw "SetupDiGetINFClass $([Runtime.InteropServices.Marshal]::GetLastWin32Error())" }
    $set = $type::SetupDiCreateDeviceInfoList([ref]$classGuid, [IntPtr]::Zero)
    try {
        $data = New-Object ScreenShare.DeviceSetup+SP_DEVINFO_DATA
        $data.cbSize = [Runtime.InteropServices.Marshal]::SizeOf($data)
        # DICD_GENERATE_ID
        if (-not $type::SetupDiCreateDeviceInfo($set, $className.ToString(), [ref]$classGuid, $null, [IntPtr]::Zero, 1, [ref]$data)) { throw "SetupDiCreateDeviceInfo $([Runtime.InteropServices.Marshal]::GetLastWin32Error())" }
        $ids = [Text.Encoding]::Unicode.GetBytes("$HardwareId`0`0")
        # SPDRP_HARDWAREID
        if (-not $type::SetupDiSetDeviceRegistryProperty($set, [ref]$data, 1, $ids, $ids.Length)) { throw "SetupDiSetDeviceRegistryProperty $([Runtime.InteropServices.Marshal]::GetLastWin32Error())" }
        # DIF_REGISTERDEVICE
        if (-not $type::SetupDiCallClassInstaller(0x19, $set, [ref]$data)) { throw "SetupDiCallClassInstaller $([Runtime.InteropServices.Marshal]::GetLastWin32Error())" }
    }
    finally { [void]$type::SetupDiDestroyDeviceInfoList($set) }
    $reboot = $false
    # INSTALLFLAG_FORCE
    if (-not $type::UpdateDriverForPlugAndPlayDevices([IntPtr]::Zero, $HardwareId, $inf, 1, [ref]$reboot)) { throw "UpdateDriverForPlugAndPlayDevices $([Runtime.InteropServices.Marshal]::GetLastWin32Error())" }
    return $reboot
}

# Existing modes are kept: the file is first copied to a backup beside it, its lines (the count
# line first, as the driver reads it) stay, and only the required modes it lacks are added.
function Set-Modes {
    $folder = Split-Path -Parent $ModesFile
    New-Item -ItemType Directory -Force -Path $folder | Out-Null
    $lines = @()
    if (Test-Path -LiteralPath $ModesFile) {
        Copy-Item -LiteralPath $ModesFile -Destination "$ModesFile.bak" -Force
        $lines = @(Get-Content -LiteralPath $ModesFile)
    }
    if ($lines.Count -eq 0) { $lines = @('1') }
    $present = @($lines | ForEach-Object { $_ -replace '\s', '' })
    $missing = @($RequiredModes | Where-Object { $present -notcontains ($_ -replace '\s', '') })
    [IO.File]::WriteAllLines($ModesFile, [string[]]($lines + $missing))
}

function Set-Firewall {
    Get-NetFirewallRule -DisplayName $FirewallRule -ErrorAction SilentlyContinue | Remove-NetFirewallRule
    New-NetFirewallRule -DisplayName $FirewallRule -Direction Inbound -Action Allow -Program $ClientPath `
        -Protocol UDP -LocalPort $AnnouncePort -Profile Private -RemoteAddress LocalSubnet | Out-Null
}

try {
    Read-State
    if (-not $result.bundledVerified) {
        $result.message = '随附驱动文件与安装清单不一致。'
        Write-Result
        exit 1
    }
    if ($ValidateOnly) {
        $result.success = $true
        $result.configured = $result.driverInstalled -and $result.driverModesConfigured -and $result.firewallConfigured
        $result.message = '检查完成。'
        Write-Result
        exit 0
    }

    if ($result.requiresCertificateTrust) {
        if (-not $TrustBundledCertificate) {
            $result.message = '需要先同意信任随附驱动证书。'
            Write-Result
            exit 1
        }
        $file = Join-Path $DriverFolder $CertificateFile
        foreach ($store in 'Cert:\LocalMachine\Root', 'Cert:\LocalMachine\TrustedPublisher') {
            Import-Certificate -FilePath $file -CertStoreLocation $store | Out-Null
        }
    }

    $modesChanged = -not $result.driverModesConfigured
    if ($modesChanged) { Set-Modes }
    $inf = Join-Path $DriverFolder $InfName
    if (-not $result.driverPresent) {
        if (Install-DriverDevice $inf) { $result.rebootRequired = $true }
    }
    elseif (-not $result.driverInstalled) {
        $output = & pnputil.exe /add-driver $inf /install
        if ($LASTEXITCODE -eq 3010) { $result.rebootRequired = $true }
        elseif ($LASTEXITCODE -ne 0) { throw "pnputil: $output" }
    }
    elseif ($modesChanged) {
        # The driver reads its modes when the device starts.
        foreach ($device in Get-DriverDevice) {
            Disable-PnpDevice -InstanceId $device.PNPDeviceID -Confirm:$false
            Enable-PnpDevice -InstanceId $device.PNPDeviceID -Confirm:$false
        }
    }
    if (-not $result.firewallConfigured) { Set-Firewall }

    $reboot = $result.rebootRequired
    $result.errorCode = ''
    Read-State
    $result.rebootRequired = $reboot
    $result.success = $result.driverInstalled -and $result.driverModesConfigured -and $result.firewallConfigured
    $result.configured = $result.success
    $result.message = if ($result.success) { if ($reboot) { '配置完成，需要重启 Windows。' } else { '配置完成。' } } else { '部分配置未完成。' }
    Write-Result
    if ($result.success) { exit 0 } else { exit 1 }
}
catch {
    $result.success = $false
    $result.message = $_.Exception.Message
    Write-Result
    exit 1
}
