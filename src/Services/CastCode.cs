/*
 * Turns a private IPv4 address into a short all-digit code and back. Encode picks a prefix digit
 * for the private range, writes the address's offset inside that range as a fixed-width decimal,
 * and appends a Luhn check digit. Decode reverses this and checks every part. TryResolveTarget
 * accepts either a typed host or a code, and Group spaces a code for display.
 */
namespace PixelShare.Services;

/// <summary>LAN cast code: range prefix digit + decimal private IPv4 offset + 1 Luhn-mod-10 check digit.</summary>
internal static class CastCode
{
    /// <summary>Cast code for an address; null outside private ranges.</summary>
    public static string? Encode(string ip)
    {
        var o = ParseIpv4(ip);
        if (o is null) return null;

        // Each range has a fixed width: 192.168 takes 1+5 digits, 172.16/12 takes 1+7, and 10/8
        // takes 1+8. With the check digit, codes are 7, 9 or 10 digits long, which is what Decode
        // tests for.
        string body;
        if (o[0] == 192 && o[1] == 168)
            body = "1" + ((o[2] * 256 + o[3]).ToString().PadLeft(5, '0'));
        else if (o[0] == 172 && o[1] is >= 16 and <= 31)
            body = "2" + (((o[1] - 16) * 65536 + o[2] * 256 + o[3]).ToString().PadLeft(7, '0'));
        else if (o[0] == 10)
            body = "3" + ((o[1] * 65536 + o[2] * 256 + o[3]).ToString().PadLeft(8, '0'));
        else
            return null;

        return body + LuhnCheckDigit(body);
    }

    /// <summary>Code back to dotted-quad; validates prefix, length, Luhn.</summary>
    public static string? Decode(string code)
    {
        // Spaces and hyphens are allowed as separators and then dropped. Any other character
        // rejects the whole input.
        if (code.Any(c => !char.IsAsciiDigit(c) && c != ' ' && c != '-')) return null;
        var digits = new string(code.Where(char.IsAsciiDigit).ToArray());

        if (digits.Length is not (7 or 9 or 10)) return null;

        var body = digits[..^1];
        // The checksum is tested before the prefix, so a mistyped digit fails here instead of
        // decoding to a wrong address.
        if (LuhnCheckDigit(body) != digits[^1]) return null;

        var value = long.Parse(body[1..]);
        // The prefix must agree with the length, and the offset must fit its range. A 9-digit code
        // that starts with '1' returns null.
        return body[0] switch
        {
            '1' when digits.Length == 7 && value <= 65535 => $"192.168.{value / 256}.{value % 256}",
            '2' when digits.Length == 9 && value <= 1048575 => $"172.{16 + value / 65536}.{(value / 256) % 256}.{value % 256}",
            '3' when digits.Length == 10 && value <= 16777215 => $"10.{value / 65536}.{(value / 256) % 256}.{value % 256}",
            _ => null,
        };
    }

    /// <summary>Manual-entry target → host/port; a cast code resolves to its address on the default port.</summary>
    public static bool TryResolveTarget(string input, out string host, out int port, int defaultPort = 47800)
    {
        host = "";
        port = defaultPort;
        var t = input.Trim();
        if (t.Length == 0) return false;
        // Typed addresses/hostnames are taken as given: no private-range screening.
        if (t.Contains('.') || t.Contains(':') || t.Any(char.IsAsciiLetter))
        {
            var h = t;
            var colon = t.LastIndexOf(':');
            // Several colons, as in an IPv6 literal, leave the whole text as the host. A leading
            // colon is not read as a port either.
            if (colon > 0 && t.IndexOf(':') == colon)  // single colon = host:port
            {
                if (!int.TryParse(t[(colon + 1)..], out var p) || p is < 1 or > 65535) return false;
                port = p;
                h = t[..colon];
            }
            if (h.Length == 0 || h.Any(c => char.IsWhiteSpace(c) || c is '/' or '\\')) return false;
            host = h;
            return true;
        }
        var ip = Decode(t);
        if (ip is null) return false;
        host = ip;
        return true;
    }

    /// <summary>Spaces every 3 digits; a lone final digit folds into the group before it.</summary>
    public static string Group(string code)
    {
        var groups = new List<string>();
        for (var i = 0; i < code.Length; i += 3)
            groups.Add(code.Substring(i, Math.Min(3, code.Length - i)));
        // "1002666" splits into "100","266","6", and the lone "6" joins the group before it to
        // give "100 2666".
        if (groups.Count >= 2 && groups[^1].Length == 1)
        {
            var last = groups[^1];
            groups.RemoveAt(groups.Count - 1);
            groups[^1] += last;
        }
        return string.Join(' ', groups);
    }

    internal static char LuhnCheckDigit(string body)
    {
        var sum = 0;
        // Doubling starts at the rightmost body digit because the check digit will sit to its
        // right. For "100266" the sum is 3+6+4+0+0+1 = 14, giving (10-4)%10 = 6.
        var doubleIt = true;
        for (var i = body.Length - 1; i >= 0; i--)
        {
            var d = body[i] - '0';
            if (doubleIt)
            {
                d *= 2;
                if (d > 9) d -= 9;
            }
            sum += d;
            doubleIt = !doubleIt;
        }
        return (char)('0' + (10 - sum % 10) % 10);
    }

    private static int[]? ParseIpv4(string ip)
    {
        var parts = ip.Trim().Split('.');
        if (parts.Length != 4) return null;
        var o = new int[4];
        for (var i = 0; i < 4; i++)
        {
            var p = parts[i];
            // Each octet needs 1 to 3 ASCII digits. Leading zeros such as "010" are accepted and
            // read as decimal.
            if (p.Length is 0 or > 3 || p.Any(c => !char.IsAsciiDigit(c))) return null;
            var v = int.Parse(p);
            if (v > 255) return null;
            o[i] = v;
        }
        return o;
    }
}
