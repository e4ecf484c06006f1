/*
 * Builds and parses DNS wire-format messages. Query encodes a single question, Response encodes
 * PTR, SRV, TXT and A records as answers, and ParseRecords turns a received response back into
 * those record types. WriteName writes names uncompressed, while ReadName follows compression
 * pointers when reading. All multi-byte fields are big-endian. ParseRecords catches index,
 * argument and format errors, so a truncated or malformed packet yields the records decoded before
 * the failure.
 */
using System.Net;
using System.Text;

namespace PixelShare.Services;

internal static class DnsMessage
{
    public const int TypeA = 1;
    public const int TypePtr = 12;
    public const int TypeTxt = 16;
    public const int TypeSrv = 33;

    /// <summary>
    /// The header has id 0, flags 0 and a question count of 1. The type goes in the low byte of
    /// QTYPE. QCLASS gets 1 (class IN) in its low byte, and 0x80 in its high byte when
    /// unicastResponse is set.
    /// </summary>
    public static byte[] Query(string name, int type, bool unicastResponse = false)
    {
        var w = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        WriteName(w, name);
        w.Add(0);
        w.Add((byte)type);
        w.Add((byte)(unicastResponse ? 0x80 : 0));
        w.Add(1);
        return w.ToArray();
    }

    public static byte[] Response(IEnumerable<DnsRecord> records)
    {
        var list = records.ToList();
        // Flag bytes 0x84,0x00 set the response and authoritative-answer bits. The answer count is
        // list.Count, so 3 records give count bytes 0,3.
        var w = new List<byte> { 0, 0, 0x84, 0, 0, 0, (byte)(list.Count >> 8), (byte)list.Count, 0, 0, 0, 0 };
        foreach (var r in list)
        {
            WriteName(w, r.Name);
            var data = new List<byte>();
            int type;
            switch (r)
            {
                case PtrRecord p:
                    type = TypePtr;
                    WriteName(data, p.Target);
                    break;
                case SrvRecord s:
                    type = TypeSrv;
                    // SRV rdata holds priority 0 and weight 0, then the port big-endian (8080
                    // becomes 0x1F,0x90), then the target name.
                    data.AddRange([0, 0, 0, 0, (byte)(s.Port >> 8), (byte)s.Port]);
                    WriteName(data, s.Target);
                    break;
                case TxtRecord t:
                    type = TypeTxt;
                    foreach (var kv in t.Values)
                    {
                        var value = Encoding.UTF8.GetBytes(kv.Key + "=" + kv.Value);
                        data.Add((byte)value.Length);
                        data.AddRange(value);
                    }

                    // An empty dictionary still yields one zero-length string, so the TXT rdata is
                    // never empty.
                    if (data.Count == 0)
                    {
                        data.Add(0);
                    }

                    break;
                case ARecord a:
                    type = TypeA;
                    data.AddRange(a.Address.GetAddressBytes());
                    break;
                default:
                    continue;
            }

            w.Add(0);
            w.Add((byte)type);
            // The class field is 0x80,0x01: class IN with the top bit set.
            w.Add(0x80);
            w.Add(1);
            w.AddRange(new[] { (byte)(r.Ttl >> 24), (byte)(r.Ttl >> 16), (byte)(r.Ttl >> 8), (byte)r.Ttl });
            // RDLENGTH comes from the separate data buffer, because the rdata size is only known
            // once that buffer is built.
            w.Add((byte)(data.Count >> 8));
            w.Add((byte)data.Count);
            w.AddRange(data);
        }

        return w.ToArray();
    }

    public static List<DnsRecord> ParseRecords(ReadOnlySpan<byte> data)
    {
        var result = new List<DnsRecord>();
        try
        {
            if (data.Length < 12)
            {
                return result;
            }

            var b = data.ToArray();
            // Only responses, which have the QR bit set, are decoded; queries give an empty list.
            if ((((b[2] << 8) | b[3]) & 0x8000) == 0)
            {
                return result;
            }

            var qd = (b[4] << 8) | b[5];
            // Answer, authority and additional counts are summed, so records from all three
            // sections are decoded the same way.
            var an = ((b[6] << 8) | b[7]) + ((b[8] << 8) | b[9]) + ((b[10] << 8) | b[11]);
            var pos = 12;
            for (var i = 0; i < qd; i++)
            {
                ReadName(b, ref pos);
                // Skips the four bytes of QTYPE and QCLASS that follow each question name.
                pos += 4;
            }

            for (var i = 0; i < an && pos + 10 <= b.Length; i++)
            {
                var name = ReadName(b, ref pos);
                var type = (b[pos] << 8) | b[pos + 1];
                // Bytes pos+2 and pos+3 hold the class and are not read; the TTL is the next four
                // bytes, big-endian.
                var ttl = ((uint)b[pos + 4] << 24) | ((uint)b[pos + 5] << 16) | ((uint)b[pos + 6] << 8) | b[pos + 7];
                var rdlen = (b[pos + 8] << 8) | b[pos + 9];
                pos += 10;
                var rdata = pos + rdlen;
                if (rdata > b.Length)
                {
                    break;
                }

                var p = pos;
                switch (type)
                {
                    case TypePtr:
                        result.Add(new PtrRecord(name, ttl, ReadName(b, ref p)));
                        break;
                    // Priority and weight fill the first four rdata bytes and are ignored; the
                    // port follows, then the target name.
                    case TypeSrv when rdlen >= 7:
                        var port = (b[pos + 4] << 8) | b[pos + 5];
                        p = pos + 6;
                        result.Add(new SrvRecord(name, ttl, port, ReadName(b, ref p)));
                        break;
                    case TypeTxt:
                        result.Add(new TxtRecord(name, ttl, ReadTxt(b, pos, rdata)));
                        break;
                    case TypeA when rdlen == 4:
                        result.Add(new ARecord(name, ttl, new IPAddress(b.AsSpan(pos, 4))));
                        break;
                }

                // Moves to the end of the rdata whatever the record type, so unknown or rejected
                // types are stepped over.
                pos = rdata;
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or FormatException)
        {
        }

        return result;
    }

    private static Dictionary<string, string> ReadTxt(byte[] b, int pos, int end)
    {
        // Reads length-prefixed key=value strings between pos and end. Keys compare
        // case-insensitively, and TryAdd keeps the first of any duplicates. Strings with no '=' or
        // an empty key are dropped. A zero length, or a string that would run past end, stops
        // parsing.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (pos < end)
        {
            var len = b[pos++];
            if (len == 0 || pos + len > end)
            {
                break;
            }

            var text = Encoding.UTF8.GetString(b, pos, len);
            pos += len;
            var eq = text.IndexOf('=');
            if (eq > 0)
            {
                values.TryAdd(text[..eq], text[(eq + 1)..]);
            }
        }

        return values;
    }

    /// <summary>
    /// Reads labels until a zero byte. A length byte with its top two bits set is a pointer whose
    /// 14-bit offset continues the name elsewhere (0xC0,0x0C means offset 12). pos ends just past
    /// the first pointer, or past the terminating zero when there is none. The guard caps the walk
    /// at 64 steps, so pointer loops end.
    /// </summary>
    private static string ReadName(byte[] b, ref int pos)
    {
        var labels = new List<string>();
        var cur = pos;
        var jumped = false;
        for (var guard = 0; guard < 64; guard++)
        {
            var len = b[cur];
            if (len == 0)
            {
                cur++;
                break;
            }

            if ((len & 0xC0) == 0xC0)
            {
                var off = ((len & 0x3F) << 8) | b[cur + 1];
                if (!jumped)
                {
                    pos = cur + 2;
                }

                jumped = true;
                cur = off;
                continue;
            }

            labels.Add(Encoding.UTF8.GetString(b, cur + 1, len));
            cur += len + 1;
        }

        if (!jumped)
        {
            pos = cur;
        }

        return string.Join('.', labels);
    }

    private static void WriteName(List<byte> w, string name)
    {
        // Empty labels are dropped, so "host.local." and "host.local" encode the same. Names are
        // never compressed and end with the zero root byte.
        foreach (var label in name.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bytes = Encoding.UTF8.GetBytes(label);
            w.Add((byte)bytes.Length);
            w.AddRange(bytes);
        }

        w.Add(0);
    }
}
