using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

// Las celdas que las columnas del resumen y del detalle nombran (ReporteComprasProveedorProductoView.2):
// cada una recibe su fila y pinta su valor ya formateado.
public partial class ReporteComprasProveedorProductoView
{
    // Las dos grillas se arman en código y se registran por nombre en el NameScope de la vista.
    private DataGrid TablaResumen => this.FindControl<DataGrid>("TablaResumen")!;
    private DataGrid TablaDetalle => this.FindControl<DataGrid>("TablaDetalle")!;

    private static TextBlock Celda(string texto, bool numerica, bool fuerte = false)
    {
        var t = new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center };
        t.Classes.Add("cpp");
        if (numerica) t.Classes.Add("num");
        if (fuerte) t.Classes.Add("fuerte");
        return t;
    }

    /// <summary>El botón de la fila que filtra por ese proveedor o producto (lo atiende el manejador de clics).</summary>
    private static Control? CeldaExpandir(FilaCompraProvProd f, INameScope _)
    {
        if (f is null || !f.TieneAccion) return null;
        var b = new Button { Tag = f, Content = new PathIcon { Data = Icono("IconBuscar"), Width = 12, Height = 12 } };
        b.Classes.Add("fila");
        b.Classes.Add("cpp-tocar");
        ToolTip.SetTip(b, f.Accion);
        return b;
    }

    private static Control? CeldaNombre(FilaCompraProvProd f, INameScope _) => f is null ? null : Celda(f.NombreTxt, false, f.Resaltada);
    private static Control? CeldaCantidad(FilaCompraProvProd f, INameScope _) => f is null ? null : Celda(f.CantidadTxt, true);
    private static Control? CeldaPrecioPromedio(FilaCompraProvProd f, INameScope _) => f is null ? null : Celda(f.PrecioTxt, true);
    private static Control? CeldaNeto(FilaCompraProvProd f, INameScope _) => f is null ? null : Celda(f.NetoTxt, true, f.Resaltada);
    private static Control? CeldaTotal(FilaCompraProvProd f, INameScope _) => f is null ? null : Celda(f.TotalTxt, true, f.Resaltada);
    private static Control? CeldaPorcentaje(FilaCompraProvProd f, INameScope _) => f is null ? null : Celda(f.PctTxt, true);
    private static Control? CeldaDocumentos(FilaCompraProvProd f, INameScope _) => f is null ? null : Celda(f.DocumentosTxt, true);
    private static Control? CeldaUltimaCompra(FilaCompraProvProd f, INameScope _) => f is null ? null : Celda(f.UltimaTxt, false);

    /// <summary>El botón de la línea que abre el documento de compra en PDF.</summary>
    private static Control? CeldaIconoLinea(LineaCompraProvProd l, INameScope _)
    {
        if (l is null || !l.PuedeVer) return null;
        var b = new Button { Tag = l, Content = new PathIcon { Data = Icono("IconDocumentoTexto"), Width = 12, Height = 12 } };
        b.Classes.Add("icono");
        b.Classes.Add("fila");
        b.Classes.Add("cpp-doc");
        ToolTip.SetTip(b, "Ver el documento (PDF)");
        return b;
    }
}
