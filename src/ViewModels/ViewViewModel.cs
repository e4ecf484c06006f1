/*
 * Drives one board window from its session's events and holds the PIN box and the per-board
 * control toggle beside it. Start attaches OnEvent to the session, and OnEvent and OnState turn
 * events into a phase, status texts, zoom, stats and control state. SetStatus writes the title and
 * detail before the phase, and the Phase setter re-raises every property derived from the phase.
 * PinEntry cleans typed text through Pin.Digits and hands complete PINs to the session's SendPin.
 * ControlBoardItem passes each real change of its toggle to a callback.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using PixelShare.Native;
using PixelShare.Services;

namespace PixelShare.ViewModels;

/// The trusted half of a board's controls (BoardIdentity.ControlAllowed).
internal sealed class ControlBoardItem : ObservableObject
{
    /// <summary>
    /// Receives the board id and the new value each time Allowed actually changes; construction
    /// does not call it.
    /// </summary>
    private readonly Action<string, bool> _set;
    private bool _allowed;

    public ControlBoardItem(string id, ControlAnswer answer, Action<string, bool> set, Action<string> forget)
    {
        Id = id;
        _set = set;
        _allowed = answer.Allowed;
        // Falls back to the short fingerprint when no name was stored; ShortId returns empty for
        // an id that does not start with 16 hex digits, so Name can then be empty too.
        Name = answer.Name.Length > 0 ? answer.Name : BoardIdentity.ShortId(id);
        ShortId = BoardIdentity.ShortId(id);
        // The command only hands this id to the callback; what forgetting does is up to the
        // caller.
        ForgetCommand = new RelayCommand(() => forget(id));
    }

    public string Id { get; }
    public string Name { get; }
    public string ShortId { get; }
    public ICommand ForgetCommand { get; }

    public bool Allowed
    {
        get => _allowed;
        set
        {
            // Set returns false when the value is unchanged, so assigning the same value again
            // does not call the callback.
            if (!Set(ref _allowed, value, nameof(Allowed))) return;
            _set(Id, value);
        }
    }
}

/// <summary>The 4-digit PIN. Separators people habitually type (such as "53-08")
/// are dropped instead of rejected.</summary>
internal static class Pin
{
    public const int Length = 4;

    /// <summary>
    /// Keeps every character with a Unicode decimal digit value, written as an ASCII digit, and
    /// stops after four. For example "53-08" keeps 5 and 3, skips the dash (value -1) and gives
    /// "5308"; "123456" gives "1234"; null or "" gives "".
    /// </summary>
    public static string Digits(string typed)
    {
        var pin = new System.Text.StringBuilder(Length);
        foreach (var c in typed ?? "")
        {
            var digit = System.Globalization.CharUnicodeInfo.GetDecimalDigitValue(c);
            if (digit < 0) continue;
            pin.Append((char)('0' + digit));
            if (pin.Length == Length) break;
        }
        return pin.ToString();
    }

    /// <summary>
    /// Only ASCII digits pass, which is all that Digits ever produces.
    /// </summary>
    public static bool IsComplete(string pin) =>
        pin.Length == Length && pin.All(c => c is >= '0' and <= '9');
}

/// <summary>The PIN prompt's box: exactly <see cref="Pin.Length"/> digits, sent once complete
/// (the board answers wrong_pin by asking again). The remembered text always equals the
/// digits, so what is shown and sent is also what CanSend checks.</summary>
internal sealed class PinEntry : ObservableObject
{
    /// <summary>
    /// Returns whether the PIN went out; only a true result puts the box into Sending.
    /// </summary>
    private readonly Func<string, bool> _send;
    private bool _wrong;
    private bool _sending;
    private string _text = "";

    public PinEntry(Func<string, bool> send)
    {
        _send = send;
        SendCommand = new RelayCommand(Send, () => CanSend);
    }

    public ICommand SendCommand { get; }

    public string Text
    {
        get => _text;
        set
        {
            // Typing "12a" over "12" cleans to "12", equal to the stored text, so nothing changes,
            // but Text is raised so the binding replaces "12a" with "12".
            var digits = Pin.Digits(value);
            if (digits == _text)
            {
                if (value != digits) Raise(nameof(Text));   // echo the cleaned text back
                return;
            }
            _text = digits;
            Raise(nameof(Text));
            Raise(nameof(CanSend));
            // Makes WPF re-query SendCommand's CanExecute, which reads CanSend.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool Wrong { get => _wrong; private set => Set(ref _wrong, value, nameof(Wrong)); }

    public bool Sending
    {
        get => _sending;
        private set
        {
            // While Sending is true CanSend is false, so a second send is blocked until Ask resets
            // the flag.
            if (!Set(ref _sending, value, nameof(Sending))) return;
            Raise(nameof(CanSend));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool CanSend => !Sending && Pin.IsComplete(Text);

    /// <summary>
    /// Called on each PIN request: shows whether the last PIN was wrong, re-enables sending and
    /// clears the box by writing the field directly.
    /// </summary>
    public void Ask(bool wrong)
    {
        Wrong = wrong;
        Sending = false;
        _text = "";
        Raise(nameof(Text));
        Raise(nameof(CanSend));
        CommandManager.InvalidateRequerySuggested();
    }

    private void Send()
    {
        // Checks again because the command may run with a CanExecute result that has not been
        // re-queried yet.
        if (!CanSend) return;
        // When the session does not take the PIN, Sending stays false and the box stays usable.
        if (_send(Text)) Sending = true;
    }
}

/// <summary>
/// One board window: connecting -> PIN (only when the board demands one) -> showing.
/// </summary>
internal sealed class ViewViewModel : ObservableObject
{
    /// <summary>
    /// The control states as they arrive in ControlState events and are held in _control.
    /// </summary>
    public const string Granted = "granted";
    public const string ViewOnly = "view_only";
    public const string Pending = "pending";
    public const string Busy = "busy";
    public const string Unavailable = "unavailable";

    private readonly IViewSession _session;
    private readonly Action<string> _rememberBoard;
    private readonly bool _expectedFromDiscovery;     // discovery already showed WHICH board
    private ViewPhase _phase;
    private string _boardName;
    private bool _prompt;             // this round (re)opened the board's consent prompt
    private bool _moveMode;
    private bool _wasConnected;       // a real link was made: failures read "disconnected",
                                      //   otherwise "could not connect".
    private string _statusTitle = "";
    private string _statusDetail = "";
    private string _control = ViewOnly;   // granted / view_only / pending / busy / unavailable
    private string _controller = "";
    private double _zoom = 1.0;
    private string _statsText = "";
    /// <summary>
    /// Taken from Board events and used as the board's identity for received files; empty until
    /// such an event arrives.
    /// </summary>
    private string _boardFingerprint = "";

    public ViewViewModel(IViewSession session, string displayName, Action<string> rememberBoard,
                         bool expectedFromDiscovery = false)
    {
        _session = session;
        _boardName = displayName;
        _rememberBoard = rememberBoard;
        _expectedFromDiscovery = expectedFromDiscovery;
        // Zoom in multiplies by 1.25 and zoom out by its inverse; Fit passes 0 to the session.
        // Their CanExecute follows IsShowing and IsZoomed.
        ViewAgainCommand = new RelayCommand(ViewAgain, () => CanViewAgain);
        ZoomInCommand = new RelayCommand(() => _session.Zoom(1.25), () => IsShowing);
        ZoomOutCommand = new RelayCommand(() => _session.Zoom(1.0 / 1.25), () => IsZoomed);
        FitCommand = new RelayCommand(() => _session.Zoom(0), () => IsZoomed);
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke());
        // The PIN box's send result is whatever SendPin returns.
        PinBox = new PinEntry(pin => _session.SendPin(pin));
        SetStatus(ViewPhase.Connecting, Loc.Format("view_connecting", displayName), "");
    }

    public event Action? CloseRequested;
    /// <summary>The session behind this window.</summary>
    public IViewSession Session => _session;
    /// <summary>The PIN prompt's input.</summary>
    public PinEntry PinBox { get; }

    public void Start()
    {
        // The handler is attached before Start runs, so any event Start raises already reaches
        // OnEvent.
        _session.EventReceived += OnEvent;
        // A failed start goes through Fail as "start_failed", which ErrorFor shows as
        // error_dll_missing.
        if (!_session.Start()) Fail("start_failed");
    }

    public ViewPhase Phase
    {
        get => _phase;
        private set
        {
            // Control properties are raised too, because IsControlling and ControlText depend on
            // IsConnectedForView, which reads the phase.
            if (!Set(ref _phase, value, nameof(Phase))) return;
            Raise(nameof(IsShowing));
            Raise(nameof(IsPin));
            Raise(nameof(ShowStatus));
            Raise(nameof(IsBusy));
            Raise(nameof(CanViewAgain));
            Raise(nameof(ShowCloseButton));
            Raise(nameof(ShowDisconnect));
            RaiseControl();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string BoardName
    {
        get => _boardName;
        private set { if (Set(ref _boardName, value, nameof(BoardName))) Raise(nameof(Title)); }
    }

    public string Title => Loc.Format("view_title", BoardName);

    public bool IsShowing => Phase == ViewPhase.Showing;
    public bool IsPin => Phase == ViewPhase.Pin;
    public bool ShowStatus => !IsShowing;
    public bool IsBusy => Phase is ViewPhase.Starting or ViewPhase.Connecting or ViewPhase.Waiting;
    public bool CanViewAgain => Phase == ViewPhase.Stopped;

    /// <summary>
    /// ShowDisconnect is the negation, so Connecting, Starting, Waiting, Showing and Stopped offer
    /// Disconnect instead of Close.
    /// </summary>
    public bool ShowCloseButton => Phase is ViewPhase.Pin or ViewPhase.Failed or ViewPhase.Closing;

    public string StatusTitle { get => _statusTitle; private set => Set(ref _statusTitle, value, nameof(StatusTitle)); }
    public string StatusDetail
    {
        get => _statusDetail;
        private set { if (Set(ref _statusDetail, value, nameof(StatusDetail))) Raise(nameof(HasStatusDetail)); }
    }

    public bool HasStatusDetail => StatusDetail.Length > 0;
    public string StatsText { get => _statsText; private set => Set(ref _statsText, value, nameof(StatsText)); }

    /// <summary>granted / view_only / pending / busy / unavailable.</summary>
    public string Control => _control;
    /// <summary>This window holds control of the board while connected.</summary>
    public bool IsControlling => _control == Granted && IsConnectedForView;

    /// <summary>
    /// Outside Starting and Showing, IsControlling is false and ControlText empty even when
    /// _control still reads granted.
    /// </summary>
    private bool IsConnectedForView => Phase is ViewPhase.Starting or ViewPhase.Showing;

    /// <summary>The control badge's wording; names the holder when someone else has control.</summary>
    public string ControlText => !IsConnectedForView
        ? ""
        : _control switch
        {
            Granted => "",
            Pending => Loc.Get("control_pending"),
            Busy => Loc.Format("control_busy",
                _controller.Length > 0 ? _controller : Loc.Get("control_someone")),
            _ => Loc.Get("control_view_only"),
        };

    /// <summary>Disconnect stands for the duration of a session, not just while showing:
    /// someone waiting for the board's answer must be able to leave without closing the window.</summary>
    public bool ShowDisconnect => !ShowCloseButton;
    /// <summary>Pans the zoomed view with the mouse; the setting is passed on to the session.</summary>
    public bool MoveMode
    {
        get => _moveMode;
        set
        {
            // SetControl and the Stopped state write _moveMode directly and raise MoveMode
            // themselves.
            if (!Set(ref _moveMode, value, nameof(MoveMode))) return;
            _session.SetMoveMode(value);
            Raise(nameof(ControlText));
        }
    }

    /// <summary>Pan is the job of move mode only while you are actually zoomed: at 1:1 the
    /// image is already fully visible and the switch would be dead weight on the toolbar.</summary>
    public bool ShowMoveSwitch => IsControlling && IsZoomed;

    public double Zoom
    {
        get => _zoom;
        private set
        {
            if (!Set(ref _zoom, value, nameof(Zoom))) return;
            // Going through the MoveMode property here also tells the session that the mode is
            // off.
            if (!IsZoomed && _moveMode) MoveMode = false;   // back at 1:1 the mode switches off again
            Raise(nameof(IsZoomed));
            Raise(nameof(ShowMoveSwitch));
            Raise(nameof(ZoomText));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// The small margin above 1 keeps rounding after zooming in and back out from counting as
    /// zoomed.
    /// </summary>
    public bool IsZoomed => Zoom > 1.01;
    /// <summary>
    /// A zoom of 1.25 reads as 125.
    /// </summary>
    public string ZoomText => Loc.Format("view_zoom_level", (int)Math.Round(Zoom * 100));

    public ICommand ViewAgainCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand FitCommand { get; }
    public ICommand CloseCommand { get; }

    private void ViewAgain()
    {
        // Repeats the CanExecute check so a stale command cannot restart a session that is not
        // stopped.
        if (!CanViewAgain) return;
        _session.ViewAgain();
    }

    private void OnEvent(CoreEvent ev)
    {
        switch (ev)
        {
            case CoreEvent.State s:
                OnState(s);
                break;
            case CoreEvent.Board b:
                // An empty name or fingerprint in a Board event keeps what is already known.
                if (b.Name.Length > 0) BoardName = b.Name;
                if (b.Fingerprint.Length > 0)
                {
                    _boardFingerprint = b.Fingerprint;
                    // The callback gets the bare fingerprint here; Fail hands it the whole
                    // "board_changed" detail instead.
                    _rememberBoard(b.Fingerprint);
                }
                break;
            case CoreEvent.FilesReady files:
                // When no shared FileTransfers exists, the files event is dropped; without a
                // fingerprint from the board, the configured expected board stands in as identity.
                FileTransfers.Shared?.Receive(new FileTarget(
                    _session.Config.Host, _session.Config.Port,
                    _boardFingerprint.Length > 0 ? _boardFingerprint : _session.Config.ExpectedBoard,
                    BoardName), files);
                break;
            case CoreEvent.View v:
                // The flag is kept for the next ShowStarting; the status is redrawn now only when
                // the window is already in Starting.
                _prompt = v.Prompt;
                if (Phase == ViewPhase.Starting) ShowStarting();
                break;
            case CoreEvent.ControlState c:
                SetControl(c.Value, c.By, c.Reason);
                break;
            case CoreEvent.Picture:
                // The first picture ends the prompt wording and switches to Showing with empty
                // status texts.
                _prompt = false;
                SetStatus(ViewPhase.Showing, "", "");
                break;
            case CoreEvent.ViewStats st:
                // Under 0.5 fps the picture counts as still. Otherwise, with Fps 29.6 and Kbps
                // 2450, this shows "30" and "2.5" in the current culture.
                StatsText = st.Fps < 0.5 ? Loc.Get("view_still") :
                    Loc.Format("view_stats", st.Fps.ToString("0", System.Globalization.CultureInfo.CurrentCulture),
                        (st.Kbps / 1000.0).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture));
                break;
            case CoreEvent.Zoom z:
                Zoom = z.Value;
                break;
        }
    }

    private void OnState(CoreEvent.State s)
    {
        switch (s.Value)
        {
            case SessionState.Connecting:
                SetStatus(ViewPhase.Connecting, Loc.Format("view_connecting", BoardName), "");
                break;
            case SessionState.PinRequired:
                // Once set it stays true, so later failures of this window read as disconnected.
                _wasConnected = true;
                bool wrong = s.Detail == "wrong_pin";
                PinBox.Ask(wrong);
                SetStatus(ViewPhase.Pin, Loc.Format("pin_title", BoardName),
                    Loc.Get(wrong ? "pin_wrong" : "pin_hint"));
                break;
            case SessionState.WaitingApproval:
                _wasConnected = true;
                SetStatus(ViewPhase.Waiting, Loc.Format("view_waiting", BoardName), Loc.Get("view_waiting_hint"));
                break;
            case SessionState.Viewing:
                _wasConnected = true;
                StatsText = "";
                ShowStarting();
                break;
            case SessionState.Stopped:
                StatsText = "";
                // Zoom is reset through its property first; if move mode was on this tells the
                // session, and the lines after clear the field and raise MoveMode.
                Zoom = 1;
                _control = ViewOnly;
                _moveMode = false;
                Raise(nameof(MoveMode));
                SetStatus(ViewPhase.Stopped, Loc.Get("view_stopped"), StopNote(s.Detail));
                break;
            case SessionState.Closed:
                // Closed carries its reason in Detail, which Fail and ErrorFor turn into wording.
                Fail(s.Detail);
                break;
        }
    }

    private void ShowStarting()
    {
        // the wording depends on whether the board's consent prompt is up
        if (_prompt) SetStatus(ViewPhase.Starting, Loc.Get("view_prompt"), "");
        else SetStatus(ViewPhase.Starting, Loc.Get("view_starting"), "");
    }

    /// <summary>granted / view_only / pending / busy / unavailable; anything else counts as
    /// view_only. When the other holder lets go (busy to view_only without a reason) while
    /// connected, control is asked for again.</summary>
    private void SetControl(string state, string by, string reason)
    {
        // Computed before _control is overwritten, because it needs the old value: busy followed
        // by view_only with no reason while Starting or Showing requests control again.
        bool askAgain = _control == Busy && state == ViewOnly &&
            reason.Length == 0 && IsConnectedForView;

        // Unknown values such as "" fall to view_only.
        _control = state is Granted or Pending
            or Busy or Unavailable ? state : ViewOnly;
        _controller = state == Busy ? by : "";
        // Losing the grant ends move mode, and the session is told directly.
        if (_control != Granted && _moveMode) { _moveMode = false; _session.SetMoveMode(false); Raise(nameof(MoveMode)); }
        RaiseControl();

        if (askAgain)
            _session.RequestControl();
    }

    private void RaiseControl()
    {
        Raise(nameof(Control));
        Raise(nameof(IsControlling));
        Raise(nameof(ControlText));
        Raise(nameof(ShowMoveSwitch));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// For "decoder_failed: xyz" the text after the first colon, trimmed, is shown; without a colon
    /// IndexOf gives -1, so the whole detail is shown.
    /// </summary>
    private static string StopNote(string detail) => detail switch
    {
        "capture_denied" => Loc.Get("view_stopped_denied"),
        "capture_stopped" or "capture_failed" => Loc.Get("view_stopped_capture"),
        "closed_by_board" or "stopped_by_board" => Loc.Get("view_stopped_board"),
        _ when detail.StartsWith("decoder_failed", StringComparison.Ordinal) =>
            Loc.Format("view_decoder_failed", detail[(detail.IndexOf(':') + 1)..].Trim()),
        _ => "",
    };

    /// <summary>
    /// Title and detail are set before Phase so they are already current when the phase change is
    /// raised.
    /// </summary>
    private void SetStatus(ViewPhase phase, string title, string detail)
    {
        StatusTitle = title;
        StatusDetail = detail;
        Phase = phase;
    }

    private void Fail(string detail)
    {
        // Only the phase changes here; status texts, stats and control are left as they were.
        if (detail == "closed_by_user")
        {
            // the window is already gone; never flash a failure on the way out
            Phase = ViewPhase.Failed;
            return;
        }
        StatsText = "";
        // Written directly; the control properties are raised when SetStatus changes the phase.
        _control = ViewOnly;
        // a changed certificate is passed on here, unless discovery already named the board
        if (detail.StartsWith("board_changed", StringComparison.Ordinal) && !_expectedFromDiscovery)
            _rememberBoard(detail);
        SetStatus(ViewPhase.Failed, Loc.Get("view_failed"), ErrorFor(detail));
    }

    /// <summary>
    /// The exact PIN denials must stay before the general "denied" prefix, or they would share its
    /// wording.
    /// </summary>
    private string ErrorFor(string detail)
    {
        string host = _session.Config.Host;
        if (detail == "denied: pin_failed") return Loc.Get("error_pin_failed");
        if (detail == "denied: pin_timeout") return Loc.Get("error_pin_timeout");
        // any other denial shares one wording
        if (detail.StartsWith("denied", StringComparison.Ordinal)) return Loc.Get("error_denied");
        // With discovery the board was expected under this identity, so the wording is a mismatch
        // instead of a change.
        if (detail.StartsWith("board_changed", StringComparison.Ordinal))
            return Loc.Format(_expectedFromDiscovery ? "error_board_mismatch" : "error_board_changed", host);
        if (detail == "viewers_full")
            return Loc.Get("view_error_full");
        if (detail == "view_unavailable")
            return Loc.Get("view_error_unavailable");
        if (detail == "version") return Loc.Get("error_version");
        if (detail == "start_failed") return Loc.Get("error_dll_missing");
        // Anything unrecognised depends on whether a real link was made: disconnected, or could
        // not connect to the host.
        return _wasConnected ? Loc.Get("error_disconnected") : Loc.Format("error_connect", host);
    }
}
