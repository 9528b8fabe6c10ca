/*
 * Sets up the sales screen's view model and reloads its lookup data and catalog filter. The
 * constructor wires change handlers on the search results and the cart. It clamps the saved card
 * font size, and in industrial mode it drops the BOLETA and NOTA DE VENTA buttons and preselects
 * FACTURA before the first refresh. Refrescar reloads active payment methods from the database and
 * splits them into several derived collections, then restores the previous selection. It also
 * reloads clients, price lists, the stock-validation flag, the VAT rate, the cash-register warning
 * and the cost centers, all over one connection. Catalog search is split in two: FiltroCatalogo
 * builds the WHERE text and ParamsCatalogo builds its parameters. Both call
 * BusquedaTexto.Condicion over the same two columns, so the placeholders line up. The rest
 * declares the observable state the view binds to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class VentasViewModel : ViewModelBase, IRefrescable
{
    public VentasViewModel(Action<string> irA)
    {
        _irA = irA;
        // Runs before Refrescar, so the open-register check that sets AvisoCaja sees the state
        // left by this call.
        CajaService.CerrarVencidos();
        // Any add, remove or reset in the results re-raises MostrarResultados, so the view's
        // visibility binding is evaluated again.
        Resultados.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(MostrarResultados)); AvisarVista(); };
        Carro.CollectionChanged += (_, e) =>
        {
            // Each incoming line is unsubscribed before it is subscribed, so a line added again
            // does not get a second handler and recalculate twice per edit.
            if (e.NewItems != null)
                foreach (ItemCarro it in e.NewItems)
                {
                    it.PropertyChanged -= AlCambiarLineaCarro;
                    it.PropertyChanged += AlCambiarLineaCarro;
                }
            // Every cart change recalculates totals first and only then runs SoltarLineaSiSeFue.
            RecalcularTotal();
            SoltarLineaSiSeFue();
        };
        // A stored preference outside the range is pulled to FichaFsMin or FichaFsMax instead of
        // being rejected.
        _fichaTamano = Math.Clamp(Prefs.GetDouble(FichaFsKey, FichaFsDef), FichaFsMin, FichaFsMax);
        if (Industrial)
        {
            // ToList takes a snapshot first, because removing from TiposBotones while enumerating
            // a live Where over it would throw InvalidOperationException.
            foreach (TipoDocItem? t in TiposBotones.Where(t => t.Tipo is "NOTA DE VENTA" or "BOLETA").ToList())
                TiposBotones.Remove(t);
            // Writes the backing field directly, so any generated change hook for TipoSel does not
            // run during construction.
            _tipoSel = "FACTURA";
        }
        // Order matters: data is loaded first, then the document-type buttons are updated, then a
        // tab is ensured to exist.
        Refrescar();
        ActualizarTiposBotones();
        AsegurarPestana();
    }

    // ─── Filtros ───────────────────────────────────────────────────────────
    public bool Industrial { get; } = Session.SinPuntoDeVenta();
    public bool NoIndustrial => !Industrial;
    // «Centro de costo» de industrial = obra; en despensa no aplica.
    public bool PideCentroCosto => Industrial && Session.TerrenoActivo();
    public List<Models.ComboItem> CentrosCosto { get; private set; } = new();

    /// <summary>
    /// Outside the cost-center mode, this only clears VentaService.CentroCostoObraId. Otherwise it
    /// builds the list with the Id 0 entry first, then the current obras. TERMINADA obras are
    /// dropped except the one already chosen, so an existing selection survives a refresh. If the
    /// chosen Id is no longer listed, or nothing was chosen (Id 0), the selection falls back to
    /// lista[0].
    /// </summary>
    private void CargarCentrosCosto(SqliteConnection cn)
    {
        if (!PideCentroCosto) { VentaService.CentroCostoObraId = null; return; }
        long elegido = CentroCosto?.Id ?? 0;
        List<Models.ComboItem> lista = new() { new(0, "Despensa (centro principal)") };
        lista.AddRange(TerrenoService.Obras(cn, soloVigentes: true)
            .Where(o => o.Estado != "TERMINADA" || o.Id == elegido)
            .Select(o => new Models.ComboItem(o.Id, o.Codigo + " · " + o.Nombre)));
        CentrosCosto = lista;
        // The list is announced before CentroCosto is assigned, so the combo already holds the
        // item being selected.
        OnPropertyChanged(nameof(CentrosCosto));
        CentroCosto = lista.FirstOrDefault(c => c.Id == elegido) ?? lista[0];
    }

    public void Refrescar()
    {
        RefrescarPuntos();
        using SqliteConnection cn = Db.Open();
        // Only the name is kept because every MedioItem is rebuilt below; the previous choice is
        // found again by name, not by reference.
        string? medioActual = MedioSel?.Nombre;
        Medios.Clear();
        foreach (Dictionary<string, object> r in Db.Query(cn, "SELECT id, tipo FROM medios_de_pago WHERE activado = 1 ORDER BY id"))
            Medios.Add(new MedioItem { Id = (long)r["id"], Nombre = (string)r["tipo"] });
        // A synthetic DEBE with Id -1 always goes last. MediosBotones and MediosFactura rely on
        // Medios.Last() being this item.
        Medios.Add(new MedioItem { Id = -1, Nombre = "DEBE" });

        MediosSimples.Clear();
        foreach (MedioItem medio in Medios.Where(m => !EsMedioAbono(m)))
            MediosSimples.Add(medio);

        // Excludes DEBE, ABONOS and ABONO whatever their case, sorts by OrdenWeb then Id, and
        // appends the shared _medioAbono and then DEBE, so those two always close the strip.
        MediosBotones.Clear();
        foreach (MedioItem medio in Medios
                     .Where(m => m.Nombre.ToUpperInvariant() is not ("DEBE" or "ABONOS" or "ABONO"))
                     .OrderBy(m => m.OrdenWeb)
                     .ThenBy(m => m.Id))
            MediosBotones.Add(medio);
        MediosBotones.Add(_medioAbono);
        MediosBotones.Add(Medios.Last());

        MediosCobro.Clear();
        // Only positive Ids pass, which removes DEBE (-1) as well as any database rows named
        // ABONOS or ABONO. The synthetic _abonoCobro (Id 0) is appended instead.
        foreach (MedioItem medio in Medios.Where(m => m.Id > 0 && m.Nombre.ToUpperInvariant() is not ("ABONOS" or "ABONO")))
            MediosCobro.Add(medio);
        MediosCobro.Add(_abonoCobro);

        MediosFactura.Clear();
        // The same as MediosCobro but without _abonoCobro, matched by reference, and with DEBE
        // added at the end.
        foreach (MedioItem medio in MediosCobro.Where(m => !ReferenceEquals(m, _abonoCobro)))
            MediosFactura.Add(medio);
        MediosFactura.Add(Medios.Last());

        // Restoring the choice has three cases. ABONOS with loaded _abonos goes back to
        // _medioAbono. Web form without enabled methods clears the choice. Otherwise the same name
        // is used, then EFECTIVO, then the first item. The first item is at least DEBE, because
        // Medios is never empty here.
        if (medioActual == "ABONOS" && _abonos != null)
            ElegirMedio(_medioAbono);
        else if (FormaWeb && !MediosHabilitados)
            ElegirMedio(null);
        else
            ElegirMedio(Medios.FirstOrDefault(m => m.Nombre == medioActual)
                        ?? Medios.FirstOrDefault(m => m.Nombre == "EFECTIVO")
                        ?? Medios.FirstOrDefault());

        CargarClientes(cn);
        CargarListasPrecio(cn);
        // Stock validation is on only when the stored value is exactly 1.
        _validarStock = Db.Scalar<long>(cn, "SELECT validar_stock FROM config_empresa WHERE id = 1") == 1;
        // Overwrites the 0.19 default, which holds only until the first Refrescar.
        _ivaRate = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");
        // The warning is shown only outside industrial mode and only when there is no open
        // register; otherwise it is emptied.
        AvisoCaja = !Industrial && CajaService.Abierta(cn) == null
            ? "⚠ Sin turno de caja: ábrelo para vender (por ahora solo cotizaciones)."
            : "";
        CargarCentrosCosto(cn);
        ActualizarStockMiniaturas();
    }

    /// <summary>
    /// Loads only clients whose estado is 'Activo', sorted by razon_social; a null address becomes
    /// "". The list is replaced rather than mutated, so Clientes must be raised by hand.
    /// </summary>
    private void CargarClientes(SqliteConnection cn)
    {
        Clientes = Db.Query(cn, "SELECT id, rut, razon_social, direccion FROM clientes WHERE estado = 'Activo' ORDER BY razon_social")
            .Select(r => new ClienteItem
            {
                Id = (long)r["id"],
                Rut = (string)r["rut"],
                RazonSocial = (string)r["razon_social"],
                Direccion = r["direccion"] as string ?? ""
            })
            .ToList();
        OnPropertyChanged(nameof(Clientes));
    }

    private void AlCambiarLineaCarro(object? sender, PropertyChangedEventArgs e) => RecalcularTotal();

    /// <summary>
    /// Does nothing while _restaurandoVenta is set, so a sale being restored line by line does not
    /// fire a full set of notifications for each line.
    /// </summary>
    private void RecalcularTotal()
    {
        if (_restaurandoVenta) return;
        ActualizarDetallePestana();
        OnPropertyChanged(nameof(TotalTexto));
        OnPropertyChanged(nameof(TotalNumero));
        OnPropertyChanged(nameof(TotalItems));
        OnPropertyChanged(nameof(ArticulosTexto));
        OnPropertyChanged(nameof(TotalRapidoTexto));
        AvisarResumen();
        RevisarCanje();
    }

    /// <summary>
    /// If the platform returns a task that is already complete with null, the in-app modal is
    /// opened instead. Any awaited result that is not a ClienteItem ends the command silently.
    /// Otherwise clients are reloaded and the new one is selected by Id. If it is not in the active
    /// list, its fields are assigned directly.
    /// </summary>
    [RelayCommand]
    private async Task NuevoCliente()
    {
        Task<object?> pendiente = Plataforma.CrearCliente();
        if (pendiente.IsCompletedSuccessfully && pendiente.Result == null)
        {
            AbrirCrearCliente();
            return;
        }
        if (await pendiente is not ClienteItem creado) return;
        using SqliteConnection cn = Db.Open();
        CargarClientes(cn);
        ClienteSel = Clientes.FirstOrDefault(c => c.Id == creado.Id);
        if (ClienteSel == null) AsignarCliente(creado);
        ModalClienteAbierto = false;
        BuscarCliente = "";
        EstadoEsError = false;
        Estado = "Cliente \"" + creado.RazonSocial + "\" creado y asignado a esta venta.";
    }

    /// <summary>
    /// After copying the identity fields, the client's price list and loyalty member are applied to
    /// the sale.
    /// </summary>
    private void AsignarCliente(ClienteItem c)
    {
        IdCliente = c.Id;
        Rut = c.Rut;
        RazonSocial = c.RazonSocial;
        Direccion = c.Direccion;
        AplicarListaDelCliente(c.Id);
        TomarSocioDelCliente(c.Id);
    }

    [RelayCommand]
    private void VerLista()
    {
        VistaMiniaturas = false;
        VistaSuper = false;
    }

    [RelayCommand]
    private void VerMiniaturas()
    {
        // The thumbnail view cannot be entered while SII editing is locked; the list view has no
        // such guard.
        if (EdicionSiiBloqueada) return;
        VistaSuper = false;
        VistaMiniaturas = true;
    }

    /// <summary>
    /// The WHERE clause keeps active products not hidden from sales that match either the word
    /// condition on codigo/nombre or a normalized code. For the normalized code, SQL lowercases it
    /// and strips spaces and dashes, so "AB-12 3" becomes "ab123" and matches $fn "12".
    /// </summary>
    private string FiltroCatalogo()
    {
        string condicion = BusquedaTexto.Condicion(Buscar, new[] { "p.codigo", "p.nombre" }).Item1;
        return "\n             WHERE p.activo = 1 AND IFNULL(p.oculto_ventas, 0) = 0" +
               "\n               AND ((" + condicion + ")" +
               "\n                    OR REPLACE(REPLACE(LOWER(p.codigo), ' ', ''), '-', '') LIKE '%' || $fn || '%')";
    }

    /// <summary>
    /// Parameter names must match the placeholders in FiltroCatalogo. An empty normalized text is
    /// replaced by a non-empty value, because '%' || '' || '%' would match every code and defeat
    /// the word condition.
    /// </summary>
    private (string, object)[] ParamsCatalogo()
    {
        string texto = Buscar.Trim();
        string normalizado = BusquedaTexto.SinTildes(texto).Replace(" ", "").Replace("-", "");
        List<(string, object)> parametros = BusquedaTexto.Condicion(texto, new[] { "p.codigo", "p.nombre" }).Item2;
        parametros.Add(("$f", texto));
        parametros.Add(("$fn", normalizado.Length == 0 ? "\0sin-codigo" : normalizado));
        parametros.Add(("$c", _categoriaFiltro));
        parametros.Add(("$s", Session.SucursalId));
        return parametros.ToArray();
    }

    [ObservableProperty] private string _atencion = "";
    [ObservableProperty] private string _condiciones = "";
    [ObservableProperty] private string _validezDoc = "";
    /// <summary>
    /// Used only until Refrescar reads the configured rate.
    /// </summary>
    private double _ivaRate = 0.19;

    [ObservableProperty] private string _estadoBoletaSii = "";

    public ObservableCollection<ResultadoBusqueda> Resultados { get; } = new();
    public ObservableCollection<MiniaturaItem> Miniaturas { get; } = new();
    [ObservableProperty] private int _columnasMiniaturas = 6;
    public ObservableCollection<CatPill> CategoriasPills { get; } = new();
    public ObservableCollection<ItemCarro> Carro { get; } = new();
    /// <summary>
    /// Copied once from VentaService.TiposDocumento at construction.
    /// </summary>
    public ObservableCollection<string> Tipos { get; } = new(VentaService.TiposDocumento);
    public List<ClienteItem> Clientes { get; private set; } = new();

    [ObservableProperty] private string _buscar = "";                  // D-035: arranca en blanco = todo el catálogo
    [ObservableProperty] private string _tipoSel = "BOLETA";
    /// <summary>
    /// Four buttons to start with; industrial mode removes two of them in the constructor.
    /// </summary>
    public ObservableCollection<TipoDocItem> TiposBotones { get; } = new()
    {
        new() { Tipo = "BOLETA", Etiqueta = "BOLETA", IconoKey = "IconVentas" },
        new() { Tipo = "FACTURA", Etiqueta = "FACTURA ELECTRÓNICA", IconoKey = "IconConsulta" },
        new() { Tipo = "NOTA DE VENTA", Etiqueta = "NOTA DE VENTA", IconoKey = "IconEditar" },
        new() { Tipo = "COTIZACIÓN", Etiqueta = "COTIZACIÓN", IconoKey = "IconOk" },
    };
    [ObservableProperty] private string _docNumero = "";
    [ObservableProperty] private string _razonSocial = "";
    [ObservableProperty] private string _avisoCaja = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private string _rut = "";
    [ObservableProperty] private string _direccion = "";
    [ObservableProperty] private string _detalleAdicional = "";
    public ObservableCollection<MedioItem> Medios { get; } = new();
    public ObservableCollection<MedioItem> MediosSimples { get; } = new(); // sin ABONOS: modal de cliente
    public ObservableCollection<MedioItem> MediosBotones { get; } = new(); // franja de cobro con colores
    /// <summary>
    /// One fixed instance, reused by every refresh, so selecting it with ElegirMedio refers to the
    /// same object across rebuilds.
    /// </summary>
    private readonly MedioItem _medioAbono = new() { Id = 5, Nombre = "ABONOS" };
    public ObservableCollection<MedioItem> MediosCobro { get; } = new();   // cobro grande
    public ObservableCollection<MedioItem> MediosFactura { get; } = new(); // factura: DEBE + otros (sin abonos)
    /// <summary>
    /// Id 0 keeps it out of the Id &gt; 0 filter for database rows; MediosFactura excludes it by
    /// reference.
    /// </summary>
    private readonly MedioItem _abonoCobro = new() { Id = 0, Nombre = "Abono" };
    [ObservableProperty] private string _vrAvisoVaciadoTexto = "";   // precomputado: B5 no maneja `<>' de Axaml en enlaces
    [ObservableProperty] private string _vrRecibido = "";
    [ObservableProperty] private string _vrVueltoTexto = "—";
    [ObservableProperty] private string _vrAbEfectivo = "";       // montos del cobro con abonos
    [ObservableProperty] private string _vrAbTransfer = "";
    [ObservableProperty] private string _vrAbTarjeta = "";
    [ObservableProperty] private string _vrAbCheque = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VrAbPuntosMontoTexto))]
    private string _vrAbPuntos = "";
    [ObservableProperty] private string _vrAbSaldoTexto = "";
    [ObservableProperty] private bool _vrAbPideCliente = true;    // B2 fiel: «no indica cliente…»
    [ObservableProperty] private string _vrAbError = "";
    [ObservableProperty] private string _vrDocTitulo = "";   // títulos dinámicos del flujo doc
    [ObservableProperty] private string _vrDocBoton = "";    //   VentaRápida → «Nota de crédito/venta»
    [ObservableProperty] private string _vrDocReferencia = "";
    private string _vrDocTipo = "";
    [ObservableProperty] private string _vrResultadoTitulo = "";
    [ObservableProperty] private string _vrResultadoDoc = "";
    [ObservableProperty] private string _vrResultadoTotal = "";
    [ObservableProperty] private string _vrResultadoDetalle = "";
    [ObservableProperty] private string _pagaCon = "";
    [ObservableProperty] private string _vueltoTexto = "";
    [ObservableProperty] private string _abTotalVentaTexto = "";
    [ObservableProperty] private string _abEfectivo = "0";
    [ObservableProperty] private string _abTarjetas = "0";
    [ObservableProperty] private string _abCheque = "0";
    [ObservableProperty] private string _abTransfer = "0";
    [ObservableProperty] private string _abError = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AbPuntosMontoTexto))]
    private string _abPuntos = "0";
    [ObservableProperty] private string _buscarCliente = "";
    public ObservableCollection<ClienteItem> ClientesEncontrados { get; } = new();
    [ObservableProperty] private string _ncRut = "";
    [ObservableProperty] private string _ncRazon = "";
    [ObservableProperty] private string _ncContacto = "";
    [ObservableProperty] private string _ncTelefono = "";
    [ObservableProperty] private string _ncError = "";
    [ObservableProperty] private string _confirmTitulo = "";
    [ObservableProperty] private string _confirmTexto = "";
    [ObservableProperty] private string _confirmTextoSi = "Aceptar";
    [ObservableProperty] private string _confirmTextoNo = "Cancelar";
    [ObservableProperty] private string _confirmTextoCancelar = "";
    [ObservableProperty] private string _confirmTextoExtra = "";
    [ObservableProperty] private string _fichaTitulo = "";
    [ObservableProperty] private string _fichaSub = "";
    [ObservableProperty] private string _fichaTexto = "";
    [ObservableProperty] private string _fichaHtml = "";
    [ObservableProperty] private string _montoInicialCaja = "0";
    [ObservableProperty] private string _cajaMsg = "";
    [ObservableProperty] private string _vrFactClienteTexto = "Sin cliente — toca «Elegir»";
    [ObservableProperty] private string _vrFactClienteBoton = "Elegir";
    [ObservableProperty] private string _vrFactOcupado = "";
    [ObservableProperty] private string _vrFactManualRut = "";
    [ObservableProperty] private string _vrFactManualRazon = "";
    [ObservableProperty] private string _vrFactManualDir = "";
    [ObservableProperty] private string _vrFactManualError = "";
    [ObservableProperty] private string _vrFactMedioTitulo = "¿Cómo paga el cliente?";   // factura con sherpa → precobro (B10 2026-06-23)
    [ObservableProperty] private string _vrFactMedioNota = "";
    /// <summary>Referencia de la última factura emitida, para «comprobar sin claves».</summary>
    private string _referenciaFacturaSii = "";
    /// <summary>
    /// Setting the emission id re-evaluates both the visibility of the SII status and whether it
    /// can be checked.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(MostrarEstadoFacturaSii), nameof(PuedeComprobarFacturaSii))] private string _emisionSiiId = "";
    [ObservableProperty] private string _estadoFacturaSii = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChipSiiTexto))]
    private string _siiArchivo = "";  // ruta del RCOF emitido
    [ObservableProperty] private string _ncDireccion = "";
    [ObservableProperty] private string _ncGiro = "";
    public ObservableCollection<SiiBridge.DireccionSii> NcDireccionesSii { get; } = new();
    public ObservableCollection<string> NcGirosSii { get; } = new();
    [ObservableProperty] private string _ncComuna = "";
    [ObservableProperty] private string _ncEmail = "";
    [ObservableProperty] private string _ncTitulo = "Cliente";
    [ObservableProperty] private string _ncBotonGuardar = "Guardar cliente y usar";
    [ObservableProperty] private string _ncAviso = "";
    [ObservableProperty] private string _vrDocClienteTexto = "";
    // Listas de precio: el cliente decide su precio. Por defecto [0] «Detallista».
    [ObservableProperty] private List<ListaPrecioItem> _listasPrecio = new() { new ListaPrecioItem(0, "Detallista") };
    [ObservableProperty] private string _lineaCantidadTxt = "";   // precomputado: B5 no indexa en enlaces Axaml
    [ObservableProperty] private string _lineaPrecioTxt = "";
    [ObservableProperty] private string _lineaDsctoTxt = "";
    [ObservableProperty] private string _lineaAviso = "";          // B11: el cajero VE el aviso del POS · G: donde el cajero mira (panel de línea)
    [ObservableProperty] private string _descuentoTodasTxt = "";   // B8: «aplicar a todas» del editor de línea

    /// <summary>
    /// Ventas abiertas a la vez (hasta 5). Cada item es una VentaAbierta con su carro
    /// y editores; el carro ACTIVO vive en la propiedad Carro de este ViewModel. VentaService se mantiene
    /// sin cambios: solo se rebindea el carro activo al cambiar de pestaña.
    /// </summary>
    public ObservableCollection<VentaAbierta> Pestanas { get; } = new();

    private string _ofertaNombre = "";

    public ObservableCollection<BorradorFila> Borradores { get; } = new();
    /// <summary>
    /// Counted once at construction; it is not kept in sync here.
    /// </summary>
    [ObservableProperty] private int _borradoresN = BorradoresVenta.Cuantos();
    [ObservableProperty] private string _borradoresEstado = "";

    /// <summary>
    /// Inscripción nueva en el programa de puntos (D4, 2026-06-23): rut + nombre,
    /// teléfono y correo OPCIONALES de corrido. Si el rut ya es socio, los campos
    /// se rellenan y fija ese socio en la venta.
    /// </summary>
    public ObservableCollection<SocioPuntos> PmCoincidencias { get; } = new();
    [ObservableProperty] private string _pmRut = "";
    [ObservableProperty] private string _pmNombre = "";
    [ObservableProperty] private string _pmTelefono = "";
    [ObservableProperty] private string _pmCorreo = "";
    [ObservableProperty] private string _pmError = "";
    [ObservableProperty] private string _pmTextoPrograma = "";
    [ObservableProperty] private string _pmTextoConsentimiento = "";
    [ObservableProperty] private string _pmTextoAnalisis = "";

    [ObservableProperty] private string _progresoMiniaturas = "";

    [ObservableProperty]
    private double _ladoFotoMiniatura = 150;
}
