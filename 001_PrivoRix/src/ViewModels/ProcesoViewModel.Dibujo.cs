/*
 * Builds and edits the production views for the chosen profile and product: the process flowchart,
 * the recipe tree and the value chain. Dibujar opens one database connection and, in a single
 * pass, fills Flujo, Arbol, ArbolResumen and Cadena; any exception becomes an error message
 * through Aviso. After that it reloads the editor rows and palettes. Soltar is the single entry
 * point for drag and drop: it dispatches on the kind of the dragged row and its drop target, calls
 * an editor service, and reports the outcome through Hecho. The constructor fills the selector
 * lists before running the first Dibujar.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Controls;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class ProcesoViewModel : ViewModelBase
    {
        /// <summary>
        /// Image title by tab: tab 1 is the recipe tree and names the selected product; tab 2 is
        /// the value chain; any other tab is the flowchart. Tabs 2 and the default name the
        /// selected profile, and an empty selection leaves just the prefix.
        /// </summary>
        public string NombreImagen => Pestania switch
        {
            1 => "Árbol de la receta " + ProductoSel?.Nombre,
            2 => "Cadena de valor " + PerfilSel?.Nombre,
            _ => "Flujograma " + PerfilSel?.Nombre,
        };

        public List<ComboItem> Perfiles { get; }
        public List<ComboItem> Productos { get; }

        /// <summary>
        /// Sets the status text and whether it is shown as an error, so both always change
        /// together.
        /// </summary>
        public void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

        [RelayCommand]
        private void Dibujar()
        {
            try
            {
                Dictionary<string, IndustriaService.EtapaAnalisis> porEtapa;
                // One connection serves every query in this block and is disposed before the
                // editor reloads below.
                using (var c = Db.Open())
                {
                    // El flujo del perfil elegido, con sus datos. Los costos de materiales
                    // salen del árbol de la receta.
                    var todas = FabricaService.Etapas(c, true);
                    // Sin perfil, el flujograma dibuja el circuito de todas las etapas: así se
                    // arma y se revisa un camino nuevo antes de ponerle un nombre.
                    var etapas = PerfilSel is { Id: > 0 }
                        ? PerfilesFabricaService.EtapasDePerfil(c, PerfilSel.Id, todas) : todas;
                    // The flowchart gets a null profile id, not 0, when no saved profile is
                    // selected, matching the stage list chosen just above.
                    Flujo = ArmarFlujo(c, etapas, PerfilSel?.Nombre ?? "",
                        PerfilSel is { Id: > 0 } ? PerfilSel.Id : null);
                    // Each draw passes a new empty set, so nothing carries over from a previous
                    // draw.
                    Arbol = ProductoSel == null ? null :
                        ArmarArbol(c, ProductoSel.Id, 1, 0, new HashSet<long>());
                    // Drops "costo " from the tree's cost text so it reads after the label; with
                    // no product the summary is empty.
                    ArbolResumen = Arbol == null ? "" :
                        "Costo de materiales por unidad: " + Arbol.Costo.Replace("costo ", "") +
                        ". Morado: semielaborado (se fabrica con su propia receta).";
                    // Missing dates fall back to the last 30 days, and .Date removes the time part
                    // so whole days are compared.
                    var d = (Desde ?? DateTime.Today.AddDays(-30)).Date;
                    var h = (Hasta ?? DateTime.Today).Date;
                    var analisis = IndustriaService.PorEtapa(d, h);
                    // ToDictionary throws if two analysis rows share a stage name; the catch below
                    // turns that into the error message.
                    porEtapa = analisis.ToDictionary(e => e.Etapa);
                    // Links follow the order of the drawn stages and skip any stage with no
                    // analysis row. Average real minutes are total minutes over orders: for
                    // example, 120 minutes over 4 orders gives 30. Zero orders gives 0 instead of
                    // dividing by zero.
                    Cadena = etapas.Where(e => porEtapa.ContainsKey(e.Nombre))
                        .Select(e =>
                        {
                            var a = porEtapa[e.Nombre];
                            return new EslabonValor(e.Nombre, e.Color,
                                a.Ordenes > 0 ? a.MinReal / a.Ordenes : 0, a.MinEspera);
                        }).ToList();
                }
            }
            catch (Exception ex)
            {
                Aviso("No se pudo dibujar: " + ex.Message, true);
            }
            // These loads sit outside the try, so the editor and palettes are refreshed even when
            // drawing failed.
            CargarEditor();
            CargarNodos();
            CargarPiezas();
            // The ingredient palette is loaded only once, while it is still empty.
            if (PiezasInsumos.Count == 0) CargarPiezasInsumos();  // paleta del árbol
        }

        // ===== El camino: lo que hay se arrastra y se suelta encima de un hueco.
        public List<string> Rubros { get; } = FabricaService.Plantillas.Select(p => p.Rubro).ToList();
        [ObservableProperty] private string _etapaNueva = "";
        [ObservableProperty] private string _caminoNombre = ""; // nombre del camino
        [ObservableProperty] private string _errorModal = "";
        [ObservableProperty] private string _pasoNombre = "";
        [ObservableProperty] private string _pasoTiempo = "";
        [ObservableProperty] private string _pasoPreparacion = "";

        /// Lo que se arrastra se suelta sobre un destino: cada pieza hace su cambio
        /// según dónde cae; lo que no tiene sentido ahí no hace nada.
        public void Soltar(object fuente, object destino)
        {
            // The drag is ended before any check, so a drop that does nothing still clears the
            // drag state.
            TerminarArrastre();
            // QueHaria returning null means the pair has no action, and the drop is ignored.
            if (QueHaria(fuente, destino) == null) return;
            // With no saved profile, the editor services get 0 as the profile id.
            long perfilId = PerfilSel is { Id: > 0 } ? PerfilSel.Id : 0;
            switch (fuente)
            {
                case PasoEditRow paso:
                    // A step moves only when it is dropped on a gap between stages; the gap's
                    // index is the new position.
                    if (destino is HuecoEtapa huecoPaso)
                        Hecho(EditorProcesoService.MoverEtapaA(perfilId, paso.EtapaId, huecoPaso.Indice),
                            "«" + paso.Nombre + "» cambió de lugar.");
                    return;

                case PiezaRow pieza:
                    var tipo = pieza.Tipo;
                    switch (tipo)
                    {
                        case "ETAPA_NUEVA":
                            if (destino is HuecoEtapa huecoNueva)
                                AbrirInsertar(huecoNueva.Indice);
                            return;
                        case "ETAPA_EXTERNA":
                            if (destino is HuecoEtapa huecoExterna)
                            {
                                // The external flag and title are set after AbrirInsertar has
                                // opened the insert dialog for that gap.
                                AbrirInsertar(huecoExterna.Indice);
                                _insertarExterna = true;
                                TituloInsertar = "Una etapa que se hace afuera (servicio externo)";
                            }
                            return;
                        case "ETAPA":
                            if (destino is HuecoEtapa huecoEtapa)
                                Hecho(EditorProcesoService.InsertarEtapa(perfilId, huecoEtapa.Indice, pieza.Id, "").Item2,
                                    "«" + pieza.Nombre + "» agregada: revisa su máquina y su tiempo.");
                            return;
                        case "MAQUINA":
                            if (destino is PasoEditRow pasoMaquina)
                                Hecho(EditorProcesoService.AsignarMaquina(pasoMaquina.EtapaId, pieza.Id, "", "MAQUINA").Item2,
                                    $"«{pasoMaquina.Nombre}» se hace en «{pieza.Nombre}».");
                            return;
                        case "MAQUINA_NUEVA":
                            if (destino is PasoEditRow pasoNueva)
                            {
                                // A new machine dropped on a step opens that step's dialog with
                                // the new-machine option chosen; if no name is typed yet, the
                                // step's name is suggested.
                                AbrirPaso(pasoNueva);
                                MaquinaElegida = MaquinaNuevaItem;
                                if (MaquinaNueva.Trim().Length == 0)
                                    MaquinaNueva = pasoNueva.Nombre;
                            }
                            return;
                        case "CONTROL_MEDIDA":
                        case "CONTROL_SINO":
                            if (destino is PasoEditRow pasoControl)
                            {
                                AbrirControl(pasoControl, null);
                                // Both control pieces open the same control dialog; only the
                                // measurement flag tells them apart.
                                ControlEsMedida = tipo == "CONTROL_MEDIDA";
                            }
                            return;
                        case "TAREA_NUEVA":
                            if (destino is PasoEditRow pasoTarea)
                                PedirTarea?.Invoke(pasoTarea);
                            return;
                        case "INSUMO":
                            if (destino is NodoEditRow nodoInsumo)
                            {
                                // A node that accepts ingredients gets the piece with quantity 1
                                // and the piece's unit, or "un" if it has none. Only when adding
                                // succeeds (null error) is the quantity requested.
                                if (nodoInsumo.PuedeAgregar)
                                {
                                    var unidad = pieza.Detalle.Length > 0 ? pieza.Detalle : "un";
                                    var error = EditorProcesoService.AgregarIngrediente(nodoInsumo.ProductoId, pieza.Id, 1, unidad);
                                    Hecho(error, $"«{pieza.Nombre}» agregado a «{nodoInsumo.Nombre}»: anota cuánto lleva.");
                                    if (error == null)
                                        PedirCantidad?.Invoke(nodoInsumo.ProductoId, pieza.Id);
                                }
                                else if (nodoInsumo.PadreId is long padreInsumo)
                                {
                                    Hecho(EditorProcesoService.Reemplazar(padreInsumo, nodoInsumo.ProductoId, pieza.Id),
                                        $"«{nodoInsumo.Nombre}» cambiado por «{pieza.Nombre}» (misma cantidad).");
                                }
                            }
                            return;
                        case "INSUMO_NUEVO":
                            if (destino is NodoEditRow nodoNuevo)
                            {
                                AbrirAgregar(nodoNuevo);
                                InsumoNuevo = true;
                            }
                            return;
                        default:
                            return;
                    }

                case TareaEditRow tarea:
                    // Dropped on another task, the task moves before it, into that task's stage.
                    // Dropped on a step, a null "before" id places it in that step.
                    if (destino is TareaEditRow otraTarea)
                        Hecho(MoverTareaA(tarea.T.Id, otraTarea.T.EtapaId, otraTarea.T.Id),
                            $"«{tarea.Nombre}» ahora va antes de «{otraTarea.Nombre}».");
                    else if (destino is PasoEditRow pasoDeTarea)
                        Hecho(MoverTareaA(tarea.T.Id, pasoDeTarea.EtapaId, null),
                            $"«{tarea.Nombre}» ahora es parte de «{pasoDeTarea.Nombre}».");
                    return;

                case ControlEditRow control:
                    if (destino is PasoEditRow pasoDeControl)
                        Hecho(EditorProcesoService.MoverControlA(control.C.Id, pasoDeControl.EtapaId),
                            $"El control «{control.C.Nombre}» ahora va después de «{pasoDeControl.Nombre}».");
                    return;

                case NodoEditRow nodo:
                    // Only a node with a parent can be moved; the ingredient leaves the parent's
                    // recipe and goes into the target node's recipe.
                    if (destino is NodoEditRow nodoDestino && nodo.PadreId is long padre)
                        Hecho(EditorProcesoService.PasarIngrediente(padre, nodoDestino.ProductoId, nodo.ProductoId),
                            $"«{nodo.Nombre}» pasó a la receta de «{nodoDestino.Nombre}».");
                    return;
            }
        }

        public List<ComboItem> MaquinasDisponibles { get; private set; } = new();
        [ObservableProperty] private string _maquinaNueva = "";   // MAQUINA_NUEVA arrastrada: nombre
        [ObservableProperty] private string _pasoAyudaTiempo = "";
        [ObservableProperty] private string _tituloControl = "";
        [ObservableProperty] private string _controlNombre = "";
        [ObservableProperty] private bool _controlEsMedida = true;
        [ObservableProperty] private string _controlUnidad = "";
        [ObservableProperty] private string _controlMin = "";
        [ObservableProperty] private string _controlMax = "";
        public ObservableCollection<RangoProductoRow> RangosControl { get; } = new();
        [ObservableProperty] private string _rangoMin = "";
        [ObservableProperty] private string _rangoMax = "";
        [ObservableProperty] private string _sensorControlTxt = "";

        // ===== El árbol de la receta =====
        [ObservableProperty] private bool _editandoArbol = true;
        public ObservableCollection<NodoEditRow> Nodos { get; } = new();

        // ---- Agregar ingrediente.
        public List<ComboItem> Buscables { get; private set; } = new();
        /// <summary>
        /// Maps product id to its unit for the searchable products in the add-ingredient dialog.
        /// </summary>
        private Dictionary<long, string> _unidades = new();   // unidad de cada producto buscable
        [ObservableProperty] private string _tituloIngrediente = "";
        [ObservableProperty] private string _ingredienteCantidad = "";
        [ObservableProperty] private string _ingredienteUnidad = "";
        public List<string> UnidadesComunes { get; } = new() { "kg", "g", "lt", "ml", "un", "m", "m2" };

        // ---- Comprar: ingrediente que no es de este sistema; se da de alta acá mismo.
        [ObservableProperty] private string _insumoNombre = "";
        [ObservableProperty] private string _insumoCosto = "";

        /// <summary>
        /// Panel layout comes from saved preferences. By default the toolbox is closed, the right
        /// panel shows REVISION and the tree palette is open.
        /// </summary>
        [ObservableProperty] private bool _toolboxAbierta = LeerPref("proceso_herramientas", "0") == "1";
        [ObservableProperty] private string _panelDerecho = LeerPref("proceso_panel", "REVISION");
        [ObservableProperty] private bool _paletaArbolAbierta = LeerPref("proceso_paleta_arbol", "1") == "1";
        [ObservableProperty] private string _materialesTxt = "";
        public IReadOnlyList<LeyendaFigura> Leyenda { get; } =
            FigurasIso.Leyenda.Select(l => new LeyendaFigura(l.Item1, l.Item2, l.Item3)).ToList();

        [ObservableProperty] private string _importarNombre = "";
        [ObservableProperty] private string _importarOrigen = "";
        public List<ImportarPasoRow> ImportarPasos { get; private set; } = new();
        public List<string> ImportarNoSeUsan { get; private set; } = new();
        public List<string> ImportarAvisos { get; private set; } = new();

        [ObservableProperty] private string _excelOrigen = "";
        [ObservableProperty] private string _excelResumen = "";
        public List<CaminoExcelRow> ExcelCaminos { get; private set; } = new();
        public List<RecetaExcelRow> ExcelRecetas { get; private set; } = new();
        public List<string> ExcelAvisos { get; private set; } = new();
        public List<string> ExcelNoSeUsan { get; private set; } = new();
        public List<string> ExcelHojas { get; private set; } = new();

        public ProcesoViewModel()
        {
            // _cargando stays true while the lists and selections are assigned, and is cleared
            // just before the first draw.
            _cargando = true;
            Desde = DateTime.Today.AddDays(-30);
            Hasta = DateTime.Today;
            // Sin perfil, el flujograma es el circuito completo donde se arman los caminos.
            // Cada perfil guardado es un camino.
            Perfiles = new List<ComboItem> { TodasLasEtapas };
            Perfiles.AddRange(PerfilesFabricaService.Perfiles(true)
                .Select(p => new ComboItem(p.Id, p.Nombre)));
            using (var c = Db.Open())
            {
                // Los que tienen receta primero: son los productos que se fabrican;
                // el resto quedan debajo.
                var lista = Db.Query(c, @"SELECT p.id, p.nombre, EXISTS (SELECT 1 FROM produccion_recetas r WHERE r.producto_id = p.id AND r.activo = 1 AND IFNULL(r.borrado,0) = 0) AS con
                                         FROM productos p WHERE p.activo = 1 ORDER BY con DESC, p.nombre LIMIT 5000")
                    .Select(r => (item: new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? ""),
                        con: Convert.ToInt64(r["con"]) == 1)).ToList();
                Productos = lista.Select(x => x.item).ToList();
            }
            TodosLosProductos = Productos.OrderBy(x => x.Nombre).ToList();
            // The first saved profile is chosen when one exists; otherwise the all-stages entry is
            // selected.
            PerfilSel = Perfiles.Count > 1 ? Perfiles[1] : Perfiles[0];
            // ProductoSel is null when there are no active products, and then Dibujar draws no
            // tree.
            ProductoSel = Productos.FirstOrDefault();
            _cargando = false;
            Dibujar();
        }

        [ObservableProperty] private string _arbolResumen = "";
        [ObservableProperty] private bool _editando = true;
        [ObservableProperty] private string _estado = "";

        public ObservableCollection<PasoEditRow> PasosEdit { get; } = new();
        /// <summary>
        /// Each palette collection holds the pieces of one drag type used by Soltar, so a piece's
        /// Tipo matches its collection.
        /// </summary>
        public ObservableCollection<PiezaRow> PiezasNuevas { get; } = new();   // ETAPA_NUEVA: los rubros
        public ObservableCollection<PiezaRow> PiezasMaquinas { get; } = new(); // MAQUINA
        public ObservableCollection<PiezaRow> PiezasEtapas { get; } = new();   // ETAPA
        public ObservableCollection<PiezaRow> PiezasInsumos { get; } = new();  // nodos de ingredientes arrastrables
        public ObservableCollection<HallazgoProcesoRow> Hallazgos { get; } = new();

        // Caminos: los productos que salen del proceso elegido.
        public ObservableCollection<ComboItem> ProductosCamino { get; } = new();
        [ObservableProperty] private string _revisionTitulo = "";
        /// <summary>
        /// The review panel starts green.
        /// </summary>
        [ObservableProperty] private IBrush _revisionColor = Paleta.Verde;
        [ObservableProperty] private IBrush _revisionFondo = Paleta.FondoVerde;

        public List<ComboItem> TodosLosProductos { get; private set; } = new();

        // ---- Agregar etapa.
        public List<ComboItem> EtapasDisponibles { get; private set; } = new();
        [ObservableProperty] private string _tituloInsertar = "";
    }
}
