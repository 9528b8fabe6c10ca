using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

// Lo propio de ReporteVentasProductosView.GrupoTablas.axaml.cs (su constructor repite el de .axaml.cs) y las
// filas de las dos presentaciones, que las vistas de .Tabla nombran.
public partial class ReporteVentasProductosView : UserControl
{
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
        // Bindings carry no source, so they resolve against the group item set as DataContext.
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        // A hidden heading takes no space in the stack, so untitled groups start directly with
        // their tables.
        titulo.Bind(Visual.IsVisibleProperty, new Binding("TieneTitulo"));

        // The template applies only to RvpTablaVm items, building a new control for each one.
        var tablas = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<RvpTablaVm>((_, _) => CrearTablaVentasProductos())
        };
        tablas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tablas"));

        var panel = new StackPanel();
        panel.Children.Add(titulo);
        panel.Children.Add(tablas);
        return panel;
    }

    // Una celda de fila: columna, texto y, si se dan, la clase atenuada y la de negativo.
    private static TextBlock CeldaFila(int columna, string texto, bool derecha = true,
        string? atenuada = null, bool negativo = false)
    {
        var celda = new TextBlock();
        Grid.SetColumn(celda, columna);
        celda.Classes.Add("cel");
        if (derecha) celda.Classes.Add("der");
        celda.Bind(TextBlock.TextProperty, new Binding(texto));
        if (atenuada != null) celda.BindClass("muted", new Binding(atenuada), null!);
        if (negativo) celda.BindClass("neg", new Binding("Negativo"), null!);
        return celda;
    }

    private static Border FilaConBorde(Grid fila)
    {
        var borde = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 4, 0, 4),
            Child = fila
        };
        borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("LineaSuave"));
        return borde;
    }

    /// <summary>Una línea de venta (RvpFilaDetalleVm), en las columnas del encabezado detallado.</summary>
    private static Control CrearFilaDetalle()
    {
        var fila = NuevaFila(ColumnasDetalle);
        fila.Children.Add(CeldaFila(0, "Fecha", false));
        fila.Children.Add(CeldaFila(1, "VentaId", false));
        fila.Children.Add(CeldaFila(2, "Producto", false));
        fila.Children.Add(CeldaFila(3, "EstadoPago", false));
        fila.Children.Add(CeldaFila(4, "Cantidad"));
        fila.Children.Add(CeldaFila(5, "Unidad", false));
        fila.Children.Add(CeldaFila(6, "Subtotal"));
        var costo = CeldaFila(7, "Costo", true, "SinCosto");
        costo.Bind(ToolTip.TipProperty, new Binding("TipCosto"));
        fila.Children.Add(costo);
        fila.Children.Add(CeldaFila(8, "MargenTxt", true, "SinCosto", true));
        fila.Children.Add(CeldaFila(9, "Pct", true, "SinCosto", true));
        fila.Children.Add(CeldaFila(10, "Recargo", true, "SinCosto", true));
        return FilaConBorde(fila);
    }

    /// <summary>Un producto del general (RvpFilaGeneralVm), con el aviso si le falta costo.</summary>
    private static Control CrearFilaGeneral()
    {
        var fila = NuevaFila(ColumnasGeneral);
        var nombre = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Margin = new Thickness(4, 0) };
        var texto = new TextBlock { Margin = new Thickness(0) };
        texto.Classes.Add("cel");
        texto.Bind(TextBlock.TextProperty, new Binding("Producto"));
        nombre.Children.Add(texto);
        var aviso = new PathIcon { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center };
        aviso.Bind(PathIcon.DataProperty, aviso.GetResourceObservable("IconAlerta"));
        aviso.Bind(PathIcon.ForegroundProperty, aviso.GetResourceObservable("TextoAdvertencia"));
        aviso.Bind(Visual.IsVisibleProperty, new Binding("SinCosto"));
        ToolTip.SetTip(aviso, "Parte de las ventas de este producto no tiene costo cargado");
        nombre.Children.Add(aviso);
        fila.Children.Add(nombre);
        fila.Children.Add(CeldaFila(1, "Cantidad"));
        fila.Children.Add(CeldaFila(2, "Unidad", false));
        fila.Children.Add(CeldaFila(3, "VentaUnit"));
        fila.Children.Add(CeldaFila(4, "Subtotal"));
        fila.Children.Add(CeldaFila(5, "CostoUnit", true, "Nada"));
        fila.Children.Add(CeldaFila(6, "CostoTotal", true, "Nada"));
        fila.Children.Add(CeldaFila(7, "MargenTxt", true, "Nada", true));
        fila.Children.Add(CeldaFila(8, "GananciaUnit", true, "Nada", true));
        fila.Children.Add(CeldaFila(9, "Pct", true, "Nada", true));
        fila.Children.Add(CeldaFila(10, "Recargo", true, "Nada", true));
        return FilaConBorde(fila);
    }
}
