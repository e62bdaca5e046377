using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace ScreenShare.Windows.Transport;

/// <summary>
/// Finds receivers. A probe datagram goes to each receiver's discovery port; receivers answer it
/// and also announce themselves every few seconds, on the client's announce port. Every
/// announcement raises ReceiversChanged with the whole current list, so a receiver's LastSeen
/// advances with each heartbeat, and a receiver unseen for a while drops out of the list.
/// </summary>
public sealed class DiscoveryService : IDisposable
{
    private static readonly TimeSpan Expiry = TimeSpan.FromSeconds(8);
    private static readonly byte[] Probe = JsonSerializer.SerializeToUtf8Bytes(new { type = "probe" });
    private readonly object _gate = new();
    private readonly Dictionary<string, ReceiverInfo> _receivers = new(StringComparer.Ordinal);
    // Addresses probed by hand: receivers on other networks whose heartbeats do not reach us.
    private readonly HashSet<IPAddress> _manual = [];
    private readonly CancellationTokenSource _stop = new();
    private UdpClient? _socket;
    private Timer? _timer;

    public event Action<IReadOnlyList<ReceiverInfo>>? ReceiversChanged;

    /// <summary>Listens for announcements and probes every local IPv4 network by broadcast.</summary>
    public void Start()
    {
        var socket = EnsureListening();
        _timer ??= new Timer(_ => ExpireAndProbe(), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
        try
        {
            Send(socket, IPAddress.Broadcast);
        }
        catch (SocketException)
        {
            // No network yet: the timer probes again every two seconds.
        }
    }

    /// <summary>
    /// Sends the probe to one address, and again on every tick, so a receiver whose heartbeats
    /// cannot reach us stays listed; the answer arrives through ReceiversChanged.
    /// </summary>
    public void AddManualProbe(string ipv4)
    {
        var address = IPAddress.Parse(ipv4);
        var socket = EnsureListening();
        lock (_gate) _manual.Add(address);
        Send(socket, address);
    }

    private UdpClient EnsureListening()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_stop.IsCancellationRequested, this);
            if (_socket is not null) return _socket;
            var socket = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
            socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Client.Bind(new IPEndPoint(IPAddress.Any, Protocol.AnnouncePort));
            _socket = socket;
            _ = ReceiveAsync(socket, _stop.Token);
            return socket;
        }
    }

    private static void Send(UdpClient socket, IPAddress address)
        => socket.Send(Probe, Probe.Length, new IPEndPoint(address, Protocol.DiscoveryPort));

    private void ExpireAndProbe()
    {
        var socket = _socket;
        if (socket is null || _stop.IsCancellationRequested) return;
        IReadOnlyList<ReceiverInfo>? changed = null;
        List<IPAddress> manual;
        lock (_gate)
        {
            var cutoff = DateTimeOffset.UtcNow - Expiry;
            var stale = _receivers.Values.Where(r => r.LastSeen < cutoff).Select(r => r.Id).ToList();
            foreach (var id in stale) _receivers.Remove(id);
            if (stale.Count > 0) changed = _receivers.Values.ToList();
            manual = _manual.ToList();
        }
        if (changed is not null) ReceiversChanged?.Invoke(changed);
        // Directed broadcasts reach receivers on every local network, also where the limited
        // broadcast is routed out of one interface only.
        foreach (var address in LocalBroadcastAddresses().Concat(manual))
        {
            try { Send(socket, address); }
            catch (SocketException) { }
            // Dispose does not wait for a running tick: one that meets the closed socket ends.
            catch (ObjectDisposedException) { return; }
        }
    }

    private static IEnumerable<IPAddress> LocalBroadcastAddresses()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var address = unicast.Address.GetAddressBytes();
                var mask = unicast.IPv4Mask.GetAddressBytes();
                for (var i = 0; i < 4; i++) address[i] |= (byte)~mask[i];
                yield return new IPAddress(address);
            }
        }
    }

    private async Task ReceiveAsync(UdpClient socket, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await socket.ReceiveAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            if (Parse(datagram) is not { } receiver) continue;
            IReadOnlyList<ReceiverInfo> list;
            lock (_gate)
            {
                // A receiver heard on two addresses (heartbeats from one, probe answers from
                // another) keeps the address it has while its entry is fresh, so a stream to it
                // is not restarted; only the rest is refreshed.
                if (_receivers.TryGetValue(receiver.Id, out var known) && known.LastSeen >= DateTimeOffset.UtcNow - Expiry)
                    receiver = receiver with { Address = known.Address };
                _receivers[receiver.Id] = receiver;
                list = _receivers.Values.ToList();
            }
            ReceiversChanged?.Invoke(list);
        }
    }

    /// <summary>
    /// An announcement {type:"announce", id, name, port, busy}; the id is kept in the lowercase
    /// Guid form, which pairing returns and the paired list is keyed by.
    /// </summary>
    private static ReceiverInfo? Parse(UdpReceiveResult datagram)
    {
        try
        {
            using var document = JsonDocument.Parse(datagram.Buffer);
            var root = document.RootElement;
            if (Protocol.GetString(root, "type") != "announce" ||
                !Guid.TryParse(Protocol.GetString(root, "id"), out var id) ||
                Protocol.GetString(root, "name") is not { Length: > 0 } name ||
                !root.TryGetProperty("port", out var port) || !port.TryGetInt32(out var portNumber) ||
                portNumber is <= 0 or > 65535)
            {
                return null;
            }
            var busy = root.TryGetProperty("busy", out var busyElement) && busyElement.ValueKind == JsonValueKind.True;
            return new ReceiverInfo(id.ToString(), name, datagram.RemoteEndPoint.Address, portNumber, busy, DateTimeOffset.UtcNow);
        }
        // A non-number port or a string that is not valid UTF-8 throws InvalidOperationException:
        // like any other datagram that is not an announcement, it is skipped.
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_stop.IsCancellationRequested) return;
            _stop.Cancel();
            _timer?.Dispose();
            _socket?.Dispose();
        }
    }
}
