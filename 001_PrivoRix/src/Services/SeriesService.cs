using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Número de serie de cada unidad fabricada: nace junto con la orden y acompaña al producto toda su vida.
/// En bodega → vendida (y entonces queda la garantía) → dada de baja. Además recibe toda la historia: por qué la reparación,
/// el reclamo a la garantía, el cambio.</summary>
public static class SeriesService
{
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public const string EnStock = "EN_STOCK", Vendida = "VENDIDA", DeBaja = "DADA_DE_BAJA";

    /// <summary>Por qué se anota en la historia de una unidad. El que atiende solo escoge el motivo y cuenta brevemente.</summary>
    public static readonly string[] TiposEvento = { "Reclamo", "Reparación", "Reemplazo", "Mantención", "Nota" };

    /// <summary>Un producto que lleva número de serie: el prefijo es su sello (así se ve de dónde salió) y la garantía son
    /// los meses que dura desde la venta.</summary>
    public sealed record ConSerie(long ProductoId, string Producto, string Prefijo, int GarantiaMeses);

    public sealed record Serie(long Id, string Numero, long ProductoId, string Producto, long? OrdenId, long? OrdenNumero, string Lote,
        DateTime Fabricada, int GarantiaMeses, string Estado, string Cliente, DateTime? VendidaEl, string Observacion)
    {
        /// <summary>Desde cuándo corre la garantía: de la venta; si aún está en bodega, de la fabricación.</summary>
        public DateTime GarantiaDesde => VendidaEl ?? Fabricada;
        /// <summary>
        /// The warranty ends the day before the anniversary: 12 months from 15-03 end on 14-03 of
        /// the next year. AddMonths clamps month ends, so 1 month from 31-01 ends on 27-02 or
        /// 28-02.
        /// </summary>
        public DateTime GarantiaHasta => GarantiaDesde.AddMonths(GarantiaMeses).AddDays(-1);
        /// <summary>
        /// A unit written off is never under warranty. Zero months means no warranty, and the time
        /// of day of hoy is ignored.
        /// </summary>
        public bool EnGarantia(DateTime? hoy = null) => Estado != DeBaja && GarantiaMeses > 0 && (hoy ?? DateTime.Today).Date <= GarantiaHasta.Date;
        public string EstadoTexto => Estado switch { Vendida => "Vendida", DeBaja => "Dada de baja", _ => "En bodega" };
    }

    public sealed record Evento(DateTime Fecha, string Tipo, string Detalle, string Usuario);

    const string SqlSerie = """
        SELECT s.*, p.nombre AS producto, o.numero AS orden_numero, IFNULL(l.codigo,'') AS lote
                                        FROM fabrica_series s JOIN productos p ON p.id = s.producto_id
                                        LEFT JOIN produccion_ordenes o ON o.id = s.orden_id LEFT JOIN fabrica_lotes l ON l.id = s.lote_id
        """;

    static string F(DateTime t) => t.ToString("yyyy-MM-dd", Inv);
    static DateTime? LeerF(object? v) => v is null or DBNull ? null : (System.DateTime.TryParse(Convert.ToString(v, Inv), Inv,
        System.Globalization.DateTimeStyles.None, out var d) ? d : null);
    static string Quien() => Session.NombreCompleto is { Length: > 0 } n ? n : Session.Usuario;

    /// <summary>Si el producto lleva número de serie (y con qué prefijo y garantía), o null si no lleva.</summary>
    public static ConSerie? ConfigDe(SqliteConnection cn, long productoId)
    {
        // Only the newest undeleted row counts if several rows point to the same product.
        var r = Db.Query(cn, """
            SELECT s.prefijo, s.garantia_meses, p.nombre FROM fabrica_series_productos s JOIN productos p ON p.id = s.producto_id
                               WHERE s.producto_id = $p AND IFNULL(s.borrado,0) = 0 ORDER BY s.id DESC LIMIT 1
            """, ("$p", productoId)).FirstOrDefault();
        return r is null ? null : new ConSerie(productoId, Convert.ToString(r["nombre"]) ?? "", Convert.ToString(r["prefijo"]) ?? "",
            Convert.ToInt32(r["garantia_meses"]));
    }

    /// <summary>Los productos a los que se les lleva número de serie.</summary>
    public static List<ConSerie> ProductosConSerie()
    {
        using var cn = Db.Open();
        return Db.Query(cn, """
            SELECT s.producto_id, p.nombre, s.prefijo, s.garantia_meses FROM fabrica_series_productos s JOIN productos p ON p.id = s.producto_id
                               WHERE IFNULL(s.borrado,0) = 0 ORDER BY p.nombre
            """)
            .Select(r => new ConSerie(Convert.ToInt64(r["producto_id"]), Convert.ToString(r["nombre"]) ?? "", Convert.ToString(r["prefijo"]) ?? "",
                Convert.ToInt32(r["garantia_meses"])))
            .ToList();
    }

    /// <summary>Se activa (o se actualiza) el número de serie de un producto: su prefijo y su garantía en meses.</summary>
    public static string? Configurar(long productoId, string prefijo, int garantiaMeses)
    {
        // The prefix is reduced to unaccented A–Z and 0–9, at most 8 characters. Any other symbol
        // is removed, not replaced.
        prefijo = new string(BusquedaTexto.SinTildes(prefijo ?? "").ToUpperInvariant().Where(c => (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9')).Take(8).ToArray());
        if (garantiaMeses is < 0 or > 240) return "La garantía va de 0 a 240 meses.";
        using var cn = Db.Open();
        var p = Db.Query(cn, "SELECT uuid, IFNULL(codigo,'') AS codigo, nombre FROM productos WHERE id = $p", ("$p", productoId)).FirstOrDefault();
        var uuid = p is null ? null : Convert.ToString(p["uuid"]);
        if (string.IsNullOrEmpty(uuid)) return "Ese producto ya no existe.";
        if (prefijo.Length == 0)
            prefijo = new string(BusquedaTexto.SinTildes(Convert.ToString(p!["nombre"]) ?? "P").ToUpperInvariant().Where(char.IsLetterOrDigit).Take(4).ToArray());
        // Configuration is keyed by the product's uuid, not its id. Reactivating a product clears
        // borrado on the same row instead of adding a second one.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_series_productos WHERE clave = $c", ("$c", uuid)) > 0)
            Db.Execute(cn, "UPDATE fabrica_series_productos SET producto_id = $p, prefijo = $x, garantia_meses = $g, borrado = 0, updated_at = datetime('now','localtime') WHERE clave = $c",
                ("$p", productoId), ("$x", prefijo), ("$g", garantiaMeses), ("$c", uuid));
        else
            Db.Execute(cn, "INSERT INTO fabrica_series_productos (clave, producto_id, prefijo, garantia_meses) VALUES ($c, $p, $x, $g)",
                ("$c", uuid), ("$p", productoId), ("$x", prefijo), ("$g", garantiaMeses));
        return null;
    }

    public static void QuitarConfig(long productoId)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_series_productos SET borrado = 1, updated_at = datetime('now','localtime') WHERE producto_id = $p", ("$p", productoId));
    }

    /// <summary>Dos letras sacadas del nombre del equipo, para que dos PCs offline no numeren igual.</summary>
    public static string MarcaEquipo(string? equipo = null)
    {
        string eq = (equipo ?? Licencia.NombreEquipo() ?? "equipo").Trim().ToLowerInvariant();
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(eq));
        // Each letter is one hash byte modulo 26, so there are only 676 marks and two machines can
        // still share one. The name is trimmed and lowercased first, so case and surrounding
        // spaces do not change the mark.
        return $"{(char)('A' + hash[0] % 26)}{(char)('A' + hash[1] % 26)}";
    }

    /// <summary>Numera las unidades buenas que la orden lleva hasta hoy y que aún no tienen número. Una orden en proceso se numera
    /// en varias tandas; lo ya numerado no se repite. Solo da número a unidades enteras de ese producto.</summary>
    public static (List<string> Generadas, string? Error) Generar(long ordenId, long productoId, DateTime? fecha = null)
    {
        using var cn = Db.Open();
        var cfg = ConfigDe(cn, productoId);
        if (cfg is null) return ([], "Ese producto no lleva número de serie: actívalo primero (con su prefijo y su garantía).");
        // A finished order counts produced quantity; any other state counts the ordered quantity.
        // Several detail lines for the same product are summed.
        var orden = Db.Query(cn, """
            SELECT o.estado, o.numero, IFNULL(SUM(CASE WHEN o.estado = 'TERMINADO' THEN d.cantidad_producida ELSE d.cantidad_pedida END), 0) AS cant
                                 FROM produccion_ordenes o JOIN produccion_ordenes_detalle d ON d.orden_id = o.id
                                WHERE o.id = $o AND d.producto_id = $p GROUP BY o.id
            """, ("$o", ordenId), ("$p", productoId)).FirstOrDefault();
        if (orden is null) return ([], "Esa orden no fabrica ese producto.");
        if (Convert.ToString(orden["estado"]) == "ANULADO") return ([], "La orden está anulada.");
        // The 1e-9 keeps a stored quantity like 2.9999999 from flooring to 2; any fractional part
        // is dropped, so 3.5 units give 3 numbers.
        int cant = (int)Math.Floor(Convert.ToDouble(orden["cant"]) + 1e-9); // las unidades buenas que lleva
        if (cant <= 0) return ([], "La orden no tiene unidades enteras de ese producto.");
        int hay = (int)Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_series WHERE orden_id = $o AND producto_id = $p AND IFNULL(borrado,0) = 0", ("$o", ordenId), ("$p", productoId));
        if (hay >= cant) return ([], $"La orden ya tiene sus {cant} número(s) de serie.");
        // The 5000 limit applies to each batch, not to the order's total.
        if (cant - hay > 5000) return ([], "Son demasiadas unidades para numerar de una vez (más de 5.000).");

        var f = fecha ?? DateTime.Today;
        var lote = Db.Scalar<long?>(cn, "SELECT id FROM fabrica_lotes WHERE orden_id = $o AND producto_id = $p AND tipo = 'PRODUCTO' ORDER BY id LIMIT 1", ("$o", ordenId), ("$p", productoId));
        // The prefix joins the product prefix, the year and month of the date, and the two-letter
        // machine mark. For example "BOMBA-2405KQ-" yields "BOMBA-2405KQ-0001".
        var pre = $"{cfg.Prefijo}-{f:yyMM}{MarcaEquipo()}-";
        // The next sequence is the highest numeric suffix already used for this prefix, month and
        // machine mark, across all orders and products. A suffix that does not parse counts as 0;
        // with no match the series starts at 0001.
        int sec = Db.Query(cn, "SELECT serie FROM fabrica_series WHERE serie LIKE $p", ("$p", pre + "%"))
            .Select(r => { var s = Convert.ToString(r["serie"]) ?? ""; return int.TryParse(s[pre.Length..], out var n) ? n : 0; })
            .DefaultIfEmpty(0).Max();
        var generadas = new List<string>();
        // The series rows and their "Fabricada" events are written together; if an insert fails,
        // no number from this batch remains.
        using var tr = cn.BeginTransaction();
        // The loop starts at the count already numbered, so a later batch only numbers the units
        // the order has added since. With 3 numbered and 7 good units, it adds 4.
        for (int i = hay; i < cant; i++)
        {
            // "0000" pads to four digits but does not cap them: after 9999 the number grows to
            // five digits, and parsing still reads it back.
            var numero = pre + (++sec).ToString("0000", Inv);
            Db.Execute(cn, "INSERT INTO fabrica_series (serie, producto_id, orden_id, lote_id, fabricada, garantia_meses) VALUES ($s, $p, $o, $l, $f, $g)",
                ("$s", numero), ("$p", productoId), ("$o", ordenId), ("$l", lote), ("$f", F(f)), ("$g", cfg.GarantiaMeses));
            var id = Db.LastInsertId(cn);
            Db.Execute(cn, "INSERT INTO fabrica_serie_eventos (serie_id, fecha, tipo, detalle, usuario) VALUES ($s, $f, 'Fabricada', $d, $u)",
                ("$s", id), ("$f", F(f)), ("$d", $"Orden N° {orden["numero"]}"), ("$u", Quien()));
            generadas.Add(numero);
        }
        tr.Commit();
        // The generated list is never empty here, because the checks above return whenever hay >=
        // cant.
        BitacoraPlanta.Anotar("Numeró unidades", "Orden", $"N° {orden["numero"]}", $"{generadas.Count} número(s) de serie: {generadas[0]} … {generadas[^1]}");
        return (generadas, null);
    }

    /// <summary>
    /// A missing or unreadable manufacturing date falls back to today. That shifts the warranty
    /// window, so a bad date cannot be spotted from the record alone.
    /// </summary>
    static Serie Leer(System.Collections.Generic.Dictionary<string, object?> r) => new(
        Convert.ToInt64(r["id"]), Convert.ToString(r["serie"]) ?? "", Convert.ToInt64(r["producto_id"]), Convert.ToString(r["producto"]) ?? "",
        r["orden_id"] is null ? null : Convert.ToInt64(r["orden_id"]), r["orden_numero"] is null ? null : Convert.ToInt64(r["orden_numero"]),
        Convert.ToString(r["lote"]) ?? "", LeerF(r["fabricada"]) ?? DateTime.Today, Convert.ToInt32(r["garantia_meses"]),
        Convert.ToString(r["estado"]) ?? EnStock, Convert.ToString(r["cliente"]) ?? "", LeerF(r["vendida"]), Convert.ToString(r["observacion"]) ?? "");

    /// <summary>La ficha de una unidad, buscada por su número de serie (sirve para leer un código de barras de la etiqueta).</summary>
    public static Serie? Buscar(string numero)
    {
        using var cn = Db.Open();
        // The match ignores case and surrounding spaces, so a scanned or typed code finds the same
        // unit. Deleted series are skipped.
        var r = Db.Query(cn, SqlSerie + " WHERE upper(s.serie) = upper($s) AND IFNULL(s.borrado,0) = 0 LIMIT 1", ("$s", (numero ?? "").Trim())).FirstOrDefault();
        return r is null ? null : Leer(r);
    }

    /// <summary>Las unidades fabricadas, las más nuevas primero. Filtro por número, producto o cliente, por estado, o por la orden que las hizo.</summary>
    public static List<Serie> Lista(string buscar = "", string estado = "", long? ordenId = null, int max = 500)
    {
        using var cn = Db.Open();
        // With an empty search this becomes "%%", which the query treats as "no text filter".
        string b = "%" + (buscar ?? "").Trim().ToLowerInvariant() + "%";
        return Db.Query(cn, SqlSerie + """
             WHERE IFNULL(s.borrado,0) = 0 AND ($e = '' OR s.estado = $e) AND ($o = 0 OR s.orden_id = $o)
                                          AND ($b = '%%' OR lower(s.serie) LIKE $b OR lower(p.nombre) LIKE $b OR lower(s.cliente) LIKE $b)
                                        ORDER BY s.id DESC LIMIT $m
            """, ("$e", estado ?? ""), ("$o", ordenId ?? 0), ("$b", b), ("$m", max)).Select(Leer).ToList();
    }

    /// <summary>Todo lo que ha pasado con una unidad, contado en orden.</summary>
    public static List<Evento> Historia(long serieId)
    {
        using var cn = Db.Open();
        // Ties on the same date keep insertion order by id.
        return Db.Query(cn, "SELECT fecha, tipo, detalle, usuario FROM fabrica_serie_eventos WHERE serie_id = $s ORDER BY fecha, id", ("$s", serieId))
            .Select(r => new Evento(LeerF(r["fecha"]) ?? DateTime.Today, Convert.ToString(r["tipo"]) ?? "", Convert.ToString(r["detalle"]) ?? "", Convert.ToString(r["usuario"]) ?? ""))
            .ToList();
    }

    /// <summary>Se da la unidad por vendida a un cliente. La garantía corre desde esta fecha.</summary>
    public static string? Vender(long serieId, string cliente, DateTime fecha)
    {
        cliente = (cliente ?? "").Trim();
        if (cliente.Length < 2) return "Escribe a quién se vendió.";
        using var cn = Db.Open();
        var r = Db.Query(cn, SqlSerie + " WHERE s.id = $i", ("$i", serieId)).FirstOrDefault();
        var s = r is null ? null : Leer(r);
        if (s is null) return "Ese número de serie no existe.";
        if (s.Estado == DeBaja) return "Esa unidad está dada de baja.";
        // Only the date part is compared, so a sale on the manufacturing day is accepted. The same
        // unit can be sold again, which overwrites the client and restarts the warranty from the
        // new date.
        if (fecha.Date < s.Fabricada.Date) return "La venta no puede ser antes de la fabricación.";
        Db.Execute(cn, "UPDATE fabrica_series SET estado = $e, cliente = $c, vendida = $f, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$e", Vendida), ("$c", cliente), ("$f", F(fecha)), ("$i", serieId));
        // The end date shown here uses the same arithmetic as GarantiaHasta, so the note agrees
        // with the record.
        Anotar(cn, serieId, fecha, "Vendida", $"A {cliente}" + (s.GarantiaMeses > 0 ? $" · garantía hasta {fecha.AddMonths(s.GarantiaMeses).AddDays(-1):dd-MM-yyyy}" : ""));
        return null;
    }

    /// <summary>Se anota algo que le pasó a la unidad. Si es un reclamo, una reparación o un reemplazo se marca de una vez si
    /// aún estaba en garantía — que es lo que se mira cuando ya no hay quién responda.</summary>
    public static string? AnotarEvento(long serieId, string tipo, string detalle, DateTime? fecha = null)
    {
        detalle = (detalle ?? "").Trim();
        if (!TiposEvento.Contains(tipo)) return "Elige qué pasó.";
        if (detalle.Length < 3) return "Cuenta brevemente qué pasó.";
        var f = fecha ?? DateTime.Today;
        using var cn = Db.Open();
        var r = Db.Query(cn, SqlSerie + " WHERE s.id = $i", ("$i", serieId)).FirstOrDefault();
        var s = r is null ? null : Leer(r);
        if (s is null) return "Ese número de serie no existe.";
        // The warranty check uses the date of the event, not today, so a late entry still shows
        // the status it had then.
        string gar = tipo is "Reclamo" or "Reparación" or "Reemplazo"
            ? (s.EnGarantia(f) ? " · EN GARANTÍA" : " · fuera de garantía") : "";
        Anotar(cn, serieId, f, tipo, detalle + gar);
        return null;
    }

    public static string? DarDeBaja(long serieId, string motivo)
    {
        motivo = (motivo ?? "").Trim();
        if (motivo.Length < 3) return "Escribe por qué se da de baja.";
        using var cn = Db.Open();
        // This does not check that the series exists. With an unknown id, an event is still
        // written and the log gets an empty number.
        Db.Execute(cn, "UPDATE fabrica_series SET estado = $e, updated_at = datetime('now','localtime') WHERE id = $i", ("$e", DeBaja), ("$i", serieId));
        Anotar(cn, serieId, DateTime.Today, "Baja", motivo);
        return null;
    }

    static void Anotar(SqliteConnection cn, long serieId, DateTime fecha, string tipo, string detalle)
    {
        Db.Execute(cn, "INSERT INTO fabrica_serie_eventos (serie_id, fecha, tipo, detalle, usuario) VALUES ($s, $f, $t, $d, $u)",
            ("$s", serieId), ("$f", F(fecha)), ("$t", tipo), ("$d", detalle), ("$u", Quien()));
        Db.Execute(cn, "UPDATE fabrica_series SET updated_at = datetime('now','localtime') WHERE id = $s", ("$s", serieId));
        string numero = Db.Scalar<string>(cn, "SELECT serie FROM fabrica_series WHERE id = $s", ("$s", serieId)) ?? "";
        BitacoraPlanta.Anotar(tipo == "Vendida" ? "Vendió una unidad con serie" : "Anotó en una unidad con serie", "Número de serie", numero, $"{tipo}: {detalle}");
    }

    /// <summary>Las etiquetas de varias unidades (distintas o de un mismo producto) en un solo PDF: producto, número,
    /// fabricación y garantía, con su código de barras. Así al despachar o al pegarlas no se mezclan.</summary>
    public static string Etiquetas(System.Collections.Generic.IReadOnlyList<Serie> series, string carpeta)
    {
        if (series.Count == 0) throw new InvalidOperationException("No hay números de serie para imprimir.");
        using var cn = Db.Open();
        string empresa = Db.Scalar<string>(cn, "SELECT nombre FROM config_empresa WHERE id = 1") ?? "";
        var p = new Pdf();
        for (int i = 0; i < series.Count; i++)
        {
            // There are 12 labels per page, laid out 3 across and 4 down. Label i goes in column
            // i%3 and row (i%12)/3; for example label 13 sits in column 1 and row 0 of page 2.
            if (i > 0 && i % 12 == 0) p.NuevaPagina();
            var s = series[i];
            int n = i % 12;
            double x = 30 + (n % 3) * 188, y = 36 + (n / 3) * 182;
            p.Rect(x, y, 178, 170, "#FFFFFF", "#9AA0A6", 0.8, 6, 6, 6, 6);
            p.Texto(x + 9, y + 8, empresa, 7.5, false, "#5A6A80");
            double ty = y + 22;
            // At most two lines of the product name are printed, so longer names are cut off.
            foreach (var l in p.Envolver(s.Producto, 160, 10, true).Take(2)) { p.Texto(x + 9, ty, l, 10, true, "#000000"); ty += 13; }
            p.Texto(x + 9, ty + 2, "N° de serie", 7.5, false, "#5A6A80");
            p.Texto(x + 9, ty + 12, s.Numero, 11, true, "#164F9F");
            p.Texto(x + 9, ty + 28, $"Fabricado: {s.Fabricada:dd-MM-yyyy}" + (s.GarantiaMeses > 0 ? $" · Garantía {s.GarantiaMeses} meses" : ""), 7.5, false, "#000000");
            Code128.Dibujar(p, s.Numero, x + 9, y + 118, 160, 40);
        }
        Directory.CreateDirectory(carpeta);
        string nombre = series.Count == 1 ? "Serie " + series[0].Numero : "Series " + series[0].Numero + " a " + series[^1].Numero;
        // The file name takes the first and last numbers in the given order, which need not be the
        // lowest and highest. RutaLibreEn supplies the final path used in the folder.
        string archivo = Carpetas.RutaLibreEn(carpeta, nombre + ".pdf");
        p.Guardar(archivo);
        return archivo;
    }
}
