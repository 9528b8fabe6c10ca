/*
 * Settles piece-rate pay per worker for a date range and lets the user edit the per-stage,
 * optionally per-product rates that the settlement uses. Changing either date, choosing a month,
 * and saving or deleting a rate all end in Liquidar. Liquidar asks TratosService for the
 * settlement, replaces it with an approved closing's settlement when one matches the range
 * exactly, and refills the Operarios and SinTarifa collections. RevisarCierre sets the closing
 * banner and decides whether a closing can be requested. A modal editor builds its combo lists
 * when it opens and writes through TratosService.Guardar, and Exportar writes the settlement held
 * in _l to an xlsx file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using static PrivoRix.Services.TratosService;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// Pago a trato: liquida lo que corresponde a cada operario en el período, según la tarifa
    /// por etapa (y, si la hay, por producto) que se configura acá mismo.
    /// </summary>
    public partial class TratosViewModel : ViewModelBase
    {
        /// <summary>
        /// While true, the date-change handlers skip settling, so code that sets both dates
        /// together settles only once, after the full range is in place, never on a half-updated
        /// range.
        /// </summary>
        bool _cargando;
        [ObservableProperty] private DateTime? _desde;
        [ObservableProperty] private DateTime? _hasta;
        [ObservableProperty] private string _estado = "";
        [ObservableProperty] private bool _estadoEsError;
        [ObservableProperty] private string _total = "";
        /// <summary>
        /// Settlement currently shown, which is either the calculated one or an approved one
        /// swapped in; Exportar writes exactly this object.
        /// </summary>
        Liquidacion? _l;
        [ObservableProperty] private bool _puedePedirCierre;

        public ObservableCollection<TarifaTratoRow> Tarifas { get; } = new();
        public ObservableCollection<OperarioTratoRow> Operarios { get; } = new();
        public ObservableCollection<SinTarifaRow> SinTarifa { get; } = new();

        public TratosViewModel()
        {
            var hoy = DateTime.Today;
            // Defaults to the current month so far: first day of the month through today.
            _cargando = true;
            Desde = new DateTime(hoy.Year, hoy.Month, 1);
            Hasta = hoy;
            _cargando = false;
            CargarTarifas();
            Liquidar();
        }

        partial void OnDesdeChanged(DateTime? value)
        {
            if (!_cargando) Liquidar();
        }

        partial void OnHastaChanged(DateTime? value)
        {
            if (!_cargando) Liquidar();
        }

        /// <summary>
        /// These computed flags raise no notifications of their own, so CargarTarifas and Liquidar
        /// raise them after changing the collections.
        /// </summary>
        public bool HaySinTarifa => SinTarifa.Count > 0;
        public bool SinOperarios => Operarios.Count == 0;
        public bool SinTarifas => Tarifas.Count == 0;

        [RelayCommand]
        void Mes(string? cual)
        {
            var hoy = DateTime.Today;
            // Example: on the 15th of March, "anterior" gives 1 February through the day before 1
            // March, the last day of February; any other value gives 1 March through today.
            var d = cual == "anterior" ? new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-1) : new DateTime(hoy.Year, hoy.Month, 1);
            _cargando = true;
            Desde = d;
            Hasta = cual == "anterior" ? d.AddMonths(1).AddDays(-1) : hoy;
            _cargando = false;
            Liquidar();
        }

        void CargarTarifas()
        {
            Tarifas.Clear();
            foreach (var t in Services.TratosService.Tarifas(false)) Tarifas.Add(new TarifaTratoRow { T = t });
            OnPropertyChanged(nameof(SinTarifas));
        }

        [RelayCommand]
        void Liquidar()
        {
            // Clearing either date returns without settling, so the lists keep their previous
            // contents.
            if (Desde is not { } desde || Hasta is not { } hasta) return;
            try
            {
                _l = Services.TratosService.Liquidar(desde.Date, hasta.Date);
                // Whether a closing can be requested depends on the calculated settlement having
                // workers, checked before any approved settlement replaces it.
                var cierre = RevisarCierre("TRATOS", desde, hasta, _l.Operarios.Count > 0);
                // RevisarCierre returns a closing only when it is approved and its dates match
                // exactly, so only then does the stored, approved settlement replace the
                // calculated one.
                if (cierre is not null && CierresService.LiquidacionDe(cierre) is { } aprobada) _l = aprobada;
                Operarios.Clear();
                foreach (var o in _l.Operarios) Operarios.Add(new OperarioTratoRow { O = o });
                SinTarifa.Clear();
                // Uncovered entries are grouped by stage, giving one row per stage: the first
                // entry supplies the stage, Productos counts the entries and Unidades sums them.
                // For example, entries of 10 and 5 units give Productos 2 and Unidades 15.
                foreach (var g in _l.SinTarifa.GroupBy(s => s.EtapaId))
                    SinTarifa.Add(new SinTarifaRow { S = g.First(), Productos = g.Count(), Unidades = g.Sum(x => x.Unidades) });
                Total = _l.Operarios.Count == 0 ? ""
                    : $"Total a pagar a trato: ${InvComun.N0(_l.Total)} entre {_l.Operarios.Count} operario(s)";
                OnPropertyChanged(nameof(HaySinTarifa));
                OnPropertyChanged(nameof(SinOperarios));
            }
            catch (Exception ex)
            {
                // On failure the collections keep whatever they held, and the exception is logged
                // in addition to being shown.
                Estado = "No se pudo liquidar: " + ex.Message;
                EstadoEsError = true;
                PrivoRix.Services.Bitacora.Escribir("Pago a trato", ex);
            }
        }

        [ObservableProperty] private string _cierreTxt = "";
        [ObservableProperty] private IBrush _cierreColor = Paleta.Ambar;
        public bool HayCierre => CierreTxt.Length > 0;
        partial void OnCierreTxtChanged(string value) => OnPropertyChanged(nameof(HayCierre));

        /// <summary>
        /// Si el período tiene un cierre aprobado con las mismas fechas, se devuelve para mostrar
        /// lo aprobado; si está pendiente o sólo se cruza con otro, se avisa y se sigue con lo calculado.
        /// </summary>
        CierresService.Cierre? RevisarCierre(string tipo, DateTime d, DateTime h, bool hayDatos)
        {
            var prev = CierresService.DelPeriodo(tipo, d, h);
            // A closing can be requested only when none exists for the period and there is
            // something to pay.
            PuedePedirCierre = prev is null && hayDatos;
            if (prev is null) { CierreTxt = ""; return null; }
            // A pending closing shows an amber notice, and the calculated figures are still
            // displayed.
            if (prev.Estado == "PENDIENTE")
            {
                CierreTxt = $"Esperando aprobación: {prev.Periodo}, pedido por {prev.PedidoPor}. Se aprueba en Aprobaciones y bitácora.";
                CierreColor = Paleta.Ambar;
                return null;
            }
            // Only the date parts are compared. An approved closing that merely overlaps the range
            // returns null, so the calculated figures stay on screen.
            var exacto = prev.Desde == d.Date && prev.Hasta == h.Date;
            CierreTxt = exacto
                ? $"Cerrado y aprobado por {prev.ResueltoPor}: se muestra lo aprobado ({prev.Periodo}), que ya no cambia."
                : $"Se cruza con un cierre aprobado ({prev.Periodo}, por {prev.ResueltoPor}): elige ese período para ver lo aprobado.";
            CierreColor = Paleta.Verde;
            return exacto ? prev : null;
        }

        [RelayCommand] private void PedirCierre()
        {
            if (Desde is not { } d || Hasta is not { } h) return;
            // Pedir returns a pair whose second item is an error text; when that text is non-null,
            // it is shown and nothing else happens.
            if (CierresService.Pedir("TRATOS", d, h) is var (_, err) && err is not null) { Estado = err; EstadoEsError = true; return; }
            Estado = "Cierre pedido: otra persona con permiso de aprobar lo firma en Aprobaciones y bitácora.";
            EstadoEsError = false;
            // Settling again makes RevisarCierre find the new pending closing, which shows its
            // notice and turns off PuedePedirCierre.
            Liquidar();
        }

        /// <summary>
        /// Las listas de etapas y productos se arman recién al abrir una tarifa.
        /// </summary>
        public List<ComboItem> Etapas { get; private set; } = new();
        public List<ComboItem> Productos { get; private set; } = new();
        static readonly ComboItem TodosLosProductos = new(0, "Todos los productos (tarifa general de la etapa)");

        void PrepararListas()
        {
            Etapas = Services.FabricaService.Etapas(true).Select(e => new ComboItem(e.Id, e.Nombre)).ToList();
            using var c = Db.Open();
            // The list starts with the Id 0 entry, which stands for a rate that applies to the
            // whole stage, followed by up to 5000 active products ordered by name.
            Productos = new List<ComboItem> { TodosLosProductos }.Concat(Db
                .Query(c, "SELECT id, nombre FROM productos WHERE activo = 1 ORDER BY nombre LIMIT 5000")
                .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? ""))).ToList();
            OnPropertyChanged(nameof(Etapas));
            OnPropertyChanged(nameof(Productos));
        }

        [ObservableProperty] private bool _modalAbierto;
        [ObservableProperty] private string _tituloModal = "";
        [ObservableProperty] private string _errorModal = "";
        [ObservableProperty] private ComboItem? _etapaElegida;
        [ObservableProperty] private ComboItem? _productoElegido;
        [ObservableProperty] private string _montoTxt = "";
        [ObservableProperty] private bool _activa = true;
        /// <summary>
        /// Id of the rate being edited, or null for a new one. Guardar passes it through, and
        /// Eliminar with null only closes the modal.
        /// </summary>
        long? _editando;

        [RelayCommand]
        void Nueva()
        {
            PrepararListas();
            _editando = null;
            TituloModal = "Una tarifa nueva";
            ErrorModal = "";
            // With no stages this is null, and Guardar then refuses to save.
            EtapaElegida = Etapas.FirstOrDefault();
            ProductoElegido = TodosLosProductos;
            MontoTxt = "";
            Activa = true;
            ModalAbierto = true;
        }

        public void Abrir(TarifaTratoRow r)
        {
            PrepararListas();
            _editando = r.T.Id;
            TituloModal = "Tarifa de «" + r.Etapa + "»";
            ErrorModal = "";
            EtapaElegida = Etapas.FirstOrDefault(e => e.Id == r.T.EtapaId);
            // A rate whose product is inactive or beyond the cap is not in the list, so its product
            // is added for this opening and saving keeps its scope.
            var pid = r.T.ProductoId ?? 0;
            if (pid > 0 && Productos.All(p => p.Id != pid))
            {
                Productos = Productos.Append(new ComboItem(pid, "Producto de esta tarifa (inactivo o fuera de la lista)")).ToList();
                OnPropertyChanged(nameof(Productos));
            }
            // A rate without a product (pid 0) selects the general entry.
            ProductoElegido = Productos.FirstOrDefault(p => p.Id == pid) ?? TodosLosProductos;
            // The amount is shown with at most two decimals, so a whole amount appears without
            // decimals.
            MontoTxt = r.T.Monto.ToString("0.##", InvComun.Cl);
            Activa = r.T.Activo;
            ModalAbierto = true;
        }

        /// <summary>Abre una tarifa nueva ya puesta en la etapa que quedó sin tarifa.</summary>
        public void PonerTarifa(SinTarifaRow s)
        {
            Nueva();
            // If the uncovered stage is not in the list, the stage chosen by Nueva stays selected.
            EtapaElegida = Etapas.FirstOrDefault(e => e.Id == s.S.EtapaId) ?? EtapaElegida;
            TituloModal = "Tarifa de «" + s.S.Etapa + "»";
        }

        [RelayCommand] private void Cerrar() { ModalAbierto = false; ErrorModal = ""; }

        [RelayCommand]
        void Guardar()
        {
            if (EtapaElegida is null) { ErrorModal = "Elige la etapa."; return; }
            // Text that does not parse and negative amounts are rejected; zero is accepted.
            if (!InvComun.LeerNumero(MontoTxt, out var monto) || monto < 0)
            {
                ErrorModal = "Escribe cuánto se paga por cada unidad (un número).";
                return;
            }
            // The general entry (Id 0) is saved as a null product. A non-null return is an error
            // message and keeps the modal open.
            var why = Services.TratosService.Guardar(_editando, EtapaElegida.Id,
                ProductoElegido is { Id: > 0 } p ? p.Id : null, monto, Activa);
            if (why is not null) { ErrorModal = why; return; }
            ModalAbierto = false;
            // Rates are reloaded before settling so the grid and the settlement both reflect the
            // saved change.
            CargarTarifas();
            Liquidar();
            Estado = "Tarifa guardada: la liquidación ya la usa.";
            EstadoEsError = false;
        }

        [RelayCommand]
        void Eliminar()
        {
            if (_editando is not { } id) { ModalAbierto = false; return; }
            Services.TratosService.Eliminar(id);
            ModalAbierto = false;
            CargarTarifas();
            Liquidar();
            Estado = "Tarifa eliminada.";
            EstadoEsError = false;
        }

        [RelayCommand]
        void Exportar()
        {
            // Nothing is exported until a settlement has been produced, or while either date is
            // cleared.
            if (_l is null || Desde is not { } d || Hasta is not { } h) return;
            try
            {
                // The file name carries the range in day-month-year form.
                var ruta = Carpetas.RutaLibre($"Pago a trato {d:dd-MM-yyyy} al {h:dd-MM-yyyy}", ".xlsx");
                TratosService.ExportarExcel(_l, ruta);
                Plataforma.AbrirEnSistema(ruta);
                Estado = "Listo en " + Carpetas.DescargasNombre + ": " + System.IO.Path.GetFileName(ruta);
                EstadoEsError = false;
            }
            catch (Exception ex) { Estado = "No se pudo exportar: " + ex.Message; EstadoEsError = true; }
        }
    }
}
