/*
 * Builds, in code, the row shown for each line of a request: a six-column grid whose controls bind
 * by name to properties of whatever object is the row's data context. The static template calls
 * the builder once per item, so every row gets its own fresh controls. The constructor only loads
 * the markup part of the view. Inputs follow Editable, and the remove button keeps the row's own
 * data object in Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class SolicitudesWebView : UserControl
{
    /// <summary>
    /// Plantilla de cada línea de la solicitud: descripción con detalle,
    /// cantidad, precio con aviso opcional, tercer importe, total y botón de quitar.
    /// </summary>
    private static readonly FuncDataTemplate<object> PlantillaLinea = new((_, _) => CrearFilaLinea());

    public SolicitudesWebView()
    {
        // Loads the markup half of this partial class; named controls from it are only usable
        // after this call.
        InitializeComponent();
    }

    private static Control CrearFilaLinea()
    {
        // The star column takes whatever width the fixed columns leave: they sum to 450, so in a
        // 650-wide row the description gets 200.
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,90,130,80,110,40"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var bloqueDescripcion = new StackPanel
        {
            Spacing = 1,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(bloqueDescripcion, 0);

        var descripcion = new TextBox { MaxLength = 255 };
        // TextBox.Text binds two-way by default, so typed text is written back to Descripcion.
        descripcion.Bind(TextBox.TextProperty, new Binding("Descripcion"));
        // When Editable is false the box is disabled but still shows its text.
        descripcion.Bind(InputElement.IsEnabledProperty, new Binding("Editable"));
        bloqueDescripcion.Children.Add(descripcion);

        var detalle = new TextBlock
        {
            FontSize = 10.5,
            Opacity = 0.6
        };
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        bloqueDescripcion.Children.Add(detalle);

        fila.Children.Add(bloqueDescripcion);

        var cantidad = new TextBox
        {
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(cantidad, 1);
        // The value reaches the text box as text and is converted back through the binding when
        // edited.
        cantidad.Bind(TextBox.TextProperty, new Binding("Cantidad"));
        cantidad.Bind(InputElement.IsEnabledProperty, new Binding("Editable"));
        fila.Children.Add(cantidad);

        var bloquePrecio = new StackPanel
        {
            Spacing = 1,
            Margin = new Thickness(0, 0, 6, 0)
        };
        Grid.SetColumn(bloquePrecio, 2);

        var precio = new TextBox
        {
            TextAlignment = TextAlignment.Right,
            PlaceholderText = "Precio"
        };
        precio.Bind(TextBox.TextProperty, new Binding("Precio"));
        precio.Bind(InputElement.IsEnabledProperty, new Binding("Editable"));
        bloquePrecio.Children.Add(precio);

        var avisoPrecio = new TextBlock
        {
            FontSize = 10.5,
            Opacity = 0.6,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        avisoPrecio.Bind(TextBlock.TextProperty, new Binding("AvisoPrecio"));
        // A hidden TextBlock takes no layout space, so the price block is one line tall unless
        // TieneAvisoPrecio is true.
        avisoPrecio.Bind(Visual.IsVisibleProperty, new Binding("TieneAvisoPrecio"));
        bloquePrecio.Children.Add(avisoPrecio);

        fila.Children.Add(bloquePrecio);

        var descuento = new TextBox
        {
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(descuento, 3);
        descuento.Bind(TextBox.TextProperty, new Binding("Descuento"));
        descuento.Bind(InputElement.IsEnabledProperty, new Binding("Editable"));
        fila.Children.Add(descuento);

        var importe = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 7, 0, 0)
        };
        Grid.SetColumn(importe, 4);
        // A TextBlock cannot be edited, so Importe only flows to the screen and needs no Editable
        // binding.
        importe.Bind(TextBlock.TextProperty, new Binding("Importe"));
        fila.Children.Add(importe);

        var quitar = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Content = new TextBlock
            {
                Text = "✕",
                FontSize = 11
            }
        };
        Grid.SetColumn(quitar, 5);
        // These three class names are what style selectors can match this button by.
        quitar.Classes.Add("rojo");
        quitar.Classes.Add("fila");
        quitar.Classes.Add("accion-quitar");
        // An empty Binding targets the data context itself, so Tag holds the whole line object,
        // not one of its properties.
        quitar.Bind(Control.TagProperty, new Binding());
        // Unlike the inputs, which are disabled, the button disappears entirely when the line is
        // not editable.
        quitar.Bind(Visual.IsVisibleProperty, new Binding("Editable"));
        ToolTip.SetTip(quitar, "Quitar");
        fila.Children.Add(quitar);

        return fila;
    }
}
