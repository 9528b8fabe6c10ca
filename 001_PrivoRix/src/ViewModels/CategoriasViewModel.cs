/*
 * Backs a screen with three tabs that list, filter, create, edit and switch on or off rows of the
 * categorias, subcategorias and unidades tables. Each list is rebuilt from a fresh query when its
 * filter text changes or when a save or toggle touches it. Every such write raises Cambio so other
 * views can reload. Editing goes through one modal form per table: a Nueva or Editar method fills
 * the form fields and opens it. A Guardar command then validates, inserts when the edit id is 0 or
 * updates otherwise, closes the modals and reloads. Category and subcategory forms also load store
 * switches, whose governing level comes from the general settings and, for subcategories, from the
 * chosen parent category.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Pantalla Categorías: pestañas Categorías / Subcategorías / Unidades. Cada categoría lleva sus
/// opciones de venta online y catálogo; cada subcategoría las suyas.<br/>
/// Opera directamente sobre las tablas categorias / subcategorias / unidades. Cada cambio avisa
/// con <see cref="Cambio"/> para que el catálogo refresque sus listas.
/// </summary>
public partial class CategoriasViewModel : ViewModelBase
{
    /// <summary>Hay un formulario modal abierto (lo usa la ventana para mostrar el velo).</summary>
    public bool HayModal => ModalCatAbierto || ModalSubAbierto || ModalUniAbierto;

    /// <summary>Se ha guardado o cambiado una fila: que el catálogo refresque sus listas.</summary>
    public event Action? Cambio;

    // ---------------------------------------------------------------- Categorías
    public ObservableCollection<CatRow> Categorias { get; } = new();
    /// <summary>
    /// Bound filter text. When it is blank after trimming, every non-deleted category is listed;
    /// any other text keeps only names that contain it.
    /// </summary>
    [ObservableProperty] private string _filtroCategorias = "";

    [ObservableProperty] private bool _modalCatAbierto;
    /// <summary>
    /// 0 means the category form is creating a new row; any other value is the id that
    /// GuardarCategoria updates.
    /// </summary>
    [ObservableProperty] private long _catEditId;
    /// <summary>
    /// Aviso and AvisoModal set these flags before the matching text, so the message and its error
    /// style change together.
    /// </summary>
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _estadoModalEsError;
    [ObservableProperty] private string _catNombre = "";
    [ObservableProperty] private string _catDesc = "";
    /// <summary>
    /// Holds the category's own online-sale and catalog switches plus the level above that governs
    /// them; GuardarCategoria writes the own switches as 0/1 columns.
    /// </summary>
    public InterruptoresTienda CatTienda { get; } = new();

    // ----------------------------------------------------------- Subcategorías
    public ObservableCollection<CatRow> Subcategorias { get; } = new();
    [ObservableProperty] private string _filtroSubcategorias = "";

    [ObservableProperty] private bool _modalSubAbierto;
    [ObservableProperty] private long _subEditId;
    /// <summary>
    /// Parent category chosen in the subcategory form; while it is null, GuardarSubcategoria
    /// refuses to save.
    /// </summary>
    [ObservableProperty] private ComboItem? _subCategoriaSel;
    [ObservableProperty] private string _subNombre = "";
    [ObservableProperty] private string _subDesc = "";
    public InterruptoresTienda SubTienda { get; } = new();

    /// <summary>
    /// Holds only active, non-deleted categories and is refilled by CargarCategorias; the
    /// subcategory form picks its parent from here.
    /// </summary>
    public ObservableCollection<ComboItem> CategoriasCombo { get; } = new();

    // ---------------------------------------------------------------- Unidades
    public ObservableCollection<CatRow> Unidades { get; } = new();
    [ObservableProperty] private string _filtroUnidades = "";

    [ObservableProperty] private bool _modalUniAbierto;
    [ObservableProperty] private long _uniEditId;
    [ObservableProperty] private string _uniNombre = "";
    [ObservableProperty] private string _uniAbrev = "";

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private string _estadoModal = "";

    /// <summary>
    /// Fills all three lists at construction, opening one connection per list.
    /// </summary>
    public CategoriasViewModel() => CargarTodo();

    /// <summary>
    /// The generated setters call these hooks only when the value actually changes, and each one
    /// reruns only its own tab's query.
    /// </summary>
    partial void OnFiltroCategoriasChanged(string value) => CargarCategorias();
    partial void OnFiltroSubcategoriasChanged(string value) => CargarSubcategorias();
    partial void OnFiltroUnidadesChanged(string value) => CargarUnidades();

    /// <summary>
    /// HayModal has no backing field, so it is announced by hand whenever any of the three flags it
    /// reads changes.
    /// </summary>
    partial void OnModalCatAbiertoChanged(bool value) => OnPropertyChanged(nameof(HayModal));
    partial void OnModalSubAbiertoChanged(bool value) => OnPropertyChanged(nameof(HayModal));
    partial void OnModalUniAbiertoChanged(bool value) => OnPropertyChanged(nameof(HayModal));

    /// <summary>Al elegir la categoría de la subcategoría, revisa lo que manda sobre esta
    /// (sólo cuando el modal está abierto, no al abrirlo).</summary>
    partial void OnSubCategoriaSelChanged(ComboItem? value)
    {
        // NuevaSubcategoria sets the selection before the modal opens, so it calls RevisarMandoSub
        // itself. NuevaSubcategoriaDe changes the selection after the modal is open, so that call
        // arrives here instead.
        if (ModalSubAbierto) RevisarMandoSub();
    }

    // ----------------------------------------------------------------- Carga

    public void CargarTodo()
    {
        CargarCategorias();
        CargarSubcategorias();
        CargarUnidades();
    }

    private void CargarCategorias()
    {
        using var con = Db.Open();
        // Clearing first makes each load replace the list rather than append to it.
        Categorias.Clear();
        string f = FiltroCategorias.Trim();
        // With f = "" the first test is true and every non-deleted row passes; with f = "beb" the
        // name must contain "beb". A NULL borrado counts as not deleted, and a NULL description
        // becomes "".
        foreach (var r in Db.Query(con, @"SELECT id, nombre, descripcion, activo, venta_online, modo_catalogo FROM categorias
                                         WHERE ($f = '' OR nombre LIKE '%' || $f || '%') AND IFNULL(borrado, 0) = 0 ORDER BY nombre",
                ("$f", f)))
            Categorias.Add(new CatRow
            {
                Id = (long)r["id"],
                Nombre = (string)r["nombre"],
                Descripcion = Convert.ToString(r["descripcion"]) ?? "",
                Activa = Convert.ToInt64(r["activo"]) == 1,
                VentaOnline = Convert.ToInt64(r["venta_online"]) == 1,
                ModoCatalogo = Convert.ToInt64(r["modo_catalogo"]) == 1,
            });

        // Combo maestro: las categorías activas, para asignar las subcategorías a una.
        CategoriasCombo.Clear();
        // Inactive categories are left out here, which is why EditarSubcategoria may have to add
        // one back.
        foreach (var r in Db.Query(con, "SELECT id, nombre FROM categorias WHERE activo = 1 AND IFNULL(borrado, 0) = 0 ORDER BY nombre"))
            CategoriasCombo.Add(new ComboItem((long)r["id"], (string)r["nombre"]));
    }

    private void CargarSubcategorias()
    {
        using var con = Db.Open();
        Subcategorias.Clear();
        string f = FiltroSubcategorias.Trim();
        // The inner join leaves out subcategories whose category row is missing. The filter also
        // matches the category name, so "beb" lists every subcategory under a category whose name
        // contains it.
        foreach (var r in Db.Query(con, @"SELECT sc.id, sc.categoria_id, sc.nombre, sc.descripcion, sc.activo, sc.venta_online, sc.modo_catalogo,
                                                c.nombre AS categoria
                                           FROM subcategorias sc JOIN categorias c ON c.id = sc.categoria_id
                                          WHERE ($f = '' OR sc.nombre LIKE '%' || $f || '%' OR c.nombre LIKE '%' || $f || '%')
                                            AND IFNULL(sc.borrado, 0) = 0
                                          ORDER BY sc.nombre",
                ("$f", f)))
            Subcategorias.Add(new CatRow
            {
                Id = (long)r["id"],
                CategoriaId = (long)r["categoria_id"],
                Categoria = (string)r["categoria"],
                Nombre = (string)r["nombre"],
                Descripcion = Convert.ToString(r["descripcion"]) ?? "",
                Activa = Convert.ToInt64(r["activo"]) == 1,
                VentaOnline = Convert.ToInt64(r["venta_online"]) == 1,
                ModoCatalogo = Convert.ToInt64(r["modo_catalogo"]) == 1,
            });
    }

    private void CargarUnidades()
    {
        using var con = Db.Open();
        Unidades.Clear();
        string f = FiltroUnidades.Trim();
        // Units are sorted by id, while the other two tabs sort by name.
        foreach (var r in Db.Query(con, @"SELECT id, nombre, abreviatura, activo FROM unidades
                                         WHERE IFNULL(borrado, 0) = 0 AND ($f = '' OR nombre LIKE '%' || $f || '%') ORDER BY id",
                ("$f", f)))
            Unidades.Add(new CatRow
            {
                Id = (long)r["id"],
                Nombre = (string)r["nombre"],
                Abreviatura = Convert.ToString(r["abreviatura"]) ?? "",
                Activa = Convert.ToInt64(r["activo"]) == 1,
            });
    }

    /// <summary>
    /// Sets the footer message, which is informational unless error is passed.
    /// </summary>
    private void Aviso(string texto, bool error = false)
    {
        EstadoEsError = error;
        Estado = texto;
    }

    /// <summary>Aviso dentro del modal, no del pie de la ventana. Limpiar con <paramref name="texto"/> vacío.</summary>
    private void AvisoModal(string texto, bool error = true)
    {
        EstadoModalEsError = error;
        EstadoModal = texto;
    }

    // ---------------------------------------------------------------- Categorías

    [RelayCommand]
    private void CerrarModales()
    {
        // Closes whichever form is open and clears its message; EstadoModalEsError keeps its last
        // value until the next AvisoModal.
        ModalCatAbierto = ModalSubAbierto = ModalUniAbierto = false;
        EstadoModal = "";
    }

    /// <summary>
    /// Starts a blank category form; the id of 0 makes GuardarCategoria insert rather than update.
    /// </summary>
    [RelayCommand]
    public void NuevaCategoria()
    {
        CatEditId = 0;
        CatNombre = "";
        CatDesc = "";
        // Una categoría nueva nace sin opciones propias: manda lo general.
        CatTienda.Cargar(false, false, NivelesTienda.DeArriba(NivelesTienda.General(), null, null));
        EstadoModal = "";
        ModalCatAbierto = true;
    }

    public void EditarCategoria(CatRow c)
    {
        using var con = Db.Open();
        CatEditId = c.Id;
        CatNombre = c.Nombre;
        CatDesc = c.Descripcion;
        // Abre con sus opciones propias o, si no las tiene, con las de la fila.
        var sus = NivelesTienda.Categoria(con, c.Id);
        // When NivelesTienda.Categoria returns null, or either of its values is null, the row's
        // own column is used instead. The governing level passes null for both lower levels, so it
        // rests on the general settings alone.
        CatTienda.Cargar(sus?.VentaOnline ?? c.VentaOnline, sus?.ModoCatalogo ?? c.ModoCatalogo, NivelesTienda.DeArriba(NivelesTienda.General(con), null, null));
        EstadoModal = "";
        ModalCatAbierto = true;
    }

    public void ToggleCategoria(CatRow c)
    {
        using var con = Db.Open();
        // Writes the opposite of the row's state: Activa true writes 0 and false writes 1. The row
        // object itself is not changed; the reload brings in the new state.
        Db.Execute(con, "UPDATE categorias SET activo = $a, updated_at = datetime('now','localtime') WHERE id = $id",
            ("$a", c.Activa ? 0 : 1), ("$id", c.Id));
        Aviso($"Categoría \"{c.Nombre}\" {(c.Activa ? "desactivada" : "activada")}.");
        CargarCategorias();
        Cambio?.Invoke();
    }

    [RelayCommand]
    private void GuardarCategoria()
    {
        string nombre = CatNombre.Trim();
        // A blank name stops here, and the modal stays open with the message shown inside it.
        if (nombre.Length == 0) { AvisoModal("Escribe el nombre de la categoría."); return; }

        using var con = Db.Open();
        if (CatEditId == 0)
        {
            // A new category always starts active.
            Db.Execute(con, @"INSERT INTO categorias (nombre, descripcion, venta_online, modo_catalogo, activo) VALUES ($n, $d, $vo, $mc, 1)",
                ("$n", nombre), ("$d", CatDesc.Trim()), ("$vo", CatTienda.VentaOnlinePropia ? 1 : 0), ("$mc", CatTienda.ModoCatalogoPropio ? 1 : 0));
            CatEditId = Db.LastInsertId(con);
            Aviso($"Categoría \"{nombre}\" creada.");
        }
        else
        {
            Db.Execute(con, @"UPDATE categorias SET nombre = $n, descripcion = $d, venta_online = $vo, modo_catalogo = $mc,
                                updated_at = datetime('now','localtime') WHERE id = $id",
                ("$n", nombre), ("$d", CatDesc.Trim()), ("$vo", CatTienda.VentaOnlinePropia ? 1 : 0), ("$mc", CatTienda.ModoCatalogoPropio ? 1 : 0), ("$id", CatEditId));
            Aviso($"Categoría \"{nombre}\" actualizada.");
        }
        CerrarModales();
        CargarCategorias();
        // Subcategories are reloaded too, because their rows show the category name through the
        // join and a rename changes it.
        CargarSubcategorias();
        Cambio?.Invoke();
    }

    // ---------------------------------------------------------------- Subcategorías

    [RelayCommand]
    public void NuevaSubcategoria()
    {
        // Refreshes CategoriasCombo so the form lists the currently active categories.
        CargarCategorias();
        SubEditId = 0;
        SubNombre = "";
        SubDesc = "";
        // Nace sin opciones propias; lo que manda sobre ella lo fija su categoría.
        SubTienda.Cargar(false, false, NivelesTienda.Mando.Libre);
        // Defaults to the first active category by name. It is null when no active category
        // exists, and saving is then refused.
        SubCategoriaSel = CategoriasCombo.FirstOrDefault();
        // Called directly because the modal flag is still false here, so OnSubCategoriaSelChanged
        // skipped the recalculation.
        RevisarMandoSub();
        EstadoModal = "";
        ModalSubAbierto = true;
    }

    public void NuevaSubcategoriaDe(long categoriaId)
    {
        NuevaSubcategoria();
        // If the id is not among the active categories, the default from NuevaSubcategoria stays.
        // Because the modal is already open, a changed selection recomputes the governing level
        // through OnSubCategoriaSelChanged.
        SubCategoriaSel = CategoriasCombo.FirstOrDefault(c => c.Id == categoriaId) ?? SubCategoriaSel;
    }

    public void EditarSubcategoria(CatRow s)
    {
        CargarCategorias();
        using var con = Db.Open();
        SubEditId = s.Id;
        SubNombre = s.Nombre;
        SubDesc = s.Descripcion;
        var sus = NivelesTienda.Subcategoria(con, s.Id);
        SubTienda.Cargar(sus?.VentaOnline ?? s.VentaOnline, sus?.ModoCatalogo ?? s.ModoCatalogo, NivelesTienda.Mando.Libre);
        // A subcategory under an inactive category finds no match here. The fallback on the next
        // line then adds that category to the combo so it can be saved unchanged; the extra entry
        // lasts until CargarCategorias refills the list.
        SubCategoriaSel = CategoriasCombo.FirstOrDefault(c => c.Id == s.CategoriaId);
        // Categoría de respaldo si ya no está activa, para poder guardar sin cambiarla.
        if (SubCategoriaSel is null) { CategoriasCombo.Add(new ComboItem(s.CategoriaId, s.Categoria)); SubCategoriaSel = CategoriasCombo[^1]; }
        RevisarMandoSub();
        EstadoModal = "";
        ModalSubAbierto = true;
    }

    /// <summary>Lo que manda sobre esta subcategoría: lo general y lo de su categoría.</summary>
    private void RevisarMandoSub()
    {
        using var con = Db.Open();
        var general = NivelesTienda.General(con);
        // Recomputed from the general settings and the selected category's own settings. With no
        // selection, the category level is looked up with a null id.
        SubTienda.Mando = NivelesTienda.DeArriba(general, NivelesTienda.Categoria(con, SubCategoriaSel?.Id), null);
    }

    public void ToggleSubcategoria(CatRow s)
    {
        using var con = Db.Open();
        Db.Execute(con, "UPDATE subcategorias SET activo = $a, updated_at = datetime('now','localtime') WHERE id = $id",
            ("$a", s.Activa ? 0 : 1), ("$id", s.Id));
        Aviso($"Subcategoría \"{s.Nombre}\" {(s.Activa ? "desactivada" : "activada")}.");
        CargarSubcategorias();
        Cambio?.Invoke();
    }

    [RelayCommand]
    private void GuardarSubcategoria()
    {
        string nombre = SubNombre.Trim();
        // The category is checked before the name, so when both are missing only the category
        // message shows.
        if (SubCategoriaSel is null) { AvisoModal("Selecciona la categoría de la subcategoría."); return; }
        if (nombre.Length == 0) { AvisoModal("Escribe el nombre de la subcategoría."); return; }

        using var con = Db.Open();
        if (SubEditId == 0)
        {
            Db.Execute(con, @"INSERT INTO subcategorias (categoria_id, nombre, descripcion, venta_online, modo_catalogo, activo)
                             VALUES ($c, $n, $d, $vo, $mc, 1)",
                ("$c", SubCategoriaSel.Id), ("$n", nombre), ("$d", SubDesc.Trim()), ("$vo", SubTienda.VentaOnlinePropia ? 1 : 0), ("$mc", SubTienda.ModoCatalogoPropio ? 1 : 0));
            SubEditId = Db.LastInsertId(con);
            Aviso($"Subcategoría \"{nombre}\" creada.");
        }
        else
        {
            // An edit can also move the subcategory to another category through categoria_id.
            Db.Execute(con, @"UPDATE subcategorias SET categoria_id = $c, nombre = $n, descripcion = $d, venta_online = $vo,
                                modo_catalogo = $mc, updated_at = datetime('now','localtime') WHERE id = $id",
                ("$c", SubCategoriaSel.Id), ("$n", nombre), ("$d", SubDesc.Trim()), ("$vo", SubTienda.VentaOnlinePropia ? 1 : 0), ("$mc", SubTienda.ModoCatalogoPropio ? 1 : 0), ("$id", SubEditId));
            Aviso($"Subcategoría \"{nombre}\" actualizada.");
        }
        CerrarModales();
        // Only subcategories are reloaded; the category list and its combo are left as they were.
        CargarSubcategorias();
        Cambio?.Invoke();
    }

    // ---------------------------------------------------------------- Unidades

    [RelayCommand]
    public void NuevaUnidad()
    {
        UniEditId = 0;
        UniNombre = "";
        UniAbrev = "";
        EstadoModal = "";
        ModalUniAbierto = true;
    }

    /// <summary>
    /// The unit form is filled straight from the row's values, without reading the database.
    /// </summary>
    public void EditarUnidad(CatRow u)
    {
        UniEditId = u.Id;
        UniNombre = u.Nombre;
        UniAbrev = u.Abreviatura;
        EstadoModal = "";
        ModalUniAbierto = true;
    }

    public void ToggleUnidad(CatRow u)
    {
        using var con = Db.Open();
        Db.Execute(con, "UPDATE unidades SET activo = $a, updated_at = datetime('now','localtime') WHERE id = $id",
            ("$a", u.Activa ? 0 : 1), ("$id", u.Id));
        Aviso($"Unidad \"{u.Nombre}\" {(u.Activa ? "desactivada" : "activada")}.");
        CargarUnidades();
        Cambio?.Invoke();
    }

    [RelayCommand]
    private void GuardarUnidad()
    {
        string nombre = UniNombre.Trim();
        if (nombre.Length == 0) { AvisoModal("Escribe el nombre de la unidad."); return; }

        using var con = Db.Open();
        // lower() on both sides makes the check case-insensitive. The edited row is excluded, so
        // renaming unit 5 from "Kilo" to "kilo" passes, while another non-deleted row named "KILO"
        // gives a count of 1 and blocks the save.
        long misma = Db.Scalar<long>(con, "SELECT COUNT(*) FROM unidades WHERE lower(nombre) = lower($n) AND id <> $id AND IFNULL(borrado, 0) = 0",
            ("$n", nombre), ("$id", UniEditId));
        // A duplicate keeps the modal open with the message inside it, and nothing is written.
        if (misma > 0) { AvisoModal("Ya existe una unidad llamada \"" + nombre + "\"."); return; }

        if (UniEditId == 0)
        {
            Db.Execute(con, "INSERT INTO unidades (nombre, abreviatura, activo) VALUES ($n, $a, 1)",
                ("$n", nombre), ("$a", UniAbrev.Trim()));
            Aviso($"Unidad \"{nombre}\" creada.");
        }
        else
        {
            Db.Execute(con, @"UPDATE unidades SET nombre = $n, abreviatura = $a,
                                updated_at = datetime('now','localtime') WHERE id = $id",
                ("$n", nombre), ("$a", UniAbrev.Trim()), ("$id", UniEditId));
            Aviso($"Unidad \"{nombre}\" guardada.");
        }
        // Closing before reloading means the list is rebuilt only after the modal flag is false.
        CerrarModales();
        CargarUnidades();
        Cambio?.Invoke();
    }
}
