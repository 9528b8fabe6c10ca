using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.ViewModels;

// Lo propio de ConfigTiendaViewModel.CamposModales.cs (campos) y .CatalogoPersonalizar.cs (avisos de cambio), que quedan fuera.
public partial class ConfigTiendaViewModel
{
    // Campos de ConfigTiendaViewModel.CamposModales.cs que ninguna otra pieza declara (.CamposModales queda fuera: los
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

    /// <summary>Llena la pestaña Diseño con lo guardado (o, si falta, con lo que la tienda trae por
    /// omisión): la galería de paletas (las de serie y los temas propios), las letras, las elegidas y
    /// los ajustes de tipografía por rol y de color por grupo (el JSON de TipografiaJson).</summary>
    private void CargarDiseno(Dictionary<string, string> contenido, System.Text.Json.JsonElement? defecto)
    {
        string Valor(string clave) => contenido.TryGetValue(clave, out var v) && v.Length > 0 ? v
            : defecto is { } d ? TiendaWeb.ValorDe(d, clave) : "";

        Paletas.Clear();
        foreach (var p in OpcionDiseno.PaletasDeRespaldo) Paletas.Add(p);
        CargarTemasPropios(contenido);
        Fuentes.Clear();
        foreach (var f in OpcionDiseno.FuentesDeRespaldo) Fuentes.Add(f);

        if (Roles.Count == 0)
            foreach (var (clave, etiqueta) in new[] { ("display", "Titular"), ("h3", "Subtítulo"), ("lead", "Bajada"),
                         ("body", "Texto"), ("eyebrow", "Antetítulo"), ("btn", "Botón"), ("precio", "Precio") })
                Roles.Add(new RolTipografico { Clave = clave, Etiqueta = etiqueta });
        if (GruposColor.Count == 0)
            foreach (var g in GrupoColorTipo.Nuevos()) GruposColor.Add(g);

        // Tipografía: lo que no trae el JSON vuelve a su valor de partida.
        foreach (var r in Roles) { r.Tamano = "100"; r.Peso = ""; r.Mayusculas = false; r.Cursiva = false; }
        foreach (var g in GruposColor) g.Color = "";
        try
        {
            var json = Valor("diseno.tipografia");
            if (json.Length > 0)
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var raiz = doc.RootElement;
                if (raiz.TryGetProperty("roles", out var roles) && roles.ValueKind == System.Text.Json.JsonValueKind.Object)
                    foreach (var r in Roles)
                    {
                        if (!roles.TryGetProperty(r.Clave, out var f) || f.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                        if (f.TryGetProperty("size", out var sz) && sz.TryGetDouble(out var n))
                            r.Tamano = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        if (f.TryGetProperty("peso", out var pe)) r.Peso = pe.ValueKind == System.Text.Json.JsonValueKind.String ? pe.GetString() ?? "" : pe.GetRawText();
                        r.Mayusculas = f.TryGetProperty("mayus", out var my) && my.ValueKind == System.Text.Json.JsonValueKind.String && my.GetString() == "upper";
                        r.Cursiva = f.TryGetProperty("cursiva", out var cu) && cu.ValueKind == System.Text.Json.JsonValueKind.True;
                    }
                if (raiz.TryGetProperty("color", out var color) && color.ValueKind == System.Text.Json.JsonValueKind.Object)
                    foreach (var g in GruposColor)
                        if (color.TryGetProperty(g.Clave, out var c) && c.ValueKind == System.Text.Json.JsonValueKind.Object
                            && c.TryGetProperty("color", out var hx) && TemasTienda.Hex(hx.GetString()) is { } h)
                            g.Color = h;
            }
        }
        catch (System.Text.Json.JsonException) { /* un valor dañado deja la tipografía de partida */ }

        var idPaleta = Valor("diseno.paleta");
        PaletaElegida = Paletas.FirstOrDefault(p => p.Id == (idPaleta.Length > 0 ? idPaleta : _paletaDefecto))
                        ?? Paletas.FirstOrDefault(p => p.Id == _paletaDefecto) ?? Paletas.FirstOrDefault();
        var idFuente = Valor("diseno.fuente");
        FuenteElegida = Fuentes.FirstOrDefault(f => f.Id == (idFuente.Length > 0 ? idFuente : _fuenteDefecto))
                        ?? Fuentes.FirstOrDefault();
    }
}
