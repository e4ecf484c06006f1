using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace PixelShare.Native;

/// <summary>
/// One attached display, as the core reports it. The coordinates are position
/// on the shared virtual desktop and can be negative for monitors left of or
/// above the primary one.
/// </summary>
internal sealed record MonitorInfo(
    int Index,
    string Name,
    string Adapter,
    int X,
    int Y,
    int Width,
    int Height,
    bool Primary)
{
    /// Parse the core's monitor list. Anything unrecognizable yields an empty
    /// list.
    public static List<MonitorInfo> ParseList(string json)
    {
        var list = new List<MonitorInfo>();
        try
        {
            using var document = JsonDocument.Parse(json);
            // A non-array root throws InvalidOperationException, caught below, so the result is
            // empty. An element that is not an object throws partway through, and the entries
            // before it are kept.
            foreach (var m in document.RootElement.EnumerateArray())
            {
                // Missing or wrongly typed fields become "" or 0 instead of failing, so an entry
                // with bad fields still yields a monitor.
                string S(string k) => m.TryGetProperty(k, out var v)
                    && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                int I(string k) => m.TryGetProperty(k, out var v)
                    && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

                list.Add(new MonitorInfo(I("index"), S("name"), S("adapter"),
                    I("x"), I("y"), I("width"), I("height"),
                    m.TryGetProperty("primary", out var p)
                    && p.ValueKind == JsonValueKind.True));
            }
        }
        catch (JsonException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        return list;
    }

    /// Index of the monitor whose bounds contain the point, or -1 when it
    /// falls outside all of them.
    public static int IndexAt(IEnumerable<MonitorInfo> monitors, int x, int y)
        => monitors.FirstOrDefault(m => x >= m.X && x < m.X + m.Width
                                     && y >= m.Y && y < m.Y + m.Height)?.Index ?? -1;
}
