/*
 * Builds a read-only plant dashboard by reading production cards, stages, finished orders, OEE,
 * quality, subcontracts, scheduling and alerts, then turning them into KPI cards, an alert list
 * and four charts. Cargar does all the work inside a single try block. It runs from the
 * constructor, from Refrescar and as a command, and it stamps every figure with one shared "now".
 * Navigation is delegated to the injected callbacks: each card, alert or call to Ir checks PuedeIr
 * before asking _irA to change screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>El tablero de la industria: cómo anda la planta de un vistazo.
/// Tarjetas de planta/máquinas (OEE, atrasos), programación, calidad y
/// proveedores, cada una con su color y la pantalla a la que lleva, más los
/// avisos urgentes y dónde está cada orden ahora. Sólo lectura: no toca
/// stock, caja ni cuentas corrientes.</summary>
public partial class TableroIndustriaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Callback that performs the actual screen change; when null, nothing on this board can
    /// navigate unless a _puedeIr predicate says otherwise.
    /// </summary>
    private readonly Action<string>? _irA;
    /// <summary>
    /// Optional per-destination permission check; when supplied, its answer overrides the mere
    /// presence of _irA.
    /// </summary>
    private readonly Func<string, bool>? _puedeIr;

    public TableroIndustriaViewModel(Action<string>? irA = null, Func<string, bool>? puedeIr = null)
    {
        _irA = irA;
        _puedeIr = puedeIr;
        // Loading right away means the KPIs and charts are populated as soon as the view model
        // exists, with no separate initialisation call.
        Cargar();
    }

    /// <summary>Sólo lee: se puede refrescar sola sin trabar nada ni sacar
    /// a nadie de donde está.</summary>
    public bool PuedeRefrescarSolo => true;

    /// <summary>
    /// A refresh simply rebuilds everything, because Cargar clears the collections and reassigns
    /// every chart.
    /// </summary>
    public void Refrescar() => Cargar();

    /// <summary>
    /// Of these tables, only produccion_ordenes is queried directly in this class; the rest are
    /// read through the services called in Cargar.
    /// </summary>
    public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "produccion_ordenes", "fabrica_avance", "fabrica_tiempos",
                "fabrica_paradas", "fabrica_subcontratos", "fabrica_no_conformidades",
                "fabrica_inspecciones", "fabrica_mant_registros" };

    public ObservableCollection<KpiPlantaRow> Kpis { get; } = new();
    public ObservableCollection<AvisoTableroRow> Avisos { get; } = new();
    /// <summary>Si no hay nada que avisar, la tarjeta queda sencilla
    /// y no se ve una lista vacía.</summary>
    public bool SinAvisos => Avisos.Count == 0;

    /// <summary>
    /// Each chart is set to null when it has nothing to show, so the view can hide that panel.
    /// </summary>
    [ObservableProperty] private Grafico? _graficoEtapas;
    [ObservableProperty] private Grafico? _graficoProducido;
    [ObservableProperty] private Grafico? _graficoOee;
    [ObservableProperty] private Grafico? _graficoCarga;
    [ObservableProperty] private string _actualizado = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    /// <summary>
    /// With a predicate, its answer decides; without one, a destination is reachable only if a
    /// navigation callback exists. For example, a null predicate with a non-null _irA gives true
    /// for every destination.
    /// </summary>
    private bool PuedeIr(string destino) => _puedeIr?.Invoke(destino) ?? _irA != null;

    [RelayCommand]
    private void Cargar()
    {
        // Declared with using var, so it stays open until Cargar returns and covers every service
        // call below.
        using var calc = CacheCalculo.Abrir();
        Estado = "";
        // A single captured instant is used for lateness, OEE, scheduling, alerts and the
        // "Actualizado" label, so all figures agree on the same moment.
        var ahora = DateTime.Now;
        var hoy = ahora.Date;
        try
        {
            // === Tarjetas en proceso ======================================
            var tarjetas = FabricaService.Tablero(new DateTime(2000, 1, 1), new DateTime(2100, 1, 1), true, ahora);
            var etapas = FabricaService.Etapas(true);
            // Órdenes terminadas por día (últimos 14), para el histórico
            List<(DateTime, long)> porDia;
            // The cutoff is today minus 13 days, so the query covers 14 calendar days including
            // today, matching the 14 chart columns built later; the date is compared as the first
            // ten characters of terminada_en.
            using (var cn = Db.Open())
                porDia = Db.Query(cn,
                    @"SELECT substr(terminada_en,1,10) AS d, COUNT(*) AS n FROM produccion_ordenes
                                        WHERE IFNULL(borrado,0) = 0 AND estado = 'TERMINADO' AND substr(terminada_en,1,10) >= $d
                                        GROUP BY substr(terminada_en,1,10)",
                    ("$d", hoy.AddDays(-13).ToString("yyyy-MM-dd")))
                    .Select(r => (DateTime.ParseExact(Convert.ToString(r["d"])!, "yyyy-MM-dd", null), Convert.ToInt64(r["n"]))).ToList();
            // Days with no finished orders have no row, so these sums treat them as zero.
            var terminadasHoy = (int)porDia.Where(p => p.Item1 == hoy).Sum(p => p.Item2);
            // Strictly after today minus 7 means the last 7 days including today; if today is the
            // 20th, that is the 14th through the 20th.
            var ult7 = (int)porDia.Where(p => p.Item1 > hoy.AddDays(-7)).Sum(p => p.Item2);
            // Atrasadas: la entrega (fecha + hora) ya pasó
            int atrasadas = tarjetas.Count(t =>
            {
                // Fallback deadline is one minute before the day after Fecha, used when Hora is
                // empty or unparseable.
                var entrega = t.Fecha.AddDays(1).AddMinutes(-1);                       // fin del día
                // A parseable Hora such as "14:30" replaces the fallback, giving Fecha plus 14 h
                // 30 min.
                if (TimeSpan.TryParse(t.Hora, out var ts)) entrega = t.Fecha + ts;
                return entrega < ahora;
            });
            // Distinct operator ids, so a person working on two orders at once counts once.
            int enFabrica = tarjetas.SelectMany(t => t.Trabajando).Select(w => w.OperarioId).Distinct().Count();

            // === OEE por centro (30 días) =================================
            var oeePorCentro = IndustriaService.CalcularOee(hoy.AddDays(-29), hoy, ahora)
                .Where(o => o.HayDatos).ToList();
            // Only centres with data are included, so minutes worked can be zero only when there
            // are no such centres, and that case yields null.
            double minTrab = oeePorCentro.Sum(o => o.MinTrabajados);
            // Weighted by minutes worked: 0.9 over 100 min and 0.5 over 300 min gives (90 + 150) /
            // 400 = 0.6, which is shown as "normal" in amber.
            double? impPromedio = minTrab > 0
                ? oeePorCentro.Sum(o => o.Total * o.MinTrabajados) / minTrab
                : null;

            // === Calidad (30 días) ========================================
            var (controlesCal, ok) = CalidadService.Resumen(hoy.AddDays(-29), hoy);

            // === Terciarizados, programación, avisos ======================
            var subs = SubcontratosService.Lista(desde: hoy, hasta: hoy);
            // Its OrdenesAtrasadas and Bloques feed both the "No alcanzan" card and the extra
            // scheduling alert below.
            var prog = IndustriaService.Programar(ahora);

            // === Tarjetas =================================================
            Kpis.Clear();
            // Arguments are title, value, subtitle, colour, destination screen and icon; the
            // "Terminadas" card passes an empty destination, which Ir ignores.
            Kpis.Add(new KpiPlantaRow("Fabricándose", tarjetas.Count.ToString(),
                $"{tarjetas.Count(t => t.Lista)} listas para terminar", Paleta.Azul, "Planta", "IconProduccion"));
            Kpis.Add(new KpiPlantaRow("Atrasadas", atrasadas.ToString(),
                atrasadas == 0 ? "todas a tiempo" : "su entrega ya pasó", atrasadas > 0 ? Paleta.Rojo : Paleta.Verde, "Planta", "IconReloj"));
            Kpis.Add(new KpiPlantaRow("No alcanzan", prog.OrdenesAtrasadas.ToString(),
                "según la programación con la capacidad real", prog.OrdenesAtrasadas > 0 ? Paleta.Ambar : Paleta.Verde, "Programación de la planta", "IconCalendario"));
            Kpis.Add(new KpiPlantaRow("Trabajando ahora", enFabrica.ToString(),
                enFabrica == 1 ? "persona" : "personas", Paleta.Azul, "Planta", "IconPersonasLista"));
            Kpis.Add(new KpiPlantaRow("Terminadas", terminadasHoy.ToString(),
                $"hoy · {ult7} en 7 días", Paleta.Verde, "", "IconOk"));
            // The same value is pattern-matched three times with separate names (p, q, r); a null
            // average gives "—" and grey, and the thresholds are 0.85 for green and 0.6 for amber.
            Kpis.Add(new KpiPlantaRow("Rinden las máquinas",
                impPromedio is double p ? $"{p * 100:0} %" : "—",
                impPromedio is double q
                    ? (q >= 0.85 ? "excelente (OEE, 30 días)" : q >= 0.6 ? "normal (OEE, 30 días)" : "bajo: mira las paradas")
                    : "sin tiempos registrados",
                impPromedio is double r ? (r >= 0.85 ? Paleta.Verde : r >= 0.6 ? Paleta.Ambar : Paleta.Rojo) : Paleta.Gris, "Paradas y OEE", "IconVelocimetro"));
            // 19 of 20 approved is 0.95, which shows "95 %" in green; 18 of 20 is 0.9 and shows
            // amber.
            Kpis.Add(new KpiPlantaRow("Salen bien (30 días)",
                controlesCal > 0 ? $"{ok * 100.0 / controlesCal:0} %" : "—",
                controlesCal > 0 ? $"{ok} de {controlesCal} controles aprobados" : "sin controles",
                controlesCal > 0 ? (ok * 1.0 / controlesCal >= 0.95 ? Paleta.Verde : Paleta.Ambar) : Paleta.Gris, "Calidad", "IconEscudoOk"));
            // The switch only phrases the count of late subcontracts; the colour turns red as soon
            // as any one of them is late.
            Kpis.Add(new KpiPlantaRow("En proveedores", subs.Count.ToString(),
                subs.Count == 0 ? "nada donde proveedores"
                    : subs.Count(s => s.Atrasado(ahora)) switch { 0 => "todo a tiempo", 1 => "1 atrasado", var n => $"{n} atrasados" },
                subs.Any(s => s.Atrasado(ahora)) ? Paleta.Rojo : Paleta.Azul, "Subcontratación", "IconCamion"));

            // === Últimos avisos (los que avisan solos) — todos los deptos =
            Avisos.Clear();
            // Only urgent alerts are kept from the service; the scheduling alert added below is
            // non-urgent.
            var avisos = AvisosIndustriaService.Calcular(ahora).Where(a => a.Urgente).ToList();
            if (prog.OrdenesAtrasadas > 0)
            {
                // At most five distinct order numbers are listed, so the message stays short when
                // many blocks are late.
                var nums = prog.Bloques.Where(b => b.Atrasado).Select(b => b.Numero).Distinct().Take(5);
                avisos.Add(new AvisosIndustriaService.Aviso(
                    "programa",
                    prog.OrdenesAtrasadas == 1 ? "1 orden no alcanzaría su compromiso" : $"{prog.OrdenesAtrasadas} órdenes no alcanzarían su compromiso",
                    $"Con la capacidad de cada máquina terminarían tarde: N° {string.Join(", ", nums)}",
                    false, "Programación de la planta", "IconCalendario"));
            }
            // The ordering is stable, so urgent service alerts keep their order and the non-urgent
            // scheduling alert goes last.
            foreach (var a in avisos.OrderByDescending(a => a.Urgente))
                Avisos.Add(new AvisoTableroRow { A = a, PuedeIr = PuedeIr(a.Destino) });
            // SinAvisos is computed from the collection, so it has to be raised by hand after the
            // list changes.
            OnPropertyChanged(nameof(SinAvisos));

            // === Dónde están las órdenes: gráfico por etapa o, si hay muchas
            //     etapas, por perfil ========================================
            var conEtapa = etapas.Select(e => (e.Nombre, e.Color,
                Cantidad: tarjetas.Count(t => t.EtapaId == e.Id)))
                .Where(c => c.Cantidad > 0).ToList();
            // Cards ready to finish get their own green slice in addition to their stage slice.
            int listas = tarjetas.Count(t => t.Lista);
            if (listas > 0)
                conEtapa.Add(("Listas para terminar", "#107C10", listas));
            // More than 12 slices switch the chart from a pie by stage to horizontal bars by
            // profile.
            var masDeUnaEtapa = conEtapa.Count > 12;
            var etapasLista = conEtapa;
            if (masDeUnaEtapa)
            {
                var perfiles = PerfilesFabricaService.Perfiles(true)
                    .ToDictionary(p => p.Id, p => p.Color);
                // Cards with an empty profile are grouped as "Sin perfil"; the colour falls back
                // to grey when there is no profile id or the id is not among the profiles.
                var grupos = tarjetas.GroupBy(t => (t.PerfilId, Nombre: string.IsNullOrEmpty(t.Perfil) ? "Sin perfil" : t.Perfil))
                    .Select(g => (g.Key.Nombre, Color: g.Key.PerfilId is long id && perfiles.TryGetValue(id, out var c) ? c : "#7F8C8D", Cantidad: g.Count()))
                    .OrderByDescending(c => c.Cantidad).ToList();
                // If there are 15 profiles, the 11 largest are kept and the rest merge into "Otros
                // perfiles (4)", giving 12 bars.
                if (grupos.Count > 12)
                {
                    var top = grupos.Take(11);
                    grupos = top.Append(($"Otros perfiles ({grupos.Count - 11})", "#95A5A6", grupos.Skip(11).Sum(c => c.Cantidad))).ToList();
                }
                etapasLista = grupos;
            }
            // A null chart here means there are no cards in production.
            if (etapasLista.Count > 0)
                GraficoEtapas = new Grafico
                {
                    Tipo = masDeUnaEtapa ? TipoGrafico.BarrasHorizontales : TipoGrafico.Torta,
                    Titulo = "Dónde están las órdenes",
                    Subtitulo = masDeUnaEtapa ? "Órdenes en producción por perfil (ahora)" : "Órdenes en producción por etapa (ahora)",
                    EsMoneda = false, DecimalesCortos = 0,
                    Etiquetas = etapasLista.Select(c => c.Nombre).ToList(),
                    Series = { new SerieGrafico { Nombre = "Órdenes",
                        Valores = etapasLista.Select(c => (double)c.Cantidad).ToList(),
                        Colores = etapasLista.Select(c => c.Color).ToList() } }
                };
            else
                GraficoEtapas = null;

            // === Producido últimos 14 días (órdenes cerradas) =============
            var dias = Enumerable.Range(0, 14).Select(i => hoy.AddDays(i - 13)).ToList();
            // Each of the 14 days is looked up in porDia, so days without rows show a zero bar.
            GraficoProducido = new Grafico
            {
                Tipo = TipoGrafico.Barras,
                Titulo = "Órdenes terminadas",
                Subtitulo = "Últimos 14 días",
                EsMoneda = false, DecimalesCortos = 0,
                Etiquetas = dias.Select(d => d.ToString("dd-MM")).ToList(),
                Series = { new SerieGrafico { Nombre = "Terminadas", Color = "#2E86C1",
                    Valores = dias.Select(d => (double)porDia.Where(p => p.Item1 == d).Sum(p => p.Item2)).ToList() } }
            };

            // === OEE por centro (30 días) =================================
            var oeeVer = oeePorCentro.Count > 12
                ? oeePorCentro.OrderBy(o => o.Total).Take(12).ToList()
                : oeePorCentro;
            GraficoOee = oeePorCentro.Count == 0 ? null : new Grafico
            {
                Tipo = TipoGrafico.BarrasHorizontales,
                Titulo = oeePorCentro.Count > 12 ? "Los 12 centros con menor OEE" : "OEE por centro",
                Subtitulo = "Últimos 30 días (sobre 85 % es clase mundial)",
                EsMoneda = false, Sufijo = " %", DecimalesCortos = 0,
                Etiquetas = oeeVer.Select(o => o.Centro).ToList(),
                Series = { new SerieGrafico {
                    // Total is a fraction, so 0.734 is shown as 73.4; when there are more than 12
                    // centres, the chart keeps the 12 with the lowest OEE.
                    Valores = oeeVer.Select(o => Math.Round(o.Total * 100, 1)).ToList(),
                    Colores = oeeVer.Select(o => o.Color).ToList() } }
            };

            // === Carga de la semana contra la capacidad de cada centro =====
            var carga = IndustriaService.CargaContraCapacidad(hoy, hoy.AddDays(6), ahora)
                .Where(c => c.HorasCapacidad > 0).ToList();
            // Uso is already a percentage, and the 12 highest are kept when there are more than 12
            // centres with capacity.
            var cargaVer = carga.Count > 12
                ? carga.OrderByDescending(c => c.Uso).Take(12).ToList()
                : carga;
            GraficoCarga = cargaVer.Count == 0 ? null : new Grafico
            {
                Tipo = TipoGrafico.BarrasHorizontales,
                Titulo = carga.Count > 12 ? "Los 12 centros más cargados" : "Carga de la semana",
                Subtitulo = "Horas comprometidas ÷ capacidad de cada centro (7 días)",
                EsMoneda = false, Sufijo = " %", DecimalesCortos = 0,
                Etiquetas = cargaVer.Select(c => c.Fila).ToList(),
                Series = { new SerieGrafico {
                    // More than 100 is red, above 85 is amber and anything else is green; for
                    // example, 92 shows amber.
                    Valores = cargaVer.Select(c => Math.Round(c.Uso, 0)).ToList(),
                    Colores = cargaVer.Select(c => c.Uso > 100 ? "#D13438" : c.Uso > 85 ? "#C77700" : "#107C10").ToList() } }
            };

            // Set only after every section succeeds, so the time shown reflects the last complete
            // load.
            Actualizado = $"Actualizado {ahora:HH:mm}";
        }
        catch (Exception ex)
        {
            // An exception stops the build midway, so any chart not yet reassigned keeps its
            // previous value, and the message shows the exception text.
            Estado = "No se pudo armar el tablero: " + ex.Message;
            EstadoEsError = true;
            Bitacora.Escribir("TableroIndustria", ex);
        }
    }

    /// <summary>Ir a una pantalla de la industria (mismo destino que el sidebar).</summary>
    public void Ir(string destino)
    {
        // Empty or disallowed destinations do nothing; this is the same PuedeIr check used for the
        // alert rows.
        if (string.IsNullOrEmpty(destino) || !PuedeIr(destino)) return;
        _irA?.Invoke(destino);
    }
}
