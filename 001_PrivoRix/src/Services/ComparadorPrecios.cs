using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

public class SugerenciaComparador
{
    /// <summary>
    /// Tells whether Id refers to a catalogued product or to a purchase line with free description.
    /// </summary>
    public bool EsProducto { get; init; }          // true = producto catalogado; false = descripción de compra
    public long Id { get; init; }
    public string Codigo { get; init; } = "";
    public string Texto { get; init; } = "";
}

public class LineaComparador
{
    public long Id { get; init; }                  // id_compra_detalle
    public string Fecha { get; init; } = "";
    public string Folio { get; init; } = "";
    public string TipoDoc { get; init; } = "";     // tipo + tipo_despacho (F · guía)
    public string RutProveedor { get; init; } = "";
    public string Proveedor { get; init; } = "";
    public double Cantidad { get; init; }
    public string Descripcion { get; init; } = ""; // descripción con que figura en esa compra
    public double Neto { get; init; }              // costo neto unitario
    public double Subtotal { get; init; }          // costo neto unitario × cantidad + descuento
    public bool Exacto { get; init; }              // emparejó por id del producto
}

public class GrupoProveedor
{
    public string Nombre { get; init; } = "";
    public string Rut { get; init; } = "";
    public double Min { get; set; }
    public double Max { get; set; }
    public double Suma { get; set; }
    public int N { get; set; }
    /// <summary>
    /// Returns 0 when there are no lines instead of dividing by zero.
    /// </summary>
    public double Promedio => N > 0 ? Suma / N : 0;
    public string UltFecha { get; set; } = "";
    /// <summary>
    /// Only the most recent purchase with a net cost above 0 counts here, so a free line does not
    /// hide the last real price.
    /// </summary>
    public double Cantidad { get; set; }           // cantidad de la compra más reciente con neto > 0
    public double UltPrecio { get; set; }          // su costo neto unitario (lo que se pagó)
    /// <summary>
    /// Counts lines matched by product id, as opposed to lines matched only by description.
    /// </summary>
    public int Exactos { get; set; }               // líneas que emparejaron por id del producto
}
