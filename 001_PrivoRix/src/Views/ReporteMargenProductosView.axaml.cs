using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System;
using System.Linq;

namespace PrivoRix.Views;

public partial class ReporteMargenProductosView : UserControl
{
    // Ancho mínimo del bloque de ventas: con ventanas angostas el
    // scroll horizontal sigue funcionando (habitualmente no se activa).
    private const double AnchoMinimoVentas = 900;

    public ReporteMargenProductosView()
    {
        InitializeComponent();
        // El área de ventas debe ocupar todo el ancho visible para que
        // el encabezado agrupado se reparta entre los meses en lugar de
        // agruparse a la izquierda.
        DesplazadorVentas.SizeChanged += (_, e) =>
            ContenidoVentas.Width = Math.Max(AnchoMinimoVentas, e.NewSize.Width);
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not ReporteMargenProductosViewModel vm) return;
            // Escape belongs to the inner dialog while it is open, and does nothing when no detail
            // is shown.
            if (vm.Dialogo.Abierto || !vm.ModalDetalleAbierto) return;
            vm.CerrarDetalleCommand.Execute(null);
            e.Handled = true;
        };
    }

    // ── Edición directa de costos ────────────────────────────────
    // Las casillas del costo pertenecen a la cuadrícula de ventas que solo
    // se desplaza de forma horizontal: sus eventos no suben al modo
    // "Precios" heredado, así que el mecanismo es propio del reporte.
    // Se engancha al árbol (no a columnas concretas): Adquisición y
    // Producción cambian de número o de rol entre vistas.
    private static TextBox? Casilla(object? fuente)
    {
        // Walks up from the event source, so focus or keys on inner parts of the TextBox still
        // find it. Only boxes with the "edita" class count; anything else gives null.
        return fuente is Visual v
            ? v.GetSelfAndVisualAncestors().OfType<TextBox>()
                .FirstOrDefault(t => t.Classes.Contains("edita"))
            : null;
    }

    private void AlEntrarCelda(object? sender, FocusChangedEventArgs e)
    {
        if (Casilla(e.Source) is null) return;
        if (DataContext is ReporteMargenProductosViewModel vm) vm.EditandoCelda = true;
    }

    private void AlSalirCelda(object? sender, FocusChangedEventArgs e)
    {
        if (Casilla(e.Source) is not { } c) return;
        if (DataContext is not ReporteMargenProductosViewModel vm) return;
        // The flag is cleared before saving, even when the save is skipped.
        vm.EditandoCelda = false;
        // Saving needs both the row bound to the box and the field name in its Tag; without
        // either, the value is not saved.
        if (c.DataContext is MargenFila f && c.Tag is string campo) vm.GuardarCampo(f, campo);
    }

    private void AlTeclaCelda(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (Casilla(e.Source) is not { } c) return;
        if (DataContext is not ReporteMargenProductosViewModel vm) return;
        if (c.DataContext is MargenFila f && c.Tag is string campo) vm.GuardarCampo(f, campo);
        // Marked handled only after an edit cell took Enter; other keys and boxes pass through.
        e.Handled = true;
    }
}
