/*
 * Builds, for each data item it is applied to, a clickable card: a Border with a coloured left
 * stripe holding a vertical stack of name, title, optional status and warning lines, then a footer
 * row with product text and up to three small action buttons. Every shown value comes from
 * bindings against the item acting as DataContext, so the card keeps no state of its own. The item
 * itself is also bound into Tag on the card and on each button, so a click can be traced back to
 * its item through the sender.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ProgramaTrabajoView : UserControl
{
    private partial class XamlClosure_206
    {
        /// <summary>
        /// s is the service provider used to resolve the static icon resources further down; the
        /// returned Border is the whole card tree.
        /// </summary>
        public static object Build_7(IServiceProvider s)
        {
            var root = new Border();
            root.Classes.Add("pg-card");
            // A Binding with no path binds to the DataContext itself, so Tag holds the whole item
            // rather than one of its properties.
            root.Bind(Control.TagProperty, new Binding());
            root.Cursor = new Cursor(StandardCursorType.Hand);
            root.Bind(Border.BackgroundProperty, new Binding("Background"));
            root.Bind(Border.BorderBrushProperty, new Binding("BorderBrush"));
            // Only the left edge has thickness, so BorderBrush shows as a 3-pixel stripe; the name
            // text reuses the same BorderBrush binding, so stripe and name always share one
            // colour.
            root.BorderThickness = new Thickness(3, 0, 0, 0);
            root.CornerRadius = new CornerRadius(6, 6, 6, 6);
            root.Padding = new Thickness(7, 5, 7, 5);
            root.Margin = new Thickness(0, 0, 0, 4);
            root.Bind(Visual.OpacityProperty, new Binding("Opacity"));
            ToolTip.SetTip(root, "Ver y editar (personal del día, estado de avance)");

            var contenido = new StackPanel
            {
                Spacing = 1
            };
            root.Child = contenido;

            var nombre = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nombre.Bind(TextBlock.TextProperty, new Binding("NombreCorto"));
            nombre.Bind(TextBlock.ForegroundProperty, new Binding("BorderBrush"));
            contenido.Children.Add(nombre);

            var titulo = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("SobreTitulo"));
            contenido.Children.Add(titulo);

            var estado = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.7
            };
            estado.Bind(TextBlock.TextProperty, new Binding("EstadoResumen"));
            // The status line is shown only while TieneEstado is true, independent of whether
            // EstadoResumen has text.
            estado.Bind(Visual.IsVisibleProperty, new Binding("TieneEstado"));
            contenido.Children.Add(estado);

            var personalCambiado = new TextBlock
            {
                Text = "Personal del día cambiado",
                FontSize = 10.5,
                FontWeight = FontWeight.SemiBold
            };
            // DynamicResourceExtension keeps following the TextoAdvertencia resource if it is
            // replaced later, unlike the icon lookups below, which resolve once.
            personalCambiado.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextoAdvertencia"));
            personalCambiado.Bind(Visual.IsVisibleProperty, new Binding("Personalizado"));
            contenido.Children.Add(personalCambiado);

            // The star column takes whatever width the auto column leaves, and the auto column
            // sizes to the visible buttons; so a long product name is cut with an ellipsis instead
            // of pushing the buttons off the card.
            var pie = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                },
                Margin = new Thickness(0, 3, 0, 0)
            };
            contenido.Children.Add(pie);

            var producto = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            producto.Bind(TextBlock.TextProperty, new Binding("TextoProducto"));
            producto.Bind(TextBlock.ForegroundProperty, new Binding("ColorProducto"));
            pie.Children.Add(producto);

            var acciones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3
            };
            // Puts the buttons in the auto column; the product text stays in column 0 by default.
            Grid.SetColumn(acciones, 1);
            pie.Children.Add(acciones);

            var marcar = new Button();
            marcar.Classes.Add("mini");
            marcar.Classes.Add("verde");
            marcar.Classes.Add("pg-marcar");
            // The button carries the same item in Tag as the card, so a handler can tell which
            // item was clicked; apart from the icon, the pg-* class is the only thing telling the
            // three buttons apart.
            marcar.Bind(Control.TagProperty, new Binding());
            marcar.Bind(Visual.IsVisibleProperty, new Binding("PuedeMarcarHecha"));
            ToolTip.SetTip(marcar, "Marcar hecha");
            marcar.Content = new PathIcon
            {
                Data = new StaticResourceExtension("IconOk").ProvideValue(s) as Geometry,
                Width = 11,
                Height = 11
            };
            acciones.Children.Add(marcar);

            var desmarcar = new Button();
            desmarcar.Classes.Add("mini");
            desmarcar.Classes.Add("pg-desmarcar");
            desmarcar.Bind(Control.TagProperty, new Binding());
            // Marking and unmarking use separate flags, so both, one or neither button can show
            // for a given item.
            desmarcar.Bind(Visual.IsVisibleProperty, new Binding("PuedeDesmarcarHecha"));
            ToolTip.SetTip(desmarcar, "Volver a pendiente");
            desmarcar.Content = new PathIcon
            {
                Data = new StaticResourceExtension("IconHistorial").ProvideValue(s) as Geometry,
                Width = 11,
                Height = 11
            };
            acciones.Children.Add(desmarcar);

            var quitar = new Button();
            quitar.Classes.Add("mini");
            quitar.Classes.Add("pg-quitar");
            quitar.Bind(Control.TagProperty, new Binding());
            quitar.Bind(Visual.IsVisibleProperty, new Binding("PuedeQuitar"));
            ToolTip.SetTip(quitar, "Quitar del programa");
            quitar.Content = new PathIcon
            {
                Data = new StaticResourceExtension("IconBasurero").ProvideValue(s) as Geometry,
                Width = 11,
                Height = 11
            };
            acciones.Children.Add(quitar);

            return root;
        }
    }
}
