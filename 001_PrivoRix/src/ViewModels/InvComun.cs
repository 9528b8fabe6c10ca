using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Lo común a los listados: la cultura "es-CL", leer y mostrar números, los combos desde la
/// base de datos, la exportación a Excel y los movimientos de stock.
/// </summary>
public static class InvComun
{
    // "es-CL", pedido así cada vez que se formatea un número para el operador.
    public static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// El tope de lo que se acepta al escribir una cantidad o un precio: pasado el tope, lo
    /// escrito se toma como un error de tecleo y se avisa (`TopeCantidad`, `TopePrecio`).
    /// </summary>
    public const double MaxCantidad = 1_000_000;
    public const double MaxPrecio = 100_000_000;

    /// <summary>
    /// Los decimales con que se redondea y se muestra una cantidad.
    /// </summary>
    public const int DecCantidad = 3;

    /// <summary>
    /// Si lo que se escribe es un decimal claro con punto, el primer punto se cambia por la
    /// coma, el separador decimal de es-CL.
    /// </summary>
    public static string ComaDecimal(string? texto)
    {
        var t = texto ?? "";
        // Only a plain decimal like "2.5" or "2.5 kg" has its dot changed; "1.234.567" does not
        // match and is left alone.
        return Regex.IsMatch(t, @"^\s*[+\-−]?\d+\.\d+(\s*[%A-Za-zÁÉÍÓÚáéíóúñÑ.]*)?\s*$")
            ? ReemplazarPrimerPunto(t) : t;
    }

    private static string ReemplazarPrimerPunto(string t)
    {
        int p = t.IndexOf('.');
        return p >= 0 ? t[..p] + "," + t[(p + 1)..] : t;
    }

    /// <summary>El número como toda la app lo muestra: miles con punto, decimales con coma.</summary>
    public static string N2(double v) => v.ToString("N2", Cl);

    /// <summary>Los pesos sin decimales.</summary>
    public static string N0(double v) => Math.Round(v).ToString("N0", Cl);

    /// <summary>Un número, o "-" si es cero.</summary>
    public static string NumOGuion(double v) =>
        Math.Abs(v) < 0.00001 ? "-" : v.ToString("#,##0.##", Cl);

    /// <summary>
    /// Lee un número escrito como lo pide el operador: coma de decimal (es-CL) y puntos de miles
    /// opcionales (777.806,00); también acepta 1.234,56 o solo 123,45. Si lo escrito no
    /// es un número devuelve false en vez de un cero en silencio.
    /// </summary>
    public static bool LeerNumero(string? texto, out double valor)
    {
        valor = 0;
        // Spaces, non-breaking spaces and "$" are dropped, and Unicode minus and en dash become
        // "-", so pasted amounts still parse.
        string n = (texto ?? "").Trim().Replace(" ", "").Replace("\u00A0", "").Replace("$", "").Replace('−', '-').Replace('–', '-');
        if (n.Length == 0) return false;
        // With a comma present, every dot is a thousands mark: "777.806,00" becomes "777806.00".
        if (n.Contains(','))                                   // formato es-CL: coma decimal, punto de miles
        {
            n = n.Replace(".", "").Replace(",", ".");
        }
        else if (n.Count(c => c == '.') > 1 || Regex.IsMatch(n, @"^[+\-]?\d{1,3}(\.\d{3})+$"))
        {                                                       // 18.000 = miles es-CL
            n = n.Replace(".", "");
        }
        // Invariant culture after normalising, so the result does not depend on the machine's
        // locale.
        return double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out valor)
            && !double.IsNaN(valor) && !double.IsInfinity(valor);
    }

    /// <summary>
    /// Lee una cantidad con punto o coma como separador. Con los dos, el que cierra el número es
    /// el decimal y el otro los miles; con uno solo, si se repite es de miles y si no, el decimal.
    /// </summary>
    public static bool LeerCantidad(string? texto, out double valor)
    {
        valor = 0;
        string n = (texto ?? "").Trim().Replace(" ", "").Replace("\u00A0", "").Replace("$", "").Replace("%", "").Replace('−', '-').Replace('–', '-');
        if (n.Length == 0) return false;
        // Whichever separator comes last is taken as the decimal one: "1.234,5" and "1,234.5" both
        // give 1234.5.
        int ultComa = n.LastIndexOf(','), ultPunto = n.LastIndexOf('.');
        if (ultComa >= 0 && ultPunto >= 0)
        {
            int d = Math.Max(ultComa, ultPunto);
            // Everything before the last separator loses its marks, and only that last one becomes
            // the decimal point.
            n = n[..d].Replace(".", "").Replace(",", "") + "." + n[(d + 1)..];
        }
        else if (ultComa >= 0 || ultPunto >= 0)
        {
            char sep = ultComa >= 0 ? ',' : '.';
            // A single separator that repeats is thousands ("1.234.567" gives 1234567); if it
            // appears once it is the decimal ("1,5" gives 1.5).
            n = n.Count(c => c == sep) > 1 ? n.Replace(sep.ToString(), "") : n.Replace(sep, '.');
        }
        return double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out valor)
            && !double.IsNaN(valor) && !double.IsInfinity(valor);
    }

    /// <summary>Redondeo de la cantidad, el mismo en guardar y en comparar.</summary>
    public static double RedCantidad(double v) => Math.Round(v, DecCantidad);

    /// <summary>La cantidad para volcarla al campo de texto, con dos a tres decimales.</summary>
    public static string TxtCantidad(double v) => v.ToString("0.00#", Cl);

    /// <summary>
    /// El aviso cuando una cantidad pasa del tope, o null si está dentro.
    /// </summary>
    public static string? TopeCantidad(double v) => v > MaxCantidad ?
        $"La cantidad ingresada ({N2(v)}) parece un error de tecleo. El máximo permitido es {N0(MaxCantidad)} unidades." : null;

    /// <summary>
    /// Same rule as TopeCantidad, against MaxPrecio and shown in pesos.
    /// </summary>
    public static string? TopePrecio(double v) => v > MaxPrecio ?
        $"El precio ingresado (${N0(v)}) parece un error de tecleo. El máximo permitido es ${N0(MaxPrecio)}." : null;

    /// <summary>La casilla en blanco con que empieza un combo (Esta sucursal / Cliente / Ninguna...).</summary>
    public static ComboItem Vacio(string texto) => new(0, texto);

    /// <summary>Las sucursales no borradas, con las desactivadas marcadas.</summary>
    public static List<ComboItem> Sucursales(string vacio)
    {
        using var cn = Db.Open();
        var l = new List<ComboItem> { Vacio(vacio) };
        // Soft-deleted rows are left out; active branches come first, then each group is sorted by
        // name.
        foreach (var r in Db.Query(cn, @"SELECT id, nombre, activo FROM sucursales
                                          WHERE IFNULL(borrado, 0) = 0
                                          ORDER BY (activo = 1) DESC, nombre"))
            l.Add(new((long)r["id"], (string)r["nombre"] + (Convert.ToInt64(r["activo"] ?? 0L) == 1 ? "" : " (inactiva)")));
        return l;
    }

    /// <summary>Una tabla entera como items de combo (transportistas, condiciones de pago y demás).</summary>
    public static List<ComboItem> Tabla(string sql, string vacio)
    {
        using var cn = Db.Open();
        var l = new List<ComboItem> { Vacio(vacio) };
        // The SQL has to return columns named id and nombre; a null name shows as empty text.
        foreach (var r in Db.Query(cn, sql)) l.Add(new(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? ""));
        return l;
    }

    /// <summary>Los usuarios activos, para el filtro "Realizada por".</summary>
    public static List<ComboItem> Usuarios(string vacio) =>
        Tabla("SELECT id, usuario AS nombre FROM usuarios WHERE estado = 'Activo' ORDER BY usuario", vacio);

    /// <summary>
    /// La fecha y la hora como el operador las pide — dd-MM-aaaa y HH:mm, 24 horas, sin segundos.
    /// Lo que no se puede leer como fecha vuelve tal cual.
    /// </summary>
    public static string FechaHora(object? v) =>
        DateTime.TryParse(Convert.ToString(v), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd-MM-yyyy HH:mm") : Convert.ToString(v) ?? "";

    /// <summary>La fecha como el operador la pide — dd-MM-aaaa — en vez del ISO yyyy-MM-dd
    /// que sale de la tabla; acepta también la fecha y hora completas, o vuelve tal cual.</summary>
    public static string Fecha(object? v) =>
        DateTime.TryParse(Convert.ToString(v), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd-MM-yyyy") : Convert.ToString(v) ?? "";

    /// <summary>Lo que hay entre dos fechas del calendario, listo para meter en el SQL: desde el día mismo 00:00 y, si la hasta falta, hasta cien años.</summary>
    public static (string Desde, string Hasta) Rango(DateTime? desde, DateTime? hasta) =>
        ((desde ?? DateTime.MinValue.AddYears(1900)).ToString("yyyy-MM-dd") + " 00:00:00",
         (hasta ?? DateTime.Today.AddYears(100)).ToString("yyyy-MM-dd") + " 23:59:59");

    /// <summary>
    /// Vuelca las filas a Excel en la carpeta de descargas, con la fecha y hora en el nombre, y
    /// abre el archivo. El mensaje dice dónde quedó.
    /// </summary>
    public static (bool Ok, string Msg) Exportar(string nombreBase, string hoja,
        IReadOnlyList<string> encabezados, IEnumerable<IReadOnlyList<object?>> filas,
        IReadOnlyList<double>? anchos = null)
    {
        var lista = filas.ToList();
        // With no rows, no empty file is written.
        if (lista.Count == 0) return (false, "No hay resultados para exportar.");
        try
        {
            // The timestamp in the name and RutaLibre keep a new export from replacing an earlier
            // one.
            string ruta = Carpetas.RutaLibre($"{nombreBase}_{DateTime.Now:dd-MM-yyyy_HHmm}", ".xlsx");
            Xlsx.Guardar(ruta, hoja, encabezados, lista, anchos);
            Plataforma.AbrirEnSistema(ruta);
            return (true, $"Planilla guardada en {Carpetas.DescargasNombre}: {Path.GetFileName(ruta)}");
        }
        catch (Exception ex) { return (false, "No se pudo exportar a Excel: " + ex.Message); }
    }

    /* ---------------- Inventario ---------------- */

    /// <summary>El stock que hay hoy de un producto en una sucursal — 0 si no tiene fila.</summary>
    public static double StockEn(SqliteConnection cn, long productoId, long sucursalId) =>
        Db.Scalar<double>(cn, @"SELECT IFNULL((SELECT stock FROM inventarios WHERE producto_id = $p AND sucursal_id = $s), 0)",
            ("$p", productoId), ("$s", sucursalId));

    /// <summary>Suma (o resta) al stock, creando la fila si no existía.</summary>
    public static void SumarStock(SqliteConnection cn, long productoId, long sucursalId, double delta)
    {
        // Upsert on (producto_id, sucursal_id): the first movement creates the row with delta as
        // its stock, and a negative delta can leave it below zero.
        Db.Execute(cn, @"
            INSERT INTO inventarios (producto_id, sucursal_id, stock) VALUES ($p, $s, $d)
            ON CONFLICT(producto_id, sucursal_id)
            DO UPDATE SET stock = stock + $d, updated_at = datetime('now','localtime')",
            ("$p", productoId), ("$s", sucursalId), ("$d", delta));
    }

    /// <summary>Deja el stock en un número fijo, creando la fila si no existía.</summary>
    public static void FijarStock(SqliteConnection cn, long productoId, long sucursalId, double nuevo)
    {
        Db.Execute(cn, @"
            INSERT INTO inventarios (producto_id, sucursal_id, stock) VALUES ($p, $s, $n)
            ON CONFLICT(producto_id, sucursal_id)
            DO UPDATE SET stock = $n, updated_at = datetime('now','localtime')",
            ("$p", productoId), ("$s", sucursalId), ("$n", nuevo));
    }

    /// <summary>Cambia el stock a un número exacto y deja un solo renglón de kardex con la
    /// diferencia, con el motivo al lado. Devuelve el saldo de antes.</summary>
    public static double NuevoSaldo(SqliteConnection cn, long productoId, long sucursalId, double stock, string motivo = "")
    {
        // The balance is read before it is overwritten, because the kardex entry records the
        // difference.
        double antes = StockEn(cn, productoId, sucursalId);
        FijarStock(cn, productoId, sucursalId, stock);
        // Rounded to 4 decimals so float noise does not leave a tiny movement: going from 10 to
        // 7.5 records an exit of 2.5.
        double diff = Math.Round(stock - antes, 4);
        string tipo = "Nuevo Saldo: De " + NumPhp(antes) + " a " + NumPhp(stock);
        // Line breaks in the reason become spaces so the kardex type stays on one line.
        motivo = (motivo ?? "").Trim().Replace("\r", " ").Replace("\n", " ");
        if (motivo.Length > 0) tipo += " · " + motivo;
        // A positive difference goes in as an entry and a negative one as an exit; a zero change
        // still writes a zero entry.
        long id = Kardex(cn, productoId, sucursalId, tipo, "MOV. INTERNO", null,
            diff > 0 ? diff : 0, diff < 0 ? -diff : 0);
        // The movement points to itself as its document reference, since there is no outside
        // document behind it.
        Db.Execute(cn, "UPDATE inventario_movimientos SET doc_ref_id = id WHERE id = $id", ("$id", id));
        return antes;
    }

    /// <summary>Cantidad para el texto del kardex: 0.5 y no 0.5000.</summary>
    public static string NumPhp(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Agrega el nombre de la obra tras su código en el tipo de una operación que la cita.
    /// Si falta el nombre o el código, o el nombre ya está, el tipo vuelve tal cual; si el
    /// código no aparece, el nombre va al final.
    /// </summary>
    public static string OperacionConObra(string tipo, string codigo, string nombre)
    {
        nombre = (nombre ?? "").Trim(); codigo = (codigo ?? "").Trim();
        // If the name is already present, it is not appended a second time.
        if (nombre.Length == 0 || codigo.Length == 0 || tipo.Contains(nombre, StringComparison.OrdinalIgnoreCase)) return tipo;
        int p = tipo.IndexOf(codigo, StringComparison.OrdinalIgnoreCase);
        return p >= 0 ? tipo[..(p + codigo.Length)] + " · " + nombre + tipo[(p + codigo.Length)..] : tipo + " · " + nombre;
    }

    /// <summary>Registra un movimiento en el kardex (inventario_movimientos).</summary>
    public static long Kardex(SqliteConnection cn, long productoId, long sucursalId, string tipo,
        string? docRefTipo, long? docRefId, double entrada, double salida, double precioUnit = 0)
    {
        Db.Execute(cn, @"
            INSERT INTO inventario_movimientos (producto_id, sucursal_id, tipo, doc_ref_tipo, doc_ref_id,
                entrada, salida, precio_unit, subtotal, usuario_id)
            VALUES ($p, $s, $t, $dt, $di, $e, $sa, $pu, $st, $u)",
            ("$p", productoId), ("$s", sucursalId), ("$t", tipo.Length > 100 ? tipo[..100] : tipo),
            ("$dt", docRefTipo), ("$di", docRefId), ("$e", entrada), ("$sa", salida), ("$pu", precioUnit),
            ("$st", (entrada - salida) * precioUnit), ("$u", Session.UserId));
        return Db.LastInsertId(cn);
    }
}
