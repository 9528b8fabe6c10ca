/*
 * Builds the visual tree for one client row of the Predictor list in code, not markup: a Border
 * with a bottom edge, holding a Button whose content is a nine-column Grid. Every visibility flag
 * and most texts are Binding paths resolved against the row's data context, so the same tree
 * serves any client item. Texto, Insignia, Clases and Recurso are small helpers that bind text,
 * add style classes and attach dynamic resources. CrearFilaCliente calls them column by column,
 * and hands each suggestion item to CrearItemPedir.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Fila de cliente del Predictor. Muestra el nombre con el acceso a la ficha,
/// los productos que debería pedir, el estado, las cifras de pedidos, la
/// tendencia y los botones de WhatsApp y teléfono. Toda la fila es un botón
/// con las clases "plana fila-cliente".
/// </summary>
public partial class PredictorPedidosView : UserControl
{
    /// <summary>
    /// Returns the outer Border rather than the button, so callers get the divider line with the
    /// row. Nothing here sets a DataContext; the row inherits it from wherever the returned control
    /// is placed.
    /// </summary>
    private static Control CrearFilaCliente()
    {
        // Only the bottom edge has thickness, so stacked rows share a single one-unit divider.
        var fila = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        Recurso(fila, Border.BorderBrushProperty, "LineaSuave");

        var botonFila = new Button();
        Clases(botonFila, "plana", "fila-cliente");
        // A Binding with no path binds to the data context itself, which puts the whole row item
        // in Tag. The ficha, WhatsApp and phone buttons do the same.
        botonFila.Bind(Control.TagProperty, new Binding());
        fila.Child = botonFila;

        // Eight columns are fixed and add up to 810 units, and the star column takes what remains.
        // In a row 1200 wide, after the 24 units of horizontal margin, the name column gets about
        // 366.
        var rejilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3.2*,130,110,100,130,105,95,50,90"),
            Margin = new Thickness(12, 9, 12, 9),
        };
        botonFila.Content = rejilla;

        // Columna 0: nombre, detalle y lo que debería pedir.
        var columnaNombre = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 10, 0) };
        Grid.SetColumn(columnaNombre, 0);
        rejilla.Children.Add(columnaNombre);

        var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        columnaNombre.Children.Add(cabecera);

        var botonFicha = new Button
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 5, 0),
        };
        Clases(botonFicha, "icono", "enlace", "accion-ficha");
        botonFicha.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(botonFicha, "Ficha: estado y gestiones");
        // The null-conditional call and the as cast leave Data null when there is no current
        // application or the resource is not a Geometry. In that case the icon shows no shape
        // instead of throwing.
        botonFicha.Content = new PathIcon
        {
            Data = Application.Current?.FindResource("IconUsuarios") as Geometry,
            Width = 13,
            Height = 13,
            Opacity = 0.7,
        };
        cabecera.Children.Add(botonFicha);

        var nombre = Texto("Nombre");
        nombre.FontWeight = FontWeight.Bold;
        nombre.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(nombre, 1);
        cabecera.Children.Add(nombre);

        var detalle = Texto("Detalle", "sub");
        detalle.TextWrapping = TextWrapping.Wrap;
        columnaNombre.Children.Add(detalle);

        var sugerencias = new StackPanel();
        sugerencias.Bind(Visual.IsVisibleProperty, new Binding("TieneSugerencias"));
        sugerencias.Bind(ToolTip.TipProperty, new Binding("SugerenciasTooltip"));
        columnaNombre.Children.Add(sugerencias);

        var deberiaPedir = new TextBlock
        {
            Text = "Debería pedir:",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        Recurso(deberiaPedir, TextBlock.ForegroundProperty, "TextoAdvertencia");
        sugerencias.Children.Add(deberiaPedir);

        var listaSugerencias = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PredItemPedir>((_, _) => CrearItemPedir()),
        };
        listaSugerencias.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sugerencias"));
        sugerencias.Children.Add(listaSugerencias);

        // Sits indented under the list and shows only while HaySugerenciasRestantes is true.
        var restantes = Texto("SugerenciasRestantesTexto", "sub");
        restantes.Bind(Visual.IsVisibleProperty, new Binding("HaySugerenciasRestantes"));
        restantes.Margin = new Thickness(10, 1, 0, 0);
        sugerencias.Children.Add(restantes);

        // Columna 1: estado del cliente, una insignia por color.
        var estado = new Panel();
        Grid.SetColumn(estado, 1);
        estado.Children.Add(Insignia("verde", "EstadoVerde"));
        estado.Children.Add(Insignia("ambar", "EstadoAmbar"));
        estado.Children.Add(Insignia("rojo", "EstadoRojo"));
        estado.Children.Add(Insignia("azul", "EstadoAzul"));
        estado.Children.Add(Insignia("gris", "EstadoGris"));
        rejilla.Children.Add(estado);

        // Columna 2: último pedido.
        var ultimoPedido = new StackPanel();
        Grid.SetColumn(ultimoPedido, 2);
        var ultimoPedidoTexto = Texto("UltimoPedido");
        ultimoPedidoTexto.FontSize = 13;
        ultimoPedido.Children.Add(ultimoPedidoTexto);
        ultimoPedido.Children.Add(Texto("UltimoPedidoDetalle", "sub"));
        rejilla.Children.Add(ultimoPedido);

        // Columna 3: frecuencia.
        var frecuencia = new StackPanel();
        Grid.SetColumn(frecuencia, 3);
        var frecuenciaTexto = Texto("Frecuencia");
        frecuenciaTexto.FontSize = 13;
        frecuencia.Children.Add(frecuenciaTexto);
        frecuencia.Children.Add(Texto("FrecuenciaDetalle", "sub"));
        rejilla.Children.Add(frecuencia);

        // Columna 4: próximo pedido previsto.
        var proximo = new StackPanel();
        Grid.SetColumn(proximo, 4);
        var proximoTexto = Texto("ProximoPedido");
        proximoTexto.FontSize = 13;
        proximo.Children.Add(proximoTexto);

        // The same ProximoPedidoDias value is bound three times with different colours.
        // ProximoPedidoVencido, ProximoPedidoEnPlazo and ProximoPedidoSinFecha choose which copy
        // is visible.
        var vencido = Texto("ProximoPedidoDias");
        vencido.FontSize = 12;
        vencido.FontWeight = FontWeight.SemiBold;
        Recurso(vencido, TextBlock.ForegroundProperty, "TextoPeligro");
        vencido.Bind(Visual.IsVisibleProperty, new Binding("ProximoPedidoVencido"));
        proximo.Children.Add(vencido);

        var enPlazo = Texto("ProximoPedidoDias");
        enPlazo.FontSize = 12;
        enPlazo.FontWeight = FontWeight.SemiBold;
        Recurso(enPlazo, TextBlock.ForegroundProperty, "TextoExito");
        enPlazo.Bind(Visual.IsVisibleProperty, new Binding("ProximoPedidoEnPlazo"));
        proximo.Children.Add(enPlazo);

        var sinFecha = Texto("ProximoPedidoDias", "sub");
        sinFecha.Bind(Visual.IsVisibleProperty, new Binding("ProximoPedidoSinFecha"));
        proximo.Children.Add(sinFecha);
        rejilla.Children.Add(proximo);

        // Columnas 5 y 6: importe medio.
        var importe = Texto("ImporteMedio");
        importe.FontWeight = FontWeight.Bold;
        Grid.SetColumn(importe, 5);
        rejilla.Children.Add(importe);

        var importeDetalle = Texto("ImporteMedioDetalle", "sub");
        Grid.SetColumn(importeDetalle, 6);
        rejilla.Children.Add(importeDetalle);

        // Columna 7: tendencia.
        var tendencia = new Panel();
        Grid.SetColumn(tendencia, 7);

        var sube = new TextBlock { Text = "▲" };
        Recurso(sube, TextBlock.ForegroundProperty, "TextoExito");
        sube.Bind(Visual.IsVisibleProperty, new Binding("TendenciaSube"));
        tendencia.Children.Add(sube);

        var baja = new TextBlock { Text = "▼" };
        Recurso(baja, TextBlock.ForegroundProperty, "TextoPeligro");
        baja.Bind(Visual.IsVisibleProperty, new Binding("TendenciaBaja"));
        tendencia.Children.Add(baja);

        var estable = new TextBlock { Text = "—", Opacity = 0.6 };
        estable.Bind(Visual.IsVisibleProperty, new Binding("TendenciaEstable"));
        tendencia.Children.Add(estable);
        rejilla.Children.Add(tendencia);

        // Columna 8: acciones de contacto.
        var acciones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(acciones, 8);

        var botonWhatsApp = new Button();
        Clases(botonWhatsApp, "chico", "accion-wsp");
        botonWhatsApp.Bind(Control.TagProperty, new Binding());
        // Each contact button is hidden when its flag is false, so column 8 can show zero, one or
        // two buttons.
        botonWhatsApp.Bind(Visual.IsVisibleProperty, new Binding("TieneWhatsApp"));
        botonWhatsApp.Bind(ToolTip.TipProperty, new Binding("WhatsAppTooltip"));
        var textoWhatsApp = new TextBlock
        {
            Text = "WA",
            FontSize = 11,
            FontWeight = FontWeight.Bold,
        };
        Recurso(textoWhatsApp, TextBlock.ForegroundProperty, "TextoExito");
        botonWhatsApp.Content = textoWhatsApp;
        acciones.Children.Add(botonWhatsApp);

        var botonTelefono = new Button();
        Clases(botonTelefono, "chico", "accion-tel");
        botonTelefono.Bind(Control.TagProperty, new Binding());
        botonTelefono.Bind(Visual.IsVisibleProperty, new Binding("TieneTelefono"));
        ToolTip.SetTip(botonTelefono, "Llamar");
        botonTelefono.Content = new TextBlock { Text = "☎", FontSize = 12 };
        acciones.Children.Add(botonTelefono);
        rejilla.Children.Add(acciones);

        return fila;
    }

    /// <summary>
    /// Builds one coloured badge. The colour class styles it, rutaVisible names the boolean that
    /// shows it, and its text always comes from Estado, so every badge carries the same text.
    /// </summary>
    private static Border Insignia(string color, string rutaVisible)
    {
        var insignia = new Border();
        Clases(insignia, "badge", color);
        insignia.Bind(Visual.IsVisibleProperty, new Binding(rutaVisible));
        insignia.Child = Texto("Estado");
        return insignia;
    }

    /// <summary>
    /// Creates a TextBlock whose Text follows the given path. When no classes are passed, the loop
    /// in Clases adds nothing.
    /// </summary>
    private static TextBlock Texto(string ruta, params string[] clases)
    {
        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding(ruta));
        Clases(texto, clases);
        return texto;
    }

    private static void Clases(StyledElement elemento, params string[] clases)
    {
        foreach (var clase in clases)
            elemento.Classes.Add(clase);
    }

    /// <summary>
    /// A DynamicResourceExtension looks the key up through the resource tree and keeps following
    /// it, so the brush updates if that resource later changes, for example on a theme switch.
    /// </summary>
    private static void Recurso(Control control, AvaloniaProperty propiedad, string clave)
    {
        control.Bind(propiedad, new DynamicResourceExtension(clave));
    }
}
