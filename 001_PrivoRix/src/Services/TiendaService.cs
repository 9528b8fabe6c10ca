/*
 * Turns stored store codes into Spanish screen labels and runs the administration side of the
 * online store against the local SQLite database through Db. It covers the single-row settings
 * tables, banners, shipping options, orders with their lines, history and attachments, and a
 * per-user counter of unseen orders. Each public method opens its own connection. Most write
 * methods catch exceptions, log them with Bitacora.Escribir and return a Spanish message, with
 * null meaning success. Removal usually sets a borrado flag that the listings filter on. Order
 * changes are recorded through Anotar, and RegistrarVenta links a paid order to a sale built by
 * VentaService.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Gestión de la tienda en línea desde el PC: apariencia, envíos, banners y pedidos.
/// </summary>
public static class TiendaService
{
    /// <summary>
    /// CambiarEstadoLogistico accepts only these keys, matched exactly and case-sensitively by
    /// Contains. "fallido" has a label in EtiquetaLogistica but is not in this list, so it cannot
    /// be set from here.
    /// </summary>
    public static readonly string[] EstadosLogisticos =
        { "pendiente", "en_preparacion", "enviado", "entregado", "cancelado" };

    /// <summary>
    /// Chilean culture used by Pesos for digit grouping and by FechaCorta for parsing and
    /// formatting. Config values deliberately use the invariant culture instead.
    /// </summary>
    static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// Tope de adjuntos: 8 MB.
    /// </summary>
    public const long TopeAdjunto = 8 * 1024 * 1024;

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 1234.5 becomes 1234 and 1235.5 becomes
    /// 1236. With es-CL grouping, 1234567.6 prints as "$1.234.568".
    /// </summary>
    public static string Pesos(double v) => "$" + Math.Round(v).ToString("#,##0", Cl);

    public static string FechaCorta(string? iso)
    {
        // Null or blank input gives an empty cell, not a placeholder.
        if (string.IsNullOrWhiteSpace(iso)) return "";
        // Text that cannot be parsed is returned unchanged, so the caller always gets something to
        // show. Parsing uses es-CL rules, which read ambiguous numeric forms day-first.
        if (!DateTime.TryParse(iso, Cl, DateTimeStyles.None, out var f)) return iso;
        return f.ToString("dd-MM-yyyy HH:mm", Cl);
    }

    /// <summary>
    /// Lowercasing makes "PAID" and "paid" equivalent. Unlike the other Etiqueta methods, unknown
    /// or null values become "Sin información" rather than a Titulo-cased copy of the code.
    /// </summary>
    public static string EtiquetaPago(string? estado) => (estado ?? "").ToLowerInvariant() switch
    {
        "paid" => "Pagado",
        "pending" => "Pendiente",
        "failed" => "Rechazado",
        "refunded" => "Reembolsado",
        _ => "Sin información"
    };

    /// <summary>
    /// Unknown keys fall back to Titulo, so "en_ruta" shows as "En ruta". A null value ends up as
    /// an empty string.
    /// </summary>
    public static string EtiquetaLogistica(string? estado) => (estado ?? "").ToLowerInvariant() switch
    {
        "pendiente" => "Pendiente",
        "en_preparacion" => "En preparación",
        "enviado" => "Enviado",
        "entregado" => "Entregado",
        "cancelado" => "Cancelado",
        "fallido" => "Intento fallido",
        _ => Titulo(estado)
    };

    /// <summary>
    /// Covers the general order state, which is separate from payment and logistics. MarcarPagado
    /// writes "pagado" and AnularPedido writes "anulado" here. Unlisted values are Titulo-cased.
    /// </summary>
    public static string EtiquetaEstado(string? estado) => (estado ?? "").ToLowerInvariant() switch
    {
        "nuevo" => "Nuevo",
        "pendiente" => "Pendiente",
        "procesado" => "Procesado",
        "completado" => "Completado",
        "pagado" => "Pagado",
        "pago_rechazado" => "Pago rechazado",
        "anulado" => "Anulado",
        _ => Titulo(estado)
    };

    /// <summary>
    /// El historial guarda claves internas (<c>estado_logistico:enviado</c>); al
    /// leerlo se traducen a la etiqueta que ve el cliente.
    /// </summary>
    public static string EtiquetaHistorial(string? estado)
    {
        // The key is trimmed before the prefix test, and the test ignores case, so "
        // ESTADO_LOGISTICO:enviado" still matches.
        var clave = (estado ?? "").Trim();
        if (clave.StartsWith("estado_logistico:", StringComparison.OrdinalIgnoreCase))
            return "Estado logístico: " + EtiquetaLogistica(clave["estado_logistico:".Length..]);
        // The two sale events come from RegistrarVenta. Anything else, such as "pagado" or
        // "anulado", is treated as a general order state.
        return clave.ToLowerInvariant() switch
        {
            "venta_registrada" => "Venta registrada",
            "venta_desvinculada" => "Venta desvinculada",
            _ => EtiquetaEstado(clave)
        };
    }

    /// <summary>
    /// El detalle guarda un nombre interno ("credit_card"); si falta, el código.
    /// </summary>
    public static string EtiquetaMedioPago(string? metodo, string? detalle)
    {
        // The detail wins over the method. For example, method "webpay" with detail "debit_card"
        // shows "Tarjeta de débito". MarcarPagado stores readable detail text such as
        // "Transferencia bancaria", which matches no key and comes back Titulo-cased, looking the
        // same.
        var det = NombreMetodo(detalle);
        if (det.Length > 0) return det;
        // Both values empty gives "Sin información". NombreMetodo returns "" for blank input
        // precisely so this fallback can trigger.
        var m = NombreMetodo(metodo);
        return m.Length > 0 ? m : "Sin información";
    }

    internal static string NombreMetodo(string? t)
    {
        // Trimming and lowercasing let " Credit_Card " match the "credit_card" key.
        var m = (t ?? "").Trim().ToLowerInvariant();
        // Unlisted codes containing "card", such as "prepaid_card", collapse to "Tarjeta". Other
        // codes are Titulo-cased from the lowercased text, so "otro_medio" shows as "Otro medio".
        return m switch
        {
            "" => "",
            "card" => "Tarjeta",
            "credit_card" => "Tarjeta de crédito",
            "debit_card" => "Tarjeta de débito",
            "transfer" => "Transferencia",
            "bank_transfer" => "Transferencia bancaria",
            "cash" => "Efectivo",
            "webpay" => "Webpay",
            "paypal" => "PayPal",
            "mercadopago" => "Mercado Pago",
            _ => m.Contains("card") ? "Tarjeta" : Titulo(m)
        };
    }

    /// <summary>
    /// These are the same four types that GuardarOpcionEnvio keeps. "cod" and "pay_on_delivery"
    /// share one label, and any other type is Titulo-cased.
    /// </summary>
    public static string EtiquetaTipoEnvio(string? tipo) => (tipo ?? "").ToLowerInvariant() switch
    {
        "pickup" => "Retiro en tienda",
        "flat" => "Despacho con costo fijo",
        "cod" => "Pago contra entrega",
        "pay_on_delivery" => "Pago contra entrega",
        _ => Titulo(tipo)
    };

    static string Titulo(string? t)
    {
        // Underscores become spaces before trimming, so a leading or trailing underscore is also
        // dropped.
        var s = (t ?? "").Replace('_', ' ').Trim();
        // Only the first character is uppercased with es-CL rules, and the rest is kept as is. For
        // example, "en_ruta" becomes "En ruta" and "ABC_x" becomes "ABC x".
        return s.Length == 0 ? "" : char.ToUpper(s[0], Cl) + s[1..];
    }

    // ---------- Configuración ----------

    /// <summary>
    /// Lee <c>tienda_config</c> completa. Los valores numéricos vienen como texto
    /// con punto decimal.
    /// </summary>
    public static Dictionary<string, string> LeerConfig()
    {
        // Settings live in one row with id 1. The INSERT OR IGNORE creates that row with column
        // defaults on first use and does nothing afterwards.
        using var cn = Db.Open();
        Db.Execute(cn, "INSERT OR IGNORE INTO tienda_config (id) VALUES (1)");
        // SELECT * means every column becomes a key, so new columns appear in the map without code
        // changes here.
        var dict = Db.Query(cn, "SELECT * FROM tienda_config WHERE id = 1").FirstOrDefault();
        // Keys are case-insensitive, so callers can ask for a column in any casing.
        var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // With no row, the caller gets an empty map, so lookups must tolerate missing keys.
        if (dict == null) return m;
        // Numbers are written with the invariant culture, so 1500.5 becomes "1500.5" and not
        // "1500,5", and callers must parse them back the same way. A NULL column becomes "".
        foreach (var (k, v) in dict)
            m[k] = v switch
            {
                null => "",
                double d => d.ToString(CultureInfo.InvariantCulture),
                long l => l.ToString(CultureInfo.InvariantCulture),
                _ => v.ToString() ?? ""
            };
        return m;
    }

    /// <summary>
    /// Guarda sólo las claves que existan realmente como columnas de la
    /// configuración y devuelve el error si lo hubo.
    /// </summary>
    public static string? GuardarConfig(IDictionary<string, string> valores)
    {
        // An empty input returns success without opening the database.
        if (valores.Count == 0) return null;
        try
        {
            using var cn = Db.Open();
            // Ensures row 1 exists, so the UPDATE below has a row to change.
            Db.Execute(cn, "INSERT OR IGNORE INTO tienda_config (id) VALUES (1)");
            var existentes = Db.Query(cn, "PRAGMA table_info(tienda_config)")
                               .Select(f => (string)f["name"]!)
                               .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var sets = new List<string>();
            var ps = new List<(string, object?)>();
            int i = 0;
            foreach (var (k, v) in valores)
            {
                // Keys that are not columns, and the id key, are silently skipped. Only names that
                // come from the schema are concatenated into the SQL, and the values travel as
                // parameters.
                if (!existentes.Contains(k) || k.Equals("id", StringComparison.OrdinalIgnoreCase)) continue;
                // Parameters are numbered in input order: $p0, $p1 and so on.
                var p = "$p" + i++;
                sets.Add(k + " = " + p);
                // A blank value for a column ending in "_id" is stored as NULL, so an empty
                // reference is not saved as "". Other null values are stored as "".
                ps.Add((p, k.EndsWith("_id", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(v) ? null : v ?? ""));
            }
            // When every key was filtered out, nothing is written and the result is still success.
            if (sets.Count == 0) return null;
            Db.Execute(cn, "UPDATE tienda_config SET " + string.Join(", ", sets) + " WHERE id = 1", ps.ToArray());
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.GuardarConfig", ex); return "No se pudo guardar: " + ex.Message; }
    }

    // ---------- Banners ----------

    public static List<BannerTienda> Banners()
    {
        using var cn = Db.Open();
        // CAST to BLOB makes the image come back as byte[] for Contenido. Rows are sorted by
        // orden, then id, so equal orden values keep a stable order. A missing mime type is
        // assumed to be image/jpeg, and activo counts as active only when it equals 1.
        return Db.Query(cn,
                "SELECT id, nombre, link, titulo, texto, activo, orden, mime_type,\n" +
                "                                     CAST(contenido AS BLOB) AS contenido\n" +
                "                                FROM tienda_banners WHERE borrado = 0\n" +
                "                               ORDER BY orden ASC, id ASC")
            .Select(f => new BannerTienda
            {
                Id = (long)f["id"]!,
                Nombre = f["nombre"] as string ?? "",
                Link = f["link"] as string ?? "",
                Titulo = f["titulo"] as string ?? "",
                Texto = f["texto"] as string ?? "",
                Activo = Convert.ToInt64(f["activo"]) == 1,
                Orden = (int)Convert.ToInt64(f["orden"]),
                MimeType = f["mime_type"] as string ?? "image/jpeg",
                Contenido = f["contenido"] as byte[]
            }).ToList();
    }

    /// <summary>
    /// Comprime una imagen con <see cref="Imagenes.Comprimir"/> y devuelve sus bytes.
    /// </summary>
    public static byte[]? ComprimirImagen(string ruta)
    {
        // Imagenes.Comprimir returns a nullable result carrying base64 text. A null result,
        // meaning the image could not be processed, is passed on as null.
        var c = Imagenes.Comprimir(ruta);
        // The base64 text is decoded back into raw bytes for the caller.
        return c is null ? null : Convert.FromBase64String(c.Value.base64);
    }

    /// <summary>
    /// Guarda un banner nuevo comprimido con <see cref="Imagenes.ComprimirGrande"/>,
    /// con un lado máximo de 1600 px y un tope de 700 KB.
    /// </summary>
    public static string? GuardarBanner(string ruta, string link, int posicion, bool activo,
                                        string titulo = "", string texto = "")
    {
        try
        {
            // Checking the file first gives a clear message instead of a logged exception.
            if (!File.Exists(ruta)) return "No se encontró el archivo.";
            // Banners use the larger compressor with a 1600 px longest side and a 700 KB budget.
            // ActualizarBanner repeats these same limits.
            var comp = Imagenes.ComprimirGrande(ruta, ladoMaximo: 1600, maxBytes: 700 * 1024);
            // A null result from the compressor is reported as an unsupported format.
            if (comp is null) return "Formato de imagen no válido. Se aceptan JPG, PNG, GIF o WebP.";
            using var cn = Db.Open();
            // A positive posicion is used as given, even if another banner already has it, and the
            // id breaks the tie. Otherwise the banner goes last among non-deleted banners. For
            // example, orden values 1, 2 and 5 give 6, and no banners gives 1.
            var orden = posicion > 0 ? posicion
                : (int)Db.Scalar<long>(cn, "SELECT IFNULL(MAX(orden),0) + 1 FROM tienda_banners WHERE borrado = 0");
            // Only the file name, not the full path, is stored as nombre. Link, title and text are
            // trimmed before saving.
            Db.Execute(cn,
                "INSERT INTO tienda_banners (nombre, contenido, mime_type, orden, link, activo, titulo, texto)\n" +
                "                             VALUES ($n, $c, $m, $o, $l, $a, $t, $x)",
                ("$n", Path.GetFileName(ruta)), ("$c", comp.Value.bytes), ("$m", comp.Value.mime),
                ("$o", orden), ("$l", link.Trim()), ("$a", activo ? 1 : 0),
                ("$t", titulo.Trim()), ("$x", texto.Trim()));
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.GuardarBanner", ex); return "No se pudo guardar el banner: " + ex.Message; }
    }

    /// <summary>
    /// The image is optional. Without a path, the stored image, its mime type and its name stay
    /// untouched, and orden is never changed here.
    /// </summary>
    public static string? ActualizarBanner(long id, string link, bool activo,
                                           string? rutaImagen = null, string titulo = "", string texto = "")
    {
        try
        {
            using var cn = Db.Open();
            if (!string.IsNullOrWhiteSpace(rutaImagen))
            {
                // The same compression limits as GuardarBanner apply, and an unreadable image
                // aborts before anything is written.
                var comp = Imagenes.ComprimirGrande(rutaImagen, ladoMaximo: 1600, maxBytes: 700 * 1024);
                if (comp is null) return "Formato de imagen no válido. Se aceptan JPG, PNG, GIF o WebP.";
                Db.Execute(cn,
                    "UPDATE tienda_banners SET link = $l, activo = $a, contenido = $c, titulo = $t, texto = $x,\n" +
                    "                                        mime_type = $m, nombre = $n WHERE id = $id",
                    ("$l", link.Trim()), ("$a", activo ? 1 : 0), ("$c", comp.Value.bytes),
                    ("$t", titulo.Trim()), ("$x", texto.Trim()),
                    ("$m", comp.Value.mime), ("$n", Path.GetFileName(rutaImagen)), ("$id", id));
            }
            else
            {
                // Text-only update, used when no new image was chosen.
                Db.Execute(cn, "UPDATE tienda_banners SET link = $l, activo = $a, titulo = $t, texto = $x WHERE id = $id",
                    ("$l", link.Trim()), ("$a", activo ? 1 : 0),
                    ("$t", titulo.Trim()), ("$x", texto.Trim()), ("$id", id));
            }
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.ActualizarBanner", ex); return "No se pudo guardar el banner: " + ex.Message; }
    }

    public static string? EliminarBanner(long id)
    {
        try
        {
            using var cn = Db.Open();
            // Soft delete: the row stays but loses its image bytes and is deactivated. Banners
            // hides it through borrado = 0. Other banners keep their orden, and any gap is
            // harmless because only relative order matters.
            Db.Execute(cn, "UPDATE tienda_banners SET borrado = 1, activo = 0, contenido = NULL WHERE id = $id", ("$id", id));
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.EliminarBanner", ex); return "No se pudo eliminar el banner: " + ex.Message; }
    }

    public static void MoverBanner(long id, int paso)
    {
        using var cn = Db.Open();
        // Ids are read in the same order Banners displays, so positions here match what the user
        // sees.
        var orden = Db.Query(cn, "SELECT id FROM tienda_banners WHERE borrado = 0 ORDER BY orden ASC, id ASC")
                      .Select(f => (long)f["id"]!).ToList();
        // The banner is swapped with the one paso places away. For example, ids [4, 7, 9] with id
        // 9 and paso -1 give i = 2 and j = 1, so the list becomes [4, 9, 7].
        var i = orden.IndexOf(id);
        var j = i + paso;
        // An unknown id or a move past either end does nothing.
        if (i < 0 || j < 0 || j >= orden.Count) return;
        (orden[i], orden[j]) = (orden[j], orden[i]);
        // After a swap the whole list is renumbered from 1, which also closes gaps left by deleted
        // banners.
        Reordenar(orden);
    }

    /// <summary>Reescribe el orden de los banners según la lista recibida.</summary>
    public static void Reordenar(IReadOnlyList<long> ids)
    {
        using var cn = Db.Open();
        // Each id gets its 1-based position in the list, one UPDATE per row. Banners not in the
        // list keep their old orden.
        for (int i = 0; i < ids.Count; i++)
            Db.Execute(cn, "UPDATE tienda_banners SET orden = $o WHERE id = $id",
                ("$o", i + 1), ("$id", ids[i]));
    }

    // ---------- Envíos ----------

    public static double CompraMinimaPagada()
    {
        using var cn = Db.Open();
        // Creates the single shipping-settings row on first use, so the scalar read below has a
        // row.
        Db.Execute(cn, "INSERT OR IGNORE INTO tienda_envio_config (id) VALUES (1)");
        // Minimum purchase for paid shipping, as set by GuardarCompraMinima, which never stores a
        // negative value.
        return Db.Scalar<double>(cn, "SELECT min_purchase_paid FROM tienda_envio_config WHERE id = 1");
    }

    public static List<OpcionEnvio> OpcionesEnvio()
    {
        using var cn = Db.Open();
        // Only non-deleted options are read, sorted by sort_order, then id. A NULL type reads as
        // "flat", NULL amounts read as 0, and a NULL delivery product stays null. Flags count as
        // true only when they equal 1.
        var lista = Db.Query(cn,
                "SELECT * FROM tienda_envio_options WHERE borrado = 0\n" +
                "                                       ORDER BY sort_order ASC, id ASC")
            .Select(f => new OpcionEnvio
            {
                Id = (long)f["id"]!,
                OptionKey = f["option_key"] as string ?? "",
                Tipo = f["type"] as string ?? "flat",
                Etiqueta = f["label"] as string ?? "",
                Descripcion = f["description"] as string ?? "",
                Costo = Convert.ToDouble(f["cost"] ?? 0d),
                CompraMinima = Convert.ToDouble(f["min_purchase"] ?? 0d),
                EnvioGratisDesde = Convert.ToDouble(f["free_shipping_threshold"] ?? 0d),
                ProductoDespachoId = f["delivery_product_id"] is null ? null
                                     : Convert.ToInt64(f["delivery_product_id"]),
                Activa = Convert.ToInt64(f["active"]) == 1,
                PideDireccion = Convert.ToInt64(f["requires_address"]) == 1,
                Orden = (int)Convert.ToInt64(f["sort_order"])
            }).ToList();
        // Branches are loaded with one extra query per option. Only pickup options have rows here,
        // because GuardarOpcionEnvio clears the branches of every other type.
        foreach (var op in lista)
            op.Sucursales = Db.Query(cn,
                "SELECT branch_id FROM tienda_envio_option_branches WHERE option_id = $o",
                ("$o", op.Id)).Select(f => Convert.ToInt64(f["branch_id"])).ToList();
        return lista;
    }

    /// <summary>
    /// Crea o actualiza una opción y reemplaza sus sucursales. Para retiro en
    /// sucursal, si no se marca ninguna se asignan todas las sucursales activas.
    /// </summary>
    public static string? GuardarOpcionEnvio(OpcionEnvio o)
    {
        // The key comes from OptionKey, or from the label when OptionKey is empty, and is
        // normalized. For example, the label "Retiro Centro" gives "retiro_centro".
        var clave = NormalizarClave(o.OptionKey.Length > 0 ? o.OptionKey : o.Etiqueta);
        // Input made only of symbols or spaces normalizes to an empty key and is rejected.
        if (clave.Length == 0) return "La opción necesita una clave o un nombre.";
        var etiqueta = o.Etiqueta.Trim();
        // A missing label is built from the key, so "retiro_centro" gives "Retiro centro".
        if (etiqueta.Length == 0) etiqueta = Titulo(clave);
        // The type must match exactly, so "Pickup" or any unknown value is saved as "flat".
        var tipo = new[] { "pickup", "flat", "cod", "pay_on_delivery" }.Contains(o.Tipo)
            ? o.Tipo : "flat";
        // Negative amounts are clamped to 0.
        var costo = Math.Max(0, o.Costo);
        var minimo = Math.Max(0, o.CompraMinima);
        var gratisDesde = Math.Max(0, o.EnvioGratisDesde);
        var pideDireccion = o.PideDireccion;
        var productoDespacho = o.ProductoDespachoId;
        // Pay-on-delivery options carry no cost, minimum, free-shipping threshold, address
        // requirement or delivery product. Pickup options only drop the address requirement.
        if (tipo == "cod" || tipo == "pay_on_delivery")
        {
            costo = 0; minimo = 0; gratisDesde = 0;
            pideDireccion = false;
            productoDespacho = null;
        }
        else if (tipo == "pickup")
            pideDireccion = false;

        try
        {
            using var cn = Db.Open();
            // Looks for another option with the same key. IFNULL turns "none" into 0. Soft-deleted
            // options are included, so a deleted option's key stays reserved. For a new option, Id
            // 0 excludes no row.
            var repetida = Db.Scalar<long>(cn,
                "SELECT IFNULL(MIN(id), 0) FROM tienda_envio_options WHERE option_key = $k AND id <> $id",
                ("$k", clave), ("$id", o.Id));
            if (repetida > 0) return "Ya existe una opción de envío con esa clave.";

            var id = o.Id;
            // Id 0 means a new option. Without an explicit position it goes after the highest
            // sort_order, counting deleted rows too.
            if (id == 0)
            {
                var orden = o.Orden > 0 ? o.Orden
                    : (int)Db.Scalar<long>(cn,
                        "SELECT IFNULL(MAX(sort_order),0) + 1 FROM tienda_envio_options");
                Db.Execute(cn,
                    "INSERT INTO tienda_envio_options\n" +
                    "                        (option_key, type, label, description, cost, min_purchase, free_shipping_threshold,\n" +
                    "                         delivery_product_id, active, requires_address, sort_order)\n" +
                    "                        VALUES ($k, $t, $l, $d, $c, $m, $g, $p, $a, $r, $o)",
                    ("$k", clave), ("$t", tipo), ("$l", etiqueta), ("$d", o.Descripcion.Trim()),
                    ("$c", costo), ("$m", minimo), ("$g", gratisDesde),
                    ("$p", (object?)productoDespacho ?? DBNull.Value),
                    ("$a", o.Activa ? 1 : 0), ("$r", pideDireccion ? 1 : 0), ("$o", orden));
                // The new id is needed for the branch rows below.
                id = Db.LastInsertId(cn);
            }
            else
            {
                // The update also clears borrado, so saving a deleted option brings it back.
                // sort_order is not touched on update.
                Db.Execute(cn,
                    "UPDATE tienda_envio_options SET option_key = $k, type = $t, label = $l,\n" +
                    "                                        description = $d, cost = $c, min_purchase = $m, free_shipping_threshold = $g,\n" +
                    "                                        delivery_product_id = $p, active = $a, requires_address = $r, borrado = 0\n" +
                    "                                  WHERE id = $id",
                    ("$k", clave), ("$t", tipo), ("$l", etiqueta), ("$d", o.Descripcion.Trim()),
                    ("$c", costo), ("$m", minimo), ("$g", gratisDesde),
                    ("$p", (object?)productoDespacho ?? DBNull.Value),
                    ("$a", o.Activa ? 1 : 0), ("$r", pideDireccion ? 1 : 0), ("$id", id));
            }

            // Branch links are always wiped first and rebuilt only for pickup, so switching away
            // from pickup drops them.
            Db.Execute(cn, "DELETE FROM tienda_envio_option_branches WHERE option_id = $o", ("$o", id));
            if (tipo == "pickup")
            {
                // Ids of 0 or less and duplicates are dropped. If nothing is left, every active
                // branch at save time is linked, and branches added later are not included
                // automatically.
                var sucursales = o.Sucursales.Where(s => s > 0).Distinct().ToList();
                if (sucursales.Count == 0)
                    sucursales = Db.Query(cn, "SELECT id FROM sucursales WHERE activo = 1 AND borrado = 0")
                                   .Select(f => (long)f["id"]!).ToList();
                foreach (var sucursal in sucursales)
                    Db.Execute(cn, "INSERT INTO tienda_envio_option_branches (option_id, branch_id) VALUES ($o, $b)",
                        ("$o", id), ("$b", sucursal));
            }

            // Si el producto de despacho existe, se mantiene al día con el costo configurado.
            if (productoDespacho is { } pid && pid > 0)
                Db.Execute(cn, "UPDATE productos SET precio_venta = $c WHERE id = $p", ("$c", costo), ("$p", pid));
            // Success also covers a delivery product id with no matching product, because that
            // UPDATE simply changes no row.
            return null;
        }
        catch (Exception ex)
        {
            // Logged with the method name so the failure can be traced, while the user sees only
            // the short message.
            Bitacora.Escribir("TiendaService.GuardarOpcionEnvio", ex);
            return "No se pudo guardar la opción: " + ex.Message;
        }
    }

    public static string? EliminarOpcionEnvio(long id)
    {
        try
        {
            using var cn = Db.Open();
            // Soft delete plus deactivation. The key stays reserved by the duplicate check in
            // GuardarOpcionEnvio.
            Db.Execute(cn, "UPDATE tienda_envio_options SET borrado = 1, active = 0 WHERE id = $id", ("$id", id));
            // Branch links are removed outright, because a deleted option no longer needs them.
            Db.Execute(cn, "DELETE FROM tienda_envio_option_branches WHERE option_id = $id", ("$id", id));
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.EliminarOpcionEnvio", ex); return "No se pudo eliminar la opción: " + ex.Message; }
    }

    public static string? GuardarCompraMinima(double minimo)
    {
        try
        {
            using var cn = Db.Open();
            // Creates the settings row if it is missing, so the UPDATE always has a target.
            Db.Execute(cn, "INSERT OR IGNORE INTO tienda_envio_config (id) VALUES (1)");
            // Negative minimums are stored as 0.
            Db.Execute(cn, "UPDATE tienda_envio_config SET min_purchase_paid = $m WHERE id = 1",
                ("$m", Math.Max(0, minimo)));
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.GuardarCompraMinima", ex); return "No se pudo guardar: " + ex.Message; }
    }

    /// <summary>
    /// Convierte un nombre en clave de máquina: letras y dígitos ASCII y guiones;
    /// todo lo demás pasa a guion bajo.
    /// </summary>
    static string NormalizarClave(string texto)
    {
        // Trimmed and lowercased first, so "Retiro" and "retiro" give the same key.
        var t = texto.Trim().ToLowerInvariant();
        var sb = new StringBuilder();
        foreach (var ch in t)
            sb.Append(char.IsLetterOrDigit(ch) && ch < 128 ? ch : ch == '-' ? '-' : '_');
        // Leading and trailing underscores and dashes are trimmed, so "env_o_express_" ends as
        // "env_o_express".
        return sb.ToString().Trim('_', '-');
    }

    // ---------- Pedidos ----------

    /// <summary>Pedidos no borrados, con filtros por estado de pago y logística.</summary>
    public static List<PedidoTienda> Pedidos(string? buscar, string pagoEstado, string estadoLogistico,
                                             string ordenarPor = "fecha", bool ascendente = false)
    {
        // The sort key maps to one of six fixed column names, so the interpolated ORDER BY never
        // carries caller text. Unknown keys sort by creation time.
        var col = ordenarPor switch
        {
            "pedido" => "codigo",
            "cliente" => "cliente_nombre",
            "total" => "total",
            "pago" => "payment_status",
            "logistica" => "estado_logistico",
            _ => "created_at"
        };
        var dir = ascendente ? "ASC" : "DESC";
        // The raw trimmed text is used for the plain substring matches.
        var buscarTxt = (buscar ?? "").Trim();
        // Lowercased letters and digits only. For example, "11.111.111-1" becomes "111111111",
        // which is compared against RUTs and codes with their dots, dashes and spaces removed in
        // SQL.
        var buscarSoloDigitos = new string(buscarTxt.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        using var cn = Db.Open();
        // An empty parameter disables its filter. The search matches substrings of code, email,
        // RUT or name, and the compact form also matches formatted RUTs and codes. Newest id
        // breaks sort ties.
        return Db.Query(cn,
                $@"
            SELECT * FROM tienda_pedidos
             WHERE borrado = 0
               AND ($p = '' OR payment_status = $p)
               AND ($e = '' OR estado_logistico = $e)
               AND ($b = '' OR codigo LIKE '%' || $b || '%'
                            OR cliente_email LIKE '%' || $b || '%'
                            OR cliente_rut LIKE '%' || $b || '%'
                            OR cliente_nombre LIKE '%' || $b || '%'
                            OR ($c <> '' AND replace(replace(replace(lower(cliente_rut), '.', ''), '-', ''), ' ', '')
                                            LIKE '%' || $c || '%')
                            OR ($c <> '' AND replace(replace(lower(codigo), '-', ''), ' ', '') LIKE '%' || $c || '%'))
             ORDER BY {col} {dir}, id DESC",
                ("$b", buscarTxt), ("$c", buscarSoloDigitos),
                ("$p", pagoEstado ?? ""), ("$e", estadoLogistico ?? ""))
            .Select(Mapear).ToList();
    }

    public static PedidoTienda? Pedido(long id)
    {
        using var cn = Db.Open();
        // Looks up by id alone, without the borrado filter that Pedidos applies.
        var f = Db.Query(cn, "SELECT * FROM tienda_pedidos WHERE id = $id", ("$id", id)).FirstOrDefault();
        return f == null ? null : Mapear(f);
    }

    /// <summary>
    /// Shared row mapper for Pedidos and Pedido. A missing payment status reads as "pending", a
    /// missing logistics state as "pendiente", amounts as 0, and an empty venta_id as null. Dates
    /// stay as stored text for FechaCorta.
    /// </summary>
    static PedidoTienda Mapear(Dictionary<string, object?> f) => new()
    {
        Id = (long)f["id"]!,
        Codigo = f["codigo"] as string ?? "",
        CreadoEn = f["created_at"] as string ?? "",
        ClienteNombre = f["cliente_nombre"] as string ?? "",
        ClienteRut = f["cliente_rut"] as string ?? "",
        ClienteEmail = f["cliente_email"] as string ?? "",
        ClienteTelefono = f["cliente_telefono"] as string ?? "",
        Total = Convert.ToDouble(f["total"] ?? 0d),
        Subtotal = Convert.ToDouble(f["subtotal"] ?? 0d),
        EnvioCosto = Convert.ToDouble(f["envio_costo"] ?? 0d),
        PagoEstado = f["payment_status"] as string ?? "pending",
        PagoMetodo = f["payment_method"] as string ?? "",
        PagoMetodoDetalle = f["payment_method_detail"] as string ?? "",
        PagoReferencia = f["payment_reference"] as string ?? "",
        Estado = f["estado"] as string ?? "",
        EstadoLogistico = f["estado_logistico"] as string ?? "pendiente",
        DocTipo = f["doc_tipo"] as string ?? "",
        VentaId = f["venta_id"] is null ? null : Convert.ToInt64(f["venta_id"]),
        EnvioNombre = f["envio_nombre"] as string ?? "",
        EnvioDireccion = f["envio_direccion"] as string ?? "",
        EnvioComuna = f["envio_comuna"] as string ?? "",
        EnvioCiudad = f["envio_ciudad"] as string ?? "",
        EnvioIndicaciones = f["envio_indicaciones"] as string ?? "",
    };

    public static List<LineaPedido> LineasDe(long pedidoId)
    {
        using var cn = Db.Open();
        // Lines come back in insertion order. Quantities are doubles, so fractional amounts pass
        // through unchanged.
        return Db.Query(cn,
                "SELECT nombre_producto, cantidad, precio_unitario, subtotal\n" +
                "                                FROM tienda_pedido_detalles WHERE pedido_id = $p ORDER BY id",
                ("$p", pedidoId))
            .Select(f => new LineaPedido
            {
                Producto = f["nombre_producto"] as string ?? "",
                Cantidad = Convert.ToDouble(f["cantidad"] ?? 0d),
                PrecioUnitario = Convert.ToDouble(f["precio_unitario"] ?? 0d),
                Subtotal = Convert.ToDouble(f["subtotal"] ?? 0d),
            }).ToList();
    }

    public static List<MovimientoPedido> HistorialDe(long pedidoId)
    {
        using var cn = Db.Open();
        // The LEFT JOIN keeps entries written without a user, which Anotar stores as NULL, and
        // gives them an empty user name. The id breaks ties between entries with the same
        // timestamp.
        return Db.Query(cn,
                "SELECT h.estado, h.comentario, h.created_at, IFNULL(u.usuario, '') AS usuario\n" +
                "                                FROM tienda_pedido_historial h\n" +
                "                                LEFT JOIN usuarios u ON u.id = h.usuario_id\n" +
                "                               WHERE h.pedido_id = $p ORDER BY h.created_at ASC, h.id ASC",
                ("$p", pedidoId))
            .Select(f => new MovimientoPedido
            {
                Estado = f["estado"] as string ?? "",
                Comentario = f["comentario"] as string ?? "",
                Usuario = f["usuario"] as string ?? "",
                CreadoEn = f["created_at"] as string ?? ""
            }).ToList();
    }

    public static List<AdjuntoPedido> AdjuntosDe(long pedidoId)
    {
        using var cn = Db.Open();
        // The file bytes are deliberately not selected, so listing stays light. DescargarAdjunto
        // loads the content on demand. Deleted attachments are hidden, newest first.
        return Db.Query(cn,
                "SELECT id, nombre_original, tipo, tamano, created_at\n" +
                "                                FROM tienda_pedido_adjuntos\n" +
                "                               WHERE pedido_id = $p AND borrado = 0 ORDER BY created_at DESC, id DESC",
                ("$p", pedidoId))
            .Select(f => new AdjuntoPedido
            {
                Id = (long)f["id"]!,
                Nombre = f["nombre_original"] as string ?? "",
                Tipo = f["tipo"] as string ?? "",
                Tamano = Convert.ToInt64(f["tamano"] ?? 0L),
                CreadoEn = f["created_at"] as string ?? ""
            }).ToList();
    }

    /// <summary>Entrada del historial del pedido, con el usuario que hizo el cambio.</summary>
    public static void Anotar(SqliteConnection cn, long pedidoId, string estado, string comentario)
    {
        // Uses the caller's connection, so the entry is written alongside the change it records.
        // With no logged-in user, usuario_id is NULL. estado holds the raw key that
        // EtiquetaHistorial translates on display.
        Db.Execute(cn,
            "INSERT INTO tienda_pedido_historial (pedido_id, usuario_id, estado, comentario)\n" +
            "                         VALUES ($p, $u, $e, $c)",
            ("$p", pedidoId),
            ("$u", Session.UserId > 0 ? Session.UserId : DBNull.Value),
            ("$e", estado), ("$c", comentario ?? ""));
    }

    /// <summary>
    /// Cambia el estado logístico y lo anota en el historial. No mueve inventario.
    /// </summary>
    public static string? CambiarEstadoLogistico(long pedidoId, string estado, string? comentario)
    {
        // Validated before any database work. Case must match the list exactly.
        if (!EstadosLogisticos.Contains(estado)) return "Estado logístico no válido.";
        try
        {
            using var cn = Db.Open();
            // A missing or soft-deleted order both produce "Pedido no encontrado.".
            var pedido = Db.Query(cn,
                "SELECT estado FROM tienda_pedidos WHERE id = $id AND borrado = 0",
                ("$id", pedidoId)).FirstOrDefault();
            if (pedido == null) return "Pedido no encontrado.";
            // A cancelled order is frozen, and its logistics state stays as AnularPedido left it.
            if (string.Equals(pedido["estado"] as string, "anulado", StringComparison.OrdinalIgnoreCase))
                return "El pedido está anulado: su estado ya no se puede cambiar.";

            // updated_at uses the database's local time, the same form as the other order updates
            // here.
            Db.Execute(cn,
                "UPDATE tienda_pedidos SET estado_logistico = $e,\n" +
                "                                    updated_at = datetime('now','localtime') WHERE id = $id",
                ("$e", estado), ("$id", pedidoId));
            // The prefix lets EtiquetaHistorial tell logistics changes apart. A null comment
            // reaches Anotar, which stores "" instead.
            Anotar(cn, pedidoId, "estado_logistico:" + estado, comentario!);
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.CambiarEstadoLogistico", ex); return "No se pudo actualizar el estado: " + ex.Message; }
    }

    /// <summary>
    /// Marca pagado un pedido confirmado a mano, guarda la referencia y el detalle
    /// del pago y lo anota en el historial.
    /// </summary>
    public static string? MarcarPagado(long pedidoId, string referencia, string detalle = "Transferencia bancaria")
    {
        try
        {
            using var cn = Db.Open();
            // Both columns are read so that the guards below can run in order: existence first,
            // then cancellation, then the already-paid check.
            var pedido = Db.Query(cn,
                "SELECT payment_status, estado FROM tienda_pedidos WHERE id = $id AND borrado = 0",
                ("$id", pedidoId)).FirstOrDefault();
            if (pedido == null) return "Pedido no encontrado.";
            if (string.Equals(pedido["estado"] as string, "anulado", StringComparison.OrdinalIgnoreCase))
                return "El pedido está anulado.";
            if (string.Equals(pedido["payment_status"] as string, "paid", StringComparison.OrdinalIgnoreCase))
                return "Este pedido ya estaba pagado.";

            // Besides the payment status, the general estado is overwritten with "pagado". This is
            // what allows RegistrarVenta to proceed later.
            Db.Execute(cn,
                "UPDATE tienda_pedidos SET payment_status = 'paid', estado = 'pagado',\n" +
                "                                    payment_reference = $r, payment_method_detail = $d,\n" +
                "                                    updated_at = datetime('now','localtime') WHERE id = $id",
                ("$r", referencia.Trim()), ("$d", detalle.Trim()), ("$id", pedidoId));
            // The reference is added to the history text only when one was given.
            Anotar(cn, pedidoId, "pagado",
                referencia.Trim().Length > 0
                    ? "Pago confirmado manualmente. Ref: " + referencia.Trim()
                    : "Pago confirmado manualmente");
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.MarcarPagado", ex); return "No se pudo confirmar el pago: " + ex.Message; }
    }

    /// <summary>
    /// Anula la venta vinculada, si la hay, y deja el pedido anulado y con el
    /// despacho cancelado. Un pago confirmado queda marcado como fallido.
    /// </summary>
    public static string? AnularPedido(long pedidoId, string motivo)
    {
        try
        {
            using var cn = Db.Open();
            var pedido = Db.Query(cn,
                "SELECT estado, venta_id FROM tienda_pedidos WHERE id = $id AND borrado = 0",
                ("$id", pedidoId)).FirstOrDefault();
            if (pedido == null) return "Pedido no encontrado.";
            if (string.Equals(pedido["estado"] as string, "anulado", StringComparison.OrdinalIgnoreCase))
                return "El pedido ya estaba anulado.";

            // A blank reason gets a default text, so the history entry is never empty.
            var texto = motivo.Trim().Length > 0 ? motivo.Trim() : "Pedido anulado desde la consola de administración";
            // A NULL venta_id reads as 0, meaning there is no linked sale.
            var ventaId = pedido["venta_id"] == null ? 0L : Convert.ToInt64(pedido["venta_id"]);
            if (ventaId > 0)
            {
                // The linked sale is cancelled first. An error that mentions "anulada" is taken to
                // mean it was already cancelled and does not stop the process. Any other error
                // returns before the order is changed.
                var err = VentaService.Anular(ventaId);
                if (err != null && !err.Contains("anulada", StringComparison.OrdinalIgnoreCase)) return err;
            }

            // The sale link is cleared, the order becomes cancelled and the shipment is cancelled.
            // Only a "paid" status turns into "failed", and other payment statuses are kept.
            Db.Execute(cn,
                "UPDATE tienda_pedidos\n" +
                "                                SET venta_id = NULL, estado = 'anulado', estado_logistico = 'cancelado',\n" +
                "                                    payment_status = CASE WHEN payment_status = 'paid' THEN 'failed' ELSE payment_status END,\n" +
                "                                    updated_at = datetime('now','localtime')\n" +
                "                              WHERE id = $id",
                ("$id", pedidoId));
            Anotar(cn, pedidoId, "anulado", texto);
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.AnularPedido", ex); return "No se pudo anular el pedido: " + ex.Message; }
    }

    /// <summary>
    /// Anula el pedido (y su venta interna, si aún existe) y luego lo marca como
    /// borrado para que no vuelva a aparecer.
    /// </summary>
    public static string? EliminarPedido(long pedidoId)
    {
        // Cancelling comes first, so any linked sale is also cancelled before the order is hidden.
        var anulado = AnularPedido(pedidoId, "Pedido eliminado desde la consola de administración");
        // Continuing relies on AnularPedido's exact "ya estaba anulado" wording. Any other error,
        // including not found for an already deleted order, is returned.
        if (anulado != null && !anulado.Contains("ya estaba anulado", StringComparison.OrdinalIgnoreCase))
            return anulado;
        try
        {
            using var cn = Db.Open();
            // Soft delete only: the row, its lines and its history remain, and listings skip it.
            Db.Execute(cn, "UPDATE tienda_pedidos SET borrado = 1 WHERE id = $id", ("$id", pedidoId));
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.EliminarPedido", ex); return "No se pudo eliminar el pedido: " + ex.Message; }
    }

    /// <summary>
    /// Crea la venta interna de un pedido ya pagado y la emite al SII en segundo
    /// plano. Devuelve el id de la venta o un texto con el error.
    /// </summary>
    public static (long ventaId, string? error) RegistrarVenta(long pedidoId)
    {
        try
        {
            using var cn = Db.Open();
            // SELECT * is needed because RegistrarVenta uses many order columns: status, link,
            // payment, document type, customer and shipping cost.
            var pedido = Db.Query(cn, "SELECT * FROM tienda_pedidos WHERE id = $id AND borrado = 0",
                ("$id", pedidoId)).FirstOrDefault();
            if (pedido == null) return (0, "Pedido no encontrado.");
            if (string.Equals(pedido["estado"] as string, "anulado", StringComparison.OrdinalIgnoreCase))
                return (0, "El pedido está anulado.");
            var yaTiene = pedido["venta_id"] == null ? 0L : Convert.ToInt64(pedido["venta_id"]);
            // An order can have at most one sale. The existing sale number is quoted back to the
            // user.
            if (yaTiene > 0) return (0, $"Este pedido ya tiene la venta #{yaTiene}.");
            // Only orders with payment_status "paid" can be turned into a sale, for example after
            // MarcarPagado.
            if (!string.Equals(pedido["payment_status"] as string, "paid", StringComparison.OrdinalIgnoreCase))
                return (0, "El pedido todavía no está pagado. Cuando recibas el pago, márcalo como pagado y luego registra la venta.");

            // Detalle: cada producto debe existir acá; si falta alguno, se rechaza.
            var lineas = new List<LineaVenta>();
            var faltan = new List<string>();
            // The LEFT JOIN keeps order lines whose product is unknown locally, so they can be
            // reported instead of silently dropped.
            foreach (var d in Db.Query(cn,
                "SELECT d.producto_id, d.nombre_producto, d.cantidad, d.precio_unitario,\n" +
                "                                                    p.codigo, p.nombre, p.borrado\n" +
                "                                               FROM tienda_pedido_detalles d LEFT JOIN productos p ON p.id = d.producto_id\n" +
                "                                              WHERE d.pedido_id = $p ORDER BY d.id", ("$p", pedidoId)))
            {
                // A line is missing when it has no product id, when no local product matches (so
                // codigo is NULL), or when the product is deleted. Every line is checked before
                // rejecting, so the message lists all the missing products.
                if (d["producto_id"] == null || d["codigo"] == null || Convert.ToInt64(d["borrado"] ?? 0L) == 1)
                {
                    faltan.Add(d["nombre_producto"] as string ?? "?");
                    continue;
                }
                // The local product name is preferred over the name saved in the order. A NULL
                // quantity counts as 1.
                lineas.Add(new LineaVenta
                {
                    ProductoId = Convert.ToInt64(d["producto_id"]), Codigo = d["codigo"] as string ?? "",
                    Nombre = d["nombre"] as string ?? d["nombre_producto"] as string ?? "",
                    Cantidad = Convert.ToDouble(d["cantidad"] ?? 1d), PrecioUnitario = Convert.ToDouble(d["precio_unitario"] ?? 0d)
                });
            }
            // Nothing is written if any product is missing.
            if (faltan.Count > 0) return (0, "No están en este equipo los productos: " + string.Join(", ", faltan)
                + ". Espera la sincronización o revísalos en Productos.");
            if (lineas.Count == 0) return (0, "El pedido no tiene líneas.");

            // El despacho, si lo hay, se registra como una línea con el producto de despacho.
            var envCosto = Convert.ToDouble(pedido["envio_costo"] ?? 0d);
            // The shipping charge becomes one extra line at the order's envio_costo, whatever the
            // price of the delivery product. The delivery product is the active, non-deleted one
            // with the lowest id.
            if (envCosto > 0)
            {
                var del = Db.Query(cn, "SELECT id, codigo, nombre FROM productos WHERE borrado = 0 AND activo = 1 AND es_delivery = 1 ORDER BY id LIMIT 1").FirstOrDefault();
                if (del == null) return (0, "El pedido cobra despacho y no hay un producto de despacho (Productos → «Es despacho»). Créalo y vuelve a intentar.");
                lineas.Add(new LineaVenta { ProductoId = (long)del["id"]!, Codigo = del["codigo"] as string ?? "", Nombre = del["nombre"] as string ?? "Despacho", Cantidad = 1, PrecioUnitario = envCosto });
            }

            var pago = (pedido["payment_method"] as string ?? "").ToLowerInvariant();
            var detalle = (pedido["payment_method_detail"] as string ?? "").ToLowerInvariant();
            // Payment codes: 3 for card, 1 for cash and 2 for everything else. For example, method
            // "transfer" with detail "Tarjeta de crédito" lowercases to text containing "tarjeta"
            // and gives 3. Only the substrings "webpay" and "tarjeta" are checked in the detail.
            var (medio, nombreMedio) =
                pago is "card" or "webpay" || detalle.Contains("webpay") || detalle.Contains("tarjeta") ? (3, "TARJETA") :
                pago == "cash" ? (1, "EFECTIVO") : (2, "TRANSFERENCIA");

            // Any document type other than "factura", in any case, produces a BOLETA.
            var factura = string.Equals(pedido["doc_tipo"] as string, "factura", StringComparison.OrdinalIgnoreCase);
            var rut = (pedido["cliente_rut"] as string ?? "").Trim();
            var nombre = (pedido["cliente_nombre"] as string ?? "").Trim();
            var facturaJson = pedido["factura_json"] as string ?? "";
            // For invoices, a non-blank rut or razon_social in factura_json replaces the order's
            // own values. Malformed JSON is ignored and the order's values are kept.
            if (factura && facturaJson.Length > 0)
            {
                try
                {
                    using var doc = JsonDocument.Parse(facturaJson);
                    if (doc.RootElement.TryGetProperty("rut", out var jrut) && (jrut.GetString() ?? "").Trim().Length > 0)
                        rut = jrut.GetString()!.Trim();
                    if (doc.RootElement.TryGetProperty("razon_social", out var jnom) && (jnom.GetString() ?? "").Trim().Length > 0)
                        nombre = jnom.GetString()!.Trim();
                }
                catch (JsonException) { /* del JSON no se obtiene datos tributarios usables; se utilizan los del pedido */ }
            }

            // Cliente receptor de la venta: el que coincide por el RUT o, si es factura y no existe, uno nuevo.
            long clienteId = 0;
            if (rut.Length > 0)
            {
                // The RUT is reduced to lowercase letters and digits and compared with the
                // customers' RUTs after the same cleanup in SQL. The lowest matching id wins, and
                // 0 means no match.
                var rutSoloDigitos = new string(rut.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
                clienteId = Db.Scalar<long>(cn,
                    "SELECT IFNULL(MIN(id),0) FROM clientes WHERE borrado = 0\n" +
                    "                    AND replace(replace(replace(lower(rut),'.',''),'-',''),' ','') = $r", ("$r", rutSoloDigitos));
            }
            // A receipt with no matching customer keeps clienteId 0. An invoice needs a customer
            // record and creates one.
            if (factura && clienteId == 0)
            {
                if (rut.Length == 0 || nombre.Length == 0)
                    return (0, "La factura necesita RUT y razón social, y el pedido no los trae completos.");
                var giro = ""; var direccion = "";
                // Business activity and address are optional extras from factura_json. "{}" is
                // parsed when there is no JSON, so both stay empty.
                try
                {
                    using var doc = JsonDocument.Parse(facturaJson.Length > 0 ? facturaJson : "{}");
                    if (doc.RootElement.TryGetProperty("giro", out var jg)) giro = jg.GetString() ?? "";
                    if (doc.RootElement.TryGetProperty("direccion", out var jd2)) direccion = jd2.GetString() ?? "";
                }
                catch (JsonException) { /* giro y dirección son opcionales: se guarda sólo lo que esté */ }
                // Phone and email come from the order, and the RUT and name from the steps above.
                Db.Execute(cn,
                    "INSERT INTO clientes (rut, razon_social, giro, direccion, telefono, email)\n" +
                    "                                 VALUES ($r, $n, $g, $d, $t, $e)",
                    ("$r", rut), ("$n", nombre), ("$g", giro), ("$d", direccion),
                    ("$t", pedido["cliente_telefono"] as string ?? ""), ("$e", pedido["cliente_email"] as string ?? ""));
                // The new customer's id is the receiver of the sale.
                clienteId = Db.LastInsertId(cn);
            }

            // The sale is built from the local lines, the payment code and name, the customer, and
            // a note with the order code. An empty name falls back to "Cliente tienda en línea".
            var r = VentaService.Finalizar(lineas, factura ? "FACTURA" : "BOLETA", "",
                medio, nombreMedio, clienteId,
                nombre.Length > 0 ? nombre : "Cliente tienda en línea", rut, "", "", "",
                "Pedido " + (pedido["codigo"] as string), null, true, null);
            // A sale error stops the process before the order is linked.
            if (r.Error != null) return (0, r.Error);

            // Enlace pedido → venta y anotación en el historial.
            Db.Execute(cn, "UPDATE tienda_pedidos SET venta_id = $v, updated_at = datetime('now','localtime') WHERE id = $id",
                ("$v", r.VentaId), ("$id", pedidoId));
            // The history records the sale number, the document type and the payment name.
            Anotar(cn, pedidoId, "venta_registrada",
                $"Venta #{r.VentaId} ({(factura ? "FACTURA" : "BOLETA")}, {nombreMedio})");
            // La venta de tienda se emite al SII en segundo plano.
            BoletaSii.EmitirEnSegundoPlano(r.VentaId, factura ? "FACTURA" : "BOLETA");
            // The sale id is returned as soon as the emission is queued, without waiting for it.
            return (r.VentaId, null);
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.RegistrarVenta", ex); return (0, "No se pudo registrar la venta: " + ex.Message); }
    }

    /// <summary>Guarda un archivo leyéndolo desde disco, dentro del tope de 8 MB.</summary>
    public static string? GuardarAdjunto(long pedidoId, string ruta)
    {
        try
        {
            // Size is checked from file metadata before reading, so an oversized file is never
            // loaded into memory.
            var fi = new FileInfo(ruta);
            if (!fi.Exists) return "No se encontró el archivo.";
            if (fi.Length == 0) return "El archivo está vacío.";
            if (fi.Length > TopeAdjunto)
                return $"El archivo pesa {fi.Length / 1024.0 / 1024.0:0.#} MB; el máximo es {TopeAdjunto / 1024 / 1024} MB.";
            // Only the file name is passed on. The byte overload checks the limits again, which
            // also covers callers that supply bytes directly.
            return GuardarAdjunto(pedidoId, Path.GetFileName(ruta), File.ReadAllBytes(ruta));
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.GuardarAdjunto", ex); return "No se pudo adjuntar el archivo: " + ex.Message; }
    }

    public static string? GuardarAdjunto(long pedidoId, string nombre, byte[] datos)
    {
        // The limit is 8 × 1024 × 1024 = 8,388,608 bytes. A file of exactly that size is accepted.
        if (datos.Length == 0) return "El archivo está vacío.";
        if (datos.Length > TopeAdjunto) return $"El archivo supera los {TopeAdjunto / 1024 / 1024} MB.";
        try
        {
            using var cn = Db.Open();
            // The order must exist. Deleted orders still count here.
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM tienda_pedidos WHERE id = $id",
                ("$id", pedidoId)) == 0) return "Pedido no encontrado.";
            // Path.GetFileName strips any directory part, so only a bare name is stored. A blank
            // name becomes "adjunto".
            var limpio = Path.GetFileName(nombre ?? "").Trim();
            if (limpio.Length == 0) limpio = "adjunto";
            // The content type is guessed from the extension, and the size is saved so that
            // listings do not need the bytes.
            Db.Execute(cn,
                "INSERT INTO tienda_pedido_adjuntos\n" +
                "                                (pedido_id, usuario_id, nombre_original, tipo, tamano, contenido)\n" +
                "                             VALUES ($p, $u, $n, $t, $s, $c)",
                ("$p", pedidoId),
                ("$u", Session.UserId > 0 ? Session.UserId : DBNull.Value),
                ("$n", limpio), ("$t", TipoPorExtension(limpio)), ("$s", (long)datos.Length), ("$c", datos));
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.GuardarAdjunto", ex); return "No se pudo adjuntar el archivo: " + ex.Message; }
    }

    /// <summary>
    /// Guarda un adjunto en disco con su nombre original, en la ruta que entrega
    /// <see cref="Carpetas.RutaLibre"/>, y devuelve esa ruta.
    /// </summary>
    public static (string? ruta, string? error) DescargarAdjunto(long adjuntoId)
    {
        try
        {
            using var cn = Db.Open();
            // CAST to BLOB makes the content come back as byte[] for the type test below.
            var f = Db.Query(cn,
                "SELECT nombre_original, CAST(contenido AS BLOB) AS contenido\n" +
                "                                     FROM tienda_pedido_adjuntos WHERE id = $id AND borrado = 0",
                ("$id", adjuntoId)).FirstOrDefault();
            // Missing, deleted and emptied attachments all give the same message. EliminarAdjunto
            // clears contenido, which also lands here.
            if (f == null || f["contenido"] is not byte[] datos || datos.Length == 0)
                return (null, "Este adjunto ya no tiene archivo guardado.");
            var nombre = (f["nombre_original"] as string ?? "adjunto").Trim();
            // Carpetas.RutaLibre receives the base name and the extension separately. A name
            // without an extension gets ".bin".
            var ruta = Carpetas.RutaLibre(Path.GetFileNameWithoutExtension(nombre),
                                          Path.GetExtension(nombre) is { Length: > 0 } ex ? ex : ".bin");
            // Writes the stored bytes to the returned path, replacing any file already there.
            File.WriteAllBytes(ruta, datos);
            return (ruta, null);
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.DescargarAdjunto", ex); return (null, "No se pudo guardar el archivo: " + ex.Message); }
    }

    /// <summary>Elimina el adjunto y libera su espacio (sigue registrado como borrado).</summary>
    public static string? EliminarAdjunto(long adjuntoId)
    {
        try
        {
            using var cn = Db.Open();
            // The row is kept as a record but its bytes are dropped, so the space is freed.
            // AdjuntosDe and DescargarAdjunto both skip it.
            Db.Execute(cn, "UPDATE tienda_pedido_adjuntos SET borrado = 1, contenido = NULL WHERE id = $id", ("$id", adjuntoId));
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("TiendaService.EliminarAdjunto", ex); return "No se pudo eliminar el adjunto: " + ex.Message; }
    }

    /// <summary>
    /// Matching ignores case, so "Scan.PDF" gives application/pdf. No extension or an unlisted one
    /// gives application/octet-stream.
    /// </summary>
    static string TipoPorExtension(string nombre) => Path.GetExtension(nombre).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".txt" => "text/plain",
        ".csv" => "text/csv",
        ".xml" => "application/xml",
        ".zip" => "application/zip",
        _ => "application/octet-stream"
    };

    /// <summary>Días hacia atrás en que un pedido no visto todavía se avisa como nuevo.</summary>
    public const int VentanaAvisoDias = 7;

    public static int PedidosSinVer()
    {
        using var cn = Db.Open();
        // Each user's marker is the highest order id seen when MarcarPedidosVistos last ran. A
        // user who never marked orders gets 0, so every recent order counts.
        var visto = Db.Scalar<long>(cn,
            "SELECT IFNULL(MAX(last_seen_id), 0) FROM tienda_notif_visto WHERE usuario_id = $u",
            ("$u", Session.UserId));
        // Sólo pedidos recientes: el marcador es por id, y los más viejos no tienen
        // por qué avisarse como nuevos uno por uno.
        return (int)Db.Scalar<long>(cn,
            $@"SELECT COUNT(*) FROM tienda_pedidos
                                            WHERE borrado = 0 AND id > $v
                                              AND created_at >= datetime('now','localtime','-{VentanaAvisoDias} days')",
            ("$v", visto));
    }

    /// <summary>
    /// Moves the current user's marker to the newest order id, which brings PedidosSinVer back to
    /// zero.
    /// </summary>
    public static void MarcarPedidosVistos()
    {
        using var cn = Db.Open();
        // The maximum is taken over all orders, deleted ones included, so the marker never lags
        // behind an id that was already used.
        var max = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(id), 0) FROM tienda_pedidos");
        // Upsert keyed on usuario_id: the first call inserts the user's marker and later calls
        // overwrite it. SQLite requires a unique index on usuario_id for this ON CONFLICT target.
        Db.Execute(cn,
            "INSERT INTO tienda_notif_visto (usuario_id, last_seen_id, actualizado_en)\n" +
            "                         VALUES ($u, $l, datetime('now','localtime'))\n" +
            "                         ON CONFLICT (usuario_id) DO UPDATE SET last_seen_id = $l,\n" +
            "                             actualizado_en = datetime('now','localtime')",
            ("$u", Session.UserId), ("$l", max));
    }
}
