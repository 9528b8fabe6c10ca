/*
 * Code-behind for a plant terminal screen. It forwards tab clicks to the view model's pane
 * command, resets the scan state and puts keyboard focus back on the operator input, and builds a
 * task row in code. Every part of that row gets its values through bindings to the row's data
 * item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Resources;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class TerminalPlantaView : UserControl
{
    public TerminalPlantaView() => this.InitializeComponent(
    )
    ;

    /// <summary>
    /// Each tab button names its pane in Tag. Nothing happens unless DataContext is a
    /// ProduccionViewModel whose command accepts that name.
    /// </summary>
    private void OnTab(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        // A non-string Tag is passed in its ToString form, and a null Tag falls back to
        // "Produccion".
        var p = b.Tag?.ToString() ?? "Produccion";
        if (DataContext is ProduccionViewModel pv && pv.ElegirPaneCommand.CanExecute(p))
            pv.ElegirPaneCommand.Execute(p);
    }

    /// <summary>
    /// Clears the error and the scan text before asking the view model to refresh focus, then
    /// focuses the operator box.
    /// </summary>
    private void OnVueltaAlScaneo(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ProduccionViewModel pv)
        {
            pv.LimpiarError();
            pv.ErrorEscaneo = string.Empty;
            pv.InputEscaneo = string.Empty;
            pv.RefrescarFoco();
        }
        // The box is searched for from the top-level window, not from this control. The focus step
        // runs even when DataContext is not a ProduccionViewModel, and focus stays where it is if
        // nothing is found.
        if (TopLevel.GetTopLevel(this)?.FindControl<TextBox>("InputOperario") is { } op)
            op.Focus();
    }

    /// <summary>
    /// Fila de una tarea: botón grande con número, texto y detalle,
    /// más el botón de instrucción a la derecha.
    /// </summary>
    private static Control CrearFilaTarea()
    {
        // The task button takes whatever width remains, and the instruction button sizes to its
        // content.
        var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        fila.Bind(Layoutable.MarginProperty, new Binding("Margen"));

        var tarea = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            MinHeight = 58,
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 0, 8),
        };
        tarea.Classes.Add("tp-tarea");
        // An empty Binding puts the row's data item itself into Tag.
        tarea.Bind(Control.TagProperty, new Binding());
        // A task that is no longer pending disables its button, and the badge below is hidden by
        // the same flag.
        tarea.Bind(InputElement.IsEnabledProperty, new Binding("Pendiente"));
        tarea.Bind(Button.BackgroundProperty, new Binding("Fondo"));

        var contenido = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var insignia = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17),
            BorderThickness = new Thickness(2),
        };
        // The brush follows the "BotonBorde" resource, so it changes when that resource changes.
        insignia.Bind(Border.BorderBrushProperty, insignia.GetResourceObservable("BotonBorde"));
        insignia.Bind(Visual.IsVisibleProperty, new Binding("Pendiente"));

        var numero = new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF107C10)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        numero.Bind(TextBlock.TextProperty, new Binding("Numero"));
        insignia.Child = numero;
        contenido.Children.Add(insignia);

        var texto = new TextBlock
        {
            FontSize = 18,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0),
        };
        Grid.SetColumn(texto, 1);
        texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
        contenido.Children.Add(texto);

        var detalle = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(detalle, 2);
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Classes.Add("label");
        contenido.Children.Add(detalle);

        tarea.Content = contenido;
        fila.Children.Add(tarea);

        var instruccion = new Button
        {
            MinHeight = 58,
            Margin = new Thickness(8, 0, 0, 8),
            Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(10),
            Content = new TextBlock { Text = "¿Cómo se hace?", FontSize = 15 },
        };
        // Column 1 of the outer grid places this button to the right of the task button.
        Grid.SetColumn(instruccion, 1);
        instruccion.Classes.Add("tp-instr");
        instruccion.Bind(Control.TagProperty, new Binding());
        // When it is hidden, the task button's star column still holds its width and the Auto
        // column collapses.
        instruccion.Bind(Visual.IsVisibleProperty, new Binding("TieneInstruccion"));
        ToolTip.SetTip(instruccion, "Ver la instrucción y la foto");
        fila.Children.Add(instruccion);

        return fila;
    }
}
