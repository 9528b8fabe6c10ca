/*
 * Keeps the local data behind an online store's editable site in step: site text as key/value
 * rows, images stored as blobs, per-product and per-category web records, and curated product
 * collections. Most methods open their own connection through Db.Open and run parameterized SQL.
 * The ones that write usually catch exceptions, log them to Bitacora and return a message string,
 * with null meaning success. Deletions are soft: rows get borrado = 1, and the list queries skip
 * them. GuardarMedia returns "media:" plus a uuid, which VistaMedia and EliminarMedia later
 * resolve. DescargarSitio keeps the downloaded site JSON in a config key so SitioEnCache can
 * reread it, and ValorDe walks either document by a dotted path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// Sincronización del módulo "Tienda Web": el contenido editable (textos e imágenes)
/// del sitio público y las fichas web de los productos.
///
/// Contenido del sitio: tabla `tienda_web_contenido`, { clave, valor } — los campos
/// van siempre como texto.
///
/// Media: las imágenes se guardan dentro de la base (tabla `tienda_web_media`).
public static class TiendaWeb
{
    /// <summary>
    /// Base address for the store; the content endpoint is built from it, and VistaDeLaTienda
    /// appends "assets/..." paths to it.
    /// </summary>
    public const string UrlTienda = "https://nordavan.cl/nuevatienda/";
    public const string UrlPublica = "https://nordavan.cl/";
    public const string UrlContenido = UrlTienda + "api/contenido.php";
    /// <summary>
    /// Config key under which DescargarSitio writes the raw JSON text and SitioEnCache reads it
    /// back.
    /// </summary>
    private const string ClaveCache = "nt_sitio_json";
    /// <summary>
    /// Prefix that turns a media uuid into a reference; whatever follows it is the uuid looked up
    /// in tienda_web_media.
    /// </summary>
    public const string MarcaMedia = "media:";
    public const string SinImagen = "-";

    // ============================================================= contenido

    public static Dictionary<string, string> Contenido()
    {
        // Only live keys are returned, with a null valor read as "". The ordinal comparer makes
        // keys that differ only in case distinct.
        using var cn = Db.Open();
        return Db.Query(cn, "SELECT clave, valor FROM tienda_web_contenido WHERE borrado = 0")
            .ToDictionary(f => (string)f["clave"], f => f["valor"] as string ?? "", StringComparer.Ordinal);
    }

    /// Guarda varios campos en una transacción.
    public static string? GuardarContenido(IDictionary<string, string> valores)
    {
        try
        {
            // Every key in the loop is written on this one connection, and Commit runs only after
            // the loop finishes. An exception jumps to the catch before Commit, and the
            // transaction is then disposed uncommitted.
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            foreach (var (clave, valor) in valores)
            {
                var v = valor ?? "";
                // The lookup ignores borrado, so a key that was reset is revived by updating its
                // existing row rather than inserting a second one.
                var actual = Db.Query(cn, "SELECT id, valor, borrado FROM tienda_web_contenido WHERE clave = $c",
                    ("$c", clave)).FirstOrDefault();

                // Vacío = se vuelve al valor por defecto del sitio (marcado borrado).
                if (v.Length == 0)
                {
                    // An empty value touches only a row that is still live; a key with no row, or
                    // one already reset, needs no write.
                    if (actual != null && Convert.ToInt64(actual["borrado"]) == 0)
                        Db.Execute(cn, "UPDATE tienda_web_contenido SET borrado = 1, valor = '' WHERE id = $id", ("$id", actual["id"]));
                    continue;
                }
                // There are three outcomes. With no row, the key is inserted. A reset row or a
                // changed value is updated and revived. Otherwise nothing is written; for example,
                // saving "x" over a live "x" issues no statement.
                if (actual == null)
                    Db.Execute(cn, "INSERT INTO tienda_web_contenido (clave, valor) VALUES ($c, $v)",
                        ("$c", clave), ("$v", v));
                else if (Convert.ToInt64(actual["borrado"]) == 1 || (actual["valor"] as string ?? "") != v)
                    Db.Execute(cn, "UPDATE tienda_web_contenido SET valor = $v, borrado = 0 WHERE id = $id",
                        ("$v", v), ("$id", actual["id"]));
            }
            tx.Commit();
            // A null result means success; any failure returns a readable message instead.
            return null;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("TiendaWeb.GuardarContenido", ex);
            return "No se pudo guardar: " + ex.Message;
        }
    }

    /// Modo de catálogo general (clave "catalogo.modo_catalogo": "1" activo, "0" no).
    public static bool ModoCatalogoGeneral() => NivelesTienda.General();

    /// <summary>
    /// "0" is a non-empty string, so turning the mode off stores "0" rather than resetting the key
    /// to the site default.
    /// </summary>
    public static string? FijarModoCatalogoGeneral(bool activo)
        => GuardarContenido(new Dictionary<string, string> { ["catalogo.modo_catalogo"] = activo ? "1" : "0" });

    /// "Restablecer" de una sección: vuelve al valor por defecto del sitio
    /// marcando sus campos como borrados. El modo de catálogo queda aparte.
    public static string? RestablecerContenido(string prefijo)
    {
        try
        {
            using var cn = Db.Open();
            // The LIKE pattern matches every key that begins with the prefix. The extra condition
            // keeps the catalog-mode key untouched even when the prefix would cover it, for
            // example the prefix "catalogo.".
            Db.Execute(cn,
                "UPDATE tienda_web_contenido SET borrado = 1, valor = '' WHERE borrado = 0 AND clave LIKE $p AND clave <> $g",
                ("$p", prefijo + "%"), ("$g", "catalogo.modo_catalogo"));
            return null;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("TiendaWeb.RestablecerContenido", ex);
            return "No se pudo restablecer: " + ex.Message;
        }
    }

    /// Descarga el contenido del sitio y lo deja en caché.
    public static async Task<JsonDocument?> DescargarSitio()
    {
        try
        {
            // A failed download, whether a timeout, an HTTP error or invalid JSON, is logged and
            // yields null.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // Appending the current tick count makes each request URL distinct, so an intermediate
            // cache does not hand back an earlier reply.
            var texto = await http.GetStringAsync(UrlContenido + "?v=" + DateTime.Now.Ticks);
            var doc = JsonDocument.Parse(texto);
            // A reply without a top-level "contenido" property is rejected before caching, so it
            // does not replace the last good copy.
            if (!doc.RootElement.TryGetProperty("contenido", out _)) return null;
            // The cache holds the raw text, and the parsed document goes to the caller, which owns
            // it and should dispose it.
            using (var cn = Db.Open())
                ConfigWeb.Set(cn, ClaveCache, texto);
            return doc;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("TiendaWeb.DescargarSitio", ex);
            return null;
        }
    }

    public static JsonDocument? SitioEnCache()
    {
        try
        {
            using var cn = Db.Open();
            var txt = ConfigWeb.Get(cn, ClaveCache);
            // An empty or whitespace cache, a database error or unparsable text all give null.
            return string.IsNullOrWhiteSpace(txt) ? null : JsonDocument.Parse(txt);
        }
        catch { return null; }
    }

    /// Navegación del JSON por «ruta» (a.b.0.campo) → texto. "" si no existe.
    public static string ValorDe(JsonElement raiz, string ruta)
    {
        // The path is walked one segment at a time. Objects are entered by property name, and
        // arrays by a numeric index below their length. Any other case stops with "". Example:
        // "a.b.0.campo" on {"a":{"b":[{"campo":5}]}} returns "5".
        var actual = raiz;
        foreach (var tramo in ruta.Split('.'))
        {
            if (actual.ValueKind == JsonValueKind.Object)
            {
                if (!actual.TryGetProperty(tramo, out var hijo)) return "";
                actual = hijo;
            }
            else if (actual.ValueKind == JsonValueKind.Array && int.TryParse(tramo, out var i) && i < actual.GetArrayLength())
                actual = actual[i];
            else
                return "";
        }
        // Booleans become "1"/"0", the same form FijarModoCatalogoGeneral stores. Numbers keep
        // their raw text, and objects or arrays come back as raw JSON.
        return actual.ValueKind switch
        {
            JsonValueKind.String => actual.GetString() ?? "",
            JsonValueKind.Number => actual.GetRawText(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            JsonValueKind.Null or JsonValueKind.Undefined => "",
            _ => actual.GetRawText()
        };
    }

    // ============================================================= media

    /// Guarda una imagen en la base (reemplaza la anterior de ese rol). Los logos
    /// y el favicon se comprimen a un tamaño menor que el resto.
    public static (string? Marca, string? Error) GuardarMedia(string ruta, string uso)
    {
        try
        {
            if (!File.Exists(ruta)) return (null, "No se encontró el archivo.");
            // Only these three roles take the smaller arguments; every other role uses the larger
            // pair.
            var logo = uso is "logo_claro" or "logo_oscuro" or "favicon";
            // A null result from ComprimirGrande is treated as an unsupported format, and nothing
            // is written.
            var imagen = logo
                ? Imagenes.ComprimirGrande(ruta, 800, 409600)
                : Imagenes.ComprimirGrande(ruta, 1600, 716800);
            if (imagen == null) return (null, "Formato de imagen no válido. Se aceptan JPG, PNG, GIF o WebP.");

            using var cn = Db.Open();
            // Any live image for this role is retired and its blob freed before the new row is
            // added.
            Db.Execute(cn, "UPDATE tienda_web_media SET borrado = 1, contenido = NULL WHERE uso = $u AND borrado = 0",
                ("$u", uso));
            Db.Execute(cn, @"INSERT INTO tienda_web_media (nombre, uso, contenido, mime_type, ancho, alto)
                             VALUES ($n, $u, $c, $m, $w, $h)",
                ("$n", Path.GetFileName(ruta)), ("$u", uso),
                ("$c", imagen.Value.bytes), ("$m", imagen.Value.mime),
                ("$w", imagen.Value.w), ("$h", imagen.Value.h));
            // The insert does not set uuid, so it is read back from the new row by its id to build
            // the "media:" reference.
            var id = Db.LastInsertId(cn);
            var uuid = Db.Scalar<string>(cn, "SELECT uuid FROM tienda_web_media WHERE id = $id", ("$id", id)) ?? "";
            return (MarcaMedia + uuid, null);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("TiendaWeb.GuardarMedia", ex);
            return (null, "No se pudo guardar la imagen: " + ex.Message);
        }
    }

    /// Imagen que está hoy en la tienda (referencia "media:uuid"), para la vista previa.
    public static Bitmap? VistaMedia(string referencia, int ancho = 240)
    {
        // References without the media prefix, such as "assets/..." paths, are not looked up here;
        // VistaDeLaTienda handles those.
        if (!referencia.StartsWith(MarcaMedia, StringComparison.Ordinal)) return null;
        try
        {
            using var cn = Db.Open();
            // The CAST makes the column come back as a byte array, and the slice after the prefix
            // is the uuid.
            var b = Db.Query(cn, "SELECT CAST(contenido AS BLOB) AS c FROM tienda_web_media WHERE uuid = $u AND borrado = 0",
                ("$u", referencia[MarcaMedia.Length..])).FirstOrDefault()?["c"] as byte[];
            // The bytes go to Imagenes.Decodificar as base64 text, together with the requested
            // width. An empty blob or any error gives null.
            return b == null || b.Length == 0 ? null : Imagenes.Decodificar(Convert.ToBase64String(b), ancho);
        }
        catch { return null; }
    }

    /// Vista previa de una imagen YA publicada en el sitio (referencia "assets/...").
    /// Se pide a la tienda en línea y se cachea en memoria.
    private static readonly ConcurrentDictionary<string, byte[]> FotosTienda = new();

    /// <summary>
    /// Downloaded bytes are kept in FotosTienda, keyed by the exact path, for the life of the
    /// process. Two simultaneous misses on the same path may both download, and the later write
    /// wins.
    /// </summary>
    public static async Task<Bitmap?> VistaDeLaTienda(string ruta, int ancho = 320)
    {
        // Only relative paths under "assets/" without ".." are fetched, so the request stays
        // beneath the store's base address.
        if (!ruta.StartsWith("assets/", StringComparison.Ordinal) || ruta.Contains("..")) return null;
        try
        {
            if (!FotosTienda.TryGetValue(ruta, out var bytes))
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                bytes = await http.GetByteArrayAsync(UrlTienda + ruta);
                FotosTienda[ruta] = bytes;
            }
            return Imagenes.Decodificar(Convert.ToBase64String(bytes), ancho);
        }
        catch { return null; }
    }

    public static void EliminarMedia(string referencia)
    {
        // The media row is marked deleted by uuid whatever its current state. Database errors are
        // not caught here and reach the caller.
        if (!referencia.StartsWith(MarcaMedia, StringComparison.Ordinal)) return;
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE tienda_web_media SET borrado = 1, contenido = NULL WHERE uuid = $u",
            ("$u", referencia[MarcaMedia.Length..]));
    }

    // ============================================================= productos web

    public static List<ProductoWeb> ProductosWeb(string buscar, bool soloEnLinea = true, bool soloConFoto = false)
    {
        // At most the first five space-separated words are used; an empty or null search adds no
        // text filter.
        var palabras = (buscar ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(5).ToArray();
        // Each word must appear in the product name, the code or the web name, and all the words
        // must match. Only the parameter indexes enter the SQL; for example, "taza roja" binds $q0
        // = "taza" and $q1 = "roja".
        var filtroTexto = string.Join(" AND ", palabras.Select((_, i) =>
            $"(p.nombre LIKE '%' || $q{i} || '%' OR p.codigo LIKE '%' || $q{i} || '%' OR IFNULL(w.nombre_web,'') LIKE '%' || $q{i} || '%')"));
        var parametros = palabras.Select((p, i) => ($"$q{i}", (object)p)).ToList();

        using var cn = Db.Open();
        // Products without a web record count as not featured with order 0. Featured products come
        // first, then ascending orden, then name. When a record is missing, FichaId is 0 and
        // Publicado defaults to true.
        return Db.Query(cn, $@"
            SELECT p.id, p.codigo, p.nombre, p.precio_venta, p.venta_online, IFNULL(c.nombre,'') AS categoria,
                   EXISTS (SELECT 1 FROM productos_imagenes i WHERE i.producto_id = p.id AND i.borrado = 0) AS foto,
                   w.id AS ficha_id, w.nombre_web, w.descripcion_corta, w.destacado, w.orden, w.etiquetas, w.publicado, w.ventas_90d
              FROM productos p
              LEFT JOIN categorias c ON c.id = p.categoria_id
              LEFT JOIN tienda_productos_web w ON w.producto_id = p.id AND w.borrado = 0
             WHERE p.borrado = 0 AND p.activo = 1 {(soloEnLinea ? "AND p.venta_online = 1" : "")}
               {(soloConFoto ? "AND EXISTS (SELECT 1 FROM productos_imagenes i WHERE i.producto_id = p.id AND i.borrado = 0)" : "")}
               {(filtroTexto.Length > 0 ? "AND " + filtroTexto : "")}
             ORDER BY IFNULL(w.destacado,0) DESC, IFNULL(w.orden,0), p.nombre", parametros.ToArray())
            .Select(f => new ProductoWeb
            {
                ProductoId = (long)f["id"],
                FichaId = f["ficha_id"] == null ? 0 : Convert.ToInt64(f["ficha_id"]),
                Codigo = f["codigo"] as string ?? "",
                Nombre = f["nombre"] as string ?? "",
                Categoria = f["categoria"] as string ?? "",
                Precio = Convert.ToDouble(f["precio_venta"] ?? 0.0),
                VentaOnline = Convert.ToInt64(f["venta_online"] ?? 0L) == 1,
                TieneFoto = Convert.ToInt64(f["foto"] ?? 0L) == 1,
                NombreWeb = f["nombre_web"] as string ?? "",
                DescripcionCorta = f["descripcion_corta"] as string ?? "",
                Destacado = f["destacado"] != null && Convert.ToInt64(f["destacado"]) == 1,
                Orden = f["orden"] == null ? 0 : (int)Convert.ToInt64(f["orden"]),
                Etiquetas = f["etiquetas"] as string ?? "",
                Publicado = f["publicado"] == null || Convert.ToInt64(f["publicado"]) == 1,
                Ventas90d = f["ventas_90d"] == null ? 0 : (int)Convert.ToInt64(f["ventas_90d"])
            }).ToList();
    }

    public static string? GuardarProductoWeb(ProductoWeb p)
    {
        try
        {
            using var cn = Db.Open();
            // MIN(id) also counts deleted records, so a product with any earlier record is updated
            // and revived rather than given a new one. A result of 0 means the product has no
            // record.
            var idActual = Db.Scalar<long>(cn, "SELECT IFNULL(MIN(id),0) FROM tienda_productos_web WHERE producto_id = $p",
                ("$p", p.ProductoId));
            var datos = new[]
            {
                ("$p", p.ProductoId), ("$n", p.NombreWeb.Trim()), ("$d", p.DescripcionCorta.Trim()),
                ("$f", p.Destacado ? 1 : 0), ("$o", p.Orden), ("$e", p.Etiquetas.Trim()),
                ("$u", (object)(p.Publicado ? 1 : 0))
            };
            // The UPDATE matches on producto_id, so every record for that product receives the
            // same trimmed values.
            if (idActual == 0)
                Db.Execute(cn, @"INSERT INTO tienda_productos_web (producto_id, nombre_web, descripcion_corta, destacado, orden, etiquetas, publicado)
                                 VALUES ($p, $n, $d, $f, $o, $e, $u)", datos);
            else
                Db.Execute(cn, @"UPDATE tienda_productos_web SET nombre_web = $n, descripcion_corta = $d, destacado = $f, orden = $o,
                                        etiquetas = $e, publicado = $u, borrado = 0 WHERE producto_id = $p", datos);
            return null;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("TiendaWeb.GuardarProductoWeb", ex);
            return "No se pudo guardar la ficha web: " + ex.Message;
        }
    }

    /// Calcula las unidades vendidas en los últimos 90 días (boletas y facturas no
    /// anuladas) y las anota en la ficha web de cada producto en línea.
    public static (int Fichas, string? Error) RecalcularMasVendidos()
    {
        try
        {
            using var cn = Db.Open();
            // Sales are counted from non-deleted BOLETA and FACTURA documents that are not ANULADO
            // after trimming and upper-casing, dated within 90 days of SQLite's current date. The
            // summed quantities are rounded and then made integers.
            var vendidos = Db.Query(cn, @"
                SELECT d.producto_id, CAST(ROUND(SUM(d.cantidad)) AS INTEGER) AS n
                  FROM ventas_detalles d JOIN ventas v ON v.id = d.venta_id
                 WHERE v.borrado = 0 AND v.tipo_documento IN ('BOLETA','FACTURA')
                   AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                   AND v.fecha >= date('now','-90 days')
                 GROUP BY d.producto_id")
                .ToDictionary(f => Convert.ToInt64(f["producto_id"]), f => (int)Convert.ToInt64(f["n"]));

            // Counts the records actually inserted or updated; this is the number returned.
            var cambios = 0;
            using var tx = cn.BeginTransaction();
            // Every non-deleted product sold online is visited, with its stored count read as 0
            // when it has no web record.
            foreach (var f in Db.Query(cn, @"SELECT p.id, IFNULL(w.ventas_90d, 0) AS actual, w.id AS ficha
                                              FROM productos p LEFT JOIN tienda_productos_web w ON w.producto_id = p.id AND w.borrado = 0
                                             WHERE p.borrado = 0 AND p.venta_online = 1"))
            {
                var id = (long)f["id"];
                var nuevo = vendidos.TryGetValue(id, out var n) ? n : 0;
                // An unchanged count is skipped, so repeated runs without new sales report 0
                // changes.
                if (nuevo == (int)Convert.ToInt64(f["actual"])) continue;
                // A missing record is created only when there are sales. Example: product 7 sold 3
                // units and has no record, so a row with ventas_90d = 3 is inserted. Product 8
                // stored 5 and has no sales now, so it is updated to 0.
                if (f["ficha"] == null)
                {
                    if (nuevo == 0) continue;
                    Db.Execute(cn, "INSERT INTO tienda_productos_web (producto_id, ventas_90d) VALUES ($p, $n)",
                        ("$p", id), ("$n", nuevo));
                }
                else
                    Db.Execute(cn, "UPDATE tienda_productos_web SET ventas_90d = $n WHERE id = $id",
                        ("$n", nuevo), ("$id", f["ficha"]!));
                cambios++;
            }
            tx.Commit();
            return (cambios, null);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("TiendaWeb.RecalcularMasVendidos", ex);
            return (0, "No se pudo recalcular: " + ex.Message);
        }
    }

    // ============================================================= categorías web

    /// Categorías y subcategorías activas, ordenadas por nombre, con su ficha web.
    public static List<CategoriaWeb> CategoriasWeb()
    {
        using var cn = Db.Open();
        // All live web records are loaded once, and each category or subcategory is matched
        // against them in memory.
        var fichas = Db.Query(cn, @"SELECT id, categoria_id, subcategoria_id, orden, descripcion_web, CAST(imagen AS BLOB) AS imagen
                                     FROM tienda_categorias_web WHERE borrado = 0");
        CategoriaWeb Armar(long cat, long sub, string nombre, string padre, bool online)
        {
            // A subcategory matches on subcategoria_id. A category requires a null
            // subcategoria_id, so a subcategory's record never stands in for its parent. The first
            // match wins.
            var f = fichas.FirstOrDefault(x => sub > 0
                ? x["subcategoria_id"] != null && Convert.ToInt64(x["subcategoria_id"]) == sub
                : x["subcategoria_id"] == null && x["categoria_id"] != null && Convert.ToInt64(x["categoria_id"]) == cat);
            // With no record, FichaId is 0, Orden is 0, the description is empty and Imagen is
            // null; FichaId 0 later tells GuardarCategoriaWeb to insert.
            return new CategoriaWeb
            {
                FichaId = f == null ? 0 : (long)f["id"],
                CategoriaId = cat, SubcategoriaId = sub, Nombre = nombre, Padre = padre, VentaOnline = online,
                Orden = f == null ? 0 : (int)Convert.ToInt64(f["orden"]),
                DescripcionWeb = f?["descripcion_web"] as string ?? "",
                Imagen = f?["imagen"] as byte[]
            };
        }
        var lista = new List<CategoriaWeb>();
        // Each category is followed by its own subcategories, both sorted by name. Padre holds the
        // parent's name for subcategories and "" for categories. The subcategories are fetched
        // with one query per category.
        foreach (var cat in Db.Query(cn, "SELECT id, nombre, venta_online FROM categorias WHERE borrado = 0 AND activo = 1 ORDER BY nombre"))
        {
            var catId = (long)cat["id"];
            lista.Add(Armar(catId, 0, cat["nombre"] as string ?? "", "", Convert.ToInt64(cat["venta_online"] ?? 0L) == 1));
            foreach (var sub in Db.Query(cn, "SELECT id, nombre, venta_online FROM subcategorias WHERE borrado = 0 AND activo = 1 AND categoria_id = $c ORDER BY nombre", ("$c", catId)))
                lista.Add(Armar(catId, (long)sub["id"], sub["nombre"] as string ?? "", cat["nombre"] as string ?? "", Convert.ToInt64(sub["venta_online"] ?? 0L) == 1));
        }
        return lista;
    }

    public static string? GuardarCategoriaWeb(CategoriaWeb c, string? rutaImagen, bool quitarImagen)
    {
        try
        {
            // The existing image is kept unless quitarImagen clears it. A new file overrides both,
            // so choosing a file wins even when removal is also requested.
            byte[]? imagen = c.Imagen;
            // mime_type is written as image/jpeg unless a new file supplies its own.
            var mime = "image/jpeg";
            if (quitarImagen) imagen = null;
            if (!string.IsNullOrWhiteSpace(rutaImagen))
            {
                var r = Imagenes.ComprimirGrande(rutaImagen, 1200, 409600);
                if (r == null) return "Formato de imagen no válido. Se aceptan JPG, PNG, GIF o WebP.";
                imagen = r.Value.bytes;
                mime = r.Value.mime;
            }
            using var cn = Db.Open();
            var datos = new[]
            {
                ("$c", c.CategoriaId), ("$s", c.SubcategoriaId > 0 ? c.SubcategoriaId : DBNull.Value),
                ("$o", c.Orden), ("$d", c.DescripcionWeb.Trim()),
                ("$i", imagen != null ? imagen : DBNull.Value), ("$m", (object)mime)
            };
            // FichaId 0 inserts a record. Otherwise the record is updated by id, with $id appended
            // to the shared parameters, and its borrado flag is cleared.
            if (c.FichaId == 0)
                Db.Execute(cn, @"INSERT INTO tienda_categorias_web (categoria_id, subcategoria_id, orden, descripcion_web, imagen, mime_type)
                                 VALUES ($c, $s, $o, $d, $i, $m)", datos);
            else
                Db.Execute(cn, @"UPDATE tienda_categorias_web SET categoria_id = $c, subcategoria_id = $s, orden = $o, descripcion_web = $d,
                                        imagen = $i, mime_type = $m, borrado = 0 WHERE id = $id", datos.Append(("$id", c.FichaId)).ToArray());
            return null;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("TiendaWeb.GuardarCategoriaWeb", ex);
            return "No se pudo guardar: " + ex.Message;
        }
    }

    // ============================================================= colecciones (destacadas)

    public static List<ColeccionWeb> Colecciones()
    {
        using var cn = Db.Open();
        // Collections are sorted by orden, then name, and a null activo reads as active.
        var lista = Db.Query(cn, "SELECT id, nombre, activo, orden FROM tienda_colecciones WHERE borrado = 0 ORDER BY orden, nombre")
            .Select(f => new ColeccionWeb
            {
                Id = (long)f["id"], Nombre = f["nombre"] as string ?? "",
                Activo = Convert.ToInt64(f["activo"] ?? 1L) == 1, Orden = (int)Convert.ToInt64(f["orden"] ?? 0L)
            }).ToList();
        // The products of each collection are loaded with a separate query, in item order and then
        // by item id.
        foreach (var c in lista)
            c.Productos = Db.Query(cn, @"SELECT i.producto_id, p.nombre FROM tienda_coleccion_items i JOIN productos p ON p.id = i.producto_id
                                          WHERE i.coleccion_id = $c ORDER BY i.orden, i.id", ("$c", c.Id))
                .Select(f => (Convert.ToInt64(f["producto_id"]), f["nombre"] as string ?? "")).ToList();
        return lista;
    }

    public static string? GuardarColeccion(ColeccionWeb c)
    {
        // A blank name is rejected before any database work.
        if (c.Nombre.Trim().Length == 0) return "La colección necesita un nombre.";
        try
        {
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            var id = c.Id;
            if (id == 0)
            {
                Db.Execute(cn, "INSERT INTO tienda_colecciones (nombre, activo, orden) VALUES ($n, $a, $o)",
                    ("$n", c.Nombre.Trim()), ("$a", c.Activo ? 1 : 0), ("$o", c.Orden));
                // The id of a new collection comes from the insert and is used for its items
                // below.
                id = Db.LastInsertId(cn);
            }
            else
                Db.Execute(cn, "UPDATE tienda_colecciones SET nombre = $n, activo = $a, orden = $o, borrado = 0 WHERE id = $id",
                    ("$n", c.Nombre.Trim()), ("$a", c.Activo ? 1 : 0), ("$o", c.Orden), ("$id", id));
            // The item list is replaced wholesale. Duplicate products keep their first position,
            // and the order is renumbered from 1. Example: [(5,a),(9,b),(5,a)] stores product 5 as
            // 1 and product 9 as 2.
            Db.Execute(cn, "DELETE FROM tienda_coleccion_items WHERE coleccion_id = $c", ("$c", id));
            var orden = 0;
            foreach (var (productoId, _) in c.Productos.DistinctBy(x => x.Item1))
                Db.Execute(cn, "INSERT INTO tienda_coleccion_items (coleccion_id, producto_id, orden) VALUES ($c, $p, $o)",
                    ("$c", id), ("$p", productoId), ("$o", ++orden));
            // actualizado_en is cleared on every save, including saves that changed nothing.
            Db.Execute(cn, "UPDATE tienda_colecciones SET actualizado_en = NULL WHERE id = $id", ("$id", id));
            // The header, the item deletion and the reinserts are committed together.
            tx.Commit();
            return null;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("TiendaWeb.GuardarColeccion", ex);
            return "No se pudo guardar la colección: " + ex.Message;
        }
    }

    public static string? EliminarColeccion(long id)
    {
        try
        {
            using var cn = Db.Open();
            // Deleting also deactivates the collection; its item rows are left in place.
            Db.Execute(cn, "UPDATE tienda_colecciones SET borrado = 1, activo = 0 WHERE id = $id", ("$id", id));
            return null;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("TiendaWeb.EliminarColeccion", ex);
            return "No se pudo eliminar: " + ex.Message;
        }
    }

    /// Búsqueda de productos en línea para agregarlos a una colección.
    public static List<(long Id, string Nombre)> BuscarProductosEnLinea(string texto, int tope = 30)
    {
        using var cn = Db.Open();
        // The whole trimmed text is matched as one substring against name or code, with at most
        // tope rows returned. Empty text matches every online product, up to the limit.
        return Db.Query(cn, @"SELECT id, nombre FROM productos WHERE borrado = 0 AND activo = 1 AND venta_online = 1
                              AND (nombre LIKE '%' || $q || '%' OR codigo LIKE '%' || $q || '%') ORDER BY nombre LIMIT $n",
            ("$q", (texto ?? "").Trim()), ("$n", tope))
            .Select(f => ((long)f["id"], f["nombre"] as string ?? "")).ToList();
    }
}
