/*
 * Builds the data for four home-screen widgets: open site incidents, today's attendance, workshop
 * hours and project cost against contract. Each class derives from WidgetInicio and works in two
 * steps. Cargar queries the SQLite connection for the chosen filter, fills the summary properties
 * and cards, and keeps the loaded rows in a private field. Detalle later builds the expanded view,
 * with cards, items and a table, from that kept data alone. Detalle therefore reflects whatever
 * the most recent Cargar loaded, and before any load it sees empty lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// Inconvenientes abiertos, agrupados por obra. Con el filtro trae los de una obra.
public sealed class WInconvenientes : WidgetInicio
{
    public string Abiertos { get; private set; } = "0";
    public List<FilaWidget> Filas { get; private set; } = new();
    public bool Vacio => Filas.Count == 0;
    /// <summary>
    /// Loaded incidents, oldest first. Detalle reuses this list, so it shows the same set as the
    /// compact view, not just the rows that fit.
    /// </summary>
    private List<TerrenoService.Inconveniente> _todos = new();

    protected override List<OpcionFiltro> ArmarOpciones() => OpcionesObras();
    public override string Destino => "Inconvenientes";

    protected override void Cargar(SqliteConnection cn)
    {
        // Todos los abiertos, del más antiguo al más nuevo.
        _todos = TerrenoService.Inconvenientes(cn, ObraElegida(cn), "ABIERTO")
            .OrderBy(i => i.Fecha).ToList();
        Abiertos = _todos.Count.ToString();
        Fichas = new()
        {
            FichaWidget.Hacer(Abiertos, _todos.Count == 1 ? "Abierto" : "Abiertos", icono: "IconAlerta", color: "rojo"),
        };
        // The compact list shows only the oldest incidents: four rows when the widget is two or
        // more units wide, otherwise two.
        Filas = _todos.Take(Ancho >= 2 ? 4 : 2).Select(i =>
            new FilaWidget
            {
                Color = "rojo", Icono = "IconAlerta",
                Titulo = $"{i.Obra} · {i.Lugar}",
                Subtitulo = i.Descripcion,
                Etiqueta = (DateTime.Today - i.Fecha.Date).TotalDays switch
                {
                    >= 7 => "Hace " + (int)(DateTime.Today - i.Fecha.Date).TotalDays + " d",
                    >= 1 => "Hace " + (int)(DateTime.Today - i.Fecha.Date).TotalDays + " d",
                    _ => "Nuevo"
                }
            }).ToList();
    }

    public override DetalleWidget Detalle()
    {
        // Counts distinct site ids rather than names, so two sites with the same name still count
        // separately.
        var obras = _todos.Select(i => i.ObraId).Distinct().Count();
        return new DetalleWidget
        {
            Titulo = "Inconvenientes abiertos · " + Filtro?.Nombre,
            Subtitulo = "Del más antiguo al más nuevo",
            Color = "rojo", Icono = "IconAlerta",
            Fichas = new()
            {
                FichaWidget.Hacer(_todos.Count.ToString(), "Abiertos", icono: "IconAlerta", color: "rojo"),
                FichaWidget.Hacer(_todos.Count == 0 ? "0"
                    : _todos.Max(i => (int)(DateTime.Today - i.Fecha.Date).TotalDays) + " d",
                    "El más antiguo", icono: "IconReloj", color: "ambar"),
                FichaWidget.Hacer(obras.ToString(), "Obras afectadas", icono: "IconEdificio", color: "azul"),
            },
            Items = _todos.Select(i => new ItemDetalle
            {
                Titulo = i.Obra + " · " + i.Lugar,
                Subtitulo = i.Descripcion,
                Etiqueta = "Hace " + (int)(DateTime.Today - i.Fecha.Date).TotalDays + " días",
                Derecha = i.Fecha.ToString("dd-MM"), DerechaSub = i.Trabajador,
                Icono = "IconAlerta",
            }).ToList(),
            Columnas = new[] { "Fecha", "Obra", "Lugar", "Qué pasó", "Informó", "Días" },
            Numericas = new[] { 5 },
            Filas = _todos.Select(i => new[]
            {
                i.Fecha.ToString("dd-MM-yyyy"), i.Obra, i.Lugar, i.Descripcion, i.Trabajador,
                ((int)(DateTime.Today - i.Fecha.Date).TotalDays).ToString()
            }).ToList(),
            Destino = Destino, DestinoTexto = "Abrir Inconvenientes",
            Vacio = "No hay inconvenientes abiertos.",
        };
    }
}

/// Quiénes marcaron entrada hoy y quiénes no.
public sealed class WPersonalHoy : WidgetInicio
{
    public string Presentes { get; private set; } = "0";
    public string Total { get; private set; } = "0";
    public string Faltan { get; private set; } = "";
    public double Pct { get; private set; }
    public string PresentesTxt => Presentes + " de " + Total;
    /// <summary>
    /// One row per person: name, "Llegó" or "Sin marcar", entry time, site, and inside or outside
    /// the geofence. Detalle reads these by index and compares against these exact strings, so
    /// changing the text or the order breaks the counts and colours there.
    /// </summary>
    private List<string[]> _filas = new();

    protected override List<OpcionFiltro> ArmarOpciones() => OpcionesObras();
    public override string Destino => "Asistencia";

    protected override void Cargar(SqliteConnection cn)
    {
        long obra = ObraElegida(cn);
        var hoy = DateTime.Today;
        // Primera entrada de cada uno hoy.
        var marc = TerrenoService.Marcaciones(cn, hoy, hoy, obra, 0, 5000)
            .Where(m => m.Tipo == "ENTRADA").GroupBy(m => m.TrabajadorId)
            .ToDictionary(g => g.Key, g => g.OrderBy(m => m.Momento).First());
        var activos = TerrenoService.Trabajadores(cn, true);
        // El filtro "por obra" muestra a quienes marcaron ahí hoy.
        var basePers = obra == 0
            ? activos.Select(t => (t.Id, t.Nombre)).ToList()
            : marc.Values.Select(m => (m.TrabajadorId, m.Trabajador)).ToList();
        Presentes = marc.Count.ToString();
        Total = basePers.Count.ToString();
        // Present workers as a percentage of the base, capped at 100 and set to 0 when the base is
        // empty so there is no division by zero. For example, 12 present out of 16 gives 75.
        Pct = basePers.Count > 0 ? Math.Min(100, marc.Count * 100.0 / basePers.Count) : 0;
        Fichas = new() { FichaWidget.Hacer(marc.Count + "/" + basePers.Count,
            "Marcaron entrada hoy", icono: "IconPersonasLista", color: "verde") };

        var faltan = basePers.Where(t => !marc.ContainsKey(t.Item1)).Select(t => t.Item2).ToList();
        // Names at most four missing people and summarises the rest. Seven missing gives four
        // names followed by " y 3 más".
        Faltan = faltan.Count == 0 ? "Todos marcaron entrada." : "Sin marcar: " + string.Join(", ", faltan.Take(4))
            + (faltan.Count > 4 ? $" y {faltan.Count - 4} más" : "");

        _filas = basePers.Select(t =>
        {
            if (!marc.TryGetValue(t.Item1, out var m))
                return new[] { t.Item2, "Sin marcar", "", "", "" };
            return new[] { t.Item2, "Llegó", m.Momento.ToString("HH:mm"), m.Obra,
                           m.Dentro ? "Dentro de la obra" : "Fuera de la geocerca" };
        }).OrderBy(f => f[1] == "Llegó").ThenBy(f => f[0]).ToList();
    }

    public override DetalleWidget Detalle()
    {
        // Counts arrivals from the stored rows, so it stays consistent with the table and items
        // built below.
        var llegaron = _filas.Count(f => f[1] == "Llegó");
        return new DetalleWidget
        {
            Titulo = "El personal hoy · " + Filtro?.Nombre,
            Subtitulo = DateTime.Today.ToString("dddd d 'de' MMMM", Clp),
            Color = "verde", Icono = "IconPersonasLista",
            Fichas = new()
            {
                FichaWidget.Hacer(llegaron.ToString(), "Llegaron", icono: "IconOk", color: "verde"),
                FichaWidget.Hacer((_filas.Count - llegaron).ToString(), "Sin marcar", icono: "IconReloj", color: "gris"),
                FichaWidget.Hacer(_filas.Count(f => f[4] == "Fuera de la geocerca").ToString(),
                    "Fuera de la obra", icono: "IconUbicacion", color: "ambar"),
            },
            Items = _filas.Select(f => new ItemDetalle
            {
                Titulo = f[0],
                Subtitulo = f[1] == "Llegó" ? f[3] + " · " + f[4] : "Todavía no marca entrada hoy",
                Etiqueta = f[1] != "Llegó" ? "Sin marcar"
                    : f[4] == "Fuera de la geocerca" ? "Fuera de la obra" : "En la obra",
                Color = f[1] != "Llegó" ? "gris" : f[4] == "Fuera de la geocerca" ? "ambar" : "verde",
                Derecha = f[2], DerechaSub = f[2].Length > 0 ? "entrada" : "",
                Icono = "IconPersonaCirculo",
            }).ToList(),
            Columnas = new[] { "Trabajador", "Hoy", "Hora", "Obra", "Dónde marcó" },
            Filas = _filas, Destino = Destino, DestinoTexto = "Abrir Asistencia",
            Vacio = "No hay personal activo.",
        };
    }
}

/// Horas de taller del período: las declaraciones por trabajador.
public sealed class WHorasTaller : WidgetInicio
{
    public string Horas { get; private set; } = "0";
    public string Personas { get; private set; } = "";
    /// <summary>
    /// Rows of name, formatted hours and order count, already turned into text for the table.
    /// </summary>
    private List<string[]> _filas = new();

    protected override List<OpcionFiltro> ArmarOpciones() => OpcionesPeriodo();
    public override string Destino => "Tablero de producción";

    protected override void Cargar(SqliteConnection cn)
    {
        var (d1, h1) = Periodo();
        // Dates are passed as yyyy-MM-dd so they compare with SQLite's date() output. BETWEEN
        // includes both ends of the period. Rows are grouped per worker id, and the LEFT JOIN
        // keeps hours whose worker no longer matches, labelled '(sin nombre)'.
        var rs = Db.Query(cn,
            @"SELECT IFNULL(t.nombre,'(sin nombre)') AS nombre, SUM(x.horas) AS horas, COUNT(DISTINCT x.orden_id) AS ordenes
                                     FROM terr_maestranza_horas x LEFT JOIN terr_trabajadores t ON t.id = x.trabajador_id
                                    WHERE date(x.inicio) BETWEEN $d AND $h GROUP BY x.trabajador_id ORDER BY horas DESC",
            ("$d", d1.ToString("yyyy-MM-dd")), ("$h", h1.ToString("yyyy-MM-dd")));
        // The total is summed from the per-worker sums. For example, 12.5 h and 7.5 h give 20.
        var total = rs.Sum(r => Convert.ToDouble(r["horas"] ?? 0));
        Horas = N0(total) + " h";
        // Builds the subtitle with singular or plural: one row gives "1 persona", three give "3
        // personas", followed by the date range.
        Personas = rs.Count == 0 ? "Sin horas anotadas" : $"{rs.Count} persona{(rs.Count == 1 ? "" : "s")} · {d1:dd-MM} al {h1:dd-MM}";
        Fichas = new() { FichaWidget.Hacer(Horas, "Horas hombre", icono: "IconReloj", color: "violeta") };
        _filas = rs.Select(r => new[] { Convert.ToString(r["nombre"]) ?? "", N0(Convert.ToDouble(r["horas"] ?? 0)), Convert.ToString(r["ordenes"]) ?? "0" }).ToList();
    }

    public override DetalleWidget Detalle()
    {
        // Reads the hours back from the formatted text in column 1 using the same culture. If the
        // text cannot be parsed, it counts as 0.
        double H(string[] f) => double.TryParse(f[1], System.Globalization.NumberStyles.Any, Clp, out var v) ? v : 0;
        // The largest value is at least 1, so the bar percentages below never divide by zero. With
        // a maximum of 40 h, a row of 10 h draws a bar at 25 %.
        var max = _filas.Count == 0 ? 1 : Math.Max(1, _filas.Max(H));
        return new DetalleWidget
        {
            Titulo = "Horas de taller · " + Filtro?.Nombre, Subtitulo = Personas,
            Color = "violeta", Icono = "IconReloj",
            Fichas = new()
            {
                FichaWidget.Hacer(Horas, "Horas hombre", icono: "IconReloj", color: "violeta"),
                FichaWidget.Hacer(_filas.Count.ToString(), "Personas", icono: "IconPersonasLista", color: "azul"),
                FichaWidget.Hacer(_filas.Count == 0 ? "—" : N0(Math.Round(_filas.Sum(H) / _filas.Count, 1)) + " h",
                    "Promedio por persona", icono: "IconBarras", color: "turquesa"),
            },
            Items = _filas.Select(f => new ItemDetalle
            {
                Titulo = f[0], Subtitulo = f[2] + " orden" + (f[2] == "1" ? "" : "es") + " de fabricación",
                Pct = H(f) * 100.0 / max, Derecha = f[1] + " h",
                Icono = "IconPersonaCirculo", Color = "violeta",
            }).ToList(),
            Columnas = new[] { "Trabajador", "Horas", "Órdenes" },
            Numericas = new[] { 1, 2 }, Filas = _filas,
            Destino = Destino, DestinoTexto = "Abrir el tablero de producción",
            Vacio = "No hay horas anotadas en el período.",
        };
    }
}

/// Costo de las obras: lo gastado contra el contrato.
public sealed class WCostoObras : WidgetInicio
{
    public List<FilaBarra> Filas { get; private set; } = new();
    public bool Vacio => Filas.Count == 0;
    private List<TerrenoService.CentroCosto> _cc = new();

    protected override List<OpcionFiltro> ArmarOpciones() => OpcionesPeriodo().Prepend(new OpcionFiltro("todo", "Desde el inicio")).ToList();
    public override string Destino => "Centros de costo";

    /// <summary>
    /// Spending is the sum of the five cost buckets. The views show Otros and Movilizacion merged
    /// into a single "Otros" figure.
    /// </summary>
    private static double Gastado(TerrenoService.CentroCosto c)
        => c.Materiales + c.ManoObra + c.Otros + c.Maestranza + c.Movilizacion;

    protected override void Cargar(SqliteConnection cn)
    {
        DateTime d, h;
        if (ValorFiltro != "todo")
        {
            (d, h) = Periodo();
        }
        else
        {
            d = new DateTime(2000, 1, 1);
            h = DateTime.Today;
        }
        // Leaves out the cost centres flagged Principal, so only the works themselves are listed.
        _cc = TerrenoService.CentrosDeCosto(cn, d, h, todas: false).Where(c => !c.Principal).ToList();
        // Sorts by the share of the contract spent. Works with no contract sort with 0. Shows five
        // rows on a wide widget, otherwise three.
        Filas = _cc.OrderByDescending(c => c.Contrato > 0 ? Gastado(c) / c.Contrato : 0)
            .Take(Ancho >= 2 ? 5 : 3)
            .Select(c =>
            {
                var pct = c.Contrato > 0 ? Gastado(c) * 100 / c.Contrato : 0;
                return new FilaBarra
                {
                    Nombre = c.Nombre,
                    Pct = Math.Min(100, pct),
                    PctTxt = c.Contrato > 0 ? N0(Math.Round(pct, 1)) + " %" : "—",
                    Detalle = $"{Plata(Gastado(c))} de {Plata(c.Contrato)} · avance {N0(c.AvancePct)} %",
                    Alerta = pct > c.AvancePct + 10,
                };
            }).ToList();
    }

    public override DetalleWidget Detalle()
    {
        // Uses the same percentage rule as Cargar, so the detail's flags, colours and overspend
        // count match the compact view.
        double Pct(TerrenoService.CentroCosto c) => c.Contrato > 0 ? Gastado(c) * 100 / c.Contrato : 0;
        return new DetalleWidget
        {
            Titulo = "Costo de las obras · " + Filtro?.Nombre,
            Subtitulo = "Lo gastado contra el contrato; en rojo, lo que gasta más rápido de lo que avanza",
            Color = "ambar", Icono = "IconCalculadoraDinero",
            Fichas = new()
            {
                FichaWidget.Hacer(Plata(_cc.Sum(c => c.Contrato)), "Contratos", icono: "IconReciboDinero", color: "azul"),
                FichaWidget.Hacer(Plata(_cc.Sum(Gastado)), "Gastado", icono: "IconDinero", color: "ambar"),
                FichaWidget.Hacer(_cc.Count(c => Pct(c) > c.AvancePct + 10).ToString(), "Gastan de más", icono: "IconAlerta", color: "rojo"),
            },
            Items = _cc.OrderByDescending(Pct).Select(c => new ItemDetalle
            {
                Titulo = c.Nombre,
                Pct = Math.Min(100, Pct(c)),
                Icono = "IconEdificio",
                Subtitulo = $"Materiales {Plata(c.Materiales)} · Mano de obra {Plata(c.ManoObra)} · Maestranza {Plata(c.Maestranza)} · Otros {Plata(c.Otros + c.Movilizacion)}",
                Etiqueta = Pct(c) > c.AvancePct + 10 ? $"Gasta {N0(Math.Round(Pct(c), 1))} % y avanza {N0(c.AvancePct)} %" : "En línea · avance " + N0(c.AvancePct) + " %",
                Color = Pct(c) > c.AvancePct + 10 ? "rojo" : "verde",
                Derecha = Plata(Gastado(c)), DerechaSub = "de " + Plata(c.Contrato),
            }).ToList(),
            Columnas = new[] { "Obra", "Contrato", "Materiales", "Mano de obra", "Maestranza", "Otros", "Gastado", "% del contrato", "Avance" },
            Numericas = new[] { 1, 2, 3, 4, 5, 6, 7, 8 },
            Filas = _cc.Select(c => new[] { c.Nombre, Plata(c.Contrato), Plata(c.Materiales), Plata(c.ManoObra), Plata(c.Maestranza),
                Plata(c.Otros + c.Movilizacion), Plata(Gastado(c)),
                c.Contrato > 0 ? N0(Math.Round(Pct(c), 1)) + " %" : "—", N0(c.AvancePct) + " %" }).ToList(),
            Destino = Destino, DestinoTexto = "Abrir Centros de costo",
            Vacio = "No hay costos en el período.",
        };
    }
}
