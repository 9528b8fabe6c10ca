/*
 * Runs the after-sale side of an open work (Obra): the records of expenses and materials sent, the
 * work's logbook with its filters and photo thumbnails, and the card for a single payment state,
 * with its invoice, attachments and history. Most actions check Obra and a permission flag, then
 * call ObrasService. The service returns null on success or a message to show; on success the
 * inputs are cleared and the data is reloaded through RecargarFicha, CargarBitacora or
 * CargarEpFicha. Logbook filtering works in memory over _notasTodas. _lbCargando suppresses
 * filtering while the filters are set in a batch, and _tandaMinis makes stale thumbnail batches
 * stop. To view a photo or document, its bytes are written to a path from Carpetas.RutaLibre and
 * opened outside the app.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Obras - el ciclo después de vender: cuánto avanzó una obra, qué materiales y mano de obra se le pusieron,
/// y a quién se le está cobrando (estados de pago).
/// </summary>
public partial class ObrasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Rebuilds the expense rows and the summary line, then reloads materials. It keeps the current
    /// partida selection by Id.
    /// </summary>
    private void CargarGastos()
    {
        if (Obra is null)
            return;
        Gastos.Clear();
        foreach (var g in ObrasService.Gastos(Obra.Id))
            Gastos.Add(new GastoRow { G = g });
        // Sums Monto over every row and counts them; for example, two rows of 1000 and 2500 give a
        // sum of 3500 and a count of 2.
        GTotal = $"Gastado: ${InvComun.N0(Gastos.Sum(g => g.G.Monto))} en {Gastos.Count} registro(s)";
        CargarMateriales();
        // The Id is captured first so the selection can be matched against the option list again.
        // If that partida is gone, the first option is chosen, or null when the list is empty.
        var sel = GPartida?.Id;
        GPartida = PartidasComboOpcional.FirstOrDefault(c => c.Id == sel) ?? PartidasComboOpcional.FirstOrDefault();
    }

    [RelayCommand] private void AgregarGasto()
    {
        if (Obra is null) return;
        if (!PuedeEditar) { AvisoFicha("Registrar gastos pide el permiso «Presupuesto, avance y gastos».", error: true); return; }
        if (!InvComun.LeerNumero(GMontoTxt, out var monto)) { AvisoFicha("Escribe el monto (neto).", error: true); return; }
        // GTipo holds the display text (Item2) and is mapped back to its code (Item1). With no
        // match, FirstOrDefault yields a default tuple whose Item1 is null, so the type falls back
        // to "OTRO".
        var tipo = ObrasService.Tipos.FirstOrDefault(t => t.Item2 == GTipo).Item1 ?? "OTRO";
        // A partida whose Id is 0 or lower counts as "none" and is sent as null; a missing date
        // becomes today.
        var aviso = ObrasService.AgregarGasto(Obra.Id, GPartida is { Id: > 0 } partida ? partida.Id : null,
            GFecha ?? DateTime.Today, tipo, GDescripcion, GProveedor, GDocumento, monto);
        if (aviso != null) { AvisoFicha(aviso, error: true); return; }
        // Only description, document and amount are cleared; partida, date, type and supplier stay
        // for the next entry.
        GDescripcion = ""; GDocumento = ""; GMontoTxt = "";
        RecargarFicha();
        AvisoFicha("Gasto registrado.", error: false);
    }

    [RelayCommand] private void EnviarMaterial()
    {
        if (Obra is null) return;
        if (!PuedeEditar) { AvisoFicha("Enviar materiales pide el permiso «Presupuesto, avance y gastos».", error: true); return; }
        // Sending material needs both PuedeEditar and PuedeMaterialDirecto; the message points
        // users to the Despensa otherwise.
        if (!PuedeMaterialDirecto)
        {
            AvisoFicha("El material se entrega desde la Despensa. Cargarlo directo pide el permiso «Cargar material directo a la obra».", error: true);
            return;
        }
        if (MaterialEnvio == null) { AvisoFicha("Busca y elige el material que sale de bodega.", error: true); return; }
        if (!InvComun.LeerNumero(EnvioCantidadTxt, out var cantidad)) { AvisoFicha("Escribe la cantidad.", error: true); return; }
        var aviso = ObrasService.EnviarMaterial(Obra.Id, GPartida is { Id: > 0 } partida ? partida.Id : null,
            MaterialEnvio.Id, cantidad, GFecha ?? DateTime.Today, null);
        if (aviso != null) { AvisoFicha(aviso, error: true); return; }
        // The name is read before MaterialEnvio is cleared, because the success message needs it.
        var nombre = MaterialEnvio.Nombre;
        MaterialEnvio = null;
        EnvioCantidadTxt = "";
        RecargarFicha();
        AvisoFicha(nombre + " enviado a la obra: salió del stock de " + Session.SucursalNombre + " y quedó como gasto.", error: false);
    }

    /// <summary>
    /// A row with Cantidad set was a material shipment, so the success text says the stock went
    /// back. Data is reloaded only on success, but a notice is shown either way.
    /// </summary>
    public void QuitarGasto(GastoRow g)
    {
        // Without permission this returns silently, with no notice.
        if (!PuedeEditar) return;
        var fallo = ObrasService.QuitarGasto(g.G.Id);
        if (fallo == null)
            RecargarFicha();
        AvisoFicha(fallo ?? (g.G.Cantidad.HasValue ? "Envío quitado: el material volvió a la bodega." : "Gasto quitado."),
            error: fallo != null);
    }

    /// <summary>
    /// A new note holds at most three photos; NFotosTxt reads, for example, "2 de 3" with two
    /// attached.
    /// </summary>
    public bool NHayFotos => NFotos.Count > 0;
    public bool NPuedeAdjuntar => NFotos.Count < 3;
    public string NFotosTxt => NFotos.Count == 0 ? "" : $"{NFotos.Count} de 3";
    public IReadOnlyList<string> TiposNota => ObrasService.TiposNota;
    public IReadOnlyList<ImportanciaItem> Importancias => ImportanciaItem.Niveles;

    // --- Libro de obra (filtros) ----------------------------------------------------------------
    public IReadOnlyList<ImportanciaItem> LbImportancias => ImportanciaItem.ConTodas;

    /// <summary>Al abrir una obra: la ficha existe aunque no traiga notas.</summary>
    private void CargarBitacora()
    {
        if (Obra is null)
            return;
        // The unfiltered list of notes; FiltrarNotas only narrows it in memory and never queries
        // again.
        _notasTodas = ObrasService.Bitacora(Obra.Id);
        // Rango del libro: el reglamento pide que el filtro de FECHAS abra en un RANGO, y el de toda
        // la vida son las entradas: desde la más antigua hasta la más nueva que tenga la obra (y nunca
        // se encoge para esconder la entrada de hoy). Las obras sin notas lo abren desde HOY hasta HOY.
        var (rDesde, rHasta) = RangoLibro();
        // FiltrarNotas returns early while this flag is set, so the filters can be assigned
        // together and filtering runs once at the end.
        _lbCargando = true;
        if (_lbObraId != Obra.Id)
        {
            // Obra nueva: el filtro se limpia y el rango arranca de cero (lo de la obra anterior
            // no corresponde acá).
            _lbObraId = Obra.Id;
            // The thumbnail cache is keyed by (note Id, slot) and belongs to the previous work, so
            // it is dropped.
            _minis.Clear();
            LbBuscar = "";
            LbTipo = TodosLosTipos;
            LbImportancia = ImportanciaItem.ConTodas[0];
            LbDesde = rDesde;
            LbHasta = rHasta;
        }
        else
        {
            // Misma obra (el Actualizar al volver o una nota nueva): solo se AMPLÍA el tope para
            // que aparezcan las notas nuevas; el piso que haya tocado el usuario, se queda.
            if (LbDesde is null || rDesde < LbDesde.Value) LbDesde = rDesde;
            // Example: the user moved the end date back to the 10th and a note dated the 15th
            // arrives; rHasta is the 15th, so the end date widens to show it.
            if (LbHasta is null || rHasta > LbHasta.Value) LbHasta = rHasta;
        }
        _lbCargando = false;
        FiltrarNotas();
    }

    /// <summary>Rango desde/hasta de la bitácora: va de la nota más antigua a la más nueva y nunca
    /// se encoge hasta excluir la fecha de hoy.</summary>
    private (DateTime Desde, DateTime Hasta) RangoLibro()
    {
        var hoy = DateTime.Today;
        if (_notasTodas.Count == 0)
            return (hoy, hoy);
        // Example: notes on the 3rd and the 20th, today the 25th, give the range 3rd to 25th.
        // Notes only on a future 30th give today to the 30th.
        var min = _notasTodas.Min(n => n.Fecha.Date);
        var max = _notasTodas.Max(n => n.Fecha.Date);
        return (min < hoy ? min : hoy, max > hoy ? max : hoy);
    }

    /// <summary>Botón «Limpiar filtros»: vuelve al rango desde/hasta y limpia texto, tipo e importancia.</summary>
    [RelayCommand] private void LimpiarFiltrosLibro()
    {
        var (rDesde, rHasta) = RangoLibro();
        _lbCargando = true;
        LbBuscar = "";
        LbTipo = TodosLosTipos;
        LbImportancia = ImportanciaItem.ConTodas[0];
        LbDesde = rDesde;
        LbHasta = rHasta;
        _lbCargando = false;
        FiltrarNotas();
    }

    /// <summary>Recalcula la línea de tiempo con los filtros actuales (el texto va sin tildes y por palabras).</summary>
    private void FiltrarNotas()
    {
        // Set while CargarBitacora or LimpiarFiltrosLibro are assigning several filters.
        if (_lbCargando)
            return;

        // Search words have accents stripped and are split on spaces. Every word must appear in
        // the note's text, author and type, also without accents; for example, "losa fierro" needs
        // both words.
        var palabras = BusquedaTexto.SinTildes(LbBuscar ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var visibles = _notasTodas.Where(n =>
            (LbDesde is null || n.Fecha.Date >= LbDesde.Value.Date) &&
            (LbHasta is null || n.Fecha.Date <= LbHasta.Value.Date) &&
            (LbTipo == TodosLosTipos || n.Tipo == LbTipo) &&
            (LbImportancia.Nivel == 0 || n.Importancia == LbImportancia.Nivel) &&
            (palabras.Length == 0 || palabras.All(p =>
                BusquedaTexto.SinTildes(n.Texto + " " + n.Autor + " " + n.Tipo).Contains(p)))).ToList();

        Notas.Clear();
        var pendientes = new List<FotoMini>();
        foreach (var n in visibles)
        {
            var nr = new NotaRow { N = n };
            foreach (var (casilla, nombre) in n.Fotos)
            {
                var f = new FotoMini { NotaId = n.Id, Casilla = casilla, Nombre = nombre, Fecha = nr.Fecha };
                // Thumbnails already cached are reused at once; the rest are gathered for one
                // background batch.
                if (_minis.TryGetValue((n.Id, casilla), out var mini)) f.Mini = mini; else pendientes.Add(f);
                nr.Fotos.Add(f);
            }
            Notas.Add(nr);
        }
        // Levels 1 or below count as low and levels 3 or above as high, so out-of-range values
        // still fall into a bucket.
        LbBajas = visibles.Count(n => n.Importancia <= 1).ToString();
        LbMedias = visibles.Count(n => n.Importancia == 2).ToString();
        LbAltas = visibles.Count(n => n.Importancia >= 3).ToString();
        // Example: 5 of 12 notes visible gives "5 de 12 anotaciones"; with no filter cutting
        // anything, a single note reads "1 anotación"; an empty book gives "".
        LbResumen = _notasTodas.Count == 0
            ? ""
            : visibles.Count == _notasTodas.Count
                ? (visibles.Count == 1 ? "1 anotación" : $"{visibles.Count} anotaciones")
                : $"{visibles.Count} de {_notasTodas.Count} anotaciones";
        LbVacio = visibles.Count == 0;
        LbVacioTxt = _notasTodas.Count == 0 ? "El libro de esta obra aún no tiene anotaciones." : "Ninguna anotación calza con los filtros.";
        // Called on every filter pass, even with nothing pending, so that any older batch is
        // invalidated.
        CargarMinis(pendientes);
    }

    /// <summary>La foto encogida para la grilla y el cuadro grande (decodificada de los bytes de la base).</summary>
    public static Bitmap Miniatura(byte[] bytes, int ancho = 220)
    {
        // Missing, empty or undecodable bytes give null, so callers simply show no image.
        if (bytes == null || bytes.Length == 0) return null;
        try
        {
            using var ms = new MemoryStream(bytes);
            // Decodes straight to the given width (220 by default), with height scaled to match,
            // instead of loading the full-size image.
            return Bitmap.DecodeToWidth(ms, ancho, BitmapInterpolationMode.HighQuality);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Las miniaturas se piden a la base aparte, en segundo plano, para no congelar la lista.
    /// Van llegando en una tanda aparte; si mientras tanto cambió el filtro, la tanda vieja se descarta sin pedir nada.</summary>
    private void CargarMinis(List<FotoMini> pendientes)
    {
        // The counter goes up before the empty check, so a batch still running from an earlier
        // filter stops at its next check even when the new pass needs nothing.
        var tanda = ++_tandaMinis;
        if (pendientes.Count == 0)
            return;
        Task.Run(() =>
        {
            foreach (var f in pendientes)
            {
                // Checked before each fetch: once a newer batch exists, the remaining photos of
                // this one are not requested.
                if (tanda != _tandaMinis)
                    return;
                Bitmap bmp;
                // A failed read or decode just leaves that thumbnail empty.
                try { bmp = Miniatura(ObrasService.Foto(f.NotaId, f.Casilla)); }
                catch { bmp = null; }
                if (bmp != null)
                    Dispatcher.UIThread.Post(() => { _minis[(f.NotaId, f.Casilla)] = bmp; f.Mini = bmp; });
            }
        });
    }

    private void AvisarFotos()
    {
        // These properties are computed from NFotos, so their change notices are raised by hand
        // after every add or remove.
        OnPropertyChanged(nameof(NHayFotos));
        OnPropertyChanged(nameof(NPuedeAdjuntar));
        OnPropertyChanged(nameof(NFotosTxt));
    }

    /// <summary>Archivos elegidos para la nota nueva: se validan de a uno y el aviso nombra lo que sobró.</summary>
    public void AdjuntarFotos(IReadOnlyList<(byte[] Bytes, string Nombre)> elegidas)
    {
        // Fills the new note's list; a warning about skipped files does not undo the ones already
        // added.
        var aviso = SumarFotos(NFotos, elegidas);
        AvisarFotos();
        if (aviso != null)
            AvisoFicha(aviso, error: true);
    }

    /// <summary>Agrega las elegidas a la lista dada (hasta su cupo): lo que sobra o pesa de más no viaja.
    /// Devuelve el aviso para la ventanilla (null = listo).</summary>
    private static string SumarFotos(ObservableCollection<FotoAdjunta> lista,
        IReadOnlyList<(byte[] Bytes, string Nombre)> elegidas)
    {
        int pesadas = 0, de_mas = 0;
        foreach (var (bytes, nombre) in elegidas)
        {
            // Oversized files are skipped before the capacity check. Example: 2 already attached
            // and 3 small files chosen add one file and count 2 left out.
            if (bytes.Length > 4 * 1024 * 1024) { pesadas++; continue; }
            if (lista.Count >= 3) { de_mas++; continue; }
            // The thumbnail is decoded right away so the form can show it.
            lista.Add(new FotoAdjunta { Bytes = bytes, Nombre = nombre, Mini = Miniatura(bytes) });
        }
        // Only one message is returned; the oversize warning takes precedence over the left-out
        // count.
        if (pesadas > 0)
            return pesadas == 1
                ? "Una imagen pesa más de 4 MB: achícala antes de adjuntarla."
                : $"{pesadas} imágenes pesan más de 4 MB: achícalas antes de adjuntarlas.";
        if (de_mas > 0)
            return "Una anotación lleva 3 imágenes como máximo: " +
                   (de_mas == 1 ? "una quedó fuera." : $"{de_mas} quedaron fuera.");
        return null;
    }

    public void QuitarFotoNueva(FotoAdjunta f) { NFotos.Remove(f); AvisarFotos(); }

    [RelayCommand] private void AgregarNota()
    {
        if (Obra is null) return;
        if (!PuedeEditar) { AvisoFicha("Escribir en el libro de obra pide el permiso «Presupuesto, avance y gastos».", error: true); return; }
        // The attached photos go as (bytes, name) pairs with the note in one call.
        var aviso = ObrasService.AgregarNota(Obra.Id, NFecha ?? DateTime.Today, NTexto, NTipo, NImportancia.Nivel,
            NFotos.Select(f => (f.Bytes, f.Nombre)).ToList());
        if (aviso != null) { AvisoFicha(aviso, error: true); return; }
        // Resets the form to its defaults. Reloading the logbook for the same work only widens the
        // date range, so the new note shows up.
        NTexto = ""; NFotos.Clear(); AvisarFotos();
        NTipo = ObrasService.TiposNota[0];
        NImportancia = ImportanciaItem.Niveles[0];
        CargarBitacora();
        AvisoFicha("Grabado en el libro de obra.", error: false);
    }

    /// <summary>Abre la foto original de la base en el visor de imágenes del dispositivo.</summary>
    public void VerFoto(FotoMini f)
    {
        // Fetches the full stored photo, not the cached thumbnail; with no bytes nothing happens.
        var bytes = ObrasService.Foto(f.NotaId, f.Casilla);
        if (bytes == null) return;
        var ext = Path.GetExtension(f.Nombre);
        // The file name is built from the work code and the note date, plus "(n)" for slots above
        // 1. The extension is .jpg when the stored name has none.
        var destino = Carpetas.RutaLibre($"Foto obra {Obra?.Codigo} {f.Fecha}" + (f.Casilla > 1 ? $" ({f.Casilla})" : ""), ext.Length > 0 ? ext : ".jpg");
        File.WriteAllBytes(destino, bytes);
        OrdenesProduccionViewModel.AbrirArchivo(destino);
    }

    public void QuitarNota(NotaRow n)
    {
        if (!PuedeEditar) return;
        // No confirmation is asked, and the service result is not checked before reloading.
        ObrasService.QuitarNota(n.N.Id);
        CargarBitacora();
    }

    // --- Ficha del estado de pago ---------------------------------------------------------------
    public bool EpSinAdjuntos => EpAdjuntos.Count == 0;
    public bool EpSinHistorial => EpHistorial.Count == 0;

    public string EpFichaTitulo => EpFicha == null ? "" : "Estado de pago " + EpFicha.Numero + " · avance al " + EpFicha.Fecha;

    public string EpFacturaTxt
    {
        get
        {
            var e = EpFicha?.E;
            if (e is null) return "";
            // Facturado means the invoice exists as a sale. A number without it was typed by hand,
            // which is why the text is marked that way.
            if (e.Facturado) return "Factura N° " + e.Factura;
            return e.Factura.Length > 0 ? "Factura N° " + e.Factura + " (anotada a mano)" : "Sin factura";
        }
    }

    public string EpFacturaDetalle
    {
        get
        {
            var e = EpFicha?.E;
            if (e is null) return "";
            if (e.Facturado)
                return e.VentaEstadoPago == "PAGADO" ? "Pagada en Cobranza." : "A crédito: su pago se registra en Cobranza o Consulta Venta.";
            if (e.Estado == "ANULADO") return "El estado de pago está anulado.";
            return e.Factura.Length > 0
                ? "El N° se anotó a mano: la factura no está como venta en Consulta Venta."
                : "Aún no se emite su factura.";
        }
    }

    public string EpPagoTxt
    {
        get
        {
            var e = EpFicha?.E;
            if (e is null) return "";
            // Adds the payment date (dd-MM-yyyy) and the payment method only when they are
            // present.
            if (e.Pagado)
                return "Pagado" + (e.FechaPago is DateTime fp ? $" el {fp:dd-MM-yyyy}" : "") +
                       (e.FormaPago.Length > 0 ? " · " + e.FormaPago : "");
            return e.Estado == "ANULADO" ? "Anulado" : "Por cobrar";
        }
    }

    public bool EpTieneFactura => EpFicha?.E.Facturado ?? false;
    public bool EpPuedeFacturar => (EpFicha?.PuedeFacturar ?? false) && PuedeCobrar;
    public bool EpPuedeNotas => EpTieneFactura && PuedeCobrar;
    public bool EpCambioEsPago => EpCambioEstado == "Pagado";

    /// <summary>
    /// Help text for the target state picked in the change dialog. "Emitido" is explained as
    /// undoing a payment when the current state is PAGADO, and as counting the state again
    /// otherwise.
    /// </summary>
    public string EpCambioAyuda => EpCambioEstado switch
    {
        "Pagado" => "Anota cuándo y con qué pagó el mandante.",
        "Emitido" => EpFicha?.E.Estado == "PAGADO"
            ? "Deshace el pago: el estado de pago vuelve a quedar por cobrar."
            : "Vuelve a contar este estado de pago (se revisa que el avance todavía lo cubra).",
        "Anulado" => "Lo cobrado vuelve a quedar por cobrar y el avance se puede corregir. Si tiene factura, primero se anula con nota de crédito.",
        _ => ""
    };

    /// <summary>Lo entrega la vista: abre el selector de archivos y devuelve los documentos elegidos.</summary>
    public Func<Task<List<(byte[] Bytes, string Nombre)>>> ElegirArchivosEp { get; set; }

    /// <summary>
    /// Clears any earlier message before loading, then shows the card.
    /// </summary>
    public void AbrirEpFicha(EstadoPagoRow e)
    {
        if (Obra is null) return;
        EpFicha = e;
        EpFichaError = "";
        CargarEpFicha();
        EpFichaAbierta = true;
    }

    private void CargarEpFicha()
    {
        if (Obra is null || EpFicha == null)
            return;
        // Reloads every payment state of the work to get a fresh copy and to find the highest
        // number still in force. For example, states 1, 2 and 4 in force give 4; none in force
        // gives 0.
        var lista = ObrasService.EstadosPago(Obra.Id);
        var ultimoVigente = lista.Where(x => x.Vigente).Select(x => x.Numero).DefaultIfEmpty(0L).Max();
        var fresco = lista.FirstOrDefault(x => x.Id == EpFicha.E.Id);
        // If the state is no longer listed, the row already shown is kept as it was.
        if (fresco != null)
            EpFicha = new EstadoPagoRow { E = fresco, EsUltimoVigente = fresco.Numero == ultimoVigente };

        EpFichaLineas.Clear();
        foreach (var l in EpFicha.E.Lineas)
            EpFichaLineas.Add(new LineaEpRow { L = l });
        EpAdjuntos.Clear();
        foreach (var a in ObrasService.AdjuntosEp(EpFicha.E.Id))
            EpAdjuntos.Add(new AdjuntoEpRow { A = a });
        EpHistorial.Clear();
        foreach (var h in ObrasService.HistorialEp(EpFicha.E.Id))
            EpHistorial.Add(new EventoEpRow { E = h });

        // These properties are all derived from EpFicha and the lists, so their change notices
        // must be raised after each reload.
        foreach (var p in new[] { nameof(EpFichaTitulo), nameof(EpFacturaTxt), nameof(EpFacturaDetalle), nameof(EpPagoTxt),
                     nameof(EpTieneFactura), nameof(EpPuedeFacturar), nameof(EpPuedeNotas), nameof(EpSinAdjuntos), nameof(EpSinHistorial) })
            OnPropertyChanged(p);
    }

    private void AvisoEp(string texto, bool error)
    {
        EpFichaErrorEsError = error;
        EpFichaError = texto;
    }

    /// <summary>
    /// Also closes the state-change dialog so it is not left open behind a closed card.
    /// </summary>
    [RelayCommand] private void CerrarEpFicha()
    {
        EpFichaAbierta = false;
        EpCambioAbierto = false;
    }

    [RelayCommand] private void VerEpPdf()
    {
        if (EpFicha != null)
            VerEp(EpFicha);
    }

    [RelayCommand] private async Task VerFacturaEp()
    {
        // Only a state with a linked sale (VentaId) has an invoice document to open.
        if (EpFicha?.E.VentaId is not long ventaId) { AvisoEp("Este estado de pago no tiene factura emitida.", true); return; }
        var (ruta, error) = await DocumentoVenta.ArchivoAsync(ventaId);
        if (ruta == null)
        {
            AvisoEp((error ?? "No se encontró el documento.") + " Ábrela en Consulta Venta para traerla del SII.", true);
            return;
        }
        OrdenesProduccionViewModel.AbrirArchivo(ruta);
    }

    /// <summary>Lleva a Consulta Venta con la factura del estado de pago; nota = tipo de documento a emitir (0 = solo abrirla).</summary>
    private void IrAFactura(int nota)
    {
        if (EpFicha?.E.VentaId is not long ventaId) { AvisoEp("Este estado de pago no tiene factura emitida.", true); return; }
        if (_irA == null)
        {
            AvisoEp("Ábrela en Ventas → Consulta Venta: factura N° " + EpFicha.E.Factura + ".", false);
            return;
        }
        ConsultaVentasViewModel.VentaAlEntrar = ventaId;
        ConsultaVentasViewModel.NotaAlEntrar = nota;
        // The intent is recorded for this payment state before both cards close and the view
        // changes.
        ObrasService.RegistrarIntencionNota(EpFicha.E.Id, nota);
        EpFichaAbierta = false;
        FichaAbierta = false;
        _irA("Consulta Venta");
    }

    [RelayCommand] private void AbrirFacturaEnVentas() => IrAFactura(0);

    [RelayCommand] private void NotaCreditoEp() => IrAFactura(61);

    [RelayCommand] private void NotaDebitoEp() => IrAFactura(56);

    [RelayCommand] private void FacturarDesdeFicha()
    {
        if (EpFicha == null) return;
        EpFichaAbierta = false;
        // The card is closed first, then billing runs for the same row.
        FacturarEp(EpFicha);
    }

    [RelayCommand] private async Task AdjuntarEp()
    {
        if (EpFicha == null || ElegirArchivosEp == null) return;
        if (!PuedeCobrar) { AvisoEp("Adjuntar documentos pide el permiso «Estados de pago».", true); return; }
        // Each chosen file is attached separately. Failures are collected by file name and the
        // others still go through; the card is reloaded in every case.
        var elegidos = await ElegirArchivosEp();
        var errores = new List<string>();
        foreach (var (bytes, nombre) in elegidos)
        {
            var fallo = ObrasService.AdjuntarEp(EpFicha.E.Id, nombre, bytes);
            if (fallo != null)
                errores.Add(nombre + ": " + fallo);
        }
        CargarEpFicha();
        if (errores.Count > 0)
            AvisoEp(string.Join(" ", errores), true);
        else if (elegidos.Count > 0)
            AvisoEp(elegidos.Count == 1 ? "Documento adjuntado." : $"{elegidos.Count} documentos adjuntados.", false);
    }

    public void AbrirAdjuntoEp(AdjuntoEpRow a)
    {
        var datos = ObrasService.AdjuntoEpDatos(a.A.Id);
        // The attachment may have been removed since the card was loaded.
        if (datos is null) { AvisoEp("El documento ya no está.", true); return; }
        var (nombre, bytes) = datos.Value;
        var ext = Path.GetExtension(nombre);
        // The stored name keeps its extension, with .pdf as the default.
        var destino = Carpetas.RutaLibre(Path.GetFileNameWithoutExtension(nombre), ext.Length > 0 ? ext : ".pdf");
        File.WriteAllBytes(destino, bytes);
        OrdenesProduccionViewModel.AbrirArchivo(destino);
    }

    public void QuitarAdjuntoEp(AdjuntoEpRow a)
    {
        if (!PuedeCobrar) return;
        // Confirmar gets the title, the question, the success text and an action that returns an
        // error message or null. The card reloads whether or not the removal succeeded.
        Confirmar("Quitar documento", "¿Quitar «" + a.Nombre + "» del estado de pago? Queda registrado en la auditoría.", "Documento quitado.",
            () =>
            {
                var fallo = ObrasService.QuitarAdjuntoEp(a.A.Id);
                CargarEpFicha();
                return fallo;
            });
    }
}
