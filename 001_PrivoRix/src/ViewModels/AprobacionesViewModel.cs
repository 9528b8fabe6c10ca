/*
 * Drives an approvals screen with two lists of month closings, pending and history, plus a log of
 * entries filtered by a date range and a search text. Cargar refills both closing lists and then
 * calls CargarBitacora, so every full reload also refreshes the log. Signing runs in order:
 * AbrirFirma stores the chosen row and opens the modal, then Firmar sends the credentials to
 * CierresService.Resolver and, on success, closes the modal and reloads. Verificar shows the log's
 * check result as a message and a colour.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;
using BP = PrivoRix.Services.BitacoraPlanta;

namespace PrivoRix.ViewModels;

/// <summary>
/// Display row over one log entry; Que adds " · " and the reference only when the reference is
/// non-empty, so an action "X" with reference "R" shows "X · R", and with an empty reference just
/// "X".
/// </summary>
public sealed class EntradaBitacoraRow
{
    public BP.Entrada E { get; init; } = null!;
    public string Cuando => E.Ts.ToString("dd-MM-yyyy HH:mm");
    public string Quien => E.Usuario;
    public string Que => E.Accion + (E.Referencia.Length > 0 ? " · " + E.Referencia : "");
    public string Detalle => (E.Entidad.Length > 0 ? E.Entidad + ": " : "") + E.Detalle;
    public string Equipo => $"{E.Equipo} · N° {E.Secuencia}";
}

public partial class AprobacionesViewModel : ViewModelBase
{
    /// <summary>
    /// Stays true while the constructor sets both dates, so the change hooks skip loading and the
    /// log loads once, through Cargar.
    /// </summary>
    private bool _cargando;
    public AprobacionesViewModel()
    {
        _cargando = true;
        Desde = DateTime.Today.AddDays(-30); Hasta = DateTime.Today;
        _cargando = false;
        Cargar();
    }
    public ObservableCollection<CierreMesRow> Pendientes { get; } = new();
    public ObservableCollection<CierreMesRow> Historial { get; } = new();
    public ObservableCollection<EntradaBitacoraRow> Entradas { get; } = new();
    public bool SinPendientes => Pendientes.Count == 0;

    [ObservableProperty] private int _pestania;
    [ObservableProperty] private DateTime? _desde, _hasta;
    partial void OnDesdeChanged(DateTime? value) { if (!_cargando) CargarBitacora(); }
    partial void OnHastaChanged(DateTime? value) { if (!_cargando) CargarBitacora(); }
    [ObservableProperty] private string _buscar = "";
    /// <summary>
    /// Unlike the date hooks, this has no _cargando guard, so each change to the search text
    /// reloads the log at once.
    /// </summary>
    partial void OnBuscarChanged(string value) => CargarBitacora();
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private string _verificacion = "";
    public bool HayVerificacion => Verificacion.Length > 0;
    partial void OnVerificacionChanged(string value) => OnPropertyChanged(nameof(HayVerificacion));
    [ObservableProperty] private IBrush _verificacionColor = Paleta.Verde;

    private void Cargar()
    {
        Pendientes.Clear(); Historial.Clear();
        foreach (var c in CierresService.Lista())
            (c.Estado == "PENDIENTE" ? Pendientes : Historial).Add(new CierreMesRow { C = c });
        // SinPendientes is computed from the collection, so the view is told about it by hand
        // after each refill.
        OnPropertyChanged(nameof(SinPendientes));
        CargarBitacora();
    }

    private void CargarBitacora()
    {
        // If either date is null it returns before clearing, so the entries already shown stay on
        // screen.
        if (Desde is not { } desde || Hasta is not { } hasta) return;
        Entradas.Clear();
        foreach (var e in BP.Lista(desde.Date, hasta.Date, Buscar, 2000))
            Entradas.Add(new EntradaBitacoraRow { E = e });
    }

    [RelayCommand] private void Verificar()
    {
        var v = BP.Verificar();
        Verificacion = v.Intacta
            ? $"Intacta: {v.Filas} anotación(es) de {v.Equipos} equipo(s), todas con su sello correcto y sin faltantes."
            : $"¡Alterada! {v.Problemas.Count} problema(s): " + string.Join(" · ", v.Problemas.Take(3));
        VerificacionColor = v.Intacta ? Paleta.Verde : Paleta.Rojo;
    }

    // ── Firma ──
    [ObservableProperty] private bool _modalFirma;
    [ObservableProperty] private string _tituloFirma = "";
    [ObservableProperty] private string _usuarioFirma = "";
    [ObservableProperty] private string _claveFirma = "";
    [ObservableProperty] private string _comentarioFirma = "";
    [ObservableProperty] private string _errorFirma = "";
    [ObservableProperty] private bool _aprobando;
    private CierreMesRow? _cierre;

    /// <summary>
    /// Pre-fills the user from Session.Usuario and clears password, comment and error, so nothing
    /// from an earlier signing carries over.
    /// </summary>
    public void AbrirFirma(CierreMesRow c, bool aprobar)
    {
        _cierre = c; Aprobando = aprobar;
        TituloFirma = (aprobar ? "Aprobar: " : "Rechazar: ") + c.Titulo;
        UsuarioFirma = Session.Usuario; ClaveFirma = ""; ComentarioFirma = ""; ErrorFirma = "";
        ModalFirma = true;
    }

    [RelayCommand] private void CerrarFirma() { ModalFirma = false; ClaveFirma = ""; }

    [RelayCommand] private void Firmar()
    {
        if (_cierre == null) return;
        var err = CierresService.Resolver(_cierre.C.Id, Aprobando, UsuarioFirma, ClaveFirma, ComentarioFirma);
        // Cleared after every attempt, successful or not, so a retry needs the password typed
        // again.
        ClaveFirma = "";
        // On failure the modal stays open and shows the returned message.
        if (err != null) { ErrorFirma = err; return; }
        ModalFirma = false;
        Estado = Aprobando
            ? $"Cierre aprobado: {_cierre.Titulo}. Quedó guardado tal cual."
            : $"Cierre rechazado: {_cierre.Titulo}.";
        EstadoEsError = false;
        // Reloads so the lists reflect the closing's state after it was resolved.
        Cargar();
    }
}
