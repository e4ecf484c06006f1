using System.IO;
using System.Reflection;

namespace PixelShare.Services;

/// <summary>
/// Text holds all the files of one component, each trimmed at the end and joined by a line of 60
/// dashes.
/// </summary>
internal sealed record LicenseItem(string Name, string Licence, string Text);

/// <summary>The third-party components shipped with PixelShare: the .NET runtime and WPF, libopus,
/// the libc++ runtime, the mingw-w64 runtime and winpthreads, and the Work Sans and Changa fonts.
/// Their licences and copyright notices are embedded with the app so the About window can show
/// them — every permissive licence in use requires the notice to accompany the software, and
/// showing it beats merely shipping it.</summary>
internal static class LicenseCatalog
{
    /// <summary>The embedded files, in the order the window lists their parts.</summary>
    private static readonly Part[] Parts =
    [
        new(".NET 10 runtime and WPF (Microsoft)", "MIT",
            ["MIT-dotnet.txt", "dotnet-ThirdPartyNotices.txt"]),
        new("libopus 1.6.1 (Xiph.Org, Skype Limited and others)", "BSD 3-Clause",
            ["BSD-libopus.txt"]),
        new("LLVM libc++ / compiler-rt", "Apache 2.0 with LLVM Exceptions", ["Apache-2.0-LLVM.txt"]),
        new("mingw-w64 runtime and winpthreads", "mingw-w64 / MIT-style",
            ["COPYING.MinGW-w64-runtime.txt", "COPYING.winpthreads.txt"]),
        new("Work Sans (Wei Huang and the Work Sans Project Authors)", "SIL Open Font License 1.1",
            ["OFL-WorkSans.txt"]),
        new("Changa (Eduardo Tunni and the Changa Project Authors)", "SIL Open Font License 1.1",
            ["OFL-Changa.txt"]),
    ];

    /// <summary>Every embedded file.</summary>
    public static IEnumerable<string> Files => Parts.SelectMany(p => p.Files).Distinct();

    /// <summary>The components by name.</summary>
    public static IEnumerable<string> Names => Parts.Select(p => p.Name);

    /// <summary>One embedded file's content, or null when it is not embedded.</summary>
    public static string? ReadFile(string file)
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"licenses/{file}");
        if (stream is null) { return null; }
        // Disposing the reader also closes the stream.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Reads the embedded files into the window's list: a missing file shows its own name
    /// in its place rather than failing the window.</summary>
    public static IReadOnlyList<LicenseItem> Load() =>
        Parts.Select(p => new LicenseItem(p.Name, p.Licence,
            string.Join("\n\n" + new string('-', 60) + "\n\n", p.Files.Select(f => (ReadFile(f) ?? $"[{f} is missing]").TrimEnd())))).ToList();

    /// <summary>
    /// Files are resource names under "licenses/". One component may have several, and they are
    /// shown in this order.
    /// </summary>
    private sealed record Part(string Name, string Licence, string[] Files);
}
