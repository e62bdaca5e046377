using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;

namespace ScreenShare.Windows.Transport;

/// <summary>An open control connection to a receiver; disposing it closes the socket.</summary>
public sealed class ProtocolConnection : IDisposable
{
    private readonly TcpClient _client;

    internal ProtocolConnection(TcpClient client)
    {
        _client = client;
        Stream = client.GetStream();
    }

    public Stream Stream { get; }

    public void Dispose() => _client.Dispose();
}

/// <summary>
/// The receiver protocol. On the TCP connection every frame is one kind byte, a big-endian
/// 32-bit length and that many payload bytes: kind 1 carries one UTF-8 JSON control message,
/// kind 2 a piece of the MPEG-TS video stream. Discovery uses JSON datagrams on UDP.
/// </summary>
public static class Protocol
{
    public const int DiscoveryPort = 48620;
    public const int AnnouncePort = 48621;
    internal const byte ControlFrame = 1;
    internal const byte MediaFrame = 2;
    /// <summary>Control messages are small; anything larger is refused before it is read.</summary>
    internal const int MaxControlBytes = 64 * 1024;
    private const int TokenLength = 43;

    /// <summary>The client id must be a Guid; anything else throws.</summary>
    public static void ValidateIdentity(string clientId)
    {
        if (!Guid.TryParse(clientId, out _))
            throw new ArgumentException("The client id must be a Guid.", nameof(clientId));
    }

    public static async Task<ProtocolConnection> ConnectAsync(ReceiverInfo receiver, CancellationToken cancellationToken)
    {
        var client = new TcpClient(receiver.Address.AddressFamily) { NoDelay = true };
        try
        {
            await client.ConnectAsync(receiver.Address, receiver.Port, cancellationToken).ConfigureAwait(false);
            return new ProtocolConnection(client);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public static Task WriteControlAsync(Stream stream, object message, CancellationToken cancellationToken)
        => WriteFrameAsync(stream, ControlFrame, JsonSerializer.SerializeToUtf8Bytes(message), cancellationToken);

    /// <summary>Reads the next control message; a media frame or an oversized message is a protocol error.</summary>
    public static async Task<JsonDocument> ReadControlAsync(Stream stream, CancellationToken cancellationToken)
    {
        var (kind, payload) = await ReadFrameAsync(stream, cancellationToken).ConfigureAwait(false)
            ?? throw new EndOfStreamException("The receiver closed the connection.");
        if (kind != ControlFrame)
            throw new InvalidDataException("The receiver sent an unexpected frame.");
        return JsonDocument.Parse(payload);
    }

    internal static async Task WriteFrameAsync(Stream stream, byte kind, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        var header = new byte[5];
        header[0] = kind;
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), payload.Length);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The next frame, or null when the peer closed the connection between frames.</summary>
    internal static async Task<(byte Kind, byte[] Payload)?> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[5];
        var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        if (read == 0) return null;
        if (read < header.Length) throw new EndOfStreamException("The connection ended inside a frame.");
        var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1));
        if (length < 0 || (header[0] == ControlFrame && length > MaxControlBytes))
            throw new InvalidDataException("The receiver sent an oversized control message.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return (header[0], payload);
    }

    public static string? GetString(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) &&
           value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>A token is 43 base64url characters (32 random bytes).</summary>
    public static bool IsToken([NotNullWhen(true)] string? token)
        => token is { Length: TokenLength } && token.All(static c => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_');
}
