/*
 * Runs the desktop side of screen casting. It lists the receivers that discovery reports, pairs
 * with them, and keeps one streaming session running for the target receiver, using a virtual
 * display as the capture source. A two-second timer and debounced display-change notifications
 * both call TickAsync. TickAsync reads a display snapshot, parks an idle virtual display in
 * duplicate layout, reacts to topology changes, and hands off to ReconcileAsync to start, keep or
 * restart the stream. User actions bump _connectionIntent and cancel linked tokens, so older async
 * work throws OperationCanceledException when it resumes. Display teardown is chained through
 * _displayCleanupTask, and most entry points wait until that chain has completed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScreenShare.Windows.Display;
using ScreenShare.Windows.Setup;
using ScreenShare.Windows.Transport;
using WinForms = System.Windows.Forms;

namespace ScreenShare.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Mutated in place and written back with SettingsStore.Save after each change; in preview mode
    /// it is a fresh default instance rather than the stored one.
    /// </summary>
    private readonly ClientSettings _settings;
    private readonly DiscoveryService _discovery = new();
    private readonly DisplayService _display = new();
    private readonly WinForms.NotifyIcon _tray;
    private readonly System.Drawing.Icon _trayIcon;
    /// <summary>
    /// Each tick calls TickAsync; the timer only starts in Start, so a window that never starts
    /// never polls.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Cancelled in Quit; stream and selection tokens are linked to it, so quitting cancels every
    /// pending operation at once.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// One-slot semaphore that lets only one resolution change touch the display at a time.
    /// </summary>
    private readonly SemaphoreSlim _videoFormatGate = new(1, 1);
    private IReadOnlyList<ReceiverInfo> _receivers = Array.Empty<ReceiverInfo>();
    /// <summary>
    /// These session fields are replaced together in ReconcileAsync and cleared together in
    /// StopStreamAsync, but only while the cancellation source is still the current one.
    /// </summary>
    private CancellationTokenSource? _streamCancellation;
    private Task? _streamTask;
    private System.Threading.Channels.Channel<StreamOptions>? _streamUpdates;
    /// <summary>
    /// _streamKey identifies the capture a running stream was built for and is null while it is
    /// still connecting; _preparedReceiver holds the receiver id whose virtual display has already
    /// been set up.
    /// </summary>
    private string? _streamKey, _preparedReceiver;
    /// <summary>
    /// ReconcileAsync does nothing before this time; default means there is no wait.
    /// </summary>
    private DateTimeOffset _retryAfter;
    /// <summary>
    /// With the next field, this holds back reconnecting to a receiver whose stream just ended
    /// until discovery reports it again after the recorded time.
    /// </summary>
    private string? _reconnectReceiverId;
    private DateTimeOffset _reconnectDiscoveryAfter;
    /// <summary>
    /// Set 450 ms after a topology change; until then TickAsync keeps the stream stopped.
    /// </summary>
    private DateTimeOffset _displaySettledAfter;
    /// <summary>
    /// Part of the stream key, so a capture built before a topology change or a session end no
    /// longer matches and is restarted.
    /// </summary>
    private int _displayGeneration;
    /// <summary>
    /// Counts display notifications so RefreshAfterDisplayNotificationAsync can tell whether
    /// another arrived during its delay.
    /// </summary>
    private int _displayNotificationVersion;
    private bool _displayRefreshScheduled;
    /// <summary>
    /// Chain of display cleanups that starts completed with true; its result is false when the last
    /// cleanup failed.
    /// </summary>
    private Task<bool> _displayCleanupTask = Task.FromResult(true);
    /// <summary>
    /// Null until the first snapshot, so the first observation is never counted as a change.
    /// </summary>
    private string? _topologyKey;
    private string _lastLog = "";
    /// <summary>
    /// Incremented by every connect, cancel and quit; captured copies are compared against it to
    /// drop work started for an older action.
    /// </summary>
    private int _connectionIntent;
    private string? _selectedReceiverId;
    /// <summary>
    /// Raised while code sets the list selection, so ReceiverList_SelectionChanged does not treat
    /// that as a click.
    /// </summary>
    private bool _updatingReceiverSelection;
    /// <summary>
    /// Non-null while ConnectReceiverAsync runs, and TickAsync skips every tick during that time.
    /// </summary>
    private CancellationTokenSource? _selectionCancellation;
    private DisplaySnapshot? _lastProjectionSnapshot;
    private ProjectionMode _lastKnownProjectionMode;
    /// <summary>
    /// Raised while this class switches projection itself, so UpdateDisplayLabels does not store
    /// transient modes as preferences and the mode buttons stay disabled.
    /// </summary>
    private bool _restoringProjection;
    private bool _applyingVideoFormat;
    /// <summary>
    /// TickAsync compares this before and after reading a snapshot and discards a snapshot taken
    /// while a format change ran.
    /// </summary>
    private int _videoFormatRevision;
    private bool _initialized, _started, _tickBusy, _paused, _quitting, _manualConnection, _setupOpen;
    /// <summary>
    /// Stays false until the first park, so the first idle tick parks even a display already in
    /// duplicate mode.
    /// </summary>
    private bool _idleBaselineReady;
    private string? _ffmpeg;
    private readonly bool _preview;

    /// <summary>
    /// An explicit selection wins; otherwise the stored default receiver is the target.
    /// </summary>
    private string? TargetReceiverId => _selectedReceiverId ?? _settings.DefaultReceiverId;

    /// <summary>
    /// One list item: the receiver plus the title and subtitle texts built for it in
    /// UpdateReceivers.
    /// </summary>
    private sealed record ReceiverRow(ReceiverInfo Receiver, string Title, string Subtitle);

    public MainWindow(bool preview = false)
    {
        _preview = preview;
        InitializeComponent();
        // Preview mode neither loads nor depends on stored settings.
        _settings = preview ? new ClientSettings() : SettingsStore.Load();
        // In preview, _ffmpeg holds display text rather than a path, and the connect paths return
        // early there.
        _ffmpeg = preview ? "随安装包配置 FFmpeg 编码器" : DependencyLocator.FindFfmpeg(_settings.FfmpegPath);
        ResolutionBox.ItemsSource = VideoFormats.Resolutions;
        // A stored index out of range is clamped to the list of resolutions, in the settings as
        // well, because the labels below index the list with it.
        _settings.ResolutionIndex = Math.Clamp(_settings.ResolutionIndex, 0, VideoFormats.Resolutions.Count - 1);
        ResolutionBox.SelectedIndex = _settings.ResolutionIndex;
        FrameRateBox.ItemsSource = VideoFormats.FrameRates;
        FrameRateBox.SelectedItem = _settings.FrameRate;
        AutoConnectBox.IsChecked = _settings.AutoConnect;
        StartupBox.IsChecked = _settings.StartWithWindows;
        // The icon is read at 32×32 and cloned so the copy outlives the stream and source icon
        // disposed here; Quit disposes the clone.
        using var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/ScreenShare.ico"))!.Stream;
        using var trayIconSource = new System.Drawing.Icon(iconStream, 32, 32);
        _trayIcon = (System.Drawing.Icon)trayIconSource.Clone();
        _tray = new WinForms.NotifyIcon { Text = "ScreenShare · 设备投屏", Icon = _trayIcon, Visible = !preview };
        var menu = new WinForms.ContextMenuStrip();
        // Tray menu callbacks are marshalled to the window dispatcher with Invoke, so they touch
        // UI state on its thread.
        menu.Items.Add("打开 ScreenShare", null, (_, _) => Dispatcher.Invoke(ShowClient));
        menu.Items.Add("取消投屏", null, (_, _) => Dispatcher.Invoke(Pause));
        menu.Items.Add("退出", null, (_, _) => Dispatcher.Invoke(Quit));
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => Dispatcher.Invoke(ShowClient);
        if (!preview)
        {
            // SystemEvents is static, so this handler keeps the window referenced until Quit
            // removes it; preview never subscribes.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        }
        // Receiver lists are posted to the dispatcher with BeginInvoke, so the list and fields are
        // updated on the UI thread.
        _discovery.ReceiversChanged += receivers => Dispatcher.BeginInvoke(() => UpdateReceivers(receivers));
        _timer.Tick += async (_, _) => await TickAsync();
        Closing += OnClosing;
        // Set only after the combo boxes are filled, so SelectionChanged events raised by that
        // filling are ignored by the handlers.
        _initialized = true;
        UpdateSettingsLabels();
        RefreshProjectionUi();
        if (preview)
        {
            DriverLabel.Text = "安装 IddSampleDriver 后可自动启用虚拟屏幕。";
            ConnectionMessage.Text = "点击设备即可投屏或切换。";
        }
    }

    /// <summary>
    /// Starts discovery and polling without showing the window or running setup.
    /// </summary>
    public void InitializeBackground() => Start();

    /// <summary>
    /// Setup runs when forced or when the stored setup version is below 3. The window is hidden
    /// only for a background start with setup already complete and not forced. If setup throws, the
    /// window is shown with the error and Start still runs, because Start ignores repeated calls.
    /// </summary>
    public async void InitializeStartup(bool background, bool forceSetup)
    {
        try
        {
            if (forceSetup || _settings.SetupVersion < 3)
            {
                ShowClient();
                await ShowSetupAsync();
            }
            Start();
            if (background && _settings.SetupVersion >= 3
                && !forceSetup)
            {
                Hide();
            }
            else
            {
                ShowClient();
            }
        }
        catch (Exception ex)
        {
            ShowClient();
            SetStatus("首次配置未完成", ex.Message);
            Log(ex.Message);
            Start();
        }
    }

    /// <summary>
    /// _setupOpen blocks re-entry and makes TickAsync and ReconcileAsync skip while the dialog is
    /// open. The display session is ended before the dialog opens, and the FFmpeg path is looked up
    /// again afterwards whether or not setup completed. Only a completed setup saves startup
    /// registration and version 3, and it clears the retry wait.
    /// </summary>
    private async Task ShowSetupAsync()
    {
        if (_setupOpen) return;
        _setupOpen = true;
        try
        {
            await EndDisplaySessionAsync(false);
            var setup = new SetupWindow { Owner = this };
            setup.ShowDialog();
            _ffmpeg = DependencyLocator.FindFfmpeg(_settings.FfmpegPath); // 可能刚安装
            if (setup.Completed)
            {
                SettingsStore.SetStartup(setup.StartWithWindowsRequested);
                _settings.StartWithWindows = setup.StartWithWindowsRequested;
                _settings.SetupVersion = 3;
                StartupBox.IsChecked = _settings.StartWithWindows;
                SettingsStore.Save(_settings);
                _retryAfter = default;
            }
            UpdateSettingsLabels();
        }
        finally
        {
            _setupOpen = false;
        }
    }

    /// <summary>
    /// Runs once; the first TickAsync is started immediately instead of waiting two seconds. If
    /// discovery fails to start, the timer is not started either, and _started stays true, so Start
    /// does not try again.
    /// </summary>
    private void Start()
    {
        if (_started) return;
        _started = true;
        try
        {
            _discovery.Start();
            _timer.Start();
            _ = TickAsync();
        }
        catch (Exception ex)
        {
            SetStatus("发现服务未启动", ex.Message);
            Log(ex.Message);
        }
    }

    private void ShowClient()
    {
        Show();
        // Restores a minimized window before activating it, so a tray double-click brings it back
        // to normal size.
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Ignored once quitting. Rows put the default receiver first, because OrderByDescending on a
    /// bool puts true first, then sort by name and finally by id in ordinal order for a fixed
    /// tie-break. For example, a default receiver named "z" is listed above a non-default one named
    /// "b". The previous selection is restored by id under the suppression flag, so rebuilding the
    /// list never starts a connection.
    /// </summary>
    private void UpdateReceivers(IReadOnlyList<ReceiverInfo> receivers)
    {
        if (_quitting) return;
        _receivers = receivers;
        var rows = receivers
            .OrderByDescending(r => r.Id == _settings.DefaultReceiverId)
            .ThenBy(r => r.Name)
            .ThenBy(r => r.Id, StringComparer.Ordinal)
            .Select(r =>
            {
                // Default, paired and busy markers are computed per row from the current settings,
                // so a row only updates when UpdateReceivers runs again.
                var def = r.Id == _settings.DefaultReceiverId ? "  ·  默认" : "";
                var paired = _settings.Paired.ContainsKey(r.Id) ? "已配对" : "未配对";
                var busy = r.Busy ? "   ·   接收中" : "";
                return new ReceiverRow(r, r.Name + def, $"{r.Address}   ·   {paired}{busy}");
            })
            .ToList();
        _updatingReceiverSelection = true;
        try
        {
            ReceiverList.ItemsSource = rows;
            ReceiverList.SelectedItem = rows.FirstOrDefault(r => r.Receiver.Id == _selectedReceiverId);
        }
        finally
        {
            _updatingReceiverSelection = false;
        }
        UpdateDeviceActions();
        UpdateSettingsLabels();
    }

    /// <summary>
    /// Null clears the selection. An id missing from the current rows also leaves nothing selected
    /// in the list, but _selectedReceiverId still keeps that id as the target.
    /// </summary>
    private void SelectReceiver(string? id)
    {
        _selectedReceiverId = id;
        _updatingReceiverSelection = true;
        try
        {
            ReceiverList.SelectedItem = ReceiverList.Items.OfType<ReceiverRow>()
                .FirstOrDefault(r => r.Receiver.Id == id);
        }
        finally
        {
            _updatingReceiverSelection = false;
        }
        UpdateDeviceActions();
    }

    /// <summary>
    /// Set-default is offered only for a paired receiver that is not already default. Stop depends
    /// on the target id rather than on the list selection.
    /// </summary>
    private void UpdateDeviceActions()
    {
        var selected = (ReceiverList.SelectedItem as ReceiverRow)?.Receiver;
        var paired = selected is not null && _settings.Paired.ContainsKey(selected.Id);
        DefaultButton.IsEnabled = paired && selected!.Id != _settings.DefaultReceiverId;
        ForgetButton.IsEnabled = paired;
        StopButton.IsEnabled = _selectedReceiverId is not null;
    }

    /// <summary>
    /// The default receiver's live discovered name is preferred over the name stored at pairing.
    /// The recommended bitrate comes in kbps and is shown in Mbps with at most one decimal: 12500
    /// shows as 12.5 and 8000 as 8.
    /// </summary>
    private void UpdateSettingsLabels()
    {
        DefaultLabel.Text = _settings.DefaultReceiverId is { } id && _settings.Paired.TryGetValue(id, out var p)
            ? "默认投屏到 " + (_receivers.FirstOrDefault(r => r.Id == id)?.Name ?? p.Name) + " · 可随时更换"
            : "点击设备配对后，即可开始投屏。";
        var resolution = VideoFormats.Resolutions[_settings.ResolutionIndex];
        var bitrate = VideoFormats.RecommendBitrateKbps(
            resolution.Width, resolution.Height, _settings.FrameRate);
        VideoBitrateLabel.Text = $"自动视频码率 · {bitrate / 1000.0:0.#} Mbps";
    }

    /// <summary>
    /// Returns once dispatcher shutdown has started. Otherwise the notification is posted at Send
    /// priority, bumps the version and starts the debounce loop only when none is already running.
    /// </summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        if (Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Send, () =>
            {
                if (_quitting) return;
                _displayNotificationVersion++;
                if (!_displayRefreshScheduled) RefreshAfterDisplayNotificationAsync();
            });
    }

    /// <summary>
    /// Each loop waits 300 ms and repeats if another notification arrived meanwhile, so one tick
    /// follows a 300 ms quiet period. For example, notifications at 0, 100 and 200 ms lead to a
    /// tick about 500 ms in. Cancellation is swallowed only when it comes from quitting.
    /// </summary>
    private async Task RefreshAfterDisplayNotificationAsync()
    {
        _displayRefreshScheduled = true;
        try
        {
            int version;
            do
            {
                version = _displayNotificationVersion;
                await Task.Delay(300, _lifetime.Token);
            } while (version != _displayNotificationVersion);
            await TickAsync();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            _displayRefreshScheduled = false;
        }
    }

    /// <summary>
    /// Inspect runs on the thread pool so the UI thread is not blocked; the lifetime token only
    /// stops it from starting after quit.
    /// </summary>
    private Task<DisplaySnapshot> ReadDisplaySnapshotAsync()
        => Task.Run(_display.Inspect, _lifetime.Token);

    /// <summary>
    /// Returns true only when a previously known topology key differs. On a change it starts a new
    /// display generation, opens a 450 ms settle window, clears the retry wait and cancels the
    /// stream so TickAsync can rebuild it. The prepared receiver is cleared only when a virtual
    /// display is still linked.
    /// </summary>
    private bool ObserveTopology(DisplaySnapshot snapshot)
    {
        var changed = _topologyKey is not null
            && _topologyKey != snapshot.TopologyKey;
        _topologyKey = snapshot.TopologyKey;
        UpdateDisplayLabels(snapshot);
        if (!changed) return false;

        _displayGeneration++;
        if (snapshot.LinkedVirtualDisplay is not null)
        {
            _preparedReceiver = null;
        }
        _displaySettledAfter = DateTimeOffset.UtcNow.AddMilliseconds(450);
        _retryAfter = default;
        _streamCancellation?.Cancel();
        Log("检测到实际显示配置变化，停止旧采集并重新获取显示源。");
        if (!_paused)
        {
            SetStatus("正在更新显示配置", "显示模式已变化，正在重新获取投屏画面。");
        }
        return true;
    }

    private void UpdateDisplayLabels(DisplaySnapshot snapshot)
    {
        DriverLabel.Text = snapshot.DriverStatus;
        var linked = snapshot.LinkedVirtualDisplay;
        DisplayLabel.Text = linked is null
            ? "虚拟屏幕当前未启用"
            : $"ScreenShare 虚拟显示器 · {linked.Width} × {linked.Height} · ({linked.X}, {linked.Y})";

        // True when the previous snapshot had no virtual display and this one has one.
        var enabledWhileClosed = _lastProjectionSnapshot is
        {
            LinkedVirtualDisplay: null
        } && snapshot.LinkedVirtualDisplay is not null;
        _lastProjectionSnapshot = snapshot;
        // Only Duplicate and Extend update the stored state; any other mode leaves it unchanged.
        if (snapshot.Mode is ProjectionMode.Duplicate or ProjectionMode.Extend)
        {
            var changed = _lastKnownProjectionMode != ProjectionMode.Unknown
                && _lastKnownProjectionMode != snapshot.Mode;
            _lastKnownProjectionMode = snapshot.Mode;
            // Seeing Extend while parked, outside this class's own switching, ends parking;
            // SetProjectionParked can throw here if saving fails.
            if (!_restoringProjection && _settings.ProjectionParked &&
                snapshot.Mode == ProjectionMode.Extend)
            {
                SetProjectionParked(false);
            }
            // A mode is recorded when no preference exists, when it differs from an earlier known
            // mode, or when the virtual display has just appeared, but never while parked or while
            // this class is switching modes.
            if (!_restoringProjection && !_settings.ProjectionParked &&
                (!_settings.ProjectionMode.HasValue || changed || enabledWhileClosed))
            {
                RememberProjectionMode(snapshot.Mode);
            }
        }
        RefreshProjectionUi();
    }

    /// <summary>
    /// Unlike RememberProjectionMode, a failed save restores the previous flag and rethrows to the
    /// caller.
    /// </summary>
    private void SetProjectionParked(bool parked)
    {
        var previous = _settings.ProjectionParked;
        _settings.ProjectionParked = parked;
        try
        {
            if (!_preview) SettingsStore.Save(_settings);
        }
        catch
        {
            _settings.ProjectionParked = previous;
            throw;
        }
    }

    /// <summary>
    /// Records a read mode as the user's preference. The two enums are numbered differently, so
    /// the mode is mapped by name; Unknown is ignored. A failed save puts the previous preference
    /// back without throwing, so callers see the preference still missing.
    /// </summary>
    private void RememberProjectionMode(ProjectionMode mode)
    {
        ProjectionPreference preference;
        switch (mode)
        {
            case ProjectionMode.Extend: preference = ProjectionPreference.Extend; break;
            case ProjectionMode.Duplicate: preference = ProjectionPreference.Duplicate; break;
            default: return;
        }
        var previous = _settings.ProjectionMode;
        _settings.ProjectionMode = preference;
        try
        {
            if (!_preview) SettingsStore.Save(_settings);
        }
        catch (Exception ex)
        {
            _settings.ProjectionMode = previous;
            Log("无法保存显示模式偏好：" + ex.Message);
        }
    }

    /// <summary>
    /// Without a virtual display, or while parked, the buttons show the saved preference, with
    /// Extend when none is saved or Extend is saved; otherwise they show the actual mode. The
    /// null-conditional test also covers a missing snapshot before snapshot.Mode is read. The
    /// buttons are disabled during mode switching, quitting and pending cleanup.
    /// </summary>
    private void RefreshProjectionUi()
    {
        var snapshot = _lastProjectionSnapshot;
        var visualMode = snapshot?.LinkedVirtualDisplay is null || _settings.ProjectionParked
            ? _settings.ProjectionMode == ProjectionPreference.Duplicate
                ? ProjectionMode.Duplicate
                : ProjectionMode.Extend
            : snapshot.Mode;
        DuplicateModeButton.IsChecked = visualMode == ProjectionMode.Duplicate;
        ExtendModeButton.IsChecked = visualMode == ProjectionMode.Extend;
        var controlsEnabled = !_restoringProjection && !_quitting
            && _displayCleanupTask.IsCompleted;
        DuplicateModeButton.IsEnabled = controlsEnabled;
        ExtendModeButton.IsEnabled = controlsEnabled;
    }

    /// <summary>
    /// Any change to receiver endpoint, source geometry, encoder path or generation gives a
    /// different key, and ReconcileAsync then restarts the stream. For example, a generation moving
    /// from 4 to 5 after a topology change makes an otherwise identical key differ.
    /// </summary>
    private static string BuildStreamKey(ReceiverInfo receiver, DisplayInfo source,
        string ffmpeg, int generation)
        => $"{receiver.Id}/{receiver.Address}/{receiver.Port}/{source.DeviceName}/{source.X}/{source.Y}/{source.Width}/{source.Height}/{ffmpeg}/{generation}";

    /// <summary>
    /// Holds the gate, and the flag and revision bump make TickAsync skip or discard its work
    /// meanwhile. A receiver argument means the call serves a running stream, so a pause or target
    /// change before or after the display work cancels it. Resolution failures of the two caught
    /// types only show an orange hint; the snapshot is still read. The topology key is updated so
    /// the change is not seen as external, and for a stream the key is rebuilt so ReconcileAsync
    /// keeps that stream.
    /// </summary>
    private async Task<DisplaySnapshot> ApplyVideoResolutionAsync(StreamOptions options,
        CancellationToken ct, ReceiverInfo? receiver = null)
    {
        await _videoFormatGate.WaitAsync(ct);
        _applyingVideoFormat = true;
        _videoFormatRevision++;
        try
        {
            ct.ThrowIfCancellationRequested();
            if (receiver is not null && (_paused || TargetReceiverId != receiver.Id))
            {
                throw new OperationCanceledException(ct);
            }
            try
            {
                await Task.Run(
                    () => _display.ApplyExtendedResolutionAsync(
                        options.Width, options.Height, ct), ct);
                VideoFormatHint.Text = "扩展模式同步调整虚拟桌面；复制模式只调整传输画面。2K / 4K 需要设备支持相应的 H.264 解码。";
                VideoFormatHint.Foreground = (Brush)FindResource("MutedBrush");
            }
            catch (Exception ex) when (ex is InvalidOperationException
                or System.ComponentModel.Win32Exception)
            {
                VideoFormatHint.Text = $"无法应用 {options.Width} × {options.Height}，请降低分辨率后重试。";
                VideoFormatHint.Foreground = Brushes.Orange;
                Log(ex.Message);
            }

            ct.ThrowIfCancellationRequested();
            var snapshot = await ReadDisplaySnapshotAsync();
            ct.ThrowIfCancellationRequested();
            if (receiver is not null && (_paused || TargetReceiverId != receiver.Id))
            {
                throw new OperationCanceledException(ct);
            }
            _topologyKey = snapshot.TopologyKey;
            UpdateDisplayLabels(snapshot);
            if (receiver is not null && snapshot.LinkedVirtualDisplay is { } linked)
            {
                _streamKey = BuildStreamKey(receiver, linked, options.FfmpegPath,
                    _displayGeneration);
            }
            return snapshot;
        }
        finally
        {
            _applyingVideoFormat = false;
            _videoFormatGate.Release();
        }
    }

    /// <summary>
    /// Serves the streamer's format-update callback on the dispatcher and turns the refreshed
    /// virtual display into a capture region, marked as duplicate when the mode is Duplicate. It
    /// throws when the virtual display has disappeared.
    /// </summary>
    private async Task<CaptureRegion> PrepareVideoCaptureAsync(
        ReceiverInfo receiver, StreamOptions options, CancellationToken ct)
    {
        var refreshed = await ApplyVideoResolutionAsync(options, ct, receiver);
        var linked = refreshed.LinkedVirtualDisplay
            ?? throw new InvalidOperationException("虚拟屏幕已关闭，无法继续采集。");
        return new CaptureRegion(
            linked.X, linked.Y, linked.Width, linked.Height, linked.DeviceName,
            refreshed.Mode == ProjectionMode.Duplicate);
    }

    /// <summary>
    /// Skips when another tick, setup, a selection, a format change or a pending cleanup is in
    /// progress, and also while a stream is still connecting with no key yet.
    /// </summary>
    private async Task TickAsync()
    {
        if (_tickBusy || _quitting || _setupOpen || _selectionCancellation is not null
            || _applyingVideoFormat || !_displayCleanupTask.IsCompleted) return;
        if (_streamTask is { IsCompleted: false } && _streamKey is null) return; // 正在连接
        _tickBusy = true;
        try
        {
            // The revision is captured before the await; if a format change ran during the
            // snapshot read, the snapshot may be stale and the tick ends.
            var formatRevision = _videoFormatRevision;
            var snapshot = await ReadDisplaySnapshotAsync();
            if (_quitting || _setupOpen || _applyingVideoFormat
                || !_displayCleanupTask.IsCompleted || formatRevision != _videoFormatRevision)
            {
                return;
            }
            // With no stream and nothing prepared, a linked virtual display is parked when it is
            // in Extend, or once on the first idle tick whatever its mode.
            if (_streamTask is null && _preparedReceiver is null
                && snapshot.LinkedVirtualDisplay is not null)
            {
                var restoredExtend = snapshot.Mode == ProjectionMode.Extend;
                if (restoredExtend || !_idleBaselineReady)
                {
                    snapshot = await ParkDisplayAsync(snapshot, _lifetime.Token);
                }
            }
            // A topology change or an unfinished settle window stops the stream and ends this
            // tick; a later tick rebuilds it.
            if (ObserveTopology(snapshot) || DateTimeOffset.UtcNow < _displaySettledAfter)
            {
                await StopStreamAsync();
                return;
            }
            var linked = snapshot.LinkedVirtualDisplay;

            var receiver = _receivers.FirstOrDefault(r => r.Id == TargetReceiverId);
            // The target is offline or there is no target: any active session is ended and the
            // status explains which case applies.
            if (receiver is null)
            {
                var wasActive = _preparedReceiver is not null
                    || _streamCancellation is not null || _streamTask is not null;
                _preparedReceiver = null;
                if (wasActive) await EndDisplaySessionAsync(false);
                if (!_paused)
                    SetStatus("等待设备上线", TargetReceiverId is null
                        ? "点击设备即可配对并投屏；可单独将设备设为默认。"
                        : "请在投屏设备上打开 ScreenShare；上线后会重新连接。");
                return;
            }
            // A paused client, or one that is neither auto-connecting nor manually connected,
            // keeps its state but starts nothing.
            if (_paused || (!_settings.AutoConnect && !_manualConnection)) return;
            await ReconcileAsync(receiver, linked);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SetStatus("等待处理", ex.Message);
            Log(ex.Message);
            // A failure sets a 10-second retry wait. The display session is ended only when no
            // stream is still running, so a live stream is not torn down by a tick error.
            _retryAfter = DateTimeOffset.UtcNow.AddSeconds(10);
            if (_streamTask is null || _streamTask.IsCompleted)
                await EndDisplaySessionAsync(false);
        }
        finally
        {
            _tickBusy = false;
        }
    }

    /// <summary>
    /// Starts, keeps or restarts the stream for a paired target receiver. The generation is read
    /// before any await so the key comparison uses the layout this call started from.
    /// </summary>
    private async Task ReconcileAsync(ReceiverInfo receiver, DisplayInfo? linked)
    {
        if (_paused || _quitting || _setupOpen || _applyingVideoFormat
            || TargetReceiverId != receiver.Id) return;
        var generationAtStart = _displayGeneration;
        if (!_settings.Paired.TryGetValue(receiver.Id, out var pair)) return;
        if (DateTimeOffset.UtcNow < _retryAfter) return;
        if (!HasFreshReconnectDiscovery(receiver))
        {
            // 接收端已经关闭旧会话，但仍在等待下一次 discovery 心跳。不要用旧的
            // LastSeen 立刻把同一 TCP 会话重新连接到必然过期的采集映射上。
            return;
        }
        SelectReceiver(receiver.Id);
        if (string.IsNullOrEmpty(_ffmpeg) || !File.Exists(_ffmpeg))
        {
            SetStatus("视频编码器不可用", "请重新安装完整的 ScreenShare 客户端以修复内置视频编码器。");
            return;
        }
        // The display prepared for this receiver has gone away, so the stream is stopped rather
        // than restarted.
        if (_preparedReceiver == receiver.Id && linked is null)
        {
            await StopStreamAsync();
            SetStatus("投影屏幕已关闭", "点击设备可重新启用。");
            return;
        }
        // A running stream is kept while it is still connecting (no key) or when its key matches
        // the current receiver, display, encoder and generation.
        if (_streamTask is { IsCompleted: false }
            && (_streamKey is null || (linked is not null
                && _streamKey == BuildStreamKey(receiver, linked, _ffmpeg, generationAtStart)))) return;

        await StopStreamAsync();
        // StopStreamAsync awaited the old task, so state is checked again before a new session is
        // created.
        if (_paused || _quitting || _setupOpen || TargetReceiverId != receiver.Id) return;
        var options = VideoFormats.CreateOptions(_ffmpeg, _settings.ResolutionIndex, _settings.FrameRate);
        var intent = _connectionIntent;
        _streamCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Capacity 1 with DropOldest keeps only the newest pending format. For example, switching
        // to 720p and then 1080p before the streamer reads leaves only 1080p queued.
        var updates = System.Threading.Channels.Channel.CreateBounded<StreamOptions>(
            new System.Threading.Channels.BoundedChannelOptions(1)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest
            });
        _streamUpdates = updates;
        _streamKey = null;
        var ct = _streamCancellation.Token;
        var token = SettingsStore.UnprotectToken(pair.ProtectedToken);
        SetStatus("正在连接 " + receiver.Name, "正在连接设备并启动视频编码。");
        // This source is kept so HandleStreamEndedAsync can tell whether it still belongs to the
        // current session.
        var sessionCancellation = _streamCancellation;
        _streamTask = Task.Run(async () =>
        {
            try
            {
                var ffmpeg = new FfmpegStreamer();
                // Status messages are posted with BeginInvoke and dropped once cancelled. The
                // format and capture callbacks run on the dispatcher and are unwrapped, so the
                // streamer awaits the real async result.
                await ffmpeg.RunAsync(receiver, _settings.ClientId, token,
                    null, options,
                    message => _ = Dispatcher.BeginInvoke(() =>
                    {
                        if (ct.IsCancellationRequested) return;
                        SetStatus("投屏到 " + receiver.Name, message);
                        Log(message);
                    }), ct, updates.Reader,
                    (format, updateToken) => Dispatcher.InvokeAsync(() =>
                        PrepareVideoCaptureAsync(receiver, format, updateToken)).Task.Unwrap(),
                    readyToken => Dispatcher.InvokeAsync(() =>
                        BeginCaptureAsync(receiver, intent, options, readyToken)).Task.Unwrap());
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (ct.IsCancellationRequested) return;
                    // A revoked pairing pauses the client, clears the target and the retry wait,
                    // and the user must pair again by clicking.
                    if (ex is PairingRequiredException)
                    {
                        // 只移除正在投屏的这条配对记录；稍后重新发现的其他设备
                        // 不应被当前连接的异常窗口关闭竞态误删。
                        if (_settings.Paired.TryGetValue(receiver.Id, out var paired)
                            && paired.ProtectedToken == pair.ProtectedToken)
                        {
                            _settings.Paired.Remove(receiver.Id);
                            SettingsStore.Save(_settings);
                            UpdateSettingsLabels(); UpdateReceivers(_receivers);
                        }
                        _manualConnection = false; _paused = true;
                        SelectReceiver(null);
                        _retryAfter = default;
                        SetStatus("需要重新配对", "设备已撤销原配对。请选择设备，输入当前显示的配对码。");
                    }
                    else
                    {
                        SetStatus("连接中断，稍后重试", ex.Message);
                        Log(ex.Message);
                        // Any other failure waits 8 seconds before ReconcileAsync may try again.
                        _retryAfter = DateTimeOffset.UtcNow.AddSeconds(8);
                    }
                });
            }
            finally
            {
                // A stream that ended without cancellation ended on its own, so session cleanup
                // and the reconnect gate are scheduled.
                if (!ct.IsCancellationRequested)
                    _ = Dispatcher.BeginInvoke(() =>
                        HandleStreamEndedAsync(sessionCancellation, receiver.Id));
            }
        }, ct);
    }

    /// <summary>
    /// Called by the streamer once the connection is ready. A stale intent, pause or target change
    /// cancels it. A display already prepared for this receiver is only re-read, and otherwise it
    /// is prepared. The topology key and stream key are then set so the next tick sees this layout
    /// as current and keeps the stream.
    /// </summary>
    private async Task<CaptureRegion> BeginCaptureAsync(ReceiverInfo receiver, int intent,
        StreamOptions options, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (_paused || _quitting || TargetReceiverId != receiver.Id || intent != _connectionIntent)
        {
            throw new OperationCanceledException(ct);
        }
        var reusablePreparation = _preparedReceiver == receiver.Id;
        var snapshot = reusablePreparation
            ? await ReadDisplaySnapshotAsync()
            : await PrepareReceiverDisplayAsync(receiver, intent, ct);
        ct.ThrowIfCancellationRequested();
        var linked = snapshot.LinkedVirtualDisplay
            ?? throw new InvalidOperationException("虚拟屏幕未启用。");
        _preparedReceiver = receiver.Id;
        _topologyKey = snapshot.TopologyKey;
        UpdateDisplayLabels(snapshot);
        _streamKey = BuildStreamKey(receiver, linked, options.FfmpegPath, _displayGeneration);
        return new CaptureRegion(
            linked.X, linked.Y, linked.Width, linked.Height, linked.DeviceName,
            snapshot.Mode == ProjectionMode.Duplicate);
    }

    /// <summary>
    /// Throws cancellation when the token fired or a newer user action, pause, quit or target
    /// change has made this preparation obsolete.
    /// </summary>
    private void RequireCurrentPrepareIntent(ReceiverInfo receiver, int intent, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (_paused || _quitting || intent != _connectionIntent || TargetReceiverId != receiver.Id)
        {
            throw new OperationCanceledException(ct);
        }
    }

    /// <summary>
    /// Waits for earlier cleanup, then holds _restoringProjection so intermediate modes are not
    /// recorded. It parks first, which saves a preference if none exists, then re-reads that
    /// preference, enables the virtual display, corrects the mode if the driver left it in the
    /// other one and applies the resolution. The intent is checked after each display step, and
    /// finally parking is cleared and the resulting mode stored.
    /// </summary>
    private async Task<DisplaySnapshot> PrepareReceiverDisplayAsync(
        ReceiverInfo receiver, int intent, CancellationToken ct)
    {
        await WaitForDisplayCleanupAsync(ct);
        ct.ThrowIfCancellationRequested();
        var preferred = _settings.ProjectionMode;
        _restoringProjection = true;
            RefreshProjectionUi();
        try
        {
            var current = await ReadDisplaySnapshotAsync();
            await ParkDisplayAsync(current, ct);
            preferred = _settings.ProjectionMode;
            await Task.Run(() => _display.EnsureVirtualDisplayAsync(
                ct, preferred == ProjectionPreference.Extend), ct);
            RequireCurrentPrepareIntent(receiver, intent, ct);
            var prepared = await Task.Run(_display.Inspect, ct);
            RequireCurrentPrepareIntent(receiver, intent, ct);
            if (preferred == ProjectionPreference.Duplicate && prepared.Mode != ProjectionMode.Duplicate)
            {
                await Task.Run(() => _display.DuplicateAsync(ct, false), ct);
            }
            else if (preferred == ProjectionPreference.Extend && prepared.Mode != ProjectionMode.Extend)
            {
                await Task.Run(() => _display.EnsureVirtualDisplayAsync(ct, true), ct);
            }
            RequireCurrentPrepareIntent(receiver, intent, ct);
            var streamOptions = VideoFormats.CreateOptions(_ffmpeg,
                _settings.ResolutionIndex, _settings.FrameRate);
            var refreshed = await ApplyVideoResolutionAsync(streamOptions, ct);
            RequireCurrentPrepareIntent(receiver, intent, ct);
            if (_settings.ProjectionParked) SetProjectionParked(false);
            RememberProjectionMode(refreshed.Mode);
            return refreshed;
        }
        finally
        {
            _restoringProjection = false;
            RefreshProjectionUi();
        }
    }

    /// <summary>
    /// A preference is saved before the layout changes, with anything but Duplicate counted as
    /// Extend. If that save failed, and RememberProjectionMode restored the empty value, an
    /// IOException stops parking so nothing is lost to restore later. The previous parked flag is
    /// put back on failure, and the previous _restoringProjection is put back afterwards so nested
    /// callers keep theirs.
    /// </summary>
    private async Task<DisplaySnapshot> ParkDisplayAsync(
        DisplaySnapshot snapshot, CancellationToken ct)
    {
        var wasRestoring = _restoringProjection;
        _restoringProjection = true;
        var wasParked = _settings.ProjectionParked;
        try
        {
            if (!_settings.ProjectionMode.HasValue)
                RememberProjectionMode(snapshot.Mode == ProjectionMode.Duplicate
                    ? ProjectionMode.Duplicate : ProjectionMode.Extend);
            if (!_settings.ProjectionMode.HasValue)
                throw new IOException("无法保存原来的显示模式，请重试。");
            SetProjectionParked(true);
            await _display.DuplicateAsync(ct, true);
            _idleBaselineReady = true;
            var stable = await Task.Run(_display.Inspect);
            _topologyKey = stable.TopologyKey;
            UpdateDisplayLabels(stable);
            Log("已保存复制启动布局，连接后按原偏好恢复显示模式。");
            return stable;
        }
        catch
        {
            SetProjectionParked(wasParked);
            throw;
        }
        finally
        {
            _restoringProjection = wasRestoring;
            RefreshProjectionUi();
        }
    }

    /// <summary>
    /// Only the receiver whose stream ended is gated; it passes once discovery saw it after the
    /// recorded time. For example, with the gate at T+8 s, a LastSeen of T+5 s is rejected and one
    /// of T+9 s passes.
    /// </summary>
    private bool HasFreshReconnectDiscovery(ReceiverInfo receiver)
        => receiver.Id != _reconnectReceiverId || receiver.LastSeen > _reconnectDiscoveryAfter;

    /// <summary>
    /// Ignored when quitting, when this session was cancelled, or when a newer session has replaced
    /// it. Otherwise both the retry wait and the discovery gate are set 8 seconds ahead before
    /// cleanup.
    /// </summary>
    private async Task HandleStreamEndedAsync(CancellationTokenSource sessionCancellation, string receiverId)
    {
        if (_quitting || sessionCancellation.IsCancellationRequested
            || !ReferenceEquals(_streamCancellation, sessionCancellation))
        {
            return;
        }
        _retryAfter = DateTimeOffset.UtcNow.AddSeconds(8);
        _reconnectReceiverId = receiverId;
        _reconnectDiscoveryAfter = _retryAfter;
        await EndDisplaySessionAsync(false);
        RefreshProjectionUi();
    }

    private async Task WaitForDisplayCleanupAsync(CancellationToken ct)
        => await _displayCleanupTask.WaitAsync(ct);

    /// <summary>
    /// The synchronous part takes effect at once: it bumps the revision and generation, drops the
    /// preparation and cancels the stream. The display work is chained after the previous cleanup,
    /// and quitting always forces the final-release path.
    /// </summary>
    private Task<bool> EndDisplaySessionAsync(bool parkExtension = false)
    {
        _videoFormatRevision++;
        _displayGeneration++;
        _preparedReceiver = null;
        _streamCancellation?.Cancel();
        var previous = _displayCleanupTask;
        var finalRelease = parkExtension || _quitting;
        return _displayCleanupTask = FinishDisplaySessionAsync(previous, finalRelease);
    }

    /// <summary>
    /// Awaiting the previous cleanup keeps display changes in order. On the release path, a linked
    /// display in Extend, or one already parked, is parked in duplicate layout. Otherwise the
    /// virtual output is disabled unless it is already parked in Duplicate. The snapshot is read
    /// again so the new topology is not taken as an external change. Preview skips all display
    /// work.
    /// </summary>
    private async Task<bool> FinishDisplaySessionAsync(Task previous, bool parkExtension)
    {
        try
        {
            await previous;
            await StopStreamAsync();
            if (!_preview)
            {
                var snapshot = await Task.Run(_display.Inspect);
                var wasRestoring = _restoringProjection;
                _restoringProjection = true;
                try
                {
                    if (parkExtension && snapshot.LinkedVirtualDisplay is not null
                        && (snapshot.Mode == ProjectionMode.Extend || _settings.ProjectionParked))
                    {
                        snapshot = await ParkDisplayAsync(snapshot, CancellationToken.None);
                        Log("投屏已结束，已保存复制启动布局；下次连接恢复原显示模式。");
                    }
                    else if (!_settings.ProjectionParked || snapshot.Mode != ProjectionMode.Duplicate)
                    {
                        await _display.DisableVirtualDisplayAsync(
                            default, _quitting);
                        Log("投屏已结束，已关闭本次使用的虚拟输出。");
                    }
                    snapshot = await Task.Run(_display.Inspect);
                    _topologyKey = snapshot.TopologyKey;
                    UpdateDisplayLabels(snapshot);
                }
                finally
                {
                    _restoringProjection = wasRestoring;
                    RefreshProjectionUi();
                }
            }
            _preparedReceiver = null;
            return true;
        }
        catch (Exception ex)
        {
            // 显示还原不属于解码进程生命期。Fire-and-forget 中的异常若会话
            // 已被替换，会变成未观察到的 Task 异常。
            Log("投屏结束后的显示配置未完成：" + ex.Message);
            if (!_quitting) SetStatus("投屏已结束，显示模式未调整", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Completing the update channel ends the streamer's reader and cancellation stops the run.
    /// Non-cancellation errors are only logged. Fields are cleared and the source disposed only if
    /// no newer session replaced them during the await.
    /// </summary>
    private async Task StopStreamAsync()
    {
        var task = _streamTask;
        var cancellation = _streamCancellation;
        _streamUpdates?.Writer.TryComplete();
        cancellation?.Cancel();
        if (task is not null)
        {
            try { await task; }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log(ex.Message); }
        }
        if (ReferenceEquals(cancellation, _streamCancellation))
        {
            _streamCancellation = null;
            _streamTask = null;
            _streamKey = null;
            _streamUpdates = null;
            cancellation?.Dispose();
        }
    }

    private void SetStatus(string title, string detail)
    {
        ConnectionMessage.Text = title + " · " + detail;
        var tip = "ScreenShare · " + title;
        // The tray tooltip is cut to at most 63 characters; for example, an 80-character tip keeps
        // its first 63.
        _tray.Text = tip[..Math.Min(63, tip.Length)];
    }

    /// <summary>
    /// Only a message identical to the one just logged is skipped. Past 2 MiB the file is moved to
    /// .old, replacing any earlier one; for example, a 2,097,153-byte log is rotated before the
    /// next line is written.
    /// </summary>
    private void Log(string message)
    {
        if (_lastLog == message) return;
        _lastLog = message;
        try
        {
            Directory.CreateDirectory(SettingsStore.Folder);
            var path = Path.Combine(SettingsStore.Folder, "client.log");
            if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024)
                File.Move(path, path + ".old", true);
            File.AppendAllText(path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {message}{Environment.NewLine}");
        }
        catch (IOException)
        {
            // 日志不影响投屏；磁盘空间不足时放弃本条记录。
        }
        catch (UnauthorizedAccessException)
        {
            // 日志目录是用户数据目录。此处禁止吞掉非 I/O 编程错误，
            // 避免 NRE / OperationCanceled 被误认为磁盘问题。
        }
    }

    /// <summary>
    /// Programmatic selections and calls before construction finishes are ignored, so only user
    /// selection connects.
    /// </summary>
    private async void ReceiverList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized || _updatingReceiverSelection
            || ReceiverList.SelectedItem is not ReceiverRow row) return;
        await ConnectReceiverAsync(row.Receiver);
    }

    /// <summary>
    /// Clicking a row can also raise SelectionChanged; ConnectReceiverAsync returns early when the
    /// same receiver is already connecting or streaming.
    /// </summary>
    private async void Receiver_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ReceiverRow row })
            await ConnectReceiverAsync(row.Receiver);
    }

    /// <summary>
    /// Returns early in preview, during quit or setup, and for a receiver that is already selected
    /// and busy.
    /// </summary>
    private async Task ConnectReceiverAsync(ReceiverInfo receiver)
    {
        if (_preview || _quitting || _setupOpen || (_selectedReceiverId == receiver.Id
            && (_selectionCancellation is not null || _streamTask is { IsCompleted: false }))) return;
        // The new intent invalidates older work, and pausing keeps ticks from reconnecting while
        // this selection runs.
        var intent = ++_connectionIntent;
        _reconnectReceiverId = null;
        _selectionCancellation?.Cancel();
        using var selection = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _selectionCancellation = selection;
        _paused = true;
        _manualConnection = false;
        _streamCancellation?.Cancel();
        SelectReceiver(receiver.Id);
        SetStatus("正在连接 " + receiver.Name, "正在准备投屏。");

        var ownsTick = false;
        var connected = false;
        var failed = false;
        try
        {
            // 取消仅表示结束“用户操作”，配对和本机显示布局仍必须保持事务性。
            // 即使操作已过期，也要等待旧会话完成显示还原后再允许下一次点击。
            await WaitForDisplayCleanupAsync(selection.Token);
            selection.Token.ThrowIfCancellationRequested();
            while (_tickBusy) await Task.Delay(50, selection.Token);
            selection.Token.ThrowIfCancellationRequested();
            _tickBusy = true;
            ownsTick = true;
            // A false result means the previous virtual display could not be released, and
            // connecting stops.
            if (!await EndDisplaySessionAsync(false))
                throw new InvalidOperationException("无法关闭上一次投屏使用的虚拟显示器。");
            selection.Token.ThrowIfCancellationRequested();
            if (!_settings.Paired.ContainsKey(receiver.Id))
            {
                var pin = new PairWindow(receiver.Name, receiver.Address.ToString()) { Owner = this };
                if (pin.ShowDialog() != true)
                {
                    SetStatus("配对已取消", "点击设备即可再次投屏。");
                    return;
                }
                selection.Token.ThrowIfCancellationRequested();
                SetStatus("正在配对", "正在验证设备配对码。");
                PairResult result;
                // Pairing is limited to 15 seconds and also ends when the selection is cancelled.
                // A receiver id in the result that differs from the clicked one is refused before
                // anything is stored.
                using (var pairingTimeout =
                    CancellationTokenSource.CreateLinkedTokenSource(selection.Token))
                {
                    pairingTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                    result = await PairingClient.PairAsync(receiver,
                        _settings.ClientId, Environment.MachineName, pin.Pin,
                        pairingTimeout.Token);
                    if (result.ReceiverId != receiver.Id)
                        throw new InvalidDataException("设备身份不匹配，未保存配对。");
                    _settings.Paired[receiver.Id] = new PairedReceiver(receiver.Name,
                        SettingsStore.ProtectToken(result.Token));
                }
            }
            selection.Token.ThrowIfCancellationRequested();
            // A newer user action has taken over, so this one stops without changing state.
            if (_quitting || intent != _connectionIntent) return;
            // The stored name is refreshed to the receiver's current one before saving.
            _settings.Paired[receiver.Id] = _settings.Paired[receiver.Id] with
            {
                Name = receiver.Name
            };
            SettingsStore.Save(_settings);
            UpdateSettingsLabels(); UpdateReceivers(_receivers);
            _paused = false;
            _manualConnection = true;
            _preparedReceiver = null;
            _retryAfter = default;
            connected = true;
            // Null is passed as the linked display and _preparedReceiver was just cleared, so the
            // "display closed" branch cannot fire and a stream is started.
            await ReconcileAsync(receiver, null);
        }
        catch (OperationCanceledException) when (selection.IsCancellationRequested)
        {
            // 过期选择不能清除现已有效的新选择状态。
        }
        catch (Exception ex)
        {
            failed = true;
            if (intent == _connectionIntent)
            {
                SetStatus("连接未完成", ex.Message);
                Log(ex.Message);
                _retryAfter = DateTimeOffset.UtcNow.AddSeconds(10);
            }
        }
        finally
        {
            // Cleanup runs only for the latest intent: a selection that never connected clears the
            // target, and any unconnected or failed attempt also ends the display session.
            if (ownsTick) _tickBusy = false;
            if (ReferenceEquals(_selectionCancellation, selection))
                _selectionCancellation = null;
            if (intent == _connectionIntent && (!connected || failed))
            {
                if (!connected) SelectReceiver(null);
                await EndDisplaySessionAsync(false);
            }
        }
    }

    /// <summary>
    /// Only a paired receiver can become default, and never while a tick or selection holds
    /// _tickBusy.
    /// </summary>
    private void Default_Click(object sender, RoutedEventArgs e)
    {
        if (_tickBusy || ReceiverList.SelectedItem is not ReceiverRow row ||
            !_settings.Paired.ContainsKey(row.Receiver.Id)) return;
        _settings.DefaultReceiverId = row.Receiver.Id;
        SettingsStore.Save(_settings);
        UpdateSettingsLabels(); UpdateReceivers(_receivers);
    }

    /// <summary>
    /// Holds _tickBusy so no tick reconnects while the pairing is removed. Casting is cancelled
    /// first when this receiver is the target, and a default pointing at it is cleared.
    /// </summary>
    private async void Forget_Click(object sender, RoutedEventArgs e)
    {
        if (_tickBusy || ReceiverList.SelectedItem is not ReceiverRow row) return;
        _tickBusy = true;
        try
        {
            if (_selectedReceiverId == row.Receiver.Id) await CancelCastingAsync();
            if (_settings.DefaultReceiverId == row.Receiver.Id) _settings.DefaultReceiverId = null;
            _settings.Paired.Remove(row.Receiver.Id);
            SettingsStore.Save(_settings);
            UpdateSettingsLabels(); UpdateReceivers(_receivers);
        }
        finally { _tickBusy = false; }
    }

    /// <summary>
    /// Only IPv4 addresses are accepted; the address is added as a discovery probe and any receiver
    /// found appears through ReceiversChanged.
    /// </summary>
    private void Manual_Click(object sender, RoutedEventArgs e)
    {
        if (!IPAddress.TryParse(ManualIp.Text.Trim(), out var address) ||
            address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            SetStatus("请输入设备的 IPv4 地址", "例如 192.168.1.20，可在设备接收页面查看。");
            return;
        }
        try
        {
            _discovery.AddManualProbe(address.ToString());
            SetStatus("正在查找设备", $"向 {address} 发送发现请求。");
        }
        catch (Exception ex)
        {
            SetStatus("无法查找该地址", ex.Message);
        }
    }

    /// <summary>
    /// The Stop button and the tray menu both go through CancelCastingAsync.
    /// </summary>
    private async void Stop_Click(object sender, RoutedEventArgs e) => await CancelCastingAsync();
    private async void Pause() => await CancelCastingAsync();

    /// <summary>
    /// Bumps the intent and pauses, then ends the session on the release path, so an extended
    /// virtual display is parked. The cancelled status is shown only when cleanup succeeded and no
    /// newer action followed.
    /// </summary>
    private async Task CancelCastingAsync()
    {
        var intent = ++_connectionIntent;
        _selectionCancellation?.Cancel();
        _paused = true;
        _manualConnection = false;
        _preparedReceiver = null;
        SelectReceiver(null);
        var canRestart = await EndDisplaySessionAsync(true);
        RefreshProjectionUi();
        if (canRestart && intent == _connectionIntent)
        {
            SetStatus("投屏已取消", _settings.ProjectionParked
                ? "已临时使用复制模式，点击设备恢复投屏。"
                : "点击设备即可再次投屏。");
        }
    }

    /// <summary>
    /// An out-of-range index is clamped and a missing frame rate falls back to 30. Preview only
    /// updates the labels.
    /// </summary>
    private async void VideoFormat_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized || _quitting) return;
        _settings.ResolutionIndex = Math.Clamp(ResolutionBox.SelectedIndex, 0,
            VideoFormats.Resolutions.Count - 1);
        _settings.FrameRate = FrameRateBox.SelectedItem is int rate ? rate : 30;
        UpdateSettingsLabels();
        if (_preview) return;
        SettingsStore.Save(_settings);
        _retryAfter = default;
        // A running stream receives the new format through its channel. When there is no stream or
        // the channel is completed, the resolution is applied directly and a tick follows.
        if (_streamTask is { IsCompleted: false }
            && _streamUpdates?.Writer.TryWrite(VideoFormats.CreateOptions(
                _ffmpeg, _settings.ResolutionIndex, _settings.FrameRate)) == true)
        {
            return;
        }
        try
        {
            await ApplyVideoResolutionAsync(
                VideoFormats.CreateOptions(_ffmpeg,
                    _settings.ResolutionIndex, _settings.FrameRate),
                _lifetime.Token);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            SetStatus("分辨率未应用", ex.Message);
            Log(ex.Message);
            return;
        }
        await TickAsync();
    }

    /// <summary>
    /// Turning auto-connect on unpauses and ticks at once; turning it off only saves, and a running
    /// stream keeps going.
    /// </summary>
    private async void AutoConnect_Click(object sender, RoutedEventArgs e)
    {
        _settings.AutoConnect = AutoConnectBox.IsChecked == true;
        SettingsStore.Save(_settings);
        if (_settings.AutoConnect)
        {
            _paused = false;
            _retryAfter = default;
            await TickAsync();
        }
    }

    /// <summary>
    /// Startup registration is changed before saving; on failure the checkbox goes back to the
    /// stored value.
    /// </summary>
    private void Startup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SettingsStore.SetStartup(StartupBox.IsChecked == true);
            _settings.StartWithWindows = StartupBox.IsChecked == true;
            SettingsStore.Save(_settings);
        }
        catch (Exception ex)
        {
            StartupBox.IsChecked = _settings.StartWithWindows;
            SetStatus("未能设置开机启动", ex.Message);
        }
    }

    /// <summary>
    /// The toggle flipped itself on click, so the buttons are redrawn from state first in case
    /// ChangeProjectionAsync returns early.
    /// </summary>
    private async void Extend_Click(object sender, RoutedEventArgs e)
    {
        RefreshProjectionUi();
        await ChangeProjectionAsync(false);
    }

    private async void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        RefreshProjectionUi();
        await ChangeProjectionAsync(true);
    }

    /// <summary>
    /// The choice is always stored as the preference. Only a running stream in a different mode
    /// ends its session and ticks, so the stream is rebuilt with the new mode.
    /// </summary>
    private async Task ChangeProjectionAsync(bool duplicate)
    {
        if (_tickBusy || _quitting || _setupOpen || _applyingVideoFormat
            || !_displayCleanupTask.IsCompleted) return;
        var mode = duplicate ? ProjectionMode.Duplicate : ProjectionMode.Extend;
        RememberProjectionMode(mode);
        RefreshProjectionUi();
        if (_streamTask is null || _lastProjectionSnapshot?.Mode == mode) return;
        await EndDisplaySessionAsync(false);
        _retryAfter = default;
        await TickAsync();
    }

    private async void Driver_Click(object sender, RoutedEventArgs e) => await ShowSetupAsync();

    private void Logs_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(SettingsStore.Folder);
        // Creates the settings folder if needed, then opens it in Explorer.
        Process.Start(new ProcessStartInfo("explorer.exe", SettingsStore.Folder) { UseShellExecute = true });
    }

    /// <summary>
    /// Closing only hides the window to the tray; Quit sets _quitting so the real close can go
    /// through.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_quitting) return;
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Events and the timer stop first, and the intent bump and lifetime cancellation invalidate
    /// all pending work. The display session is then ended on the final-release path and awaited
    /// before the tray icon is removed and the application shuts down.
    /// </summary>
    private async void Quit()
    {
        if (_quitting) return;
        _quitting = true;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _timer.Stop();
        _connectionIntent++;
        _paused = true;
        _selectionCancellation?.Cancel();
        _lifetime.Cancel();
        _discovery.Dispose();
        await EndDisplaySessionAsync();
        _tray.Visible = false;
        _tray.Dispose();
        _trayIcon.Dispose();
        _lifetime.Dispose();
        Application.Current.Shutdown();
    }
}
