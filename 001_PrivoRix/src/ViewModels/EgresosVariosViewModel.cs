/*
 * Backs a screen that lists purchase receipts filtered by payment state and date range. Rows can
 * be checked, bulk-updated to a payment state, exported, or opened in a detail modal that shows
 * the stored document and lets the user visa the receipt. There are also modals for new entries
 * and partial payments. The filter controls only take effect when copied into the applied fields
 * by Buscar or the constructor, and Cargar always reloads from those applied values. Each
 * successful change reloads through Cargar, which keeps checked rows by Id and recomputes the
 * totals and the header checkbox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Egresos Varios: filtros, grilla marcable, aplicar pago (DEBE/PAGADO/ANULADO),
/// exportar, modal Nuevo Egreso y modal Ver Boleta.</summary>
public partial class EgresosVariosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Names the single table whose changes this screen watches for live updates.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "compras_boleta" };

    /// <summary>Sólo se refresca en vivo si no hay un modal abierto.</summary>
    public bool PuedeRefrescarSolo => !IngresoAbierto && !DetalleAbierto && !AbonoAbierto;

    ///--- Filtros
    public List<string> PagosFiltro { get; } = new() { "Sin Filtro", "DEBE", "PAGADO", "ANULADO" };
    /// <summary>
    /// Set in the constructor to "Sin Filtro", which AplicarFiltros turns into an empty applied
    /// filter.
    /// </summary>
    [ObservableProperty] private string _pagoFiltro;

    /// <summary>Mes en curso (día 1 → hoy).</summary>
    [ObservableProperty] private DateTime? _desde = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;

    /// <summary>Filtros aplicados por el botón Buscar (los combos cambian libremente sin recargar).</summary>
    private string _pagoAplicado = "";
    /// <summary>
    /// Snapshot of the last search; Cargar reads only these, so moving the combos or date pickers
    /// never changes what a refresh shows until Buscar runs.
    /// </summary>
    private DateTime? _desdeAplicado, _hastaAplicado;

    public System.Collections.ObjectModel.ObservableCollection<EgresoRow> Filas { get; } = new();
    [ObservableProperty] private string _totalTexto = "";
    [ObservableProperty] private string _adeudadoTexto = "";
    [ObservableProperty] private bool _hayFilas;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    public EgresosVariosViewModel()
    {
        // Backing fields are set directly, without change notifications; PagoFiltro must hold a
        // value before AplicarFiltros reads it, and the first load happens here.
        _pagoFiltro = PagosFiltro[0];
        _accionSel = Acciones[0];
        AplicarFiltros();
    }

    public bool TienePermiso => Session.HasPerm("egv_consultar");
    public bool SinPermiso => !TienePermiso;
    public bool SinFilas => !HayFilas;

    partial void OnHayFilasChanged(bool value) => OnPropertyChanged(nameof(SinFilas));

    [RelayCommand] private void Buscar()
    {
        Estado = "";
        AplicarFiltros();
    }

    private void AplicarFiltros()
    {
        // For example, "Sin Filtro" becomes "" and "DEBE" stays "DEBE"; a cleared date picker
        // falls back to today, so clearing both dates searches only today.
        _pagoAplicado = PagoFiltro == "Sin Filtro" ? "" : PagoFiltro;
        _desdeAplicado = Desde ?? DateTime.Today;
        _hastaAplicado = Hasta ?? DateTime.Today;
        Cargar();
    }

    /// <summary>
    /// Reloads with the applied filters and does not re-read the filter controls.
    /// </summary>
    public void Refrescar() => Cargar();

    private void Cargar()
    {
        if (!TienePermiso)
        {
            Filas.Clear();
            HayFilas = false;
            return;
        }

        // Conserva el marcado al recargar.
        var marcadas = Filas.Where(f => f.Marcada).Select(f => f.Id).ToHashSet();

        // The checked Ids are captured just before this clear; a row with the same Id comes back
        // checked, and Ids missing from the new result are dropped.
        Filas.Clear();
        // Cargar sets Estado only on failure; rows added before an exception stay, and the totals
        // below are still recomputed from whatever was loaded.
        try
        {
            foreach (var r in EgresosVariosService.Listar(_pagoAplicado, _desdeAplicado, _hastaAplicado))
            {
                var fila = new EgresoRow
                {
                    Id = r.Id,
                    Fecha = InvComun.Fecha(r.Fecha),
                    FechaOrden = r.Fecha,
                    Folio = r.Folio,
                    Descripcion = r.ProductoComprado,
                    TotalNum = r.Total,
                    Pago = r.Pago,
                    AdeudadoNum = r.Adeudado,
                    Marcada = marcadas.Contains(r.Id),
                    Visado = r.Visado,
                    TipoGasto = r.TipoGasto
                };
                // Gives each row RevisarMarcaGlobal as its AlMarcar callback, so the header
                // checkbox can follow individual marks.
                fila.AlMarcar = RevisarMarcaGlobal;
                Filas.Add(fila);
            }
        }
        catch (Exception ex)
        {
            EstadoEsError = true;
            Estado = "Error al consultar: " + ex.Message;
        }

        HayFilas = Filas.Count > 0;
        // Totals cover every loaded row, not only the checked ones; rows of 1000 and 2500 give a
        // TOTAL built from 3500.
        TotalTexto = "TOTAL: " + InvComun.N0(Filas.Sum(f => f.TotalNum));
        AdeudadoTexto = "ADEUDADO: " + InvComun.N0(Filas.Sum(f => f.AdeudadoNum));
        RevisarMarcaGlobal();
    }

    /// <summary>Marca/desmarca todas las filas.</summary>
    public void MarcarTodas(bool marcar)
    {
        foreach (var f in Filas) f.Marcada = marcar;
        RevisarMarcaGlobal();
    }

    /// <summary>
    /// Raised while RevisarMarcaGlobal writes MarcaGlobal, so OnMarcaGlobalChanged ignores that
    /// write instead of re-marking every row.
    /// </summary>
    private bool _marcandoTodas;

    /// <summary>Marca global sincronizada contra la coleccion (sin bucle).</summary>
    public void RevisarMarcaGlobal()
    {
        _marcandoTodas = true;
        try
        {
            var total = Filas.Count;
            // True only when there is at least one row and all rows are checked: 3 of 3 gives
            // true, 2 of 3 gives false. Without the guard, that false would uncheck every row.
            MarcaGlobal = total > 0 && Filas.Count(f => f.Marcada) == total;
        }
        finally
        {
            _marcandoTodas = false;
        }
    }

    [ObservableProperty] private bool _marcaGlobal;

    partial void OnMarcaGlobalChanged(bool value)
    {
        // Only a change to the header checkbox made from outside RevisarMarcaGlobal reaches
        // MarcarTodas.
        if (_marcandoTodas) return;
        MarcarTodas(value);
    }

    ///--- Aplicar pago (barra inferior)
    public List<string> Acciones { get; } = new() { "-- PAGO --", "DEBE", "PAGADO", "ABONO", "ANULADO" };
    [ObservableProperty] private string _accionSel;

    [RelayCommand] private void Aplicar()
    {
        // Set first so every early return below shows its message as an error; it is cleared only
        // after a successful update.
        EstadoEsError = true;
        if (AccionSel == Acciones[0])
        {
            Estado = "Seleccione una acción (DEBE, PAGADO, ABONO, ANULADO).";
            return;
        }

        var sel = Filas.Where(f => f.Marcada).ToList();
        if (sel.Count == 0)
        {
            Estado = "No hay boletas seleccionadas.";
            return;
        }

        // ABONO implica dinero: otro modal aparte.
        if (AccionSel == "ABONO")
        {
            // ABONO makes no service call here; the checked rows are handed to the partial-payment
            // modal.
            MostrarModalAbono(sel);
            return;
        }

        // Sends the Ids of all checked rows with the chosen state; a non-null string means
        // failure, and in that case the grid is not reloaded.
        var error = EgresosVariosService.AplicarPago(sel.Select(f => f.Id), AccionSel);
        if (error != null)
        {
            Estado = "Error al actualizar: " + error;
            return;
        }

        var accion = AccionSel;
        Cargar();
        EstadoEsError = false;
        // The count comes from the selection taken before the reload.
        Estado = $"Se aplicó \"{accion}\" a {sel.Count} boleta(s).";
    }

    ///--- Exportar
    [RelayCommand] private void ExportarExcel()
    {
        // Exports every row in the grid, checked or not; the headers, row values and column widths
        // line up by position, with amounts passed as numbers and the date as its formatted text.
        var (ok, msg) = InvComun.Exportar("Boletas_Compra", "BoletasCompra",
            new[] { "Fecha", "N° Doc", "Descripción", "Total", "Pago", "Adeudado" },
            Filas.Select(f => (IReadOnlyList<object>)new object[]
                { f.Fecha, f.Folio, f.Descripcion, f.TotalNum, f.Pago, f.AdeudadoNum }),
            new double[] { 12, 14, 45, 14, 12, 14 });
        EstadoEsError = !ok;
        Estado = msg;
    }

    ///--- Nuevo Egreso (modal)
    public List<string> EstadosIngreso { get; } = new() { "PAGADO" }; // sin abonos en alta
    [ObservableProperty] private bool _ingresoAbierto;
    [ObservableProperty] private DateTime? _ingFecha = DateTime.Today;
    [ObservableProperty] private string _ingDoc = "";
    [ObservableProperty] private string _ingProducto = "";
    [ObservableProperty] private string _ingTotal = "";
    [ObservableProperty] private string _ingEstado = "PAGADO";
    [ObservableProperty] private string _ingError = "";

    [RelayCommand] private void NuevoEgreso()
    {
        // Every field is reset before the modal opens, so values from a previous entry never carry
        // over.
        IngFecha = DateTime.Today;
        IngDoc = "";
        IngProducto = "";
        IngTotal = "";
        IngEstado = "PAGADO";
        IngError = "";
        IngresoAbierto = true;
    }

    [RelayCommand] private void CerrarIngreso() => IngresoAbierto = false;

    [RelayCommand] private void GuardarEgreso()
    {
        IngError = "";
        var producto = IngProducto.Trim();
        var totalTxt = IngTotal.Trim();
        // The date, product and total are required, and the total must parse with
        // InvComun.LeerNumero; the document number is optional.
        if (!IngFecha.HasValue
            || producto.Length == 0
            || totalTxt.Length == 0
            || !InvComun.LeerNumero(totalTxt, out var total))
        {
            IngError = "Campos obligatorios incompletos.";
            return;
        }
        // Allows only whole, non-negative amounts within 1e-6: 1500 passes, while 1500.5 and -1
        // fail.
        if (total < 0 || Math.Abs(total - Math.Round(total)) > 1e-6)
        {
            IngError = "El monto debe ser un número entero mayor o igual a 0.";
            return;
        }

        // The returned value is discarded; on error the modal stays open and shows the message.
        var (_, error) = EgresosVariosService.Guardar(IngFecha, IngDoc.Trim(),
            producto, total, IngEstado);
        if (error != null)
        {
            IngError = "Error al guardar boleta: " + error;
            return;
        }

        IngresoAbierto = false;
        Cargar();
        EstadoEsError = false;
        Estado = "Boleta guardada correctamente.";
    }

    ///--- Ver Boleta
    private long _detId;

    public void VerBoleta(EgresoRow fila)
    {
        // The detail is fetched again by Id rather than taken from the grid row; null aborts with
        // a generic message and the modal stays closed.
        var d = EgresosVariosService.Obtener(fila.Id);
        if (d == null)
        {
            EstadoEsError = true;
            Estado = "Error consultando boleta: Desconocido";
            return;
        }

        DetFecha = InvComun.Fecha(d.Fecha);
        DetDoc = d.Folio;
        DetProducto = d.ProductoComprado;
        DetTotal = InvComun.N0(d.Total);
        DetPago = d.Pago;
        DetAdeudado = InvComun.N0(d.Adeudado);
        DetTipoGasto = d.TipoGasto;
        DetPorVisar = d.PorVisar;
        // The visa button appears only when the receipt is pending a visa and EscanerFacturas
        // allows it.
        DetPuedeVisar = d.PorVisar && EscanerFacturas.PuedeVisar();
        DetVisada = d.Visado == "VISADA";
        _detId = d.Id;
        // Limpia siempre el documento anterior.
        DetDocImagen = null;
        _detDocumento = null;

        try
        {
            // Only image MIME types get a preview Bitmap; other documents are kept so they can be
            // opened externally. If decoding fails after the fetch, _detDocumento stays set.
            _detDocumento = EscanerFacturas.Documento(0, d.Id);
            if (_detDocumento is { Mime: { } mime } && mime.StartsWith("image/", StringComparison.Ordinal))
                DetDocImagen = new Bitmap(new MemoryStream(_detDocumento.Bytes));
        }
        catch
        {
            // El detalle funciona aunque el documento falte o se pierda.
        }

        // True for any stored document, image or not.
        DetTieneDoc = _detDocumento != null;
        DetalleAbierto = true;
    }

    [ObservableProperty] private bool _detalleAbierto;
    [ObservableProperty] private string _detFecha = "";
    [ObservableProperty] private string _detDoc = "";
    [ObservableProperty] private string _detProducto = "";
    [ObservableProperty] private string _detTotal = "";
    [ObservableProperty] private string _detPago = "";
    [ObservableProperty] private string _detAdeudado = "";
    [ObservableProperty] private string _detTipoGasto = "";
    /// <summary>Hay un tipo de gasto para mostrar.</summary>
    public bool DetHayTipoGasto => DetTipoGasto.Length > 0;
    [ObservableProperty] private bool _detPorVisar;
    [ObservableProperty] private bool _detPuedeVisar;
    [ObservableProperty] private bool _detVisada;
    [ObservableProperty] private bool _detTieneDoc;
    [ObservableProperty] private Bitmap? _detDocImagen;
    private EscanerFacturas.DocumentoGuardado? _detDocumento;

    partial void OnDetTipoGastoChanged(string value) => OnPropertyChanged(nameof(DetHayTipoGasto));

    /// <summary>Visa un egreso desde Egresos o desde su propio detalle, con el usuario
    /// de la sesión, y recarga la lista.</summary>
    public void VisarEgreso(long id)
    {
        // Uses the session user, or an empty string when there is none; a null result means the
        // visa succeeded.
        var error = EscanerFacturas.Visar(id, true, Session.Usuario ?? "");
        EstadoEsError = error != null;
        Estado = error ?? "Egreso visado.";
        // The detail modal is updated only when it shows this same Id; the visa controls are
        // hidden even on failure, and DetVisada shows the outcome.
        if (DetalleAbierto && _detId == id)
        {
            DetPorVisar = false;
            DetPuedeVisar = false;
            DetVisada = error == null;
        }
        // The list reloads whether or not the visa succeeded.
        Cargar();
    }

    [RelayCommand] private void VisarDesdeDetalle() => VisarEgreso(_detId);

    [RelayCommand] private void AbrirDocumentoEgreso()
    {
        // Without a stored document there is nothing to open.
        if (_detDocumento == null) return;
        try
        {
            var nombre = _detDocumento.Nombre.Length > 0 ? _detDocumento.Nombre : "documento.jpg";
            // Writes to the downloads folder as "Egreso {doc} - {name}", falling back to
            // documento.jpg; File.WriteAllBytes replaces any file with that name. Any IO or launch
            // failure is shown as the status.
            var salida = Path.Combine(Carpetas.Descargas, $"Egreso {DetDoc} - {nombre}");
            File.WriteAllBytes(salida, _detDocumento.Bytes);
            Plataforma.AbrirEnSistema(salida);
        }
        catch (Exception ex)
        {
            EstadoEsError = true;
            Estado = "No se pudo abrir el documento: " + ex.Message;
        }
    }

    [RelayCommand] private void CerrarDetalle() => DetalleAbierto = false;

    ///--- Abono (aplicar abonos desde la barra)
    [ObservableProperty] private bool _abonoAbierto;
    [ObservableProperty] private string _abonoErrores = "";
    public System.Collections.ObjectModel.ObservableCollection<AbonoEgresoRow> LineasAbono { get; } = new();

    private void MostrarModalAbono(List<EgresoRow> sel)
    {
        // One line per checked row, carrying its current Adeudado; the amount text is filled in by
        // the user inside the modal.
        LineasAbono.Clear();
        foreach (var f in sel)
            LineasAbono.Add(new AbonoEgresoRow
            {
                Id = f.Id, Folio = f.Folio, AdeudadoNum = f.AdeudadoNum
            });
        AbonoErrores = "";
        Estado = "";
        AbonoAbierto = true;
    }

    [RelayCommand] private void CerrarAbono() => AbonoAbierto = false;

    /// <summary>
    /// Every line is validated and all problems are listed together; nothing is sent if any line
    /// fails.
    /// </summary>
    [RelayCommand] private void ConfirmarAbonos()
    {
        AbonoErrores = "";
        var errores = new List<string>();
        var lote = new List<(long id, double abono)>();
        foreach (var l in LineasAbono)
        {
            var txt = (l.Abono ?? "").Trim();
            // Empty text, text containing '-' and unparsable text all count as non-numeric. With
            // Adeudado 5000, "6000" is rejected as exceeding the balance, while "2000" or "0" go
            // into the batch.
            if (txt.Length == 0 || txt.Contains('-') || !InvComun.LeerNumero(txt, out var a))
                errores.Add($"Boleta {l.Folio}: abono no es numérico.");
            else if (a < 0)
                errores.Add($"Boleta {l.Folio}: abono no puede ser negativo.");
            else if (a > l.AdeudadoNum)
                errores.Add($"Boleta {l.Folio}: abono {a.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} excede Adeudado {l.AdeudadoNum.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}.");
            else
                lote.Add((l.Id, a));
        }
        if (errores.Count > 0)
        {
            AbonoErrores = string.Join("\n", errores);
            return;
        }

        // The whole batch goes in one call; on error the modal stays open with the message and the
        // grid is not reloaded.
        var error = EgresosVariosService.Abonar(lote);
        if (error != null)
        {
            AbonoErrores = "Error al aplicar abonos: " + error;
            return;
        }

        AbonoAbierto = false;
        // On success the modal closes and the grid reloads, which keeps rows checked by Id.
        Cargar();
        EstadoEsError = false;
        Estado = $"Se aplicó “ABONO” a {lote.Count} boleta(s).";
    }
}
