/*
 * Runs the weekly Gantt board for the site program: moving an activity to another day, building
 * the Gantt rows with their hour and cost totals, exporting them to PDF, charting weekly
 * compliance and non-compliance causes, and filling the site filter and autocomplete lists.
 * ArmarGantt reads the plan from TerrenoService and filters it by week, site and KPI filter. It
 * then fills GanttFilas, GanttDias, GanttHh, GanttHhExtra and GanttCosto. PdfGantt exports exactly
 * what the last ArmarGantt left in those fields. Every outcome and error reaches the user through
 * Avisar, which sets Aviso and AvisoEsError together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class TablerosViewModel : ViewModelBase
{
    // Ctor alternativo: lo pide Designer
    public TablerosViewModel() : this(null) { }

    /// <summary>Mueve la actividad al día indicado.</summary>
    public void MoverAlDia(TarjetaTablero t, DiaCalendario dia)
    {
        // Returns quietly for cards with no reminder id and for drops on the day the card already
        // has; only dates are compared, so a different time of day alone is not a move.
        if (t.RecordatorioId is not { } rid || t.Fecha?.Date == dia.Fecha.Date) return;
        if (!PuedeEditarPlan) { Avisar("No tienes permiso para cambiar el programa.", true); return; }
        // Non-private cards need confirmation first. The callback re-enters this method, and the
        // question is skipped on re-entry only if _confirmandoMovida is true at that moment.
        if (!_confirmandoMovida && !t.Privada)
        { PreguntarMovida(t, dia.Fecha, () => MoverAlDia(t, dia)); return; }
        // Read once so the same flag drives both the service call and the message; a correction
        // keeps the move from counting as a reprogramming.
        bool esCorreccion = _movidaEsCorreccion;
        // A null result means success; any string is shown as an error and nothing is refreshed.
        string? error = TerrenoService.MoverEnPlan(rid, dia.Fecha, esCorreccion);
        if (error is not null) { Avisar(error, true); return; }
        // Both the calendar and the reminder list, when one is attached, are refreshed so they
        // show the new date.
        ArmarCalendario();
        _recordatorios?.Cargar();
        Avisar(esCorreccion ? $"«{t.Titulo}»: día corregido al {dia.Fecha:dd-MM-yyyy} (no cuenta como reprogramación)."
            : $"«{t.Titulo}» reprogramada para el {dia.Fecha:dd-MM-yyyy}.", false);
    }

    /// <summary>
    /// Rows in display order: one header row per responsible person, followed by that person's
    /// activities.
    /// </summary>
    public ObservableCollection<FilaGantt> GanttFilas { get; } = [];
    public double GanttHhExtra { get; private set; }

    /// <summary>
    /// Formats with es-CL, which uses a decimal comma. With overtime the total is split, e.g. 42.5
    /// total with 4 extra gives "38,5 ordinarias + 4 extraordinarias".
    /// </summary>
    private string HhSemana => GanttHhExtra > 0
        ? (GanttHh - GanttHhExtra).ToString("#,##0.#", CultureInfo.GetCultureInfo("es-CL")) + " ordinarias + " + GanttHhExtra.ToString("#,##0.#", CultureInfo.GetCultureInfo("es-CL")) + " extraordinarias"
        : GanttHh.ToString("#,##0.#", CultureInfo.GetCultureInfo("es-CL"));
    public double GanttCosto { get; private set; }
    /// <summary>
    /// Empty when there are no hours. The cost is appended only when positive, and it stays 0
    /// without the cost permission or without hour values.
    /// </summary>
    public string GanttHhTxt => GanttHh > 0 ? "Horas hombre programadas: " + HhSemana
        + (GanttCosto > 0 ? " · " + Plata(GanttCosto) : "") : "";

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void PdfGantt()
    {
        // Also refuses when there are no rows, because All is true on an empty list; only group
        // headers means no activity to print.
        if (!EsGantt || GanttFilas.All(f => f.EsGrupo))
        { Avisar("No hay actividades en la semana para el PDF.", true); return; }
        try
        {
            // The site name is included only for a real selected site (Id > 0); the KPI counters
            // and the hours text are taken as currently shown.
            var resumen = new GanttPdf.Resumen(TituloCalendario, CalObra is { Id: > 0 } ? CalObra.Nombre : "",
                KTerminadas, KNoCumplidas, KReprogramadas, KCumplimiento, KCumplimientoSub, HhSemana);
            // Generar returns the file path, which is opened with the system viewer. Any exception
            // becomes an error notice instead of propagating.
            string ruta = GanttPdf.Generar(GanttFilas.ToList(), GanttDias, resumen);
            Plataforma.AbrirEnSistema(ruta);
            Avisar("PDF guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta), false);
        }
        catch (Exception ex) { Avisar("No se pudo generar el PDF: " + ex.Message, true); }
    }
    /// <summary>
    /// Day headers, in the same order as each row's Celdas.
    /// </summary>
    public List<string> GanttDias { get; private set; } = new();

    /// <summary>Ordena por responsable · fecha y arma el Gantt de la semana.</summary>
    private void ArmarGantt(List<DateTime> dias)
    {
        GanttFilas.Clear();
        var cl = CultureInfo.GetCultureInfo("es-CL");
        // Builds labels from the abbreviated es-CL day name with periods stripped and the first
        // letter raised, e.g. "lun 3" becomes "Lun 3".
        GanttDias = dias.Select(d => Mayus(d.ToString("ddd d", cl).Replace(".", ""))).ToList();
        // Notified before the empty check so the headers also clear when there are no days.
        OnPropertyChanged(nameof(GanttDias));
        if (dias.Count == 0) return;
        // Takes the first and last entries as the week window, so dias must be in ascending order.
        DateTime ini = dias.First().Date, fin = dias.Last().Date, hoy = DateTime.Today;
        // A este tablero solo entra lo que aparece en el programa semanal.
        long obraF = CalObra?.Id ?? 0;
        // listas (bloques) → color
        var listasColor = RecordatoriosService.Listas().ToDictionary(l => l.Id,
            l => ColorWidget.Buscar(l.Color) ?? ColorWidget.Todos[1]);
        // Keeps public top-level items with a date that overlap the week. Each must start on or
        // before fin and end (Hasta, or its start when Hasta is missing) on or after ini. For
        // example, an activity running from the 28th to the 30th passes for a week starting on the
        // 29th. A site id of 0 means all sites, and an unknown KPI filter keeps everything.
        // Ordering on a bool puts false first, so unassigned items go last.
        var tareas = TerrenoService.PlanCompleto()
            .Where(r => !r.Privada && r.PadreId is null && r.Fecha is { } d && d.Date <= fin
                     && r.Hasta.GetValueOrDefault(d).Date >= ini
                     && (obraF == 0 || r.ObraId == obraF))
            .Where(r => FiltroKpi switch
            {
                "terminadas"   => r.Terminado,
                "nocumplidas"  => r.NoCumplida(hoy),
                "reprogramadas" => r.Reprogramada,
                _              => true
            })
            // sin responsable al final
            .OrderBy(r => r.Responsable.Length == 0)
            .ThenBy(r => r.Responsable)
            .ThenBy(r => r.Fecha)
            .ToList();
        // Row number runs across all groups and is not reset per responsible person.
        int n = 0;
        var paramHh = RecordatoriosService.ParametrosDeHh();
        // The total already includes overtime, which is why HhSemana subtracts the extra hours to
        // get the ordinary ones.
        GanttHh = tareas.Sum(t => t.Hh(paramHh).Total);
        GanttHhExtra = tareas.Sum(t => t.Hh(paramHh).Extraordinarias);
        // costo de la semana: las horas valorizadas con el mismo mapa de la consulta (sin valores, el campo sale vacío)
        var valoresHh = Session.HasPerm("terr_costos") ? TerrenoService.ValoresHh() : new Dictionary<long, double>();
        GanttCosto = valoresHh.Count == 0 ? 0 : tareas.Sum(t => TerrenoService.CostoProgramado(t, paramHh, valoresHh));
        OnPropertyChanged(nameof(GanttHhTxt));
        // GroupBy keeps first-appearance order, so groups follow the sort and "Sin responsable"
        // comes last.
        foreach (var g in tareas.GroupBy(r => r.Responsable.Length > 0 ? r.Responsable : "Sin responsable"))
        {
            GanttFilas.Add(new FilaGantt { EsGrupo = true, Grupo = g.Key.ToUpperInvariant() });
            foreach (var t in g)
            {
                n++;
                // Colour precedence: finished beats overdue, and overdue beats type or list
                // colour. A list without a solid brush falls back to the default blue.
                bool no = t.NoCumplida(hoy);
                string color;
                // verde cumplida; rojo vencida sin terminar; el programa y las tareas personales con color propio;
                // el resto el color de su lista
                if (t.Terminado) color = "#2E9E44";
                else if (no) color = "#D13438";
                else color = t.Tipo switch
                {
                    "PROGRAMA" => "#1C9AA0",
                    "TAREA_PERSONAL" => "#D48A00",
                    _ => (t.ListaId is { } lid && listasColor.TryGetValue(lid, out var lw) ? lw.Muestra as Avalonia.Media.ISolidColorBrush : null)?.Color.ToString() ?? "#0A6ED1"
                };
                // Fecha is non-null here because the filter required it. A single-day activity
                // uses its start as its end.
                DateTime desde = t.Fecha!.Value.Date, hasta = (t.Hasta ?? desde).Date;
                // The causes text joins only flagged causes, and the inconvenience number appears
                // only with a flag set. In the cells, Inicio and Fin are also true on the week's
                // edges, so a bar crossing the week border is capped at the visible edge.
                GanttFilas.Add(new FilaGantt
                {
                    N = n, Fase = t.Fase, Zona = t.ZonaRecinto, Descripcion = t.Titulo, Responsable = t.Responsable,
                    ManoObra = t.ManoObra, Pct = t.Avance, Cumplio = t.Terminado ? "Sí" : (no ? "NC" : "—"),
                    CumplioFg = t.Terminado ? Paleta.Verde : (no ? Paleta.Rojo : Paleta.Gris),
                    Causa = string.Join(" · ", new[]
                    {
                        t.NcEmpresa ? t.CausaEmpresa : "",
                        t.NcMandante ? t.CausaMandante + " (mandante)" : "",
                        t.InconvenienteId is { } im && (t.NcEmpresa || t.NcMandante) ? "inconveniente N° " + im : ""
                    }.Where(x => x.Length > 0)),
                    Reprogramada = t.Reprogramada,
                    Tarjeta = new TarjetaTablero { RecordatorioId = t.Id, Titulo = t.Titulo },
                    Hh = t.Hh(paramHh).Total, HhExtra = t.Hh(paramHh).Extraordinarias,
                    Celdas = dias.Select(d => new CeldaGantt
                    {
                        Activa = d.Date >= desde && d.Date <= hasta,
                        Inicio = d.Date == desde || d.Date == ini,
                        Fin = d.Date == hasta || d.Date == fin,
                        Color = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(color))
                    }).ToList()
                });
            }
        }
    }
        // ===== Resumen: cumplimiento semanal y causas del período =====
    private void ArmarHistorial()
    {
        // A site id of 0 means all sites, as in the Gantt.
        long obraF = CalObra?.Id ?? 0; DateTime hoy = DateTime.Today;
        // el programa semanal
        var enPlan = TerrenoService.PlanCompleto().Where(r => !r.Privada).ToList();
        // esta semana y sus 7 anteriores
        DateTime lunesSem = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
        // Parallel lists with one entry per week, oldest first.
        var labels = new List<string>(); var vals = new List<double>(); var colores = new List<string>();
        // lunesSem is this week's Monday: (DayOfWeek + 6) % 7 counts the days since Monday, so
        // Sunday (0) gives 6 and Wednesday (3) gives 2. Here i = 7 is seven weeks back and i = 0
        // is the current week.
        for (int i = 7; i >= 0; i--)
        {
            DateTime lu = lunesSem.AddDays(-7 * i), doS = lu.AddDays(6);
            // Uses the same overlap rule as the Gantt, applied to a Monday–Sunday week.
            var tarjetas = enPlan.Where(t => t.Fecha is { } f && f.Date <= doS.Date && t.Hasta.GetValueOrDefault(f).Date >= lu.Date
                && (obraF == 0 || t.ObraId == obraF)).ToList();
            // Rounded percentage of finished items, e.g. 7 of 9 gives 77.8, shown as 78. An empty
            // week gives 0.
            double pct = tarjetas.Count > 0 ? Math.Round(tarjetas.Count(r => r.Terminado) * 100.0 / tarjetas.Count) : 0;
            labels.Add(lu.ToString("dd-MM")); vals.Add(pct);
            // Grey marks a week with no activities so its 0 is not read as a miss; green means at
            // or above Meta.
            colores.Add(tarjetas.Count == 0 ? "#9A9AA2" : pct >= Meta ? "#2E9E44" : "#D13438");
        }
        GraficoSemanas = new Grafico { Tipo = TipoGrafico.Barras, EsMoneda = false, Sufijo = " %", SinLeyenda = true,
            Titulo = "Cumplimiento semanal", Subtitulo = $"% de actividades cumplidas · meta {Meta} %",
            Etiquetas = labels, LineaReferencia = Meta, RotuloReferencia = $"Meta {Meta} %",
            Series = new() { new SerieGrafico { Nombre = "Cumplimiento", Valores = vals, Colores = colores } } };
        // causas de no cumplimiento (empresa y mandante) en el período que se ve
        var frecuentes = RecordatoriosService.CausasEmpresa.Concat(RecordatoriosService.CausasMandante).ToList();
        // Counts causes from _delPeriodo, the period on screen. Empty strings are dropped, causes
        // are grouped by exact text, and the most frequent comes first.
        var causas = _delPeriodo.SelectMany(r => new[] { r.NcEmpresa ? r.CausaEmpresa : "", r.NcMandante ? r.CausaMandante : "" })
            .Where(c => c.Length > 0).GroupBy(c => c).OrderByDescending(g => g.Count()).ToList();
        // No chart is produced when there are no causes.
        GraficoCausas = causas.Count == 0 ? null : new Grafico { Tipo = TipoGrafico.BarrasHorizontales, EsMoneda = false, SinLeyenda = true,
            Titulo = "Causas de no cumplimiento", Subtitulo = "En el período que se ve",
            Etiquetas = causas.Select(g => g.Key).ToList(), Series = new() { new SerieGrafico { Nombre = "Veces", Color = "#D13438", Valores = causas.Select(g => (double)g.Count()).ToList() } } };
    }

    private void SugerenciasPlan()
    {
        var lista = RecordatoriosService.Todos();
        // Registered workers (Id > 0) are merged with responsables already used in reminders.
        // Case-insensitive Distinct keeps the first spelling met, and the result is sorted for the
        // combo.
        EvResponsables = TerrenoComun.ComboTrabajadores(true).Where(x => x.Id > 0).Select(x => x.Nombre)
            .Concat(lista.Select(r => r.Responsable)).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
        // Phases come only from existing reminders, deduplicated without regard to case.
        EvFases = lista.Select(r => r.Fase).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
        OnPropertyChanged(nameof(EvResponsables)); OnPropertyChanged(nameof(EvFases));
    }

    public List<string> EvResponsables { get; private set; } = new();
    public List<string> EvFases { get; private set; } = new();

    /// <summary>Pasa la primera letra a mayúscula sin tocar el resto.</summary>
    private static string Mayus(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];

    /// <summary>
    /// Rounds to whole units before formatting with Clp and no decimals.
    /// </summary>
    private static string Plata(double m) => "$" + Math.Round(m).ToString("N0", Clp);

    /// <summary>
    /// Shows at most one decimal.
    /// </summary>
    private static string N0(double n) => n.ToString("#,##0.#", Clp);

    /// <summary>Pestaña de terreno visible para este rol.</summary>
    private static bool Terreno() => Session.TerrenoActivo() && Session.HasPerm("terr_ver");

    // ===== Biblioteca de tableros =====
    public List<OpcionTablero> Tableros { get; }
    /// <summary>Los tableros de Operaciones.</summary>
    public List<OpcionTablero> TablerosOperaciones => Tableros.Where(t => t.Def.Grupo == "Operaciones").ToList();
    /// <summary>Los tableros de Taller.</summary>
    public List<OpcionTablero> TablerosTaller => Tableros.Where(t => t.Def.Grupo == "Taller").ToList();
    /// <summary>
    /// The filter is recomputed on every read.
    /// </summary>
    public bool HayOperaciones => TablerosOperaciones.Count > 0;
    public bool HayTaller => TablerosTaller.Count > 0;

    public ObservableCollection<ColumnaTablero> Columnas { get; } = new();

    /// <summary>
    /// Each of these falls back to empty or false while no board is chosen.
    /// </summary>
    public string Descripcion => Elegido?.Descripcion ?? "";
    public bool Movible => Elegido?.Movible ?? false;
    public bool VerObra => Elegido?.FiltroObra ?? false;
    public bool VerFechas => Elegido?.ConFechas ?? false;
    public List<OpcionFiltro> Obras { get; private set; } = new();

    public string Resumen { get; private set; } = "—";

    public void Elegir(DefTablero d) => Elegido = d;

    /// <summary>
    /// Restores the previous choice if it still exists, otherwise selects the first option.
    /// </summary>
    private void ArmarObras(string elegida)
    {
        var obras = new List<OpcionFiltro>();
        // The empty "all sites" option is offered only when the chosen board does not require a
        // site.
        if (Elegido?.ObraObligatoria != true) obras.Add(new OpcionFiltro("", "Todas las obras"));
        // A site with no code is encoded as "#id" so ObraId can recover it.
        foreach (var o in TerrenoService.Obras(true))
            obras.Add(new OpcionFiltro(o.Codigo.Length > 0 ? o.Codigo : "#" + o.Id, o.Nombre));
        Obras = obras; OnPropertyChanged(nameof(Obras));
        Obra = obras.FirstOrDefault(o => o.Valor == elegida) ?? obras.FirstOrDefault();
    }

    private long ObraId(SqliteConnection cn)
    {
        // An empty value means all sites, returned as 0.
        string v = Obra?.Valor ?? "";
        if (v.Length == 0) return 0;
        // Decodes the "#id" form directly; any other value is looked up as a site code.
        if (v.StartsWith('#') && long.TryParse(v[1..], out long id)) return id;
        return Db.Scalar<long>(cn, "SELECT id FROM obras WHERE codigo = $c LIMIT 1", ("$c", v));
    }

    /// <summary>
    /// Defaults to a window from 60 days ago to today, with times stripped.
    /// </summary>
    private DateTime D => (Desde ?? DateTime.Today.AddDays(-60)).Date;
    private DateTime H => (Hasta ?? DateTime.Today).Date;

    public void Avisar(string texto, bool error) { Aviso = texto; AvisoEsError = error; }
}
