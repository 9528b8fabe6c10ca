/*
 * Keeps the report content at least 1180 wide as its scroller resizes, and closes the view model's
 * open detail modal on Escape.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteFactibilidadView : UserControl
{
    private const double AnchoMinimo = 1180;

    public ReporteFactibilidadView() => InitializeComponent();

    private void DesplazadorTamanoCambiado(object? s, SizeChangedEventArgs ev)
    {
        // A 900-wide scroller leaves the content at 1180, so it scrolls sideways; at 1400 the
        // content grows to 1400.
        Contenido.Width = Math.Max(AnchoMinimo, ev.NewSize.Width);
    }

    private void VentanaTecla(object? s, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && base.DataContext is ReporteFactibilidadViewModel cs && cs.ModalDetalleAbierto)
        {
            cs.CerrarDetalleCommand.Execute(null);
            // Marks the Escape key consumed so later handlers don't act on it.
            e.Handled = true;
        }
    }
}
