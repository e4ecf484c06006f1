/*
 * Renders one named UI state to a PNG, then shuts the application down. Run seeds a board
 * directory from Demo and builds one of two windows. For states prefixed view- it builds a viewer
 * over Demo.ViewSession; otherwise it builds a MainWindow over a MainViewModel whose sessions are
 * Demo.Session. It drives the model into the requested state, shows the window far off to the left
 * and hands it to RenderAsync. CaptureScreen is a second path that copies a window through
 * PrintWindow, and BoardViewHost embeds a session's native view or a blank placeholder.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using PixelShare.Native;
using PixelShare.Services;
using PixelShare.ViewModels;

namespace PixelShare;

/// <summary>
/// A window state rendered to a PNG file.
/// </summary>
internal sealed record Screenshot(string Path, string State, int Width, int Height, string Language = "")
{
    /// <summary>
    /// The window contents captured off the presenter's screen. PrintWindow
    /// walks the window's whole hierarchy, so the HwndHost viewer surface
    /// lands on the card next to everything else, unlike RenderTargetBitmap
    /// which stops at the child boundary.
    /// </summary>
    public static void CaptureScreen(Window window, string path)
    {
        // Any exception, whether from the native calls or from Save, is logged rather than thrown.
        try
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            if (!GetWindowRect(handle, out var rect))
                return;
            // The bitmap takes the size of the whole window rectangle in device pixels, frame
            // included.
            using var bmp = new System.Drawing.Bitmap(rect.Right - rect.Left, rect.Bottom - rect.Top);
            using (var graphics = System.Drawing.Graphics.FromImage(bmp))
            {
                var dc = graphics.GetHdc();
                // GDI+ cannot use the bitmap while its HDC is held, so ReleaseHdc and the end of
                // this using block both come before Save.
                PrintWindow(handle, dc, 2); // PW_RENDERFULLCONTENT
                graphics.ReleaseHdc(dc);
            }
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        catch (Exception ex)
        {
            FileLog.Error("screen capture failed: " + ex.Message);
        }
    }

    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);

    [DllImport("user32.dll", EntryPoint = "PrintWindow")]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr dc, uint flags);

    public static async Task RenderAsync(Window window, string path)
    {
        // two-pass loaded states need their second measure to land first
        for (int i = 0; i < 5; i++)
            await window.Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // Size is the root's laid-out size truncated to whole pixels. At 96 DPI one
        // device-independent unit maps to one pixel, so a 1040x720 root gives a 1040x720 PNG.
        var root = (System.Windows.FrameworkElement)window.Content;
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)root.ActualWidth, (int)root.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(root);
        // A right-to-left root is mirrored horizontally by an x scale of -1 before encoding;
        // left-to-right roots are encoded as rendered.
        System.Windows.Media.Imaging.BitmapSource image = root.FlowDirection == System.Windows.FlowDirection.RightToLeft
            ? new System.Windows.Media.Imaging.TransformedBitmap(bmp,
                new System.Windows.Media.ScaleTransform(-1, 1))
            : bmp;
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
        await using var file = File.Create(path);
        encoder.Save(file);
    }

    /// <summary>
    /// Being async void, nothing it throws reaches the caller, so the catch logs failures. The
    /// finally shuts the application down whether or not a PNG was written, so one process renders
    /// exactly one shot.
    /// </summary>
    public static async void Run(Screenshot shot, System.Windows.Application app)
    {
        try
        {
            var directory = new BoardDirectory(null);
            // Only the empty state leaves the directory without the demo boards.
            if (shot.State != "empty")
                directory.SetMdns(Demo.Boards);

            // Viewer states skip the settings and main model entirely and return right after
            // rendering.
            if (shot.State.StartsWith("view-", StringComparison.Ordinal))
            {
                var vm = new ViewViewModel(new Demo.ViewSession(shot.State), Demo.Boards[0].Name,
                    rememberBoard: _ => { }, expectedFromDiscovery: false);
                vm.Start();
                var win = new ViewWindow(vm)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -20000, Top = 0, ShowInTaskbar = false, ShowActivated = false
                };
                // The default 1040x720 shot size is swapped for 1100x680 for the viewer; any other
                // size passes through unchanged.
                win.Width = shot.Width == 1040 ? 1100 : shot.Width;
                win.Height = shot.Height == 720 ? 680 : shot.Height;
                win.Show();
                await RenderAsync(win, shot.Path);
                return;
            }

            var settings = new AppSettings();
            var trustedKey = new string('e', 64);
            // Settings are seeded per state. control stores an allowed answer for the first board.
            // The two newid states trust a fixed key under the first board's name. settings stores
            // one allowed and one denied answer.
            if (shot.State == "control")
                settings.ControlBoards[Demo.Boards[0].Id] = new ControlAnswer { Allowed = true, Name = Demo.Boards[0].Name };
            if (shot.State is "home-newid" or "board-newid")
                BoardIdentity.Trust(settings, Demo.Boards[0].Name, trustedKey);
            if (shot.State == "settings")
            {
                settings.ControlBoards[Demo.Boards[0].Id] = new ControlAnswer { Allowed = true, Name = Demo.Boards[0].Name };
                settings.ControlBoards[Demo.Boards[2].Id] = new ControlAnswer { Allowed = false, Name = Demo.Boards[2].Name };
            }
            // post runs actions inline, because the demo sessions raise their events
            // synchronously on this same thread.
            var model = new MainViewModel(
                settings,
                saveSettings: () => { },
                directory,
                sessionFactory: cfg => new Demo.Session(cfg, shot.State),
                listMonitors: () => Demo.Monitors,
                () => Task.CompletedTask,
                appVersion: "0.1.0",
                deviceFingerprint: new string('a', 64),
                post: a => a(),
                null,
                null,
                false,
                _ => { },
                null,
                null,
                null);
            // States without a case, such as empty or home-newid, render the card as constructed.
            // The session states call ConnectToBoard on the first board, and the session factory
            // above builds Demo.Session from the same state string.
            switch (shot.State)
            {
                case "home-view": model.ViewMode = true; break;
                case "chosen": model.ChooseBoardCommand.Execute(model.Boards[0]); break;
                case "pin-wrong": case "connecting": case "pin":
                case "waiting": case "casting": case "control": case "stopped":
                    model.ConnectToBoard(Demo.Boards[0]); break;
                case "settings": model.SettingsOpen = true;
                    break;
                case "board-newid":
                    model.ConnectToBoard(Demo.Boards[0]); break;
                case "update":
                    model.SetUpdate(new UpdateInfo(new Version(0, 2, 0), "https://example.com/")); break;
                case "error":
                    // Submits the two-digit code 12 through the connect command.
                    model.CodeText = "12";
                    model.ConnectCodeCommand.Execute(null); break;
            }
            var window = new MainWindow(model)
            {
                Width = shot.Width,
                Height = shot.Height,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000, Top = 0, ShowInTaskbar = false, ShowActivated = false
            };
            window.Show();
            await RenderAsync(window, shot.Path);
        }
        catch (Exception ex)
        {
            FileLog.Error("screenshot failed: " + ex);
        }
        finally
        {
            app.Shutdown();
        }
    }
}

/// <summary>
/// Embeds the session's native view as a WPF child. If the session returns no window, a 1x1 STATIC
/// child stands in so HwndHost still has a handle; Demo.ViewSession always takes this path.
/// </summary>
internal sealed class BoardViewHost : System.Windows.Interop.HwndHost
{
    private readonly IViewSession _session;
    private IntPtr _child;
    /// <summary>
    /// Records which teardown path the current child needs.
    /// </summary>
    private bool _placeholder;
    private const int WsChild = 0x40000000;
    private const int WsVisible = 0x10000000;

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
    private static extern bool DestroyWindow(IntPtr hwnd);

    public BoardViewHost(IViewSession session) => _session = session;

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        _child = _session.CreateView(hwndParent.Handle);
        if (_child == IntPtr.Zero)
        {
            _placeholder = true;
            _child = CreateWindowEx(0, "STATIC", "", WsChild | WsVisible, 0, 0, 1, 1, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }
        return new HandleRef(this, _child);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // A placeholder is owned here and destroyed directly; a session view is handed back to the
        // session to destroy.
        if (_placeholder) DestroyWindow(hwnd.Handle);
        else _session.DestroyView();
        _child = IntPtr.Zero;
    }
}
