using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

// ─── Piezas comunes a los informes de compras a proveedor ────────────────────
// Los informes comparten reglas: qué documentos valen, la forma de los montos en
// pesos, los meses del año y la lista de años con datos. Definirlas una sola vez
// evita que se desajusten.
public static class ReportesComprasComun
{
    // Documentos que muestra el Consultor de documentos: ni anulados ni notas de
    // crédito electrónicas.
    public const string FacturasValidas =
        "IFNULL(borrado,0) = 0 AND UPPER(TRIM(pago)) <> 'ANULADO' " +
        "AND tipo_doc <> 'Nota de Crédito Electrónica'";

    /// <summary>
    /// Unlike FacturasValidas, this does not exclude electronic credit notes.
    /// </summary>
    public const string BoletasValidas =
        "IFNULL(borrado,0) = 0 AND UPPER(TRIM(pago)) <> 'ANULADO'";

    // Ventas a clientes (Consultor de ventas, VentasView).
    public const string VentasValidas =
        "IFNULL(borrado,0) = 0 AND es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO'";

    /// <summary>
    /// es-CL culture, shared by every amount these reports format.
    /// </summary>
    public static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");
    public static readonly string[] MesesNombres =
    {
        "Enero","Febrero","Marzo","Abril","Mayo","Junio",
        "Julio","Agosto","Septiembre","Octubre","Noviembre","Diciembre"
    };
    /// <summary>
    /// Same order as MesesNombres: index 0 is January.
    /// </summary>
    public static readonly string[] MesesAbr =
        { "Ene","Feb","Mar","Abr","May","Jun","Jul","Ago","Sep","Oct","Nov","Dic" };

    /// <summary>
    /// Rounds half away from zero before formatting, so 1234.5 becomes 1235 and prints as "1.235"
    /// with the es-CL group separator and no decimals.
    /// </summary>
    public static string NumberFormat(double v)
        => Math.Round(v, MidpointRounding.AwayFromZero).ToString("N0", Clp);

    public static string Plata(double v) => "$" + NumberFormat(v);

    /// <summary>Años con documentos en alguna de las tablas dadas, de menor a mayor.</summary>
    public static List<int> AniosCon(SqliteConnection cn, params string[] tablas)
    {
        // Each table contributes one SELECT joined by UNION, so a year with documents in several
        // tables is listed once; the table names go into the SQL as given.
        var union = string.Join(" UNION ", tablas.Select(t =>
            $"SELECT DISTINCT CAST(strftime('%Y', fecha) AS INTEGER) AS anio FROM {t} WHERE IFNULL(borrado,0) = 0"));
        // Rows whose date does not parse give a null year and are dropped; years up to 1900 are
        // also dropped, and the list is sorted ascending.
        return Db.Query(cn,
                $"SELECT anio FROM ({union}) AS tmp WHERE anio IS NOT NULL ORDER BY anio")
            .Select(r => Convert.ToInt32(r["anio"]))
            .Where(a => a > 1900)
            .Distinct()
            .OrderBy(a => a)
            .ToList();
    }

    // ObservableCollection.Clear/Add uno a uno dispara un redibujado por cada elemento.
    // SequenceEqual compara en orden y por el Equals del tipo, así que un recálculo
    // que da lo mismo no vuelve a pintar nada.
    public static void Sincronizar<T>(ObservableCollection<T> destino, IList<T> origen)
    {
        // Unchanged content returns here without touching the collection, so bound lists are not
        // redrawn.
        if (destino.SequenceEqual(origen)) return;
        destino.Clear();
        foreach (var x in origen) destino.Add(x);
    }
}
