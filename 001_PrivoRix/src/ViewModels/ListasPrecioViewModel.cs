/*
 * Backs the price-list settings screen: it loads rows from the database into Listas, and its
 * commands open a create/edit modal, save, toggle, reorder and delete lists through
 * ListasPrecioService. Every successful change calls Refrescar, which rebuilds the rows from the
 * database. Errors from the service come back as strings and are shown in Estado with
 * EstadoEsError set. The modal state (EditId, EditNombre, EditActivo, ConfirmandoEliminar) is
 * shared by Nueva, Editar, Guardar and Eliminar.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Pantalla de Configuración para crear/editar/desactivar/reordenar las listas de precios.
/// </summary>
public partial class ListasPrecioViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    [ObservableProperty] private ListaPrecioFila? _seleccionada;

    // Modal de crear/editar: EditId = 0 → nueva, > 0 → editar.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsNueva))]
    [NotifyPropertyChangedFor(nameof(TituloModal))]
    private long _editId;
    [ObservableProperty] private string _editNombre = "";
    [ObservableProperty] private bool _editActivo = true;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _modalAbierto;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoEliminar))]
    private bool _confirmandoEliminar;

    public ObservableCollection<ListaPrecioFila> Listas { get; } = new();

    public bool EsNueva => EditId == 0;
    public string TituloModal => EditId == 0 ? "Nueva lista de precios" : "Datos de la lista";
    public string TextoEliminar => ConfirmandoEliminar ? "Sí, eliminar la lista" : "Eliminar lista";

    public IReadOnlyCollection<string> TablasQueMira { get; } =
        ["listas_precio", "productos_precios_lista"];
    /// <summary>
    /// Reports false while the modal is open, so the screen does not claim it can refresh on its
    /// own during editing.
    /// </summary>
    public bool PuedeRefrescarSolo => !ModalAbierto;

    /// <summary>
    /// Loads the rows as soon as the view model is built, which opens the database.
    /// </summary>
    public ListasPrecioViewModel() => Refrescar();

    public void Refrescar()
    {
        using var db = Db.Open();
        var productosPor = ListasPrecioService.ProductosPorLista(db);
        var clientesPor = new Dictionary<long, int>();
        // Clients with no list are counted under key 0, which is the Detallista row, and
        // soft-deleted clients are left out. For example, three clients with a NULL list give
        // clientesPor[0] = 3.
        foreach (var r in Db.Query(db, @"SELECT IFNULL(lista_precio_id, 0) AS l, COUNT(*) AS n FROM clientes WHERE IFNULL(borrado,0) = 0 GROUP BY IFNULL(lista_precio_id, 0)"))
            clientesPor[Convert.ToInt64(r["l"])] = Convert.ToInt32(r["n"]);

        // Clears and rebuilds the whole collection, so row objects held from before a refresh
        // become detached copies.
        Listas.Clear();
        // La Detallista siempre va primero y no se puede tocar: es la de base (id 0).
        Listas.Add(new ListaPrecioFila { Id = 0, Nombre = "Detallista", EsBase = true,
                                          Clientes = clientesPor.GetValueOrDefault(0) });
        foreach (var l in ListasPrecioService.Listas(db, soloActivas: false))
            Listas.Add(new ListaPrecioFila
            {
                Id = l.Id, Nombre = l.Nombre, Orden = l.Orden, Activo = l.Activo,
                Productos = productosPor.GetValueOrDefault(l.Id),
                Clientes = clientesPor.GetValueOrDefault(l.Id),
            });
    }

    [RelayCommand]
    private void Nueva()
    {
        EditId = 0;
        EditNombre = "";
        EditActivo = true;
        ConfirmandoEliminar = false;
        Estado = "";
        EstadoEsError = false;
        ModalAbierto = true;
    }

    [RelayCommand]
    private void Editar(ListaPrecioFila? f)
    {
        if (f is null || f.EsBase) return;   // la Detallista no se edita desde aquí
        EditId = f.Id;
        EditNombre = f.Nombre;
        EditActivo = f.Activo;
        ConfirmandoEliminar = false;
        Estado = "";
        EstadoEsError = false;
        ModalAbierto = true;
    }

    [RelayCommand]
    private void CerrarModal() { ModalAbierto = false; ConfirmandoEliminar = false; Estado = ""; }

    [RelayCommand]
    private void Guardar()
    {
        // An EditId of 0 is passed as null, so the service creates a list instead of updating one.
        // A non-null result is an error message, and the modal stays open to show it.
        var err = ListasPrecioService.Guardar(EditId > 0 ? EditId : null, EditNombre, EditActivo);
        if (err is not null) { EstadoEsError = true; Estado = err; return; }
        ModalAbierto = false; Refrescar();
        EstadoEsError = false;
        // EditId is not changed by Refrescar, so it still tells a create apart from an edit here.
        Estado = EditId == 0 ? $"Lista «{EditNombre.Trim()}» creada. Ahora pon sus precios en cada producto (Configuración → Productos) y asígnala a los clientes." : "Lista guardada.";
    }

    [RelayCommand]
    private void Alternar(ListaPrecioFila? f)
    {
        if (f is null || f.EsBase) return;   // la Detallista no se desactiva: es la de base
        // The row's current Activo value is flipped before saving.
        var err = ListasPrecioService.Guardar(f.Id, f.Nombre, !f.Activo);
        if (err is not null) { EstadoEsError = true; Estado = err; return; }
        Refrescar();
        EstadoEsError = false;
        // f is the row from before the refresh and keeps its old Activo value. So true here means
        // the list has just been deactivated.
        Estado = f.Activo ? $"«{f.Nombre}» desactivada: no aparece en ventas ni productos (sus precios se conservan)." : $"«{f.Nombre}» activada.";
    }

    [RelayCommand]
    private void Subir(ListaPrecioFila? f) { if (f is not null && !f.EsBase) { ListasPrecioService.Mover(f.Id, -1); Refrescar(); } }
    [RelayCommand]
    private void Bajar(ListaPrecioFila? f) { if (f is not null && !f.EsBase) { ListasPrecioService.Mover(f.Id, +1); Refrescar(); } }

    [RelayCommand]
    private void Eliminar()
    {
        if (EditId <= 0) return;
        // Deleting takes two presses. The first press only arms the confirmation and shows a
        // warning. Nueva, Editar and CerrarModal disarm it again.
        if (!ConfirmandoEliminar) { ConfirmandoEliminar = true; EstadoEsError = true;
            Estado = "Se borran sus precios y sus clientes vuelven a Detallista. Para conservarlos, mejor desactívala."; return; }
        // The name is captured before the delete, for use in the final message.
        var nombre = EditNombre;
        var err = ListasPrecioService.Eliminar(EditId);
        if (err is not null) { EstadoEsError = true; Estado = err; return; }
        ModalAbierto = false; ConfirmandoEliminar = false; Refrescar();
        EstadoEsError = false;
        Estado = $"Lista «{nombre}» eliminada.";
    }
}
