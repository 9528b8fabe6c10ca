/*
 * Imports supplier invoices into a separate set of test inventory tables, and reads or edits the
 * test products, their supplier codes and the import log. Importar sets aside service lines, then
 * works in one SQLite transaction. It rejects an invoice already imported and inserts a header
 * row. For each product line it either updates stock and average cost of a matched product or
 * creates a new one, and logs the line. It writes the counters back to the header before
 * committing. Productos and Producto share one query shape that Leer maps to ProductoProto, and
 * Guardar runs ValidarCodigos before any write.
 */
using Microsoft.Data.Sqlite;
using static PrivoRix.Data.Db;

namespace PrivoRix.Services;

/// <summary>
/// PROTOTIPO: importación de facturas de proveedores al inventario de prueba.
/// Empareja las líneas contra el maestro, crea productos, actualiza stock y costo
/// promedio, y deja cada factura registrada.
/// </summary>
public static partial class PrototipoCompras
{
    // ═════════════════════════════════════════════════════════════ importar

    public static Resultado Importar(Documento doc, IReadOnlyList<LineaPrototipo> lineas,
        string usuario = "")
    {
        // An empty invoice is rejected before any helper runs or any connection opens.
        if (lineas.Count == 0) throw new InvalidOperationException("La factura no tiene líneas para ingresar.");

        // Receives the full list, service lines included, and runs before the direct-mode branch,
        // so both import paths pass through it.
        RecordarServicios(doc.ProveedorRut, lineas);

        // Con el interruptor abierto la factura entra derecho al maestro.
        if (ModoDirecto()) return ImportarDirecto(doc, lineas, usuario);

        // Los cargos (flete, descargo, embalaje) no son productos ni llevan código:
        // no entran al inventario, solo se registran.
        var productos = lineas.Where(l => !l.EsServicio).ToList();
        // The count of service lines is taken before lineas is reassigned; it is handed to
        // ConCargos at the end. An invoice made only of charges never opens the transaction below.
        var cargos = lineas.Count - productos.Count;
        if (productos.Count == 0) return RegistrarSoloCargos(doc, lineas, usuario);
        // From here on lineas holds only products, so the header's neto, its line count and the
        // loop all exclude charges.
        lineas = productos;

        using var cn = Open();
        // The transaction covers the duplicate check, the header, every line and the final
        // counters, so a throw anywhere before Commit leaves none of the invoice written.
        using var tx = cn.BeginTransaction();

        var rut = RutLimpio(doc.ProveedorRut);
        // An invoice counts as a duplicate when the cleaned supplier RUT, the document type and
        // the folio all match a previous import.
        if (YaImportada(cn, rut, doc.Tipo, doc.Folio))
            throw new InvalidOperationException(
                $"La factura N° {doc.Folio} de {doc.ProveedorNombre} ya se ingresó al inventario de prueba.");

        // neto is the sum of Cantidad × Costo over product lines, e.g. 3 × 1200 + 2 × 500 = 4600.
        // The existentes, nuevos and pendientes counters are not known yet and are filled after
        // the loop.
        Execute(cn, """
            INSERT INTO proto_importaciones (proveedor_rut, proveedor_nombre, tipo, folio, fecha_documento, neto, lineas, usuario)
                         VALUES ($r, $n, $t, $f, $d, $m, $l, $u)
            """, ("$r", rut), ("$n", doc.ProveedorNombre.Trim()), ("$t", doc.Tipo.Trim()), ("$f", doc.Folio.Trim()),
                 ("$d", doc.Fecha), ("$m", lineas.Sum(l => l.Cantidad * l.Costo)), ("$l", lineas.Count), ("$u", usuario));
        // Read on the same connection right after the insert, this id ties every line row and
        // every product created below (creado_por_importacion) to this invoice.
        var importacionId = Scalar<long>(cn, "SELECT last_insert_rowid()");

        int existentes = 0, nuevos = 0, pendientes = 0;
        var resumen = new List<string>();

        foreach (var l in lineas)
        {
            long pid;
            string accion;

            if (l.Producto is { } emparejado)
            {
                // A match from the master is translated to its test row through FilaDePrueba,
                // while a test-only match already carries that row id. A missing row throws and
                // rolls back the whole invoice.
                pid = emparejado.EsDelMaestro ? FilaDePrueba(cn, emparejado.MaestroId) : emparejado.ProtoId;
                var fila = Query(cn, "SELECT stock, costo_promedio FROM proto_productos WHERE id = $id", ("$id", pid)).FirstOrDefault()
                    ?? throw new InvalidOperationException($"El producto «{emparejado.Nombre}» ya no existe en la prueba.");

                var stockAntes = Convert.ToDouble(fila["stock"]);
                var stockNuevo = stockAntes + l.UnidadesQueEntran;
                // El costo promedio pondera por unidades y por lo pagado en cada
                // entrada. Con stock ≤ 0 no hay nada con qué ponderar: manda lo nuevo.
                var promedio = stockAntes > 0 && stockNuevo > 0
                    ? (stockAntes * Convert.ToDouble(fila["costo_promedio"]) + l.UnidadesQueEntran * l.CostoUnidad) / stockNuevo
                    : l.CostoUnidad;

                // costo takes the latest unit cost, and costo_promedio takes the weighted average
                // rounded to 4 decimals. Example: 10 units at 100 plus 5 entering at 130 gives
                // (10×100 + 5×130) / 15 = 110. With stock at −2 before the entry, the average is
                // simply 130.
                Execute(cn, """
                    UPDATE proto_productos SET stock = $s, costo = $c, costo_promedio = $p, updated_at = datetime('now','localtime')
                                  WHERE id = $id
                    """, ("$s", stockNuevo), ("$c", l.CostoUnidad), ("$p", Math.Round(promedio, 4)), ("$id", pid));

                // Only the first code CodigosDeLinea yields is associated, or an empty string if
                // it yields none. When the association returns false, the line's result text
                // carries a warning instead of failing.
                var codigo = CodigosDeLinea(l.CodigoProveedor).FirstOrDefault() ?? "";
                var asociado = AsignarCodigoProveedor(cn, emparejado.EsDelMaestro, emparejado.EsDelMaestro ? emparejado.MaestroId : emparejado.ProtoId,
                    rut, doc.ProveedorNombre, codigo, deLaPrueba: true, unidades: l.UnidadesPorPack);

                // Only lines matched to a master product feed AprenderDeLinea; test-only matches
                // skip it.
                if (emparejado.EsDelMaestro) AprenderDeLinea(cn, emparejado.MaestroId, rut, doc.ProveedorNombre, l);

                existentes++;
                // The new stock is formatted with the Cl culture, with thousands grouping and up
                // to three decimals.
                accion = $"+{l.CantidadTexto} → stock de prueba {stockNuevo.ToString("#,##0.###", Cl)}"
                       + (asociado ? "" : $" (el código {codigo} de este proveedor ya lo tiene otro producto: revísalo en su ficha)");
                resumen.Add($"{emparejado.Nombre}: {accion}");
            }
            else
            {
                // Producto que el maestro no tenía: se crea, con un código propio si no traía.
                var nombre = (l.Nombre.Trim().Length > 0 ? l.Nombre : l.Descripcion).Trim();
                // When both name and description are blank, a fixed placeholder name is used.
                if (nombre.Length == 0) nombre = "Producto importado";

                // The description is stored empty when it equals the chosen name. Category and
                // subcategory are looked up with the false flag, and a null id becomes DB NULL.
                // The unit defaults to "UN" and is uppercased. Cost and average cost both start at
                // the line's cost, and stock at its quantity.
                Execute(cn, """
                    INSERT INTO proto_productos (codigo, nombre, descripcion, categoria_id, subcategoria_id, unidad,
                                     stock, costo, costo_promedio, precio_venta, creado_por_importacion)
                                 VALUES ($co, $n, $d, $ca, $su, $u, $s, $c, $c, $pv, $imp)
                    """, ("$co", l.Codigo.Trim()), ("$n", nombre), ("$d", l.Descripcion.Trim() == nombre ? "" : l.Descripcion.Trim()),
                         ("$ca", (object?)IdCategoria(cn, l.CategoriaTexto, false) ?? DBNull.Value),
                         ("$su", (object?)IdSubcategoria(cn, IdCategoria(cn, l.CategoriaTexto, false), l.SubcategoriaTexto, false) ?? DBNull.Value),
                         ("$u", l.Unidad.Trim().Length > 0 ? l.Unidad.Trim().ToUpperInvariant() : "UN"),
                         ("$s", l.Cantidad), ("$c", l.Costo), ("$pv", l.PrecioVenta), ("$imp", importacionId));
                pid = Scalar<long>(cn, "SELECT last_insert_rowid()");

                // A newly created product links the line's first supplier code with one unit per
                // pack.
                AsignarCodigoProveedor(cn, false, pid, rut, doc.ProveedorNombre,
                    CodigosDeLinea(l.CodigoProveedor).FirstOrDefault() ?? "", deLaPrueba: true, unidades: 1);

                // A blank code is replaced after the insert, because the id is only known then: id
                // 42 becomes PR00042.
                if (l.Codigo.Trim().Length == 0)
                    Execute(cn, "UPDATE proto_productos SET codigo = $c WHERE id = $id", ("$c", $"PR{pid:00000}"), ("$id", pid));

                nuevos++;
                // pendientes counts only new products whose line is flagged Pendiente; matched
                // lines never add to it.
                if (l.Pendiente) pendientes++;
                accion = l.Pendiente ? "nuevo · falta categoría" : "nuevo";
                resumen.Add($"{nombre}: {accion} (stock de prueba {l.CantidadTexto})");
            }

            // Every product line, matched or new, gets a log row whose resultado is the same
            // action text shown in the summary.
            Execute(cn, """
                INSERT INTO proto_importacion_lineas (importacion_id, producto_id, codigo_proveedor, descripcion, cantidad, costo, resultado)
                             VALUES ($i, $p, $c, $d, $q, $k, $r)
                """, ("$i", importacionId), ("$p", pid), ("$c", l.CodigoProveedor), ("$d", l.Descripcion),
                     ("$q", l.Cantidad), ("$k", l.Costo), ("$r", accion));
        }

        // The counters are written now because the header was inserted before the loop could count
        // them.
        Execute(cn, "UPDATE proto_importaciones SET existentes = $e, nuevos = $n, pendientes = $p WHERE id = $id",
            ("$e", existentes), ("$n", nuevos), ("$p", pendientes), ("$id", importacionId));
        tx.Commit();

        // The result's line count covers product lines only; ConCargos receives the number of
        // service lines that were set aside.
        return ConCargos(new Resultado(importacionId, lineas.Count, existentes, nuevos, pendientes, resumen), cargos);
    }

    // ═════════════════════════════════════════════════════════════ productos

    private static ProductoProto Leer(Dictionary<string, object?> r)
    {
        // The local readers turn null or DBNull into "", 0 or null respectively, so optional
        // columns never throw.
        string T(string k) => Convert.ToString(r[k]) ?? "";
        double D(string k) => r[k] == null || r[k] is DBNull ? 0 : Convert.ToDouble(r[k]);
        long? L(string k) => r[k] == null || r[k] is DBNull ? null : Convert.ToInt64(r[k]);

        // cod, nom, cat, sub, cat_id, sub_id and cods are aliases produced by the queries in
        // Productos and Producto, so Leer only works on rows of that shape.
        return new ProductoProto(Convert.ToInt64(r["id"]), L("producto_id"), T("cod"), T("nom"), T("cat"), T("sub"),
            L("cat_id"), L("sub_id"), T("unidad"), D("stock"), D("costo"), D("costo_promedio"), D("precio_venta"), T("cods"));
    }

    public static List<ProductoProto> Productos(string buscar = "", bool soloPendientes = false)
    {
        using var cn = Open();
        var q = buscar.Trim();
        // For rows linked to the master, code, name and category come from productos through
        // IFNULL. Their supplier codes come from the master table, skipping rows marked borrado;
        // other rows use the test code table. The search runs in memory after all rows load: a
        // case-insensitive substring over name, code and the joined codes, where a blank search
        // keeps everything.
        return Query(cn, """
        SELECT p.*, IFNULL(m.codigo, p.codigo) AS cod, IFNULL(m.nombre, p.nombre) AS nom,
               CASE WHEN p.producto_id IS NOT NULL
                    THEN (SELECT group_concat(x.codigo, ', ') FROM productos_codigos_proveedor x WHERE x.producto_id = p.producto_id AND IFNULL(x.borrado, 0) = 0)
                    ELSE (SELECT group_concat(x.codigo, ', ') FROM proto_codigos_proveedor x WHERE x.proto_id = p.id) END AS cods,
               IFNULL(m.categoria_id, p.categoria_id) AS cat_id, IFNULL(m.subcategoria_id, p.subcategoria_id) AS sub_id,
               IFNULL(c.nombre, '') AS cat, IFNULL(s.nombre, '') AS sub
          FROM proto_productos p
          LEFT JOIN productos m ON m.id = p.producto_id
          LEFT JOIN categorias c ON c.id = IFNULL(m.categoria_id, p.categoria_id)
          LEFT JOIN subcategorias s ON s.id = IFNULL(m.subcategoria_id, p.subcategoria_id) ORDER BY nom COLLATE NOCASE
        """).Select(Leer)
            .Where(p => q.Length == 0 || $"{p.Nombre} {p.Codigo} {p.CodigosProveedor}".Contains(q, StringComparison.OrdinalIgnoreCase))
            .Where(p => !soloPendientes || p.Pendiente)
            .ToList();
    }

    /// <summary>
    /// Runs the same projection as Productos for a single id on the caller's connection and returns
    /// null when no row matches.
    /// </summary>
    public static ProductoProto? Producto(SqliteConnection cn, long id)
    {
        return Query(cn, """
        SELECT p.*, IFNULL(m.codigo, p.codigo) AS cod, IFNULL(m.nombre, p.nombre) AS nom,
               CASE WHEN p.producto_id IS NOT NULL
                    THEN (SELECT group_concat(x.codigo, ', ') FROM productos_codigos_proveedor x WHERE x.producto_id = p.producto_id AND IFNULL(x.borrado, 0) = 0)
                    ELSE (SELECT group_concat(x.codigo, ', ') FROM proto_codigos_proveedor x WHERE x.proto_id = p.id) END AS cods,
               IFNULL(m.categoria_id, p.categoria_id) AS cat_id, IFNULL(m.subcategoria_id, p.subcategoria_id) AS sub_id,
               IFNULL(c.nombre, '') AS cat, IFNULL(s.nombre, '') AS sub
          FROM proto_productos p
          LEFT JOIN productos m ON m.id = p.producto_id
          LEFT JOIN categorias c ON c.id = IFNULL(m.categoria_id, p.categoria_id)
          LEFT JOIN subcategorias s ON s.id = IFNULL(m.subcategoria_id, p.subcategoria_id) WHERE p.id = $id
        """, ("$id", id)).Select(Leer).FirstOrDefault();
    }

    public static List<CodigoProveedor> CodigosDePrueba(long protoId)
    {
        using var cn = Open();
        // Rows come back in id order, and null columns become empty strings.
        return Query(cn, "SELECT proveedor_rut, proveedor_nombre, codigo FROM proto_codigos_proveedor WHERE proto_id = $p ORDER BY id",
                ("$p", protoId))
            .Select(r => new CodigoProveedor(Convert.ToString(r["proveedor_rut"]) ?? "",
                Convert.ToString(r["proveedor_nombre"]) ?? "", Convert.ToString(r["codigo"]) ?? "")).ToList();
    }

    public static string? ValidarCodigos(IReadOnlyList<CodigoProveedor> codigos)
    {
        // Blank codes are skipped entirely. A non-blank code needs a RUT that is non-empty after
        // cleaning. Repeats are checked only against earlier entries with the same trimmed code
        // and cleaned RUT, so one code under two different suppliers passes. The first problem
        // found is returned, or null when there is none.
        for (int i = 0; i < codigos.Count; i++)
        {
            var c = codigos[i];
            if (c.Codigo.Trim().Length == 0) continue;
            if (RutLimpio(c.Rut).Length == 0)
                return $"Código de proveedor «{c.Codigo.Trim()}»: elige de qué proveedor es.";
            if (codigos.Take(i).Any(o => o.Codigo.Trim() == c.Codigo.Trim() && RutLimpio(o.Rut) == RutLimpio(c.Rut)))
                return $"El código «{c.Codigo.Trim()}» de ese proveedor está repetido.";
        }
        return null;
    }

    /// <summary>Edita un producto de la prueba. Cantidad y costo no se tocan aquí:
    /// eso es terreno de las facturas.</summary>
    public static string? Guardar(long id, string codigo, string nombre, long? categoriaId, long? subcategoriaId,
        string unidad, double precioVenta, IReadOnlyList<CodigoProveedor> codigos)
    {
        // Name, code list, master ownership and cross-product conflicts are all checked before the
        // transaction opens, so a refusal returns a message without writing anything.
        if (nombre.Trim().Length == 0) return "Falta el nombre del producto.";
        var err = ValidarCodigos(codigos);
        if (err != null) return err;

        using var cn = Open();
        // An id above zero means editing. Rows linked to a master product are refused because
        // their data lives in the master.
        if (id > 0 && Scalar<long>(cn, "SELECT COUNT(*) FROM proto_productos WHERE id = $id AND producto_id IS NOT NULL", ("$id", id)) > 0)
            return "Este producto es del maestro: edítalo en Inventario → Productos (ahí están sus códigos de proveedor).";

        foreach (var c in codigos.Where(c => c.Codigo.Trim().Length > 0))
        {
            // Conflicts are searched among other test products with the same cleaned RUT and
            // trimmed code. For a new product the id is zero or less, so the exclusion leaves
            // every existing product in the search.
            var otro = Scalar<long>(cn, """
                SELECT proto_id FROM proto_codigos_proveedor WHERE proveedor_rut = $r AND codigo = $c AND proto_id <> $id LIMIT 1
                """, ("$r", RutLimpio(c.Rut)), ("$c", c.Codigo.Trim()), ("$id", id));
            if (otro > 0) return $"El código «{c.Codigo.Trim()}» de ese proveedor ya lo tiene otro producto de la prueba.";
        }

        using var tx = cn.BeginTransaction();
        // One parameter array serves both the update and the insert; the insert does not use $id.
        var args = new[] { ("$co", codigo.Trim()), ("$n", nombre.Trim()), ("$ca", (object?)categoriaId ?? DBNull.Value),
            ("$su", (object?)subcategoriaId ?? DBNull.Value),
            ("$u", unidad.Trim().Length > 0 ? unidad.Trim().ToUpperInvariant() : "UN"),
            ("$pv", precioVenta), ("$id", id) };
        if (id > 0)
        {
            Execute(cn, """
                UPDATE proto_productos SET codigo = $co, nombre = $n, categoria_id = $ca, subcategoria_id = $su, unidad = $u, precio_venta = $pv,
                                 updated_at = datetime('now','localtime') WHERE id = $id
                """, args);
        }
        else
        {
            Execute(cn, """
                INSERT INTO proto_productos (codigo, nombre, categoria_id, subcategoria_id, unidad, precio_venta) VALUES ($co, $n, $ca, $su, $u, $pv)
                """, args);
            // The new id is read on the same connection, and a blank code becomes PR plus the id
            // padded to five digits.
            id = Scalar<long>(cn, "SELECT last_insert_rowid()");
            if (codigo.Trim().Length == 0) Execute(cn, "UPDATE proto_productos SET codigo = $c WHERE id = $id", ("$c", $"PR{id:00000}"), ("$id", id));
        }

        // Supplier codes are replaced wholesale: all rows for the product are deleted, then only
        // the non-blank entries are inserted again, inside the same transaction.
        Execute(cn, "DELETE FROM proto_codigos_proveedor WHERE proto_id = $id", ("$id", id));
        foreach (var c in codigos.Where(c => c.Codigo.Trim().Length > 0))
            Execute(cn, "INSERT INTO proto_codigos_proveedor (proto_id, proveedor_rut, proveedor_nombre, codigo) VALUES ($p, $r, $n, $c)",
                ("$p", id), ("$r", RutLimpio(c.Rut)), ("$n", c.Nombre.Trim()), ("$c", c.Codigo.Trim()));
        tx.Commit();
        return null;
    }

    // ═════════════════════════════════════════════════════════════ bitácora

    public static List<Importacion> Importaciones() => Importaciones(null, null, "", "");

    /// <summary>
    /// Facturas ingresadas a la prueba, con filtro de fecha, de proveedor/folio y de
    /// estado.
    /// </summary>
    public static List<Importacion> Importaciones(DateTime? desde, DateTime? hasta, string buscar, string estado)
    {
        using var cn = Open();
        // Each empty parameter disables its filter. Dates compare as text on the first ten
        // characters of created_at against yyyy-MM-dd, inclusive at both ends. A NULL estado
        // matches as INGRESADA, and the newest imports come first.
        return Query(cn, """
            SELECT * FROM proto_importaciones
                               WHERE ($d = '' OR substr(created_at, 1, 10) >= $d) AND ($h = '' OR substr(created_at, 1, 10) <= $h)
                                 AND ($q = '' OR proveedor_nombre LIKE '%' || $q || '%' OR proveedor_rut LIKE '%' || $q || '%' OR folio LIKE '%' || $q || '%')
                                 AND ($e = '' OR IFNULL(estado, 'INGRESADA') = $e)
                               ORDER BY id DESC
            """,
                ("$d", desde?.ToString("yyyy-MM-dd") ?? ""), ("$h", hasta?.ToString("yyyy-MM-dd") ?? ""),
                ("$q", (buscar ?? "").Trim()), ("$e", estado ?? ""))
            .Select(r => new Importacion(
                Convert.ToInt64(r["id"]), Convert.ToString(r["created_at"]) ?? "", Convert.ToString(r["proveedor_nombre"]) ?? "",
                Convert.ToString(r["folio"]) ?? "", Convert.ToInt32(r["lineas"]), Convert.ToInt32(r["existentes"]),
                Convert.ToInt32(r["nuevos"]), Convert.ToInt32(r["pendientes"]), Convert.ToDouble(r["neto"]),
                Convert.ToString(r["tipo"]) ?? "", Convert.ToString(r["estado"]) ?? "INGRESADA",
                Convert.ToString(r["usuario"]) ?? "", Convert.ToString(r["lote"]) ?? "", Convert.ToString(r["archivo"]) ?? ""))
            .ToList();
    }

    /// <summary>Historial de un lote de importación; acá solo se lee.</summary>
    public static List<LineaBitacora> Bitacora(string lote)
    {
        using var cn = Open();
        // A null lote is queried as an empty string, and entries come back in insertion order.
        return Query(cn, "SELECT * FROM compras_importacion_bitacora WHERE lote = $l ORDER BY id", ("$l", lote ?? ""))
            .Select(r => new LineaBitacora(
                Convert.ToString(r["created_at"]) ?? "", Convert.ToString(r["accion"]) ?? "",
                Convert.ToString(r["usuario"]) ?? "", Convert.ToString(r["archivo"]) ?? "",
                Convert.ToString(r["descripcion"]) ?? "", Convert.ToString(r["codigo_proveedor"]) ?? "",
                Convert.ToString(r["producto_nombre"]) ?? "", Convert.ToString(r["calce"]) ?? "",
                Convert.ToDouble(r["cantidad"]), Convert.ToDouble(r["costo"]),
                Convert.ToDouble(r["stock_antes"]), Convert.ToDouble(r["stock_despues"]),
                Convert.ToDouble(r["costo_antes"]), Convert.ToDouble(r["costo_despues"])))
            .ToList();
    }
}
