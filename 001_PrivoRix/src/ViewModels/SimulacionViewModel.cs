/*
 * Backs a what-if simulation screen. It loads the non-external work centers into a picker, turns
 * the text fields into an Escenario and asks SimulacionService for a base result and a scenario
 * result. It then fills the comparison rows, the per-center rows, the reading lines and a chart.
 * The constructor runs a first simulation with the default values, and Rapido loads a preset
 * before running again. Each run clears and refills the collections, and an exception becomes a
 * status message instead of escaping.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.SimulacionService;
using static PrivoRix.ViewModels.InvComun;

namespace PrivoRix.ViewModels;

/// <summary>
/// Display wrapper for one simulated center; C must be set through the initializer before any
/// binding reads the derived properties.
/// </summary>
public class CentroSimRow
{
    public SimulacionService.CentroSim C { get; init; } = null!;
    public string Centro => C.Centro;
    public IBrush Pincel => IconoEtapaGeo.Pincel(C.Color, 1);
    public string Base => $"{C.UsoBase:0} %";
    public string Escenario => $"{C.UsoEscenario:0} %";
    /// <summary>
    /// Red when the scenario overloads the center, amber above 85 % without overload, otherwise
    /// green; for example, 90 % not overloaded gives amber.
    /// </summary>
    public IBrush EscenarioFg => C.SobrecargadoEscenario ? Paleta.Rojo : (C.UsoEscenario > 85 ? Paleta.Ambar : Paleta.Verde);
    public string Capacidad => $"{C.CapacidadSemana:0.#} h/semana";
}

public record FilaComparacion(string Que, string Base, string Escenario, IBrush Fg);

public partial class SimulacionViewModel : ViewModelBase
{
    public ObservableCollection<ComboItem> Centros { get; } = new();
    [ObservableProperty] private string _demandaTxt = "20";
    [ObservableProperty] private ComboItem? _centroSel;
    [ObservableProperty] private string _horasExtraTxt = "0";
    [ObservableProperty] private bool _otraMaquina;
    [ObservableProperty] private string _materialesTxt = "0";
    [ObservableProperty] private string _precioTxt = "0";
    [ObservableProperty] private bool _conPronostico = true;
    [ObservableProperty] private Grafico? _grafico;
    public ObservableCollection<FilaComparacion> Comparacion { get; } = new();
    public ObservableCollection<CentroSimRow> CentrosSim { get; } = new();
    public ObservableCollection<string> Lectura { get; } = new();
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    public SimulacionViewModel()
    {
        using (var cn = Db.Open())
        {
            foreach (var c in IndustriaService.Centros(cn, soloActivos: false).Where(c => !c.EsExterno))
                Centros.Add(new ComboItem(c.Id, c.Nombre));
        }
        // The placeholder is inserted after loading so it sits first, and its Id 0 is what Simular
        // treats as "no center".
        Centros.Insert(0, new ComboItem(0, "— ningún centro —"));
        CentroSel = Centros[0];
        Simular();
    }

    [RelayCommand]
    private void Rapido(string cual)
    {
        (DemandaTxt, HorasExtraTxt, OtraMaquina, MaterialesTxt, PrecioTxt) = cual switch
        {
            "temporada" => ("30", "0", false, "0", "0"),
            "maquina" => ("30", "0", true, "0", "0"),
            "materiales" => ("0", "0", false, "15", "0"),
            "baja" => ("-20", "0", false, "0", "0"),
            _ => ("0", "0", false, "0", "0"),
        };
        // The machine preset needs a center; when none is picked, it runs a 30 % demand scenario
        // and selects the first center of that result by name, keeping the current choice if no
        // picker entry matches.
        if (cual == "maquina" && CentroSel is not { Id: > 0 })
        {
            var es = SimulacionService.Simular(DateTime.Today, Session.SucursalId, new Escenario(30, null, 0, false, 0, 0, ConPronostico));
            var cuello = es.Centros.FirstOrDefault()?.Centro;
            CentroSel = Centros.FirstOrDefault(c => c.Nombre == cuello) ?? CentroSel;
        }
        Simular();
    }

    /// Corre el escenario que está en pantalla y muestra la comparación con el plan de hoy.
    [RelayCommand]
    private void Simular()
    {
        try
        {
            // Unparseable fields become 0, and the placeholder or an empty selection passes a null
            // center id.
            var esc = new Escenario(Num(DemandaTxt), CentroSel is { Id: > 0 } c ? c.Id : null, Num(HorasExtraTxt),
                OtraMaquina, Num(MaterialesTxt), Num(PrecioTxt), ConPronostico);
            var r = SimulacionService.Simular(DateTime.Today, Session.SucursalId, esc);
            var b = r.Base; var e = r.Escenario;
            Comparacion.Clear();
            // The last argument says whether a rise is good: true for sales and margin, false for
            // cost, purchases, overload, load and lines missing takt.
            Comparacion.Add(new FilaComparacion("Venta", Pesos(b.Venta), Pesos(e.Venta), Delta(b.Venta, e.Venta, true)));
            Comparacion.Add(new FilaComparacion("Costo", Pesos(b.Costo), Pesos(e.Costo), Delta(b.Costo, e.Costo, false)));
            Comparacion.Add(new FilaComparacion("Margen", Pesos(b.Margen), Pesos(e.Margen), Delta(b.Margen, e.Margen, true)));
            Comparacion.Add(new FilaComparacion("Compras", Pesos(b.Compras), Pesos(e.Compras), Delta(b.Compras, e.Compras, false)));
            Comparacion.Add(new FilaComparacion("Centros sobrecargados", b.CentrosSobrecargados.ToString(),
                e.CentrosSobrecargados.ToString(), Delta(b.CentrosSobrecargados, e.CentrosSobrecargados, false)));
            Comparacion.Add(new FilaComparacion("Centro más cargado", $"{b.Cuello} ({b.CuelloUso:0} %)",
                $"{e.Cuello} ({e.CuelloUso:0} %)", Delta(b.CuelloUso, e.CuelloUso, false)));
            Comparacion.Add(new FilaComparacion("Líneas que no alcanzan su takt", $"{b.LineasNoAlcanzan} de {b.Lineas}",
                $"{e.LineasNoAlcanzan} de {e.Lineas}", Delta(b.LineasNoAlcanzan, e.LineasNoAlcanzan, false)));
            CentrosSim.Clear();
            foreach (var cs in r.Centros) CentrosSim.Add(new CentroSimRow { C = cs });
            Lectura.Clear();
            foreach (var l in r.Lectura) Lectura.Add(l);
            // With no centers in the result, the chart is set to null rather than left empty.
            Grafico = r.Centros.Count == 0 ? null : new Grafico
            {
                Titulo = "Carga de los centros",
                Subtitulo = "Uso de la semana más cargada: hoy y en el escenario",
                EsMoneda = false, Sufijo = " %", LineaReferencia = 100, RotuloReferencia = "100 %",
                Etiquetas = r.Centros.Select(x => x.Centro).ToList(),
                Series =
                {
                    new SerieGrafico { Nombre = "Hoy", Color = "#9E9E9E", Valores = r.Centros.Select(x => x.UsoBase).ToList() },
                    new SerieGrafico { Nombre = "Escenario", Color = "#0078D4", Valores = r.Centros.Select(x => x.UsoEscenario).ToList() },
                },
            };
            // A successful run clears any earlier error message.
            Estado = ""; EstadoEsError = false;
        }
        catch (Exception ex)
        {
            // The exception text is shown with the error flag set, so the view can style it as a
            // failure.
            Estado = "No se pudo simular: " + ex.Message; EstadoEsError = true;
        }
    }

    /// <summary>
    /// Returns 0 whenever LeerNumero cannot read the text, including null.
    /// </summary>
    internal static double Num(string? t) => LeerNumero(t, out var d) ? d : 0;
    internal static string Pesos(double v) => "$" + N0(v);
    internal static IBrush Delta(double b, double s, bool masEsMejor)
    {
        var d = s - b;
        // Differences under half a unit count as unchanged; base 10 and scenario 10.4 gives gray.
        if (Math.Abs(d) < 0.5) return Paleta.Gris;
        // Green when the direction matches the preferred one: base 100 and scenario 120 with
        // masEsMejor true is green, and red when it is false.
        return (d > 0) == masEsMejor ? Paleta.Verde : Paleta.Rojo;
    }
}
