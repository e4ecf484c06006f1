/*
 * Tests board discovery. It runs a UDP scan on loopback and checks how answer packets are parsed.
 * It follows the mDNS browser turning DNS records into boards and dropping them on expiry or
 * goodbye, and it checks how DNS records are parsed. Finally it tests the directory that merges
 * mDNS and UDP results, sorts them and raises Changed only on real changes.
 */
using System.Net;
using System.Net.Sockets;
using PixelShare.Services;
using Xunit;

namespace PixelShare.Tests;

public class DiscoveryTests
{
    private const string Instance = "Board A." + MdnsBrowser.ServiceName;

    [Fact]
    public async Task UdpScan_OnLoopback_FindsEveryAnsweringBoard()
    {
        // Port 0 lets the system choose a free port, which is read back on the next line.
        using var answerer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)answerer.Client.LocalEndPoint!).Port;
        // Built before the scan, so the serializer's first, slow call is not inside its window.
        byte[][] answers = [UdpDiscovery.AnswerPacket("id-1", "Room 12", 47800, "1000275", 3, true),
            UdpDiscovery.AnswerPacket("id-2", "Hall", 47900, null, 0)];
        var answering = Task.Run(async () =>
        {
            var query = await answerer.ReceiveAsync();
            // The scanner must send exactly the query packet.
            Assert.Equal(UdpDiscovery.QueryPacket(), query.Buffer);
            foreach (var answer in answers) await answerer.SendAsync(answer, query.RemoteEndPoint);
        });

        var found = await UdpDiscovery.ScanAsync(
            [new UdpDiscovery.Target(IPAddress.Loopback, IPAddress.Loopback, port)], timeoutMs: 2000);
        await answering;
        var directory = new BoardDirectory();
        directory.OnUdpScan(found);

        // Boards come back sorted by name. Each address is the sender of the answer, the loopback
        // address, not a field of the packet. The answer without a code gives a null code.
        Assert.Equal(
            [new FoundBoard("id-2", "Hall", "127.0.0.1", 47900, 0, null!, false),
             new FoundBoard("id-1", "Room 12", "127.0.0.1", 47800, 3, "1000275", true)],
            directory.Boards());
    }

    [Fact]
    public void ParseAnswer_RefusesMalformedAnswersAndNamesUnnamedBoards()
    {
        byte[] Packet(byte type, string body) => [.. "PSD1"u8.ToArray(), type, .. System.Text.Encoding.UTF8.GetBytes(body)];
        // Refused: a different magic prefix, a type byte other than 0x41, an answer with no id,
        // and a body that is not a JSON object.
        Assert.Null(UdpDiscovery.ParseAnswer([.. "PSD2"u8.ToArray(), 0x41, .. "{\"id\":\"x\"}"u8.ToArray()], "a"));
        Assert.Null(UdpDiscovery.ParseAnswer(Packet(0x51, "{\"id\":\"x\"}"), "a"));
        Assert.Null(UdpDiscovery.ParseAnswer(Packet(0x41, "{\"name\":\"x\"}"), "a"));
        Assert.Null(UdpDiscovery.ParseAnswer(Packet(0x41, "[\"id\"]"), "a"));
        // An empty name falls back to the first eight characters of the id.
        Assert.Equal("a1b2c3d4", UdpDiscovery.ParseAnswer(UdpDiscovery.AnswerPacket("a1b2c3d4e5", ""), "a")!.Name);
        // Missing or wrongly typed values fall back to defaults: the name becomes the id, the
        // string port becomes 47800, and the null count becomes 4.
        Assert.Equal(new FoundBoard("x", "x", "a", 47800, 4, null!, false),
            UdpDiscovery.ParseAnswer(Packet(0x41, "{\"id\":\"x\",\"port\":\"1\",\"freeTiles\":null}"), "a"));
    }

    /// <summary>
    /// Builds a service PTR record with the given TTL pointing at the instance, together with its
    /// SRV and TXT records at TTL 120.
    /// </summary>
    private static byte[] Announce(uint ttl) => DnsMessage.Response(
    [
        new PtrRecord(MdnsBrowser.ServiceName, ttl, Instance),
        new SrvRecord(Instance, 120, 47800, "board-a.local"),
        new TxtRecord(Instance, 120, new Dictionary<string, string> { ["id"] = "abc123", ["pin"] = "1" }),
    ]);

    [Fact]
    public void Mdns_RecordsBecomeABoardAndGoAway()
    {
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var browser = new MdnsBrowser();
        // The announcement alone yields no board. OnPacket returns the host name it still needs an
        // address for.
        Assert.Equal(["board-a.local"], browser.OnPacket(Announce(120), now));
        Assert.Empty(browser.Boards(now));
        // Once the A record arrives, nothing is left to look up.
        Assert.Empty(browser.OnPacket(DnsMessage.Response([new ARecord("board-a.local", 120, IPAddress.Loopback)]), now));

        var directory = new BoardDirectory(() => now);
        directory.SetMdns(browser.Boards(now));
        // The board takes its id from the TXT record and its name from the instance name without
        // the service suffix.
        Assert.Equal([new FoundBoard("abc123", "Board A", "127.0.0.1", 47800, -1, null!, true)], directory.Boards());

        // 121 seconds is past the 120-second TTL, so the board has expired.
        Assert.Empty(browser.Boards(now.AddSeconds(121)));
        browser.OnPacket(Announce(120), now);
        // A PTR record with TTL 0 withdraws the board at once.
        browser.OnPacket(DnsMessage.Response([new PtrRecord(MdnsBrowser.ServiceName, 0, Instance)]), now);
        Assert.Empty(browser.Boards(now));
    }

    [Fact]
    public void ParseRecords_IgnoresQueriesAndKeepsRecordsBeforeACutShortOne()
    {
        // A query carries no answer records.
        Assert.Empty(DnsMessage.ParseRecords(DnsMessage.Query(MdnsBrowser.ServiceName, DnsMessage.TypePtr)));
        var packet = DnsMessage.Response(
            [new PtrRecord(MdnsBrowser.ServiceName, 120, Instance), new SrvRecord(Instance, 120, 47800, "board-a.local")]);
        // Cutting 3 bytes breaks the SRV record, and the complete PTR record before it is still
        // kept.
        var records = DnsMessage.ParseRecords(packet.AsSpan(0, packet.Length - 3));
        Assert.Equal(new PtrRecord(MdnsBrowser.ServiceName, 120, Instance), Assert.Single(records));
    }

    [Fact]
    public void BoardDirectory_MergesSourcesAndReportsOnlyRealChanges()
    {
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var directory = new BoardDirectory(() => now);
        var changes = 0;
        directory.Changed += () => changes++;
        FoundBoard Board(string id, string name, string address) => new(id, name, address, 47800, -1, null!);

        directory.SetMdns([Board("1", "zed", "m"), Board("2", "Alpha", "m")]);
        // The same boards in a different order are not a change.
        directory.SetMdns([Board("2", "Alpha", "m"), Board("1", "zed", "m")]);
        Assert.Equal(1, changes);
        Assert.Equal(["Alpha", "zed"], directory.Boards().Select(b => b.Name));

        directory.OnUdpScan([Board("1", "zed", "u"), Board("3", "Beta", "u")]);
        Assert.Equal(2, changes);
        // Board 1 is in both sources and takes the UDP address. The list is ordered by name:
        // Alpha, Beta, zed.
        Assert.Equal(["2/m", "3/u", "1/u"], directory.Boards().Select(b => b.Id + "/" + b.Address));

        // Moves the clock past UdpGrace. The UDP results then lapse, so board 3 disappears and
        // board 1 falls back to its mDNS address.
        now += BoardDirectory.UdpGrace + TimeSpan.FromSeconds(1);
        directory.Refresh();
        // The second Refresh finds nothing new and raises no change.
        directory.Refresh();
        Assert.Equal(3, changes);
        Assert.Equal(["2/m", "1/m"], directory.Boards().Select(b => b.Id + "/" + b.Address));
    }
}
