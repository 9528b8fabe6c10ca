/*
 * Builds the small state displays of this view in code: a header strip with a label and a colored
 * badge, and badges for the rows of two grids. Each piece takes its text, visibility and style
 * classes from bindings by property name, so they resolve against the data context the control
 * inherits where it is placed. Color comes only from style classes: every badge carries "pill",
 * and boolean properties switch one color class on or off for styles to select.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class CilindrosView : UserControl
    {
        // Bandeau : libellé + pastille d'état colorée
        private static Control BuildEncabezadoEstado()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The whole strip, label and badge together, hides while MostrarEstado is false.
            panel.Bind(Visual.IsVisibleProperty, new Binding("MostrarEstado"));

            var etiqueta = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold
            };
            etiqueta.Bind(TextBlock.TextProperty, new Binding("EtiquetaEstado"));
            panel.Children.Add(etiqueta);

            var pill = new Border();
            pill.Classes.Add("pill");
            // BindClass adds the class while the bound value is true and removes it when false; if
            // two flags are true at once, both classes apply and style precedence picks the color.
            pill.BindClass("ambar", new Binding("EsAmbar"), null);
            pill.BindClass("azul", new Binding("EsAzul"), null);
            pill.BindClass("violeta", new Binding("EsVioleta"), null);
            pill.BindClass("verde", new Binding("EsVerde"), null);
            pill.BindClass("rojo", new Binding("EsRojo"), null);
            // Only the header badge has a "gris" class.
            pill.BindClass("gris", new Binding("EsGris"), null);

            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
            pill.Child = texto;
            panel.Children.Add(pill);

            return panel;
        }

        // Pastille d'état d'une ligne de la grille
        private static Control BuildPillEstado()
        {
            var pill = new Border();
            pill.Classes.Add("pill");
            // The extra "est" class lets styles tell row badges apart from the header badge.
            pill.Classes.Add("est");
            pill.BindClass("verde", new Binding("EsVerde"), null);
            pill.BindClass("azul", new Binding("EsAzul"), null);
            pill.BindClass("ambar", new Binding("EsAmbar"), null);
            pill.BindClass("violeta", new Binding("EsVioleta"), null);
            // With every flag false, a row badge keeps only its "pill" and "est" styling.
            pill.BindClass("rojo", new Binding("EsRojo"), null);

            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("Estado"));
            pill.Child = texto;

            return pill;
        }

        // Pastille d'état d'une seconde grille
        private static Control BuildPillEstadoSalida()
        {
            // Uses the same classes and bindings as BuildPillEstado, and each call returns a new
            // Border, since an Avalonia control can have only one parent.
            var pill = new Border();
            pill.Classes.Add("pill");
            pill.Classes.Add("est");
            pill.BindClass("verde", new Binding("EsVerde"), null);
            pill.BindClass("azul", new Binding("EsAzul"), null);
            pill.BindClass("ambar", new Binding("EsAmbar"), null);
            pill.BindClass("violeta", new Binding("EsVioleta"), null);
            pill.BindClass("rojo", new Binding("EsRojo"), null);

            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("Estado"));
            pill.Child = texto;

            return pill;
        }
    }
}
