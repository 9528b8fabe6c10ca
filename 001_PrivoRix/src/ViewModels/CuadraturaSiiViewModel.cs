/*
 * Reconciles one month of sales and purchase documents stored in the local SQLite database against
 * the SII sales and purchase registries obtained through the bridge, and builds summary rows,
 * exception tables, IVA totals and a PPM/F29 estimate. CompararAsync validates the period and the
 * company RUT, reads the local documents first, then takes each registry from a saved copy or
 * queries the bridge, and hands everything to Pintar. Pintar keeps its three inputs in _local,
 * _siiVentas and _siiCompras so that Repintar can recompute without network when tolerance, the
 * credit-note switch, regime or rate change. Matching runs on the key from Llave, after
 * AnuladasTotalmente has removed invoices fully cancelled by credit notes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using static PrivoRix.Services.SiiBridge;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Compara un período del Registro de Ventas y del Registro de Compras (via puente) con lo
/// registrado en PrivoRix por rango de fecha. Solo lee los documentos fiscales; no cambia ni
/// guarda datos, y deja explícito que las notas de crédito rebajan IVA y las de débito lo suman.
/// </summary>
public partial class CuadraturaSiiViewModel : ViewModelBase, IRefrescable
{
    /// <summary>
    /// Ventas and Compras hold documents dated inside the month; the Historicas lists hold
    /// everything dated outside it, so Cuadrar can tell "registered in another period" apart from
    /// "only in SII".
    /// </summary>
    public sealed record DatosLocales(string Periodo, List<DocCuadratura> Ventas, List<DocCuadratura> Compras,
                                      List<DocCuadratura> VentasHistoricas, List<DocCuadratura> ComprasHistoricas);

    /// <summary>
    /// Used for month names, currency text and the displayed PPM rate, so these show with Chilean
    /// formatting such as a decimal comma.
    /// </summary>
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// Kept as yyyy-MM in invariant culture; changing it only refreshes PeriodoTexto and does not
    /// start a new comparison.
    /// </summary>
    [ObservableProperty] private string _periodo = DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    partial void OnPeriodoChanged(string value) => OnPropertyChanged(nameof(PeriodoTexto));
    [ObservableProperty] private string _rutEmpresa = "";
    /// <summary>
    /// Amount in pesos per document; Limite turns it into a whole number between 0 and 100 before
    /// any comparison uses it.
    /// </summary>
    [ObservableProperty] private double _tolerancia = 1;
    partial void OnToleranciaChanged(double value) => Repintar();
    /// <summary>
    /// When true, Pintar hides invoices fully cancelled by credit notes together with those notes.
    /// </summary>
    [ObservableProperty] private bool _ocultarAnuladasPorNc = true;
    partial void OnOcultarAnuladasPorNcChanged(bool value) => Repintar();
    [ObservableProperty] private bool _consultando;
    [ObservableProperty] private string _estado = "Elige el período y cuadra PrivoRix con el Registro de Compras y Ventas del SII.";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _resultadoParcial;
    [ObservableProperty] private string _detalleParcial = "";
    [ObservableProperty] private bool _tieneResultados;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayOrigen))]
    private string _origenTexto = "";
    [ObservableProperty] private bool _puedeCancelar;

    /// <summary>
    /// Exists only while a remote query is running; Cancelar signals it and the finally block of
    /// CompararAsync disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _espera;

    // Datos de la última comparación, para recalcular al cambiar la tolerancia sin volver al SII.
    private DatosLocales? _local;
    /// <summary>
    /// Raw registries from the last successful comparison, reused by Repintar.
    /// </summary>
    private RegistroRcv? _siiVentas, _siiCompras;

    /// <summary>
    /// Al elegir un régimen se copia su tasa al campo editable. El usuario puede corregir la
    /// tasa manualmente.
    /// </summary>
    [ObservableProperty] private RegimenPpm? _regimenSeleccionado;
    /// <summary>
    /// The flag lets the constructor set the initial regime without overwriting TasaPpm; any later
    /// selection copies the regime rate and repaints.
    /// </summary>
    partial void OnRegimenSeleccionadoChanged(RegimenPpm? value)
    {
        OnPropertyChanged(nameof(TasaPpmHabilitada));
        if (_cargandoRegimen) return;
        // A regime without a rate clears the field; a rate of 0.125 becomes "0,125" because Cl
        // uses a decimal comma, which TasaPpmAplicada turns back into a dot.
        TasaPpm = value?.Tasa is { } v ? v.ToString("0.###", Cl) : "";
        Repintar();
    }
    [ObservableProperty] private string _tasaPpm = "";
    partial void OnTasaPpmChanged(string value) => Repintar();
    private bool _cargandoRegimen;

    public bool ADistancia => SiiPuente.EsADistancia;
    public bool HayOrigen => OrigenTexto.Length > 0;

    /// <summary>
    /// Appends "-01" so a yyyy-MM period parses as the first day of that month and shows as the
    /// Spanish month name plus year; an unparsable period is shown as typed.
    /// </summary>
    public string PeriodoTexto
    {
        get => DateTime.TryParseExact((Periodo ?? "").Trim() + "-01", "yyyy-MM-dd",
                                      CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("MMMM 'de' yyyy", Cl) : Periodo ?? "";
    }

    /// <summary>Habilitada solo cuando el régimen elegido incorpora PPM.</summary>
    public bool TasaPpmHabilitada => !string.IsNullOrEmpty(RegimenSeleccionado?.Clave);

    /// <summary>
    /// Both "no exceptions" flags also need TieneResultados, so empty tables before a first
    /// comparison or after a failure do not read as a clean result.
    /// </summary>
    public bool SinExcepcionesVentas => TieneResultados && ExcepcionesVentas.Count == 0;
    public bool SinExcepcionesCompras => TieneResultados && ExcepcionesCompras.Count == 0;
    public bool HayExcepcionesVentas => ExcepcionesVentas.Count > 0;
    public bool HayExcepcionesCompras => ExcepcionesCompras.Count > 0;

    /// <summary>
    /// The first entry, with an empty key and no rate, means no PPM; the last has a key but no
    /// rate, so the user must type one.
    /// </summary>
    public ObservableCollection<RegimenPpm> Regimenes { get; } = new()
    {
        new RegimenPpm("", "No incorporar PPM todavía"),
        new RegimenPpm("propyme-general-hasta", "Pro Pyme General · hasta 50.000 UF (0,125%)", 0.125),
        new RegimenPpm("propyme-general-sobre", "Pro Pyme General · sobre 50.000 UF (0,25%)", 0.25),
        new RegimenPpm("propyme-transparente-hasta", "Pro Pyme Transparente · hasta 50.000 UF (0,2%)", 0.2),
        new RegimenPpm("propyme-transparente-sobre", "Pro Pyme Transparente · sobre 50.000 UF (0,5%)", 0.5),
        new RegimenPpm("general", "Régimen General art. 14 A · tasa variable")
    };

    public ObservableCollection<ResumenCuadraturaFila> Resumen { get; } = [];
    public ObservableCollection<ExcepcionCuadraturaFila> ExcepcionesVentas { get; } = [];
    public ObservableCollection<ExcepcionCuadraturaFila> ExcepcionesCompras { get; } = [];

    [ObservableProperty] private string _debitoTexto = "—";
    [ObservableProperty] private string _debitoDocs = "";
    [ObservableProperty] private string _creditoTexto = "—";
    [ObservableProperty] private string _creditoDocs = "";
    [ObservableProperty] private string _saldoEtiqueta = "IVA estimado";
    [ObservableProperty] private string _saldoTexto = "—";

    [ObservableProperty] private string _ppmTexto = "—";
    [ObservableProperty] private string _ppmInfo = "";
    [ObservableProperty] private string _f29Texto = "—";
    [ObservableProperty] private string _f29Info = "";
    /// <summary>
    /// Numeric results written by Pintar; Ppm and TotalF29 stay null whenever no valid PPM rate
    /// applies.
    /// </summary>
    public double IvaDebito { get; private set; }
    public double IvaCredito { get; private set; }
    public double IvaSaldo { get; private set; }
    public double CreditoPendiente { get; private set; }
    public double BasePpm { get; private set; }
    public double? Ppm { get; private set; }
    public double? TotalF29 { get; private set; }

    /// <summary>Tasa PPM ingresada, acotada entre 0 y 27; null si no hay régimen o la tasa no es válida.</summary>
    public double? TasaPpmAplicada
    {
        get
        {
            // No regime key means no PPM at all, whatever text is in TasaPpm.
            if (string.IsNullOrEmpty(RegimenSeleccionado?.Clave)) return null;
            // Accepts either decimal separator by turning commas into dots before an invariant
            // parse, so "0,25" and "0.25" both give 0.25.
            var raw = (TasaPpm ?? "").Trim().Replace(',', '.');
            // Empty, unparsable, NaN or infinite input gives null; any other value is clamped, so
            // "30" becomes 27 and "-1" becomes 0.
            return raw.Length > 0 && double.TryParse(raw, NumberStyles.Number,
                                                      CultureInfo.InvariantCulture, out var tasa) && double.IsFinite(tasa)
                ? Math.Max(0, Math.Min(27, tasa))
                : null;
        }
    }

    [ObservableProperty] private string _creditoPendienteTexto = "—";
    [ObservableProperty] private string _creditoPendienteInfo = "";
    [ObservableProperty] private string _toleranciaInfo = "Las notas de crédito rebajan el IVA; las notas de débito lo aumentan.";

    [ObservableProperty] private string _periodoTitulo = "";

    /// <summary>
    /// The flag is raised only around the first selection; afterwards the RUT is loaded from the
    /// database.
    /// </summary>
    public CuadraturaSiiViewModel()
    {
        _cargandoRegimen = true;
        RegimenSeleccionado = Regimenes[0];
        _cargandoRegimen = false;
        CargarRutEmpresa();
    }

    /// <summary>
    /// Rounds half away from zero, treats NaN as zero and clamps to 0..100: 2.5 gives 3, -4 gives 0
    /// and 250 gives 100.
    /// </summary>
    private int Limite => (int)Math.Max(0, Math.Min(100,
        Math.Round(double.IsNaN(Tolerancia) ? 0 : Tolerancia, MidpointRounding.AwayFromZero)));

    // ── Navegación ────────────────────────────────────────────────────────────

    [RelayCommand] private void MesAnterior() => MoverMes(-1);
    [RelayCommand] private void MesSiguiente() => MoverMes(1);

    /// <summary>
    /// Ignored while a query is running; an unparsable period starts from the first day of the
    /// current month, and AddMonths carries across year ends, so December plus one becomes January
    /// of the next year.
    /// </summary>
    private void MoverMes(int meses)
    {
        if (Consultando) return;
        var actual = DateTime.TryParseExact((Periodo ?? "").Trim() + "-01", "yyyy-MM-dd",
                                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Periodo = actual.AddMonths(meses).ToString("yyyy-MM", CultureInfo.InvariantCulture);
    }

    // ── Consulta ──────────────────────────────────────────────────────────────

    [RelayCommand] private Task Actualizar() => CompararAsync(forzar: true);

    /// <summary>
    /// Only the remote path passes this token to the bridge, so cancelling has no effect on a query
    /// through the local bridge.
    /// </summary>
    [RelayCommand] private void Cancelar() => _espera?.Cancel();

    /// <summary>Compara; si el período pedido ya fue bajado, lo usa sin volver al SII.</summary>
    [RelayCommand]
    private Task Comparar() => CompararAsync(forzar: false);

    private async Task CompararAsync(bool forzar)
    {
        // Stops a second comparison from starting while one is still running.
        if (Consultando) return;
        var periodo = (Periodo ?? "").Trim();
        // Requires four digits, a dash and a month from 01 to 12; a single-digit month is
        // rejected.
        if (!Regex.IsMatch(periodo, @"^\d{4}-(0[1-9]|1[0-2])$"))
        {
            EstadoEsError = true;
            Estado = "El período debe tener formato AAAA-MM.";
            return;
        }
        // The RUT is read again on every comparison so a change made in the parameters screen is
        // picked up.
        CargarRutEmpresa();
        if (string.IsNullOrWhiteSpace(RutEmpresa))
        {
            EstadoEsError = true;
            Estado = "Falta configurar el RUT de la empresa en Parámetros → Empresa.";
            return;
        }

        // Set before the try so the finally block always clears it, whether the comparison ends,
        // fails or is cancelled.
        Consultando = true;
        EstadoEsError = false;
        Estado = "Consultando el RCV y cuadrando documentos…";
        try
        {
            // Lo de PrivoRix se lee antes de consultar: no depende del puente/SII ni de red.
            var local = LeerLocales(periodo);

            // The bridge reports whether it is remote; that decides between saved copies with
            // cancellation and a direct session query.
            var puente = SiiPuente.Actual;
            RegistroRcv ventas;
            RegistroRcv compras;
            string origen = "";
            if (puente.ADistancia)
            {
                // Se leen por separado: puede existir un período con el RCV de compras recién
                // bajado pero el de ventas todavía ausente (o al revés). Lo que falta se consulta.
                var guardadoV = forzar ? null : SiiRemoto.RcvGuardado(periodo, true);
                // With forzar true both saved copies are ignored, so both registries are queried
                // again.
                var guardadoC = forzar ? null : SiiRemoto.RcvGuardado(periodo, false);

                if (guardadoV is null || guardadoC is null)
                {
                    // A fresh token source per query; PuedeCancelar exposes the cancel command
                    // while it is alive.
                    _espera = new CancellationTokenSource();
                    PuedeCancelar = true;
                    // Progress text from the bridge is written straight into Estado.
                    var avance = new AvanceDirecto(t => Estado = t);
              // A saved side is wrapped in a completed task so both sides can be awaited the same
              // way and only the missing one hits the network.
              var taskV = guardadoV is not null ? Task.FromResult(guardadoV.Valor)
                   : puente.ConsultarRegistroAsync(periodo, true, RutEmpresa, _espera.Token, avance);
              var taskC = guardadoC is not null ? Task.FromResult(guardadoC.Valor)
                   : puente.ConsultarRegistroAsync(periodo, false, RutEmpresa, _espera.Token, avance);
              // If either task fails, the other is cancelled before the exception goes on to the
              // catch blocks below.
              try { await Task.WhenAll(taskV, taskC); }
                   catch { _espera.Cancel(); throw; }
              // Both tasks have already finished here, so these awaits only take their results.
              ventas = await taskV;
              compras = await taskC;
                    // Saved entries are read again after the query so the origin text can come
                    // from what is now stored.
                    guardadoV = SiiRemoto.RcvGuardado(periodo, true);
                    guardadoC = SiiRemoto.RcvGuardado(periodo, false);
                }
                else
                {
                    ventas = guardadoV.Valor;
                    compras = guardadoC.Valor;
                }

                // With both entries present, the older timestamp wins so the origin text describes
                // the oldest data; with one missing, the other is used; with none, origen ends up
                // empty.
                var guardado = guardadoV is null || guardadoC is null ? guardadoV ?? guardadoC
                    : (guardadoV.CuandoUtc <= guardadoC.CuandoUtc ? guardadoV : guardadoC);
                origen = guardado?.Texto ?? "";
            }
            else
            {
                // Local path: the bridge must start and hold an SII session before the two
                // registries are queried one after the other, without a cancellation token.
                var conexion = await puente.AsegurarInicioAsync();
                if (!conexion.Disponible)
                    throw new InvalidOperationException(
                        "No se pudo conectar con el puente SII local. Esta cuadratura funciona en el equipo donde está iniciada la sesión del SII.");

                await puente.AsegurarSesionAsync();

                ventas = await puente.ConsultarRegistroAsync(periodo, true, RutEmpresa);
                compras = await puente.ConsultarRegistroAsync(periodo, false, RutEmpresa);
            }

            // Pintar runs before OrigenTexto and the success message, so a failure inside it is
            // reported as an error with no origin shown.
            Pintar(local, ventas, compras);
            OrigenTexto = origen;
            EstadoEsError = false;
            Estado = "Cuadratura terminada para " + periodo + ".";
        }
        catch (OperationCanceledException)
        {
            // Clearing the cached inputs turns Repintar into a no-op until a new comparison
            // succeeds.
            _local = null; _siiVentas = null; _siiCompras = null;
            TieneResultados = false;
            OrigenTexto = "";
            AvisarColecciones();
            EstadoEsError = false;
            Estado = "Cuadratura cancelada.";
        }
        catch (Exception ex)
        {
            // Same reset as on cancel, but the exception message is shown as an error.
            _local = null; _siiVentas = null; _siiCompras = null;
            TieneResultados = false;
            OrigenTexto = "";
            AvisarColecciones();
            EstadoEsError = true;
            Estado = "No se pudo completar la cuadratura: " + ex.Message;
        }
        finally
        {
            // Runs on every exit path; the null check covers the local path, which never creates a
            // token source.
            PuedeCancelar = false;
            _espera?.Dispose();
            _espera = null;
            Consultando = false;
        }
    }

    /// <summary>Vuelve a cuadrar con los datos ya bajados y la tolerancia actual (sin red).</summary>
    private void Repintar()
    {
        // Does nothing until a comparison has stored all three inputs, so edits to tolerance or
        // regime before then are only kept.
        if (_local is null || _siiVentas is null || _siiCompras is null) return;
        Pintar(_local, _siiVentas, _siiCompras);
    }

    /// <summary>Separado del SII/red para poder validar la lógica con datos de prueba.</summary>
    public void Pintar(DatosLocales local, RegistroRcv siiVentasData, RegistroRcv siiComprasData)
    {
        // Inputs are stored first so later calls to Repintar recompute from the same data.
        _local = local;
        _siiVentas = siiVentasData;
        _siiCompras = siiComprasData;
        var siiVentas = siiVentasData.Documentos.Select(DeRcv).ToList();
        var siiCompras = siiComprasData.Documentos.Select(DeRcv).ToList();

        // Read once so the annulment check, matching, summary and message all use the same limit.
        var limite = Limite;

        // Una factura anulada por una NC no es "solo PrivoRix": la nota de crédito sí
        // existe en el SII, y la factura ya no forma parte del IVA del mes. Se quita de la
        // cuadratura (junto con las propias NC) para que no aparezca en el informe.
        var anuladasVentas = OcultarAnuladasPorNc ? AnuladasTotalmente(siiVentas, false, limite)
                                                  : new HashSet<string>();
        // An empty set when the switch is off, so every filter below keeps every document.
        var anuladasCompras = OcultarAnuladasPorNc ? AnuladasTotalmente(siiCompras, true, limite)
                                                   : new HashSet<string>();

        // One key set filters local and SII lists alike; local documents carry no reference
        // fields, so only SII credit notes can create these keys.
        var ventas = local.Ventas.Where(d => !anuladasVentas.Contains(Llave(d, false))).ToList();
        var compras = local.Compras.Where(d => !anuladasCompras.Contains(Llave(d, true))).ToList();
        var sv = siiVentas.Where(d => !anuladasVentas.Contains(Llave(d, false))).ToList();
        var sc = siiCompras.Where(d => !anuladasCompras.Contains(Llave(d, true))).ToList();

        // Each side is matched against its own historical list to find documents dated in another
        // month.
        var rv = Cuadrar(ventas, sv, false, limite, local.VentasHistoricas);
        var rc = Cuadrar(compras, sc, true, limite, local.ComprasHistoricas);

        // El documento que respalda el crédito fiscal en la declaración es el Registro de
        // Compras del SII: queda afuera solo lo que PrivoRix registró y el SII no confirma.
        IvaDebito = TotalIva(siiVentas);
        // Debit and credit come from the unfiltered SII lists; an invoice and a credit note of
        // equal IVA cancel out through Signo anyway.
        IvaCredito = TotalIva(siiCompras);
        IvaSaldo = IvaDebito - IvaCredito;
        // Uses only purchases found in SII but not locally; it turns negative when those are
        // mostly credit notes, which the text below reports as a downward adjustment.
        CreditoPendiente = TotalIva(rc.SoloSii);
        var tasa = TasaPpmAplicada;
        // Net plus exempt amount of every sales document, with credit notes subtracting and the
        // sum floored at zero; net 1,000,000 plus exempt 200,000 less a credit note of net 100,000
        // gives 1,100,000.
        BasePpm = Math.Max(0, siiVentas.Sum(d => Signo(d.Tipo) * (d.Neto + d.Exento)));
        // With a 0.25 rate that base gives 1,100,000 × 0.25 / 100 = 2,750, rounded half away from
        // zero.
        Ppm = tasa is null ? null : Math.Round(BasePpm * tasa.Value / 100, MidpointRounding.AwayFromZero);
        // A credit remainder adds nothing to F29: with a balance of -50,000 and PPM 2,750 the
        // total is 2,750.
        var pagarIva = Math.Max(0, IvaSaldo);
        TotalF29 = Ppm is null ? null : pagarIva + Ppm.Value;

        DebitoTexto = Clp(IvaDebito);
        CreditoTexto = Clp(IvaCredito);
        // The absolute value is shown; SaldoEtiqueta tells whether it is tax to pay or remaining
        // credit.
        SaldoTexto = Clp(Math.Abs(IvaSaldo));
        SaldoEtiqueta = IvaSaldo >= 0 ? "IVA estimado por pagar" : "Remanente estimado de crédito";
        DebitoDocs = $"{siiVentas.Count} documento(s) en Registro de Ventas";
        CreditoDocs = $"{siiCompras.Count} documento(s) en Registro de Compras";
        // A negative pending credit is shown as zero; the info line below explains the adjustment.
        CreditoPendienteTexto = Clp(Math.Max(0, CreditoPendiente));
        CreditoPendienteInfo = CreditoPendiente >= 0
            ? $"{rc.SoloSii.Count} documento(s) del RCV aún no aparecen en PrivoRix"
            : $"{rc.SoloSii.Count} documento(s) del RCV ajustan a la baja el crédito local";
        PpmTexto = Ppm is null ? "—" : Clp(Ppm.Value);
        PpmInfo = tasa is null
            ? "Selecciona un régimen para simularlo"
            : Clp(BasePpm) + " × " + tasa.Value.ToString("0.###", Cl) + "%";
        F29Texto = TotalF29 is null ? "—" : Clp(TotalF29.Value);
        // Ppm is non-null on this branch because TotalF29 is only set when Ppm is.
        F29Info = TotalF29 is null ? "Falta seleccionar régimen y tasa PPM"
            : Clp(pagarIva) + " IVA por pagar + " + Clp(Ppm!.Value) + " PPM";

        Resumen.Clear();
        // Totals use the unfiltered local and SII lists while the counts come from the filtered
        // match result.
        Resumen.Add(FilaResumen("Ventas", local.Ventas, siiVentas, rv, limite));
        Resumen.Add(FilaResumen("Compras", local.Compras, siiCompras, rc, limite));
        Llenar(ExcepcionesVentas, rv, false);
        Llenar(ExcepcionesCompras, rc, true);

        PeriodoTitulo = local.Periodo;
        // Counts hidden keys from both sides, invoices and their credit notes alike.
        var omitidas = anuladasVentas.Count + anuladasCompras.Count;
        ToleranciaInfo = "Las notas de crédito rebajan el IVA; las notas de débito lo aumentan. "
            + $"Diferencias de hasta {Clp(limite)} por documento se tratan como redondeo."
            + (OcultarAnuladasPorNc && omitidas > 0
                ? $" Se ocultaron {omitidas} documento(s) que se anulan totalmente por NC."
                : "");
        var partes = new List<string>();
        // A registry marked incomplete makes the result partial, listing the types SII did not
        // deliver when any are named.
        if (siiVentasData.Incompleto)
            partes.Add("ventas: tipos no entregados por el SII (" + (siiVentasData.TiposRechazados.Count > 0 ? string.Join(", ", siiVentasData.TiposRechazados) : "sin detalle") + ")");
        if (siiComprasData.Incompleto)
            partes.Add("compras: tipos no entregados por el SII (" + (siiComprasData.TiposRechazados.Count > 0 ? string.Join(", ", siiComprasData.TiposRechazados) : "sin detalle") + ")");
        ResultadoParcial = partes.Count > 0;
        DetalleParcial = ResultadoParcial
            ? "La cuadratura es parcial: " + string.Join(" · ", partes) + "."
            : "";
        // Set last, then the derived flags are refreshed so the view sees the final collection
        // counts.
        TieneResultados = true;
        AvisarColecciones();
    }

    /// <summary>
    /// These properties depend on collection counts and TieneResultados, which raise no change of
    /// their own, so each update must announce them.
    /// </summary>
    private void AvisarColecciones()
    {
        OnPropertyChanged(nameof(SinExcepcionesVentas));
        OnPropertyChanged(nameof(SinExcepcionesCompras));
        OnPropertyChanged(nameof(HayExcepcionesVentas));
        OnPropertyChanged(nameof(HayExcepcionesCompras));
    }

    /// <summary>
    /// The difference is SII minus local, rounded; local 190,000 and SII 190,001 with a limit of 1
    /// gives 1, which is not flagged.
    /// </summary>
    private static ResumenCuadraturaFila FilaResumen(string lado, IReadOnlyList<DocCuadratura> local,
                                                     IReadOnlyList<DocCuadratura> sii, ResultadoCuadratura r, int limite)
    {
        double totalLocal = TotalIva(local), totalSii = TotalIva(sii);
        double diferencia = Math.Round(totalSii - totalLocal, MidpointRounding.AwayFromZero);
        return new ResumenCuadraturaFila(lado, totalLocal, totalSii, diferencia, Math.Abs(diferencia) > limite, r.SoloGescom.Count, r.OtroPeriodo.Count,
                                         r.SoloSii.Count, r.Distintos.Count, r.SinFolio.Count);
    }

    /// <summary>Reconstruye la tabla de diferencias a partir de la cuadratura de un lado.</summary>
    private static void Llenar(ObservableCollection<ExcepcionCuadraturaFila> destino, ResultadoCuadratura r, bool compras)
    {
        // Rows are rebuilt in a fixed group order: local only, other period, SII only, different
        // amount, no folio.
        destino.Clear();
        foreach (var d in r.SoloGescom)
            destino.Add(Fila("Solo Torrenex", "local", d, null, compras));
        foreach (var (local, sii) in r.OtroPeriodo)
            destino.Add(Fila("Registrada en " + MesAnio(local.Fecha), "otro", local, sii, compras));
        foreach (var d in r.SoloSii)
            destino.Add(Fila("Solo SII", "sii", null, d, compras));
        foreach (var (local, sii, _) in r.Distintos)
            destino.Add(Fila("Monto distinto", "diff", local, sii, compras));
        foreach (var d in r.SinFolio)
            destino.Add(Fila("Sin folio local", "sinfolio", d, null, compras));
    }

    /// <summary>
    /// Callers always pass at least one document; local values take precedence for name, RUT and
    /// date, and the RUT column is filled only for purchases.
    /// </summary>
    private static ExcepcionCuadraturaFila Fila(string estado, string clase, DocCuadratura? local,
                                                DocCuadratura? sii, bool compras)
    {
        var d = local ?? sii!;
        string contraparte = !string.IsNullOrWhiteSpace(local?.RazonSocial) ? local!.RazonSocial
            : !string.IsNullOrWhiteSpace(sii?.RazonSocial) ? sii!.RazonSocial : "—";
        string rut = compras
            ? (!string.IsNullOrWhiteSpace(local?.Rut) ? local!.Rut : !string.IsNullOrWhiteSpace(sii?.Rut) ? sii!.Rut : "—")
            : "";
        string fecha = !string.IsNullOrWhiteSpace(local?.Fecha) ? local!.Fecha
            : !string.IsNullOrWhiteSpace(sii?.Fecha) ? sii!.Fecha : "—";
        // Type and folio come from the local document when there is one; an empty folio is shown
        // as "Sin folio".
        return new ExcepcionCuadraturaFila(estado, clase, NombreTipo(d.Tipo), d.Folio.Length > 0 ? d.Folio : "Sin folio", contraparte, rut, fecha,
                                           local?.Neto, local?.Iva, sii?.Neto, sii?.Iva);
    }

    /// <summary>+1 documento, −1 nota de crédito (rebaja IVA); una nota de débito suma.</summary>
    public static int Signo(string tipo) => tipo == "61" ? -1 : 1;

    /// <summary>
    /// Sums IVA with credit notes negative, so an invoice of 19,000 and its full credit note total
    /// zero.
    /// </summary>
    public static double TotalIva(IEnumerable<DocCuadratura> docs) =>
        docs.Sum(d => Signo(d.Tipo) * d.Iva);

    public static string Llave(DocCuadratura d, bool compras)
    {
        // Folio keeps only digits without leading zeros, so "000123" and "F-123" give the same
        // key.
        var folio = Folio(d.Folio);
        // No digits in the folio or no type yields an empty key; Cuadrar lists such local
        // documents as having no folio.
        if (folio.Length == 0 || string.IsNullOrEmpty(d.Tipo)) return "";
        // En ventas el tipo+folio ya es único. En compras el RUT del emisor es parte de la clave:
        // folios repetidos de distintos proveedores son documentos tributarios distintos.
        return compras ? d.Tipo + "|" + Rut(d.Rut) + "|" + folio : d.Tipo + "|" + folio;
    }

    /// <summary>Cruza locales contra SII por tipo+folio y dentro de la tolerancia.</summary>
    public static ResultadoCuadratura Cuadrar(IReadOnlyList<DocCuadratura> locales,
                                              IReadOnlyList<DocCuadratura> sii, bool compras, int limite,
                                              IReadOnlyList<DocCuadratura>? historicas = null)
    {
        // SII documents are queued per key so repeated keys pair with local documents in list
        // order.
        var r = new ResultadoCuadratura();
        // SII documents without a key are dropped here and never reach any result list.
        var siiPorClave = PorClave(sii, compras);
        foreach (var d in locales)
        {
            var k = Llave(d, compras);
            // Local documents without a key cannot be matched and go straight to their own list.
            if (k.Length == 0) { r.SinFolio.Add(d); continue; }
            // No SII document left under the key means the document exists only locally.
            if (!siiPorClave.TryGetValue(k, out var cola) || cola.Count == 0)
            {
                r.SoloGescom.Add(d);
                continue;
            }

            // Removing exhausted keys leaves in siiPorClave only SII documents that found no local
            // pair.
            var sd = cola.Dequeue();
            if (cola.Count == 0) siiPorClave.Remove(k);

            // All three differences are rounded before the check; with a limit of 1 an IVA gap of
            // 0.4 rounds to 0, but a net gap of 2 marks the pair, storing its IVA difference.
            double difIva = Math.Round(sd.Iva - d.Iva, MidpointRounding.AwayFromZero);
            double difNeto = Math.Round(sd.Neto - d.Neto, MidpointRounding.AwayFromZero);
            double difTotal = Math.Round(sd.Total - d.Total, MidpointRounding.AwayFromZero);
            if (Math.Max(Math.Abs(difIva), Math.Max(Math.Abs(difNeto), Math.Abs(difTotal))) > limite)
                r.Distintos.Add((d, sd, difIva));
        }

        // Lo que queda en el SII sin par en PrivoRix: o aún no está registrado localmente,
        // o está registrado con fecha de otro período.
        var porClaveHist = PorClave(historicas ?? [], compras);
        // The loop variable holds an SII document that found no local pair.
        foreach (var local in siiPorClave.Values.SelectMany(q => q))
        {
            // A key found among local documents from other months pairs with the first of them;
            // Peek leaves it queued, so several leftovers with the same key can pair with the same
            // historical document.
            if (porClaveHist.TryGetValue(Llave(local, compras), out var otros) && otros.Count > 0)
                r.OtroPeriodo.Add((otros.Peek(), local));
            else
                r.SoloSii.Add(local);
        }
        return r;
    }

    // Facturas anuladas completamente por una nota de crédito dentro del mismo período del SII.
    public static HashSet<string> AnuladasTotalmente(IReadOnlyList<DocCuadratura> sii,
                                                     bool compras, int limite)
    {
        // With repeated keys the last document wins, and documents without a key are never
        // candidates.
        var porClave = new Dictionary<string, DocCuadratura>();
        foreach (var d in sii)
        {
            var k = Llave(d, compras);
            if (k.Length > 0) porClave[k] = d;
        }

        // Credit notes are grouped under the key of the document they reference, built in the same
        // shape as Llave; for purchases the note's own RUT is used, so it matches only an invoice
        // from the same issuer.
        var notasPorRef = new Dictionary<string, List<DocCuadratura>>();
        foreach (var d in sii)
        {
            if (d.Tipo != "61") continue;
            var tipoRef = (d.TipoRef ?? "").Trim();
            var folioRef = Folio(d.FolioRef);
            // Notes without a referenced type or folio cannot be tied to an invoice and are
            // ignored.
            if (tipoRef.Length == 0 || folioRef.Length == 0) continue;
            var referencia = compras
                ? tipoRef + "|" + Rut(d.Rut) + "|" + folioRef
                : tipoRef + "|" + folioRef;
            if (!notasPorRef.TryGetValue(referencia, out var notas))
                notasPorRef[referencia] = notas = new();
            notas.Add(d);
        }

        var omitidas = new HashSet<string>();
        foreach (var (clave, notas) in notasPorRef)
        {
            // The referenced document must be in this period's registry and must not itself be a
            // credit note.
            if (!porClave.TryGetValue(clave, out var original) || original.Tipo == "61") continue;
            // Se compara el total de las NC referenciadas con el total de la factura (tolerancia
            // para cubrir redondeos): si lo anulan completo, ni la factura ni las NC cuentan.
            double sumaNc = notas.Sum(nc => Math.Abs(nc.Total));
            // Invoice total 119,000 with notes of 59,500 and 59,499 and a limit of 1 differs by 1
            // and is hidden; a single note of 50,000 leaves the invoice in place.
            if (Math.Abs(sumaNc - Math.Abs(original.Total)) > limite) continue;
            // The invoice and every note pointing at it are hidden together.
            omitidas.Add(Llave(original, compras));
            foreach (var n in notas) omitidas.Add(Llave(n, compras));
        }
        return omitidas;
    }

    /// <summary>
    /// Keeps list order inside each queue, which Cuadrar relies on to pair repeated keys in order.
    /// </summary>
    private static Dictionary<string, Queue<DocCuadratura>> PorClave(IEnumerable<DocCuadratura> docs, bool compras)
    {
        var m = new Dictionary<string, Queue<DocCuadratura>>();
        foreach (var d in docs)
        {
            var k = Llave(d, compras);
            if (k.Length == 0) continue;
            if (!m.TryGetValue(k, out var cola)) m[k] = cola = new Queue<DocCuadratura>();
            cola.Enqueue(d);
        }
        return m;
    }

    // ── Datos locales ─────────────────────────────────────────────────────────

    /// <summary>
    /// Documentos cuya fecha cae dentro del mes declarado (para cuadrar) e históricos
    /// (fuera del mes), para reconocer documentos registrados en otro período.
    /// </summary>
    public static DatosLocales LeerLocales(string periodo)
    {
        // ParseExact throws on a malformed period, so callers validate the yyyy-MM format first,
        // as CompararAsync does.
        var d = DateTime.ParseExact(periodo + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
        string desde = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The upper bound is the first day of the next month and is exclusive, so every date in
        // the month falls inside.
        string hasta = d.AddMonths(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // {0} receives only a fixed date condition; the dates travel as $d and $h parameters.
        // Deleted rows, non-sales rows and documents marked ANULADO are left out.
        const string ventas =
            @"SELECT tipo_documento tipo, doc_numero folio, rut_cliente rut, razon_social nombre,
                     date(fecha) fecha, neto, iva, total
                FROM ventas
               WHERE borrado = 0 AND es_venta = 1
                 AND upper(trim(coalesce(estado_documento, ''))) <> 'ANULADO' AND {0}
               ORDER BY fecha, id";
        // For purchases the ANULADO mark is read from the pago column, compared trimmed and
        // uppercased like the sales status.
        const string compras =
            @"SELECT tipo_doc tipo, folio, rut_proveedor rut, razon_social_prov nombre,
                     date(fecha) fecha, monto_neto neto, iva, total
                   FROM compras_factura
                  WHERE borrado = 0 AND upper(trim(coalesce(pago, ''))) <> 'ANULADO' AND {0}
                  ORDER BY fecha, id";
        // One connection serves the four queries and is disposed when the method returns.
        using var cn = Db.Open();
        var ventasMes = Leer(cn, string.Format(ventas, "date(fecha) >= $d AND date(fecha) < $h"), desde, hasta);
        var comprasMes = Leer(cn, string.Format(compras, "date(fecha) >= $d AND date(fecha) < $h"), desde, hasta);
        // Historical means any date before or after the month, not only earlier ones.
        var ventasHistoricas = Leer(cn, string.Format(ventas, "(date(fecha) < $d OR date(fecha) >= $h)"), desde, hasta);
        var comprasHistoricas = Leer(cn, string.Format(compras, "(date(fecha) < $d OR date(fecha) >= $h)"), desde, hasta);
        return new DatosLocales(periodo, ventasMes, comprasMes, ventasHistoricas, comprasHistoricas);
    }

    /// <summary>
    /// The stored type text goes through TipoDte and rows with no known type are dropped; exempt is
    /// set to 0 and reference fields are empty for every local document.
    /// </summary>
    private static List<DocCuadratura> Leer(SqliteConnection cn, string sql, string d, string h) =>
        Db.Query(cn, sql, ("$d", d), ("$h", h))
          .Select(x => (Tipo: TipoDte(Convert.ToString(x["tipo"]) ?? ""), x))
          .Where(x => x.Tipo is not null)
          .Select(x => new DocCuadratura(x.Tipo!, Folio(Convert.ToString(x.x["folio"])),
                                         Convert.ToString(x.x["rut"]) ?? "", Convert.ToString(x.x["nombre"]) ?? "",
                                         Convert.ToString(x.x["fecha"]) ?? "",
                                         Num(x.x["neto"]), Num(x.x["iva"]), 0, Num(x.x["total"]), "", ""))
          .ToList();

    /// <summary>
    /// Null and DBNull read as 0; other values convert with invariant culture.
    /// </summary>
    private static double Num(object? v) =>
        v is null or DBNull ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);

    /// <summary>
    /// Type is trimmed and folio normalized; the RUT is kept as received because Llave normalizes
    /// it when building keys.
    /// </summary>
    private static DocCuadratura DeRcv(DocumentoRcv d) =>
        new((d.TipoDte ?? "").Trim(), Folio(d.Folio), d.RutContraparte ?? "", d.RazonSocial ?? "",
            d.FechaEmision ?? "", d.Neto, d.Iva, d.Exento, d.Total,
            d.TipoReferencia ?? "", d.FolioReferencia ?? "");

    /// <summary>Convierte la descripción larga del RCV a código DTE (null = fuera de alcance).</summary>
    public static string? TipoDte(string tipo)
    {
        // Accents are stripped and text uppercased so "Nota de Crédito Electrónica" contains "NOTA
        // DE CREDITO" and maps to 61.
        var t = QuitarTildes(tipo).Trim().ToUpperInvariant();
        // Order matters: credit and debit notes are tested before "FACTURA", and purchase and
        // exempt invoices before the generic invoice, because the broader word would match them
        // first.
        if (t.Contains("NOTA DE CREDITO")) return "61";
        if (t.Contains("NOTA DE DEBITO")) return "56";
        if (t.Contains("FACTURA DE COMPRA")) return "46";
        if (t.Contains("FACTURA EXENTA") || t.Contains("FACTURA NO AFECTA")) return "34";
        if (t.Contains("FACTURA")) return "33";
        if (t.Contains("BOLETA EXENTA") || t.Contains("BOLETA NO AFECTA")) return "41";
        if (t.Contains("BOLETA")) return "39";
        return null;
    }

    /// <summary>
    /// "F-00123" becomes "123"; "000" becomes empty, which Llave treats as having no key.
    /// </summary>
    private static string Folio(string? f) => new string((f ?? "").Where(char.IsDigit).ToArray()).TrimStart('0');
    /// <summary>
    /// Drops dots, dashes and spaces and uppercases the check letter, so different spellings of the
    /// same RUT compare equal.
    /// </summary>
    private static string Rut(string? r) => new string((r ?? "").ToUpperInvariant().Where(c => char.IsDigit(c) || c == 'K').ToArray());

    private static string QuitarTildes(string texto)
    {
        // FormD splits an accented letter into base letter and combining mark; dropping the marks
        // turns "Crédito" into "Credito".
        var n = (texto ?? "").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(n.Length);
        foreach (var c in n) if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Codes not listed show as "DTE" followed by the code, or a dash when there is none.
    /// </summary>
    private static string NombreTipo(string? tipo) => tipo switch
    {
        "33" => "Factura electrónica",
        "34" => "Factura exenta",
        "39" => "Boleta electrónica",
        "41" => "Boleta exenta",
        "46" => "Factura de compra",
        "56" => "Nota de débito",
        "61" => "Nota de crédito",
        _ => "DTE " + (string.IsNullOrEmpty(tipo) ? "—" : tipo),
    };

    /// <summary>
    /// A date that cannot be parsed is shown as stored.
    /// </summary>
    private static string MesAnio(string fecha) =>
        DateTime.TryParse(fecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("MMMM 'de' yyyy", Cl) : fecha;

    /// <summary>
    /// Rounds half away from zero before formatting as Chilean pesos with no decimals.
    /// </summary>
    private static string Clp(double v) => Math.Round(v, MidpointRounding.AwayFromZero).ToString("C0", Cl);

    private void CargarRutEmpresa()
    {
        using var cn = Db.Open();
        // Reads the single configuration row with id 1; a missing value becomes an empty string,
        // which CompararAsync reports as unconfigured.
        RutEmpresa = (Db.Scalar<string>(cn, "SELECT rut FROM config_empresa WHERE id = 1") ?? "").Trim();
    }

    /// <summary>Al abrir la página se vuelve a leer el RUT de la empresa.</summary>
    public void Refrescar()
    {
        // Only the RUT is reloaded; cached comparison data and results stay as they were.
        CargarRutEmpresa();
    }
}
