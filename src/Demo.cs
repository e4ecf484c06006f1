using System.Threading.Tasks;
using PixelShare.Native;
using PixelShare.Services;

namespace PixelShare;

/// <summary>
/// Canned sessions for the screenshot harness: each plays a chosen scenario
/// straight away, without sockets.
/// </summary>
internal static class Demo
{
    /// <summary>
    /// Three boards with distinct ids, names and addresses on one port; the Board events, Config
    /// and both fingerprints use only the first entry.
    /// </summary>
    public static readonly FoundBoard[] Boards =
    [
        new("a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f90", "Room 12 – Physics",
            "192.168.1.50", 47800, 3, null, true),
        new("0f1e2d3c4b5a69788796a5b4c3d2e1f00f1e2d3c4b5a69788796a5b4c3d2e1f0", "Teachers' room",
            "192.168.1.61", 47800, 0, null, false),
        new("5a5a5a5a6b6b6b6b7c7c7c7c8d8d8d8d5a5a5a5a6b6b6b6b7c7c7c7c8d8d8d8d", "Hall board",
            "192.168.1.77", 47800, -1, null, false),
    ];

    /// <summary>
    /// Two fixed monitors that the harness returns in place of the real monitor list.
    /// </summary>
    public static readonly MonitorInfo[] Monitors =
    [
        new(0, @"\\.\DISPLAY1", "NVIDIA GeForce RTX 5060", 0, 0, 3840, 2160, true),
        new(1, @"\\.\DISPLAY2", "NVIDIA GeForce RTX 5060", 3840, 0, 1920, 1080, false),
    ];

    public sealed class ViewSession : IViewSession
    {
        private readonly string _state;
        /// <summary>
        /// Targets the first board's address on the same port every demo board uses.
        /// </summary>
        public ViewConfig Config { get; } = new(Boards[0].Address, 47800, "", "", true);
        public ViewSession(string state) => _state = state;

        public event Action<CoreEvent>? EventReceived;

        /// <summary>
        /// Events are raised synchronously inside Start, so handlers must be attached first.
        /// view-connecting stops after Connecting. view-error goes straight to Closed with
        /// viewers_full and never sends the Board event. view-pin stops at PinRequired and
        /// view-waiting at WaitingApproval. Any other string, for example view-casting, reaches
        /// Viewing plus the view format and the view_only control state; view-stopped then adds
        /// Stopped.
        /// </summary>
        public bool Start()
        {
            void Emit(CoreEvent e) => EventReceived?.Invoke(e);
            Emit(new CoreEvent.State(SessionState.Connecting, ""));
            if (_state == "view-connecting") return true;
            if (_state == "view-error")
            {
                Emit(new CoreEvent.State(SessionState.Closed, "viewers_full"));
                return true;
            }
            Emit(new CoreEvent.Board("Room 12 – Physics", Boards[0].Id, "TLS 1.3"));
            if (_state == "view-pin")
            {
                Emit(new CoreEvent.State(SessionState.PinRequired, ""));
                return true;
            }
            Emit(new CoreEvent.State(SessionState.WaitingApproval, ""));
            if (_state == "view-waiting") return true;
            Emit(new CoreEvent.State(SessionState.Viewing, ""));
            Emit(new CoreEvent.View("video/avc", 2560, 1440, 30, true));
            Emit(new CoreEvent.ControlState("view_only", "", ""));
            if (_state == "view-stopped")
                Emit(new CoreEvent.State(SessionState.Stopped, "closed_by_board"));
            return true;
        }

        /// <summary>
        /// Returning IntPtr.Zero makes BoardViewHost fall back to its own placeholder child window.
        /// </summary>
        public IntPtr CreateView(IntPtr parent) => IntPtr.Zero;
        public void DestroyView() { }
        public void RequestControl() { }
        public void ReleaseControl() { }
        public void SetMoveMode(bool on) { }
        public void Zoom(double factor) { }
        public void ViewAgain() { }
        /// <summary>
        /// Returns true for any PIN.
        /// </summary>
        public bool SendPin(string pin) => true;
        public string BoardFingerprint() => Boards[0].Id;
        public bool Snapshot(string path) => false;
        public Task CloseAsync() => Task.CompletedTask;
    }

    public sealed class Session : ICastSession
    {
        private readonly string _state;

        public Session(SessionConfig config, string state)
        {
            Config = config;
            _state = state;
        }

        public SessionConfig Config { get; }

        public event Action<CoreEvent>? EventReceived;

        /// <summary>
        /// connecting stops after Connecting. pin and pin-wrong stop at PinRequired, and only
        /// pin-wrong carries wrong_pin. waiting stops at WaitingApproval. Any other string runs
        /// through Ready, Casting, stream, stats and audio events; control then adds Control(true),
        /// and stopped adds a final Ready carrying stopped_by_board.
        /// </summary>
        public bool Start()
        {
            void Emit(CoreEvent e) => EventReceived?.Invoke(e);
            Emit(new CoreEvent.State(SessionState.Connecting, ""));
            if (_state == "connecting") return true;
            Emit(new CoreEvent.Board("Room 12 – Physics", Boards[0].Id, "TLS 1.3"));
            if (_state is "pin" or "pin-wrong")
            {
                Emit(new CoreEvent.State(SessionState.PinRequired, _state == "pin-wrong" ? "wrong_pin" : ""));
                return true;
            }
            Emit(new CoreEvent.State(SessionState.WaitingApproval, ""));
            if (_state == "waiting") return true;
            Emit(new CoreEvent.State(SessionState.Ready, ""));
            Emit(new CoreEvent.State(SessionState.Casting, ""));
            Emit(new CoreEvent.Stream("video/hevc", 3840, 2160, 60, 20_000_000, 0));
            Emit(new CoreEvent.Stats(58.6, 8123, 2.4, 120, 3, 0));
            Emit(new CoreEvent.Audio(true, "Speakers (Realtek(R) Audio)"));
            if (_state == "control") Emit(new CoreEvent.Control(true));
            if (_state == "stopped") Emit(new CoreEvent.State(SessionState.Ready, "stopped_by_board"));
            return true;
        }

        public void StartCast() { }
        public void StopCast() { }
        public void SetControl(bool allow, bool mouseMode) { }
        public void SetSound(bool on) { }
        public bool SendPin(string pin) => true;
        public string BoardFingerprint() => Boards[0].Id;
        public Task CloseAsync() => Task.CompletedTask;
    }
}
