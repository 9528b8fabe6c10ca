/*
 * Shows hours, cost and efficiency per operator for a Desde–Hasta range. Buscar gets the operators
 * from RendimientoService.Calcular, rebuilds Filas and sums the page totals. Changing either date,
 * the live refresh through Refrescar and the search command all run Buscar again. Abrir fills two
 * detail lists for one row, one by stage and one by shift. While that detail is open,
 * PuedeRefrescarSolo is false, so the live refresh does not redo the range. Exportar writes the
 * rows currently in Filas.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class RendimientoOperariosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>Mientras el detalle por operario está abierto el corte no se refresca solo.</summary>
    public bool PuedeRefrescarSolo => !DetalleAbierto;

    public void Refrescar() => Buscar();

    /// <summary>Tablas cuyo cambio rehace el corte (Ver en vivo).</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "fabrica_tiempos", "fabrica_avance", "fabrica_etapas", "fabrica_estandar" };

    public ObservableCollection<OperarioRendRow> Filas { get; } = new();

    [ObservableProperty]
    private DateTime? _desde;

    [ObservableProperty]
    private DateTime? _hasta;

    /// <summary>Mientras se arma la pantalla (al poner Desde/Hasta por defecto) no se busca todavía.</summary>
    private bool _cargando = true;

    /// <summary>
    /// Skipped while the constructor sets the default dates, so building the screen runs one search
    /// instead of three.
    /// </summary>
    partial void OnDesdeChanged(DateTime? value)
    {
        if (!_cargando) Buscar();
    }

    partial void OnHastaChanged(DateTime? value)
    {
        if (!_cargando) Buscar();
    }

    [ObservableProperty]
    private string _mensaje = "";
    [ObservableProperty]
    private string _horasTxt = "";
    [ObservableProperty]
    private string _costoTxt = "";
    [ObservableProperty]
    private string _eficienciaTxt = "";
    [ObservableProperty]
    private IBrush _eficienciaFg = Paleta.Gris;
    [ObservableProperty]
    private string _alertasTxt = "";
    [ObservableProperty]
    private string _notaTxt = "";

    [ObservableProperty]
    private string _estado = "";

    [ObservableProperty]
    private bool _estadoEsError;

    public RendimientoOperariosViewModel()
    {
        var hoy = DateTime.Today;
        // The default range runs from the first day of the current month up to today.
        Desde = new DateTime(hoy.Year, hoy.Month, 1);
        Hasta = hoy;
        // Cleared only after both dates are set, so that the explicit Buscar below is the only
        // search at startup.
        _cargando = false;
        Buscar();
    }

    [RelayCommand]
    private void Buscar()
    {
        // Cleared before the try. If Calcular throws, the table stays empty and the totals keep
        // their previous values.
        Filas.Clear();
        try
        {
            // An empty date picker counts as today. With both empty, the range is today alone.
            var d = Desde ?? DateTime.Today;
            var h = Hasta ?? DateTime.Today;
            var ops = RendimientoService.Calcular(d, h);
            foreach (var op in ops)
                Filas.Add(new OperarioRendRow { O = op });

            Mensaje = ops.Count == 0 ? "No hay horas registradas en el período." : "";

            // Totales. La eficiencia agregada se pondera por los minutos MEDIDOS, no por todas las horas: el
            // tiempo sin estándar no baja el promedio.
            HorasTxt = FabricaService.Duracion(ops.Sum(o => o.Minutos));
            CostoTxt = "$" + InvComun.N0(ops.Sum(o => o.Costo));
            var medidos = ops.Sum(o => o.MinMedidos);
            var estandar = ops.Sum(o => o.Estandar);
            // For example, 900 standard minutes over 1,000 measured minutes gives 90 %. Minutes
            // without a standard are left out of both sides.
            double? ef = medidos > 0 ? estandar / medidos * 100.0 : null;
            EficienciaTxt = ColorEficiencia.Txt(ef);
            EficienciaFg = ColorEficiencia.De(ef);
            var largos = ops.Sum(o => o.Alertas);
            // The count is the sum of each operator's long-shift alerts.
            AlertasTxt = largos == 0 ? "Ninguna" : $"{largos} turno(s) largo(s)";
            var sinMedir = ops.Sum(o => o.MinSinEstandar);
            // The prefix about unmeasured time appears only when some minutes could not be
            // measured. The explanation of the efficiency formula is always shown.
            NotaTxt = (sinMedir > 0 ? FabricaService.Duracion(sinMedir) + " no se pudieron medir: etapas aún en curso o "
                + "sin tiempo estándar (ponlo en Configurar fábrica → cada etapa). " : "")
                + "Eficiencia = tiempo estándar ganado ÷ tiempo registrado. Bajo 100 % se demoró más de lo previsto; sobre 100 %, más rápido (o el "
                + "estándar quedó holgado).";
        }
        catch (Exception ex)
        {
            // Only Mensaje reports the failure. Estado is reserved for the export result.
            Mensaje = "Error al calcular: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Exportar()
    {
        // The headers, the row values and the column widths must stay in the same order. Minutes
        // are rounded to whole numbers, and efficiency to one decimal or null when there is none.
        var (ok, msg) = InvComun.Exportar("rendimiento_operarios", "Rendimiento por operario",
            ["Operario", "Minutos registrados", "Costo", "Órdenes", "Minutos medidos", "Minutos estándar",
             "Eficiencia %", "Minutos sin medir", "Turnos largos"],
            Filas.Select(f => (IReadOnlyList<object>)new object[]
            {
                f.Nombre, Math.Round(f.O.Minutos), f.O.Costo, f.O.Ordenes, Math.Round(f.O.MinMedidos),
                Math.Round(f.O.Estandar), f.O.Eficiencia is { } ef ? Math.Round(ef, 1) : null!,
                Math.Round(f.O.MinSinEstandar), f.O.Alertas,
            }),
            [28, 12, 12, 9, 12, 12, 11, 12, 11]);
        // The export message is shown in Estado and marked as an error when the export fails.
        Estado = msg;
        EstadoEsError = !ok;
    }

    // Detalle del operario: desglose por etapa y una fila por turno.
    [ObservableProperty]
    private bool _detalleAbierto;
    [ObservableProperty]
    private string _detalleTitulo = "";
    [ObservableProperty]
    private string _detalleResumen = "";
    /// <summary>Desglose por etapa, arriba del detalle: suma lo mismo que <see cref="DetalleTurnos"/>, una fila por
    /// etapa.</summary>
    public ObservableCollection<EtapaRendRow> DetalleEtapas { get; } = new();
    public ObservableCollection<TurnoRendRow> DetalleTurnos { get; } = new();

    /// <summary>
    /// Rebuilds both detail lists from the row's shifts each time the detail opens, so earlier
    /// contents never carry over.
    /// </summary>
    public void Abrir(OperarioRendRow f)
    {
        DetalleTitulo = f.Nombre;
        DetalleResumen = $"{f.HorasTxt} registradas · {f.CostoTxt} · {f.Ordenes} orden(es) · eficiencia {f.EficienciaTxt}";
        DetalleEtapas.Clear();
        // Stages are listed by their total registered minutes, largest first.
        foreach (var g in f.O.Turnos.GroupBy(t => t.Etapa).OrderByDescending(g => g.Sum(t => t.Minutos)))
        {
            var min = g.Sum(t => t.Minutos);
            // Standard and measured minutes come only from shifts marked Medido, so the code
            // relies on every such shift having an Estandar value.
            var est = g.Where(t => t.Medido).Sum(t => t.Estandar!.Value);
            var med = g.Where(t => t.Medido).Sum(t => t.Minutos);
            double? ef = med > 0 ? est / med * 100.0 : null;
            DetalleEtapas.Add(new EtapaRendRow
            {
                Etapa = g.Key, RealTxt = FabricaService.Duracion(min),
                EstandarTxt = est > 0 ? FabricaService.Duracion(est) : "—",
                EficienciaTxt = ColorEficiencia.Txt(ef), EficienciaFg = ColorEficiencia.De(ef),
            });
        }
        DetalleTurnos.Clear();
        foreach (var t in f.O.Turnos) DetalleTurnos.Add(new TurnoRendRow { T = t });
        // Setting this also turns off the automatic refresh while the detail is visible.
        DetalleAbierto = true;
    }

    [RelayCommand]
    private void CerrarDetalle() => DetalleAbierto = false;
}
