using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Kanbanes de reposición: un lazo por producto con X tarjetas/contenedores. Cuando
/// se vacía uno se escanea su tarjeta y entra solo una reposición — igual que un ciclo.
/// Sin estado propio: el estado de cada tarjeta se deriva de sus señales (usado /
/// en curso / llena), así no puede quedar desincronizado.
/// </summary>
public static class KanbanService
{
    public const string Fabricar = "FABRICAR";
    public const string Comprar = "COMPRAR";

    // Estados de una tarjeta (derivados, no se guardan).
    public const string Llena = "LLENA";
    public const string Vacia = "VACIA";          // usada, pidiendo reposición
    public const string EnReposicion = "EN_REPOSICION";

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Timestamps use this invariant sortable format so they compare as text against SQLite's
    /// datetime('now','localtime') values.
    /// </summary>
    private static string Ts(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>
    /// Marca como cumplidas las órdenes y compras de kanban que ya se completaron:
    /// el reloj del pedido (reposición) corre hasta su recepción. Se llama al cargar.
    /// </summary>
    public static void Actualizar(Microsoft.Data.Sqlite.SqliteConnection cn)
    {
        // Completions are stamped before annulments are released. A signal gets repuesta_en from
        // the order's finish time, or from now if that is missing, which closes the signal and
        // turns the card full again.
        Db.Execute(cn,
            @"UPDATE fabrica_kanban_senales SET repuesta_en = (SELECT IFNULL(o.terminada_en, datetime('now','localtime')) FROM produccion_ordenes o WHERE o.id = orden_id),
                                updated_at = datetime('now','localtime')
                          WHERE repuesta_en IS NULL AND orden_id IS NOT NULL
                            AND (SELECT estado FROM produccion_ordenes o WHERE o.id = orden_id) = 'TERMINADO'");
        Db.Execute(cn,
            @"UPDATE fabrica_kanban_senales SET repuesta_en = (SELECT IFNULL(c.recibida_en, datetime('now','localtime')) FROM fabrica_oc c WHERE c.id = oc_id),
                                updated_at = datetime('now','localtime')
                          WHERE repuesta_en IS NULL AND oc_id IS NOT NULL AND (SELECT estado FROM fabrica_oc c WHERE c.id = oc_id) = 'RECIBIDA'");

        // La reposición se anuló: la tarjeta vuelve a "vacía, pidiendo reposición" para
        // que se pueda lanzar otra. Se suelta el vínculo a la orden anulada.
        Db.Execute(cn,
            @"UPDATE fabrica_kanban_senales SET orden_id = NULL, updated_at = datetime('now','localtime')
                          WHERE repuesta_en IS NULL AND orden_id IS NOT NULL
                            AND (SELECT IFNULL(estado,'ANULADO') FROM produccion_ordenes o WHERE o.id = orden_id) = 'ANULADO'");
        // An annulled purchase order frees its open signals, so the card shows as empty again and
        // Reponer can raise another document.
        Db.Execute(cn,
            @"UPDATE fabrica_kanban_senales SET oc_id = NULL, updated_at = datetime('now','localtime')
                          WHERE repuesta_en IS NULL AND oc_id IS NOT NULL AND (SELECT estado FROM fabrica_oc c WHERE c.id = oc_id) = 'ANULADA'");
    }

    // ============================= LAZOS ==============================

    public sealed record Lazo(
        long Id, long ProductoId, string Codigo, string Nombre, string Unidad,
        double Cantidad, int Tarjetas, string Origen, string Ubicacion, int PlazoDias, bool Activo,
        IReadOnlyList<Tarjeta> Estados)
    {
        public int Llenas => Estados.Count(t => t.Estado == Llena);
        public int Vacias => Estados.Count(t => t.Estado == Vacia);
        public int EnCurso => Estados.Count(t => t.Estado == EnReposicion);

        /// <summary>Activo y con una tarjeta llena o ninguna: si se vacía la última, se queda sin stock.</summary>
        public bool Critico => Activo && Llenas <= 1;

        /// <summary>Código escrito en la tarjeta: KB-{Id}-{n}.</summary>
        public string CodigoTarjeta(int n) => $"KB-{Id}-{n}";
    }

    public sealed record Tarjeta(int Numero, string Estado, DateTime? Desde, long? OrdenNumero, long? OcNumero);

    public static List<Lazo> Lazos(bool soloActivos = false)
    {
        using var cn = Db.Open();
        Actualizar(cn);

        // Señales abiertas (sin reponer) de cada tarjeta = su estado actual.
        var senales = Db.Query(cn,
            @"SELECT s.kanban_id, s.tarjeta, s.creada_en, s.orden_id, s.oc_id, o.numero AS orden_numero, c.numero AS oc_numero
                                       FROM fabrica_kanban_senales s LEFT JOIN produccion_ordenes o ON o.id = s.orden_id LEFT JOIN fabrica_oc c ON c.id = s.oc_id
                                      WHERE s.repuesta_en IS NULL AND IFNULL(s.borrado,0) = 0");
        var kanbanes = Db.Query(cn,
            @"SELECT k.id, k.producto_id, p.codigo, p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad, k.cantidad, k.tarjetas,
                                      k.origen, k.ubicacion, k.plazo_dias, k.activo
                                 FROM fabrica_kanban k JOIN productos p ON p.id = k.producto_id LEFT JOIN unidades u ON u.id = p.unidad_id
                                WHERE IFNULL(k.borrado,0) = 0 " + (soloActivos ? "AND k.activo = 1" : "") + " ORDER BY k.activo DESC, p.nombre");

        return kanbanes.Select(r =>
        {
            long id = Convert.ToInt64(r["id"]);
            int tarjetas = Convert.ToInt32(r["tarjetas"]);
            // Only the first open signal per card number is used. Any further open signals for the
            // same card have no effect on its state.
            var mias = senales.Where(s => Convert.ToInt64(s["kanban_id"]) == id)
                              .GroupBy(s => Convert.ToInt32(s["tarjeta"]))
                              .ToDictionary(g => g.Key, g => g.First());
            var estados = Enumerable.Range(1, tarjetas).Select(t =>
            {
                // A card with no open signal is full. This is how state is derived without being
                // stored.
                if (!mias.TryGetValue(t, out var s)) return new Tarjeta(t, Llena, null, null, null);
                DateTime? desde = DateTime.TryParse(Convert.ToString(s["creada_en"]), Inv,
                    System.Globalization.DateTimeStyles.None, out var d) ? d : null;
                // Being linked to either an order or a purchase order is enough for a card to
                // count as in replenishment. If it has neither, it is empty and waiting.
                bool enReposicion = s["orden_id"] != null || s["oc_id"] != null;
                return new Tarjeta(t, enReposicion ? EnReposicion : Vacia, desde,
                    s["orden_numero"] != null ? Convert.ToInt64(s["orden_numero"]) : null,
                    s["oc_numero"] != null ? Convert.ToInt64(s["oc_numero"]) : null);
            }).ToList();

            // A null origin is read as Fabricar.
            return new Lazo(id, Convert.ToInt64(r["producto_id"]), Convert.ToString(r["codigo"]) ?? "",
                Convert.ToString(r["nombre"]) ?? "", Convert.ToString(r["unidad"]) ?? "",
                Convert.ToDouble(r["cantidad"]), tarjetas, Convert.ToString(r["origen"]) ?? Fabricar,
                Convert.ToString(r["ubicacion"]) ?? "", Convert.ToInt32(r["plazo_dias"]),
                Convert.ToInt64(r["activo"]) == 1, estados);
        }).ToList();
    }

    // ============================== CRUD ==============================

    /// <summary>Deja montado el lazo de un producto. Un producto = un kanban.</summary>
    public static (long id, string? err) Guardar(long? id, long productoId, double cantidad, int tarjetas,
        string origen, string ubicacion, int plazoDias, bool activo)
    {
        if (productoId <= 0) return (0, "Elige el producto.");
        // Written as !(cantidad > 0) so that NaN is rejected as well as zero and negatives.
        if (!(cantidad > 0)) return (0, "Indica cuánto trae cada tarjeta (un contenedor), mayor a 0.");
        if (tarjetas < 2) return (0, "Un kanban necesita al menos 2 tarjetas (una en uso y otra reponiéndose).");
        if (tarjetas > 50) return (0, "Son demasiadas tarjetas (máximo 50): agranda el contenedor.");
        if (origen != Fabricar && origen != Comprar) return (0, "Elige si se fabrica o se compra.");
        if (plazoDias < 0) return (0, "El plazo no puede ser negativo.");

        using var cn = Db.Open();

        // On update, the row's own id is excluded from the count. On insert, id 0 is compared,
        // which excludes nothing, so any live kanban for the product counts as a duplicate.
        long dup = Db.Scalar<long>(cn,
            "SELECT COUNT(*) FROM fabrica_kanban WHERE producto_id = $p AND IFNULL(borrado,0) = 0 AND id <> $i",
            ("$p", productoId), ("$i", id ?? 0));
        if (dup > 0) return (0, "Ese producto ya tiene su kanban.");

        if (id is > 0)
        {
            // No se pueden quitar tarjetas con ciclos en curso.
            long maxUsada = Db.Scalar<long>(cn,
                "SELECT IFNULL(MAX(tarjeta),0) FROM fabrica_kanban_senales WHERE kanban_id = $k AND repuesta_en IS NULL AND IFNULL(borrado,0) = 0", ("$k", id));
            // Cards are numbered 1..tarjetas. Lowering the count below the highest card with an
            // open signal would leave that signal pointing at a card that no longer exists.
            if (maxUsada > tarjetas)
                return (0, $"La tarjeta {maxUsada} está vacía o reponiéndose: espera a que vuelva antes de bajar a {tarjetas} tarjetas.");

            Db.Execute(cn,
                @"UPDATE fabrica_kanban SET producto_id = $p, cantidad = $c, tarjetas = $t, origen = $o, ubicacion = $u, plazo_dias = $d, activo = $a,
                                    updated_at = datetime('now','localtime') WHERE id = $i",
                ("$p", productoId), ("$c", Math.Round(cantidad, 4)), ("$t", tarjetas), ("$o", origen),
                ("$u", (ubicacion ?? "").Trim()), ("$d", plazoDias), ("$a", activo ? 1 : 0), ("$i", id));
            return (id.Value, null);
        }

        Db.Execute(cn,
            @"INSERT INTO fabrica_kanban (producto_id, cantidad, tarjetas, origen, ubicacion, plazo_dias, activo) VALUES ($p, $c, $t, $o, $u, $d, $a)",
            ("$p", productoId), ("$c", Math.Round(cantidad, 4)), ("$t", tarjetas), ("$o", origen),
            ("$u", (ubicacion ?? "").Trim()), ("$d", plazoDias), ("$a", activo ? 1 : 0));
        return (Db.LastInsertId(cn), null);
    }

    public static string? Eliminar(long id)
    {
        using var cn = Db.Open();
        long enCurso = Db.Scalar<long>(cn,
            "SELECT COUNT(*) FROM fabrica_kanban_senales WHERE kanban_id = $k AND repuesta_en IS NULL AND IFNULL(borrado,0) = 0 AND (orden_id IS NOT NULL OR oc_id IS NOT NULL)", ("$k", id));
        // Only open signals that already have an order or purchase order block deletion. Cards
        // that are empty but not yet ordered are deleted along with the loop.
        if (enCurso > 0) return "Tiene tarjetas reponiéndose (con orden o compra abierta): espera a que lleguen, o desactívalo.";

        // The signals are marked deleted before the kanban itself, and both are soft deletes.
        // Every query filters on borrado, so these rows stop showing up.
        Db.Execute(cn, "UPDATE fabrica_kanban_senales SET borrado = 1, updated_at = datetime('now','localtime') WHERE kanban_id = $k", ("$k", id));
        Db.Execute(cn, "UPDATE fabrica_kanban SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $k", ("$k", id));
        return null;
    }

    // ============================= ESCANEO =============================

    /// <summary>
    /// Marca una tarjeta como vacía — lo que pasa cuando su contenedor queda pelado.
    /// Si <paramref name="tarjeta"/> es null usa la primera tarjeta llena del lazo
    /// (el escaneo de la etiqueta siempre dice cuál).
    /// </summary>
    public static (int tarjeta, string? err) Vaciar(long kanbanId, int? tarjeta = null, DateTime? ahora = null)
    {
        var l = Lazos().FirstOrDefault(x => x.Id == kanbanId);
        if (l is null) return (0, "Ese kanban no existe.");
        if (!l.Activo) return (0, $"El kanban de {l.Nombre} está desactivado.");

        // When no card number is given, the lowest-numbered full card is used, because Estados is
        // in order from 1 up.
        var t = tarjeta is { } n ? l.Estados.FirstOrDefault(x => x.Numero == n)
                                 : l.Estados.FirstOrDefault(x => x.Estado == Llena);
        if (t is null)
            return (0, tarjeta is not null ? $"{l.Nombre} no tiene la tarjeta {tarjeta}."
                                           : $"No queda ninguna tarjeta llena de {l.Nombre}: ya están todas pedidas.");
        // Scanning a card that is already empty or in replenishment is refused. This stops one
        // container from raising two signals.
        if (t.Estado != Llena)
            return (0, $"La tarjeta {t.Numero} de {l.Nombre} ya estaba {(t.Estado == Vacia ? "vacía" : "reponiéndose")}.");

        using var cn = Db.Open();
        Db.Execute(cn,
            @"INSERT INTO fabrica_kanban_senales (kanban_id, tarjeta, creada_en, usuario_id) VALUES ($k, $t, $c, $u)",
            ("$k", kanbanId), ("$t", t.Numero), ("$c", Ts(ahora ?? DateTime.Now)),
            ("$u", Session.UserId > 0 ? Session.UserId : null));
        return (t.Numero, null);
    }

    /// <summary>
    /// El escaneo: lee una tarjeta "KB-{id}-{n}", la marca como vacía y devuelve el
    /// lazo para mostrar qué se pidió. Es el equivalente al escaneo de un ciclo.
    /// </summary>
    public static (Lazo? lazo, int tarjeta, string? err) Escaneo(string? leido)
    {
        // The text is uppercased, so "kb-12-3" is accepted. Empty pieces are dropped, so
        // "KB--12-3" also parses. The '-' separator means a negative id or card number can never
        // get through.
        var p = (leido ?? "").Trim().ToUpperInvariant().Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length != 3 || p[0] != "KB" || !long.TryParse(p[1], out var id) || !int.TryParse(p[2], out var n))
            return (null, 0, "Eso no es una tarjeta kanban (se ven como KB-12-3).");

        var (t, err) = Vaciar(id, n);
        // The loop is read again after Vaciar so the state it returns includes the new signal. It
        // is returned even when Vaciar fails, and it is null when the id does not exist.
        var lazo = Lazos().FirstOrDefault(x => x.Id == id);
        return (lazo, t, err);
    }

    // ======================= POR QUÉ SE DISPARA =======================

    /// <summary>
    /// Lanza la reposición de un lazo: una orden de producción (fabricar) o la compra
    /// (comprar), por tantas tarjetas vacías como haya — un contenedor cada una. Es la
    /// misma clase de documento que ya usa el resto del programa, así la recepción
    /// después es la de toda la vida y no se descuadra el inventario.
    /// </summary>
    public static (long documentoId, string? err) Reponer(long kanbanId, DateTime? hoy = null)
    {
        var hoyF = (hoy ?? DateTime.Today).Date;
        var l = Lazos().FirstOrDefault(x => x.Id == kanbanId);
        if (l is null) return (0, "Ese kanban no existe.");
        var vacias = l.Estados.Where(t => t.Estado == Vacia).Select(t => t.Numero).ToList();
        if (vacias.Count == 0) return (0, $"{l.Nombre} no tiene tarjetas vacías por reponer.");

        // One container per empty card. For example, 3 empty cards of 12.5 each gives 37.5,
        // rounded to 4 decimals like the stored quantity.
        double aReponer = Math.Round(vacias.Count * l.Cantidad, 4);
        string nota = $"Kanban: {vacias.Count} tarjeta(s) de {l.Cantidad.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("es-CL"))} {l.Unidad}".TrimEnd()
                      + (l.Ubicacion.Length > 0 ? " para " + l.Ubicacion : "");

        // Exactly one of ordenId and ocId ends up positive, and the other is written as NULL. That
        // keeps the card's in-replenishment state pointing at a single document.
        long ordenId = 0, ocId = 0, numero;
        if (l.Origen == Fabricar)
        {
            var (oid, num, err) = ProduccionService.CrearOrden(0, hoyF, new[] { (l.ProductoId, aReponer) }, nota);
            if (err != null) return (0, err);
            ordenId = oid;
            numero = num;
        }
        else
        {
            // Proveedor de la última factura de compra del producto y su costo unitario.
            string proveedor;
            double costo;
            using (var cn = Db.Open())
            {
                // The supplier comes from the latest purchase invoice that is not annulled,
                // ordered by date and then by id. It matches on the reconciled product when there
                // is one. With no history it falls back to a placeholder name.
                proveedor = Db.Scalar<string>(cn,
                    @"SELECT f.razon_social_prov FROM compras_factura_detalle d JOIN compras_factura f ON f.id = d.compra_id
                                                WHERE COALESCE(d.producto_id_conciliado, d.producto_id) = $p AND f.pago <> 'ANULADO'
                                                ORDER BY f.fecha DESC, f.id DESC LIMIT 1", ("$p", l.ProductoId)) ?? "";
                costo = MermasService.CostoUnitario(cn, l.ProductoId);
            }
            var (oc, num, ocErr) = OrdenesCompraService.Crear(
                proveedor.Trim().Length > 0 ? proveedor : "Proveedor por definir",
                hoyF.AddDays(Math.Max(0, l.PlazoDias)),
                new[] { (l.ProductoId, aReponer, costo) }, nota, hoyF);
            if (ocErr != null) return (0, ocErr);
            ocId = oc;
            numero = num;
        }

        using var cn2 = Db.Open();
        // Only the cards that were empty when the loop was read get linked. A card scanned after
        // that stays empty for the next run.
        foreach (var t in vacias)
            Db.Execute(cn2,
                @"UPDATE fabrica_kanban_senales SET orden_id = $o, oc_id = $c, updated_at = datetime('now','localtime')
                                  WHERE kanban_id = $k AND tarjeta = $t AND repuesta_en IS NULL AND IFNULL(borrado,0) = 0",
                ("$o", ordenId > 0 ? ordenId : null), ("$c", ocId > 0 ? ocId : null),
                ("$k", kanbanId), ("$t", t));
        // The value returned is the document number given back by the creating service.
        return (numero, null);
    }

    // ==================== LO QUE PIDE EL LAZO ====================

    /// <summary>
    /// Sugerencia de tarjetas a partir de lo que se mueve. Se le dice el plazo de
    /// entrega, el porcentaje de seguridad y el tamaño del contenedor, y sale cuántas
    /// debería tener el lazo para no quedarse corto: las que cubren el plazo más lo
    /// que la demanda se permita variar, y una más, la que está en uso.
    /// </summary>
    public static (double promedioDiario, int tarjetas) Sugerir(long productoId, double cantidad,
        int plazoDias, double seguridadPct, DateTime? hoy = null)
    {
        var hoyF  = (hoy ?? DateTime.Today).Date;
        using var cn = Db.Open();
        // Todo lo que sale de la bodega (ventas, consumos), un mes atrás. Traslados,
        // ajustes, auditorías y conteos no cuentan para dimensionar un lazo de reposición.
        double salida = Db.Scalar<double>(cn,
            @"SELECT IFNULL(SUM(m.salida),0) FROM inventario_movimientos m
                                               WHERE m.producto_id = $p AND substr(m.fecha,1,10) >= $d AND substr(m.fecha,1,10) <= $h
                                                 AND upper(m.tipo) NOT LIKE '%TRASL%' AND upper(m.tipo) NOT LIKE '%TRASP%' AND upper(m.tipo) NOT LIKE '%AJUSTE%'
                                                 AND upper(m.tipo) NOT LIKE '%AUDITOR%' AND upper(m.tipo) NOT LIKE '%CONTEO%'",
            ("$p", productoId), ("$d", hoyF.AddDays(-29).ToString("yyyy-MM-dd", Inv)), ("$h", hoyF.ToString("yyyy-MM-dd", Inv))) / 30.0;
        // With no usable container size (zero, negative or NaN), only the average can be worked
        // out, and the card count falls back to the minimum of 2.
        if (!(cantidad > 0)) return (Math.Round(salida, 3), 2);

        // Contenedores que cubren la demanda del plazo más el % de seguridad; el 1e-9
        // evita que un resultado exacto suba uno por error de redondeo.
        int falta = (int)Math.Ceiling(salida * Math.Max(1, plazoDias) * (1 + Math.Max(0, seguridadPct) / 100.0) / cantidad - 1e-9);
        return (Math.Round(salida, 3), Math.Max(2, falta + 1));
    }

    // ============================= PDF =============================

    /// <summary>Imprime las tarjetas del lazo: de a seis por página, listas para recortar.</summary>
    public static string? Tarjetas(long kanbanId, string carpeta)
    {
        var l = Lazos().FirstOrDefault(x => x.Id == kanbanId);
        if (l is null) return null;

        string empresa;
        using (var cn = Db.Open())
            empresa = Db.Scalar<string>(cn, "SELECT nombre FROM config_empresa WHERE id = 1") ?? "";

        var pdf = new Pdf();
        for (int i = 0; i < l.Tarjetas; i++)
        {
            // Six cards per page in two columns and three rows. A new page starts before cards 7,
            // 13 and so on.
            if (i > 0 && i % 6 == 0) pdf.NuevaPagina();
            int pos = i % 6;
            // Columns are 285 points apart and rows 240 points apart, from a 36-point margin.
            // Position 5, for example, lands at x = 321, y = 516.
            double x = 36 + (pos % 2) * 285, y = 36 + (pos / 2) * 240;
            string col = l.Origen == Fabricar ? "#107C10" : "#0067B8";

            pdf.Rect(x, y, 270, 225, "#FFFFFF", col, 1.6, 10, 10, 10, 10);
            // The header band uses the same colour as the border, with only the top corners
            // rounded so it sits flush inside the card.
            pdf.Rect(x, y, 270, 30, col, col, 0, 10, 10, 0, 0);
            pdf.Texto(x + 12, y + 8, "TARJETA DE REPOSICIÓN · " + (l.Origen == Fabricar ? "SE FABRICA" : "SE COMPRA"),
                10, true, "#FFFFFF");
            pdf.Texto(x + 258, y + 8, $"{i + 1} de {l.Tarjetas}", 10, true, "#FFFFFF", Pdf.Align.Right);

            double ty = y + 40;
            // The product name is capped at two lines so the quantity and barcode below keep their
            // fixed space.
            foreach (var ln in pdf.Envolver(l.Nombre, 246, 15, true).Take(2))
            {
                pdf.Texto(x + 12, ty, ln, 15, true);
                ty += 18;
            }
            string cant = (l.Cantidad.ToString("#,##0.###", System.Globalization.CultureInfo.GetCultureInfo("es-CL")) + " " + l.Unidad).TrimEnd();
            pdf.Texto(x + 12, ty + 4, "Este contenedor: " + cant, 12, true, "#164F9F");
            if (l.Ubicacion.Length > 0) pdf.Texto(x + 12, ty + 22, "Lugar: " + l.Ubicacion, 10);

            string accion = $"Cuando se vacíe, escanea esta tarjeta: Gescom avisa que hay que {(l.Origen == Fabricar ? "fabricar" : "pedir")} {cant} más.";
            double ay = ty + 40;
            foreach (var ln in pdf.Envolver(accion, 246, 9).Take(2))
            {
                pdf.Texto(x + 12, ay, ln, 9, false, "#5A6A80");
                ay += 12;
            }

            // The barcode holds KB-{Id}-{n}, which is exactly the text Escaneo parses back.
            Code128.Dibujar(pdf, l.CodigoTarjeta(i + 1), x + 12, y + 148, 246, 40);
            pdf.Texto(x + 258, y + 206, empresa, 8, false, "#5A6A80", Pdf.Align.Right);
        }

        Directory.CreateDirectory(carpeta);
        var invalidos = Path.GetInvalidFileNameChars();
        // Slashes and any character the file system rejects are replaced with '-', since the
        // product name goes into the file name.
        string archivo = new string(("Tarjetas kanban " + l.Nombre + ".pdf").Replace("/", "-")
            .Select(ch => invalidos.Contains(ch) ? '-' : ch).ToArray());
        string ruta = Path.Combine(carpeta, archivo);
        pdf.Guardar(ruta);
        return ruta;
    }
}
