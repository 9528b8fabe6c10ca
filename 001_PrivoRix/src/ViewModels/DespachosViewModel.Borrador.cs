/*
 * Keeps the manifest draft: a set of entry keys in _borrador, cached line data in _datosBorrador
 * and dropped entries in _caidasBorrador, written out with GuardarBorrador after each change.
 * ActualizarSeleccion rebuilds every summary text and flag from Lineas and the marked lines, and
 * most actions end by calling it. Before anything is generated, DepurarBorrador checks the draft
 * with DespachoBorrador.Revisar, prunes lines that can no longer be dispatched and returns the
 * valid ones to DespachoService. After a successful run the draft is cleared, Lineas is reloaded,
 * and the history is reloaded only if it was loaded before. The file also covers the history list,
 * manifest printing and the dispatch sheet, whose content rows report mark and removal changes
 * back through callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Despachos: las líneas de la bandeja «Por despachar» se juntan en un borrador de manifiesto.
/// De ahí se genera un despacho o un retiro en local, se imprime el manifiesto, se descarga cada
/// PDF y se marca la entrega de cada línea.
/// </summary>
public partial class DespachosViewModel : ViewModelBase, IEnVivo, IRefrescable
{

    private void ActualizarSeleccion()
    {
        // Only lines whose Puede is true count as pending; the rest cannot be marked.
        int pendientes = Lineas.Count(l => l.Puede);
        // The marked set is read once, so every summary below is built from the same lines.
        var marcadas = Elegidas;
        _marcandoTodas = true;
        // The header check is true only when at least one line can be marked and all of them are.
        // With no pending lines it stays false, so an empty list never shows as fully checked.
        // _marcandoTodas is raised around the assignment to flag it as a change made by code.
        MarcaGlobal = pendientes > 0 && Lineas.Where(l => l.Puede).All(l => l.Marcada);
        _marcandoTodas = false;
        HayPendientes = pendientes > 0;
        // The profile name is added only when PerfilActivoId is above zero.
        ResumenLineas = $"{Lineas.Count.ToString("N0", InvComun.Cl)} línea(s) · {pendientes.ToString("N0", InvComun.Cl)} pendiente(s)" +
                        (PerfilActivoId > 0 ? $" · perfil «{PerfilRepartoSel?.Nombre}»" : "");
        // For example, 3 marked lines from sales 10 and 12 with subtotals 1000, 2500 and 500 give
        // "3 seleccionada(s) de 2 documento(s)" and the total 4000 formatted by InvComun.N0. No
        // marks give an empty text.
        ResumenSeleccion = marcadas.Count == 0 ? ""
            : $"{marcadas.Count} seleccionada(s) de {marcadas.Select(l => l.VentaId).Distinct().Count()} documento(s) · " +
              $"${InvComun.N0(marcadas.Sum(l => l.Subtotal))}";
        HaySeleccion = marcadas.Count > 0;

        // Case-insensitive comparison in the InvComun.Cl culture, so "Temuco" and "TEMUCO" count
        // as one client or city.
        var cmp = StringComparer.Create(InvComun.Cl, true);
        int clientes = marcadas.Select(l => l.RazonSocial).Distinct(cmp).Count();

        // Draft entries without a marked line are reported as no longer available. For example, 5
        // draft entries with 3 marked lines give 2.
        int caidos = _borrador.Count - marcadas.Count;
        HayBorrador = _borrador.Count > 0;
        ResumenBorrador = _borrador.Count == 0
            ? "Borrador del manifiesto vacío: marca líneas para armarlo. Lo que marques se conserva " +
              "aunque cambies de perfil, filtros o fechas."
            : $"Borrador del manifiesto: {marcadas.Count} línea(s) · {clientes} cliente(s) · " +
              $"${InvComun.N0(marcadas.Sum(l => l.Subtotal))}";
        // A line with an empty city is grouped under "Sin ciudad". Cities are de-duplicated and
        // sorted with the same case-insensitive comparer.
        var ciudades = marcadas.Select(l => l.Ciudad.Length > 0 ? l.Ciudad : "Sin ciudad")
                              .Distinct(cmp).OrderBy(c => c, cmp).ToList();
        CiudadesBorrador = ciudades.Count == 0 ? "" : string.Join(", ", ciudades);
        HayCiudadesBorrador = ciudades.Count > 0;
        AvisoCaidasBorrador = caidos > 0 ? $"{caidos} ya no disponible(s): se quitan al generar" : "";
        HayCaidasBorrador = caidos > 0;
        TituloBorrador = $"Borrador del manifiesto ({_borrador.Count})";
    }

    [RelayCommand]
    private void VerBorrador()
    {
        // RevisarBorrador runs before LlenarBorrador, which builds the rows from _caidasBorrador
        // and _datosBorrador.
        RevisarBorrador();
        LlenarBorrador();
        BorradorAbierto = true;
    }

    [RelayCommand]
    private void CerrarBorrador() => BorradorAbierto = false;

    private void LlenarBorrador()
    {
        var cmp = StringComparer.Create(InvComun.Cl, true);
        BorradorFilas.Clear();
        // Dropped entries are indexed by entry key. ToDictionary throws if the same Entrada
        // appears twice.
        var caidas = _caidasBorrador.ToDictionary(c => c.Entrada);
        // A dropped entry keeps its data plus reason and description. Any other entry takes its
        // cached data, which can be null when nothing is cached for it. Unavailable rows
        // (Disponible false, key 0) sort before available ones, then by city with empty cities
        // keyed as "~", then by client and product.
        foreach (var f in _borrador.Select(e => caidas.GetValueOrDefault(e) is { } c
                                 ? new BorradorRow(e, c.Dato, c.Motivo, c.Descripcion)
                                 : new BorradorRow(e, _datosBorrador.GetValueOrDefault(e), ""))
                             .OrderBy(f => f.Disponible ? 1 : 0)
                             .ThenBy(f => f.Ciudad == "" ? "~" : f.Ciudad, cmp)
                             .ThenBy(f => f.RazonSocial, cmp)
                             .ThenBy(f => f.Producto, cmp))
            BorradorFilas.Add(f);
        MensajeBorrador = BorradorFilas.Count == 0
            ? "El borrador está vacío. Marca líneas en «Por despachar» para armarlo."
            : "";
    }

    public void QuitarDelBorrador(BorradorRow fila)
    {
        // The entry is removed from all three collections so they stay consistent. Then its lines
        // in the list are unmarked and the draft is saved.
        _borrador.Remove(fila.Entrada);
        _datosBorrador.Remove(fila.Entrada);
        _caidasBorrador.RemoveAll(c => c.Entrada == fila.Entrada);
        _marcandoTodas = true;
        foreach (var l in Lineas.Where(l => l.Clave == fila.Entrada)) l.Marcada = false;
        _marcandoTodas = false;
        GuardarBorrador();
        BorradorFilas.Remove(fila);
        // Only the single row is removed instead of rebuilding the list. When the last row goes,
        // the list is refilled so the empty-draft message appears.
        if (BorradorFilas.Count == 0)
            LlenarBorrador();   // muestra el mensaje de borrador vacío
        ActualizarSeleccion();
    }

    [RelayCommand]
    private void VaciarBorrador()
    {
        // An empty draft returns at once without asking for confirmation.
        if (_borrador.Count == 0) return;
        PedirConfirmacion("¿Vaciar el borrador del manifiesto?",
            $"Se quitan las {_borrador.Count} línea(s) del borrador. Las ventas siguen en " +
            "«Por despachar»; no se borra nada más.",
            "Sí, vaciar", destructiva: true, () =>
            {
                LimpiarBorrador();
                LlenarBorrador();
                Aviso("Borrador del manifiesto vaciado.", false);
            });
    }

    private void LimpiarBorrador()
    {
        // Clears the keys, cached data and dropped entries together, unmarks every visible line,
        // saves the now-empty draft and refreshes the summaries.
        _borrador.Clear();
        _datosBorrador.Clear();
        _caidasBorrador.Clear();
        _marcandoTodas = true;
        foreach (var l in Lineas) l.Marcada = false;
        _marcandoTodas = false;
        GuardarBorrador();
        ActualizarSeleccion();
    }

    /// <summary>
    /// Valida el borrador antes de generar. Quita solas las líneas que ya no se pueden
    /// despachar y devuelve las que sí se pueden, junto con el aviso de las quitadas.
    /// </summary>
    private (List<DespachoService.Linea> validas, string avisoCaidas) DepurarBorrador()
    {
        // The cache is rebuilt from scratch, keyed by Clave, so it holds only lines that are valid
        // right now.
        var r = DespachoBorrador.Revisar(_borrador);
        _datosBorrador.Clear();
        foreach (var l in r.Validas) _datosBorrador[l.Clave] = l;
        string aviso = "";
        // The draft is saved only when something was dropped. The warning lists the dropped lines
        // with TextoCaidas.
        if (r.Caidas.Count > 0)
        {
            foreach (var c in r.Caidas) _borrador.Remove(c.Entrada);
            GuardarBorrador();
            aviso = $"Se quitaron del borrador {r.Caidas.Count} línea(s) que ya no se pueden " +
                    $"despachar: {r.TextoCaidas}.";
        }
        // Dropped entries have just been removed from _borrador, so the list of dropped entries is
        // reset to empty.
        _caidasBorrador = new List<DespachoBorrador.Caida>();
        ActualizarSeleccion();
        return (r.Validas, aviso);
    }

    public void AbrirPdf(LineaDespachoRow fila)
    {
        // Fails when there is no path or when a message comes back. If the message is null, a
        // generic "no PDF" text is shown.
        var (ruta, msg) = FacturaAdjunta.Descargar(fila.VentaId, fila.Documento, false);
        if (ruta is null || msg is not null) { Aviso(msg ?? "Este documento no tiene PDF guardado.", true); return; }
        Plataforma.AbrirEnSistema(ruta);
        Aviso($"Documento guardado en {Carpetas.DescargasNombre}: {System.IO.Path.GetFileName(ruta)}");
    }


    // ===== Generar despacho =====

    [RelayCommand]
    private void AbrirGenerar()
    {
        // Clears the pickup flag before the shared opening step; AbrirRetiro sets it to true
        // instead.
        GenerarEsRetiro = false;
        AbrirGenerarInterno();
    }

    private void AbrirGenerarInterno()
    {
        // The draft is checked when the dialog opens. If nothing is valid, a warning is shown,
        // with the dropped-lines text when there is one, and the dialog stays closed.
        var (validas, avisoCaidas) = DepurarBorrador();
        if (validas.Count == 0)
        {
            Aviso(avisoCaidas.Length > 0
                ? $"Ninguna línea del borrador se puede despachar. {avisoCaidas}"
                : "Selecciona al menos una línea.", true);
            return;
        }
        // For example, 4 valid lines from 2 sales with subtotals summing to 12000 give "4 línea(s)
        // de 2 documento(s)" and $ with 12000 formatted by InvComun.N0.
        GenerarResumen = $"{validas.Count} línea(s) de {validas.Select(l => l.VentaId).Distinct().Count()} " +
                         $"documento(s) · " +
                         $"${InvComun.N0(validas.Sum(l => l.Subtotal))}";
        var cmp = StringComparer.Create(InvComun.Cl, true);
        // Lines are grouped by city case-insensitively, with distinct clients counted per city,
        // for example "Osorno: 2 cliente(s) · Temuco: 1 cliente(s)".
        GenerarCiudades = string.Join(" · ",
            validas.GroupBy(l => l.Ciudad.Length > 0 ? l.Ciudad : "Sin ciudad", cmp)
                   .OrderBy(g => g.Key, cmp)
                   .Select(g => $"{g.Key}: {g.Select(l => l.RazonSocial).Distinct(cmp).Count()} cliente(s)"));
        GenerarAvisoCaidas = avisoCaidas;
        // A date chosen earlier is kept; today is used only when no date is set.
        GenerarFecha   ??= DateTime.Today;
        EstadoGenerar  = "";
        GenerarAbierto = true;
    }

    [RelayCommand]
    private void CancelarGenerar() => GenerarAbierto = false;

    public string GenerarTitulo      => GenerarEsRetiro ? "Retiro en local (entregar sin despacho)" : "Generar despacho";
    public string GenerarFechaTexto      => GenerarEsRetiro ? "Fecha de entrega" : "Fecha de despacho";
    public string GenerarResponsableTexto => GenerarEsRetiro ? "Quién retiró (opcional)" : "Responsable / chofer";
    public string GenerarBotonTexto       => GenerarEsRetiro ? "Marcar entregado" : "Generar despacho";

    [RelayCommand]
    private void AbrirRetiro()
    {
        GenerarEsRetiro = true;
        AbrirGenerarInterno();
        // A pickup always starts on today's date, but only if the dialog actually opened.
        if (GenerarAbierto) GenerarFecha = DateTime.Today;
    }

    [RelayCommand]
    private void ConfirmarGenerar()
    {
        // The draft is checked again at confirm time, so lines that became unavailable while the
        // dialog was open are dropped before the ids are sent.
        var (validas, avisoCaidas) = DepurarBorrador();
        // Warnings from opening and from confirming are joined, and empty ones are skipped.
        string todosLosAvisos = string.Join(" ",
            new[] { GenerarAvisoCaidas, avisoCaidas }.Where(a => a.Length > 0));
        if (validas.Count == 0)
        {
            EstadoGenerar = "Ninguna línea del borrador se puede despachar." +
                            (avisoCaidas.Length > 0 ? " " + avisoCaidas : "");
            return;
        }
        var ids = validas.Select(l => l.DetId).ToList();
        if (!GenerarEsRetiro)
        {
            var (despId, numero, agregadas, omitidas, fallaRuta) =
                DespachoService.Crear(ids, GenerarFecha ?? DateTime.Today,
                    GenerarResponsable, GenerarVehiculo, GenerarObs);
            // The dialog stays open with the failure text only when a failure is reported and no
            // dispatch id came back.
            if (fallaRuta is not null && despId == 0)
            {
                EstadoGenerar = fallaRuta;
                return;
            }
            // The form fields and the draft are cleared before Lineas is reloaded. The history is
            // reloaded only if CargarHistorial has already run once.
            GenerarAbierto      = false;
            GenerarResponsable  = "";
            GenerarVehiculo     = "";
            GenerarObs          = "";
            GenerarAvisoCaidas  = "";
            LimpiarBorrador();
            CargarLineas();
            if (_historialCargado) CargarHistorial();
            DespachoListo(despId, numero, agregadas, omitidas, agregado: false, todosLosAvisos);
            return;
        }
        var (retiroId, numeroRetiro, entregadas, noIncluidas, falla) =
            DespachoService.EntregarSinDespacho(ids, GenerarFecha ?? DateTime.Today,
                GenerarResponsable, GenerarObs);
        // Same rule as for a dispatch: the dialog stays open only for a failure with id 0.
        if (falla is not null && retiroId == 0)
        {
            EstadoGenerar = falla;
            return;
        }
        GenerarAbierto      = false;
        GenerarResponsable  = "";
        GenerarVehiculo     = "";
        GenerarObs          = "";
        GenerarAvisoCaidas  = "";
        LimpiarBorrador();
        CargarLineas();
        if (_historialCargado) CargarHistorial();
        // A failure that came with a non-zero id replaces the summary and is shown as an error.
        // Otherwise the text reports delivered lines, lines not included and any warnings.
        Aviso(falla ?? ($"{entregadas} línea(s) quedaron entregadas (retiro en local, N° {numeroRetiro} en el " +
              $"historial)." + (noIncluidas > 0 ? $" {noIncluidas} no se incluyeron: ya estaban en un " +
              "despacho o su documento fue anulado." : "") +
              (todosLosAvisos.Length > 0 ? " " + todosLosAvisos : "")), falla is not null);
    }

    /// <summary>Agrega las líneas del borrador a un despacho ya abierto.</summary>
    public void AgregarA(DespachoService.Abierto destino)
    {
        // Checks for an empty draft first, so the prune and its save do not run for nothing.
        if (_borrador.Count == 0) { Aviso("Selecciona al menos una línea.", true); return; }
        var (validas, avisoCaidas) = DepurarBorrador();
        if (validas.Count == 0)
        {
            Aviso($"Ninguna línea del borrador se puede despachar. {avisoCaidas}", true);
            return;
        }
        // Passing destino.Id adds the lines to that open dispatch. Today's date and empty
        // responsible, vehicle and notes are sent.
        var (despId, numero, agregadas, omitidas, fallaRuta) =
            DespachoService.Crear(validas.Select(l => l.DetId).ToList(), DateTime.Today,
                "", "", "", destino.Id);
        // Here any failure text cancels the operation, even if an id came back, and the draft is
        // kept.
        if (fallaRuta is not null)
        {
            Aviso(fallaRuta + (avisoCaidas.Length > 0 ? " " + avisoCaidas : ""), true);
            return;
        }
        LimpiarBorrador();
        CargarLineas();
        if (_historialCargado) CargarHistorial();
        DespachoListo(despId, numero, agregadas, omitidas, agregado: true, avisoCaidas);
    }

    // ===== Despacho generado =====

    private void DespachoListo(long id, long numero, int agregadas, int omitidas, bool agregado,
                               string avisoCaidas = "")
    {
        // The id is stored so ManifiestoListo prints this dispatch.
        _listoId      = id;
        ListoTitulo   = agregado ? "Líneas agregadas" : "Despacho generado";
        string t      = $"{agregadas} línea(s) {(agregado ? "agregadas al" : "en el")} despacho N° {numero}";
        // Lines the service skipped are explained. Otherwise the sentence simply ends with a
        // period.
        if (omitidas > 0)
            t += $". {omitidas} no se incluyeron porque ya estaban en otro despacho o su " +
                 "documento fue anulado.";
        else
            t += ".";
        ListoTexto    = t + (avisoCaidas.Length > 0 ? " " + avisoCaidas : "");
        EstadoListo   = "";
        Aviso(ListoTexto);
        ListoAbierto  = true;
    }

    [RelayCommand]
    private void CerrarListo() => ListoAbierto = false;


    /// <summary>Imprime el manifiesto del despacho recién generado. Si no se pudo, el aviso
    /// queda abierto con el motivo.</summary>
    [RelayCommand]
    private void ManifiestoListo()
    {
        // On failure the result dialog stays open and shows the reason in EstadoListo.
        var (ok, msg) = ImprimirManifiesto(_listoId);
        if (!ok) { EstadoListo = msg; return; }
        ListoAbierto = false;
        Aviso(msg);
    }

    // ===== Historial =====

    // La búsqueda del historial se dispara sola al terminar de teclear.
    private void AlTerminarDeTeclearHist(object? sender, EventArgs e)
    {
        // Stopping the timer makes one pause trigger one search.
        _tecladoHist?.Stop();
        CargarHistorial();
    }

    [RelayCommand]
    public void CargarHistorial()
    {
        // Stops any pending typing timer so the search does not run twice. Marks the history as
        // loaded so later generations keep it up to date.
        _tecladoHist?.Stop();
        _historialCargado = true;
        try
        {
            Historial.Clear();
            // Default range is 60 days back to 30 days ahead. With no state selected, an empty
            // string is passed.
            foreach (var r in DespachoService.Historial(
                         HistDesde ?? DateTime.Today.AddDays(-60),
                         HistHasta ?? DateTime.Today.AddDays(30),
                         EstadoHistorialSel?.Valor ?? "", BuscarHistorial))
                Historial.Add(new DespachoRow(r));
            MensajeHistorial = Historial.Count == 0 ? "No hay despachos con estos filtros." : "";
            MensajeHistorialEsError = false;
        }
        catch (Exception ex)
        {
            // On error the list is emptied and the message is flagged as an error instead of
            // showing stale rows.
            Historial.Clear();
            MensajeHistorial = $"No se pudo cargar: {ex.Message}";
            MensajeHistorialEsError = true;
        }
    }

    // ===== Manifiesto / PDFs =====

    public (bool ok, string msg) ImprimirManifiesto(long despachoId)
    {
        try
        {
            // Any exception while building or opening the PDF becomes a (false, message) result
            // instead of propagating.
            var ruta = DespachoManifiestoPdf.Generar(despachoId);
            OrdenesProduccionViewModel.AbrirArchivo(ruta);
            return (true, $"Manifiesto guardado en {Carpetas.DescargasNombre}: {System.IO.Path.GetFileName(ruta)}");
        }
        catch (Exception ex) { return (false, "No se pudo generar el manifiesto: " + ex.Message); }
    }

    public void ManifiestoFila(DespachoRow fila)
    {
        var (ok, msg) = ImprimirManifiesto(fila.Id);
        Aviso(msg, !ok);
    }

    // ===== Ficha del despacho =====

    /// <summary>Si el despacho no se puede editar, todo queda de solo lectura.</summary>
    public bool FichaBloqueada   => !FichaEditable;
    /// <summary>
    /// Returns 0 while no sheet is loaded.
    /// </summary>
    public long FichaId   => _ficha?.Id ?? 0;

    public void AbrirFicha(DespachoRow fila) => AbrirFicha(fila.Id);

    public void AbrirFicha(long id)
    {
        var (cab, lineas, bloqueo) = DespachoService.Detalle(id);
        if (cab == null) { Aviso("No se pudo abrir el despacho: " + bloqueo, true); return; }
        PintarDatos(cab, bloqueo);
        // A freshly opened sheet starts with no removed lines.
        LlenarContenido(lineas, new HashSet<long>());
        EstadoFicha     = "";
        ConfirmarAbierto = false;
        FichaAbierta     = true;
    }

    private void PintarDatos(DespachoService.Cabecera cab, string bloqueo)
    {
        _ficha              = cab;
        FichaTitulo         = $"Despacho N° {cab.Numero}";
        // Fields are editable only when there is no lock reason. Delivery marks stay editable
        // unless the state is "ANULADO", and the lock text then tells the user so.
        FichaEditable       = bloqueo == "";
        FichaEntregaEditable = cab.Estado != "ANULADO";
        FichaBloqueo        = bloqueo == "" ? ""
            : "Solo lectura: " + bloqueo + (FichaEntregaEditable
                ? " Igual puedes marcar la entrega de cada línea o quitarla del despacho, aquí abajo."
                : "");
        FichaFecha          = cab.FechaDespacho;
        // An unknown state falls back to the first option in EstadosFicha.
        FichaEstadoSel      = EstadosFicha.FirstOrDefault(e => e.Valor == cab.Estado) ?? EstadosFicha[0];
        FichaResponsable    = cab.Responsable;
        FichaVehiculo       = cab.Vehiculo;
        FichaObs            = cab.Observaciones;
    }

    /// <summary>
    /// Vuelve a leer el despacho sin cerrar la ficha; si sigue editable conserva las líneas
    /// quitadas. Devuelve el estado que tenía antes de leerlo.
    /// </summary>
    private string RefrescarFicha()
    {
        // Returns the previous state so the caller can pass it to TextoCambioEstado.
        if (_ficha == null) return "";
        string antes = _ficha.Estado;
        var (cab, lineas, bloqueo) = DespachoService.Detalle(_ficha.Id);
        // If the dispatch can no longer be read, the sheet is closed.
        if (cab == null) { FichaAbierta = false; return antes; }
        bool editable = bloqueo == "";
        // Lines removed by the user are kept only while the dispatch is still editable. A locked
        // dispatch shows its real content.
        var quitadas = editable
            ? Contenido.Where(c => c.Quitada).Select(c => c.LineaId).ToHashSet()
            : new HashSet<long>();
        // The header is repainted only when state or editability changed, so values typed into the
        // header fields are not overwritten.
        if (cab.Estado != antes || editable != FichaEditable) PintarDatos(cab, bloqueo);
        LlenarContenido(lineas, quitadas);
        return antes;
    }

    /// <summary>
    /// Texto que explica el cambio de estado del despacho; vacío si el estado no cambió.
    /// </summary>
    public static string TextoCambioEstado(string antes, string ahora) =>
        ahora.Length == 0 || ahora == antes ? "" : ahora switch
        {
            "EN RUTA"   => "Le quedan líneas pendientes: el despacho volvió a «En ruta».",
            "ENTREGADO" => "Todas sus líneas quedaron entregadas: el despacho quedó «Entregado».",
            "ANULADO"   => "El despacho quedó «Anulado» y sus líneas vuelven a «Por despachar».",
            _ => $"El despacho quedó «{DespachoService.EstadoTexto(ahora)}»."
        };

    private void LlenarContenido(List<DespachoService.LineaDespacho> lineas, HashSet<long> quitadas)
    {
        // _marcandoEntrega stops each row's AlMarcar from recalculating during the fill; a single
        // ActualizarEntrega runs at the end.
        _marcandoEntrega = true;
        Contenido.Clear();
        foreach (var l in lineas)
        {
            var fila = new ContenidoDespachoRow(l, FichaEditable, FichaEntregaEditable)
            {
                Quitada = quitadas.Contains(l.LineaId)
            };
            // Removing or restoring a line updates the visible count and the delivery state.
            fila.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ContenidoDespachoRow.Quitada))
                {
                    ContarContenido();
                    ActualizarEntrega();
                }
            };
            fila.AlMarcar = () => { if (!_marcandoEntrega) ActualizarEntrega(); };
            Contenido.Add(fila);
        }
        _marcandoEntrega = false;
        ContarContenido();
        ActualizarEntrega();
    }

    /// <summary>
    /// Removed lines are left out of the count.
    /// </summary>
    private void ContarContenido() =>
        FichaContenidoTitulo = $"Contenido ({Contenido.Count(c => !c.Quitada)})";

    /// <summary>Alterna la entrega de la línea, si se puede marcar.</summary>
    public void AlternarEntrega(ContenidoDespachoRow fila)
    {
        // Does nothing for rows that cannot be marked.
        if (fila.Marcable) fila.Marcada = !fila.Marcada;
    }
}
