/*
 * Builds the online store's editable settings and saves them from the desktop app. ArmarCampos
 * fills one group collection per tab. The save commands flatten those groups through
 * GuardarGrupos, which sends fields that have a config column to TiendaService.GuardarConfig and
 * everything else, plus any list editors, to TiendaWeb.GuardarContenido. The design tab is saved
 * separately through ValoresDiseno, which merges the palette, font, typography and custom themes
 * with its own fields. Banner scenes are edited in a modal and reloaded from TiendaService after
 * each add, edit, delete or move, while list rows are added, removed and reordered in place and
 * shipping data is read from the local database.
 */
namespace PrivoRix.ViewModels;

using System.Globalization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using static PrivoRix.Services.Plataforma;
using Microsoft.Data.Sqlite;

/// <summary>The storefront's look: palette, type and shape choices plus the
/// editable banner set (add, reorder, delete) with previewed images.</summary>
public partial class ConfigTiendaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // --- Contenido de la tienda (lo que se edita en vivo) -----------------
    // Los campos van como grupos que cada pestaña muestra; el servicio los
    // guarda en el servidor y la tienda toma el cambio en pocos minutos.
    // Las claves con columna propia (nombre, teléfono, redes, ubicación)
    // siguen yendo donde ya las usan la tienda y el ticket.
    private void ArmarCampos()
    {
        // The identity group is added first, so it heads the company tab; groups appear in each
        // tab in the order they are added here.
        GruposEmpresa.Add(G("Identidad", "El nombre y el logo aparecen en la barra superior, el pie, los correos y los vouchers de la tienda.",
            T("ajustes.nombre", "Nombre de la tienda", "", "nombre_pagina"), T("ajustes.eslogan", "Eslogan", "Una línea bajo el nombre en el pie y en los buscadores."),
            O("ajustes.estado", "Estado de la tienda", new[] { "activo", "offline" }, new[] { "Abierta al público", "En mantenimiento" }, "", "estado_pagina"),
            T("ajustes.rut_empresa", "RUT de la empresa", ""), T("ajustes.razon_social", "Razón social", ""),
            I("ajustes.logo_claro", "Logo (fondo claro)", "logo_claro", "PNG con fondo transparente. Sin logo, la tienda escribe el nombre con su letra."),
            I("ajustes.logo_oscuro", "Logo (modo oscuro)", "logo_oscuro", "Opcional: si tu logo no se ve bien sobre fondo oscuro, sube una versión clara."),
            I("ajustes.favicon", "Ícono de la pestaña (favicon)", "favicon", "Cuadrado, 512 × 512 px.")));
        {
            // Only active price lists are offered, and when there are none the whole Precios group
            // is skipped, so its key is neither shown nor saved from this tab.
            var listas = ListasPrecioService.Listas(soloActivas: true);
            // The option values start with an empty string paired with the retail label, followed
            // by each list id formatted with invariant culture (id 12 becomes "12" in any locale).
            // Values and labels come from the same sequence in the same order, so their positions
            // stay aligned.
            if (listas.Count > 0)
                GruposEmpresa.Add(G("Precios", "La lista de precios con que vende la tienda. Los productos sin precio en esa lista se venden al precio Detallista.",
                    O("ajustes.lista_precio", "Lista de precios de la tienda",
                      new[] { "" }.Concat(listas.Select(l => l.Id.ToString(CultureInfo.InvariantCulture))).ToArray(),
                      new[] { "Detallista (precio de venta)" }.Concat(listas.Select(l => l.Nombre)).ToArray(), "", "lista_precio_id")));
        }
        GruposEmpresa.Add(G("Contacto", "Se ve en el pie, en Contacto y en los correos que recibe el cliente.",
            T("ajustes.fono", "Teléfono", "", "fono"), T("ajustes.email", "Correo", "", "correo"), T("ajustes.direccion", "Dirección", "", "direccion"),
            T("ajustes.ubicacion_url", "Enlace de Google Maps", "", "ubicacion"), T("ajustes.horario", "Horario de atención", ""),
            T("ajustes.whatsapp_numero", "WhatsApp (solo números, con 56)", "", "whatsapp"), M("ajustes.whatsapp_texto", "Mensaje con que se abre WhatsApp", "")));
        GruposEmpresa.Add(G("Redes sociales", "Solo se muestran las que tengan enlace.",
            T("ajustes.instagram_url", "Instagram", "", "instagram"), T("ajustes.facebook_url", "Facebook", "", "facebook"), T("ajustes.youtube_url", "YouTube", "", "youtube"),
            T("ajustes.tiktok_url", "TikTok", ""), T("ajustes.twitter_url", "X (Twitter)", "", "twitter")));

        // These design fields are written by ValoresDiseno together with the palette and font, not
        // by GuardarGrupos; the transparency slider runs from 0 to 100 in steps of 5 and starts at
        // 50.
        GruposDiseno.Add(G("Apariencia general", "",
            O("diseno.tema", "Modo de color", new[] { "", "light", "dark" }, new[] { "Sigue al celular o computador del cliente", "Siempre claro", "Siempre oscuro" }, ""),
            O("diseno.radio", "Esquinas", new[] { "recto", "suave", "redondo" }, new[] { "Rectas", "Suaves", "Redondas" }, ""),
            new CampoWeb { Clave = "diseno.vidrio", Etiqueta = "Transparencia de la barra", Ayuda = "Efecto vidrio de la barra superior al hacer scroll.", Tipo = TipoCampoWeb.Numero, Min = 0, Max = 100, Paso = 5, Unidad = " %", Inicial = 50 },
            B("diseno.selectores", "Mostrar selectores de paleta y letra a los visitantes", "Solo para revisar diseños: los clientes podrían cambiar la apariencia de su visita.")));

        // The home page is split across GruposPortada and GruposPortada2, and GuardarPortada
        // concatenates both, so they are saved in one call together with the trust, sections and
        // service lists.
        GruposPortada.Add(G("Aviso superior", "La franja delgada sobre la barra (despacho gratis, horarios especiales…).",
            B("aviso.activo", "Mostrar el aviso", ""), T("aviso.texto", "Texto del aviso", ""),
            T("aviso.enlace", "Enlace al tocarlo", "Ruta dentro de la tienda (info/envios, ofertas) o una URL completa.", "")));
        GruposPortada.Add(G("Cabecera de la portada", "El titular grande, su bajada y los dos botones.",
            T("inicio.hero.eyebrow", "Antetítulo", ""), T("inicio.hero.titulo", "Titular", ""), M("inicio.hero.bajada", "Bajada", ""),
            T("inicio.hero.cta_principal", "Botón principal", ""), T("inicio.hero.cta_principal_url", "Enlace del botón principal", ""),
            T("inicio.hero.cta_secundario", "Botón secundario", ""), T("inicio.hero.cta_secundario_url", "Enlace del botón secundario", ""),
            T("inicio.hero.nota", "Nota bajo los botones", "Opcional, con un sello de verificación al lado.", ""),
            new CampoWeb { Clave = "inicio.hero.slides_segundos", Etiqueta = "Segundos por escena", Ayuda = "Cuánto dura cada foto del pase de la portada.", Tipo = TipoCampoWeb.Numero, Min = 2, Max = 15, Paso = 1, Unidad = " s", Inicial = 5 }));
        // All four photos use the same image use "banner"; the interval runs from 3 to 15 seconds
        // and starts at 6.
        GruposPortada2.Add(G("Banner de servicio técnico", "El bloque de color a media portada que invita a conversar.",
            T("inicio.banner.eyebrow", "Antetítulo", ""), T("inicio.banner.titulo", "Titular", ""), M("inicio.banner.texto", "Texto", ""), T("inicio.banner.cta", "Botón (abre WhatsApp)", ""),
            I("inicio.banner.imagen", "Foto 1", "banner", "Las fotos se alternan suavemente y se funden con el color de la paleta."),
            I("inicio.banner.imagen2", "Foto 2", "banner"), I("inicio.banner.imagen3", "Foto 3", "banner"), I("inicio.banner.imagen4", "Foto 4", "banner", "Opcional."),
            new CampoWeb { Clave = "inicio.banner.segundos", Etiqueta = "Segundos por foto", Ayuda = "Cada cuánto cambia la foto del banner.", Tipo = TipoCampoWeb.Numero, Min = 3, Max = 15, Paso = 1, Unidad = " s", Inicial = 6 }));
        GruposPortada2.Add(G("Servicio técnico y soluciones", "El título del bloque de servicios; las tarjetas se editan abajo.",
            T("inicio.servicio.titulo", "Título", ""), M("inicio.servicio.texto", "Texto", "")));
        GruposPortada2.Add(G("Buscadores (SEO)", "Cómo aparece la portada en Google y al compartir el enlace.",
            T("inicio.meta_titulo", "Título de la pestaña", ""), M("inicio.meta_descripcion", "Descripción", "")));

        // The texts tab is saved by GuardarTextos with no list editors.
        GruposTextos.Add(G("Catálogo", "",
            N("catalogo.por_pagina", "Productos por página", ""), N("catalogo.dias_nuevo", "Días que un producto es «nuevo»", ""),
            B("catalogo.vender_sin_stock", "Permitir comprar sin stock (a pedido)", ""), N("catalogo.umbral_pocas", "Avisar «últimas unidades» desde", ""),
            B("catalogo.mostrar_codigo", "Mostrar el código del producto", ""),
            T("catalogo.texto_stock", "Texto: con stock", ""), T("catalogo.texto_pocas", "Texto: pocas unidades", ""),
            T("catalogo.texto_agotado", "Texto: agotado", ""), T("catalogo.texto_a_pedido", "Texto: a pedido", ""),
            T("catalogo.texto_servicio", "Texto: servicio (sin inventario)", ""),
            T("catalogo.iva_nota", "Nota de precios", ""), M("catalogo.sin_resultados", "Cuando la búsqueda no encuentra nada", "")));
        GruposTextos.Add(G("Ficha del producto", "",
            T("producto.boton_agregar", "Botón agregar", ""), T("producto.boton_agotado", "Botón cuando está agotado", ""),
            T("producto.boton_comprar_ya", "Botón comprar ahora", ""), T("producto.relacionados", "Título de los relacionados", ""),
            T("producto.garantia", "Línea de garantía", ""), T("producto.retiro", "Línea de retiro", "")));
        GruposTextos.Add(G("Carrito", "",
            T("carrito.vacio_titulo", "Carrito vacío: título", ""), M("carrito.vacio_texto", "Carrito vacío: texto", ""),
            T("carrito.boton_pagar", "Botón ir a pagar", ""), T("carrito.boton_seguir", "Botón seguir comprando", "")));
        GruposTextos.Add(G("Pago", "Qué se pide y cómo se paga.",
            T("checkout.titulo", "Título de la página de pago", ""),
            B("checkout.pedir_rut", "Pedir RUT", ""), B("checkout.pedir_factura", "Ofrecer factura", ""),
            B("checkout.webpay", "Aceptar Webpay (tarjetas)", ""), B("checkout.transferencia", "Aceptar transferencia", ""),
            M("checkout.transferencia_datos", "Datos para transferir", "Banco, cuenta, RUT y correo para el comprobante."),
            M("checkout.nota_transferencia", "Nota al elegir transferencia", ""),
            T("checkout.gracias_titulo", "Página de gracias: título", ""), M("checkout.gracias_texto", "Página de gracias: texto", "")));
        GruposTextos.Add(G("Pie de página", "",
            M("footer.giro", "Giro / a qué se dedica la tienda", ""), T("footer.copy", "Derechos", "Si lo dejas vacío, la tienda escribe «© año Nombre».", "copyright"),
            T("footer.nota", "Nota final", "")));

        // The pages tab is saved by GuardarPaginas together with ListaAyuda.
        GruposPaginas.Add(G("Quiénes somos", "",
            T("paginas.nosotros.titulo", "Título", ""), H("paginas.nosotros.historia", "Historia / reseña", "", "historia"),
            H("paginas.nosotros.mision", "Misión", "", "mision"), H("paginas.nosotros.vision", "Visión", "", "vision"),
            I("paginas.nosotros.imagen", "Foto de la página", "nosotros")));
        GruposPaginas.Add(G("Términos y condiciones", "", T("paginas.terminos.titulo", "Título", ""), H("paginas.terminos.html", "Contenido", "", "link_terminos")));
        GruposPaginas.Add(G("Política de privacidad", "", T("paginas.privacidad.titulo", "Título", ""), H("paginas.privacidad.html", "Contenido", "", "link_privacidad")));
        GruposPaginas.Add(G("Política de cookies", "", T("paginas.cookies.titulo", "Título", ""), H("paginas.cookies.html", "Contenido", "", "link_cookies")));
        GruposPaginas.Add(G("Cambios y devoluciones", "", T("paginas.devoluciones.titulo", "Título", ""), H("paginas.devoluciones.html", "Contenido", "")));
        GruposPaginas.Add(G("Envíos y retiro", "Si lo dejas vacío, la tienda arma la página con tus opciones de envío.",
            T("paginas.envios.titulo", "Título", ""), H("paginas.envios.html", "Contenido", "")));
        GruposPaginas.Add(G("Centro de ayuda y Contacto", "",
            T("paginas.ayuda.titulo", "Título del centro de ayuda", ""),
            T("paginas.contacto.titulo", "Título de Contacto", ""), M("paginas.contacto.texto", "Texto de Contacto", "")));
    }

    /// <summary>Guarda las pestañas dadas: identidad y contacto sobre las columnas
    /// conocidas (las usan la tienda y el ticket) y el resto en el contenido.</summary>
    private string? GuardarGrupos(IEnumerable<GrupoWeb> grupos, params ListaWeb[] listas)
    {
        // Two dictionaries are needed because fields bound to a known column and free content keys
        // go to different services.
        var config = new Dictionary<string, string>();
        var contenido = new Dictionary<string, string>();
        foreach (var c in grupos.SelectMany(g => g.Campos))
        {
            // A field with a non-empty ColumnaConfig is stored under that column. HTML values are
            // kept exactly as typed, while other values are trimmed, so "  Mi tienda  " becomes
            // "Mi tienda". Fields without a column are stored under their Clave through
            // ValorAGuardar. If a key repeats, the later field wins.
            if (c.ColumnaConfig.Length > 0)
                config[c.ColumnaConfig] = c.Tipo == TipoCampoWeb.Html ? c.Valor : c.Valor.Trim();
            else
                contenido[c.Clave] = c.ValorAGuardar();
        }
        // Lists are written after the fields, so a list whose key matches a field's key replaces
        // that field's value.
        foreach (var l in listas)
            contenido[l.Clave] = l.ValorAGuardar();
        // Config is saved first, and content is only attempted when config succeeded or was empty.
        // A config error therefore leaves content unsaved and is the one returned; null means
        // everything saved.
        string? err = config.Count > 0 ? TiendaService.GuardarConfig(config) : null;
        if (err == null && contenido.Count > 0) err = TiendaWeb.GuardarContenido(contenido);
        return err;
    }

    /// <summary>
    /// Each save command shows either the error or a confirmation, with the second argument marking
    /// it as an error.
    /// </summary>
    [RelayCommand] private void GuardarEmpresa()
    { var err = GuardarGrupos(GruposEmpresa); Aviso(err ?? "Identidad y contacto guardados. La tienda los muestra en unos minutos.", err != null); }
    /// <summary>
    /// Both home page group collections and three list editors go into a single GuardarGrupos call.
    /// </summary>
    [RelayCommand] private void GuardarPortada()
    { var err = GuardarGrupos(GruposPortada.Concat(GruposPortada2), ListaConfianza, ListaSecciones, ListaServicio); Aviso(err ?? "Portada guardada. La tienda la muestra en unos minutos.", err != null); }
    [RelayCommand] private void GuardarTextos()
    { var err = GuardarGrupos(GruposTextos); Aviso(err ?? "Textos guardados. La tienda los muestra en unos minutos.", err != null); }
    [RelayCommand] private void GuardarPaginas()
    { var err = GuardarGrupos(GruposPaginas, ListaAyuda); Aviso(err ?? "Páginas guardadas. La tienda las muestra en unos minutos.", err != null); }

    /// <summary>Vuelve a los valores por omisión de la tienda para esos grupos
    /// (prefijos separados por coma) y refresca la pestaña.</summary>
    [RelayCommand]
    private void RestablecerPestania(string prefijos)
    {
        // Custom themes are serialized before any reset, so they can be written back after the
        // design prefix has been reset.
        var tema = TemaPropio.AJson(TemasPropios);
        // Prefixes are comma-separated and a null argument yields none; "diseno, inicio" becomes
        // "diseno" and "inicio" after trimming.
        foreach (var pre in (prefijos ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // The first failure stops the loop. Prefixes already reset stay reset, and the tab is
            // not refreshed.
            string? err = TiendaWeb.RestablecerContenido(pre.Trim());
            if (err != null) { Aviso(err, true); return; }
            // restablecer la pestaña de diseño no debe llevarse los temas propios
            if (pre.Trim().StartsWith("diseno", StringComparison.Ordinal) && tema.Length > 0)
                TiendaWeb.GuardarContenido(new Dictionary<string, string> { ["diseno.temas_propios"] = tema });
        }
        // The tab is reloaded once, after every prefix has been processed.
        Refrescar();
        Aviso("Se volvió a los textos que la tienda trae por omisión.", false);
    }

    /// <summary>Foto para un campo: la guarda como medio de la tienda y deja
    /// en el campo la referencia que devuelve.</summary>
    [RelayCommand]
    private async Task ElegirImagenCampo(CampoWeb? c)
    {
        // A null field is ignored.
        if (c == null) return;
        // Cancelling the file dialog gives an empty path, and nothing changes.
        var f = await ElegirArchivo.Invoke("Imagen para la tienda", "jpg,jpeg,png,gif,webp");
        if (string.IsNullOrWhiteSpace(f)) return;
        // The file is uploaded under the field's image use. The returned reference only reaches
        // the store when the tab is saved.
        var (valor, err) = TiendaWeb.GuardarMedia(f, c.UsoImagen);
        if (err != null) { Aviso(err, true); return; }
        c.Valor = valor;
        Aviso("Imagen lista. Pulsa «Guardar» para que la tienda la use.", false);
    }

    [RelayCommand]
    private void QuitarImagenCampo(CampoWeb? c)
    {
        if (c == null) return;
        // Only values starting with "media:" are removed from the store's media; any other value
        // is simply cleared. The cleared value is persisted on the next save.
        if (c.Valor.StartsWith("media:", StringComparison.Ordinal)) TiendaWeb.EliminarMedia(c.Valor);
        c.Valor = "";
    }
    /// <summary>
    /// A dash is shown when nothing is chosen, and the custom theme suffix is added only when
    /// EsPropia is true.
    /// </summary>
    public string PaletaTexto => "Paleta elegida: " + (PaletaElegida?.Nombre ?? "—") + (PaletaElegida?.EsPropia == true ? " (tema propio)" : "");
    public string FuenteTexto => "Letra elegida: " + (FuenteElegida?.Nombre ?? "—");

    /// <summary>Lee una propiedad como texto: las cadenas tal cual, los demás
    /// valores en su JSON crudo y, si falta o es nula, el valor por omisión.</summary>
    private static string S(System.Text.Json.JsonElement e, string prop, string def = "")
    {
        // A non-object element or a missing property returns the default. With {"a":3} and prop
        // "a" the result is "3"; with {"a":"x"} it is "x"; with {"a":null} it is the default.
        if (e.ValueKind != System.Text.Json.JsonValueKind.Object || !e.TryGetProperty(prop, out var v)) return def;
        if (v.ValueKind == System.Text.Json.JsonValueKind.String) return v.GetString() ?? def;
        return v.ValueKind == System.Text.Json.JsonValueKind.Null ? def : v.GetRawText();
    }

    /// <summary>
    /// Null selections are ignored, so the current choice is kept.
    /// </summary>
    [RelayCommand]
    private void ElegirPaleta(OpcionDiseno? p) { if (p != null) PaletaElegida = p; }

    [RelayCommand]
    private void ElegirFuente(OpcionDiseno? f) { if (f != null) FuenteElegida = f; }

    /// <summary>Solo los niveles que de verdad se tocaron y los colores elegidos;
    /// vacío cuando no hay ninguno.</summary>
    private string TipografiaJson()
    {
        // Each role records only the attributes that differ from the defaults.
        var roles = new Dictionary<string, object?>();
        foreach (var r in Roles)
        {
            var f = new Dictionary<string, object?>();
            // The size is parsed with invariant culture and kept only when it is more than 0.5
            // away from 100. So "100.4" is dropped, "101" is stored as 101, and an unparsable size
            // is left out.
            if (double.TryParse(r.Tamano, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && Math.Abs(s - 100) > 0.5) f["size"] = s;
            if (r.Peso.Length > 0) f["peso"] = r.Peso;
            if (r.Mayusculas) f["mayus"] = "upper";
            if (r.Cursiva) f["cursiva"] = true;
            // A role is written only when at least one attribute was set.
            if (f.Count > 0) roles[r.Clave] = f;
        }
        var color = new Dictionary<string, Dictionary<string, string>>();
        foreach (var g in GruposColor)
        {
            // Color groups for which Hex gives null are left out.
            var hex = TemasTienda.Hex(g.Color);
            if (hex != null) color[g.Clave] = new() { ["color"] = hex };
        }
        // An empty string means nothing was customized.
        if (roles.Count == 0 && color.Count == 0) return "";
        // The color property is emitted only when at least one color exists; otherwise the JSON
        // looks like {"roles":{...}}.
        return color.Count > 0
            ? System.Text.Json.JsonSerializer.Serialize(new { roles, color })
            : System.Text.Json.JsonSerializer.Serialize(new { roles });
    }

    public Dictionary<string, string> ValoresDiseno()
    {
        // Palette and font are stored as "" when none is chosen or when the choice equals the
        // default id, so the default stays implicit.
        var valores = new Dictionary<string, string>
        {
            ["diseno.paleta"] = PaletaElegida == null || PaletaElegida.Id == _paletaDefecto ? "" : PaletaElegida.Id,
            ["diseno.fuente"] = FuenteElegida == null || FuenteElegida.Id == _fuenteDefecto ? "" : FuenteElegida.Id,
            ["diseno.tipografia"] = TipografiaJson(),
            ["diseno.temas_propios"] = TemaPropio.AJson(TemasPropios),
        };
        // Design fields are added last and override any key set above.
        foreach (var c in GruposDiseno.SelectMany(g => g.Campos)) valores[c.Clave] = c.ValorAGuardar();
        return valores;
    }

    [RelayCommand]
    private void GuardarDiseno()
    {
        // Design settings go only to content, never to config columns.
        var err = TiendaWeb.GuardarContenido(ValoresDiseno());
        Aviso(err ?? "Diseño guardado. La tienda cambia de apariencia en unos minutos.", err != null);
    }

    public string TituloModalBanner => BannerId == 0 ? "Nueva escena" : "Escena de la portada";

    private void CargarBanners()
    {
        // The list is cleared and re-read, so after each change it mirrors what TiendaService
        // returns.
        Banners.Clear();
        foreach (var b in TiendaService.Banners()) Banners.Add(b);
    }

    // Nueva escena para el pase de la portada.
    [RelayCommand]
    private void NuevoBanner()
    {
        // A BannerId of 0 marks a new scene, and GuardarBanner uses it to choose between insert
        // and update. The position starts at 0 and the scene starts active.
        BannerId = 0; BannerLink = ""; BannerTitulo = ""; BannerTexto = ""; BannerPosicion = 0; BannerActivo = true;
        BannerArchivo = ""; BannerVista = null; EstadoBanner = ""; EstadoBannerEsError = false;
        ModalBannerAbierto = true;
    }

    // Edición de una escena existente.
    [RelayCommand]
    private void EditarBanner(BannerTienda? fila)
    {
        if (fila == null) return;
        BannerId = fila.Id; BannerLink = fila.Link; BannerTitulo = fila.Titulo; BannerTexto = fila.Texto;
        // BannerArchivo is cleared so that saving without picking a file keeps the current photo,
        // while the preview shows the row's existing image.
        BannerPosicion = fila.Orden; BannerActivo = fila.Activo; BannerArchivo = ""; BannerVista = fila.Vista;
        EstadoBanner = ""; EstadoBannerEsError = false;
        ModalBannerAbierto = true;
    }

    [RelayCommand] private void CerrarModalBanner() => ModalBannerAbierto = false;

    [RelayCommand]
    private async Task ElegirImagenBanner()
    {
        var f = await ElegirArchivo.Invoke("Foto de la escena", "jpg,jpeg,png,gif,webp");
        if (string.IsNullOrWhiteSpace(f)) return;
        BannerArchivo = f;
        // If the file can't be decoded as a bitmap, the preview is simply empty, but the path is
        // still kept for upload.
        try { BannerVista = new Bitmap(f); } catch { BannerVista = null; }
        EstadoBanner = "Foto elegida: " + System.IO.Path.GetFileName(f) + ". Vertical (4:5) se ve mejor en el celular.";
        EstadoBannerEsError = false;
    }

    // Guarda la escena (alta o edición); al editar, la foto solo cambia
    // si se eligió una nueva.
    [RelayCommand]
    private void GuardarBanner()
    {
        string? err;
        // A new scene requires a photo; the message appears inside the modal, which stays open.
        if (BannerId == 0)
        {
            if (BannerArchivo.Length == 0) { EstadoBanner = "Elige una foto para la escena."; EstadoBannerEsError = true; return; }
            err = TiendaService.GuardarBanner(BannerArchivo, BannerLink, BannerPosicion, BannerActivo, BannerTitulo, BannerTexto);
        }
        else
        {
            // An update passes null for the image when no new file was picked. The position is not
            // sent here, because order changes go through MoverBanner.
            err = TiendaService.ActualizarBanner(BannerId, BannerLink, BannerActivo, BannerArchivo.Length > 0 ? BannerArchivo : null, BannerTitulo, BannerTexto);
        }
        // On error the modal stays open and shows the message.
        if (err != null) { EstadoBanner = err; EstadoBannerEsError = true; return; }
        ModalBannerAbierto = false; CargarBanners();
        // BannerId is not changed by saving, so it still tells a new scene from an edit when
        // choosing the message.
        Aviso(BannerId == 0 ? "Escena agregada al pase de la portada." : "Escena actualizada.", false);
    }

    // Eliminación con confirmación.
    [RelayCommand]
    private void PedirEliminarBanner(BannerTienda? fila)
    {
        if (fila == null) return;
        // The row is held until the user confirms or cancels.
        BannerAEliminar = fila;
        ConfirmarBannerAbierto = true;
    }

    [RelayCommand]
    private void CancelarEliminarBanner() => ConfirmarBannerAbierto = false;

    [RelayCommand]
    private void ConfirmarEliminarBanner()
    {
        // The dialog closes first, and the list is reloaded whether or not deletion failed.
        ConfirmarBannerAbierto = false;
        if (BannerAEliminar == null) return;
        var err = TiendaService.EliminarBanner(BannerAEliminar.Id);
        CargarBanners();
        Aviso(err ?? "Escena quitada del pase.", err != null);
        // The pending row is cleared once the request has been handled.
        BannerAEliminar = null;
    }

    [RelayCommand]
    private void SubirBanner(BannerTienda? fila)
    {
        if (fila == null) return;
        // -1 moves the scene up one place and +1 moves it down; the list is reloaded to show the
        // new order.
        TiendaService.MoverBanner(fila.Id, -1);
        CargarBanners();
    }

    [RelayCommand]
    private void BajarBanner(BannerTienda? fila)
    {
        if (fila == null) return;
        TiendaService.MoverBanner(fila.Id, +1);
        CargarBanners();
    }

    /// <summary>Agrega una fila en blanco a la lista.</summary>
    [RelayCommand] private void AgregarFila(ListaWeb? l) => l?.Filas.Add(new FilaLista());

    /// <summary>Quita una fila de cualquiera de las listas.</summary>
    [RelayCommand]
    private void QuitarFila(object? par)
    {
        // The parameter is typed object because it comes from the view; the row is removed from
        // the first list that contains it.
        if (par is not FilaLista f) return;
        foreach (var l in TodasLasListas())
            if (l.Filas.Remove(f)) return;
    }

    [RelayCommand]
    private void SubirFila(object? par)
    {
        if (par is not FilaLista f) return;
        foreach (var l in TodasLasListas())
        {
            // An index of -1 means the row is not in this list, so the search continues. Index 0
            // is already the top, so it stops without moving. A row at index 3 moves to 2.
            var i = l.Filas.IndexOf(f);
            if (i > 0) { l.Filas.Move(i, i - 1); return; }
            if (i == 0) return;
        }
    }

    [RelayCommand]
    private void BajarFila(object? par)
    {
        if (par is not FilaLista f) return;
        foreach (var l in TodasLasListas())
        {
            var i = l.Filas.IndexOf(f);
            // The last row stays put, and a row found anywhere in a list ends the search.
            if (i >= 0 && i < l.Filas.Count - 1) { l.Filas.Move(i, i + 1); return; }
            if (i >= 0) return;
        }
    }

    // Salto a la cola de pedidos online de este mismo sistema.
    [RelayCommand]
    private void VerPedidos() => _irA?.Invoke("Pedidos online");

    // Abrir la portada publicada en el navegador.
    [RelayCommand]
    private void VerTienda() => AbrirEnSistema.Invoke("https://tienda.example/");

    /// <summary>El salto a los pedidos solo existe cuando el menú lo dio.</summary>
    public bool PuedeIrAPedidos => _irA != null;

    /// <summary>
    /// An EnvioId of 0 marks a new shipping option.
    /// </summary>
    public string TituloModalEnvio => EnvioId == 0 ? "Nueva opción de envío" : "Opción de envío";
    /// <summary>La opción en edición es de retiro en tienda.</summary>
    public bool EnvioEsRetiro => EnvioTipo == "pickup";

    private void CargarEnvios()
    {
        // The minimum paid purchase is loaded before the option lists.
        CompraMinimaPagada = TiendaService.CompraMinimaPagada();
        OpcionesEnvio.Clear();
        foreach (var x in TiendaService.OpcionesEnvio()) OpcionesEnvio.Add(x);
        {
            // One connection serves both queries and is disposed at the end of this block.
            using var c = Db.Open();
            SucursalesEnvio.Clear();
            // Only active, non-deleted branches are listed, ordered by name. The id is read as
            // long, and a null name becomes "".
            foreach (var r in Db.Query(c, "SELECT id, nombre FROM sucursales WHERE activo = 1 AND borrado = 0 ORDER BY nombre"))
                SucursalesEnvio.Add(new SucursalEnvio { Id = (long)r["id"], Nombre = r["nombre"] as string ?? "" });
            ProductosDespacho.Clear();
            // A placeholder with id 0 comes first and stands for no delivery product; the query
            // below lists only non-deleted products flagged es_delivery.
            ProductosDespacho.Add(new ProductoDespacho { Id = 0, Nombre = "— Sin producto de despacho —" });
            foreach (var r in Db.Query(c, @"SELECT id, nombre FROM productos
                                          WHERE borrado = 0 AND es_delivery = 1 ORDER BY nombre"))
                ProductosDespacho.Add(new ProductoDespacho { Id = (long)r["id"], Nombre = r["nombre"] as string ?? "" });
        }
    }

    [RelayCommand]
    private void GuardarCompraMinima()
    {
        // Shows either the error or a confirmation.
        var err = TiendaService.GuardarCompraMinima(CompraMinimaPagada);
        Aviso(err ?? "Compra mínima para despacho guardada.", err != null);
    }
}
