using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services
{
    // El precio de venta no se calcula a partir del precio del proveedor: lo que aquí se propone es
    // una PRIMERA aproximación —la venta promedio de lo que cada categoría ya tiene cargado, y en
    // último caso el costo con un margen fijo—, siempre redondeada a la decena.

    public static partial class PrototipoCompras
    {
        /// <summary>El margen guardado, o 30 si nunca se guardó uno (o se guardó basura): falla
        /// hacia el número que ya venía funcionando, jamás hacia un margen cero.</summary>
        public static double MargenVentaPorDefecto()
        {
            try
            {
                using var cn = Db.Open();
                var s = Db.Scalar<string>(cn, "SELECT valor FROM config WHERE clave = $c", ("$c", ClaveMargen));
                // InvariantCulture matches how GuardarMargenVenta writes the value, so "30.5"
                // reads back the same whatever the machine's locale. An empty, unparsable or
                // out-of-range value gives 30.
                return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)
                    && v is >= 0 and <= 500 ? v : 30;
            }
            catch { return 30; }
        }

        /// <summary>El margen que el jefe fija: queda en config para la sugerencia de precios.</summary>
        public static void GuardarMargenVenta(double margen)
        {
            using var cn = Db.Open();
            // INSERT OR REPLACE keeps a single row per key, so each save overwrites the previous
            // margin.
            Db.Execute(cn, "INSERT OR REPLACE INTO config (clave, valor) VALUES ($c, $v)",
                ("$c", ClaveMargen), ("$v", margen.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>Costo con el margen dado, redondeado a la decena más cercana, nunca por debajo del
        /// costo redondeado hacia arriba a la decena. Punto de partida, no decisión contable.</summary>
        public static double PrecioRedondo(double costo, double margenPct)
            => Math.Max(Math.Round(costo * (1 + margenPct / 100) / 10) * 10, Math.Ceiling(costo / 10) * 10);

        /// <summary>Propone precio de venta a las líneas nuevas que vienen sin precio: la venta
        /// promedio de la categoría si ya tiene productos cargados, el margen fijo si no.
        /// <paramref name="margenPorDefecto"/> es el margen del jefe, el que se usa cuando la
        /// categoría no tiene promedio. Revisable como todo lo demás.</summary>
        public static int SugerirPrecios(System.Collections.Generic.IEnumerable<LineaPrototipo> plan,
                                         double? margenPorDefecto = null)
        {
            var margenBase = margenPorDefecto ?? MargenVentaPorDefecto();
            // Markup promedio por categoría: cuánto vende, sobre su costo, lo que ya tiene cargado.
            // Se calcula una sola vez para toda la hoja.
            var promedios = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var cn = Db.Open();
                // m is the average ratio (sale − cost) / cost. Cost is costo when it is non-zero,
                // otherwise costo_promedio. Products with no usable cost or no sale price are
                // excluded so the ratio is never divided by zero. A category needs at least 3
                // products before its average is trusted.
                foreach (var r in Db.Query(cn,
                    @"SELECT c.nombre AS cat, COUNT(*) AS n,
                             AVG((p.precio_venta - IFNULL(NULLIF(p.costo, 0), p.costo_promedio)) / IFNULL(NULLIF(p.costo, 0), p.costo_promedio)) AS m
                        FROM productos p JOIN categorias c ON c.id = p.categoria_id
                       WHERE p.activo = 1 AND IFNULL(p.borrado, 0) = 0 AND p.precio_venta > 0 AND IFNULL(NULLIF(p.costo, 0), p.costo_promedio) > 0
                       GROUP BY c.nombre HAVING COUNT(*) >= 3"))
                {
                    // The ratio is turned into a percent, so 0.3 becomes 30. Averages outside (0,
                    // 500] are dropped and that category falls back to the base margin. This is
                    // the same 0–500 range MargenVentaPorDefecto accepts.
                    var m = r["m"] is null or DBNull ? 0d : Convert.ToDouble(r["m"]) * 100;
                    if (m is > 0 and <= 500) promedios[Convert.ToString(r["cat"]) ?? ""] = m;
                }
            }
            catch { /* sin promedios: todo cae al margen fijo, que es el camino seguro */ }

            var puestos = 0;
            // Only new, non-service lines with a positive cost and no price yet are touched. A
            // price already typed in is never overwritten.
            foreach (var l in plan.Where(l => !l.EsServicio && l.EsNuevo && l.PrecioVenta <= 0 && l.Costo > 0))
            {
                // Lookup is by trimmed category name, ignoring case, because the dictionary was
                // built with OrdinalIgnoreCase.
                var pct = promedios.TryGetValue(l.CategoriaTexto.Trim(), out var p) ? p : margenBase;
                l.PrecioVentaTxt = PrecioRedondo(l.Costo, pct).ToString("#,##0", Cl);
                puestos++;
            }
            return puestos;
        }

        /// <summary>
        /// Marca al proveedor como de inventario o de gasto. La primera vez que se marca, deja
        /// registrado en proto_marcas el tipo que tenía antes.
        /// </summary>
        public static void MarcarProveedor(string rut, string nombre, bool inventario)
        {
            using (var cn0 = Db.Open())
            {
                var rutL = EmparejadorCompras.NormRut(rut);
                // The row is written only when the RUT has no mark yet. Later marks never
                // overwrite the type recorded before the first one. Both the lookup and the insert
                // use the normalized RUT.
                if (Db.Scalar<long>(cn0, "SELECT COUNT(*) FROM proto_marcas WHERE rut = $r", ("$r", rutL)) == 0)
                {
                    // El tipo que el proveedor tenía antes de la primera marca.
                    object antes = EmparejadorCompras.TiposProveedor(cn0).TryGetValue(rutL, out var t)
                        ? (t ? 1 : 0) : DBNull.Value;
                    Db.Execute(cn0,
                        "INSERT INTO proto_marcas (rut, nombre, antes) VALUES ($r, $n, $a)",
                        ("$r", rutL), ("$n", nombre.Trim()), ("$a", antes));
                }
            }
            // The mark itself is applied after the record connection is closed, because that
            // block's using has already ended.
            EmparejadorCompras.MarcarProveedor(rut, nombre, inventario);
        }

        // Las facturas del módulo de Compras que quedaron por ingresar al inventario: cada una con su
        // documento y sus líneas sin conciliar.

        public static System.Collections.Generic.List<(Documento Doc, System.Collections.Generic.List<(string Codigo, string Descripcion, double Cantidad, double Neto, string Detalle)> Lineas)> PendientesEnCompras()
            => PendientesEnCompras(null);

        /// <summary>La misma fila que <see cref="PendientesEnCompras()"/>, pero de UNA sola compra.</summary>
        public static (Documento Doc, System.Collections.Generic.List<(string Codigo, string Descripcion, double Cantidad, double Neto, string Detalle)> Lineas)? PendienteEnCompras(long compraId)
        {
            var lista = PendientesEnCompras(compraId);
            // Returns null when the purchase is not pending or has no usable lines.
            return lista.Count > 0 ? lista[0] : null;
        }

        /// <summary>Clasifica al proveedor con su giro y las descripciones de la compra: si hay un
        /// grupo decidido y si ese grupo es el de servicios.</summary>
        public static (bool HayFab, bool EsServicios) PreguntaProveedor(Documento doc, System.Collections.Generic.IEnumerable<string> descripciones)
        {
            var cl = Clasificador.Armar();
            var g = cl.Clasificar(doc.ProveedorRut, doc.Giro, descripciones).Grupo;
            // Indeterminado means no group was decided. Services implies a decided group.
            return (g != Grupo.Indeterminado, g == Grupo.Servicios);
        }

        /// <summary>Lo único que cambia entre levantar TODAS las pendientes y UNA: si hay que filtrar
        /// por id.</summary>
        private static System.Collections.Generic.List<(Documento Doc, System.Collections.Generic.List<(string Codigo, string Descripcion, double Cantidad, double Neto, string Detalle)> Lineas)> PendientesEnCompras(long? soloId)
        {
            var res = new System.Collections.Generic.List<(Documento, System.Collections.Generic.List<(string, string, double, double, string)>)>();
            using var cn = Db.Open();
            // A credit note, a cancelled or deleted invoice, one still being completed, or one
            // whose approval is PENDIENTE is never listed. For manual invoices, only detail rows
            // without a product count as pending. With $solo null, every invoice passes the id
            // filter.
            var cabs = Db.Query(cn,
                @"SELECT f.id, f.fecha, f.rut_proveedor, IFNULL(f.razon_social_prov, '') AS razon, f.tipo_doc, f.folio,
                         IFNULL(f.monto_neto, 0) AS neto, IFNULL(f.iva, 0) AS iva, IFNULL(f.total, 0) AS total, IFNULL(f.giro_prov, '') AS giro
                    FROM compras_factura f
                   WHERE COALESCE(f.borrado, 0) = 0 AND f.pago <> 'ANULADO' AND f.tipo_doc <> $nc AND IFNULL(f.por_completar, 0) = 0
                     AND ($solo IS NULL OR f.id = $solo)
                     AND IFNULL(f.visado, '') <> 'PENDIENTE'
                     AND EXISTS (SELECT 1 FROM compras_factura_detalle d WHERE d.compra_id = f.id AND d.conciliado = 0 AND (COALESCE(f.is_manual,0) = 0 OR d.producto_id IS NULL))
                   ORDER BY f.fecha DESC, f.id DESC",
                ("$nc", "Nota de Crédito Electrónica"), ("$solo", (object?)soloId ?? DBNull.Value));
            foreach (var c in cabs)
            {
                var cid = Convert.ToInt64(c["id"]);
                // This repeats the header's EXISTS filter, so only the same unreconciled rows come
                // back. Rows with a blank description are dropped afterwards, so a header can
                // still end up with no lines.
                var lin = Db.Query(cn,
                        @"SELECT IFNULL(d.codigo, '') AS codigo, d.descripcion, d.cantidad, d.neto, IFNULL(d.detalle, '') AS detalle
                              FROM compras_factura_detalle d JOIN compras_factura f ON f.id = d.compra_id
                             WHERE d.compra_id = $c AND d.conciliado = 0 AND (COALESCE(f.is_manual,0) = 0 OR d.producto_id IS NULL) ORDER BY d.id", ("$c", cid))
                    .Select(l => (Codigo: Convert.ToString(l["codigo"]) ?? "", Descripcion: Convert.ToString(l["descripcion"]) ?? "",
                                  Cantidad: Convert.ToDouble(l["cantidad"]), Neto: Convert.ToDouble(l["neto"]),
                                  Detalle: Convert.ToString(l["detalle"]) ?? ""))
                    .Where(l => l.Descripcion.Trim().Length > 0).ToList();
                // Una compra sin líneas que levantar no se lista.
                if (lin.Count == 0) continue;
                var doc = new Documento("compras:" + cid,
                    Convert.ToString(c["rut_proveedor"]) ?? "",
                    Convert.ToString(c["razon"]) ?? "",
                    Convert.ToString(c["tipo_doc"]) ?? "",
                    Convert.ToString(c["folio"]) ?? "",
                    (Convert.ToString(c["fecha"]) ?? "")[..Math.Min(10, (Convert.ToString(c["fecha"]) ?? "").Length)],
                    Convert.ToDouble(c["total"]), Convert.ToString(c["giro"]) ?? "", Convert.ToDouble(c["neto"]), Convert.ToDouble(c["iva"]), "");
                res.Add((doc, lin));
            }
            return res;
        }

        /// <summary>Sugiere categoría y subcategoría a las líneas nuevas pendientes con
        /// <see cref="ClasificadorMinimarket"/>, sólo cuando la subcategoría existe en el maestro;
        /// devuelve cuántas puso.</summary>
        public static int SugerirCategorias(System.Collections.Generic.IEnumerable<LineaPrototipo> plan)
        {
            // Con el árbol ausente no se clasifica.
            if (!ClasificadorMinimarket.ArbolPresente(NombresCategorias())) return 0;
            int puestas = 0;
            foreach (var l in plan.Where(l => !l.EsServicio && l.EsNuevo && l.Pendiente))
            {
                // The edited name is classified when there is one, otherwise the supplier's
                // description.
                var (cat, sub) = ClasificadorMinimarket.Clasificar(l.Nombre.Length > 0 ? l.Nombre : l.Descripcion);
                // A suggestion is applied only when its subcategory exists in the master under
                // that category. Otherwise the line stays as it was.
                if (!SubcategoriasDe(cat).Contains(sub, StringComparer.OrdinalIgnoreCase)) continue;
                l.CategoriaTexto = cat;
                l.SubcategoriaTexto = sub;
                puestas++;
            }
            return puestas;
        }

        /// <summary>
        /// Ingreso en lote sin mirar: disponible en la empresa que lo tiene habilitado o en modo
        /// directo, nunca en el teléfono.
        /// </summary>
        public static bool SubidaMasivaDisponible => (Session.EsEmpresaNordavan() || ModoDirecto()) && !Plataforma.EsTelefono;

        /// <summary>Guarda si la línea <paramref name="indice"/> de la compra va al inventario.</summary>
        public static void ElegirInventariable(long compraId, int indice, bool inventariable)
        {
            // The choices dictionary is shared and static, so every access takes the same lock.
            // The key is (purchase, line position), which means a choice is tied to the order of
            // lines in the plan.
            lock (_inventariableElegido)
                _inventariableElegido[(compraId, indice)] = inventariable;
        }

        private static void AplicarElecciones(long compraId, IReadOnlyList<LineaPrototipo> plan)
        {
            if (compraId <= 0) return;
            lock (_inventariableElegido)
            {
                // The position i must match the index used in ElegirInventariable. If the plan
                // were built in a different line order, choices would land on other lines.
                for (int i = 0; i < plan.Count; i++)
                    if (_inventariableElegido.TryGetValue((compraId, i), out var inventariable))
                        plan[i].EsServicio = !inventariable;
            }
        }

        private static void OlvidarElecciones(long compraId)
        {
            lock (_inventariableElegido)
            {
                // The keys are copied with ToList before removal, because removing while
                // enumerating the dictionary would throw.
                foreach (var k in _inventariableElegido.Keys.Where(k => k.Item1 == compraId).ToList())
                    _inventariableElegido.Remove(k);
            }
        }

        private static List<LineaBandeja> DetalleDe(IReadOnlyList<LineaPrototipo> plan)
            => plan.Select((l, i) =>
            {
                var nombreProducto = l.Producto?.Nombre;
                var nombre = !string.IsNullOrEmpty(nombreProducto) ? nombreProducto
                    : l.Nombre.Trim().Length > 0 ? l.Nombre.Trim() : l.Descripcion;
                // The product's name from the master comes first, then the edited name, then the
                // description. A line is inventory when it is not a service, and new only when it
                // is also not a service.
                return new LineaBandeja(i, l.Descripcion, nombre, l.CantidadTexto, l.Costo, !l.EsServicio, l.EsNuevo && !l.EsServicio);
            }).ToList();

        public static int OcultasPorServicios { get; private set; }

        public static ResultadoAutomatico IngresarAutomatico(string usuario)
            => IngresarAutomatico(usuario, null);

        public static ResultadoAutomatico IngresarAutomatico(string usuario, long? soloCompraId)
            => soloCompraId is long id
                ? IngresarAutomatico(usuario, new HashSet<long> { id }, false)
                : IngresarAutomatico(usuario, null, true);

        /// <summary>Ingresa sin intervención las compras pendientes cuyas líneas quedan todas
        /// resueltas; las demás se cuentan como pendientes con su motivo.</summary>
        public static ResultadoAutomatico IngresarAutomatico(string usuario, IReadOnlySet<long>? soloIds, bool conIa)
        {
            // Outside direct mode nothing is loaded, and an all-zero result comes back.
            if (!ModoDirecto())
                return new ResultadoAutomatico(0, 0, 0, 0, Array.Empty<string>());
            // An empty set means "none", not "all". Only null means every pending purchase.
            if (soloIds != null && soloIds.Count == 0)
                return new ResultadoAutomatico(0, 0, 0, 0, Array.Empty<string>());

            var importadas = ClavesImportadas();
            var descartadas = ClavesDescartadas();
            var clasificador = Clasificador.Armar();
            var hayArbol = ClasificadorMinimarket.ArbolPresente(NombresCategorias());
            int ingresadas = 0, lineasIngresadas = 0, nuevos = 0, pendientes = 0;
            var avisos = new List<string>();
            var usarIa = conIa && NubeService.Conectada;

            // With exactly one id, only that purchase is queried. With several ids the full list
            // is loaded and filtered further down.
            var compras = soloIds != null && soloIds.Count == 1 ? PendientesEnCompras(soloIds.First()) : PendientesEnCompras();
            foreach (var (doc, lineasDoc) in compras)
            {
                // Already-loaded purchases are matched on the full document type, while discarded
                // ones are matched on the short type. The two keys are built differently.
                if (importadas.Contains(Clave(doc.ProveedorRut, doc.Tipo, doc.Folio)) || descartadas.Contains(ClaveDescarte(doc)))
                    continue;
                // The id after the "compras:" prefix (8 characters) is used. When there is no such
                // prefix, the id is 0, and AplicarElecciones ignores it.
                var compraId = doc.Codigo.StartsWith("compras:", StringComparison.Ordinal)
                    && long.TryParse(doc.Codigo[8..], out var id) ? id : 0L;
                if (soloIds != null && !soloIds.Contains(compraId)) continue;
                // A supplier already decided as services is skipped silently, with no notice and
                // no count.
                if (clasificador.ServiciosDecidido(doc.ProveedorRut)) continue;

                if (clasificador.Clasificar(doc.ProveedorRut, doc.Giro, lineasDoc.Select(l => l.Descripcion)).Grupo == Grupo.Servicios)
                {
                    pendientes++;
                    avisos.Add($"N° {doc.Folio} {doc.ProveedorNombre}: proveedor de servicios");
                    continue;
                }

                List<LineaPrototipo> plan;
                try
                {
                    plan = Planificar(doc.ProveedorRut, lineasDoc);
                }
                catch (Exception ex)
                {
                    pendientes++;
                    avisos.Add("N° " + doc.Folio + ": " + ex.Message);
                    continue;
                }

                AplicarElecciones(compraId, plan);
                if (hayArbol) SugerirCategorias(plan);
                try
                {
                    if (usarIa && plan.Any(l => l.EsNuevo && !l.EsServicio))
                    {
                        var propuestas = EmparejadorCompras.ProponerParaPlan(plan, doc.ProveedorNombre);
                        // After one AI error the AI is switched off for the remaining purchases in
                        // this run. Any proposals that did come back are still applied.
                        if (propuestas.Error != null) usarIa = false;
                        if (propuestas.R.Count > 0) AplicarPropuestasIa(plan, propuestas.R);
                    }
                }
                catch { /* sin IA la compra sigue con lo que ya tiene */ }
                // Prices are suggested after categories and AI, because the category average
                // depends on the category those steps set.
                SugerirPrecios(plan);

                // Only lines with nothing pending and no unconfirmed suggestion are loaded. A
                // single undecided non-service line holds back the whole purchase.
                var porDecidir = plan.Count(l => !l.EsServicio && (l.Pendiente || l.EsSugerido));
                if (porDecidir > 0)
                {
                    pendientes++;
                    avisos.Add($"N° {doc.Folio} {doc.ProveedorNombre}: {porDecidir} línea(s) por decidir");
                    continue;
                }

                try
                {
                    var r = Importar(doc, plan, usuario);
                    ingresadas++;
                    lineasIngresadas += r.Lineas;
                    nuevos += r.Nuevos;
                    // Choices are dropped only after a successful load. After a failure they are
                    // kept for the next attempt.
                    OlvidarElecciones(compraId);
                }
                catch (Exception ex)
                {
                    pendientes++;
                    avisos.Add("N° " + doc.Folio + ": " + ex.Message);
                }
            }
            return new ResultadoAutomatico(ingresadas, lineasIngresadas, nuevos, pendientes, avisos);
        }

        /// <summary>Aplica a las líneas nuevas lo que propuso la IA: el producto del maestro si lo
        /// hay, o si no la categoría y subcategoría cuando existen. Devuelve cuántos productos y
        /// cuántas categorías puso.</summary>
        public static (int Productos, int Categorias) AplicarPropuestasIa(IReadOnlyList<LineaPrototipo> plan,
                                                                          IReadOnlyDictionary<int, NubeService.PropuestaIa> propuestas)
        {
            int productos = 0, categorias = 0;
            foreach (var (indice, p) in propuestas)
            {
                // An index outside the plan is ignored.
                if (indice < 0 || indice >= plan.Count) continue;
                var l = plan[indice];
                if (!l.EsNuevo || l.EsServicio) continue;

                // A proposed master product takes priority over the category. It counts only if it
                // is still active and not deleted. Units are set only from 2 up.
                if (p.Producto is > 0 && CandidatoMaestro(p.Producto.Value) is { } candidato)
                {
                    l.Producto = candidato;
                    l.Calce = Calce.Ia;
                    productos++;
                    if (p.Unidades >= 2) l.UnidadesPorPack = p.Unidades;
                    continue;
                }

                // A category is applied only to lines that are still pending, and only when the
                // subcategory exists under it.
                if (p.Categoria != null && p.Subcategoria != null && l.Pendiente
                    && SubcategoriasDe(p.Categoria).Contains(p.Subcategoria, StringComparer.OrdinalIgnoreCase))
                {
                    l.CategoriaTexto = p.Categoria;
                    l.SubcategoriaTexto = p.Subcategoria;
                    l.CategoriaPorIa = true;
                    categorias++;
                }
            }
            return (productos, categorias);
        }

        /// <summary>Devuelve el pack de venta de <paramref name="unidades"/> del producto, creándolo si
        /// no existe. El segundo valor dice si se creó.</summary>
        public static (long Id, bool Creado) AsegurarPackVenta(SqliteConnection cn, long productoId, double unidades, string? codigoPack)
        {
            // Units are rounded before anything else, so 2.6 becomes 3, and the lookup, the name
            // and the detail row all use the same whole count. After rounding, anything below 2 is
            // refused, because a pack of one unit would just be the product itself.
            unidades = Math.Round(unidades);
            if (unidades < 2)
                throw new InvalidOperationException("Un pack de venta necesita al menos 2 unidades.");
            var codigo = (codigoPack ?? "").Trim();

            // Only a pack with exactly one component row counts as existing. A mixed pack that
            // happens to contain this product in the same quantity is never reused. The 0.001
            // tolerance absorbs floating-point drift in the stored quantity.
            var existente = Db.Query(cn,
                @"SELECT p.id, p.codigo FROM productos p JOIN productos_pack_detalle d ON d.pack_id = p.id
                   WHERE p.es_pack = 1 AND p.activo = 1 AND d.componente_id = $c AND ABS(d.cantidad - $n) < 0.001
                     AND (SELECT COUNT(*) FROM productos_pack_detalle x WHERE x.pack_id = p.id) = 1 ORDER BY p.id LIMIT 1",
                ("$c", productoId), ("$n", unidades)).FirstOrDefault();
            if (existente != null)
            {
                var packId = Convert.ToInt64(existente["id"]);
                // The pack is renamed to the supplier's code only when no product already uses
                // that code. That keeps product codes unique even when the pack already existed.
                if (codigo.Length > 0 && Convert.ToString(existente["codigo"]) != codigo
                    && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE codigo = $c", ("$c", codigo)) == 0)
                    Db.Execute(cn, "UPDATE productos SET codigo = $c, updated_at = datetime('now','localtime') WHERE id = $id",
                        ("$c", codigo), ("$id", packId));
                return (packId, false);
            }

            var unidad = Db.Query(cn,
                "SELECT codigo, nombre, IFNULL(precio_venta, 0) AS pv, IFNULL(costo_promedio, 0) AS cp FROM productos WHERE id = $id",
                ("$id", productoId)).FirstOrDefault()
                ?? throw new InvalidOperationException("El producto por unidad no existe.");

            // The name is cut to 120 characters.
            var nombre = $"Pack {unidades:0} {Convert.ToString(unidad["nombre"])}".Trim();
            if (nombre.Length > 120) nombre = nombre[..120];

            // Code choice runs in order: the given code if it is free, otherwise the unit's code
            // plus "-P" and the count (for example "123-P6"). If that is taken too, four random
            // hex characters are appended. The last step is not checked again.
            var codigoNuevo = codigo.Length > 0 && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE codigo = $c", ("$c", codigo)) == 0
                ? codigo
                : $"{unidad["codigo"]}-P{unidades:0}";
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE codigo = $c", ("$c", codigoNuevo)) > 0)
                codigoNuevo = codigoNuevo + "-" + Guid.NewGuid().ToString("N")[..4].ToUpperInvariant();

            // Price is the unit sale price times the units, rounded to the nearest ten. For
            // example, 495 × 6 = 2970, which stays 2970. Cost is the unit average cost times the
            // units, rounded to 2 decimals. The pack does not manage stock itself
            // (manejainventario = 0).
            var precio = Math.Round(Convert.ToDouble(unidad["pv"]) * unidades / 10) * 10;
            Db.Execute(cn,
                @"INSERT INTO productos (codigo, nombre, precio_venta, es_pack, manejainventario, costo_promedio, costo_fuente, activo)
                  VALUES ($c, $n, $p, 1, 0, $cp, 'pack', 1)",
                ("$c", codigoNuevo), ("$n", nombre), ("$p", precio),
                ("$cp", Math.Round(Convert.ToDouble(unidad["cp"]) * unidades, 2)));
            // last_insert_rowid() is per connection, so it must run on the same cn as the INSERT.
            // Nothing else may insert on that connection in between.
            var nuevoId = Db.Scalar<long>(cn, "SELECT last_insert_rowid()");
            Db.Execute(cn, "INSERT INTO productos_pack_detalle (pack_id, componente_id, cantidad) VALUES ($p, $c, $n)",
                ("$p", nuevoId), ("$c", productoId), ("$n", unidades));
            return (nuevoId, true);
        }

        /// <summary>El producto activo del maestro como candidato, o null si no existe.</summary>
        public static Candidato? CandidatoMaestro(long productoId)
        {
            using var cn = Db.Open();
            var r = Db.Query(cn,
                "SELECT id, IFNULL(codigo, '') AS codigo, nombre FROM productos WHERE id = $id AND activo = 1 AND IFNULL(borrado, 0) = 0",
                ("$id", productoId)).FirstOrDefault();
            return r == null ? null
                : new Candidato(Convert.ToInt64(r["id"]), 0L, Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "");
        }

        public static bool YaImportada(SqliteConnection cn, string proveedorRut, string tipo, string folio)
            => Db.Scalar<long>(cn,
                "SELECT COUNT(*) FROM proto_importaciones WHERE proveedor_rut = $r AND tipo = $t AND folio = $f AND IFNULL(estado, 'INGRESADA') <> 'DESHECHA'",
                ("$r", RutLimpio(proveedorRut)), ("$t", tipo.Trim()), ("$f", folio.Trim())) > 0;

        public static HashSet<string> ClavesImportadas()
        {
            using var cn = Db.Open();
            return Db.Query(cn, "SELECT proveedor_rut, tipo, folio FROM proto_importaciones WHERE IFNULL(estado, 'INGRESADA') <> 'DESHECHA'")
                .Select(r => Clave(Convert.ToString(r["proveedor_rut"]), Convert.ToString(r["tipo"]), Convert.ToString(r["folio"])))
                .ToHashSet();
        }

        public static string Clave(string? rut, string? tipo, string? folio)
            => $"{RutLimpio(rut)}|{(tipo ?? "").Trim()}|{(folio ?? "").Trim()}";

        /// <summary>
        /// The type is shortened before building the key, so it matches how discards are stored.
        /// </summary>
        private static string ClaveDescarte(string? rut, string? tipo, string? folio)
            => Clave(rut, TipoCorto(tipo ?? ""), folio);

        public static string ClaveDescarte(Documento d)
            => ClaveDescarte(d.ProveedorRut, d.Tipo, d.Folio);

        public static HashSet<string> ClavesDescartadas()
        {
            using var cn = Db.Open();
            // Deleted discards do not block a purchase.
            return Db.Query(cn, "SELECT proveedor_rut, tipo, folio FROM compras_importacion_descartadas WHERE IFNULL(borrado,0) = 0")
                .Select(r => ClaveDescarte(Convert.ToString(r["proveedor_rut"]), Convert.ToString(r["tipo"]), Convert.ToString(r["folio"])))
                .ToHashSet();
        }
    }
}
