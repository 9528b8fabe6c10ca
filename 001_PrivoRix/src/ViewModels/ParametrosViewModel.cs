/*
 * Drives the business settings screen: company header data and VAT, printing layout with a live
 * voucher preview, optional modules, branches, the local SII bridge, personal-data requests,
 * backups, manual updates and the cloud link. The constructor reads the single `config_empresa`
 * row (id 1) and the print, backup and scale settings. It sets properties while `_inicializando`
 * is true so that loading does not raise the per-section "unsaved changes" flags. Each section
 * then saves on its own through its own command: `Guardar`, `GuardarImpresion` and
 * `GuardarModulos`. Destructive actions (suppressing a person, restoring, wiping, adopting cloud
 * data) need a second click or an explicit choice before they run. Long operations run through
 * `Task.Run` or awaited services, guarded by a busy flag per section.
 */
namespace PrivoRix.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

/// <summary>Parámetros del negocio (datos del encabezado e IVA).</summary>
public partial class ParametrosViewModel : ViewModelBase
{
    /// <summary>
    /// Index of the selected tab; nothing in this class reads it.
    /// </summary>
    [ObservableProperty] private int _pestanaSel;

    // Mientras se carga el formulario NO se debe marcar "hay cambios sin guardar".
    private bool _inicializando;

    /// <summary>
    /// Starts locked. `Bloquear` re-locks the screen, and only a successful `Desbloquear`
    /// permission check clears the lock.
    /// </summary>
    [ObservableProperty] private bool _bloqueado = true;
    [ObservableProperty] private string _desbloqueoUsuario = "";
    [ObservableProperty] private string _desbloqueoClave = "";
    [ObservableProperty] private string _errorDesbloqueo = "";

    /// <summary>
    /// Company header fields. They are filled from `config_empresa` and written back together by
    /// `Guardar`; any user edit sets `EmpresaSinGuardar`.
    /// </summary>
    [ObservableProperty] private string _nombre = "";
    [ObservableProperty] private string _rut = "";
    [ObservableProperty] private string _giro = "";
    [ObservableProperty] private string _direccion = "";
    [ObservableProperty] private string _fono = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _ciudadSii = "";
    [ObservableProperty] private string _nombreFantasia = "";
    [ObservableProperty] private string _sitioWeb = "";
    [ObservableProperty] private string _cierreAutoTime = "02:00";
    [ObservableProperty] private string _condicionesPago = "";
    [ObservableProperty] private string _validezDocumento = "";
    [ObservableProperty] private string _datosTransferencia = "";
    [ObservableProperty] private string _pieFirma = "";
    [ObservableProperty] private bool _ticketCambio;
    [ObservableProperty] private string _ticketCambioTexto = "";
    [ObservableProperty] private string _infoAdicional = "";

    /// <summary>
    /// Module switches, decoded from the comma-separated `modulos` column. `ModulosTexto` rebuilds
    /// that column from them when `GuardarModulos` writes it.
    /// </summary>
    [ObservableProperty] private bool _modTienda;
    [ObservableProperty] private bool _modProduccion;
    [ObservableProperty] private bool _modCrm;
    [ObservableProperty] private bool _modOt;
    [ObservableProperty] private bool _modulosSinGuardar;
    [ObservableProperty] private string _estadoModulos = "";
    [ObservableProperty] private bool _estadoModulosEsError;

    /// <summary>
    /// The order matters. Logo and print settings load with change hooks muted. Only after that is
    /// the preview rendered once, explicitly, and the screen locked. Backup encryption is also read
    /// while muted, so that `OnCifrarRespaldosChanged` does not write it back or post a status
    /// message.
    /// </summary>
    public ParametrosViewModel()
    {
        _inicializando = true;
        CargarLogo();
        CargarImpresion();
        _inicializando = false;
        RegenerarVistaPrevia();
        Bloquear();
        _inicializando = true;
        CifrarRespaldos = Respaldo.CifrarRespaldos;
        _inicializando = false;
        RefrescarDiagnostico();
        // The connection stays open until the constructor ends. It is used for branches and the
        // company row; `Col` reads from the row already fetched.
        using var cn = Db.Open();
        CargarSucursales(cn);
        // Indexing the first result needs the row with id 1 to exist; an empty result would throw
        // here.
        var r = Db.Query(cn, "SELECT * FROM config_empresa WHERE id = 1")[0];
        _inicializando = true;
        Nombre = (string)r["nombre"]; Rut = (string)r["rut"]; Giro = (string)r["giro"];
        Direccion = (string)r["direccion"]; Fono = (string)r["fono"]; Email = (string)r["email"];
        CiudadSii = Convert.ToString(r.TryGetValue("ciudad_sii", out var ciudad) ? ciudad : null) ?? "";
        // VAT is stored as a fraction and shown as a percentage with invariant formatting. For
        // example, 0.19 gives "19" and 0.105 gives "10.5".
        IvaPct = ((double)Convert.ToDouble(r["iva"]) * 100).ToString("0.##", CultureInfo.InvariantCulture);
        ValidarStock = Convert.ToInt64(r["validar_stock"]) == 1;
        _inicializando = true;
        NombreFantasia = Col("nombre_fantasia");
        SitioWeb = Col("sitio_web");
        var (prefijos, modo) = CodigoBalanza.Ajustes();
        BalanzaPrefijos = prefijos;
        BalanzaPorPrecio = modo == "precio";
        var ct = Col("cierre_auto_time");
        // The stored time carries seconds, as `Guardar` writes it: "02:00:00" shows as "02:00".
        // Any value shorter than five characters falls back to "02:00".
        CierreAutoTime = ct.Length >= 5 ? ct[..5] : "02:00";
        CondicionesPago = Col("condiciones_pago");
        ValidezDocumento = Col("validez_documento");
        DatosTransferencia = Col("datos_transferencia");
        PieFirma = Col("pie_firma");
        InfoAdicional = Col("info_adicional");
        TicketCambio = Col("ticket_cambio") == "1";
        var ttc = Col("ticket_cambio_texto");
        // An empty stored legend shows the default text rather than a blank box.
        TicketCambioTexto = (ttc != null && ttc.Length > 0) ? ttc : TicketCambioPorDefecto;
        _inicializando = false;
        _inicializando = true;
        var flags = Session.ModulosDesde(Convert.ToString(r["modulos"]));
        ModTienda = flags.Contains("tienda");
        ModProduccion = flags.Contains("produccion");
        ModCrm = flags.Contains("crm");
        ModOt = flags.Contains("ot");
        _inicializando = false;
        // Started without awaiting, so the constructor returns while the bridge check runs.
        // `SiiOcupado` keeps the other SII commands out until it finishes.
        RefrescarSii();

        // A missing column or a null value both become "", so optional columns load as empty
        // instead of throwing.
        string Col(string c) => r.TryGetValue(c, out var v) ? (Convert.ToString(v) ?? "") : "";
    }

    /// <summary>
    /// Also disarms any pending restore or wipe confirmation, so re-locking cannot leave a
    /// destructive second click armed.
    /// </summary>
    public void Bloquear()
    {
        Bloqueado = true;
        DesbloqueoUsuario = Session.Usuario;
        DesbloqueoClave = "";
        ErrorDesbloqueo = "";
        CancelarRestauracionPendiente();
    }

    [RelayCommand]
    private async Task Desbloquear()
    {
        ErrorDesbloqueo = "";
        // The permission check runs on the thread pool so the UI stays responsive. It returns null
        // on success and otherwise an error message, which is shown as-is.
        var err = await Task.Run(() => Auth.VerificarPermiso(DesbloqueoUsuario, DesbloqueoClave, "cfg_parametros"));
        if (err != null)
        {
            ErrorDesbloqueo = err;
            // The password is cleared on both paths, so it never stays in the bound field after an
            // attempt.
            DesbloqueoClave = "";
            return;
        }
        DesbloqueoClave = "";
        Bloqueado = false;
    }

    public string TicketCambioPorDefecto =>
        "Cambios dentro de 30 días desde la fecha de compra, presentando este ticket. El producto debe estar sin uso, en buen estado, con sus etiquetas y embalaje original. No se hace devolución de dinero.";

    [RelayCommand]
    private void LeyendaTicketPorDefecto() => TicketCambioTexto = TicketCambioPorDefecto;

    [RelayCommand]
    private void VerEjemploTicket()
    {
        // The preview is forced to include the exchange ticket with the legend currently typed,
        // even when the switch is off. `finally` resets the override to null whether or not the
        // preview throws.
        Services.TicketCambio.Forzado = (true, TicketCambioTexto);
        try { Plataforma.MostrarVoucherTexto(Voucher.GenerarVistaPrevia(ImpresionAjustes.Columnas)); }
        catch (Exception ex) { Bitacora.Escribir("Parámetros: ejemplo del ticket de cambio", ex); }
        finally { Services.TicketCambio.Forzado = null; }
    }

    public Action<string>? IrA { get; set; }

    /// <summary>
    /// Each company-field hook marks the section dirty, except while values are being loaded or
    /// written back by code.
    /// </summary>
    partial void OnNombreChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnRutChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnGiroChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnDireccionChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnFonoChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnEmailChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnCiudadSiiChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnIvaPctChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnValidarStockChanged(bool value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnBalanzaPrefijosChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnBalanzaPorPrecioChanged(bool value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnNombreFantasiaChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnSitioWebChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnCierreAutoTimeChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnCondicionesPagoChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnValidezDocumentoChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnDatosTransferenciaChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnPieFirmaChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }
    partial void OnInfoAdicionalChanged(string value) { if (!_inicializando) EmpresaSinGuardar = true; }

    /// <summary>
    /// Besides marking the section dirty, a ticket change redraws the preview, because the legend
    /// is part of the voucher shown.
    /// </summary>
    partial void OnTicketCambioChanged(bool value)
    {
        if (_inicializando) return;
        EmpresaSinGuardar = true;
        RegenerarVistaPrevia();
    }

    partial void OnTicketCambioTextoChanged(string value)
    {
        if (_inicializando) return;
        EmpresaSinGuardar = true;
        RegenerarVistaPrevia();
    }

    /// <summary>
    /// Module switches have their own dirty flag, because modules are saved separately from the
    /// company data.
    /// </summary>
    partial void OnModTiendaChanged(bool value) { if (!_inicializando) ModulosSinGuardar = true; }
    partial void OnModProduccionChanged(bool value) { if (!_inicializando) ModulosSinGuardar = true; }
    partial void OnModCrmChanged(bool value) { if (!_inicializando) ModulosSinGuardar = true; }
    partial void OnModOtChanged(bool value) { if (!_inicializando) ModulosSinGuardar = true; }

    [RelayCommand]
    private async Task RefrescarSii()
    {
        // `SiiOcupado` is shared by all three SII commands, so only one of them runs at a time. A
        // second click while one runs is ignored.
        if (SiiOcupado) return;
        SiiOcupado = true;
        EstadoSiiEsError = false;
        EstadoSii = "Comprobando el puente SII de este equipo…";
        try
        {
            // The bridge is first made to start, then asked about the real session. The start
            // message is passed on, because it is the one shown when the bridge is not available.
            var inicio = await SiiBridge.AsegurarInicioAsync();
            var estado = await SiiBridge.ComprobarSesionRealAsync();
            await MostrarValidacionSiiAsync(estado, inicio.Mensaje);
        }
        catch (Exception ex)
        {
            // On an exception, both status flags are cleared, so the UI does not keep showing a
            // bridge or session from an earlier check.
            PuenteSiiDisponible = false;
            SesionSiiActiva = false;
            EstadoSiiEsError = true;
            EstadoSii = "No se pudo comprobar el puente SII: " + ex.Message;
        }
        finally { SiiOcupado = false; }
    }

    [RelayCommand]
    private async Task GuardarAccesoSii()
    {
        if (SiiOcupado) return;
        SiiOcupado = true;
        EstadoSiiEsError = false;
        EstadoSii = "Guardando la Clave en el llavero seguro e iniciando sesión…";
        try
        {
            // The RUT and password are handed to the bridge to store and log in. The password
            // field is emptied right after the call, and in the catch branch too.
            var acceso = await SiiBridge.GuardarEIniciarSesionAsync(RutAutorizadoSii, ClaveSii);
            ClaveSii = "";
            // A failed login shows the bridge's message as an error; a successful one goes through
            // the full layered validation.
            if (acceso.Correcto)
                await MostrarValidacionSiiAsync(acceso.Estado, acceso.Mensaje);
            else
                MostrarEstadoSimple(acceso.Estado, acceso.Mensaje, true);
        }
        catch (Exception ex)
        {
            ClaveSii = "";
            EstadoSiiEsError = true;
            EstadoSii = "No se pudo configurar el acceso SII: " + ex.Message;
        }
        finally { SiiOcupado = false; }
    }

    [RelayCommand]
    private async Task InstalarPuenteSii()
    {
        if (SiiOcupado) return;
        SiiOcupado = true;
        // The button caption shows progress and is restored in `finally`, whatever the outcome.
        TextoInstalarSii = "Preparando Node, bridge y navegador…";
        EstadoSiiEsError = false;
        EstadoSii = "La primera preparación puede tardar algunos minutos.";
        try
        {
            var resultado = await SiiBridge.InstalarAsync();
            // The install result alone sets the availability flags. The session is checked only
            // when the bridge ended up available.
            PuenteSiiDisponible = resultado.Disponible;
            EstadoSiiEsError = !resultado.Disponible;
            EstadoSii = resultado.Mensaje;
            if (resultado.Disponible)
            {
                var estado = await SiiBridge.ComprobarSesionRealAsync();
                await MostrarValidacionSiiAsync(estado, resultado.Mensaje);
            }
        }
        catch (Exception ex)
        {
            EstadoSiiEsError = true;
            EstadoSii = "No se pudo instalar el puente SII: " + ex.Message;
        }
        finally { TextoInstalarSii = "Preparar puente SII"; SiiOcupado = false; }
    }

    /// <summary>
    /// Se declara "todo correcto" solo cuando TODAS las capas coinciden: puente local
    /// disponible, sesión viva, ciudad de emisión indicada y empresa habilitada para facturar.
    /// Si cualquiera falla, se nombra la capa con error real.
    /// </summary>
    private async Task MostrarValidacionSiiAsync(SiiBridge.Estado estado, string mensajeSinPuente)
    {
        // Each failed layer returns early with its own message, so the first failing layer in this
        // order is the one reported.
        if (!estado.Disponible)
        {
            MostrarEstadoSimple(estado, mensajeSinPuente, true);
            return;
        }
        if (!estado.SesionActiva)
        {
            MostrarEstadoSimple(estado, estado.Mensaje, true);
            return;
        }
        PuenteSiiDisponible = true;
        SesionSiiActiva = true;
        // The city check is local and happens before the network call, so a missing city is
        // reported without contacting the bridge.
        if (string.IsNullOrWhiteSpace(CiudadSii))
        {
            EstadoSiiEsError = true;
            EstadoSii = "La sesión SII está activa, pero falta la ciudad de emisión. "
                + "Indícala en la pestaña Empresa antes de preparar facturas.";
            return;
        }
        // Uses the RUT currently on screen, even if it has not been saved yet.
        var empresa = await SiiBridge.ValidarEmpresaFacturableAsync(Rut);
        if (!empresa.Habilitada)
        {
            EstadoSiiEsError = true;
            EstadoSii = empresa.Mensaje;
            return;
        }
        // The RUT reported by the live session replaces the authorised-RUT field, so the field
        // reflects who is actually logged in.
        if (!string.IsNullOrWhiteSpace(estado.RutSesion)) RutAutorizadoSii = estado.RutSesion;
        // Name and RUT fall back to the on-screen values when the validation result leaves them
        // blank.
        var nombre = string.IsNullOrWhiteSpace(empresa.Nombre) ? Nombre : empresa.Nombre;
        var rut = string.IsNullOrWhiteSpace(empresa.Rut) ? Rut : empresa.Rut;
        EstadoSiiEsError = false;
        EstadoSii =
            $"Todo correcto: el puente está instalado, la sesión SII está activa y la persona autorizada puede facturar por {nombre} ({rut}). "
            + $"Ciudad de emisión: {CiudadSii.Trim()}. "
            + "Ya puedes preparar facturas en Nueva Venta.";
    }

    /// <summary>
    /// The message is passed through `SiiBridge.SinDatosAjenos` before it is displayed.
    /// </summary>
    private void MostrarEstadoSimple(SiiBridge.Estado estado, string mensaje, bool esError)
    {
        PuenteSiiDisponible = estado.Disponible;
        SesionSiiActiva = estado.SesionActiva;
        EstadoSiiEsError = esError;
        EstadoSii = SiiBridge.SinDatosAjenos(mensaje);
    }

    /// <summary>
    /// Role id 1 is treated as administrator; both the module permissions and `GuardarModulos`
    /// depend on it.
    /// </summary>
    public bool EsAdmin => Session.RoleId == 1;

    /// <summary>La consola manda sobre estos módulos (ver <see cref="Session.SoloConsola"/>).</summary>
    public bool ModulosLosMandaLaConsola => Session.ModulosLosMandaLaConsola;

    /// <summary>Ni el admin de este equipo puede cambiarlos, porque los pisa la consola.</summary>
    public bool PuedeTocarModulos => EsAdmin && !ModulosLosMandaLaConsola;

    /// <summary>El texto explica quién los administra.</summary>
    public string NotaModulos => ModulosLosMandaLaConsola
        ? (Plataforma.EsTelefono
            ? "Estas funciones las administra tu administrador: las que tu empresa tiene activas se ven aquí."
            : "Estas funciones se contratan con Nordavan: se activan desde tu plan y se ven acá. Para sumar o quitar alguna, escríbenos.")
        : "Actívalos según lo que necesite tu negocio. El menú se arma con ellos al iniciar sesión.";
    [ObservableProperty] private bool _validarStock;
    [ObservableProperty] private bool _balanzaPorPrecio;

    /// <summary>La cadena <c>modulos</c> que se guarda: solo los activos, separados por coma.</summary>
    public string ModulosTexto => string.Join(",",
        new[] { (ModTienda, "tienda"), (ModProduccion, "produccion"), (ModCrm, "crm"), (ModOt, "ot") }
            .Where(x => x.Item1).Select(x => x.Item2)
            // Los módulos que solo manda la consola los dejó prendidos quien tenía el poder;
            // este equipo no los puede mover, así que al guardar se devuelven tal cual están.
            .Concat(Session.ModulosActivos().Where(k =>
                Session.SoloConsola.Contains(k) &&
                (k == "obras" || k == "terreno" || k == "sin_pos" || ModProduccion))));

    [RelayCommand]
    private void GuardarModulos()
    {
        // The console check comes before the admin check, so even an administrator gets the plan
        // message when the console manages the modules.
        if (ModulosLosMandaLaConsola)
        {
            EstadoModulosEsError = true;
            EstadoModulos = "Estas funciones las activa Nordavan según tu plan. Escríbenos para cambiarlas.";
            return;
        }
        if (!EsAdmin)
        {
            EstadoModulosEsError = true;
            EstadoModulos = "Solo el administrador puede activar o desactivar módulos.";
            return;
        }
        try
        {
            using var cn = Db.Open();
            // Only the `modulos` column is written; unsaved company or print edits are not
            // affected.
            Db.Execute(cn, "UPDATE config_empresa SET modulos = $m WHERE id = 1", ("$m", ModulosTexto));
            ModulosSinGuardar = false;
            EstadoModulosEsError = false;
            // The confirmation is rebuilt from the saved string. `Session.Modulos` supplies (key,
            // label) pairs; keys that are present are kept and their labels listed.
            var activos = Session.Modulos
                .Where(m => Session.ModulosDesde(ModulosTexto).Contains(m.Item1))
                .Select(m => m.Item2).ToList();
            EstadoModulos = (activos.Count == 0 ? "Sin módulos opcionales activos." : "Activos: " + string.Join(", ", activos) + ".")
                            + " El menú lateral se actualiza al volver a iniciar sesión.";
        }
        catch (Exception ex)
        {
            EstadoModulosEsError = true;
            EstadoModulos = "No se pudo guardar: " + ex.Message;
        }
    }

    /// <summary>
    /// Default prefixes; the constructor replaces them with the stored ones from
    /// `CodigoBalanza.Ajustes`.
    /// </summary>
    [ObservableProperty] private string _ivaPct = "19";
    [ObservableProperty] private string _balanzaPrefijos = "20,25,26";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    /// <summary>
    /// Filled from the session RUT after a successful validation, or typed in to configure access.
    /// </summary>
    [ObservableProperty] private string _rutAutorizadoSii = "";
    /// <summary>
    /// Holds the SII password only until `GuardarAccesoSii` sends it; that method empties it on
    /// every path.
    /// </summary>
    [ObservableProperty] private string _claveSii = "";
    [ObservableProperty] private string _estadoSii = "Comprobando el puente SII de este equipo…";
    [ObservableProperty] private bool _estadoSiiEsError;
    [ObservableProperty] private bool _puenteSiiDisponible;
    [ObservableProperty] private bool _sesionSiiActiva;
    /// <summary>
    /// Busy flag shared by refresh, save access and install, so the bridge is never asked two
    /// things at once.
    /// </summary>
    [ObservableProperty] private bool _siiOcupado;
    [ObservableProperty] private string _textoInstalarSii = "Preparar puente SII";

    /// <summary>Sucursales (tablas de la base, no lista fija en código).</summary>
    public ObservableCollection<SucursalRow> Sucursales { get; } = [];
    /// <summary>
    /// Text box for a new branch; it is emptied after a successful insert.
    /// </summary>
    [ObservableProperty] private string _nuevaSucursal = "";

    // ---------------------------------------------------------------
    // Impresión (decisión 87)
    // ---------------------------------------------------------------
    public string[] PapelesImpresion { get; } = new[] { "80 mm (estándar)", "58 mm (angosto)" };
    /// <summary>
    /// The selection is matched by its leading digits ("58" or not) when computing, so only the two
    /// entries of `PapelesImpresion` are expected.
    /// </summary>
    [ObservableProperty] private string _papelImpresionSel = "80 mm (estándar)";
    [ObservableProperty] private string _margenIzqTxt = "2";
    [ObservableProperty] private string _margenDerTxt = "2";
    [ObservableProperty] private string _escalaImpresionTxt = "100";
    [ObservableProperty] private string _estadoImpresion = "";
    [ObservableProperty] private bool _estadoImpresionEsError;

    // Vista previa del voucher (decisión 167, punto 3). 4 px por mm. El borde izquierdo del
    // contenido coincide con la guía verde: padding izquierdo = margen en px.
    [ObservableProperty] private string _vistaPreviaImpresion = "";
    /// <summary>
    /// At 4 px per mm, the default 80 mm paper gives 320 px, and the default 2 mm margins give the
    /// 8 px side paddings used below.
    /// </summary>
    [ObservableProperty] private double _papelPx = 320;
    [ObservableProperty] private double _fuentePx = 12;
    [ObservableProperty] private Thickness _margenContenido = new(8, 10, 8, 10);
    [ObservableProperty] private Thickness _guiaIzqPos = new(8, 0, 0, 0);
    [ObservableProperty] private Thickness _guiaDerPos = new(0, 0, 8, 0);
    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _logoActual;
    [ObservableProperty] private bool _impresionSinGuardar;
    [ObservableProperty] private bool _empresaSinGuardar;
    /// <summary>
    /// Screen scale for the preview: every millimetre value is multiplied by this before being
    /// bound.
    /// </summary>
    private const double PxPorMm = 4.0;

    /// <summary>
    /// Each print-field edit marks printing dirty and redraws the preview, so the screen always
    /// shows what saving would apply.
    /// </summary>
    partial void OnPapelImpresionSelChanged(string value)
    {
        if (_inicializando) return;
        ImpresionSinGuardar = true;
        RegenerarVistaPrevia();
    }

    partial void OnMargenIzqTxtChanged(string value)
    {
        if (_inicializando) return;
        ImpresionSinGuardar = true;
        RegenerarVistaPrevia();
    }

    partial void OnMargenDerTxtChanged(string value)
    {
        if (_inicializando) return;
        ImpresionSinGuardar = true;
        RegenerarVistaPrevia();
    }

    partial void OnEscalaImpresionTxtChanged(string value)
    {
        if (_inicializando) return;
        ImpresionSinGuardar = true;
        RegenerarVistaPrevia();
    }

    /// <summary>La vista previa se regenera sola al mover el slider. Guardar solo confirma
    /// que lo que se ve en pantalla queda en efecto.</summary>
    private void RegenerarVistaPrevia()
    {
        // Invalid input never stops the preview. Bad margins fall back to 2 mm and an unreadable
        // or out-of-range scale to 100%, while `GuardarImpresion` rejects the same values instead.
        int papel = PapelImpresionSel.StartsWith("58") ? 58 : 80;
        if (!LeerMargen(MargenIzqTxt, out double iz)) iz = 2.0;
        if (!LeerMargen(MargenDerTxt, out double de)) de = 2.0;
        if (!int.TryParse(EscalaImpresionTxt, out int escala) || escala < 60 || escala > 150) escala = 100;
        int cols = ImpresionAjustes.ColumnasPara(papel, iz, de, escala);
        // Points are converted to millimetres at 0.3528 mm per point (1/72 inch). For example, a 9
        // pt font is about 3.18 mm, or 12.7 px at 4 px/mm.
        double fuenteMm = ImpresionAjustes.FuentePtPara(escala) * 0.3528;
        PapelPx = papel * PxPorMm;
        // El tamaño de letra se muestra exacto: una fuente de 6 pt se ve de 6 pt.
        FuentePx = Math.Max(4, fuenteMm * PxPorMm);
        MargenContenido = new Thickness(iz * PxPorMm, 10, de * PxPorMm, 10);
        GuiaIzqPos = new Thickness(iz * PxPorMm, 0, 0, 0);
        GuiaDerPos = new Thickness(0, 0, de * PxPorMm, 0);
        // El ejemplo muestra el texto que está en pantalla AHORA: cambiar la leyenda o el
        // interruptor se refleja al tiro, sin tener que guardar primero.
        Services.TicketCambio.Forzado = (TicketCambio, TicketCambioTexto);
        try { VistaPreviaImpresion = Voucher.GenerarVistaPrevia(cols); }
        catch { /* mientras el usuario escribe puede quedar un valor inválido transitoriamente */ }
        finally { Services.TicketCambio.Forzado = null; }
    }

    /// <summary>Arrastre de la guía izquierda (decisión 167): la posición se convierte a mm,
    /// se redondea a 0,5 mm y se muestra como valor editable.</summary>
    public void FijarMargenIzqDesdeArrastre(double mm)
        => MargenIzqTxt = Math.Clamp(Math.Round(mm * 2) / 2, 0, 15).ToString("0.#");

    /// <summary>
    /// Same conversion as the left margin, applied to the right margin.
    /// </summary>
    public void FijarMargenDerDesdeArrastre(double mm)
        => MargenDerTxt = Math.Clamp(Math.Round(mm * 2) / 2, 0, 15).ToString("0.#");

    /// <summary>
    /// Called while hooks are muted. Any stored width of 58 mm or less maps to the narrow entry,
    /// and anything wider to the 80 mm entry.
    /// </summary>
    private void CargarImpresion()
    {
        PapelImpresionSel = ImpresionAjustes.PapelMm <= 58 ? PapelesImpresion[1] : PapelesImpresion[0];
        MargenIzqTxt = ImpresionAjustes.MargenIzqMm.ToString("0.#");
        MargenDerTxt = ImpresionAjustes.MargenDerMm.ToString("0.#");
        EscalaImpresionTxt = ImpresionAjustes.EscalaPct.ToString();
    }

    /// <summary>
    /// Accepts either decimal separator by turning commas into dots before invariant parsing.
    /// Values outside 0–15 mm, inclusive, count as unreadable.
    /// </summary>
    private static bool LeerMargen(string txt, out double mm)
        => double.TryParse(txt.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out mm)
            && mm >= 0 && mm <= 15;

    [RelayCommand]
    private void GuardarImpresion()
    {
        // Starts as an error so that every early return below leaves the error state set.
        // `ProbarImpresion` relies on this to decide whether to print.
        EstadoImpresionEsError = true;
        if (!LeerMargen(MargenIzqTxt, out double iz)) { EstadoImpresion = "El margen izquierdo debe estar entre 0 y 15 mm."; return; }
        if (!LeerMargen(MargenDerTxt, out double de)) { EstadoImpresion = "El margen derecho debe estar entre 0 y 15 mm."; return; }
        if (!int.TryParse(EscalaImpresionTxt, out int escala) || escala < 60 || escala > 150)
        { EstadoImpresion = "La escala debe estar entre 60% y 150%."; return; }
        // Only the four settings are written. The status line then reads the font size and column
        // count back from `ImpresionAjustes`, as derived from what was just stored.
        ImpresionAjustes.PapelMm = PapelImpresionSel.StartsWith("58") ? 58 : 80;
        ImpresionAjustes.MargenIzqMm = iz;
        ImpresionAjustes.MargenDerMm = de;
        ImpresionAjustes.EscalaPct = escala;
        EstadoImpresionEsError = false;
        ImpresionSinGuardar = false;
        EstadoImpresion = $"Guardado: papel {ImpresionAjustes.PapelMm} mm · letra {ImpresionAjustes.FuentePt:0.#} pt · {ImpresionAjustes.Columnas} columnas.";
    }

    [RelayCommand]
    private void ProbarImpresion()
    {
        // Saving first means the test voucher always uses the stored settings, never unsaved
        // screen values.
        GuardarImpresion();
        if (EstadoImpresionEsError) return;
        Plataforma.MostrarVoucherTexto(Voucher.GenerarVistaPrevia(ImpresionAjustes.Columnas));
    }

    private void CargarLogo()
    {
        using var cn = Db.Open();
        // The logo is stored as base64 text in the company row; an empty or blank value means no
        // logo.
        var data = Db.Scalar<string?>(cn, "SELECT logo_base64 FROM config_empresa WHERE id = 1");
        if (string.IsNullOrWhiteSpace(data)) { LogoActual = null; return; }
        // A data-URI header is cut at its first comma. For example, "data:image/png;base64,AAAA"
        // leaves "AAAA".
        if (data.StartsWith("data:")) data = data[(data.IndexOf(',') + 1)..];
        // Any decoding failure simply shows no logo instead of breaking the screen.
        try { LogoActual = Services.Imagenes.Decodificar(data, 300); } catch { LogoActual = null; }
    }

    [RelayCommand]
    private async Task ElegirLogo()
    {
        var ruta = await Plataforma.ElegirArchivo("Elige el logo de tu empresa", "png,jpg,jpeg");
        if (ruta == null) return;
        // El logo se achica y recomprime antes de guardarlo.
        var logo = Services.Imagenes.ComprimirLogo(ruta);
        if (logo == null) { EstadoDatosEsError = true; EstadoDatos = "El archivo elegido no es una imagen válida."; return; }
        using (var cn = Db.Open())
            Db.Execute(cn, "UPDATE config_empresa SET logo_base64 = $l WHERE id = 1", ("$l", logo.Value.Item1));
        // Reloading from the database makes the displayed logo the one actually stored, through
        // the same decoding path as at startup.
        CargarLogo();
        EstadoDatosEsError = false;
        EstadoDatos = "Logo guardado.";
    }

    [RelayCommand]
    private void QuitarLogo()
    {
        using var cn = Db.Open();
        // An empty string is what `CargarLogo` treats as "no logo", so clearing the column is
        // enough.
        Db.Execute(cn, "UPDATE config_empresa SET logo_base64 = '' WHERE id = 1");
        LogoActual = null;
        EstadoDatosEsError = false;
        EstadoDatos = "Logo eliminado.";
    }

    // ---------------------------------------------------------------
    // Ley 21.719 — derechos ARCO+S del cliente (Art. 8, 12 letra b, 13)
    // ---------------------------------------------------------------
    public ObservableCollection<PersonaDato> PersonasLey { get; } = new();
    /// <summary>
    /// Checklist shown on the privacy tab; it is rebuilt by `RefrescarDiagnostico` after changes
    /// that affect it.
    /// </summary>
    public ObservableCollection<DatosPersonales.PuntoDiagnostico> DiagnosticoLey { get; } = new();
    [ObservableProperty] private string _filtroPersona = "";
    [ObservableProperty] private PersonaDato? _personaSel;
    [ObservableProperty] private string _fichaPersona = "";
    [ObservableProperty] private string _estadoLey = "";
    [ObservableProperty] private bool _estadoLeyEsError;
    [ObservableProperty] private string _textoSuprimir = "Suprimir sus datos";
    /// <summary>
    /// Id of the person whose suppression awaits a second click; 0 means nothing is pending.
    /// </summary>
    private long _supresionPendiente;

    [ObservableProperty] private bool _cifrarRespaldos;
    [ObservableProperty] private string _claveRespaldo = "";
    [ObservableProperty] private string _ultimoDocumento = "";

    /// <summary>
    /// Choosing another person disarms any pending suppression, so a confirmation can never apply
    /// to a different person.
    /// </summary>
    partial void OnPersonaSelChanged(PersonaDato? value)
    {
        CancelarSupresionPendiente();
        FichaPersona = value == null ? "" : DatosPersonales.InformePersona(value.Id);
    }
    /// <summary>
    /// Takes effect at once, with no save button, by writing the setting straight to `Respaldo`;
    /// the checklist is refreshed to match.
    /// </summary>
    partial void OnCifrarRespaldosChanged(bool value)
    {
        if (_inicializando) return;
        Respaldo.CifrarRespaldos = value;
        RefrescarDiagnostico();
        EstadoLeyEsError = false;
        EstadoLey = value
            ? "Cifrado activado. Los próximos respaldos pedirán esta clave para restaurarse."
            : "Cifrado desactivado. Los respaldos quedarán legibles por cualquiera que abra el archivo.";
    }

    [RelayCommand]
    private void BuscarPersona()
    {
        PersonasLey.Clear();
        foreach (var p in DatosPersonales.Buscar(FiltroPersona)) PersonasLey.Add(p);
        // An empty result is shown as an error so the user notices the search found nothing.
        EstadoLeyEsError = PersonasLey.Count == 0;
        EstadoLey = PersonasLey.Count == 0 ? "No se encontró a nadie con ese nombre o RUT."
            : $"{PersonasLey.Count} coincidencia(s).";
    }

    [RelayCommand]
    private void ExportarPersona()
    {
        if (PersonaSel == null) return;
        // The file name carries the person's name and today's date; the path and outcome are
        // handled by `GuardarDocumentoLey`.
        GuardarDocumentoLey(DatosPersonales.DocInformePersona(PersonaSel.Id),
            $"datos personales - {PersonaSel.Nombre} - {DateTime.Now:yyyy-MM-dd}");
    }

    [RelayCommand]
    private void SuprimirPersona()
    {
        if (PersonaSel == null) return;
        // Doble confirmación: la acción es irreversible y debe ser deliberada (CONTENIDO.md).
        if (_supresionPendiente != PersonaSel.Id)
        {
            _supresionPendiente = PersonaSel.Id;
            TextoSuprimir = "¿Seguro? Confirmar supresión";
            EstadoLeyEsError = true;
            EstadoLey = $"Se eliminarán nombre, RUT y datos de contacto de \"{PersonaSel.Nombre}\". " +
                        $"Sus {PersonaSel.Ventas} documento(s) se conservan anonimizados " +
                        "(montos e IVA intactos, por obligación tributaria). Esto no se puede deshacer.";
            return;
        }

        // The person's values are copied first, because the selection is cleared further down and
        // they are still needed for the certificate.
        var idp = PersonaSel.Id;
        var nom = PersonaSel.Nombre;
        var rut = PersonaSel.Rut;
        var ventas = PersonaSel.Ventas;
        CancelarSupresionPendiente();
        // Returns null on success and fills `resumen`. On failure the error is shown and no
        // certificate is written.
        var err = DatosPersonales.Anonimizar(idp, out var resumen);
        EstadoLeyEsError = err != null;
        EstadoLey = err ?? resumen;
        if (err != null) return;

        var doc = DatosPersonales.DocConstanciaSupresion(nom, rut, ventas);
        var ruta = Carpetas.RutaLibre($"constancia supresion - {nom} - {DateTime.Now:yyyy-MM-dd}", ".docx");
        var errDoc = Docx.Guardar(doc, ruta);
        // The certificate is written only after the data was removed; a failure to save it is
        // reported without undoing the suppression.
        UltimoDocumento = errDoc == null ? ruta : "";
        EstadoLey = resumen + (errDoc == null
            ? $" Se guardó la constancia en {Carpetas.DescargasNombre}: {Path.GetFileName(ruta)}"
            : $" ATENCIÓN: no se pudo guardar la constancia ({errDoc}).");
        EstadoLeyEsError = errDoc != null;
        FichaPersona = "";
        PersonaSel = null;
        // `BuscarPersona` overwrites the status with its own search message, so the suppression
        // message is saved and restored around it.
        var estadoFinal = EstadoLey;
        BuscarPersona();
        EstadoLey = estadoFinal;
        EstadoLeyEsError = errDoc != null;
        RefrescarDiagnostico();
    }

    /// <summary>
    /// Also restores the button caption; this is called on every path that should disarm the
    /// pending suppression.
    /// </summary>
    private void CancelarSupresionPendiente()
    {
        _supresionPendiente = 0;
        TextoSuprimir = "Suprimir sus datos";
    }

    [RelayCommand]
    private void GuardarAvisoPrivacidad()
        => GuardarDocumentoLey(DatosPersonales.DocAvisoPrivacidad(), $"aviso de privacidad - {DateTime.Now:yyyy-MM-dd}");

    [RelayCommand]
    private void GuardarRegistroTratamiento()
        => GuardarDocumentoLey(DatosPersonales.DocRegistroTratamiento(),
            $"registro de tratamiento - {DateTime.Now:yyyy-MM-dd}");

    /// <summary>
    /// `Docx.Guardar` returns null on success. On failure `UltimoDocumento` is cleared, so
    /// `AbrirUltimoDocumento` does nothing rather than open a file that is not there.
    /// </summary>
    private void GuardarDocumentoLey(Documento doc, string nombreBase)
    {
        var ruta = Carpetas.RutaLibre(nombreBase, ".docx");
        var err = Docx.Guardar(doc, ruta);
        EstadoLeyEsError = err != null;
        UltimoDocumento = err == null ? ruta : "";
        EstadoLey = err ?? $"Documento Word guardado en {Carpetas.DescargasNombre}: {Path.GetFileName(ruta)}";
    }

    [RelayCommand]
    private void AbrirUltimoDocumento()
    {
        // The method does nothing until a document has been saved in this session.
        if (UltimoDocumento.Length > 0) Plataforma.AbrirEnSistema(UltimoDocumento);
    }

    [RelayCommand]
    private void AbrirCarpetaDescargas() => Plataforma.AbrirEnSistema(Carpetas.Descargas);

    [RelayCommand]
    private void RefrescarDiagnostico()
    {
        // Cleared and refilled rather than merged, so items that no longer apply disappear.
        DiagnosticoLey.Clear();
        foreach (var p in DatosPersonales.Diagnostico()) DiagnosticoLey.Add(p);
    }

    // Actualización manual: comprueba si hay una versión nueva y la instala a pedido.
    public string VersionInstalada => $"Tienes instalada la versión {Licencia.VersionApp()}.";

    [ObservableProperty] private string _estadoUpd = "";
    [ObservableProperty] private bool _hayUpdManual;
    [ObservableProperty] private bool _trabajandoUpd;
    [ObservableProperty] private string _textoInstalarUpd = "Descargar e instalar";
    /// <summary>
    /// Update found by the last check, kept for `InstalarUpdManual`; null until a check finds one.
    /// </summary>
    private Actualizador.Info? _updManual;

    [RelayCommand]
    private async Task ComprobarActualizaciones()
    {
        // `TrabajandoUpd` is shared with the install command, so a check and an install never
        // overlap.
        if (TrabajandoUpd) return;
        TrabajandoUpd = true;
        HayUpdManual = false;
        EstadoUpd = "Comprobando…";
        try
        {
            var post = await Actualizador.Chequear();
            // A null result means no newer version was reported, which also covers the case where
            // no connection was available.
            if (post == null)
            {
                EstadoUpd = $"No hay versiones nuevas: la {Licencia.VersionApp()} es la última. " +
                            "(Si no tienes internet, inténtalo más tarde.)";
                return;
            }
            _updManual = post;
            EstadoUpd = $"Hay una versión nueva: Gescom {post.Version}. " +
                        "Tu aplicación se cerrará para instalar la actualización.";
            HayUpdManual = true;
        }
        finally { TrabajandoUpd = false; }
    }

    [RelayCommand]
    private async Task InstalarUpdManual()
    {
        if (_updManual == null || TrabajandoUpd) return;
        TrabajandoUpd = true;
        try
        {
            // Progress arrives through a callback and is posted to the UI thread before it touches
            // the bound caption. For example, 0.42 is shown as "Descargando… 42 %".
            var err = await Actualizador.DescargarEInstalar(_updManual, p =>
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => TextoInstalarUpd = $"Descargando… {p:P0}"));
            // On failure the caption offers a retry, and `_updManual` is kept so the same update
            // can be downloaded again.
            if (err != null)
            {
                EstadoUpd = err;
                TextoInstalarUpd = "Reintentar descarga";
                return;
            }
            // The application is closed only after a successful download and install start.
            Plataforma.CerrarAplicacion();
        }
        finally { TrabajandoUpd = false; }
    }

    [ObservableProperty] private string _estadoDatos = "";
    [ObservableProperty] private bool _estadoDatosEsError;

    [RelayCommand]
    private async Task Respaldar()
    {
        // Any pending restore or wipe confirmation is disarmed first, so a backup click cannot
        // leave one armed.
        CancelarRestauracionPendiente();
        // Encryption requires a key of at least 6 characters, typed on the privacy tab.
        if (CifrarRespaldos && ClaveRespaldo.Length < 6)
        {
            EstadoDatosEsError = true;
            EstadoDatos = "El cifrado está activado: escribe una clave de al menos 6 caracteres en la pestaña Ley 21.719 (o desactiva el cifrado).";
            return;
        }
        // The suggested name carries today's date and gets an extra ".cif" suffix when encrypted.
        // A cancelled dialog returns null and stops here.
        var dest = await Plataforma.ElegirDondeGuardar("Guardar respaldo de Gescom", $"gescom-{DateTime.Now:yyyyMMdd}.db" + (CifrarRespaldos ? ".cif" : ""));
        if (dest == null) return;
        // An empty key is passed when encryption is off, so the export runs unencrypted.
        var err = Respaldo.Exportar(dest, CifrarRespaldos ? ClaveRespaldo : "");
        EstadoDatosEsError = err != null;
        var destMostrar = Carpetas.ParaMostrar(dest);
        EstadoDatos = err ?? (CifrarRespaldos
            ? $"Respaldo CIFRADO guardado en {destMostrar}. Sin la clave no se puede restaurar: guárdala aparte."
            : $"Respaldo guardado en {destMostrar}");
        // The file is handed on to the platform only after a successful export.
        if (err == null) Plataforma.EntregarArchivo(dest);
    }

    // La restauración es destructiva: un respaldo que trae aviso se restaura solo después
    // de un segundo clic de confirmación (decisión 125).
    [ObservableProperty] private string _textoRestaurar = "Restaurar datos";
    /// <summary>
    /// Path of a checked backup awaiting its confirming second click; null when nothing is pending.
    /// </summary>
    private string? _origenPendiente;

    [RelayCommand]
    private async Task Restaurar()
    {
        // A second click while a file is pending restores it directly, without asking for the file
        // again.
        if (_origenPendiente != null)
        {
            var ya = _origenPendiente;
            CancelarRestauracionPendiente();
            Ejecutar(ya);
            return;
        }

        CancelarRestauracionPendiente();
        var origen = await Plataforma.ElegirArchivo("Elige el archivo de respaldo que quieres restaurar", "db,cif");
        if (origen == null) return;

        // Encrypted files skip `Examinar` and go straight to restoring with the typed key; an
        // empty key is refused before trying.
        if (Services.RespaldoCifrado.EsCifrado(origen))
        {
            if (ClaveRespaldo.Length == 0)
            {
                EstadoDatosEsError = true; EstadoDatos = "Ese respaldo está cifrado. Escribe su clave en la pestaña Ley 21.719 (Cifrado de respaldos) y vuelve a intentarlo.";
                return;
            }
            Ejecutar(origen);
            return;
        }

        // Unencrypted files are checked first. An error blocks the restore, a date warning asks
        // for confirmation, and a clean result restores at once.
        var err = Respaldo.Examinar(origen, out var sospecha, out var avisoFecha);
        if (err != null)
        {
            EstadoDatosEsError = true;
            EstadoDatos = err;   // motivo concreto: archivo ajeno, truncado o dañado
            return;
        }
        if (avisoFecha != null)
        {
            // Correcto pero con aviso: no se bloquea, se advierte (decisión 125) y aun así
            // se pide confirmación explícita.
            _origenPendiente = origen;
            TextoRestaurar = "¿Seguro? Confirmar restauración";
            EstadoDatosEsError = true;
            EstadoDatos = avisoFecha;
            return;
        }
        Ejecutar(origen);
    }

    private void Ejecutar(string origen)
    {
        // Uses the typed key even for unencrypted files. `copia` describes the safety copy that is
        // reported on success.
        var err = Respaldo.Restaurar(origen, out var copia, ClaveRespaldo);
        EstadoDatosEsError = err != null;
        EstadoDatos = err ?? $"Datos restaurados: {copia}. La aplicación se reiniciará.";
        // The application restarts only when the restore succeeded.
        if (err == null) Plataforma.ReiniciarAplicacion();
    }

    /// <summary>
    /// Disarms both the restore and the wipe confirmation, so starting any other data action
    /// cancels a pending destructive one.
    /// </summary>
    private void CancelarRestauracionPendiente()
    {
        _origenPendiente = null;
        TextoRestaurar = "Restaurar datos";
        _confirmandoBorrado = false;
        TextoBorrarTodo = "Borrar todos los datos";
    }

    // Borrado destructivo con confirmación de dos clics (decisión 125).
    [ObservableProperty] private string _textoBorrarTodo = "Borrar todos los datos";
    private bool _confirmandoBorrado;

    [RelayCommand]
    private void BorrarTodo()
    {
        if (!_confirmandoBorrado)
        {
            // Arming the wipe disarms a pending restore, so only one destructive confirmation is
            // live at a time.
            _origenPendiente = null;
            TextoRestaurar = "Restaurar datos";
            _confirmandoBorrado = true;
            TextoBorrarTodo = "¿Seguro? Confirmar borrado total";
            EstadoDatosEsError = true;
            EstadoDatos = "Se borrarán TODAS las ventas, productos, clientes y fotos de este equipo. "
                          + "Antes se guardará una copia automática junto a la base. "
                          + "Presiona de nuevo para confirmar.";
            return;
        }
        CancelarRestauracionPendiente();
        // On success `copia` is the safety copy; an empty value leads to the message without a
        // copy location.
        var err = Respaldo.BorrarTodo(out var copia);
        EstadoDatosEsError = err != null;
        EstadoDatos = err ?? (copia == ""
            ? "Base borrada. La aplicación se reiniciará (entra con usuario admin y clave admin)."
            : $"Base borrada. Copia de seguridad: {copia}. La aplicación se reiniciará (entra con usuario admin y clave admin).");
        if (err == null) Plataforma.ReiniciarAplicacion();
    }

    [RelayCommand]
    private void Guardar()
    {
        // Starts as an error so each early validation return leaves the error state set; only a
        // completed save clears it.
        EstadoEsError = true;
        if (Rut.Trim().Length == 0 || Nombre.Trim().Length == 0)
        { Estado = "RUT y Nombre de la empresa son obligatorios."; return; }
        // Accepts a comma or a dot and a range of 0–50. For example, "10,5" is stored as 0.105.
        if (!double.TryParse(IvaPct.Trim().Replace(",", "."), System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out var ivaPct) || ivaPct < 0 || ivaPct > 50)
        { Estado = "IVA no válido (porcentaje entre 0 y 50, ej: 19)."; return; }
        // A blank time defaults to 02:00. "9:30" is accepted by the single-digit-hour format and
        // stored as "09:30:00".
        var hora = CierreAutoTime.Trim(); if (hora.Length == 0) hora = "02:00";
        if (!TimeSpan.TryParseExact(hora, new[] { @"hh\:mm", @"h\:mm", @"hh\:mm\:ss" },
                                    CultureInfo.InvariantCulture, out var ts))
        { Estado = "La hora tope de cierre automático debe tener formato HH:MM (ej: 02:00)."; return; }
        var horaNorm = ts.ToString(@"hh\:mm\:ss");
        // A blank trade name falls back to the legal name, and that value is stored and shown.
        var fantasia = NombreFantasia.Trim().Length > 0 ? NombreFantasia.Trim() : Nombre.Trim();
        // An empty normalised result is treated as invalid input and rejects the whole save.
        var prefijos = CodigoBalanza.Normalizar(BalanzaPrefijos);
        if (prefijos.Length == 0)
        { Estado = "Los prefijos de la balanza deben ser números de 2 dígitos separados por coma (ej: 20,25,26)."; return; }
        using var cn = Db.Open();
        // All company fields are written in one statement. The city is stored upper-cased, and
        // modules, logo and print settings are left untouched.
        Db.Execute(cn, @"UPDATE config_empresa SET nombre=$n, rut=$r, giro=$g, direccion=$d,
                         fono=$f, email=$e, ciudad_sii=$ciudad, iva=$iva, validar_stock=$vs,
                         balanza_prefijos=$bp, balanza_modo=$bm,
                         nombre_fantasia=$nf, sitio_web=$web, cierre_auto_time=$ct,
                         condiciones_pago=$cond, validez_documento=$val, datos_transferencia=$transf,
                         pie_firma=$pie, info_adicional=$info, ticket_cambio=$tc, ticket_cambio_texto=$tct WHERE id=1",
            ("$n", Nombre.Trim()), ("$r", Rut.Trim()), ("$g", Giro.Trim()), ("$d", Direccion.Trim()),
            ("$f", Fono.Trim()), ("$e", Email.Trim()), ("$ciudad", CiudadSii.Trim().ToUpperInvariant()),
            ("$iva", ivaPct / 100.0),
            ("$vs", ValidarStock ? 1 : 0),
            ("$bp", prefijos), ("$bm", BalanzaPorPrecio ? "precio" : "peso"),
            ("$nf", fantasia), ("$web", SitioWeb.Trim()), ("$ct", horaNorm),
            ("$cond", CondicionesPago.Trim()), ("$val", ValidezDocumento.Trim()),
            ("$transf", DatosTransferencia.Trim()), ("$pie", PieFirma.Trim()),
            ("$info", InfoAdicional.Trim()), ("$tc", TicketCambio ? 1 : 0),
            ("$tct", TicketCambioTexto.Trim()));
        // Normalised values are written back to the screen with hooks muted, so the save does not
        // mark the section dirty again.
        _inicializando = true;
        NombreFantasia = fantasia; BalanzaPrefijos = prefijos; CierreAutoTime = horaNorm[..5];
        _inicializando = false;
        EstadoEsError = false; EmpresaSinGuardar = false; Estado = "Configuración actualizada correctamente.";
    }

    /// <summary>
    /// Rows marked deleted are excluded, and a NULL `borrado` counts as not deleted.
    /// </summary>
    private void CargarSucursales(SqliteConnection cn)
    {
        Sucursales.Clear();
        // Sin filtrar por activas: las inactivas también se listan y se reactivan desde acá.
        foreach (var r in Db.Query(cn, "SELECT id, nombre, activo FROM sucursales WHERE IFNULL(borrado, 0) = 0 ORDER BY id"))
        {
            // `Cargando` stays true while the row is filled, and the edit callback is attached
            // only afterwards. Loading therefore never triggers `GuardarSucursal`.
            var row = new SucursalRow { Id = (long)r["id"], Cargando = true };
            row.Nombre = (string)r["nombre"];
            row.Activa = Convert.ToInt64(r["activo"]) == 1;
            row.Cargando = false;
            row.AlEditar = GuardarSucursal;
            Sucursales.Add(row);
        }
    }

    /// <summary>
    /// Called by each row when its name or active switch is edited; every accepted edit is written
    /// immediately.
    /// </summary>
    private void GuardarSucursal(SucursalRow row)
    {
        EstadoEsError = true;
        if (row.Nombre.Trim().Length == 0) { Estado = "El nombre de la sucursal no puede quedar vacío."; return; }
        // No se puede dejar inactiva la sucursal en que estás parado.
        if (!row.Activa && row.Id == Session.SucursalId)
        {
            Estado = "No puedes desactivar la sucursal en la que estás trabajando.";
            // Revertir el interruptor sin re-entrar acá.
            row.Cargando = true; row.Activa = true; row.Cargando = false;
            return;
        }
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE sucursales SET nombre = $n, activo = $a WHERE id = $id",
            ("$n", row.Nombre.Trim()), ("$a", row.Activa ? 1 : 0), ("$id", row.Id));
        EstadoEsError = false;
        Estado = $"Sucursal \"{row.Nombre.Trim()}\" actualizada.";
    }

    [RelayCommand]
    private void AgregarSucursal()
    {
        EstadoEsError = true;
        var nombre = NuevaSucursal.Trim();
        if (nombre.Length == 0) { Estado = "Escribe el nombre de la sucursal nueva."; return; }
        using var cn = Db.Open();
        // New branches start active; the list is then reloaded on the same connection so the new
        // id appears.
        Db.Execute(cn, "INSERT INTO sucursales (nombre, activo) VALUES ($n, 1)", ("$n", nombre));
        NuevaSucursal = "";
        EstadoEsError = false;
        Estado = $"Sucursal \"{nombre}\" creada (disponible para traspasos y en el login).";
        CargarSucursales(cn);
    }

    // -------------------------------------------------------------
    // Nube (decisión 182): este equipo conectado a la empresa en la nube.
    // -------------------------------------------------------------
    [ObservableProperty] private string _codigoEmpresa = "";
    /// <summary>
    /// Defaults to the platform's device name and is sent, trimmed, when enrolling.
    /// </summary>
    [ObservableProperty] private string _nombreEquipo = Plataforma.NombreEquipo();
    [ObservableProperty] private string _estadoNube = "";
    [ObservableProperty] private bool _estadoNubeEsError;
    [ObservableProperty] private bool _trabajandoNube;
    [ObservableProperty] private bool _preguntandoAdopcion;
    [ObservableProperty] private string _avisoAdopcion = "";

    /// <summary>
    /// These read static cloud-service state that does not raise change notifications, so
    /// `RefrescarNube` raises them by hand.
    /// </summary>
    public bool NubeConectada => NubeService.Conectada;
    public string NubeEmpresa => NubeService.Empresa;
    public string NubePendientes
    {
        get
        {
            var espera = NubeService.EnEspera();
            // Computed on every read. One pending change reads "1 cambio esperando…" and three
            // read "3 cambios esperando…"; with none pending, the last sync time is shown when
            // known.
            if (espera != 0) return $"{espera} cambio{(espera == 1 ? "" : "s")} esperando para subir.";
            return NubeService.UltimaVez is { } v ? $"Todo al día · última sincronización {v:HH:mm}" : "Todo al día.";
        }
    }
    private void RefrescarNube()
    {
        OnPropertyChanged(nameof(NubeConectada));
        OnPropertyChanged(nameof(NubeEmpresa));
        OnPropertyChanged(nameof(NubePendientes));
    }

    /// <summary>
    /// Every cloud message goes through here, so the connection summary is re-read whenever the
    /// status text changes.
    /// </summary>
    private void AvisoNube(string texto, bool esError)
    {
        EstadoNubeEsError = esError;
        EstadoNube = texto;
        RefrescarNube();
    }

    [RelayCommand]
    private async Task ConectarNube()
    {
        if (TrabajandoNube) return;
        TrabajandoNube = true;
        AvisoNube("Conectando con la empresa…", false);
        try
        {
            // Enrolment runs off the UI thread. It reports whether the company already existed,
            // how many records it holds in the cloud, and an error or null.
            var (existente, enNube, error) = await Task.Run(() => NubeService.Enrolar(CodigoEmpresa, NombreEquipo.Trim()));
            if (error != null) { AvisoNube(error, true); return; }
            // Aislados: nada se sube ni se baja hasta que el dueño decida cuál vale.
            NubeService.Pausado = true;
            // The company code is cleared once enrolment succeeded.
            CodigoEmpresa = "";

            // A company that did not exist yet takes this device's data as the first upload: sync
            // is resumed and the queue prepared. Sync continues in the background without being
            // awaited.
            if (!existente)
            {
                NubeService.Pausado = false;
                await Task.Run(NubeService.PrepararPrimeraCarga);
                AvisoNube($"Conectado a {NubeService.Empresa}. Este equipo es el primero, " +
                          $"así que sube sus datos: {NubeService.EnEspera()} registros en camino. " +
                          "Puede tardar unos minutos y sigue solo aunque cierres esta pantalla.", false);
                _ = Task.Run(NubeService.Sincronizar);
                return;
            }

            var con = NubeService.LoQueTieneEsteEquipo();
            // With nothing local to lose, the cloud copy is installed without asking. Sync is
            // resumed before the error check and the application restarts at the end.
            if (!con.HayAlgo)
            {
                // Este equipo está vacío: no hay nada que elegir, instalar la nube sin más.
                var errInstalar = await Task.Run(() => NubeService.Adoptar(false));
                NubeService.Pausado = false;
                if (errInstalar != null) { AvisoNube(errInstalar, true); return; }
                var res = await Task.Run(NubeService.Sincronizar);
                AvisoNube(res.Error ?? $"Conectado a {NubeService.Empresa}. " +
                          $"Se recibieron {res.Bajados} datos de la empresa.", res.Error != null);
                Plataforma.ReiniciarAplicacion();
                return;
            }

            // Here both sides hold data, so sync stays paused until `RecibirEmpresa`, `SubirLoMio`
            // or `CancelarAdopcion` resolves the choice.
            var hay = con.Ventas + con.Compras + con.Clientes + con.SinSubir;
            AvisoAdopcion = $"La empresa {NubeService.Empresa} tiene {enNube} registros en " +
                            $"la nube, y este equipo tiene los suyos ({con.Resumen()}). " +
                            "Solo uno de los dos puede quedar.";
            // Integer halving. With 1,000 local records, a cloud count of 400 triggers the warning
            // and 500 does not; with 7 local records the threshold is 3.
            if (enNube < hay / 2)
                AvisoAdopcion += "\n\n⚠ Ojo: la nube tiene MUCHO MENOS que este equipo. " +
                                 "Si eliges recibir, se descarta casi todo lo de aquí. " +
                                 "Puede que el equipo que tiene los datos buenos todavía no los haya subido: " +
                                 "conviene subirlos primero desde ese equipo.";
            PreguntandoAdopcion = true;
            AvisoNube("", false);
        }
        finally { TrabajandoNube = false; }
    }

    /// <summary>El equipo nuevo recibe la empresa de la nube: se reemplazan sus datos
    /// locales y se reinicia para empezar limpio y alinearse de verdad.</summary>
    [RelayCommand]
    private async Task RecibirEmpresa()
    {
        // The choice panel is closed first; sync is resumed after adoption whether or not it
        // succeeded.
        PreguntandoAdopcion = false;
        TrabajandoNube = true;
        try
        {
            var err = await Task.Run(() => NubeService.Adoptar(true));
            NubeService.Pausado = false;
            if (err != null) { AvisoNube(err, true); return; }
            var res = await Task.Run(NubeService.Sincronizar);
            AvisoNube(res.Error ?? $"Este equipo recibió los datos de {NubeService.Empresa} " +
                      $"({res.Bajados} registros).", res.Error != null);
            // Reached whenever adoption succeeded, even if the following sync reported an error,
            // so the device restarts on the adopted data.
            Plataforma.ReiniciarAplicacion();
        }
        finally { TrabajandoNube = false; }
    }

    /// <summary>La otra opción: el equipo nuevo sube lo suyo y pasa a ser el dueño de la
    /// nube. Solo si el dueño está SEGURO de que los datos de ahí no sirven.</summary>
    [RelayCommand]
    private async Task SubirLoMio()
    {
        PreguntandoAdopcion = false;
        TrabajandoNube = true;
        try
        {
            // Sync is resumed before the upload queue is prepared. The actual upload continues in
            // the background after this method returns.
            NubeService.Pausado = false;
            await Task.Run(NubeService.PrepararPrimeraCarga);
            AvisoNube($"Se están subiendo {NubeService.EnEspera()} registros de este equipo a " +
                      $"{NubeService.Empresa}. Puede tardar unos minutos y sigue solo.", false);
            _ = Task.Run(NubeService.Sincronizar);
        }
        finally { TrabajandoNube = false; }
    }

    [RelayCommand]
    private void CancelarAdopcion()
    {
        // The device is disconnected before sync is resumed, so nothing moves between the two data
        // sets.
        PreguntandoAdopcion = false;
        NubeService.Desconectar();
        NubeService.Pausado = false;
        AvisoNube("Se canceló la conexión. Este equipo sigue trabajando solo.", false);
    }

    [RelayCommand]
    private async Task SincronizarAhora()
    {
        // Ignored while another cloud task runs or when no company is connected.
        if (TrabajandoNube || !NubeService.Conectada) return;
        TrabajandoNube = true;
        AvisoNube("Sincronizando…", false);
        try
        {
            var res = await Task.Run(NubeService.Sincronizar);
            if (res.Error != null) { AvisoNube(res.Error, true); return; }
            var partes = new List<string>();
            // Worked example: 2 uploaded and 1 received give "2 subidos y 1 recibido. ", followed
            // by any warnings from the sync.
            if (res.Subidos > 0) partes.Add($"{res.Subidos} subido{(res.Subidos == 1 ? "" : "s")}");
            if (res.Bajados > 0) partes.Add($"{res.Bajados} recibido{(res.Bajados == 1 ? "" : "s")}");
            AvisoNube(partes.Count == 0 ? "Ya estaba todo al día."
                : string.Join(" y ", partes) + ". " + string.Join(" ", res.Avisos), false);
        }
        finally { TrabajandoNube = false; }
    }

    /// <summary>Pone en camino TODOS los datos vivos de este equipo, no solo los pendientes.
    /// La misma operación que hace solo el primer enrolamiento (decisión 182).</summary>
    [RelayCommand]
    private async Task SubirTodoNube()
    {
        if (TrabajandoNube || !NubeService.Conectada) return;
        TrabajandoNube = true;
        try
        {
            // `PrepararPrimeraCarga` returns how many records it queued; 0 means there was nothing
            // left to send.
            var puestos = await Task.Run(NubeService.PrepararPrimeraCarga);
            AvisoNube(puestos == 0
                ? "Ya estaba todo arriba: no había nada más que mandar."
                : $"Se pusieron en camino {NubeService.EnEspera()} registros. " +
                  "Puede tardar unos minutos y sigue solo aunque cierres esta pantalla.", false);
            _ = Task.Run(NubeService.Sincronizar);
        }
        finally { TrabajandoNube = false; }
    }

    // Confirmación de dos clics (decisión 125) antes de revisar todo desde la nube.
    [ObservableProperty] private bool _preguntandoRevision;

    [RelayCommand]
    private void PedirRevisarTodo()
    {
        // A review cannot be requested while another cloud task runs or when no company is
        // connected.
        if (TrabajandoNube || !NubeService.Conectada) return;
        AvisoNube("", false);
        PreguntandoRevision = true;
    }

    [RelayCommand]
    private void CancelarRevision() => PreguntandoRevision = false;

    /// <summary>Revisa y corrige TODO desde la nube (decisión 182).</summary>
    [RelayCommand]
    private async Task RevisarTodoNube()
    {
        // The question is closed before the guards are checked again, because the state may have
        // changed while it was open.
        PreguntandoRevision = false;
        if (TrabajandoNube || !NubeService.Conectada) return;
        TrabajandoNube = true;
        try
        {
            // The review is set up off the UI thread; the following sync runs in the background
            // without being awaited.
            await Task.Run(NubeService.RevisarTodoDesdeLaNube);
            AvisoNube("Se está revisando toda la información de " + NubeService.Empresa + " " +
                      "desde la nube. Puede tardar unos minutos y sigue solo aunque cierres " +
                      "esta pantalla; lo que esté distinto en este equipo se corrige y nada se duplica.", false);
            _ = Task.Run(NubeService.Sincronizar);
        }
        finally { TrabajandoNube = false; }
    }

    [RelayCommand]
    private void DesconectarNube()
    {
        // Also closes a pending review question, so it cannot be confirmed after disconnecting.
        PreguntandoRevision = false;
        NubeService.Desconectar();
        AvisoNube("Este equipo quedó desconectado. Tus datos NO se tocaron: sigue trabajando " +
                  "solo, y lo pendiente se subirá si vuelves a conectarlo.", false);
    }
}
