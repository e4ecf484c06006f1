using System.ComponentModel;
using System.Drawing.Imaging;
using System.Windows;

using PixelShare.Native;
using PixelShare.Services;

namespace PixelShare.ViewModels;

/// <summary>Base commune des ViewModel : notifications de changement de propriété.</summary>
internal abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // An unchanged value raises no event and returns false; callers use the result to act only
        // on a real change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Commande minimale pour le ViewModel.</summary>
internal sealed class RelayCommand : System.Windows.Input.ICommand
{
    private readonly Action<object?> _run;
    private readonly Func<object?, bool>? _can;

    public RelayCommand(Action<object?> run, Func<object?, bool>? can = null)
    {
        _run = run;
        _can = can;
    }

    public RelayCommand(Action run, Func<bool>? can = null)
        : this(_ => run(), can == null ? null : _ => can()) { }

    public event EventHandler? CanExecuteChanged
    {
        // Tied to CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own; there
        // is no manual raise.
        add => System.Windows.Input.CommandManager.RequerySuggested += value;
        remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _can?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _run(parameter);
}

/// <summary>Cible explicite d'une session de visualisation.</summary>
internal sealed record ViewTarget(string Host, int Port, string? ExpectedBoard, string DisplayName, bool ExpectedFromDiscovery);

/// <summary>
/// Poste PixelShare découvert sur le réseau dans l'onglet « Se connecter ».
/// <c>viewing</c> = vrai pour le poste déjà visualisé : il reste connectable
/// même plein, et sans badge.
/// </summary>
internal sealed class BoardItem : ObservableObject
{
    private readonly bool _viewing;
    private readonly bool _canView;

    /// <summary>
    /// A viewed board stays connectable even when full. canView lets a full board still be chosen
    /// for observing.
    /// </summary>
    public BoardItem(FoundBoard board, bool viewing = false, string warning = "", bool canView = false)
    {
        Board = board;
        _viewing = viewing;
        _canView = canView;
        Title = board.Name;
        Subtitle = board.Address;
        // May be empty; HasShortId then hides it.
        ShortId = BoardIdentity.ShortId(board.Id);
        Warning = warning;
        // The viewed board gets no badge. "Full" takes precedence over the free count. Zero free
        // tiles on a board that is not full gives no badge.
        Badge = viewing ? ""
            : board.IsFull ? Loc.Get("boards_full")
            : board.FreeTiles > 0 ? Loc.Format("boards_free", board.FreeTiles)
            : "";
    }

    public FoundBoard Board { get; }
    public string Title { get; }
    public string Subtitle { get; }
    /// <summary>Empreinte courte : deux postes aux noms proches se distinguent à l'œil.</summary>
    public string ShortId { get; }
    public bool HasShortId => ShortId.Length > 0;
    /// <summary>Avertissement (identité du poste changée).</summary>
    public string Warning { get; }
    public bool HasWarning => Warning.Length > 0;
    public string Badge { get; }
    public bool HasBadge => Badge.Length > 0;
    /// <summary>Le poste protège sa connexion par un code affiché chez lui.</summary>
    public bool HasPin => Board.Pin;
    /// <summary>Connexion possible avec la session courante.</summary>
    public bool CanConnect => _viewing || !Board.IsFull;
    /// <summary>
    /// Sélectionnable : soit pour connecter, soit pour observer un poste plein.
    /// </summary>
    public bool CanChoose => CanConnect || _canView;
}

/// <summary>Écran sélectionnable pour la diffusion.</summary>
internal sealed class MonitorItem : ObservableObject
{
    private bool _selected;
    private readonly Action<MonitorItem> _onSelected;

    public MonitorItem(MonitorInfo info, Action<MonitorItem> onSelected)
    {
        Info = info;
        _onSelected = onSelected;
        // Index is zero-based and shown one-based: index 0 is labelled as screen 1.
        Label = Loc.Format(info.Primary ? "screen_item_main" : "screen_item", info.Index + 1, info.Width, info.Height);
    }

    public MonitorInfo Info { get; }
    public string Label { get; }
    public bool IsSelected
    {
        get => _selected;
        set
        {
            // The callback runs only when the value changes to true. Deselecting, or setting the
            // same value again, does not call it.
            if (Set(ref _selected, value) && value) _onSelected(this);
        }
    }

    internal void SetSelectedSilently(bool value)
    {
        // Bypasses Set: it always notifies bindings and never calls _onSelected, so items can be
        // updated from the selection callback without calling it again.
        _selected = value;
        Raise(nameof(IsSelected));
    }
}
