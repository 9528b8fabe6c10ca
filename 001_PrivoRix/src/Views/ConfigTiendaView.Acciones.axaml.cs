/*
 * Builds, in code, the per-row controls of the store configuration view. One shared builder makes
 * the edit and delete buttons for columns and for shipments, which differ only in their style
 * classes. A second builder makes a row that shows an available shipment's name and a button that
 * adds it. Each button takes its row's data item from its inherited DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ConfigTiendaView : UserControl
{
    // Botones de editar y eliminar para cada columna
    private Control ConstruirAccionesColumna()
    {
        return ConstruirAcciones("accion-editar-col", "accion-eliminar-col");
    }

    // Botones de editar y eliminar para cada envío
    private Control ConstruirAccionesEnvio()
    {
        return ConstruirAcciones("accion-editar-envio", "accion-eliminar-envio");
    }

    /// <summary>
    /// The two class names are the only difference between the column and shipment variants. They
    /// let styles or code tell the buttons of each list apart.
    /// </summary>
    private Control ConstruirAcciones(string claseEditar, string claseEliminar)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var editar = new Button { Padding = new Thickness(7, 5, 7, 5) };
        panel.Children.Add(editar);
        editar.Classes.Add("icono");
        editar.Classes.Add(claseEditar);
        // A Binding with no path binds Tag to the button's own DataContext, so each button carries
        // the row item it was created for.
        editar.Bind(TagProperty, new Binding());
        ToolTip.SetTip(editar, "Editar");
        editar.Content = new PathIcon
        {
            Data = this.FindResource("IconEditar") as Geometry,
            Width = 14,
            Height = 14
        };

        var eliminar = new Button { Padding = new Thickness(7, 5, 7, 5) };
        panel.Children.Add(eliminar);
        eliminar.Classes.Add("icono");
        eliminar.Classes.Add(claseEliminar);
        eliminar.Bind(TagProperty, new Binding());
        ToolTip.SetTip(eliminar, "Eliminar");
        var iconoEliminar = new PathIcon
        {
            Data = this.FindResource("IconBasurero") as Geometry,
            Width = 14,
            Height = 14
        };
        // Binding to the resource observable keeps the trash icon's color tracking TextoPeligro
        // even if that resource changes later.
        iconoEliminar.Bind(TemplatedControl.ForegroundProperty, iconoEliminar.GetResourceObservable("TextoPeligro"));
        eliminar.Content = iconoEliminar;

        return panel;
    }

    // Fila con el envío disponible y el botón para agregarlo
    private Control ConstruirFilaAgregarEnvio()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var texto = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        grid.Children.Add(texto);
        Grid.SetColumn(texto, 0);
        texto.Bind(TextBlock.TextProperty, new Binding("Nombre"));

        var agregar = new Button { Padding = new Thickness(7, 3, 7, 3) };
        grid.Children.Add(agregar);
        Grid.SetColumn(agregar, 1);
        // The command lives on the enclosing UserControl's DataContext, not on the row item, so
        // the binding walks up to the nearest UserControl. The row item itself is passed as the
        // parameter.
        agregar.Bind(Button.CommandProperty, new Binding("DataContext.AgregarEnvioCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        agregar.Bind(Button.CommandParameterProperty, new Binding());
        agregar.Content = new TextBlock
        {
            Text = "Agregar →",
            FontSize = 11
        };

        return grid;
    }
}
