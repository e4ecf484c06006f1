/*
 * Turns one JSON message from the core engine into a typed event record, or returns null when the
 * text is not valid JSON, is not an object, or names an unknown event. Parse reads the "e" key to
 * pick the record type. It fills the record's fields through small local readers that turn missing
 * or mistyped values into "" or 0. A caller therefore only needs a null check and a pattern match
 * on the returned subtype. Every event is a sealed record nested in the abstract CoreEvent, and
 * the records share no state.
 */
using System.Text.Json;

namespace PixelShare.Native;

/// <summary>
///     Event from the core engine, parsed from a JSON message.
/// </summary>
internal abstract record CoreEvent
{
    public static CoreEvent? Parse(string json)
    {
        try
        {
            // The document is disposed on return, and every value is copied into the record before
            // then, so no returned record holds a JsonElement.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A missing key or a non-string value such as 5 or null reads as "", so string fields
            // in the records are never null.
            string S(string k)
            {
                return root.TryGetProperty(k, out var v) &&
                       v.ValueKind == JsonValueKind.String
                    ? v.GetString() ?? ""
                    : "";
            }

            int I(string k)
            {
                // A missing key, a value that is not a number (TryGetInt32 would throw on it), or a
                // number with a fraction or outside the Int32 range, reads as 0.
                return root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number &&
                       v.TryGetInt32(out var n) ? n : 0;
            }

            // A missing key or a number sent as a string, such as "30", reads as 0.0.
            double D(string k)
            {
                return root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number &&
                       v.TryGetDouble(out var n) ? n : 0;
            }

            // Used where a count may exceed Int32. A value of 3000000000 reads as-is here, but
            // would read as 0 through I. A value with a fraction still reads as 0.
            long L(string k)
            {
                return root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number &&
                       v.TryGetInt64(out var n) ? n : 0;
            }

            // This check must come before any reader runs. TryGetProperty throws
            // InvalidOperationException on a root such as an array or number, and the catch below
            // does not handle that exception.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // A missing "e" reads as "" and, like an unknown name, falls to null. An unrecognised
            // "state" value also gives null rather than a default SessionState. Boolean fields are
            // true only for a JSON true; false, a missing key, the string "true" or 1 all read as
            // false.
            return S("e") switch
            {
                "state" => S("state") switch
                {
                    "connecting" => new State(SessionState.Connecting, S("detail")),
                    "pin_required" => new State(SessionState.PinRequired, S("detail")),
                    "waiting_approval" => new State(SessionState.WaitingApproval, S("detail")),
                    "ready" => new State(SessionState.Ready, S("detail")),
                    "casting" => new State(SessionState.Casting, S("detail")),
                    "closed" => new State(SessionState.Closed, S("detail")),
                    "viewing" => new State(SessionState.Viewing, S("detail")),
                    "stopped" => new State(SessionState.Stopped, S("detail")),
                    _ => null
                },
                "board" => new Board(S("name"), S("fingerprint"), S("tls")),
                "stream" => new Stream(S("codec"), I("width"), I("height"), I("fps"), I("bitrate"),
                    I("level")),
                "control" => new Control(root.TryGetProperty("active", out var ca) &&
                                         ca.ValueKind == JsonValueKind.True),
                "audio" => new Audio(root.TryGetProperty("active", out var aa) &&
                                     aa.ValueKind == JsonValueKind.True, S("device")),
                "stats" => new Stats(D("fps"), D("kbps"), D("sendDelayMs"), I("encoded"),
                    I("skipped"), I("level")),
                "log" => new Log(S("level"), S("text")),
                "view" => new View(S("codec"), I("width"), I("height"), I("fps"),
                    root.TryGetProperty("prompt", out var pr) &&
                    pr.ValueKind == JsonValueKind.True),
                "control_state" => new ControlState(S("state"), S("by"), S("reason")),
                "picture" => new Picture(I("width"), I("height"), S("decoder"),
                    root.TryGetProperty("hardware", out var hw) &&
                    hw.ValueKind == JsonValueKind.True),
                "view_stats" => new ViewStats(D("fps"), D("kbps"), D("decodeMs"),
                    I("dropped")),
                "zoom" => new Zoom(D("zoom")),
                "files_ready" => new FilesReady(S("id"), I("count"), L("total"), S("from")),
                "files" => new FilesState(S("state"), S("detail")),
                "files_progress" =>
                    new FilesProgress(L("done"), L("total"), I("index"), I("count"), S("name")),
                "file_saved" => new FileSaved(S("path")),
                _ => null
            };
        }
        catch (JsonException)
        {
            // Only JsonException is caught, which JsonDocument.Parse raises for malformed text
            // such as "{".
            return null;
        }
    }

    public sealed record State(SessionState Value, string Detail) : CoreEvent;

    public sealed record Board(string Name, string Fingerprint, string Tls) : CoreEvent;

    /// <summary>
    /// Inside CoreEvent the name Stream refers to this record, not System.IO.Stream.
    /// </summary>
    public sealed record Stream(string Codec, int Width, int Height, int Fps, int Bitrate,
        int Level) : CoreEvent;

    public sealed record Control(bool Active) : CoreEvent;

    public sealed record Audio(bool Active, string Device) : CoreEvent;

    public sealed record Stats(double Fps, double Kbps, double SendDelayMs, int Encoded,
        int Skipped, int Level) : CoreEvent;

    public sealed record Log(string Level, string Text) : CoreEvent;

    public sealed record View(string Codec, int Width, int Height, int Fps, bool Prompt) : CoreEvent;

    /// <summary>
    /// Unlike State, Value keeps the raw "state" string instead of mapping it to an enum.
    /// </summary>
    public sealed record ControlState(string Value, string By, string Reason) : CoreEvent;

    public sealed record Picture(int Width, int Height, string Decoder, bool Hardware) : CoreEvent;

    public sealed record ViewStats(double Fps, double Kbps, double DecodeMs, int Dropped) : CoreEvent;

    /// <summary>
    /// A missing "zoom" key gives a Value of 0, not 1.
    /// </summary>
    public sealed record Zoom(double Value) : CoreEvent;

    /// <summary>
    /// Total is read through L so it can exceed Int32, while Count goes through I.
    /// </summary>
    public sealed record FilesReady(string Id, int Count, long Total, string From) : CoreEvent;

    public sealed record FilesState(string Value, string Detail) : CoreEvent;

    /// <summary>
    /// Done and Total are read as long, while Index and Count read as 0 when they fall outside the
    /// Int32 range.
    /// </summary>
    public sealed record FilesProgress(long Done, long Total, int Index, int Count, string Name) :
        CoreEvent;

    public sealed record FileSaved(string Path) : CoreEvent;
}
