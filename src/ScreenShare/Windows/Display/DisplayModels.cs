/*
 * Immutable records: one display's position, size and state, and a snapshot of an optional linked
 * virtual display, driver status, topology key and projection mode.
 */
using System.Diagnostics.CodeAnalysis;

namespace ScreenShare.Windows.Display;

public sealed record DisplayInfo(
    string DeviceName,
    string FriendlyName,
    int X,
    int Y,
    int Width,
    int Height,
    bool IsPrimary,
    bool IsVirtual,
    bool IsActive)
{
    /// <summary>
    /// Appends the virtual, primary and inactive tags in that order, each only when its flag
    /// applies.
    /// </summary>
    public override string ToString() => $"{FriendlyName} · {Width}×{Height}{(IsVirtual ? " · 虚拟屏幕" : "")}{(IsPrimary ? " · 主屏幕" : "")}{(!IsActive ? " · 未启用" : "")}";
}

/// <summary>
/// Mode falls back to Unknown when omitted.
/// </summary>
public sealed record DisplaySnapshot(
    DisplayInfo? LinkedVirtualDisplay,
    string DriverStatus,
    string TopologyKey,
    ProjectionMode Mode = ProjectionMode.Unknown);
