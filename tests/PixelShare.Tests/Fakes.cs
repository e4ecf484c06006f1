using PixelShare.Native;
using PixelShare.Services;

namespace PixelShare.Tests;

/// <summary>A file session the test drives: it records its config and raises the events the test
/// hands it.</summary>
internal sealed class FakeFileSession(FileConfig config) : IFileSession
{
    public FileConfig Config { get; } = config;
    public event Action<CoreEvent>? EventReceived;
    public bool Started { get; private set; }
    public bool Closed { get; private set; }
    public bool Start() => Started = true;
    public void Cancel() { }
    public Task CloseAsync() { Closed = true; return Task.CompletedTask; }
    public void Emit(CoreEvent e) => EventReceived?.Invoke(e);
}

/// <summary>Records what the transfers asked of the shell.</summary>
internal sealed class FakeOpener : IFileOpener
{
    public bool OpenWorks = true;
    public List<string> Opened = [], Shown = [], Notices = [];
    public bool Open(string path) { Opened.Add(path); return OpenWorks; }
    public void ShowInFolder(string path) => Shown.Add(path);
    public void Notify(string title, string text, Action? onClick) => Notices.Add(title);
    public bool MarkFromNetwork(string path) => true;
}

/// <summary>Runs each posted event at once, so a session's events arrive one after another in the
/// engine's order, as on the UI thread. The thread pool may run two posts at the same time.</summary>
internal sealed class InOrderContext : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => d(state);
}
