/*
 * Holds the state bound by the gas-cylinder rental screen and implements the lookup that shows one
 * cylinder's full history by its code. The constructor wires four client search boxes, picks a
 * default printer and label format, sets the movement and billing date ranges to the current
 * month, and loads the combos. It then generates the day's charges and reloads the data. VerTraza
 * fills the Traza* properties and the two history collections from CilindrosService.Trazabilidad,
 * then raises the computed state flags by hand and switches to the traceability tab. BuscarTraza
 * and TrazaDeFicha are its two entry points.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Cilindros: arriendo y control de cilindros de gas.
///
/// Gescom ve todo; la app "Gescom Cilindros" (Session.EsAppCilindros) ve solo
/// la rama Cilindros.
/// </summary>
public partial class CilindrosViewModel : ViewModelBase
{
    /// <summary>
    /// Read once, when the view model is built. It picks the subtitle and is passed to the client
    /// search boxes, so changing Session.EsAppCilindros later has no effect on this instance.
    /// </summary>
    private readonly bool _soloRama = Session.EsAppCilindros;

    [ObservableProperty] private string _estado = "";

    [ObservableProperty] private string _trazaBuscar = "";
    [ObservableProperty] private string _trazaCodigo = "";
    [ObservableProperty] private string _trazaGas = "";
    [ObservableProperty] private string _trazaEstado = "";
    /// <summary>
    /// Raw state key of the traced cylinder. The four Traza* boolean properties compare against it,
    /// but no change notification is declared for them here, so VerTraza raises them itself after
    /// filling the trace.
    /// </summary>
    [ObservableProperty] private string _trazaEstadoClave = "";
    [ObservableProperty] private string _trazaDonde = "";
    [ObservableProperty] private string _trazaArriendos = "";
    [ObservableProperty] private string _trazaClientes = "";
    [ObservableProperty] private string _trazaDias = "";
    [ObservableProperty] private string _trazaCobrado = "";
    [ObservableProperty] private string _trazaAlta = "";
    [ObservableProperty] private string _trazaVacio = "Escanea o escribe el código de un cilindro para ver toda su historia.";
    public ObservableCollection<CilEstadiaFila> TrazaEstadias { get; } = new();
    public ObservableCollection<CilMovFila> TrazaMovs { get; } = new();

    public List<ComboItem> Clientes { get; private set; } = new();
    public List<ComboItem> ClientesFiltro { get; private set; } = new();
    public List<CilindrosService.TipoGas> Gases { get; private set; } = new();
    public List<ComboItem> GasesFiltro { get; private set; } = new();
    /// <summary>
    /// Filter ids 0 to 6 are fixed and the list order matches them, so index and id coincide.
    /// </summary>
    public List<ComboItem> EstadosFiltro { get; } = new()
    {
        new ComboItem(0L, "Todos (sin eliminados)"),
        new ComboItem(1L, "Disponibles"),
        new ComboItem(2L, "Arrendados"),
        new ComboItem(3L, "Vacíos"),
        new ComboItem(4L, "Eliminados"),
        new ComboItem(5L, "Vencidos"),
        new ComboItem(6L, "Por vencer"),
    };
    private List<CilindrosService.Cilindro> _todos = new();

    [ObservableProperty] private string _kpiDisponibles = "0";
    [ObservableProperty] private string _kpiArrendados = "0";
    [ObservableProperty] private string _kpiVacios = "0";
    [ObservableProperty] private string _kpiEliminados = "0";
    [ObservableProperty] private string _kpiVencidos = "0";
    [ObservableProperty] private string _kpiPorVencer = "0";
    [ObservableProperty] private string _kpiPendiente = "$0";
    [ObservableProperty] private string _kpiPromedioDias = "";
    public ObservableCollection<CilResumenGas> ResumenGas { get; } = new();
    public ObservableCollection<CilResumenCliente> ResumenClientes { get; } = new();

    public ObservableCollection<CilFila> Lista { get; } = new();
    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private string _totalLista = "";
    public ObservableCollection<CilDiseno> Disenos { get; } = new();

    public ObservableCollection<CilMovFila> FichaMovs { get; } = new();
    public ObservableCollection<CilCargoFila> FichaCargos { get; } = new();
    [ObservableProperty] private string _fichaNotas = "";

    /// <summary>
    /// Built once from the service's (key, text) tuples: Item1 becomes the key and Item2 the
    /// visible text.
    /// </summary>
    public List<ComboItemTexto> AccionesCombo { get; } =
        CilindrosService.Acciones.Select(a => new ComboItemTexto(a.Item1, a.Item2)).ToList();
    [ObservableProperty] private int _accionIndice = 1;
    [ObservableProperty] private string _codigoLeido = "";
    [ObservableProperty] private string _notaMov = "";
    [ObservableProperty] private string _retiraTxt = "";
    public ObservableCollection<CilLeido> Leidos { get; } = new();
    public List<string> GarantiaMedios { get; private set; } = new() { "Cobrar después" };
    [ObservableProperty] private string _garantiaMedio = "Cobrar después";
    [ObservableProperty] private string _ultimoCodigo = "";
    [ObservableProperty] private string _ultimoTexto = "";
    private string _recienCodigo = "";
    private string _recienAccion = "";
    private DateTime _recienEn = DateTime.MinValue;

    [ObservableProperty] private string _nuevosCantidadTxt = "1";
    [ObservableProperty] private bool _nuevosImprimir = true;
    [ObservableProperty] private string _nuevosError = "";

    public ObservableCollection<CilMovFila> Movs { get; } = new();
    [ObservableProperty] private string _movBuscar = "";
    [ObservableProperty] private string _movTotal = "";
    /// <summary>
    /// Changing the shortcut also notifies the five Atajo* properties, so the highlighted shortcut
    /// button follows the value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AtajoHoy), nameof(AtajoAyer), nameof(AtajoMes), nameof(AtajoMesAnterior), nameof(Atajo3Meses))]
    private string _movAtajo = "";
    public ObservableCollection<CilPillMov> MovPills { get; } = new();
    private List<CilindrosService.Movimiento> _movsRango = new();
    private string _movTipo = "";

    public ObservableCollection<CilFactCliente> FactClientes { get; } = new();
    public ObservableCollection<CilCargoFila> FactCargos { get; } = new();
    [ObservableProperty] private string _factTotal = "";
    public ObservableCollection<CilCargoFila> Traspasados { get; } = new();
    [ObservableProperty] private string _traspasadosTotal = "";
    [ObservableProperty] private string _confirmarTraspasoTexto = "";

    public ObservableCollection<CilGarantiaFila> GarantiasL { get; } = new();
    public ObservableCollection<CilPillMov> GarPills { get; } = new();
    [ObservableProperty] private string _garMedio = "";
    [ObservableProperty] private string _garMotivo = "";
    [ObservableProperty] private string _kpiGarantias = "$0";
    public List<string> MediosPago { get; private set; } = new();
    private List<CilindrosService.Garantia> _garTodas = new();
    private string _garEstado = "vigentes";

    public List<ComboItemTexto> ModosFact { get; } =
        CilindrosService.ModosFacturacion.Select(m => new ComboItemTexto(m.Item1, m.Item2)).ToList();
    /// <summary>
    /// The first entry has an empty key and reads "Como la regla general". That empty key is how a
    /// client is set to inherit the general billing mode instead of picking one of
    /// ModosFacturacion.
    /// </summary>
    public List<ComboItemTexto> ModosFactCliente { get; } =
        new List<ComboItemTexto> { new ComboItemTexto("", "Como la regla general") }
            .Concat(CilindrosService.ModosFacturacion.Select(m => new ComboItemTexto(m.Item1, m.Item2)))
            .ToList();

    [ObservableProperty] private string _gPlazo = "";
    [ObservableProperty] private string _gGracia = "";
    [ObservableProperty] private string _gAtraso = "";
    [ObservableProperty] private string _gDia = "";
    [ObservableProperty] private string _gNotas = "";
    public ObservableCollection<CilPrecioFila> PreciosGeneral { get; } = new();

    [ObservableProperty] private string _cPlazo = "";
    [ObservableProperty] private string _cGracia = "";
    [ObservableProperty] private string _cAtraso = "";
    [ObservableProperty] private string _cDia = "";
    [ObservableProperty] private string _cCredito = "";
    [ObservableProperty] private string _cNotas = "";
    public ObservableCollection<CilPrecioFila> PreciosCliente { get; } = new();

    [ObservableProperty] private string _gasNombre = "";
    [ObservableProperty] private string _gasCodigo = "";
    [ObservableProperty] private string _gasValor = "";

    [ObservableProperty] private string _imprimirTitulo = "";
    [ObservableProperty] private string _imprimirTexto = "";

    [ObservableProperty] private string _ncRut = "";
    [ObservableProperty] private string _ncNombre = "";
    [ObservableProperty] private string _ncGiro = "";
    [ObservableProperty] private string _ncDireccion = "";
    [ObservableProperty] private string _ncComuna = "";
    [ObservableProperty] private string _ncTelefono = "";
    [ObservableProperty] private string _ncEmail = "";
    [ObservableProperty] private string _ncContacto = "";
    [ObservableProperty] private string _ncError = "";
    [ObservableProperty] private string _yaExisteTexto = "";

    public CilindrosViewModel()
    {
        // Stays true while the constructor assigns initial values. It is cleared only after the
        // combos are loaded and before charges are generated and data is reloaded.
        _cargando = true;
        // The two client pickers for scanning and for rules share the same flags; their AlCrear
        // opens the new-client form with false and true respectively, and the typed text is passed
        // along.
        BuscaEscaneo = new CilBuscaCliente(false, true, false, _soloRama)
        {
            AlElegir = c => ClienteSel = c,
            AlCrear = t => AbrirCliente(false, t),
        };
        BuscaRegla = new CilBuscaCliente(false, true, false, _soloRama)
        {
            AlElegir = c => ReglaCliente = c,
            AlCrear = t => AbrirCliente(true, t),
        };
        // The filter pickers map a cleared choice (null) to ClientesFiltro[0], so they depend on
        // that list having a first entry by the time a choice is cleared.
        BuscaFiltro = new CilBuscaCliente(true, false, _soloRama, false)
        {
            AlElegir = c => FiltroCliente = c ?? ClientesFiltro[0],
        };
        BuscaHistorial = new CilBuscaCliente(true, false, _soloRama, false)
        {
            AlElegir = c => MovCliente = c ?? ClientesFiltro[0],
        };

        // Phones get no printer list. With an empty list the selection is null.
        Impresoras = Plataforma.EsTelefono ? new List<string>() : ImpresionVoucher.OpcionesImpresora();
        if (Impresoras.Count == 0)
        {
            ImpresoraSel = null;
        }
        else
        {
            // The saved label printer is used only if it is still among the options; otherwise the
            // first option is chosen.
            string pref = ImpresionDirecta.ImpresoraEtiquetas;
            ImpresoraSel = !string.IsNullOrEmpty(pref) && Impresoras.Contains(pref) ? pref : Impresoras[0];
        }

        Formatos = EtiquetasService.FormatosPara("LOTE").ToList();
        // Fallback chain: the format saved under the preference key, then "T60x40", then the first
        // format. If the list is empty the result is null.
        FormatoSel = Formatos.FirstOrDefault(f => f.Clave == Prefs.GetTexto("cilindros_formato_etiqueta_v2", ""))
                     ?? Formatos.FirstOrDefault(f => f.Clave == "T60x40")
                     ?? Formatos.FirstOrDefault();
        CargarDisenos();

        // Movement and billing ranges both start on day 1 of the current month and end today,
        // which matches the "mes" shortcut.
        MovDesde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        MovHasta = DateTime.Today;
        MovAtajo = "mes";
        FactDesde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        FactHasta = DateTime.Today;
        AccionSel = Acciones[1];

        // The combos must be loaded before Recargar and CargarGarantias, which fill views that use
        // them. Charges are generated first so the reload already includes today's charges.
        CargarCombos();
        _cargando = false;
        CilindrosService.GenerarCargosAlDia(null);
        Recargar();
        CargarGarantias();
    }

    /// <summary>
    /// Permissions are read from the session on each access and are not cached.
    /// </summary>
    public bool PuedeMover => Session.HasPerm("cil_mover");
    public bool PuedeFacturar => Session.HasPerm("cil_facturar");
    public bool PuedeReglas => Session.HasPerm("cil_reglas");

    /// <summary>
    /// Single place where the status line is set. The flag marks it as an error, and the default is
    /// false.
    /// </summary>
    private void Aviso(string t, bool e = false)
    {
        Estado = t;
        EstadoEsError = e;
    }

    public string Subtitulo => _soloRama
        ? "Arriendo y control de cilindros de gas: código único, escaneo, semáforo de plazo, cobro mensual y por atraso, y traspaso a facturación."
        : "Arriendo y control de cilindros de gas (Gescom Cilindros). Aquí se ve todo; la app Gescom Cilindros ve solo su rama.";

    public bool TrazaDisponible => TrazaEstadoClave == "disponible";
    public bool TrazaArrendado => TrazaEstadoClave == "arrendado";
    public bool TrazaVacioEst => TrazaEstadoClave == "vacio";
    public bool TrazaEliminado => TrazaEstadoClave == "eliminado";
    public bool SinTraza => !HayTraza;
    public bool TrazaSinEstadias => HayTraza && TrazaEstadias.Count == 0;

    /// <summary>Pide la traza del codigo tecleado en la pestania Trazabilidad.</summary>
    [RelayCommand]
    private void BuscarTraza()
    {
        // The box is emptied before the lookup, so it is ready for the next scan even when the
        // code is not found.
        string c = TrazaBuscar.Trim();
        TrazaBuscar = "";
        // Blank or whitespace-only input does nothing.
        if (c.Length > 0) VerTraza(c);
    }

    /// <summary>
    /// Muestra la historia completa de un cilindro con el codigo ESCRITO COMPLETO.
    /// Por costumbre del escaneo USB tambien abre con una parte del codigo
    /// -calza cuando es unica-. Si calza con mas de un cilindro no adivina:
    /// «2355» calzaria a la vez el 235533 y el 1223550 y nadie sabria de cual
    /// era la traza. Lo abren la pestania trazabilidad (codigo tipeado) y el
    /// boton Traza de la ficha del cilindro.
    /// </summary>
    public void VerTraza(string codigo)
    {
        CilindrosService.Traza tz = null;
        try
        {
            tz = CilindrosService.Trazabilidad(codigo);
            if (tz == null)
            {
                // No existe ese codigo exacto: abre el cilindro cuando la parte
                // normalizada calza con uno solo.
                string num = CilindrosService.NormalizarCodigo(codigo);
                // Only two candidates are taken, which is enough to tell a unique match from an
                // ambiguous one. With zero matches tz stays null and the "no cylinder" message
                // below is shown.
                var cands = CilindrosService.Cilindros(true)
                    .Where(c => c.Codigo.Contains(num, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
                // A unique partial match is traced by that cylinder's full code, so the view shows
                // the real code rather than the typed part.
                if (cands.Count == 1) tz = CilindrosService.Trazabilidad(cands[0].Codigo);
                else if (cands.Count > 1)
                {
                    Aviso($"«{codigo}» calza con más de un cilindro: escribe el código completo.", true);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // Read errors are logged and shown. The previously displayed trace is left untouched.
            Bitacora.Escribir("Cilindros: trazabilidad", ex);
            Aviso("No se pudo leer la trazabilidad: " + ex.Message, true);
            return;
        }
        if (tz == null)
        {
            Aviso("No hay ningún cilindro con el código «" + codigo + "».", true);
            return;
        }
        // Codigo, estado y donde esta hoy.
        CilindrosService.Cilindro c0 = tz.C;
        TrazaCodigo = c0.Codigo;
        TrazaGas = c0.Gas;
        TrazaEstadoClave = c0.Estado;
        TrazaEstado = CilindrosService.NombreEstado(c0.Estado);
        // For example, a cylinder rented for 1 day reads "1 día" and one out for 1234 days reads
        // "1.234 días" or "1,234 días", depending on the culture's group separator.
        string donde = c0.Estado switch
        {
            "arrendado"
                => $"Está con {c0.Cliente} desde el {c0.Salida:dd-MM-yyyy} ({(c0.Dias == 1 ? "1 día" : $"{c0.Dias:N0} días")})",
            "eliminado" => "Dado de baja",
            _ => "Está en la empresa",
        };
        TrazaDonde = donde;
        // Singular only when the count is exactly 1; 0 uses the plural, as in "0 arriendos".
        TrazaArriendos = $"{tz.Estadias.Count:N0} arriendo" + (tz.Estadias.Count == 1 ? "" : "s");
        TrazaClientes = $"{tz.Clientes:N0} cliente" + (tz.Clientes == 1 ? "" : "s");
        TrazaDias = $"{tz.DiasFuera:N0} día" + (tz.DiasFuera == 1 ? "" : "s") + " fuera";
        TrazaCobrado = EnvioDocumento.Pesos(tz.Cobrado) + " cobrado";
        // Relies on Movimientos being ordered newest first. An empty list leaves TrazaAlta empty.
        var alta = tz.Movimientos.LastOrDefault();   // el mas antiguo = de cuando entro
        TrazaAlta = alta == null ? "" : $"En la empresa desde el {alta.Fecha:dd-MM-yyyy}";
        // Both collections are cleared and refilled instead of replaced, because the view binds to
        // these same instances.
        TrazaEstadias.Clear();
        foreach (var e in tz.Estadias) TrazaEstadias.Add(new CilEstadiaFila(e));
        TrazaMovs.Clear();
        foreach (var m in tz.Movimientos) TrazaMovs.Add(new CilMovFila(m));
        // HayTraza is set before the manual notifications, so SinTraza and TrazaSinEstadias are
        // computed from the new trace and the new stay count.
        HayTraza = true;
        foreach (string p in new[] { nameof(TrazaDisponible), nameof(TrazaArrendado), nameof(TrazaVacioEst), nameof(TrazaEliminado), nameof(SinTraza), nameof(TrazaSinEstadias) })
            OnPropertyChanged(p);
        // Tab 6 is the traceability tab. The property is assigned only when it differs, which
        // avoids a redundant change when the trace is already being viewed.
        if (Pestania != 6) Pestania = 6;
    }

    /// <summary>Traza del cilindro de la ficha abierta: cierra la ficha y muestra su historia.</summary>
    [RelayCommand]
    private void TrazaDeFicha()
    {
        // Does nothing without an open record. The record is closed before the trace is shown, so
        // the traceability tab is visible behind it.
        var f = Ficha;
        if (f != null) { FichaAbierta = false; VerTraza(f.Codigo); }
    }
}
