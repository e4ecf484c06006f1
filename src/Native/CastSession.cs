/*
 * Wraps a native sender handle. Start opens the handle with the config JSON and the callback
 * delegate. Each command runs under _lock, and only while a handle is open. CloseAsync takes the
 * handle exactly once and closes it on the thread pool. Native events are read as UTF-8 JSON,
 * parsed, and posted to the context captured at construction, where they are raised only if the
 * session is still open.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PixelShare.Native;

/// <summary>
/// Callbacks from the daemon arrive on a native thread; everything is marshalled back to the UI thread
/// before it can touch a window or the dispatcher.
/// </summary>
internal sealed class CastSession : ICastSession
{
    private readonly SynchronizationContext _ui;
    // Must outlive every native use: hold the reference for the handle's whole life.
    private readonly CoreApi.EventCallback _callback;
    private IntPtr _handle;
    private bool _closed;
    private readonly object _lock = new();

    public CastSession(SessionConfig config)
    {
        // With no current context, the plain SynchronizationContext posts to the thread pool, so
        // events are then raised off any UI thread.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        _callback = OnNativeEvent;
        Config = config;
    }

    public SessionConfig Config { get; }
    public event Action<CoreEvent>? EventReceived;

    public bool Start()
    {
        IntPtr handle = CoreApi.SenderStart(Config.ToJson(), _callback);
        lock (_lock) _handle = handle;
        return handle != IntPtr.Zero;
    }

    public void StartCast() => With(CoreApi.SenderStartCast);
    public void StopCast() => With(CoreApi.SenderStopCast);

    public void SetControl(bool allow, bool mouseMode) =>
        With(h => CoreApi.SenderSetControl(h, allow, mouseMode));

    public void SetSound(bool on) => With(h => CoreApi.SenderSetAudio(h, on));

    public bool SendPin(string pin)
    {
        bool sent = false;
        // Stays false when the session is closed or never started.
        With(h => sent = CoreApi.SenderSendPin(h, pin));
        return sent;
    }

    public string? BoardFingerprint()
    {
        lock (_lock)
        {
            return _closed || _handle == IntPtr.Zero
                ? null
                : CoreApi.SenderBoardFingerprint(_handle);
        }
    }

    public Task CloseAsync()
    {
        IntPtr handle;
        lock (_lock)
        {
            if (_closed)
            {
                return Task.CompletedTask;
            }
            // Setting the flag inside the lock makes later commands and queued events no-ops, and
            // a second close returns at once.
            _closed = true;
            handle = _handle;
            _handle = IntPtr.Zero;
        }
        return handle == IntPtr.Zero
            ? Task.CompletedTask
            : Task.Run(() =>
            {
                // Runs on the thread pool and outside the lock, so a slow native close holds
                // neither the caller nor other callers.
                CoreApi.SenderClose(handle);
                // Keeps the delegate reachable until the native close has returned.
                GC.KeepAlive(_callback);
            });
    }

    private void With(Action<IntPtr> action)
    {
        lock (_lock)
        {
            if (!_closed && _handle != IntPtr.Zero)
            {
                // The action runs while holding the lock, so a concurrent CloseAsync waits for it
                // to finish.
                action(_handle);
            }
        }
    }

    private void OnNativeEvent(IntPtr user, IntPtr json)
    {
        string? text = Marshal.PtrToStringUTF8(json);
        if (text is null)
        {
            return;
        }
        CoreEvent ev = CoreEvent.Parse(text);
        if (ev is null)
        {
            return;
        }
        _ui.Post(_ =>
        {
            bool closed;
            // Checked again at delivery, because close may run between Post and this callback.
            lock (_lock) closed = _closed;
            if (!closed)
            {
                EventReceived?.Invoke(ev);
            }
        }, null);
    }
}
