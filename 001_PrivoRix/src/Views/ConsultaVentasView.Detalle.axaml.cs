/*
 * Builds in code the controls for a sale's detail inside ConsultaVentasView: a voucher and client
 * summary, an amounts row, an empty action panel, a ticket-print button and a status line. Each
 * builder returns new instances and keeps no shared state, so repeated calls never share controls.
 * Their bindings resolve against the DataContext the control inherits once it is placed in the
 * tree, so text stays empty until then. Only the ticket button reaches past its own item, taking
 * its command from the nearest ItemsControl while passing the item itself as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ConsultaVentasView : UserControl
{
    // AXAML: <StackPanel Margin="8,3" VerticalAlignment="Center">
    private Control BuildResumenVenta()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(8d, 3d, 8d, 3d),
            VerticalAlignment = VerticalAlignment.Center
        };

        // AXAML: <TextBlock Text="{Binding ComprobanteRef}" FontSize="12" TextWrapping="Wrap" />
        var comprobante = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        comprobante.Bind(TextBlock.TextProperty, new Binding("ComprobanteRef"));
        panel.Children.Add(comprobante);

        // AXAML: <TextBlock Text="{Binding ClienteResumen}" FontSize="11" TextWrapping="Wrap" Opacity="0.65" IsVisible="{Binding TieneCliente}" />
        var cliente = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.65
        };
        cliente.Bind(TextBlock.TextProperty, new Binding("ClienteResumen"));
        // When TieneCliente is false the client line is hidden, and the StackPanel gives it no
        // space, so only the voucher line remains.
        cliente.Bind(IsVisibleProperty, new Binding("TieneCliente"));
        panel.Children.Add(cliente);

        return panel;
    }

    // AXAML: <Grid ColumnDefinitions="Auto,*,Auto">
    private Control BuildImportes()
    {
        // Caption and total size to their content and the value column takes whatever width is
        // left between them, so a long value wraps or is clipped rather than pushing the total off
        // the row.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };

        // AXAML: <TextBlock Grid.Column="0" Classes="label" Text="{Binding ImporteCaption}" />
        var caption = new TextBlock();
        caption.Classes.Add("label");
        Grid.SetColumn(caption, 0);
        caption.Bind(TextBlock.TextProperty, new Binding("ImporteCaption"));
        grid.Children.Add(caption);

        // AXAML: <TextBlock Grid.Column="1" Text="{Binding ImporteValor}" FontSize="11" Margin="10,0,0,0" Opacity="0.8" />
        var valor = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(10d, 0d, 0d, 0d),
            Opacity = 0.8
        };
        Grid.SetColumn(valor, 1);
        valor.Bind(TextBlock.TextProperty, new Binding("ImporteValor"));
        grid.Children.Add(valor);

        // AXAML: <TextBlock Grid.Column="2" Text="{Binding ImporteTotalValor}" FontSize="11.5" FontWeight="SemiBold" Foreground="{DynamicResource VerdeTotal}" />
        var total = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(total, 2);
        total.Bind(TextBlock.TextProperty, new Binding("ImporteTotalValor"));
        // A resource observable tracks the lookup from this control's position, so the brush
        // follows later changes to VerdeTotal, as a dynamic resource would.
        total.Bind(TextBlock.ForegroundProperty, total.GetResourceObservable("VerdeTotal"));
        grid.Children.Add(total);

        return grid;
    }

    // AXAML: <WrapPanel />
    private Panel BuildPanelAcciones()
    {
        // Returned with no children; anything shown in it must be added by the caller.
        return new WrapPanel();
    }

    // AXAML: <Button Classes="violeta" Margin="6,0,0,6" Padding="14,7" ToolTip.Tip="{Binding EsVentaSeleccionadaFinalizada}" Command="{Binding $parent[ItemsControl].((vm:ConsultaVentasViewModel)DataContext).ImprimirTicketCommand}" CommandParameter="{Binding}">
    private Control BuildBotonTicket()
    {
        var button = new Button
        {
            Margin = new Thickness(6d, 0d, 0d, 6d),
            Padding = new Thickness(14d, 7d, 14d, 7d)
        };
        button.Classes.Add("violeta");
        button.Bind(ToolTip.TipProperty, new Binding("EsVentaSeleccionadaFinalizada"));
        // The row's own DataContext does not supply this command, so the path walks up to the
        // nearest ItemsControl and reads the command from that control's DataContext; with no such
        // ancestor the binding has no source and no command is set.
        button.Bind(Button.CommandProperty, new Binding("DataContext.ImprimirTicketCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty binding targets the DataContext itself, so the command receives the whole row
        // object, not one of its properties.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // AXAML: <Button.Content><StackPanel Orientation="Horizontal" Spacing="8" HorizontalAlignment="Center">
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8.0,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        button.Content = content;

        // AXAML: <PathIcon Classes="btn-icon" Data="{StaticResource IconDocumentoTexto}" />
        var icon = new PathIcon();
        icon.Classes.Add("btn-icon");
        // Looked up once, at build time, from this view; a missing key leaves the icon without
        // geometry.
        if (this.TryFindResource("IconDocumentoTexto", out var iconData))
        {
            // A resource that is not a Geometry becomes null here, which also leaves the icon
            // blank.
            icon.Data = iconData as Geometry;
        }
        content.Children.Add(icon);

        // AXAML: <TextBlock Text="{Binding TicketActionLabel}" />
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("TicketActionLabel"));
        content.Children.Add(label);

        return button;
    }

    // AXAML: <TextBlock Text="{Binding}" FontSize="13" TextWrapping="Wrap" />
    private Control BuildEstado()
    {
        var text = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        // With no path the text is the DataContext itself, so a string item is shown as it is and
        // any other object through its string form.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }
}
