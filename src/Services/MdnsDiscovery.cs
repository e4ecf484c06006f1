using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PixelShare.Services;

/// <summary>
/// Browses for _pixelshare._tcp boards on the local network.
///
/// Rather than one socket with "Any" bound on an unpredictable interface, it opens one socket per
/// usable interface for each round of queries and sends the same query on every one. A separate
/// listener on port 5353 joins the 224.0.0.251 multicast group on each interface.
/// </summary>
internal sealed class MdnsDiscovery : IDisposable
{
    private static readonly IPAddress Group = IPAddress.Parse("224.0.0.251");
    private const int MdnsPort = 5353;

    private readonly Action<IReadOnlyList<FoundBoard>> _onBoards;
    private readonly MdnsBrowser _browser = new();
    private readonly object _sockets = new();
    private readonly List<UdpClient> _open = new();
    private CancellationTokenSource? _cts;

    public MdnsDiscovery(Action<IReadOnlyList<FoundBoard>> onBoards) => _onBoards = onBoards;

    public void Start()
    {
        // Calling Start while it is already running does nothing. Stop clears `_cts`, so Start can
        // run again after it.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => ListenAsync(ct), ct);
        _ = Task.Run(() => AskAsync(ct), ct);
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Clearing `_cts` also cancels a delayed publish that is still waiting, because that
        // callback checks `_cts` before publishing.
        _cts = null;
        lock (_sockets)
        {
            foreach (var s in _open) s.Dispose();
            _open.Clear();
        }
    }

    public void Dispose() => Stop();

    private async Task AskAsync(CancellationToken ct)
    {
        try
        {
            for (var round = 0; !ct.IsCancellationRequested; round++)
            {
                // These sockets live for one round only. Disposing them after the delay also ends
                // their receive loops, which catch ObjectDisposedException.
                var sockets = new List<UdpClient>(); // opened fresh for each round

                foreach (var iface in LocalInterface.List())
                {
                    try
                    {
                        // Binding to the interface's own address makes the query leave on that
                        // interface. Port 0 takes an ephemeral port, so it never clashes with the
                        // listener on 5353.
                        var one = new UdpClient(new IPEndPoint(iface.Address, 0));
                        // Kept before the options are set, so a socket whose options fail is still
                        // disposed at the end of the round. Each socket is also registered in
                        // `_open`, so Stop can dispose it even halfway through a round.
                        sockets.Add(one);
                        lock (_sockets) _open.Add(one);
                        one.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
                            iface.Address.GetAddressBytes());
                        one.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                        _ = Task.Run(() => ReceiveLoopAsync(one, ct), ct);
                        await one.SendAsync(DnsMessage.Query(MdnsBrowser.ServiceName, DnsMessage.TypePtr, false), new IPEndPoint(Group, MdnsPort), ct);
                    }
                    catch (SocketException) { /* that interface can't do multicast — ignore it */ }
                }

                // A few quick rounds at first, then one every five seconds.
                await Task.Delay(round < 3 ? 1500 : 5000, ct);

                lock (_sockets)
                {
                    // Disposing under the lock keeps `_open` in step with Stop, which clears the
                    // same list.
                    foreach (var s in sockets) { s.Dispose(); _open.Remove(s); }
                }
                // Publishing once per round means boards that have expired drop off even when no
                // packets arrive.
                Publish();
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task ListenAsync(CancellationToken ct)
    {
        try
        {
            // Every interface, so announcements arriving on any of them are heard.
            // Disposed on every way out, a failed bind included.
            using var any = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = false };
            // ReuseAddress lets this socket share port 5353 with other mDNS software on the
            // machine. Without it the bind throws and discovery finds nothing.
            any.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            any.Client.Bind(new IPEndPoint(IPAddress.Any, MdnsPort)); // our query socket uses ephemeral ones
            foreach (var iface in LocalInterface.List())
            {
                try { any.JoinMulticastGroup(Group, iface.Address); }
                catch (SocketException) { // that NIC can't do multicast — the others still work
                }
            }
            // The listener is added only after binding succeeds, so Stop disposes it and that ends
            // its receive loop.
            lock (_sockets) _open.Add(any);
            await ReceiveLoopAsync(any, ct);
        }
        catch (SocketException) { /* port taken, or no multicast on this network — we just find nothing */ }
        catch (OperationCanceledException) { }
    }

    private async Task ReceiveLoopAsync(UdpClient socket, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult packet;
                try { packet = await socket.ReceiveAsync(ct); }
                // A receive can fail on its own socket (ICMP port-unreachable, or the adapter going away) —
                // that must not stop the loop.
                catch (SocketException) { continue; }
                var hosts = _browser.OnPacket(packet.Buffer, DateTime.UtcNow);
                // A single packet can trigger at most four A queries, and ShouldAsk lets each host
                // be asked at most once a second.
                foreach (var host in hosts.Take(4).Where(ShouldAsk))
                {
                    try { await socket.SendAsync(DnsMessage.Query(host, DnsMessage.TypeA, false), new IPEndPoint(Group, MdnsPort), ct); }
                    catch (SocketException) { }
                }
                PublishSoon();
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { }
    }

    private readonly object _throttle = new();
    private readonly Dictionary<string, long> _asked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starting at MinValue/2 keeps `now - _lastPublish` from overflowing, so the first PublishSoon
    /// publishes at once. MinValue itself would wrap around.
    /// </summary>
    private long _lastPublish = long.MinValue / 2;

    /// <summary>
    /// One question per host per second, whatever arrives.
    /// </summary>
    private bool ShouldAsk(string host)
    {
        var now = Environment.TickCount64;
        lock (_throttle)
        {
            if (_asked.TryGetValue(host, out var at) && now - at < 1000) return false;
            // Clearing the whole table keeps memory bounded at 64 hosts. A cleared host may then
            // be asked again before its second is up.
            if (_asked.Count >= 64) _asked.Clear(); // only "recent" matters here
            _asked[host] = now;
            return true;
        }
    }

    private void Publish()
    {
        lock (_throttle) _lastPublish = Environment.TickCount64;
        _onBoards(_browser.Boards(DateTime.UtcNow));
    }

    // Every received packet asks for a publish; they are coalesced to at most one per PublishEveryMs.
    private bool _publishPending;
    private const int PublishEveryMs = 250;
    private void PublishSoon()
    {
        int wait;
        lock (_throttle)
        {
            if (_publishPending) return;
            // Example: the last publish was 100 ms ago, so wait is 150. At 300 ms ago the result
            // is negative, gets clamped to 0, and the publish happens now.
            wait = (int)Math.Max(0, PublishEveryMs - (Environment.TickCount64 - _lastPublish));
            // The pending flag is set only for a delayed publish. Immediate publishes are not
            // coalesced.
            if (wait > 0) _publishPending = true;
        }
        if (wait == 0) Publish();
        else Task.Delay(wait).ContinueWith(_ =>
        {
            lock (_throttle) _publishPending = false;
            // After Stop, the delayed publish is skipped.
            if (_cts is not null) Publish();
        }, TaskScheduler.Default);
    }
}
