using PixelShare.Native;
using PixelShare.Services;
using Xunit;

namespace PixelShare.Tests;

public class FileTransfersTests
{
    private readonly List<FakeFileSession> _sessions = [];
    private readonly FakeOpener _opener = new();
    private readonly FileTransfers _transfers;
    private static readonly FileTarget Board = new("127.0.0.1", 47800, "", "Room 12");

    public FileTransfersTests() =>
        _transfers = new FileTransfers(cfg => { var s = new FakeFileSession(cfg); _sessions.Add(s); return s; },
            _opener, () => "Laptop", () => "/tmp/in");

    [Fact]
    public void Receive_PullsAnAnnouncedTransferOnce()
    {
        var ready = new CoreEvent.FilesReady("pull-1", 2, 2048, "Room 12");
        _transfers.Receive(Board, ready);
        _transfers.Receive(Board, ready);

        var session = Assert.Single(_sessions);
        Assert.True(session.Started);
        Assert.Equal(("pull-1", "/tmp/in", "Laptop"), (session.Config.PullId, session.Config.Folder, session.Config.DeviceName));
        Assert.False(session.Config.IsSend);
        Assert.Single(_transfers.Items);
    }
}
