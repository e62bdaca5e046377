/*
 * Runs a three-stage first-run wizard: 0 checks components, 1 configures the computer, and 2 pairs
 * a device. The UI is built in code, and its decisions come from a SetupSnapshot returned by
 * SetupService.InspectAsync. Recheck, configure and driver removal each set the busy flag, await
 * SetupService, re-inspect and call ApplySnapshot; that refreshes the check cards and calls
 * RenderStage, which calls UpdateActions to recompute button states. _stage, _busy, _installing
 * and _rebootRequired are shared state, so UpdateActions must run after any of them changes.
 * Completed is set only when stage 2 is finished, and the caller reads StartWithWindowsRequested
 * after the window closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ScreenShare.Windows.Setup;

public sealed class SetupWindow : Window
{
    /// <summary>
    /// Its token is passed to every inspection and configuration call and is cancelled and disposed
    /// when the window closes; driver removal does not receive it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly TextBlock _steps = new();
    private readonly TextBlock _heading = new();
    private readonly TextBlock _summary = new();
    private readonly TextBlock _encoder = new();
    private readonly TextBlock _driver = new();
    private readonly TextBlock _firewall = new();
    private readonly TextBlock _status = new();
    private readonly TextBlock _certificateDetails = new();
    private readonly StackPanel _certificatePanel = new();
    private readonly StackPanel _finishPanel = new();
    private readonly CheckBox _trustCertificate = new();
    private readonly CheckBox _startup = new();
    private readonly Button _primary = new();
    private readonly Button _removeDriver = new();
    private readonly Button _recheck = new();
    private readonly Button _skip = new();
    private readonly Button _networkSettings = new();
    private readonly Button _logButton = new();
    private readonly TextBox _errorDetails = new();
    private readonly Expander _detailsExpander = new();
    private readonly ProgressBar _progress = new();
    /// <summary>
    /// Result of the latest inspection; null until the first inspection finishes, and every check
    /// on it guards against that.
    /// </summary>
    private SetupSnapshot? _snapshot;
    /// <summary>
    /// True while an inspection or SetupService call is in flight; it blocks re-entry into
    /// RecheckAsync, AdvanceAsync and RemoveDriverAsync and disables most controls.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Narrower than _busy: true only during configuration or driver removal, which are the
    /// operations that may close the window or end the Skip button.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Set from the last configure or remove result; while true the wizard cannot reach or finish
    /// stage 2, even when the snapshot reports Ready.
    /// </summary>
    private bool _rebootRequired;
    /// <summary>
    /// Wizard stage: 0 checks, 1 configures, and any other value (only 2 is assigned) shows the
    /// finished pairing page.
    /// </summary>
    private int _stage;

    public bool Completed { get; private set; }
    /// <summary>
    /// Null and false both count as not requested.
    /// </summary>
    public bool StartWithWindowsRequested => _startup.IsChecked == true;

    public SetupWindow() : this(false)
    {
    }

    public SetupWindow(bool preview)
    {
        // Implicit styles keyed by typeof(Window) are not applied to derived window types, so the
        // shared style is looked up and assigned explicitly; FindResource throws if it is missing.
        Style = (Style)FindResource(typeof(Window));
        Title = "首次配置 · ScreenShare";
        Width = 790;
        Height = 740;
        MinWidth = 700;
        MinHeight = 610;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        BuildUi();
        // Preview mode neither reads settings nor inspects the machine; it shows a fixed snapshot
        // already at stage 1, so the configure page can be viewed without side effects.
        if (!preview)
        {
            try { _startup.IsChecked = SettingsStore.Load().StartWithWindows; }
            catch (Exception) { /* The setup wizard must remain usable with damaged settings. */ }
            // The first inspection starts only once the window is loaded, so its busy state and
            // status text have visible controls to update.
            Loaded += async (_, _) => await RecheckAsync();
        }
        else
        {
            _snapshot = new SetupSnapshot(true, "FFmpeg 已随安装包就绪 · SHA-256 校验通过",
                false, "待安装", false, true, true, false, true, true,
                "IddSampleDriver 随附驱动证书", "26A26E11F7D812826AA9A862568C4D3DFB1DA065", "2031-08-06 UTC",
                true, "专用网络", "", true, "", true);
            _stage = 1;
            ApplySnapshot();
            _status.Text = "点击“配置电脑”后，Windows 会请求一次管理员授权。";
        }
        // RenderStage runs in both modes, so the step labels and buttons are correct before any
        // inspection finishes.
        Closing += OnClosing;
        Closed += (_, _) => { _lifetime.Cancel(); _lifetime.Dispose(); };
        RenderStage();
    }

    private void BuildUi()
    {
        // Copies the window's background brush onto the root panel so the content area matches it.
        var root = new DockPanel { Margin = new Thickness(30), Background = Background };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };
        // The action bar is docked before the scroll viewer is added, so the viewer, as the last
        // DockPanel child, fills the remaining space above it.
        DockPanel.SetDock(actions, Dock.Bottom);
        _skip.Content = "稍后配置";
        _skip.Click += (_, _) => Close();
        _recheck.Content = "重新检查";
        _recheck.Click += async (_, _) => await RecheckAsync();
        _logButton.Content = "查看配置日志";
        _logButton.Click += (_, _) => OpenLog();
        _primary.Content = "继续";
        _primary.MinWidth = 128;
        // IsDefault makes Enter trigger AdvanceAsync as well.
        _primary.IsDefault = true;
        _primary.Background = new SolidColorBrush(Color.FromRgb(24, 103, 109));
        _primary.Click += async (_, _) => await AdvanceAsync();
        actions.Children.Add(_logButton);
        actions.Children.Add(_skip);
        actions.Children.Add(_recheck);
        actions.Children.Add(_primary);
        root.Children.Add(actions);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        var content = new StackPanel();
        _steps.FontSize = 12;
        _steps.Foreground = new SolidColorBrush(Color.FromRgb(98, 223, 211));
        _steps.Margin = new Thickness(0, 0, 0, 16);
        content.Children.Add(_steps);
        _heading.FontSize = 29;
        _heading.FontWeight = FontWeights.SemiBold;
        _heading.Margin = new Thickness(0, 0, 0, 10);
        content.Children.Add(_heading);
        _summary.Margin = new Thickness(0, 0, 0, 22);
        _summary.LineHeight = 23;
        content.Children.Add(_summary);
        content.Children.Add(CheckCard("视频编码器", _encoder));
        _removeDriver.Content = "卸载虚拟显示驱动";
        _removeDriver.VerticalAlignment = VerticalAlignment.Center;
        _removeDriver.Margin = new Thickness(12, 0, 0, 0);
        _removeDriver.Click += async (_, _) => await RemoveDriverAsync();
        content.Children.Add(CheckCard("虚拟显示驱动", _driver, _removeDriver));
        content.Children.Add(CheckCard("专用网络发现", _firewall));
        _networkSettings.Content = "打开 Windows 网络设置";
        _networkSettings.HorizontalAlignment = HorizontalAlignment.Left;
        // Shown only when ApplySnapshot finds no private network available.
        _networkSettings.Visibility = Visibility.Collapsed;
        _networkSettings.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("ms-settings:network-status") { UseShellExecute = true }); }
            catch (Exception error) { _status.Text = "无法打开网络设置：" + error.Message + "\n请手动打开 Windows 设置 → 网络和 Internet。"; }
        };
        content.Children.Add(_networkSettings);

        _certificatePanel.Margin = new Thickness(0, 8, 0, 0);
        _certificatePanel.Children.Add(new TextBlock { Text = "驱动安装授权", FontSize = 16, FontWeight = FontWeights.SemiBold });
        _certificateDetails.FontSize = 12;
        _certificateDetails.Margin = new Thickness(0, 8, 0, 6);
        _certificateDetails.LineHeight = 20;
        _certificatePanel.Children.Add(_certificateDetails);
        _trustCertificate.Content = new TextBlock { Text = "允许在这台电脑上信任随附驱动证书，以安装虚拟显示驱动。", TextWrapping = TextWrapping.Wrap };
        _trustCertificate.IsChecked = false;
        // Toggling consent only re-evaluates whether the primary button is enabled; it starts
        // nothing.
        _trustCertificate.Checked += (_, _) => UpdateActions();
        _trustCertificate.Unchecked += (_, _) => UpdateActions();
        _certificatePanel.Children.Add(_trustCertificate);
        content.Children.Add(_certificatePanel);

        _finishPanel.Margin = new Thickness(0, 15, 0, 0);
        _finishPanel.Children.Add(new TextBlock
        {
            Text = "接下来配对设备", FontSize = 18, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        _finishPanel.Children.Add(new TextBlock
        {
            Text = "1  在设备上打开 ScreenShare TV，并连接同一局域网。\n" +
                   "2  在客户端点击要投屏的设备。\n" +
                   "3  输入设备显示的六位 PIN。\n" +
                   "4  点击“设为默认”，下次打开该设备端即可自动连接。",
            LineHeight = 26
        });
        _startup.Content = "登录 Windows 后自动启动 ScreenShare";
        _finishPanel.Children.Add(_startup);
        content.Children.Add(_finishPanel);
        _progress.Height = 4;
        // Indeterminate because SetupService reports no progress; UpdateActions shows the bar only
        // while busy.
        _progress.IsIndeterminate = true;
        _progress.Margin = new Thickness(0, 18, 0, 10);
        content.Children.Add(_progress);
        _status.FontSize = 13;
        _status.LineHeight = 22;
        _status.Margin = new Thickness(0, 10, 0, 0);
        content.Children.Add(_status);
        _errorDetails.IsReadOnly = true;
        _errorDetails.TextWrapping = TextWrapping.Wrap;
        _errorDetails.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _errorDetails.MaxHeight = 170;
        _errorDetails.FontSize = 12;
        _detailsExpander.Header = "错误详情";
        _detailsExpander.Content = _errorDetails;
        _detailsExpander.Visibility = Visibility.Collapsed;
        _detailsExpander.Margin = new Thickness(0, 10, 0, 0);
        content.Children.Add(_detailsExpander);

        scroll.Content = content;
        root.Children.Add(scroll);
        Content = root;
    }

    /// <summary>
    /// Builds one status card and resets detail to the placeholder text, which stays until
    /// ApplySnapshot overwrites it.
    /// </summary>
    private static Border CheckCard(string title, TextBlock detail, Button? action = null)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        detail.Text = "正在检查…";
        detail.FontSize = 13;
        detail.LineHeight = 20;
        detail.TextWrapping = TextWrapping.Wrap;
        text.Children.Add(detail);

        var row = new DockPanel();
        if (action != null)
        {
            // The optional button is docked right and added first so that the text panel, added
            // last, takes the remaining width.
            DockPanel.SetDock(action, Dock.Right);
            row.Children.Add(action);
        }
        row.Children.Add(text);
        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(23, 34, 49)),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 10),
            Child = row
        };
    }

    private async Task RecheckAsync()
    {
        // A second click during an inspection is ignored rather than queued.
        if (_busy) return;
        SetBusy(true, "正在检查安装包、显示驱动与局域网发现规则…");
        try
        {
            // Remembers the certificate the user may have consented to, so the consent does not
            // carry over to a different one.
            string? previousCertificate = _snapshot?.CertificateThumbprint;
            _snapshot = await SetupService.InspectAsync(_lifetime.Token);
            if (previousCertificate != _snapshot.CertificateThumbprint)
                _trustCertificate.IsChecked = false;
            // Stage 1 advances to 2 on its own once everything is ready and no reboot is pending;
            // stage 0 stays put until the user presses the primary button.
            if (_snapshot.Ready && _stage == 1 && !_rebootRequired) _stage = 2;
            // If the machine stops being ready after pairing was shown (for example after driver
            // removal), the wizard returns to the first stage.
            if (!_snapshot.Ready && _stage == 2) _stage = 0;
            ApplySnapshot();
            // Ready wins. A successful but unready inspection whose private network is explicitly
            // false gets the network hint; every other case shows the service's own message.
            _status.Text = _snapshot.Ready
                ? "电脑配置已就绪，可以继续配对设备。"
                : _snapshot.InspectionSucceeded
                    ? (_snapshot.PrivateNetworkAvailable == false
                        ? "请在 Windows 网络设置中，把可信家庭局域网设为“专用”，再点击重新检查。"
                        : _snapshot.InspectionMessage)
                    : _snapshot.InspectionMessage;
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            ShowUnexpectedError("检查未完成，请重试检查，或查看配置日志。", error);
        }
        finally { SetBusy(false); }
    }

    private void ApplySnapshot()
    {
        if (_snapshot == null) return;
        _encoder.Text = _snapshot.EncoderMessage;
        _driver.Text = _snapshot.DriverCheckMessage;
        // FirewallConfigured is tri-state: true means done, false means configuration will add the
        // rules, and null means the state could not be determined.
        _firewall.Text = _snapshot.FirewallConfigured == true
            ? "专用网络 / 本地子网发现规则已配置。"
            : _snapshot.FirewallConfigured == false
                ? "将配置专用网络、本地子网范围的设备发现规则。"
                : "当前无法确认规则状态，配置时会重新检查。";
        if (_snapshot.PrivateNetworkAvailable == false)
            _firewall.Text += "\n当前未发现专用网络，需在 Windows 网络设置中确认网络类别。\n" + _snapshot.NetworkProfileSummary;
        _networkSettings.Visibility = _snapshot.PrivateNetworkAvailable == false
            ? Visibility.Visible : Visibility.Collapsed;
        SetCheckColor(_encoder, _snapshot.EncoderVerified);
        // The driver card turns green only when it is installed, its modes are configured and the
        // bundled package verified true; a null verification counts as not ready.
        SetCheckColor(_driver, _snapshot.DriverInstalled && _snapshot.DriverModesConfigured && _snapshot.BundledDriverVerified == true);
        // A null PrivateNetworkAvailable does not block the green state; only an explicit false
        // does.
        SetCheckColor(_firewall, _snapshot.FirewallConfigured == true && _snapshot.PrivateNetworkAvailable != false);
        _certificateDetails.Text =
            "来源：ge9 IddSampleDriver 0.0.1.4\n" +
            "Windows 尚未信任随附驱动的签名。允许后，配置助手会信任该驱动的发行证书并安装虚拟显示器。";
        // A successful inspection passes an empty string, which hides and collapses any earlier
        // error details.
        ShowDetails(_snapshot.InspectionSucceeded ? "" : _snapshot.InspectionDetails);
        RenderStage();
    }

    private async Task AdvanceAsync()
    {
        if (_busy || _snapshot == null) return;
        // When the snapshot asks for another inspection, the primary button acts as Retry,
        // whatever the stage.
        if (_snapshot.NeedsInspectionRetry)
        {
            await RecheckAsync();
            return;
        }
        // Without a verified encoder, a successful inspection and a verified bundled driver, no
        // stage can advance; UpdateActions normally keeps the button disabled in these cases
        // already.
        if (!_snapshot.EncoderVerified || !_snapshot.InspectionSucceeded || _snapshot.BundledDriverVerified != true)
            return;
        if (_stage == 2)
        {
            if (!_snapshot.Ready || _rebootRequired) return;
            Completed = true;
            Close();
            return;
        }
        if (_stage == 0)
        {
            // If the machine is already ready, stage 0 jumps directly to pairing and skips
            // configuration.
            _stage = _snapshot.Ready ? 2 : 1;
            _status.Text = _snapshot.Ready ? "完成后将在客户端继续设备配对。" : "点击“配置电脑”后，Windows 会请求一次管理员授权。";
            RenderStage();
            return;
        }
        // Past the stage 0 and stage 2 branches, only the configure stage remains; consent is
        // required only when the snapshot asks for certificate trust.
        if (_snapshot.RequiresCertificateTrust && _trustCertificate.IsChecked != true) return;
        _installing = true;
        SetBusy(true, "正在等待管理员授权并配置电脑，请稍候…");
        try
        {
            // Trust is requested only when it is both required and consented to, so leftover
            // consent is never sent for a certificate that no longer needs it.
            SetupResult result = await SetupService.ConfigureAsync(_snapshot.RequiresCertificateTrust && _trustCertificate.IsChecked == true, _lifetime.Token);
            _rebootRequired = result.RebootRequired;
            // The wizard re-inspects even after failure, so the cards show what actually changed
            // on the machine.
            _snapshot = await SetupService.InspectAsync(_lifetime.Token);
            ApplySnapshot();
            // Pairing is unlocked only when configuration succeeded, the new inspection is Ready
            // and no reboot is pending; a reboot leaves the wizard on stage 1.
            if (result.Success && _snapshot.Ready && !result.RebootRequired)
            {
                _stage = 2;
                _status.Text = "电脑配置完成，现在可以配对设备。";
            }
            else if (result.RebootRequired)
            {
                _status.Text = "配置已提交，需要重启 Windows 后继续。重启后重新打开 ScreenShare，向导会检查结果。\n" + result.Message;
            }
            else _status.Text = result.Message + (_snapshot.Ready ? "\n已检测到配置就绪，点击重新检查后可继续。" : "");
            if (!result.Success)
                ShowDetails(string.Join("\n\n", new[] { result.Details, _snapshot.InspectionDetails }.Where(value => !string.IsNullOrWhiteSpace(value))));
            if (_snapshot.PrivateNetworkAvailable == false)
                _status.Text += "\n请将可信家庭局域网设为“专用”，然后重新检查。";
            RenderStage();
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            ShowUnexpectedError("配置未完成，请查看配置日志。可稍后重试，或先进入客户端。", error);
        }
        finally
        {
            _installing = false;
            SetBusy(false);
        }
    }

    private async Task RemoveDriverAsync()
    {
        // When busy, the short-circuit skips the confirmation dialog entirely; the dialog defaults
        // to No.
        if (_busy || MessageBox.Show(this, "卸载 ScreenShare 虚拟显示驱动后，需要重新配置驱动才能投屏。继续卸载？",
            "卸载虚拟显示驱动", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        _installing = true;
        SetBusy(true, "正在卸载虚拟显示驱动…");
        try
        {
            // The removal result says whether Windows must restart before the driver is fully
            // gone.
            bool restart = await SetupService.RemoveDriverAsync();
            // Returns to stage 0 whatever the outcome, so the user re-enters the flow from the
            // component check.
            _stage = 0;
            _rebootRequired = restart;
            _snapshot = await SetupService.InspectAsync(_lifetime.Token);
            ApplySnapshot();
            // A pending restart takes priority; otherwise the fresh inspection decides whether
            // removal actually took effect.
            _status.Text = restart ? "卸载已提交，请重启 Windows。" :
                _snapshot.DriverInstalled ? "仍检测到显示驱动，请查看配置日志。" : "已卸载虚拟显示驱动。";
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 1223)
        {
            _status.Text = "已取消卸载。";
        }
        catch (Exception error)
        {
            ShowUnexpectedError("驱动卸载失败，请查看配置日志。", error);
        }
        finally
        {
            _installing = false;
            SetBusy(false);
        }
    }

    private void RenderStage()
    {
        // Any stage other than 0 or 1 falls through to the finished layout.
        _steps.Text = _stage switch
        {
            0 => "01  检查组件     →     02  配置电脑     →     03  配对设备",
            1 => "01  检查完成     →     02  配置电脑     →     03  配对设备",
            _ => "01  检查完成     →     02  配置完成     →     03  配对设备"
        };
        _heading.Text = _stage switch
        {
            0 => "开始使用 ScreenShare",
            1 => "准备电脑投屏环境",
            _ => "电脑准备好了"
        };
        _summary.Text = _stage switch
        {
            0 => "安装包已包含视频编码器和虚拟显示驱动。先检查组件，再完成一次电脑配置。",
            1 => "配置助手会安装缺少的虚拟显示驱动，补齐 2K / 4K 模式并重新加载虚拟输出，设置局域网发现规则。已有模式会保留并备份。",
            _ => "打开设备端应用，在客户端完成一次配对，即可开始投屏。"
        };
        // The consent panel appears only on the configure stage, after a successful inspection
        // that says the certificate must be trusted.
        _certificatePanel.Visibility = _stage == 1 && _snapshot?.InspectionSucceeded == true && _snapshot.RequiresCertificateTrust
            ? Visibility.Visible : Visibility.Collapsed;
        _finishPanel.Visibility = _stage == 2 ? Visibility.Visible : Visibility.Collapsed;
        UpdateActions();
    }

    private void UpdateActions()
    {
        _primary.Content = _stage switch
        {
            0 => _snapshot?.Ready == true ? "继续配对" : "继续配置",
            1 => "配置电脑",
            _ => "完成并配对设备"
        };
        // Base rule: the encoder and bundled driver are verified and the inspection succeeded;
        // stage 1 also needs the elevation helper to be available.
        bool ready = _snapshot?.EncoderVerified == true && _snapshot.InspectionSucceeded &&
            _snapshot.BundledDriverVerified == true &&
            (_stage != 1 || _snapshot.HelperAvailable);
        if (_stage == 1 && _snapshot?.RequiresCertificateTrust == true)
            ready &= _snapshot.CanTrustBundledCertificate && _trustCertificate.IsChecked == true;
        // Stage 2 replaces the base rule entirely: finishing needs only Ready and no pending
        // reboot.
        if (_stage == 2) ready = _snapshot?.Ready == true && !_rebootRequired;
        // When everything else is in place and only the network category is wrong, configuring
        // again would not help, so the button stays disabled until the network is made private.
        if (_snapshot?.EncoderVerified == true && _snapshot.DriverInstalled &&
            _snapshot.FirewallConfigured == true && _snapshot.PrivateNetworkAvailable == false)
            ready = false;
        // A pending retry overrides every rule above and always enables the button, relabelled as
        // Retry.
        if (_snapshot?.NeedsInspectionRetry == true)
        {
            _primary.Content = "重试检查";
            ready = true;
        }
        _removeDriver.Visibility = _snapshot?.DriverInstalled == true ? Visibility.Visible : Visibility.Collapsed;
        _removeDriver.IsEnabled = !_busy;
        _primary.IsEnabled = !_busy && ready;
        // Skip stays usable during an inspection, but not during configuration or removal;
        // OnClosing enforces the same rule for other ways of closing.
        _skip.IsEnabled = !_installing;
        _recheck.IsEnabled = !_busy;
        _networkSettings.IsEnabled = !_busy;
        // The log button also works with no log file, because OpenLog can then fall back to the
        // error details.
        _logButton.IsEnabled = !_busy && (File.Exists(SetupService.LogPath) || !string.IsNullOrWhiteSpace(_errorDetails.Text));
        _trustCertificate.IsEnabled = !_busy && _snapshot?.CanTrustBundledCertificate == true;
        _startup.IsEnabled = !_busy;
        _progress.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetBusy(bool value, string? message = null)
    {
        _busy = value;
        // A null message leaves the current status, so the result text set before the finally
        // block's SetBusy(false) survives.
        if (message != null) _status.Text = message;
        UpdateActions();
    }

    private static void SetCheckColor(TextBlock block, bool ready)
        => block.Foreground = new SolidColorBrush(ready
            ? Color.FromRgb(98, 223, 211) : Color.FromRgb(203, 215, 231));

    private void ShowDetails(string? details)
    {
        // Null or whitespace both hide the expander and collapse it, so stale details never
        // reappear expanded.
        _errorDetails.Text = details;
        _detailsExpander.Visibility = string.IsNullOrWhiteSpace(details) ? Visibility.Collapsed : Visibility.Visible;
        if (string.IsNullOrWhiteSpace(details)) _detailsExpander.IsExpanded = false;
    }

    private void ShowUnexpectedError(string message, Exception error)
    {
        // Logs the full exception before showing it, so the log button can find it afterwards.
        SetupService.WriteLog("wizard-error", error.ToString());
        _status.Text = message;
        ShowDetails(error.ToString());
    }

    private void OpenLog()
    {
        try
        {
            if (File.Exists(SetupService.LogPath))
                Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "notepad.exe"),
                    "\"" + SetupService.LogPath + "\"") { UseShellExecute = true });
            else
            {
                _detailsExpander.IsExpanded = true;
                _status.Text = "日志文件尚未写入，可在下方错误详情中查看本次诊断。";
            }
        }
        catch (Exception error) { ShowUnexpectedError("无法打开日志，请展开错误详情查看。", error); }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing is blocked only during configuration or driver removal; an inspection can be
        // abandoned, because Closed cancels its token.
        if (_busy && _installing)
        {
            e.Cancel = true;
            _status.Text = "正在等待配置结果，请在管理员授权窗口选择允许或取消。";
        }
    }
}
