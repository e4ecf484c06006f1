using System;
using System.Threading;
using System.Threading.Tasks;

namespace PixelShare.Native;

/// <summary>Board rendering session. The native window is embedded through
/// <see cref="CreateView"/>; events are always marshalled to the UI thread.</summary>
internal interface IViewSession
{
    ViewConfig Config { get; }
    event Action<CoreEvent> EventReceived;
    bool Start();
    IntPtr CreateView(IntPtr parent);
    void DestroyView();
    void RequestControl();
    void ReleaseControl();
    void SetMoveMode(bool on);
    void Zoom(double factor);
    void ViewAgain();
    bool SendPin(string pin);
    /// Raw key event for remote control. False when the stream does not allow it.
    bool SendKey(bool down, int virtualKey, int modifiers, bool repeat) => false;
    /// Typed text as one message. False when the stream does not allow it.
    bool SendText(string text) => false;
    string? BoardFingerprint();
    /// Save the latest board picture.
    bool Snapshot(string path);
    Task CloseAsync();
}

/// <summary>
/// Wraps the native viewer: start, embedded picture, control, close. The
/// native side reports events on background threads and they are always
/// marshalled to the UI thread.
/// </summary>
internal sealed class ViewSession : IViewSession
{
    private readonly SynchronizationContext _ui;
    private readonly CoreApi.EventCallback _callback;
    private IntPtr _handle;
    private bool _closed;
    private readonly object _lock = new();

    public ViewSession(ViewConfig config)
    {
        // Captured at construction, so events reach the thread that created the session. With no
        // context, they run on the thread pool.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        // Stored so the delegate outlives every native callback.
        _callback = OnNativeEvent;
        Config = config;
    }

    public ViewConfig Config { get; }
    public event Action<CoreEvent>? EventReceived;

    /// <summary>Connect; picture and control events follow shortly after.</summary>
    public bool Start()
    {
        var handle = CoreApi.ViewerStart(Config.ToJson(), _callback);
        lock (_lock) _handle = handle;
        return handle != IntPtr.Zero;
    }

    /// <summary>Native window embedded in <paramref name="parent"/>, or zero.</summary>
    public IntPtr CreateView(IntPtr parent)
    {
        lock (_lock)
        {
            // Zero when closed or never started, with no native call.
            return _closed || _handle == IntPtr.Zero
                ? IntPtr.Zero
                : CoreApi.ViewerCreateView(_handle, parent);
        }
    }

    public void DestroyView() => With(CoreApi.ViewerDestroyView);
    public void RequestControl() => With(CoreApi.ViewerRequestControl);
    public void ReleaseControl() => With(CoreApi.ViewerReleaseControl);
    public void SetMoveMode(bool on) => With(h => CoreApi.ViewerSetMoveMode(h, on));
    public void Zoom(double factor) => With(h => CoreApi.ViewerZoom(h, factor));
    public void ViewAgain() => With(CoreApi.ViewerViewAgain);

    /// <summary>Raw key event.</summary>
    public bool SendKey(bool down, int virtualKey, int modifiers, bool repeat)
    {
        var sent = false;
        // Stays false when closed or never started, because With then skips the action.
        With(h => sent = CoreApi.ViewerKey(h, down, virtualKey, modifiers, repeat));
        return sent;
    }

    /// <summary>Text the sender submits as a whole.</summary>
    public bool SendText(string text)
    {
        var sent = false;
        With(h => sent = CoreApi.ViewerText(h, text));
        return sent;
    }

    public bool SendPin(string pin)
    {
        var sent = false;
        With(h => sent = CoreApi.ViewerSendPin(h, pin));
        return sent;
    }

    public string? BoardFingerprint()
    {
        lock (_lock)
        {
            return _closed || _handle == IntPtr.Zero
                ? null
                : CoreApi.ViewerBoardFingerprint(_handle);
        }
    }

    /// <summary>Save the latest picture. Works without the embedded surface.</summary>
    public bool Snapshot(string path)
    {
        var saved = false;
        // A closed or unstarted session returns false without a native call. The call runs under
        // the lock, so CloseAsync cannot release the handle while it is saving.
        With(h => saved = CoreApi.ViewerSnapshot(h, path));
        return saved;
    }

    public Task CloseAsync()
    {
        IntPtr handle;
        lock (_lock)
        {
            // Later calls complete at once and never close the handle twice.
            if (_closed) return Task.CompletedTask;
            _closed = true;
            handle = _handle;
            _handle = IntPtr.Zero;
        }
        return handle == IntPtr.Zero
            ? Task.CompletedTask
            : Task.Run(() =>
            {
                CoreApi.ViewerClose(handle);
                // Keeps the callback reachable until the native close has returned.
                GC.KeepAlive(_callback);
            });
    }

    /// <summary>
    /// Runs the action under the lock so CloseAsync cannot release the handle mid-call. On a closed
    /// or unstarted session every wrapped call does nothing.
    /// </summary>
    private void With(Action<IntPtr> action)
    {
        lock (_lock)
        {
            if (!_closed && _handle != IntPtr.Zero) action(_handle);
        }
    }

    private void OnNativeEvent(IntPtr user, IntPtr json)
    {
        var text = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(json);
        if (text is null) return;
        var ev = CoreEvent.Parse(text);
        if (ev is null) return;
        _ui.Post(_ =>
        {
            bool open;
            // Events that arrive after the close are dropped.
            lock (_lock) open = !_closed;
            if (open) EventReceived?.Invoke(ev);
        }, null);
    }
}
