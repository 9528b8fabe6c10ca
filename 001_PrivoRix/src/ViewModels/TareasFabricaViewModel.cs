/*
 * Lets a user configure factory tasks per stage. Cargar lists every stage with its counts of
 * top-level tasks and subtasks, and keeps the selected stage. Changing that selection rebuilds
 * Arbol, the flattened tree of the stage's tasks. A modal editor shares one set of fields for new
 * and existing tasks: Nueva and Editar fill those fields and build the parent list from the
 * current Arbol, then Abrir shows the modal. Guardar and Eliminar call the service and then run
 * Cargar, which reselects the stage and so refreshes the tree.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class TareasFabricaViewModel : ViewModelBase
{
    /// <summary>Árbol aplanado (tareas y, sangradas, sus subtareas).</summary>
    public ObservableCollection<TareaArbolRow> Arbol { get; } = new();
    public ObservableCollection<EtapaTareasRow> Etapas { get; } = new();
    [ObservableProperty] private EtapaTareasRow? etapaSel;

    [ObservableProperty] private string estado = "";
    [ObservableProperty] private bool estadoEsError;

    public bool PuedeEditar => Session.HasPerm("fab_config");
    public bool SinEtapas => Etapas.Count == 0;
    public bool SinTareas => EtapaSel is not null && Arbol.Count == 0;

    public string TituloEtapa => EtapaSel is null ? "Elige una etapa"
        : "Tareas de «" + EtapaSel.Nombre + "»";

    public TareasFabricaViewModel() => Cargar();

    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    private void Cargar(long? mantener = null)
    {
        // Read before Etapas.Clear() so the id survives; an explicit mantener wins, and an id that
        // no longer exists falls back to the first stage, or null when there are none.
        long? sel = mantener ?? EtapaSel?.E.Id;   // conserva la etapa que se miraba
        Etapas.Clear();
        using var cn = Db.Open();
        // All tasks are fetched once and counted in memory: a null PadreId counts as a task,
        // anything else as a subtask. For example, two tasks plus three children give Tareas 2,
        // Subtareas 3.
        var todas = PerfilesFabricaService.Tareas(cn);
        foreach (var e in FabricaService.Etapas(cn))
            Etapas.Add(new EtapaTareasRow
            {
                E = e,
                Tareas = todas.Count(t => t.EtapaId == e.Id && t.PadreId is null),
                Subtareas = todas.Count(t => t.EtapaId == e.Id && t.PadreId is not null),
            });
        // SinEtapas is computed, so it must be announced by hand after refilling.
        OnPropertyChanged(nameof(SinEtapas));
        // The rows are new objects, so this assignment changes EtapaSel and fires
        // OnEtapaSelChanged, which rebuilds Arbol.
        EtapaSel = Etapas.FirstOrDefault(e => e.E.Id == sel) ?? Etapas.FirstOrDefault();
    }

    public void Elegir(EtapaTareasRow e) => EtapaSel = e;

    partial void OnEtapaSelChanged(EtapaTareasRow? value)
    {
        // Marks only the row that is the same object as the selection; with null, no row is
        // marked.
        foreach (var e in Etapas) e.Elegida = ReferenceEquals(e, value);
        CargarArbol();
        OnPropertyChanged(nameof(TituloEtapa));
    }

    private void CargarArbol()
    {
        Arbol.Clear();
        // SinTareas is still notified, since with no stage it is false however Arbol looks.
        if (EtapaSel is null) { OnPropertyChanged(nameof(SinTareas)); return; }
        using var cn = Db.Open();
        var conInstr = PerfilesFabricaService.ConInstruccion(cn);
        foreach (var t in PerfilesFabricaService.EnArbol(PerfilesFabricaService.Tareas(cn, EtapaSel.E.Id)))
        {
            // A task missing from the instruction map gets default values for both flags.
            var (txt, foto) = conInstr.GetValueOrDefault(t.Id);
            Arbol.Add(new TareaArbolRow { T = t, ConTexto = txt, ConFoto = foto });
        }
        OnPropertyChanged(nameof(SinTareas));
    }

    public void Mover(TareaArbolRow t, int dir)
    {
        // Without permission the move is silently ignored.
        if (!PuedeEditar) return;
        PerfilesFabricaService.MoverTarea(t.T.Id, dir);
        CargarArbol();
    }

    // ------------------------------------------------------ modal -------

    [ObservableProperty] private bool modalAbierto;
    [ObservableProperty] private int pestania;

    [ObservableProperty] private Bitmap? fotoVista;
    private byte[]? _fotoNueva;   // null = no cambia · bytes = nueva · vacío = se quita
    /// <summary>
    /// Null means the modal is creating a task; Titulo, Existe, Guardar and Eliminar all branch on
    /// it.
    /// </summary>
    private long? _id;

    [ObservableProperty] private string nombre = "";
    [ObservableProperty] private ComboItem? padreSel;
    [ObservableProperty] private string minTxt = "";
    [ObservableProperty] private bool activa = true;
    [ObservableProperty] private string instruccion = "";
    [ObservableProperty] private string error = "";

    public List<ComboItem> Padres { get; private set; } = new();
    /// <summary>
    /// Id 0 is the "no parent" marker; Titulo and Guardar treat only Id &gt; 0 as a real parent.
    /// </summary>
    private static readonly ComboItem SinPadre = new(0, "— Es una tarea (primer nivel) —");

    public string Titulo => _id.HasValue ? "Tarea «" + Nombre + "»"
        : (PadreSel is { Id: > 0 } p ? "Nueva subtarea de «" + p.Nombre + "»" : "Nueva tarea");
    public bool Existe => _id.HasValue;
    public bool HayFoto => FotoVista is not null;

    partial void OnFotoVistaChanged(Bitmap? value) => OnPropertyChanged(nameof(HayFoto));

    partial void OnPadreSelChanged(ComboItem? value) => OnPropertyChanged(nameof(Titulo));

    private void PrepararPadres(long? excluir)
    {
        // Built from Arbol, so it must already hold the selected stage's tree; excluir stops a
        // task being offered as its own parent.
        Padres = new List<ComboItem> { SinPadre };
        // solo las tareas de ESTA etapa pueden ser padre (las principales)
        if (EtapaSel is not null)
            Padres.AddRange(Arbol.Where(a => a.EsTarea && a.T.Id != excluir)
                .Select(a => new ComboItem(a.T.Id, a.T.Nombre)));
        // Padres is replaced wholesale, not observed, hence the explicit notification.
        OnPropertyChanged(nameof(Padres));
    }

    [RelayCommand]
    private void NuevaTarea() => Nueva(null);

    public void NuevaSubtarea(TareaArbolRow padre) => Nueva(padre.T.Id);

    private void Nueva(long? padre)
    {
        if (!PuedeEditar) { Aviso("Configurar tareas pide el permiso «Configurar etapas y operarios».", true); return; }
        if (EtapaSel is null) { Aviso("Elige primero la etapa.", true); return; }
        _id = null; Nombre = ""; MinTxt = ""; Activa = true; Instruccion = "";
        FotoVista = null; _fotoNueva = null;
        PrepararPadres(null);
        // A null or unknown parent id falls back to SinPadre; setting PadreSel also refreshes
        // Titulo.
        PadreSel = Padres.FirstOrDefault(p => p.Id == padre) ?? SinPadre;
        Abrir();
    }

    public void Editar(TareaArbolRow t)
    {
        if (!PuedeEditar) { Aviso("Configurar tareas pide el permiso «Configurar etapas y operarios».", true); return; }
        _id = t.T.Id; Nombre = t.T.Nombre; Activa = t.T.Activo;
        // Zero shows as empty, which Guardar reads back as 0; otherwise at most two decimals are
        // kept, so 15 shows as "15".
        MinTxt = t.T.MinEstimado > 0 ? t.T.MinEstimado.ToString("0.##", InvComun.Cl) : "";
        var i = PerfilesFabricaService.InstruccionDe(t.T.Id);
        // _fotoNueva goes back to null so saving without touching the photo keeps the stored one.
        Instruccion = i.Texto; _fotoNueva = null;
        FotoVista = i.Foto is { Length: > 0 } f ? CargarBitmap(f) : null;
        PrepararPadres(t.T.Id);
        // una tarea con subtareas no puede pasar a ser subtarea
        if (Arbol.Any(a => a.T.PadreId == t.T.Id))
        { Padres = new List<ComboItem> { SinPadre }; OnPropertyChanged(nameof(Padres)); }
        // A missing PadreId is matched as 0; a parent absent from the narrowed list falls back to
        // SinPadre.
        PadreSel = Padres.FirstOrDefault(p => p.Id == (t.T.PadreId ?? 0)) ?? SinPadre;
        Abrir();
    }

    private static Bitmap? CargarBitmap(byte[] b)
    {
        // Any decoding failure yields null, which callers treat as no preview.
        try { using var ms = new MemoryStream(b); return new Bitmap(ms); }
        catch { return null; }
    }

    private void Abrir()
    {
        Error = "";
        Pestania = 0;
        // Titulo and Existe depend on _id, which raises no notifications itself.
        foreach (var p in new[] { nameof(Titulo), nameof(Existe) }) OnPropertyChanged(p);
        ModalAbierto = true;
    }

    /// <summary>Elegida una foto: el servicio la baja (lado y tamaño) y queda vista previa.</summary>
    public void FijarFoto(string ruta)
    {
        // Returns null when the file can't be read; then the previous photo choice and preview
        // stay as they were.
        var c = Imagenes.ComprimirGrande(ruta, 1000, 460800);
        if (c is null) { Error = "No se pudo leer esa imagen. Prueba con un JPG o PNG."; return; }
        _fotoNueva = c.Value.Item1;
        FotoVista = CargarBitmap(_fotoNueva);
        Error = "";
    }

    [RelayCommand]
    private void QuitarFoto()
    {
        _fotoNueva = Array.Empty<byte>();   // vacío = quitarla al guardar
        FotoVista = null;
    }

    [RelayCommand]
    private void Guardar()
    {
        if (EtapaSel is null) return;
        double min = 0;
        // Blank minutes mean 0; anything else must parse and not be negative, so "-3" and "abc"
        // are rejected.
        if (MinTxt.Trim().Length > 0 && (!InvComun.LeerNumero(MinTxt, out min) || min < 0))
        { Error = "Los minutos estimados deben ser un número (ej.: 15)."; return; }

        // The SinPadre marker (Id 0) becomes a null parent.
        long? padre = PadreSel is { Id: > 0 } p ? p.Id : null;
        var (id, err) = PerfilesFabricaService.GuardarTareaId(_id, EtapaSel.E.Id, padre, Nombre, min, Activa);
        if (err is not null) { Error = err; return; }
        // The instruction is saved only for a positive id. A null _fotoNueva leaves the photo
        // alone, and an empty one removes it.
        if (id > 0)
        {
            var e2 = PerfilesFabricaService.GuardarInstruccion(id, Instruccion, _fotoNueva);
            if (e2 is not null) { Error = e2; return; }
        }
        ModalAbierto = false;
        // With no argument, Cargar keeps the current stage and recounts its tasks.
        Cargar();
        Aviso("«" + Nombre.Trim() + "» guardada.", false);
    }

    [RelayCommand]
    private void Eliminar()
    {
        // Only an existing task can be removed.
        if (_id is not { } id) return;
        var (inact, err) = PerfilesFabricaService.EliminarTarea(id);
        if (err is not null) { Error = err; return; }
        ModalAbierto = false;
        Cargar();
        // inact tells apart a task the service deactivated from one it deleted.
        Aviso(inact
            ? "«" + Nombre.Trim() + "» ya se marcó en órdenes: quedó inactiva (su historia se conserva)."
            : "«" + Nombre.Trim() + "» eliminada.", false);
    }

    /// <summary>
    /// Closing discards edits; the fields keep their values until the next Nueva or Editar.
    /// </summary>
    [RelayCommand]
    private void Cerrar() => ModalAbierto = false;
}
