/*
 * Code-behind for a sales view that passes product-search typing and line entry to VentasViewModel
 * and handles net-value entry for cart rows. For each cart row being loaded, it builds a net
 * TextBox and sizes and places it over the row's net cell, using the width of the product column.
 * It repeats this whenever the row or the box resizes. Enter parses the typed value and sends it
 * to AplicarNeto, and losing focus asks the cart item to format its net.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using PrivoRix.Models;
using System;
using System.Globalization;
using System.Linq;

namespace PrivoRix.Views
{
    public partial class VentasView : UserControl
    {
        public VentasView()
        {
            InitializeComponent();// Buscador inteligente
            TxtBuscadorProductos.TextChanged += OnBuscadorTextChanged;

            // Formateo de Neto
            DataGridCarro.LoadingRow += (s, e) =>
            {
                // Only rows bound to a CarroRow get a box. The box starts visible only when the
                // item's CrgVisible is set, and PosicionarNeto does nothing while it is hidden.
                if (e.Row.DataContext is CarroRow fila)
                {
                    var texto = new TextBox
                    {
                        Classes = { "neto-linea" },
                        Watermark = "Neto",
                        IsVisible = fila.Item.CrgVisible
                    };

                    texto.AddHandler(TextBox.GotFocusEvent, (send, args) =>
                    {
                        // Moves the caret to the end on focus so typing appends to the current
                        // value.
                        if (args.Source is TextBox tb)
                            tb.CaretIndex = tb.Text?.Length ?? 0;
                    });

                    texto.AddHandler(TextBox.LostFocusEvent, (send, args) =>
                    {
                        if (args.Source is TextBox tb && tb.DataContext is ItemCarro item && tb.Classes.Contains("neto-linea"))
                            item.FormatearNeto();
                    });

                    texto.AddHandler(TextBox.KeyDownEvent, (send, args) =>
                    {
                        if (args.Key != Avalonia.Input.Key.Enter) return;

                        // Commas become dots before the invariant-culture parse, so "12,50"
                        // becomes 12.50. Unparsable text still marks Enter handled, so it goes no
                        // further.
                        if (!decimal.TryParse(
                                texto.Text?.Replace(",", "."),
                                System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out var valor))
                        {
                            args.Handled = true;
                            return;
                        }
                        if (DataContext is VentasViewModel vm)
                            vm.AplicarNeto(fila.Item, valor);
                        args.Handled = true;
                    });

                    // Repositions on both row and box size changes because cell coordinates are
                    // only valid after layout. The direct call covers rows that are already laid
                    // out.
                    e.Row.SizeChanged += (_, _) => PosicionarNeto(e.Row, texto);
                    PosicionarNeto(e.Row, texto);

                    texto.SizeChanged += (_, _) => PosicionarNeto(e.Row, texto);
                }
            };
        }

        private static void PosicionarNeto(Avalonia.Controls.DataGridRow fila, TextBox tb)
        {
            // Works as a chain of early returns: a missing grid, tagged column, rendered cell,
            // positive coordinate or width leaves the box unchanged. Any exception is swallowed.
            if (tb.IsVisible == false) return;

            try
            {
                // 1. ¿El DataGrid todavía tiene todas sus columnas vivas?
                if (fila.OwningGrid == null) return;
                // Fewer than 13 columns is treated as a grid whose columns are not all present
                // yet.
                if (fila.OwningGrid.Columns.Count < 13) return;
                var colNeto = fila.OwningGrid.Columns.FirstOrDefault(c => c.Tag as string == "Neto");

                var colProducto = fila.OwningGrid.Columns.FirstOrDefault(c => c.Tag as string == "Producto");

                if (colNeto == null || colProducto == null) return;

                // 2. La fila renderizó sus celdas?
                var celdas = fila.GetVisualDescendants().OfType<DataGridCell>().ToList();
                var celdaNeto = celdas.FirstOrDefault(c => ReferenceEquals(c.Column, colNeto));
                var celdaProducto = celdas.FirstOrDefault(c => ReferenceEquals(c.Column, colProducto));

                if (celdaNeto == null || celdaProducto == null) return;

                // 3. ¿Las coordenadas ya son válidas?
                var posNeto = celdaNeto.TranslatePoint(new Avalonia.Point(0, 0), tb.GetVisualParent() ?? fila);
                // Both X and Y must be above zero, so a cell exactly at the origin counts as not
                // laid out.
                if (posNeto is not { X: > 0, Y: > 0 } punto) return;

                // Prefers the product cell's rendered width and falls back to the column's
                // ActualWidth before the cell is measured.
                double anchoCol = celdaProducto.Bounds.Width > 0 ? celdaProducto.Bounds.Width : colProducto.ActualWidth;
                if (anchoCol <= 0) return;

                // 4. Aplicar Margin y el tamaño
                tb.Margin = new Avalonia.Thickness(punto.X, punto.Y, 0, 0);
                tb.Width = anchoCol;
                // Height follows the row, or is 22 while the row has no height yet.
                tb.Height = fila.Bounds.Height > 0 ? fila.Bounds.Height : 22;
            }
            catch { }
        }



        private void OnBuscadorTextChanged(object? sender, TextChangedEventArgs e)
        {
            // Sends the current text, or an empty string when it is null, to the view model's
            // debounced search.
            if (DataContext is VentasViewModel vm)
                vm.BusquedaDebounced(TxtBuscadorProductos.Text ?? string.Empty);
        }
        /// <summary>
        /// Declared async void because it is an event handler. It runs ProcesarEntradaLinea for
        /// every key event routed here, with no key filter.
        /// </summary>
        public async void AlEntradaLinea(object? sender, KeyEventArgs e)
        {
            if (DataContext is VentasViewModel vm)
                await vm.ProcesarEntradaLinea();
        }
        private void AlKeyNeto(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (sender is not TextBox tb) return;
            if (tb.DataContext is not ItemCarro item) return;

            // When the pending sales-note box has focus, its text is stored as
            // IdNotaVentaPendiente. The box is then refilled from IdNotaVentaTexto.
            if (TxtNotaVentaPendiente.IsFocused)
            {
                if (DataContext is VentasViewModel vm)
                    vm.IdNotaVentaPendiente = TxtNotaVentaPendiente.Text ?? "";
                TxtNotaVentaPendiente.Text = TxtNotaVentaPendiente.Text ?? "";
                TxtNotaVentaPendiente.Text = ((VentasViewModel)DataContext).IdNotaVentaTexto;
            }

            // Parses the same way as the per-row boxes. Enter is marked handled whether or not the
            // value parses.
            if (!decimal.TryParse(
                    tb.Text?.Replace(",", "."),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var valor))
            { e.Handled = true; return; }

            if (DataContext is VentasViewModel vm2)
                vm2.AplicarNeto(item, valor);
            e.Handled = true;
        }
    }
}
