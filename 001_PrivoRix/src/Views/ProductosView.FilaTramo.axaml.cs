/*
 * Builds one row of a price-tier table in code: a bottom-bordered grid whose six fixed columns
 * hold quantity, price, price with tax, margin, profit and a remove button. Every binding resolves
 * against the row's DataContext, so the row shows whatever tier object it receives. Margin and
 * profit each use two stacked cells whose visibility depends on Actual.BajoCosto. The remove
 * button goes up to the enclosing UserControl for its command and passes the row's own data as the
 * parameter.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DiagnosticsProcess = System.Diagnostics.Process;
using PrivoRix.Services;
using UglyToad.PdfPig;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ProductosView : UserControl
    {
        // ── Fila de tramo de precios ──────────────────────────────────────────
        private Control CrearFilaTramo()
        {
            var fila = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // Binding to the resource observable keeps the border brush in step if the resource
            // changes later, unlike a one-time lookup.
            fila.Bind(Border.BorderBrushProperty, fila.GetResourceObservable("LineaSuave"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("90,120,120,120,90,36")
            };
            fila.Child = grid;

            var cantidad = new TextBox
            {
                PlaceholderText = "Ej.: 6",
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(4, 3, 4, 3)
            };
            Grid.SetColumn(cantidad, 0);
            // TextBox.Text binds two-way by default, so edits write back; quantity binds on the
            // row object itself, while every other cell goes through Actual.
            cantidad.Bind(TextBox.TextProperty, new Binding("CantidadTexto"));
            grid.Children.Add(cantidad);

            var precio = new TextBox
            {
                PlaceholderText = "$",
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(4, 3, 4, 3)
            };
            Grid.SetColumn(precio, 1);
            precio.Bind(TextBox.TextProperty, new Binding("Actual.PrecioTexto"));
            grid.Children.Add(precio);

            // Adds a right-aligned, centred read-only cell bound to the given path and returns it,
            // so callers can add more bindings.
            TextBlock Celda(int columna, string ruta)
            {
                var texto = new TextBlock
                {
                    Margin = new Thickness(8, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(texto, columna);
                texto.Bind(TextBlock.TextProperty, new Binding(ruta));
                grid.Children.Add(texto);
                return texto;
            }

            Celda(2, "Actual.PrecioConIva");

            // This cell and the next share column 3 and the same text. Their visibility bindings
            // are exact negations, so only one shows: BajoCosto false gives TextoExito, and true
            // gives semibold TextoPeligro.
            var margen = Celda(3, "Actual.MargenTexto");
            margen.Bind(Visual.IsVisibleProperty, new Binding("!Actual.BajoCosto"));
            margen.Bind(TextBlock.ForegroundProperty, margen.GetResourceObservable("TextoExito"));

            var margenBajoCosto = Celda(3, "Actual.MargenTexto");
            margenBajoCosto.Bind(Visual.IsVisibleProperty, new Binding("Actual.BajoCosto"));
            margenBajoCosto.FontWeight = FontWeight.SemiBold;
            margenBajoCosto.Bind(TextBlock.ForegroundProperty, margenBajoCosto.GetResourceObservable("TextoPeligro"));

            // Without a foreground binding, the normal profit cell keeps the inherited text
            // colour.
            var ganancia = Celda(4, "Actual.GananciaTexto");
            ganancia.Bind(Visual.IsVisibleProperty, new Binding("!Actual.BajoCosto"));

            var gananciaBajoCosto = Celda(4, "Actual.GananciaTexto");
            gananciaBajoCosto.Bind(Visual.IsVisibleProperty, new Binding("Actual.BajoCosto"));
            gananciaBajoCosto.FontWeight = FontWeight.SemiBold;
            gananciaBajoCosto.Bind(TextBlock.ForegroundProperty, gananciaBajoCosto.GetResourceObservable("TextoPeligro"));

            var quitar = new Button
            {
                Width = 24,
                Height = 24
            };
            Grid.SetColumn(quitar, 5);
            quitar.Classes.Add("close-btn");
            ToolTip.SetTip(quitar, "Quitar este tramo (en todas las listas)");
            // The row's DataContext is the tier, so the command is read from the nearest ancestor
            // UserControl's DataContext instead.
            quitar.Bind(Button.CommandProperty, new Binding("DataContext.QuitarTramoCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A path-less binding passes the row's whole DataContext, which tells the command
            // which tier to remove.
            quitar.Bind(Button.CommandParameterProperty, new Binding());

            var icono = new PathIcon
            {
                Data = this.FindResource("IconQuitar") as Geometry,
                Width = 10,
                Height = 10
            };
            icono.Bind(PathIcon.ForegroundProperty, icono.GetResourceObservable("TextoPeligro"));
            quitar.Content = icono;
            grid.Children.Add(quitar);

            return fila;
        }
    }
}
