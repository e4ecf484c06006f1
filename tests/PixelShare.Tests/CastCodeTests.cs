/*
 * Tests cast codes: numeric codes built from private IPv4 addresses and checked by a Luhn digit,
 * with host:port text accepted in their place.
 */
using PixelShare.Services;
using Xunit;

namespace PixelShare.Tests;

public class CastCodeTests
{
    [Fact]
    public void TryResolveTarget_TakesCodesAndAddressesAndRefusesBadOnes()
    {
        var code = CastCode.Encode("192.168.1.50")!;
        Assert.True(CastCode.TryResolveTarget(code, out var host, out var port));
        // A code carries no port, so the default 47800 is used.
        Assert.Equal(("192.168.1.50", 47800), (host, port));

        Assert.True(CastCode.TryResolveTarget(" board.local:5000 ", out host, out port));
        Assert.Equal(("board.local", 5000), (host, port));

        // Replaces the last digit d with (d+1) mod 10, so 9 becomes 0 and 4 becomes 5, and the
        // check digit is always wrong.
        var badCheck = code[..^1] + (char)('0' + (code[^1] - '0' + 1) % 10);
        Assert.False(CastCode.TryResolveTarget(badCheck, out _, out _));
        // Port 70000 is above 65535, so the text is refused.
        Assert.False(CastCode.TryResolveTarget("10.0.0.5:70000", out _, out _));
    }
}

public class CastCodeRangeTests
{
    [Theory]
    [InlineData("192.168.0.1", 7)]
    [InlineData("172.31.255.254", 9)]
    [InlineData("10.20.30.40", 10)]
    public void EncodeDecode_RoundTripsEachPrivateRange(string ip, int length)
    {
        var code = CastCode.Encode(ip)!;
        // Each private range gives its own length: 7, 9 and 10 characters for these three
        // addresses.
        Assert.Equal(length, code.Length);
        Assert.Equal(ip, CastCode.Decode(code));
        // Decoding also accepts the grouped form of the code.
        Assert.Equal(ip, CastCode.Decode(CastCode.Group(code)));
    }

    [Fact]
    public void CodesOutsideTheRules_GiveNull()
    {
        Assert.Null(CastCode.Encode("8.8.8.8"));
        // Adds a valid check digit so that only the rules for the code body are tested.
        string WithCheck(string body) => body + CastCode.LuhnCheckDigit(body);
        Assert.Null(CastCode.Decode(WithCheck("10002")));
        Assert.Null(CastCode.Decode(WithCheck("200027")));
        Assert.Null(CastCode.Decode(WithCheck("400027")));
        Assert.Equal("192.168.1.27", CastCode.Decode(WithCheck("100283")));
    }
}
