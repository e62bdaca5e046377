/*
 * Holds setup status in two immutable records. SetupSnapshot stores the results of the encoder,
 * driver, firewall, certificate and network checks, and derives from them readiness, whether to
 * retry inspection, and a driver status message. SetupResult reports the outcome of a setup run.
 */
namespace ScreenShare.Windows.Setup;

public sealed record SetupSnapshot(
    bool EncoderVerified,
    string EncoderMessage,
    bool DriverInstalled,
    string DriverMessage,
    bool? FirewallConfigured,
    bool HelperAvailable,
    bool? BundledDriverVerified,
    bool CertificateTrusted,
    bool RequiresCertificateTrust,
    bool CanTrustBundledCertificate,
    string CertificateSubject,
    string CertificateThumbprint,
    string CertificateNotAfterUtc,
    bool? PrivateNetworkAvailable,
    string NetworkProfileSummary,
    string InspectionMessage,
    bool InspectionSucceeded = true,
    string InspectionDetails = "",
    bool DriverModesConfigured = true)
{
    /// <summary>
    /// Nullable checks are treated differently: the bundled driver and firewall must be exactly
    /// true, while an unknown private network (null) still counts as ready, so only a confirmed
    /// false blocks.
    /// </summary>
    public bool Ready =>
        InspectionSucceeded &&
        BundledDriverVerified == true &&
        EncoderVerified &&
        DriverInstalled &&
        DriverModesConfigured &&
        FirewallConfigured == true &&
        PrivateNetworkAvailable != false;

    /// <summary>
    /// A failed inspection offers a retry unless the bundled driver is known to mismatch, where the
    /// message asks for a full reinstall instead.
    /// </summary>
    public bool NeedsInspectionRetry =>
        !InspectionSucceeded && BundledDriverVerified != false;

    /// <summary>
    /// Bundled-driver verification is checked first, then installation, then mode configuration;
    /// null means the check never finished.
    /// </summary>
    public string DriverCheckMessage =>
        BundledDriverVerified switch
        {
            true => DriverInstalled
                ? DriverModesConfigured
                    ? "虚拟显示驱动及 2K / 4K 模式已配置。"
                    : "虚拟显示驱动已安装，需要补齐或重新加载 2K / 4K 模式。"
                : "随附驱动校验通过，尚需安装虚拟显示驱动。",
            false => "随附驱动文件与安装清单不一致，请重新安装完整安装包。",
            null => "驱动检查尚未完成。请点击重试检查；详细原因可在配置日志中查看。",
        };
}

public sealed record SetupResult(
    bool Success,
    bool DriverInstalled,
    bool FirewallConfigured,
    bool RebootRequired,
    bool Canceled,
    string Message,
    string Details = "");
