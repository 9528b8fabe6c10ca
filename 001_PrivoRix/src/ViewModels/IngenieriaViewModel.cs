/*
 * Backs an engineering screen with two separate editors: engineering changes, and controlled
 * documents with revisions. The constructor loads the product, complaint and stage pick lists
 * once, then Cargar fills documents before changes, because the change editor's document combo is
 * rebuilt from the document list. Each editor keeps the id of its open record in a nullable field,
 * where null means not yet saved. Commands save through the services, then reopen the record by
 * id, so fields, status text and button flags are reread from storage rather than patched locally.
 * Service errors come back as strings and are shown in the editor's error property.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Ingeniería: un cambio de ingeniería que recorre su ciclo propuesto→
/// aprobado→implementado (fechado y con usuario), con su análisis de impacto al
/// producto y un registro de documentos con revisiones.
/// </summary>
public partial class IngenieriaViewModel : ViewModelBase
{
    [ObservableProperty] private int _pestania;
    /// <summary>
    /// True when Estado holds an error. Aviso always sets it together with Estado.
    /// </summary>
    [ObservableProperty] private bool _estadoEsError;

    public IngenieriaViewModel()
    {
        using (var cn = Db.Open())
        {
            // Only active products are loaded, up to 5000 by name. A change or document pointing
            // to a product outside this list opens with a null product, because the lookups use
            // FirstOrDefault.
            Productos = Db.Query(cn, "SELECT id, nombre FROM productos WHERE activo = 1 ORDER BY nombre LIMIT 5000")
                .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
            // A sentinel with id 0 sits at index 0. Editors fall back to Reclamos[0], and GuardarC
            // turns id 0 back into null. Only the 500 highest-numbered non-deleted complaints are
            // listed, so an older linked complaint opens as the sentinel.
            Reclamos = new List<ComboItem> { new(0, "(ninguno)") }
                .Concat(Db.Query(cn,
                        "SELECT r.id, 'N° ' || r.numero || ' · ' || IFNULL(c.razon_social, r.cliente_nombre) AS n " +
                        "FROM fabrica_reclamos r LEFT JOIN clientes c ON c.id = r.cliente_id " +
                        "WHERE IFNULL(r.borrado,0) = 0 ORDER BY r.numero DESC LIMIT 500")
                    .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["n"]) ?? ""))).ToList();
        }
        // Same sentinel pattern as Reclamos: the document editor falls back to Etapas[0], and
        // GuardarD sends id 0 as null.
        Etapas = new List<ComboItem> { new(0, "(ninguna)") }
            .Concat(FabricaService.Etapas(true).Select(e => new ComboItem(e.Id, e.Nombre))).ToList();
        // Runs after the pick lists exist, since both editors index into them and CargarDocumentos
        // must fill DocumentosCombo first.
        Cargar();
    }

    public List<ComboItem> Productos { get; }
    public List<ComboItem> Reclamos { get; }
    public List<ComboItem> Etapas { get; }

    /// <summary>
    /// Sets the text and the error flag together, so a success message never keeps the colour of an
    /// earlier error.
    /// </summary>
    private void Aviso(string t, bool e)
    {
        Estado = t;
        EstadoEsError = e;
    }

    /// <summary>
    /// Reevaluated on each read. It gates both change approval and revision approval, and the
    /// commands check it again instead of relying on a disabled button.
    /// </summary>
    public bool PuedeAprobar => Session.HasPerm("fab_config");

    // ===================== Cambios =====================

    public ObservableCollection<CambioRow> Cambios { get; } = new();
    [ObservableProperty] private bool _soloAbiertos = true;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private string _resumenCambios = "";

    /// <summary>
    /// Computed, so it is not raised automatically. CargarCambios raises it after refilling the
    /// collection.
    /// </summary>
    public bool SinCambios => Cambios.Count == 0;

    [RelayCommand]
    private void Cargar()
    {
        CargarDocumentos();
        CargarCambios();
    }

    /// <summary>
    /// Toggling the filter reloads the list immediately.
    /// </summary>
    partial void OnSoloAbiertosChanged(bool value) => CargarCambios();

    private void CargarCambios()
    {
        var lista = CambiosIngenieriaService.Lista(SoloAbiertos);
        Cambios.Clear();
        foreach (var c in lista) Cambios.Add(new CambioRow { C = c });
        OnPropertyChanged(nameof(SinCambios));

        // With the filter on, the list is partial, so an unfiltered query feeds the summary
        // counts. Example: two proposed, one approved and none implemented gives "2 propuestos · 1
        // aprobado por implementar · 0 implementados."
        var todos = SoloAbiertos ? CambiosIngenieriaService.Lista(false) : lista;
        ResumenCambios = $"{N(todos.Count(c => c.Estado == "PROPUESTO"), "propuesto", "propuestos")} · " +
                         $"{N(todos.Count(c => c.Estado == "APROBADO"), "aprobado", "aprobados")} por implementar · " +
                         $"{N(todos.Count(c => c.Estado == "IMPLEMENTADO"), "implementado", "implementados")}.";
        // Picks the singular only for exactly 1, so 0 uses the plural.
        static string N(int n, string uno, string varios) => $"{n} {(n == 1 ? uno : varios)}";
    }

    // --- Editor del cambio ---
    [ObservableProperty] private bool _cambioAbierto;
    [ObservableProperty] private int _cambioPestania;
    [ObservableProperty] private string _cambioTitulo = "";
    [ObservableProperty] private string _cError = "";
    [ObservableProperty] private bool _cambioEditable = true;
    [ObservableProperty] private string _cEstadoTxt = "";
    /// <summary>
    /// Null while a new change has not been saved. GuardarC stores the id the service returns.
    /// </summary>
    private long? _cambioId;

    /// <summary>
    /// Both flags are derived in AbrirCambio from the stored state. A new change starts with both
    /// false.
    /// </summary>
    [ObservableProperty] private bool _cPuedeAprobar;
    [ObservableProperty] private bool _cPuedeImplementar;

    [ObservableProperty] private string _cTitulo = "";
    [ObservableProperty] private ComboItemTexto? _cMotivo;
    [ObservableProperty] private string _cDescripcion = "";
    [ObservableProperty] private ComboItem? _cProducto;
    [ObservableProperty] private ComboItem? _cDocumento;
    [ObservableProperty] private ComboItem? _cReclamo;
    [ObservableProperty] private ComboItemTexto? _cDisposicion;
    [ObservableProperty] private DateTime? _cVigencia;
    [ObservableProperty] private string _cObservacion = "";
    [ObservableProperty] private string _cRechazo = "";

    public List<ComboItemTexto> MotivosCombo { get; } = CambiosIngenieriaService.Motivos
        .Select(m => new ComboItemTexto(m.Id, m.Txt)).ToList();

    public List<ComboItemTexto> DisposicionesCombo { get; } = CambiosIngenieriaService.Disposiciones
        .Select(m => new ComboItemTexto(m.Id, m.Txt)).ToList();

    public ObservableCollection<string> Impacto { get; } = new();
    public ObservableCollection<TareaCambioRow> Tareas { get; } = new();

    [ObservableProperty] private string _tQue = "";
    [ObservableProperty] private string _tResp = "";

    /// <summary>
    /// Guarded so that product picks only refresh the impact lines while the editor is shown.
    /// AbrirCambio still calls CargarImpacto explicitly at its end.
    /// </summary>
    partial void OnCProductoChanged(ComboItem? value)
    {
        if (CambioAbierto) CargarImpacto();
    }

    /// <summary>
    /// Derived from _cambioId, so NuevoCambio and AbrirCambio raise it by hand.
    /// </summary>
    public bool CambioExiste => _cambioId.HasValue;

    [RelayCommand]
    private void NuevoCambio()
    {
        _cambioId = null;
        CambioTitulo = "Nuevo cambio de ingeniería";
        CTitulo = "";
        // Index 0 is the default for every combo. For documents and complaints that is the
        // "(ninguno)" sentinel; motives and dispositions need at least one entry.
        CMotivo = MotivosCombo[0];
        CDescripcion = "";
        CProducto = null;
        CDocumento = DocumentosCombo[0];
        CReclamo = Reclamos[0];
        CDisposicion = DisposicionesCombo[0];
        CVigencia = null;
        CObservacion = "";
        CRechazo = "";
        CError = "";
        CambioPestania = 0;
        CambioEditable = true;
        CEstadoTxt = "Propuesto (aún sin guardar)";
        CPuedeAprobar = false;
        CPuedeImplementar = false;
        Tareas.Clear();
        Impacto.Clear();
        Impacto.Add("Elige el producto para ver qué toca el cambio.");
        OnPropertyChanged(nameof(CambioExiste));
        CambioAbierto = true;
    }

    public void AbrirCambio(CambioRow r) => AbrirCambio(r.C.Id);

    private void AbrirCambio(long id)
    {
        var c = CambiosIngenieriaService.PorId(id);
        // The change may have been deleted since the list was loaded, so the list is refreshed and
        // the editor stays as it was.
        if (c == null) { CargarCambios(); return; }
        _cambioId = c.Id;
        CambioTitulo = $"Cambio N° {c.Numero} · {c.Titulo}";
        CTitulo = c.Titulo;
        // A stored motive, document, complaint or disposition missing from its list falls back to
        // the first entry. A missing product stays null.
        CMotivo = MotivosCombo.FirstOrDefault(m => m.Valor == c.Motivo) ?? MotivosCombo[0];
        CDescripcion = c.Descripcion;
        CProducto = Productos.FirstOrDefault(p => p.Id == c.ProductoId);
        CDocumento = DocumentosCombo.FirstOrDefault(d => d.Id == (c.DocumentoId ?? 0)) ?? DocumentosCombo[0];
        CReclamo = Reclamos.FirstOrDefault(r => r.Id == (c.ReclamoId ?? 0)) ?? Reclamos[0];
        CDisposicion = DisposicionesCombo.FirstOrDefault(d => d.Valor == c.Disposicion) ?? DisposicionesCombo[0];
        CVigencia = c.Vigencia;
        CObservacion = c.Observacion;
        CRechazo = "";
        CError = "";
        // Only PROPUESTO and APROBADO changes can be edited. Every other state opens read-only.
        CambioEditable = c.Estado is "PROPUESTO" or "APROBADO";
        // The approval suffix appears only when AprobadoEn is set, and the implementation suffix
        // only when ImplementadoEn is set. The recipe version is shown only inside the
        // implementation suffix.
        CEstadoTxt = c.EstadoTxt +
                     (c.AprobadoEn != null ? $" · aprobó {c.AprobadoPor} el {c.AprobadoEn:dd-MM-yyyy}" : "") +
                     (c.ImplementadoEn != null ? $" · implementado el {c.ImplementadoEn:dd-MM-yyyy}" +
                                                 (c.RecetaVersion != null ? $" (receta versión {c.RecetaVersion})" : "") : "");
        // Approval needs both the PROPUESTO state and the permission. Implementation depends only
        // on the APROBADO state here.
        CPuedeAprobar = c.Estado == "PROPUESTO" && PuedeAprobar;
        CPuedeImplementar = c.Estado == "APROBADO";

        Tareas.Clear();
        foreach (var t in c.Tareas) Tareas.Add(new TareaCambioRow { T = t });

        CargarImpacto();
        OnPropertyChanged(nameof(CambioExiste));
        CambioAbierto = true;
    }

    /// <summary>El análisis de impacto al producto, con cifras.</summary>
    private void CargarImpacto()
    {
        // Cleared first so repeated loads do not pile up lines.
        Impacto.Clear();
        var p = CProducto;
        if (p == null) { Impacto.Add("Elige el producto para ver qué toca el cambio."); return; }
        var imp = CambiosIngenieriaService.Impacto(p.Id);

        // Grouped digits and at most two decimals with trailing zeros dropped, so 3.0 prints as
        // "3".
        string N(double v) => v.ToString("#,##0.##", InvComun.Cl);
        // Trim drops the trailing space when the unit is empty. The advice arrow is added only
        // when stock is positive.
        Impacto.Add($"Stock en esta sucursal: {N(imp.Stock)} {imp.Unidad}".Trim() +
                    (imp.Stock > 0 ? " → decide qué hacer con él (aprobación)." : "."));
        // The stock and orders lines always appear. The recipe, lot and document lines are added
        // only for counts above zero.
        Impacto.Add(imp.OrdenesDelProducto == 0
            ? "No hay órdenes pendientes de este producto."
            : $"{imp.OrdenesDelProducto} orden(es) pendientes lo fabrican ({N(imp.CantidadEnOrdenes)} {imp.Unidad}): ¿con la receta vieja o la nueva?");
        if (imp.RecetasQueLoUsan > 0)
            Impacto.Add($"Lo usan {imp.RecetasQueLoUsan} receta(s) como insumo" +
                        (imp.OrdenesQueLoUsan > 0
                            ? $"; {imp.OrdenesQueLoUsan} orden(es) pendientes lo van a consumir."
                            : "."));
        if (imp.LotesConSaldo > 0)
            Impacto.Add($"{imp.LotesConSaldo} lote(s) del producto con saldo o en clientes.");
        if (imp.Documentos > 0)
            Impacto.Add($"{imp.Documentos} documento(s) del producto: revisa si cambian (pestaña Documentos).");
    }

    private bool GuardarC()
    {
        // A missing motive is sent as "OTRO", and sentinel combos with id 0 are sent as null.
        var (id, err) = CambiosIngenieriaService.Guardar(
            _cambioId, CTitulo, CMotivo?.Valor ?? "OTRO", CDescripcion,
            CProducto?.Id,
            CDocumento is { Id: > 0 } d ? d.Id : null,
            CReclamo is { Id: > 0 } r ? r.Id : null,
            CDisposicion?.Valor ?? "", CVigencia, CObservacion);
        // The error is shown on tab 0, where the form fields live.
        if (err != null) { CError = err; CambioPestania = 0; return false; }
        // Storing the returned id turns a new change into an existing one, so later commands can
        // use _cambioId.Value.
        _cambioId = id;
        CError = "";
        return true;
    }

    [RelayCommand]
    private void GuardarCambio()
    {
        if (!GuardarC()) return;
        int pest = CambioPestania;
        // Reopening rereads the header, state text and tasks. For a new change this swaps "Nuevo
        // cambio" for its number.
        AbrirCambio(_cambioId!.Value);
        CambioPestania = pest;
        CargarCambios();
        Aviso("Cambio guardado.", false);
    }

    [RelayCommand]
    private void AprobarCambio()
    {
        // Checked before saving, so no edit is stored when approval is refused.
        if (!PuedeAprobar) { CError = "Aprobar cambios pide el permiso «Configurar etapas y operarios»."; return; }
        // Pending edits are saved first so the approval applies to what is on screen.
        if (!GuardarC()) return;
        var err = CambiosIngenieriaService.Aprobar(_cambioId!.Value);
        // CError is set after AbrirCambio because AbrirCambio clears it.
        if (err != null) { AbrirCambio(_cambioId.Value); CambioPestania = 3; CError = err; return; }
        AbrirCambio(_cambioId!.Value);
        CambioPestania = 3;
        CargarCambios();
    }

    [RelayCommand]
    private void ImplementarCambio()
    {
        // No permission check here. Only the APROBADO state enables the button.
        if (!GuardarC()) return;
        var err = CambiosIngenieriaService.Implementar(_cambioId!.Value);
        if (err != null) { AbrirCambio(_cambioId.Value); CambioPestania = 3; CError = err; return; }
        // On success the editor closes instead of reopening.
        CambioAbierto = false;
        CargarCambios();
        Aviso("Cambio implementado.", false);
    }

    [RelayCommand]
    private void RechazarCambio()
    {
        // An unsaved change has nothing to reject. Only the reason text is sent, and other form
        // edits are not saved.
        if (_cambioId is not { } id) return;
        var err = CambiosIngenieriaService.Rechazar(id, CRechazo);
        if (err != null) { CError = err; return; }
        CambioAbierto = false;
        CargarCambios();
        Aviso("Cambio rechazado.", false);
    }

    [RelayCommand]
    private void AgregarTarea()
    {
        // Tasks need a stored change, so a new change is saved first. An existing one is not saved
        // here.
        if (!_cambioId.HasValue && !GuardarC()) return;
        var err = CambiosIngenieriaService.AgregarTarea(_cambioId!.Value, TQue, TResp);
        if (err != null) { CError = err; return; }
        TQue = ""; TResp = "";
        // Reopening reloads the task list. It also rereads every form field from storage,
        // replacing unsaved edits, and then shows the tasks tab.
        AbrirCambio(_cambioId.Value);
        CambioPestania = 2;
    }

    /// <summary>
    /// Assumes a change is open, since it reopens by _cambioId.
    /// </summary>
    public void MarcarTarea(TareaCambioRow t, bool hecha)
    {
        CambiosIngenieriaService.MarcarTarea(t.T.Id, hecha);
        AbrirCambio(_cambioId!.Value);
        CambioPestania = 2;
    }

    public void QuitarTarea(TareaCambioRow t)
    {
        CambiosIngenieriaService.QuitarTarea(t.T.Id);
        AbrirCambio(_cambioId!.Value);
        CambioPestania = 2;
    }

    [RelayCommand]
    private void EliminarCambio()
    {
        // Nothing to delete for an unsaved change. The editor closes and the list reloads.
        if (_cambioId is not { } id) return;
        CambiosIngenieriaService.Eliminar(id);
        CambioAbierto = false;
        CargarCambios();
    }

    [RelayCommand]
    private void CerrarCambio()
    {
        CambioAbierto = false;
        CargarCambios();
    }

    // ===================== Documentos =====================

    public ObservableCollection<DocumentoRow> Documentos { get; } = new();
    [ObservableProperty] private string _resumenDocumentos = "";
    /// <summary>
    /// Replaced as a new list on each load and set privately, so it is raised by hand after
    /// rebuilding. Only active documents are listed, after the sentinel.
    /// </summary>
    public List<ComboItem> DocumentosCombo { get; private set; } = new();

    private void CargarDocumentos()
    {
        var lista = DocumentosService.Lista(false);
        Documentos.Clear();
        foreach (var d in lista) Documentos.Add(new DocumentoRow { D = d });
        DocumentosCombo = new List<ComboItem> { new(0, "(ninguno)") }
            .Concat(lista.Where(d => d.Activo)
                .Select(d => new ComboItem(d.Id, $"{d.Codigo} · {d.Titulo}"))).ToList();
        OnPropertyChanged(nameof(DocumentosCombo));
        // Example: five documents, two with no approved revision and one with a draft give "5
        // documentos · 2 sin revisión aprobada · 1 con una revisión por aprobar."
        ResumenDocumentos = lista.Count == 0
            ? "Aún no hay documentos. Sube planos, instrucciones y procedimientos para que la planta vea siempre la versión vigente."
            : $"{lista.Count} documentos · {lista.Count(d => d.RevisionVigente == null)} sin revisión aprobada · " +
              $"{lista.Count(d => d.HayBorrador)} con una revisión por aprobar.";
    }

    // --- Editor del documento ---
    [ObservableProperty] private bool _docAbierto;
    [ObservableProperty] private string _dError = "";
    /// <summary>
    /// Null while a new document is unsaved. GuardarD stores the returned id.
    /// </summary>
    private long? _docId;

    [ObservableProperty] private string _dCodigo = "";
    [ObservableProperty] private string _dTitulo = "";
    [ObservableProperty] private ComboItemTexto? _dTipo;
    [ObservableProperty] private ComboItem? _dProducto;
    [ObservableProperty] private ComboItem? _dEtapa;
    [ObservableProperty] private bool _dActivo = true;

    public List<ComboItemTexto> TiposDoc { get; } = DocumentosService.Tipos
        .Select(t => new ComboItemTexto(t.Clave, t.Texto)).ToList();
    public ObservableCollection<RevisionRow> Revisiones { get; } = new();
    [ObservableProperty] private string _dArchivo = "";
    [ObservableProperty] private string _dCambios = "";
    /// <summary>
    /// The chosen file path, set by ArchivoElegido. It is cleared on every new, open and reopen
    /// through LimpiarArchivo.
    /// </summary>
    private string? _rutaArchivo;

    public bool DocExiste => _docId.HasValue;

    [RelayCommand]
    private void NuevoDocumento()
    {
        _docId = null;
        DCodigo = "";
        DTitulo = "";
        DTipo = TiposDoc[0];
        DProducto = null;
        DEtapa = Etapas[0];
        DActivo = true;
        DError = "";
        Revisiones.Clear();
        LimpiarArchivo();
        OnPropertyChanged(nameof(DocExiste));
        DocAbierto = true;
    }

    public void AbrirDocumento(DocumentoRow r) => AbrirDocumento(r.D.Id);

    private void AbrirDocumento(long id)
    {
        // Found by searching the full list, since only a list query is used. If the document is
        // gone, the list is refreshed and the editor is left unchanged.
        var d = DocumentosService.Lista(false).FirstOrDefault(x => x.Id == id);
        if (d == null) { CargarDocumentos(); return; }
        _docId = d.Id;
        DCodigo = d.Codigo;
        DTitulo = d.Titulo;
        // An unknown stored type falls back to the last entry, while NuevoDocumento defaults to
        // the first.
        DTipo = TiposDoc.FirstOrDefault(t => t.Valor == d.Tipo) ?? TiposDoc[^1];
        DProducto = Productos.FirstOrDefault(p => p.Id == d.ProductoId);
        DEtapa = Etapas.FirstOrDefault(e => e.Id == (d.EtapaId ?? 0)) ?? Etapas[0];
        DActivo = d.Activo;
        DError = "";
        Revisiones.Clear();
        // Revisions must be filled before LimpiarArchivo, which reads their count.
        foreach (var r in DocumentosService.Revisiones(d.Id)) Revisiones.Add(new RevisionRow { R = r });
        LimpiarArchivo();
        OnPropertyChanged(nameof(DocExiste));
        DocAbierto = true;
    }

    private void LimpiarArchivo()
    {
        _rutaArchivo = null;
        DArchivo = "Ningún archivo elegido";
        // The change note is prefilled only when the document has no revisions yet.
        DCambios = Revisiones.Count == 0 ? "Primera versión" : "";
    }

    /// <summary>La ruta la entrega la vista tras el selector de archivos.</summary>
    public void ArchivoElegido(string ruta)
    {
        _rutaArchivo = ruta;
        // Bytes divided by 1024 and shown without decimals, so a 3000-byte file shows "3 KB".
        double kb = new FileInfo(ruta).Length / 1024.0;
        DArchivo = $"{Path.GetFileName(ruta)} ({kb:0} KB)";
    }

    private bool GuardarD()
    {
        var (id, err) = DocumentosService.Guardar(_docId, DCodigo, DTitulo, DTipo?.Valor ?? "OTRO",
            DProducto?.Id, DEtapa is { Id: > 0 } e ? e.Id : null, DActivo);
        if (err != null) { DError = err; return false; }
        _docId = id;
        DError = "";
        return true;
    }

    [RelayCommand]
    private void GuardarDocumento()
    {
        if (!GuardarD()) return;
        AbrirDocumento(_docId!.Value);
        CargarDocumentos();
        Aviso("Documento guardado.", false);
    }

    [RelayCommand]
    private void SubirRevision()
    {
        // Checked before saving, so the document is not stored when no file is chosen.
        if (_rutaArchivo == null) { DError = "Elige el archivo de la revisión."; return; }
        // Saves the document first so a new one has an id to attach the revision to.
        if (!GuardarD()) return;
        byte[] bytes;
        // Read failures are shown as an editor error instead of escaping the command.
        try { bytes = File.ReadAllBytes(_rutaArchivo); }
        catch (Exception ex) { DError = "No se pudo leer el archivo: " + ex.Message; return; }
        // Only the error part of the returned pair is used.
        var err = DocumentosService.NuevaRevision(_docId!.Value, bytes, _rutaArchivo, DCambios).Item2;
        if (err != null) { DError = err; return; }
        // Reopening refreshes the revisions and, through LimpiarArchivo, clears the file choice.
        AbrirDocumento(_docId!.Value);
        CargarDocumentos();
        Aviso("Revisión subida en borrador: apruébala para que la vea la planta.", false);
    }

    public void AprobarRevision(RevisionRow r)
    {
        // Same permission as change approval, checked in the command itself.
        if (!PuedeAprobar) { DError = "Aprobar revisiones pide el permiso «Configurar etapas y operarios»."; return; }
        var err = DocumentosService.Aprobar(r.R.Id);
        if (err != null) { DError = err; return; }
        // Reopens by the revision's own DocumentoId rather than _docId.
        AbrirDocumento(r.R.DocumentoId);
        CargarDocumentos();
    }

    public void QuitarRevision(RevisionRow r)
    {
        var err = DocumentosService.QuitarBorrador(r.R.Id);
        if (err != null) { DError = err; return; }
        AbrirDocumento(r.R.DocumentoId);
        CargarDocumentos();
    }

    public void AbrirArchivo(RevisionRow r)
    {
        // A null path means the revision has no file. Otherwise the path is handed to the
        // operating system to open.
        var path = DocumentosService.Exportar(r.R.Id, null);
        if (path == null) { DError = "La revisión no tiene archivo."; return; }
        Plataforma.AbrirEnSistema(path);
    }

    [RelayCommand]
    private void CerrarDocumento()
    {
        // Closing reloads the list so summary counts reflect anything saved in the editor.
        DocAbierto = false;
        CargarDocumentos();
    }
}
