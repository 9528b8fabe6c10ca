using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Configurar Fábrica → ABM de PERFILES DE FABRICACIÓN. Un perfil = un TIPO de producto:
/// su camino de etapas + qué productos fabrica. Dos pestañas:
///  · Datos: nombre/color/activo + camino (agregar etapa, agregar todas, mover, quitar).
///  · Productos: productos del catálogo con receta asignados al perfil.
///
/// «Plantilla» crea o completa el perfil de un rubro con sus etapas y tareas típicas
/// (FabricaService.CompletarPerfil).
///
/// Permiso: fab_config; sin él, abrir o crear perfiles rinde un aviso.
/// </summary>
public partial class PerfilesFabricaViewModel : ViewModelBase
{
    /// <summary>Perfiles mostrados en la tabla (con su camino de iconos).</summary>
    public ObservableCollection<PerfilRow> Perfiles { get; } = [];

    /// <summary>Combo de la tarjeta de plantillas: los rubros con datos listos.</summary>
    public IReadOnlyList<string> Plantillas { get; } = FabricaService.Plantillas.Select(p => p.Item1).ToList();

    /// <summary>Paleta del selector de color (pocos swatches que se ven bien sobre el tema).</summary>
    public IReadOnlyList<string> Colores { get; } =
        ["#2E86C1", "#D35400", "#27AE60", "#8E44AD", "#C0392B", "#16A085", "#B7950B", "#8E5A2B", "#5D6D7E"];

    [ObservableProperty] private string? _plantillaSel;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _modalAbierto;
    [ObservableProperty] private int _pestania;

    public PerfilesFabricaViewModel()
    {
        Cargar();
    }

    public bool SinPerfiles => Perfiles.Count == 0;
    public bool PuedeEditar => Session.HasPerm("fab_config");

    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    // ════════════════════════════════════════════════════════════════════
    // Camino (iconos en orden) + listado
    // ════════════════════════════════════════════════════════════════════
    public static List<PasoCaminoRow> CaminoDe(IEnumerable<long> etapaIds,
        IReadOnlyDictionary<long, FabricaService.Etapa> etapas) =>
        etapaIds.Where(etapas.ContainsKey)
            .Select((id, i) => new PasoCaminoRow
            {
                EtapaId = id, Nombre = etapas[id].Nombre, Color = etapas[id].Color,
                IconoClave = etapas[id].Icono, EsPrimero = i == 0,
            }).ToList();

    private void Cargar()
    {
        Perfiles.Clear();
        // Inactive stages are loaded too, so a profile whose route uses a stage that was later
        // deactivated still shows every icon; only ids with no stage at all are skipped.
        var etapas = FabricaService.Etapas(false).ToDictionary(e => e.Id); // caminos históricos
        foreach (var p in PerfilesFabricaService.Perfiles(false))
            Perfiles.Add(new PerfilRow { P = p, Camino = CaminoDe(p.EtapaIds, etapas) });
        // SinPerfiles is computed, so it has to be raised by hand after the collection is rebuilt.
        OnPropertyChanged(nameof(SinPerfiles));
    }

    /// <summary>Carga el perfil del rubro elegido: lo crea o llena lo que falta
    /// (CompletarPerfil es idempotente); el operador ajusta y confirma con Guardar.</summary>
    [RelayCommand]
    private void AplicarPlantilla()
    {
        // The permission is checked on every entry point that opens or creates profiles; editing
        // commands inside the modal rely on the modal having been opened through one of these.
        if (!PuedeEditar) { Aviso("Configurar perfiles pide el permiso «Configurar etapas y operarios».", true); return; }
        if (PlantillaSel == null) { Aviso("Elige el rubro.", true); return; }
        // Running this twice for the same rubro adds nothing new, per the CompletarPerfil contract
        // described above.
        FabricaService.CompletarPerfil(PlantillaSel);
        Cargar();
        Aviso($"Perfil «{PlantillaSel}» listo, con sus etapas y las tareas típicas de cada una. Ahora asígnale sus productos.", false);
    }

    // ════════════════════════════════════════════════════════════════════
    // Modal: pestaña Datos
    // ════════════════════════════════════════════════════════════════════
    private long? _id;
    public string Titulo => _id.HasValue ? $"Perfil «{Nombre}»" : "Nuevo perfil de fabricación";
    public bool Existe => _id.HasValue;

    [ObservableProperty] private string _nombre = "";
    [ObservableProperty] private string _color = "#2E86C1";
    [ObservableProperty] private bool _activo = true;
    [ObservableProperty] private string _error = "";
    /// <summary>
    /// Muestra depends on Color, so it is re-notified whenever the colour changes.
    /// </summary>
    partial void OnColorChanged(string value) => OnPropertyChanged(nameof(Muestra));

    public IBrush? Muestra => IconoEtapaGeo.Pincel(Color);

    /// <summary>Etapas del camino, editables (orden = posición 1..N).</summary>
    public ObservableCollection<EtapaCaminoEdicion> Camino { get; } = [];
    private readonly List<FabricaService.Etapa> _camino = [];

    /// <summary>Etapas activas todavía no usadas en el camino (el picker se
    /// reasigna entero).</summary>
    public List<FabricaService.Etapa> EtapasDisponibles { get; private set; } = [];

    [ObservableProperty] private FabricaService.Etapa? _etapaParaAgregar;
    public bool CaminoVacio => Camino.Count == 0;

    [RelayCommand]
    private void Nuevo()
    {
        if (!PuedeEditar) { Aviso("Configurar perfiles pide el permiso «Configurar etapas y operarios».", true); return; }
        _id = null;
        Nombre = "";
        // Example: with 10 existing profiles and 9 colours, the new profile gets index 10 % 9 = 1,
        // "#D35400".
        Color = Colores[Perfiles.Count % Colores.Count]; // rota para distinguirlos a simple vista
        Activo = true;
        _camino.Clear();
        Abrir();
    }

    public void Editar(PerfilRow r) // API pública de uso interno
    {
        if (!PuedeEditar) { Aviso("Configurar perfiles pide el permiso «Configurar etapas y operarios».", true); return; }
        _id = r.P.Id;
        Nombre = r.P.Nombre;
        Color = r.P.Color;
        Activo = r.P.Activo;
        var etapas = FabricaService.Etapas(false).ToDictionary(e => e.Id);
        _camino.Clear();
        // Stages that no longer exist are dropped from the editable route, so saving writes back
        // only the ids that still resolve to a stage.
        _camino.AddRange(r.P.EtapaIds.Where(etapas.ContainsKey).Select(i => etapas[i]));
        Abrir();
    }

    private void Abrir()
    {
        Error = "";
        Pestania = 0;
        PintarCamino();
        // For a new profile (_id null) this only clears the product list.
        CargarProductos();
        using var conn = Db.Open();
        // Only active products with at least one active, non-deleted recipe are offered. DISTINCT
        // collapses products that have several recipes, and the list is capped at 2000 rows.
        ProductosElegibles = Db.Query(conn, @"SELECT DISTINCT p.id, p.nombre FROM productos p
                                                    JOIN produccion_recetas r ON r.producto_id = p.id AND r.activo = 1 AND IFNULL(r.borrado,0) = 0
                                                   WHERE p.activo = 1 ORDER BY p.nombre LIMIT 2000")
            .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
        OnPropertyChanged(nameof(ProductosElegibles));
        OnPropertyChanged(nameof(Titulo));
        OnPropertyChanged(nameof(Existe));
        ModalAbierto = true;
    }

    private void PintarCamino()
    {
        Camino.Clear();
        for (var i = 0; i < _camino.Count; i++)
            Camino.Add(new EtapaCaminoEdicion { E = _camino[i], Posicion = i + 1 });
        // The picker lists only active stages not already in the route, so the same stage cannot
        // be added twice; the list is replaced rather than edited in place, hence the explicit
        // notification.
        EtapasDisponibles = FabricaService.Etapas(true).Where(e => _camino.All(c => c.Id != e.Id)).ToList();
        OnPropertyChanged(nameof(EtapasDisponibles));
        // The picker is reset to the first free stage after each change; when none remain it
        // becomes null and AgregarEtapa reports that instead of adding.
        EtapaParaAgregar = EtapasDisponibles.FirstOrDefault();
        OnPropertyChanged(nameof(CaminoVacio));
    }

    [RelayCommand]
    private void AgregarEtapa()
    {
        if (EtapaParaAgregar == null) { Error = "No quedan etapas activas por agregar (créalas en Configurar fábrica)."; return; }
        _camino.Add(EtapaParaAgregar);
        Error = "";
        PintarCamino();
    }

    [RelayCommand]
    private void AgregarTodas()
    {
        // Every available stage is appended in the order the service returns it. The list is
        // rebuilt only afterwards, so it is not modified during the loop.
        foreach (var e in EtapasDisponibles) _camino.Add(e);
        PintarCamino();
    }

    public void MoverEtapa(EtapaCaminoEdicion e, int dir) // API pública de uso interno
    {
        // Stages are located by Id rather than by row position, since the rows are rebuilt on
        // every change. A move past either end, or a stage no longer in the route, does nothing.
        var idx = _camino.FindIndex(x => x.Id == e.E.Id);
        var otro = idx + dir;
        if (idx < 0 || otro < 0 || otro >= _camino.Count) return;
        (_camino[idx], _camino[otro]) = (_camino[otro], _camino[idx]);
        PintarCamino();
    }

    public void QuitarEtapa(EtapaCaminoEdicion e) // API pública de uso interno
    {
        // RemoveAll by Id removes the stage even though the row object is a stale copy.
        _camino.RemoveAll(x => x.Id == e.E.Id);
        PintarCamino();
    }

    [RelayCommand]
    private void ElegirColor(string? c)
    {
        if (c != null) Color = c;
    }

    [RelayCommand]
    private void Guardar()
    {
        // The service validates and returns either the saved id or an error text; on error the
        // modal stays open with the user's edits intact.
        var (id, errV) = PerfilesFabricaService.GuardarPerfil(_id, Nombre, Color, Activo,
            _camino.Select(e => e.Id).ToList());
        if (errV != null) { Error = errV; return; }
        // This must be read before _id is overwritten with the returned id.
        var esNuevo = !_id.HasValue;
        _id = id;
        Cargar();
        if (esNuevo)
        {
            OnPropertyChanged(nameof(Titulo));
            OnPropertyChanged(nameof(Existe));
            // A new profile keeps the modal open and switches to the Products tab, because
            // products can only be assigned once the profile has an id. An edited profile closes
            // the modal.
            Pestania = 1; // siguiente paso: sus productos
            Error = "";
            Aviso($"Perfil «{Nombre.Trim()}» creado: ahora agrégale sus productos.", false);
            return;
        }
        ModalAbierto = false;
        Aviso($"Perfil «{Nombre.Trim()}» guardado.", false);
    }

    // ════════════════════════════════════════════════════════════════════
    // Pestaña Productos
    // ════════════════════════════════════════════════════════════════════
    public ObservableCollection<ProductoFabPerfilRow> Productos { get; } = [];
    public List<ComboItem> ProductosElegibles { get; private set; } = [];
    [ObservableProperty] private ComboItem? _productoParaAgregar;

    private void CargarProductos()
    {
        Productos.Clear();
        // Products hang off a saved profile; without an id there is nothing to list.
        if (_id is not long id) return;
        foreach (var p in PerfilesFabricaService.ProductosDe(id))
            Productos.Add(new ProductoFabPerfilRow { P = p });
    }

    [RelayCommand]
    private void AgregarProducto()
    {
        // Products can only be assigned after the first save, which is what gives the profile an
        // id.
        if (_id is not long id) { Error = "Guarda primero el perfil."; return; }
        if (ProductoParaAgregar == null) { Error = "Elige un producto con receta."; return; }
        var errV = PerfilesFabricaService.AsignarProducto(id, ProductoParaAgregar.Id);
        if (errV != null) { Error = errV; return; }
        Error = "";
        CargarProductos();
        // The profile list is reloaded as well as the tab, so the product count per row stays
        // current.
        Cargar(); // conteo de «N prod.» al volver
    }

    public void QuitarProducto(ProductoFabPerfilRow p) // API pública de uso interno
    {
        if (_id is not long id) return;
        PerfilesFabricaService.QuitarProducto(id, p.P.ProductoId);
        CargarProductos();
        Cargar();
    }

    // ════════════════════════════════════════════════════════════════════
    // Baja
    // ════════════════════════════════════════════════════════════════════
    [RelayCommand]
    private void Eliminar()
    {
        // Deleting applies only to a saved profile; for a new unsaved one the command is a no-op.
        if (_id is not long id) return;
        var errV = PerfilesFabricaService.EliminarPerfil(id);
        // If the service refuses the delete, its reason is shown in the modal and the list is left
        // as it was.
        if (errV != null) { Error = errV; return; }
        ModalAbierto = false;
        Cargar();
        Aviso($"Perfil «{Nombre.Trim()}» eliminado: sus productos quedaron sin perfil.", false);
    }

    [RelayCommand] private void Cerrar() => ModalAbierto = false;
}
