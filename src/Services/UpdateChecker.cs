using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PixelShare.Services;

/// <summary>One `{version,url}` from the update feed, only for a strictly newer version.</summary>
internal sealed record UpdateInfo(Version Version, string Url);

/// <summary>
/// Checks the static update feed.  Silent on every failure path (network, TLS, size, shape); callers
/// treat "no info" and "check failed" identically.  Policy kill switch first, then the feed is read
/// with no cookies and a hard body cap, and a payload must be an object whose `version` parses as a
/// System.Version strictly greater than the running build and whose `url` is https.
///
/// <para>This build has no feed endpoint and no test endpoint, so <see cref="ConfiguredUrl"/> always
/// returns "".</para>
/// </summary>
internal sealed class UpdateChecker
{
    /// <summary>
    /// Empty: there is no endpoint, and <see cref="CheckAsync(string,System.Version,CancellationToken)"/>
    /// would refuse a non-https URL anyway.
    /// </summary>
    public const string DefaultUrl = "";

    /// <summary>
    /// Caps the response body at 16 KiB. A body of exactly 16384 bytes is still accepted.
    /// </summary>
    private const int MaxBytes = 16 * 1024;
    private readonly HttpClient _http;

    public UpdateChecker(HttpClient? http = null)
    {
        // Only the default client gets cookies off and a 10-second timeout. A client passed in
        // keeps its own settings.
        _http = http ?? new HttpClient(new HttpClientHandler { UseCookies = false })
        {
            Timeout = TimeSpan.FromSeconds(10),
        };
    }

    /// <summary>
    /// The URL to check.  Policy <c>DisableUpdateCheck</c> wins over a URL.  Empty when nothing is
    /// configured.
    /// </summary>
    public static string ConfiguredUrl()
    {
        // Checked before any URL, so a machine policy overrides even a developer endpoint.
        if (PolicyDisablesCheck())
        {
            return "";
        }
        string? url = DevUrl();
        // A whitespace-only value counts as unset. Otherwise surrounding spaces are trimmed.
        return string.IsNullOrWhiteSpace(url) ? "" : url.Trim();
    }

    public static bool PolicyDisablesCheck()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Pixel\PixelShare");
            // Only a nonzero DWORD disables the check. A string or QWORD value of any content is
            // ignored.
            return key?.GetValue("DisableUpdateCheck") is int value && value != 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // An unreadable policy key means "not disabled" rather than an error.
            return false;
        }
    }

    /// <returns>null for every failure mode AND for "nothing newer".</returns>
    public async Task<UpdateInfo?> CheckAsync(string url, Version current, CancellationToken cancel = default)
    {
        // Plain http is accepted only for loopback while a developer URL exists. Since DevUrl is
        // null, only https passes here.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttps && !IsLocalTest(uri)))
        {
            return null;
        }
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, uri);
            request.Headers.UserAgent.ParseAdd("PixelShare/" + current.ToString(3));
            using HttpResponseMessage response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            await using Stream stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            MemoryStream buffer = new();
            byte[] chunk = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(chunk, cancel).ConfigureAwait(false)) > 0)
            {
                buffer.Write(chunk, 0, read);
                // Checked after each 4096-byte chunk, so at most 20480 bytes are buffered before
                // giving up.
                if (buffer.Length > MaxBytes)
                {
                    return null;                   // a feed is a few hundred bytes; anything past the cap is wrong
                }
            }
            return Parse(buffer.ToArray(), current);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <returns>The update, or null: malformed, missing, not newer, or a non-https URL.</returns>
    public static UpdateInfo? Parse(byte[] json, Version current)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            if (!root.TryGetProperty("version", out JsonElement versionElement)
                || versionElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            if (!root.TryGetProperty("url", out JsonElement urlElement)
                || urlElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            // An equal version is not an update, so the feed may safely list the running build.
            if (!Version.TryParse(versionElement.GetString(), out Version? parsed)
                || Normalize(parsed) <= Normalize(current))
            {
                return null;
            }
            // The download link must be absolute https even when the feed itself came over
            // loopback.
            if (!Uri.TryCreate(urlElement.GetString() ?? "", UriKind.Absolute, out Uri? uri)
                || uri.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }
            return new UpdateInfo(parsed, uri.AbsoluteUri);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Treat 2.1 and 2.1.0 as the same release.</summary>
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static bool IsLocalTest(Uri uri) => uri.IsLoopback && DevUrl() is not null;

    /// <summary>Whether developer switches and test-only endpoints are in effect.  Always false.</summary>
    internal static bool DeveloperSwitches => false;

    /// <summary>No test endpoint in this build.</summary>
    private static string? DevUrl() => null;
}
