/*
 * Tests drive cast, view and file sessions and check the exact, ordered list of events each call
 * raises. Each test first installs an InOrderContext as the current synchronization context, then
 * creates its sessions. The cast test covers start, stop and close, and confirms that a call after
 * close adds no events. The view test ties zoom and key sending to control, and the file test
 * follows one send item through a later pull.
 */
using PixelShare.Native;
using PixelShare.Services;
using Xunit;

namespace PixelShare.Tests;

/// <summary>The sessions and the file transfers as App joins them, on the engine's stand-in that the
/// test project builds beside the tests.</summary>
public class SessionTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so this list starts empty every time.
    /// </summary>
    private readonly List<CoreEvent> _events = [];

    [Fact]
    public async Task Cast_ConnectsCastsStopsAndEndsWithTheClose()
    {
        SynchronizationContext.SetSynchronizationContext(new InOrderContext());
        var board = new string('e', 64);
        var session = new CastSession(new SessionConfig("127.0.0.1", ExpectedBoard: board, PreferCodec: "hevc", AllowControl: false));
        session.EventReceived += _events.Add;

        Assert.True(session.Start());
        // Start raises all six events in this order before it returns.
        Assert.Equal([new CoreEvent.State(SessionState.Connecting, ""), new CoreEvent.Board("127.0.0.1", board, ""),
            new CoreEvent.State(SessionState.Ready, ""), new CoreEvent.Stream("video/hevc", 1920, 1080, 30, 0, 0),
            new CoreEvent.State(SessionState.Casting, ""), new CoreEvent.Control(false)], _events);
        // Cleared so that the next assertion sees only what StopCast raises.
        _events.Clear();
        session.StopCast();
        Assert.Equal([new CoreEvent.State(SessionState.Ready, "stopped_by_user")], _events);
        // The fingerprint is still readable after the stop.
        Assert.Equal(board, session.BoardFingerprint());

        await session.CloseAsync();
        session.StartCast();
        // The one event is the Ready from the stop, so neither CloseAsync nor the later StartCast
        // raised anything.
        Assert.Single(_events);
    }

    [Fact]
    public async Task View_ShowsThePictureZoomsAndSendsKeysOnlyWithControl()
    {
        SynchronizationContext.SetSynchronizationContext(new InOrderContext());
        var session = new ViewSession(new ViewConfig("127.0.0.1"));
        session.EventReceived += _events.Add;

        Assert.True(session.Start());
        Assert.Equal([new CoreEvent.State(SessionState.Connecting, ""), new CoreEvent.Board("127.0.0.1", session.BoardFingerprint()!, ""),
            new CoreEvent.State(SessionState.Viewing, ""), new CoreEvent.View("video/avc", 1920, 1080, 30, false),
            new CoreEvent.ControlState("granted", "", ""), new CoreEvent.Picture(1920, 1080, "", false)], _events);
        _events.Clear();
        session.Zoom(1.25);
        // A zoom of 0 is reported as 1.
        session.Zoom(0);
        Assert.Equal([new CoreEvent.Zoom(1.25), new CoreEvent.Zoom(1)], _events);
        // Succeeds because control was granted at start.
        Assert.True(session.SendKey(true, 0x41, 0, false));

        var viewOnly = new ViewSession(new ViewConfig("127.0.0.1", AskControl: false));
        Assert.True(viewOnly.Start());
        // Without AskControl, key sending is refused.
        Assert.False(viewOnly.SendKey(true, 0x41, 0, false));
        await Task.WhenAll(session.CloseAsync(), viewOnly.CloseAsync());
    }

    [Fact]
    public void Files_ASendEndsSentAndAPullFindsNothing()
    {
        SynchronizationContext.SetSynchronizationContext(new InOrderContext());
        var transfers = new FileTransfers(cfg => new FileSession(cfg), new FakeOpener(), () => "Laptop",
            () => CoreApi.FilesDefaultFolder() ?? "");
        var dir = Directory.CreateTempSubdirectory().FullName;
        string first = Path.Combine(dir, "notes.txt"), second = Path.Combine(dir, "été + <plan> & co.pdf");
        File.WriteAllText(first, "hello");
        File.WriteAllText(second, "world!");
        var board = new FileTarget("127.0.0.1", 47800, "", "Room 12");

        // An empty result means the send went through, and both paths become a single item.
        Assert.Equal("", transfers.Send(board, [first, second]));
        var sent = Assert.Single(transfers.Items);
        Assert.Equal((100.0, Loc.Get("files_sent"), false), (sent.Percent, sent.Status, sent.Failed));

        transfers.Receive(board, new CoreEvent.FilesReady("pull-1", 1, 5, "Room 12"));
        // The pull updates that same item, flipping it from sent to failed.
        Assert.Equal((true, Loc.Get("files_gone")), (transfers.Items[0].Failed, transfers.Items[0].Status));
    }
}
