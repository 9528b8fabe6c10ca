/*
 * One read-only row describing a purchase line. It carries the document, the supplier, the
 * quantity and unit cost, and whether the line was matched to a product. All properties are
 * init-only.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

public class LineaBandeja
{
    public string Fecha { get; init; } = "";
    public string Proveedor { get; init; } = "";
    public string Rut { get; init; } = "";
    public long CompraId { get; init; }
    /// <summary>Folio del documento de la compra.</summary>
    public string Folio { get; init; } = "";
    public string TipoDoc { get; init; } = "";
    public double Cantidad { get; init; }
    public double CostoUnit { get; init; }
    public long DetId { get; init; }
    public string DescProv { get; init; } = "";
    /// <summary>
    /// Nullable, so a row can carry no matched product id.
    /// </summary>
    public long? ProductoIdConciliado { get; init; }
    public string ProductoNombre { get; init; } = "";
    public bool Conciliado { get; init; }
}
