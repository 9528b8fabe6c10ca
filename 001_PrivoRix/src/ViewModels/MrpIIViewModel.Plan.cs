using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// El plan semanal y las cuentas en toda esta pantalla, en una misma foto:
///   · con todo lo que <b>hay que producir</b>, semana a semana;
///   · el <b>pronóstico</b> de cada producto, con el método que lo calcula;
///   · los <b>materiales</b> que hacen falta por semana;
///   · la <b>capacidad</b> de cada línea y su uso por semana;
///   · el <b>ritmo</b> con el <b>takt</b> de cada línea y su carga;
///   · las <b>finanzas</b> de cada semana: venta, costo, margen y compras.
/// «Lanzar» crea las órdenes de producción de la semana elegida. El plan se recalcula al cambiar algo.
/// </summary>
public partial class MrpIIViewModel : ViewModelBase
{
    /// <summary>La pestaña visible; se conserva cuando el plan se recalcula.</summary>
    [ObservableProperty] private int _pestania;

    private bool _cargando;

    // --- Producir -------------------------------------------------------------

    public List<string> Encabezados { get; private set; } = new();
    public ObservableCollection<PlanFila> Plan { get; } = new();

    // --- Materiales -----------------------------------------------------------

    public ObservableCollection<MaterialFila> Materiales { get; } = new();

    // --- Capacidad ------------------------------------------------------------

    public ObservableCollection<CapacidadFila> Capacidad { get; } = new();

    // --- Ritmo (takt y carga de cada línea) -----------------------------------

    public ObservableCollection<RitmoFila> Ritmo { get; } = new();
    /// <summary>La carga de cada línea que tiene takt, en gráfico.</summary>
    [ObservableProperty] private Grafico? _graficoRitmo;
    /// <summary>Todavía no hay nada para comparar: hace falta el plan de producción.</summary>
    [ObservableProperty] private bool _ritmoVacio;

    [ObservableProperty] private ComboItem? _semanaLanzar;                 // la semana a la que se le crean las órdenes
    public List<ComboItem> SemanasCombo { get; private set; } = new();

    // --- Finanzas (plata que sale y plata que entra) --------------------------

    /// <summary>Venta prometida, costo de manufactura y compras por semana — el plan vuelto plata.</summary>
    public ObservableCollection<FinanzasFila> Finanzas { get; } = new();
    [ObservableProperty] private Grafico? _graficoCapacidad;
    /// <summary>Ventas vs. costo estimado vs. compras: una semana mala se ve antes de que llegue.</summary>
    [ObservableProperty] private Grafico? _graficoFinanzas;
    [ObservableProperty] private string _kpiProducir = "";
    [ObservableProperty] private string _kpiPorLanzar = "";
    [ObservableProperty] private string _kpiFaltan = "";
    [ObservableProperty] private string _kpiSobrecarga = "";
    [ObservableProperty] private string _kpiMargen = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _conPronostico = true;

    /// <summary>Los métodos de pronóstico para toda la empresa; «Automático» deja elegir el que mejor acierta.</summary>
    public IReadOnlyList<OpcionMetodoPronostico> MetodosEmpresa { get; } = new[]
    {
        new OpcionMetodoPronostico("AUTO", "Automático: el que mejor acierta (tendencia, estacionalidad…)"),
        new OpcionMetodoPronostico("PROMEDIO", "Promedio de las últimas 6 semanas"),
 };

    /// <summary>Todo lo que hay que producir, con el pronóstico propio como comparación.</summary>
    public ObservableCollection<PronosticoFila> Pronosticos { get; } = new();
    [ObservableProperty] private PronosticoFila? _pronosticoSel;
    [ObservableProperty] private PronosticoService.Vista _pronosticoVista;
    [ObservableProperty] private Grafico? _graficoMeses;
    [ObservableProperty] private string _pronosticoLectura = "";
    [ObservableProperty] private string _pronosticoComparacion = "";
    [ObservableProperty] private string _kpiPronostico = "";
    [ObservableProperty] private bool _sinPronosticos;

    public MrpIIViewModel()
    {
        Calcular();
    }

    /// <summary>Llega cuando se cambia una celda de la pestaña Producir. Si el plan cambia, todo se recalcula.</summary>
    public void GuardarCelda(PlanCelda c)
    {
        // Edits that arrive while the screen is being loaded are ignored, so filling the grid
        // never writes fixings back.
        if (_cargando) return;
        var txt = (c.Texto ?? "").Trim();
        double? cant = null;
        if (txt.Length > 0)
        {
                 if (!InvComun.LeerNumero(txt, out var v) || v < 0)
            {
                Estado = "Escribe una cantidad (0 o más), o deja la celda vacía para producir lo que se pide.";
                EstadoEsError = true;
            
                 return;
            }

            cant = v;
        }

        // El usuario no escribió nada ni había fijado la celda: no hay nada que guardar.
        if (cant is null && !c.Fijado) return;
        // The 0.0005 tolerance absorbs rounding from the displayed number: a fixed cell retyped
        // with the same value saves nothing.
        if (cant is { } x1 && Math.Abs(x1 - c.PlanInicial) < 0.0005 && c.Fijado) return;   // dejó el cambio tal cual estaba guardado
        // An unfixed cell that matches demand would only create a fixing equal to what the plan
        // already does, so it is skipped.
        if (cant is { } x && Math.Abs(x - c.Demanda) < 0.0005 && !c.Fijado) return;        // escribió lo mismo que pide: no hay fijación que guardar

        // c.Semana indexes the same 8 weeks starting today; the index must stay within 0 to 7 or
        // the lookup throws.
        var semana = MrpIIService.Semanas(DateTime.Today, 8)[c.Semana];
        // A null quantity removes the fixing, so that week goes back to producing what is
        // demanded.
        var err = MrpIIService.Fijar(c.ProductoId, semana, cant);
        if (err is not null) { Estado = err; EstadoEsError = true; return; }

        // El plan cambió: toda la pantalla se recalcula con la cifra fijada (no se recalcula por celda)
        var pest = Pestania;   // Calcular() reconstruye las pestañas: esta vista vuelve a su panel
        Calcular();
        Pestania = pest;
        Estado = cant is null
            ? "Esa semana vuelve a producir lo que se pide."
            : "Plan actualizado: materiales, capacidad y plata se recalcularon.";
        EstadoEsError = false;
    }

    /// <summary>Cambia la regla de planeación de un producto y recalcula el plan.</summary>
    private void CambiarEstrategia(PlanFila f, string clave)
    {
        var err = MrpIIService.FijarEstrategia(f.F.ProductoId, clave);
        if (err is not null) { Estado = err; EstadoEsError = true; return; }
        // First throws if the key is not among the strategies; the key reaching here is expected
        // to be one of them.
        var nombre = MrpIIService.Estrategias.First(e => e.Item1 == clave).Item2;
        // The recalculation is posted to the UI thread instead of run inline, so it happens after
        // the current handler returns and not in the middle of it.
        Dispatcher.UIThread.Post(() =>
        {
            var pest = Pestania;   // Calcular() reconstruye las pestañas: esta vista vuelve a su panel
            Calcular();
            Pestania = pest;
            Estado = $"«{f.Nombre}» ahora es «{nombre.ToLowerInvariant()}»: el plan se recalculó.";
            EstadoEsError = false;
        });
    }

    partial void OnConPronosticoChanged(bool value)
    {
        // Changes made while loading are ignored, to avoid recalculating again from inside
        // Calcular().
        if (_cargando) return;
        var pest = Pestania;
        Calcular();
        Pestania = pest;
    }

    partial void OnPronosticoSelChanged(PronosticoFila? value)
    {
        MostrarPronostico();
    }

    /// <summary>Cambió el método de la empresa: el plan de producción y el pronóstico se vuelven a hacer con él.</summary>
    public OpcionMetodoPronostico? MetodoEmpresaSel
    {
        // On first read it takes the method saved for the company, falls back to the first option
        // («AUTO») if none matches, and is cached afterwards.
        get => _metodoEmpresa ??= MetodosEmpresa.FirstOrDefault(m => m.Clave == PronosticoService.MetodoEmpresa()) ?? MetodosEmpresa[0];
        set
        {
            // Choosing the same method again, or clearing the choice, neither saves nor
            // recalculates.
            if (value is null || value.Clave == MetodoEmpresaSel.Clave) return;
            _metodoEmpresa = value;
            // It is saved before the recalculation so that Calcular() plans with the new method.
            PronosticoService.GuardarMetodoEmpresa(value.Clave);
            OnPropertyChanged(nameof(MetodoEmpresaSel));
            // During loading only the value is kept and saved; the recalculation is left to the
            // load already running.
            if (_cargando) return;
            var pest = Pestania;   // Calcular() reconstruye las pestañas: esta vista vuelve a su panel
            Calcular();
            Pestania = pest;
        }
    }
    private OpcionMetodoPronostico? _metodoEmpresa;

    /// <summary>Llena el panel del pronóstico: los productos con pronóstico, de mayor a menor, y el resumen por
    /// método.</summary>
    private void CargarPronosticos(List<MrpIIService.FilaPlan> plan)
    {
        // The product id is remembered before the list is rebuilt, so the same product stays
        // selected if it is still there.
        var sel = PronosticoSel?.F.ProductoId;
        Pronosticos.Clear();
        // Only products with forecast info are listed, from the largest total forecast over the
        // horizon to the smallest.
        foreach (var f in plan.Where(f => f.PronosticoInfo is not null).OrderByDescending(f =>
             f.PronosticoSemanas.Sum()))
            Pronosticos.Add(new PronosticoFila { F = f });
        SinPronosticos = Pronosticos.Count == 0;
        // El resumen cuenta los productos por método.
        var met = Pronosticos.GroupBy(p => p.Metodo).OrderByDescending(g => g.Count())
 .Select(g => $"{g.Count()} {g.Key.ToLowerInvariant()}");
        // With no products the summary is left empty instead of joining zero groups.
        KpiPronostico = Pronosticos.Count == 0 ? "" : string.Join(" · ", met);
        // If the previous product is gone the first one is chosen; with an empty list the
        // selection becomes null.
        PronosticoSel = Pronosticos.FirstOrDefault(p => p.F.ProductoId == sel) ?? Pronosticos.FirstOrDefault();
        MostrarPronostico();
    }

    /// <summary>«Lanzar» crea las órdenes de producción de la semana elegida; lo ya lanzado no se toca.</summary>
    [RelayCommand]
 private void Lanzar()
    {
        // The permission is checked before anything is created; without it the plan is not
        // touched.
        if (!Session.HasPerm("prod_ordenes"))
        {
            Estado = "Crear órdenes de producción pide el permiso «Órdenes de producción».";
            EstadoEsError = true;
            return;
        }
        // With no week chosen, week 0 is used, the first week of the horizon.
        var sem = (int)(SemanaLanzar?.Id ?? 0);
        var (lan, err) = MrpIIService.LanzarSemana(DateTime.Today, sem, Session.SucursalId, ConPronostico);
        // It recalculates even on error, because some orders may have been created before the
        // failure.
        Calcular();
        Estado = err is null
            ? (lan == 0 ? "Esa semana ya tiene todas sus órdenes." : $"Se crearon {lan} orden(es) de producción para {SemanaLanzar?.Nombre}: ya están en la Planta.")
            : "No se pudieron crear todas las órdenes: " + err;
        EstadoEsError = err is not null;
    }
}
