/*
 * Reacts to property changes in the purchases prototype view model through the toolkit's generated
 * On…Changed hooks. Each hook does one of four things: raises notifications for derived
 * properties, repaints, refilters, or reloads data. Tab changes load data only for the tab being
 * opened. The category pickers treat a special entry as a request to create a new value instead of
 * a choice.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class PrototipoComprasViewModel : ViewModelBase, IRefrescable
{

    /// <summary>
    /// A non-null value means a list removal is awaiting confirmation; its change handler refreshes
    /// ConfirmandoQuitarLista and TextoQuitarLista.
    /// </summary>
    [ObservableProperty] private PrivoRix.Services.ListasProveedor.Resumen? _porQuitarLista;

    // Pestañas: 0=Facturas, 1=Productos, 2=Importaciones, 3=Listas.
    partial void OnPestaniaChanged(int value)
    {
        OnPropertyChanged(nameof(EnFacturas));
        OnPropertyChanged(nameof(EnProductos));
        OnPropertyChanged(nameof(EnImportaciones));
        // Data loads when a tab is entered, so tab 0 (Facturas) triggers no load here.
        if (value == 1) CargarProductos();
        if (value == 2) CargarImportaciones();
        if (value == 3) CargarListas();
    }

    partial void OnGrupoVisibleChanged(PrivoRix.Services.PrototipoCompras.Grupo value) => Pintar();

    partial void OnVerDescartadasChanged(bool value) => Pintar();

    partial void OnBotonEsInventarioChanged(bool value)
    {
        // The preference is stored as "1" or "0", and any failure is swallowed so the repaint
        // still runs.
        try { PrivoRix.Services.Prefs.SetTexto("prototipo_boton_inventario", value ? "1" : "0"); } catch { }
        Pintar();
    }

    partial void OnIaEstadoChanged(string? value) => OnPropertyChanged(nameof(HayIaEstado));

    partial void OnCategoriaTodasChanged(string value)
    {
        SubcategoriasTodas.Clear();
        foreach (var s in PrivoRix.Services.PrototipoCompras.SubcategoriasDe(value)) SubcategoriasTodas.Add(s);
        // While a new category is being typed, the subcategory repaint is skipped.
        if (!CreandoCategoriaTodas) PintarSubsTodas();
    }

    partial void OnCategoriaTodasSelChanged(string? value)
    {
        // Choosing this entry turns on create mode and clears CategoriaTodas, which runs
        // OnCategoriaTodasChanged with "" and refills the subcategories for an empty category.
        if (value == "+ Nueva categoría…")
        {
            CreandoCategoriaTodas = true;
            CategoriaTodas = "";
            return;
        }
        // A null selection is stored as an empty string.
        CategoriaTodas = value ?? "";
    }

    partial void OnSubcategoriaTodasSelChanged(string? value)
    {
        if (value == "+ Nueva subcategoría…")
        {
            CreandoSubcategoriaTodas = true;
            SubcategoriaTodas = "";
            return;
        }
        SubcategoriaTodas = value ?? "";
    }

    partial void OnFiltroTextoChanged(string? value) => Filtrar();
    partial void OnFiltroEstadoChanged(string? value) => Filtrar();
    partial void OnFiltroCategoriaChanged(string? value) => Filtrar();

    partial void OnLineaSelChanged(LineaPrototipo? value) => OnPropertyChanged(nameof(HayLineaSel));

    partial void OnBuscarChanged(string value) => CargarProductos();
    partial void OnSoloPendientesChanged(bool value) => CargarProductos();

    partial void OnEditCategoriaChanged(PrivoRix.Services.PrototipoCompras.Opcion? value)
    {
        // The previous subcategory is reselected only if its Id exists under the new category. For
        // example, if prev is 5 and the new list has Id 5, it is kept; otherwise the selection
        // becomes null.
        long? prev = EditSubcategoria?.Id;
        EditSubcategorias.Clear();
        if (value is not null)
            foreach (var s in PrivoRix.Services.PrototipoCompras.Subcategorias(value.Id)) EditSubcategorias.Add(s);
        EditSubcategoria = EditSubcategorias.FirstOrDefault(s => s.Id == prev);
    }

    /// <summary>
    /// Every history filter change reloads the imports at once.
    /// </summary>
    partial void OnHistDesdeChanged(DateTime? value) => CargarImportaciones();
    partial void OnHistHastaChanged(DateTime? value) => CargarImportaciones();
    partial void OnHistBuscarChanged(string value) => CargarImportaciones();
    partial void OnHistEstadoChanged(string? value) => CargarImportaciones();

    partial void OnConfirmandoVaciarChanged(bool value) => OnPropertyChanged(nameof(MostrarLimpiar));

    partial void OnPorDeshacerChanged(PrivoRix.Services.PrototipoCompras.Importacion? value)
    {
        OnPropertyChanged(nameof(ConfirmandoDeshacer));
        OnPropertyChanged(nameof(TextoDeshacer));
    }

    /// <summary>
    /// Changing any column mapping repaints the list preview.
    /// </summary>
    partial void OnColCodigoSelChanged(string value) => PintarVistaLista();
    partial void OnColDescripcionSelChanged(string value) => PintarVistaLista();
    partial void OnColEanSelChanged(string value) => PintarVistaLista();
    partial void OnColPrecioSelChanged(string value) => PintarVistaLista();

    partial void OnPorQuitarListaChanged(PrivoRix.Services.ListasProveedor.Resumen? value)
    {
        OnPropertyChanged(nameof(ConfirmandoQuitarLista));
        OnPropertyChanged(nameof(TextoQuitarLista));
    }
}
