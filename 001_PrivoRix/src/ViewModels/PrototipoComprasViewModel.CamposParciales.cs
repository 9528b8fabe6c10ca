/*
 * Declares the bindable state of the purchase prototype view model: the selected line, the search
 * and pending filter, the product sheet in the right panel, the verification and case log panels,
 * and the supplier price list modal. Every property carries [ObservableProperty], so
 * CommunityToolkit.Mvvm's source generator writes the accessors that store the value and raise
 * property-change notifications, which is what lets Avalonia bindings refresh. Only state is held
 * here, with no methods.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;
using static PrivoRix.Services.PrototipoCompras;

namespace PrivoRix.ViewModels;

public partial class PrototipoComprasViewModel : ViewModelBase, IRefrescable
{
    /// <summary>
    /// LineaSel is nullable, so having no selected line is a normal state that anything reading it
    /// must handle.
    /// </summary>
    [ObservableProperty]
    public partial LineaPrototipo? LineaSel { get; set; }

    // ---- Buscar / abrir / pendientes ----

    // `null!` igual que el resto de la app: el MemberNotNull de CommunityToolkit
    // obliga a inicializarlo en el constructor y Avalonia lo necesita en runtime.
    [ObservableProperty]
    public partial string Buscar { get; set; } = null!;
    /// <summary>
    /// Like every bool declared here, SoloPendientes starts as false until something sets it.
    /// </summary>
    [ObservableProperty]
    public partial bool SoloPendientes { get; set; }

    // ---- Ficha del producto en el panel derecho ----

    [ObservableProperty]
    public partial bool FichaAbierta { get; set; }

    [ObservableProperty]
    public partial long EditId { get; set; }

    [ObservableProperty]
    public partial string EditCodigo { get; set; } = null!;

    [ObservableProperty]
    public partial string EditNombre { get; set; } = null!;

    [ObservableProperty]
    public partial Opcion? EditCategoria { get; set; }

    [ObservableProperty]
    public partial Opcion? EditSubcategoria { get; set; }

    [ObservableProperty]
    public partial string EditUnidad { get; set; } = null!;

    /// <summary>
    /// The price is kept as a string rather than a number, so the property itself takes any text,
    /// including an empty or non-numeric value.
    /// </summary>
    [ObservableProperty]
    public partial string EditPrecio { get; set; } = null!;

    [ObservableProperty]
    public partial string FichaError { get; set; } = null!;

    [ObservableProperty]
    public partial string FichaStock { get; set; } = null!;

    // ---- Registro de verificaciones (BitacoraCaso) ----

    [ObservableProperty]
    public partial DateTime? HistDesde { get; set; }

    [ObservableProperty]
    public partial DateTime? HistHasta { get; set; }

    [ObservableProperty]
    public partial string HistBuscar { get; set; } = null!;

    [ObservableProperty]
    public partial string HistEstado { get; set; } = null!;

    // ---- Bitácora de casos ("qué zona de código se rompió") ----

    [ObservableProperty]
    public partial bool BitacoraAbierta { get; set; }

    [ObservableProperty]
    public partial string BitacoraTitulo { get; set; } = null!;

    [ObservableProperty]
    public partial bool ResultadoAbierto { get; set; }

    [ObservableProperty]
    public partial string ResultadoResumen { get; set; } = null!;

    [ObservableProperty]
    public partial bool ConfirmandoVaciar { get; set; }

    [ObservableProperty]
    public partial Importacion? PorDeshacer { get; set; }

    [ObservableProperty]
    public partial string MargenVenta { get; set; } = null!;

    // ---- Lista de precios del proveedor ----

    [ObservableProperty]
    public partial bool ListaModalAbierta { get; set; }

    [ObservableProperty]
    public partial string ListaError { get; set; } = null!;

    [ObservableProperty]
    public partial Proveedor? ListaProveedorSel { get; set; }

    [ObservableProperty]
    public partial string ListaRutNuevo { get; set; } = null!;

    [ObservableProperty]
    public partial string ListaNombreNuevo { get; set; } = null!;

    /// <summary>
    /// Unlike the string properties above, which are declared non-nullable, the four
    /// selected-column names are nullable, so each may hold null and readers must allow for that.
    /// </summary>
    [ObservableProperty]
    public partial string? ColCodigoSel { get; set; }

    [ObservableProperty]
    public partial string? ColDescripcionSel { get; set; }

    [ObservableProperty]
    public partial string? ColEanSel { get; set; }

    [ObservableProperty]
    public partial string? ColPrecioSel { get; set; }

    [ObservableProperty]
    public partial string ListaResumen { get; set; } = null!;

    [ObservableProperty]
    public partial bool ListaVerAbierta { get; set; }
}
