using System.Data.Common;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;
using static PrivoRix.Data.Db;

namespace PrivoRix.Services;

/// <summary>
/// Lo que se lleva a terreno. La herramienta y el andamio son bienes
/// de la empresa, no de un trabajador: a quien anda afuera se le entregan con una guía, se le
/// traspasa lo gastado y se le tasa lo extraviado.
/// </summary>
public static partial class TerrenoService
{
    /// <summary>
    /// Adivina la categoría de un gasto por palabras clave.
    /// </summary>
    public static string AdivinarTipo(string? texto)
    {
        // Palabras con/sin tilde: las formas tipeadas a mano cambian mucho.
        string t = (texto ?? "").ToLowerInvariant();
        // Plain substring match on the lowered text, so short keys hit inside longer words, and
        // "ruta " needs its trailing space to avoid matching inside other words.
        bool Hay(string[] p) => p.Any(t.Contains);
        // The checks run in order and the first match wins: a receipt naming both a fuel station
        // and a meal is filed as Combustible. Reordering the blocks changes results.
        if (Hay(new[]
        {
            "copec", "shell", "petrobras", "aramco", "combustible", "diesel",
            "diésel", "bencina", "gasolina", "petróleo", "petroleo"
        }))
            return "Combustible";
        if (Hay(new[] { "peaje", "autopista", "concesionaria", "ruta " }))
            return "Peaje";
        if (Hay(new[] { "hotel", "hostal", "hospedaje", "cabaña", "residencial", "alojamiento" }))
            return "Alojamiento";
        if (Hay(new[] { "restaurant", "restorán", "colación", "colacion", "almuerzo", "menú", "menu", "cafetería", "sandwich", "empanada" }))
            return "Colación";
        if (Hay(new[] { "estacionamiento", "parking" }))
            return "Estacionamiento";
        if (Hay(new[] { "bus", "pasaje", "transbordador", "barcaza", "ferry" }))
            return "Pasaje";
        if (Hay(new[]
        {
            "ferretería", "ferreteria", "sodimac", "easy", "tornillo", "remache",
            "perfil", "plancha", "soldadura", "electrodo", "sellante"
        }))
            return "Materiales";
        if (Hay(new[] { "herramienta", "taladro", "esmeril", "disco de corte" }))
            return "Herramientas";
        return "Otro";
    }

    // ---- Recepción en terreno ------------------------------------------------------------

    /// <summary>
    /// Registra la recepción de la carga en terreno: conformidad (total, con observaciones o
    /// rechazada), quién recibió y el día. No cambia el stock.
    /// </summary>
    public static string? RecibirGuia(long id, string condicion, string recibidoPor, string rut, string observacion)
    {
        // Only these three screen labels are accepted; any other text, including a different
        // spelling, maps to empty and is rejected just below.
        string c = condicion switch
        {
            "Conforme" => "CONFORME",
            "Conforme con observaciones" => "OBSERVACIONES",
            "Rechazada" => "RECHAZADA",
            _ => ""
        };
        if (c.Length == 0) return "Elige la condición de entrega.";
        recibidoPor = (recibidoPor ?? "").Trim();
        if (recibidoPor.Length < 3) return "Anota quién recibió la carga.";
        // Any condition other than full conformity needs a note of at least three characters after
        // trimming.
        if (c != "CONFORME" && (observacion ?? "").Trim().Length < 3)
            return "Anota qué se observó (o por qué se rechazó).";
        using var cn = Db.Open();
        // An empty observation keeps the stored one instead of blanking it. The estado filter
        // makes a voided guide unreceivable, and a receipt can be recorded again over an earlier
        // one.
        int n = Execute(cn,
            @"UPDATE terr_guias SET condicion = $c, recibido_por = $p, recibido_rut = $r, recibido_en = $e,
                                        observacion = CASE WHEN $o = '' THEN observacion ELSE $o END, updated_at = datetime('now','localtime')
                                  WHERE id = $i AND estado <> 'ANULADA'",
            ("$c", c), ("$p", recibidoPor), ("$r", (rut ?? "").Trim()), ("$e", F(DateTime.Today)),
            ("$o", (observacion ?? "").Trim()), ("$i", id));
        // Zero affected rows covers both an unknown id and a voided guide; the message does not
        // tell them apart.
        return n > 0 ? null : "La guía no existe o está anulada.";
    }

    /// <summary>
    /// Lists guides, newest number first. An empty date bound or id 0 switches that filter off, so
    /// the defaults return every guide. Dates are compared as text, so F must produce a sortable
    /// format.
    /// </summary>
    public static List<Guia> Guias(SqliteConnection cn, DateTime? desde = null, DateTime? hasta = null,
        long id = 0L)
    {
        var rows = Query(cn,
            @"SELECT g.*, IFNULL(o.codigo || ' · ' || o.nombre, '') AS obra, IFNULL(v.patente, '') AS vehiculo
                         FROM terr_guias g LEFT JOIN obras o ON o.id = g.obra_id LEFT JOIN terr_vehiculos v ON v.id = g.vehiculo_id
                        WHERE ($d = '' OR g.fecha >= $d) AND ($h = '' OR g.fecha <= $h) AND ($i = 0 OR g.id = $i) ORDER BY g.numero DESC",
            ("$d", desde == null ? "" : F((DateTime)desde)), ("$h", hasta == null ? "" : F((DateTime)hasta)),
            ("$i", id));
        return rows.Select(r =>
        {
            long gid = L(r["id"]);
            // One extra query per guide for its lines and another for its attachment count; keep
            // the range narrow on large tables.
            var lineas = Query(cn, "SELECT d.*, IFNULL(p.codigo, '') AS codigo FROM terr_guia_detalle d LEFT JOIN productos p ON p.id = d.producto_id WHERE d.guia_id = $g ORDER BY d.id",
                ("$g", gid)).Select(l => new LineaGuia(Ln(l["producto_id"]), S(l["codigo"]), S(l["descripcion"]),
                    S(l["unidad"]), D(l["cantidad"]), D(l["neto_unitario"]))).ToList();
            // A guide whose fecha cannot be read shows today's date instead of failing.
            return new Guia(gid, L(r["numero"]), Fecha(r["fecha"]) ?? DateTime.Today, S(r["motivo"]),
                Ln(r["obra_id"]), S(r["obra"]), S(r["destinatario"]), S(r["rut"]), S(r["direccion"]),
                S(r["transportista"]), S(r["vehiculo"]), S(r["observacion"]), S(r["estado"]), lineas)
            {
                OrdenCompra = S(r["orden_compra"]), Contacto = S(r["contacto"]),
                ContactoFono = S(r["contacto_fono"]), Recibe = S(r["recibe"]),
                FechaEntrega = Fecha(r["fecha_entrega"]), Ciudad = S(r["ciudad"]),
                EntregadoPor = S(r["entregado_por"]),
                RecibidoPor = S(r["recibido_por"]), RecibidoRut = S(r["recibido_rut"]),
                RecibidoEn = Fecha(r["recibido_en"]), Condicion = S(r["condicion"]),
                Adjuntos = PrivoRix.Services.Adjuntos.Cuantos(cn, "guia", gid),
                ChoferRut = S(r["chofer_rut"]), Patente = S(r["patente"]),
                Tipo = S(r["tipo"]), Comprobante = L(r["traspaso_comprobante"])
            };
        }).ToList();
    }

    /// <summary>
    /// Crea la guía con sus líneas, cada una con el neto unitario al momento de la salida. Si la
    /// guía viene de una obra y no trae destinatario o dirección, toma los de la obra.
    /// </summary>
    public static (long id, long numero, string? error) CrearGuia(DateTime fecha, string motivo,
        long? obraId, string destinatario, string rut, string direccion, string transportista,
        long? vehiculoId, string observacion,
        IReadOnlyList<(long? productoId, string descripcion, double cantidad, double netoUnitario)> lineas,
        DatosGuia? datos = null)
    {
        // Lines with zero or negative quantity, or with neither a product nor a description, are
        // dropped silently before anything else is checked.
        var ls = lineas.Where(l => l.cantidad > 0 && (l.productoId > 0 || (l.descripcion ?? "").Trim().Length > 0)).ToList();
        if (ls.Count == 0) return (0, 0, "La guía no lleva nada: agrega al menos una línea con cantidad.");
        using var cn = Db.Open();
        // Only a positive id loads the site; its name and address fill in only the fields left
        // empty, so typed values win.
        var obra = obraId is > 0 ? Obra(cn, (long)obraId) : null;
        destinatario = (destinatario ?? "").Trim();
        direccion = (direccion ?? "").Trim();
        if (obra != null)
        {
            if (destinatario.Length == 0) destinatario = obra.Nombre;
            if (direccion.Length == 0) direccion = obra.Direccion;
        }
        // The length check runs after the site fallback, so a guide for a site with a name passes
        // even with a blank recipient.
        if (destinatario.Length < 2) return (0, 0, "Indica a dónde o a quién va la carga.");
        using var tr = cn.BeginTransaction();
        // The next number is the highest existing number plus one, read inside the transaction, so
        // voided guides keep their numbers and an empty table starts at 1. Deleting the top row
        // would let its number be reused.
        long numero = Scalar<long>(cn, "SELECT IFNULL(MAX(numero), 0) + 1 FROM terr_guias");
        Execute(cn, @"INSERT INTO terr_guias (numero, fecha, motivo, obra_id, destinatario, rut, direccion, transportista, vehiculo_id, observacion, usuario_id)
                         VALUES ($n, $f, $m, $o, $de, $r, $di, $t, $v, $ob, $u)",
            ("$n", numero), ("$f", F(fecha)), ("$m", MotivosGuia.Contains(motivo) ? motivo : MotivosGuia[0]),
            ("$o", obra?.Id), ("$de", destinatario), ("$r", (rut ?? "").Trim()), ("$di", direccion),
            ("$t", (transportista ?? "").Trim()), ("$v", vehiculoId is > 0 ? vehiculoId : null),
            ("$ob", (observacion ?? "").Trim()), ("$u", Usuario));
        // The header id must be read before any other insert in this transaction, as the detail
        // rows depend on it.
        long gid = LastInsertId(cn);
        if (datos != null)
        {
            // Los datos de cabecera de una guía de despacho real se guardan aparte: son
            // muchos campos y el UPDATE separado deja el INSERT de siempre intacto.
            Execute(cn,
                "UPDATE terr_guias SET orden_compra = $oc, contacto = $c, contacto_fono = $cf, recibe = $re, fecha_entrega = $fe, ciudad = $ci, entregado_por = $ep WHERE id = $i",
                ("$oc", (datos.OrdenCompra ?? "").Trim()), ("$c", (datos.Contacto ?? "").Trim()),
                ("$cf", (datos.ContactoFono ?? "").Trim()), ("$re", (datos.Recibe ?? "").Trim()),
                ("$fe", datos.FechaEntrega == null ? "" : F((DateTime)datos.FechaEntrega)),
                ("$ci", (datos.Ciudad ?? "").Trim()), ("$ep", (datos.EntregadoPor ?? "").Trim()),
                ("$i", gid));
        }
        // Chofer, patente, el tipo (traslado o venta; otro valor se guarda vacío), la sucursal
        // o el cliente de destino y el comprobante del traspaso.
        if (datos != null)
            Execute(cn,
                "UPDATE terr_guias SET chofer_rut = $cr, patente = $pa, tipo = $t, sucursal_destino_id = $sd, cliente_id = $cl, traspaso_comprobante = $co WHERE id = $i",
                ("$cr", (datos.ChoferRut ?? "").Trim()), ("$pa", (datos.Patente ?? "").Trim().ToUpperInvariant()),
                ("$t", datos.Tipo == TipoTraslado || datos.Tipo == TipoVenta ? datos.Tipo : ""),
                ("$sd", datos.SucursalDestinoId is > 0 ? datos.SucursalDestinoId : null),
                ("$cl", datos.ClienteId is > 0 ? datos.ClienteId : null),
                ("$co", datos.Comprobante), ("$i", gid));
        foreach (var l in ls)
        {
            // The product row is read only to fill in the name and unit when the line leaves them
            // empty; an unknown product id yields empty strings.
            var pr = l.productoId is > 0
                ? Query(cn, @"SELECT p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id
                                                        WHERE p.id = $p", ("$p", l.productoId)).FirstOrDefault()
                : null;
            // Precio del papel: el que viene en la línea gana; si no viene, en una VENTA se deja
            // en 0 y en lo demás se toma el neto de costo del producto.
            double neto = l.netoUnitario > 0 ? l.netoUnitario
                : (datos?.Tipo == TipoVenta ? 0.0
                    : (l.productoId is > 0 ? ProduccionService.CostoNeto(cn, l.productoId!.Value) : 0.0));
            // Quantities are rounded to 4 decimals and unit net price to 2, so 2.50004 units at
            // 1234.567 is stored as 2.5 at 1234.57.
            Execute(cn,
                @"INSERT INTO terr_guia_detalle (guia_id, producto_id, descripcion, unidad, cantidad, neto_unitario) VALUES ($g, $p, $d, $u, $c, $n)",
                ("$g", gid), ("$p", l.productoId is > 0 ? l.productoId : null),
                ("$d", (l.descripcion ?? "").Trim() is { Length: > 0 } dd ? dd : S(pr?["nombre"])),
                ("$u", S(pr?["unidad"])), ("$c", Math.Round(l.cantidad, 4)), ("$n", Math.Round(neto, 2)));
        }
        // Header, extra data and lines are committed together; any exception before this point
        // discards the guide and its number.
        tr.Commit();
        return (gid, numero, null);
    }

    /// <summary>
    /// Asocia a la guía los retiros de la obra hechos ese día que aún no tienen guía y no están
    /// anulados ni borrados. Con un trabajador, solo los retiros de ese trabajador.
    /// </summary>
    public static int VincularGuiaRetiros(long guiaId, long obraId, DateTime dia,
        long trabajadorId = 0L)
    {
        using var cn = Db.Open();
        // The day is compared against the first ten characters of fecha, so retiros with a time
        // part still match. Only unlinked rows change, so a second call never moves retiros
        // already tied to another guide. trabajadorId 0 means every worker.
        return Execute(cn, @"UPDATE terr_retiros SET guia_id = $g
                                 WHERE obra_id = $o AND substr(fecha,1,10) = $d AND anulado = 0 AND IFNULL(borrado,0) = 0 AND guia_id IS NULL
                                   AND ($t = 0 OR trabajador_id = $t)",
            ("$g", guiaId), ("$o", obraId), ("$d", F(dia)), ("$t", trabajadorId));
    }

    public static string? AbrirGuiaPdf(long id)
    {
        try
        {
            using var cn = Db.Open();
            var g = Guias(cn, id: id).FirstOrDefault();
            if (g == null) return "La guía ya no existe.";
            // The file name comes from guide type, number and recipient; RutaLibre is relied on to
            // give a usable path even when one already exists.
            string path = Carpetas.RutaLibre($"{g.TipoTexto} {g.Numero} - {g.Destinatario}", ".pdf");
            File.WriteAllBytes(path, GuiaPdf(g).Generar());
            Plataforma.AbrirEnSistema(path);
            return null;
        }
        catch (Exception ex) { return "No se pudo armar el PDF: " + ex.Message; }
    }

    /// <summary>
    /// Anula la guía: solo cambia su estado. Si ya estaba anulada, lo avisa.
    /// </summary>
    public static string? AnularGuia(long id)
    {
        // Voiding changes only the state: linked retiros keep their guia_id and the number stays
        // used.
        using var cn = Db.Open();
        int n = Execute(cn, "UPDATE terr_guias SET estado = 'ANULADA', updated_at = datetime('now','localtime') WHERE id = $i AND estado <> 'ANULADA'",
            ("$i", id));
        // An unknown id also returns the "already voided" message.
        return n > 0 ? null : "La guía ya estaba anulada.";
    }
}
