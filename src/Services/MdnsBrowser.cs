using System.Net;

namespace PixelShare.Services;

/// <summary>
/// Keeps the mDNS records received for _pixelshare._tcp boards and turns them into a list of boards.
/// </summary>
internal sealed class MdnsBrowser
{
    public const string ServiceName = "_pixelshare._tcp.local";

    /// <summary>
    /// One lock guards all four tables, because OnPacket and Boards are called from different
    /// threads.
    /// </summary>
    private readonly object _lock = new();

    // Instance name → when its PTR record expires.
    private readonly Dictionary<string, DateTime> _instances = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (SrvRecord Record, DateTime Expires)> _srv = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (TxtRecord Record, DateTime Expires)> _txt = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (IPAddress Address, DateTime Expires)> _addr = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Feed one received packet in; returns the host names worth resolving with their own question.</summary>
    public List<string> OnPacket(ReadOnlySpan<byte> data, DateTime now)
    {
        // Parsing happens outside the lock, so only the table updates hold it.
        var records = DnsMessage.ParseRecords(data);
        lock (_lock)
        {
            // A records are handled in a second pass, so SRV records from the same packet are
            // already in `_srv` when their addresses are checked.
            foreach (var record in records.Where(r => r is not ARecord))
            {
                // Capped like the address table: these records come from whoever is on the network.
                var exp = now + TimeSpan.FromSeconds(Math.Min(record.Ttl, MaxTtlSeconds));
                switch (record)
                {
                    // The PTR target must itself be one of our instance names, or the pointer is
                    // ignored.
                    case PtrRecord p when p.Name.Equals(ServiceName, StringComparison.OrdinalIgnoreCase) && IsOurs(p.Target):
                        // A goodbye PTR forgets the instance with its SRV and TXT. The host
                        // address stays, since other instances may share it.
                        if (p.Ttl == 0) Forget(p.Target); else Put(_instances, p.Target, exp);
                        break;
                    case SrvRecord s when IsOurs(s.Name):
                        if (s.Ttl == 0) _srv.Remove(s.Name); else Put(_srv, s.Name, (s, exp));
                        break;
                    case TxtRecord t when IsOurs(t.Name):
                        if (t.Ttl == 0) _txt.Remove(t.Name); else Put(_txt, t.Name, (t, exp));
                        break;
                }
            }

            foreach (var record in records.OfType<ARecord>())
            {
                // TTL 0 is "go away" rather than "already expired" — a board shutting down says goodbye.
                if (record.Ttl == 0) { _addr.Remove(record.Name); continue; }
                // Only answers for targets already in the table above — unrelated devices'
                // chatter can't flood the caches (mDNS itself has no other admission control).
                if (!_srv.Values.Any(s => s.Record.Target.Equals(record.Name, StringComparison.OrdinalIgnoreCase))) continue;
                Put(_addr, record.Name, (record.Address, now + TimeSpan.FromSeconds(Math.Min(record.Ttl, MaxTtlSeconds))));
            }

            // Hosts of known instances that have no address yet are worth asking about.
            return _instances.Keys
                .Where(i => _srv.TryGetValue(i, out var s) && !_addr.ContainsKey(s.Record.Target))
                .Select(i => _srv[i].Record.Target)
                .Distinct()
                .ToList();
        }
    }

    // Only instances of our own service type; anything else is some other device's and is ignored.
    private static bool IsOurs(string instance)
        => instance.EndsWith("." + ServiceName, StringComparison.OrdinalIgnoreCase);

    public const int MaxEntries = 64;
    public const int MaxTtlSeconds = 600;

    /// <summary>
    /// Admission only when there's room, and while there's room everything is kept. An entry that is
    /// already there may always be refreshed, so new names can never push a board's records out.
    /// </summary>
    private static void Put<T>(Dictionary<string, T> map, string key, T value)
    {
        // Example: with 64 entries a new key is dropped, while an existing key is still updated.
        if (map.Count < MaxEntries || map.ContainsKey(key)) map[key] = value;
    }

    private void Forget(string instance)
    {
        _instances.Remove(instance);
        _srv.Remove(instance);
        _txt.Remove(instance);
    }

    public List<FoundBoard> Boards(DateTime now)
    {
        lock (_lock)
        {
            // Expired entries are dropped at the moment the list is asked for.
            foreach (var instance in _instances.Where(e => e.Value <= now).Select(e => e.Key).ToList()) Forget(instance);
            foreach (var name in _srv.Where(e => e.Value.Expires <= now).Select(e => e.Key).ToList()) _srv.Remove(name);
            foreach (var name in _txt.Where(e => e.Value.Expires <= now).Select(e => e.Key).ToList()) _txt.Remove(name);
            foreach (var name in _addr.Where(e => e.Value.Expires <= now).Select(e => e.Key).ToList()) _addr.Remove(name);

            var boards = new List<FoundBoard>();
            foreach (var instance in _instances.Keys)
            {
                if (!_srv.TryGetValue(instance, out var srv)) continue;
                if (srv.Expires <= now) continue;
                if (!_addr.TryGetValue(srv.Record.Target, out var a)) continue;
                // Without a TXT record the payload is empty, so the id falls back to the name and
                // the board is not pinned.
                var payload = _txt.TryGetValue(instance, out var txt) ? txt.Record.Values : new Dictionary<string, string>();
                // Example: "Board A._pixelshare._tcp.local" becomes "Board A".
                var name = instance.EndsWith("." + ServiceName, StringComparison.OrdinalIgnoreCase)
                    ? instance[..^(ServiceName.Length + 1)] : instance;
                payload.TryGetValue("id", out var id);
                payload.TryGetValue("pin", out var pinned);
                // An id from the TXT record takes precedence over the name. Only the exact value
                // "1" counts as pinned.
                boards.Add(new FoundBoard(string.IsNullOrEmpty(id) ? name : id, name,
                    a.Address.ToString(), srv.Record.Port, -1, null, pinned == "1"));
            }
            return boards;
        }
    }
}
