/*
 * Builds the fleet dashboard and its two dialogs, one to log mileage or hours and one to record a
 * maintenance. Cargar opens a connection and reads the fleet alerts, this month's mileage records,
 * the plans and the vehicles. It turns each vehicle into a sorted card carrying its own alerts and
 * fills the counter strings. AbrirKm or AbrirMantencion store the chosen vehicle in _veh and reset
 * their dialog's fields. The matching Guardar method validates the input, calls TerrenoService,
 * closes the dialog, reloads and reports through Aviso.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

using static PrivoRix.ViewModels.TerrenoComun;

namespace PrivoRix.ViewModels;

/// <summary>El tablero de la flota.</summary>
public partial class FlotaTableroViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// An outside refresh is allowed only while neither dialog is open, so a reload never runs
    /// while a dialog is being filled in.
    /// </summary>
    public bool PuedeRefrescarSolo => !KmAbierto && !MantAbierta;

    public void Refrescar() => Cargar();

    /// <summary>
    /// The permission is checked on every read, but each card copies the value once, when Cargar
    /// builds it.
    /// </summary>
    public bool PuedeEditar => Session.HasPerm("terr_editar");
    /// <summary>
    /// These are the tables the board reads: vehicles, the mileage log and maintenances.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        ["terr_vehiculos", "terr_veh_km", "terr_veh_mantenciones"];
    public ObservableCollection<TarjetaVehiculo> Vehiculos { get; } = [];

    /// <summary>
    /// The counters are strings bound as text, and each starts at "0" until the first load.
    /// </summary>
    [ObservableProperty] private string _kVehiculos = "0";
    [ObservableProperty] private string _kAlDia = "0";
    [ObservableProperty] private string _kPorVencer = "0";
    [ObservableProperty] private string _kVencidos = "0";
    /// <summary>
    /// This stays a dash when the session lacks the cost permission.
    /// </summary>
    [ObservableProperty] private string _kCombustible = "—";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    /// <summary>
    /// This navigation callback may be null, and then the three IrA commands do nothing.
    /// </summary>
    private readonly Action<string>? _irA;

    // ---- Anotar kilometraje / horas ----
    [ObservableProperty] private bool _kmAbierto;
    [ObservableProperty] private string _kmTitulo = "";
    [ObservableProperty] private string _kmSalida = "";
    [ObservableProperty] private string _kmRotulo = "Kilometraje de llegada";
    [ObservableProperty] private string _kmValor = "";
    [ObservableProperty] private string _kmLitros = "";
    [ObservableProperty] private string _kmMonto = "";
    [ObservableProperty] private DateTime? _kmFecha;
    [ObservableProperty] private ComboItem? _kmObra;
    [ObservableProperty] private ComboItem? _kmQuien;
    [ObservableProperty] private string _kmError = "";
    public List<ComboItem> ObrasCombo { get; private set; } = [];
    public List<ComboItem> PersonasCombo { get; private set; } = [];

    // ---- Registrar mantención ----
    [ObservableProperty] private bool _mantAbierta;
    [ObservableProperty] private string _mantTitulo = "";
    [ObservableProperty] private ComboItem? _mPlan;
    [ObservableProperty] private DateTime? _mFecha;
    [ObservableProperty] private string _mCosto = "";
    [ObservableProperty] private string _mDetalle = "";
    [ObservableProperty] private string _mTaller = "";
    [ObservableProperty] private string _mError = "";
    [ObservableProperty] private string _mToca = "";
    public List<ComboItem> PlanesCombo { get; private set; } = [];

    /// <summary>
    /// This is the vehicle of whichever dialog was opened last. Both Abrir methods set it, and both
    /// Guardar methods read it and return silently while it is null. Closing a dialog does not
    /// clear it.
    /// </summary>
    private TerrenoService.Vehiculo? _veh;


    /// <summary>
    /// The constructor loads right away, so building the view model already opens a database
    /// connection.
    /// </summary>
    public FlotaTableroViewModel(Action<string>? irA = null) { _irA = irA; Cargar(); }

    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    [RelayCommand]
    private void IrAVehiculos() => _irA?.Invoke("Vehículos y maquinaria");

    [RelayCommand]
    private void IrAKilometraje() => _irA?.Invoke("Kilometraje y combustible");

    [RelayCommand]
    private void IrAMantenciones() => _irA?.Invoke("Mantenciones");

    [RelayCommand]
    private void Cargar()
    {
        // Any failure during loading, whether the connection, a query or building the cards, ends
        // up as an error status instead of an exception.
        try
        {
            using var c = Db.Open();
            var alertas = TerrenoService.AlertasFlota(c, null, 30);
            // Lo que se ha andado este mes, para el costo aproximado en pesos.
            var desde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            List<TerrenoService.RegistroKm> km =
                TerrenoService.Kilometrajes(c, desde, DateTime.Today, 0);

            // The cards are cleared before they are rebuilt, so if a later step throws, the board
            // stays empty.
            Vehiculos.Clear();
            // Los avisos de mantención son los que llevan el nombre de un plan (los demás son papeles).
            var planes = TerrenoService.Planes(c).Select(p => p.Nombre).ToHashSet();
            var tarjetas = TerrenoService.Vehiculos(c, true)
                .Select(v => new TarjetaVehiculo
                {
                    V = v,
                    PuedeEditar = PuedeEditar,
                    ProximaMantencion = alertas.Where(a => a.VehiculoId == v.Id && planes.Contains(a.Asunto))
                        .Select(a => "Próxima mantención: " + a.Asunto + " · " + a.Detalle)
                        .FirstOrDefault() ?? "Sin mantenciones por vencer",
                    Avisos = alertas.Where(a => a.VehiculoId == v.Id)
                                    .Select(a => new AvisoVehiculo
                                        {
                                            Texto  = a.Asunto + ": " + a.Detalle,
                                            Vencido = a.Vencido,
                                        })
                                    .ToList(),
                })
                // Vencido primero, después los que tienen avisos, luego vehículos antes que maquinaria y por patente.
                .OrderByDescending(t => t.Vencido)
                .ThenByDescending(t => t.ConAvisos)
                .ThenBy(t => t.V.EsMaquinaria)
                .ThenBy(t => t.Patente)
                .ToList();
            // Cards are added one by one because Vehiculos is a get-only observable collection
            // that the view is bound to.
            foreach (var t in tarjetas) Vehiculos.Add(t);

            KVehiculos = tarjetas.Count.ToString();
            KAlDia     = tarjetas.Count(t => t.AlDia).ToString();
            // This counts "due soon" as cards that have alerts but none overdue, so a card with an
            // overdue alert is counted only under KVencidos.
            KPorVencer = tarjetas.Count(t => t.ConAvisos && !t.Vencido).ToString();
            KVencidos  = tarjetas.Count(t => t.Vencido).ToString();
            // The fuel figure sums Monto over this month's mileage records.
            KCombustible = Session.HasPerm("terr_costos")
                ? Pesos(km.Sum(k => k.Monto))   // sin permiso, eso no se ve
                : "—";
        }
        catch (Exception ex) { Aviso("Error al cargar: " + ex.Message, true); }
    }

    // ---------------- Anotar kilometraje / horas ----------------
    public void AbrirKm(TarjetaVehiculo t)
    {
        // Without edit permission, the dialog stays closed and the reason is shown in the status.
        if (!PuedeEditar)
        { Aviso("Anotar pide el permiso «Registrar y corregir (oficina)».", true); return; }
        _veh = t.V;
        // The combo lists are rebuilt on every open with a placeholder entry first. Because they
        // are plain lists with a private setter, the view is told about the change by hand.
        ObrasCombo   = TerrenoComun.ComboObras(true, "(Sin obra)");
        PersonasCombo = TerrenoComun.ComboTrabajadores(true, "(Nadie en particular)");
        OnPropertyChanged(nameof(ObrasCombo));
        OnPropertyChanged(nameof(PersonasCombo));

        KmTitulo  = t.Patente + " · " + t.Nombre;
        // The start point depends on the vehicle. Machinery shows the hour meter, a vehicle with a
        // positive KmActual shows its last arrival, and any other vehicle is marked as a first
        // record.
        KmSalida  = t.V.EsMaquinaria
            ? "El horómetro marcaba " + InvComun.N0(t.V.HorasActual) + " horas."
            : t.V.KmActual > 0
                ? "Salida: " + InvComun.N0(t.V.KmActual) + " km (la última llegada)."
                : "Primer registro de este vehículo.";
        KmRotulo  = t.V.EsMaquinaria ? "Horas que marca ahora el horómetro"
                                     : "Kilometraje de llegada";
        KmValor = ""; KmLitros = ""; KmMonto = ""; KmFecha = DateTime.Today; KmError = "";
        KmObra    = ObrasCombo[0];
        // The person defaults to the vehicle's driver, or to the placeholder when no entry
        // matches.
        KmQuien   = PersonasCombo.FirstOrDefault(p => p.Id == (t.V.ConductorId ?? 0))
                    ?? PersonasCombo[0];
        KmAbierto = true;
    }

    [RelayCommand]
    private void CerrarKm() => KmAbierto = false;

    [RelayCommand]
    private void GuardarKm()
    {
        // Num turns a blank field into 0 and unreadable text into -1. This lets blank litres and
        // amount through, rejects text like "abc", and makes a blank reading fail the check that
        // it is positive.
        double Num(string s)
        { if (s.Trim().Length == 0) return 0; return InvComun.LeerNumero(s, out var d) ? d : -1; }

        if (_veh is null) return;
        double medida = Num(KmValor), litros = Num(KmLitros), monto = Num(KmMonto);
        if (medida <= 0)
        { KmError = _veh.EsMaquinaria ? "Escribe las horas que marca el horómetro."
                                      : "Escribe el kilometraje de llegada."; return; }
        if (litros < 0 || monto < 0) { KmError = "Los litros y el monto son números."; return; }

        string? err;
        // Machinery sends the reading as the last argument with 0 km. Other vehicles send it as km
        // with 0 in the last argument. A placeholder worksite or person, whose Id is 0 or less, is
        // sent as null.
        if (_veh.EsMaquinaria)
            (_, err) = TerrenoService.RegistrarKm(
                _veh.Id, KmFecha ?? DateTime.Today,
                0, litros, monto,
                KmObra?.Id > 0 ? KmObra!.Id : null,
                KmQuien?.Id > 0 ? KmQuien!.Id : null,
                "", medida);
        else
            (_, err) = TerrenoService.RegistrarKm(
                _veh.Id, KmFecha ?? DateTime.Today,
                medida, litros, monto,
                KmObra?.Id > 0 ? KmObra!.Id : null,
                KmQuien?.Id > 0 ? KmQuien!.Id : null,
                "", 0);

        // On a service error, the dialog stays open and shows the message.
        if (err != null) { KmError = err; return; }
        KmAbierto = false;
        // Reloading makes the card show the new reading.
        Cargar();
        Aviso(_veh.Patente + ": registro anotado.", false);
    }

    // ---------------- Registrar mantención ----------------
    public void AbrirMantencion(TarjetaVehiculo t)
    {
        if (!PuedeEditar)
        { Aviso("Registrar mantenciones pide el permiso «Registrar y corregir (oficina)».", true); return; }
        _veh = t.V;

        using (var c = Db.Open())
        {
            // The list starts with an Id 0 entry for work that is not in the catalogue, followed
            // only by the active plans.
            PlanesCombo = new List<ComboItem> { new(0, "(Otra reparación o trabajo)") }
                .Concat(TerrenoService.Planes(c).Where(p => p.Activo)
                    .Select(p => new ComboItem(p.Id, p.Nombre))).ToList();
        }
        OnPropertyChanged(nameof(PlanesCombo));

        MantTitulo = "Mantención de " + t.Patente + " · " + t.Nombre;
        // Cuál es el aviso que tiene este vehículo, para que elija de una.
        MToca = t.Avisos.Count > 0
            ? "Le toca: " + string.Join(" · ", t.Avisos.Select(a => a.Texto))
            : "No tiene mantenciones pendientes.";

        // The first active plan whose name appears in any of the card's alert texts, ignoring
        // case, is preselected. If none appears, the Id 0 entry is used.
        MPlan = PlanesCombo.FirstOrDefault(p => p.Id > 0
                    && t.Avisos.Any(a => a.Texto.Contains(p.Nombre, StringComparison.OrdinalIgnoreCase)))
                ?? PlanesCombo[0];
        MFecha = DateTime.Today;
        MCosto = ""; MDetalle = ""; MTaller = ""; MError = "";
        MantAbierta = true;
    }

    [RelayCommand]
    private void CerrarMant() => MantAbierta = false;

    [RelayCommand]
    private void GuardarMant()
    {
        if (_veh is null) return;
        double costo = 0;
        // A blank cost counts as 0, and only text that does not parse is rejected.
        if (MCosto.Trim().Length > 0 && !InvComun.LeerNumero(MCosto, out costo))
        { MError = "El costo es un número (neto)."; return; }
        // Without a catalogue plan, the description needs at least 3 characters after trimming.
        if ((MPlan is null || MPlan.Id <= 0) && MDetalle.Trim().Length < 3)
        { MError = "Elige la mantención del maestro o describe el trabajo."; return; }

        var (_, err) = TerrenoService.RegistrarMantencion(
            _veh.Id, MPlan?.Id > 0 ? MPlan!.Id : null, MFecha ?? DateTime.Today,
            _veh.EsMaquinaria ? _veh.HorasActual : _veh.KmActual,
            costo, MDetalle, MTaller);
        if (err != null) { MError = err; return; }
        MantAbierta = false;
        Cargar();
        Aviso(_veh.Patente + ": mantención registrada. El aviso se apaga solo.", false);
    }

    /// <summary>Cierra la mantención o la anotación que esté abierta, de arriba para abajo;
    /// devuelve false si no había nada abierto.</summary>
    public bool CerrarLoDeArriba()
    {
        // The maintenance dialog is checked first, so only one dialog closes per call.
        if (MantAbierta) MantAbierta = false;
        else if (KmAbierto) KmAbierto = false;
        else return false;
        return true;
    }
}
