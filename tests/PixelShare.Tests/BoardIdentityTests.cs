/*
 * Tests how boards are remembered by name and fingerprint. Learning keeps the first fingerprint
 * for a name until Trust replaces it, and learning stops at a cap. A found board whose fingerprint
 * id differs from the one remembered is reported, and board-changed messages and stored control
 * answers are read back.
 */
using PixelShare.Services;
using Xunit;

namespace PixelShare.Tests;

public class BoardIdentityTests
{
    /// <summary>
    /// Three 64-character fingerprint-like ids. A shorter id such as "abc" below is not treated as
    /// a fingerprint.
    /// </summary>
    private static readonly string First = new('a', 64), Second = new('b', 64), Third = new('c', 64);

    [Fact]
    public void Learn_KeepsTheFirstFingerprintUntilTrustAndStopsAtTheCap()
    {
        var settings = new AppSettings();
        Assert.True(BoardIdentity.Learn(settings, "Room  A", First));
        // Names are matched after folding case and collapsing spaces. "Room  A" and "room a" share
        // one key, so the second fingerprint is refused and the first stays.
        Assert.False(BoardIdentity.Learn(settings, "room a", Second));
        Assert.Equal(First, settings.KnownNames["room a"]);

        BoardIdentity.Trust(settings, "ROOM A", Second);
        Assert.Equal(Second, settings.KnownNames["room a"]);

        // Fills the map up to MaxKnownNames so that a new name no longer fits.
        for (var i = settings.KnownNames.Count; i < BoardIdentity.MaxKnownNames; i++)
            settings.KnownNames["name " + i] = First;
        Assert.False(BoardIdentity.Learn(settings, "one more", Third));
        Assert.False(settings.KnownNames.ContainsKey("one more"));
    }

    [Fact]
    public void KnownOtherId_NamesTheOldIdOnlyForAFingerprintId()
    {
        var settings = new AppSettings();
        BoardIdentity.Learn(settings, "Room A", First);
        Assert.Equal(First, BoardIdentity.KnownOtherId(settings, new FoundBoard(Second, "Room A", "h", 1, 1, "")));
        Assert.Equal("", BoardIdentity.KnownOtherId(settings, new FoundBoard(First, "Room A", "h", 1, 1, "")));
        Assert.Equal("", BoardIdentity.KnownOtherId(settings, new FoundBoard("abc", "Room A", "h", 1, 1, "")));
    }

    [Fact]
    public void ChangedToAndControlAllowed_ReadWhatIsThere()
    {
        var hex = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        Assert.Equal(hex, BoardIdentity.ChangedTo("board_changed: expected " + First + " got " + hex));
        // A message with no expected part and with uppercase hex gives an empty result.
        Assert.Equal("", BoardIdentity.ChangedTo("board_changed: got " + hex.ToUpperInvariant()));

        var settings = new AppSettings();
        settings.ControlBoards[First] = new ControlAnswer { Allowed = true };
        settings.ControlBoards[Second] = new ControlAnswer { Allowed = false };
        // A board with no stored answer gives null rather than false.
        Assert.Null(BoardIdentity.ControlAllowed(settings, Third));
        Assert.True(BoardIdentity.ControlAllowed(settings, First));
        Assert.False(BoardIdentity.ControlAllowed(settings, Second));
    }
}
