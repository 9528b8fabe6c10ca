using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

public static partial class PrototipoCompras
{

    /// <summary>
    /// El descartar del prototipo. Tabla propia: no toca los documentos del SII de compra
    /// (la lista que se saca de ahí). Si la factura ya estaba descartada, no se repite.
    /// </summary>
    public static void Descartar(Documento d, string usuario = "")
    {
        // A discard is keyed by ClaveDescarte, so an invoice already discarded returns here
        // without adding a second row.
        if (ClavesDescartadas().Contains(ClaveDescarte(d))) return;
        using var cn = Db.Open();
        Db.Execute(cn, @"INSERT INTO compras_importacion_descartadas
                                    (proveedor_rut, proveedor_nombre, tipo, folio, usuario, updated_at)
                         VALUES ($r, $n, $t, $f, $u, datetime('now','localtime'))",
            ("$r", d.ProveedorRut), ("$n", d.ProveedorNombre), ("$t", d.Tipo), ("$f", d.Folio), ("$u", usuario));
    }

    /// <summary>Vuelve a listar una factura descartada: su descarte queda en borrado lógico.</summary>
    public static void RecuperarDescartada(Documento d)
    {
        var clave = ClaveDescarte(d);
        using var cn = Db.Open();
        // Matching is done in C# through ClaveDescarte rather than in SQL, so rows stored with a
        // differently written RUT, type or folio still match the key. Every live row with the same
        // key is soft-deleted, including duplicates, and the invoice lists again.
        foreach (var r in Db.Query(cn, "SELECT id, proveedor_rut, tipo, folio FROM compras_importacion_descartadas WHERE IFNULL(borrado,0) = 0"))
            if (ClaveDescarte(Convert.ToString(r["proveedor_rut"]), Convert.ToString(r["tipo"]), Convert.ToString(r["folio"])) == clave)
                Db.Execute(cn, "UPDATE compras_importacion_descartadas SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $id",
                    ("$id", Convert.ToInt64(r["id"])));
    }

    /// <summary>Un código propio del proveedor por producto.</summary>
    public static bool AsignarCodigoProveedor(SqliteConnection cn, bool delMaestro, long id, string proveedorRut,
                                              string proveedorNombre, string codigo, bool deLaPrueba = true, double unidades = 1)
    {
        var c = (codigo ?? "").Trim();
        var rut = RutLimpio(proveedorRut);
        // Returning true with an empty RUT lets the caller carry on as if the code were stored,
        // although nothing is written.
        if (rut.Length == 0) return true; // sin proveedor no hay a quién asignarle el código
        // Unidades below 2 (zero, negatives, fractions under 2) are stored as 1, meaning one piece
        // per purchase unit.
        if (unidades < 2) unidades = 1;

        // An empty code records "this product, from this supplier, by description only". It only
        // inserts when no live row exists for the pair, so it never overwrites a real code already
        // learned.
        if (c.Length == 0)
        {
            if (delMaestro)
            {
                if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos_codigos_proveedor WHERE producto_id = $p AND proveedor_rut = $r AND IFNULL(borrado, 0) = 0", ("$p", id), ("$r", rut)) == 0)
                {
                    // cerrar el "este producto, de este proveedor, SOLO por la descripción": esa preferencia
                    // no va por código (que queda vacío), va en la propia fila del código → desambigua los
                    // productos maestro hermanos que comparten ruta de fábrica.
                    Db.Execute(cn, @"INSERT INTO productos_codigos_proveedor (producto_id, proveedor_rut, proveedor_nombre, codigo, updated_at)
                                     VALUES ($p, $r, $n, '', datetime('now','localtime'))",
                        ("$p", id), ("$r", rut), ("$n", proveedorNombre.Trim()));
                    // last_insert_rowid() must run straight after the INSERT on the same
                    // connection. Any statement in between would mark the wrong row as learned by
                    // the prototype.
                    if (deLaPrueba) Db.Execute(cn, "INSERT OR IGNORE INTO proto_codigos_aprendidos (codigo_id) VALUES (last_insert_rowid())");
                }
            }
            else if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM proto_codigos_proveedor WHERE proto_id = $p AND proveedor_rut = $r", ("$p", id), ("$r", rut)) == 0)
                Db.Execute(cn, "INSERT INTO proto_codigos_proveedor (proto_id, proveedor_rut, proveedor_nombre, codigo) VALUES ($p, $r, $n, '')",
                    ("$p", id), ("$r", rut), ("$n", proveedorNombre.Trim()));
            return true;
        }

        if (delMaestro)
        {
            // un código por proveedor no puede repetirse: queda con el producto que ya lo tiene
            if (ProductoConCodigoProveedor(cn, rut, c) is var (pid, _, _))
            {
                // When the code already belongs to this same product, only the units are
                // refreshed. When it belongs to another product, nothing changes and false tells
                // the caller the code was refused.
                if (pid == id) // de la misma ficha: ajustar las equivalencias (gramaje, piezas por compra)
                    Db.Execute(cn, @"UPDATE productos_codigos_proveedor SET unidades = $u, updated_at = datetime('now','localtime')
                                     WHERE codigo = $c AND proveedor_rut = $r AND producto_id = $p AND IFNULL(borrado, 0) = 0",
                        ("$u", unidades), ("$c", c), ("$r", rut), ("$p", id));
                // True only when the existing owner is this product, because a supplier code can
                // point to one product only.
                return pid == id;
            }
            // el "código vacío" que pudiera haber quedado por el otro lado (SOLO-DESCRIPCIÓN) se completa aquí
            if (Db.Execute(cn, @"UPDATE productos_codigos_proveedor SET codigo = $c, unidades = $u, updated_at = datetime('now','localtime')
                                  WHERE id = (SELECT id FROM productos_codigos_proveedor WHERE producto_id = $p AND proveedor_rut = $r AND codigo = ''
                                              AND IFNULL(borrado, 0) = 0 LIMIT 1)",
                    ("$c", c), ("$u", unidades), ("$p", id), ("$r", rut)) > 0)
                return true;
            // This is reached only when the code is free and no empty "description only" row
            // existed to fill, so each pair gets at most one new row per call.
            Db.Execute(cn, @"INSERT INTO productos_codigos_proveedor (producto_id, proveedor_rut, proveedor_nombre, codigo, unidades, updated_at)
                             VALUES ($p, $r, $n, $c, $u, datetime('now','localtime'))",
                ("$p", id), ("$r", rut), ("$n", proveedorNombre.Trim()), ("$c", c), ("$u", unidades));
            if (deLaPrueba) Db.Execute(cn, "INSERT OR IGNORE INTO proto_codigos_aprendidos (codigo_id) VALUES (last_insert_rowid())");
            return true;
        }

        // igual que arriba: un código que el proveedor usa dos veces también choca en la prueba
        long otra = Db.Scalar<long>(cn, "SELECT proto_id FROM proto_codigos_proveedor WHERE proveedor_rut = $r AND codigo = $c LIMIT 1", ("$r", rut), ("$c", c));
        // A proto_id of 0 or no row reads as "free". A code already used by another proto entry
        // makes the call return false without writing.
        if (otra > 0) return otra == id;
        Db.Execute(cn, "INSERT INTO proto_codigos_proveedor (proto_id, proveedor_rut, proveedor_nombre, codigo) VALUES ($p, $r, $n, $c)",
            ("$p", id), ("$r", rut), ("$n", proveedorNombre.Trim()), ("$c", c));
        return true;
    }

    /// <summary>
    /// Recuerda, por proveedor y en la descripción tal cual viene, el producto al cual corresponde. Si la próxima
    /// factura del mismo RUT trae la misma línea y la descripción coincide, se reconoce.
    /// No toca el código del proveedor: una línea sin código seguirá quedando sin código al guardar.
    /// Si esa misma descripción ya apuntaba a OTRO producto de ese proveedor, se le quita (ver nota abajo): una
    /// descripción recuerda UN producto; lo que la usaba en lugar del recordado deja de tenerla.
    /// </summary>
    public static void RecordarDescripcion(SqliteConnection cn, long productoId, string proveedorRut, string proveedorNombre, string descripcion)
    {
        var rut = RutLimpio(proveedorRut);
        var desc = DescripcionNormal(descripcion);
        // An empty RUT or a description that normalizes to empty teaches nothing. Normalizing
        // first means spacing or case differences still count as the same description.
        if (rut.Length == 0 || desc.Length == 0) return;

        // Set when this product already holds the description. The loop still runs to the end so
        // other products lose it, and only then does the method stop.
        bool aprendida = false;

        // Una descripción recuerda UN producto para este proveedor. Si ya estaba recordada para OTRO
        // producto, hay que quitársela a ese: si no, dos productos quedan llamándose igual para el mismo
        // proveedor. Una fila con código no se borra: puede traer el código con el que se le factura.
        foreach (var f in Db.Query(cn, @"SELECT id, producto_id, codigo, descripcion FROM productos_codigos_proveedor
                                          WHERE proveedor_rut = $r AND IFNULL(borrado, 0) = 0 AND IFNULL(descripcion, '') <> ''", ("$r", rut)))
        {
            // The comparison uses DescripcionNormal on both sides, so the stored text can differ
            // in form from desc and still be taken from another product.
            if (DescripcionNormal(Convert.ToString(f["descripcion"])) != desc) continue;
            if (Convert.ToInt64(f["producto_id"]) == productoId) { aprendida = true; continue; }
            // si ya no traía código, la fila sobra del todo; si traía, solo se le quita la descripción
            Db.Execute(cn, (Convert.ToString(f["codigo"]) ?? "").Length == 0
                ? "UPDATE productos_codigos_proveedor SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $id"
                : "UPDATE productos_codigos_proveedor SET descripcion = '', updated_at = datetime('now','localtime') WHERE id = $id",
                ("$id", f["id"]));
        }
        // When the description was already learned for this product, nothing new is written, which
        // keeps the same description from being stored twice for one product.
        if (aprendida) return;

        // Completa primero un código ya aprendido (no lo pisa si ya había otra descripción).
        if (Db.Execute(cn, @"UPDATE productos_codigos_proveedor SET descripcion = $d, updated_at = datetime('now','localtime')
                              WHERE id = (SELECT id FROM productos_codigos_proveedor WHERE producto_id = $p AND proveedor_rut = $r
                                          AND IFNULL(descripcion, '') = '' AND IFNULL(borrado, 0) = 0 ORDER BY id DESC LIMIT 1)",
                ("$d", descripcion.Trim()), ("$p", productoId), ("$r", rut)) > 0)
            return;

        // Aprender sin código: la próxima factura con la misma descripción ya llega reconocida.
        Db.Execute(cn, @"INSERT INTO productos_codigos_proveedor (producto_id, proveedor_rut, proveedor_nombre, codigo, descripcion, updated_at)
                         VALUES ($p, $r, $n, '', $d, datetime('now','localtime'))",
            ("$p", productoId), ("$r", rut), ("$n", proveedorNombre.Trim()), ("$d", descripcion.Trim()));
        // This runs unconditionally, unlike the deLaPrueba-guarded inserts, so every description
        // learned here is tagged as learned by the prototype.
        Db.Execute(cn, "INSERT OR IGNORE INTO proto_codigos_aprendidos (codigo_id) VALUES (last_insert_rowid())");
    }

    private static void AprenderDeLinea(SqliteConnection cn, long productoId, string rut, string proveedorNombre, LineaPrototipo l)
    {
        // The description is learned for every match type, even a manual choice. Only
        // abbreviations are limited to the match types below.
        RecordarDescripcion(cn, productoId, rut, proveedorNombre, l.Descripcion); // siempre, sea el calce que sea
        var p = l.Producto;
        if (p is not null && p.EsDelMaestro
            && l.Calce is Calce.Sugerido or Calce.Elegido or Calce.Modelo or Calce.Ia or Calce.Pack)
        {
            // lo que se aprende es la forma de la línea, apuntando al nombre del producto
            var forma = l.EsPackCompra ? DetectarPack(l.Descripcion).Abrev : l.Descripcion;
            // For a pack line the learned form is the pack abbreviation found in the description,
            // not the full line. For example, "6 x 350cc" might teach just the abbreviation that
            // DetectarPack returns.
            Abreviaturas.Aprender(cn, forma, p.Nombre);
        }
    }

    /// <summary>Los códigos que el proveedor pide para este producto (pueden ser varios).</summary>
    public static List<CodigoProveedor> CodigosDe(SqliteConnection cn, long productoId) =>
        Db.Query(cn, @"SELECT proveedor_rut, proveedor_nombre, codigo FROM productos_codigos_proveedor
                        WHERE producto_id = $p AND IFNULL(borrado, 0) = 0 ORDER BY id", ("$p", productoId))
          .Select(r => new CodigoProveedor(Convert.ToString(r["proveedor_rut"]) ?? "",
              Convert.ToString(r["proveedor_nombre"]) ?? "", Convert.ToString(r["codigo"]) ?? "")).ToList();

    /// <summary>
    /// Guarda la lista de códigos tal cual la deja el diálogo: agrega, borra y cambia.
    /// </summary>
    public static void GuardarCodigosDe(SqliteConnection cn, long productoId, IEnumerable<CodigoProveedor> codigos)
    {
        // "este producto, de este proveedor, SOLO por la descripción" se cierra con un código VACÍO: eso
        // desambigua los hermanos de un producto (productos maestro) que comparten ruta de fábrica.
        var ls = codigos.Where(c => c.Codigo.Trim().Length > 0 || RutLimpio(c.Rut).Length > 0)
                        .Select(c => new CodigoProveedor(RutLimpio(c.Rut), c.Nombre.Trim(), c.Codigo.Trim()))
                        .ToList();
        // se quitan los que ya no están, en borrado lógico
        foreach (var f in Db.Query(cn, "SELECT id, proveedor_rut, codigo FROM productos_codigos_proveedor WHERE producto_id = $p AND IFNULL(borrado, 0) = 0", ("$p", productoId)))
        {
            // A row counts as kept only if both the cleaned RUT and the exact code match a dialog
            // entry. Changing the code in the dialog therefore soft-deletes the old row and
            // inserts a new one.
            bool sigue = ls.Any(c => c.Rut == RutLimpio(Convert.ToString(f["proveedor_rut"])) && c.Codigo == (Convert.ToString(f["codigo"]) ?? ""));
            if (!sigue)
                Db.Execute(cn, "UPDATE productos_codigos_proveedor SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $id", ("$id", f["id"]));
        }
        // Dialog entries with no code and no RUT were filtered out earlier. An entry with a RUT
        // and an empty code stays on purpose as the "description only" marker.
        foreach (var c in ls)
            if (Db.Scalar<long>(cn, @"SELECT COUNT(*) FROM productos_codigos_proveedor WHERE producto_id = $p AND proveedor_rut = $r AND codigo = $c
                                       AND IFNULL(borrado, 0) = 0", ("$p", productoId), ("$r", c.Rut), ("$c", c.Codigo)) == 0)
                Db.Execute(cn, @"INSERT INTO productos_codigos_proveedor (producto_id, proveedor_rut, proveedor_nombre, codigo, updated_at)
                                 VALUES ($p, $r, $n, $c, datetime('now','localtime'))",
                    ("$p", productoId), ("$r", c.Rut), ("$n", c.Nombre), ("$c", c.Codigo));
    }

    /// <summary>
    /// Recuerda por proveedor las líneas marcadas como servicio (y olvida las desmarcadas), para que la
    /// próxima factura con las mismas llegue clasificada sola.
    /// </summary>
    private static void RecordarServicios(string rut, IReadOnlyList<LineaPrototipo> lineas)
    {
        // Only lines whose service mark changed are written. A line already remembered and still
        // marked as a service is left alone.
        foreach (var l in lineas)
            try
            {
                // Each line is wrapped on its own, so one line that fails does not stop the rest
                // from being remembered or stop the invoice from being registered.
                if (l.EsServicio && !l.ServicioRecordado) EmparejadorCompras.MarcarServicio(rut, l.Descripcion, false);
                else if (!l.EsServicio && l.ServicioRecordado) EmparejadorCompras.DesmarcarServicio(rut, l.Descripcion);
            }
            catch { } // si falla, la factura igual se registra
    }

    /// <summary>Las líneas de servicio o cargo también cuentan en el resultado.</summary>
    private static Resultado ConCargos(Resultado r, int cargos) =>
        cargos == 0 ? r : r with
        {
            Lineas = r.Lineas + cargos,
            Detalle = r.Detalle.Concat(new[] { $"{cargos} línea(s) de servicio o cargo: no entran al inventario." }).ToList()
        };

    /// <summary>
    /// La factura traía solo servicios o cargos: no mueve stock ni costo. Se registra igual,
    /// para que quede el documento.
    /// </summary>
    private static Resultado RegistrarSoloCargos(Documento doc, IReadOnlyList<LineaPrototipo> lineas, string usuario)
    {
        using var cn = Db.Open();
        var rut = RutLimpio(doc.ProveedorRut);
        // A service-only invoice is checked for duplicates too, by cleaned RUT, type and folio,
        // before any row is written.
        if (YaImportada(cn, rut, doc.Tipo, doc.Folio))
            throw new InvalidOperationException($"La factura N° {doc.Folio} de {doc.ProveedorNombre} ya se ingresó.");

        Db.Execute(cn, @"INSERT INTO proto_importaciones (proveedor_rut, proveedor_nombre, tipo, folio, fecha_documento, neto, lineas, usuario)
                         VALUES ($r, $n, $t, $f, $d, $m, $l, $u)",
            ("$r", rut), ("$n", doc.ProveedorNombre.Trim()), ("$t", doc.Tipo.Trim()), ("$f", doc.Folio.Trim()),
            ("$d", doc.Fecha), ("$m", lineas.Sum(l => l.Cantidad * l.Costo)), ("$l", lineas.Count), ("$u", usuario));
        // Read on the same connection right after the insert so the id belongs to this import.
        var compraId = Db.Scalar<long>(cn, "SELECT last_insert_rowid()");
        return new Resultado(compraId, lineas.Count, 0, 0, 0,
            new[] { $"{lineas.Count} línea(s) de servicio o cargo: no entran al inventario." });
    }


    /// <summary>
    /// Categoría y subcategoría, sin abrir el cuadre de caja: viven en las mismas
    /// tablas (categorias / subcategorias). Si faltan y se pide, se crean.
    /// </summary>
    public static long? IdCategoria(SqliteConnection cn, string nombre, bool crear)
    {
        var n = (nombre ?? "").Trim();
        if (n.Length == 0) return null;
        // Categories are matched in C# through Norm over all active rows, so names differing only
        // in case or accents find the existing one instead of creating a duplicate.
        var id = Db.Query(cn, "SELECT id, nombre FROM categorias WHERE activo = 1")
                   .FirstOrDefault(r => Norm(Convert.ToString(r["nombre"])) == Norm(n))?["id"];
        if (id is not null) return Convert.ToInt64(id);
        if (!crear) return null;
        Db.Execute(cn, "INSERT INTO categorias (nombre) VALUES ($n)", ("$n", n));
        return Db.Scalar<long>(cn, "SELECT last_insert_rowid()");
    }

    public static long? IdSubcategoria(SqliteConnection cn, long? categoriaId, string nombre, bool crear)
    {
        var n = (nombre ?? "").Trim();
        // Without a category id there is nothing to hang a subcategory on, so it returns null even
        // when crear is true.
        if (categoriaId is null || n.Length == 0) return null;
        var id = Db.Query(cn, "SELECT id, nombre FROM subcategorias WHERE categoria_id = $c AND activo = 1", ("$c", categoriaId))
                   .FirstOrDefault(r => Norm(Convert.ToString(r["nombre"])) == Norm(n))?["id"];
        if (id is not null) return Convert.ToInt64(id);
        if (!crear) return null;
        Db.Execute(cn, "INSERT INTO subcategorias (categoria_id, nombre) VALUES ($c, $n)", ("$c", categoriaId), ("$n", n));
        return Db.Scalar<long>(cn, "SELECT last_insert_rowid()");
    }

    /// <summary>
    /// La unidad de la factura, resuelta en la tabla real de unidades; lo desconocido cae en UNID.
    /// </summary>
    private static long? IdUnidad(SqliteConnection cn, string unidad)
    {
        var u = Norm(unidad);
        var tabla = Db.Query(cn, "SELECT id, nombre, abreviatura FROM unidades WHERE activo = 1 AND IFNULL(borrado, 0) = 0 ORDER BY id");
        // Fallback order: exact abbreviation or name, then the first unit whose name starts with
        // "UNID", then the lowest id. It is null only when no active unit exists at all.
        var row = tabla.FirstOrDefault(r => Norm(Convert.ToString(r["abreviatura"])) == u || Norm(Convert.ToString(r["nombre"])) == u)
                  ?? tabla.FirstOrDefault(r => Norm(Convert.ToString(r["nombre"])).StartsWith("UNID")) // "Unidad", "Unidad de Medida", etc.
                  ?? tabla.FirstOrDefault();
        return row is null ? null : Convert.ToInt64(row["id"]);
    }

    /// <summary>El tipo de documento, como en Compras: "Factura de Compra Electrónica", "Guía de Despacho Electrónica", etc.</summary>
    public static string TipoEnCompras(string tipo)
    {
        var n = Norm(tipo);
        // Order matters: "NOTA DE CREDITO" and "NOTA DE DEBITO" are checked before "COMPRA" and
        // "EXENTA", so each note keeps its own type even when the text also contains those words.
        return n.Contains("NOTA DE CREDITO") ? "Nota de Crédito Electrónica"
             : n.Contains("NOTA DE DEBITO") ? "Nota de Débito Electrónica"
             : n.Contains("GUIA") ? "Guía de Despacho Electrónica"
             : n.Contains("COMPRA") ? "Factura de Compra Electrónica"
             : n.Contains("EXENTA") || n.Contains("NO AFECTA") ? "Factura Exenta Electrónica"
             : "Factura Electrónica";
    }

    /// <summary>La fecha guardada por Compras es ISO (yyyy-MM-dd); el XML la trae dd/MM/yyyy.</summary>
    private static string FechaIso(string fecha)
    {
        // Formats are tried in this order, and a single unparsable or empty date quietly becomes
        // today's date.
        foreach (var f in new[] { "yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yyyy" })
            if (DateTime.TryParseExact((fecha ?? "").Trim(), f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d.ToString("yyyy-MM-dd");
        return DateTime.Today.ToString("yyyy-MM-dd");
    }

    private static string ArchivoDe(Documento doc) =>
        doc.Codigo.StartsWith("ARCHIVO:") ? doc.Codigo.Split(':')[1] : "Registro del SII";

    private static string CalceTexto(LineaPrototipo l) =>
        l.EsServicio ? "Servicio o cargo"
        : l.EsNuevo ? "Creado desde la factura"
        : l.Calce switch { Calce.Sugerido or Calce.Modelo => "Sugerencia aceptada", Calce.Ia => "Propuesta de la IA aceptada", Calce.Pack => "Pack reconocido en la descripción", Calce.Elegido => "Elegido a mano", _ => l.EstadoTexto };

    /// <summary>Stock, costo y promedio en este momento (lo que la bitácora compara antes y después).</summary>
    private static Foto FotoProducto(SqliteConnection cn, long id)
    {
        // .First() throws if the product id does not exist, so the product must already be saved
        // before the snapshot is taken.
        var p = Db.Query(cn, "SELECT IFNULL(costo, 0) AS c, IFNULL(costo_promedio, 0) AS p FROM productos WHERE id = $p", ("$p", id)).First();
        return new Foto(Db.Scalar<double>(cn, "SELECT IFNULL(SUM(stock), 0) FROM inventarios WHERE producto_id = $p", ("$p", id)),
                        Convert.ToDouble(p["c"]), Convert.ToDouble(p["p"]));
    }

    /// <summary>Una fila de la bitácora de importación de compras.</summary>
    private static void EscribirBitacora(SqliteConnection cn, string lote, long compraId, long? productoId, string accion, string usuario,
        string archivo, string rut, string proveedor, string tipoDoc, string folio, string fecha, string descripcion,
        string codigo, string producto, string calce, double cantidad, double costo, Foto antes, Foto despues)
    {
        Db.Execute(cn, @"INSERT INTO compras_importacion_bitacora (lote, compra_id, producto_id, accion, usuario, archivo, proveedor_rut, proveedor_nombre, tipo_doc,
                             folio, fecha_documento, descripcion, codigo_proveedor, producto_nombre, calce, cantidad, costo, stock_antes, stock_despues,
                             costo_antes, costo_despues, promedio_antes, promedio_despues, updated_at)
                         VALUES ($lo, $co, $pr, $ac, $us, $ar, $ru, $pn, $td, $fo, $fe, $de, $cp, $no, $ca, $q, $k, $sa, $sd, $ka, $kd, $pa, $pd, datetime('now','localtime'))",
            ("$lo", lote), ("$co", compraId > 0 ? compraId : DBNull.Value), ("$pr", productoId ?? (object)DBNull.Value),
            ("$ac", accion), ("$us", usuario), ("$ar", archivo), ("$ru", rut), ("$pn", proveedor), ("$td", tipoDoc),
            ("$fo", folio), ("$fe", fecha), ("$de", descripcion), ("$cp", codigo), ("$no", producto), ("$ca", calce),
            ("$q", cantidad), ("$k", costo), ("$sa", antes.Stock), ("$sd", despues.Stock), ("$ka", antes.Costo), ("$kd", despues.Costo),
            ("$pa", antes.Promedio), ("$pd", despues.Promedio));
    }
}
