/*
 * Starts the app in one of three ways: a screenshot run from --screenshot arguments, a hand-off of
 * "Send to" paths to a copy already running, or the full start. The full start loads settings and
 * language, starts the native core if it is present, then starts discovery and the file transfers.
 * It then builds the view model, handing it delegates back into this class, and creates the main
 * window and the tray. Window and tray are rebuilt when the language changes, and view windows are
 * kept in a list. Quit closes the views, waits for them and for the view model, then stops
 * discovery, the pipe listener and the tray.
 */
using System.Diagnostics;
using System.Windows;
using PixelShare.Native;
using PixelShare.Services;
using PixelShare.ViewModels;

namespace PixelShare;

/// <summary>
/// The start: settings, discovery, file transfers, the main view model, the main window and the
/// tray icon, joined as their members say. The tray outlives the window, so the app ends only
/// through <see cref="Quit"/>.
/// </summary>
public partial class App : Application
{
    private readonly SettingsStore _store = new();
    private readonly List<ViewWindow> _views = [];
    /// <summary>
    /// Cancelled in Quit to end the "Send to" pipe listener started in OnStartup.
    /// </summary>
    private readonly CancellationTokenSource _pipe = new();
    private AppSettings _settings = new();
    /// <summary>
    /// Empty until the view model first asks for monitors, and it stays empty when the native core
    /// is missing.
    /// </summary>
    private IReadOnlyList<MonitorInfo> _monitors = [];
    private DiscoveryService? _discovery;
    private MainViewModel _vm = null!;
    private MainWindow? _window;
    private TrayIcon? _tray;
    /// <summary>
    /// Set by the first Quit so that a second call, from the tray or from the main window's Closed
    /// handler, returns at once instead of shutting down twice.
    /// </summary>
    private bool _quitting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Logging starts before any branch, the screenshot run included, so every later step can
        // write to it.
        FileLog.Init();
        var args = e.Args;
        // --screenshot PATH STATE WIDTH HEIGHT [LANGUAGE]
        if (args.Length >= 5 && args[0] == "--screenshot")
        {
            var language = args.Length > 5 ? args[5] : "";
            Loc.Apply(language);
            Screenshot.Run(new Screenshot(args[1], args[2], int.Parse(args[3]), int.Parse(args[4]), language), this);
            return;
        }

        // A copy started by "Send to" hands its paths to the copy already running.
        var paths = SendTo.ParseArguments(args);
        // This copy shuts down only when another running copy takes the paths. Otherwise it starts
        // fully and sends the paths itself at the end.
        if (paths.Count > 0 && SendTo.TrySend(paths))
        {
            Shutdown();
            return;
        }

        _settings = _store.Load();
        Loc.Apply(_settings.Language);
        // Without the core, the view model gets an empty fingerprint and a monitor list that is
        // always empty, but the window and discovery still start.
        var core = CoreApi.IsAvailable();
        if (core) CoreApi.Init(FileLog.Write);
        else FileLog.Error("PixelShareCore.dll is missing: casting, viewing and transfers cannot start");

        var directory = new BoardDirectory();
        _discovery = new DiscoveryService(directory);
        _discovery.Start();
        // The opener reaches the tray through a delegate because the tray is created only later
        // and Rebuild replaces it. The delegate reads whichever tray is current at each use.
        var files = new FileTransfers(cfg => new FileSession(cfg), new ShellFileOpener(() => _tray),
            () => _settings.DeviceName, () => CoreApi.FilesDefaultFolder() ?? "");
        // The same instance the view model receives is also exposed statically through
        // FileTransfers.Shared.
        FileTransfers.Shared = files;

        var version = typeof(App).Assembly.GetName().Version ?? new Version(0, 1, 0);
        _vm = new MainViewModel(
            _settings,
            () => _store.Save(_settings),
            directory,
            cfg => new CastSession(cfg),
            // Kept, so the window's monitor is judged over the list just read.
            () => _monitors = core ? MonitorInfo.ParseList(CoreApi.MonitorsJson()) : [],
            _discovery.ScanNowAsync,
            version.ToString(3),
            core ? CoreApi.DeviceFingerprint() ?? "" : "",
            runAtStart: new RunAtStart(),
            openUrl: url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(),
            updatePolicyOff: UpdateChecker.PolicyDisablesCheck(),
            openView: OpenView,
            windowMonitor: () => _window?.MonitorIndex(_monitors) ?? -1,
            files: files,
            pickFiles: PickFiles);

        _window = NewWindow();
        // Started with the background argument, the app shows only the tray. The window is still
        // created so that ShowWindow can show it later.
        if (!args.Contains(RunAtStart.BackgroundArgument)) _window.Show();
        _tray = NewTray();
        // Keeps the tray's casting state in step with the view model whenever the phase or the
        // board name changes.
        _vm.PropertyChanged += (_, p) =>
        {
            if (p.PropertyName is nameof(MainViewModel.Phase) or nameof(MainViewModel.BoardName))
                _tray?.SetCasting(_vm.IsBusy, _vm.BoardName);
        };
        _vm.LanguageApplied += _ => Rebuild();

        // Paths from a later copy arrive from the pipe listener, so they are marshalled onto the
        // UI thread through the dispatcher before the window is shown and the send begins.
        _ = SendTo.Listen(p => Dispatcher.InvokeAsync(() => { ShowWindow(); _vm.SendToFiles(p); }), _pipe.Token);
        // Paths that could not be handed to another copy are sent by this copy itself.
        if (paths.Count > 0) _vm.SendToFiles(paths);

        var url = UpdateChecker.ConfiguredUrl();
        // The update check is not awaited, and it runs only when the setting is on and a feed URL
        // is configured.
        if (_settings.CheckForUpdates && url.Length > 0) _ = CheckForUpdateAsync(url, version);
    }

    private MainWindow NewWindow()
    {
        var window = new MainWindow(_vm);
        // The hint appears the first time the window hides to the tray. The saved flag keeps it
        // from appearing again in later runs.
        window.HiddenToTray += () =>
        {
            if (_settings.TrayHintShown) return;
            _tray?.ShowHint();
            _settings.TrayHintShown = true;
            _store.Save(_settings);
        };
        // Only the current window closing for real ends the app; one replaced by Rebuild does not.
        window.Closed += (_, _) => { if (window == _window) Quit(); };
        return window;
    }

    private TrayIcon NewTray() => new(ShowWindow, _vm.Disconnect, Quit);

    private void ShowWindow()
    {
        _window!.Show();
        _window.Activate();
    }

    /// <summary>A new language: the window and the tray are built again in it, in the old window's
    /// place.</summary>
    private void Rebuild()
    {
        // The new window becomes _window before the old one closes, so the old window's Closed
        // handler sees it is no longer current and does not quit.
        var old = _window!;
        _window = NewWindow();
        // The new window opens at the old one's position and size.
        _window.StartPlace = new Rect(old.Left, old.Top, old.Width, old.Height);
        // It is shown only if the old window was showing, so a window hidden in the tray stays
        // hidden.
        if (old.IsVisible) _window.Show();
        // The new tray is told the current casting state, because a newly built tray does not have
        // it.
        _tray?.Dispose();
        _tray = NewTray();
        _tray.SetCasting(_vm.IsBusy, _vm.BoardName);
        // Marked as exiting before Close, as Quit does for the current window.
        old.Exiting = true;
        old.Close();
    }

    private void OpenView(ViewTarget t)
    {
        var vm = new ViewViewModel(
            new ViewSession(new ViewConfig(t.Host, t.Port, t.ExpectedBoard ?? "", _settings.DeviceName)),
            t.DisplayName, fp => _vm.RememberBoard(t.Host, fp), t.ExpectedFromDiscovery);
        vm.Start();
        var window = new ViewWindow(vm);
        // Each view is kept until it closes so that Quit can close every open view window.
        _views.Add(window);
        window.Closed += (_, _) => _views.Remove(window);
        window.Show();
    }

    private IReadOnlyList<string>? PickFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true };
        // Returns null when the dialog is cancelled. The dialog is owned by the main window.
        return dialog.ShowDialog(_window) == true ? dialog.FileNames : null;
    }

    private async Task CheckForUpdateAsync(string url, Version version)
    {
        var update = await new UpdateChecker().CheckAsync(url, version);
        if (update is not null) _vm.SetUpdate(update);
        // The check time is saved whether or not an update was found.
        _settings.LastUpdateCheckUtc = DateTime.UtcNow;
        _store.Save(_settings);
    }

    private async void Quit()
    {
        if (_quitting) return;
        _quitting = true;
        if (_window is not null) _window.Exiting = true;
        // The loop runs over a copy because each view's Closed handler removes that view from
        // _views during the loop.
        var views = _views.ToList();
        foreach (var view in views) view.Close();
        // Discovery, the pipe listener and the tray are stopped only after every view has finished
        // closing and the view model has shut down.
        await Task.WhenAll(views.Select(v => v.CloseTask).Append(_vm.ShutdownAsync()));
        _discovery?.Stop();
        _pipe.Cancel();
        _tray?.Dispose();
        Shutdown();
    }
}
