using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PixelShare.Services;

/// <summary>
/// What happens once a file has arrived: it is opened with the default app for its type, revealed
/// in Explorer, or announced with a tray notification. A file with no app associated with it is
/// left for the Explorer reveal instead of an "Open with" dialog opening on somebody's desktop.
/// </summary>
internal sealed class ShellFileOpener(Func<TrayIcon?> tray) : IFileOpener
{
    // AssocQueryStringW asks the shell which executable opens a type, so a type with no app is caught
    // before ShellExecute would show "How do you want to open this file?".
    private const int AssocStrExecutable = 2;     // ASSOCSTR_EXECUTABLE
    /// <summary>
    /// With a null output buffer, the call reports the length it needs in `len`.
    /// </summary>
    private const int AssocFNoTruncate = 0x20;    // ASSOCF_NOTRUNCATE

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int AssocQueryStringW(int flags, int str, string assoc, string? extra,
        StringBuilder? output, ref uint length);

    /// <summary>Some app answers this extension; S_FALSE (1) is the partial-buffer success code.</summary>
    private static bool HasApp(string path)
    {
        var ext = Path.GetExtension(path);
        // A file with no extension has no association, so it counts as having no app.
        if (ext.Length == 0) return false;
        uint len = 0;
        var hr = AssocQueryStringW(AssocFNoTruncate, AssocStrExecutable, ext, "open", null, ref len);
        // `len` includes the terminating null, so a value greater than 1 means a non-empty
        // executable path. A value of 1 would be the terminator alone.
        return (hr == 0 || hr == 1) && len > 1;
    }

    public bool Open(string path)
    {
        // Returns false for missing files and for types with no app, so the caller can reveal the
        // file instead.
        if (!File.Exists(path) || !HasApp(path)) return false;
        try
        {
            // Start can return null when the shell hands the file to a process that is already
            // running. Dispose releases only this handle.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            FileLog.Error("files: open failed: " + ex.Message);
            return false;
        }
    }

    public void ShowInFolder(string path)
    {
        try
        {
            // Explorer is started directly. The path is quoted after `/select,` so spaces in it
            // don't split it.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false })?.Dispose();
        }
        catch (Exception ex)
        {
            FileLog.Error("files: explorer failed: " + ex.Message);
        }
    }

    public void Notify(string title, string text, Action onClick) => tray()?.Notify(title, text, onClick);

    /// <summary>
    /// Marks a received file as coming from the Internet zone, the way a browser marks a download, so
    /// Windows and Office treat it with the same caution.
    /// </summary>
    public bool MarkFromNetwork(string path)
    {
        try
        {
            // ZoneId 3 is the Internet zone.
            File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
            return true;
        }
        // Marking is advice; the file arriving is the fact, and it is already on disk.
        catch (Exception ex)
        {
            FileLog.Error("files: zone mark failed: " + ex.Message);
            return false;
        }
    }
}
