using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.ViewModels;

// Lo propio de ConfigTiendaViewModel.5.cs (campos) y .7.cs (avisos de cambio), que quedan fuera.
public partial class ConfigTiendaViewModel
{
    // Campos de ConfigTiendaViewModel.5.cs que ninguna otra pieza declara (.5 queda fuera: los
    // demás los repite).
    [ObservableProperty] private CategoriaWeb? categoriaEnEdicion;
    [ObservableProperty] private long colId;
    [ObservableProperty] private int colOrden;
    [ObservableProperty] private int cwOrden;
    [ObservableProperty] private bool cwQuitarImagen;
    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? cwVista;
    [ObservableProperty] private bool estadoCategoriaEsError;
    [ObservableProperty] private bool estadoColeccionEsError;
    [ObservableProperty] private bool estadoProductoEsError;
    [ObservableProperty] private bool modalCategoriaAbierto;
    [ObservableProperty] private bool modalColeccionAbierto;
    [ObservableProperty] private bool modalProductoAbierto;
    [ObservableProperty] private ProductoWeb? productoEnEdicion;
    [ObservableProperty] private bool pwDestacado;
    [ObservableProperty] private int pwOrden;

    /// <summary>Filtro del catálogo web: solo los productos con foto (lo lee CargarProductosWeb).</summary>
    [ObservableProperty] private bool _soloConFoto;

    partial void OnBuscarProductoWebChanged(string value)
    {
        // _cargando suppresses reloads while fields are filled in bulk, so a load doesn't
        // re-query the catalogue once per changed filter.
        if (!_cargando) CargarProductosWeb();
    }

    partial void OnSoloEnLineaChanged(bool value)
    {
        if (!_cargando) CargarProductosWeb();
    }

    partial void OnSoloConFotoChanged(bool value)
    {
        if (!_cargando) CargarProductosWeb();
    }

    // -------------------- modal de edición de producto ----------------

    partial void OnProductoEnEdicionChanged(ProductoWeb? value)
    {
        // The modal title is computed from ProductoEnEdicion, so it has to be re-raised by
        // hand whenever the product being edited changes.
        OnPropertyChanged(nameof(TituloModalProducto));
    }

    partial void OnPwDescripcionChanged(string value)
    {
        // DescripcionLargo depends on the short description, so it is re-raised on each edit.
        OnPropertyChanged(nameof(DescripcionLargo));
    }

    partial void OnCategoriaEnEdicionChanged(CategoriaWeb? value)
    {
        OnPropertyChanged(nameof(TituloModalCategoria));
        // CategoriaEsPadre is derived from the category being edited, so it is refreshed
        // together with the title.
        OnPropertyChanged(nameof(CategoriaEsPadre));
    }

    partial void OnColIdChanged(long value)
    {
        OnPropertyChanged(nameof(TituloModalColeccion));
    }

    partial void OnColBuscarChanged(string value)
    {
        // Results are cleared first so a short or changed query never leaves stale matches on
        // screen.
        ColResultados.Clear();
        // The search needs at least two non-blank characters; null is treated as empty.
        if ((value ?? "").Trim().Length < 2) return;
        // At most 30 products are asked for, and any already in the collection are skipped so
        // they can't be added twice.
        foreach (var (id, nombre) in TiendaWeb.BuscarProductosEnLinea(value, 30))
            if (ColProductos.All(p => p.ProductoId != id))
                ColResultados.Add(new ItemColeccion { ProductoId = id, Nombre = nombre });
    }

    partial void OnPestaniaChanged(int value)
    {
        AvisarPanel();
    }

    partial void OnVistaPreviaAbiertaChanged(bool value)
    {
        AvisarPanel();
    }

    partial void OnVistaPreviaOscuraChanged(bool value)
    {
        ActualizarVistaPrevia();
    }

    // -------------------- paleta y tipografía -------------------------

    partial void OnPaletaElegidaChanged(OpcionDiseno? value)
    {
        // Only one palette may be marked as chosen; the flag is reset on every option so
        // exactly the chosen one stays set.
        foreach (var p in Paletas) p.Elegida = (p == value);
        OnPropertyChanged(nameof(PaletaTexto));
        OnPropertyChanged(nameof(ElegidaEsPropia));
        OnPropertyChanged(nameof(TextoDuplicar));
        OnPropertyChanged(nameof(TextoEliminarTema));
        ActualizarVistaPrevia();
    }

    partial void OnFuenteElegidaChanged(OpcionDiseno? value)
    {
        foreach (var f in Fuentes) f.Elegida = (f == value);
        // Cambio la tipografía base → todos los roles heredan.
        foreach (var r in Roles) r.Fuente = value;
        OnPropertyChanged(nameof(FuenteTexto));
        ActualizarVistaPrevia();
    }

    partial void OnBannerIdChanged(long value)
    {
        OnPropertyChanged(nameof(TituloModalBanner));
    }

    partial void OnEnvioIdChanged(long value)
    {
        OnPropertyChanged(nameof(TituloModalEnvio));
    }

    partial void OnEnvioTipoChanged(string value)
    {
        OnPropertyChanged(nameof(EnvioEsRetiro));
    }

    // -------------------- tema editable -------------------------------

    partial void OnTemaEditandoChanged(TemaPropio? oldValue, TemaPropio? newValue)
    {
        // The handler moves from the old theme to the new one, so changes to a theme that is
        // no longer shown don't refresh the previews.
        if (oldValue != null) oldValue.PropertyChanged -= TemaEditandoCambio;
        if (newValue != null)
        {
            newValue.PropertyChanged += TemaEditandoCambio;
            ActualizarPreviasTema();
        }
    }

    partial void OnTemaEsNuevoChanged(bool value)
    {
        OnPropertyChanged(nameof(TituloModalTema));
    }
}
