/*
 * Tests the "Send to" hand-off: which command-line arguments become paths, and how paths are
 * delivered over a named pipe to a listening copy.
 */
using PixelShare.Services;
using Xunit;

namespace PixelShare.Tests;

public class SendToTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    private string NewFile(string name)
    {
        File.WriteAllText(Path.Combine(_dir, name), "x");
        return Path.Combine(_dir, name);
    }

    /// <summary>A path as an argument: relative, since on Linux an absolute path starts with '/' like an
    /// option and is skipped.</summary>
    private static string Arg(string path) => Path.GetRelativePath(Environment.CurrentDirectory, path);

    [Fact]
    public void ParseArguments_KeepsExistingPathsOnce()
    {
        var a = NewFile("a.txt");
        var upper = NewFile("A.TXT");
        Assert.Equal([a, _dir],
            SendTo.ParseArguments(["--background", "/x", Arg(a), Arg(Path.Combine(_dir, "gone.txt")), Arg(upper), Arg(a), Arg(_dir)]));

        var many = Enumerable.Range(0, SendTo.MaxPaths + 1).Select(i => NewFile(i + ".txt")).ToList();
        // Paths beyond MaxPaths are dropped, and the first ones are kept.
        Assert.Equal(many.Take(SendTo.MaxPaths), SendTo.ParseArguments(many.Select(Arg)));
    }

    [Fact]
    public async Task TrySend_DeliversToTheListeningCopy()
    {
        // A unique pipe name keeps this test apart from any running copy and from other tests.
        var pipe = "PixelShare.Tests." + Guid.NewGuid().ToString("N");
        var paths = new[] { NewFile("one.pdf"), NewFile("two.pdf") };
        // With no listener, the send fails within the 200 ms timeout.
        Assert.False(SendTo.TrySend(paths, pipe, timeoutMs: 200));

        using var stop = new CancellationTokenSource();
        var received = new TaskCompletionSource<IReadOnlyList<string>>();
        var listening = SendTo.Listen(p => received.TrySetResult(p), stop.Token, pipe);
        Assert.True(SendTo.TrySend(paths.Select(Arg).ToList(), pipe));
        // Paths sent as relative arguments arrive as the absolute paths.
        Assert.Equal(paths, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        stop.Cancel();
        await listening;
    }
}
