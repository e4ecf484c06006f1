/*
 * Tests FileTransfers with fake sessions and a fake opener. Each session the factory creates is
 * recorded in _sessions, and the tests raise engine events on it to drive pulls, sends, progress,
 * saved files and endings. They then check the items and what the opener was asked to do.
 */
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

    /// <summary>
    /// Sessions are kept in creation order, so _sessions[0] belongs to the first transfer started.
    /// The device name and the download folder are fixed.
    /// </summary>
    public FileTransfersTests() =>
        _transfers = new FileTransfers(cfg => { var s = new FakeFileSession(cfg); _sessions.Add(s); return s; },
            _opener, () => "Laptop", () => "/tmp/in");

    [Fact]
    public void Receive_PullsAnAnnouncedTransferOnce()
    {
        var ready = new CoreEvent.FilesReady("pull-1", 2, 2048, "Room 12");
        _transfers.Receive(Board, ready);
        // Receiving the same announcement twice starts only one pull.
        _transfers.Receive(Board, ready);

        var session = Assert.Single(_sessions);
        Assert.True(session.Started);
        Assert.Equal(("pull-1", "/tmp/in", "Laptop"), (session.Config.PullId, session.Config.Folder, session.Config.DeviceName));
        Assert.False(session.Config.IsSend);
        Assert.Single(_transfers.Items);
    }

    [Fact]
    public void Send_StartsOneSessionWithTheFilesAlone()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(dir, "notes.txt");
        File.WriteAllText(file, "hello");

        // Only existing files are sent: the folder and the missing path are dropped. The empty
        // string returned means there was no error.
        Assert.Equal("", _transfers.Send(Board, [file, dir, Path.Combine(dir, "gone.txt")]));
        var session = Assert.Single(_sessions);
        Assert.Equal([file], session.Config.Paths);
        Assert.True(session.Config.IsSend);

        // A list containing no file at all gives a localized error and starts no session.
        Assert.Equal(Loc.Get("files_only_files"), _transfers.Send(Board, [dir]));
        Assert.Single(_sessions);
    }

    [Fact]
    public void FileLimits_RefuseCountsAndSizesOutsideTheLimits()
    {
        // An empty list counts as too many, and 1000 files is the highest count allowed.
        Assert.Equal("too_many", FileLimits.Check([]));
        Assert.Equal("too_many", FileLimits.Check(new long[1001]));
        Assert.Equal("", FileLimits.Check(new long[1000]));
        Assert.Equal("too_big", FileLimits.Check([FileLimits.MaxFileBytes + 1]));
        // A negative size is refused like an oversized one.
        Assert.Equal("too_big", FileLimits.Check([-1]));
        // Each file is within its own limit but the total is not. The total cap therefore lies at
        // or above 2 × MaxFileBytes + 2 GiB and below 2 × MaxFileBytes + 3 GiB.
        Assert.Equal("too_big", FileLimits.Check([FileLimits.MaxFileBytes, FileLimits.MaxFileBytes, 3 * FileLimits.Gib]));
        Assert.Equal("", FileLimits.Check([FileLimits.MaxFileBytes, FileLimits.MaxFileBytes, 2 * FileLimits.Gib]));
    }

    [Fact]
    public void Progress_IsCappedAndEndsWithTheTransfer()
    {
        _transfers.Receive(Board, new CoreEvent.FilesReady("p", 1, 4, ""));
        var item = Assert.Single(_transfers.Items);
        _sessions[0].Emit(new CoreEvent.FilesProgress(3, 4, 0, 1, "a"));
        // 3 of 4 bytes is 75 percent.
        Assert.Equal(75, item.Percent);
        _sessions[0].Emit(new CoreEvent.FilesProgress(9, 4, 0, 1, "a"));
        // 9 of 4 bytes would be 225 percent, which is capped at 100.
        Assert.Equal(100, item.Percent);
        _sessions[0].Emit(new CoreEvent.FilesState("done", ""));
        var status = item.Status;
        // Progress that arrives after the transfer has ended changes neither the percent nor the
        // status.
        _sessions[0].Emit(new CoreEvent.FilesProgress(1, 4, 0, 1, "a"));
        Assert.Equal((100.0, status, false), (item.Percent, item.Status, item.Active));
        // The ending also closes the session.
        Assert.True(_sessions[0].Closed);
    }

    [Theory]
    [InlineData("report.pdf", true, "report.pdf", "")]
    [InlineData("setup.exe", true, "", "setup.exe")]
    [InlineData("report.pdf", false, "report.pdf", "report.pdf")]
    public void Received_FileIsOpenedOrShownAndNoticed(string name, bool openWorks, string opened, string shown)
    {
        _opener.OpenWorks = openWorks;
        _transfers.Receive(Board, new CoreEvent.FilesReady("p", 1, 4, "Hall"));
        _sessions[0].Emit(new CoreEvent.FileSaved(name));
        _sessions[0].Emit(new CoreEvent.FilesState("done", ""));

        var item = _transfers.Items[0];
        Assert.Equal([name], item.Saved);
        Assert.Equal((true, false), (item.CanShowFolder, item.Failed));
        Assert.Equal(opened, string.Concat(_opener.Opened));
        Assert.Equal(shown, string.Concat(_opener.Shown));
        // Exactly one notice is raised, naming the file and the sender given in the announcement.
        Assert.Equal([Loc.Format("files_notice_one", name, "Hall")], _opener.Notices);
    }

    [Fact]
    public void Failed_AndCancelled_EndDifferently()
    {
        _transfers.Receive(Board, new CoreEvent.FilesReady("p1", 1, 4, ""));
        _transfers.Receive(Board, new CoreEvent.FilesReady("p2", 1, 4, ""));
        _sessions[0].Emit(new CoreEvent.FilesState("failed", "no_space"));
        _sessions[1].Emit(new CoreEvent.FilesState("cancelled", ""));
        // Items are listed newest first, so the first pull, which failed, is at index 1.
        var (failed, cancelled) = (_transfers.Items[1], _transfers.Items[0]);

        Assert.Equal((true, Loc.Get("files_no_space_pc")), (failed.Failed, failed.Status));
        Assert.Equal((false, Loc.Get("files_cancelled")), (cancelled.Failed, cancelled.Status));
        // When sending, no_space maps to the board text instead of the text used when receiving.
        Assert.Equal(Loc.Get("files_no_space_board"), FileTransfers.ReasonText("no_space", sending: true));
    }
}
