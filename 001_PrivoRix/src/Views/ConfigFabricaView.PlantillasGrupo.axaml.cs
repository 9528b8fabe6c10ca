/*
 * Builds, in code, the templates the factory configuration view uses to draw its lists: a bordered
 * row per group, a wrapping panel, round colour swatch buttons and round icon choice buttons. Each
 * template binds its controls to the item it renders, and each button stores that item, or for
 * icon choices its Color value, in Tag, so a click can read what was picked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ConfigFabricaView : UserControl
{
    private FuncDataTemplate<ConfigFabricaGrupoVm> CrearPlantillaGrupo()
    {
        return new FuncDataTemplate<ConfigFabricaGrupoVm>((grupo, _) =>
        {
            var borde = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 7, 0, 7)
            };
            // Bound to the resource observable rather than read once, so the border brush follows
            // a theme change while the row exists.
            borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("BotonBorde"));

            // Column 0 takes the leftover width for the name, while the three Auto columns size to
            // the hourly cost, cost text and edit button.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto")
            };
            borde.Child = grid;

            var nombre = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            grid.Children.Add(nombre);

            var costoHora = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(costoHora, 1);
            // StringFormat adds a suffix: a CostoHora of 35 shows as "35 / hora".
            costoHora.Bind(TextBlock.TextProperty, new Binding("CostoHora") { StringFormat = "{0} / hora" });
            grid.Children.Add(costoHora);

            var costo = new TextBlock
            {
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(costo, 2);
            costo.Bind(TextBlock.TextProperty, new Binding("CostoTexto"));
            // Text and foreground both come from the group item, so the item decides how its cost
            // is coloured.
            costo.Bind(TextBlock.ForegroundProperty, new Binding("CostoColor"));
            grid.Children.Add(costo);

            var editar = new Button
            {
                Padding = new Thickness(7, 3, 7, 3)
            };
            Grid.SetColumn(editar, 3);
            editar.Classes.Add("icono");
            editar.Classes.Add("plano");
            editar.Classes.Add("op-editar");
            // A binding with no path yields the data context itself, so Tag holds the whole group
            // item.
            editar.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(editar, "Editar");
            // FindResource is a one-time lookup on this view, so unlike the border brush this
            // geometry does not follow later resource changes.
            editar.Content = new PathIcon
            {
                Data = this.FindResource("IconEditar") as Geometry,
                Width = 13,
                Height = 13
            };
            grid.Children.Add(editar);

            return borde;
        });
    }

    private static FuncTemplate<Panel?> CrearPanelEnvolvente()
    {
        // The factory builds a new WrapPanel each time it is applied, so each list gets its own
        // panel.
        return new FuncTemplate<Panel?>(() => new WrapPanel());
    }

    private FuncDataTemplate<object> CrearPlantillaColor()
    {
        return new FuncDataTemplate<object>((color, _) =>
        {
            var boton = new Button
            {
                Padding = new Thickness(3),
                Margin = new Thickness(0, 0, 6, 0)
            };
            boton.Classes.Add("plano");
            boton.Classes.Add("color");
            boton.Bind(Control.TagProperty, new Binding());
            boton.Click += Color_Click;

            // A corner radius of 11 is half the 22 size, which makes the swatch a circle.
            var muestra = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11)
            };
            // The item itself becomes the background, so each item has to be usable as a brush.
            muestra.Bind(Border.BackgroundProperty, new Binding());
            boton.Content = muestra;

            return boton;
        });
    }

    private FuncDataTemplate<ColorOpcion> CrearPlantillaIcono()
    {
        return new FuncDataTemplate<ColorOpcion>((opcion, _) =>
        {
            // A radius of 19 on a 38 by 38 button makes it round.
            var boton = new Button
            {
                Width = 38,
                Height = 38,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 5, 5),
                CornerRadius = new CornerRadius(19)
            };
            boton.Classes.Add("plano");
            boton.Classes.Add("icono-op");
            // BindClass adds each class while its flag is true and removes it when false, so
            // styles can mark chosen and suggested options.
            boton.BindClass("elegido", new Binding("Elegido"), null);
            boton.BindClass("sugerido", new Binding("Sugerido"), null);
            // Tag holds the option's Color rather than the option.
            boton.Bind(Control.TagProperty, new Binding("Color"));
            boton.Bind(ToolTip.TipProperty, new Binding("Nombre"));
            boton.Click += Icono_Click;

            var icono = new PathIcon
            {
                Width = 17,
                Height = 17
            };
            icono.Bind(PathIcon.DataProperty, new Binding("Recurso"));
            boton.Content = icono;

            return boton;
        });
    }
}
