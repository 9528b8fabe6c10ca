/*
 * Lets the user pick purchases or sales and a yyyy-MM month, query the SII purchase/sales register
 * through SiiPuente, and show per-type totals and a sorted document list. ConsultarAsync checks
 * the period and company RUT first. In remote mode it reuses a saved result unless forced, or runs
 * a cancellable query. In local mode it checks the bridge and the session first. Cargar fills
 * Resumen and Documentos with credit notes negated, and LimpiarResultado empties them when the
 * month or side changes or a query fails or is cancelled. The Consultando flag blocks month moves
 * and overlapping queries.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Registro de Compras/Ventas del SII.
/// </summary>
public partial class RegistroCompraVentaSiiViewModel : ViewModelBase, IRefrescable
{
    /// <summary>
    /// Chilean culture, used for the long month name in PeriodoTexto and for parsing folios in
    /// FolioNumero.
    /// </summary>
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    public bool ADistancia => SiiPuente.EsADistancia;
    public bool HayOrigen => OrigenTexto.Length > 0;

    [ObservableProperty] private LadoRcv _ladoSeleccionado = null!;
    /// <summary>
    /// Starts at the current month written with invariant digits, the same shape the regex in
    /// ConsultarAsync demands.
    /// </summary>
    [ObservableProperty] private string _periodo = DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    [ObservableProperty] private bool _consultando;
    [ObservableProperty] private string _estado = "Elige período y consulta el RCV del SII.";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _resultadoParcial;
    [ObservableProperty] private string _detalleParcial = "";
    [ObservableProperty] private string _rutEmpresa = "";
    [ObservableProperty] private bool _puedeCancelar;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HayOrigen))]
    private string _origenTexto = "";
    /// <summary>
    /// Exists only while a remote query with no saved result is awaited; Cancelar signals it and
    /// the finally block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _espera;

    public string PeriodoTexto
    {
        get
        {
            // Appending "-01" lets a month string parse as its first day; if parsing fails the raw
            // period text is shown as is.
            return DateTime.TryParseExact((Periodo ?? "").Trim() + "-01", "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)
                ? fecha.ToString("MMMM 'de' yyyy", Cl)
                : Periodo ?? "";
        }
    }

    public bool TieneResultados => Resumen.Count > 0 || Documentos.Count > 0;

    public string TituloContraparte => LadoSeleccionado?.EsVenta == true
        ? "Cliente / receptor"
        : "Proveedor";

    public string CantidadTexto
    {
        get
        {
            // Exactly one gives the singular; any other count, zero included, uses the plural with
            // N0 grouping.
            return Documentos.Count == 1 ? "1 documento" : $"{Documentos.Count:N0} documentos";
        }
    }

    public ObservableCollection<LadoRcv> Lados { get; } =
    [
        new("Compras", false),
        new("Ventas", true)
    ];

    public ObservableCollection<ResumenRcvFila> Resumen { get; } = [];
    public ObservableCollection<DocumentoRcvFila> Documentos { get; } = [];

    public RegistroCompraVentaSiiViewModel()
    {
        // Setting the side here also runs OnLadoSeleccionadoChanged, which clears the still-empty
        // results.
        LadoSeleccionado = Lados[0];
        using var cn = Db.Open();
        // A missing company row or rut becomes an empty string, which later makes ConsultarAsync
        // refuse to query.
        RutEmpresa = (Db.Scalar<string>(cn, "SELECT rut FROM config_empresa WHERE id = 1") ?? "").Trim();
    }

    [RelayCommand]
    private void MesAnterior() => MoverMes(-1);

    [RelayCommand]
    private void MesSiguiente() => MoverMes(1);

    private void MoverMes(int meses)
    {
        // Moving the month during a query is ignored, so the displayed period keeps matching the
        // one being fetched.
        if (Consultando) return;
        // An unreadable period falls back to the current month before shifting; December plus one
        // rolls over to January of the next year.
        var actual = DateTime.TryParseExact((Periodo ?? "").Trim() + "-01", "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)
            ? fecha
            : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Periodo = actual.AddMonths(meses).ToString("yyyy-MM", CultureInfo.InvariantCulture);
        LimpiarResultado();
    }

    /// <summary>
    /// Forced refresh: bypasses the saved remote result, while Consultar may reuse it.
    /// </summary>
    [RelayCommand]
    private Task Actualizar() => ConsultarAsync(true);

    /// <summary>
    /// Does nothing unless a remote uncached query is running, since _espera is null otherwise.
    /// </summary>
    [RelayCommand]
    private void Cancelar() => _espera?.Cancel();

    [RelayCommand]
    private Task Consultar() => ConsultarAsync(false);

    private async Task ConsultarAsync(bool forzar)
    {
        if (Consultando) return;
        var lado = LadoSeleccionado;
        if (lado is null) return;

        // Only four digits, a dash and a month 01 to 12 pass; a single-digit month or month 13 is
        // rejected.
        if (!Regex.IsMatch(Periodo?.Trim() ?? "", @"^\d{4}-(0[1-9]|1[0-2])$"))
        {
            EstadoEsError = true;
            Estado = "El período debe tener formato AAAA-MM.";
            return;
        }
        if (string.IsNullOrWhiteSpace(RutEmpresa))
        {
            EstadoEsError = true;
            Estado = "Falta el RUT de empresa en Parámetros → Empresa.";
            return;
        }

        Consultando = true;
        EstadoEsError = false;
        ResultadoParcial = false;
        DetalleParcial = "";
        Estado = "Consultando el Registro de " + (lado.EsVenta ? "Ventas" : "Compras") + " en el SII…";
        try
        {
            var puente = SiiPuente.Actual;
            var periodo = (Periodo ?? "").Trim();
            var origen = "";

            SiiBridge.RegistroRcv registro;
            if (puente.ADistancia)
            {
                // When forced, the lookup is skipped so the remote query always runs.
                var cache = forzar ? null : SiiRemoto.RcvGuardado(periodo, lado.EsVenta);
                if (cache is not null)
                {
                    registro = cache.Valor;
                }
                else
                {
                    // The token and PuedeCancelar exist only for this path; the local path below
                    // cannot be cancelled.
                    _espera = new CancellationTokenSource();
                    PuedeCancelar = true;
                    registro = await puente.ConsultarRegistroAsync(
                        periodo, lado.EsVenta, RutEmpresa ?? "", _espera.Token,
                        new AvanceDirecto(t => Estado = t));
                    // The saved entry is read again after the query so its Texto can fill
                    // OrigenTexto; if none is found the origin stays empty.
                    cache = SiiRemoto.RcvGuardado(periodo, lado.EsVenta);
                }
                origen = cache?.Texto ?? "";
            }
            else
            {
                // Both the start and the session check must report Disponible, and the session
                // must be active; each failure throws and the general catch turns it into an error
                // status.
                var inicio = await puente.AsegurarInicioAsync();
                var estado = await puente.ComprobarSesionRealAsync();
                if (!inicio.Disponible || !estado.Disponible)
                    throw new InvalidOperationException(
                        "El puente SII no está disponible. Ábrelo desde Impuestos → Configuración SII.");
                if (!estado.SesionActiva)
                    throw new InvalidOperationException(
                        "No hay una sesión SII activa. Iníciala desde Impuestos → Configuración SII.");
                registro = await puente.ConsultarRegistroAsync(
                    periodo, lado.EsVenta, RutEmpresa ?? "");
            }
            Cargar(registro);
            // Empty in local mode, which hides the origin label through HayOrigen.
            OrigenTexto = origen;
            EstadoEsError = false;
            Estado = $"RCV de {(lado.EsVenta ? "ventas" : "compras")} consultado para {registro.Periodo} · {CantidadTexto}.";
            ResultadoParcial = registro.Incompleto;
            // Lists the rejected document types so the user knows the register shown is partial.
            DetalleParcial = registro.Incompleto
                ? "El SII no entregó el detalle de los tipos: " + string.Join(", ", registro.TiposRechazados)
                  + ". Los demás documentos sí se muestran."
                : "";
        }
        catch (OperationCanceledException)
        {
            // Cancellation clears results but is reported as a normal status, not an error.
            LimpiarResultado();
            EstadoEsError = false;
            Estado = "Consulta cancelada.";
        }
        catch (Exception ex)
        {
            LimpiarResultado();
            EstadoEsError = true;
            Estado = "No se pudo consultar el RCV: " + ex.Message;
        }
        finally
        {
            // Runs on success, cancellation and error alike; Consultando is cleared last so
            // commands reopen only after cleanup.
            PuedeCancelar = false;
            _espera?.Dispose();
            _espera = null;
            Consultando = false;
        }
    }

    private void Cargar(SiiBridge.RegistroRcv registro)
    {
        Resumen.Clear();
        Documentos.Clear();

        // RCV sigue el signo habitual: la nota de crédito reduce neto, IVA y total.
        foreach (var grupo in registro.Documentos.GroupBy(d => d.TipoDte).OrderBy(g => TipoOrden(g.Key)))
        {
            // Type 61 is a credit note, so a group totalling 1000 shows as -1000 in the summary.
            var signo = grupo.Key == "61" ? -1d : 1d;
            Resumen.Add(new ResumenRcvFila(TipoNombre(grupo.Key), grupo.Count(),
                grupo.Sum(d => d.Neto) * signo,
                grupo.Sum(d => d.Iva) * signo,
                grupo.Sum(d => d.Total) * signo));
        }

        // Newest date first, then type code as text, then folio number descending; folios that do
        // not parse count as 0 and sort last within their group.
        foreach (var d in registro.Documentos
                     .OrderByDescending(d => d.FechaEmision)
                     .ThenBy(d => d.TipoDte)
                     .ThenByDescending(d => FolioNumero(d.Folio)))
        {
            var signo = d.TipoDte == "61" ? -1d : 1d;
            // The reference label is built only when a reference folio exists.
            var referencia = string.IsNullOrWhiteSpace(d.FolioReferencia)
                ? ""
                : "Ref. " + TipoNombre(d.TipoReferencia) + " N° " + d.FolioReferencia;
            Documentos.Add(new DocumentoRcvFila(TipoNombre(d.TipoDte), d.Folio,
                d.RutContraparte, d.RazonSocial, d.FechaEmision,
                d.Neto * signo, d.Iva * signo, d.Total * signo, referencia));
        }

        // These properties derive from the collections, so they must be raised by hand after the
        // collections change.
        OnPropertyChanged(nameof(TieneResultados));
        OnPropertyChanged(nameof(CantidadTexto));
    }

    private void LimpiarResultado()
    {
        Resumen.Clear();
        Documentos.Clear();
        OrigenTexto = "";
        ResultadoParcial = false;
        DetalleParcial = "";
        OnPropertyChanged(nameof(TieneResultados));
        OnPropertyChanged(nameof(CantidadTexto));
    }

    partial void OnLadoSeleccionadoChanged(LadoRcv value)
    {
        // The counterpart column title depends on the side, and results from the other side are
        // cleared.
        OnPropertyChanged(nameof(TituloContraparte));
        LimpiarResultado();
    }

    partial void OnPeriodoChanged(string value)
    {
        OnPropertyChanged(nameof(PeriodoTexto));
    }

    /// <summary>
    /// Rereads the company RUT the same way the constructor does, so a changed setting is picked up
    /// without recreating the view model.
    /// </summary>
    public void Refrescar()
    {
        using var cn = Db.Open();
        RutEmpresa = (Db.Scalar<string>(cn, "SELECT rut FROM config_empresa WHERE id = 1") ?? "").Trim();
    }

    private static int FolioNumero(string folio)
        => int.TryParse(folio, NumberStyles.Integer, Cl, out var n) ? n : 0;

    /// <summary>
    /// Groups are ordered numerically by type code; a code that does not parse goes last.
    /// </summary>
    private static int TipoOrden(string tipo)
        => int.TryParse(tipo, out var n) ? n : int.MaxValue;

    /// <summary>
    /// Unknown codes show as "DTE" plus the code; a blank code shows a generic label.
    /// </summary>
    private static string TipoNombre(string? tipo) => tipo switch
    {
        "33" => "Factura electrónica",
        "34" => "Factura exenta",
        "39" => "Boleta electrónica",
        "41" => "Boleta exenta",
        "46" => "Factura de compra",
        "56" => "Nota de débito",
        "61" => "Nota de crédito",
        _ => string.IsNullOrWhiteSpace(tipo) ? "Documento SII" : "DTE " + tipo,
    };
}
