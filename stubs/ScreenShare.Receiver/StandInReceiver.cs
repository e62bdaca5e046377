// STAND-IN: this is not the TV receiver. It stands in for the receiver that the ScreenShare
// client discovers, pairs with and casts to, so the client can be run and tested on one machine.
// It speaks the client's protocol (length-prefixed JSON control frames and MPEG-TS media frames
// on TCP, JSON datagrams for discovery), shows a six-digit PIN, issues tokens, accepts a stream
// only with a token it issued, and counts the video bytes it receives instead of showing them.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace ScreenShare.Receiver;

public sealed class StandInReceiver : IDisposable
{
    public const int DefaultDiscoveryPort = 48620;
    private const int AnnouncePort = 48621;
    private const byte ControlFrame = 1;
    private const byte MediaFrame = 2;
    private const int MaxControlBytes = 64 * 1024;

    private readonly int _requestedPort;
    private readonly int? _discoveryPort;
    private readonly IPAddress? _announceTo;
    private readonly ConcurrentDictionary<string, byte> _tokens = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<NetworkStream, byte> _streams = new();
    private readonly CancellationTokenSource _stop = new();
    private TcpListener? _listener;
    private UdpClient? _discovery;
    private long _bytesReceived;

    /// <param name="controlPort">TCP port for pairing and streams; 0 takes a free one.</param>
    /// <param name="discoveryPort">UDP port answering probes; null answers none.</param>
    /// <param name="announceTo">Where heartbeat announcements go; null sends none.</param>
    public StandInReceiver(string name, int controlPort, int? discoveryPort, IPAddress? announceTo)
    {
        Name = name;
        _requestedPort = controlPort;
        _discoveryPort = discoveryPort;
        _announceTo = announceTo;
    }

    public string Name { get; }
    public string Id { get; } = Guid.NewGuid().ToString();
    public string Pin { get; } = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    public int ControlPort { get; private set; }
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);
    private bool Busy => !_streams.IsEmpty;

    public event Action<string>? Log;

    public void Start()
    {
        _listener = new TcpListener(IPAddress.Any, _requestedPort);
        _listener.Start();
        ControlPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync(_listener, _stop.Token);
        if (_discoveryPort is { } port)
        {
            _discovery = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
            _discovery.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _discovery.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            _ = AnswerProbesAsync(_discovery, _stop.Token);
            if (_announceTo is not null) _ = AnnounceAsync(_discovery, _announceTo, _stop.Token);
        }
    }

    /// <summary>Tells every client that is casting that the stream has ended.</summary>
    public async Task EndStreamsAsync()
    {
        foreach (var stream in _streams.Keys)
        {
            try { await WriteControlAsync(stream, new { type = "end" }, CancellationToken.None); }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }

    private byte[] Announcement() => JsonSerializer.SerializeToUtf8Bytes(new
    {
        type = "announce",
        id = Id,
        name = Name,
        port = ControlPort,
        busy = Busy
    });

    private async Task AnswerProbesAsync(UdpClient socket, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var datagram = await socket.ReceiveAsync(ct);
                using var probe = JsonDocument.Parse(datagram.Buffer);
                if (probe.RootElement.ValueKind == JsonValueKind.Object &&
                    probe.RootElement.TryGetProperty("type", out var type) && type.GetString() == "probe")
                {
                    var answer = Announcement();
                    await socket.SendAsync(answer, datagram.RemoteEndPoint, ct);
                }
            }
            catch (JsonException) { }
            catch (SocketException) { }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
        }
    }

    /// <summary>The heartbeat: an announcement every two seconds.</summary>
    private async Task AnnounceAsync(UdpClient socket, IPAddress address, CancellationToken ct)
    {
        var target = new IPEndPoint(address, AnnouncePort);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await socket.SendAsync(Announcement(), target, ct);
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
            catch (SocketException) { }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
        }
    }

    private async Task AcceptAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            _ = ServeAsync(client, ct);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                var first = await ReadFrameAsync(stream, ct);
                if (first is not (ControlFrame, var payload)) return;
                using var request = JsonDocument.Parse(payload);
                var root = request.RootElement;
                switch (Text(root, "type"))
                {
                    case "pair":
                        await PairAsync(stream, root, ct);
                        break;
                    case "stream":
                        await ReceiveStreamAsync(stream, root, ct);
                        break;
                    default:
                        await WriteControlAsync(stream, new { type = "error", message = "未知请求。" }, ct);
                        break;
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or OperationCanceledException or ObjectDisposedException)
            {
                Log?.Invoke("Connection closed: " + ex.Message);
            }
        }
    }

    private async Task PairAsync(NetworkStream stream, JsonElement request, CancellationToken ct)
    {
        if (Text(request, "pin") != Pin)
        {
            Log?.Invoke($"Pairing refused for {Text(request, "clientName")}: wrong PIN");
            await WriteControlAsync(stream, new { type = "error", message = "配对码不正确，请输入电视上显示的配对码。" }, ct);
            return;
        }
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        _tokens[token] = 0;
        Log?.Invoke($"Paired with {Text(request, "clientName")} ({Text(request, "clientId")})");
        await WriteControlAsync(stream, new { type = "paired", token, receiverId = Id }, ct);
    }

    private async Task ReceiveStreamAsync(NetworkStream stream, JsonElement request, CancellationToken ct)
    {
        if (Text(request, "token") is not { } token || !_tokens.ContainsKey(token))
        {
            Log?.Invoke("Stream refused: token not issued by this receiver");
            await WriteControlAsync(stream, new { type = "error", code = "unauthorized", message = "配对已失效，请重新配对。" }, ct);
            return;
        }
        await WriteControlAsync(stream, new { type = "accepted" }, ct);
        Log?.Invoke($"Streaming {Format(request)}");
        _streams[stream] = 0;
        try
        {
            while (await ReadFrameAsync(stream, ct) is var (kind, payload))
            {
                if (kind == MediaFrame)
                {
                    var total = Interlocked.Add(ref _bytesReceived, payload.Length);
                    if (total / (1024 * 1024) != (total - payload.Length) / (1024 * 1024))
                        Log?.Invoke($"Received {total / (1024 * 1024)} MiB");
                }
                else
                {
                    using var message = JsonDocument.Parse(payload);
                    Log?.Invoke($"Format changed to {Format(message.RootElement)}");
                }
            }
            Log?.Invoke("Stream ended by the client");
        }
        finally
        {
            _streams.TryRemove(stream, out _);
        }
    }

    private static string Format(JsonElement message)
        => $"{Number(message, "width")} x {Number(message, "height")} at {Number(message, "fps")} fps, {Number(message, "bitrateKbps")} kbps";

    private static int Number(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.TryGetInt32(out var number) ? number : 0;

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static async Task WriteControlAsync(Stream stream, object message, CancellationToken ct)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message);
        var header = new byte[5];
        header[0] = ControlFrame;
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), payload.Length);
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(payload, ct);
    }

    private static async Task<(byte, byte[])?> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[5];
        var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, ct);
        if (read == 0) return null;
        if (read < header.Length) throw new EndOfStreamException();
        var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1));
        if (length < 0 || (header[0] == ControlFrame && length > MaxControlBytes))
            throw new InvalidDataException("Oversized frame.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, ct);
        return (header[0], payload);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener?.Stop();
        _discovery?.Dispose();
    }
}
