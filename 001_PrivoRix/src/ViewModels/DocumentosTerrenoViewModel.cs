using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Los estados de avance (protocolos) y los Procedimientos (plantillas).
/// </summary>
public partial class DocumentosTerrenoViewModel : ViewModelBase
{
    /// <summary>
    /// The tab switch: its change handler notifies the dependent texts, clears the selection and
    /// reloads the list.
    /// </summary>
    [ObservableProperty] private bool _verProcedimientos;
    [ObservableProperty] private DocumentoTarjeta? _elegida;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    /// <summary>
    /// Read from the session on each access; the constructor copies it once into Adjuntos, so the
    /// attachments panel does not follow later changes.
    /// </summary>
    public bool PuedeEditar => Session.HasPerm("terr_editar");

    public DocumentosTerrenoViewModel()
    {
        Adjuntos.PuedeEditar = PuedeEditar;
        // Reloading after an attachment change refreshes the document count shown in each card's
        // Detalle.
        Adjuntos.AlCambiar = () => Cargar();
        Cargar();
    }

    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    partial void OnVerProcedimientosChanged(bool value)
    {
        OnPropertyChanged(nameof(VerProtocolos));
        OnPropertyChanged(nameof(TextoNuevo));
        OnPropertyChanged(nameof(TituloLista));
        OnPropertyChanged(nameof(VacioLista));
        // Clearing the selection first makes Cargar see id 0, so a protocol id is never matched
        // against a procedure card with the same number; the first card of the new tab is chosen
        // instead.
        Elegida = null;
        Cargar();
    }
    public bool VerProtocolos => !VerProcedimientos;
    /// <summary>«Nuevo estado de avance» / «Nuevo procedimiento»: <c>NuevoCommand</c> crea
    /// según la pestaña elegida, y el botón lo dice.</summary>
    public string TextoNuevo => VerProcedimientos ? "Nuevo procedimiento" : "Nuevo estado de avance";
    public string TituloLista => VerProcedimientos ? "Procedimientos" : "Estados de avance";
    public string VacioLista => VerProcedimientos
        ? "Todavía no hay procedimientos. Crea el primero o carga los de la empresa desde una plantilla."
        : "Todavía no hay estados de avance. Crea el primero o carga los de la empresa desde una plantilla.";

    public ObservableCollection<DocumentoTarjeta> Tarjetas { get; } = new();
    /// <summary>
    /// Not notified by the collection itself; Cargar raises it once the cards are rebuilt.
    /// </summary>
    public bool ListaVacia => Tarjetas.Count == 0;

    [RelayCommand] private void MostrarProtocolos() => VerProcedimientos = false;
    [RelayCommand] private void MostrarProcedimientos() => VerProcedimientos = true;

    [RelayCommand]
    private void Cargar()
    {
        try
        {
            using var c = Db.Open();
            // Captured before the cards are rebuilt so the same document can be reselected
            // afterwards; with nothing selected it is 0, and the first card wins unless a card has
            // id 0.
            var id = Elegida?.Id ?? 0;
            Tarjetas.Clear();
            if (VerProcedimientos)
                foreach (var p in TerrenoService.Procedimientos(c))
                    Tarjetas.Add(new DocumentoTarjeta
                    {
                        Id = p.Id, Titulo = p.Titulo, Referencia = p.Referencia,
                        Autor = p.Autor.Length > 0 ? "Elaborado por " + p.Autor : "", Activo = p.Activo,
                        Detalle = (p.Pasos == 1 ? "1 paso" : $"{p.Pasos} pasos") + (p.Adjuntos > 0 ? (p.Adjuntos == 1 ? " · 1 documento" : $" · {p.Adjuntos} documentos") : ""),
                    });
            else
                foreach (var p in TerrenoService.Protocolos(c))
                    Tarjetas.Add(new DocumentoTarjeta
                    {
                        EsProtocolo = true, Id = p.Id, Titulo = p.Nombre, Referencia = p.Referencia,
                        Autor = p.Autor, Activo = p.Activo,
                        Detalle = (p.Items == 1 ? "1 ítem" : $"{p.Items} ítems") + (p.Adjuntos > 0 ? (p.Adjuntos == 1 ? " · 1 documento" : $" · {p.Adjuntos} documentos") : ""),
                    });
            // Detalle is built as, for example, 3 steps and 1 attachment → "3 pasos · 1
            // documento"; with no attachments the document part is left out.
            OnPropertyChanged(nameof(ListaVacia));
            // Falls back to the first card when the previous document is gone; with no cards
            // Elegida becomes null.
            Elegida = Tarjetas.FirstOrDefault(t => t.Id == id) ?? Tarjetas.FirstOrDefault();
            // When the same id is found again, the document is reloaded explicitly, so its lines
            // refresh even if the property setter judges the new card equal and raises no change.
            if (Elegida != null && Elegida.Id == id) CargarDocumento();
        }
        catch (Exception ex) { Bitacora.Escribir("DocumentosTerreno.Cargar", ex); Aviso("No se pudieron leer los documentos: " + ex.Message, true); }
    }

    // ---- El documento que se está viendo ----

    private TerrenoService.Protocolo? _prot;
    private TerrenoService.Procedimiento? _proc;
    /// <summary>
    /// Every change of selection, including the one made by Cargar, reloads the lower panel.
    /// </summary>
    partial void OnElegidaChanged(DocumentoTarjeta? value) => CargarDocumento();

    /// <summary>Arriba de qué cuadro se está mostrando</summary>
    public bool HayElegida => Elegida != null;
    public bool SinAutores => HayElegida && !HayElaborado && !HayRevisado && !HayControlado;

    /// <summary>
    /// A protocol's TituloDoc wins when not empty, then its Nombre, then the procedure's Titulo.
    /// Example: TituloDoc "" and Nombre "Losa" → "Losa".
    /// </summary>
    public string DocTitulo => _prot?.TituloDoc is { Length: > 0 } t ? t : _prot?.Nombre ?? _proc?.Titulo ?? "";
    public string DocNombre => _prot?.Nombre ?? "";
    /// <summary>
    /// The name is shown as a second line only when a document title exists and differs from it.
    /// </summary>
    public bool DocTieneNombre => _prot != null && _prot.TituloDoc.Length > 0 && _prot.TituloDoc != _prot.Nombre;
    public string DocReferencia => _prot?.Referencia ?? _proc?.Referencia ?? "";
    public bool DocTieneReferencia => DocReferencia.Length > 0;
    public string DocResumen => _proc?.Resumen ?? "";
    public bool DocTieneResumen => DocResumen.Length > 0;
    public string Elaborado => _prot?.ElaboradoPor ?? _proc?.ElaboradoPor ?? "";
    public string ElaboradoCargo => _prot?.ElaboradoCargo ?? _proc?.ElaboradoCargo ?? "";
    public bool HayElaborado => Elaborado.Length > 0;
    public string Revisado => _prot?.RevisadoPor ?? _proc?.RevisadoPor ?? "";
    public string RevisadoCargo => _prot?.RevisadoCargo ?? _proc?.RevisadoCargo ?? "";
    public bool HayRevisado => Revisado.Length > 0;
    /// <summary>
    /// Procedures use the combined "revised and approved" label; protocols, or no document at all,
    /// use the short one.
    /// </summary>
    public string RotuloRevisado => _proc == null ? "Revisado por" : "Revisado y aprobado por";
    public string Controlado => _prot?.ControladoPor ?? "";
    public string ControladoCargo => _prot?.ControladoCargo ?? "";
    public bool HayControlado => Controlado.Length > 0;

    /// <summary>El procedimiento con el que se lleva la obra, en una línea: «DT-IN-PT-…».</summary>
    public string DocProcedimiento { get; private set; } = "";
    public bool DocTieneProcedimiento => DocProcedimiento.Length > 0;

    /// <summary>La tabla de abajo: los pasos del procedimiento o los ítems del protocolo.</summary>
    public ObservableCollection<LineaDocumento> Lineas { get; } = new();
    public string TituloLineas => _prot == null ? $"Pasos del procedimiento ({Lineas.Count})" : $"Ítems de la revisión ({Lineas.Count})";
    public string TextoNuevaLinea => _prot == null ? "Agregar paso" : "Agregar ítem";
    /// <summary>
    /// Uses "zona" when no protocol is loaded, lower-cased inside the sentence, e.g. "Vertical" →
    /// "Se marca en cada vertical …".
    /// </summary>
    public string TextoSeRepite => "Se marca en cada " + (_prot?.RepiteNombre ?? "zona").ToLowerInvariant() + " (si no, una vez por torre)";
    public string VacioLineas => _prot == null
        ? "Este procedimiento todavía no tiene pasos."
        : "Este estado de avance todavía no tiene ítems.";
    public bool SinLineas => HayElegida && Lineas.Count == 0;
    public bool EsProtocoloElegido => _prot != null;

    /// <summary>Abajo del documento: lo que se le sube ⇒ <see cref="AdjuntosVM"/>.</summary>
    public AdjuntosVM Adjuntos { get; } = new();

    /// <summary>
    /// Carga el documento elegido: sus pasos o ítems, el procedimiento con el que se lleva
    /// la obra y los adjuntos.
    /// </summary>
    private void CargarDocumento()
    {
        // Everything is reset first, so a missing selection, a document not found or a failed read
        // leaves an empty panel rather than the previous document.
        _prot = null; _proc = null; DocProcedimiento = "";
        Lineas.Clear();
        try
        {
            if (Elegida != null)
            using (var c = Db.Open())
            {
                if (Elegida.EsProtocolo)
                {
                    _prot = TerrenoService.ProtocoloPorId(c, Elegida.Id);
                    if (_prot != null)
                    {
                        // Protocol items are numbered 1, 2, 3… in the order returned, while
                        // procedure steps keep their stored Numero.
                        int n = 0;
                        foreach (var it in TerrenoService.Items(c, _prot.Id))
                            Lineas.Add(new LineaDocumento
                            {
                                Id = it.Id, Numero = ++n, Titulo = it.Nombre, Grupo = it.Grupo,
                                SeRepite = it.PorPiso, Repite = _prot.RepiteNombre,
                            });
                        // Covers both null and 0; 0 is the "— Ninguno —" entry of the combo, so it
                        // means no linked procedure.
                        if (_prot.ProcedimientoId is > 0)
                        {
                            var proc = TerrenoService.Procedimientos(c).FirstOrDefault(x => x.Id == _prot.ProcedimientoId);
                            if (proc != null)
                                DocProcedimiento = (proc.Codigo.Length > 0 ? proc.Codigo + " · " : "") + proc.Titulo;
                        }
                    }
                }
                else
                {
                    _proc = TerrenoService.Procedimientos(c).FirstOrDefault(x => x.Id == Elegida.Id);
                    if (_proc != null)
                        foreach (var ps in TerrenoService.PasosDe(c, _proc.Id))
                            Lineas.Add(new LineaDocumento { Id = ps.Id, Numero = ps.Numero, Titulo = ps.Titulo, Texto = ps.Texto });
                }
            }
        }
        catch (Exception ex) { Bitacora.Escribir("DocumentosTerreno.CargarDocumento", ex); }

        // Runs outside the try, so the attachments panel is always pointed somewhere; with no
        // document loaded it gets id 0 and the "procedimiento" kind.
        Adjuntos.Mostrar(_prot != null ? "protocolo" : "procedimiento", _prot?.Id ?? _proc?.Id ?? 0);
        // These properties are computed from _prot, _proc and Lineas and raise nothing themselves;
        // any new property depending on them must be added to this list or the view will not
        // update.
        foreach (var n in new[] {
            nameof(HayElegida), nameof(DocTitulo), nameof(DocNombre), nameof(DocTieneNombre),
            nameof(DocReferencia), nameof(DocTieneReferencia), nameof(DocResumen), nameof(DocTieneResumen),
            nameof(Elaborado), nameof(ElaboradoCargo), nameof(Revisado), nameof(RevisadoCargo),
            nameof(Controlado), nameof(ControladoCargo),
            nameof(HayElaborado), nameof(HayRevisado), nameof(HayControlado), nameof(SinAutores),
            nameof(RotuloRevisado), nameof(DocProcedimiento), nameof(DocTieneProcedimiento),
            nameof(TituloLineas), nameof(TextoNuevaLinea), nameof(VacioLineas), nameof(SinLineas), nameof(EsProtocoloElegido),
        }) OnPropertyChanged(n);
    }

    // ---- La ficha del documento (protocolo o procedimiento) ----

    /// <summary>Lo usa el código y el binding: el par de la ficha.</summary>
    public bool FichaEsProcedimiento => !FichaEsProtocolo;
    partial void OnFichaEsProtocoloChanged(bool value) => OnPropertyChanged(nameof(FichaEsProcedimiento));

    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private bool _fichaEsProtocolo;
    [ObservableProperty] private string _fichaTitulo = "";
    [ObservableProperty] private string _fichaError = "";
    [ObservableProperty] private string _fNombre = "";
    [ObservableProperty] private string _fTituloDoc = "";
    [ObservableProperty] private string _fCodigo = "";
    [ObservableProperty] private string _fRevision = "";
    [ObservableProperty] private string _fResumen = "";
    [ObservableProperty] private string _fElaborado = "";
    [ObservableProperty] private string _fElaboradoCargo = "";
    [ObservableProperty] private string _fRevisado = "";
    [ObservableProperty] private string _fRevisadoCargo = "";
    [ObservableProperty] private string _fControlado = "";
    [ObservableProperty] private string _fControladoCargo = "";
    [ObservableProperty] private string _fRepite = "Zona";
    [ObservableProperty] private ComboItem? _fProcedimiento;
    [ObservableProperty] private bool _fActivo = true;
    /// <summary>
    /// Null while creating a new document; GuardarFicha fills it after the first successful
    /// protocol save.
    /// </summary>
    private long? _fichaId;

    public List<ComboItem> ProcedimientosCombo { get; private set; } = new();
    public IReadOnlyList<string> RepiteOpciones { get; } = new[] { "Zona", "Vertical", "Departamento", "Sector", "Tramo" };

    [RelayCommand]
    private void Nuevo()
    {
        if (!PuedeEditar) { Aviso("Crear documentos pide el permiso «Registrar y corregir (oficina)».", true); return; }
        // The kind created follows the open tab: a protocol unless procedures are being shown.
        AbrirFicha(null, !VerProcedimientos);
    }
    [RelayCommand] private void Editar()
    {
        // Unlike Nuevo, this returns silently without permission or selection.
        if (!PuedeEditar || Elegida == null) return;
        AbrirFicha(Elegida.Id, Elegida.EsProtocolo);
    }

    /// <summary>
    /// Editing copies from the already loaded _prot/_proc instead of re-reading by id, so it relies
    /// on CargarDocumento having run for the chosen card. The combo is rebuilt on every open with
    /// "— Ninguno —" (id 0) first.
    /// </summary>
    private void AbrirFicha(long? id, bool esProtocolo)
    {
        _fichaId = id;
        FichaEsProtocolo = esProtocolo;
        FichaError = "";
        using (var c = Db.Open())
        {
            ProcedimientosCombo = new() { new ComboItem(0, "— Ninguno —") };
            ProcedimientosCombo.AddRange(TerrenoService.Procedimientos(c)
                .Select(p => new ComboItem(p.Id, (p.Codigo.Length > 0 ? p.Codigo + " · " : "") + p.Titulo)));
            OnPropertyChanged(nameof(ProcedimientosCombo));
        }
        // All text fields are cleared first so values from a previously opened document never
        // carry over into a new one.
        FNombre = FTituloDoc = FCodigo = FRevision = FResumen = FElaborado = FElaboradoCargo = FRevisado = FRevisadoCargo = FControlado = FControladoCargo = "";
        FRepite = "Zona"; FActivo = true;
        FProcedimiento = ProcedimientosCombo[0];
        if (id is > 0 && esProtocolo && _prot != null)
        {
            FNombre = _prot.Nombre; FTituloDoc = _prot.TituloDoc; FCodigo = _prot.Codigo; FRevision = _prot.Revision;
            FElaborado = _prot.ElaboradoPor; FElaboradoCargo = _prot.ElaboradoCargo;
            FRevisado = _prot.RevisadoPor; FRevisadoCargo = _prot.RevisadoCargo;
            FControlado = _prot.ControladoPor; FControladoCargo = _prot.ControladoCargo;
            FRepite = _prot.RepiteNombre; FActivo = _prot.Activo;
            // Falls back to "— Ninguno —" when the linked procedure is not in the combo.
            FProcedimiento = ProcedimientosCombo.FirstOrDefault(p => p.Id == _prot.ProcedimientoId) ?? ProcedimientosCombo[0];
        }
        else if (id is > 0 && !esProtocolo && _proc != null)
        {
            FNombre = _proc.Titulo; FCodigo = _proc.Codigo; FRevision = _proc.Revision; FResumen = _proc.Resumen;
            FElaborado = _proc.ElaboradoPor; FElaboradoCargo = _proc.ElaboradoCargo;
            FRevisado = _proc.RevisadoPor; FRevisadoCargo = _proc.RevisadoCargo;
            FActivo = _proc.Activo;
        }
        // New protocol → "Nuevo estado de avance"; editing one → "Estado de avance"; the same
        // pattern for procedures.
        FichaTitulo = (id is > 0 ? "" : "Nuevo ") + (esProtocolo ? (id is > 0 ? "Estado de avance" : "estado de avance") : (id is > 0 ? "Procedimiento" : "procedimiento"));
        FichaAbierta = true;
    }

    [RelayCommand] private void CerrarFicha() => FichaAbierta = false;

    [RelayCommand]
    private void GuardarFicha()
    {
        // A protocol is saved in two steps: the record itself, then its document fields. A
        // procedure is saved in one.
        long id; string? e;
        if (FichaEsProtocolo)
        {
            (id, e) = TerrenoService.GuardarProtocolo(_fichaId, FNombre, FActivo);
            // Kept as soon as the first step succeeds, so a retry after the second step fails
            // passes the id of the row just saved instead of null.
            if (e == null) _fichaId = id;
            if (e == null) e = TerrenoService.GuardarDocumentoProtocolo(id, FCodigo, FRevision, FTituloDoc,
                FElaborado, FElaboradoCargo, FRevisado, FRevisadoCargo, FControlado, FControladoCargo, FRepite, FProcedimiento?.Id);
        }
        else
            (id, e) = TerrenoService.GuardarProcedimiento(_fichaId, FCodigo, FRevision, FNombre, FResumen,
                FElaborado, FElaboradoCargo, FRevisado, FRevisadoCargo, FActivo);
        if (e != null) { FichaError = e; return; }
        FichaAbierta = false;
        // Switching to the tab of the saved kind triggers its own reload when the tab actually
        // changes. The explicit Cargar covers the case where the tab was already open.
        VerProcedimientos = !FichaEsProtocolo;
        Cargar();
        // Selects the saved document by id, or keeps the current selection if it is not among the
        // cards.
        Elegida = Tarjetas.FirstOrDefault(t => t.Id == id) ?? Elegida;
        Aviso(FichaEsProtocolo ? "Estado de avance guardado." : "Procedimiento guardado.", false);
    }

    // ---- Pasos / ítems ----

    [ObservableProperty] private bool _lineaAbierta;
    [ObservableProperty] private string _lineaTituloModal = "";
    [ObservableProperty] private string _lineaError = "";
    [ObservableProperty] private string _lGrupo = "";
    [ObservableProperty] private string _lTitulo = "";
    [ObservableProperty] private string _lTexto = "";
    [ObservableProperty] private bool _lSeRepite;
    /// <summary>
    /// Null means the modal creates a new line.
    /// </summary>
    private long? _lineaId;

    [RelayCommand]
    private void NuevaLinea()
    {
        // A new line needs a selected document to belong to.
        if (!PuedeEditar || Elegida == null) return;
        _lineaId = null; LGrupo = LTitulo = LTexto = ""; LSeRepite = false; LineaError = "";
        LineaTituloModal = _prot != null ? "Nuevo ítem" : "Nuevo paso";
        OnPropertyChanged(nameof(TextoSeRepite));
        LineaAbierta = true;
    }
    public void EditarLinea(LineaDocumento l)
    {
        if (!PuedeEditar) return;
        _lineaId = l.Id; LGrupo = l.Grupo; LTitulo = l.Titulo; LTexto = l.Texto; LSeRepite = l.SeRepite; LineaError = "";
        LineaTituloModal = _prot != null ? "Ítem del estado de avance" : "Paso del procedimiento";
        OnPropertyChanged(nameof(TextoSeRepite));
        LineaAbierta = true;
    }
    [RelayCommand] private void CerrarLinea() => LineaAbierta = false;
    [RelayCommand]
    private void GuardarLinea()
    {
        string? e = null;
        // The kind of line saved follows the loaded document: items for a protocol, steps for a
        // procedure. With neither loaded, nothing is saved and the modal closes.
        if (_prot != null) (_, e) = TerrenoService.GuardarItem(_lineaId, _prot.Id, LGrupo, LTitulo, LSeRepite);
        else if (_proc != null) (_, e) = TerrenoService.GuardarPaso(_lineaId, _proc.Id, LTitulo, LTexto);
        if (e != null) { LineaError = e; return; }
        LineaAbierta = false; Cargar();
    }
    public void MoverLinea(LineaDocumento l, int direccion)
    {
        if (!PuedeEditar) return;
        // After the move, the reload renumbers the lines in their new order.
        if (_prot != null) TerrenoService.MoverItem(l.Id, direccion);
        else TerrenoService.MoverPaso(l.Id, direccion);
        Cargar();
    }
    public void PedirEliminarLinea(LineaDocumento l)
    {
        if (!PuedeEditar) return;
        Confirmar(_prot != null
            ? $"¿Eliminar el ítem «{l.Titulo}» del estado de avance?"
            : $"¿Eliminar el paso {l.Numero} del procedimiento?", "Eliminar", () =>
        {
            // _prot is read when the confirmation is accepted, not when it is asked. Only item
            // deletion yields an error text, so the notice after deleting a step is always the
            // success message.
            var e = _prot != null ? TerrenoService.EliminarItem(l.Id) : default(string?);
            if (_prot == null) TerrenoService.EliminarPaso(l.Id);
            Cargar();
            Aviso(e ?? (_prot != null ? "Ítem eliminado." : "Paso eliminado."), e != null);
        });
    }

    // ---- Plantilla: los protocolos y procedimientos de la empresa ----

    [RelayCommand]
    private async Task CargarPlantilla()
    {
        if (!PuedeEditar) { Aviso("Cargar una plantilla pide el permiso «Registrar y corregir (oficina)».", true); return; }
        try
        {
            // Cancelling the file picker gives an empty list and ends here without a notice.
            var ruta = await Plataforma.ElegirArchivos("Plantilla de estados de avance y procedimientos", "json");
            if (ruta.Count == 0) return;
            CargarPlantillaDe(ruta[0]);
        }
        catch (Exception ex) { Aviso("No se pudo cargar la plantilla: " + ex.Message, true); }
    }

    /// <summary>
    /// Read errors from File.ReadAllText are not caught here; when called from CargarPlantilla they
    /// end up in its catch. Example: 1 protocol and 3 procedures → "Plantilla cargada: 1 protocolo
    /// y 3 procedimientos."
    /// </summary>
    public void CargarPlantillaDe(string ruta)
    {
        var (protos, procs, e) = TerrenoService.CargarPlantilla(File.ReadAllText(ruta));
        Cargar();
        Aviso(e ?? $"Plantilla cargada: {(protos == 1 ? "1 protocolo" : $"{protos} protocolos")} y {(procs == 1 ? "1 procedimiento" : $"{procs} procedimientos")}.", e != null);
    }

    // ---- La confirmación ----

    [ObservableProperty] private bool _confirmarAbierto;
    [ObservableProperty] private string _confirmarTexto = "";
    [ObservableProperty] private string _confirmarBoton = "Aceptar";
    /// <summary>
    /// The single pending action of the confirmation overlay; a new Confirmar replaces it.
    /// </summary>
    private Action? _alConfirmar;
    private void Confirmar(string texto, string boton, Action accion)
    {
        ConfirmarTexto = texto; ConfirmarBoton = boton; _alConfirmar = accion; ConfirmarAbierto = true;
    }
    [RelayCommand] private void CancelarConfirmar() { ConfirmarAbierto = false; _alConfirmar = null; }
    /// <summary>
    /// The action is taken and cleared before it runs, so it runs at most once and may open another
    /// confirmation itself.
    /// </summary>
    [RelayCommand] private void AceptarConfirmar() { ConfirmarAbierto = false; var a = _alConfirmar; _alConfirmar = null; a?.Invoke(); }

    /// <summary>
    /// Closes one overlay, in the order confirmation, line modal, document modal. It returns false
    /// when none is open so the caller can fall back to its own handling.
    /// </summary>
    public bool CerrarLoDeArriba()
    {
        if (ConfirmarAbierto) CancelarConfirmar();
        else if (LineaAbierta) LineaAbierta = false;
        else if (FichaAbierta) FichaAbierta = false;
        else return false;
        return true;
    }
}
