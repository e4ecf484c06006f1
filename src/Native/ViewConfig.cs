/*
 * Holds the viewer's board connection settings and serializes them to a JSON object; AskControl is
 * written under the key "control", and Port defaults to 47800.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace PixelShare.Native;

/// <summary>
/// Board parameters consumed by the viewer.
/// </summary>
internal sealed record ViewConfig(
    string Host,
    int Port = 47800,
    string ExpectedBoard = "",
    string DeviceName = "",
    bool AskControl = true)
{
    public string ToJson() => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["host"] = Host,
        ["port"] = Port,
        ["expectedBoard"] = ExpectedBoard,
        ["deviceName"] = DeviceName,
        ["control"] = AskControl,
    });
}
