/*
 * Builds the visual tree for one invoice row as a vertical panel with two lines. The first line is
 * a docked header: a pack badge, an "IA" badge, an icon button and a product search box. The
 * second line shows the description as it appears on the invoice. All values come from bindings to
 * the row's data context. Brushes and the icon come from resources looked up from each element's
 * place in the tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Controls;
#nullable disable
namespace PrivoRix.Views;

public partial class PrototipoComprasView : UserControl
{
    private partial class XamlClosure_207
    {
        /// <summary>
        /// Each call creates a new, independent tree for one row and returns its root panel.
        /// </summary>
        public static object Build_16(IServiceProvider servicios)
        {
            var panel = new StackPanel
            {
                Spacing = 4.0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0.0, 6.0, 0.0, 6.0)
            };

            var fila = new DockPanel
            {
                Margin = new Thickness(4.0, 0.0, 4.0, 0.0)
            };
            // Only the header line hides when MostrarNombre is false; the invoice description line
            // below stays visible.
            fila.Bind(Visual.IsVisibleProperty, new Binding("MostrarNombre"));
            panel.Children.Add(fila);

            // Distintivo de pack
            var bordePack = new Border
            {
                CornerRadius = new CornerRadius(8.0),
                Padding = new Thickness(6.0, 1.0, 6.0, 1.0),
                Margin = new Thickness(4.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1.0)
            };
            // Right-docked children take the right edge in the order they are added. The pack
            // badge therefore sits rightmost, with the IA badge to its left and then the button.
            DockPanel.SetDock(bordePack, Dock.Right);
            // The badge shows only when TextoPack has text. For example, null or "" hides it,
            // while any non-empty label shows it.
            bordePack.Bind(Visual.IsVisibleProperty, new Binding("TextoPack") { Converter = StringConverters.IsNotNullOrEmpty });
            // A resource observable, unlike a one-time lookup, keeps the brush following the
            // resource if it changes, for example when the theme switches.
            bordePack.Bind(Border.BackgroundProperty, bordePack.GetResourceObservable("ImpVerdeFondo"));
            bordePack.Bind(Border.BorderBrushProperty, bordePack.GetResourceObservable("ImpVerdeTexto"));
            ToolTip.SetTip(bordePack, "Pack: cada uno trae estas unidades; el stock entra por unidad y el costo se divide");
            var textoPack = new TextBlock
            {
                FontSize = 10.0,
                FontWeight = FontWeight.Bold
            };
            textoPack.Bind(TextBlock.TextProperty, new Binding("TextoPack"));
            textoPack.Bind(TextBlock.ForegroundProperty, textoPack.GetResourceObservable("ImpVerdeTexto"));
            bordePack.Child = textoPack;
            fila.Children.Add(bordePack);

            // Distintivo de propuesta de la IA
            var bordeIa = new Border
            {
                CornerRadius = new CornerRadius(8.0),
                Padding = new Thickness(6.0, 1.0, 6.0, 1.0),
                Margin = new Thickness(4.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1.0)
            };
            DockPanel.SetDock(bordeIa, Dock.Right);
            // PropuestoPorIa must be a boolean for this visibility binding to apply directly,
            // since no converter is set.
            bordeIa.Bind(Visual.IsVisibleProperty, new Binding("PropuestoPorIa"));
            bordeIa.Bind(Border.BackgroundProperty, bordeIa.GetResourceObservable("SiiAmbarFondo"));
            bordeIa.Bind(Border.BorderBrushProperty, bordeIa.GetResourceObservable("SiiAmbarTexto"));
            ToolTip.SetTip(bordeIa, "Propuesto por la IA: confírmalo, o escribe aquí para elegir otro");
            var textoIa = new TextBlock
            {
                Text = "IA",
                FontSize = 10.0,
                FontWeight = FontWeight.Bold
            };
            textoIa.Bind(TextBlock.ForegroundProperty, textoIa.GetResourceObservable("SiiAmbarTexto"));
            bordeIa.Child = textoIa;
            fila.Children.Add(bordeIa);

            // Botón para crear un producto nuevo
            var botonQuitar = new Button
            {
                Padding = new Thickness(6.0, 3.0, 6.0, 3.0),
                Margin = new Thickness(4.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(botonQuitar, Dock.Right);
            botonQuitar.Classes.Add("icono");
            // The "!" prefix negates the bound boolean, so the button shows only while
            // EsNuevoProducto is false.
            botonQuitar.Bind(Visual.IsVisibleProperty, new Binding("!EsNuevoProducto"));
            // The row's own DataContext is the row item, so the command is read from the
            // DataContext of the nearest enclosing UserControl instead.
            botonQuitar.Bind(Button.CommandProperty, new Binding("DataContext.QuitarProductoCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // An empty binding path passes the row item itself as the parameter, which tells the
            // shared command which row to act on.
            botonQuitar.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(botonQuitar, "No es este producto: crear uno nuevo con lo que dice la factura");
            var icono = new PathIcon
            {
                Width = 10.0,
                Height = 10.0
            };
            icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconQuitar"));
            botonQuitar.Content = icono;
            fila.Children.Add(botonQuitar);

            // Buscador del producto
            var buscadorFila = new BuscadorFila
            {
                VerticalAlignment = VerticalAlignment.Center,
                Watermark = "Nombre en Gescom · escribe para buscar uno que ya tienes"
            };
            // TwoWay bindings let the search box write typed text, the open state, the highlighted
            // index and the chosen name back to the row item. The other bindings only feed it
            // data.
            buscadorFila.Bind(BuscadorFila.TextoProperty, new Binding("BusquedaNombre") { Mode = BindingMode.TwoWay });
            buscadorFila.Bind(BuscadorFila.AlSalirProperty, new Binding("BusquedaNombreAlSalir"));
            buscadorFila.Bind(BuscadorFila.SugerenciasProperty, new Binding("Sugerencias"));
            buscadorFila.Bind(BuscadorFila.AbiertoProperty, new Binding("SugerenciasAbiertas") { Mode = BindingMode.TwoWay });
            buscadorFila.Bind(BuscadorFila.IndiceProperty, new Binding("SugerenciaSeleccionada") { Mode = BindingMode.TwoWay });
            buscadorFila.Bind(BuscadorFila.ElegidoProperty, new Binding("NombreElegidoEnProveedor") { Mode = BindingMode.TwoWay });
            // The search box and the description line share the same tooltip text, so the full
            // original description can be read from either.
            buscadorFila.Bind(ToolTip.TipProperty, new Binding("ResumenDescripcionOriginal"));
            fila.Children.Add(buscadorFila);

            // Descripción original de la factura
            var textoFactura = new TextBlock
            {
                Margin = new Thickness(10.0, 0.0, 8.0, 0.0),
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textoFactura.Bind(TextBlock.ForegroundProperty, textoFactura.GetResourceObservable("TextoTenue"));
            textoFactura.Bind(ToolTip.TipProperty, new Binding("ResumenDescripcionOriginal"));
            // The fixed prefix Run comes before the bound Run, so the line reads the prefix
            // followed by the description. When the line is trimmed with an ellipsis, the end of
            // the description is cut first.
            textoFactura.Inlines.Add(new Run { Text = "En la factura: " });
            var run = new Run();
            run.Bind(Run.TextProperty, new Binding("ResumenDescripcionOriginal"));
            textoFactura.Inlines.Add(run);
            panel.Children.Add(textoFactura);

            // Only the outer panel is returned; the header and description lines are reached
            // through its children.
            return panel;
        }
    }
}
