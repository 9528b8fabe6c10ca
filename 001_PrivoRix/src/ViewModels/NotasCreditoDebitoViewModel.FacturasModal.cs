/*
 * Defines the row and filter types for the credit and debit note screen, plus the part of its view
 * model that keeps settings, search filtering and modal state. The constructor stores the service,
 * the bridge and the certificate and user settings, builds the fixed list of note modes, and wires
 * commands to handlers. Typing in Buscar rebuilds DocumentosFiltro from DocumentosDisponibles. The
 * modal flags switch the dialog between creating and linking. ModalVincular also sets the label of
 * the action button.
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
using static PrivoRix.Services.NotasSii;

namespace PrivoRix.ViewModels;

/// <summary>Importancia de una nota de crédito (Baja &lt; Media &lt; Alta). Filtra el listado.</summary>
public sealed record ImportanciaItem(string Nombre, string Valor)
{
    /// <summary>
    /// These comparisons are exact and case-sensitive, so a Valor such as "Baja" sets none of the
    /// flags. EsTodas is true only for the empty value, which is the entry that applies no
    /// importance filter.
    /// </summary>
    public bool EsTodas => Valor=="";
    public bool EsBaja => Valor=="baja";
    public bool EsMedia => Valor=="media";
    public bool EsAlta => Valor=="alta";
}

/// <summary>Factura contra la que se emite una NC/ND (fila de la pestaña Crear NC/ND).</summary>
public sealed class FacturaNotaFila
{
    /// <summary>
    /// Null text arguments are stored as empty strings. The folio is kept as its decimal text, so
    /// 1520 becomes "1520". Folio is the only property here that can be set after construction.
    /// </summary>
    public FacturaNotaFila(int idFactura,int tipo,int folio,DateTime? fecha,string clienteCodigo,string clienteNombre,string rut,decimal neto,decimal iva,decimal total)
    {
        IdFactura=idFactura; Tipo=tipo; Folio=folio.ToString(); Fecha=fecha;
        ClienteCodigo=clienteCodigo??""; ClienteNombre=clienteNombre??""; Rut=rut??"";
        Neto=neto; Iva=iva; Total=total;
    }
    public int IdFactura{get;} public int Tipo{get;} public string Folio{get;set;} public DateTime? Fecha{get;}
    public string ClienteCodigo{get;} public string ClienteNombre{get;} public string Rut{get;}
    public decimal Neto{get;} public decimal Iva{get;} public decimal Total{get;}
    public string FechaTexto=>Fecha?.ToString("yyyy-MM-dd")??"";
    /// <summary>
    /// Only the four known type codes get a label. Any other code, for example 61, is shown as
    /// "Tipo 61".
    /// </summary>
    public string TipoTexto=>Tipo switch{3=>"Factura afecta",33=>"Factura afecta (legacy)",34=>"Factura exenta",46=>"Factura de compra",_=>$"Tipo {Tipo}"};
    public string ClienteTexto=>ClienteNombre;
    public string DetalleTexto{get;private set;}="";
    /// <summary>
    /// True only when DetalleTexto is non-empty. DetalleTexto starts empty and can only be set from
    /// inside this class.
    /// </summary>
    public bool TieneDetalle=>!string.IsNullOrEmpty(DetalleTexto);
    public string RutTexto=>Rut;
    /// <summary>
    /// "N0" rounds to whole units and adds group separators for the current culture, so 1234567.6
    /// shows as 1,234,568 under an English culture.
    /// </summary>
    public string NetoTexto=>Neto.ToString("N0");
    public string IvaTexto=>Iva.ToString("N0");
    public string TotalTexto=>Total.ToString("N0");
    public IReadOnlyList<Nota> Documentos{get;init;}=[];
    /// <summary>
    /// Creating a note is offered only for types 3, 33, 34 and 46, the same codes TipoTexto names.
    /// Any other type leaves this false.
    /// </summary>
    public bool PuedeCrearNota=>Tipo is 3 or 33 or 34 or 46;
}

/// <summary>Entrada del seguimiento de notas que se muestra en la vista.</summary>
public sealed class SeguimientoNota
{
    public SeguimientoNota(string texto)
    {
        // A null text becomes empty, so the view never binds null.
        Texto=texto??"";
    }
    public string Texto{get;}
}

public sealed partial class NotasCreditoDebitoViewModel : ViewModelBase
{
    private readonly ClienteFolioService _folios;
    private readonly VerificacionPuenteSisPh? _puente;
    private readonly string? _rutEmisorSii;
    private readonly string? _rutCertificadoSii;
    /// <summary>
    /// Takes the value given to the constructor, which defaults to "Produccion". A null passed
    /// explicitly is stored unchanged, because only the key, mode and user values are coalesced.
    /// </summary>
    private readonly string _ambienteCertificado;
    private readonly string? _rutCertificadoEmisor;
    private readonly string? _pfxCertificado;
    private readonly string _claveCertificado;
    private readonly bool _esSistemaSiphDoc;
    private readonly bool _guardarPlantillasDoc;
    private readonly string _modoDocumentoDoc;
    private readonly string _nombreUsuario;
    private readonly string _loginUsuario;
    private readonly string _claveUsuario;

    public NotasCreditoDebitoViewModel(ClienteFolioService folios, VerificacionPuenteSisPh? puente, string? rutEmisorSii, string? rutCertificadoSii = null, string ambienteCertificado = "Produccion",
        string? rutCertificadoEmisor = null, string? pfxCertificado = null, string claveCertificado = "", bool esSistemaSii = false, bool guardarPlantillasSii = false, string modoDocumentoSistema = "", string nombreUsuario = "", string loginUsuario = "", string claveUsuario = "")
    {
        _folios = folios; _puente = puente; _rutEmisorSii = rutEmisorSii; _rutCertificadoSii = rutCertificadoSii; _ambienteCertificado = ambienteCertificado;
        _rutCertificadoEmisor = rutCertificadoEmisor; _pfxCertificado = pfxCertificado; _claveCertificado = claveCertificado ?? "";
        _esSistemaSiphDoc = esSistemaSii; _guardarPlantillasDoc = guardarPlantillasSii; _modoDocumentoDoc = modoDocumentoSistema ?? "";
        // The user name and login are trimmed, but the password is only null-coalesced, so any
        // spaces in it are kept.
        _nombreUsuario = (nombreUsuario ?? "").Trim(); _loginUsuario = (loginUsuario ?? "").Trim(); _claveUsuario = claveUsuario ?? "";
// This is false when no bridge is given, and true only when the bridge reports Parametrizado as
// true.
PuenteDisponible=puente?.Parametrizado==true;
        ModosCombo=
        [
            new ModoNotaItem("Anulación total del documento","AnulacionTodoDTE"),
            new ModoNotaItem("Anulación por uno o mas productos","AnulacionProductos"),
            new ModoNotaItem("Descuentos o bonificaciones posteriores","DescuentoPosterior"),
            new ModoNotaItem("Recargos por intereses","RecargoInteres"),
            new ModoNotaItem("Descuento o bonif. posterior total","DescuentoPosterior100Porc"),
            new ModoNotaItem("Aplicación de IVA retenido","AiRetenido"),
            new ModoNotaItem("Referenciar información en DTE","DevolucionProductoReferenciada"),
        ];
        // Index 6 is the last entry, "Referenciar información en DTE". Reordering or shortening
        // the list above changes this default or makes the index invalid.
        ModoSelected=ModosCombo[6];

        LimpiarFiltrosCommand=new RelayCommand(LimpiarFiltros);
        AbrirCrearNotaCommand=new RelayCommand<FacturaNotaFila?>(ApplyAbrirCrearNota);
        AbrirVincularCommand=new RelayCommand<FacturaNotaFila?>(ApplyAbrirVincular);
        CerrarModalCommand=new RelayCommand(() => CerrarModal());
        // The modal's action button runs ConfirmarEmisionAsync as an async command.
        AccionModalCommand=new AsyncRelayCommand(ConfirmarEmisionAsync);
    }

    [ObservableProperty]
    public partial bool PuenteDisponible { get;set; }
    [ObservableProperty]
    public partial bool HayMensaje { get;private set; }
    [ObservableProperty]
    public partial string Mensaje { get;set; }=null!;
    [ObservableProperty]
    public partial bool MensajeEsError { get;set; }

    // ===== Seguimiento de notas =====
    public System.Collections.ObjectModel.ObservableCollection<SeguimientoNota> Seguimientos{get;}=new();
    /// <summary>
    /// Evaluated from the current count each time it is read.
    /// </summary>
    public bool HaySeguimientos=>Seguimientos.Count>0;
    public IAsyncRelayCommand<SeguimientoNota?> CancelarSeguimientoCommand{get;}=null!;

    [ObservableProperty]
    public partial string? Buscar { get;set; }

    /// <summary>
    /// Matching lowercases both sides and checks for a substring, so "fac" matches "Factura 12". A
    /// null or empty search yields an empty list, not every document. Each call assigns a new list,
    /// so the generated property always raises its change notification.
    /// </summary>
    partial void OnBuscarChanged(string? value) {
        var filtro=new List<string>();
        if((value??"").Length==0){DocumentosFiltro=filtro;return;}
        foreach(var item in DocumentosDisponibles.Where(d=>d.ToLower().Contains(value!.ToLower())))filtro.Add(item);
        DocumentosFiltro=filtro;
    }
    [ObservableProperty]
    public partial List<string> DocumentosDisponibles { get;set; }=[];

    [ObservableProperty]
    public partial List<string> DocumentosFiltro { get;private set; }=[];

    [ObservableProperty]
    public partial string? DocumentoFiltro { get;set; }

    [ObservableProperty]
    public partial DateTime? Desde { get;set; }

    [ObservableProperty]
    public partial DateTime? Hasta { get;set; }

    // ===== Pestaña "Crear NC/ND" =====
    public System.Collections.ObjectModel.ObservableCollection<FacturaNotaFila> Facturas{get;}=new();
    /// <summary>
    /// These values are computed from the collection on each read. Three rows give "3 factura(s)".
    /// </summary>
    public bool HayFacturas=>Facturas.Count>0;
    public string CantidadTexto=>$"{Facturas.Count} factura(s)";
    public IRelayCommand LimpiarFiltrosCommand{get;}
    public IRelayCommand<FacturaNotaFila?> AbrirCrearNotaCommand{get;}
    public IRelayCommand<FacturaNotaFila?> AbrirVincularCommand{get;}
    public IAsyncRelayCommand<Nota?> AbrirNotaCommand{get;}
    public IRelayCommand CargarCommand{get;}=null!;

    // ===== Modal (Crear / Vincular) =====
    [ObservableProperty] public partial bool ModalAbierto{get;set;}
    [ObservableProperty] public partial string TituloModal{get;private set;}="";
    [ObservableProperty] public partial string DescripcionModal{get;private set;}="";
    [ObservableProperty] public partial bool MostrarTipoNota{get;private set;}
    /// <summary>
    /// EsCredito and EsDebito are separate flags, so nothing here keeps them mutually exclusive.
    /// </summary>
    [ObservableProperty] public partial bool EsCredito{get;set;}
    [ObservableProperty] public partial bool EsDebito{get;set;}
    [ObservableProperty] public partial bool MostrarRazon{get;private set;}
    [ObservableProperty] public partial string RazonNota{get;set;}="";
    [ObservableProperty] public partial bool ModalVincular{get;set;}
    [ObservableProperty] public partial string FolioVincular{get;set;}="";
    [ObservableProperty] public partial bool MostrarModo{get;private set;}
    /// <summary>
    /// AnulaCompleta and CorrigeParcial are independent booleans, and nothing in these setters
    /// keeps only one of them set.
    /// </summary>
    [ObservableProperty] public partial bool AnulaCompleta{get;set;}
    [ObservableProperty] public partial bool CorrigeParcial{get;set;}
    [ObservableProperty] public partial string ErrorModal{get;set;}="";
    [ObservableProperty] public partial bool Trabajando{get;set;}
    public IAsyncRelayCommand AccionModalCommand{get;}=null!;
    public IRelayCommand CerrarModalCommand{get;}=null!;
    /// <summary>
    /// Shows "Vincular" in link mode and "Continuar" otherwise. It has no backing field, so it only
    /// updates on screen when the handlers below raise its notification.
    /// </summary>
    public string TextoAccionModal=>ModalVincular?"Vincular":"Continuar";
    /// <summary>
    /// A change to Trabajando also re-announces the label, although the getter above reads only
    /// ModalVincular.
    /// </summary>
    partial void OnTrabajandoChanged(bool value)=>OnPropertyChanged(nameof(TextoAccionModal));
    /// <summary>
    /// Switching between creating and linking re-announces the label so the button text follows the
    /// mode.
    /// </summary>
    partial void OnModalVincularChanged(bool value)=>OnPropertyChanged(nameof(TextoAccionModal));
}
