/*
 * Code-behind for the iframe view: the close button's Border gets a faint red background on hover
 * and clears it on exit, and pressing retry calls the view model's Recargar.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class IframeView : UserControl
{
    public IframeView()
    {
        InitializeComponent();
    }

    private void BtnCerrar_PointerEntered(object? sender, PointerEventArgs e)
    {
        // Alpha 30 of 255 keeps the red tint faint.
        if (sender is Border b)
            b.Background = new Avalonia.Media.SolidColorBrush(
                Avalonia.Media.Color.FromArgb(30, 239, 68, 68));
    }

    private void BtnCerrar_PointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Border b)
            b.Background = Avalonia.Media.Brushes.Transparent;
    }

    /// <summary>
    /// Does nothing when DataContext is not an IframeViewModel.
    /// </summary>
    private void BtnReintentar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        (DataContext as IframeViewModel)?.Recargar();
    }
}
