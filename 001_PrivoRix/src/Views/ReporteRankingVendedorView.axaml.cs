/*
 * Keeps two grids in step with a ReporteRankingVendedorViewModel taken from DataContext. It
 * listens to that view model's PropertyChanged and reacts to only two properties: MostrarComision
 * toggles one column of the ranking grid, and Matriz rebuilds every column of the matrix grid. The
 * matrix has one vendor column, one column per entry in Periodos, and a total column. The handler
 * is moved from the old view model to the new one on each context change, so only the current one
 * can trigger rebuilds.
 */
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Vista del reporte de ranking de vendedores.
/// Arma la tabla del ranking y la matriz del rango multimes.
/// </summary>
public partial class ReporteRankingVendedorView : UserControl
{
    private readonly DataGrid _ranking;
    private readonly DataGrid _matriz;
    /// <summary>
    /// Remembered so the PropertyChanged handler can be detached from it when DataContext changes.
    /// </summary>
    private ReporteRankingVendedorViewModel? _vm;

    public ReporteRankingVendedorView()
    {
        InitializeComponent();
        // These names must match the x:Name values in the XAML markup.
        _ranking = this.FindControl<DataGrid>("TablaRanking")!;
        _matriz = this.FindControl<DataGrid>("TablaMatriz")!;

        DataContextChanged += (_, _) =>
        {
            // Detach first; otherwise a replaced view model would keep rebuilding this view.
            if (_vm is not null) _vm.PropertyChanged -= AlCambiarVm;
            _vm = DataContext as ReporteRankingVendedorViewModel;
            if (_vm is not null) _vm.PropertyChanged += AlCambiarVm;
            // Both run at once because the new view model may already hold values that raise no
            // further PropertyChanged. With a null context the commission column is hidden and the
            // matrix has no columns.
            ColumnaComision();
            ArmarMatriz();
        };
    }

    /// <summary>Clic afuera cierra el modal.</summary>
    private void FondoModal_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Closing works only through the view model's ModalVenta flag, which the view binds to.
        if (_vm is not null) _vm.ModalVenta = false;
    }

    private void AlCambiarVm(object? sender, PropertyChangedEventArgs e)
    {
        // Every other property name is ignored here.
        if (e.PropertyName == nameof(ReporteRankingVendedorViewModel.Matriz))
            ArmarMatriz();
        else if (e.PropertyName == nameof(ReporteRankingVendedorViewModel.MostrarComision))
            ColumnaComision();
    }

    /// <summary>
    /// Muestra o esconde la columna Comisión según MostrarComision del modelo
    /// de vista.
    /// </summary>
    private void ColumnaComision()
    {
        // The column is found by exact header text, accent included. If the header changes, no
        // column matches and the toggle does nothing.
        var columna = _ranking.Columns.FirstOrDefault(c => c.Header as string == "Comisión");
        // With no view model the column stays hidden.
        if (columna != null) columna.IsVisible = _vm?.MostrarComision ?? false;
    }

    /// <summary>
    /// Arma la matriz con sus columnas dinámicas: vendedor, los periodos que
    /// vengan en Periodos y el total. Punto de 11px más el nombre.
    /// </summary>
    private void ArmarMatriz()
    {
        // Clearing first lets repeated calls rebuild from scratch instead of adding duplicate
        // columns.
        _matriz.Columns.Clear();
        if (_vm is null) return;

        _matriz.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Vendedor",
            Width = DataGridLength.Auto,
            MinWidth = 170,
            CellTemplate = new FuncDataTemplate<MatrizVendedorRow>((f, _) =>
            {
                if (f is null) return null!;
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Margin = new Thickness(6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The 11px colour dot is drawn only when the row asks for it.
                if (f.ConColor)
                    panel.Children.Add(new Ellipse
                    {
                        Width = 11, Height = 11,
                        Fill = f.Pincel,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                panel.Children.Add(new TextBlock
                {
                    Text = f.Vendedor,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = f.EsTotal ? FontWeight.Bold : FontWeight.Normal
                });
                return panel;
            })
        });

        for (var i = 0; i < _vm.Periodos.Count; i++)
        {
            // Copying the index gives each lambda its own value. With three periods the cells read
            // Celda(0), Celda(1) and Celda(2). Capturing i directly would give every column the
            // final value 3.
            var indice = i;
            _matriz.Columns.Add(new DataGridTemplateColumn
            {
                Header = _vm.Periodos[i],
                Width = DataGridLength.Auto,
                MinWidth = 100,
                CellTemplate = new FuncDataTemplate<MatrizVendedorRow>((f, _) =>
                {
                    if (f is null) return null!;
                    return new TextBlock
                    {
                        Text = f.Celda(indice),
                        Margin = new Thickness(6, 0),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontWeight = f.EsTotal ? FontWeight.Bold : FontWeight.Normal
                    };
                })
            });
        }

        // Total cells are always semi-bold, even on non-total rows.
        _matriz.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Total",
            Width = DataGridLength.Auto,
            MinWidth = 110,
            CellTemplate = new FuncDataTemplate<MatrizVendedorRow>((f, _) =>
            {
                if (f is null) return null!;
                return new TextBlock
                {
                    Text = f.TotalTexto,
                    Margin = new Thickness(6, 0),
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
            })
        });
    }
}
