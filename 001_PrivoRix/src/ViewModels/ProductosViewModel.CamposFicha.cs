/*
 * Holds the bindable state of a product edit form and its dialogs: text, selection, date and flag
 * fields, a status message with an error flag, a current image, and open flags for three dialogs.
 * For each private field marked ObservableProperty, the CommunityToolkit source generator emits a
 * public property (for example, _editNombre becomes EditNombre) that raises change notifications
 * so bound views refresh. The partial declaration shares these fields with the rest of
 * ProductosViewModel.
 */
using System;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Helpers;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class ProductosViewModel : ViewModelBase
    {
        [ObservableProperty] private bool _arbolVisible;
        [ObservableProperty] private long _editId;
        [ObservableProperty] private string _editCodigo = "";
        [ObservableProperty] private string _editNombre = "";
        [ObservableProperty] private string _editPlu = "";
        /// <summary>
        /// These selections are nullable and start as null, meaning nothing is chosen until a
        /// ComboItem is assigned.
        /// </summary>
        [ObservableProperty] private ComboItem? _editCategoria;
        [ObservableProperty] private ComboItem? _editSubcategoria;
        [ObservableProperty] private ComboItem? _editUnidad;
        /// <summary>
        /// Prices, cost, margin and stock amounts are text, each starting at "0", rather than
        /// numeric types.
        /// </summary>
        [ObservableProperty] private string _editPrecioVenta = "0";
        [ObservableProperty] private string _editPrecioOferta = "0";
        /// <summary>
        /// Null means no end date is set.
        /// </summary>
        [ObservableProperty] private DateTime? _editOfertaHasta;
        [ObservableProperty] private string _editCosto = "0";
        [ObservableProperty] private string _editMargen = "0";
        [ObservableProperty] private string _editStockMinimo = "0";
        [ObservableProperty] private string _editStockCritico = "0";
        [ObservableProperty] private string _editStockMaximo = "0";
        [ObservableProperty] private string _editStockInicial = "0";
        [ObservableProperty] private string _editDescripcion = "";
        [ObservableProperty] private bool _editIvaExento;
        [ObservableProperty] private bool _editManejaInventario;
        [ObservableProperty] private bool _editEsPack;
        [ObservableProperty] private bool _editEsDelivery;
        [ObservableProperty] private bool _editOcultoVentas;
        [ObservableProperty] private bool _editActivo;
        [ObservableProperty] private bool _modoCatalogoGeneral;
        /// <summary>
        /// Starts as "Listo" with EstadoEsError false.
        /// </summary>
        [ObservableProperty] private string _estado = "Listo";
        [ObservableProperty] private bool _estadoEsError;
        /// <summary>
        /// Null until a bitmap is assigned.
        /// </summary>
        [ObservableProperty] private Bitmap? _imagenActual;
        [ObservableProperty] private bool _modalFichaAbierto;
        [ObservableProperty] private bool _modalMoverAbierto;
        [ObservableProperty] private ComboItem? _moverSubcategoriaSel;
        [ObservableProperty] private string _moverMensaje = "";
        [ObservableProperty] private bool _marcaGlobal;
        [ObservableProperty] private string _notaPrecio = "";
        [ObservableProperty] private bool _modalPreciosAbierto;
    }
}
