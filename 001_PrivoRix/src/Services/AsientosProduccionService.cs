using System.Globalization;
using System.Linq;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Conecta la producción con la contabilidad.
///
/// El punto de partida es el costo de cada orden: materias primas, mano de obra, otros costos e indirectos.
/// En el modo por orden, cada orden genera su asiento de producción en proceso y el de su paso a producto
/// terminado, a la fecha de la orden. En el modo por período, los mismos montos se asientan en bloque al
/// cierre del período: materias consumidas + mano de obra + otros costos + indirectos → producción en
/// proceso, y de ahí a producto terminado. Las mermas del período se cargan a resultado contra materias primas.
///
/// Las cuentas parten de un plan sugerido que se puede cambiar concepto por concepto.
/// </summary>
public static class AsientosProduccionService
{
    // Conceptos (no cuentas): claves con las que se llega a una cuenta.
    public const string MateriasPrimas = "MATERIAS_PRIMAS";
    public const string EnProceso = "EN_PROCESO";
    public const string Terminados = "TERMINADOS";
    public const string ManoObra = "MANO_OBRA";
    public const string OtrosCostos = "OTROS_COSTOS";
    public const string Indirectos = "INDIRECTOS";
    public const string Mermas = "MERMAS";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public sealed record Cuenta(string Clave, string Concepto, string Codigo, string Nombre);

    // El plan sugerido: qué significa cada movimiento y qué cuenta de referencia trae por defecto. Lo que
    // carezca de cuenta propia usa la de referencia, para que nunca quede un movimiento colgado.
    public static readonly IReadOnlyList<(string Clave, string Concepto, string CodigoSugerido, string NombreSugerido)> Sugeridas =
    [
        (MateriasPrimas, "Materiales que se consumen", "1.1.05.01", "Existencias de materias primas"),
        (EnProceso, "Producción en proceso", "1.1.05.02", "Productos en proceso"),
        (Terminados, "Lo que se termina", "1.1.05.03", "Existencias de productos terminados"),
        (ManoObra, "Mano de obra de la planta", "5.1.01.01", "Mano de obra directa aplicada"),
        (OtrosCostos, "Servicios externos y otros costos", "5.1.01.02", "Otros costos de producción aplicados"),
        (Indirectos, "Costos indirectos de fabricación", "5.1.01.03", "Costos indirectos de fabricación aplicados"),
        (Mermas, "Mermas", "5.2.01.01", "Pérdida por mermas de producción"),
    ];

    /// <summary>El plan de cuentas: la sugerencia con lo que el contador haya puesto encima.</summary>
    public static List<Cuenta> Cuentas()
    {
        using var conn = Db.Open();
        // ToDictionary throws if the table holds the same key twice; GuardarCuenta writes at most
        // one row per key through the update-or-insert path.
        var guardadas = Db.Query(conn, "SELECT clave, codigo, nombre FROM fabrica_cuentas_contables")
            .ToDictionary(r => Convert.ToString(r["clave"]) ?? "",
                r => (cod: Convert.ToString(r["codigo"]) ?? "", nom: Convert.ToString(r["nombre"]) ?? ""));
        // A saved row with both code and name empty is ignored and the suggested account is used.
        // Saved rows whose key is not among Sugeridas never appear, and the order always follows
        // Sugeridas.
        return [.. Sugeridas.Select(s => guardadas.TryGetValue(s.Clave, out var g) && (g.cod.Length > 0 || g.nom.Length > 0)
            ? new Cuenta(s.Clave, s.Concepto, g.cod, g.nom)
            : new Cuenta(s.Clave, s.Concepto, s.CodigoSugerido, s.NombreSugerido))];
    }

    /// <summary>Guarda la cuenta que corresponde a un concepto. Código o nombre: basta con uno.</summary>
    public static string? GuardarCuenta(string clave, string codigo, string nombre)
    {
        // Only the keys in Sugeridas are accepted, so Calcular can index cuentas[p.Clave] without
        // a missing-key failure.
        if (!Sugeridas.Any(s => s.Clave == clave)) return "Ese concepto no existe.";
        codigo = (codigo ?? "").Trim();
        nombre = (nombre ?? "").Trim();
        if (codigo.Length == 0 && nombre.Length == 0) return "Escribe el código o el nombre de la cuenta.";

        using var conn = Db.Open();
        // This is a count followed by an update or insert, not a single atomic statement.
        if (Db.Scalar<long>(conn, "SELECT COUNT(*) FROM fabrica_cuentas_contables WHERE clave = $c",
            ("$c", clave)) > 0)
            Db.Execute(conn,
                "UPDATE fabrica_cuentas_contables SET codigo = $co, nombre = $n, updated_at = datetime('now','localtime') WHERE clave = $c",
                ("$co", codigo), ("$n", nombre), ("$c", clave));
        else
            Db.Execute(conn,
                "INSERT INTO fabrica_cuentas_contables (clave, codigo, nombre) VALUES ($c, $co, $n)",
                ("$c", clave), ("$co", codigo), ("$n", nombre));
        // The log entry records the concept's readable description, not the internal key.
        BitacoraPlanta.Anotar("Cambió una cuenta contable", "Contabilidad",
            Sugeridas.First(s => s.Clave == clave).Concepto, (codigo + " " + nombre).Trim());
        return null;
    }

    public sealed record Linea(
        int Asiento, DateTime Fecha, string Cuenta, string NombreCuenta, string Glosa,
        double Debe, double Haber, string Referencia);

    public sealed record Resultado(
        IReadOnlyList<Linea> Lineas,
        int Ordenes, double Materiales, double ManoObra, double Otros, double Indirectos,
        double Terminado, double Mermas, IReadOnlyList<string> Avisos)
    {
        /// <summary>
        /// Lines are already whole numbers after Redondear, so this rounding only absorbs
        /// floating-point drift in the sum.
        /// </summary>
        public double TotalDebe => Math.Round(Lineas.Sum(l => l.Debe), 0);
        public double TotalHaber => Math.Round(Lineas.Sum(l => l.Haber), 0);
        /// <summary>
        /// The totals are each rounded to whole units, and a difference under 1 is treated as
        /// balanced.
        /// </summary>
        public bool Cuadra => Math.Abs(TotalDebe - TotalHaber) < 1;
        public int Asientos => Lineas.Select(l => l.Asiento).Distinct().Count();
    }

    internal static double Redondear(double v) => Math.Round(v, 0);

    /// <summary>
    /// Asientos del período. Cada uno cuadra por sí solo: los montos se redondean y lo que el redondeo
    /// descuadre se absorbe en la parte más grande del lado que queda corto. Las partes en cero no se
    /// asientan, y un asiento con menos de dos partes no se genera.
    /// </summary>
    public static Resultado Calcular(DateTime desde, DateTime hasta, bool porOrden = false)
    {
        var cuentas = Cuentas().ToDictionary(c => c.Clave);
        var lineas = new List<Linea>();
        var avisos = new List<string>();
        int n = 0;
        void asiento(DateTime fecha, string glosa, string referencia,
            params (string Clave, double Debe, double Haber)[] partes)
        {
            // Rounding happens before filtering, so a part such as 0.4 counts as zero and is not
            // posted.
            var usadas = partes.Where(p => Redondear(p.Debe) != 0 || Redondear(p.Haber) != 0)
                .Select(p => (p.Clave, Debe: Redondear(p.Debe), Haber: Redondear(p.Haber))).ToList();
            // Parts that round to zero are already dropped, so an entry with nothing left on one
            // side never reaches the balancing step; a zero-cost order or an empty period
            // therefore produces no entry at all.
            if (usadas.Count < 2) return;
            // la diferencia que deja el redondeo se carga a la parte más grande del lado que falta
            double falta = usadas.Sum(p => p.Debe) - usadas.Sum(p => p.Haber);
            if (falta != 0)
            {
                // When debit exceeds credit, the gap goes to the largest credit part; otherwise to
                // the largest debit part. The first match wins on ties. Example: parts 100.4 and
                // 200.4 on the debit side with 300.8 on credit round to 100, 200 and 301, so falta
                // is -1 and the 200 debit becomes 201.
                int i = falta > 0
                    ? usadas.FindIndex(p => p.Haber == usadas.Max(x => x.Haber))
                    : usadas.FindIndex(p => p.Debe == usadas.Max(x => x.Debe));
                usadas[i] = falta > 0 ? usadas[i] with { Haber = usadas[i].Haber + falta }
                                      : usadas[i] with { Debe = usadas[i].Debe - falta };
            }
            // The entry number only advances when an entry is actually written, so numbering stays
            // consecutive even when some entries are skipped.
            n++;
            foreach (var p in usadas)
                lineas.Add(new Linea(n, fecha, cuentas[p.Clave].Codigo, cuentas[p.Clave].Nombre,
                    glosa, p.Debe, p.Haber, referencia));
        }

        var ind = IndirectosService.Analizar(desde, hasta);
        var ordenes = ind.Ordenes.OrderBy(o => o.C.Numero).ToList();
        // Only the date part of hasta is used, so a time component in the range end does not reach
        // the entries.
        DateTime hoy = hasta.Date; // lo de período no trae fecha propia: se asienta al cierre del período

        if (porOrden)
        {
            // Vista por orden: cada orden con sus dos asientos a su propia fecha. El costo entra a producción
            // en proceso y de ahí sale a productos terminados.
            foreach (var o in ordenes)
            {
                var c = o.C;
                // An order date that does not parse under the invariant culture falls back to the
                // period's closing date instead of failing.
                DateTime fo = DateTime.TryParse(c.Fecha, Inv, DateTimeStyles.None, out var dF) ? dF.Date : hoy;
                // The same cost is debited to in-process and then moved out to finished goods, so
                // the in-process account nets to zero for each order.
                double costo = c.Materiales + c.ManoObra + c.Otros + o.Indirectos;
                asiento(fo, $"Producción orden N° {c.Numero} · {c.Cliente}", $"OP {c.Numero}",
                    (EnProceso, costo, 0),
                    (MateriasPrimas, 0, c.Materiales),
                    (ManoObra, 0, c.ManoObra),
                    (OtrosCostos, 0, c.Otros),
                    (Indirectos, 0, o.Indirectos));
                asiento(fo, $"Orden N° {c.Numero} terminada", $"OP {c.Numero}",
                    (Terminados, costo, 0),
                    (EnProceso, 0, costo));
            }
        }
        else
        {
            // Vista por período: un solo recorrido en bloque materias → en proceso → terminado, asentado al
            // cierre del período.
            double mat = ordenes.Sum(o => o.C.Materiales);
            double mo = ordenes.Sum(o => o.C.ManoObra);
            double ot = ordenes.Sum(o => o.C.Otros);
            double ind0 = ordenes.Sum(o => o.Indirectos);
            string rango = $"{desde:dd-MM-yyyy} al {hasta:dd-MM-yyyy}";
            asiento(hoy, "Materiales consumidos en producción (" + rango + ")", "",
                (EnProceso, mat, 0), (MateriasPrimas, 0, mat));
            asiento(hoy, "Mano de obra aplicada a producción (" + rango + ")", "",
                (EnProceso, mo, 0), (ManoObra, 0, mo));
            asiento(hoy, "Servicios externos y otros costos aplicados (" + rango + ")", "",
                (EnProceso, ot, 0), (OtrosCostos, 0, ot));
            asiento(hoy, "Costos indirectos aplicados (" + rango + ")", "",
                (EnProceso, ind0, 0), (Indirectos, 0, ind0));
            // This is computed from the unrounded sums; the finished-goods entry may therefore
            // differ by one unit from the sum of the four rounded entries above.
            double terminado = mat + mo + ot + ind0;
            asiento(hoy, $"Producción terminada: {ordenes.Count} orden(es) ({rango})", "",
                (Terminados, terminado, 0), (EnProceso, 0, terminado));
        }

        var mermas = MermasService.Consultar(desde, hasta);
        double mermaCosto = mermas.Sum(m => m.Costo);
        if (porOrden)
        {
            // cada merma con costo se asienta a su propia fecha
            foreach (var m in mermas.Where(m => m.Costo > 0))
            {
                // Same fallback as for orders: an unparseable scrap date is posted at the period
                // close.
                DateTime fm = DateTime.TryParse(m.Fecha, Inv, DateTimeStyles.None, out var dF) ? dF.Date : hoy;
                asiento(fm, $"Merma N° {m.Numero}: {m.Producto} ({MermasService.NombreMotivo(m.Motivo)})",
                    $"Merma {m.Numero}", (Mermas, m.Costo, 0), (MateriasPrimas, 0, m.Costo));
            }
        }
        else
        {
            // The count in the description includes scrap items without cost.
            asiento(hoy, $"Mermas de producción del período ({mermas.Count})", "",
                (Mermas, mermaCosto, 0), (MateriasPrimas, 0, mermaCosto));
        }

        if (ind.SinRepartir > 0)
            avisos.Add("Hay $" + ind.SinRepartir.ToString("#,##0", CultureInfo.GetCultureInfo("es-CL")) +
                       " de costos indirectos que no se pudieron repartir (su base fue cero en el período): " +
                       "quedan como gasto del período, no en el costo de los productos.");
        // With no orders only the scrap entries remain; if scrap is also zero, the list of lines
        // is empty.
        if (ordenes.Count == 0)
            avisos.Add("No hay órdenes terminadas en el período: solo se incluyen las mermas.");
        if (Conceptos0())
            avisos.Add("No hay costos indirectos configurados (Industria → Costos indirectos): " +
                       "el costo de los productos queda solo con lo directo.");
        // This warning is always added, whatever the data.
        avisos.Add("Las mermas se rebajan de materias primas: si la merma fue de un producto terminado, " +
                   "el contador puede cambiar la cuenta de abono.");

        // The summary figures are rounded from the raw sums, not added up from the posted lines,
        // so they can differ by a unit from the entries.
        return new Resultado(lineas,
            ordenes.Count,
            Redondear(ordenes.Sum(o => o.C.Materiales)),
            Redondear(ordenes.Sum(o => o.C.ManoObra)),
            Redondear(ordenes.Sum(o => o.C.Otros)),
            Redondear(ordenes.Sum(o => o.Indirectos)),
            Redondear(ordenes.Sum(o => o.C.Materiales + o.C.ManoObra + o.C.Otros + o.Indirectos)),
            Redondear(mermaCosto),
            avisos);
    }

    private static bool Conceptos0() => IndirectosService.Conceptos(soloActivos: true).Count == 0;

    public static void ExportarExcel(Resultado r, string ruta, DateTime desde, DateTime hasta)
    {
        var filas = r.Lineas.Select(l => (IReadOnlyList<object>)new object[]
        {
            l.Asiento, l.Fecha.ToString("dd-MM-yyyy"), l.Cuenta, l.NombreCuenta, l.Glosa, l.Debe, l.Haber, l.Referencia
        }).ToList();
        filas.Add(new object[] { "", "", "", "", "TOTALES", r.TotalDebe, r.TotalHaber, "" });
        // The detail sheet re-queries the range instead of reading from r, so it reflects the data
        // at export time and depends on the same desde/hasta being passed.
        var ind = IndirectosService.Analizar(desde, hasta).Ordenes.OrderBy(o => o.C.Numero).ToList();
        var det = ind.Select(o => (IReadOnlyList<object>)new object[]
        {
            o.C.Numero, o.C.Fecha, o.C.Cliente,
            Math.Round(o.C.Materiales, 0), Math.Round(o.C.ManoObra, 0), Math.Round(o.C.Otros, 0),
            Math.Round(o.Indirectos, 0), Math.Round(o.C.Total + o.Indirectos, 0), Math.Round(o.C.Valor, 0)
        }).ToList();
        Xlsx.GuardarLibro(ruta,
            new HojaXlsx("Asientos",
                ["N° asiento", "Fecha", "Cuenta", "Nombre de la cuenta", "Glosa", "Debe", "Haber", "Referencia"],
                filas),
            new HojaXlsx("Costo por orden",
                ["Orden", "Fecha", "Cliente", "Materiales", "Mano de obra", "Otros costos", "Indirectos",
                 "Costo total", "Valor de venta"], det));
    }

    public static string Csv(Resultado r)
    {
        // Fields are quoted only when they contain ';' or '"'; embedded quotes are doubled. Line
        // breaks inside a field are not quoted.
        string E(string s) => s.Contains(';') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        var sb = new System.Text.StringBuilder("asiento;fecha;cuenta;nombre_cuenta;glosa;debe;haber;referencia\r\n");
        foreach (var l in r.Lineas)
            sb.Append($"{l.Asiento};{l.Fecha:dd-MM-yyyy};{E(l.Cuenta)};{E(l.NombreCuenta)};{E(l.Glosa)};" +
                      $"{l.Debe.ToString("0", Inv)};{l.Haber.ToString("0", Inv)};{E(l.Referencia)}\r\n");
        return sb.ToString();
    }
}
