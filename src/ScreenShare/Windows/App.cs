/*
 * Handles application startup in one of two ways. If a known switch is present, it writes one
 * output file and shuts down without showing the normal UI: a setup inspection as JSON, a PNG of
 * the setup window or the main window, or a diagnostics JSON. Switches are checked in that order,
 * and the first match wins. Otherwise it allows only one instance through a named mutex, turns
 * unhandled UI-thread exceptions into warning boxes, and opens the main window. OnExit releases
 * the mutex.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenShare.Windows.Display;
using ScreenShare.Windows.Setup;

namespace ScreenShare.Windows;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Kept for the app's lifetime so that a later launch finds the name already taken.
    /// </summary>
    private Mutex? _instance;
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var setupDiagnosticArg = e.Args.FirstOrDefault(a => a.StartsWith("--setup-diagnostics=", StringComparison.Ordinal));
        // Takes the text after the prefix by range slicing, so "--setup-diagnostics=out.json"
        // gives "out.json"; only the first matching argument is used.
        var setupDiagnosticPath = setupDiagnosticArg?["--setup-diagnostics=".Length..];
        if (setupDiagnosticPath is not null)
        {
            File.WriteAllText(setupDiagnosticPath, JsonSerializer.Serialize(await SetupService.InspectAsync(), new JsonSerializerOptions { WriteIndented = true }));
            Shutdown();
            return;
        }

        var setupPreviewArg = e.Args.FirstOrDefault(a => a.StartsWith("--render-setup-preview=", StringComparison.Ordinal));
        if (setupPreviewArg?["--render-setup-preview=".Length..] is { } setupPreviewPath)
        {
            var preview = new SetupWindow(preview: true);
            var setupPanel = (System.Windows.FrameworkElement)preview.Content;
            // The panel is laid out at 740×690, but the bitmap is 790×740, so a 50-pixel strip on
            // the right and bottom stays transparent.
            setupPanel.Measure(new System.Windows.Size(740, 690));
            setupPanel.Arrange(new System.Windows.Rect(0, 0, 740, 690));
            setupPanel.UpdateLayout();
            var setupBitmap = new RenderTargetBitmap(790, 740, 96, 96, PixelFormats.Pbgra32);
            setupBitmap.Render(setupPanel);
            var setupEncoder = new PngBitmapEncoder();
            setupEncoder.Frames.Add(BitmapFrame.Create(setupBitmap));
            using var setupOutput = File.Create(setupPreviewPath);
            setupEncoder.Save(setupOutput);
            Shutdown();
            return;
        }

        var previewArg = e.Args.FirstOrDefault(a => a.StartsWith("--render-preview=", StringComparison.Ordinal));
        if (previewArg?["--render-preview=".Length..] is { } previewPath)
        {
            var preview = new MainWindow(preview: true);
            var panel = (System.Windows.FrameworkElement)preview.Content;
            // The same pattern as the setup preview: layout at 1060×710 inside a 1120×770 bitmap
            // leaves 60 extra pixels on each far edge.
            panel.Measure(new System.Windows.Size(1060, 710));
            panel.Arrange(new System.Windows.Rect(0, 0, 1060, 710));
            panel.UpdateLayout();
            var bitmap = new RenderTargetBitmap(1120, 770, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(panel);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var output = File.Create(previewPath);
            encoder.Save(output);
            Shutdown();
            return;
        }

        var diagnosticArg = e.Args.FirstOrDefault(a => a.StartsWith("--diagnostics=", StringComparison.Ordinal));
        var diagnosticPath = diagnosticArg?["--diagnostics=".Length..];
        if (diagnosticPath is not null)
        {
            var diagnosticDisplay = new DisplayService();
            // Protects a known string so the report can record whether unprotecting it returns the
            // same text.
            var roundTrip = SettingsStore.ProtectToken("diagnostic-round-trip");
            File.WriteAllText(diagnosticPath, JsonSerializer.Serialize(new
            {
                driver = diagnosticDisplay.GetDriverStatus(),
                displays = diagnosticDisplay.GetDisplays(),
                virtualDisplay = diagnosticDisplay.GetLinkedVirtualDisplay(),
                tokenRoundTrip = SettingsStore.UnprotectToken(roundTrip) == "diagnostic-round-trip",
                ffmpeg = DependencyLocator.FindFfmpeg("")
            }, new JsonSerializerOptions { WriteIndented = true }));
            Shutdown();
            return;
        }

        // Opening the mutex with initial ownership sets createdNew to false when another process
        // in this session already holds the name.
        _instance = new Mutex(true, @"Local\ScreenShare.Windows.Client", out var createdNew);
        if (!createdNew)
        {
            System.Windows.MessageBox.Show("ScreenShare 已在运行，请打开任务栏通知区域的图标。", "ScreenShare");
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            System.Windows.MessageBox.Show(args.Exception.Message, "ScreenShare · 操作未完成",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the application running after the message is
            // dismissed.
            args.Handled = true;
        };

        var window = new MainWindow();
        MainWindow = window;
        // Each flag is true only when the exact argument is present, since Contains does no prefix
        // matching.
        window.InitializeStartup(
            e.Args.Contains("--background"),
            e.Args.Contains("--setup"));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The null check is needed because the diagnostic and preview paths shut down before the
        // mutex is created.
        _instance?.Dispose();
        base.OnExit(e);
    }
}
