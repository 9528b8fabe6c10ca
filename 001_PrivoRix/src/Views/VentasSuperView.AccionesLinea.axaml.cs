/*
 * Builds parts of the cart grid in code: a suggestion button, a row-actions panel with
 * view-description and remove buttons, and a trimmed description text. Controls bind to the row
 * item, while commands and the Procesando flag come from the enclosing DataGrid's DataContext
 * through EnlaceVentas. Column widths come from the widest measured cell text in _vm.Carro, or a
 * given minimum. When a cell edit ends, the edited ItemCarro's FormatearPrecio is called.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class VentasSuperView : UserControl
{
    public VentasSuperView() => InitializeComponent();

    /// <summary>
    /// The null-conditional call skips rows whose DataContext is not an ItemCarro.
    /// </summary>
    private static void Carro_CellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
        => (e.Row.DataContext as ItemCarro)?.FormatearPrecio();

    /// <summary>
    /// Empty text returns 0 with no Holgura added; otherwise the width counts trailing spaces at
    /// TamanoNumero size, plus Holgura.
    /// </summary>
    private double MedirTexto(string t, Typeface tipo)
    {
        if (t.Length == 0)
            return 0;

        var layout = new TextLayout(t, tipo, TamanoNumero, Brushes.Black);
        return layout.WidthIncludingTrailingWhitespace + Holgura;
    }

    private double AnchoColumna(Func<ItemCarro, string> texto, double minimo, Typeface tipo)
        => Math.Max(minimo, _vm.Carro.Select(i => MedirTexto(texto(i), tipo)).DefaultIfEmpty(0).Max());

    /// <summary>
    /// "0.###" keeps up to three decimals and drops trailing zeros, so 2.5 gives "2.5", 3 gives "3"
    /// and 1.23456 gives "1.235", using cl's decimal separator.
    /// </summary>
    private static string TextoCantidad(ItemCarro i, CultureInfo cl)
        => i.Cantidad.ToString("0.###", cl);

    /// <summary>
    /// Finds the ancestor DataGrid, so paths starting with DataContext reach the grid's data
    /// context rather than the row item.
    /// </summary>
    private static Binding EnlaceVentas(string ruta) => new Binding(ruta)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
    };

    private Control CrearBotonSugerencia()
    {
        var boton = new Button();
        boton.Classes.Add("sugerencia-super");
        // An empty Binding sets Tag to the button's own data context, the suggestion item.
        boton.Bind(Control.TagProperty, new Binding());
        boton.Click += AgregarSugerencia_Click;

        // The name takes the star column and trims with an ellipsis, and the detail keeps its
        // natural width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var nombre = new TextBlock
        {
            FontSize = 15,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        grid.Children.Add(nombre);

        var detalle = new TextBlock
        {
            FontSize = 12.5,
            Opacity = 0.6,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detalle, 1);
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        grid.Children.Add(detalle);

        boton.Content = grid;
        return boton;
    }

    private Control CrearAccionesLinea()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var ver = new Button
        {
            Content = "?",
            FontWeight = FontWeight.ExtraBold,
            Width = 30,
            Height = 30,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(15)
        };
        // A resource observable updates the foreground if the Acento resource changes later.
        ver.Bind(TemplatedControl.ForegroundProperty, ver.GetResourceObservable("Acento"));
        ToolTip.SetTip(ver, "Ver descripción del producto");
        ver.Bind(Button.CommandProperty, EnlaceVentas("DataContext.VerDescripcionCommand"));
        // Both buttons pass the row item as the command parameter.
        ver.Bind(Button.CommandParameterProperty, new Binding());
        panel.Children.Add(ver);

        var quitar = new Button
        {
            Width = 30,
            Height = 30,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(15),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        quitar.Classes.Add("icono");
        ToolTip.SetTip(quitar, "Quitar línea");
        // The leading "!" negates Procesando, so removal is disabled while it is true.
        quitar.Bind(InputElement.IsEnabledProperty, EnlaceVentas("!DataContext.Procesando"));
        quitar.Bind(Button.CommandProperty, EnlaceVentas("DataContext.QuitarItemCommand"));
        quitar.Bind(Button.CommandParameterProperty, new Binding());

        var icono = new PathIcon
        {
            Data = this.FindResource("IconBasurero") as Geometry,
            Width = 14,
            Height = 14
        };
        icono.Bind(TemplatedControl.ForegroundProperty, icono.GetResourceObservable("TextoPeligro"));
        quitar.Content = icono;
        panel.Children.Add(quitar);

        return panel;
    }

    private Control CrearTextoDescripcion()
    {
        var texto = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.75,
            Margin = new Thickness(8, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
        // Because the text may be cut with an ellipsis, the tooltip shows the full description.
        texto.Bind(ToolTip.TipProperty, new Binding("Descripcion"));
        return texto;
    }
}
