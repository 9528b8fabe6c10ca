/*
 * Builds in code the item templates for the document and notice lists, plus a horizontal panel
 * template for those lists. Each template makes a fresh control tree per item, and binds its text
 * by name to the item's Nombre, Detalle, Texto, Fecha, Autor and Aviso properties. Icons are
 * looked up as Geometry resources from this view when each row is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ObrasView : UserControl
{
    // Fila de documento: icono, nombre, detalle y botones para abrir y quitar.
    private IDataTemplate CrearPlantillaDocumento() =>
        new FuncDataTemplate<object>((_, _) => CrearFilaDocumento());

    // Fila de aviso: punto de estado, texto y pie con dos datos separados por un punto medio.
    private IDataTemplate CrearPlantillaAviso() =>
        new FuncDataTemplate<object>((_, _) => CrearFilaAviso());

    // Panel horizontal para las listas de elementos.
    private static ITemplate<Panel> CrearPanelHorizontal() =>
        new FuncTemplate<Panel>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
        });

    /// <summary>
    /// The 'as' cast returns null when the key is missing or the resource is not a Geometry, which
    /// leaves the icon blank.
    /// </summary>
    private Geometry Icono(string clave) => this.FindResource(clave) as Geometry;

    private Control CrearFilaDocumento()
    {
        // The icon and both buttons size to their content, and the text column takes the remaining
        // width, which is what lets the name trim with an ellipsis.
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 3, 0, 3),
        };

        fila.Children.Add(new PathIcon
        {
            Data = Icono("IconDocumentoTexto"),
            Width = 14,
            Height = 14,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var textos = new StackPanel { Spacing = 1 };
        Grid.SetColumn(textos, 1);
        var nombre = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        textos.Children.Add(nombre);
        var detalle = new TextBlock { FontSize = 11 };
        detalle.Classes.Add("label");
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        textos.Children.Add(detalle);
        fila.Children.Add(textos);

        fila.Children.Add(CrearBotonFila(2, "ad-abrir", "Abrir", "IconBuscar", 12));
        fila.Children.Add(CrearBotonFila(3, "ad-quitar", "Quitar", "IconQuitar", 11));
        return fila;
    }

    /// <summary>
    /// lado is the icon's width and height: 12 for open and 11 for remove.
    /// </summary>
    private Button CrearBotonFila(int columna, string clase, string tip, string icono, double lado)
    {
        var b = new Button
        {
            Padding = new Thickness(6, 3, 6, 3),
            Content = new PathIcon
            {
                Data = Icono(icono),
                Width = lado,
                Height = lado,
            },
        };
        Grid.SetColumn(b, columna);
        b.Classes.Add("icono");
        b.Classes.Add("plano");
        // The per-action class ('ad-abrir' or 'ad-quitar') is the only thing that tells the two
        // buttons apart.
        b.Classes.Add(clase);
        // A binding with no path binds Tag to the DataContext, so each button carries the row's
        // own item.
        b.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(b, tip);
        return b;
    }

    private Control CrearFilaAviso()
    {
        // The first column is fixed at 6 to match the dot's width.
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("6,*"),
            ColumnSpacing = 10,
            Margin = new Thickness(0, 3, 0, 3),
        };

        var punto = new Border
        {
            Width = 6,
            Height = 6,
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0),
        };
        punto.Classes.Add("punto");
        // Adds the 'aviso' class while Aviso is true and removes it otherwise.
        punto.BindClass("aviso", new Binding("Aviso"), null);
        fila.Children.Add(punto);

        var textos = new StackPanel { Spacing = 1 };
        Grid.SetColumn(textos, 1);
        var texto = new TextBlock { TextWrapping = TextWrapping.Wrap };
        texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
        textos.Children.Add(texto);

        var pie = new TextBlock { FontSize = 11 };
        pie.Classes.Add("label");
        // The date and author are Runs inside one TextBlock, so they share its style and read as
        // "date · author".
        var fecha = new Run();
        fecha.Bind(Run.TextProperty, new Binding("Fecha"));
        pie.Inlines.Add(fecha);
        pie.Inlines.Add(new Run(" · "));
        var autor = new Run();
        autor.Bind(Run.TextProperty, new Binding("Autor"));
        pie.Inlines.Add(autor);
        textos.Children.Add(pie);
        fila.Children.Add(textos);
        return fila;
    }
}
