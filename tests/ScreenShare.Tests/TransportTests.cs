using System.Net;
using System.Threading.Channels;
using ScreenShare.Receiver;
using ScreenShare.Windows.Transport;

namespace ScreenShare.Tests;

/// <summary>The client's transport against the stand-in receiver on loopback.</summary>
public class TransportTests : IDisposable
{
    readonly StandInReceiver _receiver = new("客厅电视", 0, null, null);
    readonly string _clientId = Guid.NewGuid().ToString();

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh receiver and client id.
    /// </summary>
    public TransportTests() => _receiver.Start();

    public void Dispose() => _receiver.Dispose();

    /// <summary>
    /// Reads the control port back from the receiver instead of assuming one.
    /// </summary>
    ReceiverInfo Info => new(_receiver.Id, _receiver.Name, IPAddress.Loopback, _receiver.ControlPort, false, DateTimeOffset.UtcNow);

    /// <summary>
    /// Each read starts a new 15 s budget.
    /// </summary>
    static CancellationToken Timeout => new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token;

    [Fact]
    public async Task PairingSucceedsWithTheRightPinAndFailsWithTheReceiversMessage()
    {
        var result = await PairingClient.PairAsync(Info, _clientId, "PC", _receiver.Pin, Timeout);
        Assert.Equal(_receiver.Id, result.ReceiverId);
        Assert.True(Protocol.IsToken(result.Token));

        // Any PIN other than the receiver's, so pairing has to fail.
        var wrong = _receiver.Pin == "000000" ? "111111" : "000000";
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => PairingClient.PairAsync(Info, _clientId, "PC", wrong, Timeout));
        // The receiver's own message is surfaced unchanged.
        Assert.Equal("配对码不正确，请输入电视上显示的配对码。", error.Message);
    }

    [Fact]
    public async Task AFiveDigitPinIsRefusedBeforeConnecting()
    {
        // Nothing listens on this port: a connection attempt would fail with a socket error.
        var closed = Info with { Port = 1 };
        // An ArgumentException, not a socket error, shows the PIN is checked before any
        // connection.
        await Assert.ThrowsAsync<ArgumentException>(
            () => PairingClient.PairAsync(closed, _clientId, "PC", "12345", Timeout));
    }

    [Fact]
    public async Task DiscoveryReportsTheReceiverAfterAManualProbe()
    {
        // Unlike the fixture's receiver, this one is given the default discovery port.
        using var receiver = new StandInReceiver("卧室电视", 0, StandInReceiver.DefaultDiscoveryPort, null);
        receiver.Start();
        using var discovery = new DiscoveryService();
        // Continuations run asynchronously, so the test does not resume on the thread raising
        // ReceiversChanged.
        var found = new TaskCompletionSource<ReceiverInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        var dropped = false;
        discovery.ReceiversChanged += list =>
        {
            // dropped is set only when the receiver leaves the list after it was found.
            if (list.FirstOrDefault(r => r.Id == receiver.Id) is { } info) found.TrySetResult(info);
            else if (found.Task.IsCompleted) dropped = true;
        };
        // As the client does: the periodic probing and expiry, then the address typed in.
        discovery.Start();
        discovery.AddManualProbe("127.0.0.1");
        var seen = await found.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("卧室电视", receiver.ControlPort, false), (seen.Name, seen.Port, seen.Busy));
        Assert.True(IPAddress.IsLoopback(seen.Address));

        // The receiver sends no heartbeat (and, where .ci/run isolates the network, hears no
        // broadcast): only probing its address again keeps it listed past the 8 s expiry.
        await Task.Delay(TimeSpan.FromSeconds(11));
        Assert.False(dropped);
    }

    [Fact]
    public async Task ADatagramWithAStringPortDoesNotStopDiscovery()
    {
        using var discovery = new DiscoveryService();
        var id = Guid.NewGuid().ToString();
        var found = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        discovery.ReceiversChanged += list =>
        {
            if (list.Any(r => r.Id == id)) found.TrySetResult();
        };
        discovery.AddManualProbe("127.0.0.1");
        using var sender = new System.Net.Sockets.UdpClient();
        var to = new IPEndPoint(IPAddress.Loopback, Protocol.AnnouncePort);
        // The string port goes first. Discovery must skip it and keep listening, so the numeric
        // datagram after it still gets the receiver listed.
        foreach (var port in new object[] { "48622", 48622 })
        {
            await sender.SendAsync(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { type = "announce", id, name = "书房电视", port }), to);
            await Task.Delay(200);
        }
        await found.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task AStreamWithATokenTheReceiverDidNotIssueRequiresPairing()
    {
        var ready = false;
        // Forty-three 'A's look like a token but were never issued, so the receiver refuses the
        // stream.
        await Assert.ThrowsAsync<PairingRequiredException>(() => new FfmpegStreamer().RunAsync(
            Info, _clientId, new string('A', 43), null, new StreamOptions("ffmpeg"), _ => { }, Timeout,
            Channel.CreateUnbounded<StreamOptions>().Reader,
            (_, _) => Task.FromResult(new CaptureRegion(0, 0, 1, 1)),
            _ => { ready = true; return Task.FromResult(new CaptureRegion(0, 0, 1, 1)); }));
        // The last callback must not run once the receiver has refused the token.
        Assert.False(ready);
    }

    [Fact]
    public async Task AStreamAppliesAFormatUpdateInItsSessionAndEndsWhenTheReceiverEndsIt()
    {
        var token = (await PairingClient.PairAsync(Info, _clientId, "PC", _receiver.Pin, Timeout)).Token;
        // Capacity 1 holds the one update this test sends.
        var updates = Channel.CreateBounded<StreamOptions>(1);
        var prepared = new TaskCompletionSource<StreamOptions>(TaskCreationOptions.RunContinuationsAsynchronously);
        var run = new FfmpegStreamer().RunAsync(Info, _clientId, token, null, new StreamOptions(FakeEncoder()),
            _ => { }, Timeout, updates.Reader,
            (format, _) => { prepared.TrySetResult(format); return Task.FromResult(new CaptureRegion(0, 0, 1280, 720)); },
            _ => Task.FromResult(new CaptureRegion(0, 0, 1920, 1080)));

        // Waits for the first data so the update arrives in a session already running.
        await WaitUntil(() => _receiver.BytesReceived > 0);
        var update = new StreamOptions(FakeEncoder(), 1280, 720);
        await updates.Writer.WriteAsync(update);
        // The prepare callback must receive exactly the update that was written.
        Assert.Equal(update, await prepared.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        var before = _receiver.BytesReceived;
        // Data must keep flowing after the update, within the same run.
        await WaitUntil(() => _receiver.BytesReceived > before);
        // A completed channel is normal: the same session keeps sending and does not end.
        updates.Writer.Complete();
        await Task.Delay(200);
        var afterComplete = _receiver.BytesReceived;
        await WaitUntil(() => _receiver.BytesReceived > afterComplete);
        Assert.False(run.IsCompleted);

        await _receiver.EndStreamsAsync();
        // Ending from the receiver completes the run without an exception.
        await run.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task CancellingAStreamThrowsOperationCanceled()
    {
        var token = (await PairingClient.PairAsync(Info, _clientId, "PC", _receiver.Pin, Timeout)).Token;
        using var cancel = new CancellationTokenSource();
        var run = new FfmpegStreamer().RunAsync(Info, _clientId, token, null, new StreamOptions(FakeEncoder()),
            _ => { }, cancel.Token, Channel.CreateUnbounded<StreamOptions>().Reader,
            (_, _) => Task.FromResult(new CaptureRegion(0, 0, 1, 1)),
            _ => Task.FromResult(new CaptureRegion(0, 0, 1, 1)));
        await WaitUntil(() => _receiver.BytesReceived > 0);
        cancel.Cancel();
        // ThrowsAny also accepts TaskCanceledException and other subclasses.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    /// <summary>An encoder that writes a little data every 50 ms until it is killed.</summary>
    static string FakeEncoder()
    {
        // Written once into the temporary data folder and reused by later calls.
        var path = Path.Combine(TestFolders.UserData, "fake-ffmpeg.sh");
        if (!File.Exists(path))
        {
            File.WriteAllText(path, "#!/bin/sh\nwhile true; do printf 'TS-PACKET'; sleep 0.05; done\n");
            // Outside Windows the script needs the execute bit to be started.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        return path;
    }

    static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 20 ms and fails the test after 10 s.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }
}
