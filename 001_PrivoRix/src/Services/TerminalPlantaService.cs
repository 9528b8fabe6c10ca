using System.Globalization;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Lógica de la terminal de planta (tablet): un operario fichado, su orden, sus etapas,
/// sus tareas, sus controles de calidad y los problemas que avisa a la oficina.</summary>
public static class TerminalPlantaService
{
    /// <summary>
    /// Inv is used for stored values and Cl for text shown to the worker, which uses a decimal
    /// comma.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture, Cl = new("es-CL");
    private const string ClavePuesto = "terminal_planta_etapa";

    /// <summary>Puesto de esta tablet: la etapa donde está (null = sin puesto, ve todas).</summary>
    public static long? Puesto
    {
        get
        {
            // Only a whole number above zero counts as a stage. Anything else, including a
            // missing, empty, zero or unreadable value, leaves the tablet with no stage, so it
            // sees every stage.
            return long.TryParse(Prefs.GetTexto(ClavePuesto), NumberStyles.Integer, Inv, out var v) && v > 0 ? v : null;
        }
        set
        {
            // Setting null deletes the key instead of storing an empty value, so the getter
            // returns null again.
            if (value.HasValue) Prefs.SetTexto(ClavePuesto, value.Value.ToString(Inv)); else Prefs.Borrar(ClavePuesto);
        }
    }

    // ---------------- La planta ----------------
    /// <summary>Un operario activo y, si está fichado, la orden y la etapa en que está.</summary>
    public sealed record Persona(long OperarioId, string Nombre, long? OrdenId, long? Numero, long? EtapaId,
        string Etapa, string Color, DateTime? Desde)
    {
        public bool Trabajando => OrdenId.HasValue;
        /// <summary>
        /// Takes the first letter of at most two words. "ana maría soto" gives "AM". A name with no
        /// words gives "".
        /// </summary>
        public string Iniciales => string.Concat(Nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));
    }

    /// <summary>La planta: cada operario activo, con la orden y la etapa en que está si está
    /// fichado. Un ausente de hoy no sale, salvo que tenga un tiempo abierto.</summary>
    public static List<Persona> Personas()
    {
        // Absences are read before the connection opens, because AusentesHoy gets them through
        // another service.
        var fuera = AusentesHoy().Select(p => p.Id).ToHashSet();
        using var cn = Db.Open();
        var abiertos = Db.Query(cn, @"SELECT t.operario_id, t.orden_id, o.numero, t.etapa_id, IFNULL(e.nombre,'') AS etapa, IFNULL(e.color,'') AS color, t.inicio
                                        FROM fabrica_tiempos t JOIN produccion_ordenes o ON o.id = t.orden_id LEFT JOIN fabrica_etapas e ON e.id = t.etapa_id
                                       WHERE t.fin IS NULL ORDER BY t.inicio DESC")
            .GroupBy(r => Convert.ToInt64(r["operario_id"])).ToDictionary(g => g.Key, g => g.First());
        // A worker marked absent today still appears if they have an open time. Otherwise someone
        // clocked in would vanish from the plant view.
        return FabricaService.Operarios(cn, true)
            .Where(o => !fuera.Contains(o.Id) || abiertos.ContainsKey(o.Id))
            .Select(o => abiertos.GetValueOrDefault(o.Id) is { } t
                ? new Persona(o.Id, o.Nombre, Convert.ToInt64(t["orden_id"]), Convert.ToInt64(t["numero"]),
                    Convert.ToInt64(t["etapa_id"]), Convert.ToString(t["etapa"]) ?? "", Convert.ToString(t["color"]) ?? "", LeerTs(t["inicio"]))
                : new Persona(o.Id, o.Nombre, null, null, null, "", "", null))
            .OrderBy(p => p.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Los operarios con ausencia registrada hoy (ausente, licencia o vacaciones).</summary>
    public static List<HabilidadesService.Persona> AusentesHoy() =>
        HabilidadesService.Asistencia(DateTime.Today)
            .Where(p => p.Estado is "AUSENTE" or "LICENCIA" or "VACACIONES").ToList();

    // ---------------- La cola ----------------
    public sealed record EnCola(long OrdenId, long Numero, DateTime Fecha, string Hora, string Cliente, string Resumen,
        long EtapaId, string Etapa, string Color, bool EnCurso, IReadOnlyList<string> Trabajando, int EtapasHechas, int EtapasTotal,
        /// <summary>La etapa la hace un centro externo: la tablet lo avisa, pero no es trabajo
        /// que pueda hacer la planta.</summary>
        bool Afuera)
    {
        /// <summary>
        /// Compares dates only. An order due earlier today is not late.
        /// </summary>
        public bool Atrasada(DateTime hoy) => Fecha.Date < hoy.Date;

        /// <summary>Los productos del parte y, si la orden tiene estándar de aceptación, cuál le corresponde.</summary>
        public IReadOnlyList<(long Id, string Nombre)> Productos { get; init; } = [];
        public long? PerfilId { get; init; }
        public string Perfil { get; init; } = "";
    }

    /// <summary>Lo que hay por hacer en la etapa dada (o en todas): primero lo de la planta y después
    /// lo externo, por fecha, hora y número de orden.</summary>
    public static List<EnCola> Cola(long? etapaId, DateTime? ahora = null)
    {
        var hoy = ahora ?? DateTime.Now;
        // Looks 365 days back and 14 days ahead, and brings what is left from earlier days. Only order-stage
        // pairs that have a stage are kept.
        var pares = FabricaService.Tablero(hoy.Date.AddDays(-365), hoy.Date.AddDays(14), conAtrasadas: true, ahora: hoy)
            .Where(x => x.EtapaId is not null);
        using var cn = Db.Open();
        var etapas = FabricaService.Etapas(cn, soloActivas: false).ToDictionary(e => e.Id);
        var centroDe = IndustriaService.CentroDeEtapas(cn);
        var externos = IndustriaService.Centros(cn).Where(c => c.EsExterno).Select(c => c.Id).ToHashSet();
        return pares.Where(x => etapaId is null || x.EtapaId == etapaId).Select(x =>
        {
            var e = etapas.GetValueOrDefault(x.EtapaId!.Value);
            // A stage counts as external only when its centre is in the set of external centres. A
            // stage with no centre counts as plant work.
            var afuera = centroDe.TryGetValue(x.EtapaId!.Value, out var c) && externos.Contains(c);
            return new EnCola(x.OrdenId, x.Numero, x.Fecha, x.Hora, x.Cliente, x.Resumen, x.EtapaId!.Value,
                e?.Nombre ?? "", e?.Color ?? "", x.EtapaEnCurso, x.Trabajando.Select(w => w.Operario).ToList(),
                x.EtapasHechas, x.EtapasTotal, afuera)
            { Productos = x.Productos, PerfilId = x.PerfilId, Perfil = x.Perfil };
        })
        .OrderBy(x => x.Afuera).ThenBy(x => x.Fecha.Date).ThenBy(x => x.Hora.Length == 0).ThenBy(x => x.Hora).ThenBy(x => x.Numero)
        .ToList();
    }

    /// <summary>El parte que la pistola apunta con el código de la orden en su banda: el número, o lo
    /// que escribió el lector del código en pinza (un «OP-2026-000123» o el que traiga ceros).</summary>
    public static EnCola? Escaneada(string leido, IEnumerable<EnCola> cola)
    {
        // Keeps only the last run of digits, so "OP-2026-000123" and "000123" both become 123
        // because the leading zeros drop out. Null or digit-free input matches nothing. A number
        // too large for a long fails to parse and returns null.
        var digitos = new string((leido ?? "").Reverse().SkipWhile(ch => !char.IsDigit(ch)).TakeWhile(char.IsDigit).Reverse().ToArray());
        // Returns the first queue entry with that number. An order that appears in several stages
        // gives whichever entry comes first in the given list.
        return long.TryParse(digitos, out var n) ? cola.FirstOrDefault(c => c.Numero == n) : null;
    }

    // ---------------- El trabajo en curso ----------------
    public sealed record Trabajo(long OrdenId, long Numero, string Cliente, string Resumen,
        long EtapaId, string Etapa, string Color, DateTime Desde, double MinEstandar,
        IReadOnlyList<PerfilesFabricaService.ItemCheck> Tareas, IReadOnlyList<Control> Controles,
        /// <summary>El centro donde el operario está fichado: la parada se registra contra él, sin
        /// distinguir de cuál de las etapas del centro es. Null si la etapa no tiene centro.</summary>
        long? CentroId, string Centro, IndustriaService.Parada? ParadaAbierta,
        /// <summary>Los que están en la misma orden en la misma etapa, si los hay.</summary>
        IReadOnlyList<string> Companeros,
        /// <summary>La nota de la orden, si tiene.</summary>
        string Observaciones)
    {
        /// <summary>
        /// Tasks that have subtasks are not counted themselves. Only leaf tasks must be marked.
        /// </summary>
        public int TareasPendientes => Tareas.Count(x => !x.TieneSubtareas && !x.Hecha);
        /// <summary>
        /// A control with no result yet is pending. A rejected control (false) is not pending and
        /// is counted apart in FaltaParaTerminar.
        /// </summary>
        public int ControlesPendientes => Controles.Count(x => x.Aprobado is null);
    }

    /// <summary>Un control de calidad de la etapa, con su último resultado y quién lo midió.</summary>
    public sealed record Control(CalidadService.Punto Punto, bool? Aprobado, string Ultimo)
    {
        /// <summary>Cuántas piezas revisar según el plan de muestreo, no las del lote entero.</summary>
        public int Piezas { get; init; } = 1;

        /// <summary>Aviso si el instrumento de este punto no está al día. Sólo avisa.</summary>
        public string? AvisoInstrumento { get; init; }
    }

    public static Trabajo? TrabajoDe(long operarioId, DateTime? ahora = null)
    {
        var hoy = ahora ?? DateTime.Now;
        using var cn = Db.Open();
        // Only the newest open time is used if the worker somehow has several.
        var t = Db.Query(cn, @"SELECT t.orden_id, t.etapa_id, t.inicio FROM fabrica_tiempos t
                                WHERE t.operario_id = $p AND t.fin IS NULL ORDER BY t.inicio DESC LIMIT 1",
            ("$p", operarioId)).FirstOrDefault();
        if (t is null) return null;
        var ordenId = Convert.ToInt64(t["orden_id"]);
        var etapaId = Convert.ToInt64(t["etapa_id"]);
        var det = FabricaService.Detalle(ordenId, hoy);
        if (det is null) return null;
        var etapa = FabricaService.Etapas(cn, false).FirstOrDefault(e => e.Id == etapaId);
        // Las tareas de esta etapa en el checklist de la orden.
        var tareas = PerfilesFabricaService.Checklist(cn, ordenId).GetValueOrDefault(etapaId) ?? [];
        // Only today's inspections count. The first one returned for each point is taken as its
        // last result.
        var hechas = CalidadService.Inspecciones(hoy.Date, hoy.Date, ordenId).GroupBy(i => i.PuntoId)
            .ToDictionary(g => g.Key, g => g.First());
        // The lot size is the total quantity over all order lines. It feeds the sampling plan, so
        // only a sample of pieces is inspected.
        var lote = det.Lineas.Sum(l => l.Cantidad);
        var controles = CalidadService.Puntos(cn, etapaId, true).Where(p => CalidadService.TocaEnOrden(p, det.Numero)).Select(p =>
        {
            var h = hechas.GetValueOrDefault(p.Id);
            // Ultimo reads like "Sí · 14:05 · name" or "2,5 mm · 14:05". Values use the es-CL
            // format with up to two decimals. A control not yet measured gives "".
            return new Control(p, h?.Aprobado, h is null ? "" :
                $"{(h.Valor is null ? (h.Aprobado ? "Sí" : "No") : h.Valor.Value.ToString("0.##", Cl) + (p.Unidad.Length > 0 ? " " + p.Unidad : ""))} · {h.Fecha:HH:mm}{(h.Quien.Length > 0 ? " · " + h.Quien : "")}")
            {
                Piezas = CalidadService.PiezasAInspeccionar(p, lote),
                AvisoInstrumento = CalidadService.AvisoInstrumento(p),
            };
        }).ToList();
        // El centro de la etapa y, si tiene, su parada abierta.
        var centroId = IndustriaService.CentroDeEtapas(cn).TryGetValue(etapaId, out var c) ? c : (long?)null;
        // Inactive centres are looked up too, so a stage whose centre was deactivated still shows
        // its name.
        var centro = centroId is { } cid ? IndustriaService.Centros(cn, soloActivos: false).FirstOrDefault(x => x.Id == cid) : null;
        // Only looks for an open stoppage among those of the last 30 days.
        var parada = centroId is { } pid
            ? IndustriaService.Paradas(hoy.Date.AddDays(-30), hoy.Date, centroId: pid, ahora: hoy).FirstOrDefault(p => p.Abierta)
            : null;
        // Los demás que están en la misma orden y la misma etapa.
        var companeros = Db.Query(cn, @"SELECT op.nombre FROM fabrica_tiempos t JOIN fabrica_operarios op ON op.id = t.operario_id
                                         WHERE t.orden_id = $o AND t.etapa_id = $e AND t.fin IS NULL AND t.operario_id <> $p ORDER BY op.nombre",
            ("$o", ordenId), ("$e", etapaId), ("$p", operarioId))
            .Select(x => Convert.ToString(x["nombre"]) ?? "").ToList();
        return new Trabajo(ordenId, det.Numero, det.Cliente,
            string.Join(" · ", det.Lineas.Select(l => $"{l.Producto} {l.Cantidad.ToString("0.##", Cl)} {l.Unidad}".Trim())),
            etapaId, etapa?.Nombre ?? "", etapa?.Color ?? "", LeerTs(t["inicio"]),
            det.Lineas.Count == 0 ? 0 : RendimientoService.EstandarOrdenEtapa(cn, ordenId, etapaId), tareas, controles,
            centroId, centro?.Nombre ?? "", parada, companeros, det.Observaciones);
    }

    // ---------------- Las acciones del operario ----------------
    /// <summary>Empezar = tocar la orden en la etapa donde está: una minuta abierta en esa etapa,
    /// para él solo.</summary>
    public static (string? Error, List<string> Avisos) Empezar(long operarioId, long ordenId, long etapaId, DateTime? ahora = null)
    {
        // Una etapa de un proveedor externo no se hace aquí: se envía y se recibe desde la Planta
        // o Subcontratación.
        using (var cn = Db.Open())
            if (IndustriaService.CentroDeEtapas(cn).TryGetValue(etapaId, out var centroId)
                && IndustriaService.Centros(cn, soloActivos: false).FirstOrDefault(x => x.Id == centroId) is { EsExterno: true } c)
                return ("Esta etapa la hace un proveedor (" + c.Nombre + "): se envía y se recibe desde la Planta o Subcontratación.", []);
        // The external-provider check above happens first. An external stage never opens a time
        // for this worker, and the connection is closed before FabricaService.Empezar runs.
        return FabricaService.Empezar(ordenId, etapaId, [operarioId], ahora);
    }

    /// <summary>Pausar (o cambiar de etapa): cierra SUS minutos abiertos. Devuelve null si había qué parar.</summary>
    public static string? Pausar(long operarioId, DateTime? ahora = null)
    {
        var ahoraTs = ahora ?? DateTime.Now;
        using var cn = Db.Open();
        // Closes every open time for the worker, not just the newest one. This leaves nothing open
        // when they change stage.
        var abiertos = Db.Query(cn, "SELECT id, inicio FROM fabrica_tiempos WHERE operario_id = $p AND fin IS NULL", ("$p", operarioId));
        if (abiertos.Count == 0) return "No tienes nada en curso.";
        foreach (var a in abiertos)
        {
            // A negative duration, for example a clock that moved back, becomes 0. Minutes are
            // rounded to one decimal, so 90 seconds gives 1.5.
            var min = Math.Round(Math.Max(0, (ahoraTs - LeerTs(a["inicio"])).TotalMinutes), 1);
            // The end time is written in the same invariant format that LeerTs reads back.
            Db.Execute(cn, "UPDATE fabrica_tiempos SET fin = $f, minutos = $m, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$f", ahoraTs.ToString("yyyy-MM-dd HH:mm:ss", Inv)), ("$m", min), ("$i", a["id"]));
        }
        // Raised only when something was actually closed. The early return above leaves the tablet
        // untouched.
        TabletPlanta.HuboCambio();
        return null;
    }

    /// <summary>Si falta algo para cerrar: tareas sin marcar, controles sin hacer o no aprobados.
    /// Lista de motivos; vacía = se puede terminar.</summary>
    public static List<string> FaltaParaTerminar(Trabajo w)
    {
        var faltan = new List<string>();
        if (w.TareasPendientes > 0) faltan.Add(w.TareasPendientes == 1 ? "1 tarea sin marcar" : $"{w.TareasPendientes} tareas sin marcar");
        if (w.ControlesPendientes > 0) faltan.Add(w.ControlesPendientes == 1 ? "1 control de calidad sin hacer" : $"{w.ControlesPendientes} controles de calidad sin hacer");
        // Rejected controls are reported separately from pending ones, so one control never shows
        // up in both counts.
        var rechazados = w.Controles.Count(c => c.Aprobado == false);
        if (rechazados > 0) faltan.Add(rechazados == 1 ? "1 control rechazado" : $"{rechazados} controles rechazados");
        return faltan;
    }

    /// <summary>Cierra la etapa donde está como hecha. Devuelve el error, o null y el mensaje a
    /// mostrar con la etapa que sigue.</summary>
    public static (string? Error, string Mensaje) TerminarEtapa(long ordenId, long etapaId, DateTime? ahora = null)
    {
        // Called with saltar false, so the stage ends as done. On error nothing else is read and
        // the message is empty.
        var error = FabricaService.TerminarEtapa(ordenId, etapaId, saltar: false, ahora);
        if (error is not null) return (error, "");
        using var cn = Db.Open();
        var etapas = PerfilesFabricaService.EtapasDeOrden(cn, ordenId, FabricaService.Etapas(cn, soloActivas: true));
        var hechas = Db.Query(cn, "SELECT etapa_id, estado FROM fabrica_avance WHERE orden_id = $o", ("$o", ordenId))
            .Where(r => Convert.ToString(r["estado"]) != "EN_CURSO").Select(r => Convert.ToInt64(r["etapa_id"])).ToHashSet();
        // The next stage is the first undone one in the order's own stage sequence, limited to
        // active stages.
        var primeraPendiente = etapas.FirstOrDefault(e => !hechas.Contains(e.Id));
        return (null, primeraPendiente is null
            ? "Pasó por todas sus etapas: queda lista para que el supervisor la termine."
            : $"Sigue en «{primeraPendiente.Nombre}».");
    }

    // ---------------- Los problemas y las paradas ----------------
    /// <summary>El operario avisa de una parada de su máquina.</summary>
    public static string? Parada(long centroId, string motivo, string observacion, DateTime? ahora = null) =>
        IndustriaService.RegistrarParada(centroId, ahora ?? DateTime.Now, null, motivo, false, observacion);

    /// <summary>Vuelve a andar: cierra la parada en curso.</summary>
    public static string? VolvioLaMaquina(long paradaId, DateTime? ahora = null) =>
        IndustriaService.CerrarParada(paradaId, ahora ?? DateTime.Now);

    /// <summary>El operario avisa de un problema de junto a la máquina: queda como no conformidad
    /// de reproceso, con la orden y la etapa.</summary>
    public static string? Problema(Trabajo w, string motivo, string descripcion, double cantidad, string quien)
    {
        using var cn = Db.Open();
        // The non-conformity is linked to the product of the order's first line by id. It is null
        // when the order has no lines.
        var producto = Db.Query(cn, "SELECT producto_id FROM produccion_ordenes_detalle WHERE orden_id = $o ORDER BY id LIMIT 1", ("$o", w.OrdenId))
            .Select(r => (long?)Convert.ToInt64(r["producto_id"])).FirstOrDefault();
        // With quien "Ana" and descripcion " raya " the body is "Avisado por Ana desde la
        // terminal. raya". With no name it is just the trimmed description.
        var cuerpo = ((quien is { Length: > 0 } ? "Avisado por " + quien + " desde la terminal. " : "") + (descripcion ?? "").Trim()).Trim();
        return CalidadService.GuardarNoConformidad(null, w.OrdenId, w.EtapaId, producto, motivo, cuerpo, cantidad, "REPROCESO");
    }

    /// <summary>
    /// An empty or unreadable value gives DateTime.MinValue instead of throwing.
    /// </summary>
    private static DateTime LeerTs(object? v) => DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var t) ? t : DateTime.MinValue;
}
