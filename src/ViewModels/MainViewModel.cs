using System.Collections.ObjectModel;
using System.Windows.Input;
using PixelShare.Native;
using PixelShare.Services;

namespace PixelShare.ViewModels;

internal sealed class MainViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly Action _saveSettings;
    private readonly BoardDirectory _directory;
    // One session is created per connection.
    private readonly Func<SessionConfig, ICastSession> _factory;
    private readonly Func<IReadOnlyList<MonitorInfo>> _listMonitors;
    private readonly Func<Task> _scanNow;
    private readonly Action<Action> _post;
    private ICastSession? _session;
    internal static readonly TimeSpan SendToWait = TimeSpan.FromMinutes(2);
    private bool _expectedFromDiscovery;
    private bool _wasConnected;
    private bool _readyStopped;
    private Phase _phase;
    private bool _controlActive;
    private bool _settingsOpen;
    private readonly Func<IReadOnlyList<string>?> _pickFiles;
    private IReadOnlyList<string>? _sendToPending;
    private DateTime _sendToPendingAt;
    private readonly IRunAtStart? _runAtStart;
    private readonly Action<string> _openUrl;
    private readonly Action<ViewTarget>? _openView;
    private readonly Func<int> _windowMonitor;

    public ObservableCollection<BoardItem> Boards { get; } = new();
    public ObservableCollection<MonitorItem> Monitors { get; } = new();

    // Which board the open connection is (or will be) talking to.
    private string _boardId = "";
    private int _targetPort = 47800;

    public ObservableCollection<ControlBoardItem> ControlBoards { get; } = new();

    public MainViewModel(
        AppSettings settings,
        Action saveSettings,
        BoardDirectory directory,
        Func<SessionConfig, ICastSession> sessionFactory,
        Func<IReadOnlyList<MonitorInfo>> listMonitors,
        Func<Task> scanNow,
        string appVersion,
        string deviceFingerprint,
        Action<Action>? post = null,
        IRunAtStart? runAtStart = null,
        Action<string>? openUrl = null,
        bool updatePolicyOff = false,
        Action<ViewTarget>? openView = null,
        Func<int>? windowMonitor = null,
        FileTransfers? files = null,
        Func<IReadOnlyList<string>?>? pickFiles = null)
    {
        Files = files;
        _pickFiles = pickFiles ?? (() => null);
        _openView = openView;
        _windowMonitor = windowMonitor ?? (() => -1);
        _runAtStart = runAtStart;
        _openUrl = openUrl ?? (_ => { });
        ShowUpdateSetting = !updatePolicyOff;
        _settings = settings;
        _saveSettings = saveSettings;
        _directory = directory;
        _factory = sessionFactory;
        _listMonitors = listMonitors;
        _scanNow = scanNow;
        // By default the action is queued on the WPF dispatcher and runs later, not inline.
        _post = post ?? (a => System.Windows.Application.Current.Dispatcher.BeginInvoke(a));
        AppVersion = appVersion;
        // Only the first 16 characters are shown, e.g. "0123456789abcdefXY" becomes "0123 4567
        // 89ab cdef"; a shorter fingerprint is shown unchanged.
        DeviceId = deviceFingerprint.Length >= 16
            ? string.Join(' ', Enumerable.Range(0, 4).Select(i => deviceFingerprint.Substring(i * 4, 4)))
            : deviceFingerprint;
        // The last typed code is filled in again.
        _codeText = settings.LastTarget;

        // The directory raises this from a socket thread, so hop to the UI thread.
        _directory.Changed += () => _post(RefreshBoards);
        RefreshBoards();
        RefreshMonitors();

        ConnectBoardCommand = new RelayCommand(p =>
        {
            // The parameter can be any row, so the row's own CanConnect is checked again.
            if (p is BoardItem item && item.CanConnect) ConnectToBoard(item.Board);
        }, _ => Phase == Phase.Home);
        ConnectCodeCommand = new RelayCommand(ConnectToCode,
            () => Phase == Phase.Home && CodeText.Trim().Length > 0);
        DisconnectCommand = new RelayCommand(Disconnect);
        // Only offered after a stop, while still in Ready.
        StartCastCommand = new RelayCommand(() => _session?.StartCast(), () => CanRestart);
        StopCastCommand = new RelayCommand(StopCast, () => Phase == Phase.Casting);
        StopControlCommand = new RelayCommand(StopControl);
        ChooseBoardCommand = new RelayCommand(p =>
        {
            if (p is BoardItem item && item.CanChoose) ChooseBoard(item);
        }, _ => Phase == Phase.Home);
        ChooseCodeCommand = new RelayCommand(ChooseCode,
            () => Phase == Phase.Home && CodeText.Trim().Length > 0);
        CastChosenCommand = new RelayCommand(() => ActOnChosen(view: false),
            () => Phase == Phase.Home && ChosenBoard is { Board.IsFull: false });
        ViewChosenCommand = new RelayCommand(() => ActOnChosen(view: true),
            () => Phase == Phase.Home && ChosenBoard is not null && CanView);
        BackToBoardsCommand = new RelayCommand(() => ChosenBoard = null);
        SearchAgainCommand = new RelayCommand(() => _ = _scanNow());
        OpenSettingsCommand = new RelayCommand(() => SettingsOpen = true);
        CloseSettingsCommand = new RelayCommand(() => SettingsOpen = false);
        OpenLicensesCommand = new RelayCommand(() => LicensesOpen = true);
        CloseLicensesCommand = new RelayCommand(() => LicensesOpen = false);
        SaveSettingsCommand = new RelayCommand(SaveSettings);
        ForgetBoardsCommand = new RelayCommand(ForgetBoards);
        TrustNewBoardCommand = new RelayCommand(TrustNewBoard,
            () => Phase == Phase.Home);
        CancelBoardChangeCommand = new RelayCommand(() => SetChange(null));
        AllowBoardControlCommand = new RelayCommand(() => AnswerControl(allow: true));
        DenyBoardControlCommand = new RelayCommand(() => AnswerControl(allow: false));
        RefreshControlBoards();
        OpenUpdateCommand = new RelayCommand(() =>
        {
            if (_update is not null) _openUrl(_update.Url);
        });
        // With no session the PIN is not sent and false comes back.
        PinBox = new PinEntry(pin => _session?.SendPin(pin) ?? false);
        SendFilesCommand = new RelayCommand(() =>
        {
            var picked = _pickFiles();
            if (picked is { Count: > 0 }) SendFiles(picked);
        }, () => FileTarget() is not null);
    }

    public FileTransfers? Files { get; }
    public bool ShowSendFiles => Files is not null;
    public ICommand SendFilesCommand { get; }

    internal FileTarget? FileTarget()
    {
        // During Pin or Waiting there is no target: the session is not far enough along, and
        // Connect has cleared ChosenBoard, so this falls through to null.
        if (_session is not null && Phase is Phase.Ready or Phase.Casting)
            return new FileTarget(_targetHost, _targetPort, _boardId, BoardName);
        // Idle but a board is picked: files can go to it without having to start
        // a casting session first.
        if (ChosenBoard is { } chosen)
        {
            var f = chosen.Board;
            // The id the board announced if it is a fingerprint, otherwise the one learned for
            // that address, otherwise empty.
            var id = IsFingerprint(f.Id) ? f.Id : _settings.KnownBoards.GetValueOrDefault(f.Address, "");
            return new FileTarget(f.Address, f.Port, id, chosen.Title);
        }
        return null;
    }

    public void SendFiles(IReadOnlyList<string> paths)
    {
        if (Files is null) return;
        var target = FileTarget();
        if (target is null)
        {
            ErrorMessage = Loc.Get("files_no_board");
            return;
        }
        ErrorMessage = Files.Send(target, paths);
    }

    // The Explorer entry point. With no board to send to yet, the files wait,
    // and a board picked within SendToWait takes them.
    public void SendToFiles(IReadOnlyList<string> paths)
    {
        if (Files is null || paths.Count == 0) return;
        // An empty list is noise (a package item with nothing behind it), and
        // letting one clear the pending pick would orphan the rest.
        if (FileTarget() is not null) { _sendToPending = null; SendFiles(paths); return; }
        // A later call replaces the waiting list rather than adding to it, and restarts the
        // two-minute wait.
        _sendToPending = paths;
        _sendToPendingAt = DateTime.UtcNow;
        ErrorMessage = Loc.Get("files_pick_board");
    }

    private void SendPendingToChosen()
    {
        var pending = _sendToPending;
        if (pending is null || FileTarget() is null) return;
        // Cleared before the age check, so an expired list is dropped and cannot go out on some
        // later pick.
        _sendToPending = null;
        // A pick the user abandoned is dropped rather than sent much later.
        if (DateTime.UtcNow - _sendToPendingAt > SendToWait) return;
        ErrorMessage = "";
        SendFiles(pending);
    }

    public PinEntry PinBox { get; }
    public ICommand OpenUpdateCommand { get; }

    public bool ShowRunAtStart => _runAtStart is not null;
    public bool RunAtStart
    {
        get => _runAtStart?.IsEnabled ?? false;
        set
        {
            if (_runAtStart is null || _runAtStart.IsEnabled == value) return;
            _runAtStart.Set(value);
            Raise();
        }
    }
    public bool ShowUpdateSetting { get; }
    public bool CheckForUpdates
    {
        get => _settings.CheckForUpdates;
        set
        {
            if (_settings.CheckForUpdates == value) return;
            _settings.CheckForUpdates = value;
            // Forgetting what was found means the switch actually goes quiet
            // right now, instead of only removing a banner that is already up.
            if (!value) SetUpdate(null);
            _saveSettings();
            Raise();
        }
    }
    public bool LanguageAuto { get => _settings.Language == ""; set { if (value) SetLanguage(""); } }
    public bool LanguageEn { get => _settings.Language == "en"; set { if (value) SetLanguage("en"); } }
    public bool LanguageAr { get => _settings.Language == "ar"; set { if (value) SetLanguage("ar"); } }
    public bool LanguageCkb { get => _settings.Language == "ckb"; set { if (value) SetLanguage("ckb"); } }
    public bool HasLanguageNote => _languageChanged;
    // The new language is applied when the settings are saved (SaveSettings).
    private bool _languageChanged;
    public event Action<string>? LanguageApplied;
    private void SetLanguage(string language)
    {
        if (_settings.Language == language) return;
        _settings.Language = language;
        _languageChanged = true;
        // Saved now, but applied only when the settings are saved.
        _saveSettings();
        Raise(nameof(LanguageAuto));
        Raise(nameof(LanguageEn));
        Raise(nameof(LanguageAr));
        Raise(nameof(LanguageCkb));
        Raise(nameof(HasLanguageNote));
    }

    private UpdateInfo? _update;
    public bool HasUpdate => _update is not null;
    public string UpdateText => _update is null ? "" : Loc.Format("update_available", _update.Version.ToString(3));
    public void SetUpdate(UpdateInfo? update)
    {
        _update = update;
        Raise(nameof(HasUpdate));
        Raise(nameof(UpdateText));
    }

    public string AppVersion { get; }
    // This machine's fingerprint, shown in four groups of four.
    public string DeviceId { get; }
    public string AboutText => Loc.Format("settings_about", AppVersion);
    public string DeviceIdText => Loc.Format("settings_device_id", DeviceId);
    public string DeviceNameHint => Loc.Format("settings_device_name_hint", Environment.MachineName);
    public ICommand ConnectBoardCommand { get; }
    public ICommand ConnectCodeCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand StartCastCommand { get; }
    public ICommand StopCastCommand { get; }
    public ICommand StopControlCommand { get; }
    public ICommand ChooseBoardCommand { get; }
    public ICommand ChooseCodeCommand { get; }
    public ICommand CastChosenCommand { get; }
    public ICommand ViewChosenCommand { get; }
    public ICommand BackToBoardsCommand { get; }
    public ICommand SearchAgainCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand CloseSettingsCommand { get; }
    public ICommand SaveSettingsCommand { get; }
    private void SaveSettings()
    {
        _saveSettings();
        SettingsOpen = false;
        // Without a language change nothing is rebuilt.
        if (!_languageChanged) return;
        _languageChanged = false;
        Raise(nameof(HasLanguageNote));
        // The board list and the windows are built over again in the new language.
        Loc.Apply(_settings.Language);
        RefreshBoards(force: true);
        LanguageApplied?.Invoke(_settings.Language);
    }
    public ICommand ForgetBoardsCommand { get; }

    public Phase Phase
    {
        get => _phase;
        private set
        {
            // Set returns false when the phase is unchanged, so none of the dependent properties
            // are raised.
            if (!Set(ref _phase, value)) return;
            Raise(nameof(IsHome));
            Raise(nameof(ShowSearch));
            Raise(nameof(ShowChosen));
            Raise(nameof(IsNotCasting));
            Raise(nameof(IsBusy));
            Raise(nameof(IsConnecting));
            Raise(nameof(IsPin));
            Raise(nameof(IsReady));
            Raise(nameof(IsCasting));
            Raise(nameof(CanRestart));
            // Leaving the cast screen hands control back to the board and asks
            // nothing, so the question has to stop showing with it.
            RaiseControlBanner();
            Raise(nameof(ShowControlQuestion));
            // Most command guards read Phase, so WPF is told to ask them again.
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool IsHome => Phase == Phase.Home;
    public bool IsNotCasting => Phase != Phase.Casting;

    private BoardItem? _chosen;
    public BoardItem? ChosenBoard
    {
        get => _chosen;
        private set
        {
            if (!Set(ref _chosen, value)) return;
            Raise(nameof(HasChosen));
            Raise(nameof(ShowSearch));
            Raise(nameof(ShowChosen));
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool HasChosen => _chosen is not null;
    public bool ShowSearch => IsHome && !HasChosen;
    public bool ShowChosen => IsHome && HasChosen;

    private void ChooseBoard(BoardItem item)
    {
        ErrorMessage = "";
        SetChange(null);
        // The board is set first so FileTarget finds it when the waiting files are sent.
        ChosenBoard = item;
        SendPendingToChosen();
    }

    private void ChooseCode()
    {
        if (!CastCode.TryResolveTarget(CodeText, out var host, out var port))
        {
            ErrorMessage = Loc.Get("error_bad_code");
            return;
        }
        _settings.LastTarget = CodeText.Trim();
        _saveSettings();
        SettingsOpen = false;
        // Expected from user input, not discovery.
        ChooseBoard(new BoardItem(
            new FoundBoard("", host, host, port, 1, null, false),
            true, "", false));
    }

    // The chosen board goes to one of the two actions the panel is showing.
    // View mode is switched on only for the one connection.
    private void ActOnChosen(bool view)
    {
        if (ChosenBoard is not { } board || Phase != Phase.Home) return;
        // View needs a view window; casting is refused to a full board.
        if (view ? !CanView : board.Board.IsFull) return;
        if (ViewMode != view) ViewMode = view;
        // The finally turns view mode off even if connecting throws, so the board list is not left
        // in view rows.
        try { ConnectToBoard(board.Board); }
        finally { if (ViewMode) ViewMode = false; }
    }

    public bool IsBusy => Phase != Phase.Home;
    public bool IsConnecting => Phase is Phase.Connecting or Phase.Waiting;
    public bool IsPin => Phase == Phase.Pin;
    public bool IsReady => Phase == Phase.Ready;
    public bool IsCasting => Phase == Phase.Casting;
    public bool CanRestart => Phase == Phase.Ready && _readyStopped;

    public string BoardName
    {
        get => _boardName;
        private set { if (Set(ref _boardName, value)) Raise(nameof(ControlQuestionTitle)); }
    }
    private string _boardName = "";

    public string StatusTitle { get => _statusTitle; private set => Set(ref _statusTitle, value); }
    private string _statusTitle = "";
    public string StatusDetail { get => _statusDetail; private set { if (Set(ref _statusDetail, value)) Raise(nameof(HasStatusDetail)); } }
    private string _statusDetail = "";
    public bool HasStatusDetail => StatusDetail.Length > 0;
    public string StreamText { get => _streamText; private set => Set(ref _streamText, value); }
    public string StreamResolution { get => _streamResolution; private set => Set(ref _streamResolution, value); }
    public string StreamRate { get => _streamRate; private set => Set(ref _streamRate, value); }
    public string StreamCodecText { get => _streamCodecText; private set => Set(ref _streamCodecText, value); }
    public string StatsText { get => _statsText; private set => Set(ref _statsText, value); }
    private string _streamText = "";
    private string _statsText = "";
    private string _streamResolution = "";
    private string _streamRate = "";
    private string _streamCodecText = "";

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (Set(ref _errorMessage, value)) Raise(nameof(HasError));
        }
    }
    private string _errorMessage = "";
    public bool HasError => ErrorMessage.Length > 0;

    public string CodeText
    {
        get => _codeText;
        set
        {
            if (!Set(ref _codeText, value)) return;
            if (HasError) ErrorMessage = "";
        }
    }
    private string _codeText = "";

    public bool NoBoards => Boards.Count == 0;

    // The monitor choice is offered only in cast mode and only with more than
    // one monitor.
    public bool ShowMonitors => Monitors.Count > 1 && !ViewMode;

    // Cast by default, View when it is on; View needs a way to open a view window.
    public bool ViewMode
    {
        get => _viewMode;
        set
        {
            if (value && _openView is null) return;
            if (!Set(ref _viewMode, value)) return;
            Raise(nameof(CastMode));
            Raise(nameof(ShowMonitors));
            // A mode switch clears the message left by the other mode.
            ErrorMessage = "";
            // The board rows depend on the mode.
            RefreshBoards(force: true);
        }
    }
    private bool _viewMode;
    public bool CastMode { get => !_viewMode; set { if (value) ViewMode = false; } }
    // Whether this program can open a view window at all.
    public bool CanView => _openView is not null;

    // ------------------------------------------------------------------ settings

    public bool SettingsOpen
    {
        get => _settingsOpen;
        set
        {
            if (!Set(ref _settingsOpen, value)) return;
            // A forget notice is only meaningful right after the forget.
            if (!value) ForgetNotice = "";
        }
    }
    public ICommand OpenLicensesCommand { get; }
    public ICommand CloseLicensesCommand { get; }
    public bool LicensesOpen
    {
        get => _licensesOpen;
        set { Set(ref _licensesOpen, value); }
    }
    private bool _licensesOpen;
    /// <summary>
    /// Loaded once, when first read.
    /// </summary>
    public IReadOnlyList<LicenseItem> Licenses => _licenses ??= LicenseCatalog.Load();
    private IReadOnlyList<LicenseItem>? _licenses;
    public string ForgetNotice { get => _forgetNotice; private set { if (Set(ref _forgetNotice, value)) Raise(nameof(HasForgetNotice)); } }
    private string _forgetNotice = "";
    public bool HasForgetNotice => ForgetNotice.Length > 0;

    // ----------------------------------------------------------------- control

    // Whether the board is acting on this machine, as it last reported.
    public bool ControlActive
    {
        get => _controlActive;
        private set { if (Set(ref _controlActive, value)) RaiseControlBanner(); }
    }
    // Only while casting, with control allowed and the board known.
    public bool ShowControlBanner => IsCasting && _settings.AllowControl && _boardId.Length > 0;
    public bool ControlOn => EffectiveControl;
    public string ControlBannerText => Loc.Get(EffectiveControl ? "control_banner" : "control_banner_off");
    public string ControlButtonText => Loc.Get(EffectiveControl ? "control_stop" : "control_resume");
    private void RaiseControlBanner()
    {
        Raise(nameof(ShowControlBanner));
        Raise(nameof(ControlOn));
        Raise(nameof(ControlBannerText));
        Raise(nameof(ControlButtonText));
    }

    // "Allow the board to control this program" is the master: off, nothing
    // acts no matter what a board was once told. The per-board decision lives
    // in ControlBoards below and is only what happens underneath this.
    public bool AllowControl
    {
        get => _settings.AllowControl;
        set
        {
            if (_settings.AllowControl == value) return;
            _settings.AllowControl = value;
            if (!value) ControlActive = false;
            // An allowance already given is not asked again, so filing it away
            // keeps the saved list showing every board that may act on its own.
            if (value) RememberControlAllowed();
            // The live session has to stop acting now, not when the next one
            // starts — otherwise switching this off mid-cast would buy nothing.
            _session?.SetControl(EffectiveControl, _settings.MouseMode);
            _saveSettings();
            Raise();
            RaiseControlBanner();
        }
    }

    // The one flag the capture acts on: the master switch narrowed to the
    // board on this connection (BoardIdentity.ControlAllowed).
    private bool EffectiveControl =>
        _settings.AllowControl && BoardIdentity.ControlAllowed(_settings, _boardId) != false;

    // A board the saved list does not hold yet is saved as allowed, so the
    // list shows every board that may act.
    private void RememberControlAllowed()
    {
        // A null answer means the board has no saved answer; any saved answer, including a denial,
        // is left as it is.
        if (_boardId.Length == 0 || BoardIdentity.ControlAllowed(_settings, _boardId) is not null) return;
        _settings.ControlBoards[_boardId] =
            new ControlAnswer { Allowed = true, Name = BoardName, AnsweredUtc = DateTime.UtcNow };
        _saveSettings();
        RefreshControlBoards();
    }

    // ------------------------------------------------------- control question

    // Whether a board may control this machine, asked while connecting.
    public bool ShowControlQuestion => _askControl && Phase is Phase.Waiting or Phase.Ready or Phase.Casting;
    private bool _askControl;
    public string ControlQuestionTitle => Loc.Format("control_question_title", BoardName);
    public string ControlQuestionText => Loc.Format("control_question_text", BoardIdentity.LtrShortId(_boardId));
    public ICommand AllowBoardControlCommand { get; }
    public ICommand DenyBoardControlCommand { get; }

    private void SetAskControl(bool ask)
    {
        _askControl = ask;
        Raise(nameof(ShowControlQuestion));
        Raise(nameof(ControlQuestionTitle));
        Raise(nameof(ControlQuestionText));
    }

    // Once the board names its fingerprint, the saved answer for it decides
    // whether the session may act.
    private void OnBoardIdentified(ICastSession session, string fingerprint)
    {
        _boardId = fingerprint;
        // With the master switch off, a newly identified board is not saved as allowed.
        if (_settings.AllowControl) RememberControlAllowed();
        session.SetControl(EffectiveControl, _settings.MouseMode);
        // The question is taken down once the board is identified.
        SetAskControl(false);
        RaiseControlBanner();
    }

    private void AnswerControl(bool allow)
    {
        // Without a board id there is nothing to file the answer under, so the click does nothing.
        if (_boardId.Length == 0) return;
        _settings.ControlBoards[_boardId] =
            new ControlAnswer { Allowed = allow, Name = BoardName, AnsweredUtc = DateTime.UtcNow };
        if (!allow) ControlActive = false;
        _session?.SetControl(EffectiveControl, _settings.MouseMode);
        _saveSettings();
        SetAskControl(false);
        RaiseControlBanner();
        RefreshControlBoards();
    }

    public bool NoControlBoards => ControlBoards.Count == 0;

    private void RefreshControlBoards()
    {
        ControlBoards.Clear();
        foreach (var (id, answer) in _settings.ControlBoards.OrderBy(
                     e => e.Value.Name, StringComparer.CurrentCultureIgnoreCase))
            ControlBoards.Add(new ControlBoardItem(id, answer, SetBoardAnswer, ForgetBoardAnswer));
        Raise(nameof(NoControlBoards));
    }

    private void SetBoardAnswer(string id, bool allow)
    {
        // An unknown id or an unchanged answer saves nothing.
        if (!_settings.ControlBoards.TryGetValue(id, out var answer) || answer.Allowed == allow) return;
        answer.Allowed = allow;
        answer.AnsweredUtc = DateTime.UtcNow;
        _saveSettings();
        // A change to the board on the live connection takes effect now — the
        // banner and the acting part of it must not disagree with the switch.
        if (id == _boardId)
        {
            if (!allow) ControlActive = false;
            _session?.SetControl(EffectiveControl, _settings.MouseMode);
            RaiseControlBanner();
        }
    }

    // Back to not knowing: the board is asked again the next time it connects.
    private void ForgetBoardAnswer(string id)
    {
        // Nothing is saved when the id had no answer.
        if (!_settings.ControlBoards.Remove(id)) return;
        _saveSettings();
        if (id == _boardId)
        {
            _session?.SetControl(EffectiveControl, _settings.MouseMode);
            RaiseControlBanner();
        }
        RefreshControlBoards();
    }

    public bool MouseMode
    {
        get => _settings.MouseMode;
        set
        {
            if (_settings.MouseMode == value) return;
            _settings.MouseMode = value;
            _session?.SetControl(EffectiveControl, value);
            _saveSettings();
            Raise(nameof(MouseMode));
            Raise(nameof(TouchMode));
        }
    }

    // The name a board shows for this machine.
    public string DeviceName
    {
        get => _settings.DeviceName;
        set
        {
            // Whitespace around the name is trimmed; a name of only spaces is saved as empty.
            var v = value.Trim();
            if (_settings.DeviceName == v) return;
            _settings.DeviceName = v;
            _saveSettings();
            Raise();
        }
    }

    // Mouse and Touch are two choices of one setting — how the board's
    // gestures are read.
    public bool TouchMode { get => !MouseMode; set => MouseMode = !value; }
    public bool SendSound
    {
        get => _settings.SendSound;
        // Applied to the live session as well as saved.
        set { if (_settings.SendSound != value) { _settings.SendSound = value; _session?.SetSound(value); _saveSettings(); Raise(); } }
    }

    public bool CodecAuto { get => _settings.PreferCodec == ""; set { if (value) SetCodec(""); } }
    public bool CodecAvc { get => _settings.PreferCodec == "avc"; set { if (value) SetCodec("avc"); } }
    public bool CodecHevc { get => _settings.PreferCodec == "hevc"; set { if (value) SetCodec("hevc"); } }
    private void SetCodec(string codec)
    {
        if (_settings.PreferCodec == codec) return;
        _settings.PreferCodec = codec;
        _saveSettings();
        Raise(nameof(CodecAuto));
        Raise(nameof(CodecAvc));
        Raise(nameof(CodecHevc));
    }

    private void ForgetBoards()
    {
        _settings.KnownBoards.Clear();
        _settings.KnownNames.Clear();
        // The allowances go with the pins.
        _settings.ControlBoards.Clear();
        _saveSettings();
        RefreshControlBoards();
        RefreshBoards(force: true);
        ForgetNotice = Loc.Get("settings_forget_done");
    }

    // ----------------------------------------------------------------- boards

    private void RefreshBoards() => RefreshBoards(force: false);

    private void RefreshBoards(bool force)
    {
        var found = _directory.Boards();
        // The directory raises on every sighting, so an unchanged list comes
        // through constantly and is left as it is.
        if (!force && found.Count == Boards.Count &&
            found.Select((b, i) => Boards[i].Board == b).All(same => same))
            return;
        Boards.Clear();
        // Names shared by more than one of the found boards.
        var sameName = found.GroupBy(b => BoardIdentity.NameKey(b.Name))
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        foreach (var b in found)
            Boards.Add(new BoardItem(b, viewing: ViewMode, WarningFor(b, sameName), canView: _openView is not null));
        Raise(nameof(NoBoards));
    }

    private string WarningFor(FoundBoard b, HashSet<string> sameName)
    {
        // A changed identity is warned about before a shared name.
        if (BoardIdentity.KnownOtherId(_settings, b).Length > 0)
            return Loc.Get("boards_warn_new_id");
        if (sameName.Contains(BoardIdentity.NameKey(b.Name)))
            return Loc.Get("boards_warn_same_name");
        return "";
    }

    // ------------------------------------------------------------ board change

    // A pending "this is not the board you trusted" decision. When set, the
    // panel shows its warning card and nothing connects until the user answers.
    public bool HasBoardChange => _change is not null;
    public string BoardChangeTitle => _change is null ? "" : Loc.Format("change_title", _change.Name);
    public string BoardChangeText =>
        _change is null ? "" : Loc.Format("change_text", BoardIdentity.LtrShortId(_change.NewId), BoardIdentity.LtrShortId(_change.OldId));
    public ICommand TrustNewBoardCommand { get; }
    public ICommand CancelBoardChangeCommand { get; }

    private BoardChange? _change;

    // What was being connected to, so it can go ahead once the new id is trusted.
    private sealed record BoardChange(
        string Host,
        int Port,
        string Name,
        string OldId,
        string NewId,
        bool FromList,
        bool View);

    private void SetChange(BoardChange? change)
    {
        _change = change;
        Raise(nameof(HasBoardChange));
        Raise(nameof(BoardChangeTitle));
        Raise(nameof(BoardChangeText));
    }

    private void TrustNewBoard()
    {
        // Bound first, so a click on a card that is no longer showing has
        // nothing to act on rather than acting on the wrong board.
        var change = _change;
        // Only from the home screen; a card answered while a connection is running does nothing.
        if (change is null || Phase != Phase.Home) return;
        SetChange(null);
        ErrorMessage = "";
        if (change.FromList)
            // A discovered board is trusted under its name.
            BoardIdentity.Trust(_settings, change.Name, change.NewId);
        else
            _settings.KnownBoards[change.Host] = change.NewId;
        _saveSettings();
        RefreshBoards(force: true);
        // Only a listed board passes its new id as expected; a typed address reads the id just
        // saved under KnownBoards.
        if (change.View)
            OpenView(change.Host, change.Port, change.FromList ? change.NewId : "", change.Name);
        else
            Connect(change.Host, change.Port, change.FromList ? change.NewId : "", change.Name);
    }

    // ------------------------------------------------------------ monitors

    public void RefreshMonitors()
    {
        var current = _listMonitors();
        // What the window is on counts only when nothing is chosen.
        var wanted = _settings.Monitor >= 0 ? _settings.Monitor : _windowMonitor();
        Monitors.Clear();
        MonitorItem? selected = null;
        foreach (var info in current)
        {
            var item = new MonitorItem(info, OnMonitorSelected);
            Monitors.Add(item);
            if (info.Index == wanted || (wanted < 0 && info.Primary)) selected = item;
        }
        // Falls back to the primary monitor, else the first one there is.
        selected ??= Monitors.FirstOrDefault(i => i.Info.Primary) ?? Monitors.FirstOrDefault();
        selected?.SetSelectedSilently(true);
        Raise(nameof(ShowMonitors));
    }

    private void OnMonitorSelected(MonitorItem item)
    {
        foreach (var other in Monitors.Where(m => !ReferenceEquals(m, item)))
            other.SetSelectedSilently(false);
        // From now on a monitor is chosen, so the window's position is no longer followed.
        _settings.Monitor = item.Info.Index;
        _saveSettings();
    }

    private int SelectedMonitorIndex
    {
        get
        {
            // With nothing chosen, the monitor the window is on is looked up again.
            if (_settings.Monitor < 0 && Monitors.Count > 1) RefreshMonitors();
            // -1 when there are no monitors or none is selected.
            return Monitors.FirstOrDefault(m => m.IsSelected)?.Info.Index ?? -1;
        }
    }

    // A trusted id is the fingerprint; anything else must not be persisted.
    private static bool IsFingerprint(string id) => BoardIdentity.IsFingerprint(id);

    // ------------------------------------------------------------- connecting

    public void ConnectToBoard(FoundBoard board)
    {
        // A hard mismatch stops the connection before anything is streamed,
        // so the box must come up before the connection and not from an error.
        var expected = IsFingerprint(board.Id) ? board.Id : "";
        // A non-empty result is the earlier trusted id, kept as the old id on the warning card.
        var known = BoardIdentity.KnownOtherId(_settings, board);
        if (known.Length > 0)
        {
            ErrorMessage = "";
            // The mode is kept with the card, because ActOnChosen turns view mode off again once
            // this returns.
            SetChange(new BoardChange(board.Address, board.Port, board.Name, known, board.Id, FromList: true, View: ViewMode));
            return;
        }
        if (ViewMode) { OpenView(board.Address, board.Port, expected, board.Name); return; }
        Connect(board.Address, board.Port, expected, board.Name);
    }

    private void OpenView(string host, int port, string expectedFromDiscovery, string displayName)
    {
        ErrorMessage = "";
        SetChange(null);
        // Kept so RememberBoard knows the port and name of this address later.
        _viewTargets[host] = (port, displayName);
        // What to expect from this address: the id announced, or the one already learned.
        var id = expectedFromDiscovery.Length > 0 ? expectedFromDiscovery : _settings.KnownBoards.GetValueOrDefault(host, "");
        // The last flag is true only when the id came from discovery, not from what was learned.
        _openView?.Invoke(new ViewTarget(host, port, id, displayName, expectedFromDiscovery.Length > 0));
    }

    // ------------------------------------------------------------- view mode

    // Port and name of each address a view was opened to, for RememberBoard.
    private readonly Dictionary<string, (int Port, string Name)> _viewTargets = new();

    // What board a connection is open to: its address as typed or discovered.
    private string _targetHost = "";
    private BoardItem? _castFrom;

    public void RememberBoard(string host, string fingerprint)
    {
        // An address opened without a stored entry falls back to the default port and to the host
        // as its name.
        var (port, name) = _viewTargets.GetValueOrDefault(host, (47800, host));
        if (IsFingerprint(fingerprint))
        {
            _settings.KnownBoards[host] = fingerprint;
            // A board found by scan is on the list under its name, so it is
            // learned there too.
            if (name != host && BoardIdentity.Learn(_settings, name, fingerprint)) RefreshBoards(force: true);
        }
        else
        {
            // A fallback id is not trusted or persisted. If it says the board
            // changed from one already trusted at this address, the user is
            // asked, but only while choosing.
            var moved = BoardIdentity.ChangedTo(fingerprint);
            var knownTo = _settings.KnownBoards.GetValueOrDefault(host, "");
            // The card only comes up on the home screen.
            if (moved.Length > 0 && knownTo.Length > 0 && Phase == Phase.Home)
                SetChange(new BoardChange(host, port, name, knownTo, moved, false, true));
        }
        // Saved in both branches, even when only the fallback id arrived.
        _saveSettings();
    }

    // -------------------------------------------------------------- connection

    private void ConnectToCode()
    {
        if (!CastCode.TryResolveTarget(CodeText, out var host, out var port))
        {
            ErrorMessage = Loc.Get("error_bad_code");
            return;
        }
        _settings.LastTarget = CodeText.Trim();
        _saveSettings();
        if (ViewMode) { OpenView(host, port, "", host); return; }
        Connect(host, port, "", host);
    }

    private void Connect(string host, int port, string expectedFromDiscovery, string displayName)
    {
        // Only from the home screen; a connection already under way is left alone.
        if (Phase != Phase.Home) return;
        ErrorMessage = "";
        SetChange(null);
        _targetHost = host;
        _targetPort = port;
        // This decides later whether "board_changed" shows the mismatch error or the warning card.
        _expectedFromDiscovery = expectedFromDiscovery.Length > 0;
        _wasConnected = false;
        // The id announced by discovery wins over the one learned for this address.
        var expectedBoard = expectedFromDiscovery.Length > 0 ? expectedFromDiscovery : _settings.KnownBoards.GetValueOrDefault(host, "");
        // Reading SelectedMonitorIndex can rebuild the monitor list when no monitor was picked, to
        // follow the window.
        var config = new SessionConfig(host, port, expectedBoard, _settings.DeviceName, SelectedMonitorIndex, _settings.PreferCodec, _settings.AllowControl, _settings.MouseMode, _settings.SendSound);
        var session = _factory(config);
        // The handler keeps its own session so OnEvent can tell a late event from an old
        // connection apart from the current one.
        session.EventReceived += e => OnEvent(session, e);
        // Set before Start(), so the session's events are not refused as stale.
        _session = session;
        BoardName = displayName;
        StreamText = StatsText = "";
        StreamResolution = StreamRate = StreamCodecText = "";
        // The chosen board to come back to when this connection ends.
        _castFrom = ChosenBoard;
        // Leaving the panel: the connecting screen takes the card's place.
        ChosenBoard = null;
        // Off until the board reports control.
        ControlActive = false;
        // Seeded with the announced or learned id so the saved per-board answer counts before the
        // board reports its fingerprint; empty for an address never seen.
        _boardId = expectedFromDiscovery.Length > 0 ? expectedFromDiscovery : _settings.KnownBoards.GetValueOrDefault(host, "");
        SetAskControl(false);
        SetStatus(Phase.Connecting, Loc.Format("status_connecting", displayName), "");
        if (!session.Start()) { Finish(session, "start_failed"); return; }
        // The config carries only the master switch, so a board saved as denied is turned off here
        // right after the start.
        if (!EffectiveControl) session.SetControl(false, _settings.MouseMode);
    }

    private void OnEvent(ICastSession session, CoreEvent ev)
    {
        // A close already in flight raises the last state of the old
        // connection; acting on it would knock a freshly started one back out.
        if (session != _session) return;
        switch (ev)
        {
            case CoreEvent.State s:
                OnState(session, s);
                break;
            case CoreEvent.Board b:
                // An empty name keeps the name the connection was started with.
                if (b.Name.Length > 0) BoardName = b.Name;
                if (b.Fingerprint.Length > 0)
                {
                    // Saved under the address as typed or discovered, before OnBoardIdentified
                    // reads the answer for this id.
                    _settings.KnownBoards[_targetHost] = b.Fingerprint;
                    if (BoardIdentity.Learn(_settings, b.Name, b.Fingerprint)) RefreshBoards(force: true);
                    _saveSettings();
                    OnBoardIdentified(session, b.Fingerprint);
                }
                break;
            case CoreEvent.Stream s:
                StreamText = Loc.Format("cast_stream", s.Width, s.Height, s.Fps, CodecName(s.Codec));
                StreamResolution = $"{s.Width} × {s.Height}";
                StreamRate = Loc.Format("cast_rate_value", s.Fps);
                StreamCodecText = CodecName(s.Codec);
                break;
            case CoreEvent.Control c:
                ControlActive = c.Active;
                break;
            case CoreEvent.FilesReady f:
                // Keyed on the board the files arrived from.
                Files?.Receive(new FileTarget(_targetHost, _targetPort, _boardId, BoardName), f);
                break;
            case CoreEvent.Stats s:
                // fps near 0 while casting means a still screen, not a broken one.
                StatsText = s.Fps < 0.5 && Phase == Phase.Casting
                    ? Loc.Get("cast_still_screen")
                    : Loc.Format("cast_stats", s.Fps.ToString("0", System.Globalization.CultureInfo.CurrentCulture),
                                (s.Kbps / 1000.0).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture),
                                s.SendDelayMs.ToString("0", System.Globalization.CultureInfo.CurrentCulture));
                break;
        }
    }

    private void OnState(ICastSession session, CoreEvent.State s)
    {
        switch (s.Value)
        {
            case SessionState.Connecting:
                SetStatus(Phase.Connecting, Loc.Format("status_connecting", BoardName), "");
                break;
            case SessionState.PinRequired:
                _wasConnected = true;
                // The "wrong_pin" detail marks a retry, so the box shows it as wrong.
                var wrong = s.Detail == "wrong_pin";
                PinBox.Ask(wrong);
                SetStatus(Phase.Pin, Loc.Format("pin_title", BoardName), Loc.Get(wrong ? "pin_wrong" : "pin_hint"));
                break;
            case SessionState.WaitingApproval:
                _wasConnected = true;
                SetStatus(Phase.Waiting, Loc.Format("status_waiting", BoardName), Loc.Get("status_waiting_hint"));
                break;
            case SessionState.Ready:
                _wasConnected = true;
                // Control is off again until the board reports it.
                ControlActive = false;
                StatsText = "";
                // Ready with a reason means casting stopped; without one it is still starting.
                // Only a stop allows a restart.
                _readyStopped = s.Detail.Length > 0;
                // Raised on its own because _readyStopped can change while Phase stays Ready.
                Raise(nameof(CanRestart));
                if (s.Detail.Length == 0)
                    // The encoder is still coming up and the receiver not yet
                    // answering, so this must not read as if it were running.
                    SetStatus(Phase.Ready, Loc.Format("status_casting", BoardName), Loc.Get("status_starting"));
                else
                    // Stopped, with the reason as the detail.
                    SetStatus(Phase.Ready, Loc.Get("status_stopped"), ReadyNote(s.Detail));
                break;
            case SessionState.Casting:
                _wasConnected = true;
                SetStatus(Phase.Casting, Loc.Format("status_casting", BoardName), "");
                break;
            case SessionState.Closed:
                Finish(session, s.Detail);
                break;
        }
    }

    // Why casting stopped, said to the user instead of left out.
    private static string ReadyNote(string detail) => detail switch
    {
        "stopped_by_board" => Loc.Get("status_stopped_by_board"),
        "board_full" => Loc.Get("status_board_full"),
        // Deliberate, so nothing more to say.
        "stopped_by_user" => "",
        _ when detail.StartsWith("encoder_failed", StringComparison.Ordinal) =>
            Loc.Format("status_encoder_failed", detail[(detail.IndexOf(':') + 1)..].Trim()),
        _ => "",
    };

    /// <summary>
    /// Title and detail are set before Phase, so views that react to the phase change already see
    /// the new text.
    /// </summary>
    private void SetStatus(Phase phase, string title, string detail)
    {
        StatusTitle = title;
        StatusDetail = detail;
        Phase = phase;
    }

    /// <summary>
    /// An unknown MIME type is shown as it is.
    /// </summary>
    private static string CodecName(string mime) => mime switch
    {
        "video/hevc" => "HEVC",
        "video/avc" => "H.264",
        _ => mime,
    };

    private void StopCast()
    {
        Disconnect();
    }

    // With the board known, the banner's button toggles this board's saved
    // answer; otherwise it only stops control for this session.
    private void StopControl()
    {
        // The saved answer is flipped: if control is on now, a denial is saved; if it is off, an
        // allowance is saved.
        if (_boardId.Length > 0) { AnswerControl(allow: !EffectiveControl); return; }
        ControlActive = false;
        _session?.SetControl(false, _settings.MouseMode);
    }

    public void Disconnect()
    {
        // With no session there is nothing to finish.
        if (_session is not { } session) return;
        Finish(session, "closed_by_user");
    }

    // Closes the session without going through Finish.
    public Task ShutdownAsync()
    {
        // _session is cleared first, so events raised while closing are ignored and Finish does
        // nothing; the screen state is not reset.
        var session = _session;
        _session = null;
        return session?.CloseAsync() ?? Task.CompletedTask;
    }

    private void Finish(ICastSession session, string detail)
    {
        // The session is cleared before it is closed, so the Closed event the close raises fails
        // the stale-session check in OnEvent and cannot run Finish a second time.
        if (session != _session) return; // already finished
        _session = null;
        // The close is started but not awaited; the screen goes back home at once.
        session.CloseAsync();

        var error = ErrorFor(detail);
        // Reached the address, but its board changed since it was trusted.
        // Not shown as an error: the warning card explains it and acts on it.
        if (detail.StartsWith("board_changed", StringComparison.Ordinal) && !_expectedFromDiscovery)
        {
            var moved = BoardIdentity.ChangedTo(detail);
            var known = _settings.KnownBoards.GetValueOrDefault(_targetHost, "");
            if (moved.Length > 0 && known.Length > 0)
            {
                SetChange(new BoardChange(_targetHost, _targetPort, BoardName, known, moved, FromList: false, View: false));
                error = "";
            }
        }
        // The board id is cleared before Phase changes, so the control banner the Phase setter
        // raises already sees no board.
        _boardId = "";
        SetAskControl(false);
        ControlActive = false;
        StatsText = StreamText = "";
        StreamResolution = StreamRate = StreamCodecText = "";
        Phase = Phase.Home;
        ErrorMessage = error;
        // Back to the board that was chosen, unless a board change is waiting.
        if (_castFrom is not null && !HasBoardChange) ChosenBoard = _castFrom;
        _castFrom = null;
        _saveSettings();
    }

    /// <summary>
    /// Order matters: the two PIN denials come before the general "denied" prefix, and every named
    /// reason comes before the _wasConnected fallback, which is what separates "could not reach"
    /// from "lost the connection".
    /// </summary>
    private string ErrorFor(string detail) => detail switch
    {
        "" or "closed_by_user" => "",
        // Said only when a PIN was what actually failed, so the panel keeps
        // its usual message for any other denial.
        "denied: pin_failed" => Loc.Get("error_pin_failed"),
        "denied: pin_timeout" => Loc.Get("error_pin_timeout"),
        _ when detail.StartsWith("denied", StringComparison.Ordinal) => Loc.Get("error_denied"),
        "busy" => Loc.Get("error_busy"),
        _ when detail.StartsWith("board_changed", StringComparison.Ordinal) =>
            Loc.Format(_expectedFromDiscovery ? "error_board_mismatch" : "error_board_changed", _targetHost),
        "version" => Loc.Get("error_version"),
        _ when detail.Contains("no H.264 or HEVC", StringComparison.Ordinal) => Loc.Get("error_no_encoder"),
        _ when detail.Contains("no monitor", StringComparison.Ordinal) => Loc.Get("error_no_monitor"),
        "start_failed" => Loc.Get("error_dll_missing"),
        // Never got as far as the board.
        _ when !_wasConnected => Loc.Format("error_connect", _targetHost),
        _ => Loc.Get("error_disconnected"),
    };
}
