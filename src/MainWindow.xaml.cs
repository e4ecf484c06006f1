/*
 * Main card window bound to a MainViewModel. It routes dropped files to the model, hides to the
 * tray instead of closing while the model is busy, and, once its native handle exists, restyles
 * the caption and picks a start position. MonitorIndex maps the window's centre to a monitor
 * through MonitorInfo.IndexAt. A missing DLL or entry point in the native styling calls is
 * swallowed, so the window still opens with the default frame.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using PixelShare.Native;
using PixelShare.ViewModels;

namespace PixelShare;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    internal MainWindow(MainViewModel vm)
    {
        _vm = vm;
        // DataContext is set before InitializeComponent so bindings resolve on the first load.
        // PinInput exists only after InitializeComponent, so the lines below must follow it.
        DataContext = vm;
        InitializeComponent();
        FlowDirection = Loc.FlowDirection;
        PinInputBehavior.Attach(PinInput);
        // The monitor list is refreshed every time the window is activated.
        Activated += (_, _) => _vm.RefreshMonitors();
    }

    private void OnFilesDragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only for file drops while the model shows the send-files option;
        // anything else gets the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && _vm.ShowSendFiles
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnFilesDropped(object sender, DragEventArgs e)
    {
        // A non-file payload or an empty array is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
            _vm.SendFiles(paths);
        e.Handled = true;
    }

    /// <summary>Casting or viewing outlives every window: closing the card
    /// parks in the tray, and Exit is the deliberate way out.</summary>
    internal event Action? HiddenToTray;
    /// <summary>
    /// Must be set true before Close for the window to really close while the model is busy.
    /// </summary>
    internal bool Exiting { get; set; }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // While busy, closing is cancelled, the window hides and HiddenToTray fires; otherwise
        // closing proceeds normally.
        if (!Exiting && _vm.IsBusy)
        {
            e.Cancel = true;
            Hide();
            HiddenToTray?.Invoke();
            return;
        }
        base.OnClosing(e);
    }

    /// <summary>Dark caption with its own caption and text colour; the frame
    /// itself stays system-drawn.</summary>
    internal static void UseDarkTitleBar(IntPtr hwnd)
    {
        try
        {
            int dark = 1, caption = 0x00493203, inkColor = 0x00FFFFFF;
            DwmSetWindowAttribute(hwnd, 20, ref dark, 4);
            DwmSetWindowAttribute(hwnd, 35, ref caption, 4);
            DwmSetWindowAttribute(hwnd, 36, ref inkColor, 4);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    private static void HideTitleBarIcon(IntPtr hwnd)
    {
        try
        {
            const int gwlExStyle = -20, wsExDlgModalFrame = 0x1;
            // Adding the modal-frame extended style and clearing the icon with WM_SETICON removes
            // the caption icon. SWP_FRAMECHANGED makes the frame redraw with the new style.
            SetWindowLong(hwnd, gwlExStyle, GetWindowLong(hwnd, gwlExStyle) | wsExDlgModalFrame);
            SendMessage(hwnd, 0x0080 /* WM_SETICON */, IntPtr.Zero, IntPtr.Zero);
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                0x0020 /* SWP_FRAMECHANGED */ | 0x0004 /* SWP_NOZORDER */ | 0x0002 | 0x0001);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        UseDarkTitleBar(hwnd);
        HideTitleBarIcon(hwnd);
        // A saved placement takes precedence over the centring below.
        if (StartPlace is { } place)
        {
            Left = place.Left; Top = place.Top; Width = place.Width; Height = place.Height;
            return;
        }
        var work = SystemParameters.WorkArea;
        // Size is capped at 90% of the work area but never below the minimum. With a 1920x1040
        // work area and a 1040x720 window, both sizes stay, Left = (1920-1040)/2 = 440 and Top =
        // (1040-720)/2 = 160. Top is clamped at zero so the caption stays inside the work area
        // when MinHeight exceeds it.
        Width = Math.Min(Width, Math.Max(MinWidth, work.Width * 0.9));
        Height = Math.Min(Height, Math.Max(MinHeight, work.Height * 0.9));
        Left = work.Left + (work.Width - Width) / 2;
        Top = work.Top + Math.Max(0, (work.Height - Height) / 2);
    }

    private struct WinRect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(IntPtr hwnd, out WinRect rect);

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// The screen the window sits on; -1 when it is hidden or minimized.
    /// Judged by the window's centre rather than its edges.
    /// </summary>
    internal int MonitorIndex(IReadOnlyList<MonitorInfo> monitors)
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Returns -1 without reading the rectangle when there is no handle yet, when the window is
        // hidden or minimized, or when GetWindowRect fails.
        if (handle == IntPtr.Zero || !IsVisible || WindowState == WindowState.Minimized ||
            !GetWindowRect(handle, out var rect))
            return -1;
        // The centre uses integer division: a rectangle spanning x 3840 to 5760 gives x = 4800.
        return MonitorInfo.IndexAt(monitors, (rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2);
    }

    internal Rect? StartPlace { get; set; }
}
