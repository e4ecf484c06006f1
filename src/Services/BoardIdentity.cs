using System.Text.RegularExpressions;
using PixelShare.Native;

namespace PixelShare.Services;

/// <summary>The stored answer to whether a board may take control. Allowed lets control
/// through; false turns it down.</summary>
internal sealed class ControlAnswer
{
    public bool Allowed { get; set; }
    /// <summary>Remembered for the card's title only; the fingerprint stays the identity.</summary>
    public string Name { get; set; } = "";
    public DateTime AnsweredUtc { get; set; }
}

/// <summary>
/// A board's certificate fingerprint is its identity. Names are mapped to the fingerprint
/// first met under them, so a known name with a different fingerprint can be pointed out.
/// </summary>
internal static class BoardIdentity
{
    public const int MaxKnownNames = 500;
    /// <summary>
    /// Matches 64 lowercase hex digits after "got "; uppercase digits are not matched.
    /// </summary>
    private static readonly Regex NewFingerprint = new("got ([0-9a-f]{64})", RegexOptions.CultureInvariant);

    /// <summary>
    /// Hex digits of either case are accepted.
    /// </summary>
    public static bool IsFingerprint(string id) =>
        id.Length == 64 && id.All(Uri.IsHexDigit);

    /// <summary>Sixty-four hex digits cannot be read; 16 of them can: the first 16 in four
    /// lowercase groups of four. Empty for anything else, so callers fall back to the
    /// plain name.</summary>
    public static string ShortId(string fingerprint) => fingerprint.Length >= 16 &&
        fingerprint[..16].All(Uri.IsHexDigit)
            ? string.Join(' ', Enumerable.Range(0, 4).Select(i => fingerprint.Substring(i * 4, 4).ToLowerInvariant()))
            : "";

    /// <summary>ShortId wrapped in a left-to-right embedding, so it reads the same inside
    /// right-to-left text.</summary>
    public static string LtrShortId(string fingerprint) => "\u202A" + ShortId(fingerprint) + "\u202C";

    /// <summary>The key a name is stored under: whitespace collapsed, lower case.</summary>
    public static string NameKey(string name) =>
        string.Join(' ', name.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    /// <summary>The new fingerprint out of a mismatch reason ("... got" followed by 64 hex
    /// digits); empty when it is absent, so callers fall back to the plain warning.</summary>
    public static string ChangedTo(string detail)
    {
        var match = NewFingerprint.Match(detail);
        return match.Success ? match.Groups[1].Value : "";
    }

    /// <summary>The fingerprint a DIFFERENT board already owns under this board's name; empty
    /// when this certificate is the known one too (or the name is new).</summary>
    public static string KnownOtherId(AppSettings settings, FoundBoard board)
    {
        // An id that is not a fingerprint never reports another board.
        if (!IsFingerprint(board.Id)) return "";
        // Keys are normalised, so "Room  A" and "room a" both look up "room a".
        return settings.KnownNames.TryGetValue(NameKey(board.Name), out var known) && known != board.Id
            ? known
            : "";
    }

    /// <summary>Remembers a new name for a certificate; an existing mapping wins, and at the
    /// cap no new names are kept at all.</summary>
    public static bool Learn(AppSettings settings, string name, string fingerprint)
    {
        var key = NameKey(name);
        if (key.Length == 0 || !IsFingerprint(fingerprint)) return false;
        // The first fingerprint met under a name stays; only Trust replaces it.
        if (settings.KnownNames.ContainsKey(key)) return false;
        // At 500 names Learn stores nothing more and returns false.
        if (settings.KnownNames.Count >= MaxKnownNames) return false;
        settings.KnownNames[key] = fingerprint;
        return true;
    }

    /// <summary>Overwrites the name's mapping — the explicit acceptance of a (possibly new)
    /// certificate for this board.</summary>
    public static void Trust(AppSettings settings, string name, string fingerprint)
    {
        var key = NameKey(name);
        // Not limited by MaxKnownNames; an empty key or a non-fingerprint is ignored.
        if (key.Length > 0 && IsFingerprint(fingerprint)) settings.KnownNames[key] = fingerprint;
    }

    /// <summary>The stored control decision for a board; null when none is stored.</summary>
    public static bool? ControlAllowed(AppSettings settings, string fingerprint) =>
        fingerprint.Length > 0 && settings.ControlBoards.TryGetValue(fingerprint, out var answer)
            ? answer.Allowed : null;
}
