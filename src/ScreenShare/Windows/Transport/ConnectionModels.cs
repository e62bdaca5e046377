using System.Net;

namespace ScreenShare.Windows.Transport;

/// <summary>A receiver discovered on the network.</summary>
public sealed record ReceiverInfo(
    string Id,
    string Name,
    IPAddress Address,
    int Port,
    bool Busy,
    DateTimeOffset LastSeen);

/// <summary>Successful pairing credentials.</summary>
public sealed record PairResult(string Token, string ReceiverId);

/// <summary>A rectangle on the virtual desktop to capture.</summary>
public sealed record CaptureRegion(
    int X,
    int Y,
    int Width,
    int Height,
    string? DeviceName = null,
    bool IsMirrored = false);

/// <summary>Capture and encoding configuration.</summary>
public sealed record StreamOptions(
    string FfmpegPath,
    int Width = 1920,
    int Height = 1080,
    int Fps = 30,
    int BitrateKbps = 6000,
    string Encoder = "libx264");
