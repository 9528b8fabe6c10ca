/*
 * Builds in code the controls for three panels of the start view: current works with progress
 * bars, indicator cards on a uniform grid, and open items. Each panel is a tree of StackPanels and
 * ItemsControls whose content comes from bindings by property name against the inherited
 * DataContext. Lists get one row per item through data templates, whose bindings then resolve
 * against that item. Empty-list messages are separate text blocks whose visibility follows boolean
 * flags, not the list count.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{
    // Lista de obras vigentes con su barra de avance
    private Control ConstruirPanelObras()
    {
        var panel = new StackPanel { Spacing = 9 };

        var vacio = new TextBlock();
        panel.Children.Add(vacio);
        vacio.Classes.Add("label");
        vacio.Text = "No hay obras vigentes.";
        // The list below stays in the panel either way; only this message is toggled by the flag.
        vacio.Bind(IsVisibleProperty, new Binding("SinObras"));

        var lista = new ItemsControl();
        panel.Children.Add(lista);
        lista.Bind(ItemsControl.ItemsSourceProperty, new Binding("Obras"));
        // The template ignores its arguments; each row's bindings read the FilaBarra the
        // ItemsControl sets as its DataContext.
        lista.ItemTemplate = new FuncDataTemplate<FilaBarra>((_, _) => ConstruirFilaBarra());

        return panel;
    }

    private Control ConstruirFilaBarra()
    {
        var fila = new StackPanel { Spacing = 3, Margin = new Thickness(0, 0, 0, 9) };

        // The star column takes the remaining width, so a long name is trimmed with an ellipsis
        // while the value keeps its full width on the right.
        var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        fila.Children.Add(cabecera);

        var icono = new PathIcon();
        cabecera.Children.Add(icono);
        // The `as` cast yields null if the resource is missing or is not a Geometry.
        icono.Data = this.FindResource("IconEdificio") as Geometry;
        icono.Width = 12;
        icono.Height = 12;
        icono.Margin = new Thickness(0, 0, 6, 0);
        icono.Opacity = 0.7;

        var nombre = new TextBlock();
        cabecera.Children.Add(nombre);
        Grid.SetColumn(nombre, 1);
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        nombre.FontSize = 12.5;
        nombre.FontWeight = FontWeight.SemiBold;
        nombre.TextTrimming = TextTrimming.CharacterEllipsis;

        var valor = new TextBlock();
        cabecera.Children.Add(valor);
        Grid.SetColumn(valor, 2);
        valor.Bind(TextBlock.TextProperty, new Binding("ValorTexto"));
        valor.FontSize = 12.5;
        valor.FontWeight = FontWeight.Bold;

        var barra = new ProgressBar();
        fila.Children.Add(barra);
        barra.Bind(RangeBase.ValueProperty, new Binding("Porcentaje"));
        // With the default minimum of 0, Porcentaje is read as a percentage: 45 fills 45% of the
        // bar.
        barra.Maximum = 100;

        var detalle = new TextBlock();
        fila.Children.Add(detalle);
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Classes.Add("label");
        detalle.FontSize = 10.5;

        return fila;
    }

    // Tarjetas de indicadores repartidas en una rejilla uniforme
    private Control ConstruirRejillaIndicadores()
    {
        var lista = new ItemsControl();
        lista.Bind(ItemsControl.ItemsSourceProperty, new Binding("Indicadores"));
        lista.ItemsPanel = new FuncTemplate<Panel>(() => ConstruirRejillaUniforme());
        return lista;
    }

    private Panel ConstruirRejillaUniforme()
    {
        var rejilla = new UniformGrid();
        // The panel takes the ItemsControl's DataContext, not an item's: with Columnas = 3 and 7
        // indicators, the grid has 3 rows.
        rejilla.Bind(UniformGrid.ColumnsProperty, new Binding("Columnas"));
        return rejilla;
    }

    // Indicadores y elementos abiertos
    private Control ConstruirPanelAbiertos()
    {
        var panel = new StackPanel { Spacing = 8 };

        var indicadores = new ItemsControl();
        panel.Children.Add(indicadores);
        // Uses the same Indicadores source as the uniform grid, shown with another panel.
        indicadores.Bind(ItemsControl.ItemsSourceProperty, new Binding("Indicadores"));
        indicadores.ItemsPanel = new FuncTemplate<Panel>(() => ConstruirPanelTarjetas());

        var vacio = new TextBlock();
        panel.Children.Add(vacio);
        vacio.Classes.Add("label");
        vacio.Text = "Ninguno abierto.";
        vacio.Bind(IsVisibleProperty, new Binding("SinAbiertos"));

        var abiertos = new ItemsControl();
        panel.Children.Add(abiertos);
        abiertos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Abiertos"));
        abiertos.ItemTemplate = new FuncDataTemplate<FilaWidget>((_, _) => ConstruirFilaWidget());

        return panel;
    }
}
