using PixelShare.Native;
using PixelShare.ViewModels;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace PixelShare.Services;

/// <summary>What "Send files" aims at: this board's host and port, the device the board admits, and
/// the board's name for the messages it shows.</summary>
internal sealed record FileTarget(string Host, int Port, string ExpectedBoard, string BoardName);

/// <summary>What may be sent at all. Checking first means no half transfer.</summary>
internal static class FileLimits
{
    public const long Gib = 1024L * 1024 * 1024;
    public const long MaxFileBytes = 4 * Gib;
    public const long MaxSendBytes = 10 * Gib;
    public const int MaxFiles = 1000;

    /// <summary>The reason a set of file sizes may not be sent, or "" when it may. The reasons are the
    /// protocol's own words, the ones the board answers with.</summary>
    public static string Check(IReadOnlyList<long> sizes)
    {
        // An empty list is refused as "too_many" as well, so a send always carries between 1 and
        // 1000 files.
        if (sizes.Count == 0 || sizes.Count > MaxFiles) { return "too_many"; }
        long total = 0;
        foreach (long size in sizes)
        {
            // A negative size is refused along with anything over 4 GiB.
            if (size < 0 || size > MaxFileBytes) { return "too_big"; }
            total += size;
            // The total is checked after each file, so the first file that crosses 10 GiB stops
            // the loop. Three 4 GiB files reach 12 GiB on the third and give "too_big". With at
            // most 1000 files of at most 4 GiB each, the sum stays far below long's range.
            if (total > MaxSendBytes) { return "too_big"; }
        }
        return "";
    }

    /// <summary>Whether Windows opens this kind of file itself: documents, images, sound, moving
    /// pictures and zip archives, never an executable.</summary>
    public static bool MayOpenByItself(string path) =>
        Viewable.Contains(Path.GetExtension(path));

    private static readonly HashSet<string> Viewable = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".txt",
        ".docx", ".xlsx", ".pptx", ".ppsx", ".odt", ".ods", ".odp",
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".tif", ".tiff",
        ".mp3", ".wav", ".m4a", ".aac", ".ogg", ".flac", ".wma",
        ".mp4", ".m4v", ".mov", ".avi", ".mkv", ".wmv", ".webm",
        ".zip",
    };
}

/// <summary>One transfer as the window shows it.</summary>
internal sealed class TransferItem : ObservableObject
{
    public bool Sending { get; }
    public string Title { get; }

    /// <summary>Where the saved files came into.</summary>
    public List<string> Saved { get; } = [];

    private string _status = "";
    public string Status { get => _status; set => Set(ref _status, value); }

    private double _percent;
    public double Percent { get => _percent; set => Set(ref _percent, value); }

    private bool _active = true;
    public bool Active
    {
        get => _active;
        set
        {
            // Finished is read from Active, so its change has to be raised alongside Active's.
            if (Set(ref _active, value)) { Raise(nameof(Finished)); }
        }
    }
    public bool Finished => !Active;

    private bool _failed;
    public bool Failed { get => _failed; set => Set(ref _failed, value); }

    public Action? ShowFolder { get; set; }
    public bool CanShowFolder => ShowFolder is not null;
    internal void RaiseFolder() => Raise(nameof(CanShowFolder));

    public ICommand CancelCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand ShowFolderCommand { get; }

    public TransferItem(bool sending, string title, Action cancel, Action close)
    {
        Sending = sending;
        Title = title;
        // Cancel is offered only while the transfer is still active.
        CancelCommand = new RelayCommand(cancel, () => Active);
        CloseCommand = new RelayCommand(close);
        ShowFolderCommand = new RelayCommand(() => ShowFolder?.Invoke(), () => ShowFolder is not null);
    }
}

/// <summary>The file transfers of this PC, sending and receiving, and what the window shows of them.</summary>
internal sealed class FileTransfers
{
    /// <summary>The one set of transfers the app shares.</summary>
    public static FileTransfers? Shared { get; set; }

    public ObservableCollection<TransferItem> Items { get; } = [];

    private readonly Func<FileConfig, IFileSession> _factory;
    private readonly IFileOpener _opener;
    private readonly Func<string> _deviceName;
    private readonly Func<string> _folder;
    private readonly HashSet<string> _pulled = [];

    /// <param name="factory">a file session for a configuration</param>
    /// <param name="opener">how a saved file reaches the person: the shell, Explorer, the notices</param>
    /// <param name="deviceName">which device the board takes this PC for, read at the moment a
    /// transfer starts.</param>
    /// <param name="folder">where received files are saved, read whenever a transfer is received.</param>
    public FileTransfers(Func<FileConfig, IFileSession> factory, IFileOpener opener, Func<string> deviceName,
        Func<string>? folder = null)
    {
        _factory = factory;
        _opener = opener;
        _deviceName = deviceName;
        _folder = folder ?? (() => "");
    }

    /// <summary>Whether any transfer is in the list.</summary>
    public bool HasItems => Items.Count > 0;

    /// <summary>Send the given paths (the files among them; folders are left out) as one transfer,
    /// after the limits are checked here. Returns the empty string or a ready message.</summary>
    public string Send(FileTarget target, IReadOnlyList<string> paths)
    {
        // File.Exists is false for folders and for paths that are gone, so both are dropped here.
        List<string> files = paths.Where(File.Exists).ToList();
        if (files.Count == 0) { return Loc.Get("files_only_files"); }
        var reason = FileLimits.Check(files.Select(p => new FileInfo(p).Length).ToList());
        if (reason.Length > 0) { return ReasonText(reason, true); }
        string title = files.Count == 1 ? Path.GetFileName(files[0]) : Loc.Format("files_count", files.Count);
        var config = new FileConfig(target.Host, target.Port, target.ExpectedBoard, _deviceName(), files, "", "");
        Track(_factory(config), Loc.Format("files_sending", title, target.BoardName), true, target.BoardName);
        return "";
    }

    /// <summary>A transfer announced by the paired board, each pulled once.</summary>
    public void Receive(FileTarget target, CoreEvent.FilesReady ready)
    {
        // Announcements without an id are ignored. Add returns false for an id already taken, so a
        // repeated announcement starts no second pull. The set is never emptied, so an id is
        // pulled at most once for as long as this object lives.
        if (ready.Id.Length == 0 || !_pulled.Add(ready.Id)) { return; }
        string from = ready.From.Length > 0 ? ready.From : target.BoardName;
        string title = ready.Count == 1 ? Loc.Get("files_one") : Loc.Format("files_count", ready.Count);
        var config = new FileConfig(target.Host, target.Port, target.ExpectedBoard, _deviceName(),
            Paths: null, PullId: ready.Id, Folder: _folder());
        Track(_factory(config), Loc.Format("files_receiving", title, from), false, from);
    }

    /// <summary>One session, shown at the top of the list while it lasts; of the finished ones, only
    /// the two newest stay.</summary>
    private void Track(IFileSession session, string title, bool sending, string from)
    {
        TransferItem? item = null;
        // The item starts as null so that the close action can capture the variable before the
        // item exists. Close cancels the session, takes the item off the list and then closes the
        // session.
        item = new TransferItem(sending, title, session.Cancel, () =>
        {
            session.Cancel();
            Items.Remove(item!);
            session.CloseAsync();
        });
        item.Status = Loc.Get("files_connecting");
        // The handler is attached before Start, so any event raised from Start on reaches the
        // item.
        session.EventReceived += ev => OnEvent(session, item, ev, from);
        // New items go in at index 0, so the first finished ones in list order are the newest.
        // Every finished item past the first two is dropped before the new one goes in.
        foreach (var old in Items.Where(i => i.Finished).Skip(2).ToList()) { Items.Remove(old); }
        Items.Insert(0, item);
        if (!session.Start())
        {
            item.Active = false;
            item.Failed = true;
            item.Status = Loc.Format("files_failed", "start");
        }
    }

    private void OnEvent(IFileSession session, TransferItem item, CoreEvent ev, string from)
    {
        switch (ev)
        {
            // Progress is taken only while the item is active, so a late report cannot change the
            // 100% or the final status set by the end states.
            case CoreEvent.FilesProgress p when item.Active:
                // Percent is capped at 100, and a zero Total gives 0 rather than a division by
                // zero. Done 3 MB of Total 4 MB gives 75.
                item.Percent = p.Total > 0 ? Math.Min(100, 100.0 * p.Done / p.Total) : 0;
                item.Status = Loc.Format("files_progress", Size(p.Done), Size(p.Total));
                break;
            case CoreEvent.FileSaved saved:
                item.Saved.Add(saved.Path);
                _opener.MarkFromNetwork(saved.Path);
                break;
            case CoreEvent.FilesState st:
                OnState(session, item, st, from);
                break;
        }
    }

    private void OnState(IFileSession session, TransferItem item, CoreEvent.FilesState st, string from)
    {
        switch (st.Value)
        {
            case "connecting":
                item.Status = Loc.Get("files_connecting");
                break;
            case "waiting":
                item.Status = Loc.Get("files_waiting");
                break;
            case "retrying":
                item.Status = Loc.Get("files_retrying");
                break;
            case "sending" or "receiving":
                // This only replaces the "connecting" style text while no progress has been shown,
                // and never a progress line.
                if (item.Percent == 0) { item.Status = Loc.Get("files_started"); }
                break;
            case "done":
                item.Active = false;
                item.Percent = 100;
                if (item.Sending) { item.Status = Loc.Get("files_sent"); }
                else
                {
                    item.Status = Loc.Get("files_saved");
                    if (item.Saved.Count > 0)
                    {
                        // The path is copied out so the folder action keeps pointing at the first
                        // saved file.
                        string first = item.Saved[0];
                        item.ShowFolder = () => _opener.ShowInFolder(first);
                        // ShowFolder is a plain property, so CanShowFolder's change has to be
                        // raised by hand.
                        item.RaiseFolder();
                        OpenReceived(item.Saved, from);
                    }
                }
                session.CloseAsync();
                break;
            case "cancelled" or "failed":
                item.Active = false;
                // A cancelled transfer ends without being marked as failed.
                item.Failed = st.Value == "failed";
                item.Status = st.Value == "cancelled" ? Loc.Get("files_cancelled") : ReasonText(st.Detail, item.Sending);
                session.CloseAsync();
                break;
        }
    }

    /// <summary>What a received transfer amounts to: the first file is opened where Windows opens its
    /// kind itself and it could be marked as coming from the network; otherwise it is shown in its
    /// folder. A notice says where the files came from.</summary>
    internal void OpenReceived(IReadOnlyList<string> saved, string from)
    {
        // This assumes at least one saved file. The caller only calls it when Saved is not empty.
        string first = saved[0];
        // The checks run in order and stop at the first false. The file is opened only if its kind
        // is on the list, the mark succeeded and the open succeeded. Otherwise it is shown in its
        // folder.
        if (!FileLimits.MayOpenByItself(first) || !_opener.MarkFromNetwork(first) || !_opener.Open(first))
        {
            _opener.ShowInFolder(first);
        }
        string title = saved.Count == 1
            ? Loc.Format("files_notice_one", Path.GetFileName(first), from)
            : Loc.Format("files_notice_many", saved.Count, from);
        _opener.Notify(title, Loc.Get("files_notice_text"), () => _opener.ShowInFolder(first));
    }

    /// <summary>What a transfer reason means to the person. sending picks the side of the one reason
    /// with two: no space on the board when sending, on this PC when receiving.</summary>
    internal static string ReasonText(string reason, bool sending) => reason switch
    {
        "too_big" => Loc.Get("files_too_big"),
        "too_many" => Loc.Get("files_too_many"),
        "no_space" => Loc.Get(sending ? "files_no_space_board" : "files_no_space_pc"),
        "not_approved" or "denied_by_board" => Loc.Get("files_not_approved"),
        "not_supported" => Loc.Get("files_not_supported"),
        "board_changed" => Loc.Get("files_board_changed"),
        "read_failed" => Loc.Get("files_read_failed"),
        "not_found" => Loc.Get("files_gone"),
        _ => Loc.Format("files_failed", reason.Length > 0 ? reason : "?")
    };

    /// <summary>One tally string for a KB/MB/GB size, in the culture the app shows numbers in.</summary>
    internal static string Size(long bytes) => bytes switch
    {
        >= FileLimits.Gib => (bytes / (double)FileLimits.Gib).ToString("0.0", CultureInfo.CurrentCulture) + " GB",
        >= 1024 * 1024 => (bytes / (1024.0 * 1024)).ToString("0.0", CultureInfo.CurrentCulture) + " MB",
        _ => (bytes / 1024.0).ToString("0", CultureInfo.CurrentCulture) + " KB"
    };
}
