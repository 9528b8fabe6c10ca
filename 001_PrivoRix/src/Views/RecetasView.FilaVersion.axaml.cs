/*
 * Builds in code the two row templates of the recipe version list, each rooted in a Border with a
 * bottom rule. Build_14 makes a card with the version name, its metadata, a summary and a button
 * to go back to that version. Build_15 makes a four-column row with version, date, user and
 * status. Every text comes from a binding by property name against the row's data context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

/// <summary>
/// Recetas de una máquina ("macros") con su control de cambios
/// estilo SAP: cada guardado crea una versión nueva, con quién y
/// cuándo, y se puede volver a una versión anterior conservando
/// el rastro de que se le cambió la receta.
/// </summary>
public partial class RecetasView : UserControl
{
    // ─── Fila de una versión ───
    private partial class XamlClosure_214
    {
        public static object Build_14(IServiceProvider serviceProvider)
        {
            var borde = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 6, 0, 6)
            };
            // The brush comes from the "BotonBorde" resource as an observable, so the rule follows
            // that resource if it changes or resolves later.
            borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("BotonBorde"));

            // "*,Auto" gives the text stack all width the button leaves, and the button only what
            // its content needs.
            var rejilla = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            borde.Child = rejilla;

            var datos = new StackPanel { Spacing = 2 };
            rejilla.Children.Add(datos);

            var nombre = new TextBlock { FontWeight = FontWeight.Bold };
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            datos.Children.Add(nombre);

            var meta = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap
            };
            meta.Bind(TextBlock.TextProperty, new Binding("MetaVersion"));
            // The "label" class lets style selectors target the metadata line apart from the name
            // and summary.
            meta.Classes.Add("label");
            datos.Children.Add(meta);

            var resumen = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            resumen.Bind(TextBlock.TextProperty, new Binding("ResumenVersion"));
            datos.Children.Add(resumen);

            var volver = new Button
            {
                VerticalAlignment = VerticalAlignment.Top,
                Padding = new Thickness(8, 3, 8, 3),
                Content = new TextBlock
                {
                    Text = "Volver a esta versión",
                    FontSize = 11.5
                }
            };
            Grid.SetColumn(volver, 1);
            volver.Classes.Add("volver-version");
            // A binding with no path puts the row's own item in Tag, so code reacting to the
            // button can tell which version was chosen from the sender.
            volver.Bind(Control.TagProperty, new Binding());
            // The button is hidden on rows whose item has PuedeVolverVersion false.
            volver.Bind(Visual.IsVisibleProperty, new Binding("PuedeVolverVersion"));
            // Going back does not rewrite history; it saves the old content as a new version, as
            // the tip tells the user.
            ToolTip.SetTip(volver, "La receta queda como estaba en esta versión (y eso es una versión nueva)");
            rejilla.Children.Add(volver);

            return borde;
        }

        // Fila del grid de versiones: versión, fecha, quién, éste
        public static object Build_15(IServiceProvider serviceProvider)
        {
            var borde = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 6, 0, 6)
            };
            borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("BotonBorde"));

            var rejilla = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,120,170,100")
            };
            borde.Child = rejilla;

            var version = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            version.Bind(TextBlock.TextProperty, new Binding("VersionTag"));
            // Weight and margin come from the item, so rows can differ, for example a bolder or
            // indented version tag, without separate templates.
            version.Bind(TextBlock.FontWeightProperty, new Binding("PesoFuente"));
            version.Bind(Layoutable.MarginProperty, new Binding("Sangria"));
            rejilla.Children.Add(version);

            var fecha = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(fecha, 1);
            fecha.Bind(TextBlock.TextProperty, new Binding("Fecha"));
            rejilla.Children.Add(fecha);

            var usuario = new TextBlock
            {
                FontSize = 11.5,
                Margin = new Thickness(14, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(usuario, 2);
            usuario.Bind(TextBlock.TextProperty, new Binding("Usuario"));
            // The user's text color is set per row by ColorUsuario.
            usuario.Bind(TextBlock.ForegroundProperty, new Binding("ColorUsuario"));
            rejilla.Children.Add(usuario);

            var estado = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetColumn(estado, 3);
            estado.Bind(TextBlock.TextProperty, new Binding("Estado"));
            rejilla.Children.Add(estado);

            return borde;
        }
    }
}
