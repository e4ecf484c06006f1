/*
 * Wraps one native file-transfer handle. Start hands the config JSON and a callback to the core,
 * Cancel and CloseAsync act on the stored handle under a lock, and each parsed native event is
 * posted to the context captured at construction. After CloseAsync the handle is cleared, later
 * calls do nothing, and events still queued are dropped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PixelShare.Native;

/// <summary>Native file dialog session. Progress arrives through
/// <see cref="EventReceived"/> on the UI thread.</summary>
internal interface IFileSession
{
    FileConfig Config { get; }
    event Action<CoreEvent> EventReceived;
    bool Start();
    void Cancel();
    Task CloseAsync();
}

internal sealed class FileSession : IFileSession
{
    private readonly SynchronizationContext _ui;
    private readonly CoreApi.EventCallback _callback;
    private IntPtr _handle;
    private bool _closed;
    private readonly object _lock = new();

    public FileSession(FileConfig config)
    {
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        // Kept in a field so the delegate stays reachable while the core holds it; CloseAsync
        // keeps it alive until the native close returns.
        _callback = OnNativeEvent;
        Config = config;
    }

    public FileConfig Config { get; }
    public event Action<CoreEvent>? EventReceived;

    public bool Start()
    {
        var handle = CoreApi.FilesStart(Config.ToJson(), _callback);
        lock (_lock) _handle = handle;
        return handle != IntPtr.Zero;
    }

    public void Cancel()
    {
        lock (_lock)
        {
            if (!_closed && _handle != IntPtr.Zero) CoreApi.FilesCancel(_handle);
        }
    }

    public Task CloseAsync()
    {
        IntPtr handle;
        lock (_lock)
        {
            // A second close returns at once, so the native close runs at most once.
            if (_closed) return Task.CompletedTask;
            _closed = true;
            handle = _handle;
            _handle = IntPtr.Zero;
        }
        return handle == IntPtr.Zero
            ? Task.CompletedTask
            : Task.Run(() =>
            {
                CoreApi.FilesClose(handle);
                GC.KeepAlive(_callback);
            });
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
            // Rechecked on the UI thread, so events already queued when the session closes are
            // dropped.
            lock (_lock) open = !_closed;
            if (open) EventReceived?.Invoke(ev);
        }, null);
    }
}
