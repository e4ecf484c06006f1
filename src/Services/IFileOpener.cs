using System;

namespace PixelShare.Services;

/// <summary>Opens received files and tells the user where they went.</summary>
internal interface IFileOpener
{
    /// Open the file with its associated application. False when that fails.
    bool Open(string path);
    /// Reveal the file selected in Explorer.
    void ShowInFolder(string path);
    /// Windows notification; the action runs when the user clicks it.
    void Notify(string title, string text, Action? onClick);
    /// Mark the file as coming from the network.
    /// True if the mark could be set.
    bool MarkFromNetwork(string path);
}
