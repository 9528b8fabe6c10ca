/*
 * Builds, in code, the card that shows one vehicle on the fleet board, plus the row template for
 * each of its warnings. CrearTarjetaVehiculo sets no values itself: every text, brush and
 * visibility is a binding resolved against the card's inherited DataContext. The caller therefore
 * needs to place the returned control where that DataContext is the vehicle item. Each warning row
 * is rebuilt by CrearFilaAviso through the ItemsControl template and binds to its own
 * AvisoVehiculo.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Tablero de Flota.</summary>
public partial class FlotaTableroView : UserControl
{
    // constructor: el de FlotaTableroView.Eventos.axaml.cs (con los manejadores de clic y teclado)

    /// <summary>Tarjeta de un vehículo del tablero.</summary>
    private Control CrearTarjetaVehiculo()
    {
        // Fixed width and a right/bottom margin let cards line up in a wrapping layout with a
        // 14-unit gap between neighbours.
        var tarjeta = new Border
        {
            Width = 338,
            Margin = new Thickness(0, 0, 14, 14),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0, 4, 0, 0)
        };
        tarjeta.Classes.Add("card");
        // Only the top border is 4 thick, so Borde paints a status stripe across the card's
        // top edge.
        tarjeta.Bind(Border.BorderBrushProperty, new Binding("Borde"));

        // Rows are header, data, warnings and actions. The star row takes whatever height
        // MinHeight 250 leaves, so the actions row sits at the card's bottom even when there are
        // few warnings.
        var contenido = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(16, 14, 16, 14),
            RowSpacing = 9,
            MinHeight = 250
        };
        tarjeta.Child = contenido;

        // Encabezado: identificación a la izquierda, estado a la derecha
        var encabezado = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        contenido.Children.Add(encabezado);

        // Header column 0 is star-sized, so long names wrap here instead of pushing the status
        // block off the card.
        var identificacion = new StackPanel { Spacing = 1 };
        encabezado.Children.Add(identificacion);

        var titulo = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold };
        titulo.Bind(TextBlock.TextProperty, new Binding("Patente"));
        identificacion.Children.Add(titulo);

        var descripcion = new TextBlock { FontSize = 13, Opacity = 0.8, TextWrapping = TextWrapping.Wrap };
        descripcion.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        identificacion.Children.Add(descripcion);

        // The status block sits in the Auto column, so it keeps its natural width against the
        // right edge.
        var estado = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Spacing = 2 };
        Grid.SetColumn(estado, 1);
        encabezado.Children.Add(estado);

        var categoria = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            Opacity = 0.6,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        categoria.Bind(TextBlock.TextProperty, new Binding("Tipo"));
        estado.Children.Add(categoria);

        var estadoTexto = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        estadoTexto.Bind(TextBlock.TextProperty, new Binding("EstadoTxt"));
        // Reuses Borde as the text colour, so the status text always matches the card's top
        // stripe.
        estadoTexto.Bind(TextBlock.ForegroundProperty, new Binding("Borde"));
        estado.Children.Add(estadoTexto);

        // Kilometraje y datos del vehículo
        var datos = new StackPanel { Spacing = 2 };
        Grid.SetRow(datos, 1);
        contenido.Children.Add(datos);

        var kilometraje = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        datos.Children.Add(kilometraje);

        var kilometrajeValor = new TextBlock
        {
            FontSize = 26,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        // The large value and its smaller detail share a bottom alignment. The detail's 5-unit
        // bottom margin lifts it slightly from the large value's bottom edge.
        kilometrajeValor.Bind(TextBlock.TextProperty, new Binding("Marca"));
        kilometraje.Children.Add(kilometrajeValor);

        var kilometrajeDetalle = new TextBlock
        {
            FontSize = 12.5,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 5)
        };
        kilometrajeDetalle.Bind(TextBlock.TextProperty, new Binding("MarcaQue"));
        kilometraje.Children.Add(kilometrajeDetalle);

        var conductor = new TextBlock { FontSize = 12.5 };
        conductor.Bind(TextBlock.TextProperty, new Binding("Conductor"));
        datos.Children.Add(conductor);

        var proximaMantencion = new TextBlock { FontSize = 11.5, Opacity = 0.7 };
        proximaMantencion.Bind(TextBlock.TextProperty, new Binding("ProximaMantencion"));
        datos.Children.Add(proximaMantencion);

        var ultimaActualizacion = new TextBlock { FontSize = 11.5, Opacity = 0.7 };
        ultimaActualizacion.Bind(TextBlock.TextProperty, new Binding("Ultimo"));
        datos.Children.Add(ultimaActualizacion);

        // Avisos del vehículo
        var avisos = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetRow(avisos, 2);
        contenido.Children.Add(avisos);

        var listaAvisos = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AvisoVehiculo>((aviso, _) => CrearFilaAviso())
        };
        listaAvisos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Avisos"));
        avisos.Children.Add(listaAvisos);

        // This badge sits in the same panel as the warning list, and only AlDia decides whether it
        // shows, independently of the list's contents.
        var alDia = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x22107C10)),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(8, 4, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        alDia.Bind(Visual.IsVisibleProperty, new Binding("AlDia"));
        avisos.Children.Add(alDia);

        var alDiaTexto = new TextBlock
        {
            Text = "Documentos y mantenciones al día",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        // GetResourceObservable makes the foreground follow the TextoExito resource as it resolves
        // and changes, instead of reading it once at construction.
        alDiaTexto.Bind(TextBlock.ForegroundProperty, alDiaTexto.GetResourceObservable("TextoExito"));
        alDia.Child = alDiaTexto;

        // Acciones
        var acciones = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
        Grid.SetRow(acciones, 3);
        // Because the row is Auto-sized, hiding it when PuedeEditar is false frees its height for
        // the star row.
        acciones.Bind(Visual.IsVisibleProperty, new Binding("PuedeEditar"));
        contenido.Children.Add(acciones);

        var botonKm = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        botonKm.Classes.Add("azul");
        botonKm.Classes.Add("fl-km");
        // An empty-path binding puts the card's whole data item in Tag, so anything handling the
        // button can tell which vehicle it belongs to.
        botonKm.Bind(Control.TagProperty, new Binding());
        acciones.Children.Add(botonKm);

        var botonKmContenido = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        botonKm.Content = botonKmContenido;

        // The geometry is looked up once, from this view's resource scope. If it is missing or is
        // not a Geometry, the "as" cast yields null and the icon draws nothing.
        var iconoKm = new PathIcon { Data = this.FindResource("IconVelocimetro") as Geometry };
        iconoKm.Classes.Add("btn-icon");
        botonKmContenido.Children.Add(iconoKm);

        var botonKmTexto = new TextBlock { FontSize = 12.5 };
        botonKmTexto.Bind(TextBlock.TextProperty, new Binding("BotonMarca"));
        botonKmContenido.Children.Add(botonKmTexto);

        var botonMantencion = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(botonMantencion, 2);
        botonMantencion.Classes.Add("fl-mant");
        // Same as the other button: Tag carries the card's data item, while the fl-mant class
        // tells this button apart from the fl-km one.
        botonMantencion.Bind(Control.TagProperty, new Binding());
        acciones.Children.Add(botonMantencion);

        var botonMantencionContenido = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        botonMantencion.Content = botonMantencionContenido;

        var iconoMantencion = new PathIcon { Data = this.FindResource("IconPortapapelesAjustes") as Geometry };
        iconoMantencion.Classes.Add("btn-icon");
        botonMantencionContenido.Children.Add(iconoMantencion);

        botonMantencionContenido.Children.Add(new TextBlock { Text = "Mantención", FontSize = 12.5 });

        return tarjeta;
    }

    /// <summary>Un aviso del vehículo (revisión técnica, permiso, seguro, mantención): el texto
    /// con el color del aviso (rojo si está vencido, ámbar si está por vencer).</summary>
    private static Control CrearFilaAviso()
    {
        // Background, text and ink all come from the warning item, so this method holds no colour
        // rules; each AvisoVehiculo supplies its own.
        var fila = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3, 8, 3) };
        fila.Bind(Border.BackgroundProperty, new Binding("Fondo"));
        var texto = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
        texto.Bind(TextBlock.ForegroundProperty, new Binding("Tinta"));
        fila.Child = texto;
        return fila;
    }
}
