using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using ServiceSii = PrivoRix.Services.SiiBridge;

namespace PrivoRix.ViewModels;

/// <summary>
/// Estado de acceso al SII y facturación electrónica. En el escritorio el puente
/// y Chromium corren en ESTE equipo; a distancia Gescom usa el puente encendido
/// en un computador de la misma red (<see cref="SiiRemoto"/>): se elige el
/// puente con quien se trabaja, no se instala nada aquí.
/// </summary>
public partial class AccesoSiiViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Titulo = "Configuración SII";

    [ObservableProperty] private string _rutEmpresa = "";
    [ObservableProperty] private string _nombreEmpresa = "";
    [ObservableProperty] private string _ciudadEmision = "";
    [ObservableProperty] private string _rutAutorizado = "";
    [ObservableProperty] private string _claveTributaria = "";
    [ObservableProperty] private string _estado = "Comprobando el SII en este equipo…";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _puenteDisponible;
    [ObservableProperty] private bool _sesionActiva;
    [ObservableProperty] private bool _ocupado;
    [ObservableProperty] private string _textoPreparar = "Preparar puente SII";

    /// <summary>
    /// El navegador del puente se está instalando: los botones se bloquean para
    /// no pisar la instalación, y la pantalla sigue el avance sola.
    /// </summary>
    [ObservableProperty] private bool _instalandoNavegador;
    /// <summary>Avance del navegador del puente, 0–100.</summary>
    [ObservableProperty] private double _avanceNavegador;
    [ObservableProperty] private bool _avanceIndeterminado;
    [ObservableProperty] private string _avanceTexto = "";
    [ObservableProperty] private bool _instalandoPuente;
    [ObservableProperty] private bool _atiendeEncargos = true;
    [ObservableProperty] private bool _aceptaEmisionRemota;
    [ObservableProperty] private bool _casillaLecturaEsError;
    private bool _cargandoDistancia;

    /// <summary>
    /// La Clave Tributaria del intento que se está reintentando: mientras el
    /// navegador del puente se instala, la clave se conserva aquí para no
    /// volver a pedirla cuando el navegador esté listo.
    /// </summary>
    private string _claveParaReintento = "";

    private void AvisarSoloEnElComputador()
    {
        ClaveTributaria = "";
        EstadoEsError = true;
        Estado = "La Clave Tributaria se guarda y se usa solo en el computador: inicia la sesión allí, en Impuestos → Configuración SII.";
    }

    private async Task MostrarEstadoAsync(ServiceSii.Estado estado, string mensajeSinPuente)
    {
        if (!estado.Disponible)
        {
            AplicarEstado(estado, mensajeSinPuente, true);
            return;
        }
        if (!estado.SesionActiva)
        {
            AplicarEstado(estado, estado.Mensaje, true);
            return;
        }

        PuenteDisponible = true;
        SesionActiva = true;
        // A valid session is not enough: without an issuing city the screen shows an error and
        // skips validating the company.
        if (string.IsNullOrWhiteSpace(CiudadEmision))
        {
            EstadoEsError = true;
            Estado = "La sesión SII está vigente, pero falta la ciudad de emisión. Indícala en Configuración → Empresa antes de preparar facturas.";
            return;
        }

        // Checks that the authorized person can issue invoices for this company tax ID. Only after
        // that are the session tax ID and the SII branch list used.
        var empresa = await ServiceSii.ValidarEmpresaFacturableAsync(RutEmpresa);
        if (!empresa.Habilitada)
        {
            EstadoEsError = true;
            Estado = empresa.Mensaje;
            return;
        }
        // The tax ID of the live session wins over whatever was typed, so the field shows who is
        // actually signed in.
        if (!string.IsNullOrWhiteSpace(estado.RutSesion)) RutAutorizado = estado.RutSesion;
        // Name and tax ID from the SII are preferred, falling back to the local company data when
        // the SII returns them empty.
        var nombre = string.IsNullOrWhiteSpace(empresa.Nombre) ? NombreEmpresa : empresa.Nombre;
        var rut = string.IsNullOrWhiteSpace(empresa.Rut) ? RutEmpresa : empresa.Rut;
        // The branch list is loaded in the background; its failures are logged there and do not
        // change this message.
        _ = CargarSucursalesSiiAsync();
        EstadoEsError = false;
        Estado = $"Todo correcto: la sesión está vigente y la persona autorizada puede facturar por {nombre} ({rut}). Ciudad de emisión: {CiudadEmision.Trim()}.";
    }

    private void AplicarEstado(ServiceSii.Estado estado, string mensaje, bool esError)
    {
        PuenteDisponible = estado.Disponible;
        SesionActiva = estado.SesionActiva;
        EstadoEsError = esError;
        // Every message goes through SinDatosAjenos before it reaches the screen.
        Estado = ServiceSii.SinDatosAjenos(mensaje);
    }

    private void CargarEmpresa()
    {
        using var conn = Db.Open();
        var rows = Db.Query(conn, "SELECT rut, nombre, ciudad_sii FROM config_empresa WHERE id = 1");
        // With no company row (id 1), the fields keep their current values.
        if (rows.Count == 0) return;
        var empresa = rows[0];
        RutEmpresa = Convert.ToString(empresa["rut"])?.Trim() ?? "";
        NombreEmpresa = Convert.ToString(empresa["nombre"])?.Trim() ?? "";
        CiudadEmision = Convert.ToString(empresa["ciudad_sii"])?.Trim() ?? "";
    }

    [RelayCommand]
    private async Task ComprobarAsync()
    {
        // Re-entry guard: a second press while a check, save or install is running does nothing.
        if (Ocupado) return;
        // In remote mode there is no local bridge to check or install, so the request goes to a
        // bridge on the network.
        if (ADistancia) { await ComprobarADistanciaAsync(); return; }
        // If the service is installing the bridge in the background, this call waits for it and
        // starts its own check afterwards. It returns true, so nothing more runs here.
        if (await EsperarInstalacionSilenciosaAsync()) return;
        Ocupado = true;
        EstadoEsError = false;
        Estado = "Comprobando el puente y la sesión SII de este equipo…";
        try
        {
            var inicio = await ServiceSii.AsegurarInicioAsync();
            var estado = await ServiceSii.ComprobarSesionRealAsync();
            await MostrarEstadoAsync(estado, inicio.Mensaje);
        } catch (Exception ex)
        {
            PuenteDisponible = false;
            SesionActiva = false;
            EstadoEsError = true;
            Estado = "No se pudo comprobar el acceso SII: " + ex.Message;
        } finally
        {
            Ocupado = false;
        }
        // This check comes after the finally block on purpose: Ocupado must already be false, or
        // the ComprobarAsync retry would return at its first guard.
        if (ServiceSii.EsNavegadorInstalando(Estado))
            _ = VigilarNavegadorAsync(ComprobarAsync);
    }

    [RelayCommand]
    private async Task GuardarEIniciarAsync()
    {
        if (Ocupado) return;
        if (ADistancia) { AvisarSoloEnElComputador(); return; }
        Ocupado = true;
        EstadoEsError = false;
        Estado = "Guardando la Clave en el llavero seguro e iniciando sesión…";
        // Si el caso anterior falló esperando el navegador, la Clave ya no está
        // en pantalla: se usa la que se conservó para no volver a pedirla.
        var clave = ClaveTributaria.Length > 0 ? ClaveTributaria : _claveParaReintento;
        // The kept key serves a single attempt. It is cleared before trying, and set again only if
        // the browser is still installing.
        _claveParaReintento = "";
        try
        {
            var resultado = await ServiceSii.GuardarEIniciarSesionAsync(RutAutorizado, clave);
            // The key leaves the screen whether or not sign-in succeeded.
            ClaveTributaria = "";
            if (!resultado.Correcto)
            {
                AplicarEstado(resultado.Estado, resultado.Mensaje, true);
                if (ServiceSii.EsNavegadorInstalando(Estado))
                {
                    // The key is kept only for the automatic retry after the browser install; any
                    // other failure discards it.
                    _claveParaReintento = clave;
                    _ = VigilarNavegadorAsync(GuardarEIniciarAsync);
                }
                return;
            }
            await MostrarEstadoAsync(resultado.Estado, resultado.Mensaje);
        } catch (Exception ex)
        {
            ClaveTributaria = "";
            EstadoEsError = true;
            Estado = "No se pudo configurar el acceso SII: " + ex.Message;
            // The browser-install case is detected in the exception text as well, because the
            // service may report it by throwing.
            if (ServiceSii.EsNavegadorInstalando(ex.Message))
            {
                _claveParaReintento = clave;
                _ = VigilarNavegadorAsync(GuardarEIniciarAsync);
            }
        } finally
        {
            Ocupado = false;
        }
    }

    [RelayCommand]
    private async Task PrepararPuenteAsync()
    {
        if (Ocupado) return;
        if (ADistancia) { AvisarSoloEnElComputador(); return; }
        Ocupado = true;
        TextoPreparar = "Preparando Node, bridge y navegador…";
        EstadoEsError = false;
        Estado = "La primera preparación puede tardar algunos minutos.";
        try
        {
            var resultado = await ServiceSii.InstalarAsync();
            var estado = await ServiceSii.ComprobarSesionRealAsync();
            await MostrarEstadoAsync(estado, resultado.Mensaje);
        } catch (Exception ex)
        {
            PuenteDisponible = false;
            EstadoEsError = true;
            Estado = "No se pudo preparar el puente SII: " + ex.Message;
        } finally
        {
            TextoPreparar = "Preparar puente SII";
            Ocupado = false;
        }
        if (ServiceSii.EsNavegadorInstalando(Estado))
            _ = VigilarNavegadorAsync(ComprobarAsync);
    }

    /// <summary>
    /// El puente está instalando el Chromium del SII:
    /// la pantalla muestra el avance con una barra y se comprueba sola cuando
    /// termina, en vez de pedir que se pulse «Comprobar» en blanco.
    /// </summary>
    private async Task VigilarNavegadorAsync(Func<Task> reintento)
    {
        // Only one watcher runs at a time. A second call while one is waiting returns without
        // retrying its own action.
        if (InstalandoNavegador) return;
        InstalandoNavegador = true;
        EstadoEsError = false;
        try
        {
            var inicio = DateTime.UtcNow;
            var sinSenal = 0;
            // The wait is capped at 15 minutes. When it runs out, the code still falls through to
            // "installed" and runs the retry.
            while (DateTime.UtcNow - inicio < TimeSpan.FromMinutes(15))
            {
                var avance = await ServiceSii.ConsultarNavegadorAsync();
                if (!avance.Instalando)
                {
                    // Varias observaciones seguidas terminadas, no solo una: al
                    // principio el puente puede no informar todavía el avance.
                    if (++sinSenal < 3 && avance.Pct == 0 &&
                        DateTime.UtcNow - inicio < TimeSpan.FromSeconds(8))
                    { await Task.Delay(2000); continue; }
                    break;
                }
                sinSenal = 0;
                AvanceNavegador = avance.Pct;
                AvanceIndeterminado = avance.Pct <= 0;
                // El instalador del puente baja primero su propio Chromium del SII.
                if (avance.Pieza == "instalador")
                {
                    AvanceTexto = "lo está bajando el instalador del puente";
                    Estado = "El instalador del puente SII está bajando su navegador (unos 270 MB). Es solo la primera vez; al terminar, Gescom sigue solo.";
                }
                else
                {
                    var pieza = avance.Pieza.Length > 0 ? avance.Pieza : "Chromium";
                    AvanceTexto = avance.Pct > 0
                        ? $"{avance.Pct} %" + (avance.Tamano.Length > 0 ? " de " + avance.Tamano.Replace("MiB", "MB") : "")
                        : "preparando la descarga…";
                    Estado = "El puente está instalando su navegador (" + pieza + "). Es solo la primera vez; al terminar sigue solo.";
                }
                await Task.Delay(1500);
            }
            AvanceNavegador = 100;
            AvanceTexto = "listo";
            Estado = "Navegador instalado. Reintentando…";
            await Task.Delay(800);
        }
        finally
        {
            InstalandoNavegador = false;
            AvanceTexto = "";
            AvanceNavegador = 0;
            AvanceIndeterminado = false;
        }
        // The retry runs after the finally block, so InstalandoNavegador is already false and
        // PuedeAccionar lets the action through. The retried action may start a new watcher if the
        // browser is still installing.
        await reintento();
    }

    [RelayCommand]
    private void InstalarConVentana()
    {
        var error = ServiceSii.InstalarConVentana();
        EstadoEsError = error != null;
        Estado = error ?? "Se abrió la ventana de instalación del puente: ahí se ve cada paso y el porcentaje del navegador. Cuando diga «LISTO», vuelve aquí y pulsa «Comprobar acceso y facturación».";
    }

    /// <summary>
    /// Tope de «Comprobar»: instalando el puente el botón muestra el avance en
    /// vez de competir por descargar a la vez. Lo mismo con el navegador.
    /// </summary>
    public bool PuedeAccionar => !Ocupado && !InstalandoPuente && !InstalandoNavegador;

    public bool OfrecerInstalarConVentana =>
        OperatingSystem.IsWindows() && (!PuenteDisponible || InstalandoNavegador || InstalandoPuente);

    partial void OnPuenteDisponibleChanged(bool value) => OnPropertyChanged(nameof(OfrecerInstalarConVentana));

    partial void OnOcupadoChanged(bool value) => OnPropertyChanged(nameof(PuedeAccionar));

    partial void OnInstalandoNavegadorChanged(bool value)
    {
        OnPropertyChanged(nameof(PuedeAccionar));
        OnPropertyChanged(nameof(OfrecerInstalarConVentana));
    }

    partial void OnInstalandoPuenteChanged(bool value)
    {
        OnPropertyChanged(nameof(PuedeAccionar));
        OnPropertyChanged(nameof(OfrecerInstalarConVentana));
    }

    /// <summary>
    /// El puente se instala solo, sin ventanas que aparecen y se cierran. Dura
    /// minutos: mientras corre, la pantalla lo dice, y cuando termina se
    /// comprueba sola.
    /// </summary>
    private async Task<bool> EsperarInstalacionSilenciosaAsync()
    {
        // Returns false, and lets the caller go on, when no silent install is running or a wait is
        // already in progress. True means the wait finished here and a check has been started.
        if (!ServiceSii.InstalandoPuente || InstalandoPuente) return false;
        InstalandoPuente = true;
        EstadoEsError = false;
        Estado = "Gescom está instalando el puente SII y su navegador por primera vez. Toma unos minutos; cuando termine, se comprueba solo.";
        try
        {
            var inicio = DateTime.UtcNow;
            // 20 minutos de margen (la instalación baja ~270 MB y los descomprime):
            // si falla, la ventana lo dice y queda el botón «abrirla con ventana».
            while (ServiceSii.InstalandoPuente && DateTime.UtcNow - inicio < TimeSpan.FromMinutes(20))
                await Task.Delay(1500);
        } finally { InstalandoPuente = false; }
        Estado = "Instalación terminada. Comprobando…";
        // Started without awaiting: the caller has already been told to stop because of the true
        // return.
        _ = ComprobarAsync();
        return true;
    }

    // --- Emisión a distancia -------------------------------------------------
    // Este equipo no tiene puente propio.
    public bool ADistancia => SiiPuente.EsADistancia;
    [ObservableProperty] private bool _puedeCancelar;
    private CancellationTokenSource? _espera;

    // --- Boleta electrónica del punto de venta (eBoleta SII, rol emisor 39) ---
    // Además de la factura, este equipo puede emitir BOLETAS electrónicas al SII
    // al cobrar, según el medio de pago.
    public const string PrimeraDelSii = "(La primera del SII)";

    /// <summary>La e-Boleta de ESTE equipo se llena sola al cobrar una venta.</summary>
    [ObservableProperty] private bool _eboletaActiva;
    /// <summary>Dejar la e-Boleta llenada y guardada para revisarla antes de enviar.</summary>
    [ObservableProperty] private bool _eboletaBorrador;
    /// <summary>Al «Guardar para cobrar después», crear la boleta electrónica sin cobrar.</summary>
    [ObservableProperty] private bool _boletaAlPagar;
    /// <summary>Listar producto por producto en la e-Boleta (Ajustes → Ventas).</summary>
    [ObservableProperty] private bool _eboletaDetalle;
    [ObservableProperty] private string _eboletaSucursal = "";
    [ObservableProperty] private string _eboletaUbicacion = "";
    [ObservableProperty] private string _estadoEboleta = "";
    /// <summary>El mensaje de <see cref="EstadoEboleta"/> es una falla, no una confirmación.</summary>
    [ObservableProperty] private bool _estadoEboletaEsError;

    [ObservableProperty] private string _sucursalGescom = "";
    private string _direccionSucursal = "";

    /// <summary>«La primera del SII» y las sucursales que el SII tiene abiertas para la empresa.</summary>
    public ObservableCollection<string> SucursalesSii { get; } = new();
    /// <summary>El valor que calza con la guardada, o «la primera del SII».</summary>
    [ObservableProperty] private string _sucursalSiiSel;
    [ObservableProperty] private string _sucursalesSiiNota = "";

    private async Task CargarSucursalesSiiAsync()
    {
        var guardada = EboletaSucursal.Trim();
        List<string> lista;
        try { lista = await ServiceSii.SucursalesSiiAsync(RutEmpresa); }
        catch (Exception ex)
        {
            Bitacora.Escribir("AccesoSii.SucursalesSii", ex);
            lista = new List<string>();
        }

        // While the combo is refilled, _cargandoEboleta stops the change handlers from saving the
        // temporary selections as preferences.
        _cargandoEboleta = true;
        try
        {
            SucursalesSii.Clear();
            SucursalesSii.Add(PrimeraDelSii);
            foreach (var s in lista) SucursalesSii.Add(s);
            // Si la guardada ya no aparece se agrega para que el combo sepa qué
            // mostrar sin cambiarla sola.
            var cuadrada = lista.FirstOrDefault(s => ServiceSii.MismaSucursal(guardada, s));
            // A saved branch the SII no longer lists is added by hand, so the combo can show it
            // instead of going blank.
            if (guardada.Length > 0 && cuadrada == null) SucursalesSii.Add(guardada);
            // An empty saved value shows the sentinel. A match shows the SII's spelling; otherwise
            // the saved text is shown as is.
            SucursalSiiSel = guardada.Length == 0 ? PrimeraDelSii : cuadrada ?? guardada;
            // An empty list is treated as a read failure; the note says the saved branch is used.
            SucursalesSiiNota = lista.Count == 0
                ? "No se pudo leer la lista de sucursales del SII (el puente o la sesión no responden): se usa la guardada."
                : "";
        }
        finally { _cargandoEboleta = false; }

        // Runs after the load flag is off, so a match written differently is stored in the SII's
        // own form. Example: saved "casa matriz", SII lists "Casa Matriz" → "Casa Matriz" is
        // stored.
        if (SucursalSiiSel != null && SucursalSiiSel != PrimeraDelSii && SucursalSiiSel != guardada)
            EboletaSucursal = SucursalSiiSel;
    }

    /// <summary>Las impresoras del sistema para elegir dónde salen las boletas de este equipo.</summary>
    public ObservableCollection<string> ImpresorasBoleta { get; } = new();
    /// <summary>Centinela: la impresora predeterminada del sistema.</summary>
    public const string ConDialogo = "(La impresora predeterminada del sistema)";
    [ObservableProperty] private string _impresoraBoleta = ConDialogo;

    /// <summary>Las <b>BOLETAS</b> que cobra este punto de venta se ven con este medio de
    /// pago en e-Boleta: <b>voucher</b> (la máquina de tarjetas ya las emite y el IVA no va
    /// doble) o <b>Gescom</b> (la boleta del SII sale de aquí).</summary>
    public ObservableCollection<MedioBoletaItem> MediosBoleta { get; } = new();

    /// <summary>Hay un mensaje de e-Boleta para mostrar en la tarjeta.</summary>
    public bool HayEstadoEboleta => EstadoEboleta.Length > 0;

    private bool _cargandoEboleta;

    /// <summary>Carga la configuración de la caja y los medios de pago activados,
    /// sin «Anulado», «Debe» ni «Pendiente».</summary>
    private void CargarEboleta()
    {
        _cargandoEboleta = true;
        try
        {
            EboletaActiva = Prefs.GetTexto("eboleta_activa", "") == "1";
            EboletaBorrador = Prefs.GetTexto("eboleta_borrador", "") == "1";
            BoletaAlPagar = DocumentoPendiente.EnVentasDebe;
            EboletaDetalle = BoletaSii.DetalleEnBoleta;

            MediosBoleta.Clear();
            using (var conn = Db.Open())
            {
                foreach (var row in Db.Query(conn,
                             @"SELECT id, tipo FROM medios_de_pago WHERE activado = 1
                                                   AND UPPER(TRIM(tipo)) NOT IN ('ANULADO', 'DEBE', 'PENDIENTE') ORDER BY id"))
                {
                    var id = Convert.ToInt64(row["id"] ?? 0L);
                    var nombre = row["tipo"] as string ?? "";
                    MediosBoleta.Add(new MedioBoletaItem(
                        id, nombre, BoletaSii.VoucherEsBoleta(id, nombre), CambioMedioBoleta));
                }
            }

            // Until the SII list arrives, the combo holds only the sentinel and the saved branch,
            // so the saved value can already be shown.
            EboletaSucursal = BoletaSii.SucursalSii(Session.SucursalId);
            SucursalesSii.Clear();
            SucursalesSii.Add(PrimeraDelSii);
            if (EboletaSucursal.Trim().Length > 0) SucursalesSii.Add(EboletaSucursal.Trim());
            SucursalSiiSel = EboletaSucursal.Trim().Length > 0 ? EboletaSucursal.Trim() : PrimeraDelSii;
            EboletaUbicacion = Prefs.GetTexto("eboleta_ubicacion", "");
            CargarImpresoras();

            using var sconn = Db.Open();
            var srow = Db.Query(sconn,
                "SELECT nombre, direccion, comuna FROM sucursales WHERE id = $id",
                ("$id", Session.SucursalId)).FirstOrDefault();
            SucursalGescom = srow?["nombre"] as string ?? "";
            // Blank parts are dropped before joining. Example: address "Av. Prat 120", no comuna →
            // "Av. Prat 120, Chile".
            _direccionSucursal = string.Join(", ",
                new[] { srow?["direccion"] as string, srow?["comuna"] as string, "Chile" }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("AccesoSii.CargarEboleta", ex);
        }
        finally { _cargandoEboleta = false; }
    }

    /// <summary>Las preferencias de la e-Boleta son de este punto de venta:
    /// cada caja sabe si boletea.</summary>
    partial void OnEboletaActivaChanged(bool value)
    {
        // Values written during loading come from the preferences themselves and must not be saved
        // back or raise a notice.
        if (_cargandoEboleta) return;
        Prefs.SetTexto("eboleta_activa", value ? "1" : "0");
        if (!value)
        {
            AvisoEboleta("Este equipo ya no emite la boleta al cobrar. Se puede emitir a mano desde Consulta de Ventas.");
            return;
        }
        // When turned on, the notice is whatever FaltaConfigurar reports for this branch, shown as
        // an error. If it reports nothing, a confirmation is shown.
        var falta = BoletaSii.FaltaConfigurar(Session.SucursalId);
        AvisoEboleta(falta ?? "Listo: cada BOLETA que se cobre en este equipo se emitirá sola en e-Boleta del SII. Conviene «Ensayar» antes de la primera venta.",
            falta != null);
    }

    partial void OnEboletaBorradorChanged(bool value)
    { if (!_cargandoEboleta) Prefs.SetTexto("eboleta_borrador", value ? "1" : "0"); }

    partial void OnBoletaAlPagarChanged(bool value)
    { if (!_cargandoEboleta) Prefs.SetTexto("boleta_pendiente_debe", value ? "1" : "0"); }

    partial void OnEboletaDetalleChanged(bool value)
    { if (!_cargandoEboleta) Prefs.SetTexto("eboleta_detalle", value ? "1" : "0"); }

    partial void OnEboletaSucursalChanged(string? value)
    {
        // The SII branch is saved per Gescom branch, under a key that ends in the branch id.
        if (!_cargandoEboleta) Prefs.SetTexto("eboleta_sucursal_" + Session.SucursalId, (value ?? "").Trim());
    }

    partial void OnEboletaUbicacionChanged(string? value)
    {
        if (_cargandoEboleta) return;
        var texto = (value ?? "").Trim();
        Prefs.SetTexto("eboleta_ubicacion", texto);
        // A location that Ubicacion cannot read is still saved, but shown as an error. Once it is
        // valid or empty, only an earlier error notice is cleared; an unrelated notice stays.
        if (texto.Length > 0 && BoletaSii.Ubicacion(texto) == null)
            AvisoEboleta("La ubicación va como «latitud, longitud», por ejemplo: -40.5739, -73.1335", true);
        else if (EstadoEboletaEsError) AvisoEboleta("");
    }

    partial void OnEstadoEboletaChanged(string value) => OnPropertyChanged(nameof(HayEstadoEboleta));

    partial void OnSucursalSiiSelChanged(string value)
    {
        // The combo can send null while its items are being replaced; that must not clear the
        // saved branch.
        if (_cargandoEboleta || value == null) return;
        // The sentinel is stored as an empty string, which means "use the SII's first branch".
        EboletaSucursal = value == PrimeraDelSii ? "" : value;
    }

    /// <summary>El aviso queda en la tarjeta hasta el siguiente.</summary>
    private void AvisoEboleta(string texto, bool error = false)
    {
        EstadoEboletaEsError = error;
        EstadoEboleta = texto;
    }

    /// <summary>Guarda por punto de venta si la boleta de ese medio de pago es el
    /// voucher de la máquina de tarjetas.</summary>
    private void CambioMedioBoleta(MedioBoletaItem m)
    {
        // Also guards against the item callbacks that fire while MediosBoleta is being filled.
        if (_cargandoEboleta) return;
        Prefs.SetTexto("eboleta_voucher_medio_" + m.Id, m.Voucher ? "1" : "0");
        AvisoEboleta(m.Voucher
            ? $"«{m.Nombre}»: la boleta es el voucher de la máquina de tarjetas. Gescom no la emite en e-Boleta (así el IVA no queda doble)."
            : $"«{m.Nombre}»: Gescom emite la boleta del SII. Si la máquina de tarjetas de este local también entrega boleta con esta forma de pago, la venta quedaría doble.",
            !m.Voucher && BoletaSii.MedioPagoSii(m.Nombre) == 2);
    }

    [RelayCommand]
    private void AbrirMapaEboleta()
    {
        var url = "https://www.google.com/maps/search/?api=1&query=" +
                  Uri.EscapeDataString(_direccionSucursal);
        Plataforma.AbrirEnSistema(url);
    }

    /// <summary>
    /// Abre la e-Boleta ya conectada al SII (la Clave Tributaria al puente): ésta es
    /// la ventana en la que se cargan y envían las boletas.
    /// </summary>
    [RelayCommand]
    private async Task AbrirEboletaAsync()
    {
        if (Ocupado) return;
        Ocupado = true;
        AvisoEboleta("Abriendo e-Boleta…");
        try
        {
            // Only "lista" counts as ready. "login" and any other state are shown as errors that
            // need the user to act.
            var est = await ServiceSii.PrepararBoletaAsync();
            if (est.Estado == "lista")
                AvisoEboleta($"e-Boleta lista para emitir por {est.EmisorNombre} ({est.EmisorRut}).");
            else if (est.Estado == "login")
                AvisoEboleta("e-Boleta pide la Clave Tributaria: escríbela en la ventana de e-Boleta que se abrió. La sesión dura todo el día.", true);
            else
                AvisoEboleta("e-Boleta todavía está cargando. Vuelve a pulsar en unos segundos.", true);
        }
        catch (Exception ex)
        {
            AvisoEboleta(ex.Message, true);
            if (ServiceSii.EsNavegadorInstalando(ex.Message))
            {
                // Ocupado is released before the watcher starts, so its guard does not stop the
                // retried AbrirEboletaAsync.
                Ocupado = false;
                _ = VigilarNavegadorAsync(AbrirEboletaAsync);
            }
        }
        finally { Ocupado = false; }
    }

    /// <summary>
    /// Prueba las boletas con el puente: llena una boleta de $1.000 en el portal del SII
    /// y sale sin emitir. No se pierde correlativo y no queda nada en venta alguna. Es
    /// lo primero que hay que correr antes de prender la e-Boleta al cobro.
    /// </summary>
    [RelayCommand]
    private async Task EnsayarEboletaAsync()
    {
        if (Ocupado) return;
        Ocupado = true;
        var ubi = await BoletaSii.UbicacionEfectivaAsync(Session.SucursalId);
        AvisoEboleta("Ensayando: se llena una boleta de $ 1.000 y se sale sin emitir…");
        try
        {
            var b = await ServiceSii.EmitirBoletaAsync(new ServiceSii.SolicitudBoleta(
                "ensayo-" + Guid.NewGuid().ToString("N"), RutEmpresa, 1000, 39, 1,
                EboletaSucursal.Trim(), "Ensayo de Gescom", true, ubi?.Lat, ubi?.Lon));
            AvisoEboleta($"Ensayo correcto, no se emitió nada. Sucursal del SII: {b.Sucursal} · medio de pago: {b.MedioPago}.");
        }
        catch (ServiceSii.BoletaSinSesionException ex)
        { AvisoEboleta(ex.Message, true); }
        catch (Exception ex)
        { AvisoEboleta(ex.Message, true); }
        finally { Ocupado = false; }
    }

    /// <summary>
    /// Imprime una boleta de muestra con el diseño, siempre a modo de ejemplo: no es
    /// tributaria, no tiene folio ni timbre válidos. Solo sirve para ver cómo queda el
    /// papel antes de atender.
    /// </summary>
    [RelayCommand]
    private async Task VerBoletaMuestra()
    {
        var msg = await BoletaTermica.ImprimirAsync(BoletaTermica.UltimaBoleta());
        AvisoEboleta(msg ?? "Boleta de muestra enviada a imprimir (sin valor tributario). La real lleva el folio y el timbre que entrega el SII.",
            msg != null);
    }

    /// <summary>Las impresoras del sistema más el centinela «la predeterminada», que es lo
    /// normal: una caja con una impresora la elige el sistema. Si ya había una propia
    /// guardada se agrega para que el combo sepa calzar y no muestre «la del sistema» por
    /// error.</summary>
    private void CargarImpresoras()
    {
        ImpresorasBoleta.Clear();
        ImpresorasBoleta.Add(ConDialogo);
        foreach (var impresora in ImpresionDirecta.Impresoras()) ImpresorasBoleta.Add(impresora);
        var guardada = ImpresionDirecta.Impresora;
        // A saved printer that is no longer installed is added, so the combo can still select it
        // instead of falling back to the default.
        if (guardada.Length > 0 && !ImpresorasBoleta.Contains(guardada)) ImpresorasBoleta.Add(guardada);
        ImpresoraBoleta = guardada.Length > 0 ? guardada : ConDialogo;
    }

    [RelayCommand]
    private async Task ActualizarPuenteAsync()
    {
        if (Ocupado) return;
        Ocupado = true;
        AvisoEboleta("Actualizando el puente SII (puede tardar unos minutos)…");
        try
        {
            var resultado = await ServiceSii.InstalarAsync();
            AvisoEboleta(resultado.Disponible
                ? "Puente SII actualizado. No hace falta volver a escribir la Clave."
                : resultado.Mensaje, !resultado.Disponible);
            if (resultado.Disponible)
            {
                var estado = await ServiceSii.ComprobarSesionRealAsync();
                await MostrarEstadoAsync(estado, resultado.Mensaje);
            }
        }
        catch (Exception ex)
        { AvisoEboleta("No se pudo actualizar el puente SII: " + ex.Message, true); }
        finally { Ocupado = false; }
    }

    partial void OnImpresoraBoletaChanged(string value)
    {
        if (_cargandoEboleta) return;
        // El centinela, o nada, equivale a no tener preferencia: vuelve la del sistema.
        var propia = !string.IsNullOrEmpty(value) && value != ConDialogo;
        ImpresionDirecta.FijarImpresora(propia ? value : "");
        AvisoEboleta(propia
            ? $"Boletas, facturas y vouchers de este equipo saldrán directo en «{value}». Es la misma impresora de Configuración → Impresión."
            : "Boletas, facturas y vouchers de este equipo saldrán en la impresora predeterminada del sistema.");
    }

    // --- La casilla que recibe las facturas de los proveedores ----------------
    [ObservableProperty] private string _casillaDireccion = BuzonFacturas.DireccionRecordada();
    public bool ConCasilla => CasillaDireccion.Length > 0;
    public bool SinCasilla => CasillaDireccion.Length == 0;

    partial void OnCasillaDireccionChanged(string value)
    {
        OnPropertyChanged(nameof(ConCasilla));
        OnPropertyChanged(nameof(SinCasilla));
    }

    [ObservableProperty] private string _casillaEstado = "";
    /// <summary>El mensaje de <see cref="CasillaEstado"/> es una falla, no una confirmación.</summary>
    [ObservableProperty] private bool _casillaEstadoEsError;

    public bool CasillaOperable => !Plataforma.EsTelefono;

    private void AvisoCasilla(string texto, bool error)
    {
        CasillaEstadoEsError = error;
        CasillaEstado = texto;
    }

    [ObservableProperty] private string _casillaPendientes = "";
    [ObservableProperty] private string _casillaLectura = "";
    [ObservableProperty] private bool _casillaRevisando;
    [ObservableProperty] private bool _casillaPropia;

    // --- Cambiar o quitar la casilla propia -----------------------------------
    [ObservableProperty] private bool _editandoCasilla;
    [ObservableProperty] private string _ecDireccion = "";
    [ObservableProperty] private string _ecServidor = "";
    [ObservableProperty] private string _ecPuerto = "993";
    [ObservableProperty] private string _ecUsuario = "";
    [ObservableProperty] private string _ecClave = "";
    [ObservableProperty] private string _ecError = "";
    [ObservableProperty] private string _ecAyuda = "";
    [ObservableProperty] private bool _ecGuardando;
    /// <summary>¿Quien escribe ya fijó el servidor/usuario? Entonces no se pisan al cambiar el correo.</summary>
    private bool _ecServidorAMano, _ecUsuarioAMano, _ecSugiriendo;

    public bool PuedeEditarCasilla => Session.RoleId == 1 && !Plataforma.EsTelefono;

    partial void OnEcDireccionChanged(string value)
    {
        // While suggesting, _ecSugiriendo keeps the automatic server and user changes from being
        // marked as typed by hand.
        _ecSugiriendo = true;
        var (servidor, ayuda) = ServidorSugerido(value);
        // Fields the user already edited are left alone when the address changes.
        if (!_ecServidorAMano) EcServidor = servidor;
        if (!_ecUsuarioAMano) EcUsuario = value.Trim();
        EcAyuda = ayuda;
        _ecSugiriendo = false;
    }

    partial void OnEcServidorChanged(string value)
    { if (!_ecSugiriendo) _ecServidorAMano = true; }

    partial void OnEcUsuarioChanged(string value)
    { if (!_ecSugiriendo) _ecUsuarioAMano = true; }

    private async Task ConsultarCasillaAsync()
    {
        try
        {
            var (info, error) = await Task.Run(NubeService.BuzonVer);
            if (error != null || info == null) return;
            MostrarCasilla(info);
        } catch (Exception ex) { Bitacora.Escribir("ConfiguracionSii.Casilla", ex); }
    }

    private void MostrarCasilla(NubeService.CasillaInfo info)
    {
        CasillaDireccion = info.Direccion;
        CasillaPropia = info.Propia;
        CasillaPendientes = info.Direccion.Length == 0 ? ""
            : info.Pendientes == 0 ? "Sin archivos esperando"
            : info.Pendientes == 1 ? "1 archivo esperando"
            : $"{info.Pendientes} archivos esperando";
        // Only a non-empty address is remembered; a failure here is ignored and does not stop the
        // rest of the display.
        if (info.Direccion.Length > 0)
        {
            // Se recuerda la dirección en este equipo.
            try 
            { 
                using var conn = Db.Open();
                Db.Execute(conn, "INSERT OR REPLACE INTO ui_prefs (clave, valor) VALUES ('casilla_facturas', $v)",
                    ("$v", info.Direccion)); 
            } 
            catch { }
        }
        if (info.Error.Length > 0) { CasillaLecturaEsError = true; CasillaLectura = "La última vez no se pudo leer la casilla: " + info.Error; }
        else if (DateTime.TryParse(info.UltimaLectura, out var len))
        {
            CasillaLecturaEsError = false;
            // Negative differences, from a future timestamp, clamp to 0. Example: 45 minutes →
            // "hace 45 min"; 90 minutes → date and time.
            var min = (int)Math.Max(0, (DateTime.Now - len).TotalMinutes);
            CasillaLectura = "Leída por última vez " + (min < 1 ? "hace un momento" : min < 60 ? $"hace {min} min" : len.ToString("dd-MM-yyyy HH:mm")) + ".";
        }
        else CasillaLectura = info.Direccion.Length > 0 ? "Todavía no se ha leído: se lee sola cada pocos minutos." : "";
    }
    /// <summary>
    /// Para un correo propio casi siempre el servidor es "mail.&lt;dominio&gt;", pero
    /// se avisa y se deja CORREGIR: no es tan seguro como indicarlo como hecho.
    /// </summary>
    public static (string servidor, string ayuda) ServidorSugerido(string? correo)
    {
        var mail = (correo ?? "").Trim().ToLowerInvariant();
        var at = mail.IndexOf('@');
        var dominio = at < 0 ? "" : mail[(at + 1)..];
        return dominio switch
        {
            "" => ("", ""),
            "gmail.com" or "googlemail.com"
                => ("imap.gmail.com", "Gmail: activa la verificación en dos pasos y usa una «contraseña de aplicación» (Cuenta de Google → Seguridad), no tu clave normal."),
            "outlook.com" or "hotmail.com" or "live.com" or "outlook.cl" or "hotmail.cl"
                => ("outlook.office365.com", "Outlook: usa una «contraseña de aplicación» de tu cuenta Microsoft y revisa que IMAP esté activado."),
            "yahoo.com" or "yahoo.cl" or "yahoo.es"
                => ("imap.mail.yahoo.com", "Yahoo: genera una «contraseña de aplicación» en la seguridad de tu cuenta."),
            "icloud.com" or "me.com" or "mac.com"
                => ("imap.mail.me.com", "iCloud: crea una «contraseña específica para apps» en tu ID de Apple."),
            "evrera.cl"
                => ("mail.evrera.cl", ""),
            _ => ("mail." + dominio, "Correo de tu dominio: el servidor suele ser «mail.tudominio» (pregúntale a quien administra tu correo si no conecta)."),
        };
    }
    [RelayCommand]
    private void EditarCasilla()
    {
        if (!PuedeEditarCasilla)
        { AvisoCasilla("Cambiar la casilla lo hace el administrador.", true); return; }
        // The manual flags are reset before EcDireccion is set, so the suggestion for the loaded
        // address applies.
        _ecServidorAMano = _ecUsuarioAMano = false;
        EcClave = ""; EcError = ""; EcPuerto = "993";
        // Only a company's own mailbox is loaded for editing; otherwise the form starts empty.
        EcDireccion = CasillaPropia ? CasillaDireccion : "";
        EditandoCasilla = true;
    }

    [RelayCommand]
    private void CancelarCasilla() { EditandoCasilla = false; EcClave = ""; }

    [RelayCommand]
    private async Task GuardarCasilla()
    {
        if (EcGuardando) return;
        // A port that is not a number falls back to 993.
        if (!int.TryParse(EcPuerto.Trim(), out var puerto)) puerto = 993;
        EcGuardando = true; EcError = "";
        try
        {
            // Values are copied to locals before Task.Run, so the worker thread does not read the
            // bound properties.
            var (direccion, servidor, usuario, clave) = (EcDireccion, EcServidor, EcUsuario, EcClave);
            var (info, error) = await Task.Run(() => NubeService.BuzonGuardar(direccion, servidor, puerto, usuario, clave));
            // A null result with no error text still counts as a failure.
            if (error != null || info == null) { EcError = error ?? "No se pudo guardar la casilla."; return; }
            EcClave = "";
            EditandoCasilla = false;
            MostrarCasilla(info);
            AvisoCasilla("Casilla guardada: " + info.Direccion + ". Gescom entró a ella para probarla y desde ahora la lee sola.", false);
        }
        catch (Exception ex) { EcError = "No se pudo guardar la casilla: " + ex.Message; }
        finally { EcGuardando = false; }
    }

    [RelayCommand]
    private async Task VolverCasillaEvrera()
    {
        // Only an administrator with a mailbox of their own can drop it; in any other case the
        // command does nothing.
        if (!PuedeEditarCasilla || !CasillaPropia) return;
        var (info, error) = await Task.Run(NubeService.BuzonQuitar);
        if (error != null || info == null)
        { AvisoCasilla(error ?? "No se pudo cambiar la casilla.", true); return; }
        MostrarCasilla(info);
        AvisoCasilla(info.Direccion.Length > 0
            ? "Volvió la casilla de Evrera: " + info.Direccion + "."
            : "Se quitó la casilla propia. La empresa queda sin casilla hasta configurar otra.", false);
    }

    /// <summary>Copia la casilla al portapapeles. No copia nada si aún no hay casilla.</summary>
    [RelayCommand]
    private async Task CopiarCasilla()
    {
        var texto = CasillaDireccion;
        // Nothing happens when there is no mailbox or the page did not provide a way to copy.
        if (texto.Length == 0 || CopiarTexto == null) return;
        await CopiarTexto(texto);
        AvisoCasilla("Copiada: " + texto, false);
    }

    /// <summary>La página le da cómo copiar: el ViewModel no sabe del portapapeles del
    /// sistema.</summary>
    public Func<string, Task>? CopiarTexto { get; set; }

    /// <summary>La página le da cómo ir a otra ventana del menú.</summary>
    public Action<string>? IrA { get; set; }

    /// <summary>
    /// La misma acción que «Revisar ahora» de Bandeja de facturas, sin tener que ir a mirar y
    /// sin depender de la ronda automática.
    /// </summary>
    [RelayCommand]
    private async Task RevisarCasilla()
    {
        if (CasillaRevisando) return;
        CasillaRevisando = true;
        try
        {
            // Session.Usuario is read on the UI thread before moving to the background.
            var usuario = Session.Usuario;
            var (pendientes, direccion, error) = await Task.Run(BuzonFacturas.Consultar);
            if (error != null)
            { AvisoCasilla("No se pudo revisar la casilla: " + error, true); return; }
            CasillaDireccion = direccion;
            // An empty address after a successful query means the company has no mailbox yet.
            if (direccion.Length == 0)
            { AvisoCasilla("Tu empresa aún no tiene casilla para recibir DTE.", true); return; }
            if (pendientes == 0)
            {
                CasillaPendientes = "Sin archivos esperando";
                AvisoCasilla("La casilla no tiene archivos nuevos.", false);
                return;
            }
            AvisoCasilla(pendientes == 1 ? "Llegó 1 archivo: leyéndolo…"
                : $"Llegaron {pendientes} archivos: leyéndolos…", false);
            var r = await Task.Run(() => BuzonFacturas.Retirar(usuario, null, 40));
            CasillaPendientes = r.Quedan > 0 ? $"Quedan {r.Quedan} por leer" : "Sin archivos esperando";
            AvisoCasilla(r.Texto.Length > 0
                ? r.Texto + " Quedó todo en la Bandeja de facturas."
                : "Listo.",
                r.Error != null || (r.NoLeidas > 0 && r.NoLeidas == r.Archivos));
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("ConfiguracionSii.RevisarCasilla", ex);
            AvisoCasilla("No se pudo revisar la casilla: " + ex.Message, true);
        }
        finally { CasillaRevisando = false; }
    }

    [RelayCommand]
    private void AbrirBandeja()
    {
        IrA?.Invoke("Bandeja de facturas");
    }

    /// <summary>
    /// El proveedor no sabe que debe enviarle los DTE a la casilla nueva: prepara y abre
    /// el correo con el mensaje listo, sin mandarlo solo.
    /// </summary>
    [RelayCommand]
    private void PedirAProveedores()
    {
        // With no mailbox there is no address to ask suppliers to use.
        if (CasillaDireccion.Length == 0) return;
        var empresa = NombreEmpresa.Trim().Length > 0 ? NombreEmpresa.Trim() : "nuestra empresa";
        var cuerpo =
            $"Hola:\n\nDesde ahora, por favor envíen las facturas electrónicas de {empresa} (XML y PDF) a {CasillaDireccion}.\n\nMuchas gracias.";
        try
        {
            EnvioDocumento.Correo(EnvioDocumento.ServicioCorreo.Sistema, "",
                $"Nueva casilla para recibir facturas de {empresa}", cuerpo);
            AvisoCasilla("Se abrió el correo con el mensaje para tus proveedores: agrega sus direcciones y envíalo.", false);
        }
        catch (Exception ex)
        {
            AvisoCasilla("No se pudo abrir el correo: " + ex.Message, true);
        }
    }

    public ObservableCollection<PuenteSiiFila> Puentes { get; } = new();
    public bool HayPuentes => Puentes.Count > 0;
    public bool SinPuentes => Puentes.Count == 0;
    /// <summary>
    /// Automatic refresh applies only in remote mode and never while an action is running.
    /// </summary>
    public bool PuedeRefrescarSolo => ADistancia && !Ocupado;
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "sii_puentes" };

    public AccesoSiiViewModel()
    {
        CargarEmpresa();
        _ = ConsultarCasillaAsync();
        // In remote mode only the bridge list is loaded; local preferences, receipts and checks
        // are skipped.
        if (ADistancia)
        {
            CargarPuentes();
            ResumirPuentes();
            return;
        }
        CargarDistancia();
        CargarEboleta();
        _ = ComprobarAsync();
    }

    private void CargarDistancia()
    {
        _cargandoDistancia = true;
        try
        {
            AtiendeEncargos = Prefs.GetTexto("sii_distancia_atender", "1") != "0";
            AceptaEmisionRemota = Prefs.GetTexto("sii_distancia_emision", "") == "1";
        }
        catch (Exception ex) { Bitacora.Escribir("AccesoSii.CargarDistancia", ex); }
        finally { _cargandoDistancia = false; }
    }

    partial void OnAtiendeEncargosChanged(bool value)
    {
        if (_cargandoDistancia) return;
        Prefs.SetTexto("sii_distancia_atender", value ? "1" : "0");
    }

    partial void OnAceptaEmisionRemotaChanged(bool value)
    {
        if (_cargandoDistancia) return;
        Prefs.SetTexto("sii_distancia_emision", value ? "1" : "0");
    }

    /// <summary>
    /// La lista la forman los equipos con puente que este Gescom puede ver.
    /// </summary>
    private void CargarPuentes()
    {
        Puentes.Clear();
        var ahora = SiiRemoto.Actual.AhoraUtc();
        foreach (var p in SiiRemoto.Puentes())
        {
            var listo = p.Listo(ahora);
            var disponible = p.Disponible(ahora);
            // Order matters: ready (session active) first, then available, then on but not serving
            // other computers, then no signal.
            var estado = listo
                ? "Puente encendido · sesión del SII activa"
                : disponible
                    ? p.Sesion ? "Puente encendido" : "Puente encendido · sin sesión del SII"
                    : p.Reciente(ahora) && p.Encendido && !p.Atiende ? "Encendido, pero no atiende a otros equipos"
                    : "Sin señal";
            var detalle = $"{p.SistemaTexto} · visto {p.VistoTexto(ahora)}" +
                          (p.AceptaEmision && disponible ? " · acepta preparar facturas y notas" : "");
            Puentes.Add(new PuenteSiiFila(p.Nombre, p.SistemaTexto, estado, detalle, listo, disponible));
        }
        OnPropertyChanged(nameof(HayPuentes));
        OnPropertyChanged(nameof(SinPuentes));
    }

    /// <summary>Lo que cabe dentro de «Estado» cuando hay varios ordenadores.</summary>
    private void ResumirPuentes()
    {
        var ahora = SiiRemoto.Actual.AhoraUtc();
        var puentes = SiiRemoto.Puentes();
        var listo = puentes.FirstOrDefault(p => p.Listo(ahora));
        PuenteDisponible = puentes.Any(p => p.Disponible(ahora));
        SesionActiva = listo != null;
        EstadoEsError = listo == null;
        Estado = listo != null
            ? $"«{listo.Nombre}» tiene el puente SII encendido y la sesión activa: este equipo puede consultar el SII a través de él."
            : SiiRemoto.PorQueNadie(puentes, ahora, false);
    }

    [RelayCommand]
    private void Cancelar() => _espera?.Cancel();

    private async Task ComprobarADistanciaAsync()
    {
        Ocupado = true;
        EstadoEsError = false;
        Estado = "Pidiéndole a un computador que compruebe su sesión del SII…";
        // A new source per check; Cancelar is a no-op once it has been disposed and set to null.
        _espera = new CancellationTokenSource();
        PuedeCancelar = true;
        try
        {
            var r = await SiiRemoto.ComprobarAsync(RutEmpresa, _espera.Token,
                new AvanceDirecto(t => Estado = t));
            CargarPuentes();
            PuenteDisponible = r.Disponible;
            SesionActiva = r.SesionActiva;
            if (!r.Disponible || !r.SesionActiva)
            {
                EstadoEsError = true;
                Estado = $"«{r.Equipo}»: {(r.Mensaje.Length > 0 ? r.Mensaje : "la sesión del SII no está vigente.")} La sesión se inicia en ese computador: Impuestos → Configuración SII.";
                return;
            }

            // Una sesión vigente tampoco basta si esa PERSONA no puede facturar por
            // esta empresa.
            if (!r.EmpresaHabilitada)
            {
                EstadoEsError = true;
                Estado = $"«{r.Equipo}»: {(r.EmpresaMensaje.Length > 0 ? r.EmpresaMensaje : "no se pudo comprobar si la persona autorizada puede facturar por la empresa.")}";
                return;
            }

            var nombre = string.IsNullOrWhiteSpace(r.EmpresaNombre) ? NombreEmpresa : r.EmpresaNombre;
            var rut = string.IsNullOrWhiteSpace(r.EmpresaRut) ? RutEmpresa : r.EmpresaRut;
            EstadoEsError = false;
            Estado = $"Todo correcto: la sesión del SII está vigente en «{r.Equipo}» y la persona autorizada puede facturar por {nombre} ({rut}).";
        }
        catch (OperationCanceledException)
        {
            // After a cancellation, the summary of the known bridges replaces the waiting message.
            CargarPuentes();
            ResumirPuentes();
        }
        catch (Exception ex)
        {
            CargarPuentes();
            EstadoEsError = true;
            Estado = ex.Message;
        }
        finally
        {
            PuedeCancelar = false;
            _espera?.Dispose();
            _espera = null;
            Ocupado = false;
        }
    }

    public void Refrescar()
    {
        CargarEmpresa();
        if (!ADistancia)
        {
            CargarDistancia();
            return;
        }
        CargarPuentes();
        // While a check is running, its message is not overwritten by the summary.
        if (!Ocupado) ResumirPuentes();
    }
}

/// <summary>
/// Un computador que tiene el puente del SII encendido. Es un registro de lectura,
/// no una sesión de trabajo.
/// </summary>
public sealed record PuenteSiiFila(string Nombre, string Sistema, string Estado, string Detalle,
    bool Listo, bool Disponible)
{
    /// <summary>
    /// Any available bridge can be used, with or without an active session.
    /// </summary>
    public bool PuedeUsarse => Disponible;
}
