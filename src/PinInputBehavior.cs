using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PixelShare;

/// <summary>
/// Focus the pin box the moment it becomes visible, and keep the caret at
/// the end whenever the text changes.
/// </summary>
internal static class PinInputBehavior
{
    public static void Attach(TextBox box)
    {
        box.IsVisibleChanged += (_, e) =>
        {
            // Deferred to Input priority, so focus is set after the visibility change has been
            // processed rather than inside it.
            if (e.NewValue is true)
                box.Dispatcher.BeginInvoke(new Func<IInputElement>(() =>
                    System.Windows.Input.Keyboard.Focus(box)), DispatcherPriority.Input);
        };
        // Runs on every change, including text set from the view model.
        box.TextChanged += (_, _) => box.CaretIndex = box.Text.Length;
    }
}
