using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Avisos de planta: lo que la jefatura debe mirar al empezar el día, sacado del
/// estado de la planta (no de la economía). Es el complemento que faltaba al
/// planificador: la economía dice qué vale, esto dice qué anda mal.
///
/// Se calculan al subir y se le entregan a la campanita y al aviso del monitor;
/// por eso cada aviso lleva un destino (la sección donde se atiende).
/// </summary>
public static class AvisosIndustriaService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Destinos posibles, en el orden en que se muestran.</summary>
    public const string IrPlanta = "Planta";
    public const string IrOee = "Paradas y OEE";
    public const string IrSubcontratos = "Subcontratación";
    public const string IrMantenimiento = "Mantenimiento";
    public const string IrCalidad = "Calidad";
    public const string IrLotes = "Lotes y trazabilidad";
    public const string IrMateriales = "Planificación de materiales";
    public const string IrMejora = "Mejora continua (SMED y 5S)";
    public const string IrHabilidades = "Habilidades y turnos";
    public const string IrReclamos = "Reclamos de clientes (8D)";
    public const string IrProveedores = "Calidad de proveedores";
    public const string IrIngenieria = "Cambios de ingeniería y documentos";
    public const string IrEnergia = "Energía y seguridad";
    public const string IrHerramentales = "Herramentales y moldes";
    public const string IrHaccp = "Inocuidad (HACCP y BPM)";
    public const string IrAuditorias = "Auditorías internas";
    public const string IrAtrasos = "Atrasos del turno";
    public const string IrCompras = "Órdenes de compra";
    public const string IrKanban = "Kanban de reposición";
    public const string IrProduccion = "Producción";
    public const string IrCostoEstandar = "Costo estándar vs real";
    public const string IrTratos = "Pago a trato";

    public sealed record Aviso(string Clave, string Titulo, string Detalle, bool Urgente,
                               string Destino, string Icono);

    /// <summary>Días tras cerrar la orden para que falte la entrega antes de avisar (P4).</summary>
    public const int DiasSinEntregar = 3;

    /// <summary>Sobrecosto sobre el estándar (%) a partir del cual se avisa (C5).</summary>
    public const double SobreCostoAvisa = 15;

    private static DateTime? Ts(object? v)
    {
        if (v == null || v is DBNull) return null;
        return DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var d)
            ? d : null;
    }

    /// <summary>Une una (o varias) líneas con el cierre diciendo cuántas quedaron afuera.</summary>
    private static string Lista(IEnumerable<string> cosas, int max = 4)
    {
        var lista = cosas.ToList();
        // Only the first max items are shown, and the rest are summarised. For example, six order
        // numbers with max 4 give "1, 2, 3, 4 y 2 más". With max items or fewer there is no
        // suffix, and an empty sequence yields an empty string.
        return string.Join(", ", lista.Take(max)) + (lista.Count > max ? $" y {lista.Count - max} más" : "");
    }

    public static List<Aviso> Calcular(DateTime? ahora = null, bool conMateriales = true)
    {
        // Cada rincón de la planta se lee aparte: uno que falla no apaga a los
        // demás, que es justo el objetivo de un aviso. La falla queda anotada.
        void Probar(string que, Action a)
        {
            try { a(); }
            catch (Exception ex) { Bitacora.Escribir("Avisos de planta: " + que, ex); }
        }

        // The calculation cache stays open for the whole method, so the services called by every
        // section share it until return.
        using var _c = CacheCalculo.Abrir();
        // Every section measures against this single instant, so the whole set of alerts describes
        // the same moment. Callers can pass a fixed time to reproduce a given day.
        var t = ahora ?? DateTime.Now;
        var res = new List<Aviso>();

        Probar("paradas", () =>
        {
            // Paradas de los últimos 30 días que siguen abiertas.
            var abiertas = IndustriaService.Paradas(t.Date.AddDays(-30), t.Date, null, t)
                .Where(p => p.Fin == null).OrderBy(p => p.Inicio);
            // Only stops that are still open (no Fin) are shown, oldest first. Unplanned stops are
            // urgent, and planned ones are not.
            foreach (var p in abiertas)
                res.Add(new Aviso("parada:" + p.Id, p.Centro + " detenida",
                    $"Desde {(p.Inicio.Date == t.Date ? p.Inicio.ToString("HH:mm") : p.Inicio.ToString("dd-MM HH:mm"))} ({FabricaService.Duracion((t - p.Inicio).TotalMinutes)}) · {p.Motivo}",
                    !p.Planificada, IrOee, "IconVelocimetro"));
        });

        // This connection is shared by every SQL-based section below and is disposed when Calcular
        // returns. The paradas section runs before it is opened and does not use it.
        using var cn = Db.Open();

        Probar("atrasadas", () =>
        {
            // The SQL keeps pending orders dated up to today. The finer cut by hour happens in
            // memory below, because the deadline time is stored separately and may be empty.
            var atrasadas = Db.Query(cn, @"SELECT o.numero, substr(o.fecha,1,10) AS fecha, IFNULL(o.hora_entrega,'') AS hora
                                             FROM produccion_ordenes o
                                            WHERE IFNULL(o.borrado,0) = 0 AND o.estado = 'PENDIENTE' AND substr(o.fecha,1,10) <= $h
                                            ORDER BY substr(o.fecha,1,10), o.hora_entrega", ("$h", t.ToString("yyyy-MM-dd", Inv)))
                .Select(r =>
                {
                    // ParseExact throws if fecha is not exactly yyyy-MM-dd. The whole "atrasadas"
                    // section then drops through Probar, not just that row.
                    var d = DateTime.ParseExact(Convert.ToString(r["fecha"])!, "yyyy-MM-dd", Inv);
                    // Sin hora de entrega, la orden vence al final de su día.
                    var limite = TimeSpan.TryParse(Convert.ToString(r["hora"]), Inv, out var ts)
                        ? d + ts : d.AddDays(1).AddMinutes(-1);
                    return (numero: Convert.ToInt64(r["numero"]), limite);
                })
                .Where(x => x.limite < t)
                .ToList();
            if (atrasadas.Count > 0)
                res.Add(new Aviso("atrasadas",
                    atrasadas.Count == 1 ? "1 orden atrasada" : $"{atrasadas.Count} órdenes atrasadas",
                    "N° " + Lista(atrasadas.Select(a => a.numero.ToString(Inv))) +
                    $" · la más antigua debía entregarse el {atrasadas.Min(a => a.limite):dd-MM HH:mm}",
                    true, IrPlanta, "IconReloj"));
        });

        Probar("subcontratos", () =>
        {
            // The same day is passed as both ends of the range, together with true.
            foreach (var g in SubcontratosService.Lista(t.Date, t.Date, true)
                         .Where(s => s.Atrasado(t))
                         .GroupBy(s => s.Proveedor))
            {
                // One alert per supplier, keyed by the supplier's name. Two suppliers give two
                // alerts, each listing up to three late stages.
                res.Add(new Aviso("subcontrato:" + g.Key,
                    g.Count() == 1 ? "Atrasado en " + g.Key : $"{g.Count()} atrasados en {g.Key}",
                    Lista(g.Select(s => $"{s.Etapa} de la N° {s.Numero} (debía volver el {s.Comprometido:dd-MM})"), 3),
                    true, IrSubcontratos, "IconCamion"));
            }
        });

        Probar("mantenimiento", () =>
        {
            var planes = IndustriaService.Planes(t.Date);
            var vencidos = planes.Where(p => p.Activo && p.Estado == "Vencido").ToList();
            var pronto = planes.Where(p => p.Activo && p.Estado == "Pronto").ToList();
            if (vencidos.Count > 0)
                res.Add(new Aviso("mant:vencidas",
                    vencidos.Count == 1 ? "1 mantención vencida" : $"{vencidos.Count} mantenciones vencidas",
                    Lista(vencidos.Select(p => p.Tarea + " (" + p.Centro + ")"), 3), true, IrMantenimiento, "IconOpciones"));
            if (pronto.Count > 0)
                res.Add(new Aviso("mant:pronto",
                    pronto.Count == 1 ? "1 mantención por vencer" : $"{pronto.Count} mantenciones por vencer",
                    Lista(pronto.Select(p => $"{p.Tarea} ({p.Centro}{(p.Proxima is { } px ? ", " + px.ToString("dd-MM") : "")})"), 3),
                    false, IrMantenimiento, "IconOpciones"));
        });

        Probar("reclamos", () =>
        {
            // Lista completa para las dos vistas: SinContencionATiempo y Vencido.
            var todos = ReclamosService.Lista(true);
            // The two lists can overlap, so a single complaint may appear in both alerts.
            var sinContencion = todos.Where(r => r.SinContencionATiempo(t.Date)).ToList();
            var vencidos = todos.Where(r => r.Vencido(t.Date)).ToList();
            if (sinContencion.Count > 0)
                res.Add(new Aviso("rec:contencion",
                    sinContencion.Count == 1 ? "1 reclamo sin contención" : $"{sinContencion.Count} reclamos sin contención",
                    Lista(sinContencion.Select(r => $"N° {r.Numero} {r.Cliente}"), 3) + " · llevan 2 días o más: protege al cliente (D3)",
                    true, IrReclamos, "IconEscudoOk"));
            if (vencidos.Count > 0)
                res.Add(new Aviso("rec:vencidos",
                    vencidos.Count == 1 ? "1 reclamo abierto hace más de 30 días" : $"{vencidos.Count} reclamos abiertos hace más de 30 días",
                    Lista(vencidos.Select(r => $"N° {r.Numero} {r.Cliente} ({ReclamosService.Pasos[Math.Min(7, r.PasoActual)]})"), 3),
                    false, IrReclamos, "IconEscudoOk"));
        });

        Probar("proveedores", () =>
        {
            // Solo los recientes: uno de hace un año no debe despertar nada hoy.
            var rechazos = ProveedoresCalidadService.Recepciones(t.Date.AddDays(-7), t.Date, null)
                .Where(r => r.Resultado == "RECHAZADO" && r.Accion.Length == 0).ToList();
            if (rechazos.Count > 0)
                res.Add(new Aviso("prov:rechazos",
                    rechazos.Count == 1 ? "1 recepción rechazada sin acción" : $"{rechazos.Count} recepciones rechazadas sin acción",
                    Lista(rechazos.Select(r => $"{r.Proveedor} ({r.Fecha:dd-MM})"), 3) + " · define si se devuelve o se descuenta",
                    false, IrProveedores, "IconCamion"));
        });

        Probar("ingenieria", () =>
        {
            // Aprobado y ya con fecha de vigencia cumplida: nadie lo está implementando.
            var sinImplementar = CambiosIngenieriaService.Lista(true)
                .Where(c => c.Estado == "APROBADO" && c.Vigencia is { } v && v.Date <= t.Date).ToList();
            if (sinImplementar.Count > 0)
                res.Add(new Aviso("ing:rigen",
                    sinImplementar.Count == 1 ? "1 cambio de ingeniería ya rige y no se implementa" : $"{sinImplementar.Count} cambios de ingeniería ya rigen y no se implementan",
                    Lista(sinImplementar.Select(c => $"N° {c.Numero} {c.Titulo}" + (c.Pendientes > 0 ? $" ({c.Pendientes} tareas)" : "")), 3),
                    false, IrIngenieria, "IconListaVinetas"));

            var borradores = DocumentosService.Lista(true).Where(d => d.HayBorrador).ToList();
            if (borradores.Count > 0)
                res.Add(new Aviso("ing:revisiones",
                    borradores.Count == 1 ? "1 revisión de documento por aprobar" : $"{borradores.Count} revisiones de documentos por aprobar",
                    Lista(borradores.Select(d => d.Codigo), 4) + " · la planta sigue viendo la anterior",
                    false, IrIngenieria, "IconListaVinetas"));
        });

        // ─── H5: quién puede estar parado, antes de que alguien llegue tarde ───
        Probar("habilidades", () =>
        {
            var cob = HabilidadesService.Coberturas(t, true);
            // An empty stage today is urgent. The certificate check below still runs in the same
            // section.
            var hueco = cob.Where(c => c.SinNadieHoy).ToList();
            if (hueco.Count > 0)
                res.Add(new Aviso("hab:sin_nadie",
                    hueco.Count == 1 ? "Nadie habilitado hoy en " + hueco[0].Etapa : $"{hueco.Count} etapas sin nadie habilitado hoy",
                    Lista(hueco.Select(c => $"{c.Etapa} ({c.ProgramadasHoy} por hacer)"), 3) + " · revisa la asistencia o habilita a alguien",
                    true, IrHabilidades, "IconPersonasLista"));

            // A separate connection is opened here, disposed at the end of this lambda.
            using var cl = Db.Open();
            var habs = HabilidadesService.Habilidades(cl);

            // Certificaciones con fecha de vencimiento que caducan en los próximos días.
            var vence = habs.Values.Where(h => h.Nivel > 0 && h.Vence is { } v
                && v.Date >= t.Date && v.Date <= t.Date.AddDays(SobreCostoAvisa)).ToList();
            if (vence.Count > 0)
                res.Add(new Aviso("hab:vencen",
                    vence.Count == 1 ? "1 certificación vence pronto" : $"{vence.Count} certificaciones vencen pronto",
                    "En los próximos 15 días: renuévalas en la matriz de habilidades",
                    false, IrHabilidades, "IconPersonasLista"));
        });

        Probar("5s", () =>
        {
            // Áreas sin auditar o con una acción cuyo plazo ya pasó.
            var areas = MejoraContinuaService.Areas();
            var sin5s = areas.Where(x => x.Vencida).ToList();
            // This is the total number of late actions across all areas, not the number of areas
            // with late actions.
            var atrasadas = areas.Sum(x => x.Atrasadas);
            if (sin5s.Count > 0)
                res.Add(new Aviso("5s:auditar",
                    sin5s.Count == 1 ? "1 área por auditar (5S)" : $"{sin5s.Count} áreas por auditar (5S)",
                    Lista(sin5s.Select(x => $"{x.Nombre} (última {x.Ultima!.Fecha:dd-MM})"), 3),
                    false, IrMejora, "IconTendencia"));
            if (atrasadas > 0)
                res.Add(new Aviso("5s:acciones",
                    atrasadas == 1 ? "1 acción 5S atrasada" : $"{atrasadas} acciones 5S atrasadas",
                    Lista(areas.Where(x => x.Atrasadas > 0).Select(x => $"{x.Nombre} ({x.Atrasadas})"), 3),
                    false, IrMejora, "IconTendencia"));
        });

        Probar("seguridad", () =>
        {
            // Un incidente sin cerrar al cabo de una semana: no lleva causa ni acción.
            var abiertos = EnergiaSeguridadService.Incidentes(true)
                .Where(i => (t.Date - i.Fecha.Date).TotalDays >= 7).ToList();
            if (abiertos.Count > 0)
                res.Add(new Aviso("seg:abiertos",
                    abiertos.Count == 1 ? "1 incidente de seguridad sin cerrar" : $"{abiertos.Count} incidentes de seguridad sin cerrar",
                    Lista(abiertos.Select(i => $"N° {i.Numero} {i.TipoTxt.ToLowerInvariant()}"), 3) + " · falta su causa y su acción",
                    false, IrEnergia, "IconVelocimetro"));

            // El último mes con gasto de energía, si viene marcado con alza.
            var ultimo = EnergiaSeguridadService.Resumen(3, t.Date).LastOrDefault(m => m.Costo > 0);
            if (ultimo is { Alza: true })
                res.Add(new Aviso("ene:alza", "El gasto en energía subió",
                    $"{ultimo.Mes:MM-yyyy}: ${ultimo.Costo:#,##0} (más de 25 % sobre el promedio)",
                    false, IrEnergia, "IconVelocimetro"));
        });

        // ─── H-4: la orden de trabajo del mantenedor ───
        Probar("ot_mantencion", () =>
        {
            var ots = OtMantencionService.Lista(true);
            var urgentes = ots.Where(o => o.Urgente(t)).ToList();
            if (urgentes.Count > 0)
                res.Add(new Aviso("ot:urgentes",
                    urgentes.Count == 1 ? "1 mantención urgente sin empezar" : $"{urgentes.Count} mantenciones urgentes sin empezar",
                    Lista(urgentes.Select(o => $"OT {o.Numero} {o.Centro}: {o.Descripcion}"), 3),
                    true, IrMantenimiento, "IconOpciones"));

            // Urgent requests are already in the alert above, so they are excluded here to avoid
            // listing them twice.
            var solicitadas = ots.Where(o => o.Estado == "SOLICITADA" && !o.Urgente(t)).ToList();
            if (solicitadas.Count > 0)
                res.Add(new Aviso("ot:solicitadas",
                    solicitadas.Count == 1 ? "1 orden de trabajo sin asignar" : $"{solicitadas.Count} órdenes de trabajo sin asignar",
                    Lista(solicitadas.Select(o => $"OT {o.Numero} {o.Centro}"), 3),
                    false, IrMantenimiento, "IconOpciones"));
        });

        // Repuestos que faltan para los preventivos de los próximos 30 días.
        Probar("repuestos", () =>
        {
            var falta = RepuestosService.ParaProximos(Session.SucursalId, 30, t.Date)
                .Where(n => n.Falta > 0).ToList();
            if (falta.Count > 0)
                res.Add(new Aviso("mant:repuestos",
                    falta.Count == 1 ? "Falta 1 repuesto para un preventivo" : $"Faltan {falta.Count} repuestos para preventivos",
                    Lista(falta.Select(n => n.Nombre + " (faltan " + n.Falta.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("es-CL")) + ")"), 3) + " · Mantenimiento → Repuestos para preventivos → Pedir lo que falta",
                    false, IrMantenimiento, "IconCarrito"));
        });

        // ─── He-2: el lazo de calidad (hallazgo → acción → vigencia) ───
        Probar("calidad", () =>
        {
            // Only nonconformities from the last year are considered.
            var abiertas = CalidadService.NoConformidades(t.Date.AddYears(-1), t.Date, true);
            if (abiertas.Count > 0)
                res.Add(new Aviso("calidad",
                    abiertas.Count == 1 ? "1 no conformidad sin cerrar" : $"{abiertas.Count} no conformidades sin cerrar",
                    Lista(abiertas.OrderBy(n => n.Fecha).Select(n => n.Motivo + (n.Numero is { } nn ? $" (N° {nn})" : "")), 3),
                    false, IrCalidad, "IconEscudoOk"));
        });

        // ─── He-13: instrumentos de medición. Un instrumento vencido hace que la
        //     medición de calidad que se hace con él no valga nada. ───
        Probar("instrumentos", () =>
        {
            var vencidos = InstrumentosService.Lista(true).Where(i => i.Vencido).ToList();
            if (vencidos.Count > 0)
                res.Add(new Aviso("instrumentos",
                    vencidos.Count == 1 ? "1 instrumento por calibrar" : $"{vencidos.Count} instrumentos por calibrar",
                    Lista(vencidos.Select(i => i.Codigo + " " + i.Nombre + " (" + i.Estado.ToLowerInvariant() + ")"), 3),
                    false, IrCalidad, "IconBalanza"));
        });

        // ─── He-14: el control del proceso. Una máquina deja de estar bajo control
        //     sin parar; las cartas lo dicen a tiempo. ───
        Probar("spc", () =>
        {
            var fuera = SpcService.Senales(true);
            if (fuera.Count > 0)
            {
                // Signals are grouped per control point, so the text shows one entry per point
                // while the title counts every signal. The alert is urgent only if some signal
                // uses the "FUERA" rule.
                var por = fuera.GroupBy(x => x.PuntoId).ToList();
                res.Add(new Aviso("spc",
                    fuera.Count == 1 ? "1 señal del control del proceso" : $"{fuera.Count} señales del control del proceso",
                    Lista(por.Select(g => g.First().Punto + " (" + g.First().ReglaNombre.ToLowerInvariant() + ")"), 3)
                        + " · Calidad → Control del proceso → Atender",
                    fuera.Any(x => x.Regla == "FUERA"), IrCalidad, "IconEscudoOk"));
            }
        });

        // ─── He-7: los herramentales. Un molde al final de su vida o a punto de
        //     cumplirla es un punto de falla del proceso que se anticipa, no
        //     algo para descubrir cuando ya no produce. ───
        Probar("herramentales", () =>
        {
            var todos = HerramentalesService.Lista(t);
            var activos = todos.Where(h => h.Activo).ToList();
            // Both tools past their life and tools near the end are listed, but the alert is
            // urgent only when at least one has already reached it. A missing PctVida prints as 0
            // %.
            var cumplidos = activos.Where(h => h.VidaCumplida || h.CercaDelFin).ToList();
            if (cumplidos.Count > 0)
                res.Add(new Aviso("herr:vida",
                    cumplidos.Count == 1 ? "1 herramental al final de su vida útil" : $"{cumplidos.Count} herramentales al final de su vida útil",
                    Lista(cumplidos.Select(h => h.Codigo + " " + h.Nombre + " (" + h.PctVida.GetValueOrDefault().ToString("0", System.Globalization.CultureInfo.GetCultureInfo("es-CL")) + " %)"), 3) + " · conviene encargar el reemplazo",
                    activos.Any(h => h.VidaCumplida), IrHerramentales, "IconOpciones"));

            // Los que ya cumplieron su intervalo de mantención y no están en ella.
            var detenidos = activos.Where(h => h.TocaMantencion && h.Estado != "MANTENCION").ToList();
            if (detenidos.Count > 0)
                res.Add(new Aviso("herr:mant",
                    detenidos.Count == 1 ? "A 1 herramental le toca mantención" : $"A {detenidos.Count} herramentales les toca mantención",
                    Lista(detenidos.Select(h => h.Codigo + " " + h.Nombre), 3) + " · Herramentales y moldes → Abrir → Enviar a mantención",
                    false, IrHerramentales, "IconOpciones"));
        });

        // ─── H-2 / He-16: inocuidad alimentaria. Una desviación de un punto
        //     crítico deja un lote retenido hasta que se decide qué se hace con
        //     él, y la revisión firmada de los registros es lo que lo protege si
        //     Salud Pública pregunta. ───
        Probar("haccp", () =>
        {
            var desviaciones = HaccpService.Desviaciones(true);
            if (desviaciones.Count > 0)
                res.Add(new Aviso("haccp:desv",
                    desviaciones.Count == 1 ? "1 desviación de un punto crítico (PCC)" : $"{desviaciones.Count} desviaciones de puntos críticos (PCC)",
                    Lista(desviaciones.Select(d => d.Detalle + (d.Numero is { } n ? $" (N° {n})" : "")), 2)
                        + " · producto retenido: decide qué se hace con él",
                    true, IrHaccp, "IconEscudoOk"));

            // Checks the last seven days for days with PCC records that nobody signed.
            var sinRevisar = HaccpService.DiasSinRevisar(7, t.Date);
            if (sinRevisar.Count > 0)
                res.Add(new Aviso("haccp:revision",
                    sinRevisar.Count == 1 ? "1 día con registros de PCC sin revisar" : $"{sinRevisar.Count} días con registros de PCC sin revisar",
                    Lista(sinRevisar.Select(d => d.ToString("dd-MM")), 5) + " · Inocuidad → Desviaciones y revisión → Firmar la revisión",
                    false, IrHaccp, "IconEscudoOk"));

            // Un simulacro al año es lo mínimo y basta para una avisada.
            // Solo tiene sentido si hay puntos de control que lo requieran.
            var hayPcc = CalidadService.Puntos(null, true).Any(p => p.EsPcc);
            if (hayPcc)
            {
                var dias = HaccpService.DiasDesdeUltimoSimulacro(t.Date);
                // A null result, meaning no drill was ever recorded, counts the same as a year or
                // more.
                if (dias is null || dias >= 365)
                    res.Add(new Aviso("haccp:simulacro",
                        "Toca un simulacro de retiro",
                        "Al menos uno al año: elige un lote y mide cuánto demoras en ubicarlo · Inocuidad → Simulacro de retiro",
                        false, IrHaccp, "IconEscudoOk"));
            }
        });

        Probar("auditorias", () =>
        {
            // Auditorías internas que siguen sin cerrar: las que pasaron su
            // fecha programada y las que vienen en la semana.
            var abiertas = AuditoriasService.Lista().Where(a => a.Estado is "PLANIFICADA" or "EN_CURSO").ToList();
            var atrasadas = abiertas.Where(a => a.Atrasada(t.Date)).ToList();
            // Upcoming audits are those not yet late with a planned date within the next seven
            // days. The Atrasada check keeps them disjoint from the late list.
            var proximas = abiertas.Where(a => !a.Atrasada(t.Date)
                && a.FechaPlan.Date <= t.Date.AddDays(7)).ToList();
            if (atrasadas.Count > 0)
                res.Add(new Aviso("aud:atrasadas",
                    atrasadas.Count == 1 ? "1 auditoría interna atrasada" : $"{atrasadas.Count} auditorías internas atrasadas",
                    Lista(atrasadas.Select(a => $"N° {a.Numero} {a.Titulo} ({a.FechaPlan:dd-MM})"), 3) + " · hazla o cámbiale la fecha",
                    false, IrAuditorias, "IconLibroOk"));
            if (proximas.Count > 0)
                res.Add(new Aviso("aud:proximas",
                    proximas.Count == 1 ? "1 auditoría interna esta semana" : $"{proximas.Count} auditorías internas esta semana",
                    Lista(proximas.Select(a => $"{a.Titulo} ({a.FechaPlan:dd-MM}, {a.Auditor})"), 3),
                    false, IrAuditorias, "IconLibroOk"));
        });

        // ─── H-1: lotes y trazabilidad. Lo que vence sin haberse usado es
        //     merma, y es plata evitable si se usa antes. ───
        Probar("lotes", () =>
        {
            // Only lots with a remaining balance and a known expiry date are taken, soonest first.
            var mover = LotesService.Vencimientos(7).Where(l => l.Saldo > 0 && l.Vencimiento is not null);
            var lista = mover.OrderBy(l => l.Vencimiento).ToList();
            if (lista.Count > 0)
            {
                // The title speaks of expired lots whenever at least one has expired, even though
                // the text lists the whole batch, including lots that have not expired yet.
                var yaVencidos = lista.Count(l => l.Vencimiento!.Value.Date < t.Date);
                res.Add(new Aviso("lotes",
                    yaVencidos > 0
                        ? (yaVencidos == 1 ? "1 lote vencido con saldo" : $"{yaVencidos} lotes vencidos con saldo")
                        : (lista.Count == 1 ? "1 lote vence esta semana" : $"{lista.Count} lotes vencen esta semana"),
                    Lista(lista.Select(l => $"{l.Codigo} {l.Producto} ({l.Vencimiento:dd-MM})"), 3),
                    yaVencidos > 0, IrLotes, "IconEtiquetas"));
            }
        });

        // Trabajadores con un reloj abierto hace más de 12 horas: casi siempre se
        // les olvidó cerrarlo, y ese tiempo hay que corregirlo, no ignorarlo.
        Probar("relojes", () =>
        {
            var olvidados = Db.Query(cn,
                    @"SELECT op.nombre, t.inicio FROM fabrica_tiempos t JOIN fabrica_operarios op ON op.id = t.operario_id
                                         WHERE t.fin IS NULL AND t.inicio < $d ORDER BY t.inicio",
                    ("$d", t.AddHours(-12).ToString("yyyy-MM-dd HH:mm:ss", Inv)))
                .Select(r => (nombre: Convert.ToString(r["nombre"]) ?? "", ini: Ts(r["inicio"]) ?? t)).ToList();
            if (olvidados.Count > 0)
                res.Add(new Aviso("relojes",
                    olvidados.Count == 1 ? "1 reloj abierto hace más de 12 horas" : $"{olvidados.Count} relojes abiertos hace más de 12 horas",
                    "¿Se olvidaron de cerrar? " + Lista(olvidados.Select(v => $"{v.nombre.Split(' ')[0]} (desde el {v.ini:dd-MM HH:mm})"), 3) + " · ciérralos a la hora real",
                    false, IrAtrasos, "IconReloj"));
        });

        // ─── He-2 / He-6: el control rechazado o el proceso fuera de los límites
        //     no es un papel para archivar: es una decisión que la planta tiene que
        //     tomar (rehacer, reprocesar o descartar) y registrar. Si nadie la
        //     registró, no se entiende qué pasó con ese lote ni por qué, y una
        //     auditora de Salud Pública lo pregunta por cada PCC. ───
        Probar("rechazos", () =>
        {
            // Los controles rechazados desde ayer que NO tienen una no conformidad
            // registrada desde el día del control: alguien vio que estaba fuera de
            // tolerancia y siguió.
            var rojo = Db.Query(cn,
                    @"SELECT q.nombre, o.numero FROM fabrica_inspecciones i JOIN fabrica_calidad_puntos q ON q.id = i.punto_id
                                         JOIN produccion_ordenes o ON o.id = i.orden_id
                                        WHERE i.aprobado = 0 AND i.fecha >= $d
                                          AND NOT EXISTS (SELECT 1 FROM fabrica_no_conformidades n WHERE n.orden_id = i.orden_id AND n.fecha >= substr(i.fecha,1,10))
                                        ORDER BY i.fecha",
                    ("$d", t.Date.AddDays(-1).ToString("yyyy-MM-dd", Inv)))
                .Select(r => $"{r["nombre"]} (N° {r["numero"]})").Distinct().ToList();
            if (rojo.Count > 0)
                res.Add(new Aviso("rechazos",
                    rojo.Count == 1 ? "1 control rechazado sin no conformidad" : $"{rojo.Count} controles rechazados sin no conformidad",
                    Lista(rojo, 3) + " · abre la no conformidad para decidir qué se hace con lo rechazado",
                    true, IrCalidad, "IconEscudoOk"));
        });

        Probar("acciones", () =>
        {
            // Acción correctiva con plazo vencido y sin cerrar: registrarla fue el
            // compromiso, cumplirla también.
            var vencidas = Db.Query(cn,
                    @"SELECT a.accion, a.responsable, a.compromiso FROM fabrica_nc_acciones a JOIN fabrica_no_conformidades n ON n.id = a.nc_id
                                           WHERE a.hecha_en IS NULL AND a.compromiso IS NOT NULL AND a.compromiso < $h ORDER BY a.compromiso",
                    ("$h", t.ToString("yyyy-MM-dd", Inv)))
                .Select(r => (accion: Convert.ToString(r["accion"]) ?? "", quien: Convert.ToString(r["responsable"]) ?? "")).ToList();
            if (vencidas.Count > 0)
                res.Add(new Aviso("acciones",
                    vencidas.Count == 1 ? "1 acción de calidad vencida" : $"{vencidas.Count} acciones de calidad vencidas",
                    Lista(vencidas.Select(v => v.accion + (v.quien.Length > 0 ? " (" + v.quien + ")" : "")), 3),
                    false, IrCalidad, "IconEscudoOk"));
        });

        // Pedido a proveedor ya enviado y con la fecha prometida pasada (CP-2).
        Probar("oc", () =>
        {
            var atrasadas = Db.Query(cn,
                    @"SELECT numero, proveedor, para_fecha FROM fabrica_oc
                                        WHERE estado = 'ENVIADA' AND para_fecha IS NOT NULL AND substr(para_fecha,1,10) < $h
                                        ORDER BY para_fecha",
                    ("$h", t.ToString("yyyy-MM-dd", Inv)))
                .Select(r => $"N° {r["numero"]} {Convert.ToString(r["proveedor"])}".Trim()).ToList();
            if (atrasadas.Count > 0)
                res.Add(new Aviso("oc",
                    atrasadas.Count == 1 ? "1 pedido a proveedor atrasado" : $"{atrasadas.Count} pedidos a proveedores atrasados",
                    Lista(atrasadas, 3) + " · llama al proveedor o recíbelo si ya llegó",
                    false, IrCompras, "IconCamion"));
        });

        // Kanban de reposición: un producto al que le quedan pocas tarjetas llenas
        // se queda sin stock si el pedido sale tarde (CP-5).
        Probar("kanban", () =>
        {
            var criticos = KanbanService.Lazos(true).Where(l => l.Critico).ToList();
            if (criticos.Count > 0)
                res.Add(new Aviso("kanban",
                    criticos.Count == 1 ? "1 producto por quedarse sin stock (kanban)" : $"{criticos.Count} productos por quedarse sin stock (kanban)",
                    Lista(criticos.Select(l => $"{l.Nombre} ({l.Llenas} de {l.Tarjetas} tarjetas llenas)"), 3),
                    criticos.Any(l => l.Llenas == 0), IrKanban, "IconCarrito"));
        });

        Probar("retenidos", () =>
        {
            var lb = LotesService.Retenidos(t.Date).Where(l => l.Retenido).ToList();
            if (lb.Count > 0)
                res.Add(new Aviso("retenidos",
                    lb.Count == 1 ? "1 lote retenido por calidad" : $"{lb.Count} lotes retenidos por calidad",
                    Lista(lb.Select(l => l.Codigo + " " + l.Producto), 3) + " · libéralo o pásalo a merma",
                    false, IrLotes, "IconEtiquetas"));
        });

        Probar("una_persona", () =>
        {
            // Only at-risk stages where exactly one person is autonomous or an instructor count.
            // Stages with nobody at all are covered by the earlier "hab:sin_nadie" alert.
            var riesgo = HabilidadesService.Coberturas(t, false).Where(c => c.Riesgo && c.Autonomos + c.Instructores == 1).ToList();
            if (riesgo.Count > 0)
                res.Add(new Aviso("una_persona",
                    riesgo.Count == 1 ? "1 etapa depende de una sola persona" : $"{riesgo.Count} etapas dependen de una sola persona",
                    Lista(riesgo.Select(c => c.Etapa), 4) + " · conviene enseñarle a alguien más",
                    false, IrHabilidades, "IconPersonasLista"));
        });

        Probar("asistencia", () =>
        {
            var faltan = PersonasPlantaService.AsistenciaDelTurno(t).Where(x => x.Estado == "SIN_LLEGAR").ToList();
            if (faltan.Count > 0)
            {
                var depende = faltan.Where(x => x.Depende.Count > 0).ToList();
                res.Add(new Aviso("asistencia",
                    faltan.Count == 1 ? faltan[0].Nombre + " no ha llegado" : $"{faltan.Count} personas no han llegado a su turno",
                    (depende.Count > 0 ? $"Hoy depende de {Lista(depende.Select(c => c.Nombre.Split(' ')[0]), 2)}: {Lista(depende.SelectMany(c => c.Depende).Distinct(), 3)} · " : "") +
                    Lista(faltan.Select(f => f.Nombre.Split(' ')[0] + " (turno " + f.Turno + ")")),
                    depende.Count > 0, IrAtrasos, "IconPersonasLista"));
            }
        });

        Probar("sin_entregar", () =>
        {
            // Terminada sin fecha de entrega: el producto ya está y nadie lo
            // despachó, que es exactamente donde un pedido se enfría (P4).
            var sin = Db.Query(cn,
                    $@"SELECT o.numero, IFNULL(c.razon_social,'') AS cliente, o.terminada_en FROM produccion_ordenes o LEFT JOIN clientes c ON c.id = o.cliente_id
                                         WHERE IFNULL(o.borrado,0) = 0 AND o.estado = 'TERMINADO' AND o.entregada_en IS NULL AND o.terminada_en IS NOT NULL AND o.terminada_en < $d
                                         ORDER BY o.terminada_en",
                    ("$d", t.AddDays(-DiasSinEntregar).ToString("yyyy-MM-dd HH:mm:ss", Inv)))
                .Select(r => $"N° {r["numero"]}" + (Convert.ToString(r["cliente"]) is { Length: > 0 } c ? " " + c : ""))
                .ToList();
            if (sin.Count > 0)
                res.Add(new Aviso("sin_entregar",
                    sin.Count == 1 ? $"1 orden terminada hace más de {DiasSinEntregar} días sin entregar"
                                   : $"{sin.Count} órdenes terminadas hace más de {DiasSinEntregar} días sin entregar",
                    Lista(sin, 3) + " · avisa al cliente o registra la entrega",
                    false, IrProduccion, "IconCamion"));
        });

        // Las lecturas más pesadas solo corren cuando se piden (conMateriales).
        if (conMateriales)
        Probar("materiales", () =>
        {
            // Sin este aviso, un insumo que no alcanza se descubre al armar la orden.
            var falta = IndustriaService.Materiales(7, false, Session.SucursalId, t.Date)
                .Where(l => l.Faltante > 0).OrderBy(l => l.Cuando ?? DateTime.MaxValue).ToList();
            if (falta.Count > 0)
                res.Add(new Aviso("materiales",
                    falta.Count == 1 ? "1 insumo no alcanza" : $"{falta.Count} insumos no alcanzan",
                    "Para las órdenes de los próximos 7 días: " + Lista(falta.Select(l => l.Nombre), 3),
                    falta.Any(l => l.Cuando is { } c && c.Date <= t.Date.AddDays(1)),
                    IrMateriales, "IconCarrito"));
        });

        // ─── He-4: los contadores de los sensores. Si el número que mandan no
        //     cuadra con lo que se declaró en la planta, algo anda mal con el
        //     sensor o con el conteo. ───
        if (conMateriales)
        Probar("contado", () =>
        {
            // The seven-day window runs from six days back through today, inclusive.
            var contado = IndustriaService.ContadoPorSensor(t.Date.AddDays(-6), t.Date);
            // If no sensor counted anything in the window, the OEE calculation is not run at all.
            if (contado.Count == 0) return;
            // A centre is flagged when the sensor count differs from the declared count by more
            // than 5 % of the declared count. For example, 1,060 counted against 1,000 declared is
            // 6 % and gets flagged, while 1,040 is 4 % and does not. Centres with nothing declared
            // are skipped, which also avoids dividing by zero.
            var desfasadas = IndustriaService.CalcularOee(t.Date.AddDays(-6), t.Date, t)
                .Where(o => contado.TryGetValue(o.CentroId, out var c) && o.Producido > 0
                            && Math.Abs(c - o.Producido) / o.Producido > 0.05)
                .Select(o => $"{o.Centro} ({contado[o.CentroId]:#,##0} contadas, {o.Producido:#,##0} declaradas)").ToList();
            if (desfasadas.Count > 0)
                res.Add(new Aviso("contado",
                    desfasadas.Count == 1 ? "1 máquina cuenta distinto de lo declarado" : $"{desfasadas.Count} máquinas cuentan distinto de lo declarado",
                    Lista(desfasadas, 2) + " · revisa el conteo o el sensor",
                    false, IrOee, "IconUsoDatos"));
        });

        // ─── C5/C6: cuando un producto le cuesta más que su estándar, y cuando un
        //     trabajo queda sin figurar en ninguna tarifa y no se sabría cuánto pagar. ───
        if (conMateriales)
        Probar("sobrecosto", () =>
        {
            var desviados = CostoEstandarService.ResumenPorProducto(
                    CostoEstandarService.Periodo(t.Date.AddDays(-6), t.Date))
                .Where(p => p.Pct is > SobreCostoAvisa).ToList();
            if (desviados.Count > 0)
                res.Add(new Aviso("sobrecosto",
                    desviados.Count == 1 ? "1 producto costó más de lo debido" : $"{desviados.Count} productos costaron más de lo debido",
                    Lista(desviados.Select(p => $"{p.Producto} (+{p.Pct:0} %)"), 3) + " · mira en qué se fue la diferencia",
                    false, IrCostoEstandar, "IconBalanza"));
        });

        if (conMateriales)
        Probar("trato", () =>
        {
            // With no active piece-rate tariffs the feature counts as unused, so nothing is
            // reported as missing a tariff.
            if (TratosService.Tarifas(true).Count == 0) return;
            var sin = TratosService.Liquidar(t.Date.AddDays(-6), t.Date).SinTarifa;
            if (sin.Count > 0)
                res.Add(new Aviso("trato",
                    sin.Count == 1 ? "1 etapa trabajada sin tarifa a trato" : $"{sin.Count} etapas trabajadas sin tarifa a trato",
                    Lista(sin.Select(x => x.Etapa + (x.Producto.Length > 0 ? " · " + x.Producto : "")), 3)
                        + " · ponle su tarifa para que nadie quede sin su pago",
                    false, IrTratos, "IconCalculadoraDinero"));
        });

        // ─── Monitor de sensores: lo que se declaró pero el equipo no confirma ───
        try { res.AddRange(SensoresService.Avisos(t)); }
        catch (Exception ex) { Bitacora.Escribir("Avisos: sensores", ex); }

        // OrderByDescending is a stable sort, so urgent alerts come first and each group keeps the
        // order in which its sections ran. That section order is the display order the
        // destinations follow.
        return res.OrderByDescending(a => a.Urgente).ToList();
    }
}
