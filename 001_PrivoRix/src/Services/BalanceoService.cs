using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Balanceo de líneas de fabricación: reparte el trabajo de un producto entre puestos según un tiempo ciclo objetivo
/// (<b>takt</b>), que sale de cuánto hay que producir al día y cuántos minutos hay para producirlo.
/// <para>Se recalcula cada vez y no se guarda el resultado. Los tiempos salen de las demoras medidas de cada etapa
/// (<see cref="RendimientoService.MinutosPorUnidad"/>). Cada etapa se reparte entre sus tareas principales según sus minutos
/// estimados. Las etapas de una máquina externa quedan afuera. Solo se guardan la demanda, los minutos del día, la opción de
/// separar máquinas y la asignación hecha a mano.</para>
/// </summary>
public static class BalanceoService
{
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// Lo que lleva un producto: las etapas de su perfil (o todas las activas si no tiene) en el orden del proceso. Una etapa sin
    /// tareas es un elemento con toda su demora; si tiene tareas, su demora se reparte entre ellas en proporción a sus minutos
    /// estimados (o en partes iguales si ninguna los tiene). Las etapas sin demora medida o de una máquina externa no entran.
    /// </summary>
    public static List<Elemento> Elementos(SqliteConnection cn, long productoId)
    {
        var etapas = FabricaService.Etapas(cn, soloActivas: true);
        long? perfil = PerfilesFabricaService.PerfilDeProducto(cn, productoId);
        var enLinea = perfil.HasValue ? PerfilesFabricaService.EtapasDePerfil(cn, perfil.Value, etapas) : etapas;
        var centroDeEtapa = IndustriaService.CentroDeEtapas(cn);
        var centros = IndustriaService.Centros(cn, soloActivos: true).ToDictionary(c => c.Id);

        var lista = new List<Elemento>();
        foreach (var e in enLinea)
        {
            long? centroId = centroDeEtapa.TryGetValue(e.Id, out var c) ? c : null;
            var centro = centroId is { } ci && centros.TryGetValue(ci, out var ce) ? ce : null;
            // Stages on an external machine are outside the line and never become elements.
            if (centro?.EsExterno == true) continue;
            double minutos = RendimientoService.MinutosPorUnidad(cn, e.Id, productoId);
            // A stage without a positive measured time is left out entirely, with its tasks.
            if (minutos <= 0) continue;
            var tareas = Db.Query(cn, "SELECT id, nombre, min_estimado, instruccion FROM fabrica_tareas WHERE etapa_id = $e AND padre_id IS NULL AND activo = 1 ORDER BY orden, id",
                ("$e", e.Id));
            if (tareas.Count == 0)
            {
                // Values are rounded to 3 decimals, so a station's sum can differ slightly from
                // the stage's measured time.
                lista.Add(new Elemento("E" + e.Id, e.Id, e.Nombre, e.Color, null, e.Nombre, Math.Round(minutos, 3),
                    centroId, centro?.Nombre ?? "", ""));
                continue;
            }
            double total = tareas.Sum(t => Convert.ToDouble(t["min_estimado"], Inv));
            foreach (var t in tareas)
            {
                // When no task has estimated minutes, the stage is split equally. Otherwise tasks
                // with zero or negative minutes get nothing and are skipped. Example: stage 6 min,
                // tasks 2 and 1 estimated give 4 and 2 min.
                double parte = total > 0 ? Convert.ToDouble(t["min_estimado"], Inv) / total : 1.0 / tareas.Count;
                if (parte <= 0) continue;
                lista.Add(new Elemento("T" + t["id"], e.Id, e.Nombre, e.Color, Convert.ToInt64(t["id"]), Convert.ToString(t["nombre"]) ?? "",
                    Math.Round(minutos * parte, 3), centroId, centro?.Nombre ?? "", Convert.ToString(t["instruccion"]) ?? ""));
            }
        }
        return lista;
    }

    /// <summary>Una unidad de trabajo del balanceo: una etapa entera ("E" + etapa) o una de sus tareas ("T" + tarea).</summary>
    public sealed record Elemento(string Clave, long EtapaId, string Etapa, string Color, long? TareaId, string Nombre,
        double Minutos, long? CentroId, string Centro, string Instruccion);

    /// <summary>Ajustes guardados del producto. <see cref="Asignacion"/> guarda el número de puesto de cada <see cref="Elemento.Clave"/> asignado a mano.</summary>
    public sealed record Ajustes(double DemandaDia, double MinDia, bool SepararMaquinas, Dictionary<string, int> Asignacion);

    public sealed record Puesto(int Numero, IReadOnlyList<Elemento> Elementos)
    {
        public double Minutos => Elementos.Sum(e => e.Minutos);
        public IEnumerable<string> Etapas => Elementos.Select(e => e.Etapa).Distinct();
        public string Nombre => $"Puesto {Numero}";
    }

    public sealed record Resultado(double Takt, IReadOnlyList<Puesto> Puestos, IReadOnlyList<Elemento> MasLargosQueTakt, double DemandaDia, double MinDia)
    {
        public double Trabajo => Puestos.Sum(p => p.Minutos);
        /// <summary>
        /// The 1e-9 keeps an exact multiple from rounding up because of floating-point noise.
        /// Example: Trabajo 10 and Takt 2.5 give 4, not 5.
        /// </summary>
        public int MinimoTeorico => Takt > 0 ? (int)Math.Ceiling(Trabajo / Takt - 1e-9) : 0;
        public double Ciclo => Puestos.Count == 0 ? 0 : Puestos.Max(p => p.Minutos);
        public Puesto? Cuello => Puestos.Count == 0 ? null : Puestos.MaxBy(p => p.Minutos);
        /// <summary>
        /// The denominator uses the larger of takt and cycle, so a line that misses takt is judged
        /// against its real cycle. Example: 3 stations, Trabajo 6, Takt 2.5, Ciclo 3 gives
        /// 6/(3·3)·100 ≈ 66.7 %.
        /// </summary>
        public double? Eficiencia => Puestos.Count > 0 && Takt > 0 ? Trabajo / (Puestos.Count * Math.Max(Takt, Ciclo)) * 100 : null;
        /// <summary>
        /// A cycle equal to takt counts as meeting it, with floating-point tolerance.
        /// </summary>
        public bool Alcanza => Ciclo <= Takt + 1e-9;
        /// <summary>
        /// Units per day at the actual cycle. Example: 480 min / 2.4 min gives 200.
        /// </summary>
        public double Capacidad => Ciclo > 0 ? MinDia / Ciclo : 0;
    }

    /// <summary>La demanda se sugiere del promedio diario del plan maestro del producto, y lo demás de sus ajustes guardados.</summary>
    public static Ajustes Leer(SqliteConnection cn, long productoId)
    {
        var f = Db.Query(cn, "SELECT demanda_dia, min_dia, separar_maquinas, asignacion FROM fabrica_balanceos WHERE producto_id = $p AND IFNULL(borrado,0) = 0 LIMIT 1",
            ("$p", productoId)).FirstOrDefault();
        if (f == null) return new Ajustes(DemandaSugerida(cn, productoId), MinDiaSugerido(cn, productoId), true, new());
        // The stored format is "clave=n;clave=n". Pairs without exactly one '=' or with a
        // non-integer number are dropped. A repeated clave would make ToDictionary throw.
        var asign = (Convert.ToString(f["asignacion"]) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=')).Where(x => x.Length == 2 && int.TryParse(x[1], out _)).ToDictionary(x => x[0], x => int.Parse(x[1], Inv));
        return new Ajustes(Convert.ToDouble(f["demanda_dia"], Inv), Convert.ToDouble(f["min_dia"], Inv),
            Convert.ToInt64(f["separar_maquinas"]) == 1, asign);
    }

    /// <summary>Sugerencia con la misma fórmula que la producción diaria del plan maestro: sale de sus datos y se escribe a mano lo que se decide.</summary>
    public static double DemandaSugerida(SqliteConnection cn, long productoId)
    {
        try
        {
            var f = MrpIIService.PlanMaestro(DateTime.Today, Session.SucursalId, 8, true).FirstOrDefault(x => x.ProductoId == productoId);
            // The sum of the first four plan periods is divided by 20. Example: 400 units gives 20
            // per day. A zero sum or any failure falls through to the orders query below.
            if (f != null && f.Plan.Take(4).Sum() > 0) return Math.Round(f.Plan.Take(4).Sum() / 20.0, 2);
        }
        catch (Exception ex) { Bitacora.Escribir("Balanceo: demanda sugerida", ex); }
        // The fallback takes ordered quantities from non-cancelled, non-deleted orders of the last
        // 28 days, divided by 20, rounded to 2 decimals.
        return Math.Round(Db.Scalar<double>(cn,
            @"SELECT IFNULL(SUM(d.cantidad_pedida),0) FROM produccion_ordenes o JOIN produccion_ordenes_detalle d ON d.orden_id = o.id
                                            WHERE d.producto_id = $p AND IFNULL(o.borrado,0) = 0 AND o.estado <> 'ANULADO' AND substr(o.fecha,1,10) >= $d",
            ("$p", productoId), ("$d", DateTime.Today.AddDays(-28).ToString("yyyy-MM-dd", Inv))) / 20.0, 2);
    }

    /// <summary>El menor tiempo disponible de las máquinas en que corren etapas del producto (8 horas si ninguna tiene horas cargadas), en minutos.</summary>
    public static double MinDiaSugerido(SqliteConnection cn, long productoId)
    {
        // Only machines that run an element of this product are considered.
        var centros = Elementos(cn, productoId).Where(e => e.CentroId.HasValue).Select(e => e.CentroId!.Value).Distinct().ToList();
        var dic = IndustriaService.Centros(cn, soloActivos: true).ToDictionary(c => c.Id);
        // Los centros sin horas no entran: darían 0 minutos.
        return Math.Round(centros.Where(dic.ContainsKey).Select(c => dic[c].HorasDia).Where(h => h > 0).DefaultIfEmpty(8).Min() * 60, 0);
    }

    public static string? Guardar(long productoId, double demandaDia, double minDia, bool separar, IReadOnlyDictionary<string, int> asignacion)
    {
        if (demandaDia <= 0) return "Indica cuántas unidades se necesitan al día.";
        // The upper limit is the minutes in a whole day.
        if (minDia <= 0 || minDia > 1440) return "Los minutos disponibles al día van de 1 a 1.440.";
        using var cn = Db.Open();
        string clave = Db.Scalar<string?>(cn, "SELECT uuid FROM productos WHERE id = $p", ("$p", productoId)) ?? productoId.ToString(Inv);
        string asig = string.Join(";", asignacion.Select(k => $"{k.Key}={k.Value}"));
        // The row is keyed by the product's uuid, or by its id when it has none. Saving again
        // overwrites the settings and clears borrado, which revives a deleted balance.
        Db.Execute(cn, @"INSERT INTO fabrica_balanceos (clave, producto_id, demanda_dia, min_dia, separar_maquinas, asignacion, usuario_id) VALUES ($c, $p, $d, $m, $s, $a, $u)
                         ON CONFLICT(clave) DO UPDATE SET demanda_dia = excluded.demanda_dia, min_dia = excluded.min_dia, separar_maquinas = excluded.separar_maquinas,
                                                         asignacion = excluded.asignacion, borrado = 0, updated_at = datetime('now','localtime')",
            ("$c", clave), ("$p", productoId), ("$d", demandaDia), ("$m", minDia), ("$s", separar ? 1 : 0), ("$a", asig),
            ("$u", Session.UserId > 0 ? Session.UserId : null));
        return null;
    }

    /// <summary>
    /// Reparto voraz por takt: se llenan los puestos en el orden de las etapas hasta rebasar el takt; cambiar de máquina cuenta como puesto
    /// nuevo solo si la opción de separar está activa. Con una asignación a mano, un elemento nunca queda en un puesto numerado por debajo
    /// del anterior, para respetar el orden del proceso.
    /// </summary>
    public static Resultado Balancear(IReadOnlyList<Elemento> elementos, double demandaDia, double minDia, bool separar,
        IReadOnlyDictionary<string, int>? manual = null)
    {
        // Takt is in minutes per unit. Example: 480 min for 240 units gives 2 min. Zero demand
        // gives takt 0, which turns off splitting by takt.
        double takt = demandaDia > 0 ? minDia / demandaDia : 0;
        var asign = new Dictionary<string, int>();
        int puesto = 0; double lleva = 0; long? centro = null; bool primero = true;
        foreach (var e in elementos)
        {
            // Operator precedence makes this three alternatives. The first element always opens a
            // station. Exceeding takt opens a new one only if the current station already has
            // work, so an element longer than takt gets a station to itself instead of an empty
            // one before it. With separar on, a change of machine opens a station too, but again
            // only if the current station has work.
            bool abre = primero || takt > 0 && lleva + e.Minutos > takt + 1e-9 && lleva > 0 || (separar && e.CentroId != centro && lleva > 0);
            if (abre) { puesto++; lleva = 0; centro = e.CentroId; }
            primero = false;
            asign[e.Clave] = puesto;
            lleva += e.Minutos;
        }
        if (manual != null && manual.Count > 0)
        {
            int ultimo = 1;
            foreach (var e in elementos)
            {
                int p = manual.TryGetValue(e.Clave, out var m) ? m : asign[e.Clave];
                // Manual numbers are clamped so they never drop below 1 or below the previous
                // element's station. Process order always holds, and one manual key can push every
                // later element forward. Example: manual {T5=3} after automatic stations 1,1,2,2
                // gives 1,1,3,3 when T5 is the third element.
                p = Math.Max(ultimo, Math.Max(1, p));
                asign[e.Clave] = p;
                ultimo = p;
            }
        }
        // Station numbers are compacted to 1..n in ascending order, so gaps left by manual moves
        // disappear. Example: used numbers {1,3,5} become 1,2,3.
        var numeros = asign.Values.Distinct().OrderBy(x => x).Select((v, i) => (v, i + 1)).ToDictionary(x => x.v, x => x.Item2);
        var puestos = elementos.GroupBy(e => numeros[asign[e.Clave]]).OrderBy(g => g.Key)
            .Select(g => new Puesto(g.Key, g.ToList())).ToList();
        // Takt is reported rounded to 3 decimals, while assignment and MasLargosQueTakt use the
        // unrounded value.
        return new Resultado(Math.Round(takt, 3), puestos, takt > 0 ? elementos.Where(e => e.Minutos > takt + 1e-9).ToList() : new(), demandaDia, minDia);
    }

    /// <summary>
    /// Every element appears in exactly one station, so keys are unique as long as Elemento.Clave
    /// values are.
    /// </summary>
    public static Dictionary<string, int> AsignacionDe(Resultado r) =>
        r.Puestos.SelectMany(p => p.Elementos.Select(e => (e.Clave, p.Numero))).ToDictionary(x => x.Item1, x => x.Item2);

    public static (Dictionary<string, int>, string? aviso) Mover(Resultado r, string clave, int direccion)
    {
        var asign = AsignacionDe(r);
        var puesto = r.Puestos.FirstOrDefault(p => p.Elementos.Any(e => e.Clave == clave));
        if (puesto == null) return (asign, "Ese elemento ya no está.");
        // Only edge elements may move, so the order inside and across stations stays as the
        // process requires. The returned map is meant to be fed back to Balancear as the manual
        // assignment.
        int orden = puesto.Elementos.ToList().FindIndex(e => e.Clave == clave);
        if (direccion < 0)
        {
            if (orden != 0) return (asign, "Solo el primer elemento de un puesto puede pasar al puesto anterior (el orden del proceso se respeta).");
            if (puesto.Numero == 1) return (asign, "Ya está en el primer puesto.");
            asign[clave] = puesto.Numero - 1;
        }
        else
        {
            if (orden != puesto.Elementos.Count - 1) return (asign, "Solo el último elemento de un puesto puede pasar al siguiente.");
            // Moving past the last station is allowed: it creates a new station, which Balancear
            // then renumbers.
            asign[clave] = puesto.Numero + 1;
        }
        return (asign, null);
    }

    /// <summary>
    /// Documento de trabajo estándar: una hoja por puesto con el orden de lo que hay que hacer, los minutos y la secuencia, los
    /// controles de calidad de las etapas del puesto y cuadros de firma. El trabajo estándar es un formato reconocido de
    /// normalización del trabajo.
    /// </summary>
    public static string HojaTrabajoEstandar(long productoId, Resultado r, string carpeta)
    {
        using var cn = Db.Open();
        string prod = Db.Scalar<string?>(cn, "SELECT nombre FROM productos WHERE id = $p", ("$p", productoId)) ?? "";
        string empresa = Db.Scalar<string?>(cn, "SELECT nombre FROM config_empresa WHERE id = 1") ?? "";
        var puntos = CalidadService.Puntos(cn, null, true);
        var doc = new Pdf();
        bool primera = true;
        foreach (var p in r.Puestos)
        {
            if (!primera) doc.NuevaPagina();
            primera = false;
            double carga = r.Takt > 0 ? p.Minutos / r.Takt * 100 : 0;
            // Grey means no takt, red means over takt, green means loaded to 85 % or more, amber
            // means spare time. The same rule drives the label at the bar.
            string col = r.Takt <= 0 ? "#7F8C8D" : p.Minutos > r.Takt + 1e-9 ? "#D13438" : carga >= 85 ? "#107C10" : "#C77700";
            doc.Rect(36, 30, 540, 66, "#E67E22", null, r: 10, c1: 10, c2: 10, c3: 10);
            doc.Texto(54, 42, "HOJA DE TRABAJO ESTÁNDAR", 9, true, "#FFFFFF");
            doc.Texto(54, 56, p.Nombre, 26, true, "#FFFFFF");
            doc.Texto(558, 44, empresa, 9, false, "#FFFFFF", 2);
            doc.Texto(558, 70, DateTime.Today.ToString("dd-MM-yyyy"), 9, false, "#FFFFFF", 2);
            double y = 108;
            doc.Texto(36, y, prod, 15, true, "#1F2A37");
            y += 20;
            string linea = string.Join(" · ", p.Etapas) + (p.Elementos.FirstOrDefault(e => e.Centro.Length > 0) is { } mq ? "   ·   Máquina: " + mq.Centro : "");
            foreach (var l in doc.Envolver(linea, 540, 10)) { doc.Texto(36, y, l, 10, false, "#5A6A80"); y += 13; }
            y += 8;
            // Stations needed to work in parallel to keep pace. Example: 5 min against a 2 min
            // takt gives 3. At least 1, and 1 when there is no takt.
            double tanda = r.Takt > 0 ? Math.Max(1, Math.Ceiling(p.Minutos / r.Takt - 1e-9)) : 1;
            var cajas = new (string t, string v, string d)[]
            {
                ("SALE UNA CADA", Min(r.Takt), r.DemandaDia.ToString("#,##0.##", Cl) + " al día en " + r.MinDia.ToString("#,##0", Cl) + " min"),
                ("ESTE PUESTO DEMORA", Min(p.Minutos), r.Takt > 0 ? carga.ToString("0", Cl) + " % del ritmo" : "sin ritmo"),
                ("PERSONAS", tanda.ToString("0", Cl), tanda == 1 ? "una persona alcanza" : "trabajando en paralelo")
            };
            double ancho = 173.33333333333334;
            for (int i = 0; i < 3; i++)
            {
                double x = 36 + i * (ancho + 10);
                doc.Rect(x, y, ancho, 62, "#F4F6F9", "#DDE2EA", 0.8, 8, 8, 8, 8);
                doc.Texto(x + 12, y + 9, cajas[i].t, 8, true, "#5A6A80");
                doc.Texto(x + 12, y + 21, cajas[i].v, 20, true, i == 1 ? col : "#1F2A37");
                doc.Texto(x + 12, y + 46, cajas[i].d, 8.5, false, "#5A6A80");
            }
            y += 76;
            doc.Texto(36, y, "Carga del puesto contra el ritmo", 10, true, "#1F2A37");
            y += 15;
            doc.Rect(36, y, 540, 14, "#E9EDF2", null, r: 7, c1: 7, c2: 7, c3: 7);
            // The bar is capped at full width and never narrower than its rounded ends (14), even
            // at 0 %.
            double anchoBarra = Math.Max(14, 540 * Math.Min(1, carga / 100.0));
            doc.Rect(36, y, anchoBarra, 14, col, null, r: 7, c1: 7, c2: 7, c3: 7);
            doc.Texto(576, y + 18, r.Takt <= 0 ? "" : p.Minutos > r.Takt + 1e-9 ? "No alcanza el ritmo" : carga >= 85 ? "Bien cargado" : "Le sobra tiempo", 9, true, col, 2);
            y += 38;
            doc.Texto(36, y, "Lo que se hace, en orden", 12, true, "#1F2A37");
            y += 20;
            // The largest element sets the full width of the mini bars. The 0.01 floor avoids
            // division by zero when all are 0.
            double mayor = p.Elementos.Count == 0 ? 1 : Math.Max(0.01, p.Elementos.Max(e => e.Minutos));
            int n = 1;
            foreach (var e in p.Elementos)
            {
                var lineas = e.Instruccion.Length > 0 ? doc.Envolver(e.Instruccion, 390, 9) : new List<string>();
                int h = 30 + lineas.Count * 12;
                // An element block that would pass the bottom limit starts a new page.
                // Continuation pages begin at y 40.
                if (y + h > 652) { doc.NuevaPagina(); y = 40; }
                doc.Rect(36, y, 540, h, "#FFFFFF", "#DDE2EA", 0.8, 8, 8, 8, 8);
                doc.Rect(46, y + 7, 18, 18, "#E67E22", null, r: 9, c1: 9, c2: 9, c3: 9);
                doc.Texto(55, y + 10, n.ToString(Cl), 10, true, "#FFFFFF", 1);
                doc.Texto(74, y + 9, e.Nombre, 11, true, "#1F2A37");
                doc.Texto(564, y + 9, Min(e.Minutos), 11, true, "#1F2A37", 2);
                // Scaled against the 90-point track. Example: 2 min with mayor 4 gives 45.
                double proporcion = 90.0 * e.Minutos / mayor;
                doc.Rect(464, y + 23, 90, 4, "#E9EDF2", null, r: 2, c1: 2, c2: 2, c3: 2);
                doc.Rect(464, y + 23, Math.Max(4, proporcion), 4, "#E67E22", null, r: 2, c1: 2, c2: 2, c3: 2);
                double ly = y + 24;
                foreach (var l in lineas)
                {
                    doc.Texto(74, ly, l, 9, false, "#333333");
                    ly += 12;
                }
                y += h + 6;
                n++;
            }
            var deEtapa = puntos.Where(q => p.Elementos.Any(e => e.EtapaId == q.EtapaId)).ToList();
            if (deEtapa.Count > 0)
            {
                y += 6;
                // The heading is not left alone at the bottom: it needs room for at least one
                // control.
                if (y > 632) { doc.NuevaPagina(); y = 40; }
                doc.Texto(36, y, "Controles de calidad de este puesto", 12, true, "#1F2A37");
                y += 18;
                foreach (var q in deEtapa)
                {
                    if (y > 682) { doc.NuevaPagina(); y = 40; }
                    doc.Rect(36, y, 12, 12, null, q.EsPcc ? "#C0392B" : "#5A6A80", 1, r: 2, c1: 2, c2: 2, c3: 2);
                    doc.Texto(56, y, q.Nombre + ": " + q.RangoTxt, 10, q.EsPcc, q.EsPcc ? "#C0392B" : "#1F2A37");
                    if (q.EsPcc) doc.Texto(576, y, "PUNTO CRÍTICO" + (q.PccFrecuencia.Length > 0 ? " · " + q.PccFrecuencia : ""), 8.5, true, "#C0392B", 2);
                    y += 18;
                }
            }
            // Signatures sit at least 30 below the content and never above 702. If that pushes
            // them past 752, they go on a new page.
            y = Math.Max(y + 30, 702);
            if (y > 752) { doc.NuevaPagina(); y = 80; }
            doc.Linea(36, y, 256, y, "#000000", 0.6);
            doc.Texto(36, y + 4, "Preparó", 9, false, "#5A6A80");
            doc.Linea(356, y, 576, y, "#000000", 0.6);
            doc.Texto(356, y + 4, "Operario (leído y entendido)", 9, false, "#5A6A80");
        }
        Directory.CreateDirectory(carpeta);
        // The timestamp down to the second keeps repeated exports from overwriting each other.
        string file = Path.Combine(carpeta, $"Trabajo estándar {Limpio(prod)} {DateTime.Now:yyyy-MM-dd HHmmss}.pdf");
        doc.Guardar(file);
        return file;
    }

    /// <summary>
    /// Null becomes empty, and invalid file-name characters are removed rather than replaced.
    /// </summary>
    static string Limpio(string t) => new string(((t ?? "").Where(c => !Path.GetInvalidFileNameChars().Contains(c))).ToArray()).Trim();

    /// <summary>
    /// Examples: 0.5 gives "30 s", 12.34 gives "12.3 min", and 60 or more uses
    /// FabricaService.Duracion.
    /// </summary>
    public static string Min(double m) => m >= 60 ? FabricaService.Duracion(m) : m >= 1 ? m.ToString("0.#", Cl) + " min" : (m * 60).ToString("0", Cl) + " s";
}
