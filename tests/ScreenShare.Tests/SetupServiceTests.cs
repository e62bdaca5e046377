using System.Security.Cryptography;
using System.Text.Json;
using ScreenShare.Windows.Setup;

namespace ScreenShare.Tests;

public class SetupServiceTests : IDisposable
{
    /// <summary>
    /// These folders sit beside the test binary, where the bundle is inspected. Dispose removes
    /// them so one test's files do not leak into the next.
    /// </summary>
    static readonly string Tools = Path.Combine(AppContext.BaseDirectory, "tools");
    static readonly string Dependencies = Path.Combine(AppContext.BaseDirectory, "dependencies");
    static readonly byte[] Encoder = "not really ffmpeg"u8.ToArray();

    public void Dispose()
    {
        if (Directory.Exists(Tools)) Directory.Delete(Tools, true);
        if (Directory.Exists(Dependencies)) Directory.Delete(Dependencies, true);
    }

    /// <summary>
    /// Writes the encoder and, given a hash, a manifest for it. With null, no manifest is written,
    /// but an existing one is left in place.
    /// </summary>
    static void Bundle(string? sha256)
    {
        Directory.CreateDirectory(Tools);
        File.WriteAllBytes(Path.Combine(Tools, "ffmpeg.exe"), Encoder);
        if (sha256 is null) return;
        Directory.CreateDirectory(Dependencies);
        File.WriteAllText(Path.Combine(Dependencies, "dependency-manifest.json"), JsonSerializer.Serialize(new
        {
            ffmpeg = new { sha256, size = Encoder.Length, path = "tools/ffmpeg.exe", version = "7.1" }
        }));
    }

    [Fact]
    public async Task InspectionVerifiesTheBundledEncoderAgainstItsManifest()
    {
        // The real digest in lowercase hex, so the manifest matches the file.
        Bundle(Convert.ToHexString(SHA256.HashData(Encoder)).ToLowerInvariant());
        var verified = await SetupService.InspectAsync();
        Assert.True(verified.EncoderVerified);
        Assert.Equal("FFmpeg 7.1 已随安装包就绪 · SHA-256 校验通过", verified.EncoderMessage);
        // Without the helper script beside the client the inspection itself cannot succeed.
        Assert.False(verified.InspectionSucceeded);
        Assert.False(verified.Ready);

        // A digest of the right length but a different value must be reported as a mismatch, not
        // as a missing manifest.
        Bundle(new string('0', 64));
        var different = await SetupService.InspectAsync();
        Assert.False(different.EncoderVerified);
        Assert.Equal("编码器完整性检查未通过，请重新安装。", different.EncoderMessage);

        // Bundle(null) does not remove the earlier manifest, so it is deleted here first.
        Directory.Delete(Dependencies, true);
        Bundle(null);
        var missing = await SetupService.InspectAsync();
        Assert.False(missing.EncoderVerified);
        Assert.Equal("编码器校验清单缺失，请重新安装完整安装包。", missing.EncoderMessage);
    }

    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public void InspectionIsInterpretedByTheBundleCheck()
    {
        // The driver_integrity_failed error code overrides bundledVerified = true.
        var integrity = SetupService.InterpretInspection(Json(new { success = true, bundledVerified = true, errorCode = "driver_integrity_failed" }), "", 0);
        Assert.False(integrity.BundledVerified);
        Assert.False(integrity.Succeeded);
        Assert.Equal("随附驱动文件与安装清单不一致，请重新安装完整安装包。", integrity.Summary);

        // A failed run's false is unknown, not a mismatch.
        var failed = SetupService.InterpretInspection(Json(new { success = false, bundledVerified = false }), "timeout", 1);
        // Null, not false: the run failed, so whether the bundle matches is unknown.
        Assert.Null(failed.BundledVerified);
        Assert.False(failed.Succeeded);

        // Success without bundledVerified still counts as a failure.
        var unverified = SetupService.InterpretInspection(Json(new { success = true }), "", 0);
        Assert.False(unverified.Succeeded);

        var good = SetupService.InterpretInspection(Json(new { success = true, bundledVerified = true }), "", 0);
        Assert.True(good.Succeeded);
        Assert.True(good.BundledVerified);
        // A good run leaves no summary to show.
        Assert.Equal("", good.Summary);
    }

    [Fact]
    public void ConfigurationSucceedsOnlyWithEveryRequiredFlag()
    {
        var complete = new Dictionary<string, object>
        {
            ["success"] = true, ["driverInstalled"] = true, ["driverModesConfigured"] = true,
            ["firewallConfigured"] = true, ["rebootRequired"] = false
        };
        Assert.True(SetupService.ConfigurationSucceeded(Json(complete), 0));
        // A nonzero exit code fails even when every flag is right.
        Assert.False(SetupService.ConfigurationSucceeded(Json(complete), 1));
        // An extra configured = false also fails it.
        Assert.False(SetupService.ConfigurationSucceeded(Json(new Dictionary<string, object>(complete) { ["configured"] = false }), 0));
        // Every key is required. Dropping one, or flipping its value, must fail, and
        // rebootRequired must be false.
        foreach (var key in complete.Keys)
        {
            var missing = new Dictionary<string, object>(complete);
            missing.Remove(key);
            Assert.False(SetupService.ConfigurationSucceeded(Json(missing), 0), key + " missing");
            var wrong = new Dictionary<string, object>(complete) { [key] = !(bool)complete[key] };
            Assert.False(SetupService.ConfigurationSucceeded(Json(wrong), 0), key + " wrong");
        }
    }
}
