/*
 * Builds, in code, the controls for choosing a category and subcategory of an expense line, with
 * every value bound by property name to the inherited data context. CrearSelectorCategoriaGasto
 * stacks a badge above two panels made by CrearPanelSeleccion. Each panel switches between a
 * drop-down list and a text box with confirm and cancel buttons, driven by one boolean flag.
 * Buttons and icons come from CrearBotonIcono and CrearIcono.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using UglyToad.PdfPig;

namespace PrivoRix.Views;

public partial class PrototipoComprasView : UserControl
{
    // Builds the block shown for an expense line: badge, category and subcategory selectors.
    private Control CrearSelectorCategoriaGasto()
    {
        var raiz = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 6)
        };

        var pildora = new Border
        {
            Margin = new Thickness(4, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        pildora.Classes.Add("pill");
        pildora.Classes.Add("ambar");
        // The badge follows EsGasto, while the selector panels follow MostrarCategoriaGasto, so
        // each can show or hide independently.
        pildora.Bind(IsVisibleProperty, new Binding("EsGasto"));
        ToolTip.SetTip(pildora, "No entra al inventario: se registra como gasto de la compra");

        var contenidoPildora = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        contenidoPildora.Children.Add(CrearIcono("IconNoInventario", 12));
        contenidoPildora.Children.Add(new TextBlock { Text = "No va al inventario (gasto)" });
        pildora.Child = contenidoPildora;
        raiz.Children.Add(pildora);

        raiz.Children.Add(CrearPanelSeleccion(
            "Categorias",
            "CategoriaSeleccionada",
            "Categoría",
            "CategoriaTooltip",
            "CreandoCategoria",
            "NuevaCategoria",
            "Categoría nueva",
            "ConfirmarCategoriaCommand",
            "Usar esta categoría",
            "CancelarCategoriaCommand"));

        // Passing null as the tooltip name skips the tooltip binding, so only the category list
        // gets a bound tooltip.
        raiz.Children.Add(CrearPanelSeleccion(
            "Subcategorias",
            "SubcategoriaSeleccionada",
            "Subcategoría",
            null,
            "CreandoSubcategoria",
            "NuevaSubcategoria",
            "Subcategoría nueva",
            "ConfirmarSubcategoriaCommand",
            "Usar esta subcategoría",
            "CancelarSubcategoriaCommand"));

        return raiz;
    }

    private Panel CrearPanelSeleccion(
        string lista,
        string seleccion,
        string textoLista,
        string? tipLista,
        string creando,
        string textoNuevo,
        string marcaNuevo,
        string comandoConfirmar,
        string tipConfirmar,
        string comandoCancelar)
    {
        var panel = new Panel { Margin = new Thickness(4, 0, 4, 0) };
        // This visibility binding is fixed, so every panel built here shows or hides together,
        // whatever arguments are passed.
        panel.Bind(IsVisibleProperty, new Binding("MostrarCategoriaGasto"));

        var combo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            PlaceholderText = textoLista
        };
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(lista));
        combo.Bind(ComboBox.SelectedItemProperty, new Binding(seleccion));
        combo.Bind(IsVisibleProperty, new Binding("!" + creando));
        if (tipLista != null)
            combo.Bind(ToolTip.TipProperty, new Binding(tipLista));
        panel.Children.Add(combo);

        // Column 0 stretches for the text box, which gets no column and so defaults to 0. Columns
        // 1 and 2 size to the confirm and cancel buttons.
        var edicion = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            VerticalAlignment = VerticalAlignment.Center
        };
        edicion.Bind(IsVisibleProperty, new Binding(creando));

        var texto = new TextBox { Watermark = marcaNuevo };
        texto.Bind(TextBox.TextProperty, new Binding(textoNuevo));
        edicion.Children.Add(texto);

        edicion.Children.Add(CrearBotonIcono(1, comandoConfirmar, tipConfirmar, "IconOk", 11));
        edicion.Children.Add(CrearBotonIcono(2, comandoCancelar, "Volver a la lista", "IconQuitar", 10));

        panel.Children.Add(edicion);
        return panel;
    }

    private Button CrearBotonIcono(int columna, string comando, string tip, string icono, double tamano)
    {
        var boton = new Button
        {
            Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(3, 0, 0, 0),
            Content = CrearIcono(icono, tamano)
        };
        boton.Classes.Add("icono");
        // The column only takes effect because these buttons are placed inside the edit grid.
        Grid.SetColumn(boton, columna);
        // The command is looked up by name on the data context.
        boton.Bind(Button.CommandProperty, new Binding(comando));
        ToolTip.SetTip(boton, tip);
        return boton;
    }

    private PathIcon CrearIcono(string recurso, double tamano)
    {
        return new PathIcon
        {
            Data = this.FindResource(recurso) as Geometry,
            Width = tamano,
            Height = tamano
        };
    }
}
