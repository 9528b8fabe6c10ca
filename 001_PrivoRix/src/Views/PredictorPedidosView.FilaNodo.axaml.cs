/*
 * Code-behind for the order predictor view that builds its node rows in code and manages focus for
 * the detail modal. When the DataContext becomes a PredictorPedidosViewModel, the view watches
 * DetalleAbierto and focuses ModalDetalle whenever it turns true. CrearFilaNodo builds one
 * tree-node row with bindings relative to the row's DataContext, so a single builder serves every
 * node.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PredictorPedidosView : UserControl
{
    public PredictorPedidosView() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Columna de conceptos: al menos TablaMinima de ancho (más que eso si la
    /// vista sobra) para que, en vistas estrechas, las columnas fijas no se
    /// pisen entre sí.
    /// </summary>
    private void OnTablaSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // MinWidth keeps the grid free to stretch to wider views. Example: with a 450-wide
        // grid and a minimum of 600, the width becomes 600.
        if (sender is Grid tabla)
            tabla.MinWidth = TablaMinima;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is not PredictorPedidosViewModel vm) return;
        vm.PropertyChanged += (_, pe) =>
        {
            // Focus moves only when DetalleAbierto is true, so closing the detail leaves focus
            // alone; posting at Input priority sets focus later through the dispatcher rather than
            // inside the change notification.
            if (pe.PropertyName == "DetalleAbierto" && vm.DetalleAbierto)
                Dispatcher.UIThread.Post(() => ModalDetalle.Focus(), DispatcherPriority.Input);
        };
    }

    private static Control CrearFilaNodo()
    {
        // Columns are a fixed 18 for the chevron, Auto for the checkbox, star for the name and
        // Auto for the summary, so the name gets the leftover width and is the part trimmed with
        // an ellipsis.
        var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("18,Auto,*,Auto") };
        fila.Bind(Layoutable.MarginProperty, new Binding("Sangria"));
        fila.Bind(Visual.OpacityProperty, new Binding("Opacidad"));

        var chevron = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chevron, 0);
        chevron.Classes.Add("enlace");
        chevron.Classes.Add("nodo-chevron");
        // A path-less Binding puts the node itself in Tag, so whatever handles the button can tell
        // which node it belongs to.
        chevron.Bind(Control.TagProperty, new Binding());
        // Leaf nodes hide the chevron, but the fixed 18-wide column still reserves its space,
        // keeping checkboxes aligned across rows.
        chevron.Bind(Visual.IsVisibleProperty, new Binding("TieneHijos"));
        var flecha = new TextBlock { Opacity = 0.6 };
        flecha.Bind(TextBlock.TextProperty, new Binding("Chevron"));
        chevron.Content = flecha;
        fila.Children.Add(chevron);

        var casilla = new CheckBox { IsThreeState = false, MinHeight = 0, Padding = new Thickness(4, 0, 4, 0) };
        Grid.SetColumn(casilla, 1);
        casilla.Classes.Add("nodo-check");
        casilla.Bind(Control.TagProperty, new Binding());
        // OneWay means a click never writes Marcado back; the box only mirrors Marcado, and the
        // display resyncs whenever that property changes.
        casilla.Bind(CheckBox.IsCheckedProperty, new Binding("Marcado") { Mode = BindingMode.OneWay });
        fila.Children.Add(casilla);

        var centro = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(centro, 2);
        var nombre = new TextBlock { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        // PredictorConv.Negrita maps the Negrita value to the FontWeight that TextBlock needs.
        nombre.Bind(TextBlock.FontWeightProperty, new Binding("Negrita") { Converter = PredictorConv.Negrita });
        nombre.Bind(ToolTip.TipProperty, new Binding("Nombre"));
        centro.Children.Add(nombre);
        var etiqueta = new Border();
        etiqueta.Classes.Add("rec");
        etiqueta.Bind(Visual.IsVisibleProperty, new Binding("TieneRecomendacion"));
        var textoEtiqueta = new TextBlock();
        textoEtiqueta.Bind(TextBlock.TextProperty, new Binding("Recomendacion"));
        etiqueta.Child = textoEtiqueta;
        centro.Children.Add(etiqueta);
        fila.Children.Add(centro);

        var resumen = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) };
        Grid.SetColumn(resumen, 3);
        resumen.Classes.Add("sub");
        resumen.Bind(TextBlock.TextProperty, new Binding("Resumen"));
        // The row shows the short Resumen, while hovering reveals the longer ResumenDetalle.
        resumen.Bind(ToolTip.TipProperty, new Binding("ResumenDetalle"));
        fila.Children.Add(resumen);

        return fila;
    }
}
