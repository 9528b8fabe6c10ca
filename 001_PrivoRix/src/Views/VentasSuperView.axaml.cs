/*
 * Sizes cart grid columns from measured text and reformats a cart item's price after a cell edit.
 * AnchoPara measures each cart item's text through AnchoTexto and keeps the widest, never below a
 * minimum.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class VentasSuperView : UserControl
{
    // ── Anchos dinámicos por columna ──
    private Typeface _tipoNumero;
    private System.Globalization.CultureInfo _cultura = System.Globalization.CultureInfo.GetCultureInfo("es-AR");

    private void DataGridDetalleVenta_CellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
    {
        // Rows not bound to an ItemCarro are ignored.
        if (e.Row.DataContext is ItemCarro it)
            it.FormatearPrecio();
    }

    private double AnchoTexto(string f)
    {
        // Empty text is zero wide, without Holgura.
        if (f.Length == 0) return 0;
        var ly = new TextLayout(f, _tipoNumero, TamanoNumero, Brushes.Black, TextAlignment.Left, TextWrapping.NoWrap,
                                null, null, FlowDirection.LeftToRight, double.PositiveInfinity, double.PositiveInfinity,
                                double.NaN, 0, 0, null, null, null);
        return ly.WidthIncludingTrailingWhitespace + Holgura;
    }
    private double AnchoPara(Func<ItemCarro,string> texto, double minimo) =>
        Math.Max(minimo, _vm.Carro.Select(i => AnchoTexto(texto(i))).DefaultIfEmpty(0).Max());
    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 2.5 gives "2,5" in es-AR, and 3 gives "3".
    /// </summary>
    private string Cantidad(ItemCarro i) => i.Cantidad.ToString("0.###", _cultura);
}
