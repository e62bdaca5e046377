namespace ScreenShare.Windows;

/// <summary>
/// The client's saved state. ClientId is made once, when fresh settings are created, and kept in
/// the settings file from then on; the other defaults are valid entries of VideoFormats.
/// </summary>
public sealed class ClientSettings
{
    public string ClientId { get; init; } = Guid.NewGuid().ToString();

    public string? DefaultReceiverId { get; set; }

    /// <summary>Keyed by the receiver id as discovery reports it (lowercase Guid).</summary>
    public Dictionary<string, PairedReceiver> Paired { get; init; } = new(StringComparer.Ordinal);

    /// <summary>An encoder chosen by hand; null uses the bundled one.</summary>
    public string? FfmpegPath { get; init; }

    public int ResolutionIndex { get; set; } = VideoFormats.DefaultResolutionIndex;

    public int FrameRate { get; set; } = 30;

    public bool AutoConnect { get; set; }

    public bool StartWithWindows { get; set; }

    /// <summary>Below 3 the setup wizard is still due.</summary>
    public int SetupVersion { get; set; }

    /// <summary>Null until the first preference is recorded.</summary>
    public ProjectionPreference? ProjectionMode { get; set; }

    public bool ProjectionParked { get; set; }
}

/// <summary>A paired receiver's announced name and its token, protected for the current user.</summary>
public sealed record PairedReceiver(string Name, string ProtectedToken);
