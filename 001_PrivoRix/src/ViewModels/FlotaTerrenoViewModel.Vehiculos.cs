/*
 * Runs the field-fleet screen. One view model holds the date and vehicle filter, the grids and the
 * KPI texts that Cargar rebuilds from TerrenoService. It also holds five modal editors (vehicle
 * sheet, daily odometer entry, maintenance done, maintenance master, daily close) and a shared
 * confirmation prompt. Each editor opens only when PuedeEditar allows it and fills its own fields.
 * It saves through a service call that returns an error text or null, and on success closes, calls
 * Cargar and, in most cases, moves Pestania to the tab showing the record. The _cargando flag
 * stops property-change hooks from firing extra reloads while several filter values are set
 * together. The *Abierto flags feed PuedeRefrescarSolo and CerrarLoDeArriba.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// Flota de terreno: vehículos, kilometrajes, mantenciones, maestro y
    /// cierre operativo diario.
    /// </summary>
    public partial class FlotaTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        /// <summary>
        /// Tab indexes for Pestania. The save methods assign them after Cargar so the user lands on
        /// the grid that holds what was just stored.
        /// </summary>
        public const int PestaniaVehiculos = 0;
        public const int PestaniaKm = 1;
        public const int PestaniaMantenciones = 2;
        public const int PestaniaMaestro = 3;
        public const int PestaniaCierres = 4;

        // Este módulo vigila todas estas tablas (red multi-PC): si cambian y no
        // estás editando, se vuelve a leer. Lo que tienes abierto no se reemplaza.
        public bool PuedeRefrescarSolo => !VehAbierto && !KmAbierto && !MantAbierto && !PlanAbierto && !CierreAbierto && !ConfirmarAbierto;

        /// <summary>
        /// Background refreshes go through the same Cargar as the Cargar command, so the _cargando
        /// guard and the keep-selection logic apply to them too.
        /// </summary>
        public void Refrescar() => Cargar();
        public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
        {
            "terr_vehiculos", "terr_veh_km", "terr_veh_mantenciones",
            "terr_veh_planes", "terr_veh_cierres", "terr_veh_asignaciones"
        };

        /// <summary>
        /// Reentrancy guard. While true, Cargar returns at once, so assigning Desde, Hasta or
        /// VehiculoFiltro inside a batch does not trigger one database reload per property. Every
        /// path that sets it to true sets it back to false, including the catch block in Cargar.
        /// </summary>
        private bool _cargando;

        /// <summary>
        /// Index of the visible main tab. Compare it against the Pestania* constants.
        /// </summary>
        [ObservableProperty] private int _pestania;

        /// <summary>
        /// Status line written only through Aviso. EstadoEsError tells the view whether to show it
        /// as an error.
        /// </summary>
        [ObservableProperty] private string _estado = "";
        [ObservableProperty] private bool _estadoEsError;

        /// <summary>
        /// Period and vehicle filter for the odometer and maintenance grids. A null date is read as
        /// today inside Cargar. A VehiculoFiltro with Id 0 means all vehicles.
        /// </summary>
        [ObservableProperty] private DateTime? _desde;
        [ObservableProperty] private DateTime? _hasta;
        [ObservableProperty] private ComboItem? _vehiculoFiltro;
        public List<ComboItem> VehiculosFiltro { get; private set; } = new();

        /// <summary>
        /// Both flags are read from Session each time they are evaluated. PuedeEditar is copied
        /// into every grid row when Cargar builds the rows.
        /// </summary>
        public bool PuedeEditar => Session.HasPerm("terr_editar");
        public bool VerCostos => Session.HasPerm("terr_costos");

        public FlotaTerrenoViewModel()
        {
            // The defaults are the first day of the current month through today. They are set
            // under _cargando so the three change hooks do nothing, and a single Cargar runs at
            // the end.
            _cargando = true;
            var hoy = DateTime.Today;
            Desde = new DateTime(hoy.Year, hoy.Month, 1);
            Hasta = hoy;
            VehiculosFiltro = new List<ComboItem> { new(0, "(Todos los vehículos)") };
            VehiculoFiltro = VehiculosFiltro[0];
            _cargando = false;
            Cargar();
        }

        /// <summary>
        /// Every status message goes through here so that the text and its error flag always change
        /// together.
        /// </summary>
        private void Aviso(string t, bool e)
        {
            Estado = t;
            EstadoEsError = e;
        }

        /// <summary>
        /// Any filter change reloads the whole screen. Inside a batch these calls are absorbed by
        /// the _cargando guard.
        /// </summary>
        partial void OnDesdeChanged(DateTime? value) => Cargar();
        partial void OnHastaChanged(DateTime? value) => Cargar();
        partial void OnVehiculoFiltroChanged(ComboItem? value) => Cargar();

        [RelayCommand]
        private void PeriodoSemana()
        {
            var hoy = DateTime.Today;
            // Moves back to Monday. DayOfWeek counts Sunday as 0, so adding 6 and taking the
            // result modulo 7 gives the number of days since Monday. For a Wednesday (3), (3+6)%7
            // = 2, so the period starts two days earlier. For a Sunday (0), it gives 6.
            var iniSemana = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
            // Both dates change under the guard, so the screen loads once with the complete period
            // instead of once per date.
            _cargando = true;
            Desde = iniSemana;
            Hasta = hoy;
            _cargando = false;
            Cargar();
        }

        [RelayCommand]
        private void PeriodoMes()
        {
            var hoy = DateTime.Today;
            _cargando = true;
            Desde = new DateTime(hoy.Year, hoy.Month, 1);
            Hasta = hoy;
            _cargando = false;
            Cargar();
        }

        [RelayCommand]
        private void Cargar()
        {
            // A nested call during a batch assignment stops here.
            if (_cargando) return;
            try
            {
                using var cn = Db.Open();
                var desde = Desde ?? DateTime.Today;
                var hasta = Hasta ?? DateTime.Today;

                var vehiculos = TerrenoService.Vehiculos(cn, false);
                // The selected vehicle Id is captured before the list is rebuilt, so the same
                // vehicle can be selected again by Id in the fresh list.
                var elegido = VehiculoFiltro?.Id ?? 0L;
                var filtros = new List<ComboItem> { new(0, "(Todos los vehículos)") };
                filtros.AddRange(vehiculos.Select(v => new ComboItem(v.Id, v.Rotulo)));
                // Replacing the filter list and its selection would fire OnVehiculoFiltroChanged
                // and start a second Cargar. The guard suppresses that call. If the chosen vehicle
                // no longer appears, the selection falls back to the "all vehicles" item.
                _cargando = true;
                VehiculosFiltro = filtros;
                OnPropertyChanged(nameof(VehiculosFiltro));
                VehiculoFiltro = filtros.FirstOrDefault(c => c.Id == elegido) ?? filtros[0];
                _cargando = false;

                // The alert list is fetched once and reused for the alert grid, the per-vehicle
                // counts and the three alert KPIs.
                var alertas = TerrenoService.AlertasFlota(cn, null, 30);
                Alertas.Clear();
                foreach (var a in alertas)
                    Alertas.Add(new AlertaFlotaRow { A = a });

                Vehiculos.Clear();
                foreach (var v in vehiculos)
                    Vehiculos.Add(new VehiculoRow
                    {
                        V = v, PuedeEditar = PuedeEditar,
                        Avisos = alertas.Count(a => a.VehiculoId == v.Id),
                        Vencidos = alertas.Count(a => a.VehiculoId == v.Id && a.Vencido)
                    });
                // The active-vehicle count comes from the full list. Alerts split into overdue
                // (KVencidos) and the rest (KPronto), so both always add up to the alert total.
                KVehiculos = vehiculos.Count(v => v.Activo).ToString();
                KVencidos = alertas.Count(a => a.Vencido).ToString();
                KPronto = alertas.Count(a => !a.Vencido).ToString();

                // The odometer and maintenance queries use the period and the filtered vehicle Id,
                // where 0 means all. The alerts, plans and closes do not depend on the filter.
                var kms = TerrenoService.Kilometrajes(cn, desde, hasta, elegido);
                Kms.Clear();
                foreach (var k in kms)
                    Kms.Add(new KmRow { K = k, PuedeEditar = PuedeEditar });
                var recorridoTotal = kms.Sum(k => k.Recorrido);
                var combTotal = kms.Sum(k => k.Monto);
                KRecorrido = InvComun.N0(recorridoTotal) + " km";
                KCombustible = TerrenoComun.Pesos(combTotal);

                var mants = TerrenoService.Mantenciones(cn, desde, hasta, elegido);
                Mantenciones.Clear();
                foreach (var m in mants)
                    Mantenciones.Add(new MantencionRow { M = m, PuedeEditar = PuedeEditar });
                var mantTotal = mants.Sum(m => m.Monto);
                KMantenciones = TerrenoComun.Pesos(mantTotal);
                // Cost per km is fuel plus maintenance divided by distance. With 1,000 km, 200,000
                // in fuel and 100,000 in maintenance, it shows 300 per km. When there is no
                // distance, it shows a dash instead of dividing by zero.
                KCostoKm = recorridoTotal > 0
                    ? TerrenoComun.Pesos((combTotal + mantTotal) / recorridoTotal) + " por km"
                    : "—";

                // The count per plan includes only assignments marked Aplica that have a positive
                // interval. Machinery is checked on hours and road vehicles on km, and either kind
                // can also qualify on days. Plans with no entry in the dictionary get the "no
                // vehicle with an interval" text.
                Planes.Clear();
                // Cuántos vehículos tienen ese plan: si ninguno, muestra el aviso.
                var aplicados = TerrenoService.Vehiculos(cn, true)
                    .SelectMany(v => TerrenoService.Asignaciones(cn, v.Id)
                        // Las columnas de mantención pueden quedar vacías; cero cuenta como sin valor.
                        .Where(a => a.Aplica && ((v.EsMaquinaria ? a.CadaHoras : a.CadaKm) > 0 || a.CadaDias > 0)))
                    .GroupBy(a => a.PlanId)
                    .ToDictionary(g => g.Key, g => g.Count());
                foreach (var p in TerrenoService.Planes(cn))
                    Planes.Add(new PlanFlotaRow
                    {
                        P = p, PuedeEditar = PuedeEditar,
                        Vehiculos = aplicados.TryGetValue(p.Id, out int n)
                            ? (n == 1 ? "1 vehículo" : $"{n} vehículos") : "Sin vehículos con intervalo"
                    });

                // The history of daily closes is rebuilt from the service.
                Cierres.Clear();
                foreach (var cd in TerrenoService.Cierres(cn, 60))
                    Cierres.Add(new CierreFlotaRow { C = cd, PuedeEditar = PuedeEditar });

                // The today banner is always about the current date, not the filter. A closed day
                // wins over every other message. Otherwise it lists the plates still missing an
                // odometer entry today.
                var sinKm = TerrenoService.SinKilometraje(cn, DateTime.Today);
                var cerradoHoy = TerrenoService.DiaCerrado(cn, DateTime.Today);
                KHoy = cerradoHoy ? "El día de hoy ya está cerrado."
                    : sinKm.Count == 0 ? "Hoy todos los vehículos anotaron su kilometraje."
                    : "Hoy falta el kilometraje de: " + string.Join(", ", sinKm.Select(v => v.Patente)) + ".";
            }
            catch (Exception ex) { _cargando = false; Aviso("Error al cargar: " + ex.Message, true); }
        }

        /// <summary>
        /// Builds a vehicle combo with a placeholder of Id 0 at the top. It opens its own
        /// connection, so callers don't need one.
        /// </summary>
        private List<ComboItem> ComboVehiculos(string vacio)
        {
            var lista = new List<ComboItem> { new(0, vacio) };
            using var cn = Db.Open();
            lista.AddRange(TerrenoService.Vehiculos(cn, true).Select(v => new ComboItem(v.Id, v.Rotulo)));
            return lista;
        }

        /// <summary>
        /// Reads an optional number from a text box. Blank text gives 0 and unreadable text gives
        /// -1, so callers reject anything below 0. A typed negative value is rejected the same way.
        /// </summary>
        private static double Num(string t)
            => t.Trim().Length == 0 ? 0
             : InvComun.LeerNumero(t, out var v) ? v : -1;

        // ---- Vehículo ------------------------------------------------------

        /// <summary>True cuando no es maquinaria.</summary>
        public bool VEsVehiculo => !VEsMaquinaria;
        /// <summary>
        /// Switching kind also announces VEsVehiculo, so fields bound to either flag update
        /// together.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(VEsVehiculo))]
        private bool _vEsMaquinaria;

        [ObservableProperty] private string _vehTitulo = "";
        /// <summary>
        /// Null while the sheet is for a new vehicle. After the first successful GuardarVehiculo it
        /// holds the returned Id, so a retry after a later error updates that record.
        /// </summary>
        private long? _vehId;
        [ObservableProperty] private string _vPatente = "";
        [ObservableProperty] private string _vNombre = "";
        [ObservableProperty] private ComboItem? _vConductor;
        [ObservableProperty] private string _vKmInicial = "";
        [ObservableProperty] private DateTime? _vRevTecnica;
        [ObservableProperty] private DateTime? _vPermiso;
        [ObservableProperty] private DateTime? _vSeguro;
        [ObservableProperty] private bool _vActivo = true;
        [ObservableProperty] private string _vError = "";
        /// <summary>
        /// Refilled every time the vehicle sheet opens. The first item is the "no fixed driver"
        /// entry.
        /// </summary>
        public List<ComboItem> Conductores { get; private set; } = new();

        // Los intervalos tal como estaban al abrir: solo se escriben si quedaron distintos.
        private string _asignacionesAlAbrir = "";

        /// <summary>
        /// Unlike EditarVehiculo, creating a vehicle without permission explains why on the status
        /// line.
        /// </summary>
        [RelayCommand]
        private void NuevoVehiculo()
        {
            if (!PuedeEditar) { Aviso("Crear vehículos pide el permiso «Registrar y corregir (oficina)».", true); return; }
            AbrirVehiculo(null);
        }

        /// <summary>
        /// Tab inside the vehicle sheet. GuardarVeh moves it to 2 when a supply row fails, so the
        /// offending row becomes visible.
        /// </summary>
        [ObservableProperty] private int _vPestania;

        // Ficha propia: lo que cada vehículo ocupa y el costo por km/hora.
        [ObservableProperty] private string _vHorasInicial = "";
        [ObservableProperty] private string _vCostoKm = "";
        public string VCostoRepuestosTxt { get; private set; } = "";
        public string VCostoPorKmTxt { get; private set; } = "";
        /// <summary>
        /// Interval rows per maintenance plan, and supplies fitted to the vehicle. Both are cleared
        /// and refilled by AbrirVehiculo.
        /// </summary>
        public ObservableCollection<AsignacionFlotaRow> VAsignaciones { get; } = new();
        public ObservableCollection<InsumoFlotaRow> VInsumos { get; } = new();
        /// <summary>
        /// One list instance shared by every supply row as its plan combo. Index 0 is "(Ninguna)"
        /// with Id 0.
        /// </summary>
        private List<ComboItem> _planesFicha = new();

        /// <summary>
        /// This property is derived, so AvisarCostos raises its change by hand after VInsumos
        /// changes.
        /// </summary>
        public bool VHayInsumos => VInsumos.Count > 0;

        [RelayCommand]
        private void AgregarInsumo()
        {
            // New rows take the current kind, the first supply type and the first plan entry.
            // After AbrirVehiculo, that plan entry is "(Ninguna)".
            VInsumos.Add(new InsumoFlotaRow
            {
                EsMaquinaria = VEsMaquinaria, Planes = _planesFicha, Vm = this,
                Tipo = TerrenoService.TiposInsumo[0], Plan = _planesFicha.FirstOrDefault()
            });
        }

        /// <summary>
        /// Rows call this to remove themselves, so the totals are recomputed right away.
        /// </summary>
        public void QuitarInsumo(InsumoFlotaRow r)
        {
            VInsumos.Remove(r);
            AvisarCostos();
        }

        /// <summary>Totales en vivo: lo que sale en cada intervalo y cuánto cuesta el kilómetro o la hora.</summary>
        public void AvisarCostos()
        {
            // The totals are formatted for Chilean Spanish, with a dot between thousands and a
            // comma for decimals. For example, 1234.5 is shown as "$1.234,5 por kilómetro".
            var es = System.Globalization.CultureInfo.GetCultureInfo("es-CL");
            double total = VInsumos.Sum(i => i.Total);
            double porUnidad = VInsumos.Sum(i => i.PorUnidad);
            VCostoRepuestosTxt = TerrenoComun.Pesos(total);
            // PorUnidad is summed per supply row. A zero sum means no row has a usable interval
            // yet, so the user is told to fill one in.
            VCostoPorKmTxt = porUnidad > 0
                ? "$" + porUnidad.ToString("#,##0.#", es) + (VEsMaquinaria ? " por hora de uso" : " por kilómetro")
                : "Falta indicar cada cuánto se cambian";
            // These properties have plain setters, so each change notification is raised
            // explicitly.
            OnPropertyChanged(nameof(VCostoRepuestosTxt));
            OnPropertyChanged(nameof(VCostoPorKmTxt));
            OnPropertyChanged(nameof(VHayInsumos));
            // The loop runs over a snapshot because it replaces elements of VAsignaciones, and
            // replacing during a direct enumeration would throw. Each row whose repuestos text
            // changed is replaced with a new instance, so the collection raises a replace
            // notification the grid sees. Rows whose text stays the same are left as they are.
            foreach (var a in VAsignaciones.ToList())
            {
                double r = VInsumos.Where(i => i.Plan?.Id == a.PlanId).Sum(i => i.Total);
                int idx = VAsignaciones.IndexOf(a);
                string nuevo = r > 0 ? "Repuestos: " + TerrenoComun.Pesos(r) : "";
                if (a.Repuestos != nuevo)
                    VAsignaciones[idx] = new AsignacionFlotaRow
                    {
                        PlanId = a.PlanId, Nombre = a.Nombre, Aplica = a.Aplica,
                        CadaKm = a.CadaKm, CadaHoras = a.CadaHoras, CadaDias = a.CadaDias, Repuestos = nuevo
                    };
            }
        }

        /// <summary>
        /// Signature of the interval editor: PlanId, Aplica and the three interval texts per row,
        /// joined by "|". It compares the raw text, so retyping the same number with different
        /// formatting still counts as a change.
        /// </summary>
        private string FirmaAsignaciones()
            => string.Join("|", VAsignaciones.Select(a => $"{a.PlanId}:{a.Aplica}:{a.CadaKm}:{a.CadaHoras}:{a.CadaDias}"));

        /// <summary>
        /// Grid sources are cleared and refilled by Cargar, never reassigned, so the view keeps its
        /// bindings to the same instances.
        /// </summary>
        public ObservableCollection<VehiculoRow> Vehiculos { get; } = new();
        public ObservableCollection<AlertaFlotaRow> Alertas { get; } = new();
        public ObservableCollection<KmRow> Kms { get; } = new();
        public ObservableCollection<MantencionRow> Mantenciones { get; } = new();
        public ObservableCollection<PlanFlotaRow> Planes { get; } = new();
        public ObservableCollection<CierreFlotaRow> Cierres { get; } = new();

        /// <summary>
        /// Summary texts. They show "0" or a dash until the first successful load.
        /// </summary>
        [ObservableProperty] private string _kVehiculos = "0";
        [ObservableProperty] private string _kVencidos = "0";
        [ObservableProperty] private string _kPronto = "0";
        [ObservableProperty] private string _kRecorrido = "—";
        [ObservableProperty] private string _kCombustible = "—";
        [ObservableProperty] private string _kCostoKm = "—";
        [ObservableProperty] private string _kMantenciones = "—";
        [ObservableProperty] private string _kHoy = "";

        /// <summary>
        /// While any *Abierto flag is set, PuedeRefrescarSolo is false and background refreshes are
        /// skipped.
        /// </summary>
        [ObservableProperty] private bool _vehAbierto;
        /// <summary>
        /// Without permission the click is ignored without a message.
        /// </summary>
        public void EditarVehiculo(VehiculoRow v) { if (PuedeEditar) AbrirVehiculo(v.V); }
        private void AbrirVehiculo(TerrenoService.Vehiculo? v)
        {
            // The combos are refreshed on every open. A driver that is not in the list falls back
            // to the first entry, "(Sin conductor fijo)".
            Conductores = TerrenoComun.ComboTrabajadores(true, "(Sin conductor fijo)");
            OnPropertyChanged(nameof(Conductores));
            _vehId = v?.Id;
            VehTitulo = v == null ? "Nuevo vehículo" : "Vehículo " + v.Patente;
            VPatente = v?.Patente ?? "";
            VNombre = v?.Nombre ?? "";
            VConductor = Conductores.FirstOrDefault(c => c.Id == (v?.ConductorId ?? 0)) ?? Conductores[0];
            // Local formatter that turns zero into an empty box, so an unset interval reads as
            // blank instead of "0".
            string N0(double x) => x > 0 ? InvComun.N0(x) : "";
            // The starting odometer of an existing vehicle is shown even when it is 0. Starting
            // hours only apply to machinery.
            VKmInicial = v == null ? "" : InvComun.N0(v.KmInicial);
            VRevTecnica = v?.RevTecnica;
            VPermiso = v?.Permiso;
            VSeguro = v?.Seguro;
            VActivo = v?.Activo ?? true;
            VError = "";
            // The kind is set before the supply rows are built because each row copies it, and
            // Cada reads CadaHoras or CadaKm according to it.
            VEsMaquinaria = v?.EsMaquinaria ?? false;
            VHorasInicial = v != null && v.EsMaquinaria ? InvComun.N0(v.HorasInicial) : "";
            double costoKm = 0;
            if (v != null) costoKm = TerrenoService.CostoKm(v.Id);
            VCostoKm = costoKm > 0 ? InvComun.N0(costoKm) : "";
            VAsignaciones.Clear();
            VInsumos.Clear();
            VPestania = 0;
            using (var cn = Db.Open())
            {
                _planesFicha = new() { new(0, "(Ninguna)") };
                _planesFicha.AddRange(TerrenoService.Planes(cn).Where(p => p.Activo).Select(p => new ComboItem(p.Id, p.Nombre)));
                var instalados = v == null ? new List<TerrenoService.InsumoVeh>() : TerrenoService.Insumos(cn, v.Id);
                foreach (var i in instalados)
                    VInsumos.Add(new InsumoFlotaRow
                    {
                        Id = i.Id, EsMaquinaria = VEsMaquinaria, Planes = _planesFicha, Vm = this,
                        Tipo = i.Tipo, Descripcion = i.Descripcion,
                        Cantidad = InvComun.N0(i.Cantidad), Costo = i.CostoNeto > 0 ? InvComun.N0(i.CostoNeto) : "",
                        Cada = N0(VEsMaquinaria ? i.CadaHoras : i.CadaKm),
                        Plan = _planesFicha.FirstOrDefault(p => p.Id == (i.PlanId ?? 0)) ?? _planesFicha[0]
                    });
                // A new vehicle queries assignments with Id 0, so the editor can still list every
                // plan for a vehicle not yet saved.
                foreach (var a in TerrenoService.Asignaciones(cn, v?.Id ?? 0))
                    VAsignaciones.Add(new AsignacionFlotaRow
                    {
                        PlanId = a.PlanId, Nombre = a.Plan, Aplica = a.Aplica,
                        CadaKm = N0(a.CadaKm), CadaHoras = N0(a.CadaHoras), CadaDias = N0(a.CadaDias)
                    });
            }
            // Totals are computed once the rows exist. The signature is taken after that, and it
            // ignores the repuestos text that AvisarCostos may change.
            AvisarCostos();
            _asignacionesAlAbrir = FirmaAsignaciones();
            VehAbierto = true;
        }
        /// <summary>
        /// Closing discards the edits. Nothing is written until GuardarVeh.
        /// </summary>
        [RelayCommand] private void CerrarVeh() => VehAbierto = false;

        [RelayCommand]
        private void GuardarVeh()
        {
            // Every check on typed numbers, including each interval row, runs before any write, so
            // a typing error leaves the database untouched.
            double km = Num(VKmInicial);
            double horas = Num(VHorasInicial);
            if (km < 0 || horas < 0) { VError = "El kilometraje y las horas iniciales son números."; return; }
            var intervalos = new List<(long PlanId, bool Aplica, double Km, double Horas, int Dias)>();
            foreach (var a in VAsignaciones)
            {
                double ck = Num(a.CadaKm), ch = Num(a.CadaHoras), cd = Num(a.CadaDias);
                if (ck < 0 || ch < 0 || cd < 0) { VError = "Revisa los intervalos de «" + a.Nombre + "»: son números."; return; }
                // The days value is cast to int, which drops any fraction.
                intervalos.Add((a.PlanId, a.Aplica, ck, ch, (int)cd));
            }

            // The service gets km or hours according to kind, with 0 for the one that does not
            // apply. An error stops the save before the costs, intervals and supplies are written.
            var (id, err) = TerrenoService.GuardarVehiculo(_vehId, VPatente, VNombre, VConductor?.Id,
                VEsMaquinaria ? 0 : km, VRevTecnica, VPermiso, VSeguro, VActivo,
                VEsMaquinaria, VEsMaquinaria ? horas : 0);
            if (err != null) { VError = err; return; }
            _vehId = id;

            double costoKm = 0;
            // A blank cost is stored as 0. This check runs after the vehicle itself is already
            // saved.
            if (VCostoKm.Trim().Length > 0 && !InvComun.LeerNumero(VCostoKm, out costoKm))
            { VError = "El costo por kilómetro es un número."; return; }
            var okCosto = TerrenoService.FijarCostoKm(id, costoKm); if (okCosto != null) { VError = okCosto; return; }
            // Intervals are rewritten only when the editor's signature differs from the one
            // captured on open.
            if (FirmaAsignaciones() != _asignacionesAlAbrir)
            {
                var okAsig = TerrenoService.GuardarAsignaciones(id, intervalos);
                if (okAsig != null) { VError = okAsig; return; }
            }
            var instalados = new List<TerrenoService.InsumoNuevo>();
            foreach (var ins in VInsumos)
            {
                // LeerOk accepts blanks as 0 but rejects unreadable or negative values. The first
                // bad row switches the sheet to the supplies tab.
                if (!LeerOk(ins.Cantidad, out double cant) || !LeerOk(ins.Costo, out double costo) || !LeerOk(ins.Cada, out double plazo))
                { VPestania = 2; VError = "Revisa «" + ins.Tipo + "»: cantidad, costo y cada cuánto son números."; return; }
                // The interval goes to the km or hours slot according to kind. A plan Id of 0, the
                // "(Ninguna)" entry, is sent as null.
                instalados.Add(new TerrenoService.InsumoNuevo(ins.Id, ins.Tipo ?? "", ins.Descripcion, cant, costo,
                    VEsMaquinaria ? 0 : plazo, VEsMaquinaria ? plazo : 0, ins.Plan?.Id > 0 ? ins.Plan.Id : null, ""));
            }
            var okInsumos = TerrenoService.GuardarInsumos(id, instalados);
            if (okInsumos != null) { VPestania = 2; VError = okInsumos; return; }

            // The sheet closes only after every part has been stored. It then reloads so the grids
            // and alerts reflect the new data.
            VehAbierto = false;
            Cargar();
            Aviso("Vehículo guardado.", false);
        }

        /// <summary>
        /// Unlike Num, this treats null or blank as a valid 0 and rejects negatives itself.
        /// </summary>
        private static bool LeerOk(string t, out double v)
        {
            v = 0;
            if ((t ?? "").Trim().Length == 0) return true;
            return InvComun.LeerNumero(t, out v) && v >= 0;
        }

        // ---- Kilometraje diario ---------------------------------------------

        /// <summary>True cuando no es maquinaria.</summary>
        public bool KEsVehiculo => !KEsMaquinaria;
        /// <summary>
        /// Set from the selected vehicle in OnKVehiculoChanged. The form shows an hours box or a km
        /// box to match.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(KEsVehiculo))]
        private bool _kEsMaquinaria;
        [ObservableProperty] private bool _kmAbierto;

        [ObservableProperty] private string _kUltimo = "";
        [ObservableProperty] private ComboItem? _kVehiculo;
        [ObservableProperty] private DateTime? _kFecha;
        [ObservableProperty] private string _kKm = "";
        [ObservableProperty] private string _kHoras = "";
        [ObservableProperty] private string _kLitros = "";
        [ObservableProperty] private string _kMonto = "";
        [ObservableProperty] private ComboItem? _kObra;
        [ObservableProperty] private string _kNota = "";
        [ObservableProperty] private string _kError = "";
        /// <summary>
        /// Shared by the odometer and maintenance dialogs. Each one rebuilds the list when it
        /// opens.
        /// </summary>
        public List<ComboItem> VehiculosActivos { get; private set; } = new();
        public List<ComboItem> ObrasVigentes { get; private set; } = new();

        [RelayCommand]
        private void AbrirKm()
        {
            if (!PuedeEditar) { Aviso("Anotar kilometraje desde la oficina pide el permiso «Registrar y corregir (oficina)».", true); return; }
            VehiculosActivos = ComboVehiculos("(Elige el vehículo)");
            OnPropertyChanged(nameof(VehiculosActivos));
            ObrasVigentes = TerrenoComun.ComboObras(true, "(Sin obra)");
            OnPropertyChanged(nameof(ObrasVigentes));
            // The vehicle in the grid filter is preselected if it is in the list. Otherwise the
            // placeholder stays and the user must choose.
            KVehiculo = VehiculosActivos.FirstOrDefault(v => v.Id == (VehiculoFiltro?.Id ?? 0) && v.Id > 0) ?? VehiculosActivos[0];
            KFecha = DateTime.Today;
            KKm = ""; KHoras = ""; KLitros = ""; KMonto = "";
            KObra = ObrasVigentes[0];
            KNota = ""; KError = "";
            KmAbierto = true;
        }

        partial void OnKVehiculoChanged(ComboItem? value)
        {
            // The placeholder or an empty choice resets the hint and falls back to the
            // road-vehicle layout.
            if (value == null || value.Id <= 0) { KUltimo = ""; KEsMaquinaria = false; return; }
            // Lo que ya está anotado: para que no se digite menos que eso.
            using var cn = Db.Open();
            var vh = TerrenoService.Vehiculos(cn, false).FirstOrDefault(x => x.Id == value.Id);
            // Aparato o vehículo se decide aquí: las columnas del formulario lo siguen.
            KEsMaquinaria = vh?.EsMaquinaria ?? false;
            // The hint joins Marca with the UltimoKm date when there is one, formatted as
            // day-month-year.
            KUltimo = vh != null ? "Último registro: " + vh.Marca + (vh.UltimoKm is DateTime d ? $" ({d:dd-MM-yyyy})" : "") : "";
        }

        [RelayCommand] private void CerrarKm() => KmAbierto = false;

        [RelayCommand]
        private void GuardarKm()
        {
            // Blank fields go in as 0, and the service applies its own rules to the values. An
            // unpicked vehicle is sent as Id 0.
            double km = Num(KKm), hr = Num(KHoras), lit = Num(KLitros), monto = Num(KMonto);
            if (km < 0 || hr < 0 || lit < 0 || monto < 0) { KError = "Lo que marca, los litros y el monto son números."; return; }
            var (_, err) = TerrenoService.RegistrarKm(KVehiculo?.Id ?? 0, KFecha ?? DateTime.Today,
                km, lit, monto, KObra?.Id, null, KNota, hr);
            if (err != null) { KError = err; return; }
            KmAbierto = false;
            Cargar();
            Pestania = PestaniaKm;
            Aviso("Registro anotado.", false);
        }

        /// <summary>
        /// Deletion waits for the confirmation prompt. The grid reloads whether or not the service
        /// reports an error, and the outcome goes to the status line.
        /// </summary>
        public void PedirQuitarKm(KmRow k)
        {
            if (!PuedeEditar) return;
            Confirmar($"¿Quitar el kilometraje del {k.FechaTxt} de {k.Vehiculo}?", "Quitar", () =>
            {
                var err = TerrenoService.QuitarKm(k.K.Id);
                Cargar();
                Aviso(err ?? "Registro quitado.", err != null);
            });
        }

        // ---- Mantención hecha ------------------------------------------------

        [ObservableProperty] private bool _mantAbierto;

        [ObservableProperty] private string _mMarcaTitulo = "Kilometraje";
        [ObservableProperty] private string _mantTitulo = "Mantención hecha";
        [ObservableProperty] private ComboItem? _mVehiculo;
        [ObservableProperty] private ComboItem? _mPlan;
        [ObservableProperty] private DateTime? _mFecha;
        [ObservableProperty] private string _mKm = "";
        [ObservableProperty] private string _mCosto = "";
        [ObservableProperty] private string _mDetalle = "";
        [ObservableProperty] private string _mTaller = "";
        [ObservableProperty] private string _mError = "";
        [ObservableProperty] private string _mRepuestos = "";
        public List<ComboItem> PlanesActivos { get; private set; } = new();
        /// <summary>
        /// Null for a new maintenance record. It holds the Id while correcting an existing one,
        /// which switches GuardarMant to EditarMantencion and stops the cost from being prefilled.
        /// </summary>
        private long? _mantId;

        [RelayCommand]
        private void AbrirMant()
        {
            // The edit state is cleared before the permission check, so a later save cannot go to
            // a previously edited record.
            _mantId = null;
            MantTitulo = "Mantención hecha";
            if (!PuedeEditar) { Aviso("Anotar una mantención pide el permiso «Registrar y corregir (oficina)».", true); return; }
            VehiculosActivos = ComboVehiculos("(Elige el vehículo)");
            OnPropertyChanged(nameof(VehiculosActivos));
            var lista = new List<ComboItem> { new(0, "(Otra: descríbela abajo)") };
            using (var cn = Db.Open())
                lista.AddRange(TerrenoService.Planes(cn).Where(p => p.Activo).Select(p => new ComboItem(p.Id, p.Nombre)));
            PlanesActivos = lista;
            OnPropertyChanged(nameof(PlanesActivos));
            MKm = ""; MCosto = ""; MDetalle = ""; MTaller = ""; MError = "";
            MFecha = DateTime.Today;
            // Plan Id 0 means a free-text maintenance described in the detail field.
            MPlan = lista[0];
            // Setting the vehicle fires OnMVehiculoChanged, which fills the current reading and
            // the parts cost for the new record.
            MVehiculo = VehiculosActivos.FirstOrDefault(v => v.Id == (VehiculoFiltro?.Id ?? 0) && v.Id > 0) ?? VehiculosActivos[0];
            MantAbierto = true;
        }

        /// <summary>Abre la mantención para corregirla; así sale de las que programó la misma máquina sin que se dupliquen.</summary>
        public void EditarMant(MantencionRow m)
        {
            if (!PuedeEditar) return;
            // Order matters. AbrirMant resets every field and clears _mantId, so the Id is set
            // afterwards. After that, vehicle changes no longer prefill the cost, and the stored
            // values overwrite what the change hooks filled in.
            AbrirMant();
            _mantId = m.M.Id;
            MantTitulo = "Corregir la mantención";
            var vh = VehiculosActivos.FirstOrDefault(v => v.Id == m.M.VehiculoId);
            if (vh != null) MVehiculo = vh;
            else
            {
                // The record's vehicle may be missing from the combo list, so it is appended to
                // keep it selectable.
                VehiculosActivos = VehiculosActivos.Append(new ComboItem(m.M.VehiculoId, m.M.Patente)).ToList();
                OnPropertyChanged(nameof(VehiculosActivos));
                MVehiculo = VehiculosActivos[^1];
            }
            // The same is done for a plan that is no longer offered among the active ones.
            if (m.M.PlanId is long pid && PlanesActivos.FirstOrDefault(p => p.Id == pid) == null)
            {
                PlanesActivos = PlanesActivos.Append(new ComboItem(pid, m.M.Plan)).ToList();
                OnPropertyChanged(nameof(PlanesActivos));
            }
            MPlan = PlanesActivos.FirstOrDefault(p => p.Id == (m.M.PlanId ?? 0)) ?? PlanesActivos[0];
            MFecha = m.M.Fecha;
            // Machinery records keep hours, so a positive Horas value is shown in place of Km.
            MKm = InvComun.N0(m.M.Horas > 0 ? m.M.Horas : m.M.Km);
            MCosto = m.M.Monto > 0 ? InvComun.N0(m.M.Monto) : "";
            MDetalle = m.M.Nota ?? "";
            MTaller = m.M.Taller;
            MError = "";
        }

        // Al cambiar el vehículo se muestra lo que marca ahora; al cambiar el vehículo o la
        // mantención, se muestra lo que traen los repuestos de esa ficha.
        partial void OnMVehiculoChanged(ComboItem? value)
        {
            // The placeholder is ignored, and so is an Id the service no longer returns.
            if (value == null || value.Id <= 0) return;
            using var cn = Db.Open();
            var vh = TerrenoService.Vehiculos(cn, false).FirstOrDefault(x => x.Id == value.Id);
            if (vh == null) return;
            MMarcaTitulo = vh.EsMaquinaria ? "Horas del horómetro" : "Kilometraje";
            // The box is filled with the vehicle's current reading, in hours or km according to
            // its kind. While editing, EditarMant overwrites it right after.
            MKm = InvComun.N0(vh.EsMaquinaria ? vh.HorasActual : vh.KmActual);
            CalcularRepuestos();
        }
        partial void OnMPlanChanged(ComboItem? value) => CalcularRepuestos();

        private void CalcularRepuestos()
        {
            // Both a real vehicle and a real plan are needed. Any other case leaves the hint
            // empty.
            MRepuestos = "";
            if (MVehiculo is not { Id: > 0 } v || MPlan is not { Id: > 0 } p) return;
            double repuestos;
            using (var cn = Db.Open()) repuestos = TerrenoService.CostoRepuestosMantencion(cn, v.Id, p.Id);
            if (repuestos <= 0) return;
            MRepuestos = "Repuestos de esta mantención según la ficha del vehículo: " + TerrenoComun.Pesos(repuestos) + " neto.";
            // Si no se ha tocado el costo, queda prellenado pero se puede cambiar.
            if (_mantId is null && MCosto.Trim().Length == 0)
                MCosto = InvComun.N0(repuestos);
        }

        [RelayCommand] private void CerrarMant() => MantAbierto = false;

        /// <summary>
        /// Blank text counts as 0. Unreadable text becomes -1 through Num and is rejected here.
        /// </summary>
        [RelayCommand]
        private void GuardarMant()
        {
            double km = Num(MKm), costo = Num(MCosto);
            if (km < 0 || costo < 0) { MError = "El kilometraje y el costo son números."; return; }
            // Correcting and registering call different service methods. Registration returns a
            // pair, and only its error part is used.
            var err = _mantId is long id
                ? TerrenoService.EditarMantencion(id, MVehiculo?.Id ?? 0, MPlan?.Id, MFecha ?? DateTime.Today,
                    km, costo, MDetalle, MTaller)
                : TerrenoService.RegistrarMantencion(MVehiculo?.Id ?? 0, MPlan?.Id, MFecha ?? DateTime.Today,
                    km, costo, MDetalle, MTaller).Item2;
            if (err != null) { MError = err; return; }
            MantAbierto = false;
            Cargar();
            Pestania = PestaniaMantenciones;
            // The message reads _mantId after Cargar, which does not reset it, so it still tells a
            // correction from a new record.
            Aviso(_mantId is null ? "Mantención anotada." : "Mantención corregida.", false);
        }

        /// <summary>
        /// Same confirm-then-reload flow as for odometer entries.
        /// </summary>
        public void PedirQuitarMant(MantencionRow m)
        {
            if (!PuedeEditar) return;
            Confirmar($"¿Quitar la mantención «{m.Plan}» del {m.FechaTxt} ({m.Vehiculo})?", "Quitar", () =>
            {
                var err = TerrenoService.QuitarMantencion(m.M.Id);
                Cargar();
                Aviso(err ?? "Mantención quitada.", err != null);
            });
        }

        // ---- Maestro de mantenciones ------------------------------------------------

        [ObservableProperty] private bool _planAbierto;
        [ObservableProperty] private string _planTitulo = "";
        /// <summary>
        /// Null while creating a master entry. Otherwise it holds the Id of the entry being edited.
        /// </summary>
        private long? _planId;
        [ObservableProperty] private string _pNombre = "";
        [ObservableProperty] private string _pCadaKm = "";
        [ObservableProperty] private string _pCadaDias = "";
        [ObservableProperty] private string _pCadaHoras = "";
        [ObservableProperty] private bool _pActivo = true;
        [ObservableProperty] private string _pError = "";

        [RelayCommand]
        private void NuevoPlan()
        {
            if (!PuedeEditar) { Aviso("El maestro de mantenciones pide el permiso «Registrar y corregir (oficina)».", true); return; }
            _planId = null;
            PlanTitulo = "Nueva mantención del maestro";
            PNombre = ""; PCadaKm = ""; PCadaHoras = ""; PCadaDias = ""; PActivo = true; PError = "";
            PlanAbierto = true;
        }

        public void EditarPlan(PlanFlotaRow p)
        {
            if (!PuedeEditar) return;
            _planId = p.P.Id;
            PlanTitulo = p.P.Nombre;
            PNombre = p.P.Nombre;
            // Zero intervals are shown as empty boxes. Days are written without thousand
            // separators.
            PCadaKm = p.P.CadaKm > 0 ? InvComun.N0(p.P.CadaKm) : "";
            PCadaDias = p.P.CadaDias > 0 ? p.P.CadaDias.ToString() : "";
            PCadaHoras = p.P.CadaHoras > 0 ? InvComun.N0(p.P.CadaHoras) : "";
            PActivo = p.P.Activo; PError = "";
            PlanAbierto = true;
        }

        [RelayCommand] private void CerrarPlan() => PlanAbierto = false;

        [RelayCommand]
        private void GuardarPlan()
        {
            // Unreadable text reads as -1, which the service rejects as negative.
            double km = Num(PCadaKm), horas = Num(PCadaHoras); int dias = (int)Num(PCadaDias);
            // The service receives the Id, so it decides between creating and updating.
            var (_, err) = TerrenoService.GuardarPlan(_planId, PNombre, km, dias, PActivo, horas);
            if (err != null) { PError = err; return; }
            PlanAbierto = false;
            Cargar();
            Pestania = PestaniaMaestro;
            Aviso("Maestro de mantenciones actualizado.", false);
        }

        // ---- Cierre operativo diario ---------------------------------------------

        [ObservableProperty] private bool _cierreAbierto;
        /// <summary>
        /// Changing the date recomputes CFaltan through OnCFechaChanged.
        /// </summary>
        [ObservableProperty] private DateTime? _cFecha;
        [ObservableProperty] private string _cNota = "";
        [ObservableProperty] private string _cError = "";

        /// <summary>Avisa qué vehículos no anotaron kilometraje ese día; no
        /// decide nada, porque si faltan hay que explicarlo igual.</summary>
        [ObservableProperty] private string _cFaltan = "";

        [RelayCommand]
        private void AbrirCierre()
        {
            if (!PuedeEditar) { Aviso("El cierre operativo pide el permiso «Registrar y corregir (oficina)».", true); return; }
            // The date goes through null before today. The generated setter skips the change hook
            // when the value is the same, so this forces CFaltan to be recomputed even if CFecha
            // already held today.
            CNota = ""; CError = ""; CFecha = null;
            CFecha = DateTime.Today;
            CierreAbierto = true;
        }

        partial void OnCFechaChanged(DateTime? value)
        {
            // With no date there is nothing to check, so the warning is cleared.
            if (value is null) { CFaltan = ""; return; }
            using var cn = Db.Open();
            var sinKm = TerrenoService.SinKilometraje(cn, value.Value);
            CFaltan = sinKm.Count == 0
                ? "Todos los vehículos anotaron su kilometraje ese día."
                : "Sin kilometraje ese día: " + string.Join(", ", sinKm.Select(v => v.Patente))
                    + ". Para cerrar igual, explica por qué en la nota.";
        }

        [RelayCommand] private void CerrarCierre() => CierreAbierto = false;

        [RelayCommand]
        private void GuardarCierre()
        {
            // The note is sent whether or not vehicles are missing. Any required explanation is up
            // to the service.
            var err = TerrenoService.CerrarDia(CFecha ?? DateTime.Today, CNota);
            if (err != null) { CError = err; return; }
            CierreAbierto = false;
            Cargar();
            Pestania = PestaniaCierres;
            Aviso($"Día {(CFecha ?? DateTime.Today):dd-MM-yyyy} cerrado.", false);
        }

        /// <summary>
        /// Reopening a day also goes through the confirmation prompt.
        /// </summary>
        public void PedirReabrir(CierreFlotaRow c)
        {
            if (!PuedeEditar) return;
            Confirmar("¿Reabrir el día " + c.FechaTxt + "? Volverá a admitir registros de kilometraje.", "Reabrir", () =>
            {
                var err = TerrenoService.ReabrirDia(c.C.Fecha);
                Cargar();
                Aviso(err ?? "Día reabierto.", err != null);
            });
        }

        // ---- Confirmación ----------------------------------------------------

        [ObservableProperty] private bool _confirmarAbierto;
        [ObservableProperty] private string _confirmarTexto = "";
        [ObservableProperty] private string _confirmarBoton = "Aceptar";
        /// <summary>
        /// The action waiting for confirmation. It is set only by Confirmar and cleared on accept
        /// or cancel.
        /// </summary>
        private Action? _alConfirmar;

        /// <summary>
        /// Only one prompt can be pending. A new call replaces the earlier action.
        /// </summary>
        private void Confirmar(string texto, string boton, Action accion)
        {
            ConfirmarTexto = texto;
            ConfirmarBoton = boton;
            _alConfirmar = accion;
            ConfirmarAbierto = true;
        }

        [RelayCommand]
        private void CancelarConfirmar() { ConfirmarAbierto = false; _alConfirmar = null; }

        [RelayCommand]
        private void AceptarConfirmar()
        {
            // The prompt closes and the action is cleared before it runs. If the action calls
            // Confirmar again, the new prompt and action are kept.
            ConfirmarAbierto = false;
            var a = _alConfirmar;
            _alConfirmar = null;
            a?.Invoke();
        }

        /// <summary>Cierra lo que esté encima, de arriba hacia abajo. False
        /// si no había nada que cerrar.</summary>
        public bool CerrarLoDeArriba()
        {
            // The prompt is checked first because it sits above every editor. The editors follow,
            // from close down to vehicle sheet. Only one layer closes per call.
            if (ConfirmarAbierto) CancelarConfirmar();
            else if (CierreAbierto) CierreAbierto = false;
            else if (PlanAbierto) PlanAbierto = false;
            else if (MantAbierto) MantAbierto = false;
            else if (KmAbierto) KmAbierto = false;
            else if (VehAbierto) VehAbierto = false;
            else return false;
            return true;
        }
    }
}
