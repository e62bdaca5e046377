using System.Runtime.CompilerServices;

namespace ScreenShare.Tests;

/// <summary>
/// Points the per-user data folder (SettingsStore.Folder, where settings and logs go) at a
/// temporary folder for the whole test run, so no test touches the real one.
/// </summary>
static class TestFolders
{
    public static readonly string UserData = Directory.CreateTempSubdirectory("screenshare-tests").FullName;

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", UserData);
}
