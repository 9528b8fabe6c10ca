using System.Globalization;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Recordatorios tipo Microsoft To Do: las tareas se agrupan en listas (Tareas, Oficina…). Cada tarea
/// puede llevar subtareas debajo, con fecha y avance propios.
/// </summary>
public static class RecordatoriosService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public const string Tarea = "TAREA";
    public const string Evento = "EVENTO";

    /// <summary>Clave en terr_config de la meta del PPC, en %.</summary>
    public const string ClaveMeta = "cumplimiento_meta";

    /// <summary>Causas preestablecidas del PPC cuando no se cumple por causa imputable a la empresa.</summary>
    public static readonly IReadOnlyList<string> CausasEmpresa = new[]
    {
        "Falta o falla de equipos", "Falta de mano de obra", "Falta de materiales",
        "Falla de subcontratistas", "Falla de programación", "Mala ejecución",
        "Coordinación de terreno", "Eventos no programables (despachos, etc.)", "Clima",
    };

    /// <summary>Causas preestablecidas cuando la imputable es del mandante.</summary>
    public static readonly IReadOnlyList<string> CausasMandante = new[]
    {
        "Indefinición de proyecto o diseño", "Respuesta de la unidad técnica",
        "Cambio de actividad por el JT o AO", "Sin frente de trabajo",
        "Falta de aprobación o permisos", "Eventos no programables (despachos, etc.)", "Clima",
    };

    /// <summary>Meta del PPC de la empresa. Por defecto 80%.</summary>
    public static int MetaCumplimiento()
    {
        try
        {
            using var cn = Db.Open();
            var v = Db.Scalar<string>(cn, "SELECT valor FROM terr_config WHERE clave = $c",
                ("$c", ClaveMeta));
            // A value that is missing, not a number, or outside 1..100 falls back to 80. So does
            // any database failure.
            return int.TryParse(v, out var m) && m is > 0 and <= 100 ? m : 80;
        }
        catch { return 80; }
    }

    /// <summary>Fija la meta % del PPC. Devuelve null si fue bien, o el error.</summary>
    public static string? FijarMeta(int meta)
    {
        if (meta is < 1 or > 100) return "La meta va de 1 a 100 %.";
        using var cn = Db.Open();
        // Updates first and inserts only when no row was changed, because terr_config may not have
        // the key yet.
        if (Db.Execute(cn, "UPDATE terr_config SET valor = $v, updated_at = datetime('now','localtime') WHERE clave = $c",
            ("$v", meta.ToString()), ("$c", ClaveMeta)) == 0)
            Db.Execute(cn, "INSERT INTO terr_config (clave, valor) VALUES ($c, $v)",
                ("$c", ClaveMeta), ("$v", meta.ToString()));
        return null;
    }

    private static List<long> Ids(object? o) =>
        (Convert.ToString(o) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => long.TryParse(x, out var v) ? v : 0L).Where(v => v > 0).Distinct().ToList();

    /// <summary>Horas-hombre de una tarea programada: personas × días × jornada, más las horas extra diarias.
    /// <para>Los días que no son ordinarios (según <see cref="ParametrosHh.EsOrdinario"/>) pasan enteros como
    /// horas extraordinarias. Se cuentan hasta 400 días.</para></summary>
    public static HorasHombre CalcularHh(int personas, DateTime desde, DateTime hasta,
        double horasExtraDia, ParametrosHh p)
    {
        double ord = 0, ext = 0;
        int dias = 0;
        if (hasta.Date < desde.Date) hasta = desde;
        // Counts both ends inclusively and stops at 400 days, so a task stretched over years is
        // charged for 400 days at most. A range that ends before it starts has its end moved to
        // the start, which yields 1 day.
        for (var d = desde.Date; d <= hasta.Date && dias < 400; d = d.AddDays(1))
        {
            dias++;
            // On an ordinary day the workday counts as ordinary hours and the daily overtime is
            // added to extra hours. On any other day the whole workday plus the overtime counts as
            // extra. Negative overtime is treated as 0.
            if (p.EsOrdinario(d)) { ord += p.Jornada; ext += Math.Max(horasExtraDia, 0); }
            else ext += p.Jornada + Math.Max(horasExtraDia, 0);
        }
        // Ordinary and extra hours are per person and are multiplied by the headcount at the end.
        // With 3 people over Monday to Saturday, a 9 h workday, 2 h overtime and Saturday not
        // ordinary: ord = 3×45 = 135 and ext = 3×(5×2 + 9+2) = 63.
        return new HorasHombre(personas * ord, personas * ext, dias);
    }

    private static string? Config(Microsoft.Data.Sqlite.SqliteConnection cn, string clave) =>
        Db.Scalar<string>(cn, "SELECT valor FROM terr_config WHERE clave = $c", ("$c", clave));

    private static void FijarConfig(Microsoft.Data.Sqlite.SqliteConnection cn, string clave, string valor)
    {
        if (Db.Execute(cn, "UPDATE terr_config SET valor = $v, updated_at = datetime('now','localtime') WHERE clave = $c",
            ("$v", valor), ("$c", clave)) == 0)
            Db.Execute(cn, "INSERT INTO terr_config (clave, valor) VALUES ($c, $v)", ("$c", clave), ("$v", valor));
    }

    /// <summary>Parámetros de horas-hombre vigentes. Defaults: jornada 9 h
    /// y hora extra al 50 %.</summary>
    public static ParametrosHh ParametrosDeHh()
    {
        try
        {
            using var cn = Db.Open();
            // Each numeric setting falls back to its default when it is missing, unreadable or out
            // of range. The invariant culture is used so that "8.5" reads the same on every
            // machine.
            double Num(string clave, double def, double min, double max) =>
                double.TryParse(Config(cn, clave), NumberStyles.Any, Inv, out var v) && v >= min && v <= max ? v : def;
            return new ParametrosHh(
                Num("horas_jornada", 9, 0.5, 24),
                Config(cn, "sabado_ordinario") == "1",
                Num("recargo_hora_extra", 50, 0, 300));
        }
        catch { return new ParametrosHh(9, false, 50); }
    }

    /// <summary>Guarda los parámetros de horas-hombre. Null si fue bien, o el error.</summary>
    public static string? FijarParametrosHh(double jornada, bool sabadoOrdinario, double recargoPct)
    {
        // The check allows any value above 0 up to 24, although the message says 1. Reading the
        // setting back accepts from 0.5 upward.
        if (jornada is <= 0 or > 24) return "Las horas de la jornada van entre 1 y 24.";
        if (recargoPct is < 0 or > 300) return "El recargo de la hora extraordinaria va entre 0 y 300 %.";
        using var cn = Db.Open();
        // The value is saved with the invariant culture and at most two decimals, so Num can read
        // it back.
        FijarConfig(cn, "horas_jornada", jornada.ToString("0.##", Inv));
        FijarConfig(cn, "sabado_ordinario", sabadoOrdinario ? "1" : "0");
        FijarConfig(cn, "recargo_hora_extra", recargoPct.ToString("0.##", Inv));
        return null;
    }

    /// <summary>Horas de la jornada ordinaria por persona y día.</summary>
    public static double HorasJornada() => ParametrosDeHh().Jornada;

    /// <summary>Fija la cuadrilla que trabaja en el tajo: el personal (IDs de la nómina) y sus horas extraordinarias
    /// diarias. La lista se guarda sin repetidos; los nombres van al lado como cache
    /// para que «Mano de obra» siga llegando al plan de ejecución.</summary>
    public static void FijarPersonal(long id, IReadOnlyList<long> personal, string nombres, double horasExtra = 0)
    {
        using var cn = Db.Open();
        // Both the ids and the names are saved: mano_obra keeps the names as cache, and the
        // overtime is clamped to 0..24 h per day.
        Db.Execute(cn, "UPDATE recordatorios SET personal = $p, mano_obra = $m, horas_extra = $h, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$p", string.Join(",", personal.Where(x => x > 0).Distinct())),
            ("$m", (nombres ?? "").Trim()), ("$h", Math.Clamp(horasExtra, 0, 24)), ("$i", id));
    }

    // ---------- Plan de ejecución y cumplimiento ----------

    /// <summary>Guarda el plan de ejecución del tajo (fase, zona, responsable, mano de obra) y la fecha de término;
    /// el término sólo queda si es posterior a la fecha de la tarea.</summary>
    public static void GuardarPlan(long id, string fase, string zona, string responsable, string manoObra, DateTime? fechaFin)
    {
        using var cn = Db.Open();
        Db.Execute(cn,
            @"UPDATE recordatorios SET fase = $f, zona_recinto = $z, responsable = $r, mano_obra = $m,
                                fecha_fin = CASE WHEN $ff IS NOT NULL AND fecha IS NOT NULL AND $ff > substr(fecha,1,10) THEN $ff ELSE NULL END,
                                updated_at = datetime('now','localtime') WHERE id = $i",
            ("$f", (fase ?? "").Trim()), ("$z", (zona ?? "").Trim()), ("$r", (responsable ?? "").Trim()),
            ("$m", (manoObra ?? "").Trim()), ("$ff", fechaFin is { } ff ? F(ff) : null), ("$i", id));
    }

    /// <summary>Registra la auditoría PPC de la tarea: si no se cumplió y por qué causal.</summary>
    public static void GuardarCumplimiento(long id, bool ncEmpresa, string causaEmpresa,
        bool ncMandante, string causaMandante)
    {
        using var cn = Db.Open();
        Db.Execute(cn,
            @"UPDATE recordatorios SET nc_empresa = $e, nc_empresa_causa = $ce, nc_mandante = $m, nc_mandante_causa = $cm,
                                updated_at = datetime('now','localtime') WHERE id = $i",
            ("$e", ncEmpresa ? 1 : 0), ("$ce", ncEmpresa ? (causaEmpresa ?? "").Trim() : ""),
            ("$m", ncMandante ? 1 : 0), ("$cm", ncMandante ? (causaMandante ?? "").Trim() : ""), ("$i", id));
    }

    private static long? Ln(object? o) => o is null or DBNull ? null : Convert.ToInt64(o);
    private static DateTime? Fe(object? o) =>
        o is string s && DateTime.TryParse(s, Inv, DateTimeStyles.None, out var d) ? d : null;
    private static string F(DateTime d) => d.ToString("yyyy-MM-dd", Inv);

    /// <summary>Listas del usuario, en su orden.</summary>
    public static List<Lista> Listas()
    {
        using var cn = Db.Open();
        return Db.Query(cn, "SELECT id, nombre, color, orden FROM recordatorio_listas WHERE IFNULL(borrado,0) = 0 ORDER BY orden, id")
            .Select(r => new Lista(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "",
                Convert.ToString(r["color"]) ?? "azul", Convert.ToInt32(r["orden"]))).ToList();
    }

    /// <summary>Tareas del usuario, con sus subtareas.
    /// Las <b>privadas</b> sólo las ve su dueño.</summary>
    public static List<Recordatorio> Todos()
    {
        using var cn = Db.Open();
        return Db.Query(cn,
                "SELECT * FROM recordatorios WHERE IFNULL(borrado,0) = 0 AND (IFNULL(privada,0) = 0 OR IFNULL(usuario_id,0) = $u) ORDER BY orden, id",
                ("$u", Session.UserId))
            .Select(r => new Recordatorio(
                Convert.ToInt64(r["id"]), Ln(r["lista_id"]), Ln(r["obra_id"]), Ln(r["padre_id"]),
                Convert.ToString(r["titulo"]) ?? "", Convert.ToString(r["notas"]) ?? "", Fe(r["fecha"]),
                Convert.ToInt32(r["prioridad"]), Convert.ToInt32(r["marcado"]) == 1,
                Convert.ToInt32(r["terminado"]) == 1, Fe(r["terminado_en"]), Convert.ToInt32(r["orden"]))
            {
                Tipo = Convert.ToString(r["tipo"]) ?? Tarea,
                Avance = Convert.ToInt32(r["avance"]),
                NcEmpresa = Convert.ToInt32(r["nc_empresa"]) == 1,
                CausaEmpresa = Convert.ToString(r["nc_empresa_causa"]) ?? "",
                NcMandante = Convert.ToInt32(r["nc_mandante"]) == 1,
                CausaMandante = Convert.ToString(r["nc_mandante_causa"]) ?? "",
                Reprogramaciones = Convert.ToInt32(r["reprogramada"]),
                FechaOriginal = Fe(r["fecha_original"]),
                Fase = Convert.ToString(r["fase"]) ?? "",
                ZonaRecinto = Convert.ToString(r["zona_recinto"]) ?? "",
                Responsable = Convert.ToString(r["responsable"]) ?? "",
                ManoObra = Convert.ToString(r["mano_obra"]) ?? "",
                FechaFin = Fe(r["fecha_fin"]),
                Privada = Convert.ToInt32(r["privada"]) == 1,
                UsuarioId = Ln(r["usuario_id"]),
                InconvenienteId = Ln(r["inconveniente_id"]),
                Personal = Ids(r["personal"]),
                Personas = Ids(r["personal"]).Count,
                HorasExtra = double.TryParse(Convert.ToString(r["horas_extra"], Inv), NumberStyles.Any, Inv, out var hx) ? hx : 0,
                CuadrillaId = Ln(r["cuadrilla_id"]),
                ItemId = Ln(r["item_id"]),
            }).ToList();
    }

    /// <summary>Listas por defecto, la primera vez.</summary>
    public static void ListasIniciales()
    {
        using var cn = Db.Open();
        // Only seeds the lists when there is no list that is not deleted. Once all lists are
        // deleted, they are seeded again.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM recordatorio_listas WHERE IFNULL(borrado,0) = 0") > 0) return;
        Db.Execute(cn, "INSERT INTO recordatorio_listas (nombre, color, orden, usuario_id) VALUES ('Tareas', 'azul', 1, $u), ('Oficina', 'ambar', 2, $u)",
            ("$u", Session.UserId > 0 ? Session.UserId : null));
    }

    // ---------- Listas ----------

    public sealed record Lista(long Id, string Nombre, string Color, int Orden);

    /// <summary>La lista General: adonde llegan las tareas de una lista borrada. No se puede
    /// borrar.</summary>
    public const string ListaGeneral = "General";

    /// <summary>
    /// A null name counts as empty. The comparison ignores case in the current culture.
    /// </summary>
    public static bool EsGeneral(string nombre) => string.Equals((nombre ?? "").Trim(), ListaGeneral, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// The name must already be trimmed. excepto = 0 checks against all lists, and an id excludes
    /// that list itself so it can keep its own name.
    /// </summary>
    private static bool NombreTomado(Microsoft.Data.Sqlite.SqliteConnection cn, string nombre, long excepto) =>
        Db.Query(cn, "SELECT id, nombre FROM recordatorio_listas WHERE IFNULL(borrado,0) = 0 AND id <> $i", ("$i", excepto))
            .Any(r => string.Equals((Convert.ToString(r["nombre"]) ?? "").Trim(), nombre, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>Tareas (pendientes o terminadas, sin las subtareas) en una lista — para avisar de las
    /// que se irán a la lista General si se borra.</summary>
    public static int TareasDeLista(long id)
    {
        using var cn = Db.Open();
        return (int)Db.Scalar<long>(cn, "SELECT COUNT(*) FROM recordatorios WHERE lista_id = $i AND padre_id IS NULL AND IFNULL(borrado,0) = 0", ("$i", id));
    }

    /// <summary>Crea una lista. Devuelve (id, null) o (0, el error).</summary>
    public static (long Id, string? Error) CrearLista(string nombre, string color)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length == 0) return (0, "Escribe el nombre de la lista.");
        using var cn = Db.Open();
        if (NombreTomado(cn, nombre, 0)) return (0, $"Ya hay una lista «{nombre}».");
        // The order counts deleted lists too, so a new list always goes after all of them.
        var orden = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(orden),0) + 1 FROM recordatorio_listas");
        Db.Execute(cn, "INSERT INTO recordatorio_listas (nombre, color, orden, usuario_id) VALUES ($n, $c, $o, $u)",
            ("$n", nombre), ("$c", color), ("$o", orden), ("$u", Session.UserId > 0 ? Session.UserId : null));
        return (Db.LastInsertId(cn), null);
    }

    public static string? EditarLista(long id, string nombre, string color)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length == 0) return "Escribe el nombre de la lista.";
        using var cn = Db.Open();
        if (NombreTomado(cn, nombre, id)) return $"Ya hay una lista «{nombre}».";
        Db.Execute(cn, "UPDATE recordatorio_listas SET nombre = $n, color = $c, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$n", nombre), ("$c", color), ("$i", id));
        return null;
    }

    /// <summary>
    /// Quita una lista sin perder ninguna tarea: las de la lista borrada (pendientes o terminadas, con sus
    /// subtareas) pasan a la lista «General», que se crea sola si no existe. Devuelve cuántas tareas
    /// principales se movieron y el id de la General, o el error.
    /// </summary>
    public static (int Movidas, long ListaGeneralId, string? Error) QuitarLista(long id)
    {
        using var cn = Db.Open();
        // An unknown id reads as an empty name. It passes this check and its list is still marked
        // deleted.
        var nombre = Db.Scalar<string>(cn, "SELECT nombre FROM recordatorio_listas WHERE id = $i", ("$i", id)) ?? "";
        if (EsGeneral(nombre))
            return (0, id, "La lista General no se borra: ahí llegan las tareas de las listas borradas.");

        // Creating General, moving the tasks and marking the list deleted happen in one
        // transaction. Any exception disposes it without commit, so no task is left pointing at a
        // deleted list.
        var tx = cn.BeginTransaction();
        try
        {
            // La General no es la borrada; si no está, se crea
            var general = Db.Query(cn, "SELECT id, nombre FROM recordatorio_listas WHERE IFNULL(borrado,0) = 0 AND id <> $i ORDER BY id", ("$i", id))
                .Where(r => EsGeneral(Convert.ToString(r["nombre"]) ?? "")).Select(r => Convert.ToInt64(r["id"])).FirstOrDefault();
            if (general == 0)
            {
                var o = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(orden),0) + 1 FROM recordatorio_listas");
                Db.Execute(cn, "INSERT INTO recordatorio_listas (nombre, color, orden, usuario_id) VALUES ($n, 'gris', $o, $u)",
                    ("$n", ListaGeneral), ("$o", o), ("$u", Session.UserId > 0 ? Session.UserId : null));
                general = Db.LastInsertId(cn);
            }

            // Cuántas tareas principales caían en la borrada (sin contar las subtareas, que también se mueven)
            var movidas = (int)Db.Scalar<long>(cn,
                "SELECT COUNT(*) FROM recordatorios WHERE lista_id = $i AND padre_id IS NULL AND IFNULL(borrado,0) = 0", ("$i", id));
            // Subtasks are moved as well because they share the lista_id. Tasks already deleted
            // stay on the old list.
            Db.Execute(cn, "UPDATE recordatorios SET lista_id = $g WHERE lista_id = $i AND IFNULL(borrado,0) = 0",
                ("$g", general), ("$i", id));
            Db.Execute(cn, "UPDATE recordatorio_listas SET borrado = 1 WHERE id = $i", ("$i", id));
            tx.Commit();
            return (movidas, general, null);
        }
        finally { tx.Dispose(); }
    }

    // ---------- Tareas ----------

    public sealed record Recordatorio(
        long Id, long? ListaId, long? ObraId, long? PadreId, string Titulo, string Notas,
        DateTime? Fecha, int Prioridad, bool Marcado, bool Terminado, DateTime? TerminadoEn, int Orden)
    {
        /// <summary>Tarea, o evento en el calendario.</summary>
        public string Tipo { get; init; } = Tarea;
        public bool EsEvento => Tipo == Evento;
        /// <summary>Avance % de la tarea.</summary>
        public int Avance { get; init; }
        /// <summary>Auditoría PPC: ¿la tarea NO se cumplió por causa de la empresa, y cuál?</summary>
        public bool NcEmpresa { get; init; }
        public string CausaEmpresa { get; init; } = "";
        public bool NcMandante { get; init; }
        public string CausaMandante { get; init; } = "";
        /// <summary>Veces que se reprogramó la tarea (pasó de su día programado a otro).</summary>
        public int Reprogramaciones { get; init; }
        public DateTime? FechaOriginal { get; init; }
        /// <summary>¿Se reprogramó y hoy está en un día distinto del original?</summary>
        public bool Reprogramada => Reprogramaciones > 0 && FechaOriginal is { } o && Fecha is { } f && o.Date != f.Date;

        /// <summary>Plan de ejecución del tajo: fase, zona o recinto, responsable y mano de obra.</summary>
        public string Fase { get; init; } = "";
        public string ZonaRecinto { get; init; } = "";
        public string Responsable { get; init; } = "";
        public string ManoObra { get; init; } = "";
        /// <summary>Fecha de término de la faena; más allá de <see cref="Fecha"/>, la tarea ocupa varios días.</summary>
        public DateTime? FechaFin { get; init; }

        /// <summary>¿Está marcada como privada? Sólo la ve su dueño.</summary>
        public bool Privada { get; init; }
        /// <summary>Dueño de la tarea.</summary>
        public long? UsuarioId { get; init; }

        /// <summary>Informe de inconveniente de terreno que originó la tarea. Distinto de CausaEmpresa
        /// (NC de la auditoría PPC). Null si es tarea normal.</summary>
        public long? InconvenienteId { get; init; }

        /// <summary>Personal que trabaja en el tajo (ids de la nómina de la faena, no usuarios del sistema).</summary>
        public IReadOnlyList<long> Personal { get; init; } = Array.Empty<long>();
        public int Personas { get; init; }
        public double HorasExtra { get; init; }
        /// <summary>
        /// Uses a one-hour workday with no overtime so that only the day count is taken; ordinary
        /// and extra hours are thrown away. A task on Friday with an end date on Monday gives 4
        /// days.
        /// </summary>
        public int DiasDeTrabajo => Fecha is { } d ? CalcularHh(1, d, Hasta ?? d, 0, new ParametrosHh(1, false, 0)).Dias : 0;

        /// <summary>Horas-hombre de la tarea con el calendario real: los días no ordinarios cuentan como extraordinarios.</summary>
        public HorasHombre Hh(ParametrosHh p) => Fecha is { } d
            ? CalcularHh(Personas, d, Hasta ?? d, HorasExtra, p)
            : new HorasHombre(0, 0, 0);

        public double HhProgramadas(ParametrosHh p) => Hh(p).Total;

        /// <summary>Cuadrilla que ejecuta la tarea.</summary>
        public long? CuadrillaId { get; init; }
        /// <summary>Partida de la obra a la que apunta la tarea.</summary>
        public long? ItemId { get; init; }
        /// <summary>Día en que termina la tarea: su término si es posterior a la fecha, si no la fecha (null sin fecha).</summary>
        public DateTime? Hasta => FechaFin is { } f && Fecha is { } i && f.Date > i.Date ? f.Date : Fecha?.Date;
        /// <summary>No está cumplida: no terminó y se marcó como no cumplida o su día es anterior a hoy.</summary>
        public bool NoCumplida(DateTime hoy) => !Terminado && (NcEmpresa || NcMandante || Hasta is { } d && d.Date < hoy.Date);
        /// <summary>Categoría con que la filtra el calendario de los tableros (vacía: sólo su clase y su lista).</summary>
        public string Categoria { get; init; } = "";
        /// <summary>¿Es de quien entró? Suya como usuario, o del trabajador ligado a él: en su personal o como responsable.</summary>
        public bool PareceMia(TerrenoService.Trabajador? yo) =>
            UsuarioId is { } u && u == Session.UserId
            || yo is not null && (Personal.Contains(yo.Id) || Responsable.Equals(yo.Nombre, StringComparison.CurrentCultureIgnoreCase));
    }
    /// <summary>
    /// Parámetros de horas-hombre: horas de la jornada ordinaria, si el sábado es día ordinario y el recargo %
    /// de la hora extraordinaria.
    /// </summary>
    public sealed record ParametrosHh(double Jornada, bool SabadoOrdinario, double RecargoPct)
    {
        /// <summary>Tarifa de la hora extraordinaria: 1 + el recargo (50 % → 1,5).</summary>
        public double FactorExtra => 1 + RecargoPct / 100.0;

        /// <summary>¿Esta fecha es día de trabajo ordinario? Según <see cref="SabadoOrdinario"/>; el domingo no lo es nunca.</summary>
        public bool EsOrdinario(DateTime d) =>
            d.DayOfWeek != DayOfWeek.Sunday && (SabadoOrdinario || d.DayOfWeek != DayOfWeek.Saturday);

        public string DiasOrdinariosTxt => SabadoOrdinario ? "lunes a sábado" : "lunes a viernes";
    }

    /// <summary>Horas-hombre calculadas para un tajo: las ordinarias se pagan a tarifa plana; las extraordinarias, con el recargo.</summary>
    public sealed record HorasHombre(double Ordinarias, double Extraordinarias, int Dias)
    {
        public double Total => Ordinarias + Extraordinarias;
        /// <summary>Horas ordinarias equivalentes para el presupuesto: las extraordinarias, pesadas por la tarifa (1,5x con el recargo del 50 %).</summary>
        public double Equivalentes(ParametrosHh p) => Ordinarias + Extraordinarias * p.FactorExtra;
    }

    /// <summary>Crea una tarea (o una subtarea, con <paramref name="padreId"/>) al final del orden. La subtarea
    /// de una tarea privada es privada también. Devuelve su id.</summary>
    public static long Crear(long? listaId, long? obraId, long? padreId, string titulo, DateTime? fecha = null,
        int prioridad = 0, string tipo = Tarea, string notas = "", int avance = 0, bool privada = false)
    {
        using var cn = Db.Open();
        // The order is global across the whole table, not per list, so a new task always goes
        // last.
        var orden = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(orden),0) + 1 FROM recordatorios");
        avance = Math.Clamp(avance, 0, 100);
        // A subtask inherits privacy from its parent, so a private task never shows a public
        // subtask. If the parent no longer exists, the read returns 0 and the given value is used.
        if (padreId is { } padre &&
            Db.Scalar<long>(cn, "SELECT IFNULL(privada,0) FROM recordatorios WHERE id = $i", ("$i", padre)) == 1)
            privada = true;
        Db.Execute(cn,
            @"INSERT INTO recordatorios (lista_id, obra_id, padre_id, titulo, notas, fecha, prioridad, orden, usuario_id, tipo, avance, terminado, terminado_en, privada)
                         VALUES ($l, $o, $p, $t, $n, $f, $pr, $or, $u, $ti, $a, $te, CASE WHEN $te = 1 THEN datetime('now','localtime') END, $pv)",
            ("$l", listaId), ("$o", obraId), ("$p", padreId), ("$t", (titulo ?? "").Trim()), ("$n", notas ?? ""),
            ("$f", fecha is { } d ? F(d) : null), ("$pr", Math.Clamp(prioridad, 0, 3)), ("$or", orden),
            ("$u", Session.UserId > 0 ? Session.UserId : null), ("$ti", tipo == Evento ? Evento : Tarea),
            ("$a", avance), ("$te", avance >= 100 ? 1 : 0), ("$pv", privada ? 1 : 0));
        return Db.LastInsertId(cn);
    }

    /// <summary>Marca la tarea y sus subtareas como privadas o no; al hacerlas privadas pasan a ser del usuario actual.</summary>
    public static void FijarPrivada(long id, bool privada)
    {
        using var cn = Db.Open();
        Db.Execute(cn,
            @"UPDATE recordatorios SET privada = $p, usuario_id = CASE WHEN $p = 1 AND $u > 0 THEN $u ELSE usuario_id END, updated_at = datetime('now','localtime')
                          WHERE (id = $i OR padre_id = $i) AND IFNULL(privada,0) <> $p",
            ("$p", privada ? 1 : 0), ("$u", Session.UserId), ("$i", id));
    }

    /// <summary>Mueve la tarea a otro día junto con su fecha de término (mantiene la duración). Con
    /// <paramref name="corregir"/> sólo corrige el día, sin contarlo como reprogramación.</summary>
    public static void MoverFecha(long id, DateTime fecha, bool corregir = false)
    {
        // The end date is shifted before the date changes because the shift is measured from the
        // stored date. Moving a task that runs 3→5 onto day 10 sets its end to 12.
        using var cn = Db.Open();
        // Mueve también la fecha de término, manteniendo la duración de la faena
        var g = Db.Query(cn, "SELECT fecha, fecha_fin FROM recordatorios WHERE id = $i", ("$i", id)).FirstOrDefault();
        // The end date moves only when both dates are stored and readable. A task with no date, or
        // with no end date, keeps its end date as it is.
        if (g is not null && Fe(g["fecha"]) is { } f0 && Fe(g["fecha_fin"]) is { } ff0)
            Db.Execute(cn, "UPDATE recordatorios SET fecha_fin = $f WHERE id = $i", ("$f", F(ff0.Date + (fecha.Date - f0.Date))), ("$i", id));
        if (corregir) CorregirDia(cn, "recordatorios", id, fecha); else Reprogramar(cn, id, fecha);
    }

    /// <summary>Cambia el día de una tarea sin contarlo como reprogramación.</summary>
    public static void CorregirDia(Microsoft.Data.Sqlite.SqliteConnection cn, string tabla, long id, DateTime fecha) =>
        Db.Execute(cn, $"UPDATE \"{(tabla ?? "").Replace("\"", "\"\"")}\" SET fecha = $f, fecha_original = CASE WHEN IFNULL(reprogramada, 0) = 0 THEN NULL ELSE fecha_original END,\n                                updated_at = datetime('now','localtime') WHERE id = $i",
            ("$f", F(fecha)), ("$i", id));

    private static void Reprogramar(Microsoft.Data.Sqlite.SqliteConnection cn, long id, DateTime? fecha) =>
        Db.Execute(cn,
            @"UPDATE recordatorios SET
                                reprogramada = reprogramada + CASE WHEN fecha IS NOT NULL AND $f IS NOT NULL AND substr(fecha,1,10) <> $f THEN 1 ELSE 0 END,
                                fecha_original = CASE WHEN fecha IS NOT NULL AND $f IS NOT NULL AND substr(fecha,1,10) <> $f THEN IFNULL(fecha_original, fecha) ELSE fecha_original END,
                                fecha = $f, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$f", fecha is { } d ? F(d) : null), ("$i", id));

    /// <summary>Guarda todo lo editable de la tarea: lista, obra, título, notas, prioridad, tipo, fecha y avance.
    /// Con <paramref name="corregirDia"/> el cambio de fecha no cuenta como reprogramación.</summary>
    public static void GuardarTodo(long id, long? listaId, string titulo, string notas, DateTime? fecha,
        int prioridad, string tipo, int avance, long? obraId = null, bool corregirDia = false)
    {
        using var cn = Db.Open();
        Db.Execute(cn,
            @"UPDATE recordatorios SET lista_id = $l, obra_id = $o, titulo = $t, notas = $n, prioridad = $p, tipo = $ti,
                                updated_at = datetime('now','localtime') WHERE id = $i",
            ("$l", listaId), ("$o", obraId is > 0 ? obraId : null), ("$t", (titulo ?? "").Trim()),
            ("$n", notas ?? ""), ("$p", Math.Clamp(prioridad, 0, 3)),
            ("$ti", tipo == Evento ? Evento : Tarea), ("$i", id));
        // Without a date there is nothing to correct, so a correction with a null fecha goes
        // through Reprogramar, which clears the date and leaves the counter unchanged.
        if (corregirDia && fecha is { } dt) CorregirDia(cn, "recordatorios", id, dt); else Reprogramar(cn, id, fecha);
        // Progress is saved on a separate connection after the rest, outside of any transaction.
        // It decides terminado: any value below 100 reopens the task.
        FijarAvance(id, avance);
    }

    /// <summary>Edita la tarea del modal de tareas: título, notas, fecha, prioridad y marcado.</summary>
    public static void Guardar(long id, string titulo, string notas, DateTime? fecha, int prioridad, bool marcado,
        bool conFecha = false)
    {
        using var cn = Db.Open();
        Db.Execute(cn,
            @"UPDATE recordatorios SET titulo = $t, notas = $n, prioridad = $p, marcado = $m, updated_at = datetime('now','localtime')
                          WHERE id = $i",
            ("$t", (titulo ?? "").Trim()), ("$n", notas ?? ""), ("$p", Math.Clamp(prioridad, 0, 3)),
            ("$m", marcado ? 1 : 0), ("$i", id));
        // La fecha sólo se toca cuando se pide, para no reprogramar la tarea en cada guardado.
        if (conFecha) Reprogramar(cn, id, fecha);
    }

    /// <summary>Marca la tarea como terminada o pendiente; terminarla termina también sus subtareas.</summary>
    public static void Terminar(long id, bool terminado)
    {
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        Db.Execute(cn,
            @"UPDATE recordatorios SET terminado = $t, terminado_en = CASE WHEN $t = 1 THEN datetime('now','localtime') ELSE NULL END,
                                avance = CASE WHEN $t = 1 THEN 100 WHEN avance >= 100 THEN 0 ELSE avance END, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$t", terminado ? 1 : 0), ("$i", id));
        // Terminar una tarea termina sus subtareas
        if (terminado)
            Db.Execute(cn, "UPDATE recordatorios SET terminado = 1, avance = 100, terminado_en = datetime('now','localtime'), updated_at = datetime('now','localtime') WHERE padre_id = $i AND terminado = 0", ("$i", id));
        tx.Commit();
    }

    public static void FijarAvance(long id, int avance)
    {
        avance = Math.Clamp(avance, 0, 100);
        using var cn = Db.Open();
        Db.Execute(cn,
            @"UPDATE recordatorios SET avance = $a,
                                terminado = CASE WHEN $a >= 100 THEN 1 ELSE 0 END,
                                terminado_en = CASE WHEN $a >= 100 THEN IFNULL(terminado_en, datetime('now','localtime')) ELSE NULL END,
                                updated_at = datetime('now','localtime') WHERE id = $i",
            ("$a", avance), ("$i", id));
    }

    public static void Quitar(long id)
    {
        using var cn = Db.Open();
        // Deletion is logical and reaches the direct subtasks. The rows stay in place, and every
        // query skips them with IFNULL(borrado,0).
        Db.Execute(cn, "UPDATE recordatorios SET borrado = 1 WHERE id = $i OR padre_id = $i", ("$i", id));
    }

    /// <summary>Partidas de una obra con su avance ejecutado en terreno.</summary>
    public static List<TerrenoService.PartidaEjecutada> PartidasDeObra(
        Microsoft.Data.Sqlite.SqliteConnection cn, long obraId) =>
        TerrenoService.EjecutadoObra(cn, obraId);
}
