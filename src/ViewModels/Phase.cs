/*
 * Phase tracks the share flow; ViewPhase tracks viewing and adds end states.
 */
namespace PixelShare.ViewModels;

internal enum Phase
{
    Home,
    Connecting,
    Pin,
    Waiting,
    Ready,
    Casting,
}

internal enum ViewPhase
{
    Connecting,
    Pin,
    Waiting,
    Starting,
    Showing,
    Stopped,
    Failed,
    Closing,
}
