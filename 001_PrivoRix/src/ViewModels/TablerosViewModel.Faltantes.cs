using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Services;
using static PrivoRix.Services.TerrenoService;

namespace PrivoRix.ViewModels;

// Miembros que sus llamadores usan y no estaban en ninguna pieza.
public partial class TablerosViewModel
{
    /// <summary>Los tableros que el usuario puede ver. Abre el que otra vista dejó pedido en
    /// <see cref="TableroPedido"/> (con la obra de <see cref="ObraPedida"/>), si no el primero.
    /// <paramref name="navegar"/> lleva a otra entrada del menú por su nombre.</summary>
    public TablerosViewModel(Action<string>? navegar)
    {
        _navegar = navegar!;
        GanttFilas = new();
        Columnas = new();
        Visor = new VisorFotosViewModel();
        EvPersonal = new();
        EvPartidas = new();
        Tableros = Catalogo.Where(d => d.Permitido()).Select(d => new OpcionTablero { Def = d }).ToList();
        // El pedido se gasta aquí: la próxima vez se abre el primero.
        var pedido = TableroPedido; TableroPedido = null;
        var obra = ObraPedida; ObraPedida = null;
        Elegido = Tableros.FirstOrDefault(t => t.Def.Clave == pedido)?.Def ?? Tableros.FirstOrDefault()?.Def;
        if (obra is not null && Obras.FirstOrDefault(o => o.Valor == obra) is { } o) Obra = o;
    }

    /// <summary>El panel de la actividad abierta: quién la ejecuta, las partidas de su obra con su
    /// avance (la de esta actividad destacada), el avance de la obra, las horas extra y si está hecha.</summary>
    private void ArmarDetalle(RecordatoriosService.Recordatorio r)
    {
        LimpiarDetalle();
        EvHecha = r.Terminado;
        EvHorasExtraTxt = r.HorasExtra > 0 ? r.HorasExtra.ToString("0.#", Clp) : "";
        try
        {
            using var cn = Db.Open();
            ArmarPersonalEv(cn, r.CuadrillaId ?? 0, r.Personal);
            if (r.ObraId is { } obra && obra > 0)
            {
                foreach (var p in EjecutadoObra(cn, obra))
                    EvPartidas.Add(new PartidaPanel
                    {
                        Nombre = p.Nombre, Grupo = p.Grupo, Detalle = $"{p.Hechos} de {p.Total}",
                        Pct = p.Pct, EsDeEstaActividad = r.ItemId == p.ItemId,
                    });
                var (total, _, _, pct) = AvanceObra(cn, obra);
                EvVerAvanceObra = total > 0;
                EvAvanceObraPct = pct;
                EvAvanceObraTxt = $"Avance de la obra: {pct.ToString("0.#", Clp)} %";
            }
        }
        catch { /* el panel queda vacío si el terreno no responde */ }
    }

    // ---------------- el calendario ----------------

    /// <summary>El color de una lista de recordatorios, leído de su clave guardada; sin color, el azul.</summary>
    private static class ListaColor
    {
        public static ColorWidget Parse(string? clave) => ColorWidget.Buscar(clave) ?? ColorWidget.Todos[1];
    }

    /// <summary>La clase de filtro de un tipo de actividad (TAREA, PROGRAMA o TAREA_PERSONAL): los
    /// eventos van con las tareas.</summary>
    private static string TipoDe(string tipo) => tipo is PlanPrograma or PlanTareaPersonal ? tipo : "TAREA";

    /// <summary>La clave del filtro de prioridad ("1" baja, "2" media, "3" alta); fuera de rango, la más cercana.</summary>
    private static string PrioridadDe(int prioridad) => Math.Clamp(prioridad, 1, 3).ToString();

    private Trabajador? _yoTrabajador;
    private bool _yoLeido;
    /// <summary>El trabajador ligado a quien entró (null si no está ligado a ninguno).</summary>
    private Trabajador? YoTrabajador
    {
        get
        {
            if (!_yoLeido) { _yoTrabajador = TrabajadorDeLaSesion(); _yoLeido = true; }
            return _yoTrabajador;
        }
    }

    /// <summary>La tarjeta del calendario de una actividad del plan.</summary>
    private TarjetaTablero Resumir(RecordatoriosService.Recordatorio r, Dictionary<long, ColorWidget> listas)
    {
        var hoy = DateTime.Today;
        var color = r.Tipo == PlanPrograma && r.ObraId is > 0 ? ColorDeObra(r.ObraId.Value)
            : listas.TryGetValue(r.ListaId ?? 0, out var c) ? c : ColorWidget.Todos[1];
        return new TarjetaTablero
        {
            Titulo = r.Titulo.Length > 0 ? r.Titulo : "(sin título)",
            Detalle = string.Join(" · ", new[] { r.Responsable, r.ZonaRecinto }.Where(x => x.Length > 0)),
            Icono = r.EsEvento ? "IconCalendario" : "IconCalendarioOk",
            Pct = r.Avance,
            Clave = r.Id,
            RecordatorioId = r.Id,
            Fecha = r.Fecha,
            FechaFin = r.Hasta,
            Tipo = r.Tipo,
            EsEvento = r.EsEvento,
            Privada = r.Privada,
            Responsable = r.Responsable,
            ObraId = r.ObraId,
            CuadrillaId = r.CuadrillaId,
            Terminada = r.Terminado,
            NoCumplida = r.NoCumplida(hoy),
            Reprogramada = r.Reprogramada,
            Reprogramaciones = r.Reprogramaciones,
            Chip = r.Prioridad >= 3 ? "Alta" : r.Prioridad == 2 ? "Media" : "",
            ChipColor = r.Prioridad >= 3 ? "rojo" : "ambar",
            Color = color,
        };
    }

    /// <summary>Arma la grilla del calendario en la escala elegida (mes, semana, día o Gantt) alrededor
    /// del <see cref="Ancla"/>, con las actividades que pasan los filtros, y los cuadros del período.</summary>
    public void ArmarCalendario()
    {
        var cl = CultureInfo.GetCultureInfo("es-CL");
        var a = Ancla.Date;
        static DateTime Lunes(DateTime d) => d.AddDays(-(((int)d.DayOfWeek + 6) % 7));
        DateTime ini, fin, pIni, pFin;   // lo que se dibuja y el período propiamente tal
        switch (Escala)
        {
            case "dia":
                ini = fin = pIni = pFin = a;
                TituloCalendario = Mayus(a.ToString("dddd d 'de' MMMM 'de' yyyy", cl));
                break;
            case "semana":
            case "gantt":
                ini = pIni = Lunes(a);
                fin = pFin = ini.AddDays(CincoDias ? 4 : 6);
                TituloCalendario = $"Semana del {ini:dd-MM} al {fin:dd-MM-yyyy}";
                break;
            default:
                pIni = new DateTime(a.Year, a.Month, 1);
                pFin = pIni.AddMonths(1).AddDays(-1);
                ini = Lunes(pIni);
                fin = Lunes(pFin).AddDays(6);
                TituloCalendario = Mayus(a.ToString("MMMM 'de' yyyy", cl));
                break;
        }

        var tarjetas = TareasYEventos();
        // Cada tarjeta va en todos los días que ocupa dentro de lo dibujado.
        var porDia = new Dictionary<DateTime, List<TarjetaTablero>>();
        foreach (var t in tarjetas)
        {
            if (t.Fecha is not { } f) continue;
            var hasta = t.FechaFin is { } ff && ff.Date > f.Date ? ff.Date : f.Date;
            for (var d = f.Date < ini ? ini : f.Date; d <= hasta && d <= fin; d = d.AddDays(1))
            {
                if (!porDia.TryGetValue(d, out var l)) porDia[d] = l = new List<TarjetaTablero>();
                l.Add(t);
            }
        }

        Dias.Clear();
        for (var d = ini; d <= fin; d = d.AddDays(1))
        {
            // Con la semana de 5 días no se dibujan sábado ni domingo (la grilla tiene 5 columnas).
            if (CincoDias && Escala != "dia" && d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) continue;
            var items = porDia.TryGetValue(d, out var l) ? l : new List<TarjetaTablero>();
            Dias.Add(new DiaCalendario
            {
                Fecha = d,
                Encabezado = Mayus(d.ToString("ddd d", cl).Replace(".", "")),
                Items = items,
                // En el mes caben tres por día; lo demás queda en «+N más».
                Visibles = Escala == "mes" ? items.Take(3).ToList() : items,
                DelPeriodo = d >= pIni && d <= pFin,
            });
        }
        DelDia = porDia.TryGetValue(a, out var delDia) ? delDia : new List<TarjetaTablero>();
        int sinFecha = tarjetas.Count(t => t.Fecha is null);
        SinFechaTxt = sinFecha == 0 ? "Sin fecha" : $"Sin fecha ({sinFecha})";

        Indicadores(pIni, pFin);
        if (EsSemanaAgrupada) ArmarSemanaAgrupada(porDia);
        else ArmarLeyenda(Dias.SelectMany(x => x.Items).Distinct());
        if (EsGantt) ArmarGantt(Dias.Select(x => x.Fecha).ToList());
    }

    /// <summary>Abre el detalle de un cuadro de indicadores: las actividades del período que cuenta
    /// ("terminadas", "nocumplidas", "reprogramadas" o "todas").</summary>
    private void VerPlazoPlaneado(string k)
    {
        var hoy = DateTime.Today;
        KpiClave = k;
        KpiTitulo = k switch
        {
            "terminadas" => "Actividades terminadas",
            "nocumplidas" => "Actividades no cumplidas",
            "reprogramadas" => "Actividades reprogramadas",
            _ => "Actividades del período",
        };
        var listas = RecordatoriosService.Listas().ToDictionary(l => l.Id, l => l.Nombre);
        KpiFilas.Clear();
        foreach (var r in _delPeriodo.Where(r => k switch
                 {
                     "terminadas" => r.Terminado,
                     "nocumplidas" => r.NoCumplida(hoy),
                     "reprogramadas" => r.Reprogramada,
                     _ => true,
                 }).OrderBy(r => r.Fecha))
            KpiFilas.Add(new FilaCumplimiento { R = r, Lista = listas.TryGetValue(r.ListaId ?? 0, out var n) ? n : "" });
        KpiAbierto = true;
    }

    // ---------------- tableros de columnas ----------------

    /// <summary>La tarjeta de una orden de fabricación del taller.</summary>
    private TarjetaTablero TarjetaOrden(SqliteConnection cn, OrdenMaestranza m, bool observada, string columna, string derecha = "")
    {
        var hoy = DateTime.Today;
        bool atrasada = m.Atrasada(hoy);
        var m2 = m;
        return new TarjetaTablero
        {
            Titulo = $"OM N° {m.Numero} · {m.Descripcion}",
            Detalle = (m.Obra ?? "") + (m.Abierta ? " · " + NombreEtapaTaller(m.Etapa) : ""),
            Icono = "IconPortapapelesAjustes",
            Derecha = derecha.Length > 0 ? derecha : m.Requerida?.ToString("dd-MM") ?? "",
            Pct = m.Pedido > 0 ? Math.Min(100, Math.Round(m.Producido * 100 / m.Pedido)) : -1,
            Clave = m.Id,
            Columna = columna,
            ObraId = m.ObraId,
            Fecha = m.Requerida ?? m.Fecha,
            Chip = observada ? "Con observaciones" : atrasada ? "Atrasada" : "",
            ChipColor = observada ? "rojo" : "ambar",
            HacerDetalle = () => Ficha($"OM N° {m2.Numero}", (m2.Obra ?? "") + " · " + m2.Descripcion, "IconPortapapelesAjustes",
                observada ? "rojo" : "azul",
                new()
                {
                    FichaWidget.Hacer(m2.Abierta ? NombreEtapaTaller(m2.Etapa) : m2.Estado, "Etapa", "IconLlave", "azul"),
                    FichaWidget.Hacer(N0(m2.HorasTotal) + " h", "Horas", "IconReloj", "ambar"),
                    FichaWidget.Hacer(m2.Requerida?.ToString("dd-MM") ?? "—", "Requerida", "IconCalendario", atrasada ? "rojo" : "verde"),
                },
                m2.Piezas.Select(p => new ItemDetalle
                {
                    Titulo = p.Descripcion,
                    Subtitulo = TerrenoComun.Cant(p.Cantidad) + " " + p.Unidad,
                    Icono = "IconListaVinetas",
                    Color = "gris",
                }).ToList(),
                "Maestranza", "Abrir Maestranza"),
        };
    }

    /// <summary>Las requisiciones de materiales por etapa, de lo pedido a lo entregado (las entregadas,
    /// solo las del período).</summary>
    private List<ColumnaTablero> Materiales(SqliteConnection cn)
    {
        var cols = new List<ColumnaTablero>
        {
            Col("SOLICITADA", "Pedida", "gris"),
            Col("EN_OPERACIONES", "Con operaciones", "ambar"),
            Col("EN_GERENCIA", "Con gerencia", "ambar"),
            Col("APROBADA", "Aprobada, por entregar", "azul"),
            Col("ENTREGADA", "Entregada", "verde"),
        };
        var hoy = DateTime.Today;
        foreach (var q in Requisiciones(cn, null, null, ObraId(cn)))
        {
            var col = cols.FirstOrDefault(c => c.Clave == q.Estado);
            if (col == null) continue;
            if (q.Estado == "ENTREGADA" && ((q.Entregada ?? q.Fecha).Date < D || (q.Entregada ?? q.Fecha).Date > H)) continue;
            var q2 = q;
            col.Tarjetas.Add(new TarjetaTablero
            {
                Titulo = $"Requisición N° {q.Numero}",
                Detalle = string.Join(" · ", new[] { q.Obra ?? "", q.Solicitante }.Where(x => x.Length > 0)),
                Icono = "IconCarrito",
                Derecha = q.Lineas.Count == 1 ? "1 ítem" : $"{q.Lineas.Count} ítems",
                Clave = q.Id,
                Columna = col.Clave,
                ObraId = q.ObraId,
                Fecha = q.Requerida ?? q.Fecha,
                Chip = q.Atrasada(hoy) ? "Atrasada" : q.ConFalta > 0 ? "Falta en bodega" : "",
                ChipColor = q.Atrasada(hoy) ? "rojo" : "ambar",
                HacerDetalle = () => Ficha($"Requisición N° {q2.Numero}", q2.Obra ?? "", "IconCarrito", "azul",
                    new()
                    {
                        FichaWidget.Hacer(q2.Fecha.ToString("dd-MM"), "Pedida", "IconCalendario", "azul"),
                        FichaWidget.Hacer(q2.Requerida?.ToString("dd-MM") ?? "—", "Para el", "IconReloj", q2.Atrasada(hoy) ? "rojo" : "verde"),
                        FichaWidget.Hacer(q2.ConFalta.ToString(), "Con falta", "IconAlerta", q2.ConFalta > 0 ? "ambar" : "gris"),
                    },
                    q2.Lineas.Select(l => new ItemDetalle
                    {
                        Titulo = l.Descripcion,
                        Subtitulo = TerrenoComun.Cant(l.Cantidad) + " " + l.Unidad,
                        Icono = "IconListaVinetas",
                        Color = l.Falta > 0 ? "ambar" : "gris",
                    }).ToList(),
                    "Requisiciones", "Abrir Requisiciones", q2.NombreEstado),
            });
        }
        return cols;
    }

    /// <summary>Los estados de pago de las obras: emitidos (por cobrar) y pagados en el período.</summary>
    private List<ColumnaTablero> EstadosPago(SqliteConnection cn)
    {
        var cols = new List<ColumnaTablero>
        {
            Col("EMITIDO", "Emitido, por cobrar", "ambar"),
            Col("PAGADO", "Pagado", "verde"),
        };
        var hoy = DateTime.Today;
        var filas = Db.Query(cn, @"SELECT ep.id, ep.numero, ep.fecha, ep.estado, ep.total, ep.factura, ep.fecha_pago, ep.obra_id,
                                          IFNULL(o.codigo || ' · ' || o.nombre, '') AS obra
                                     FROM obra_estados_pago ep LEFT JOIN obras o ON o.id = ep.obra_id
                                    WHERE IFNULL(ep.borrado,0) = 0 AND ep.estado IN ('EMITIDO','PAGADO') AND ($o = 0 OR ep.obra_id = $o)
                                    ORDER BY ep.fecha, ep.numero", ("$o", ObraId(cn)));
        foreach (var r in filas)
        {
            string estado = Convert.ToString(r["estado"]) ?? "";
            DateTime fecha = DateTime.TryParse(Convert.ToString(r["fecha"], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var f) ? f.Date : hoy;
            DateTime? pago = DateTime.TryParse(Convert.ToString(r["fecha_pago"], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var p) ? p.Date : null;
            // Lo pagado carga el tablero solo si se pagó en el período; lo emitido, siempre.
            if (estado == "PAGADO" && ((pago ?? fecha) < D || (pago ?? fecha) > H)) continue;
            var col = cols.First(c => c.Clave == estado);
            int dias = (int)(hoy - fecha).TotalDays;
            string obra = Convert.ToString(r["obra"]) ?? "", factura = Convert.ToString(r["factura"]) ?? "";
            long numero = Convert.ToInt64(r["numero"]);
            double total = Convert.ToDouble(r["total"] ?? 0, CultureInfo.InvariantCulture);
            col.Tarjetas.Add(new TarjetaTablero
            {
                Titulo = $"EP N° {numero} · {obra}",
                Detalle = factura.Length > 0 ? "Factura " + factura : "Sin factura",
                Icono = "IconReciboDinero",
                Derecha = Plata(total),
                Clave = Convert.ToInt64(r["id"]),
                Columna = estado,
                ObraId = r["obra_id"] is null ? null : Convert.ToInt64(r["obra_id"]),
                Fecha = estado == "PAGADO" ? pago ?? fecha : fecha,
                Chip = estado == "EMITIDO" && dias > 30 ? $"{dias} días sin pago" : "",
                ChipColor = "rojo",
                HacerDetalle = () => Ficha($"Estado de pago N° {numero}", obra, "IconReciboDinero", estado == "PAGADO" ? "verde" : "ambar",
                    new()
                    {
                        FichaWidget.Hacer(Plata(total), "Total", "IconReciboDinero", "azul"),
                        FichaWidget.Hacer(fecha.ToString("dd-MM"), "Emitido", "IconCalendario", "ambar"),
                        FichaWidget.Hacer(pago?.ToString("dd-MM") ?? "—", "Pagado", "IconOk", pago != null ? "verde" : "gris"),
                    },
                    new List<ItemDetalle>(), "Obras", "Abrir la obra"),
            });
        }
        return cols;
    }
}

public sealed partial class TarjetaTablero
{
    /// <summary>No cumplida por causa de la empresa o del mandante (auditoría PPC).</summary>
    public bool NcEmpresa { get; set; }
    public bool NcMandante { get; set; }
}
