using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Control estadístico del proceso (SPC): la carta de control de cada punto de medida. Cada orden
/// medida es un subgrupo (sus piezas); con una pieza por orden la carta es de valores individuales y
/// rango móvil (I-MR), con más es de promedios y rangos (X̄-R). Los límites se calculan con el período
/// o quedan fijos en el punto; las reglas de Western Electric marcan las señales, que se guardan en
/// fabrica_spc_senales hasta que alguien las atiende.
/// </summary>
public static class SpcService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
    private static string Ts(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    private static DateTime LeerTs(object? v) =>
        DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var t) ? t : DateTime.MinValue;
    private static double? Num(object? v) => v is null or DBNull ? null : Convert.ToDouble(v, Inv);

    /// <summary>Órdenes medidas que hacen falta para calcular los límites.</summary>
    public const int MinimoParaLimites = 8;
    /// <summary>Cuántos de los últimos subgrupos cuentan como «recientes» para el estado de la carta.</summary>
    private const int UltimosRecientes = 10;

    // ---- Reglas ---------------------------------------------------------------------------------

    /// <summary>Una regla de Western Electric: su clave, su nombre, cómo se detecta y qué significa.</summary>
    public sealed record Regla(string Clave, string Nombre, string Detalle, string Significa);

    public static readonly IReadOnlyList<Regla> Reglas = new[]
    {
        new Regla("FUERA", "Fuera de control", "un punto pasa un límite de control (3σ)",
            "Pasó algo especial: una causa puntual (material, ajuste, operario, herramienta) movió la medida. Busca qué cambió en esa orden."),
        new Regla("DOS_DE_TRES", "2 de 3 cerca del límite", "2 de 3 puntos seguidos más allá de 2σ, del mismo lado",
            "El proceso se está corriendo hacia un lado: todavía no se sale, pero va para allá."),
        new Regla("CUATRO_DE_CINCO", "4 de 5 corridos", "4 de 5 puntos seguidos más allá de 1σ, del mismo lado",
            "El centro del proceso se movió un poco: revisa el ajuste de la máquina o un cambio de material."),
        new Regla("OCHO_LADO", "8 seguidos de un lado", "8 puntos seguidos del mismo lado de la línea central",
            "El proceso quedó trabajando en otro nivel: algo cambió de forma estable (lote, calibración, receta)."),
        new Regla("TENDENCIA", "Tendencia", "6 puntos seguidos subiendo o bajando",
            "Algo se desgasta o se va calentando: una herramienta, un filtro, la temperatura. Revísalo antes de que se salga."),
        new Regla("VARIACION", "La variación creció", "el rango pasa su límite de control",
            "Las piezas salen más distintas entre sí que de costumbre: revisa la sujeción, el instrumento o el operario."),
    };

    public static string NombreRegla(string clave) => Reglas.FirstOrDefault(r => r.Clave == clave)?.Nombre ?? clave;
    public static string SignificaRegla(string clave) => Reglas.FirstOrDefault(r => r.Clave == clave)?.Significa ?? "";

    // ---- La carta -------------------------------------------------------------------------------

    /// <summary>Una orden medida: sus valores y su promedio.</summary>
    public sealed record Subgrupo(long OrdenId, long Numero, DateTime Fecha, IReadOnlyList<double> Valores)
    {
        public double Media => Valores.Average();
        public double Rango => Valores.Max() - Valores.Min();
    }

    /// <summary>Los límites de la carta: de los promedios (o valores) y de su variación.</summary>
    public sealed record Limites(string Tipo, int N, double Centro, double Lci, double Lcs, double Sigma,
        double VarCentro, double VarLcs, bool Fijos, DateTime? FijadoEn, string FijadoNombre)
    {
        public string VariacionNombre => Tipo == "I-MR" ? "Rango móvil (salto entre medidas seguidas)" : "Rango (mayor − menor de la orden)";
    }

    /// <summary>Un punto de la carta que cumple una regla.</summary>
    public sealed record SenalPunto(int Indice, string Regla);

    public sealed record Carta(long PuntoId, string Punto, string Etapa, string Unidad, double? Minimo, double? Maximo,
        IReadOnlyList<Subgrupo> Subgrupos, Limites? L, IReadOnlyList<SenalPunto> Senales, string Reaccion)
    {
        public bool Aprendiendo => L is null;
        /// <summary>Órdenes medidas que faltan para poder calcular los límites.</summary>
        public int Faltan => Math.Max(0, MinimoParaLimites - Subgrupos.Count);
        /// <summary>Puntos con señal entre los últimos subgrupos.</summary>
        public int SenalesRecientes => Senales.Where(s => s.Indice >= Subgrupos.Count - UltimosRecientes).Select(s => s.Indice).Distinct().Count();
        public string Estado => Subgrupos.Count == 0 ? "Sin medidas" : Aprendiendo ? "Aprendiendo"
            : SenalesRecientes > 0 ? "Fuera de control" : "En control";
        /// <summary>Variación de cada punto: el rango de la orden (X̄-R) o el rango móvil (I-MR); null si no hay.</summary>
        public IReadOnlyList<double?> Variacion => VariacionDe(Subgrupos, L?.Tipo ?? (TamanoTipico(Subgrupos) > 1 ? "X̄-R" : "I-MR"));
        public IEnumerable<string> ReglasEn(int indice) => Senales.Where(s => s.Indice == indice).Select(s => s.Regla);
    }

    /// <summary>El tamaño de subgrupo más común (las piezas medidas por orden).</summary>
    public static int TamanoTipico(IReadOnlyList<Subgrupo> subgrupos) =>
        subgrupos.Count == 0 ? 1 : subgrupos.GroupBy(s => s.Valores.Count).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First().Key;

    private static IReadOnlyList<double?> VariacionDe(IReadOnlyList<Subgrupo> s, string tipo) =>
        tipo == "I-MR"
            ? s.Select((g, i) => i == 0 ? (double?)null : Math.Abs(g.Media - s[i - 1].Media)).ToList()
            : s.Select(g => g.Valores.Count > 1 ? (double?)g.Rango : null).ToList();

    // Constantes de las cartas X̄-R según el tamaño del subgrupo (2 a 10): A2, D3, D4.
    private static readonly double[] A2 = { 0, 0, 1.880, 1.023, 0.729, 0.577, 0.483, 0.419, 0.373, 0.337, 0.308 };
    private static readonly double[] D3 = { 0, 0, 0, 0, 0, 0, 0, 0.076, 0.136, 0.184, 0.223 };
    private static readonly double[] D4 = { 0, 0, 3.267, 2.574, 2.282, 2.114, 2.004, 1.924, 1.864, 1.816, 1.777 };

    /// <summary>Los límites calculados con los subgrupos; null mientras falten órdenes.</summary>
    private static Limites? Calcular(IReadOnlyList<Subgrupo> s)
    {
        if (s.Count < MinimoParaLimites) return null;
        var n = TamanoTipico(s);
        var centro = s.Average(g => g.Media);
        if (n <= 1)
        {
            // I-MR: σ = MR̄ / 1,128; límites a 2,66 MR̄; el rango móvil a 3,267 MR̄.
            var mr = VariacionDe(s, "I-MR").Where(v => v is not null).Select(v => v!.Value).DefaultIfEmpty(0).Average();
            return new Limites("I-MR", 1, centro, centro - 2.66 * mr, centro + 2.66 * mr, mr / 1.128, mr, 3.267 * mr, false, null, "");
        }
        var k = Math.Min(n, 10);
        var rangos = s.Where(g => g.Valores.Count > 1).Select(g => g.Rango).ToList();
        var r = rangos.Count > 0 ? rangos.Average() : 0;
        return new Limites("X̄-R", n, centro, centro - A2[k] * r, centro + A2[k] * r, A2[k] * r / 3, r, D4[k] * r, false, null, "");
    }

    /// <summary>Los límites fijados en el punto, o null si se calculan con el período.</summary>
    private static Limites? Fijados(Dictionary<string, object?> p)
    {
        if (Num(p["spc_centro"]) is not { } c || Num(p["spc_lci"]) is not { } lci || Num(p["spc_lcs"]) is not { } lcs) return null;
        var n = p["spc_n"] is null or DBNull ? 1 : Convert.ToInt32(p["spc_n"]);
        var fijado = p["spc_fijado_en"] is null or DBNull ? (DateTime?)null : LeerTs(p["spc_fijado_en"]);
        return new Limites(n > 1 ? "X̄-R" : "I-MR", n, c, lci, lcs, (lcs - c) / 3, Num(p["spc_rango_centro"]) ?? 0,
            Num(p["spc_rango_lcs"]) ?? 0, true, fijado, Convert.ToString(p["spc_fijado_nombre"]) ?? "");
    }

    /// <summary>Las reglas que cumple cada punto de la serie.</summary>
    private static List<SenalPunto> Evaluar(IReadOnlyList<Subgrupo> s, Limites? l)
    {
        var senales = new List<SenalPunto>();
        if (l is null) return senales;
        var x = s.Select(g => g.Media).ToList();
        var v = VariacionDe(s, l.Tipo);
        double c = l.Centro, sg = l.Sigma;
        // Cuántos de los últimos «largo» puntos hasta i pasan «k» sigmas del lado de «signo».
        int Mas(int i, int largo, double k, int signo) =>
            Enumerable.Range(i - largo + 1, largo).Count(j => signo * (x[j] - c) > k * sg + 1e-12);
        for (int i = 0; i < x.Count; i++)
        {
            if (x[i] > l.Lcs + 1e-9 || x[i] < l.Lci - 1e-9) senales.Add(new SenalPunto(i, "FUERA"));
            int lado = Math.Sign(x[i] - c);
            if (sg > 0 && lado != 0)
            {
                if (i >= 2 && lado * (x[i] - c) > 2 * sg && Mas(i, 3, 2, lado) >= 2) senales.Add(new SenalPunto(i, "DOS_DE_TRES"));
                if (i >= 4 && lado * (x[i] - c) > sg && Mas(i, 5, 1, lado) >= 4) senales.Add(new SenalPunto(i, "CUATRO_DE_CINCO"));
            }
            if (i >= 7 && lado != 0 && Enumerable.Range(i - 7, 8).All(j => Math.Sign(x[j] - c) == lado)) senales.Add(new SenalPunto(i, "OCHO_LADO"));
            if (i >= 5 && (Enumerable.Range(i - 4, 5).All(j => x[j] > x[j - 1]) || Enumerable.Range(i - 4, 5).All(j => x[j] < x[j - 1])))
                senales.Add(new SenalPunto(i, "TENDENCIA"));
            if (l.VarLcs > 0 && v[i] is { } vi && vi > l.VarLcs + 1e-9) senales.Add(new SenalPunto(i, "VARIACION"));
        }
        return senales;
    }

    private const string SqlPunto = @"SELECT p.id, p.nombre, IFNULL(e.nombre,'') AS etapa, IFNULL(p.unidad,'') AS unidad, p.minimo, p.maximo,
                                             p.spc_centro, p.spc_lci, p.spc_lcs, p.spc_rango_centro, p.spc_rango_lcs, p.spc_n,
                                             p.spc_fijado_en, IFNULL(p.spc_fijado_nombre,'') AS spc_fijado_nombre, IFNULL(p.spc_reaccion,'') AS spc_reaccion
                                        FROM fabrica_calidad_puntos p LEFT JOIN fabrica_etapas e ON e.id = p.etapa_id";

    /// <summary>Las órdenes medidas en el punto, en el orden en que se midieron.</summary>
    private static List<Subgrupo> Subgrupos(SqliteConnection cn, long puntoId, DateTime desde, DateTime hasta) =>
        Db.Query(cn, @"SELECT i.orden_id, o.numero, i.valor, i.fecha FROM fabrica_inspecciones i JOIN produccion_ordenes o ON o.id = i.orden_id
                        WHERE i.punto_id = $p AND i.valor IS NOT NULL AND substr(i.fecha,1,10) >= $d AND substr(i.fecha,1,10) <= $h
                        ORDER BY i.fecha, i.id",
                ("$p", puntoId), ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)))
            .GroupBy(r => Convert.ToInt64(r["orden_id"]))
            .Select(g => new Subgrupo(g.Key, Convert.ToInt64(g.First()["numero"]), LeerTs(g.First()["fecha"]),
                g.Select(r => Convert.ToDouble(r["valor"])).ToList()))
            .OrderBy(g => g.Fecha).ToList();

    private static Carta ArmarCarta(Dictionary<string, object?> p, List<Subgrupo> s)
    {
        var l = Fijados(p) ?? Calcular(s);
        return new Carta(Convert.ToInt64(p["id"]), Convert.ToString(p["nombre"]) ?? "", Convert.ToString(p["etapa"]) ?? "",
            Convert.ToString(p["unidad"]) ?? "", Num(p["minimo"]), Num(p["maximo"]), s, l, Evaluar(s, l),
            Convert.ToString(p["spc_reaccion"]) ?? "");
    }

    /// <summary>La carta de cada punto de medida activo en el período (también las que aún no tienen medidas).</summary>
    public static List<Carta> Cartas(DateTime desde, DateTime hasta)
    {
        using var cn = Db.Open();
        return Db.Query(cn, SqlPunto + " WHERE p.tipo = $t AND p.activo = 1 ORDER BY e.orden, p.orden, p.id", ("$t", CalidadService.Medida))
            .Select(p => ArmarCarta(p, Subgrupos(cn, Convert.ToInt64(p["id"]), desde, hasta))).ToList();
    }

    // ---- Límites fijos y plan de reacción --------------------------------------------------------

    /// <summary>Fija los límites calculados con el período: desde ahí cada medida se compara contra ese tramo.</summary>
    public static string? Fijar(long puntoId, DateTime desde, DateTime hasta, string quien)
    {
        using var cn = Db.Open();
        var s = Subgrupos(cn, puntoId, desde, hasta);
        if (Calcular(s) is not { } l)
            return $"Para fijar los límites hacen falta al menos {MinimoParaLimites} órdenes medidas en el período (hay {s.Count}).";
        Db.Execute(cn, @"UPDATE fabrica_calidad_puntos SET spc_centro = $c, spc_lci = $i, spc_lcs = $s, spc_rango_centro = $rc, spc_rango_lcs = $rl,
                                spc_n = $n, spc_fijado_en = $f, spc_fijado_nombre = $q, updated_at = datetime('now','localtime') WHERE id = $p",
            ("$c", l.Centro), ("$i", l.Lci), ("$s", l.Lcs), ("$rc", l.VarCentro), ("$rl", l.VarLcs), ("$n", l.N),
            ("$f", Ts(DateTime.Now)), ("$q", (quien ?? "").Trim()), ("$p", puntoId));
        return null;
    }

    /// <summary>Suelta los límites fijos: vuelven a calcularse con el período que se mire.</summary>
    public static void Soltar(long puntoId)
    {
        using var cn = Db.Open();
        Db.Execute(cn, @"UPDATE fabrica_calidad_puntos SET spc_centro = NULL, spc_lci = NULL, spc_lcs = NULL, spc_rango_centro = NULL, spc_rango_lcs = NULL,
                                spc_n = NULL, spc_fijado_en = NULL, spc_fijado_nombre = '', updated_at = datetime('now','localtime') WHERE id = $p",
            ("$p", puntoId));
    }

    /// <summary>Guarda el plan de reacción del punto: qué hacer cuando aparece una señal.</summary>
    public static void GuardarReaccion(long puntoId, string reaccion)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_calidad_puntos SET spc_reaccion = $r, updated_at = datetime('now','localtime') WHERE id = $p",
            ("$r", (reaccion ?? "").Trim()), ("$p", puntoId));
    }

    // ---- Señales guardadas -----------------------------------------------------------------------

    /// <summary>Una señal guardada, abierta o ya atendida.</summary>
    public sealed record SenalAbierta(long Id, long PuntoId, string Punto, string Etapa, long? OrdenId, long? Numero, string Regla,
        string Detalle, string Reaccion, DateTime Fecha, DateTime? AtendidaEn, string AtendidaNombre, string Accion, long? NcId)
    {
        public bool EstaAbierta => AtendidaEn is null;
        public string ReglaNombre => NombreRegla(Regla);
    }

    /// <summary>Las señales: solo las abiertas (de cualquier fecha) o todas, y entre dos fechas si se dan.</summary>
    public static List<SenalAbierta> Senales(bool soloAbiertas, DateTime? desde = null, DateTime? hasta = null)
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"SELECT s.id, s.punto_id, IFNULL(p.nombre,'') AS punto, IFNULL(e.nombre,'') AS etapa, s.orden_id, o.numero,
                                     s.regla, IFNULL(s.detalle,'') AS detalle, IFNULL(p.spc_reaccion,'') AS reaccion, s.fecha, s.atendida_en,
                                     IFNULL(s.atendida_nombre,'') AS atendida_nombre, IFNULL(s.accion,'') AS accion, s.nc_id
                                FROM fabrica_spc_senales s LEFT JOIN fabrica_calidad_puntos p ON p.id = s.punto_id
                                LEFT JOIN fabrica_etapas e ON e.id = p.etapa_id LEFT JOIN produccion_ordenes o ON o.id = s.orden_id
                               WHERE IFNULL(s.borrado,0) = 0 AND ($a = 0 OR s.atendida_en IS NULL)
                                 AND ($d IS NULL OR substr(s.fecha,1,10) >= $d) AND ($h IS NULL OR substr(s.fecha,1,10) <= $h)
                               ORDER BY s.fecha DESC, s.id DESC",
                ("$a", soloAbiertas ? 1 : 0), ("$d", desde?.ToString("yyyy-MM-dd", Inv)), ("$h", hasta?.ToString("yyyy-MM-dd", Inv)))
            .Select(r => new SenalAbierta(Convert.ToInt64(r["id"]), Convert.ToInt64(r["punto_id"]), Convert.ToString(r["punto"]) ?? "",
                Convert.ToString(r["etapa"]) ?? "", r["orden_id"] is null ? null : Convert.ToInt64(r["orden_id"]),
                r["numero"] is null ? null : Convert.ToInt64(r["numero"]), Convert.ToString(r["regla"]) ?? "",
                Convert.ToString(r["detalle"]) ?? "", Convert.ToString(r["reaccion"]) ?? "", LeerTs(r["fecha"]),
                r["atendida_en"] is null ? null : LeerTs(r["atendida_en"]), Convert.ToString(r["atendida_nombre"]) ?? "",
                Convert.ToString(r["accion"]) ?? "", r["nc_id"] is null ? null : Convert.ToInt64(r["nc_id"])))
            .ToList();
    }

    /// <summary>Deja la señal atendida con lo que se hizo y quién.</summary>
    public static string? Atender(long senalId, string accion, string quien)
    {
        accion = (accion ?? "").Trim();
        if (accion.Length < 3) return "Escribe qué se hizo con la señal.";
        using var cn = Db.Open();
        if (Db.Execute(cn, "UPDATE fabrica_spc_senales SET atendida_en = $t, atendida_nombre = $q, accion = $a WHERE id = $i AND atendida_en IS NULL",
                ("$t", Ts(DateTime.Now)), ("$q", (quien ?? "").Trim()), ("$a", accion), ("$i", senalId)) == 0)
            return "Esa señal ya estaba atendida.";
        return null;
    }

    /// <summary>Atiende de una vez las demás señales abiertas del mismo punto, con la misma acción.</summary>
    public static void AtenderTodasDelPunto(long puntoId, string accion, string quien)
    {
        using var cn = Db.Open();
        Db.Execute(cn, @"UPDATE fabrica_spc_senales SET atendida_en = $t, atendida_nombre = $q, accion = $a
                          WHERE punto_id = $p AND atendida_en IS NULL AND IFNULL(borrado,0) = 0",
            ("$t", Ts(DateTime.Now)), ("$q", (quien ?? "").Trim()), ("$a", (accion ?? "").Trim()), ("$p", puntoId));
    }

    /// <summary>Enlaza la señal con la no conformidad que se registró por ella.</summary>
    public static void VincularNc(long senalId, long ncId)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_spc_senales SET nc_id = $n WHERE id = $i", ("$n", ncId), ("$i", senalId));
    }

    /// <summary>
    /// Después de anotar una medida: pone la orden en la carta del punto (sus últimas órdenes, con los
    /// límites fijos o los de esa historia) y guarda como señal cada regla que cumple el punto de la
    /// orden. Devuelve un aviso por señal nueva y, si el punto lo tiene, su plan de reacción («Qué hacer: …»).
    /// </summary>
    public static List<string> RevisarTrasMedir(SqliteConnection cn, long puntoId, long ordenId, DateTime? ahora = null)
    {
        var avisos = new List<string>();
        var t = ahora ?? DateTime.Now;
        var p = Db.Query(cn, SqlPunto + " WHERE p.id = $p", ("$p", puntoId)).FirstOrDefault();
        if (p is null) return avisos;
        var historia = Subgrupos(cn, puntoId, t.Date.AddDays(-180), t.Date);
        var carta = ArmarCarta(p, historia.Skip(Math.Max(0, historia.Count - 50)).ToList());
        int i = carta.Subgrupos.ToList().FindLastIndex(g => g.OrdenId == ordenId);
        if (i < 0 || carta.L is not { } l) return avisos;
        var g = carta.Subgrupos[i];
        foreach (var regla in carta.ReglasEn(i).Distinct())
        {
            // Una misma regla sobre la misma orden se anota una sola vez mientras siga abierta.
            if (Db.Scalar<long>(cn, @"SELECT COUNT(*) FROM fabrica_spc_senales WHERE punto_id = $p AND orden_id = $o AND regla = $r
                                         AND atendida_en IS NULL AND IFNULL(borrado,0) = 0",
                    ("$p", puntoId), ("$o", ordenId), ("$r", regla)) > 0) continue;
            var detalle = $"«{carta.Punto}» en la orden N° {g.Numero}: {NombreRegla(regla).ToLowerInvariant()} " +
                          $"({g.Media.ToString("0.###", Cl)} {carta.Unidad}; límites {l.Lci.ToString("0.###", Cl)} a {l.Lcs.ToString("0.###", Cl)})";
            Db.Execute(cn, "INSERT INTO fabrica_spc_senales (punto_id, orden_id, regla, detalle, fecha) VALUES ($p, $o, $r, $d, $f)",
                ("$p", puntoId), ("$o", ordenId), ("$r", regla), ("$d", detalle.Replace(" )", ")")), ("$f", Ts(t)));
            avisos.Add(detalle.Replace(" )", ")") + ".");
        }
        if (avisos.Count > 0 && carta.Reaccion.Length > 0) avisos.Add("Qué hacer: " + carta.Reaccion);
        return avisos;
    }
}
