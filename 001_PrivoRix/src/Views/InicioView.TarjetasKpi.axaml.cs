/*
 * Builds the home view's KPI cards in code and handles their clicks. Each card binds its icon,
 * title, value, chart and footnote by name to the item set as its data context. On load, the view
 * model's asynchronous load starts without being awaited. A card click opens the module named in
 * the card's Tag, and the overdue click acts on the messages page only if that page is already
 * showing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{

    /// <summary>Arranca la carga de los KPIs.</summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // KPIs en segundo plano.
        if (DataContext is InicioViewModel vm) _ = vm.CargarAsync();
    }

    /// <summary>Cartera: ir al centro de mensajes de WhatsApp y abrir la
    /// conversación de la persona del contacto.</summary>
    private void OnVencidoClick(object? sender, PointerReleasedEventArgs e)
    {
        // The chain of checks means nothing happens unless the container's current page is already
        // the WhatsApp messages view; this handler does not navigate there itself.
        if (DataContext is InicioViewModel vm
            && MainWindow.ControlActual is ContenedorView c
            && c.PaginaActual is MensajesWhatsAppView centro)
            centro.AbrirChatPorDoc(vm.CarteraPersonaDoc);
    }

    /// <summary>Clic en un KPI: abre la pestaña correspondiente.</summary>
    private void OnKpiClick(object? sender, PointerReleasedEventArgs e)
    {
        // The click is ignored if the module opener is unset or the sender has no string Tag;
        // CrearTarjetaKpi sets no Tag, so whoever places the card must.
        if (MainWindow.AbrirModulo is not null
            && sender is Control c && c.Tag is string modulo)
            MainWindow.AbrirModulo(modulo);
    }

    /// <summary>Tarjeta de un KPI: icono y título, valor coloreado según su estado,
    /// mini gráfico y nota al pie.</summary>
    private static Control CrearTarjetaKpi()
    {
        // The card holds only relative bindings, so its DataContext must be a KPI item exposing
        // Icono, Titulo, Valor, Grafico, Detalle and the four Es flags.
        var tarjeta = new Border
        {
            Padding = new Thickness(14, 11, 14, 11),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        tarjeta.Classes.Add("card");

        var contenido = new StackPanel { Spacing = 2 };
        tarjeta.Child = contenido;

        var cabecera = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var icono = new PathIcon();
        icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
        icono.Width = 12;
        icono.Height = 12;
        icono.Opacity = 0.65;
        cabecera.Children.Add(icono);
        var titulo = new TextBlock();
        titulo.Classes.Add("label");
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        cabecera.Children.Add(titulo);
        contenido.Children.Add(cabecera);

        // Un mismo valor, con el color que toque según su estado.
        var valores = new Panel();
        // A Panel stacks these four copies in the same spot, so the flags must select exactly one;
        // if two are true they overlap, and if none is true no value shows.
        valores.Children.Add(CrearValorKpi("EsTotal", "VerdeTotal"));
        valores.Children.Add(CrearValorKpi("EsAcento", "Acento"));
        valores.Children.Add(CrearValorKpi("EsAdvertencia", "TextoAdvertencia"));
        // With a null resource, no Foreground is bound, so the text keeps the colour from its
        // style or parent.
        valores.Children.Add(CrearValorKpi("EsNormal", null));
        contenido.Children.Add(valores);

        var grafico = new LienzoGrafico();
        grafico.Bind(LienzoGrafico.FuenteProperty, new Binding("Grafico"));
        grafico.Height = 46;
        grafico.Margin = new Thickness(0, 4, 0, 0);
        contenido.Children.Add(grafico);

        var pie = new TextBlock { FontSize = 9.5, Opacity = 0.55 };
        pie.Classes.Add("label");
        pie.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        // Long notes are cut to the card's width with an ellipsis.
        pie.TextTrimming = TextTrimming.CharacterEllipsis;
        contenido.Children.Add(pie);

        return tarjeta;
    }

    private static TextBlock CrearValorKpi(string visible, string? recursoColor)
    {
        var valor = new TextBlock();
        valor.Classes.Add("kpi-grande");
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        valor.Bind(Visual.IsVisibleProperty, new Binding(visible));
        if (recursoColor is not null)
            valor.Bind(TextBlock.ForegroundProperty, valor.GetResourceObservable(recursoColor));
        return valor;
    }
}
