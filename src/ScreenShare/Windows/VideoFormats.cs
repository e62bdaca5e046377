using ScreenShare.Windows.Transport;

namespace ScreenShare.Windows;

/// <summary>A picture size offered to the user; the list shows it as "W × H".</summary>
public sealed record VideoResolution(int Width, int Height)
{
    public override string ToString() => $"{Width} × {Height}";
}

public static class VideoFormats
{
    public static IReadOnlyList<VideoResolution> Resolutions { get; } =
    [
        new(1280, 720),
        new(1920, 1080),
        new(2560, 1440),
        new(3840, 2160)
    ];

    /// <summary>The 1920 × 1080 entry.</summary>
    public const int DefaultResolutionIndex = 1;

    public static IReadOnlyList<int> FrameRates { get; } = [30, 60];

    /// <summary>
    /// 6000 kbps for 1920 × 1080 at 30 fps, scaled by pixel count and frame rate and rounded to
    /// 100 kbps: 1280 × 720 at 30 gives 2700, 3840 × 2160 at 60 gives 48000.
    /// </summary>
    public static int RecommendBitrateKbps(int width, int height, int fps)
    {
        var scale = (double)width * height / (1920 * 1080) * fps / 30;
        return Math.Max(100, (int)Math.Round(6000 * scale / 100) * 100);
    }

    /// <summary>
    /// The encoder path passes through unchanged, because the stream key compares it; an index
    /// out of range is clamped to the list.
    /// </summary>
    public static StreamOptions CreateOptions(string? ffmpegPath, int resolutionIndex, int frameRate)
    {
        var resolution = Resolutions[Math.Clamp(resolutionIndex, 0, Resolutions.Count - 1)];
        return new StreamOptions(ffmpegPath ?? "", resolution.Width, resolution.Height, frameRate,
            RecommendBitrateKbps(resolution.Width, resolution.Height, frameRate));
    }
}
