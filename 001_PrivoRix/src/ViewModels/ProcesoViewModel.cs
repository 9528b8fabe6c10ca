/*
 * Runs the drag-and-drop editor of a production path drawn as cards. It rebuilds palettes of
 * pieces (fixed new pieces, machines, stages not yet used, ingredients), filtered by a search
 * text, from the services each time they load. EmpezarArrastre and TerminarArrastre bracket a
 * gesture, and the bound flags they set let the view mark valid targets. PistaDe gives the hint
 * for what is held, and QueHaria turns each source and target pair into a preview text, or null
 * when the drop would change nothing. Observable fields back the bound selections, modal flags and
 * drawn data.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Dibuja un camino de producción en un lienzo de tarjetas: etapas, paradas del camino y revisiones.</summary>
public partial class ProcesoViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _arrastrandoEtapa;
    [ObservableProperty]
    private object? _arrastrado;
    private bool _cargando;
    [ObservableProperty]
    private int _pestania;
    [ObservableProperty]
    private PrivoRix.Models.ComboItem? _perfilSel;
    [ObservableProperty]
    private PrivoRix.Models.ComboItem? _productoSel;
    [ObservableProperty]
    private DateTime? _desde;
    [ObservableProperty]
    private DateTime? _hasta;
    [ObservableProperty]
    private PrivoRix.Controls.FlujoDatos? _flujo;
    [ObservableProperty]
    private PrivoRix.Controls.NodoArbolReceta? _arbol;
    [ObservableProperty]
    private IReadOnlyList<PrivoRix.Controls.EslabonValor>? _cadena;
    [ObservableProperty]
    private bool _estadoEsError;
    private Action<string>? _irA;
    [ObservableProperty]
    private PrivoRix.Models.ComboItem? _productoAgregar;
    [ObservableProperty]
    private bool _modalInsertar;
    private int _insertarEn;
    private bool _creandoCamino;
    private bool _insertarExterna;
    [ObservableProperty]
    private bool _creandoCaminoVisible;
    [ObservableProperty]
    private PrivoRix.Models.ComboItem? _etapaElegida;
    [ObservableProperty]
    private string? _rubroElegido;
    [ObservableProperty]
    private bool _modalPaso;
    private PasoEditRow? _paso;
    [ObservableProperty]
    private PrivoRix.Models.ComboItem? _maquinaElegida;
    [ObservableProperty]
    private bool _maquinaExterna;
    [ObservableProperty]
    private bool _modalControl;
    private PasoEditRow? _pasoControl;
    private long? _controlId;
    [ObservableProperty]
    private PrivoRix.Models.ComboItem? _rangoProducto;
    [ObservableProperty]
    private bool _puedeRangosControl;
    [ObservableProperty]
    private bool _modalIngrediente;
    private long _paraProducto;
    private long? _reemplazaA;
    [ObservableProperty]
    private PrivoRix.Models.ComboItem? _ingredienteElegido;
    [ObservableProperty]
    private bool _insumoNuevo;
    private const string PrefToolbox = "proceso_herramientas";
    private const string PrefPanel = "proceso_panel";
    private const string PrefPaletaArbol = "proceso_paleta_arbol";
    public const string PanelRevision = "REVISION";
    public const string PanelProductos = "PRODUCTOS";
    [ObservableProperty]
    private bool _pantallaCompleta;
    [ObservableProperty]
    private bool _verLeyenda;
    [ObservableProperty]
    private bool _modalImportar;
    [ObservableProperty]
    private bool _importarDeGescom;
    private IntercambioProcesos.Borrador? _borrador;
    [ObservableProperty]
    private bool _modalExcel;
    private ImportarExcelProduccion.BorradorExcel? _borradorExcel;

    /// <summary>Hay algo que poner. Si no, la paleta no pinta el título suelto.</summary>
    public bool HayMaquinasPaleta => PiezasMaquinas.Count > 0;
    public bool HayEtapasPaleta => PiezasEtapas.Count > 0;

    /// <summary>Si el nombre lleva todas las palabras buscadas, sin mirar tildes ni mayúsculas.</summary>
    private static bool Calza(string nombre, string q) {
        // Splits the query into words and strips accents from each one, so "gas hórno" becomes the
        // words "gas" and "horno".
        var ps = BusquedaTexto.Palabras(q).Select(BusquedaTexto.SinTildes).ToList();
        // An empty or all-space query matches every name.
        if (ps.Count == 0)
            return true;
        string n = BusquedaTexto.SinTildes(nombre);
        // Every word must appear somewhere in the name, in any order and any case. For example,
        // "Horno a GAS" matches the query "gas hórno".
        return ps.All(w => n.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    public event Action<PasoEditRow>? PedirTarea;
    public event Action<long, long>? PedirCantidad;

    /// <summary>Las piezas nuevas, las máquinas del taller y las etapas que aún no se han puesto.</summary>
    private void CargarPiezas()
    {
        // All three lists are cleared first, so a missing profile leaves the palettes empty rather
        // than stale.
        PiezasNuevas.Clear();
        PiezasMaquinas.Clear();
        PiezasEtapas.Clear();
        var pl = PerfilSel;
        // With no profile, or an Id of zero or less, the method stops but still raises the two
        // flags so the view hides the empty titles.
        if (pl == null || pl.Id <= 0) {
            OnPropertyChanged(nameof(HayMaquinasPaleta));
            OnPropertyChanged(nameof(HayEtapasPaleta));
            return;
        }
        try {
            string q = BuscarPaleta.Trim();
            // The six fixed pieces go in before the search is read and are never filtered by it.
            PiezasNuevas.Add(new PiezaRow { Tipo = "ETAPA_NUEVA", Nombre = "Etapa en la planta", Detalle = "proceso: suéltala entre dos etapas", Color = "#107C10" });
            PiezasNuevas.Add(new PiezaRow { Tipo = "ETAPA_EXTERNA", Nombre = "Etapa que se hace afuera", Detalle = "proceso externo: entre dos etapas", Color = "#5D6D7E" });
            PiezasNuevas.Add(new PiezaRow { Tipo = "CONTROL_MEDIDA", Nombre = "Control que se mide", Detalle = "decisión: un número con su rango", Color = "#B25E00" });
            PiezasNuevas.Add(new PiezaRow { Tipo = "CONTROL_SINO", Nombre = "Control que se mira", Detalle = "decisión: ¿está bien? sí o no", Color = "#B25E00" });
            PiezasNuevas.Add(new PiezaRow { Tipo = "TAREA_NUEVA", Nombre = "Tarea", Detalle = "un paso del trabajo: sobre una etapa", Color = "#5D6D7E" });
            PiezasNuevas.Add(new PiezaRow { Tipo = "MAQUINA_NUEVA", Nombre = "Máquina nueva", Detalle = "sobre la etapa que la usa", Color = "#2E86C1" });
            // Machine centers are filtered by the same search as the stages.
            foreach (var c in IndustriaService.Centros(true).Where(c => Calza(c.Nombre, q)))
                PiezasMaquinas.Add(new PiezaRow { Tipo = "MAQUINA", Id = c.Id, Nombre = c.Nombre, Detalle = c.EsExterno ? "se hace afuera" : "", Color = "#2E86C1" });
            // Stages already in the path are left out, so a stage from the palette can be placed
            // only once.
            var ya = PasosEdit.Select(p => p.EtapaId).ToHashSet();
            // A stage with no color of its own falls back to the default orange.
            foreach (var et in FabricaService.Etapas(true).Where(e => !ya.Contains(e.Id) && Calza(e.Nombre, q)))
                PiezasEtapas.Add(new PiezaRow { Tipo = "ETAPA", Id = et.Id, Nombre = et.Nombre, Color = string.IsNullOrEmpty(et.Color) ? "#E67E22" : et.Color, Icono = IconoEtapaGeo.De(et.Icono) });
        } catch (Exception ex) { Bitacora.Escribir("Piezas del dibujo", ex); }
        // Raised even after an exception, so the view matches whatever rows were added before the
        // failure.
        OnPropertyChanged(nameof(HayMaquinasPaleta));
        OnPropertyChanged(nameof(HayEtapasPaleta));
    }

    /// <summary>Lo que se pone en una receta: insumos de la lista, o uno nuevo, que se crea al soltarlo.</summary>
    private void CargarPiezasInsumos()
    {
        PiezasInsumos.Clear();
        // The "new ingredient" piece is added first and survives a failed search.
        PiezasInsumos.Add(new PiezaRow { Tipo = "INSUMO_NUEVO", Nombre = "Insumo nuevo", Detalle = "lo creas al soltarlo", Color = "#107C10" });
        try {
            var q = BuscarPieza.Trim();
            // Uses the same word-by-word, accent-free match as Calza, but inline. An empty query
            // keeps every row, and at most 60 matches are shown.
            foreach (var (Id, Nombre, Detalle) in EditorProcesoService.Buscables(4000).Where(r => { if (q.Length == 0) return true; var s = BusquedaTexto.SinTildes(r.nombre); return BusquedaTexto.Palabras(q).Select(BusquedaTexto.SinTildes).All(w => s.Contains(w, StringComparison.OrdinalIgnoreCase)); }).Take(60))
                PiezasInsumos.Add(new PiezaRow { Tipo = "INSUMO", Id = Id, Nombre = Nombre, Detalle = Detalle, Color = "#8E44AD" });
        } catch (Exception ex) { Bitacora.Escribir("Piezas de la receta", ex); }
    }

    /// <summary>Marca qué se está arrastrando, para dibujar la pista al soltarlo.</summary>
    public void EmpezarArrastre(object? fuente)
    {
        Arrastrado = fuente;
        // Only moving a path card or dropping a stage piece counts as a path gesture; machines,
        // controls, tasks and ingredients do not.
        bool camino = fuente is PasoEditRow ||
                      fuente is PiezaRow { Tipo: "ETAPA_NUEVA" or "ETAPA_EXTERNA" or "ETAPA" };
        ArrastrandoEtapa = camino;
    }

    /// <summary>Se acabó el gesto, se haya soltado o no.</summary>
    public void TerminarArrastre()
    {
        // Both values are reset whether the drop happened or was cancelled, so a stale gap
        // highlight cannot remain.
        Arrastrado = null;
        ArrastrandoEtapa = false;
    }

    /// <summary>La pista de lo que se arrastra.</summary>
    public static string PistaDe(object? fuente) => fuente switch
    {
        PasoEditRow => "Llévala a otro lugar del camino",
        PiezaRow { Tipo: "ETAPA_NUEVA" or "ETAPA_EXTERNA" or "ETAPA" } => "Suéltala entre dos etapas",
        PiezaRow { Tipo: "MAQUINA_NUEVA" or "MAQUINA" } => "Suéltala sobre la etapa que la usa",
        PiezaRow { Tipo: "CONTROL_MEDIDA" or "CONTROL_SINO" } => "Suéltalo sobre la etapa que se controla",
        PiezaRow { Tipo: "TAREA_NUEVA" } => "Suéltala sobre una etapa",
        TareaEditRow => "Suéltala sobre una etapa o antes de otra tarea",
        ControlEditRow => "Suéltalo sobre otra etapa",
        PiezaRow { Tipo: "INSUMO" } => "Suéltalo sobre el producto que lo lleva, o sobre un ingrediente para cambiarlo",
        PiezaRow { Tipo: "INSUMO_NUEVO" } => "Suéltalo sobre el producto que lo lleva",
        NodoEditRow => "Suéltalo sobre otra receta",
        _ => "",
    };

    /// <summary>Lo que ocurriría si se suelta, o null si no es válido. Calcula; no dibuja.</summary>
    public string? QueHaria(object? fuente, object? destino)
    {
        // Cases are tried from top to bottom and the first pair that matches wins. A pair whose
        // guard fails falls through to default and yields null.
        switch (fuente, destino) {
            case (PasoEditRow p, HuecoEtapa h):
                // Numero counts from 1 and gap indexes from 0. A stage with Numero 3 has donde 2,
                // so gaps 2 and 3, on either side of it, return null, while gap 0 returns the move
                // text.
                int donde = p.Numero - 1;
                return h.Indice == donde || h.Indice == donde + 1 ? null : $"Mover «{p.Nombre}» aquí";
            case (PiezaRow { Tipo: "ETAPA_NUEVA" }, HuecoEtapa):
                return "Agregar una etapa nueva aquí";
            case (PiezaRow { Tipo: "ETAPA_EXTERNA" }, HuecoEtapa):
                return "Agregar aquí una etapa que se hace afuera";
            case (PiezaRow { Tipo: "ETAPA" } e, HuecoEtapa):
                return $"Agregar «{e.Nombre}» aquí";
            case (PiezaRow { Tipo: "MAQUINA" } e, PasoEditRow p):
                // Dropping the machine that already does this stage changes nothing.
                return p.P.Centro?.Id == e.Id ? null : $"«{e.Nombre}» hace «{p.Nombre}»";
            case (PiezaRow { Tipo: "MAQUINA_NUEVA" }, PasoEditRow p):
                return $"Una máquina nueva para «{p.Nombre}»";
            case (PiezaRow { Tipo: "CONTROL_MEDIDA" or "CONTROL_SINO" }, PasoEditRow p):
                return $"Un control después de «{p.Nombre}»";
            case (PiezaRow { Tipo: "TAREA_NUEVA" }, PasoEditRow p):
                return $"Una tarea nueva en «{p.Nombre}»";
            case (TareaEditRow f, TareaEditRow d):
                // A task dropped on itself, or on one of its own subtasks, is rejected.
                return f.T.Id == d.T.Id || d.T.PadreId == f.T.Id ? null : $"Poner «{f.Nombre}» antes de «{d.Nombre}»";
            // A drop is accepted only when the task moves to another stage, is a subtask, or is
            // not already the last top-level task of this stage. Otherwise no later case matches
            // and default returns null.
            case (TareaEditRow f, PasoEditRow p) when f.T.EtapaId != p.EtapaId || f.T.PadreId.HasValue ||
                    p.Tareas.LastOrDefault(x => !x.T.PadreId.HasValue)?.T.Id != f.T.Id:
                return f.T.EtapaId != p.EtapaId ? $"Pasar «{f.Nombre}» a «{p.Nombre}»" : $"Dejar «{f.Nombre}» al final";
            // A control dropped on the stage it already belongs to falls through to null.
            case (ControlEditRow f, PasoEditRow d) when d.EtapaId != f.C.EtapaId:
                return $"Pasar el control «{f.C.Nombre}» a «{d.Nombre}»";
            case (PiezaRow { Tipo: "INSUMO" } siq, NodoEditRow sip):
                // On a node that accepts additions, the ingredient is refused if it is the node's
                // own product or already a direct child of it.
                if (sip.PuedeAgregar)
                    return siq.Id == sip.ProductoId || Nodos.Any(n => n.ProductoId == siq.Id && n.PadreId == sip.ProductoId)
                        ? null : $"Agregar «{siq.Nombre}» a «{sip.Nombre}»";
                // Un ingrediente se CAMBIA por otro: arrastrarle uno encima no lo agrega a la receta de al lado, lo cambia.
                return !sip.EsIngrediente || sip.ProductoId == siq.Id ? null : $"Cambiar «{sip.Nombre}» por «{siq.Nombre}»";
            case (PiezaRow { Tipo: "INSUMO_NUEVO" }, NodoEditRow sip):
                // Nodes that accept no additions give null instead of falling into the later
                // cases.
                return sip.PuedeAgregar ? $"Un insumo nuevo para «{sip.Nombre}»" : null;
            case (NodoEditRow sis, NodoEditRow sip):
                long? desde = sis.PadreId;                                           // si ya estaba suelto, nada que quitar
                if (!desde.HasValue || !sip.PuedeAgregar || sip.ProductoId == desde.Value || sip.ProductoId == sis.ProductoId ||
                    Nodos.Any(n => n.ProductoId == sis.ProductoId && n.PadreId == sip.ProductoId) ||  // ya lo lleva
                    Nodos.Count(n => n.ProductoId == sis.ProductoId) <= 1) // lo quitaría de TODAS sus recetas: eso lo borra, no lo mueve
                    return null;
                // Reached only when the node has a parent, the target takes additions and does not
                // already hold it, and the product remains in at least one other recipe.
                return $"Pasar «{sis.Nombre}» a la receta de «{sip.Nombre}»";
            default:
                return null;
        }
    }
}
