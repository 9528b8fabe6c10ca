/*
 * Builds the costs and indicators sections of the start view in code instead of markup. Every
 * binding has no explicit source, so each one resolves against the inherited data context. The
 * costs list uses its items as that context, and the rest uses the view's context. The costs block
 * pairs an empty-state message with a list of FilaBarra rows, and each row is built by
 * CrearFilaBarra.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{
    /// <summary>
    /// Binds the column count to ColumnasTarjetas, which is read from the list's inherited context
    /// rather than from any item.
    /// </summary>
    private static Panel CrearPanelColumnas()
    {
        var panel = new UniformGrid();
        panel.Bind(UniformGrid.ColumnsProperty, new Binding("ColumnasTarjetas"));
        return panel;
    }

    private Control CrearBloqueCostos()
    {
        var bloque = new StackPanel { Spacing = 9 };

        var vacio = new TextBlock();
        vacio.Classes.Add("label");
        vacio.Text = "No hay costos en el período.";
        // This label is shown only while SinCostos is true; the list below stays in place and
        // renders nothing when empty.
        vacio.Bind(Visual.IsVisibleProperty, new Binding("SinCostos"));
        bloque.Children.Add(vacio);

        var lista = new ItemsControl();
        lista.Bind(ItemsControl.ItemsSourceProperty, new Binding("CostosPorObra"));
        // The template ignores the item argument because every row binding reads the FilaBarra
        // through the container's data context.
        lista.ItemTemplate = new FuncDataTemplate<FilaBarra>((_, _) => CrearFilaBarra());
        bloque.Children.Add(lista);

        return bloque;
    }

    private Control CrearFilaBarra()
    {
        var fila = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(0, 0, 0, 9)
        };

        // The Auto, star, Auto layout lets the name column absorb the remaining width, so long
        // names are trimmed instead of pushing the value out.
        var cabecera = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };

        var icono = new PathIcon();
        // If the resource is missing or is not a Geometry, the icon stays blank but still occupies
        // its 12 by 12 space.
        if (this.TryFindResource("IconEdificio", out var recurso) && recurso is Geometry geometria)
            icono.Data = geometria;
        icono.Width = 12;
        icono.Height = 12;
        icono.Margin = new Thickness(0, 0, 6, 0);
        icono.Opacity = 0.7;
        cabecera.Children.Add(icono);

        var nombre = new TextBlock();
        Grid.SetColumn(nombre, 1);
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        nombre.FontSize = 12.5;
        nombre.FontWeight = FontWeight.SemiBold;
        nombre.TextTrimming = TextTrimming.CharacterEllipsis;
        cabecera.Children.Add(nombre);

        var valor = new TextBlock();
        Grid.SetColumn(valor, 2);
        valor.Bind(TextBlock.TextProperty, new Binding("ValorTexto"));
        valor.FontSize = 12.5;
        valor.FontWeight = FontWeight.Bold;
        // Toggles the "alerta" style class on the value text, matching the bar, whenever Alerta is
        // true.
        valor.BindClass("alerta", new Binding("Alerta"), null);
        cabecera.Children.Add(valor);

        fila.Children.Add(cabecera);

        var barra = new ProgressBar();
        barra.Bind(RangeBase.ValueProperty, new Binding("Porcentaje"));
        // With the default minimum of 0, a Porcentaje of 45 fills 45 percent of the bar.
        barra.Maximum = 100;
        barra.BindClass("alerta", new Binding("Alerta"), null);
        fila.Children.Add(barra);

        var detalle = new TextBlock();
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Classes.Add("label");
        detalle.FontSize = 10.5;
        detalle.TextTrimming = TextTrimming.CharacterEllipsis;
        fila.Children.Add(detalle);

        return fila;
    }

    private Control CrearBloqueIndicadores()
    {
        var bloque = new StackPanel { Spacing = 4 };

        var lista = new ItemsControl();
        lista.Bind(ItemsControl.ItemsSourceProperty, new Binding("Indicadores"));
        // Items are laid out in a UniformGrid whose columns follow ColumnasTarjetas.
        lista.ItemsPanel = new FuncTemplate<Panel?>(() => CrearPanelColumnas());
        bloque.Children.Add(lista);

        var nota = new TextBlock();
        nota.Classes.Add("label");
        nota.FontSize = 11;
        nota.Bind(TextBlock.TextProperty, new Binding("NotaIndicadores"));
        nota.TextWrapping = TextWrapping.Wrap;
        bloque.Children.Add(nota);

        return bloque;
    }
}
