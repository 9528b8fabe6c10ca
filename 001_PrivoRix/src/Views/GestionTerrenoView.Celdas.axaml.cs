/*
 * Builds the cell templates for the task and expense-report grids in code and sends taps on those
 * grids to the view model. Each template creates fresh controls per cell and binds their
 * properties by name to the row item, so a row must expose the named properties for the cell to
 * show values. The action buttons also carry their row in Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class GestionTerrenoView : UserControl
{
    // Tap en la grilla de tareas → editar la tarea seleccionada.
    private void OnTareaTapped(object? sender, TappedEventArgs e)
    {
        // Acts on the grid's current selection, not on the tapped element; with no TareaRow
        // selected or a DataContext that is not the view model, the tap does nothing.
        if ((sender as DataGrid)?.SelectedItem is TareaRow t)
            (DataContext as GestionTerrenoViewModel)?.EditarTarea(t);
    }

    // Tap en la grilla de rendiciones → abrir la rendición seleccionada.
    private void OnRendicionTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as DataGrid)?.SelectedItem is RendicionRow r)
            (DataContext as GestionTerrenoViewModel)?.AbrirRendicion(r);
    }

    // Celda de acciones de la tarea: Terminar / Reabrir.
    private FuncDataTemplate<object> PlantillaAccionesTarea() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            // Both buttons are added to every row; their visibility follows the row's
            // PuedeTerminar and PuedeReabrir, so the row's state decides which ones appear.
            panel.Children.Add(BotonAccion(new[] { "fila", "verde", "cc-terminar" }, "✓ Terminada", "PuedeTerminar", "IconOk"));
            panel.Children.Add(BotonAccion(new[] { "fila", "cc-reabrir" }, "Reabrir", "PuedeReabrir", "IconConsulta"));
            return panel;
        });

    private Button BotonAccion(string[] clases, string tip, string visible, string icono)
    {
        var boton = new Button();
        boton.Classes.AddRange(clases);
        // A Binding with no path binds Tag to the row item itself, so code handling the button can
        // get the row from it.
        boton[!Control.TagProperty] = new Binding();
        ToolTip.SetTip(boton, tip);
        boton[!Visual.IsVisibleProperty] = new Binding(visible);
        // If the resource key is missing or is not a Geometry, the cast yields null and the icon
        // draws nothing.
        boton.Content = new PathIcon
        {
            Data = this.FindResource(icono) as Geometry,
            Width = 14,
            Height = 14
        };
        return boton;
    }

    // Badge de estado.
    private FuncDataTemplate<object> PlantillaEstado() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var badge = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(6, 0, 6, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The badge takes its background, text and text colour from the row's EstadoFondo,
            // EstadoTexto and EstadoColor.
            badge[!Border.BackgroundProperty] = new Binding("EstadoFondo");
            var texto = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            texto[!TextBlock.TextProperty] = new Binding("EstadoTexto");
            texto[!TextBlock.ForegroundProperty] = new Binding("EstadoColor");
            badge.Child = texto;
            return badge;
        });

    private FuncDataTemplate<object> PlantillaNombre() =>
        new FuncDataTemplate<object>((_, _) => CeldaTexto("Nombre", "ColorNombre", HorizontalAlignment.Left));

    private FuncDataTemplate<object> PlantillaMonto() =>
        new FuncDataTemplate<object>((_, _) => CeldaTexto("MontoTexto", "ColorMonto", HorizontalAlignment.Right));

    /// <summary>
    /// texto and color are binding paths, not literal values: for example, "MontoTexto" binds Text
    /// to the row's MontoTexto property.
    /// </summary>
    private static TextBlock CeldaTexto(string texto, string color, HorizontalAlignment alineacion)
    {
        var celda = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = alineacion,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        celda[!TextBlock.TextProperty] = new Binding(texto);
        celda[!TextBlock.ForegroundProperty] = new Binding(color);
        return celda;
    }
}
