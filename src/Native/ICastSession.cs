using System;
using System.Threading.Tasks;

namespace PixelShare.Native;

/// <summary>
/// Lifecycle of one screen share toward a board.
/// </summary>
internal enum SessionState
{
    /// <summary>
    /// Values are positional, so inserting a member renumbers every member after it.
    /// </summary>
    Connecting,
    PinRequired,
    WaitingApproval,
    Ready,
    Casting,
    Closed,
    Viewing,
    Stopped,
}

/// <summary>
/// Share operations the hub window depends on.
/// </summary>
internal interface ICastSession
{
    SessionConfig Config { get; }
    event Action<CoreEvent> EventReceived;
    bool Start();
    void StartCast();
    void StopCast();
    void SetControl(bool allow, bool mouseMode);
    void SetSound(bool on);
    bool SendPin(string pin);
    string? BoardFingerprint();
    Task CloseAsync();
}
