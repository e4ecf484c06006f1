using System.IO;
using System.IO.Pipes;
using System.Text;

namespace PixelShare.Services;

/// <summary>
/// "Send to PixelShare" from a right-click in Explorer.
///
/// A second copy of the program does not handle the paths itself: they go over a named pipe to the
/// copy that is already running, and only that copy.
/// </summary>
public static class SendTo
{
    public const string PipeName = @"PixelShare.SendTo";
    public const int MaxPaths = 2000;
    private const int MaxBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Turns command-line arguments, or lines received over the pipe, into full paths. Options
    /// ("--x", "/x") are skipped, anything that is not an existing file or folder once expanded is
    /// dropped, duplicates are removed, and the list is capped at <see cref="MaxPaths"/>.
    /// </summary>
    public static List<string> ParseArguments(IEnumerable<string> args)
    {
        var result = new List<string>();
        foreach (var arg in args)
        {
            if (string.IsNullOrWhiteSpace(arg)) continue;
            // Options are skipped before any path is resolved. This means an argument starting
            // with '/' is always dropped.
            if (arg.StartsWith("--", StringComparison.Ordinal) || arg.StartsWith('/')) continue;
            try
            {
                // A relative path is resolved against the current directory of the process doing
                // the parsing. For lines from the pipe, that is the running copy.
                var full = Path.GetFullPath(arg.Trim());
                if (!File.Exists(full) && !Directory.Exists(full)) continue;
                // Duplicates are compared ignoring case, and the first spelling is kept.
                if (!result.Contains(full, StringComparer.OrdinalIgnoreCase)) result.Add(full);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }
            // The cap is checked after each add, so the result never holds more than MaxPaths.
            if (result.Count >= MaxPaths) break;
        }
        return result;
    }

    /// <summary>Another copy got the paths. False when none is running — then this copy posts them itself.</summary>
    public static bool TrySend(IReadOnlyList<string> paths, string pipeName = PipeName, int timeoutMs = 3000)
    {
        // An empty list counts as delivered, so the caller posts nothing itself.
        if (paths.Count == 0) return true;
        try
        {
            // CurrentUserOnly connects only to a pipe owned by this user, so another account's
            // copy on the same PC never receives these paths.
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(timeoutMs);
            // UTF-8 without a BOM, because a BOM would end up glued to the front of the first path
            // on the reading side.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false));
            foreach (var path in paths) writer.WriteLine(path);
            writer.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The running copy's end: paths arrive here and are handed to the callback.</summary>
    public static Task Listen(Action<IReadOnlyList<string>> onPaths, CancellationToken stop, string pipeName = PipeName)
        => Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    // Only one server instance exists at a time. After each delivery a new one is
                    // created once the previous one is disposed.
                    await using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(stop);
                    var paths = await ReadPathsAsync(server, stop);
                    if (paths.Count > 0) onPaths(paths);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    FileLog.Error("send-to pipe: " + ex.Message);
                    // The short pause keeps an error that keeps repeating from spinning the loop.
                    try { await Task.Delay(500, stop); } catch (OperationCanceledException) { break; }
                }
            }
        }, stop);

    private static async Task<List<string>> ReadPathsAsync(Stream pipe, CancellationToken stop)
    {
        // One delivery is a handful of paths; anything that does not close within a few seconds is not ours.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // The five seconds cover the whole connection, not each read.
        limit.CancelAfter(TimeSpan.FromSeconds(5));
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        try
        {
            int read;
            while ((read = await pipe.ReadAsync(chunk, limit.Token)) > 0)
            {
                buffer.Write(chunk, 0, read);
                // Reading stops once the buffer passes MaxBytes. Anything beyond that is cut off
                // when the text is decoded.
                if (buffer.Length > MaxBytes) break;
            }
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested) { }
        // GetBuffer may be longer than Length, so the count bounds what is decoded.
        var text = Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)Math.Min(buffer.Length, MaxBytes));
        // Lines ending in LF or CRLF are both accepted.
        return ParseArguments(text.Split('\n').Select(line => line.TrimEnd('\r')));
    }
}
