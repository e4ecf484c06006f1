using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PixelShare.Native;

/// <summary>
/// Dialog parameters for the file dialog. A list of paths makes it send; a
/// PullId makes it fetch into the suggested <see cref="Folder"/>.
/// </summary>
internal sealed record FileConfig(
    string Host,
    int Port,
    string ExpectedBoard,
    string DeviceName,
    IReadOnlyList<string>? Paths = null,
    string PullId = "",
    string Folder = "")
{
    /// <summary>
    /// An empty PullId means send. Any non-empty PullId means fetch, and Paths is then ignored.
    /// </summary>
    public bool IsSend => PullId.Length == 0;

    public string ToJson()
    {
        var payload = new Dictionary<string, object?>
        {
            ["host"] = Host,
            ["port"] = Port,
            ["expectedBoard"] = ExpectedBoard,
            ["deviceName"] = DeviceName,
        };
        if (IsSend)
        {
            // Null Paths is written as an empty array, so a send payload always carries "paths".
            payload["paths"] = Paths ?? Array.Empty<string>();
        }
        else
        {
            // A fetch payload carries pullId and folder but never paths.
            payload["pullId"] = PullId;
            payload["folder"] = Folder;
        }
        return JsonSerializer.Serialize(payload);
    }
}
