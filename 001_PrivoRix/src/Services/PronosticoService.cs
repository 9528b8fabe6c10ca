using Microsoft.Data.Sqlite;
using System.Globalization;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Pronostico de demanda. Toma la demanda (pedidos de venta +
/// produccion programada), la agrupa por semana, y para cada producto prueba varios metodos
/// sobre su historia —las ultimas semanas se ocultan y desde ahi se ve cual se habria
/// equivocado menos— y se queda con el mejor.
/// </summary>
public static class PronosticoService
{
    public const string Auto    = "AUTO";      // el programa decide
    public const string Promedio = "PROMEDIO"; // fijo por empresa (opcion "Siempre regla de tres")

    public const string MPromedio   = "PROM6";    // promedio de las ultimas 6 semanas
    public const string MSuavizado  = "SES";      // promedio que pesa mas lo reciente (por alfa)
    public const string MTendencia  = "HOLT";     // nivel + tendencia amortiguada (por alfa, beta)
    public const string MEstacional = "ESTACIONAL"; // tendencia x indice del mes del año
    public const string MEsporadica = "CROSTON";  // pedidos que llegan de vez en cuando (por alfa)

    public const int SemanasPromedio = 6;         // ventana del promedio simple — spec 1
    public const int MaxSemanasHistoria = 156;    // 3 años — spec 3
    public const int MinSemanasProbar = 16;       // menos que eso no se divide en tramos
    public const int MinSemanasEstacional = 52;   // un año entero para ver la estacion
    public const double MejoraMinima = 0.95;      // un metodo complejo debe vencer al promedio por >=5%

    public const double Amortiguacion = 0.9;      // la tendencia se frena hacia adelante

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    public static string Nombre(string m) => m switch
    {
        MPromedio => "Promedio de 6 semanas",
        MSuavizado => "Suavizado",
        MTendencia => "Con tendencia",
        MEstacional => "Estacional (según el mes)",
        MEsporadica => "Demanda esporádica",
        _ => m,
    };

    /// <summary>Que hace cada metodo, en lenguaje de personas (spec: Modal de detalle).</summary>
    public static string QueHace(string m) => m switch
    {
        MPromedio => "Lo vendido o pedido en las últimas 6 semanas, dividido por 6.",
        MSuavizado => "Un promedio que pesa más las semanas recientes: sigue los cambios de nivel sin saltar con una semana rara.",
        MTendencia => "Sigue la tendencia (sube o baja de a poco) y la va frenando hacia adelante para no exagerarla.",
        MEstacional => "Cuánto se mueve cada mes respecto del promedio, aprendido de la historia, aplicado sobre la tendencia.",
        MEsporadica => "Para productos que se piden de vez en cuando: el tamaño típico del pedido dividido por cada cuántas semanas llega.",
        _ => "",
    };

    /// <summary>El metodo que la empresa mando usar, o AUTO si deja al programa decidir.</summary>
    public static string MetodoEmpresa()
    {
        try
        {
            using var cn = Db.Open();
            // Only an exact PROMEDIO value fixes the method. Null, any other text, or a failure
            // reading the database gives AUTO.
            return (Db.Scalar<string>(cn, "SELECT IFNULL(pronostico_metodo,'') FROM config_empresa WHERE id = 1") ?? "") == Promedio
                ? Promedio : Auto;
        }
        catch { return Auto; }
    }

    public static void GuardarMetodoEmpresa(string metodo)
    {
        using var cn = Db.Open();
        // Any value other than PROMEDIO is stored as AUTO.
        Db.Execute(cn, "UPDATE config_empresa SET pronostico_metodo = $m WHERE id = 1",
            ("$m", metodo == Promedio ? Promedio : Auto));
    }

    /// <summary>El lunes de la semana a la que pertenece una fecha.</summary>
    public static DateTime Lunes(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    // ---------------------------------------------------------------- historia
    /// <summary>Demanda por producto y por semana (lunes), de 3 años a hoy. Los pedidos de venta
    /// se agrupan por la fecha de la orden de produccion; los productos de venta directa que
    /// tienen despachos se miden por la fecha del despacho en lugar de sus ordenes, para
    /// que nada se cuente dos veces.</summary>
    public static Dictionary<long, Serie> Historias(SqliteConnection cn, DateTime lunesActual,
        ISet<long> porVenta, IReadOnlyCollection<long>? soloProductos = null)
    {
        var desde = lunesActual.AddDays(-7 * MaxSemanasHistoria);
        var desdeS = desde.ToString("yyyy-MM-dd", Inv);
        var hastaS = lunesActual.ToString("yyyy-MM-dd", Inv);
        // {0} is filled later by string.Format with the column name of each query. The ids are
        // longs joined into an IN list.
        var filtro = soloProductos != null && soloProductos.Count > 0
            ? " AND {0} IN (" + string.Join(",", soloProductos) + ")" : "";

        // SQLite maps each date to its week's Monday, like Lunes: it steps back six days and then
        // moves forward to the next Monday, or stays if already on one. A Sunday goes back to the
        // Monday six days earlier. The upper bound is exclusive, so the current week, which is
        // still open, never enters the history.
        var rows = Db.Query(cn, $@"SELECT d.producto_id AS p, date(substr(o.fecha,1,10), '-6 days', 'weekday 1') AS s, SUM(d.cantidad_pedida) AS c
                                        FROM produccion_ordenes o JOIN produccion_ordenes_detalle d ON d.orden_id = o.id
                                       WHERE IFNULL(o.borrado,0) = 0 AND o.estado IN ('PENDIENTE','TERMINADO')
                                         AND substr(o.fecha,1,10) >= $d AND substr(o.fecha,1,10) < $h" + string.Format(filtro, "d.producto_id") + @"
                                       GROUP BY 1, 2",
            ("$d", desdeS), ("$h", hastaS));
        var porProducto = new Dictionary<long, Dictionary<DateTime, double>>();
        void Acum(long producto, string? semanaTexto, double cantidad)
        {
            if (semanaTexto == null || !DateTime.TryParseExact(semanaTexto, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var semana))
                return;
            if (!porProducto.TryGetValue(producto, out var porSemana))
                porProducto[producto] = porSemana = new Dictionary<DateTime, double>();
            porSemana[semana] = porSemana.GetValueOrDefault(semana) + cantidad;
        }
        foreach (var r in rows)
            Acum(Convert.ToInt64(r["p"]), Convert.ToString(r["s"]), Convert.ToDouble(r["c"], Inv));

        if (porVenta.Count > 0)
        {
            var ventaRows = Db.Query(cn, @"SELECT producto_id AS p, date(substr(fecha,1,10), '-6 days', 'weekday 1') AS s, SUM(salida) AS c
                                          FROM inventario_movimientos
                                         WHERE tipo = 'VENTA' AND producto_id IN (" + string.Join(",", porVenta) + @") AND substr(fecha,1,10) >= $d AND substr(fecha,1,10) < $h
                                         GROUP BY 1, 2", ("$d", desdeS), ("$h", hastaS));
            // Un producto con despachos registrados se mide por ellos: contar tambien sus
            // ordenes seria contar dos veces el mismo pan.
            var conOrden = ventaRows.Where(r => Convert.ToDouble(r["c"], Inv) > 0).Select(r => Convert.ToInt64(r["p"])).ToHashSet();
            // The order-based totals are dropped before the dispatches are accumulated, so for
            // these products only dispatch quantities remain.
            foreach (var p in conOrden)
                porProducto.Remove(p);
            foreach (var r in ventaRows)
                if (conOrden.Contains(Convert.ToInt64(r["p"])))
                    Acum(Convert.ToInt64(r["p"]), Convert.ToString(r["s"]), Convert.ToDouble(r["c"], Inv));
        }

        var res = new Dictionary<long, Serie>();
        foreach (var (p, por) in porProducto)
        {
            // Leading weeks with zero or negative totals are trimmed, so a series always starts on
            // its first positive week.
            var sem = por.Where(k => k.Value > 0).Select(k => k.Key).ToList();
            if (sem.Count == 0) continue;
            var ini = sem.Min();
            // The series runs from the first week with demand up to the week before lunesActual.
            // Rounding guards against a fractional day count; n <= 0 means there is no complete
            // week.
            var n = (int)Math.Round((lunesActual - ini).TotalDays / 7);
            if (n <= 0) continue;
            var vals = new double[n];
            // Weeks with no rows become explicit zeros. The gaps must be present for Croston and
            // for the zero-week ratio that decides whether it is a candidate.
            for (int i = 0; i < n; i++) vals[i] = por.GetValueOrDefault(ini.AddDays(7 * i));
            res[p] = new Serie(ini, vals);
        }
        return res;
    }

    // --------------------------------------------------------------- metodos
    // Cada uno recibe la serie de entrenamiento y devuelve el pronostico de h semanas.

    public static double[] PronPromedio(double[] y, int h)
    {
        // The sum is always divided by 6, even when there are fewer weeks. Three weeks totalling
        // 30 give 5, not 10.
        var pro = y.Skip(Math.Max(0, y.Length - SemanasPromedio)).Sum() / SemanasPromedio;
        return Enumerable.Repeat(pro, h).ToArray();
    }

    public static double[] PronSuavizado(double[] y, int h, double alfa)
    {
        if (y.Length == 0) return new double[h];
        // Nivel inicial: el promedio de las primeras semanas (para que el arranque no parta en cero).
        double nivel = y.Take(Math.Min(4, y.Length)).Average();
        foreach (var v in y)
            nivel = alfa * v + (1 - alfa) * nivel;
        return Enumerable.Repeat(nivel, h).ToArray();
    }

    public static double[] PronTendencia(double[] y, int h, double alfa, double beta,
        out double nivel, out double tendencia)
    {
        nivel = 0; tendencia = 0;
        if (y.Length == 0) return new double[h];
        double L = y[0];
        // Initial slope per week: the later pair minus the earlier pair, divided by 2 for the pair
        // average and by 2 for the distance. For 10, 10, 14, 14 this gives T = 2.
        double T = y.Length >= 4 ? (y[2] + y[3] - y[0] - y[1]) / 4.0 : 0;
        for (int t = 1; t < y.Length; t++)
        {
            double prev = L;
            L = alfa * y[t] + (1 - alfa) * (L + Amortiguacion * T);
            T = beta * (L - prev) + (1 - beta) * Amortiguacion * T;
        }
        nivel = L; tendencia = T;
        var res = new double[h];
        double acc = 0, phi = 1;
        // Each step ahead adds 0.9^k of the trend, so the forecast flattens out. With T = 2 the
        // steps add 1.8, then 3.42, and the total never exceeds L + 9T.
        for (int i = 0; i < h; i++)
        {
            phi *= Amortiguacion;
            acc += phi * T;
            res[i] = L + acc;
        }
        return res;
    }

    public static double[] PronEsporadica(double[] y, int h, double alfa = 0.1)
    {
        // Croston: dos suavizados — el tamaño del pedido, y cada cuantas semanas llega.
        double? qs = null, ps = null;
        int huecoActual = 1; // cuantas semanas van desde el ultimo pedido
        foreach (var v in y)
        {
            if (v > 0)
            {
                qs = qs == null ? v : alfa * v + (1 - alfa) * qs.Value;
                // The series starts on a positive week, so the first interval is 1. Later
                // intervals count the zero weeks in between plus one.
                ps = ps == null ? huecoActual : alfa * huecoActual + (1 - alfa) * ps.Value;
                huecoActual = 1;
            }
            else huecoActual++;
        }
        // With no positive week there is nothing to learn from, so the forecast is all zeros.
        if (qs == null || ps == null || ps <= 0) return Enumerable.Repeat(0.0, h).ToArray();
        double q = qs.Value, p = ps.Value;
        // Sesgo corregido: el estimador crudo infla la demanda esperada, de ahi el (1 - alfa/2).
        double pron = (1 - alfa / 2.0) * q / p;
        return Enumerable.Repeat(pron, h).ToArray();
    }

    /// <summary>Indices estacionales por mes (posiciones 1 a 12): se ajusta una tendencia lineal
    /// por mínimos cuadrados y cada semana se divide por su nivel. Cada mes queda con el
    /// promedio de esas razones, pesado según cuántos años lo respaldan (un año pesa la mitad,
    /// dos o más, entero), y los índices se normalizan a promedio 1. Con menos de 2 semanas
    /// todo queda en 1.0.</summary>
    public static double[] IndicesMes(Serie s)
    {
        var y = s.Valores;
        int N = y.Length;
        var idx = Enumerable.Repeat(1.0, 13).ToArray();
        if (N < 2) return idx;

        double mx = (N - 1) / 2.0;
        double my = y.Average();
        double c = Enumerable.Range(0, N).Sum(i => (i - mx) * (y[i] - my));
        double d = Enumerable.Range(0, N).Sum(i => (i - mx) * (i - mx));
        double m = d > 0 ? c / d : 0;

        var r = new Dictionary<int, List<double>>();
        var anios = new Dictionary<int, HashSet<int>>();
        for (int i = 0; i < N; i++)
        {
            double lvl = my + m * (i - mx);
            // Weeks whose fitted level is zero or below are skipped, so no ratio divides by zero
            // or flips sign.
            if (lvl <= 1e-9) continue;
            int mesI = s.Mes(i);
            (r.TryGetValue(mesI, out var lista) ? lista : r[mesI] = new()).Add(y[i] / lvl);
            (anios.TryGetValue(mesI, out var setAnios) ? setAnios : anios[mesI] = new()).Add(s.Semana(i).AddDays(3).Year);
        }
        for (int mes = 1; mes <= 12; mes++)
        {
            if (!r.TryGetValue(mes, out var lista) || lista.Count == 0) continue;
            // A month seen in only one year has its deviation halved. A raw ratio of 1.4 becomes
            // an index of 1.2.
            double peso = Math.Min(1.0, 0.5 * anios[mes].Count);
            idx[mes] = 1.0 + peso * (lista.Average() - 1.0);
        }
        // The twelve indices are scaled to average 1 so they move demand between months without
        // changing the total. Position 0 is never used and stays at 1.
        double prom = Enumerable.Range(1, 12).Average(mm => idx[mm]);
        if (prom > 1e-9)
            for (int mm = 1; mm <= 12; mm++)
                idx[mm] = Math.Max(0.0, idx[mm] / prom);
        return idx;
    }

    /// <summary>Estacional con tendencia: la serie se desestacionaliza con los indices del mes,
    /// se proyecta con tendencia, y el futuro se devuelve a su escala multiplicando por el
    /// indice del mes en que cae cada semana.</summary>
    public static double[] PronEstacional(Serie s, int h, out double[] indices, out double tendencia)
    {
        indices = IndicesMes(s);
        double[] ind = indices;
        // Near-zero indices are not divided by. The week is kept as it is.
        var deseas = s.Valores.Select((v, i) => ind[s.Mes(i)] > 1e-6 ? v / ind[s.Mes(i)] : v).ToArray();
        var crudo = PronTendencia(deseas, h, 0.3, 0.1, out _, out tendencia);
        // This series starts on the week right after the last known one, so Mes(k) gives the month
        // of each future week.
        var fut = new Serie(s.Desde.AddDays(7 * s.Valores.Length), new double[h]);
        return crudo.Select((v, k) => v * ind[fut.Mes(k)]).ToArray();
    }

    // ---------------------------------------------------------------- seleccion
    private sealed record Candidato(string Metodo, Func<Serie, int, double[]> Pron,
        double A = 0, double B = 0);

    private static IEnumerable<Candidato> Candidatos(Serie entrenar)
    {
        yield return new Candidato(MPromedio, (s, h) => PronPromedio(s.Valores, h));
        foreach (var a in new[] { 0.1, 0.3, 0.5 })
            yield return new Candidato(MSuavizado, (s, h) => PronSuavizado(s.Valores, h, a), a);
        foreach (var (a, b) in new[] { (0.2, 0.1), (0.4, 0.2) })
            yield return new Candidato(MTendencia, (s, h) => PronTendencia(s.Valores, h, a, b, out _, out _), a, b);

        // Esporadica si al menos 40% de las semanas estan con cero y queda material con que
        // aprender (spec 2.3).
        var y = entrenar.Valores;
        if (y.Length > 0)
        {
            int conCero = y.Count(x => x <= 0);
            int conDatos = y.Count(x => x > 0);
            if (conCero >= 0.4 * y.Length && conDatos >= 4)
                yield return new Candidato(MEsporadica, (s, h) => PronEsporadica(s.Valores, h));
        }
        // Estacional solo con un año entero de historia.
        if (y.Length >= MinSemanasEstacional)
            yield return new Candidato(MEstacional, (s, h) => PronEstacional(s, h, out _, out _));
    }

    /// <summary>El candidato que la historia vindica. Se ocultan hasta tres tramos de las
    /// ultimas semanas; para cada uno se entrena con lo anterior y se juzga sobre lo no visto.
    /// Con poca historia, o si la empresa lo fijo, se usa el promedio.</summary>
    public static Resultado Pronosticar(long productoId, Serie s, int h,
        string metodoEmpresa = "AUTO")
    {
        var y = s.Valores;
        var errs = new Dictionary<string, double?>(); // el de cada candidato — spec 2.9

        // Opcion "Siempre regla de tres" (spec 2.10): la empresa lo fijo, el programa ya no
        // decide. No hay error que mostrar — nunca se prueba, porque la instruccion ya esta
        // tomada.
        if (metodoEmpresa == Promedio || y.Length < MinSemanasProbar)
        {
            var reg = Limpio(PronPromedio(y, h));
            return new Resultado(productoId, MPromedio, reg, null, y.Length, null, 0, errs);
        }

        // Tramo size is a quarter of the history, kept between 4 and 8 weeks. The -12 leaves at
        // least 12 weeks of training. With 40 weeks: size 8, 3 tramos. With 16 weeks: size 4, 1
        // tramo.
        int tamTramo = Math.Clamp(y.Length / 4, 4, 8);
        int tramos = Math.Max(1, Math.Min(3, (y.Length - 12) / tamTramo));
        // La estacional necesita 52 semanas de entrenamiento: si la historia alcanza, se usan
        // menos tramos para que pueda competir en todos ellos (spec 2.3 y 2.10).
        if (y.Length - tamTramo >= MinSemanasEstacional)
            while (tramos > 1 && y.Length - tramos * tamTramo < MinSemanasEstacional) tramos--;

        var puntaje = new Dictionary<Candidato, double>();
        var errorTotal = new Dictionary<Candidato, double>(); // suma del % de error por tramo
        var usados = new Dictionary<Candidato, int>();

        // The average is over the number of tramos and is rounded to one decimal. It is null for
        // candidates never measured.
        double? ErrorDe(Candidato c) => errorTotal.TryGetValue(c, out var e) ? Math.Round(e / tramos, 1) : null;

        // Los candidatos se eligen con lo que queda antes del primer tramo de prueba.
        var candidatos = Candidatos(new Serie(s.Desde, y[..^(tramos * tamTramo)])).ToList();
        for (int t = 1; t <= tramos; t++)
        {
            int inicio = y.Length - t * tamTramo;
            var entrenar = new Serie(s.Desde, y[..inicio]);
            var verdad = y[inicio..(inicio + tamTramo)];
            var demanda = verdad.Sum(Math.Abs);
            foreach (var c in candidatos)
            {
                double[] pred;
                // Negative predictions are clipped to zero before scoring. A candidate that throws
                // skips the tramo and then counts as incomplete.
                try { pred = c.Pron(entrenar, tamTramo).Select(v => Math.Max(0, v)).ToArray(); }
                catch { continue; }
                double mae = pred.Zip(verdad, (a, b) => Math.Abs(a - b)).Sum();
                double bias = Math.Abs(pred.Sum() - verdad.Sum());
                if (!double.IsFinite(mae) || !double.IsFinite(bias)) continue;
                // The score is in product units: the week-by-week absolute error plus the absolute
                // error of the tramo's total.
                puntaje[c] = puntaje.GetValueOrDefault(c) + mae + bias;
                if (demanda > 0)
                    errorTotal[c] = errorTotal.GetValueOrDefault(c) + 100.0 * bias / demanda;
                usados[c] = usados.GetValueOrDefault(c) + 1;
            }
        }

        // El error mostrado es por metodo (spec 2.9): de cada metodo cuenta su mejor variante.
        var completos = candidatos.Where(c => usados.GetValueOrDefault(c) == tramos).ToList();
        foreach (var g in completos.GroupBy(c => c.Metodo))
            errs[g.Key] = ErrorDe(g.MinBy(c => puntaje[c])!);

        var promedio = completos.First(c => c.Metodo == MPromedio);
        var mejor = completos.MinBy(c => puntaje[c]) ?? promedio;
        // A method other than the average must score at most 95% of the average's score. If the
        // average scores 100, another method needs 95 or less.
        if (mejor.Metodo != MPromedio && puntaje[mejor] > puntaje[promedio] * MejoraMinima)
            mejor = promedio;

        // El ganador se vuelve a correr sobre toda la historia.
        var fut = Limpio(mejor.Pron(s, h));
        double[]? indices = null;
        double tendenciaAprendida = 0;
        if (mejor.Metodo == MEstacional)
        {
            // Rerun to obtain the indices and the trend, which is measured on the deseasonalized
            // series.
            PronEstacional(s, h, out indices, out tendenciaAprendida);
        }
        else if (mejor.Metodo == MTendencia)
        {
            // Rerun with the winning alfa and beta only to read the final trend.
            PronTendencia(y, h, mejor.A, mejor.B, out _, out tendenciaAprendida);
        }
        return new Resultado(productoId, mejor.Metodo, fut, ErrorDe(mejor),
            y.Length, indices, tendenciaAprendida, errs);
    }

    /// <summary>
    /// Values that are not finite become 0. Negatives are clipped to 0, and the rest are rounded to
    /// hundredths.
    /// </summary>
    private static double[] Limpio(double[] v)
        => v.Select(x => double.IsFinite(x) ? Math.Round(Math.Max(0, x), 2) : 0).ToArray();

    /// <summary>Pronostica todos los productos con demanda en la ventana de 3 años; los de
    /// venta directa se miden por sus despachos.</summary>
    public static Dictionary<long, Resultado> Calcular(SqliteConnection cn, DateTime lunesActual,
        int h, ISet<long> porVenta, string? metodoEmpresa = null)
    {
        string metodo = metodoEmpresa ?? MetodoEmpresa();
        return Historias(cn, lunesActual, porVenta)
            .ToDictionary(k => k.Key, k => Pronosticar(k.Key, k.Value, h, metodo));
    }

    /// <summary>La demanda de un producto y el pronostico que le salio, para el boton "Detalle"
    /// (spec: Modal de detalle).</summary>
    public static (Serie? Historia, Resultado? Resultado) Detalle(long productoId, DateTime hoy,
        int h, bool porVenta)
    {
        using var cn = Db.Open();
        var lunes = Lunes(hoy);
        // Filtering to one product also restricts the dispatch query to it when porVenta is set.
        var hist = Historias(cn, lunes, porVenta ? new HashSet<long> { productoId } : new HashSet<long>(), new[] { productoId });
        if (!hist.TryGetValue(productoId, out Serie? s))
            return (null, null);
        return (s, Pronosticar(productoId, s, h, MetodoEmpresa()));
    }

    /// <summary>La lectura corta de un pronostico, en lenguaje de personas (spec: acceso al
    /// detalle): por que salio asi, sin tener que abrir el detalle completo.</summary>
    public static string Lectura(Resultado r)
    {
        var partes = new List<string> { $"{r.SemanasHistoria} semanas de historia" };
        var ix = r.Indices;
        if (ix != null)
        {
            var fuertes = Enumerable.Range(1, 12).Select(m => (Mes: m, I: ix[m])).ToList();
            var mejor = fuertes.MaxBy(x => x.I);
            var flojo = fuertes.MinBy(x => x.I);
            // Only months above +8 % or below -8 % are named, with their month names in es-CL.
            if (mejor.I > 1.08) partes.Add(Cl.DateTimeFormat.GetMonthName(mejor.Mes) + " " + ((mejor.I - 1) * 100).ToString("+0", Cl) + " %");
            if (flojo.I < 0.92) partes.Add(Cl.DateTimeFormat.GetMonthName(flojo.Mes) + " " + ((flojo.I - 1) * 100).ToString("0", Cl) + " %");
        }
        if (Math.Abs(r.TendenciaSemana) > 1e-6 && r.PromedioSemanal > 1e-6)
        {
            // 4.33 weeks per month. A trend of 2 per week on an average of 50 reads +17 % per
            // month.
            var pct = r.TendenciaSemana * 4.33 / r.PromedioSemanal * 100;
            // Negative percentages are printed with the Unicode minus sign, not a hyphen.
            if (Math.Abs(pct) >= 1) partes.Add("tendencia " + pct.ToString("+0;−0", Cl) + " % al mes");
        }
        if (r.ErrorPct is double e) partes.Add("error de prueba " + e.ToString("0", Cl) + " %");
        return string.Join(" · ", partes);
    }

    public sealed record Serie(DateTime Desde, double[] Valores)
    {
        /// <summary>El lunes de la semana <paramref name="i"/> de la serie.</summary>
        public DateTime Semana(int i) => Desde.AddDays(7 * i);
        /// <summary>El mes calendario de la semana <paramref name="i"/>, contando a quien le caen
        /// mas dias de ella — para saber a que mes le caen las semanas que vienen cuando empiezan
        /// en una fecha cualquiera, no en un mes cerrado.</summary>
        public int Mes(int i)
        {
            // Monday + 3 is the Thursday, which falls in the month that holds at least four of the
            // week's seven days.
            var d = Semana(i).AddDays(3);
            return d.Month;
        }
    }

    public sealed record Resultado(long ProductoId, string Metodo, double[] Semanas,
        double? ErrorPct, int SemanasHistoria, double[]? Indices, double TendenciaSemana,
        IReadOnlyDictionary<string, double?> ErrorPorMetodo)
    {
        /// <summary>
        /// An empty forecast averages to 0, which keeps Lectura from dividing by it.
        /// </summary>
        public double PromedioSemanal => Semanas.Length == 0 ? 0 : Semanas.Average();
        public string MetodoNombre => Nombre(Metodo);
    }

    /// <summary>Un producto con su unidad, su historia de demanda y el pronostico que le salio.</summary>
    public sealed record Vista(string Producto, string Unidad, Serie Historia, Resultado R);
}
