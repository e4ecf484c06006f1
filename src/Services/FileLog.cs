/*
 * Appends timestamped, levelled lines to one log file and never lets file errors escape. Init sets
 * the path (null disables logging), and Write rotates and appends under a lock. Clean stops the
 * logged text from breaking up into extra lines.
 */
using System.IO;

namespace PixelShare.Services;

/// <summary>Crash-and-debug log under %LOCALAPPDATA%\PixelShare\logs.
/// Disk-full, sharing-lock and permission errors are swallowed: logging must
/// never break the app.</summary>
internal static class FileLog
{
    private static readonly object Lock = new();
    private static string? _path;
    private const long MaxBytes = 1_000_000;

    /// <summary>Idempotent; on filesystem failure logging disables itself.</summary>
    public static void Init(string? folder = null)
    {
        // When no folder is given, it falls back to the per-user local application data folder.
        folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "PixelShare", "logs");
        try
        {
            Directory.CreateDirectory(folder);
            _path = Path.Combine(folder, "pixelshare.log");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A null path makes every later Write return at once.
            _path = null;
        }
    }

    public static void Write(string level, string text)
    {
        // The path is read into a local once, so a concurrent Init cannot change it partway
        // through this call.
        var path = _path;
        if (path is null) return;
        lock (Lock)
        {
            try
            {
                var info = new FileInfo(path);
                // Once past 1,000,000 bytes the file is renamed to ".1", replacing any older copy.
                // This keeps at most one previous file.
                if (info.Exists && info.Length > MaxBytes)
                    File.Move(path, path + ".1", overwrite: true);
                // The timestamp uses local time, and the level is left-aligned in 5 characters so
                // "info" and "error" line up.
                File.AppendAllText(
                    path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-5} {Clean(text)}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Swallow; logging must never break the app.
            }
        }
    }

    /// <summary>Replace control chars and line/paragraph separators so embedded
    /// newlines cannot forge lines.</summary>
    public static string? Clean(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var chars = text.ToCharArray();
        var dirty = false;
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            // Every control character, including CR, LF and tab, becomes '?'. Text with nothing to
            // replace is returned as the same instance.
            if (char.IsControl(c) || c is '\u2028' or '\u2029')
            {
                chars[i] = '?';
                dirty = true;
            }
        }
        return dirty ? new string(chars) : text;
    }

    public static void Info(string text) => Write("info", text);
    public static void Error(string text) => Write("error", text);
}
