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
        Assert.Equal(("192.168.1.50", 47800), (host, port));

        Assert.True(CastCode.TryResolveTarget(" board.local:5000 ", out host, out port));
        Assert.Equal(("board.local", 5000), (host, port));

        var badCheck = code[..^1] + (char)('0' + (code[^1] - '0' + 1) % 10);
        Assert.False(CastCode.TryResolveTarget(badCheck, out _, out _));
        Assert.False(CastCode.TryResolveTarget("10.0.0.5:70000", out _, out _));
    }
}
