using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PixelShare.Services;

/// <summary>
/// What the user picked, saved as JSON under LocalAppData so a shared PC gives each account its
/// own choice.
/// </summary>
internal sealed class AppSettings
{
    /// <summary>"" for a detected board, or "host:port" for a manual target.</summary>
    public string LastTarget { get; set; } = "";

    /// <summary>Board id → the IP it was last found at, so a shared PC's mapping survives a restart.</summary>
    public Dictionary<string, string> KnownBoards { get; set; } = new();

    public Dictionary<string, string> KnownNames { get; set; } = new();

    public Dictionary<string, ControlAnswer> ControlBoards { get; set; } = new();

    public string DeviceName { get; set; } = "";
    public int Monitor { get; set; } = -1;
    public bool AllowControl { get; set; } = true;

    public bool MouseMode { get; set; }

    public bool SendSound { get; set; } = true;

    /// <summary>"" for the default, or "avc" or "hevc".</summary>
    public string PreferCodec { get; set; } = "";

    public string Language { get; set; } = "";
    public bool CheckForUpdates { get; set; } = true;
    public DateTime LastUpdateCheckUtc { get; set; }
    public bool TrayHintShown { get; set; }
}

internal sealed class SettingsStore
{
    /// <summary>
    /// Indented output is used for saving only. Load uses the default options, and property names
    /// match because both sides use the default naming.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;

    public SettingsStore(string? path = null)
        => _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PixelShare", "settings.json");

    public string FilePath => _path;

    public AppSettings Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        // A missing, unreadable or corrupt file gives the defaults instead of failing startup. The
        // next Save replaces the file.
        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temp file and then moving it means a crash mid-write leaves the
            // previous settings file whole.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
