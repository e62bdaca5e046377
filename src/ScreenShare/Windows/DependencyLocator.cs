using System.IO;

namespace ScreenShare.Windows;

public static class DependencyLocator
{
    /// <summary>
    /// The configured encoder when that file exists, else the one bundled in tools\ beside the
    /// client, else null (the encoder is unavailable). An empty path means no override.
    /// </summary>
    public static string? FindFfmpeg(string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
            return configuredPath;
        var bundled = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg.exe");
        return File.Exists(bundled) ? bundled : null;
    }
}
