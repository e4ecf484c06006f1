namespace PixelShare.Services;

/// <summary>Merges mDNS (continuous) and UDP (per-scan) sightings into one
/// board list; fires <see cref="Changed"/> only when that list's membership
/// or order changes.</summary>
internal sealed class BoardDirectory
{
    /// <summary>A UDP sighting not refreshed for this long drops out of the
    /// list (covers hosts/VPNs that drop multicast).</summary>
    public static readonly TimeSpan UdpGrace = TimeSpan.FromSeconds(8);
    public const int MaxBoards = 64;

    private readonly Func<DateTime> _clock;
    private readonly object _lock = new();
    private IReadOnlyList<FoundBoard> _mdns = [];
    private readonly Dictionary<string, (FoundBoard Board, DateTime Seen)> _udp = new();
    private List<FoundBoard> _last = [];

    public BoardDirectory(Func<DateTime>? clock = null)
    {
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>Fires only when membership/order actually changes.</summary>
    public event Action? Changed;

    /// <summary>Latest full mDNS snapshot.</summary>
    public void SetMdns(IReadOnlyList<FoundBoard> boards)
    {
        // The snapshot replaces the previous one wholesale, so boards missing from it disappear.
        lock (_lock) _mdns = [.. boards.Take(MaxBoards)];
        Refresh();
    }

    /// <summary>One UDP sweep's answers.</summary>
    public void OnUdpScan(IEnumerable<FoundBoard> found)
    {
        var now = _clock();
        lock (_lock)
            foreach (var b in found.Where(b => _udp.Count < MaxBoards || _udp.ContainsKey(b.Id)))
                _udp[b.Id] = (b, now);
        Refresh();
    }

    public void Clear()
    {
        lock (_lock)
        {
            _mdns = [];
            _udp.Clear();
        }
        Refresh();
    }

    /// <summary>Current list (does not raise Changed).</summary>
    public IReadOnlyList<FoundBoard> Boards()
    {
        // Compute also prunes stale UDP entries here, but _last is left alone. The next Refresh
        // still compares against the older list.
        lock (_lock) return Compute();
    }

    /// <summary>Recompute; raise Changed only if membership/order changed.</summary>
    public void Refresh()
    {
        bool changed;
        lock (_lock)
        {
            var boards = Compute();
            changed = !boards.SequenceEqual(_last);
            _last = boards;
        }
        // Changed is raised after the lock is released, so handlers never run while holding it.
        if (changed) Changed?.Invoke();
    }

    private List<FoundBoard> Compute()
    {
        var now = _clock();
        // This mutates _udp, so callers must hold _lock.
        foreach (var stale in _udp.Where(e => now - e.Value.Seen > UdpGrace).Select(e => e.Key).ToList())
            _udp.Remove(stale);

        var merged = new Dictionary<string, FoundBoard>();
        // Each source is capped at 64 on its own, so the merged list can reach 128.
        foreach (var b in _mdns) merged[b.Id] = b;
        // A UDP sighting replaces an mDNS entry with the same id.
        foreach (var (board, _) in _udp.Values) merged[board.Id] = board;
        // Name order is cosmetic; the id tiebreak keeps the list deterministic
        // (the order feeds the membership check).
        return [.. merged.Values.OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
                                .ThenBy(b => b.Id, StringComparer.Ordinal)];
    }
}
