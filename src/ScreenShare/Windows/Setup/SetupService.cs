/*
 * Checks and applies the machine setup that screen sharing needs. It verifies the bundled encoder
 * against a JSON manifest with SHA-256, reads the virtual display state, and runs a bundled
 * PowerShell helper that reports back through a per-run JSON result file. InspectAsync runs the
 * encoder check, the display read and a validate-only helper concurrently, then merges them into a
 * SetupSnapshot. ConfigureAsync verifies the encoder first and then runs the helper elevated to
 * apply changes. Helper JSON is only read through ReadBoolean and ReadString, so missing or
 * mistyped fields fall back to null, false or empty strings.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ScreenShare.Windows.Display;

namespace ScreenShare.Windows.Setup;

public static class SetupService
{
    /// <summary>
    /// Serializes log rotation and appends, because the concurrent inspection tasks can each write
    /// entries at the same time.
    /// </summary>
    private static readonly object LogLock = new();

    public static string LogPath => Path.Combine(SettingsStore.Folder, "setup.log");
    private static string BaseDirectory => AppContext.BaseDirectory;
    private static string HelperPath => Path.Combine(BaseDirectory, "scripts", "Initialize-ScreenShare.ps1");
    private static string DriverFolder => Path.Combine(BaseDirectory, "drivers", "IddSampleDriver");
    private static string PowerShellPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// Quick synchronous check: the encoder file must exist and a display driver must be detected.
    /// The hash is not verified here, and any exception yields false.
    /// </summary>
    public static bool IsConfigured
    {
        get
        {
            try
            {
                return File.Exists(Path.Combine(BaseDirectory, "tools", "ffmpeg.exe")) &&
                       ReadDisplayState().Driver;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static async Task<SetupSnapshot> InspectAsync(CancellationToken cancellationToken = default)
    {
        // All three checks are started before any await so they run concurrently. If the helper
        // script is missing, a logged failed HelperResult is used instead of launching a process.
        var encoderTask = VerifyEncoderAsync(cancellationToken);
        var displayTask = Task.Run(ReadDisplayState, cancellationToken);
        var helperTask = File.Exists(HelperPath)
            ? RunHelperAsync(validateOnly: true, trustCertificate: false, cancellationToken: cancellationToken)
            : Task.FromResult(Failure("未找到随附配置助手，请从完整安装目录启动。", validateOnly: true));
        await Task.WhenAll(encoderTask, displayTask, helperTask).ConfigureAwait(false);
        // The tasks have already completed after WhenAll, so these awaits only unwrap the typed
        // results.
        var encoder = await encoderTask.ConfigureAwait(false);
        var display = await displayTask.ConfigureAwait(false);
        var helper = await helperTask.ConfigureAwait(false);
        var result = helper.Document;
        // Prefers the helper's driverInstalled, then its driverPresent, then local detection. For
        // example, helper JSON with neither property falls back to display.Driver.
        bool driverInstalled = ReadBoolean(result, "driverInstalled") ?? ReadBoolean(result, "driverPresent") ?? display.Driver;
        var interpretation = InterpretInspection(result, helper.Error, helper.ExitCode);
        // firewallConfigured and privateNetworkAvailable stay nullable so an unknown value remains
        // null. The other helper booleans collapse to false and strings to empty.
        return new SetupSnapshot(
            encoder.Valid,
            encoder.Summary,
            driverInstalled,
            display.Summary,
            ReadBoolean(result, "firewallConfigured"),
            File.Exists(HelperPath),
            interpretation.BundledVerified,
            ReadBoolean(result, "certificateTrusted") ?? false,
            ReadBoolean(result, "requiresCertificateTrust") ?? false,
            ReadBoolean(result, "canTrustBundledCertificate") ?? false,
            ReadString(result, "certificateSubject"),
            ReadString(result, "certificateThumbprint"),
            ReadString(result, "certificateNotAfterUtc"),
            ReadBoolean(result, "privateNetworkAvailable"),
            ReadString(result, "networkProfileSummary"),
            interpretation.Summary,
            interpretation.Succeeded,
            interpretation.Details,
            ReadBoolean(result, "driverModesConfigured") ?? false);
    }

    /// <summary>
    /// Runs the removal script elevated through the runas verb. Exit code 0 returns false and 3010
    /// returns true; any other code throws IOException. Quote also throws if the script path
    /// contains a double quote.
    /// </summary>
    public static async Task<bool> RemoveDriverAsync()
    {
        var script = Path.Combine(BaseDirectory, "scripts", "Manage-VirtualDisplay.ps1");
        var start = new ProcessStartInfo(
            PowerShellPath,
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(script) + " -Action Remove")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = BaseDirectory
        };
        using var process = Process.Start(start) ?? throw new IOException("无法启动驱动卸载助手。");
        await process.WaitForExitAsync();
        // The exit code is logged before it is checked, so failing codes are recorded too.
        WriteLog("driver-remove", $"exit={process.ExitCode}");
        if (process.ExitCode is not (0 or 3010))
        {
            throw new IOException($"驱动卸载助手返回错误 {process.ExitCode}。");
        }
        return process.ExitCode == 3010;
    }

    /// <summary>
    /// Steps run in order: helper presence, encoder verification, then the elevated helper run. The
    /// early returns carry an empty detail.
    /// </summary>
    public static async Task<SetupResult> ConfigureAsync(bool trustBundledCertificate, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(HelperPath))
        {
            return new SetupResult(false, false, false, false, false, "配置助手缺失，请重新安装完整安装包。", "");
        }
        var encoder = await VerifyEncoderAsync(cancellationToken).ConfigureAwait(false);
        if (!encoder.Valid)
        {
            return new SetupResult(false, false, false, false, false, encoder.Summary, "");
        }
        var helper = await RunHelperAsync(false, trustBundledCertificate, cancellationToken).ConfigureAwait(false);
        // This is the only path that sets the fifth SetupResult field to true.
        if (helper.Canceled)
        {
            return new SetupResult(false, false, false, false, true, "管理员授权已取消。可稍后重新配置，或先进入客户端。", "");
        }
        var result = helper.Document;
        string detail = ReadString(result, "message");
        if (string.IsNullOrWhiteSpace(detail))
        {
            // In elevated runs stderr is not captured, so this fallback carries Failure text or
            // the missing-result message that includes the exit code.
            detail = helper.Error;
        }
        bool success = ConfigurationSucceeded(result, helper.ExitCode);
        string summary = success ? "电脑配置已完成。" : ConciseFailure(result, detail, "配置未完成");
        return new SetupResult(
            success,
            ReadBoolean(result, "driverInstalled") ?? false,
            ReadBoolean(result, "firewallConfigured") ?? false,
            ReadBoolean(result, "rebootRequired") ?? false,
            false,
            summary,
            detail);
    }

    /// <summary>
    /// Every condition must hold. rebootRequired must be explicitly false, so a missing property
    /// fails, whereas a missing "configured" passes because only an explicit false rejects it.
    /// </summary>
    internal static bool ConfigurationSucceeded(JsonElement? result, int? exitCode)
    {
        return exitCode == 0 &&
               ReadBoolean(result, "success") == true &&
               ReadBoolean(result, "driverInstalled") == true &&
               ReadBoolean(result, "driverModesConfigured") == true &&
               ReadBoolean(result, "firewallConfigured") == true &&
               ReadBoolean(result, "rebootRequired") == false &&
               ReadBoolean(result, "configured") != false;
    }

    /// <summary>
    /// Cheap checks run before the full hash: file and manifest existence, manifest shape, a
    /// 64-hex-digit digest, the optional path and size, and only then SHA-256 over the whole file.
    /// </summary>
    private static async Task<(bool Valid, string Summary)> VerifyEncoderAsync(CancellationToken cancellationToken)
    {
        var executable = Path.Combine(BaseDirectory, "tools", "ffmpeg.exe");
        var manifestPath = Path.Combine(BaseDirectory, "dependencies", "dependency-manifest.json");
        if (!File.Exists(executable))
        {
            return (false, "未找到安装包内的视频编码器，请重新安装完整安装包。");
        }
        if (!File.Exists(manifestPath))
        {
            return (false, "编码器校验清单缺失，请重新安装完整安装包。");
        }
        try
        {
            using var metadata = JsonDocument.Parse(await File.ReadAllTextAsync(manifestPath, cancellationToken).ConfigureAwait(false));
            if (!metadata.RootElement.TryGetProperty("ffmpeg", out var ffmpeg) ||
                !ffmpeg.TryGetProperty("sha256", out var expectedElement))
            {
                return (false, "编码器校验清单格式无效。");
            }
            var expected = expectedElement.GetString();
            if (expected?.Length != 64 || !expected.All(Uri.IsHexDigit))
            {
                return (false, "编码器校验清单未包含有效 SHA-256。");
            }
            // The path property is optional; when present it must equal tools/ffmpeg.exe after
            // backslashes are turned into slashes.
            if (ffmpeg.TryGetProperty("path", out var path) &&
                !string.Equals(path.GetString()?.Replace('\\', '/'), "tools/ffmpeg.exe", StringComparison.Ordinal))
            {
                return (false, "编码器校验清单的文件路径不匹配。");
            }
            // A size mismatch returns early without reading the file; a missing or non-integer
            // size skips this check.
            if (ffmpeg.TryGetProperty("size", out var size) &&
                size.TryGetInt64(out var expectedSize) &&
                expectedSize != new FileInfo(executable).Length)
            {
                return (false, "编码器大小与安装清单不一致，请重新安装。");
            }
            await using var file = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false));
            // Convert.ToHexString produces uppercase, so the comparison ignores case to accept a
            // lowercase manifest digest.
            if (!string.Equals(expected, hash, StringComparison.OrdinalIgnoreCase))
            {
                return (false, "编码器完整性检查未通过，请重新安装。");
            }
            var version = ffmpeg.TryGetProperty("version", out var actualVersion) ? actualVersion.GetString() : "";
            return (true, $"FFmpeg {version} 已随安装包就绪 · SHA-256 校验通过");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return (false, "无法校验编码器：" + ex.Message);
        }
    }

    /// <summary>
    /// Reports a driver when any of three signals holds: a linked virtual display, any display
    /// flagged virtual, or a status string with the installed prefix. Every exception becomes false
    /// plus a message.
    /// </summary>
    private static (bool Driver, string Summary) ReadDisplayState()
    {
        try
        {
            var display = new DisplayService();
            string status = display.GetDriverStatus();
            bool driver = display.GetLinkedVirtualDisplay() is not null ||
                display.GetDisplays().Any(item => item.IsVirtual) ||
                status.StartsWith("虚拟显示驱动已安装", StringComparison.Ordinal);
            return (driver, status);
        }
        catch (Exception exception)
        {
            return (false, "暂时无法读取显示驱动状态：" + exception.Message);
        }
    }

    private static async Task<HelperResult> RunHelperAsync(bool validateOnly, bool trustCertificate, CancellationToken cancellationToken)
    {
        // Validate-only results go under the user settings folder and configure results under
        // CommonApplicationData. This method creates the directory only for validate-only runs.
        var outputDir = validateOnly
            ? Path.Combine(SettingsStore.Folder, "setup")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ScreenShare", "setup");
        var resultPath = Path.Combine(outputDir, $"result-{Guid.NewGuid():N}.json");
        try
        {
            if (validateOnly)
            {
                Directory.CreateDirectory(outputDir);
            }
            var start = CreateHelperStartInfo(
                HelperPath,
                Path.Combine(BaseDirectory, "ScreenShare.exe"),
                DriverFolder,
                resultPath,
                validateOnly,
                trustCertificate);
            using var process = await Task.Run(() => Process.Start(start), cancellationToken).ConfigureAwait(false);
            if (process is null)
            {
                return Failure("未能启动配置助手。", validateOnly);
            }
            // Output is redirected only in validate-only mode. Reading starts before the wait so a
            // full pipe cannot block the helper from exiting.
            var stdoutTask = validateOnly ? process.StandardOutput.ReadToEndAsync(cancellationToken) : Task.FromResult("");
            var stderrTask = validateOnly ? process.StandardError.ReadToEndAsync(cancellationToken) : Task.FromResult("");
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source adds a deadline of 45 seconds for inspection or 5 minutes for
            // configuration on top of the caller's token.
            deadline.CancelAfter(validateOnly ? TimeSpan.FromSeconds(45) : TimeSpan.FromMinutes(5));
            try
            {
                await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                if (validateOnly)
                {
                    try { process.Kill(entireProcessTree: true); } catch (Exception) { }
                }
                return Failure(validateOnly
                    ? "读取配置状态超时，可点击重新检查。"
                    : "配置助手仍未返回结果。请等待系统配置完成，再重新检查。", validateOnly);
            }
            catch (OperationCanceledException)
            {
                if (validateOnly)
                {
                    try { process.Kill(entireProcessTree: true); } catch (Exception) { }
                }
                throw;
            }
            var output = await stdoutTask.ConfigureAwait(false);
            var errors = await stderrTask.ConfigureAwait(false);
            WriteLog(validateOnly ? "inspect" : "configure", $"exitCode={process.ExitCode}\nstdout:\n{output}\nstderr:\n{errors}");
            if (!File.Exists(resultPath))
            {
                // A missing result file is returned directly rather than through Failure, keeping
                // the exit code; the process output was already logged above.
                return new HelperResult(null, string.IsNullOrWhiteSpace(errors) ? $"配置助手未返回结果（退出代码 {process.ExitCode}）。" : errors.Trim(), false, process.ExitCode);
            }
            // Results over 64 KB are rejected before parsing.
            if (new FileInfo(resultPath).Length > 64 * 1024)
            {
                return Failure("配置助手返回了无效结果。", validateOnly);
            }
            var json = await File.ReadAllTextAsync(resultPath, cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(json);
            WriteLog(validateOnly ? "inspect-result" : "configure-result", document.RootElement.GetRawText());
            // The root element is cloned because the JsonDocument is disposed when this scope
            // ends.
            return new HelperResult(document.RootElement.Clone(), errors.Trim(), false, process.ExitCode);
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            return new HelperResult(null, "管理员授权已取消。", true);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or JsonException or InvalidOperationException)
        {
            return Failure($"无法完成配置检查：{exception}", validateOnly);
        }
        finally
        {
            // Each run uses its own result file so a late helper cannot
            // overwrite the result of a newer run.
            try { if (File.Exists(resultPath)) File.Delete(resultPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Every path goes through Quote. Validate-only runs use no shell and no window, with UTF-8 (no
    /// BOM) redirected output. Configure runs use ShellExecute with the runas verb, which needs
    /// UseShellExecute, so their streams cannot be redirected.
    /// </summary>
    internal static ProcessStartInfo CreateHelperStartInfo(
        string helperPath,
        string clientPath,
        string driverFolder,
        string resultPath,
        bool validateOnly,
        bool trustCertificate)
    {
        var arguments =
            $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File {Quote(helperPath)} " +
            $"-ClientPath {Quote(clientPath)} -DriverFolder {Quote(driverFolder)} -ResultPath {Quote(resultPath)}";
        if (validateOnly) arguments += " -ValidateOnly";
        if (trustCertificate) arguments += " -TrustBundledCertificate";

        var start = new ProcessStartInfo(PowerShellPath, arguments)
        {
            UseShellExecute = !validateOnly,
            CreateNoWindow = validateOnly,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = BaseDirectory,
            RedirectStandardOutput = validateOnly,
            RedirectStandardError = validateOnly
        };
        if (validateOnly)
        {
            start.StandardOutputEncoding = new System.Text.UTF8Encoding(false);
            start.StandardErrorEncoding = new System.Text.UTF8Encoding(false);
        }
        else
        {
            start.Verb = "runas";
        }
        return start;
    }

    /// <summary>
    /// Success needs exit code 0, success true and bundledVerified true. An integrity error code
    /// forces bundled to false; otherwise, on failure, a false bundled becomes null so the summary
    /// does not blame the files. For example, exit 1 with bundledVerified false and no errorCode
    /// gives bundled null, succeeded false and a summary from ConciseFailure.
    /// </summary>
    internal static InspectionResult InterpretInspection(JsonElement? document, string transportError, int? exitCode)
    {
        var succeeded = exitCode == 0 && ReadBoolean(document, "success") == true;
        string errorCode = ReadString(document, "errorCode");
        bool? bundled = ReadBoolean(document, "bundledVerified");
        if (errorCode == "driver_integrity_failed") bundled = false;
        else if (!succeeded && bundled == false) bundled = null;
        if (bundled != true) succeeded = false;
        string message = ReadString(document, "message");
        // Joins the raw JSON, the message and the transport error with newlines, skipping blank
        // values and exact duplicates.
        string details = string.Join(
            "\n",
            new[] { document?.GetRawText(), message, transportError }
                .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct());
        var summary = bundled == false
            ? "随附驱动文件与安装清单不一致，请重新安装完整安装包。"
            : ConciseFailure(document, details, "检查未完成");
        // Summary is empty on success; details are kept either way.
        return new InspectionResult(succeeded, bundled, succeeded ? "" : summary, details);
    }

    /// <summary>
    /// The first matching rule wins: integrity error code, access-denied markers in English or
    /// Chinese, missing-helper text, timeout text, then a generic message. The prefix names the
    /// operation.
    /// </summary>
    private static string ConciseFailure(JsonElement? document, string detail, string prefix)
    {
        if (ReadString(document, "errorCode") == "driver_integrity_failed")
        {
            return "随附驱动文件与安装清单不一致，请重新安装完整安装包。";
        }
        if (detail.Contains("UnauthorizedAccess", StringComparison.OrdinalIgnoreCase) ||
            detail.Contains("Access is denied", StringComparison.OrdinalIgnoreCase) ||
            detail.Contains("拒绝访问", StringComparison.Ordinal) ||
            detail.Contains("权限", StringComparison.Ordinal))
        {
            return prefix + "：无法访问配置所需的文件或系统信息。请重试检查，或查看配置日志。";
        }
        if (detail.Contains("未找到随附配置助手", StringComparison.Ordinal))
        {
            return "配置助手缺失，请重新安装完整安装包。";
        }
        if (detail.Contains("超时", StringComparison.Ordinal))
        {
            return prefix + "：配置助手响应超时。请重试检查，或查看配置日志。";
        }
        return prefix + "：配置助手未能返回完整结果。请重试检查，或查看配置日志。";
    }

    /// <summary>
    /// Logs under an inspect-error or configure-error tag and returns no document, not canceled,
    /// with a null exit code.
    /// </summary>
    private static HelperResult Failure(string detail, bool validateOnly)
    {
        WriteLog(validateOnly ? "inspect-error" : "configure-error", detail);
        return new HelperResult(null, detail, false);
    }

    /// <summary>
    /// When the log passes 2 MB it is moved to .old, overwriting any earlier one, so at most two
    /// files exist. IO and access errors are swallowed so logging never fails a setup step.
    /// </summary>
    internal static void WriteLog(string operation, string detail)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(SettingsStore.Folder);
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 2 * 1024 * 1024)
                {
                    File.Move(LogPath, LogPath + ".old", overwrite: true);
                }
                File.AppendAllText(LogPath, $"[{DateTimeOffset.Now:O}] {operation}\n{detail}\n\n", new System.Text.UTF8Encoding(false));
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Paths are wrapped in double quotes for the command line; a path containing a quote is
    /// rejected with IOException instead of being escaped.
    /// </summary>
    private static string Quote(string path)
    {
        if (path.Contains('"')) throw new IOException("配置路径包含无效字符。");
        return "\"" + path + "\"";
    }

    /// <summary>
    /// Returns null when the document is absent, is not an object, lacks the property, or holds a
    /// non-boolean. For example, the string "true" yields null.
    /// </summary>
    private static bool? ReadBoolean(JsonElement? json, string property)
    {
        if (json is not { ValueKind: JsonValueKind.Object } value || !value.TryGetProperty(property, out var item)) return null;
        return item.ValueKind == JsonValueKind.True ? true : item.ValueKind == JsonValueKind.False ? false : null;
    }

    /// <summary>
    /// Returns an empty string rather than null for every non-string or missing case.
    /// </summary>
    private static string ReadString(JsonElement? json, string property)
    {
        return json is { ValueKind: JsonValueKind.Object } value &&
               value.TryGetProperty(property, out var item) &&
               item.ValueKind == JsonValueKind.String
            ? item.GetString() ?? ""
            : "";
    }

    /// <summary>
    /// BundledVerified null means the bundled file check is unknown rather than failed.
    /// </summary>
    internal sealed record InspectionResult(bool Succeeded, bool? BundledVerified, string Summary, string Details);

    /// <summary>
    /// ExitCode stays null when the helper never started, was canceled or timed out.
    /// </summary>
    private sealed record HelperResult(JsonElement? Document, string Error, bool Canceled, int? ExitCode = null);
}
