using System.Globalization;
using System.Resources;

namespace PixelShare;

/// <summary>
/// Strings over .NET's own lookup. Key misses show the key in brackets.
/// </summary>
internal static class Loc
{
    /// <summary>
    /// The base name must match the embedded resource name, or every lookup misses and shows the
    /// bracketed key.
    /// </summary>
    private static readonly ResourceManager Manager =
        new("PixelShare.Resources.Strings", typeof(Loc).Assembly);

    /// <summary>
    /// A null lookup yields the key in brackets, e.g. "[status_idle]".
    /// </summary>
    public static string Get(string key) =>
        Manager.GetString(key, CultureInfo.CurrentUICulture) is { } s ? s : "[" + key + "]";

    /// <summary>A string with placeholders in it; the formatting is
    /// culture-aware in the current culture.</summary>
    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>
    /// Ambient culture plus the thread defaults every dispatched UI thread
    /// and template binding falls back to: the machine's own language at
    /// startup, or the chosen one from here on.
    /// </summary>
    public static void Apply(string language)
    {
        // Null or empty keeps whatever UI culture is current.
        if (string.IsNullOrEmpty(language))
            return;
        try
        {
            // An unknown name throws CultureNotFoundException, which is ignored and leaves the
            // culture unchanged. Only the UI culture changes, so Format keeps the current
            // formatting culture.
            var ci = CultureInfo.GetCultureInfo(language);
            CultureInfo.CurrentUICulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;
        }
        catch (CultureNotFoundException) { }
    }

    /// <summary>Arabic and Hebrew put the layout end at the right edge, the
    /// same way RTL window apps read everywhere else. Pinned on the root of
    /// each window, so it overrides whatever the culture inherits.</summary>
    public static System.Windows.FlowDirection FlowDirection =>
        CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft
            ? System.Windows.FlowDirection.RightToLeft
            : System.Windows.FlowDirection.LeftToRight;
}

/// <summary>XAML: "{loc:T status_idle}".</summary>
[System.Windows.Markup.MarkupExtensionReturnType(typeof(string))]
internal sealed class TExtension : System.Windows.Markup.MarkupExtension
{
    public TExtension(string key) => Key = key;
    public string Key { get; set; }
    /// <summary>
    /// Resolved once when the XAML loads, so a later language change shows only in windows built
    /// afterwards.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.Get(Key);
}

/// <summary>True shows, anything else collapses; Invert swaps the two.</summary>
internal sealed class BoolToVisibilityConverter : System.Windows.Data.IValueConverter
{
    public bool Invert { get; set; }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ^ Invert ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
