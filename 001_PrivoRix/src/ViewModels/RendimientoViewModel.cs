/*
 * Builds the list of performance cards for a date range. Each card carries a title, a one-line
 * reading, an optional chart and a screen to navigate to. Any date change, period command or
 * refresh runs Cargar, which opens the database, clears the cards and rebuilds them in a fixed
 * order: three cost cards or a permission notice, then man-hours per person, schedule compliance
 * per crew and weekly production. The _cargando flag silences the date-change hooks while both
 * dates are set together, so each period change loads only once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>Control de producción: los números del terreno del período, en presente,
/// con lo que cada uno significa en el lenguaje del taller.</summary>
public partial class RendimientoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>Se refresca sola: basta con releer los números del período.</summary>
    public bool PuedeRefrescarSolo => true;
    /// <summary>
    /// A refresh runs the same full rebuild as a date change.
    /// </summary>
    public void Refrescar() => Cargar();

    /// <summary>
    /// The callback can be null because the constructor's parameter defaults to null, which is why
    /// Abrir invokes it with ?.
    /// </summary>
    private readonly Action<string> _irA;
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    /// <summary>
    /// Cargar returns at once while this is true, so setting Desde and then Hasta does not load
    /// twice or load with half-set dates.
    /// </summary>
    private bool _cargando;

    /// <summary>Quien trae el permiso «Ver costos» ve utilidad y costo por obra. Los demás ven
    /// solo los números del terreno — el resultado por obra le pertenece al dueño.</summary>
    public bool VerCostos => Session.HasPerm("terr_costos");

    /// <summary>
    /// Holds a fixed list of ten table names, created once for each instance.
    /// </summary>
    public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; } = new[]
    {
        "terr_marcaciones", "terr_programa", "terr_avances", "terr_maestranza",
        "terr_maestranza_horas", "terr_maestranza_produccion", "terr_retiros",
        "terr_veh_km", "obra_gastos", "ventas",
    };
    public ObservableCollection<TarjetaRendimiento> Tarjetas { get; } = new();
    [ObservableProperty] private string _periodoTxt = "";

    /// <summary>
    /// Both dates are assigned with the guard up, so neither hook loads, and the single Cargar at
    /// the end builds the cards for 1 January of this year through today.
    /// </summary>
    public RendimientoViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        _cargando = true;
        Desde = new DateTime(DateTime.Today.Year, 1, 1);
        Hasta = DateTime.Today;
        _cargando = false;
        Cargar();
    }

    /// <summary>
    /// A date picked in the view triggers a full reload on its own, because only the code paths
    /// that set both dates raise _cargando.
    /// </summary>
    partial void OnDesdeChanged(DateTime? value) => Cargar();
    partial void OnHastaChanged(DateTime? value) => Cargar();

    /// <summary>
    /// Sets the start to d and the end to today, then loads once at the end.
    /// </summary>
    private void Periodo(DateTime d)
    {
        _cargando = true;
        Desde = d;
        Hasta = DateTime.Today;
        _cargando = false;
        Cargar();
    }
    [RelayCommand] private void PeriodoMes() => Periodo(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
    /// <summary>
    /// Counts back three months from today instead of using a calendar quarter, so 15 May gives 15
    /// Feb to 15 May.
    /// </summary>
    [RelayCommand] private void PeriodoTrimestre() => Periodo(DateTime.Today.AddMonths(-3));
    [RelayCommand] private void PeriodoAnio() => Periodo(new DateTime(DateTime.Today.Year, 1, 1));

    public void Abrir(TarjetaRendimiento t)
    {
        // A card with an empty Destino does not navigate anywhere.
        if (t.Destino.Length > 0) _irA?.Invoke(t.Destino);
    }

    /// <summary>
    /// Keeps the text before the first '·', removes every "Edificio " and trims, so "Edificio Norte
    /// · Etapa 2" becomes "Norte".
    /// </summary>
    static string Corto(string obra) => obra.Split('·')[0].Replace("Edificio ", "").Trim();
    /// <summary>
    /// Puts the minus sign before the dollar sign and formats the absolute value, so -1500 becomes
    /// "-$" followed by N0 of 1500.
    /// </summary>
    static string Pesos(double v) => (v < 0 ? "-$" : "$") + InvComun.N0(Math.Abs(v));

    [RelayCommand]
    private void Cargar()
    {
        if (_cargando) return;
        // A cleared date falls back to the same defaults the constructor sets.
        var desde = Desde ?? new DateTime(DateTime.Today.Year, 1, 1);
        var hasta = Hasta ?? DateTime.Today;
        PeriodoTxt = $"Del {desde:dd-MM-yyyy} al {hasta:dd-MM-yyyy}";
        // The cards are cleared before the try, so a failure keeps the cards already built and
        // adds the error card after them.
        Tarjetas.Clear();
        try
        {
            using var c = Db.Open();

            // ¿Qué obra deja utilidad y cuál pérdida? Sin la bodega de planta: se mide la obra que administra.
            if (VerCostos)
            {
                // Leaves out the principal centre and any centre with neither income nor cost,
                // then sorts by utility from highest to lowest, so the first entry is the best
                // result.
                var obras = TerrenoService.CentrosDeCosto(c, desde, hasta, true)
                    .Where(x => !x.Principal && (x.Ingresos > 0 || x.Costos > 0))
                    .OrderByDescending(x => x.Utilidad).ToList();
                // Only centres with income are counted, so a centre that has costs but no income
                // still gets a bar but falls in neither count.
                int conUtilidad = obras.Count(x => x.Ingresos > 0 && x.Utilidad >= 0);
                int conPerdida = obras.Count(x => x.Ingresos > 0 && x.Utilidad < 0);
                var mejor = obras.FirstOrDefault();
                // The list is sorted descending, so the last negative entry is the largest loss.
                var peor = obras.LastOrDefault(x => x.Utilidad < 0);
                Tarjetas.Add(new TarjetaRendimiento
                {
                    Titulo = "¿Qué obra deja utilidad y cuál pérdida?",
                    Destino = "Centros de costo",
                    Lectura = obras.Count == 0 ? "" : conUtilidad + " obra" + (conUtilidad == 1 ? "" : "s") + " con utilidad y " + conPerdida
                        + " con pérdida." + (mejor is { Utilidad: > 0 } ? " La que más deja: " + Corto(mejor.Nombre) + " (" + Pesos(mejor.Utilidad) + ")." : "")
                        + (peor is not null ? " La que más pierde: " + Corto(peor.Nombre) + " (" + Pesos(peor.Utilidad) + ")." : ""),
                    Grafico = new Grafico
                    {
                        Tipo = TipoGrafico.BarrasHorizontales, SinLeyenda = true,
                        Etiquetas = obras.Select(x => Corto(x.Nombre)).ToList(),
                        Series = new() { new SerieGrafico
                        {
                            // Each bar gets its own colour, red when the utility is negative and
                            // green otherwise.
                            Nombre = "Utilidad neta", Valores = obras.Select(x => Math.Round(x.Utilidad)).ToList(),
                            Color = "#107C10", Colores = obras.Select(x => x.Utilidad < 0 ? "#D13438" : "#107C10").ToList(),
                        } },
                    },
                });
                // The reading gives the margin left for every $100 invoiced: income 200,000 and
                // cost 150,000 give (50,000 × 100) / 200,000 = 25.
                Tarjetas.Add(new TarjetaRendimiento
                {
                    Titulo = "Lo facturado contra lo gastado, por obra",
                    Destino = "Centros de costo",
                    Lectura = obras.Count == 0 ? "" : "Facturado " + Pesos(obras.Sum(x => x.Ingresos)) + " y gastado " + Pesos(obras.Sum(x => x.Costos))
                        + " en las obras: " + (obras.Sum(x => x.Ingresos) > 0
                            ? "de cada $100 facturados quedan $" + Math.Round((obras.Sum(x => x.Ingresos) - obras.Sum(x => x.Costos)) * 100 / obras.Sum(x => x.Ingresos)) + "."
                            : "todavía sin facturar."),
                    Grafico = new Grafico
                    {
                        Tipo = TipoGrafico.BarrasAgrupadas, Leyenda = true,
                        Etiquetas = obras.Select(x => Corto(x.Nombre)).ToList(),
                        Series = new()
                        {
                            new SerieGrafico { Nombre = "Facturado", Color = "#0078D4", Valores = obras.Select(x => Math.Round(x.Ingresos)).ToList() },
                            new SerieGrafico { Nombre = "Gastado", Color = "#B25E00", Valores = obras.Select(x => Math.Round(x.Costos)).ToList() },
                        },
                    },
                });

                // ¿En qué se va el costo de cada obra? Las secciones de la barra apiladas a la vez.
                var rubros = new (string nombre, string color, Func<TerrenoService.CentroCosto, double> f)[]
                {
                    ("Materiales de bodega", "#0078D4", x => x.Materiales),
                    ("Mano de obra de maestranza", "#B25E00", x => x.Maestranza),
                    ("Mano de obra de instalación", "#107C10", x => x.ManoObra),
                    ("Movilización", "#8764B8", x => x.Movilizacion),
                    ("Otros gastos", "#6B6B6B", x => x.Otros),
                };
                // This total sets the denominator for the share of the largest cost category, and
                // when it is 0 or less the reading stays empty.
                var totCostos = obras.Sum(x => x.Costos);
                // Picks the category with the largest sum across all centres; the array is never
                // empty, so First cannot throw even when there are no centres.
                var mayor = rubros.OrderByDescending(r => obras.Sum(r.f)).First();
                Tarjetas.Add(new TarjetaRendimiento
                {
                    Titulo = "¿En qué se va el costo de cada obra?",
                    Destino = "Costo por obra",
                    Lectura = totCostos <= 0 ? ""
                        : "Lo que más pesa: " + mayor.nombre.ToLowerInvariant() + " ("
                            + Math.Round(obras.Sum(mayor.f) * 100 / totCostos) + " % del costo de las obras).",
                    Grafico = new Grafico
                    {
                        Tipo = TipoGrafico.BarrasApiladas, Leyenda = true,
                        Etiquetas = obras.Select(x => Corto(x.Nombre)).ToList(),
                        Series = rubros.Select(r => new SerieGrafico
                        {
                            Nombre = r.nombre, Color = r.color,
                            Valores = obras.Select(x => Math.Round(r.f(x))).ToList(),
                        }).ToList(),
                    },
                });
            }
            else
                Tarjetas.Add(new TarjetaRendimiento { Titulo = "Resultado por obra",
                    Vacio = "Ver utilidades y costos pide el permiso «Ver costos por obra y valor de la hora»." });

            // Horas hombre que se llevó el programa, quién en maestranza y quién instalando en obra.
            var hh = TerrenoService.HorasHombrePorCentro(c, desde, hasta, 0, 0);
            // For each worker, sums the Instalación hours and the Maestranza hours separately and
            // keeps the twelve with the most combined hours; hours of any other type do not appear
            // in the bars.
            var porPersona = hh.GroupBy(x => x.Trabajador)
                .Select(g => (nombre: g.Key, obra: g.Where(x => x.Tipo == "Instalación").Sum(x => x.Horas), taller: g.Where(x => x.Tipo == "Maestranza").Sum(x => x.Horas)))
                .OrderByDescending(p => p.obra + p.taller).Take(12).ToList();
            // This total covers every type of hour, so the maestranza share is measured against
            // everything, and the rest is described as installation.
            var total = hh.Sum(x => x.Horas);
            Tarjetas.Add(new TarjetaRendimiento
            {
                Titulo = "Horas hombre por persona",
                Destino = "Horas hombre por centro de costo",
                Lectura = total <= 0 ? ""
                    : InvComun.N0(total) + " horas en el período: " + Math.Round(hh.Where(x => x.Tipo == "Maestranza").Sum(x => x.Horas) * 100 / total)
                        + " % en maestranza y el resto instalando en obra." + (porPersona.Count > 0 ? " Quien más horas lleva: " + porPersona[0].nombre + "." : ""),
                Grafico = new Grafico
                {
                    Tipo = TipoGrafico.BarrasApiladas, EsMoneda = false, Sufijo = " h", Leyenda = true,
                    Etiquetas = porPersona.Select(p => p.nombre.Split(' ')[0] + " " + (p.nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1)?[..1]) + ".").ToList(),
                    Series = new()
                    {
                        new SerieGrafico { Nombre = "Instalación en obra", Color = "#0078D4", Valores = porPersona.Select(p => Math.Round(p.obra, 1)).ToList() },
                        new SerieGrafico { Nombre = "Maestranza", Color = "#B25E00", Valores = porPersona.Select(p => Math.Round(p.taller, 1)).ToList() },
                    },
                },
            });

            // Cumplimiento del programa de trabajo por cuadrilla.
            var prog = TerrenoService.Programa(c, desde, hasta, 0, 0).Where(p => p.Fecha.Date <= DateTime.Today).ToList();
            // A crew with a line gets one group per crew and line pair. Compliance is the share of
            // done activities, so 9 of 12 gives 75, and the list is sorted so the best crew comes
            // first and is named only when there is more than one.
            var porCuadrilla = prog.GroupBy(p => p.Linea.Length > 0 ? p.Cuadrilla + " · " + p.Linea : p.Cuadrilla)
                .Select(g => (nombre: g.Key,
                              cumple: g.Count() > 0 ? g.Count(p => p.Hecha) * 100.0 / g.Count() : 0,
                              n: g.Count()))
                .OrderByDescending(c => c.cumple).ToList();
            // The activities were already limited to those dated up to today, so future activities
            // do not lower compliance.
            Tarjetas.Add(new TarjetaRendimiento
            {
                Titulo = "¿Las cuadrillas cumplen el programa?",
                Destino = "Programa de trabajo",
                Vacio = "Sin actividades programadas en el período.",
                Lectura = prog.Count == 0 ? ""
                    : $"Se hicieron {prog.Count(p => p.Hecha)} de {prog.Count} actividades programadas ({Math.Round(prog.Count(p => p.Hecha) * 100.0 / prog.Count)} %)."
                        + (porCuadrilla.Count > 1 ? " La que más cumple: " + porCuadrilla[0].nombre + "." : ""),
                Grafico = new Grafico
                {
                    Tipo = TipoGrafico.Barras, EsMoneda = false, Sufijo = " %", SinLeyenda = true,
                    Etiquetas = porCuadrilla.Select(c => c.nombre).ToList(),
                    Series = new() { new SerieGrafico
                    {
                        // The thresholds are 85 and 60, so 90 % shows green, 70 % amber and 50 %
                        // red.
                        Nombre = "Cumplimiento", Valores = porCuadrilla.Select(c => Math.Round(c.cumple)).ToList(), Color = "#107C10",
                        // El color del número es el del juicio, no un azul indiferente: verde
                        // cumple, ámbar a medias, rojo atrasada.
                        Colores = porCuadrilla.Select(c => c.cumple >= 85 ? "#107C10" : c.cumple >= 60 ? "#B25E00" : "#D13438").ToList(),
                    } },
                },
            });

            // Producción por semana: el ritmo de la fábrica, para ver si acelera o se frena.
            var prod = TerrenoService.Produccion(c, desde, hasta, 0, 0, 0);
            // Si el período empieza más de una semana antes de la primera producción,
            // las semanas parten desde esa producción.
            if (prod.Count > 0 && desde < prod[0].Fecha.AddDays(-7)) desde = prod[0].Fecha;
            // Las semanas salen siempre lunes a domingo, independiente del día de la semana en que empiece el período.
            static DateTime InicioSemana(DateTime f) => f.Date.AddDays(-(((int)f.DayOfWeek + 6) % 7));
            // InicioSemana steps back to Monday: for a Wednesday, (3 + 6) % 7 = 2 days back, and
            // for a Sunday, (0 + 6) % 7 = 6 days back.
            var semanas = new List<DateTime>();
            // Adds one Monday for each week from the week holding desde through the week holding
            // hasta.
            for (var s = InicioSemana(desde); s <= hasta.Date; s = s.AddDays(7)) semanas.Add(s);
            // Un gráfico de área con demasiados puntos se apelmaza: se dejan las 26 semanas
            // más recientes, que son las que dicen el ritmo actual.
            if (semanas.Count > 26) semanas = semanas.Skip(semanas.Count - 26).ToList();
            // Only production inside the kept weeks is plotted, but the piece total in the reading
            // adds up every record of the period.
            var porSem = semanas.Select(s => prod.Where(p => InicioSemana(p.Fecha) == s).Sum(p => p.Cantidad)).ToList();
            // Hacia dónde va el taller: el ritmo de las semanas nuevas contra el de las viejas.
            var viejo = porSem.Count > 1 ? porSem.Take(porSem.Count / 2).Average() : 0;
            // The older half takes the lower half of the weeks and the newer half the rest, so 5
            // weeks split into 2 old and 3 new, and with a single week viejo is 0 and no trend is
            // reported.
            var nuevo = porSem.Count - porSem.Count / 2 > 0 ? porSem.Skip(porSem.Count / 2).Average() : 0;
            // A trend is reported only when the change is at least 5 % of the old rate: old 100
            // and new 120 give "20 % más". With fewer than two weeks there is no chart.
            Tarjetas.Add(new TarjetaRendimiento
            {
                Titulo = "Producción del taller por semana",
                Destino = "Tablero de producción",
                Vacio = "Sin producción anotada en el período.",
                Lectura = prod.Count == 0 ? "" : InvComun.N0(prod.Sum(p => p.Cantidad)) + " piezas en el período."
                    + (viejo > 0 && Math.Abs(nuevo - viejo) / viejo >= 0.05
                        ? (nuevo > viejo
                            ? " El ritmo viene subiendo (" + Math.Round((nuevo - viejo) * 100 / viejo) + " % más por semana)."
                            : " El ritmo viene bajando (" + Math.Round((viejo - nuevo) * 100 / viejo) + " % menos por semana).")
                        : (viejo > 0 ? " El ritmo se mantiene." : "")),
                Grafico = semanas.Count < 2 ? null : new Grafico
                {
                    Tipo = TipoGrafico.Area, EsMoneda = false, SinLeyenda = true,
                    Etiquetas = semanas.Select(s => s.ToString("dd-MM")).ToList(),
                    Series = new() { new SerieGrafico { Nombre = "Piezas", Color = "#C239B3", Valores = porSem } },
                },
            });
        }
        catch (Exception ex) { Tarjetas.Add(new TarjetaRendimiento { Titulo = "No se pudo cargar", Vacio = ex.Message }); }
    }
}
