using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ScreenShare.Windows;

/// <summary>
/// Keeps the settings file, the logs and the setup results in the per-user data folder, and the
/// secrets and start-up entry that belong to the current Windows user.
/// </summary>
public static class SettingsStore
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "ScreenShare";

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenShare");

    private static string SettingsPath => Path.Combine(Folder, "settings.json");

    /// <summary>
    /// A missing or damaged file gives fresh settings with a new client id, saved at once; it
    /// never throws, because the window that loads it has no way to recover.
    /// </summary>
    public static ClientSettings Load()
    {
        try
        {
            var loaded = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(SettingsPath));
            // A settings file without a valid client id cannot identify this PC to paired
            // receivers, so it counts as damaged.
            if (loaded is not null && Guid.TryParse(loaded.ClientId, out _) && loaded.Paired is not null)
                return loaded;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
        }
        var fresh = new ClientSettings();
        try
        {
            Save(fresh);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The fresh settings still work for this session; the next save retries.
        }
        return fresh;
    }

    /// <summary>
    /// Writes a temporary file and then replaces the settings file, so a failed write never
    /// leaves a half-written file behind.
    /// </summary>
    public static void Save(ClientSettings settings)
    {
        Directory.CreateDirectory(Folder);
        var temporary = SettingsPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));
        File.Move(temporary, SettingsPath, overwrite: true);
    }

    /// <summary>
    /// Adds or removes the current user's start-up entry, which starts this exe with
    /// --background; throws when the registry refuses.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void SetStartup(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true)
            ?? throw new IOException("无法打开开机启动设置。");
        if (enabled)
        {
            var executable = Environment.ProcessPath ?? throw new IOException("无法确定 ScreenShare 的位置。");
            key.SetValue(RunValue, $"\"{executable}\" --background", RegistryValueKind.String);
        }
        else
        {
            key.DeleteValue(RunValue, throwOnMissingValue: false);
        }
    }

    /// <summary>Windows DPAPI for the current user, as base64; only this user on this PC can read it back.</summary>
    [SupportedOSPlatform("windows")]
    public static string ProtectToken(string token)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));

    [SupportedOSPlatform("windows")]
    public static string UnprotectToken(string protectedToken)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedToken), null, DataProtectionScope.CurrentUser));
}
