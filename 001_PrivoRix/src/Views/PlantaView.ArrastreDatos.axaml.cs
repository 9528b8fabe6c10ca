/*
 * Handles dragging orders between stage columns and builds, in code, the compact card that shows
 * one order. The drag handlers read an integer order id from the drag payload under the view
 * model's order format. They leave to the view model both whether the hovered target accepts that
 * id and the move itself. Every card element binds to a property of its data context, the order
 * item. The card's width comes instead from the data context of the nearest ItemsControl ancestor.
 * All action buttons come from one builder that applies style classes, binds Tag to the item and
 * shows the button only while a named boolean property is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PlantaView : UserControl
{
    public PlantaView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Null when DataContext is missing or not a PlantaViewModel; both drag handlers then do
    /// nothing but mark the event handled.
    /// </summary>
    private PlantaViewModel? Vm => DataContext as PlantaViewModel;

    private void Orden_DragOver(object? sender, DragEventArgs e)
    {
        // Move is offered only when the payload holds an int, a view model exists, and
        // PuedeMoverOrden accepts that id for this sender. The sender is the element being
        // hovered, which lets the view model identify the target. Anything else yields None.
        e.DragEffects = e.Data.Get(PlantaViewModel.OrdenDataFormat) is int id
                        && Vm != null && Vm.PuedeMoverOrden(id, sender)
            ? DragDropEffects.Move : DragDropEffects.None;
        // Marking the event handled keeps ancestor elements from processing the same drag.
        e.Handled = true;
    }

    private async void Orden_Drop(object? sender, DragEventArgs e)
    {
        // Drop does not call PuedeMoverOrden itself; it passes the id and sender straight to
        // MoverOrden.
        if (e.Data.Get(PlantaViewModel.OrdenDataFormat) is int id && Vm != null)
            await Vm.MoverOrden(id, sender);
        e.Handled = true;
    }

    // Tarjeta compacta de una orden dentro de una columna de etapa.
    private Control CrearTarjetaOrden()
    {
        var tarjeta = new Border();
        tarjeta.Classes.Add("tarjeta");
        tarjeta.Classes.Add("compacta");
        // The class is applied while Brilla is true. The third argument is the anchor, passed as
        // null!.
        tarjeta.BindClass("brilla", new Binding("Brilla"), null!);
        tarjeta.BindClass("marcada", new Binding("Marcada"), null!);
        // A Binding with no path yields the DataContext itself, so Tag holds the order item this
        // card shows.
        tarjeta.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(tarjeta, "Clic: ver la orden · arrastrar: moverla de etapa");
        // Binds to the DataContext of the closest ItemsControl ancestor, not the card's own item.
        // Until that resolves, or if it fails, the width is 210.
        tarjeta.Bind(Layoutable.WidthProperty, new Binding("DataContext.AnchoTarjeta")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            FallbackValue = 210d
        });

        // A fixed 3-pixel column holds the colored stripe; the body takes the rest.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("3,*") };
        tarjeta.Child = grid;

        // Negative margins stretch the stripe past the card padding on the left, top and bottom
        // edges.
        var franja = new Border
        {
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(-4, -2, 0, -2)
        };
        franja.Bind(Border.BackgroundProperty, new Binding("ColorEtapa"));
        grid.Children.Add(franja);

        var cuerpo = new StackPanel { Spacing = 1, Margin = new Thickness(5, 0, 0, 0) };
        Grid.SetColumn(cuerpo, 1);
        grid.Children.Add(cuerpo);

        var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        cuerpo.Children.Add(cabecera);

        var titulo = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        var numero = new Run { FontWeight = FontWeight.Bold };
        numero.Bind(Run.TextProperty, new Binding("Numero"));
        titulo.Inlines!.Add(numero);
        titulo.Inlines.Add(new Run(" · "));
        var producto = new Run { FontWeight = FontWeight.SemiBold };
        producto.Bind(Run.TextProperty, new Binding("Producto"));
        titulo.Inlines.Add(producto);
        cabecera.Children.Add(titulo);

        var estado = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(6, 0, 0, 0)
        };
        Grid.SetColumn(estado, 1);
        estado.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
        estado.Bind(TextBlock.ForegroundProperty, new Binding("EstadoColor"));
        cabecera.Children.Add(estado);

        var marca = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        marca.Bind(TextBlock.TextProperty, new Binding("MarcaTexto"));
        // The mark line is visible only while Marcada is true, the same flag that toggles the
        // card's marcada class.
        marca.Bind(Visual.IsVisibleProperty, new Binding("Marcada"));
        // A resource observable, rather than a one-time lookup, lets the color follow any later
        // change to the Acento resource.
        marca.Bind(TextBlock.ForegroundProperty, marca.GetResourceObservable("Acento"));
        cuerpo.Children.Add(marca);

        var detalle = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        detalle.Classes.Add("label");
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        cuerpo.Children.Add(detalle);

        var pie = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 2, 0, 0)
        };
        cuerpo.Children.Add(pie);

        var etapa = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var etapaTexto = new Run { FontWeight = FontWeight.SemiBold };
        etapaTexto.Bind(Run.TextProperty, new Binding("EtapaTexto"));
        etapa.Inlines!.Add(etapaTexto);
        etapaTexto.Bind(TextElement.ForegroundProperty, etapaTexto.GetResourceObservable("Acento"));
        etapa.Inlines.Add(new Run(" "));
        var tiempo = new Run();
        tiempo.Bind(Run.TextProperty, new Binding("TiempoTexto"));
        etapa.Inlines.Add(tiempo);
        pie.Children.Add(etapa);

        var acciones = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(acciones, 1);
        pie.Children.Add(acciones);

        // The start button is the only one whose icon geometry comes from a binding, so it can
        // change per order; the other buttons use fixed resources.
        var iconoEmpezar = new PathIcon();
        iconoEmpezar.Bind(PathIcon.DataProperty, new Binding("EmpezarIcono"));
        var empezar = CrearBotonAccion("ic-verde", "acc-empezar", "PuedeEmpezar", iconoEmpezar);
        empezar.Bind(ToolTip.TipProperty, new Binding("EmpezarTip"));
        acciones.Children.Add(empezar);

        var enviar = CrearBotonAccion("ic-azul", "acc-enviar", "PuedeEnviar", IconoRecurso("IconCamion"));
        ToolTip.SetTip(enviar, "Enviar al proveedor (servicio externo)");
        acciones.Children.Add(enviar);

        var recibir = CrearBotonAccion("ic-verde", "acc-recibir", "PuedeRecibir", IconoRecurso("AccTerminar"));
        ToolTip.SetTip(recibir, "Volvió del proveedor: recibir y terminar la etapa");
        acciones.Children.Add(recibir);

        var pausar = CrearBotonAccion("ic-ambar", "acc-pausar", "PuedePausar", IconoRecurso("AccPausar"));
        ToolTip.SetTip(pausar, "Pausar (el tiempo queda registrado)");
        acciones.Children.Add(pausar);

        var terminarEtapa = CrearBotonAccion("ic-azul", "acc-terminar", "PuedeTerminarEtapa", IconoRecurso("AccTerminar"));
        ToolTip.SetTip(terminarEtapa, "Terminar etapa (pasa a la siguiente)");
        acciones.Children.Add(terminarEtapa);

        var terminarOrden = CrearBotonAccion("ic-verde", "acc-orden", "PuedeTerminarOrden", IconoRecurso("AccOrden"));
        ToolTip.SetTip(terminarOrden, "Terminar orden: registrar lo producido (entra al stock y salen los insumos)");
        acciones.Children.Add(terminarOrden);

        return tarjeta;
    }

    /// <summary>
    /// The accion class lets styles tell buttons apart. Binding Tag to the item carries the order
    /// with the button. Visibility follows the boolean property named by visible, for example
    /// PuedePausar.
    /// </summary>
    private static Button CrearBotonAccion(string color, string accion, string visible, PathIcon icono)
    {
        var boton = new Button();
        boton.Classes.Add("ic");
        boton.Classes.Add("chica");
        boton.Classes.Add(color);
        boton.Classes.Add(accion);
        boton.Bind(Control.TagProperty, new Binding());
        boton.Bind(Visual.IsVisibleProperty, new Binding(visible));
        boton.Content = icono;
        return boton;
    }

    /// <summary>
    /// The resource is looked up once, when the card is built. If the key is missing or not a
    /// Geometry, the cast gives null and the icon is empty.
    /// </summary>
    private PathIcon IconoRecurso(string clave) =>
        new PathIcon { Data = this.FindResource(clave) as Geometry };
}
