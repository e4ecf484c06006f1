using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using PixelShare.ViewModels;

namespace PixelShare;

/// <summary>Fenêtre de connexion à un poste PixelShare et d'affichage de son écran.</summary>
public partial class ViewWindow
{
    private readonly ViewViewModel _vm;
    private readonly BoardViewHost _host;
    private bool _fullScreen;
    private WindowState _savedState;
    private WindowStyle _savedStyle;
    private ResizeMode _savedResize;
    private bool _escapeLeftFullScreen;

    internal ViewWindow(ViewViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        FlowDirection = Loc.FlowDirection;
        PinInputBehavior.Attach(PinInput);

        // Dimension initiale bornée à la zone de travail.
        var area = SystemParameters.WorkArea;
        // Width is at most 85% of the work area, but never below the minimum. With a work area
        // 1366 wide: min(1280, max(480, 1161.1)) = 1161.1.
        Width = Math.Min(Width, Math.Max(MinWidth, area.Width * 0.85));
        Height = Math.Min(Height, Math.Max(MinHeight, area.Height * 0.85));

        _host = new BoardViewHost(vm.Session);
        PictureArea.Child = _host;

        vm.CloseRequested += Close;
        // Preview events let keys go to the host before child controls such as PinInput handle
        // them.
        PreviewKeyDown += OnKey;
        PreviewKeyUp += OnKeyUp;
        PreviewTextInput += OnTextInput;
    }

    internal ViewViewModel ViewModel => _vm;

    /// <summary>
    /// Envoi de déconnexion de la dernière fermeture, ou déjà terminé si la
    /// fenêtre n'a pas encore été fermée.
    /// </summary>
    internal Task CloseTask { get; private set; } = Task.CompletedTask;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        MainWindow.UseDarkTitleBar(new WindowInteropHelper(this).Handle);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // If another handler cancelled the close, the host and the session stay alive.
        if (e.Cancel) return;
        _host.Dispose();
        // Envoie la déconnexion ; l'action continue d'elle-même après la
        // fermeture de la fenêtre.
        CloseTask = _vm.Session.CloseAsync();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // F11 bascule toujours le plein écran ; Échap le quitte en plein écran,
        // sinon il est relayé à l'hôte.
        if (e.Key == Key.F11)
        {
            SetFullScreen(!_fullScreen);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && _fullScreen)
        {
            SetFullScreen(false);
            _escapeLeftFullScreen = true;
            e.Handled = true;
            return;
        }

        // Alt combinations resolve to the real key. IME and dead-key events give None and are left
        // to text input.
        var key = ViewKeys.RealKey(e.Key, e.SystemKey);
        if (key == Key.None) return;

        int mods = ViewKeys.Modifiers(Keyboard.Modifiers);
        // Espace sans Ctrl ni Alt : envoyé en texte uniquement, sans
        // KeyDown(VK_SPACE), sinon double espace.
        if (ViewKeys.IsPlainSpace(key, mods))
        {
            // The key is marked handled only when it was sent, so an unsent key still reaches the
            // focused control.
            if (_vm.Session.SendText(" "))
                e.Handled = true;
            return;
        }

        var vk = KeyInterop.VirtualKeyFromKey(key);
        if (_vm.Session.SendKey(down: true, vk, mods, e.IsRepeat))
            e.Handled = true;
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        var key = ViewKeys.RealKey(e.Key, e.SystemKey);
        // F11 key-down is never relayed, so its release is not relayed either; nor is the
        // release of an Escape whose key-down left full screen.
        if (key == Key.None || key == Key.F11) return;
        if (key == Key.Escape && _escapeLeftFullScreen)
        {
            _escapeLeftFullScreen = false;
            return;
        }
        var vk = KeyInterop.VirtualKeyFromKey(key);
        if (_vm.Session.SendKey(down: false, vk, ViewKeys.Modifiers(Keyboard.Modifiers), repeat: false))
            e.Handled = true;
    }

    private void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!string.IsNullOrEmpty(e.Text) && _vm.Session.SendText(e.Text))
            e.Handled = true;
    }

    private void OnFullScreenClick(object sender, RoutedEventArgs e)
        => SetFullScreen(!_fullScreen);

    private void SetFullScreen(bool on)
    {
        // No-op when the state already matches, so the saved window values are not overwritten
        // with the full-screen ones.
        if (on == _fullScreen) return;
        _fullScreen = on;
        if (on)
        {
            _savedState = WindowState;
            _savedStyle = WindowStyle;
            _savedResize = ResizeMode;
            // Leave Maximized before removing the border, then maximize again, so the maximize
            // applies to the borderless window.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            // Leave Maximized first, as on the way in, so a saved Maximized state is applied again
            // to the bordered window and takes the work area rather than the full-screen bounds.
            WindowState = WindowState.Normal;
            WindowStyle = _savedStyle;
            ResizeMode = _savedResize;
            WindowState = _savedState;
        }
        FullScreenButton.Content = on ? "\uE73F" : "\uE740"; // BackToWindow / FullScreen
        FullScreenButton.ToolTip = Loc.Get(on ? "view_exit_full_screen" : "view_full_screen");
    }
}
