/*
 * Computes production journal entries for a date range through AsientosProduccionService and shows
 * their lines, warnings, totals and balance check. Changing either date or the per-order switch
 * recalculates. Each run keeps its result in _r, and Exportar later writes that result. Before the
 * lines are shown, the code checks CierresService for a close of the period. In the consolidated
 * view, an approved close with exactly the same dates replaces the fresh result with the stored
 * one. Accounts are loaded once at construction, and saving them triggers a recalculation.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>
/// Comprobantes de diario a partir de los costos de los pedidos de producción: la
/// materia prima, la mano de obra directa, los costos indirectos y el terminado.
/// Se puede ver por pedido o consolidada, se exporta y se cierra el período
/// (pedir cierre / aprobar).
/// </summary>
public partial class AsientosProduccionViewModel : ViewModelBase
{
    /// <summary>El período del comprobante de producción.</summary>
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    /// <summary>false = consolidada; true = una por pedido.</summary>
    [ObservableProperty] private bool _porOrden;

    /// <summary>
    /// Status message for the view; EstadoEsError tells whether it reports a failure.
    /// </summary>
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    [ObservableProperty] private string _kpiMateriales = "";   // costo del material consumido
    [ObservableProperty] private string _kpiManoObra = "";      // mano de obra directa
    [ObservableProperty] private string _kpiIndirectos = "";    // costos indirectos
    [ObservableProperty] private string _kpiTerminado = "";     // lo terminado
    [ObservableProperty] private string _cuadre = "";           // si los asientos cuadran
    [ObservableProperty] private bool _cuadra = true;

    public ObservableCollection<LineaAsientoRow> Lineas { get; } = new();
    /// <summary>Las cuentas con las que arman los asientos, editables y guardables.</summary>
    public ObservableCollection<CuentaContableRow> Cuentas { get; } = new();
    /// <summary>Avisos del cálculo de estos comprobantes.</summary>
    public ObservableCollection<string> Avisos { get; } = new();
    /// <summary>
    /// Last computed (or stored) result; stays null until Calcular succeeds, and Exportar does
    /// nothing while it is null.
    /// </summary>
    private AsientosProduccionService.Resultado? _r;

    public AsientosProduccionViewModel()
    {
        var hoy = DateTime.Today;
        // Assigning the backing fields skips the change handlers, so the constructor calculates
        // only once, at its end.
        _desde = new DateTime(hoy.Year, hoy.Month, 1);
        _hasta = hoy;
        CargarCuentas();
        Calcular();
    }

    public bool SinLineas => Lineas.Count == 0;

    /// <summary>
    /// Set by Mes so that setting both dates triggers one calculation instead of two;
    /// OnPorOrdenChanged ignores it.
    /// </summary>
    private bool _cargando;

    partial void OnDesdeChanged(DateTime? value) { if (!_cargando) Calcular(); }
    partial void OnHastaChanged(DateTime? value) { if (!_cargando) Calcular(); }
    partial void OnPorOrdenChanged(bool value) => Calcular();

    [RelayCommand]
    private void Mes(string cual) // "anterior" o "actual"
    {
        var hoy = DateTime.Today;
        // With today on March 15, "anterior" gives February 1 through February's last day (March 1
        // minus one day), and "actual" gives March 1 through March 15. Any other value is treated
        // as "actual".
        var desde = cual == "anterior" ? new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-1)
                                       : new DateTime(hoy.Year, hoy.Month, 1);
        _cargando = true;
        Desde = desde;
        Hasta = cual == "anterior" ? desde.AddMonths(1).AddDays(-1) : hoy;
        _cargando = false;
        Calcular();
    }

    private void CargarCuentas()
    {
        Cuentas.Clear();
        foreach (var c in AsientosProduccionService.Cuentas())
            Cuentas.Add(new CuentaContableRow { Clave = c.Clave, Concepto = c.Concepto, Codigo = c.Codigo, Nombre = c.Nombre });
    }

    [RelayCommand]
    private void Calcular()
    {
        // Does nothing while either date is empty.
        if (Desde is not { } desde || Hasta is not { } hasta) return;
        // Returns before calculating, so the lines from the previous run stay on screen.
        if (hasta < desde) { Estado = "La fecha final es anterior a la inicial."; EstadoEsError = true; return; }
        try
        {
            _r = AsientosProduccionService.Calcular(desde.Date, hasta.Date, PorOrden);
            // Passes whether there are lines, so a close can only be requested for a period that
            // produced entries.
            var cierre = RevisarCierre("ASIENTOS", desde, hasta, _r.Lineas.Count > 0);
            // Only the consolidated view is replaced by the approved result; the per-order view
            // always shows the fresh calculation. If no stored result comes back, the fresh one
            // stays.
            if (cierre is not null && !PorOrden)
            {
                var viejo = CierresService.AsientosDe(cierre);
                if (viejo is not null) _r = viejo;
            }

            Lineas.Clear();
            // Marks the first row of each entry by comparing with the previous row's entry number,
            // so Asiento values 1, 1, 2 give true, false, true. This relies on lines of one entry
            // being consecutive.
            int ultimo = -1;
            foreach (var l in _r.Lineas)
            {
                Lineas.Add(new LineaAsientoRow { L = l, PrimeraDelAsiento = l.Asiento != ultimo });
                ultimo = l.Asiento;
            }
            Avisos.Clear();
            foreach (var a in _r.Avisos) Avisos.Add(a);
            KpiMateriales = "$" + InvComun.N0(_r.Materiales);
            KpiManoObra = "$" + InvComun.N0(_r.ManoObra);
            KpiIndirectos = "$" + InvComun.N0(_r.Indirectos);
            KpiTerminado = "$" + InvComun.N0(_r.Terminado);
            Cuadra = _r.Cuadra;
            // Empty when there are no lines; otherwise shows the entry count when debit and credit
            // match, or both totals when they differ.
            Cuadre = _r.Lineas.Count == 0 ? ""
                   : _r.Cuadra ? $"Cuadra: {_r.Asientos} asiento(s), debe y haber ${InvComun.N0(_r.TotalDebe)}"
                               : $"No cuadra: debe ${InvComun.N0(_r.TotalDebe)} y haber ${InvComun.N0(_r.TotalHaber)}";
            // SinLineas is computed from Lineas and is not notified by itself.
            OnPropertyChanged(nameof(SinLineas));
            Estado = "";
            EstadoEsError = false;
        }
        catch (Exception ex)
        {
            // The error is shown and written to Bitacora; collections already updated before the
            // failure are not restored.
            Estado = "No se pudo calcular: " + ex.Message;
            EstadoEsError = true;
            Bitacora.Escribir("Asientos de producción", ex);
        }
    }

    [ObservableProperty] private string _cierreTxt = "";
    [ObservableProperty] private IBrush _cierreColor = Paleta.Ambar;
    public bool HayCierre => CierreTxt.Length > 0;

    partial void OnCierreTxtChanged(string value) => OnPropertyChanged(nameof(HayCierre));

    /// <summary>
    /// Returns the close only when it is not pending and covers exactly d to h. A pending close or
    /// an overlapping close with other dates returns null but still sets the text and color.
    /// Requesting a close is allowed only when no close exists and there is data.
    /// </summary>
    private CierresService.Cierre? RevisarCierre(string tipo, DateTime d, DateTime h, bool hayDatos)
    {
        var c = CierresService.DelPeriodo(tipo, d, h);
        PuedePedirCierre = c == null && hayDatos;
        if (c == null) { CierreTxt = ""; return null; }
        if (c.Estado == "PENDIENTE")
        {
            CierreTxt = $"Esperando aprobación: {c.Periodo}, pedido por {c.PedidoPor}. Se aprueba en Aprobaciones y bitácora.";
            CierreColor = Paleta.Ambar;
            return null;
        }
        // Compares dates without time; a state other than "PENDIENTE" is treated as approved.
        bool mismo = c.Desde == d.Date && c.Hasta == h.Date;
        CierreTxt = mismo ? $"Cerrado y aprobado por {c.ResueltoPor}: se muestra lo aprobado ({c.Periodo}), que ya no cambia."
                          : $"Se cruza con un cierre aprobado ({c.Periodo}, por {c.ResueltoPor}): elige ese período para ver lo aprobado.";
        CierreColor = Paleta.Verde;
        return mismo ? c : null;
    }

    [ObservableProperty] private bool _puedePedirCierre;

    [RelayCommand]
    private void PedirCierre()
    {
        if (Desde is not { } d || Hasta is not { } h) return;
        // Only the error part of the reply is used. After a successful request, recalculating
        // shows the pending notice and disables a second request.
        var err = CierresService.Pedir("ASIENTOS", d, h).error;
        if (err != null) { Estado = err; EstadoEsError = true; return; }
        Estado = "Cierre pedido: otra persona con permiso de aprobar lo firma en Aprobaciones y bitácora.";
        EstadoEsError = false;
        Calcular();
    }

    /// <summary>Muestra u oculta la edición de las cuentas.</summary>
    [ObservableProperty] private bool _verCuentas;

    [RelayCommand]
    private void AlternarCuentas() => VerCuentas = !VerCuentas;

    [RelayCommand]
    private void GuardarCuentas()
    {
        // Saves in order and stops at the first error; accounts saved before it stay saved.
        foreach (var c in Cuentas)
        {
            var err = AsientosProduccionService.GuardarCuenta(c.Clave, c.Codigo, c.Nombre);
            if (err != null) { Estado = $"«{c.Concepto}»: {err}"; EstadoEsError = true; return; }
        }
        Estado = "Cuentas guardadas: los asientos ya las usan.";
        EstadoEsError = false;
        VerCuentas = false;
        Calcular();
    }

    [RelayCommand]
    private void Exportar(string? formato)
    {
        if (_r == null || Desde is not { } d || Hasta is not { } h) return;
        try
        {
            var nombre = $"Asientos de producción {d:dd-MM-yyyy} al {h:dd-MM-yyyy}";
            string destino;
            // Any value other than "CSV", null included, exports to xlsx.
            if (formato == "CSV")
            {
                destino = Carpetas.RutaLibre(nombre, ".csv");
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                File.WriteAllText(destino, AsientosProduccionService.Csv(_r), new System.Text.UTF8Encoding(true));
            }
            else
            {
                destino = Carpetas.RutaLibre(nombre, ".xlsx");
                AsientosProduccionService.ExportarExcel(_r, destino, d.Date, h.Date);
            }
            // The file is opened with the system only after it has been written; a failure in
            // either step goes to the catch below.
            Plataforma.AbrirEnSistema(destino);
            Estado = "Listo en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(destino);
            EstadoEsError = false;
        }
        catch (Exception ex)
        {
            Estado = "No se pudo exportar: " + ex.Message;
            EstadoEsError = true;
        }
    }
}
