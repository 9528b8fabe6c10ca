/*
 * Imports a supplier document (an invoice, or a credit note when the mapped type says so) straight
 * into Compras and the product master, all inside one SQLite transaction. Validation runs first,
 * before the transaction opens. Then the purchase is registered and an import header row is
 * written. A first pass over the lines resolves or creates each product and snapshots its state,
 * then stock movements and any credit-note adjustment are applied in bulk. A second pass writes
 * the per-line log and the bitácora using the post-movement snapshots. FilaDePrueba copies a
 * master product into proto_productos on demand.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;
namespace PrivoRix.Services;
public static partial class PrototipoCompras
{
    /// <summary>
    /// Returns a Resultado built from the header id and counters, passed through ConCargos with the
    /// number of service lines; any validation failure throws before anything is written.
    /// </summary>
    private static Resultado ImportarDirecto(Documento doc, IReadOnlyList<LineaPrototipo> todas, string usuario)
    {
        // A signed-in user and branch are required; both ids must be positive.
        if (Session.UserId <= 0 || Session.SucursalId <= 0)
            throw new InvalidOperationException("Entra con tu usuario y sucursal antes de ingresar facturas.");
        // The folio must parse to a positive number through ConciliacionService.FolioNumerico.
        if (ConciliacionService.FolioNumerico(doc.Folio) <= 0)
            throw new InvalidOperationException($"El folio «{doc.Folio}» no es válido.");
        string tipo = TipoEnCompras(doc.Tipo);
        // Credit-note mode changes the whole flow: no products are created or edited, stock is
        // subtracted and the referenced invoice is adjusted.
        bool nc = tipo == "Nota de Crédito Electrónica";
        // Only goods lines count as merchandise; services and charges are excluded here and from
        // the returned line count.
        var mercancia = todas.Where(l => !l.EsServicio).ToList();

        using var cn = Db.Open();

        string rut = RutLimpio(doc.ProveedorRut);
        // Maps each trimmed own code to the line index and master id that last used it, to catch
        // the same code on two lines.
        var propios = new Dictionary<string, (int Linea, long Maestro)>();  // código propio → línea
        for (int i = 0; i < mercancia.Count; i++)
        {
            // In credit-note mode every goods line must point to a master product; this is checked
            // before the skip below, so it holds even for non-editable lines.
            if (nc && mercancia[i].Producto is not { EsDelMaestro: true })
                throw new InvalidOperationException($"Línea {i + 1}: una nota de crédito no crea productos. Elige el producto o márcala como servicio o cargo.");
            string codigo = mercancia[i].Codigo.Trim();
            // Lines with a non-editable record or an empty code skip the duplicate, ownership and
            // name checks.
            if (!mercancia[i].FichaEditable || codigo.Length == 0) continue;
            long maestro = mercancia[i].Producto?.MaestroId ?? 0;
            if (propios.TryGetValue(codigo, out var ya))
            {
                // A repeated code is allowed only when both lines point to the same nonzero
                // master; for example two new lines coded "A1" fail with "Líneas 1 y 2".
                if (maestro == 0 || ya.Maestro != maestro)
                    throw new InvalidOperationException($"Líneas {ya.Linea + 1} y {i + 1}: el código propio «{codigo}» está repetido.");
            }
            propios[codigo] = (i, maestro);
            long ocupado = Db.Scalar<long>(cn, "SELECT id FROM productos WHERE codigo = $c", ("$c", codigo));
            // For a new product (maestro 0), any product already holding the code is a conflict;
            // for an existing one, only a different product is.
            if (ocupado > 0 && ocupado != maestro)
                throw new InvalidOperationException($"Línea {i + 1}: el código propio «{codigo}» ya lo tiene otro producto.");
            if (mercancia[i].Nombre.Trim().Length == 0)
                throw new InvalidOperationException($"Línea {i + 1}: falta el nombre del producto.");
        }

        // The duplicate-import check runs inside the transaction, so it and all later writes
        // commit or roll back together.
        using var tx = cn.BeginTransaction();
        if (YaImportada(cn, rut, doc.Tipo, doc.Folio))
            throw new InvalidOperationException($"La factura N° {doc.Folio} de {doc.ProveedorNombre} ya se ingresó.");
        string iso = FechaIso(doc.Fecha);
        string proveedorRut = FacturaCompraService.NormalizarRut(doc.ProveedorRut);

        long? refCompraId = null;
        string? refAnterior = null;
        double? refAdeudadoAntes = null;
        if (nc)
        {
            // Finds the original invoice: folio equal to FolioRef, not itself a credit note, not
            // deleted, and a RUT that matches after uppercasing and stripping dots and spaces; the
            // lowest id wins.
            var original = Db.Query(cn, @"SELECT id, pago, adeudado FROM compras_factura WHERE folio = $f AND tipo_doc <> $nc AND COALESCE(borrado, 0) = 0
                                       AND REPLACE(REPLACE(UPPER(rut_proveedor), '.', ''), ' ', '') = $r ORDER BY id LIMIT 1",
                ("$f", doc.FolioRef.Trim()), ("$nc", "Nota de Crédito Electrónica"), ("$r", proveedorRut)).FirstOrDefault();
            if (original is null)
                throw new InvalidOperationException($"Esta nota de crédito apunta a la factura N° {(doc.FolioRef.Trim().Length > 0 ? doc.FolioRef.Trim() : "(sin folio)")}, que no está en Compras. Ingrésala primero.");
            // Payment state and amount owed are captured before AplicarNcCompra changes them, and
            // are stored on the import header.
            refCompraId = Convert.ToInt64(original["id"]);
            refAnterior = Convert.ToString(original["pago"]);
            refAdeudadoAntes = Convert.ToDouble(original["adeudado"]);
        }

        // Summed over all lines, services included; used as the fallback net and stored as the
        // header's neto.
        double netoCalc = todas.Sum(l => l.Cantidad * l.Costo);
        double neto = doc.Neto > 0 ? doc.Neto : netoCalc;
        // Missing totals are derived; for example, neto 10000 with no monto gives
        // Math.Round(11900) = 11900 and iva 1900.
        double monto = doc.Monto > 0 ? doc.Monto : Math.Round(neto * 1.19);
        double iva = doc.Iva > 0 ? doc.Iva : Math.Max(0, monto - neto);
        // One detail row is sent per line in todas order; importada.Filas is later read by the
        // same index, so the two lists must stay aligned.
        var importada = FacturaCompraService.RegistrarImportada(cn, tipo, iso, proveedorRut, doc.ProveedorNombre.Trim(), doc.Giro,
            doc.Folio.Trim(), neto, iva, monto,
            todas.Select(l => new DetalleFacturaLinea { Descripcion = l.Descripcion, Cantidad = l.Cantidad, Neto = l.Costo,
                Subtotal = Math.Round(l.Cantidad * l.Costo, 4), Codigo = l.CodigoProveedor, Detalle = l.Detalle }).ToList(),
            nc ? doc.FolioRef.Trim() : null, refCompraId);
        // The batch id ties together all bitácora entries written for this import.
        string lote = Guid.NewGuid().ToString("N");
        string archivo = ArchivoDe(doc);
        Db.Execute(cn, @"INSERT INTO proto_importaciones (proveedor_rut, proveedor_nombre, tipo, folio, fecha_documento, neto, lineas, usuario,
                             compra_id, compra_creada, compra_ref_id, ref_pago, ref_adeudado, lote, archivo)
                         VALUES ($r, $n, $t, $f, $d, $m, $l, $u, $ci, $cc, $cr, $rp, $ra, $lo, $ar)",
            ("$r", rut), ("$n", doc.ProveedorNombre.Trim()), ("$t", doc.Tipo.Trim()), ("$f", doc.Folio.Trim()),
            ("$d", iso), ("$m", netoCalc), ("$l", todas.Count), ("$u", usuario),
            ("$ci", importada.CompraId), ("$cc", importada.Creada ? 1 : 0), ("$cr", (object?)refCompraId ?? DBNull.Value),
            ("$rp", (object?)refAnterior ?? DBNull.Value), ("$ra", (object?)refAdeudadoAntes ?? DBNull.Value),
            ("$lo", lote), ("$ar", archivo));
        // last_insert_rowid is per connection, so this reads the header just inserted on cn.
        long importacionId = Db.Scalar<long>(cn, "SELECT last_insert_rowid()");

        int existentes = 0, creados = 0, pendientes = 0, servicios = 0;
        var notas = new List<string>();
        var movimientosNuevos = new List<(long DetalleCompraId, long ProductoId)>();
        var reconciliados = new List<(LineaPrototipo Linea, long ProductoId, long DetalleId, bool YaFicha, bool Prueba, string Nombre, Foto Antes)>();
        for (int i = 0; i < todas.Count; i++)
        {
            var l = todas[i];
            // Each line gets its purchase detail id and whether that detail was already reconciled
            // in Compras.
            var (detalleId, yaFicha) = importada.Filas[i];
            if (l.EsServicio)
            {
                servicios++;
                reconciliados.Add((l, 0, detalleId, yaFicha, false, "", new Foto(0, 0, 0)));
                continue;
            }
            string nombre = l.Nombre.Trim().Length > 0 ? l.Nombre.Trim() : l.Descripcion.Trim();
            // A line not bound to a master product is new and gets a product created for it.
            bool prueba = l.Producto is not { EsDelMaestro: true };
            long productoId;
            if (!prueba)
            {
                productoId = l.Producto!.MaestroId;
                existentes++;
                // Edits to an existing record are saved only on invoices; an empty code keeps the
                // stored one and a non-positive sale price keeps the old price.
                if (!nc && l.FichaEditable && l.CambioFicha)
                {
                    long? categoriaId = IdCategoria(cn, l.CategoriaTexto, true);
                    Db.Execute(cn, @"UPDATE productos SET nombre = $n, codigo = CASE WHEN $c = '' THEN codigo ELSE $c END, categoria_id = $ca, subcategoria_id = $su,
                                         precio_venta = CASE WHEN $pv > 0 THEN $pv ELSE precio_venta END, updated_at = datetime('now','localtime') WHERE id = $id",
                        ("$n", nombre), ("$c", l.Codigo.Trim()), ("$ca", (object?)categoriaId ?? DBNull.Value),
                        ("$su", (object?)IdSubcategoria(cn, categoriaId, l.SubcategoriaTexto, true) ?? DBNull.Value),
                        ("$pv", l.PrecioVenta), ("$id", productoId));
                }
            }
            else
            {
                long? categoriaId = IdCategoria(cn, l.CategoriaTexto, true);
                long? subcategoriaId = IdSubcategoria(cn, categoriaId, l.SubcategoriaTexto, true);
                // A unique TMP-guid placeholder fills the code when none was given, because the
                // final code depends on the id assigned by this insert.
                Db.Execute(cn, @"INSERT INTO productos (codigo, nombre, categoria_id, subcategoria_id, unidad_id, manejainventario, costo, costo_promedio,
                                     costo_fuente, precio_venta, activo, descripcion)
                                 VALUES ($c, $n, $ca, $su, $u, 1, $k, 0, 'compra', $pv, 1, $d)",
                    ("$c", l.Codigo.Trim().Length > 0 ? l.Codigo.Trim() : $"TMP-{Guid.NewGuid():N}"), ("$n", nombre),
                    ("$ca", (object?)categoriaId ?? DBNull.Value), ("$su", (object?)subcategoriaId ?? DBNull.Value),
                    ("$u", (object?)IdUnidad(cn, l.Unidad) ?? DBNull.Value), ("$k", l.Costo), ("$pv", l.PrecioVenta),
                    ("$d", l.Descripcion.Trim() == nombre ? "" : l.Descripcion.Trim()));
                productoId = Db.Scalar<long>(cn, "SELECT last_insert_rowid()");
                if (l.Codigo.Trim().Length == 0)
                    Db.Execute(cn, "UPDATE productos SET codigo = $c WHERE id = $id", ("$c", $"IMP{productoId:00000}"), ("$id", productoId));
                // Creates a zero-stock inventory row in every branch; existing rows are left
                // alone.
                Db.Execute(cn, "INSERT OR IGNORE INTO inventarios (producto_id, sucursal_id, stock) SELECT $p, s.id, 0 FROM sucursales s", ("$p", productoId));
                creados++;
                // A new product missing a category or subcategory counts as pending.
                if (categoriaId is null || subcategoriaId is null) pendientes++;
            }
            // The before snapshot is taken ahead of the movements; new products start from zeros.
            var antes = prueba ? new Foto(0, 0, 0) : FotoProducto(cn, productoId);
            reconciliados.Add((l, productoId, detalleId, yaFicha, prueba, nombre, antes));
            // Lines already reconciled produce no movement, so re-importing them does not add
            // stock twice.
            if (!yaFicha)
                movimientosNuevos.Add((detalleId, productoId));
        }

        // Pack size is written only for newly reconciled goods details; values below 2 are stored
        // as 1.
        foreach (var reg in reconciliados)
            if (!reg.YaFicha && reg.DetalleId > 0 && !reg.Linea.EsServicio)
                Db.Execute(cn, "UPDATE compras_factura_detalle SET unidades_por_pack = $u WHERE id = $d",
                    ("$u", reg.Linea.UnidadesPorPack >= 2 ? reg.Linea.UnidadesPorPack : 1d), ("$d", reg.DetalleId));
        // Movements are registered in one call, after every product id is known.
        if (movimientosNuevos.Count > 0)
            ConciliacionService.RegistrarEn(cn, movimientosNuevos);
        // On invoices, each distinct product with a positive cost on a new line is marked as
        // costed from a purchase.
        if (!nc)
            foreach (long productoId in reconciliados.Where(r => r.ProductoId > 0 && !r.YaFicha && r.Linea.Costo > 0).Select(r => r.ProductoId).Distinct())
                Db.Execute(cn, "UPDATE productos SET costo_fuente = 'compra' WHERE id = $p", ("$p", productoId));

        if (nc)
            FacturaCompraService.AplicarNcCompra(cn, refCompraId!.Value, neto, monto);

        foreach (var reg in reconciliados)
        {
            var l = reg.Linea;
            long productoId = reg.ProductoId;
            long detalleId = reg.DetalleId;
            bool yaFicha = reg.YaFicha;
            bool prueba = reg.Prueba;
            string nombre = reg.Nombre;
            var antes = reg.Antes;

            // Service lines are logged with product 0 and identical before and after snapshots.
            if (l.EsServicio)
            {
                Db.Execute(cn, @"INSERT INTO proto_importacion_lineas (importacion_id, producto_id, codigo_proveedor, descripcion, cantidad, costo, resultado, det_id, calce)
                                 VALUES ($i, 0, $c, $d, $q, $k, 'servicio o cargo', $det, 'SERVICIO')",
                    ("$i", importacionId), ("$c", l.CodigoProveedor), ("$d", l.Descripcion), ("$q", l.Cantidad), ("$k", l.Costo), ("$det", detalleId));
                EscribirBitacora(cn, lote, importada.CompraId, null, "SERVICIO", usuario, archivo, rut, doc.ProveedorNombre.Trim(), tipo,
                    doc.Folio.Trim(), iso, l.Descripcion, l.CodigoProveedor, "", CalceTexto(l), l.Cantidad, l.Costo, antes, antes);
                continue;
            }
            string codigoProv = CodigosDeLinea(l.CodigoProveedor).FirstOrDefault() ?? "";
            // A false result means this supplier code belongs to another product; the message
            // below says so.
            bool propio = AsignarCodigoProveedor(cn, true, productoId, rut, doc.ProveedorNombre, codigoProv, false, l.UnidadesPorPack);
            if (!nc) AprenderDeLinea(cn, productoId, rut, doc.ProveedorNombre, l);
            string avisoPack = "";
            if (!nc && l.EsPackCompra && l.CrearPackVenta)
            {
                // Pack creation failures are caught so the import goes on; the error text goes
                // into the line note.
                try
                {
                    var (vendiblePackId, creado) = AsegurarPackVenta(cn, productoId, l.UnidadesPorPack, l.CodigoBarrasFactura);
                    if (creado)
                        avisoPack = $" · pack de venta creado (#{vendiblePackId})";
                }
                catch (Exception ex)
                {
                    avisoPack = $" · no se pudo crear el pack de venta: {ex.Message}";
                }
            }
            // Taken after movements and any credit-note adjustment, so the logged stock reflects
            // this import.
            var despues = FotoProducto(cn, productoId);
            // Precedence: already reconciled, then credit note, then new product, else a normal
            // stock entry.
            string resultado = yaFicha ? "YA_EN_COMPRAS" : nc ? "NOTA_CREDITO" : prueba ? "NUEVO" : "INGRESO";
            string fraseStock = nc ? $"resta stock · −{l.CantidadTexto}" : prueba ? $"nuevo{(l.Pendiente ? " · falta categoría" : "")} · +{l.CantidadTexto}" : $"suma stock · +{l.CantidadTexto}";
            string mensaje = $"{(yaFicha ? "ya estaba conciliada en Compras: no vuelve a sumar" : fraseStock)} → stock {despues.Stock.ToString("#,##0.###", Cl)}" +
                             (propio ? "" : $" (el código {codigoProv} de este proveedor ya lo tiene otro producto)") + avisoPack;
            notas.Add($"{nombre}: {mensaje}");
            Db.Execute(cn, @"INSERT INTO proto_importacion_lineas (importacion_id, producto_id, codigo_proveedor, descripcion, cantidad, costo, resultado, det_id, calce)
                             VALUES ($i, $p, $c, $d, $q, $k, $r, $det, $ca)",
                ("$i", importacionId), ("$p", productoId), ("$c", l.CodigoProveedor), ("$d", l.Descripcion), ("$q", l.Cantidad), ("$k", l.Costo), ("$r", mensaje), ("$det", detalleId), ("$ca", resultado));
            EscribirBitacora(cn, lote, importada.CompraId, productoId, resultado, usuario, archivo,
                rut, doc.ProveedorNombre.Trim(), tipo, doc.Folio.Trim(), iso,
                l.Descripcion, l.CodigoProveedor, nombre, CalceTexto(l), l.Cantidad, l.Costo, antes, despues);
        }
        // Counters are written once both loops are done, just before commit.
        Db.Execute(cn, "UPDATE proto_importaciones SET existentes = $e, nuevos = $n, pendientes = $p WHERE id = $id",
            ("$e", existentes), ("$n", creados), ("$p", pendientes), ("$id", importacionId));
        tx.Commit();
        return ConCargos(new Resultado(importacionId, mercancia.Count, existentes, creados, pendientes, notas), servicios);
    }

    /// <summary>
    /// Returns the proto_productos row for a master product, creating it first by copying code,
    /// name, categories, unit name (defaulting to 'UN') and sale price.
    /// </summary>
    private static long FilaDePrueba(SqliteConnection cn, long maestroId)
    {
        long existente = Db.Scalar<long>(cn, "SELECT id FROM proto_productos WHERE producto_id = $p", ("$p", maestroId));
        if (existente > 0) return existente;
        Db.Execute(cn, @"INSERT INTO proto_productos (producto_id, codigo, nombre, categoria_id, subcategoria_id, unidad, precio_venta)
                         SELECT p.id, p.codigo, p.nombre, p.categoria_id, p.subcategoria_id, IFNULL(u.nombre, 'UN'), p.precio_venta
                           FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id WHERE p.id = $p", ("$p", maestroId));
        return Db.Scalar<long>(cn, "SELECT last_insert_rowid()");
    }
}
