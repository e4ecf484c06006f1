/*
 * Tests several smaller services: settings saved and loaded back, the update feed and check,
 * cleaning and rollover of log lines, PIN digit parsing, and the licence texts.
 */
using System.Net;
using PixelShare.Services;
using PixelShare.ViewModels;
using Xunit;

namespace PixelShare.Tests;

public class ServicesTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void SettingsStore_SavesAndLoadsBackAndSurvivesACorruptFile()
    {
        var path = Path.Combine(_dir, "PixelShare", "settings.json");
        var store = new SettingsStore(path);
        var settings = new AppSettings { DeviceName = "Laptop", Monitor = 1, Language = "ckb" };
        settings.ControlBoards["id"] = new ControlAnswer { Allowed = true, Name = "Hall" };
        store.Save(settings);

        var loaded = store.Load();
        Assert.Equal(("Laptop", 1, "ckb", true, "Hall"), (loaded.DeviceName, loaded.Monitor, loaded.Language,
            loaded.ControlBoards["id"].Allowed, loaded.ControlBoards["id"].Name));

        File.WriteAllText(path, "{ not json");
        var fallback = store.Load();
        // A corrupt file loads as defaults: an empty device name, monitor -1, and control allowed.
        Assert.Equal(("", -1, true), (fallback.DeviceName, fallback.Monitor, fallback.AllowControl));
    }

    private static UpdateInfo? Feed(string json) => UpdateChecker.Parse(System.Text.Encoding.UTF8.GetBytes(json), new Version(2, 1));

    [Fact]
    public void UpdateFeed_TakesOnlyANewerHttpsRelease()
    {
        Assert.Equal(new UpdateInfo(new Version(2, 2), "https://example.com/get"),
            Feed("""{"version":"2.2","url":"https://example.com/get"}"""));
        // 2.1.0 equals the current 2.1, so it is not newer and is ignored.
        Assert.Null(Feed("""{"version":"2.1.0","url":"https://example.com/get"}"""));
        // A plain http link is refused even for a newer version.
        Assert.Null(Feed("""{"version":"3.0","url":"http://example.com/get"}"""));
        // A version given as a JSON number rather than a string is refused.
        Assert.Null(Feed("""{"version":3,"url":"https://example.com/get"}"""));
        Assert.Null(Feed("""["3.0"]"""));
        Assert.Null(Feed("not json"));
    }

    private sealed class CountingHandler : HttpMessageHandler
    {
        /// <summary>
        /// Counts requests and answers each one with 404, so the test can show that no request was
        /// made.
        /// </summary>
        public int Requests;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            Requests++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    [Fact]
    public async Task UpdateCheck_RefusesAPlainHttpFeedWithoutARequest()
    {
        var handler = new CountingHandler();
        // The http feed is refused before any request goes out.
        Assert.Null(await new UpdateChecker(new HttpClient(handler)).CheckAsync("http://127.0.0.1:9/feed", new Version(0, 1)));
        Assert.Equal(0, handler.Requests);
    }

    [Fact]
    public void FileLog_CleansLinesAndRollsOver()
    {
        // Newline, line separator and tab each become '?'.
        Assert.Equal("a?b?c?d", FileLog.Clean("a\nb\u2028c\td"));
        FileLog.Init(_dir);
        var log = Path.Combine(_dir, "pixelshare.log");
        // A single line over 1,000,000 bytes ends up in the .1 file after rollover, and "after" is
        // written at the end of the current log.
        FileLog.Info(new string('x', 1_000_001));
        FileLog.Info("after");
        Assert.True(new FileInfo(log + ".1").Length > 1_000_000);
        Assert.EndsWith("after" + Environment.NewLine, File.ReadAllText(log));
    }

    [Fact]
    public void Pin_KeepsFourDigitsOfAnyScript()
    {
        // Digits from other scripts become ASCII digits, and every other character is skipped.
        Assert.Equal("5308", Pin.Digits("٥٣-٠٨"));
        // Only the first four digits are kept.
        Assert.Equal("1234", Pin.Digits("12 34 56"));
        Assert.Equal("12", Pin.Digits("۱a۲"));
        Assert.True(Pin.IsComplete("1234"));
        Assert.False(Pin.IsComplete("123"));
        // IsComplete needs four ASCII digits; non-ASCII digits do not count until Digits has
        // converted them.
        Assert.False(Pin.IsComplete("١٢٣٤"));
    }

    [Fact]
    public void Licences_ShowTheRuntimesTextsAndNameTheMissingOnes()
    {
        var items = LicenseCatalog.Load();
        // Items follow the catalog's order of names.
        Assert.Equal(LicenseCatalog.Names, items.Select(i => i.Name));
        Assert.Contains("MIT", items[0].Text);
        Assert.DoesNotContain("is missing]", items[0].Text);
        // A missing licence file shows as a bracketed note that names the file.
        Assert.Equal("[BSD-libopus.txt is missing]", items[1].Text);
    }
}
