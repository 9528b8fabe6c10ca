/*
 * Configuration screen for production: it keeps the active stages and operators loaded from
 * FabricaService and drives three panels, one to edit a stage, one to edit an operator, and one to
 * confirm loading or removing sample data. Each write goes through a service call that returns an
 * error text or null. On success the panel closes, Cargar reloads both lists and Aviso sets the
 * status line. On error the message stays inside the open panel. The stage panel shares state
 * through _etapaId, which decides between create and edit and keys the per-product standards. The
 * panel fields must be filled before AbrirEtapa or AbrirOperario runs, since those refresh the
 * derived values and then open the panel.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels
{
    public partial class ConfigFabricaViewModel : ViewModelBase
    {
        /// <summary>
        /// Rebuilt from scratch by Cargar after every change, never updated row by row, so bound
        /// views see a Clear followed by one Add per item.
        /// </summary>
        public ObservableCollection<EtapaRow> Etapas { get; } = new();
        public ObservableCollection<OperarioRow> Operarios { get; } = new();
        /// <summary>
        /// Keeps only the first item of each template tuple, the trade name. AplicarPlantilla
        /// passes that same string back to the service.
        /// </summary>
        public IReadOnlyList<string> Plantillas { get; } =
            FabricaService.Plantillas.Select(p => p.Item1).ToList();
        /// <summary>
        /// Eight-colour palette. NuevaEtapa cycles through it by stage count, while ElegirColor
        /// accepts whatever string the view sends.
        /// </summary>
        public IReadOnlyList<string> Colores { get; } =
            new[] { "#2E86C1", "#8E44AD", "#D35400", "#C0392B", "#27AE60", "#16A085", "#B7950B", "#5D6D7E" };

        /// <summary>
        /// Null until a trade is picked, and AplicarPlantilla refuses to run while it is null.
        /// </summary>
        [ObservableProperty] private string? _plantillaSel;
        /// <summary>
        /// Set only together with EstadoEsError, through Aviso.
        /// </summary>
        [ObservableProperty] private string _estado = "";
        [ObservableProperty] private bool _estadoEsError;

        /// <summary>
        /// Refreshed from EjemploProduccion.Cargado on every Cargar, so it follows loads and
        /// removals.
        /// </summary>
        [ObservableProperty] private bool _ejemploCargado;
        [ObservableProperty] private bool _ejConfirmarAbierto;
        [ObservableProperty] private string _ejTitulo = "";
        [ObservableProperty] private string _ejTexto = "";
        [ObservableProperty] private string _ejBoton = "";
        /// <summary>
        /// Pending confirmation: true means load, false means remove. Only the two Pedir commands
        /// set it, and AceptarEjemplo reads it both to pick the action and to pick the success
        /// text.
        /// </summary>
        private bool _ejCargar;

        public ConfigFabricaViewModel()
        {
            // Fills the lists at construction so the view shows data at once. ConIndustria is an
            // initializer, so it is already set by then.
            Cargar();
        }

        [RelayCommand] private void PedirCargarEjemplo()
        {
            _ejCargar = true;
            EjTitulo = "Cargar un ejemplo para aprender";
            EjBoton = "Cargar ejemplo";
            // The middle sentence depends on whether the current stage list is empty.
            EjTexto = "Se agrega una pequeña metalúrgica de ejemplo: materiales y productos «(ejemplo)» con sus recetas y despieces, 4 operarios «(ejemplo)», unas 10 órdenes ya terminadas (para ver Costo real) y 5 en la planta ahora, algunas con gente trabajando. "
                + (Etapas.Count == 0 ? "Como aún no hay etapas, se agregan las de «Estructuras metálicas» (quedan como tuyas). " : "Usa tus etapas actuales. ")
                + "No mueve stock, no crea clientes, ventas ni facturas, y no aparece en la tienda online. Se quita entero con «Quitar ejemplo».";
            EjConfirmarAbierto = true;
        }
        [RelayCommand] private void PedirQuitarEjemplo()
        {
            _ejCargar = false;
            EjTitulo = "Quitar el ejemplo";
            EjBoton = "Sí, quitar";
            EjTexto = "Se quitan las órdenes, recetas, despieces, retazos, productos y operarios «(ejemplo)». Tus etapas y todo lo tuyo se quedan.";
            EjConfirmarAbierto = true;
        }
        [RelayCommand] private void CancelarEjemplo() => EjConfirmarAbierto = false;
        [RelayCommand] private void AceptarEjemplo()
        {
            EjConfirmarAbierto = false;
            // Both calls return null on success or an error text. The reload runs either way, so
            // the lists show whatever state the call left.
            string? err = _ejCargar ? EjemploProduccion.Cargar() : EjemploProduccion.Quitar();
            Cargar();
            // An error text wins and is flagged as an error. Otherwise a fixed success text is
            // chosen by the same flag.
            Aviso(err ?? (_ejCargar ? "Ejemplo cargado: mira Planta (órdenes en curso), Costo real (las terminadas) y el Optimizador de corte («Traer» de una orden)." : "Ejemplo quitado."), err != null);
        }

        /// <summary>
        /// Read once when the view model is built. GuardarEtapa uses it to send preparation minutes
        /// or null.
        /// </summary>
        public bool ConIndustria { get; } = Session.IndustriaActiva();

        /// <summary>
        /// Computed rather than stored, so Cargar raises its change notification by hand after
        /// refilling the list.
        /// </summary>
        public bool SinEtapas => Etapas.Count == 0;

        void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

        /// <summary>
        /// Only active stages and operators are listed, so one saved as inactive drops out of the
        /// list on reload.
        /// </summary>
        void Cargar()
        {
            Etapas.Clear();
            foreach (var e in FabricaService.Etapas(soloActivas: true)) Etapas.Add(new EtapaRow { E = e });
            Operarios.Clear();
            foreach (var o in FabricaService.Operarios(soloActivos: true)) Operarios.Add(new OperarioRow { O = o });
            OnPropertyChanged(nameof(SinEtapas));
            EjemploCargado = EjemploProduccion.Cargado();
        }

        [RelayCommand]
        void AplicarPlantilla()
        {
            if (PlantillaSel == null) { Aviso("Elige el rubro.", true); return; }
            // n is the number of stages added. Zero means the template's stages were already
            // there, which is reported as information, not as an error.
            int n = FabricaService.AplicarPlantilla(PlantillaSel);
            Cargar();
            Aviso(n == 0 ? $"Las etapas de «{PlantillaSel}» ya estaban." : $"Se agregaron {n} etapas de «{PlantillaSel}».", false);
        }

        /// <summary>
        /// dir goes to the service unchanged, and its meaning is set by MoverEtapa.
        /// </summary>
        public void Mover(EtapaRow e, int dir)
        {
            FabricaService.MoverEtapa(e.E.Id, dir);
            Cargar();
        }

        /// <summary>Mover arrastrando: deja la etapa en la posición indicada del listado.</summary>
        public void MoverA(EtapaRow e, int indice)
        {
            // A row that is no longer in the list, for example after a reload, is ignored.
            int de = Etapas.IndexOf(e);
            if (de < 0) return;
            // The drop index counts the dragged row, which sits above the target. With de = 1, a
            // drop at 4 becomes 3. Drops at 1 or 2 both become 1 and stop at the next check.
            if (indice > de) indice--;          // al bajar, se descuenta la de arriba
            if (indice == de) return;           // sin movimiento real: nada que hacer
            FabricaService.MoverEtapaA(e.E.Id, indice);
            Cargar();
            // The position shown to the user is 1-based.
            Aviso($"«{e.Nombre}» quedó en el lugar {indice + 1}.", false);
        }

        // ---------- Etapa: nueva / edición ----------
        [ObservableProperty] private bool _etapaAbierta;
        /// <summary>
        /// _etapaId is a plain field, so AbrirEtapaBase raises this title's notification by hand.
        /// </summary>
        public string EtapaTitulo => _etapaId.HasValue ? "Editar etapa" : "Nueva etapa";
        private long? _etapaId;
        [ObservableProperty] private string _etapaNombre = "";
        [ObservableProperty] private string _etapaColor = "#2E86C1";
        /// <summary>
        /// A new brush is built on every read. EtapaColor must be a string that Color.Parse
        /// accepts.
        /// </summary>
        public IBrush EtapaMuestra => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(EtapaColor));
        /// <summary>Versión para el fondo del icono: el mismo color, atenuado.</summary>
        public IBrush EtapaMuestraFondo => IconoEtapaGeo.Pincel(EtapaColor, 0.18);
        [ObservableProperty] private bool _etapaActiva = true;
        [ObservableProperty] private string _etapaError = "";

        /// <summary>Catálogo fijo de iconos, ya armado para mostrarse en la grilla.</summary>
        public ObservableCollection<IconoEtapaOpcion> Iconos { get; } =
            new(IconosEtapa.Catalogo.Select(i => new IconoEtapaOpcion { Clave = i.Clave, Nombre = i.Nombre }));

        /// <summary>Clave. "" = automático, según el nombre de la etapa.</summary>
        [ObservableProperty] private string _etapaIcono = "";

        // Tiempos en minutos como TEXTO (vacío = sin definir): el dato tiene que
        // poder quedarse en blanco, porque "0" enmascaraba la falta de toma de tiempos.
        [ObservableProperty] private string _etapaMinTxt = "";
        /// <summary>
        /// Like EtapaMinTxt, this is parsed only when GuardarEtapa runs.
        /// </summary>
        [ObservableProperty] private string _etapaPrepTxt = "";

        /// <summary>Productos que pueden llevar tiempo propio en esta etapa
        /// (fabricables con receta). El estándar de la etapa vale a falta de este.</summary>
        public List<ComboItem> ProductosProduccion { get; private set; } = new();
        /// <summary>Estándares por producto de la etapa abierta.</summary>
        public ObservableCollection<EstandarProductoRow> EstandaresProducto { get; } = new();
        /// <summary>
        /// The product for a new per-product standard. Changing it updates the unit label through
        /// OnNuevoEstProductoChanged.
        /// </summary>
        [ObservableProperty] private ComboItem? _nuevoEstProducto;
        [ObservableProperty] private string _nuevoEstMinTxt = "";
        /// <summary>
        /// The default label when no product is chosen. A product replaces it with its own unit.
        /// </summary>
        [ObservableProperty] private string _nuevoEstUnidadTxt = "min por unidad"; // "min por mt", etc.

        /// <summary>
        /// Opens a database connection on each selection to look up the product's unit, giving
        /// labels such as "min por mt".
        /// </summary>
        partial void OnNuevoEstProductoChanged(ComboItem? value)
        {
            if (value == null) { NuevoEstUnidadTxt = "min por unidad"; return; }
            using (var cn = Db.Open())
                NuevoEstUnidadTxt = "min por " + RendimientoService.UnidadDe(cn, value.Id);
        }

        /// <summary>Carga la grilla de estándares por producto de la etapa abierta.</summary>
        void CargarEstandares()
        {
            EstandaresProducto.Clear();
            // A stage not yet saved has no id, so its grid stays empty.
            if (_etapaId is not long id) return;
            foreach (var s in RendimientoService.PorProducto(id))
                EstandaresProducto.Add(new EstandarProductoRow { S = s });
        }

        [RelayCommand] private void AgregarEstandar()
        {
            // Per-product times need a stored stage id, so a new stage must be saved first.
            if (_etapaId is not long id) { EtapaError = "Guarda primero la etapa para ponerle tiempos por producto."; return; }
            if (!InvComun.LeerNumero(NuevoEstMinTxt, out double min)) { EtapaError = "Los minutos deben ser un número (ej.: 45)."; return; }
            // With no product chosen, 0 is passed, and any rejection comes back as the error text.
            string? err = RendimientoService.GuardarPorProducto(id, NuevoEstProducto?.Id ?? 0, min);
            if (err != null) { EtapaError = err; return; }
            EtapaError = "";
            // Clears the minutes but keeps the chosen product for the next entry.
            NuevoEstMinTxt = "";
            CargarEstandares();
        }
        public void QuitarEstandar(EstandarProductoRow r)
        {
            // Removes the standard by its own id, then reloads the grid.
            RendimientoService.QuitarPorProducto(r.S.Id);
            CargarEstandares();
        }

        /// <summary>El que regiría: el elegido, o el sugerido por el nombre.</summary>
        public string IconoEfectivo => IconosEtapa.De(EtapaIcono, EtapaNombre);
        /// <summary>Geometría del icono efectivo (vista previa grande).</summary>
        public StreamGeometry EtapaIconoGeo => IconoEtapaGeo.De(IconoEfectivo);
        /// <summary>
        /// An empty key means automatic mode, where the icon follows the stage name.
        /// </summary>
        public bool IconoAutomatico => EtapaIcono.Length == 0;
        /// <summary>Texto de estado bajo el catálogo.</summary>
        public string IconoTexto => IconoAutomatico
            ? "Automático: «" + IconosEtapa.Catalogo.FirstOrDefault(i => i.Clave == IconoEfectivo)?.Nombre + "» (según el nombre)"
            : "Elegido: «" + IconosEtapa.Catalogo.FirstOrDefault(i => i.Clave == IconoEfectivo)?.Nombre + "»";
        void RefrescarIconos()
        {
            // The suggestion is computed from the name alone, so the catalogue can mark both the
            // chosen icon and the suggested one. In automatic mode they are the same item.
            string sugerido = IconosEtapa.Sugerir(EtapaNombre);
            foreach (var it in Iconos)
            {
                it.Elegido = it.Clave == IconoEfectivo;
                it.Sugerido = it.Clave == sugerido;
            }
            // These four values are computed from EtapaIcono and EtapaNombre, so they are raised
            // by hand.
            foreach (var p in new[] { nameof(IconoEfectivo), nameof(EtapaIconoGeo), nameof(IconoAutomatico), nameof(IconoTexto) })
                OnPropertyChanged(p);
        }
        partial void OnEtapaNombreChanged(string value) => RefrescarIconos();
        /// <summary>
        /// The two preview brushes depend only on the colour.
        /// </summary>
        partial void OnEtapaColorChanged(string value) { OnPropertyChanged(nameof(EtapaMuestra)); OnPropertyChanged(nameof(EtapaMuestraFondo)); }
        partial void OnEtapaIconoChanged(string value) => RefrescarIconos();
        /// <summary>
        /// A null parameter from the view is ignored.
        /// </summary>
        [RelayCommand] private void ElegirIcono(string clave) { if (clave != null) EtapaIcono = clave; }
        [RelayCommand] private void IconoSegunNombre() => EtapaIcono = "";

        [RelayCommand]
        void NuevaEtapa()
        {
            _etapaId = null;
            EtapaNombre = "";
            // Example: with 3 stages listed, the new stage gets Colores[3]. The ninth stage wraps
            // back to the first colour.
            EtapaColor = Colores[Etapas.Count % Colores.Count];
            EtapaActiva = true;
            // Starts in automatic icon mode.
            EtapaIcono = "";
            EtapaMinTxt = "";
            EtapaPrepTxt = "";
            AbrirEtapa();
        }

        public void EditarEtapa(EtapaRow e)
        {
            _etapaId = e.E.Id;
            EtapaNombre = e.E.Nombre;
            EtapaColor = e.E.Color;
            EtapaActiva = e.E.Activo;
            EtapaIcono = e.E.IconoElegido;
            // A value of 0 or less shows as blank, which matches the rule that blank means no time
            // measured. Other values show up to two decimals with no trailing zeros.
            EtapaMinTxt = e.E.MinEstandar > 0 ? e.E.MinEstandar.ToString("0.##", InvComun.Cl) : "";
            EtapaPrepTxt = e.E.MinPreparacion > 0 ? e.E.MinPreparacion.ToString("0.##", InvComun.Cl) : "";
            AbrirEtapa();
        }
        void AbrirEtapa()
        {
            // Active products that have at least one active, non-deleted recipe. DISTINCT lists a
            // product with several recipes only once. IFNULL counts a null borrado as not deleted.
            // The list is sorted by name and capped at 1000.
            using (var cn = Db.Open())
                ProductosProduccion = Db.Query(cn,
                    @"SELECT DISTINCT p.id, p.nombre FROM productos p
                      JOIN produccion_recetas r ON r.producto_id = p.id AND r.activo = 1 AND IFNULL(r.borrado,0) = 0
                     WHERE p.activo = 1 ORDER BY p.nombre LIMIT 1000").Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
            // The property's setter raises no notification, so it is raised here.
            OnPropertyChanged(nameof(ProductosProduccion));
            // Preselects the first product, or null if there is none. The change hook then sets
            // the unit label.
            NuevoEstProducto = ProductosProduccion.FirstOrDefault();
            NuevoEstMinTxt = "";
            // Depends on _etapaId, so callers must set it before AbrirEtapa.
            CargarEstandares();
            AbrirEtapaBase();
        }
        void AbrirEtapaBase()
        {
            RefrescarIconos();
            EtapaError = "";
            OnPropertyChanged(nameof(EtapaTitulo));
            OnPropertyChanged(nameof(EtapaExiste));
            // Opening comes last, after every derived value is refreshed.
            EtapaAbierta = true;
        }
        public bool EtapaExiste => _etapaId.HasValue;

        [RelayCommand]
        void EliminarEtapa()
        {
            // An unsaved stage has nothing to delete.
            if (_etapaId is not long id) return;
            string? err = FabricaService.EliminarEtapa(id);
            if (err != null) { EtapaError = err; return; }
            // The panel closes only on success. On error it stays open and shows the message.
            EtapaAbierta = false;
            Cargar();
            Aviso($"Etapa «{EtapaNombre.Trim()}» eliminada.", false);
        }

        [RelayCommand]
        void ElegirColor(string? c) { if (c != null) EtapaColor = c; }

        [RelayCommand] private void CerrarEtapa() => EtapaAbierta = false;

        [RelayCommand]
        void GuardarEtapa()
        {
            // Vacío = sin tiempo tomado; sólo vale si realmente es un número.
            double m = 0;
            // Blank is accepted as 0, while non-blank text that does not parse is rejected. So ""
            // saves 0, and "abc" stops with an error.
            if (EtapaMinTxt.Trim().Length > 0 && !InvComun.LeerNumero(EtapaMinTxt, out m))
            { EtapaError = "El tiempo estándar debe ser un número de minutos (ej.: 70)."; return; }
            double pr = 0;
            if (EtapaPrepTxt.Trim().Length > 0 && !InvComun.LeerNumero(EtapaPrepTxt, out pr))
            { EtapaError = "La preparación debe ser un número de minutos (ej.: 20)."; return; }
            // Preparation minutes are sent only when ConIndustria is true. Otherwise null is
            // passed.
            string? err = FabricaService.GuardarEtapa(_etapaId, EtapaNombre, EtapaColor, EtapaActiva, EtapaIcono,
                m, ConIndustria ? pr : null);
            if (err != null) { EtapaError = err; return; }
            EtapaAbierta = false;
            Cargar();
            Aviso($"Etapa «{EtapaNombre.Trim()}» guardada.", false);
        }

        // ---------- Operario: nuevo / edición ----------
        [ObservableProperty] private bool _operarioAbierto;
        public string OperarioTitulo => _operarioId.HasValue ? "Editar operario" : "Nuevo operario";
        private long? _operarioId;
        [ObservableProperty] private string _operarioNombre = "";
        [ObservableProperty] private string _operarioCostoTxt = "";
        [ObservableProperty] private bool _operarioActivo = true;
        [ObservableProperty] private string _operarioError = "";
        /// <summary>
        /// Monthly cost input used only by CalcularDesdeSueldo. AbrirOperario clears it on every
        /// open.
        /// </summary>
        [ObservableProperty] private string _operarioSueldoTxt = "";

        [RelayCommand]
        void NuevoOperario()
        {
            _operarioId = null;
            OperarioNombre = "";
            OperarioCostoTxt = "";
            OperarioActivo = true;
            AbrirOperario();
        }

        public void EditarOperario(OperarioRow o)
        {
            _operarioId = o.O.Id;
            OperarioNombre = o.O.Nombre;
            OperarioActivo = o.O.Activo;
            // Zero or negative hourly cost shows as blank, the same rule as the stage times.
            OperarioCostoTxt = o.O.CostoHora > 0 ? o.O.CostoHora.ToString("0.##", InvComun.Cl) : "";
            AbrirOperario();
        }
        void AbrirOperario()
        {
            OperarioError = "";
            OperarioSueldoTxt = "";
            OnPropertyChanged(nameof(OperarioTitulo));
            OnPropertyChanged(nameof(OperarioExiste));
            OperarioAbierto = true;
        }
        public bool OperarioExiste => _operarioId.HasValue;

        [RelayCommand]
        void EliminarOperario()
        {
            if (_operarioId is not long id) return;
            string? err = FabricaService.EliminarOperario(id);
            if (err != null) { OperarioError = err; return; }
            OperarioAbierto = false;
            Cargar();
            Aviso($"Operario «{OperarioNombre.Trim()}» eliminado.", false);
        }

        [RelayCommand] private void CerrarOperario() => OperarioAbierto = false;

        [RelayCommand]
        void GuardarOperario()
        {
            double cost = 0;
            // Blank saves a cost of 0, and non-numeric text is rejected.
            if (OperarioCostoTxt.Trim().Length > 0 && !InvComun.LeerNumero(OperarioCostoTxt, out cost))
            { OperarioError = "El costo por hora debe ser un número (ej.: 4500)."; return; }
            string? err = FabricaService.GuardarOperario(_operarioId, OperarioNombre, cost, OperarioActivo);
            if (err != null) { OperarioError = err; return; }
            OperarioAbierto = false;
            Cargar();
            Aviso($"Operario «{OperarioNombre.Trim()}» guardado.", false);
        }

        [RelayCommand]
        void CalcularDesdeSueldo()
        {
            // Rejects non-numeric text, zero and negative amounts.
            if (!InvComun.LeerNumero(OperarioSueldoTxt, out double sueldo) || sueldo <= 0)
            { OperarioError = "Escribe lo que cuesta al mes (sueldo con leyes sociales)."; return; }
            // Monthly cost divided by 180 and rounded to a whole number. For example, 810000 gives
            // 4500. Math.Round rounds an exact .5 to the even number, and the save still requires
            // GuardarOperario.
            OperarioCostoTxt = Math.Round(sueldo / 180).ToString("0", InvComun.Cl);
            OperarioError = "";
        }

        [RelayCommand]
        void ImportarPersonal()
        {
            // n is the number of workers brought in. Zero gets a hint about how to mark people as
            // working in the plant.
            int n = FabricaService.ImportarDesdePersonal();
            Cargar();
            Aviso(n == 0
                ? "No hay trabajadores nuevos para traer: en Recursos Humanos, abre la ficha de la persona y prende «Trabaja en planta»."
                : $"Se trajeron {n} trabajadores de Recursos Humanos. Ponle a cada uno su costo por hora.", false);
        }
    }
}
