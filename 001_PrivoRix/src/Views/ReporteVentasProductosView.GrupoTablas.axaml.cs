/*
 * Builds in code the visual for one group of tables in the sales report: a heading bound to
 * Titulo, shown only while TieneTitulo is true, above an ItemsControl that renders each RvpTablaVm
 * in Tablas through CrearTabla. The bindings name no source, so they resolve against the
 * DataContext the returned panel inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Reporte de ventas productos.
/// </summary>
public partial class ReporteVentasProductosView : UserControl
{
    public ReporteVentasProductosView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Grupo de tablas: título opcional seguido de la lista de tablas del grupo.
    /// </summary>
    private static Control CrearGrupoTablas()
    {
        var titulo = new TextBlock
        {
            FontSize = 16d,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(2d, 14d, 0d, 8d)
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        titulo.Bind(Visual.IsVisibleProperty, new Binding("TieneTitulo"));

        // The template ignores its item argument; each table control reaches its RvpTablaVm
        // through the DataContext that ItemsControl assigns per item.
        var tablas = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<RvpTablaVm>((_, _) => CrearTabla())
        };
        tablas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tablas"));

        // A vertical stack keeps the optional title above the tables.
        var panel = new StackPanel();
        panel.Children.Add(titulo);
        panel.Children.Add(tablas);
        return panel;
    }
}
