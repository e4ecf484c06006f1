/*
 * Builds a notification-area icon whose context menu and left click call the caller's actions to
 * open the window, stop casting or exit. The stop item starts disabled, and SetCasting enables or
 * disables it while switching the tooltip between the idle text and the casting text. Notify
 * stores a one-shot balloon-click action, and a later Notify replaces it. Dispose hides the icon
 * before releasing it.
 */
using System.Windows;

namespace PixelShare;

/// <summary>Icône de zone de notification avec le menu propre à l'application.</summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly System.Windows.Forms.NotifyIcon _icon;
    private readonly System.Windows.Forms.ToolStripMenuItem _stop;
    /// <summary>
    /// Action for the latest balloon, or null when clicking it should do nothing.
    /// </summary>
    private Action? _balloonClick;

    public TrayIcon(Action open, Action stopCast, Action exit)
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();

        var openItem = new System.Windows.Forms.ToolStripMenuItem(Loc.Get("tray_open"));
        openItem.Font = new System.Drawing.Font(openItem.Font, System.Drawing.FontStyle.Bold);
        openItem.Click += (_, _) => open();

        _stop = new System.Windows.Forms.ToolStripMenuItem(Loc.Get("tray_stop")) { Enabled = false };
        _stop.Click += (_, _) => stopCast();

        var exitItem = new System.Windows.Forms.ToolStripMenuItem(Loc.Get("tray_exit"));
        exitItem.Click += (_, _) => exit();

        menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { openItem, _stop, new System.Windows.Forms.ToolStripSeparator(), exitItem });

        // If the icon resource is missing, the null result is dereferenced and the constructor
        // throws.
        var iconData = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/pixelshare.ico"))!.Stream;
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(iconData),
            Text = Loc.Get("tray_tip_idle"),
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) open(); };
        _icon.BalloonTipClicked += (_, _) =>
        {
            // The action is cleared before it runs, so it runs at most once, and if the action
            // calls Notify, the new handler it sets is kept.
            var action = _balloonClick;
            _balloonClick = null;
            action?.Invoke();
        };
    }

    /// <summary>Affiche une notification système ; un clic dessus exécute l'action.</summary>
    public void Notify(string title, string text, Action? onClick)
    {
        _balloonClick = onClick;
        _icon.ShowBalloonTip(6000, title, text, System.Windows.Forms.ToolTipIcon.Info);
    }

    public void SetCasting(bool casting, string board)
    {
        _stop.Enabled = casting;
        var tip = casting ? Loc.Format("tray_tip_casting", board) : Loc.Get("tray_tip_idle");
        // The tooltip is cut to its first 120 characters, so a 150-character text loses its last
        // 30.
        _icon.Text = tip.Length > 120 ? tip[..120] : tip;
    }

    /// <summary>Rappelle que l'application est repliée et comment la rouvrir.</summary>
    public void ShowHint() => Notify(Loc.Get("tray_hint_title"), Loc.Get("tray_hint_text"), null);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
