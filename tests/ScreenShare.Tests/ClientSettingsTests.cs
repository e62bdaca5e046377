using ScreenShare.Windows;

namespace ScreenShare.Tests;

public class ClientSettingsTests
{
    /// <summary>
    /// Under SettingsStore.Folder, which TestFolders points at a temporary folder, so these tests
    /// never touch real settings.
    /// </summary>
    static string SettingsFile => Path.Combine(SettingsStore.Folder, "settings.json");

    [Fact]
    public void DamagedOrMissingSettingsLoadAsFreshSettingsWithAClientId()
    {
        Directory.CreateDirectory(SettingsStore.Folder);
        // Malformed JSON must load as fresh defaults rather than throw.
        File.WriteAllText(SettingsFile, "{ not json");
        var fresh = SettingsStore.Load();
        Assert.True(Guid.TryParse(fresh.ClientId, out _));
        // The default ResolutionIndex has to select the 1920 × 1080 entry.
        Assert.Equal("1920 × 1080", VideoFormats.Resolutions[fresh.ResolutionIndex].ToString());
        Assert.Equal(30, fresh.FrameRate);
        Assert.Null(fresh.ProjectionMode);
        // The fresh settings were saved, so the id stays the same from now on.
        Assert.Equal(fresh.ClientId, SettingsStore.Load().ClientId);

        File.Delete(SettingsFile);
        // With the file gone, Load makes a new id, so the id lasts only as long as the saved file.
        Assert.NotEqual(fresh.ClientId, SettingsStore.Load().ClientId);
    }

    [Fact]
    public void SavedSettingsLoadBackEqual()
    {
        var settings = SettingsStore.Load();
        settings.DefaultReceiverId = "0f8fad5b-d9cb-469f-a165-70867728950e";
        // A non-ASCII name has to survive the save and load.
        settings.Paired[settings.DefaultReceiverId] = new PairedReceiver("客厅电视", "cHJvdGVjdGVk");
        settings.ResolutionIndex = 3;
        settings.FrameRate = 60;
        settings.AutoConnect = true;
        settings.StartWithWindows = true;
        settings.SetupVersion = 3;
        settings.ProjectionMode = ProjectionPreference.Duplicate;
        settings.ProjectionParked = true;
        SettingsStore.Save(settings);

        var loaded = SettingsStore.Load();
        Assert.Equal(settings.ClientId, loaded.ClientId);
        Assert.Equal(settings.DefaultReceiverId, loaded.DefaultReceiverId);
        Assert.Equal(settings.Paired, loaded.Paired);
        Assert.Equal((3, 60, true, true, 3), (loaded.ResolutionIndex, loaded.FrameRate, loaded.AutoConnect, loaded.StartWithWindows, loaded.SetupVersion));
        Assert.Equal(ProjectionPreference.Duplicate, loaded.ProjectionMode);
        Assert.True(loaded.ProjectionParked);
        // Save must leave no .tmp file behind once it finishes.
        Assert.False(File.Exists(SettingsFile + ".tmp"));
    }
}

public class VideoFormatsTests
{
    [Fact]
    public void CreateOptionsClampsTheIndexAndKeepsThePath()
    {
        var path = @"C:\Program Files\ScreenShare\tools\ffmpeg.exe";
        // Index 99 clamps to the last entry (3840 × 2160) and -1 to the first (1280 × 720).
        var high = VideoFormats.CreateOptions(path, 99, 60);
        Assert.Equal((path, 3840, 2160, 60), (high.FfmpegPath, high.Width, high.Height, high.Fps));
        Assert.Equal(VideoFormats.RecommendBitrateKbps(3840, 2160, 60), high.BitrateKbps);
        var low = VideoFormats.CreateOptions(path, -1, 30);
        Assert.Equal((1280, 720), (low.Width, low.Height));
        // Index 1 at 30 fps is expected to give 6000 kbps.
        Assert.Equal(6000, VideoFormats.CreateOptions(path, 1, 30).BitrateKbps);
    }
}
