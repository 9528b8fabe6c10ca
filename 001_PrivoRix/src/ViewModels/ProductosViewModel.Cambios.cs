using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Pantalla Productos: árbol Categoría ▸ Subcategoría a la izquierda y la
/// ficha del producto elegido, con sus precios, tramos y proveedores.
/// </summary>
public partial class ProductosViewModel : ViewModelBase
{

    partial void OnBuscarChanged(string value) => Cargar();

    partial void OnMostrarInactivosChanged(bool value) => Cargar();

    /// <summary>Al elegir un producto de la lista se rellena la ficha con
    /// sus datos.</summary>
    partial void OnSeleccionadoChanged(Producto? value)
    {
        if (value is not { } p) return;
        // While _cargandoFicha is true, the price, cost and margin handlers skip recalculation, so
        // filling price and cost one after the other does not overwrite the stored values with
        // derived ones. It must be cleared before RevisarMandoProd and MargenDesdePrecio run.
        _cargandoFicha = true;
        EditId = p.Id;
        EditCodigo = p.Codigo;
        EditNombre = p.Nombre;
        EditPlu = p.PluBalanza?.ToString() ?? "";
        EditCategoria = Categorias.FirstOrDefault(c => c.Id == p.CategoriaId);
        // A product without a subcategory (null treated as Id 0) falls back to the first combo
        // entry.
        EditSubcategoria = Subcategorias.FirstOrDefault(x => x.Id == (p.SubcategoriaId ?? 0)) ?? Subcategorias.FirstOrDefault();
        EditUnidad = Unidades.FirstOrDefault(u => u.Id == p.UnidadId);
        EditPrecioVenta = FormatNum(p.PrecioVenta);
        EditPrecioOferta = p.PrecioOferta > 0 ? FormatNum(p.PrecioOferta) : "";
        EditOfertaHasta = null;
        try
        {
            using var cn = Db.Open();
            // Only a product with an offer price above zero reads its end date. Any failure
            // opening or reading leaves the date empty instead of blocking the record from
            // loading.
            EditOfertaHasta = p.PrecioOferta > 0
                ? OfertasVigentes.Leer(Db.Scalar<string>(cn, "SELECT oferta_hasta FROM productos WHERE id = $id", ("$id", p.Id)))
                : null;
        }
        catch { }
        EditCosto = FormatNum(p.Costo);
        EditStockMinimo = p.StockMinimo > 0 ? FormatNum(p.StockMinimo) : "";
        EditStockCritico = p.StockCritico > 0 ? FormatNum(p.StockCritico) : "";
        EditStockMaximo = p.StockMaximo > 0 ? FormatNum(p.StockMaximo) : "";
        // Initial stock is always reset to zero for an existing product.
        EditStockInicial = "0";
        EditDescripcion = p.Descripcion;
        CargarCodigosProveedor(p.Id);
        CargarProveedoresDelProducto(p.Id);
        PestanaFicha = 0;
        CargarTramos(p.Id);
        EditIvaExento = p.IvaExento;
        EditManejaInventario = p.ManejaInventario;
        EditEsPack = p.EsPack;
        EditEsDelivery = p.EsDelivery;
        EditOcultoVentas = p.OcultoVentas;
        EditActivo = p.Activo;
        ProdTienda.Cargar(p.VentaOnline, p.ModoCatalogo, NivelesTienda.Mando.Libre);
        CargarPreciosListas(p.Id);
        _cargandoFicha = false;
        RevisarMandoProd();
        MargenDesdePrecio();
        if (!_tramosSinLeer) Estado = "";   // keeps the message when the quantity prices could not be read
        CargarImagenes(p.Id);
        OnPropertyChanged(nameof(TituloFormulario));
    }

    partial void OnNodoSelChanged(ArbolNodo? oldValue, ArbolNodo? newValue)
    {
        // Only one tree node stays highlighted; choosing a category also expands it.
        if (oldValue != null) oldValue.Seleccionado = false;
        if (newValue != null) newValue.Seleccionado = true;
        if (newValue is { EsCategoria: true }) newValue.Expandido = true;
        Cargar();
    }

    partial void OnArbolExpandidoChanged(bool value) => OnPropertyChanged(nameof(TextoAlternarArbol));

    partial void OnEditIdChanged(long value)
    {
        OnPropertyChanged(nameof(EsNuevo));
        OnPropertyChanged(nameof(TituloFormulario));
    }

    partial void OnEditNombreChanged(string value) => OnPropertyChanged(nameof(TituloFormulario));

    /// <summary>La entrada con Id -1 del combo abre el alta de una categoría
    /// nueva y devuelve el combo a la categoría que tenía.</summary>
    partial void OnEditCategoriaChanged(ComboItem? value)
    {
        if (value?.Id == -1)
        {
            var previa = _catPrevia;
            // Posted to the UI thread rather than set directly: assigning EditCategoria inside its
            // own change handler would be undone by the binding still applying the -1 selection.
            // Captured before the post so a later change to _catPrevia does not alter what is
            // restored.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => { EditCategoria = previa; });
            _agregando = "cat";
            Maestros.NuevaCategoria();
            return;
        }
        _catPrevia = value;
        CargarSubcategoriasCombo(value);
    }

    /// <summary>La entrada con Id -1 del combo abre el alta de una
    /// subcategoría nueva, dentro de la categoría elegida si la hay.</summary>
    partial void OnEditSubcategoriaChanged(ComboItem? value)
    {
        if (value?.Id == -1)
        {
            // With no previous subcategory, the combo returns to its first entry.
            var previa = _subPrevia ?? Subcategorias.FirstOrDefault();
            Avalonia.Threading.Dispatcher.UIThread.Post(() => { EditSubcategoria = previa; });
            _agregando = "sub";
            // The new subcategory is created under the chosen category only when that category is
            // a real one (Id above zero).
            if (EditCategoria is { Id: > 0 } cat)
            {
                Maestros.NuevaSubcategoriaDe(cat.Id);
                return;
            }
            Maestros.NuevaSubcategoria();
            return;
        }
        _subPrevia = value;
        if (!_cargandoFicha) RevisarMandoProd();
    }

    partial void OnEditPrecioVentaChanged(string value)
    {
        if (_calculando || _cargandoFicha) return;
        MargenDesdePrecio();
    }

    partial void OnEditCostoChanged(string value)
    {
        // Tier margins follow the cost even while a record loads, because they are recalculated
        // before the loading guard.
        RecalcularMargenesTramos();
        if (_calculando || _cargandoFicha) return;
        // A typed margin wins: with a margin present the price is derived from cost, otherwise the
        // margin is derived from the existing price.
        if (EditMargen.Trim().Length > 0)
        {
            PrecioDesdeMargen();
            return;
        }
        MargenDesdePrecio();
    }

    partial void OnEditMargenChanged(string value)
    {
        if (_calculando || _cargandoFicha) return;
        PrecioDesdeMargen();
    }

    partial void OnEditStockMinimoChanged(string value) => OnPropertyChanged(nameof(AvisoNivelesStock));

    partial void OnEditStockCriticoChanged(string value) => OnPropertyChanged(nameof(AvisoNivelesStock));

    partial void OnEditStockMaximoChanged(string value) => OnPropertyChanged(nameof(AvisoNivelesStock));

    partial void OnEditIvaExentoChanged(bool value) => RecalcularMargenesTramos();

    /// <summary>Toggle de «Modo Catálogo General»: a diferencia del resto de
    /// los campos de ficha, se escribe de inmediato, sin esperar a que se
    /// guarde una ficha.</summary>
    partial void OnModoCatalogoGeneralChanged(bool value)
    {
        OnPropertyChanged(nameof(TextoModoCatalogoGeneral));
        // Set while the toggle is being loaded or rolled back, so no write reaches the shop.
        if (_cargandoGeneral) return;
        var error = TiendaWeb.FijarModoCatalogoGeneral(value);
        if (error is not null)
        {
            // La escritura falló: se devuelve el toggle a lo que había y se
            // dice por qué.
            _cargandoGeneral = true;
            // The _cargandoGeneral guard stops this rollback from re-entering the handler and
            // writing the opposite value to the shop.
            ModoCatalogoGeneral = !value;
            _cargandoGeneral = false;
            EstadoEsError = true; Estado = error;
            return;
        }
        EstadoEsError = false;
        Estado = value
            ? "Modo catálogo encendido: toda la tienda muestra los precios y nadie puede comprar en línea. Llega a la tienda al sincronizar."
            : "Modo catálogo apagado: la tienda vuelve a vender lo que tenga Venta Online. Llega a la tienda al sincronizar.";
        Cargar();
        // Refreshed only while the record dialog is open, since the catalogue switch affects its
        // online-shop controls.
        if (ModalFichaAbierto) RevisarMandoProd();
    }

    partial void OnImagenActualChanged(Avalonia.Media.Imaging.Bitmap? value) => OnPropertyChanged(nameof(TieneImagen));

    partial void OnMarcaGlobalChanged(bool value)
    {
        // Skipped while MarcarTodas itself updates the master checkbox, avoiding a loop.
        if (_marcandoTodas) return;
        MarcarTodas(value);
    }

    partial void OnListaTramoIdxChanged(int value) => ElegirCeldas();
}
