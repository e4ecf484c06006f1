using System.Windows.Input;

namespace PixelShare;

/// <summary>Traduction des touches WPF vers les codes envoyés à l'hôte.</summary>
internal static class ViewKeys
{
    // Bits de modificateurs envoyés à l'hôte.
    public const int Shift = 1 << 0;
    /// <summary>
    /// Each value is a separate bit, so modifiers combine with | and are tested with &amp;.
    /// </summary>
    public const int Ctrl  = 1 << 1;
    public const int Alt   = 1 << 2;
    public const int Win   = 1 << 3;

    /// <summary>
    /// Example: Ctrl+Shift gives 1 | 2 = 3. Any other ModifierKeys flag is dropped.
    /// </summary>
    public static int Modifiers(ModifierKeys m)
        => (m.HasFlag(ModifierKeys.Shift) ? Shift : 0)
         | (m.HasFlag(ModifierKeys.Control) ? Ctrl : 0)
         | (m.HasFlag(ModifierKeys.Alt) ? Alt : 0)
         | (m.HasFlag(ModifierKeys.Windows) ? Win : 0);

    // WPF : Alt+lettre arrive en Key.System avec la vraie touche dans SystemKey.
    public static Key RealKey(Key key, Key systemKey) => key switch
    {
        Key.System => systemKey,
        Key.ImeProcessed => Key.None,
        Key.DeadCharProcessed => Key.None,
        _ => key,
    };

    /// <summary>Espace sans Ctrl ni Alt.</summary>
    public static bool IsPlainSpace(Key key, int modifiers)
        => key == Key.Space && (modifiers & (Ctrl | Alt)) == 0;
}
