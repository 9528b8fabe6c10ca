/*
 * Builds in code three data-bound control trees for the start view: a task row, a progress card
 * and a list card. Every binding in them resolves against the DataContext each control inherits,
 * so the data object behind each one must supply the bound properties (Titulo, Porcentaje,
 * Elementos and so on). The items panels come from separate factory methods, so each ItemsControl
 * gets its own panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{

    /// <summary>
    /// Column 0 holds the fixed-size finish button and column 2 the due date, both sized to their
    /// content. The star column between them takes the remaining width, which lets long titles trim
    /// with an ellipsis.
    /// </summary>
    private static Control CrearFilaTarea()
    {
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            Height = 44
        };

        var terminar = new Button
        {
            Width = 26,
            Height = 26,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        terminar.Classes.Add("marcar-tarea");
        // The path goes through the row's data object, so that object must expose a Panel property
        // carrying TerminarTareaCommand. The empty binding on the next line passes the row's data
        // object itself as the command parameter.
        terminar.Bind(Button.CommandProperty, new Binding("Panel.TerminarTareaCommand"));
        terminar.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(terminar, "Terminar la tarea");

        var icono = new PathIcon { Width = 16, Height = 16, Opacity = 0.55 };
        // A resource observable updates the icon geometry whenever the CrmCirculo resource
        // changes.
        icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("CrmCirculo"));
        terminar.Content = icono;
        fila.Children.Add(terminar);

        var textos = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(textos, 1);

        var titulo = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        textos.Children.Add(titulo);

        var subtitulo = new TextBlock
        {
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitulo.Classes.Add("label");
        subtitulo.Bind(TextBlock.TextProperty, new Binding("Subtitulo"));
        textos.Children.Add(subtitulo);
        fila.Children.Add(textos);

        var vencimiento = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 14, 0)
        };
        Grid.SetColumn(vencimiento, 2);
        vencimiento.Bind(TextBlock.TextProperty, new Binding("Vencimiento"));
        // Adds the alerta class while Vencida is true and removes it when it turns false, so
        // styles can mark overdue tasks.
        vencimiento.BindClass("alerta", new Binding("Vencida"), null);
        fila.Children.Add(vencimiento);

        return fila;
    }

    private static Control CrearTarjetaProgreso()
    {
        var tarjeta = new StackPanel { Spacing = 6 };

        // The template calls CrearPanelProgreso to build the panel, giving this ItemsControl a
        // UniformGrid of its own.
        var elementos = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CrearPanelProgreso)
        };
        elementos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Elementos"));
        tarjeta.Children.Add(elementos);

        // Minimum is left at its default of 0, so Porcentaje reads as a percentage: a value of 42
        // fills 42% of the bar.
        var progreso = new ProgressBar { Maximum = 100 };
        progreso.Bind(RangeBase.ValueProperty, new Binding("Porcentaje"));
        tarjeta.Children.Add(progreso);

        var detalle = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3
        };
        detalle.Classes.Add("label");
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        tarjeta.Children.Add(detalle);

        return tarjeta;
    }

    private static Panel? CrearPanelProgreso()
    {
        var panel = new UniformGrid();
        // The panel inherits the card's DataContext, so Columnas comes from the same data object
        // that supplies Elementos.
        panel.Bind(UniformGrid.ColumnsProperty, new Binding("Columnas"));
        return panel;
    }

    private static Control CrearTarjetaLista()
    {
        var tarjeta = new StackPanel { Spacing = 4 };

        var elementos = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CrearPanelLista)
        };
        elementos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Elementos"));
        tarjeta.Children.Add(elementos);

        var resumen = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        resumen.Classes.Add("label");
        // Resumen wraps under the items rather than trimming, because no line limit is set here,
        // unlike Detalle on the progress card.
        resumen.Bind(TextBlock.TextProperty, new Binding("Resumen"));
        tarjeta.Children.Add(resumen);

        return tarjeta;
    }
}
