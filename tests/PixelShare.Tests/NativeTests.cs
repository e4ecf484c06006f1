/*
 * Tests the JSON exchanged with the native engine. It checks CoreEvent.Parse on each event kind,
 * including fields with the wrong JSON type, and on input the parser must drop. It also checks the
 * keys each config writes for the engine and the monitor list parser with its point lookup.
 */
using System.Text.Json;
using PixelShare.Native;
using Xunit;

namespace PixelShare.Tests;

public class NativeTests
{
    /// <summary>
    /// Each pair is engine JSON and the event it must parse to. Some rows give a field the wrong
    /// JSON type to show that the field then reads as its default.
    /// </summary>
    public static TheoryData<string, object> Events => new()
    {
        { """{"e":"state","state":"pin_required","detail":"wrong_pin"}""", new CoreEvent.State(SessionState.PinRequired, "wrong_pin") },
        { """{"e":"state","state":"stopped"}""", new CoreEvent.State(SessionState.Stopped, "") },
        { """{"e":"board","name":"Hall","fingerprint":"ab","tls":"TLS 1.3"}""", new CoreEvent.Board("Hall", "ab", "TLS 1.3") },
        { """{"e":"stream","codec":"video/hevc","width":3840,"height":2160,"fps":60,"bitrate":20000000,"level":1}""",
            new CoreEvent.Stream("video/hevc", 3840, 2160, 60, 20000000, 1) },
        { """{"e":"control","active":true}""", new CoreEvent.Control(true) },
        { """{"e":"control","active":"true"}""", new CoreEvent.Control(false) },
        { """{"e":"stats","fps":58.5,"kbps":8000,"sendDelayMs":2.5,"encoded":10,"skipped":1,"level":2}""",
            new CoreEvent.Stats(58.5, 8000, 2.5, 10, 1, 2) },
        { """{"e":"stats","fps":null,"kbps":"8000","sendDelayMs":2.5,"encoded":"10","skipped":null,"level":2}""",
            new CoreEvent.Stats(0, 0, 2.5, 0, 0, 2) },
        { """{"e":"view","codec":"video/avc","width":2560,"height":1440,"fps":30,"prompt":true}""",
            new CoreEvent.View("video/avc", 2560, 1440, 30, true) },
        { """{"e":"control_state","state":"busy","by":"Ann","reason":""}""", new CoreEvent.ControlState("busy", "Ann", "") },
        { """{"e":"picture","width":1,"height":2,"decoder":"d3d11","hardware":true}""", new CoreEvent.Picture(1, 2, "d3d11", true) },
        { """{"e":"view_stats","fps":30,"kbps":2500,"decodeMs":4,"dropped":3}""", new CoreEvent.ViewStats(30, 2500, 4, 3) },
        { """{"e":"zoom","zoom":1.5625}""", new CoreEvent.Zoom(1.5625) },
        { """{"e":"files_ready","id":"p1","count":2,"total":6000000000,"from":"Hall"}""", new CoreEvent.FilesReady("p1", 2, 6000000000, "Hall") },
        { """{"e":"files","state":"failed","detail":"no_space"}""", new CoreEvent.FilesState("failed", "no_space") },
        { """{"e":"files_progress","done":5,"total":6000000000,"index":1,"count":2,"name":"a.pdf"}""",
            new CoreEvent.FilesProgress(5, 6000000000, 1, 2, "a.pdf") },
        { """{"e":"files_progress","done":"5","total":null,"index":1,"count":2,"name":"a.pdf"}""",
            new CoreEvent.FilesProgress(0, 0, 1, 2, "a.pdf") },
        { """{"e":"file_saved","path":"C:\\in\\a.pdf"}""", new CoreEvent.FileSaved(@"C:\in\a.pdf") },
    };

    [Theory]
    [MemberData(nameof(Events))]
    public void Parse_ReadsEachEventKind(string json, object expected) => Assert.Equal(expected, CoreEvent.Parse(json));

    [Theory]
    [InlineData("{bad")]
    [InlineData("[1]")]
    [InlineData("""{"e":"nope"}""")]
    [InlineData("""{"e":"state","state":"weird"}""")]
    public void Parse_DropsWhatItCannotRead(string json) => Assert.Null(CoreEvent.Parse(json));

    /// <summary>
    /// Reads a config's JSON into a map from key to value.
    /// </summary>
    private static Dictionary<string, JsonElement> Keys(string json) =>
        JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;

    [Fact]
    public void Configs_WriteTheKeysTheEngineReads()
    {
        var cast = Keys(new SessionConfig("127.0.0.1", 47800, "id", "Laptop", 1, "hevc", false, true, false).ToJson());
        // The cast config writes all eleven keys in this order, including startLevel, which is not
        // passed here and comes out as 0.
        Assert.Equal(["host", "port", "expectedBoard", "deviceName", "monitor", "preferCodec", "autoCast", "allowControl",
            "mouseMode", "audio", "startLevel"], cast.Keys);
        Assert.Equal((1, false, true, false, 0), (cast["monitor"].GetInt32(), cast["allowControl"].GetBoolean(),
            cast["mouseMode"].GetBoolean(), cast["audio"].GetBoolean(), cast["startLevel"].GetInt32()));

        var view = Keys(new ViewConfig("127.0.0.1", 47801, "id", "Laptop", false).ToJson());
        // The view config writes five keys, with control false as passed.
        Assert.Equal(["host", "port", "expectedBoard", "deviceName", "control"], view.Keys);
        Assert.False(view["control"].GetBoolean());

        // An empty pull id makes a send config: paths are written and pullId and folder are left
        // out. With pull id "p1" it is the other way round.
        var send = Keys(new FileConfig("127.0.0.1", 47800, "id", "Laptop", ["a.txt"], "", "in").ToJson());
        Assert.True(send.ContainsKey("paths"));
        Assert.False(send.ContainsKey("pullId") || send.ContainsKey("folder"));
        var fetch = Keys(new FileConfig("127.0.0.1", 47800, "id", "Laptop", ["a.txt"], "p1", "in").ToJson());
        Assert.Equal(("p1", "in"), (fetch["pullId"].GetString(), fetch["folder"].GetString()));
        Assert.False(fetch.ContainsKey("paths"));
    }

    [Fact]
    public void Monitors_ParseToTheFirstBadEntryAndLocatePoints()
    {
        // Entries are read in order until one is not an object. The third entry has wrongly typed
        // fields and becomes all defaults, the bare 7 ends the list, and the last entry is never
        // read.
        var list = MonitorInfo.ParseList("""
            [{"index":0,"name":"A","adapter":"G","x":0,"y":0,"width":1920,"height":1080,"primary":true},
             {"index":1,"name":5,"x":-1920,"y":0,"width":1920,"height":1080},
             {"index":"2","x":null},
             7,
             {"index":2}]
            """);
        Assert.Equal([new MonitorInfo(0, "A", "G", 0, 0, 1920, 1080, true), new MonitorInfo(1, "", "", -1920, 0, 1920, 1080, false),
            new MonitorInfo(0, "", "", 0, 0, 0, 0, false)], list);
        // (-100, 500) lies in the monitor spanning x from -1920 to 0.
        Assert.Equal(1, MonitorInfo.IndexAt(list, -100, 500));
        Assert.Equal(0, MonitorInfo.IndexAt(list, 0, 0));
        // x = 1920 is one past the first monitor's right edge, so no monitor contains the point
        // and the result is -1.
        Assert.Equal(-1, MonitorInfo.IndexAt(list, 1920, 0));
        // A JSON object instead of an array gives an empty list.
        Assert.Empty(MonitorInfo.ParseList("{}"));
    }
}
