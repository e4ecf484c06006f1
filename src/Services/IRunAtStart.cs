namespace PixelShare.Services;

/// <summary>Whether the application starts with the user's session.</summary>
internal interface IRunAtStart
{
    bool IsEnabled { get; }
    /// <summary>
    /// True turns starting with the user's session on, and false turns it off.
    /// </summary>
    void Set(bool enabled);
}
