using System.Collections.Generic;
using System.Text.Json;

namespace PixelShare.Native;

/// <summary>
/// Windows-side session setup, serialized to JSON for the native sender.
///
/// <para><paramref name="MouseMode"/> selects how remote input is injected once control is allowed.</para>
/// </summary>
internal sealed record SessionConfig(
    string Host,
    int Port = 47800,
    string ExpectedBoard = "",
    string DeviceName = "",
    int Monitor = -1,
    string PreferCodec = "",
    bool AllowControl = true,
    bool MouseMode = false,
    bool SendSound = true)
{
    /// <summary>
    /// autoCast and startLevel are fixed here and do not come from the record. The key strings, not
    /// the property names, are what the native sender receives.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new Dictionary<string, object>
    {
        ["host"] = Host,
        ["port"] = Port,
        ["expectedBoard"] = ExpectedBoard,
        ["deviceName"] = DeviceName,
        ["monitor"] = Monitor,
        ["preferCodec"] = PreferCodec,
        ["autoCast"] = true,
        ["allowControl"] = AllowControl,
        ["mouseMode"] = MouseMode,
        ["audio"] = SendSound,
        ["startLevel"] = (int)StartLevel.None,
    });
}

/// <summary>The level the sender starts its stream at; None leaves the choice to the sender.</summary>
internal enum StartLevel
{
    None,
}
