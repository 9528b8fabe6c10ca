/*
 * Keeps the view model's card column count in step with the card area's width, and caps the
 * subcategory list at half the view's height, with a floor of 160.
 */
using System;
using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CatalogoProductosView : UserControl
{
    private const double AnchoMinTarjeta = 680;
    private const double Separacion = 12;

    public CatalogoProductosView()
    {
        InitializeComponent();

        ZonaTarjetas.SizeChanged += (_, e) => AjustarColumnas(e.NewSize.Width);
        // Recomputes here because the size handler does nothing while no view model is set.
        DataContextChanged += (_, _) => AjustarColumnas(ZonaTarjetas.Bounds.Width);
        SizeChanged += (_, e) => ListaSubcats.MaxHeight = Math.Max(160, e.NewSize.Height * 0.5);
    }

    private void AjustarColumnas(double ancho)
    {
        if (DataContext is not CatalogoProductosViewModel vm || ancho <= 0) return;
        // Counts how many 680-wide cards fit with 12 between them, for example 1400 gives
        // 1412/692, so 2 columns; any narrower width still gives 1.
        vm.Columnas = Math.Max(1, (int)Math.Floor((ancho + Separacion) / (AnchoMinTarjeta + Separacion)));
    }
}
