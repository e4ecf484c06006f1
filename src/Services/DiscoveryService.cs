/*
 * Runs mDNS discovery and a repeating UDP broadcast sweep, and feeds both into one BoardDirectory.
 * Start launches both, and Stop cancels the sweep loop, stops mDNS and empties the directory.
 */
namespace PixelShare.Services;

/// <summary>Orchestrates mDNS + UDP scanning into a BoardDirectory.</summary>
internal sealed class DiscoveryService : IDisposable
{
    private readonly BoardDirectory _directory;
    private readonly MdnsDiscovery _mdns;
    private CancellationTokenSource? _cts;

    public DiscoveryService(BoardDirectory directory)
    {
        _directory = directory;
        _mdns = new MdnsDiscovery(directory.SetMdns);
    }

    public void Start()
    {
        // A second Start while running does nothing. A Start after Stop begins again with a new
        // token.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _mdns.Start();
        _ = Task.Run(() => ScanLoopAsync(ct), ct);
    }

    public void Stop()
    {
        // Cancelling ends the loop at its next await, and the directory is cleared so no old
        // boards stay listed.
        _cts?.Cancel();
        _cts = null;
        _mdns.Stop();
        _directory.Clear();
    }

    /// <summary>Single UDP sweep, e.g. from a manual refresh.</summary>
    public Task ScanNowAsync() => ScanOnceAsync(CancellationToken.None);

    public void Dispose() => Stop();

    private async Task ScanLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await ScanOnceAsync(ct);
                // ScanOnceAsync returns early when there are no interfaces, so this Refresh is
                // what still ages out stale UDP entries.
                _directory.Refresh();
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task ScanOnceAsync(CancellationToken ct)
    {
        var targets = UdpDiscovery.BroadcastTargets(LocalInterface.List());
        if (targets.Count == 0) return;
        var found = await UdpDiscovery.ScanAsync(targets, ct: ct);
        _directory.OnUdpScan(found);
    }
}
