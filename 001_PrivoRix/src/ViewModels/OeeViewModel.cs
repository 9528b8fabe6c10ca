/*
 * Loads OEE figures, sensor counts and stoppages for a date range from IndustriaService and turns
 * them into rows, a grouped bar chart and a Pareto of unplanned stoppage reasons. Buscar is the
 * single refresh path: it runs at construction, whenever Desde or Hasta changes, and after a
 * stoppage is registered, closed or removed. A modal form (Nueva, Guardar, Cerrar) collects a new
 * stoppage and joins its separate date and time fields through Unir. Form errors go to Error; page
 * messages go to Estado through Aviso.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// El OEE de cada centro y las paradas de cada uno.
/// </summary>
public partial class OeeViewModel : ViewModelBase
{
    /// <summary>
    /// Set while the constructor assigns Desde and Hasta, so their change handlers skip Buscar; the
    /// constructor then calls Buscar once, after Centros is loaded.
    /// </summary>
    private bool _cargando;

    public System.Collections.ObjectModel.ObservableCollection<OeeRow> Filas { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<ParadaRow> Paradas { get; } = new();

    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private Grafico? _grafico;
    [ObservableProperty] private IReadOnlyList<PrivoRix.Services.CalidadService.BarraPareto>? _paretoParadas;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    // La parada que registra el trabajador
    [ObservableProperty] private bool _modalAbierto;
    public System.Collections.Generic.List<ComboItem> Centros { get; private set; } = new();
    public bool SinCentros => Centros.Count == 0;        // no ha creado las máquinas todavía
    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    [ObservableProperty] private ComboItem? _centroSel;
    [ObservableProperty] private DateTime? _inicioFecha;
    [ObservableProperty] private string _inicioHora = "";
    [ObservableProperty] private bool _sigueDetenida;
    [ObservableProperty] private DateTime? _finFecha;
    [ObservableProperty] private string _finHora = "";
    [ObservableProperty] private string _motivo = "";
    [ObservableProperty] private bool _planificada;
    [ObservableProperty] private string _observacion = "";
    [ObservableProperty] private string _error = "";
    public bool PideFin => !SigueDetenida;     // la hora de funcionar solo se apunta si ya ha vuelto
    public IReadOnlyList<string> Motivos { get; } = IndustriaService.MotivosParada;

    public OeeViewModel()
    {
        _cargando = true;
        Desde = DateTime.Today.AddDays(-30);
        Hasta = DateTime.Today;
        Centros = IndustriaService.Centros(true).Select(c => new ComboItem(c.Id, c.Nombre)).ToList();
        _cargando = false;
        Buscar();
    }

    partial void OnDesdeChanged(DateTime? value) { if (!_cargando) Buscar(); }
    partial void OnHastaChanged(DateTime? value) { if (!_cargando) Buscar(); }
    /// <summary>
    /// PideFin is computed, so its change has to be raised by hand whenever SigueDetenida flips.
    /// </summary>
    partial void OnSigueDetenidaChanged(bool value) => OnPropertyChanged(nameof(PideFin));

    [RelayCommand] private void Nueva()
    {
        if (SinCentros) { Aviso("Primero crea tus máquinas o puestos en Industria → Centros de trabajo.", true); return; }
        CentroSel = Centros.FirstOrDefault();
        // The start defaults to thirty minutes ago, with date and time taken from that same
        // moment: at 00:10 the form opens with yesterday's date and 23:40, while the end is today
        // at 00:10.
        InicioFecha = DateTime.Now.AddMinutes(-30).Date;
        InicioHora = DateTime.Now.AddMinutes(-30).ToString("HH:mm");
        SigueDetenida = false;
        FinFecha = DateTime.Today; FinHora = DateTime.Now.ToString("HH:mm");
        Motivo = ""; Planificada = false; Observacion = ""; Error = "";
        ModalAbierto = true;
    }

    /// <summary>
    /// Combines a date with a typed time. Input of one or two characters gets ':00' appended, so
    /// '7' becomes 07:00 and '10:30' stays 10:30. Returns null when there is no date, when the text
    /// does not parse, or when the value reaches a full day or more.
    /// </summary>
    private static DateTime? Unir(DateTime? f, string hora)
    {
        if (f is null || !TimeSpan.TryParse(hora.Trim().Length <= 2 ? hora.Trim() + ":00" : hora.Trim(),
                                            System.Globalization.CultureInfo.InvariantCulture, out var t)
            || t >= TimeSpan.FromDays(1)) return null;
        return f.Value.Date + t;
    }

    [RelayCommand] private void Guardar()
    {
        if (CentroSel is null) { Error = "Elige la máquina o puesto."; return; }
        var inicio = Unir(InicioFecha, InicioHora);
        if (inicio is null) { Error = "Revisa la fecha y la hora de inicio (ej.: 10:30)."; return; }
        DateTime? fin = null;
        // While the machine is still stopped, the end stays null and the stoppage is registered
        // open, to be ended later through CerrarParada.
        if (!SigueDetenida)
        {
            fin = Unir(FinFecha, FinHora);
            if (fin is null) { Error = "Revisa la fecha y la hora en que volvió a funcionar."; return; }
        }
        // A non-null result is a message from the service; it is shown in the form, which stays
        // open.
        var err = IndustriaService.RegistrarParada(CentroSel.Id, inicio.Value, fin, Motivo, Planificada, Observacion);
        if (err is not null) { Error = err; return; }
        ModalAbierto = false;
        Buscar();
        Aviso("Parada registrada.", false);
    }

    /// El OEE de cada centro en el período (con lo que contaron sus sensores), el gráfico, las
    /// paradas y el Pareto de sus motivos (en minutos).
    [RelayCommand]
    private void Buscar()
    {
        try
        {
            // Empty pickers fall back to the last thirty days; times are dropped so only dates
            // reach the service.
            var d = (Desde ?? DateTime.Today.AddDays(-30)).Date;
            var h = (Hasta ?? DateTime.Today).Date;
            var oee = IndustriaService.CalcularOee(d, h);
            // Sensor counts and stoppages receive the day after Hasta as their end, while
            // CalcularOee receives Hasta itself.
            var contado = IndustriaService.ContadoPorSensor(d, h.AddDays(1));
            Filas.Clear();
            foreach (var o in oee)
                Filas.Add(new OeeRow { O = o, Contado = contado.TryGetValue(o.CentroId, out var c) ? c : null });
            var conDatos = oee.Where(o => o.HayDatos).ToList();
            // There is no chart when no centre has data; fractions are scaled to percentages with
            // one decimal.
            Grafico = conDatos.Count == 0 ? null : new Grafico
            {
                Tipo = TipoGrafico.BarrasAgrupadas,
                Titulo = "OEE por centro",
                Subtitulo = "Disponibilidad × rendimiento × calidad (sobre 85 % es clase mundial)",
                EsMoneda = false, Sufijo = " %", DecimalesCortos = 0, LeyendaAbajo = true, LineaReferencia = 85,
                Etiquetas = conDatos.Select(o => o.Centro).ToList(),
                Series =
                {
                    new SerieGrafico { Nombre = "OEE", Color = "#2E86C1", Valores = conDatos.Select(o => Math.Round(o.Total * 100, 1)).ToList() },
                    new SerieGrafico { Nombre = "Disponibilidad", Color = "#27AE60", Valores = conDatos.Select(o => Math.Round(o.Disponibilidad * 100, 1)).ToList() },
                    new SerieGrafico { Nombre = "Rendimiento", Color = "#E67E22", Valores = conDatos.Select(o => Math.Round(o.Rendimiento * 100, 1)).ToList() },
                    new SerieGrafico { Nombre = "Calidad", Color = "#8E44AD", Valores = conDatos.Select(o => Math.Round(o.Calidad * 100, 1)).ToList() },
                },
            };
            var paradas = IndustriaService.Paradas(d, h.AddDays(1));
            Paradas.Clear();
            foreach (var p in paradas.OrderByDescending(p => p.Inicio)) Paradas.Add(new ParadaRow { P = p });
            // Pareto de los motivos de las paradas no planificadas, en horas, con su porcentaje acumulado.
            var porMotivo = paradas.Where(p => !p.Planificada).GroupBy(p => p.Motivo.Length > 0 ? p.Motivo : "Sin motivo")
                .Select(g => (Motivo: g.Key, Min: g.Sum(p => p.Minutos))).OrderByDescending(x => x.Min).ToList();
            double total = porMotivo.Sum(x => x.Min), acum = 0;
            // acum is updated inside the lambda, so the running percentage depends on the
            // descending order above and on ToList enumerating it once. Example: A at 90 min and B
            // at 30 min give A 1.5 h at 75 % and B 0.5 h at 100 %; with no minutes at all, every
            // percentage is 0.
            ParetoParadas = porMotivo.Select(x =>
            {
                acum += x.Min;
                return new CalidadService.BarraPareto(x.Motivo, Math.Round(x.Min / 60.0, 1), total > 0 ? acum / total * 100 : 0);
            }).ToList();
        }
        catch (Exception ex)
        {
            // A failure leaves the collections as far as they had been rebuilt and reports the
            // message in Estado.
            Aviso("No se pudo calcular el OEE: " + ex.Message, true);
        }
    }

    /// <summary>Una máquina parada vuelve a funcionar → se cierra la parada.</summary>
    public void CerrarParada(ParadaRow p)
    {
        var err = IndustriaService.CerrarParada(p.P.Id);
        // The list is refreshed even when closing fails; this message then replaces any that
        // Buscar set.
        Buscar();
        Aviso(err ?? p.Centro + " volvió a funcionar.", err != null);
    }

    /// <summary>Borrar una parada apuntada por error.</summary>
    public void QuitarParada(ParadaRow p)
    {
        IndustriaService.QuitarParada(p.P.Id);
        // No status message is set here.
        Buscar();
    }
    /// <summary>
    /// Closes the form without saving; its fields keep their values until Nueva resets them.
    /// </summary>
    [RelayCommand] private void Cerrar() => ModalAbierto = false;
}
