/*
 * Checks that Loc.Apply switches the strings to Arabic and to Central Kurdish, and that an unknown
 * key shows as its own name in brackets.
 */
using System.Globalization;
using Xunit;

namespace PixelShare.Tests;

/// <summary>Tests that change the process-wide UI culture run alone.</summary>
[CollectionDefinition("Culture", DisableParallelization = true)]
public class CultureCollection;

/// <summary>
/// In the Culture collection, so no other test runs while the UI culture is changed.
/// </summary>
[Collection("Culture")]
public class LocTests
{
    [Fact]
    public void Apply_SwitchesStringsToArabicAndKurdish()
    {
        // Both cultures are saved so that the finally block can restore them for the tests that
        // follow.
        var ui = CultureInfo.CurrentUICulture;
        var defaultUi = CultureInfo.DefaultThreadCurrentUICulture;
        try
        {
            Loc.Apply("ar");
            Assert.Equal("إيقاف البث", Loc.Get("tray_stop"));
            Loc.Apply("ckb");
            Assert.Equal("ڕاگرتنی پەخش", Loc.Get("tray_stop"));
            Assert.Equal("[no_such_key]", Loc.Get("no_such_key"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = ui;
            CultureInfo.DefaultThreadCurrentUICulture = defaultUi;
        }
    }
}
