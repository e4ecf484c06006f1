/*
 * Binds the native core's C functions for global setup and three kinds of session (sender, viewer,
 * file transfer), converting bools to 0/1, nonzero int results to true and native UTF-8 strings to
 * managed strings. Each start call returns an opaque handle, or zero when the library cannot be
 * loaded or the core returns none. That handle is passed to every later call for the session and
 * ends with the matching close call. Returned strings go through Take, which copies and then frees
 * them, except the version string.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace PixelShare.Native;

/// <summary>P/Invoke bindings for the native core's C ABI. Log events arrive as
/// UTF-8 JSON with "level" and "text" fields.</summary>
internal static class CoreApi
{
    /// <summary>
    /// Every binding below loads this one library by name on first use, so a missing or
    /// wrong-architecture file surfaces as an exception at that first call.
    /// </summary>
    private const string Dll = "PixelShareCore.dll";

    /// <summary>
    /// The native side must call back with the same stdcall convention. The user pointer is always
    /// zero, because every wrapper here passes IntPtr.Zero.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void EventCallback(IntPtr user, IntPtr eventJson);

    /// <summary>
    /// The version pointer is never passed to ps_free, because Version calls Take with free set to
    /// false.
    /// </summary>
    [DllImport(Dll)] private static extern IntPtr ps_version();
    [DllImport(Dll)] private static extern void ps_free(IntPtr text);
    [DllImport(Dll)] private static extern void ps_init(EventCallback logCallback, IntPtr user);
    [DllImport(Dll)] private static extern IntPtr ps_list_monitors();
    [DllImport(Dll)] private static extern IntPtr ps_device_fingerprint();

    /// <summary>
    /// The config string is marshalled as a null-terminated UTF-8 copy for the duration of the
    /// call.
    /// </summary>
    [DllImport(Dll)] private static extern IntPtr ps_sender_start([MarshalAs(UnmanagedType.LPUTF8Str)] string configJson, EventCallback callback, IntPtr user);
    [DllImport(Dll)] private static extern void ps_sender_start_cast(IntPtr sender);
    [DllImport(Dll)] private static extern void ps_sender_stop_cast(IntPtr sender);
    [DllImport(Dll)] private static extern void ps_sender_set_control(IntPtr sender, int allow, int mouseMode);
    [DllImport(Dll)] private static extern void ps_sender_set_audio(IntPtr sender, int on);
    [DllImport(Dll)] private static extern int ps_sender_send_pin(IntPtr sender, [MarshalAs(UnmanagedType.LPUTF8Str)] string pin);
    [DllImport(Dll)] private static extern IntPtr ps_sender_board_fingerprint(IntPtr sender);
    [DllImport(Dll)] private static extern int ps_sender_quality_level(IntPtr sender);
    [DllImport(Dll)] private static extern void ps_sender_close(IntPtr sender);

    [DllImport(Dll)] private static extern IntPtr ps_viewer_start([MarshalAs(UnmanagedType.LPUTF8Str)] string configJson, EventCallback callback, IntPtr user);
    [DllImport(Dll)] private static extern IntPtr ps_viewer_create_view(IntPtr viewer, IntPtr parentHwnd);
    [DllImport(Dll)] private static extern void ps_viewer_destroy_view(IntPtr viewer);
    [DllImport(Dll)] private static extern void ps_viewer_request_control(IntPtr viewer);
    [DllImport(Dll)] private static extern void ps_viewer_release_control(IntPtr viewer);
    [DllImport(Dll)] private static extern void ps_viewer_set_move_mode(IntPtr viewer, int on);
    [DllImport(Dll)] private static extern void ps_viewer_zoom(IntPtr viewer, double factor);
    [DllImport(Dll)] private static extern int ps_viewer_key(IntPtr viewer, int down, int virtualKey, int modifiers, int repeat);
    [DllImport(Dll)] private static extern int ps_viewer_text(IntPtr viewer, [MarshalAs(UnmanagedType.LPUTF8Str)] string utf8);
    [DllImport(Dll)] private static extern int ps_viewer_send_pin(IntPtr viewer, [MarshalAs(UnmanagedType.LPUTF8Str)] string pin);
    [DllImport(Dll)] private static extern void ps_viewer_view_again(IntPtr viewer);
    [DllImport(Dll)] private static extern IntPtr ps_viewer_board_fingerprint(IntPtr viewer);
    [DllImport(Dll)] private static extern int ps_viewer_snapshot(IntPtr viewer, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(Dll)] private static extern void ps_viewer_close(IntPtr viewer);

    [DllImport(Dll)] private static extern IntPtr ps_files_start([MarshalAs(UnmanagedType.LPUTF8Str)] string configJson, EventCallback callback, IntPtr user);
    [DllImport(Dll)] private static extern void ps_files_cancel(IntPtr files);
    [DllImport(Dll)] private static extern void ps_files_close(IntPtr files);
    [DllImport(Dll)] private static extern IntPtr ps_files_default_folder();

    /// <summary>
    /// Holding the delegate in a static field keeps it from being garbage-collected while native
    /// code still holds its function pointer. The field is not cleared, so a later Init with a null
    /// log passes the earlier hook again.
    /// </summary>
    private static EventCallback? _logCallback;

    /// <summary>True when the native core DLL can be loaded.</summary>
    public static bool IsAvailable()
    {
        // The first call here triggers the DLL load. Only the three load-related exceptions map to
        // false, and any other exception propagates. A zero version pointer also counts as
        // unavailable.
        try { return ps_version() != IntPtr.Zero; }
        catch (Exception e) when (e is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        { return false; }
    }

    public static string Version() => Take(ps_version(), false) ?? "?";

    /// <summary>Initialize the core, with an optional log hook.</summary>
    public static void Init(Action<string, string>? log)
    {
        if (log != null)
        {
            // The event {"level":"warn","text":"x"} calls log("warn","x"), and a null level
            // becomes "info". A missing key, a non-string value, malformed JSON or an exception
            // thrown by log itself is swallowed by the empty catch, so no exception unwinds back
            // into native code.
            _logCallback = (_, json) =>
            {
                var text = Marshal.PtrToStringUTF8(json);
                if (text == null) return;
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    log(doc.RootElement.GetProperty("level").GetString() ?? "info",
                        doc.RootElement.GetProperty("text").GetString() ?? "");
                }
                catch
                {
                }
            };
        }
        // With no hook ever set, this passes a null function pointer.
        ps_init(_logCallback, IntPtr.Zero);
    }

    /// <summary>
    /// A zero pointer yields "[]", so callers always get a JSON array text.
    /// </summary>
    public static string MonitorsJson() => Take(ps_list_monitors()) ?? "[]";

    public static string? DeviceFingerprint() => Take(ps_device_fingerprint());

    /// <summary>
    /// IsAvailable is rechecked on each start, and a zero result must be treated as no session. The
    /// callback is rooted only during this call, so the caller must keep the delegate referenced
    /// for the session's lifetime.
    /// </summary>
    public static IntPtr SenderStart(string configJson, EventCallback callback) =>
        IsAvailable() ? ps_sender_start(configJson, callback, IntPtr.Zero) : IntPtr.Zero;

    public static void SenderStartCast(IntPtr s) => ps_sender_start_cast(s);

    public static void SenderStopCast(IntPtr s) => ps_sender_stop_cast(s);

    public static void SenderSetControl(IntPtr s, bool allow, bool mouseMode) => ps_sender_set_control(s, allow ? 1 : 0, mouseMode ? 1 : 0);

    public static void SenderSetAudio(IntPtr s, bool on) => ps_sender_set_audio(s, on ? 1 : 0);

    /// <summary>
    /// Any nonzero native result counts as accepted.
    /// </summary>
    public static bool SenderSendPin(IntPtr s, string pin) => ps_sender_send_pin(s, pin) != 0;

    public static string? SenderBoardFingerprint(IntPtr s) => Take(ps_sender_board_fingerprint(s));

    public static int SenderQualityLevel(IntPtr s) => ps_sender_quality_level(s);

    public static void SenderClose(IntPtr s) => ps_sender_close(s);

    public static IntPtr ViewerStart(string configJson, EventCallback callback) =>
        IsAvailable() ? ps_viewer_start(configJson, callback, IntPtr.Zero) : IntPtr.Zero;

    public static IntPtr ViewerCreateView(IntPtr v, IntPtr parent) => ps_viewer_create_view(v, parent);

    public static void ViewerDestroyView(IntPtr v) => ps_viewer_destroy_view(v);

    public static void ViewerRequestControl(IntPtr v) => ps_viewer_request_control(v);

    public static void ViewerReleaseControl(IntPtr v) => ps_viewer_release_control(v);

    public static void ViewerSetMoveMode(IntPtr v, bool on) => ps_viewer_set_move_mode(v, on ? 1 : 0);

    public static void ViewerZoom(IntPtr v, double factor) => ps_viewer_zoom(v, factor);

    /// <summary>
    /// A non-repeat key-down of virtual key 65 sends (1, 65, modifiers, 0), and any nonzero result
    /// returns true.
    /// </summary>
    public static bool ViewerKey(IntPtr v, bool down, int virtualKey, int modifiers, bool repeat) => ps_viewer_key(v, down ? 1 : 0, virtualKey, modifiers, repeat ? 1 : 0) != 0;

    public static bool ViewerText(IntPtr v, string text) => ps_viewer_text(v, text) != 0;

    public static bool ViewerSendPin(IntPtr v, string pin) => ps_viewer_send_pin(v, pin) != 0;

    public static void ViewerViewAgain(IntPtr v) => ps_viewer_view_again(v);

    public static string? ViewerBoardFingerprint(IntPtr v) => Take(ps_viewer_board_fingerprint(v));

    /// <summary>
    /// The path is sent as UTF-8, and success is any nonzero native result.
    /// </summary>
    public static bool ViewerSnapshot(IntPtr v, string path) => ps_viewer_snapshot(v, path) != 0;

    public static void ViewerClose(IntPtr v) => ps_viewer_close(v);

    public static IntPtr FilesStart(string configJson, EventCallback callback) =>
        IsAvailable() ? ps_files_start(configJson, callback, IntPtr.Zero) : IntPtr.Zero;

    public static void FilesCancel(IntPtr f) => ps_files_cancel(f);

    public static void FilesClose(IntPtr f) => ps_files_close(f);

    public static string? FilesDefaultFolder() => Take(ps_files_default_folder());

    /// <summary>
    /// Take returns null for a zero pointer without freeing it. Otherwise it copies the UTF-8 text
    /// up to its terminator and then frees the native buffer unless free is false.
    /// </summary>
    private static string? Take(IntPtr p, bool free = true)
    {
        if (p == IntPtr.Zero) return null;
        var s = Marshal.PtrToStringUTF8(p);
        // The copy is made before the free, so the returned string never refers to released
        // memory.
        if (free) ps_free(p);
        return s;
    }
}
