using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace PixelShare.Services;

/// <summary>UDP LAN discovery: PSD1 QUERYs broadcast to port 47802 draw
/// PSD1 ANSWERs back to the sending socket.</summary>
internal static class UdpDiscovery
{
    public const int Port = 47802;
    /// <summary>
    /// Every packet is these 4 magic bytes, then one type byte, then an optional UTF-8 JSON body.
    /// </summary>
    private static readonly byte[] Magic = "PSD1"u8.ToArray();

    /// <summary>QUERY message (M = 0x51).</summary>
    public static byte[] QueryPacket() => [.. Magic, 0x51];

    /// <summary>ANSWER message (M = 0x41) with JSON body
    /// {id, name, port, code, freeTiles, pin}; id is required.</summary>
    public static byte[] AnswerPacket(string id, string name, int port = 47800, string? code = null,
                                      int freeTiles = 4, bool pin = false)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["id"] = id, ["name"] = name, ["port"] = port, ["code"] = code,
            ["freeTiles"] = freeTiles, ["pin"] = pin,
        });
        return [.. Magic, 0x41, .. Encoding.UTF8.GetBytes(body)];
    }

    /// <summary>Parse a PSD1 ANSWER into a board (endpoint is the datagram
    /// source). Null for anything not a well-formed answer with an id.</summary>
    public static FoundBoard? ParseAnswer(ReadOnlySpan<byte> data, string address)
    {
        // At least one body byte is required after the 5-byte header. A bare header never reaches
        // the JSON parser.
        if (data.Length < 6 || !data[..4].SequenceEqual(Magic) || data[4] != 0x41)
            return null;
        try
        {
            // The body is copied to an array because JsonDocument.Parse does not take a span.
            using var doc = JsonDocument.Parse(data[5..].ToArray());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String)
                return null;
            var name = root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString()! : "";
            // A missing, non-number or non-Int32 port falls back to 47800. The value is not
            // range-checked here.
            var port = root.TryGetProperty("port", out var p) && p.ValueKind == JsonValueKind.Number &&
                       p.TryGetInt32(out var pv) ? pv : 47800;
            var free = root.TryGetProperty("freeTiles", out var f) && f.ValueKind == JsonValueKind.Number &&
                       f.TryGetInt32(out var fv) ? fv : 4;
            string? code = root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString() : null;
            // Only a JSON true sets pin. Strings like "true" or the number 1 read as false.
            var pin = root.TryGetProperty("pin", out var pn) && pn.ValueKind == JsonValueKind.True;
            // A missing or empty name shows the first 8 characters of the id, so "a1b2c3d4e5"
            // shows as "a1b2c3d4". Shorter ids are shown whole.
            return new FoundBoard(idEl.GetString()!,
                name.Length > 0 ? name : idEl.GetString()![..Math.Min(8, idEl.GetString()!.Length)],
                address, port, free, code, pin);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>destination:port pairs per interface: its subnet broadcast
    /// plus limited broadcast (some hosts block one or the other).</summary>
    public static List<Target> BroadcastTargets(IEnumerable<LocalInterface> interfaces, int port = Port)
    {
        var targets = new List<Target>();
        foreach (var nic in interfaces)
        {
            // Each interface yields two targets, so N interfaces send 2N queries.
            targets.Add(new Target(nic.Address, nic.Broadcast, port));
            targets.Add(new Target(nic.Address, IPAddress.Broadcast, port));
        }
        return targets;
    }

    /// <summary>One (local bind, destination) send pair. Binding a distinct
    /// ephemeral port per NIC keeps parallel sockets off ANY.</summary>
    public readonly record struct Target(IPAddress Local, IPAddress Destination, int Port);

    /// <summary>Send QUERYs to the targets, collect ANSWERs for [timeoutMs],
    /// dedupe by id, cap at 64.</summary>
    public static async Task<List<FoundBoard>> ScanAsync(
        IEnumerable<Target> targets, int timeoutMs = 1200, CancellationToken ct = default)
    {
        var found = new Dictionary<string, FoundBoard>();
        var gate = new object();
        var query = QueryPacket();

        // Group by local NIC so each gets its own socket+loop.
        var perNic = targets.GroupBy(t => t.Local.ToString());
        // Per-NIC loops run concurrently and share found, which is why adds go through gate.
        await Task.WhenAll(perNic.Select(async group =>
        {
            try
            {
                // Port 0 lets the OS pick an ephemeral port, and answers return to this same
                // socket.
                using var socket = new UdpClient(new IPEndPoint(group.First().Local, 0))
                {
                    EnableBroadcast = true,
                };
                foreach (var t in group)
                    try { await socket.SendAsync(query, new IPEndPoint(t.Destination, t.Port), ct); }
                    catch (SocketException) { }

                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The window starts after the sends. Caller cancellation also ends the loop,
                // keeping what was already collected.
                timeout.CancelAfter(timeoutMs);
                while (true)
                {
                    UdpReceiveResult res;
                    try { res = await socket.ReceiveAsync(timeout.Token); }
                    catch (OperationCanceledException) { break; }
                    catch (SocketException) { continue; }

                    var board = ParseAnswer(res.Buffer, res.RemoteEndPoint.Address.ToString());
                    if (board is null) continue;
                    lock (gate)
                        if (found.Count < 64) found.TryAdd(board.Id, board);
                }
            }
            catch (SocketException) { }
        }));

        return [.. found.Values];
    }
}
