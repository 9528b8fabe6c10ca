/*
 * Builds, entirely in code, the control for one sidebar entry, whose look and content come from
 * bindings to its data context. A single rounded block holds two layouts stacked in the same
 * space: a block header with a colored strip and a title, and a screen cell with an icon, a title
 * and a chevron. The bound flags EsCabecera and MostrarCelda decide which layout is visible. Other
 * bound flags toggle style classes on the block, the row and the icon.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.Utilidades;
using PrivoRix.Datos;

namespace PrivoRix.Views;

/// <summary>Barra lateral de la ventana de adentro: un elemento por cada pantalla de la
/// aplicación.</summary>
public partial class MainView : UserControl
{
    public MainView()
    {
        // Loads the markup of this partial class, so the rest of the view exists once the
        // constructor returns.
        InitializeComponent();
    }

    /// <summary>Elemento de la barra lateral: cabecera del bloque (tira de color y título)
    /// o celda con icono, título y chevron para los que tienen hijos.</summary>
    private static Control CrearElemento()
    {
        // Clipping keeps the children inside the block's outline, whose corners are bound from
        // Esquinas below.
        var bloque = new Border { ClipToBounds = true };
        bloque.Classes.Add("bloque");
        // BindClass adds or removes each class as the bound boolean changes, so styles for
        // en-bloque, submenu and saliendo follow the item's state.
        bloque.BindClass("en-bloque", new Binding("EnBloque"), null!);
        bloque.BindClass("submenu", new Binding("EsHijo"), null!);
        bloque.BindClass("saliendo", new Binding("Saliendo"), null!);
        bloque.Bind(Border.CornerRadiusProperty, new Binding("Esquinas"));

        // A Panel overlays its children, so the header and the cell share one area and only their
        // bound visibility separates them.
        var contenido = new Panel();
        bloque.Child = contenido;

        // Cabecera del bloque: tira de color y título en mayúsculas pequeñas.
        var cabecera = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Margin = new Thickness(AnchoTira, 9, 8, 3),
            Background = new ImmutableSolidColorBrush(0x00FFFFFF)
        };
        // The transparent background makes the gaps between the strip and the text hit-testable,
        // so the AyudaBloque tooltip opens anywhere on the header.
        cabecera.Bind(Visual.IsVisibleProperty, new Binding("EsCabecera"));
        cabecera.Bind(ToolTip.TipProperty, new Binding("AyudaBloque"));
        contenido.Children.Add(cabecera);

        var tira = new Border
        {
            Width = 3,
            Height = 12,
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The strip and the label both bind Color, so each block's accent drives both.
        tira.Bind(Border.BackgroundProperty, new Binding("Color"));
        cabecera.Children.Add(tira);

        var rotulo = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 0.8,
            VerticalAlignment = VerticalAlignment.Center
        };
        rotulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        rotulo.Bind(TextBlock.ForegroundProperty, new Binding("Color"));
        cabecera.Children.Add(rotulo);

        // Celda de la pantalla: icono, título y chevron.
        var celda = new Border
        {
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(11, 7),
            Margin = new Thickness(0, 1)
        };
        celda.Classes.Add("celda");
        celda.Bind(Visual.IsVisibleProperty, new Binding("MostrarCelda"));
        celda.Bind(ToolTip.TipProperty, new Binding("Ayuda"));
        contenido.Children.Add(celda);

        // The icon and chevron columns size to their content, and the title takes the remaining
        // width between them.
        var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        fila.Classes.Add("fila");
        fila.BindClass("abierto", new Binding("Abierto"), null!);
        // Sangria sets the row margin, which indents nested entries without changing the cell's
        // own background area.
        fila.Bind(Layoutable.MarginProperty, new Binding("Sangria"));
        celda.Child = fila;

        var hueco = new Panel
        {
            Width = 15,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(hueco, 0);
        // The fixed 15-wide slot keeps titles aligned across entries, and hiding it when
        // TieneIcono is false collapses the Auto column.
        hueco.Bind(Visual.IsVisibleProperty, new Binding("TieneIcono"));
        fila.Children.Add(hueco);

        var icono = new PathIcon { HorizontalAlignment = HorizontalAlignment.Center };
        icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
        icono.Classes.Add("nav-icon");
        icono.BindClass("hijo", new Binding("EsHijo"), null!);
        hueco.Children.Add(icono);

        // Long titles wrap to at most two lines, and any remaining text is cut with an ellipsis.
        var titulo = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2
        };
        Grid.SetColumn(titulo, 1);
        titulo.Classes.Add("titulo");
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        fila.Children.Add(titulo);

        var chevron = new PathIcon
        {
            Width = 10,
            Height = 10,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(chevron, 2);
        chevron.Classes.Add("chevron");
        // Binding to a resource observable lets the chevron geometry update if the IconChevron
        // resource changes.
        chevron.Bind(PathIcon.DataProperty, chevron.GetResourceObservable("IconChevron"));
        chevron.Bind(Visual.IsVisibleProperty, new Binding("TieneHijos"));
        fila.Children.Add(chevron);

        // Every binding above resolves against whatever data context the returned block receives.
        return bloque;
    }
}
