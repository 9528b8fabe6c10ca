/*
 * Builds in code the row template for a supplier sales report: a bordered seven-column grid of
 * text cells bound to row properties. FilaTemplate calls CrearFila for each row, and CrearFila
 * calls Celda once per column.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace PrivoRix.Views;

/// <summary>
/// Reporte de ventas por proveedor; cada fila muestra código, nombre e importes.
/// </summary>
public partial class ReporteVentasProveedorView : UserControl
{
    public ReporteVentasProveedorView() => InitializeComponent();

    /// <summary>Plantilla de cada fila del listado.</summary>
    internal static readonly FuncDataTemplate<object> FilaTemplate = new((_, _) => CrearFila());

    /// <summary>
    /// The template ignores its arguments and builds a fresh tree each time, so bindings resolve
    /// against the row's DataContext.
    /// </summary>
    private static Control CrearFila()
    {
        var borde = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(6, 6, 6, 6)
        };
        // Binding to the resource observable keeps the brush following "LineaSuave" if the
        // resource changes.
        borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("LineaSuave"));

        // The two star columns share leftover width 1.3 to 1; Celda indices 0–6 follow this order.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.3*,*,100,130,140,120,90")
        };
        // The row gets the "desconocido" class while EsDesconocido is true.
        grid.BindClass("desconocido", new Binding("EsDesconocido"), null!);

        grid.Children.Add(Celda(0, "Codigo", false));
        grid.Children.Add(Celda(1, "Nombre", false));
        grid.Children.Add(Celda(2, "Unidades", true));
        grid.Children.Add(Celda(3, "Ventas", true));
        grid.Children.Add(Celda(4, "Coste", true));
        grid.Children.Add(Celda(5, "Beneficio", true));
        grid.Children.Add(Celda(6, "MargenPorcentaje", true));

        borde.Child = grid;
        return borde;
    }

    private static TextBlock Celda(int columna, string ruta, bool numerica)
    {
        var texto = new TextBlock();
        Grid.SetColumn(texto, columna);
        texto.Classes.Add("cel");
        // Numeric cells also get "num", so styles can treat them apart from text cells.
        if (numerica)
            texto.Classes.Add("num");
        texto.Bind(TextBlock.TextProperty, new Binding(ruta));
        return texto;
    }
}
