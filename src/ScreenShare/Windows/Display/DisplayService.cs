/*
 * GetDisplays turns each pass of EnumDisplayDevices and EnumDisplaySettings into DisplayInfo
 * records. Inspect builds a snapshot from one such pass: the linked virtual display, a driver
 * status text, a layout key and the projection mode. The async operations read that snapshot to
 * decide whether to act at all. They then change the layout with SetDisplayConfig or
 * ChangeDisplaySettingsEx, and every result goes through Check. Enabling and disabling poll
 * through WaitForAsync until the enumeration shows the change.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ScreenShare.Windows.Display;

/// <summary>
/// Reads and changes the Windows display layout through the Win32 display APIs. The virtual
/// display is the output of the IddSampleDriver adapter; it is "linked" while it is part of the
/// desktop. Every method may run on any thread; the async ones do their work on the thread pool.
/// </summary>
public sealed class DisplayService
{
    /// <summary>
    /// Matched case-insensitively against each adapter's DeviceString and DeviceID to mark it as
    /// virtual, and also used to name the driver's service key in the registry.
    /// </summary>
    private const string DriverName = "IddSampleDriver";
    private const string InstalledPhrase = "虚拟显示驱动已安装";

    public DisplaySnapshot Inspect()
    {
        // Materialised once, so the linked display, the status, the key and the mode all come from
        // the same enumeration.
        var displays = GetDisplays().ToList();
        var linked = Linked(displays);
        // Only what shapes the desktop goes into the key, so it changes only with the layout.
        var key = string.Join(";", displays.Where(d => d.IsActive).OrderBy(d => d.DeviceName, StringComparer.Ordinal)
            .Select(d => $"{d.DeviceName}@{d.X},{d.Y},{d.Width}x{d.Height}{(d.IsPrimary ? "*" : "")}"));
        // Example key: "\\.\DISPLAY1@0,0,1920x1080*;\\.\DISPLAY2@1920,0,1280x720". The ordinal
        // sort keeps it independent of enumeration order.
        return new DisplaySnapshot(linked, GetDriverStatus(displays), key, ReadMode(displays, linked));
    }

    public string GetDriverStatus() => GetDriverStatus(GetDisplays().ToList());

    private static string GetDriverStatus(IReadOnlyList<DisplayInfo> displays)
    {
        // An enumerated virtual adapter, attached or not, settles the status. The registry is
        // consulted only when no such adapter exists.
        var adapter = displays.FirstOrDefault(d => d.IsVirtual);
        if (adapter is not null)
            return $"{InstalledPhrase} · {adapter.FriendlyName}{(adapter.IsActive ? "" : " · 虚拟屏幕未启用")}";
        // The service key alone means the driver is installed but its output has not appeared yet.
        using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + DriverName);
        return service is not null
            ? $"{InstalledPhrase} · 等待虚拟屏幕上线"
            : "未检测到虚拟显示驱动，请在“驱动与组件”中安装。";
    }

    /// <summary>One entry per display source of the desktop, attached or not; mirroring drivers are left out.</summary>
    public IEnumerable<DisplayInfo> GetDisplays()
    {
        var adapter = NewDevice();
        // The adapter struct is recreated on every step because it is passed by ref and cb must be
        // set each time. The loop ends at the first index the API rejects.
        for (uint i = 0; Native.EnumDisplayDevices(null, i, ref adapter, 0); i++, adapter = NewDevice())
        {
            if ((adapter.StateFlags & Native.MirroringDriver) != 0) continue;
            var monitor = NewDevice();
            // The same call with the adapter's name and index 0 asks for the first monitor on that
            // adapter.
            var hasMonitor = Native.EnumDisplayDevices(adapter.DeviceName, 0, ref monitor, 0);
            var isVirtual = adapter.DeviceString.Contains(DriverName, StringComparison.OrdinalIgnoreCase) ||
                adapter.DeviceID.Contains(DriverName, StringComparison.OrdinalIgnoreCase);
            var active = (adapter.StateFlags & Native.AttachedToDesktop) != 0;
            // Detached sources with no monitor are dropped, except the virtual adapter, which
            // stays listed even while detached.
            if (!active && !isVirtual && !hasMonitor) continue;
            var mode = NewMode();
            // The mode is read only for attached sources, so detached ones report position and
            // size 0. IsActive needs both attachment and a readable mode.
            var hasMode = active && Native.EnumDisplaySettings(adapter.DeviceName, Native.CurrentSettings, ref mode);
            yield return new DisplayInfo(
                adapter.DeviceName,
                hasMonitor && monitor.DeviceString.Length > 0 ? monitor.DeviceString : adapter.DeviceString,
                hasMode ? mode.dmPositionX : 0,
                hasMode ? mode.dmPositionY : 0,
                hasMode ? mode.dmPelsWidth : 0,
                hasMode ? mode.dmPelsHeight : 0,
                (adapter.StateFlags & Native.PrimaryDevice) != 0,
                isVirtual,
                active && hasMode);
        }
    }

    public DisplayInfo? GetLinkedVirtualDisplay() => Linked(GetDisplays());

    private static DisplayInfo? Linked(IEnumerable<DisplayInfo> displays) => displays.FirstOrDefault(d => d.IsVirtual && d.IsActive);

    /// <summary>
    /// Sets the virtual display's mode. Without a linked virtual display there is nothing to
    /// resize yet; in the duplicate topology the desktop keeps its size and only the transmitted
    /// picture is scaled.
    /// </summary>
    public Task ApplyExtendedResolutionAsync(int width, int height, CancellationToken ct) => Task.Run(() =>
    {
        var snapshot = Inspect();
        if (snapshot.LinkedVirtualDisplay is not { } linked) return;
        // In the duplicate topology the virtual output mirrors another display, so resizing is
        // skipped. It is also skipped when the size already matches, which avoids a needless mode
        // change.
        if (snapshot.Mode == ProjectionMode.Duplicate || (linked.Width == width && linked.Height == height)) return;
        var mode = NewMode();
        mode.dmPelsWidth = width;
        mode.dmPelsHeight = height;
        // dmFields marks which members are valid, so only the size changes and the position stays
        // where it is.
        mode.dmFields = Native.PelsWidth | Native.PelsHeight;
        Check(Native.ChangeDisplaySettingsEx(linked.DeviceName, ref mode, IntPtr.Zero, Native.UpdateRegistry, IntPtr.Zero),
            $"{width} × {height}");
    }, ct);

    /// <summary>Attaches the virtual output: in the extend topology when extend, else the duplicate one.</summary>
    public Task EnsureVirtualDisplayAsync(CancellationToken ct, bool extend) => Task.Run(async () =>
    {
        var snapshot = Inspect();
        // With extend false, any linked virtual display is enough. For example, one that is linked
        // in Extend mode returns here and is not switched to clone.
        if (snapshot.LinkedVirtualDisplay is not null && (!extend || snapshot.Mode == ProjectionMode.Extend)) return;
        // With no paths supplied, SetDisplayConfig applies the layout Windows has saved for that
        // topology.
        ApplyTopology(extend ? Native.TopologyExtend : Native.TopologyClone);
        await WaitForAsync(() => GetLinkedVirtualDisplay() is not null, ct);
        // WaitForAsync gives up silently after about five seconds, so this final check is what
        // turns a timeout into an error.
        if (GetLinkedVirtualDisplay() is null)
            throw new InvalidOperationException("虚拟屏幕未启用，请检查虚拟显示驱动。");
    }, ct);

    /// <summary>
    /// The duplicate topology; with persist the active layout is also saved as the one Windows
    /// restores for these displays.
    /// </summary>
    public Task DuplicateAsync(CancellationToken ct, bool persist) => Task.Run(() =>
    {
        // Cancellation is checked only here; once the topology is applied, the persist step runs
        // regardless.
        ct.ThrowIfCancellationRequested();
        ApplyTopology(Native.TopologyClone);
        if (!persist) return;
        // Reads back the layout that was just applied and writes it again with SaveToDatabase, so
        // Windows restores it for these displays.
        var (paths, pathCount, modes, modeCount) = QueryActive();
        Check(Native.SetDisplayConfig(pathCount, paths, modeCount, modes,
            Native.Apply | Native.UseSuppliedConfig | Native.SaveToDatabase | Native.AllowChanges), "复制模式");
    }, ct);

    /// <summary>
    /// Detaches the virtual output from the desktop. While quitting it does not wait for the
    /// layout to settle.
    /// </summary>
    public Task DisableVirtualDisplayAsync(CancellationToken ct, bool quitting) => Task.Run(async () =>
    {
        if (GetLinkedVirtualDisplay() is not { } linked) return;
        var mode = NewMode();
        // A zero position and size with those fields marked detaches the output. NoReset only
        // stages the change in the registry.
        mode.dmFields = Native.Position | Native.PelsWidth | Native.PelsHeight;
        Check(Native.ChangeDisplaySettingsEx(linked.DeviceName, ref mode, IntPtr.Zero,
            Native.UpdateRegistry | Native.NoReset, IntPtr.Zero), "关闭虚拟屏幕");
        // A null device and null mode apply every staged change at once.
        Check(Native.ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero), "关闭虚拟屏幕");
        if (!quitting) await WaitForAsync(() => GetLinkedVirtualDisplay() is null, ct);
    }, ct);

    /// <summary>
    /// The topology Windows reports; when it reports neither clone nor extend, the linked virtual
    /// display's place decides: sharing its origin with another display means duplicate.
    /// </summary>
    private static ProjectionMode ReadMode(IReadOnlyList<DisplayInfo> displays, DisplayInfo? linked)
    {
        uint paths = 0, modes = 0;
        if (Native.GetDisplayConfigBufferSizes(Native.DatabaseCurrent, out paths, out modes) == 0)
        {
            // Math.Max(1, …) keeps the buffers non-empty when a count is 0. Any failed call falls
            // through to the position check below.
            var pathBuffer = new byte[Math.Max(1, paths) * Native.PathInfoSize];
            var modeBuffer = new byte[Math.Max(1, modes) * Native.ModeInfoSize];
            if (Native.QueryDisplayConfig(Native.DatabaseCurrent, ref paths, pathBuffer, ref modes, modeBuffer, out var topology) == 0)
            {
                if (topology == Native.TopologyClone) return ProjectionMode.Duplicate;
                if (topology == Native.TopologyExtend) return ProjectionMode.Extend;
            }
        }
        if (linked is null) return ProjectionMode.Unknown;
        // Example: the virtual display at (0,0) alongside another active display at (0,0) means
        // Duplicate; at (1920,0) it means Extend.
        return displays.Any(d => d.IsActive && d.DeviceName != linked.DeviceName && d.X == linked.X && d.Y == linked.Y)
            ? ProjectionMode.Duplicate
            : ProjectionMode.Extend;
    }

    private static void ApplyTopology(uint topology)
        => Check(Native.SetDisplayConfig(0, null, 0, null, Native.Apply | topology),
            topology == Native.TopologyClone ? "复制模式" : "扩展模式");

    private static (byte[] Paths, uint PathCount, byte[] Modes, uint ModeCount) QueryActive()
    {
        // OnlyActivePaths returns just the paths in use. The second call may lower the counts, and
        // those updated counts are what the caller receives.
        Check(Native.GetDisplayConfigBufferSizes(Native.OnlyActivePaths, out var paths, out var modes), "读取显示配置");
        var pathBuffer = new byte[paths * Native.PathInfoSize];
        var modeBuffer = new byte[modes * Native.ModeInfoSize];
        Check(Native.QueryDisplayConfig(Native.OnlyActivePaths, ref paths, pathBuffer, ref modes, modeBuffer, IntPtr.Zero), "读取显示配置");
        return (pathBuffer, paths, modeBuffer, modes);
    }

    private static async Task WaitForAsync(Func<bool> condition, CancellationToken ct)
    {
        // At most 25 checks, 200 ms apart, for about five seconds in total. Cancellation throws
        // from Task.Delay.
        for (var i = 0; i < 25 && !condition(); i++) await Task.Delay(200, ct);
    }

    /// <summary>ChangeDisplaySettingsEx and SetDisplayConfig both report success as 0.</summary>
    private static void Check(int result, string what)
    {
        if (result == 0) return;
        // Positive results are treated as Win32 error codes. Negative ones are the DISP_CHANGE
        // failure codes of ChangeDisplaySettingsEx.
        if (result > 0) throw new Win32Exception(result, $"Windows 拒绝了{what}（{result}）。");
        throw new InvalidOperationException($"Windows 拒绝了{what}（{result}）。");
    }

    /// <summary>
    /// cb must hold the struct size, or EnumDisplayDevices rejects the call.
    /// </summary>
    private static Native.DisplayDevice NewDevice() => new() { cb = Marshal.SizeOf<Native.DisplayDevice>() };

    /// <summary>
    /// dmSize tells the API which DEVMODE layout it is being given.
    /// </summary>
    private static Native.DevMode NewMode() => new() { dmSize = (short)Marshal.SizeOf<Native.DevMode>() };

    private static class Native
    {
        public const int AttachedToDesktop = 0x1, PrimaryDevice = 0x4, MirroringDriver = 0x8;
        public const int CurrentSettings = -1;
        public const int Position = 0x20, PelsWidth = 0x80000, PelsHeight = 0x100000;
        public const uint UpdateRegistry = 0x1, NoReset = 0x10000000;
        public const uint OnlyActivePaths = 0x2, DatabaseCurrent = 0x4;
        public const uint TopologyClone = 0x2, TopologyExtend = 0x4;
        public const uint UseSuppliedConfig = 0x20, Apply = 0x80, SaveToDatabase = 0x200, AllowChanges = 0x400;
        /// <summary>
        /// Byte sizes of DISPLAYCONFIG_PATH_INFO and DISPLAYCONFIG_MODE_INFO. The buffers are only
        /// passed through and are never parsed.
        /// </summary>
        public const int PathInfoSize = 72, ModeInfoSize = 64;

        /// <summary>
        /// Mirrors DISPLAY_DEVICEW; the field order and fixed string lengths must match for
        /// marshalling to work.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DisplayDevice
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        /// <summary>
        /// Mirrors the display variant of DEVMODEW; the union members are flattened to the display
        /// fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields;
            public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplayDevicesW")]
        public static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice info, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplaySettingsW")]
        public static extern bool EnumDisplaySettings(string device, int mode, ref DevMode info);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
        public static extern int ChangeDisplaySettingsEx(string device, ref DevMode mode, IntPtr window, uint flags, IntPtr parameter);

        /// <summary>
        /// The IntPtr overload lets a null mode be passed to apply the staged changes.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
        public static extern int ChangeDisplaySettingsEx(string? device, IntPtr mode, IntPtr window, uint flags, IntPtr parameter);

        [DllImport("user32.dll")]
        public static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);

        [DllImport("user32.dll")]
        public static extern int QueryDisplayConfig(uint flags, ref uint paths, byte[] pathArray, ref uint modes, byte[] modeArray, out uint topology);

        /// <summary>
        /// With OnlyActivePaths the topology pointer must be null, which this overload allows.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int QueryDisplayConfig(uint flags, ref uint paths, byte[] pathArray, ref uint modes, byte[] modeArray, IntPtr topology);

        /// <summary>
        /// Nullable arrays allow the topology-only call, which passes no paths or modes.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SetDisplayConfig(uint paths, byte[]? pathArray, uint modes, byte[]? modeArray, uint flags);
    }
}
