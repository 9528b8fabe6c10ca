using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// ============================================================
// PUNTOS EN LA CAJA.
// Con RUT válido y sin inscribir: despliegue de INSCRIPCIÓN y
// análisis comercial consentido.
// Socio inscrito: sus puntos quedan en la venta.
// El socio se busca por RUT o por NOMBRE si no hay carnet a mano.
// ============================================================
public partial class VentasViewModel : ViewModelBase, IRefrescable
{
    private void BuscarCoincidencias(string texto)
    {
        PmCoincidencias.Clear();
        string s = (texto ?? "").Trim();
        // Fewer than two characters clears the list without querying, and the flag below is still
        // raised so the view hides the list.
        if (s.Length >= 2)
        {
            // parecido a RUT pero con pocos dígitos: aún no se listan nombres
            if (!PareceRut(s) || s.Count(char.IsDigit) >= 4)
                foreach (var r in PuntosService.BuscarSocios(s, 8))
                    PmCoincidencias.Add(r);
        }
        OnPropertyChanged(nameof(PmHayCoincidencias));
    }

    [RelayCommand]
    private void ElegirSocioPuntos(SocioPuntos s)
    {
        if (s == null) return;
        UsarSocio(s);
        PmCoincidencias.Clear();
        OnPropertyChanged(nameof(PmHayCoincidencias));
        PuntosModalAbierto = false;
    }

    /// <summary>El RUT que se escribe para buscar (o inscribir) puede ser de
    /// un titular YA inscrito: entonces vale ese socio. Si existe en la
    /// ficha sin inscribir, se usan sus datos para que NO se cree un
    /// cliente de más — el RUT ya está en el sistema.</summary>
    private void RevisarRutInscripcion()
    {
        PmError = "";
        _pmClienteId = 0;
        PmPideNombre = true;
        // The state is reset before the checks, so a closed dialog or an invalid tax ID leaves no
        // id or data from an earlier number behind.
        if (!PuntosModalAbierto || !ClienteSii.RutValido(PmRut)) return;
        var f = ClienteSii.BuscarLocal(PmRut);
        if (f == null) return;                          // RUT nuevo: todo normal
        // A tax ID already on file and enrolled takes that member for the sale and closes the
        // dialog, so a second enrollment for the same customer is never attempted.
        var inscrito = PuntosService.Socio(f.Id);       // ya inscrito: usar ese
        if (inscrito != null)
        {
            UsarSocio(inscrito);
            PmSoloInscribir = false;
            PuntosModalAbierto = false;
            EstadoEsError = false;
            Estado = $"{inscrito.Nombre} ya está inscrito: sus puntos quedan en esta venta.";
            return;
        }
        // existe (ficha), no está inscrito: NO pide nombre ni crea de nuevo
        _pmClienteId = f.Id;
        PmNombre = f.RazonSocial;
        PmTelefono = f.Telefono;
        PmCorreo = f.Email;
        PmPideNombre = false;
    }

    [RelayCommand]
    private void CerrarPuntos() { PmSoloInscribir = false; PuntosModalAbierto = false; }

    [RelayCommand]
    private void BuscarSocio()
    {
        PmError = "";
        if (!ClienteSii.RutValido(PmRut))
        {
            // no es RUT: puede ser parte del NOMBRE del socio (sin carnet a mano)
            if (!PareceRut(PmRut))
            {
                BuscarCoincidencias(PmRut);
                if (PmCoincidencias.Count == 1)
                    ElegirSocioPuntos(PmCoincidencias[0]);
                else
                    PmError = PmCoincidencias.Count > 1
                        ? "Hay varios socios con ese nombre: elige uno de la lista."
                        : "No hay socios con ese nombre. Si no está inscrito, escribe su RUT para inscribirlo.";
                return;
            }
            PmError = "Escribe un RUT válido o el nombre del socio.";
            return;
        }
        var f = ClienteSii.BuscarLocal(PmRut);
        if (f != null)
        {
            var s = PuntosService.Socio(f.Id);
            if (s != null) { UsarSocio(s); PuntosModalAbierto = false; return; }
        }
        // no está inscrito: desplegar INSCRIPCIÓN en la misma ventanita
        var ac = PuntosService.ParaCliente();
        PmTextoPrograma = ac.TextoPrograma;
        PmTextoConsentimiento = ac.TextoConsentimiento;
        PmTextoAnalisis = ac.TextoAnalisis;
        // Without a file record the id stays 0 and the name falls back to the checkout's customer
        // name, so enrollment has to ask for the name.
        _pmClienteId = f?.Id ?? 0;
        PmNombre = f?.RazonSocial ?? RazonSocial.Trim();
        PmTelefono = f?.Telefono ?? "";
        PmCorreo = f?.Email ?? "";
        // The name is only requested when there is no record or the record's name is blank.
        PmPideNombre = f == null || string.IsNullOrWhiteSpace(f.RazonSocial);
        PmInscribiendo = true;
    }

    [RelayCommand]
    private void Inscribir()
    {
        PmError = "";
        if (!ClienteSii.RutValido(PmRut)) { PmError = "Escribe un RUT válido."; return; }
        // Consent is required before anything is saved, so refusing it never creates a customer
        // record.
        if (!PmAcepta) { PmError = "El cliente debe aceptar para inscribirse."; return; }
        try
        {
            // The record is saved before enrolling because enrollment needs its id; if enrollment
            // then reports an error, the saved record stays and the dialog remains open with the
            // message.
            var (cid, _) = ClienteSii.Guardar(
                new FichaCliente { Rut = PmRut, RazonSocial = PmNombre, Telefono = PmTelefono, Email = PmCorreo },
                true);
            _pmClienteId = cid;
            var err = PuntosService.Inscribir(cid, PmAnalisis);
            if (err != null) { PmError = err; return; }
            var s = PuntosService.Socio(cid);
            if (s != null) UsarSocio(s);
            PmSoloInscribir = false;
            PuntosModalAbierto = false;
            EstadoEsError = false;
            Estado = "Cliente inscrito en el programa de puntos.";
        }
        catch (System.Exception ex) { PmError = ex.Message; }
    }

    [RelayCommand]
    private void QuitarSocio()
    {
        // quitar el socio también devuelve los puntos si se iban a usar
        if (PuntosCanjeActual > 0)
            QuitarAbonoConPuntos();
        LimpiarPuntos();
    }

    /// <summary>Puntos del cobro actual: socio y canje aplicado.
    /// Solo en ventas — en los demás tipos de documento no suman
    /// NI se descuenta el canje.</summary>
    private (long socioId, long canje) PuntosParaVenta(string tipo)
        => VentaService.EsVenta(tipo)
           ? (PuntosSocio?.ClienteId ?? 0L, PuntosCanjeActual)
           : (0L, 0L);

    /// <summary>Línea de puntos para el ticket impreso (vacía sin socio).</summary>
    private static string TextoPuntosVenta(long ventaId)
    {
        var r = PuntosService.Resumen(ventaId);
        // The leading space lets the line be appended to other ticket text; with no summary the
        // result is empty.
        return r == null ? "" : " " + PuntosService.ResumenTexto(r);
    }

    public TipoDocItem? TipoBotonSel
    {
        get => TiposBotones.FirstOrDefault(b => b.Tipo == TipoSel);
        set
        {
            // The setter only switches type when the chosen button differs, and it always
            // notifies, so a null or repeated choice snaps the selection back to the current type.
            if (value != null && value.Tipo != TipoSel)
                SeleccionarTipo(value);
            OnPropertyChanged(nameof(TipoBotonSel));
        }
    }

    // ---- Resumen del carro ----
    private double BrutoCarro => Carro.Sum(i => i.Cantidad * i.PrecioUnitario);

    /// <summary>
    /// Net divides each gross line by (1 + rate), with a negative rate clamped to zero, so a line
    /// of 2 × 1190 at 0.19 gives 2000 net and an exempt line passes through unchanged.
    /// </summary>
    private double NetoCarro => Carro.Sum(i => i.Cantidad * i.PrecioUnitario / (1 + Math.Max(0, i.IvaRate)));

    /// <summary>
    /// Discount is gross at list price minus the sum of line subtotals, rounded to whole pesos; it
    /// is zero when no line has a reduced subtotal.
    /// </summary>
    private double DescuentoCarro => Math.Round(BrutoCarro - Carro.Sum(i => i.Subtotal));

    public string ResumenNeto => "$" + Math.Round(NetoCarro).ToString("N0", Cl);

    /// <summary>
    /// VAT comes out as a remainder: rounded subtotal plus discount minus rounded net, which equals
    /// rounded gross minus rounded net. The three summary figures then add up exactly on screen
    /// instead of each being rounded on its own.
    /// </summary>
    public string ResumenIva =>
        "$" + (Math.Round(Carro.Sum(i => i.Subtotal)) + DescuentoCarro - Math.Round(NetoCarro)).ToString("N0", Cl);

    /// <summary>
    /// A positive discount is shown with a leading minus; zero or a negative value keep the plain
    /// "$" prefix.
    /// </summary>
    public string ResumenDescuento => (DescuentoCarro > 0 ? "-$" : "$") + DescuentoCarro.ToString("N0", Cl);

    public string ResumenIvaEtiqueta => "IVA (" + (_ivaRate * 100).ToString("0.##", Cl) + "%)";

    private void AvisarResumen()
    {
        foreach (var p in new[] { nameof(ResumenNeto), nameof(ResumenIva), nameof(ResumenDescuento), nameof(ResumenIvaEtiqueta) })
            OnPropertyChanged(p);
    }

    // ---- Cliente ----
    public string ClienteNombreTexto => RazonSocial.Trim();

    public string ClienteRutTexto => Rut.Trim().Length > 0 ? "RUT: " + Rut.Trim() : "";

    public string BotonClienteTexto =>
        IdCliente <= 0 && RazonSocial.Trim().Length <= 0 ? "Busca cliente" : "Cambiar cliente";

    private void AvisarCliente()
    {
        foreach (var p in new[] { nameof(ClienteNombreTexto), nameof(ClienteRutTexto), nameof(BotonClienteTexto) })
            OnPropertyChanged(p);
    }

    public string MasDatosTexto => MasDatosVisibles ? "Ocultar datos" : "Datos cliente";

    [RelayCommand]
    private void AlternarMasDatos() => MasDatosVisibles = !MasDatosVisibles;

    // ---- Solicitud de boleta SII ----
    [ObservableProperty] private string _estadoBoletaSii = "";
    [ObservableProperty] private bool _estadoBoletaSiiEsError = false;
    [ObservableProperty] private bool _puedeVerBoletaSii = false;

    // ---- Ventas en cola ----
    [ObservableProperty]
    private bool _borradoresAbierto = false;
    [ObservableProperty]
    private int _borradoresN = 0;
    [ObservableProperty]
    private string _borradoresEstado = "";
    [ObservableProperty]
    private bool _borradoresEstadoEsError = false;

    // ---- Nuevo cliente ----
    [ObservableProperty] private string _ncComuna = "";
    [ObservableProperty] private string _ncEmail = "";
    [ObservableProperty] private string _ncTitulo = "";
    [ObservableProperty] private string _ncBotonGuardar = "";
    [ObservableProperty] private string _ncAviso = "";
    [ObservableProperty] private bool _ncAvisoEsAdvertencia;
    [ObservableProperty] private bool _ncConsultando;
    [ObservableProperty] private SiiBridge.DireccionSii? _ncDireccionSiiSel;
    [ObservableProperty] private string? _ncGiroSiiSel;

    [ObservableProperty] private string _vrDocClienteTexto = "";
    [ObservableProperty] private int _columnasMiniaturas;
    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private ResultadoBusqueda? _resultadoSel;
    [ObservableProperty] private ItemCarro? _carroSel;
    [ObservableProperty] private string _tipoSel = "";

    // ---- Navegación entre grillas (3 estados) ----
    public bool VistaLista => !VistaMiniaturas && !VistaSuper;
    public bool MostrarResultadosLista => MostrarResultados && !VistaSuper;
    public bool MostrarResultadosSuper => MostrarResultados && VistaSuper;

    public string PlaceholderSuper => EdicionSiiBloqueada
        ? PlaceholderBuscador
        : "Escanea o escribe el código o el nombre del producto (F4)";

    public string ArticulosTexto
    {
        get
        {
            int filas = Carro.Count;
            if (filas == 0) return "Sin productos";
            double unidades = Carro.Sum(i => i.Cantidad);
            string u = unidades.ToString("#,##0.###", Cl);
            // The unit count allows fractional quantities; the singular is used only when the
            // total is within 0.0001 of 1.
            return $"{filas} {(filas == 1 ? "producto" : "productos")} · {u} {(Math.Abs(unidades - 1) < 0.0001 ? "unidad" : "unidades")}";
        }
    }

    private void AvisarVista()
    {
        OnPropertyChanged(nameof(VistaLista));
        OnPropertyChanged(nameof(MostrarResultadosLista));
        OnPropertyChanged(nameof(MostrarResultadosSuper));
    }

    [RelayCommand]
    private void VerSuper() { VistaMiniaturas = false; VistaSuper = true; }

    public string VistaClave =>
        VistaSuper ? "super" :
        VistaMiniaturas ? "miniaturas" : "lista";

    public void AbrirEnVista(string clave)
    {
        // Any key other than "super" or "miniaturas" leaves the current view unchanged.
        switch (clave)
        {
            case "super": VerSuper(); break;
            case "miniaturas": VerMiniaturas(); break;
        }
    }
}
