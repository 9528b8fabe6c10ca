/*
 * Runs the invoice inbox screen. It loads pending purchase documents and splits them into three
 * columns by stage. The user can bring in more documents, approve, endorse or discard them, and
 * ask suppliers for invoices. Cargar runs the analysis off the UI thread into _todas, and Pintar
 * filters that list by period and search text into the Llegaron, PorRevisar and Listas collections
 * and their counters, so changing a filter repaints without reloading. Importing XML, fetching,
 * approving, endorsing, discarding and toggling a product line each end by awaiting Cargar. Three
 * dialogs (ask one supplier, notify suppliers, edit the two templates) keep their own open flags
 * and status text, while general messages go through Aviso into Estado and EstadoEsError.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Bandeja de entrada de facturas: lo que llegó (casilla, SII, MercadoLibre,
/// archivos) y que todavía NO está en el inventario.
///
/// • Llegó        → recién ingresada o traída (aún no se mira).
/// • Por revisar  → falta decidir qué entra al inventario y en qué categoría.
/// • Lista        → basta aprobar: entra sola al inventario.
/// </summary>
public partial class BandejaFacturasViewModel : ViewModelBase, IRefrescable
{
    public const string Titulo = "Bandeja de facturas";
    /// <summary>
    /// Navigation callback that takes a screen title. When it is null, every navigation in this
    /// class (to Facturas, to the SII setup, to purchase review) does nothing.
    /// </summary>
    private readonly Action<string>? _irA;

    public BandejaFacturasViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        // Loading starts from the constructor, so the columns fill as soon as the view model
        // exists. Refrescar does not await its work, so construction does not wait for it.
        Refrescar();
    }

    /// <summary>
    /// Static, so it can be checked before creating the view model. It is false on a phone, or when
    /// PrototipoCompras.ModoDirecto returns false.
    /// </summary>
    public static bool Disponible => !Plataforma.EsTelefono && PrototipoCompras.ModoDirecto();
    /// <summary>Traer de MercadoLibre sólo en Nordavan: afuera ni aparece el botón.</summary>
    public bool ConMercadoLibre => Session.EsEmpresaNordavan();

    /// <summary>
    /// The three columns. Pintar clears and refills all of them from _todas on each repaint, so
    /// cards are rebuilt rather than updated in place.
    /// </summary>
    public ObservableCollection<FichaBandejaVM> Llegaron { get; } = new();
    public ObservableCollection<FichaBandejaVM> PorRevisar { get; } = new();
    public ObservableCollection<FichaBandejaVM> Listas { get; } = new();

    /// <summary>
    /// Busy flag shared by loads, fetches, imports and approvals. Traer, AprobarListas and
    /// AprobarUna return at once while it is set, which keeps those long operations from
    /// overlapping.
    /// </summary>
    [ObservableProperty] private bool _ocupada;
    [ObservableProperty] private string _ocupadaTexto = "";
    /// <summary>
    /// Avance de 0 a 1 cuando se conoce. Vacío se deja el marcador corrido.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OcupadaPct), nameof(OcupadaSinAvance))]
    private double? _ocupadaAvance;

    /// <summary>
    /// Percent form of the progress, e.g. 0.42 becomes 42. With no known progress it yields 0.
    /// </summary>
    public double OcupadaPct => OcupadaAvance.GetValueOrDefault() * 100;
    /// <summary>
    /// True while no fraction is known. Traer sets the progress to null when it starts and when it
    /// ends, so each fetch begins with this true.
    /// </summary>
    public bool OcupadaSinAvance => OcupadaAvance == null;

    /// <summary>
    /// Status line for the user. Only Aviso writes it, always together with EstadoEsError.
    /// </summary>
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    // --- Pedir la factura al proveedor --------------------------------------

    [ObservableProperty] private bool _pedirCorreoAbierto;
    /// <summary>
    /// PedirAlProveedor resets every field of the ask-supplier dialog each time it opens it, so
    /// text typed for one supplier never carries over to the next.
    /// </summary>
    [ObservableProperty] private string _pedirCorreoTitulo = "";
    [ObservableProperty] private string _pedirCorreoTexto = "";
    /// <summary>El WhatsApp que se escribe en el cuadro: se guarda como contacto del proveedor.</summary>
    [ObservableProperty] private string _pedirTelefonoTexto = "";
    /// <summary>
    /// Validation message of that dialog. ConfirmarCorreoPedido sets it and returns, leaving the
    /// dialog open for correction.
    /// </summary>
    [ObservableProperty] private string _pedirCorreoError = "";
    /// <summary>El correo de facturación conocido del proveedor, si lo hay.</summary>
    [ObservableProperty] private string _pedirCorreoFacturacion = "";
    /// <summary>
    /// Computed with no backing field of its own, so OnPedirCorreoFacturacionChanged raises its
    /// change notification.
    /// </summary>
    public bool HayCorreoFacturacionPedido => PedirCorreoFacturacion.Length > 0;
    /// <summary>
    /// The card that the open ask-supplier dialog belongs to. It is set only when the dialog opens
    /// and is cleared whenever a button closes the dialog.
    /// </summary>
    private FichaBandejaVM? _fichaPedido;

    // --- Avisar a los proveedores ------------------------------------------

    [ObservableProperty] private bool _avisosAbierto;
    /// <summary>
    /// Text filter of the notify-suppliers dialog. Each change repaints the visible rows through
    /// OnAvisosFiltroChanged.
    /// </summary>
    [ObservableProperty] private string _avisosFiltro = "";
    [ObservableProperty] private string _avisosResumen = "";
    [ObservableProperty] private string _avisosEstado = "";
    [ObservableProperty] private bool _avisosEstadoEsError;
    public ObservableCollection<FilaAvisoVM> Avisos { get; } = new();
    /// <summary>
    /// Every supplier row loaded by AbrirAvisos. Avisos holds only the rows matching the filter,
    /// while counts, saving and the open-row logic work over this full list, so edits in hidden
    /// rows are still saved.
    /// </summary>
    private List<FilaAvisoVM> _avisosTodos = new();
    /// <summary>
    /// The row whose invoices are expanded. AlternarFacturas keeps it in step with the single open
    /// row.
    /// </summary>
    [ObservableProperty] private FilaAvisoVM? _avisoSeleccionado;

    // --- Plantillas editables ----------------------------------------------

    [ObservableProperty] private bool _plantillasAbierto;
    /// <summary>0 = pedido, 1 = aviso.</summary>
    [ObservableProperty] private int _plantillaTab;
    /// <summary>
    /// Editable copies of the two templates. Nothing is stored until GuardarPlantillas runs, and
    /// every change refreshes the preview.
    /// </summary>
    [ObservableProperty] private string _pedidoAsunto = "";
    [ObservableProperty] private string _pedidoCuerpo = "";
    [ObservableProperty] private string _avisoAsunto = "";
    [ObservableProperty] private string _avisoCuerpo = "";
    [ObservableProperty] private string _plantillaVista = "";
    [ObservableProperty] private string _plantillaEstado = "";
    [ObservableProperty] private bool _plantillaEstadoEsError;
    /// <summary>
    /// Help text listing the placeholders. Each pair from AvisoProveedores.Campos becomes its first
    /// item, a space and its second item in lower case, with three spaces between pairs.
    /// </summary>
    public string CamposPlantilla => string.Join("   ", AvisoProveedores.Campos.Select(c => c.Item1 + " " + c.Item2.ToLowerInvariant()));
    /// <summary>Aviso pendiente que se muestra al volver a la bandeja.</summary>
    public static string AvisoAlVolver { get; set; } = "";
    /// <summary>
    /// Static hand-off read by Cargar. When it is set, the next load opens the first card to
    /// review, or else the first ready one, and then clears the flag so this happens once.
    /// </summary>
    public static bool AbrirSiguienteAlVolver { get; set; }
    /// <summary>El puente del SII no está instalado en este equipo.</summary>
    public bool SinPuente { get; } = !SiiBridge.InstaladoEnEsteEquipo();
    /// <summary>
    /// Opens the SII setup screen by its title through the navigation callback.
    /// </summary>
    [RelayCommand] private void ConfigurarPuente() => _irA?.Invoke("Configuración SII");

    // --- Casilla propia del equipo -----------------------------------------

    [ObservableProperty]
    private string _casillaDireccion = BuzonFacturas.DireccionRecordada();
    /// <summary>
    /// ConCasilla and SinCasilla are computed from the address, so OnCasillaDireccionChanged raises
    /// both whenever RevisarCasillaAsync stores a new address.
    /// </summary>
    public bool ConCasilla => CasillaDireccion.Length > 0;
    public bool SinCasilla => CasillaDireccion.Length == 0;

    partial void OnCasillaDireccionChanged(string value)
    {
        OnPropertyChanged(nameof(ConCasilla));
        OnPropertyChanged(nameof(SinCasilla));
    }

    partial void OnPedirCorreoFacturacionChanged(string value) => OnPropertyChanged(nameof(HayCorreoFacturacionPedido));

    /// <summary>
    /// Short mailbox status. RevisarCasillaAsync clears it when there is no address yet, and
    /// otherwise reports new or remaining files.
    /// </summary>
    [ObservableProperty] private string _casillaEstado = "";
    /// <summary>
    /// Guard flag: a mailbox check requested while another one runs returns at once. It is reset in
    /// finally, so a failure does not block later checks.
    /// </summary>
    [ObservableProperty] private bool _casillaRevisando;

    /// <summary>Acceso al portapapeles: lo entrega la vista.</summary>
    public Func<string, Task>? CopiarTexto { get; set; }

    /// <summary>
    /// Needs both an address and the clipboard delegate that the view sets. Without either it does
    /// nothing and shows no message.
    /// </summary>
    [RelayCommand]
    private async Task CopiarCasilla()
    {
        if (CasillaDireccion.Length == 0 || CopiarTexto is null) return;
        await CopiarTexto(CasillaDireccion);
        Aviso($"Dirección copiada: {CasillaDireccion}. Reenvía ahí el PDF, el XML o la foto de cualquier factura.", false);
    }

    /// <summary>
    /// The manual check reports failures and an empty mailbox, unlike the silent check that
    /// Refrescar starts.
    /// </summary>
    [RelayCommand]
    private Task RevisarCasilla() => RevisarCasillaAsync(avisarSiVacia: true);

    private async Task RevisarCasillaAsync(bool avisarSiVacia)
    {
        if (CasillaRevisando) return;
        CasillaRevisando = true;
        try
        {
            // The user is read here, before the work moves to a background thread, and is passed
            // on to Retirar.
            var usuario = Session.Usuario;
            // Consultar returns the unread count, the mailbox address and a failure reason. A
            // non-null reason means the check failed, and nothing else is used.
            var (sinLeer, casilla, razon) = await Task.Run(BuzonFacturas.Consultar);
            if (razon != null)
            {
                if (avisarSiVacia) Aviso("No se pudo revisar la casilla: " + razon, true);
                return;
            }
            // The address is stored even when empty, so ConCasilla and SinCasilla follow whatever
            // the service reports.
            CasillaDireccion = casilla;
            if (casilla.Length == 0) { CasillaEstado = ""; return; }     // aún sin dirección que mostrar
            if (sinLeer == 0)
            {
                CasillaEstado = "Sin archivos nuevos";
                if (avisarSiVacia) Aviso("La casilla no tiene archivos nuevos.", false);
                return;
            }
            // For example, 3 unread files give "Llegaron 3 archivos: leyéndolos…" while they are
            // being taken.
            CasillaEstado = sinLeer == 1
                ? "Llegó 1 archivo: leyéndolo…"
                : $"Llegaron {sinLeer} archivos: leyéndolos…";
            var r = await Task.Run(() => BuzonFacturas.Retirar(usuario, null, 40));
            // Files still unread after taking are reported, e.g. Quedan 5 gives "Quedan 5 por
            // leer".
            CasillaEstado = r.Quedan > 0 ? $"Quedan {r.Quedan} por leer" : "Sin archivos nuevos";
            // This message also appears on the silent check; only failures and an empty mailbox
            // stay quiet there. It counts as an error when the service reports one or when every
            // file was unreadable: 4 files with 4 unread is an error, 4 files with 1 unread is
            // not.
            if (r.Texto.Length > 0) Aviso(r.Texto, r.Error != null || (r.NoLeidas > 0 && r.NoLeidas == r.Archivos));
            if (r.Archivos > 0) await Cargar(false);   // entraron facturas: se recargan las columnas
        }
        catch (Exception ex) { Bitacora.Escribir("Bandeja.Casilla", ex); if (avisarSiVacia) Aviso("No se pudo revisar la casilla: " + ex.Message, true); }
        finally { CasillaRevisando = false; }
    }

    /// <summary>Pide la factura al proveedor; sin contacto conocido, abre el cuadro para escribirlo.</summary>
    public void PedirAlProveedor(FichaBandejaVM f)
    {
        if (f == null) return;
        (string Telefono, string Correo, string Facturacion) contacto;
        // A failed contact lookup is treated as an unknown contact, so the dialog opens instead of
        // an error reaching the user.
        try { contacto = AvisoProveedores.Contacto(f.F.Doc.ProveedorRut); }
        catch { contacto = ("", "", ""); }
        // The dialog opens only when neither email nor phone is known. A known billing address
        // alone is merely offered inside the dialog.
        if (contacto.Correo.Length == 0 && contacto.Telefono.Length == 0)
        {
            _fichaPedido = f;
            PedirCorreoTitulo = $"¿Cómo le pido la factura a {f.Proveedor}?";
            PedirCorreoTexto = "";
            PedirTelefonoTexto = "";
            PedirCorreoFacturacion = contacto.Facturacion;
            PedirCorreoError = "";
            PedirCorreoAbierto = true;
            return;
        }
        EnviarPedido(f, contacto.Correo, contacto.Telefono);
    }

    private void EnviarPedido(FichaBandejaVM f, string correo, string telefono)
    {
        try
        {
            var plantilla = ArmarPedido(f, CasillaDireccion);
            // Email wins when both are given; the phone is used only when the email is empty. The
            // note returned by EnvioDocumento is appended to the status message.
            var nota = correo.Length > 0
                ? EnvioDocumento.Correo(EnvioDocumento.ServicioCorreo.Sistema, correo, plantilla.Asunto, plantilla.Cuerpo, null)
                : EnvioDocumento.WhatsApp(telefono, plantilla.Cuerpo, null);
            // The supplier is marked as notified once the message is prepared. Pintar then
            // rebuilds the cards so their contact text reflects the stored data.
            AvisoProveedores.MarcarAvisado(f.F.Doc.ProveedorRut, f.F.Doc.ProveedorNombre);
            Aviso((correo.Length > 0
                    ? $"Correo listo para {f.Proveedor} ({correo})."
                    : $"WhatsApp listo para {f.Proveedor} ({telefono}).") + " " + nota, false);
            Pintar();
        }
        catch (Exception ex)
        {
            // Any failure while filling the template or opening the message lands here. A failure
            // before MarcarAvisado leaves the supplier unmarked.
            Aviso("No se pudo preparar el mensaje: " + ex.Message, true);
        }
    }

    [RelayCommand]
    private void ConfirmarCorreoPedido()
    {
        var f = _fichaPedido;
        if (f == null) { PedirCorreoAbierto = false; return; }
        // At least one of the two boxes must hold non-blank text after trimming.
        if (PedirCorreoTexto.Trim().Length == 0 && PedirTelefonoTexto.Trim().Length == 0)
        {
            PedirCorreoError = "Escribe su WhatsApp o su correo de contacto.";
            return;
        }
        // The contact is saved before sending. A non-null return is an error message, shown in the
        // dialog, which then stays open with its card kept.
        var error = AvisoProveedores.GuardarContacto(f.F.Doc.ProveedorRut, f.F.Doc.ProveedorNombre, PedirTelefonoTexto, PedirCorreoTexto);
        if (error != null) { PedirCorreoError = error; return; }
        PedirCorreoAbierto = false;
        _fichaPedido = null;
        // The email goes through CorreoFacturacion.Normal and the phone is trimmed. With an empty
        // email, EnviarPedido sends by WhatsApp.
        EnviarPedido(f, CorreoFacturacion.Normal(PedirCorreoTexto), PedirTelefonoTexto.Trim());
    }

    [RelayCommand]
    private void UsarCorreoFacturacionPedido()
    {
        var f = _fichaPedido;
        PedirCorreoAbierto = false;
        _fichaPedido = null;
        // Sends to the supplier's known billing address without saving it as a contact. If that
        // address is empty, the dialog just closes.
        if (f != null && PedirCorreoFacturacion.Length > 0) EnviarPedido(f, PedirCorreoFacturacion, "");
    }

    [RelayCommand]
    private void CorreoPedidoSinGuardar()
    {
        var f = _fichaPedido;
        PedirCorreoAbierto = false;
        _fichaPedido = null;
        if (f == null) return;
        var plantilla = ArmarPedido(f, CasillaDireccion);
        // Opens an email with no recipient, leaving the user to type it. The supplier is not
        // marked as notified on this path, and Trim drops the trailing space when the note is
        // empty.
        var nota = EnvioDocumento.Correo(EnvioDocumento.ServicioCorreo.Sistema, "", plantilla.Asunto, plantilla.Cuerpo, null);
        Aviso(($"Correo listo: escribe el correo de {f.Proveedor} en «Para». " + nota).Trim(), false);
    }

    [RelayCommand]
    private void CancelarCorreoPedido()
    {
        PedirCorreoAbierto = false;
        _fichaPedido = null;
    }

    public static AvisoProveedores.Plantilla ArmarPedido(FichaBandejaVM f, string casilla)
    {
        // Company data come first. The five invoice fields are then added or overwritten before
        // the stored request template is filled.
        var datos = AvisoProveedores.DatosEmpresa(casilla);
        // Keeps the text before " N°" in lower case, e.g. "Factura Electrónica N° 120" gives
        // "factura electrónica". A text without that marker is kept whole.
        datos["{documento}"] = f.Documento.Split(" N°")[0].ToLowerInvariant();
        datos["{folio}"] = f.F.Doc.Folio;
        datos["{fecha}"] = f.Fecha;
        datos["{monto}"] = f.Monto;
        datos["{proveedor}"] = f.Proveedor;
        return AvisoProveedores.Rellenar(AvisoProveedores.Leer(AvisoProveedores.TipoPlantilla.Pedido), datos);
    }

    public static (string Correo, string Asunto, string Cuerpo) ArmarCorreoPedido(FichaBandejaVM f, string casilla)
    {
        var plantilla = ArmarPedido(f, casilla);
        string correo;
        // Item2 of the contact tuple is the email. A lookup failure yields an empty address rather
        // than an exception.
        try { correo = AvisoProveedores.Contacto(f.F.Doc.ProveedorRut).Item2; }
        catch { correo = ""; }
        return (correo, plantilla.Asunto, plantilla.Cuerpo);
    }

    [RelayCommand]
    private void AbrirAvisos()
    {
        try
        {
            // The list is assigned only if it builds completely. On failure the previous rows stay
            // and the dialog is not opened.
            _avisosTodos = AvisoProveedores.Lista().Select(f => new FilaAvisoVM(f)).ToList();
        }
        catch (Exception ex)
        {
            Aviso("No se pudo armar la lista de proveedores: " + ex.Message, true);
            return;
        }
        // Resetting the filter repaints only if the value changed, so PintarAvisos is also called
        // explicitly before the dialog opens.
        AvisosFiltro = "";
        AvisosEstado = "";
        PintarAvisos();
        AvisosAbierto = true;
    }

    partial void OnAvisosFiltroChanged(string value) => PintarAvisos();

    private void PintarAvisos()
    {
        var texto = Plegar(AvisosFiltro);
        Avisos.Clear();
        // A row matches when the folded filter is empty or appears in the folded name or RUT. For
        // example, "ferre" matches a name starting with "FERRE" once both are lower-cased.
        foreach (var f in _avisosTodos.Where(f => texto.Length == 0 || Plegar(f.Nombre).Contains(texto) || Plegar(f.Rut).Contains(texto)))
            Avisos.Add(f);
        // The summary counts come from all rows, not only the filtered ones, so typing in the
        // filter does not change them.
        var yaMandan = _avisosTodos.Count(f => f.YaManda);
        var avisados = _avisosTodos.Count(f => f.Avisado_);
        var sinAvisar = _avisosTodos.Count(f => f.SinAvisar);
        AvisosResumen = $"{_avisosTodos.Count} proveedores te facturaron en el último año · {yaMandan} ya mandan a la casilla · {avisados} avisados · {sinAvisar} sin avisar";
    }

    private string? GuardarAvisos()
    {
        // Only rows with unsaved edits are written. Saving stops at the first error and returns it
        // prefixed with that supplier's name; rows saved before it stay saved and marked.
        foreach (var f in _avisosTodos.Where(f => f.Cambio))
        {
            var error = AvisoProveedores.GuardarContacto(f.Rut, f.Nombre, f.Telefono, f.Correo);
            if (error != null) return f.Nombre + ": " + error;
            f.Guardado();
        }
        return null;
    }

    [RelayCommand]
    private void CerrarAvisos()
    {
        // Closing first saves pending edits. On error the dialog stays open and shows the message.
        var error = GuardarAvisos();
        if (error != null)
        {
            AvisosEstadoEsError = true;
            AvisosEstado = error;
            return;
        }
        AvisosAbierto = false;
        // Repaints so the cards pick up contacts typed in the dialog.
        Pintar();
    }

    [RelayCommand]
    private void AlternarFacturas(FilaAvisoVM? f)
    {
        if (f is null) return;
        // Only one row is expanded at a time: the others close. Clicking the open row again closes
        // it and clears the selection.
        var abrir = !f.Abierta;
        foreach (var otra in _avisosTodos.Where(o => o.Abierta && !ReferenceEquals(o, f)))
            otra.Abierta = false;
        f.Abierta = abrir;
        AvisoSeleccionado = abrir ? f : null;
        // Raised after every toggle. It is skipped when nothing subscribes.
        DetallesAvisosCambiaron?.Invoke();
    }

    /// <summary>
    /// Lets the view know that the expanded supplier row changed.
    /// </summary>
    public event Action? DetallesAvisosCambiaron;

    [RelayCommand]
    private void AlternarLineas(FacturaAvisoVM? f)
    {
        // Invoice sub-rows toggle independently; no other sub-row is closed.
        if (f is not null) f.Abierta = !f.Abierta;
    }

    [RelayCommand]
    private void AvisarPorCorreo(FilaAvisoVM? f) => Avisar(f, false);

    [RelayCommand]
    private void AvisarPorWhatsApp(FilaAvisoVM? f) => Avisar(f, true);

    private void Avisar(FilaAvisoVM? f, bool porWhatsApp)
    {
        if (f is null) return;
        // The target is the trimmed phone for WhatsApp or the normalized email otherwise. An empty
        // target stops here, with a message pointing at that row.
        var destino = porWhatsApp ? f.Telefono.Trim() : CorreoFacturacion.Normal(f.Correo);
        if (destino.Length == 0)
        {
            AvisosEstadoEsError = true;
            AvisosEstado = porWhatsApp
                ? $"Escribe el WhatsApp de {f.Nombre} en su fila."
                : $"Escribe el correo de contacto de {f.Nombre} en su fila.";
            return;
        }
        // Saving runs even for rows that were not edited. If it fails, nothing is sent.
        var error = AvisoProveedores.GuardarContacto(f.Rut, f.Nombre, f.Telefono, f.Correo);
        if (error != null)
        {
            AvisosEstadoEsError = true;
            AvisosEstado = error;
            return;
        }
        // Marks the row as saved, so GuardarAvisos does not write it again on close.
        f.Guardado();
        // The notice template receives only company data and the supplier name, unlike the request
        // template, which also gets invoice fields.
        var datos = AvisoProveedores.DatosEmpresa(CasillaDireccion);
        datos["{proveedor}"] = f.Nombre;
        var plantilla = AvisoProveedores.Rellenar(AvisoProveedores.Leer(AvisoProveedores.TipoPlantilla.Aviso), datos);
        try
        {
            var nota = porWhatsApp
                ? EnvioDocumento.WhatsApp(destino, plantilla.Cuerpo, null)
                : EnvioDocumento.Correo(EnvioDocumento.ServicioCorreo.Sistema, destino, plantilla.Asunto, plantilla.Cuerpo, null);
            // The supplier is marked as notified only after EnvioDocumento returns without
            // throwing. The row gets a local timestamp in the invariant form yyyy-MM-dd HH:mm, and
            // the list is repainted so the summary counts change.
            AvisoProveedores.MarcarAvisado(f.Rut, f.Nombre);
            f.Avisado(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            AvisosEstadoEsError = false;
            AvisosEstado = $"{(porWhatsApp ? "WhatsApp" : "Correo")} listo para {f.Nombre}. {nota}".Trim();
            PintarAvisos();
        }
        catch (Exception ex)
        {
            AvisosEstadoEsError = true;
            AvisosEstado = "No se pudo abrir el mensaje: " + ex.Message;
        }
    }

    [RelayCommand]
    private void AbrirPlantillas()
    {
        // The stored templates are loaded into the editors on every opening, discarding unsaved
        // edits from an earlier one.
        var pedido = AvisoProveedores.Leer(AvisoProveedores.TipoPlantilla.Pedido);
        var aviso = AvisoProveedores.Leer(AvisoProveedores.TipoPlantilla.Aviso);
        PedidoAsunto = pedido.Asunto;
        PedidoCuerpo = pedido.Cuerpo;
        AvisoAsunto = aviso.Asunto;
        AvisoCuerpo = aviso.Cuerpo;
        PlantillaEstado = "";
        PlantillaTab = 0;
        // Setting the fields triggers the preview only when a value changes, so the preview is
        // also painted explicitly here.
        PintarVista();
        PlantillasAbierto = true;
    }

    /// <summary>
    /// Any tab switch or template edit repaints the preview at once.
    /// </summary>
    partial void OnPlantillaTabChanged(int value) => PintarVista();
    partial void OnPedidoAsuntoChanged(string value) => PintarVista();
    partial void OnPedidoCuerpoChanged(string value) => PintarVista();
    partial void OnAvisoAsuntoChanged(string value) => PintarVista();
    partial void OnAvisoCuerpoChanged(string value) => PintarVista();

    /// <summary>Vista previa de la plantilla de la pestaña, rellenada con una factura de ejemplo.</summary>
    private void PintarVista()
    {
        var datos = AvisoProveedores.DatosEmpresa(CasillaDireccion);
        // The preview uses the first just-arrived card that can be requested. Without one, fixed
        // values fill every field.
        var ejemplo = Llegaron.FirstOrDefault(x => x.SePuedePedir);
        datos["{documento}"] = (ejemplo?.Documento.Split(" N°")[0] ?? "Factura").ToLowerInvariant();
        datos["{folio}"] = ejemplo?.F.Doc.Folio ?? "5684341";
        datos["{fecha}"] = ejemplo?.Fecha ?? DateTime.Today.ToString("dd-MM-yyyy");
        datos["{monto}"] = ejemplo?.Monto ?? "$ 59.950";
        datos["{proveedor}"] = ejemplo?.Proveedor ?? "PROVEEDOR DE EJEMPLO";
        // Tab 0 previews the request template and any other value previews the notice template,
        // both using the unsaved editor text.
        var vista = AvisoProveedores.Rellenar(PlantillaTab == 0
            ? new AvisoProveedores.Plantilla(PedidoAsunto, PedidoCuerpo)
            : new AvisoProveedores.Plantilla(AvisoAsunto, AvisoCuerpo), datos);
        PlantillaVista = "Asunto: " + vista.Asunto + "\n\n" + vista.Cuerpo;
    }

    [RelayCommand]
    private void GuardarPlantillas()
    {
        // Both bodies need non-blank text; the subjects may be empty.
        if (PedidoCuerpo.Trim().Length == 0 || AvisoCuerpo.Trim().Length == 0)
        {
            PlantillaEstadoEsError = true;
            PlantillaEstado = "Las dos plantillas necesitan su texto.";
            return;
        }
        try
        {
            // The templates are saved one after the other. If the notice fails, the request stays
            // saved and the dialog stays open with the error.
            AvisoProveedores.Guardar(AvisoProveedores.TipoPlantilla.Pedido, new AvisoProveedores.Plantilla(PedidoAsunto, PedidoCuerpo));
            AvisoProveedores.Guardar(AvisoProveedores.TipoPlantilla.Aviso, new AvisoProveedores.Plantilla(AvisoAsunto, AvisoCuerpo));
            PlantillasAbierto = false;
            Aviso("Plantillas guardadas: el sobre y «Avisar a mis proveedores» ya las usan.", false);
        }
        catch (Exception ex)
        {
            PlantillaEstadoEsError = true;
            PlantillaEstado = "No se pudo guardar: " + ex.Message;
        }
    }

    [RelayCommand]
    private void RestaurarPlantilla()
    {
        // Restores only the current tab's template, and only in the editors; nothing is stored
        // until GuardarPlantillas runs.
        var tipo = AvisoProveedores.PorDefecto(PlantillaTab == 0 ? AvisoProveedores.TipoPlantilla.Pedido : AvisoProveedores.TipoPlantilla.Aviso);
        if (PlantillaTab == 0)
        {
            PedidoAsunto = tipo.Asunto;
            PedidoCuerpo = tipo.Cuerpo;
        }
        else
        {
            AvisoAsunto = tipo.Asunto;
            AvisoCuerpo = tipo.Cuerpo;
        }
        PlantillaEstadoEsError = false;
        PlantillaEstado = "Volvió la plantilla tipo. Presiona «Guardar» para quedarte con ella.";
    }

    [RelayCommand]
    private void CerrarPlantillas() => PlantillasAbierto = false;

    /// <summary>
    /// Período a la vista: por defecto, los últimos tres meses.
    /// </summary>
    [ObservableProperty]
    private DateTime? _desde = DateTime.Today.AddMonths(-3);
    /// <summary>
    /// Period bounds are inclusive whole days. A null bound leaves that side open.
    /// </summary>
    [ObservableProperty]
    private DateTime? _hasta = DateTime.Today;
    [ObservableProperty]
    private string _buscar = "";

    /// <summary>
    /// Changes to the period or the search text repaint from the loaded list; no reload happens.
    /// </summary>
    partial void OnDesdeChanged(DateTime? value) => Pintar();
    partial void OnHastaChanged(DateTime? value) => Pintar();
    partial void OnBuscarChanged(string value) => Pintar();

    [RelayCommand]
    private void VerTodo()
    {
        // Clearing both bounds repaints twice, once per property, and ends with every loaded card
        // in view.
        Desde = null;
        Hasta = null;
    }

    /// <summary>
    /// Column counters are kept as text formatted by InvComun.N0.
    /// </summary>
    [ObservableProperty] private string _llegaronN = "0";
    [ObservableProperty] private string _porRevisarN = "0";
    [ObservableProperty] private string _listasN = "0";
    [ObservableProperty] private string _listasMonto = "";
    /// <summary>
    /// Pintar rewrites the button text, e.g. 3 ready cards give "Aprobar las 3 listas" and 1 gives
    /// "Aprobar la factura lista".
    /// </summary>
    [ObservableProperty] private string _botonAprobar = "Aprobar todas";
    [ObservableProperty] private bool _hayListas;
    [ObservableProperty] private bool _sinLlegaron = true;
    [ObservableProperty] private bool _sinRevisar = true;
    [ObservableProperty] private bool _sinListas = true;
    [ObservableProperty] private string _ingresadasHoy = "";
    /// <summary>
    /// Period note set by Pintar, e.g. 12 loaded cards with 9 inside the period give "Hay 3
    /// facturas más fuera de estas fechas".
    /// </summary>
    [ObservableProperty] private string _fueraDelPeriodo = "";
    /// <summary>
    /// Set by Cargar from PrototipoCompras.OcultasPorServicios: empty for 0, a singular sentence
    /// for 1, and a plural sentence with the formatted count otherwise.
    /// </summary>
    [ObservableProperty] private string _ocultasServicios = "";
    /// <summary>
    /// True only when nothing is pending at all, whatever the period and search.
    /// </summary>
    [ObservableProperty] private bool _todoAlDia;

    /// <summary>
    /// Marks a load in progress. A Cargar call made meanwhile only sets _recargar, and the finally
    /// block then starts one more load, so several requests during a load collapse into one reload.
    /// </summary>
    private bool _cargando;
    private bool _recargar;
    /// <summary>
    /// Full result of the last analysis; Pintar filters it without calling the services again.
    /// </summary>
    private List<PrototipoCompras.FichaBandeja> _todas = new();
    /// <summary>
    /// Contact text for each normalized RUT. It is rebuilt on each repaint and handed to each card.
    /// </summary>
    private Dictionary<string, string> _correos = new();

    public void Refrescar()
    {
        // Un aviso dejado para la vuelta se muestra aquí, una sola vez.
        if (AvisoAlVolver.Length > 0) { Aviso(AvisoAlVolver, false); AvisoAlVolver = ""; }
        // The busy overlay is shown only when all three columns are empty, as on the first load;
        // later refreshes update quietly.
        Cargar(conVelo: Llegaron.Count + PorRevisar.Count + Listas.Count == 0);
        // Neither call is awaited, so Refrescar returns at once and both keep running. The mailbox
        // check starts without waiting for the load, and when it takes files it asks for its own
        // reload.
        RevisarCasillaAsync(false);   // sola al abrir: lo reenviado aparece sin tener que pedirlo
    }

    private async Task Cargar(bool conVelo)
    {
        if (_cargando) { _recargar = true; return; }
        _cargando = true;
        if (conVelo) { OcupadaTexto = "Revisando las facturas pendientes…"; Ocupada = true; }
        try
        {
            // The analysis and today's import count run on a background thread. The count covers
            // only today, and a failure there gives 0 without stopping the load.
            var (datos, hoyLlego) = await Task.Run(() =>
            {
                var analizado = PrototipoCompras.AnalizarPendientes();
                int llego;
                try { llego = PrototipoCompras.Importaciones(DateTime.Today, DateTime.Today, "", "").Count; }
                catch { llego = 0; }
                return (analizado, llego);
            });
            // Stored before Pintar, which reads only _todas.
            _todas = datos;
            OcultasServicios = (PrototipoCompras.OcultasPorServicios) switch
            {
                0 => "",
                1 => "1 factura de un proveedor de servicios no se muestra aquí: es un gasto (está en Facturas de Compra)",
                var n => $"{InvComun.N0(n)} facturas de proveedores de servicios no se muestran aquí: son gastos (están en Facturas de Compra)",
            };
            Pintar();
            // Runs after Pintar, so the columns it picks from are already filled.
            if (AbrirSiguienteAlVolver)
            {
                AbrirSiguienteAlVolver = false;
                var ficha = PorRevisar.FirstOrDefault() ?? Listas.FirstOrDefault();
                if (ficha != null) Abrir(ficha);
            }
            // For example, 1 gives "Hoy entró 1 factura al inventario", 4 gives the plural
            // sentence, and 0 gives empty text.
            IngresadasHoy = hoyLlego == 1 ? "Hoy entró 1 factura al inventario"
                          : hoyLlego > 1 ? $"Hoy entraron {hoyLlego} facturas al inventario" : "";
        }
        catch (Exception ex)
        {
            Aviso("No se pudo revisar lo pendiente: " + ex.Message, true);
            Bitacora.Escribir("Bandeja.Cargar", ex);
        }
        finally
        {
            // Cleared before the possible reload, so that call is not turned back by its own
            // guard. The reload is not awaited and never shows the overlay.
            _cargando = false;
            if (conVelo) Ocupada = false;
            if (_recargar)
            {
                _recargar = false;
                Cargar(false);
            }
        }
    }

    private void Pintar()
    {
        var texto = Plegar(Buscar);
        // Período: acota el listado; lo que no tiene fecha se queda a la vista.
        var fichas = _todas
            .Where(f =>
            {
                // Dates compare as whole days. A card whose date cannot be parsed stays visible
                // whatever the period.
                var fecha = FechaFicha(f.Doc.Fecha);
                if (fecha == null) return true;     // sin fecha no se puede acotar: se queda a la vista
                if (Desde.HasValue && fecha < Desde.Value.Date) return false;
                if (Hasta.HasValue && fecha > Hasta.Value.Date) return false;
                return true;
            })
            .ToList();
            FueraDelPeriodo = (_todas.Count - fichas.Count) switch
            {
                0 => "",
                1 => "Hay 1 factura más fuera de estas fechas",
                var n => "Hay " + InvComun.N0(n) + " facturas más fuera de estas fechas",
            };
        // The folded search text is compared with the folded name and RUT, and with the folio
        // ignoring case.
        var filtradas = texto.Length == 0
            ? fichas
            : fichas.Where(f => Plegar(f.Doc.ProveedorNombre).Contains(texto)
                             || f.Doc.Folio.Contains(texto, StringComparison.OrdinalIgnoreCase)
                             || Plegar(f.Doc.ProveedorRut).Contains(texto));

        // Newest first. Undated cards sort as the minimum date, so they come last, and cards with
        // the same date go by descending purchase id.
        var ordenadas = filtradas
            .OrderByDescending(f => FechaFicha(f.Doc.Fecha) ?? DateTime.MinValue)
            .ThenByDescending(f => f.CompraId)
            .ToList();

        // Contacto conocido de cada proveedor: el correo o, si no hay, el WhatsApp.
        try
        {
            // Each supplier with an email or a phone maps to the email, or else to "WhatsApp "
            // plus the phone. Any failure, including two suppliers whose RUTs normalize to the
            // same key, leaves the map empty.
            _correos = AvisoProveedores.Lista()
                .Where(x => x.CorreoContacto.Length > 0 || x.Telefono.Length > 0)
                .ToDictionary(x => PrivoRix.Services.FacturaCompraService.NormalizarRut(x.Rut), x => x.CorreoContacto.Length > 0 ? x.CorreoContacto : "WhatsApp " + x.Telefono);
        }
        catch { _correos = new Dictionary<string, string>(); }
        // Each card lands in at most one column by its stage. A stage other than these three shows
        // in no column.
        Poner(Llegaron, ordenadas.Where(f => f.Etapa == PrototipoCompras.EtapaBandeja.Llego));
        Poner(PorRevisar, ordenadas.Where(f => f.Etapa == PrototipoCompras.EtapaBandeja.Revisar));
        Poner(Listas, ordenadas.Where(f => f.Etapa == PrototipoCompras.EtapaBandeja.Lista));
        LlegaronN = InvComun.N0(Llegaron.Count);
        PorRevisarN = InvComun.N0(PorRevisar.Count);
        ListasN = InvComun.N0(Listas.Count);
        SinLlegaron = Llegaron.Count == 0;
        SinRevisar = PorRevisar.Count == 0;
        SinListas = Listas.Count == 0;
        HayListas = Listas.Count > 0;
        // Sum of the ready cards' amounts after filtering, with a "$ " prefix; empty when there
        // are none.
        ListasMonto = HayListas ? "$ " + InvComun.N0(Listas.Sum(f => f.F.Doc.Monto)) : "";
        BotonAprobar = Listas.Count == 1 ? "Aprobar la factura lista" : $"Aprobar las {Listas.Count} listas";
        TodoAlDia = _todas.Count == 0;
    }

    /// <summary>
    /// Search folding: SinTildes, then trim, then invariant lower case. It is applied to both sides
    /// of every comparison.
    /// </summary>
    private static string Plegar(string t) => BusquedaTexto.SinTildes(t).Trim().ToLowerInvariant();

    private void Poner(ObservableCollection<FichaBandejaVM> destino, IEnumerable<PrototipoCompras.FichaBandeja> fichas)
    {
        destino.Clear();
        // Each card gets its supplier's contact text by normalized RUT, or an empty string when
        // the supplier is unknown.
        foreach (var f in fichas) destino.Add(new FichaBandejaVM(f, _correos.GetValueOrDefault(PrivoRix.Services.FacturaCompraService.NormalizarRut(f.Doc.ProveedorRut), "")));
    }

    /// <summary>La fecha del documento sin hora; null si no se puede leer.</summary>
    internal static DateTime? FechaFicha(string f) =>
        DateTime.TryParse(f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha) ? fecha.Date : null;

    // --- Traer facturas -------------------------------------------------

    [RelayCommand]
    private Task TraerDelSii() => Traer("Del SII", (d, h, av) => TraerFacturas.DesdeSiiAsync(d, h, av));

    /// <summary>
    /// Both fetch commands share Traer and differ only in the label and the service call.
    /// </summary>
    [RelayCommand]
    private Task TraerDeMercadoLibre() => Traer("De MercadoLibre", (d, h, av) => TraerFacturas.DesdeMercadoLibreAsync(d, h, av));

    private async Task Traer(string origen, Func<DateTime, DateTime, Action<string, double?>, Task<TraerFacturas.Resultado>> traer)
    {
        // Does nothing while busy, so repeated clicks do not start a second fetch.
        if (Ocupada) return;
        // Open bounds fall back to three months ago and today. Reversed bounds are swapped, so a
        // start after the end is used as the end.
        var desde = (Desde ?? DateTime.Today.AddMonths(-3)).Date;
        var hasta = (Hasta ?? DateTime.Today).Date;
        if (desde > hasta) (desde, hasta) = (hasta, desde);
        OcupadaTexto = origen + ": preparando…";
        OcupadaAvance = null;
        Ocupada = true;
        try
        {
            // The fetch runs off the UI thread, so its progress callback posts the text and
            // fraction back to the UI thread.
            var r = await Task.Run(() => traer(desde, hasta, (t, f) => Avalonia.Threading.Dispatcher.UIThread.Post(() => { OcupadaTexto = origen + ": " + t; OcupadaAvance = f; })));
            // Reported as an error only if something failed and nothing was new, completed or
            // without detail. Partial failures appear as normal messages.
            Aviso(r.Texto(origen) + $" (del {desde:dd-MM-yyyy} al {hasta:dd-MM-yyyy})", r.Fallas > 0 && r.Nuevas + r.Completadas + r.SinDetalle == 0);
        }
        catch (Exception ex)
        {
            Aviso($"{origen}: no se pudo traer: " + ex.Message, true);
            Bitacora.Escribir("Bandeja.Traer", ex);
        }
        finally
        {
            Ocupada = false;
            OcupadaAvance = null;
        }
        // The columns reload after every fetch, even a failed one, once the busy state has been
        // cleared.
        await Cargar(false);
    }

    [RelayCommand]
    private async Task ElegirArchivos()
    {
        var rutas = await Plataforma.ElegirArchivos("Facturas: XML del SII, PDF o fotos", "xml,pdf,jpg,jpeg,png");
        // An empty selection does nothing.
        if (rutas.Count > 0) await CargarArchivos(rutas);
    }

    /// <summary>Los XML se importan aquí; los PDF y las fotos pasan a Facturas de compra.</summary>
    public async Task CargarArchivos(IReadOnlyList<string> rutas)
    {
        // Paths are split by extension, ignoring case. Except also drops repeated paths from the
        // rest.
        var xml = rutas.Where(r => r.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList();
        var otros = rutas.Except(xml).ToList();
        if (xml.Count > 0)
        {
            OcupadaTexto = xml.Count == 1 ? "Leyendo el archivo…" : $"Leyendo {xml.Count} archivos…";
            Ocupada = true;
            try
            {
                var r = await Task.Run(() => FacturaCompraService.Importar(xml));
                var partes = new List<string>();
                // Only non-zero counts go into the message, e.g. 2 imported and 1 duplicate give
                // "Archivos leídos: entraron 2 facturas, 1 ya estaba."
                if (r.Importados > 0) partes.Add(r.Importados == 1 ? "entró 1 factura" : $"entraron {r.Importados} facturas");
                if (r.Duplicados > 0) partes.Add(r.Duplicados == 1 ? "1 ya estaba" : $"{r.Duplicados} ya estaban");
                var noEran = r.ErroresFormato + r.SinDte;
                if (noEran > 0) partes.Add(noEran == 1 ? "1 archivo no era una factura" : $"{noEran} archivos no eran facturas");
                // An error only when nothing entered and some files were not invoices; duplicates
                // alone are not an error.
                Aviso(partes.Count == 0 ? "Los archivos no traían facturas." : "Archivos leídos: " + string.Join(", ", partes) + ".", r.Importados == 0 && noEran > 0);
            }
            catch (Exception ex) { Aviso("No se pudieron leer los archivos: " + ex.Message, true); }
            finally { Ocupada = false; }
            // The XML reload is awaited, so the hand-off below happens only after the import and
            // reload finish.
            await Cargar(false);
        }
        if (otros.Count > 0)
        {
            // PDF y fotos: se los lleva Facturas de compra para escanearlos.
            ComprasViewModel.EncargoAlEntrar = "escanear";
            // PDF and image paths are handed over through static fields of ComprasViewModel before
            // navigating to Facturas.
            ComprasViewModel.ArchivosAlEntrar = otros;
            _irA?.Invoke("Facturas");
        }
    }

    [RelayCommand]
    private async Task AprobarListas()
    {
        // Does nothing when the column is empty or while busy.
        if (Listas.Count == 0 || Ocupada) return;
        OcupadaTexto = Listas.Count == 1
            ? "Ingresando la factura al inventario…"
            : $"Ingresando {Listas.Count} facturas al inventario…";
        Ocupada = true;
        try
        {
            var usuario = Session.Usuario;
            // Only the ready cards shown after filtering are sent, by positive purchase id. Cards
            // hidden by the period or the search stay out.
            var ids = Listas.Select(f => f.F.CompraId).Where(id => id > 0).ToHashSet();
            var r = await Task.Run(() => PrototipoCompras.IngresarAutomatico(usuario, ids, false));
            // The message builds in parts: lines, then new products and the count still to review,
            // each only when non-zero. Zero entered counts as an error.
            Aviso(r.Ingresadas == 0
                ? "Ninguna factura quedó lista para entrar sola. Revisa las de la columna del medio."
                : $"{(r.Ingresadas == 1 ? "Entró 1 factura" : $"Entraron {r.Ingresadas} facturas")} al inventario: {r.Lineas} línea(s)"
                  + (r.Nuevos > 0 ? $", {r.Nuevos} producto(s) nuevo(s)" : "") + "."
                  + (r.PorRevisar > 0 ? $" Quedan {r.PorRevisar} por revisar." : ""),
                r.Ingresadas == 0);
        }
        catch (Exception ex)
        {
            Aviso("No se pudo aprobar: " + ex.Message, true);
            Bitacora.Escribir("Bandeja.Aprobar", ex);
        }
        finally
        {
            Ocupada = false;
        }
        await Cargar(false);
    }

    /// <summary>
    /// Tocar la línea: lo recién llegado se abre en Facturas; lo demás, en la
    /// revisión de compras.
    /// </summary>
    public void Abrir(FichaBandejaVM f)
    {
        if (f == null) return;
        // A card without a purchase (id 0 or less) goes to Facturas with no hand-off. Just-arrived
        // cards go there with a "ver:" request for their id, and the rest open purchase review
        // through its static field.
        if (f.F.CompraId <= 0)
        {
            // Sin compra aún: afuera donde se sube XML/PDF a mano para crearla.
            _irA?.Invoke("Facturas");
            return;
        }
        if (f.EsLlego)
        {
            ComprasViewModel.EncargoAlEntrar = "ver:" + f.F.CompraId;
            _irA?.Invoke("Facturas");
            return;
        }
        PrototipoComprasViewModel.RevisarDesdeBandeja = f.F.CompraId;
        _irA?.Invoke(PrototipoComprasViewModel.Titulo);
    }

    /// <summary>Deja la factura visada.</summary>
    public async Task Visar(FichaBandejaVM f)
    {
        // Cards that cannot be endorsed are ignored without a message.
        if (f == null || !f.SePuedeVisar) return;
        try
        {
            var usuario = Session.Usuario ?? "";
            var r = await Task.Run(() => EscanerFacturas.Visar(f.F.CompraId, false, usuario));
            // A null result means success and produces the confirmation; any text returned is
            // shown as an error.
            Aviso(r ?? f.Documento + " de " + f.Proveedor + " quedó visada.", r != null);
        }
        catch (Exception ex) { Aviso("No se pudo visar: " + ex.Message, true); }
        // Reloads whether or not endorsing worked.
        await Cargar(false);
    }

    /// <summary>La decisión por producto: por aquí se sube o se baja la palanca.</summary>
    public async Task CambiarInventariable(LineaBandejaVM l)
    {
        if (l == null) return;
        // Stores the opposite of the line's current flag, then reloads so the card can move
        // between columns.
        PrototipoCompras.ElegirInventariable(l.Ficha.F.CompraId, l.L.Indice, !l.L.Inventariable);
        await Cargar(false);
        // After the reload, finding the purchase among the ready cards decides which of the two
        // "will enter" messages is shown.
        var subio = Listas.Any(x => x.F.CompraId == l.Ficha.F.CompraId);
        Aviso(l.L.Inventariable
            ? $"«{l.Producto}» queda como gasto: no entrará al inventario."
            : subio
                ? $"«{l.Producto}» entrará al inventario."
                : $"«{l.Producto}» entrará al inventario, pero falta decir su categoría: la factura pasó a Revisar.", false);
    }

    /// <summary>La de esta fila, SOLO ella: aprobarla por la ficha sin tenerla abierta.</summary>
    public async Task AprobarUna(FichaBandejaVM f)
    {
        // Acts only on a ready card, and not while busy.
        if (f == null || !f.EsLista || Ocupada) return;
        OcupadaTexto = $"Ingresando {f.Documento.ToLowerInvariant()} de {f.Proveedor}…";
        Ocupada = true;
        try
        {
            var usuario = Session.Usuario;
            var id = f.F.CompraId;
            // Unlike AprobarListas, this sends a single id, so other ready cards are untouched.
            var r = await Task.Run(() => PrototipoCompras.IngresarAutomatico(usuario, id));
            // When the invoice did not enter, the first returned reason is shown, if there is one.
            Aviso(r.Ingresadas == 0
                ? "La factura ya no quedó lista para entrar sola" + (r.Motivos.Count > 0 ? ": " + r.Motivos[0] : ".")
                : $"{f.Documento} de {f.Proveedor} entró al inventario: {r.Lineas} línea(s)"
                  + (r.Nuevos > 0 ? $", {r.Nuevos} producto(s) nuevo(s)" : "") + ".",
                r.Ingresadas == 0);
        }
        catch (Exception ex)
        {
            Aviso("No se pudo aprobar: " + ex.Message, true);
            Bitacora.Escribir("Bandeja.AprobarUna", ex);
        }
        finally
        {
            Ocupada = false;
        }
        await Cargar(false);
    }

    /// <summary>Sólo de lo ya mirado: la factura queda fuera del inventario.</summary>
    public async Task Descartar(FichaBandejaVM f)
    {
        // Just-arrived cards cannot be discarded. Discarding keeps the document out of the
        // inventory only.
        if (f == null || f.EsLlego) return;
        try
        {
            var usuario = Session.Usuario;
            await Task.Run(() => PrototipoCompras.Descartar(f.F.Doc, usuario));
            Aviso($"{f.Documento} de {f.Proveedor} no irá al inventario. Sigue en Facturas.", false);
        }
        catch (Exception ex)
        {
            Aviso("No se pudo descartar: " + ex.Message, true);
        }
        await Cargar(false);
    }

    private void Aviso(string texto, bool esError)
    {
        // The error flag is set before the text, so when Estado changes the flag already matches
        // it.
        EstadoEsError = esError;
        Estado = texto;
    }
}
