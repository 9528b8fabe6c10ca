using PrivoRix.Data;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrivoRix.Services;

// Pantalla «DESPACHOS · Líneas a despachar» y Mantenedor de despachos.
//
// Tablas propias; no se toca ninguna tabla de ventas:
//   · despachos            cada guía de despacho
//   · despachos_detalle    cada línea de un despacho (venta_id + n° de línea + producto)
// Una línea solo se puede poner en un despacho mientras no esté ya en otro NO anulado.
// «Anular» un despacho lo deja desligado: sus líneas vuelven a la cola de «Líneas a despachar»
// porque la consulta solo cuenta las líneas de despachos vigentes.
//
// Fuente de los datos de venta:
//   · Ventas normales → ventas (es_venta=1) + ventas_detalles + clientes + comunas
// Solo ventas vivas: se excluyen anuladas (estado_documento/estado_pago ANULADO, total 0, borrado).
public static class DespachoService
{
    public static readonly string[] Estados = { "PREPARADO", "EN RUTA", "ENTREGADO", "ANULADO" };
    // Entrega por línea dentro del despacho.
    //
    //   PENDIENTE      todavía no se informa
    //   ENTREGADO       el cliente recibió el producto
    //   NO ENTREGADO    el viaje no se concretó; la línea queda libre para otro despacho
    public static readonly string[] Entregas = { "PENDIENTE", "ENTREGADO", "NO ENTREGADO" };

    // Despacho vigente: ni anulado ni borrado, y la línea no quedó NO ENTREGADO.
    private const string SqlVigente =
        "s.estado <> 'ANULADO' AND s.borrado = 0 AND dd.estado_entrega <> 'NO ENTREGADO'";

    // Documento anulado del lado de ventas: anulado, vacío o borrado.
    public const string SqlAnulada =
        "(UPPER(COALESCE(v.estado_documento,'')) = 'ANULADO' OR UPPER(COALESCE(v.estado_pago,'')) = 'ANULADO' " +
        "OR v.total = 0 OR v.borrado = 1)";

    // Ciudad = comuna del cliente; si el cliente no trae comuna normalizada, queda el texto libre.
    private const string SqlCiudad = "COALESCE(NULLIF(TRIM(co.comuna),''), NULLIF(TRIM(c.comuna),''), '')";
    // Si el documento no trae razón/RUT, se usa el cliente registrado.
    private const string SqlRazon = "COALESCE(NULLIF(NULLIF(TRIM(v.razon_social),''),'-'), NULLIF(TRIM(c.razon_social),''), 'Cliente sin nombre')";
    private const string SqlRut = "COALESCE(NULLIF(NULLIF(TRIM(v.rut_cliente),''),'-'), c.rut, '')";

    public const string RetiroEnLocal = "Retiro en local";

    // Ordinal de una línea DENTRO de su documento: posición estable (orden de inserción).
    // `d` es el alias de ventas_detalles.
    private static string Ordinal(string d) =>
        $"(SELECT COUNT(*) FROM ventas_detalles x WHERE x.venta_id = {d}.venta_id AND x.id <= {d}.id)";

    // ----- Pantalla: líneas candidatas -----

    // Filtro del listado. `Estado`: pendiente | en_despacho | todos | entregado.
    // `Pago`: debe | pagado | "" (cualquiera). `Publico`: por defecto se excluyen los
    // clientes "público / sin cliente" (id_cliente 0, cliente genérico, 66.666.666-6, 11.111.111-1):
    // quedan fuera de la vista pero NO de la base. `PerfilId`: 0 = sin perfil; si no, solo productos del perfil.
    // `Desde` y `Hasta` son fechas inclusivas; si llegan invertidas se corrigen en vez de devolver vacío.
    public sealed record Filtro(DateTime Desde, DateTime Hasta, string Cliente = "", string Producto = "",
                                string Estado = "pendiente", bool Publico = false, string Pago = "", long PerfilId = 0);

    // Una fila = una línea (ventas_detalles join ventas).
    public sealed record Linea(long DetId, long VentaId, long Posicion, DateTime Fecha,
                               string TipoDocumento, string DocNumero, double TotalDoc, double Adeudado, string EstadoPago,
                               string RazonSocial, string Rut, string Ciudad,
                               string Codigo, string Producto, double Cantidad, double Subtotal,
                               // Despacho al que ya pertenece (null = pendiente) y si el documento tiene PDF o imagen.
                               long? DespachoId, long DespachoNumero, string DespachoEstado, bool TienePdf,
                               // Entrega de la línea DENTRO de su despacho. Solo aplica cuando DespachoId != null.
                               string EstadoEntrega = "", string VentaUuid = "")
    {
        public bool Pendiente => DespachoId == null;
        // Clave del borrador: el uuid de la venta (no el id interno) y la posición de la línea.
        public DespachoBorrador.Entrada Clave => new(this.VentaUuid, Posicion);
    }

    // Despacho abierto (PREPARADO/EN RUTA, sin bloqueo) al que se pueden agregar líneas.
    public sealed record Abierto(long Id, long Numero, DateTime Fecha, string Responsable)
    {
        /// <summary>
        /// The responsible person is appended only when the name is not empty. Example: "N° 12 ·
        /// 05-03-2024 · Juan" against "N° 12 · 05-03-2024".
        /// </summary>
        public string Texto => $"N° {Numero} · {Fecha:dd-MM-yyyy}" + (Responsable.Length > 0 ? " · " + Responsable : "");
    }

    // Líneas del filtro y despachos abiertos, con una sola conexión.
    public static (List<Linea>, List<Abierto>) Lineas(Filtro f)
    {
        using var cn = Db.Open();
        // Both reads share one connection opened here and closed on return.
        return (Consultar(cn, f, null), Abiertos(cn));
    }

    // ----- Líneas de ciertos documentos -----

    // Las líneas de ciertos documentos, por su `ventas.uuid`. Usa la misma sentencia que
    // `Lineas(Filtro)`, con la lista de uuids en lugar del rango de fechas y la búsqueda, así un
    // documento anulado o borrado sigue excluido por `SqlAnulada`.
    //
    // Los uuids van incrustados como cadena literal (`'…'`), por eso se exige que TODOS sean hex de
    // 32 caracteres: con ello no cabe una sola comilla. Un uuid malformado se descarta.
    public static List<Linea> LineasDeVentas(SqliteConnection cn, IEnumerable<string> ventaUuids)
        => Consultar(cn, filtro: null, ventaUuids: ventaUuids.Where(EsUuid).Distinct().ToList());
    
	/// <summary>
	/// Only exactly 32 ASCII hex digits pass, so a dashed uuid (36 characters) is dropped here and
	/// never reaches the literal IN list. A null entry also returns false here.
	/// </summary>
	private static bool EsUuid(string u) => u != null && u.Length == 32 && u.All(char.IsAsciiHexDigit);

    private static List<Linea> Consultar(SqliteConnection cn, Filtro? filtro, List<string>? ventaUuids)
    {
        // An empty uuid list (for example, all invalid) returns no rows. Without this, the IN
        // clause would be empty.
        if (ventaUuids != null && ventaUuids.Count == 0) return new List<Linea>();

        // Sin filtro (consulta por uuid): todos los estados, incluido el público.
        var f = filtro ?? new Filtro(DateTime.Today, DateTime.Today, "", "", "todos", true, "", 0);
        // Si el rango llega invertido se corrige en vez de devolver vacío.
        var (desde, hasta) = f.Desde <= f.Hasta ? (f.Desde, f.Hasta) : (f.Hasta, f.Desde);
        // The inner query `q` yields one row per sale line. The outer part then attaches at most
        // one current dispatch per line, so a line never appears twice even if old dispatches for
        // it still exist.
        var d = $@"
            SELECT q.*, ds.id AS despacho_id, ds.numero AS despacho_numero, ds.estado AS despacho_estado,
                   COALESCE(ddx.estado_entrega, '') AS estado_entrega
              FROM (SELECT d.id AS det_id, v.id AS venta_id, {Ordinal("d")} AS linea,
                           v.fecha, v.tipo_documento, v.doc_numero, v.total AS total_doc, v.adeudado,
                           COALESCE(v.estado_pago,'') AS estado_pago, COALESCE(v.uuid,'') AS venta_uuid,
                           {SqlRazon} AS razon_social, {SqlRut} AS rut, {SqlCiudad} AS ciudad,
                           COALESCE(p.codigo,'') AS codigo,
                           COALESCE(NULLIF(p.nombre,''), d.descripcion, '') AS producto,
                           d.cantidad, d.subtotal,
                           (EXISTS (SELECT 1 FROM ventas_documentos vdoc WHERE vdoc.venta_id = v.id AND vdoc.borrado = 0
                                     AND vdoc.contenido IS NOT NULL)
                            OR substr(IFNULL(v.docu_imagen_base64,''), 1, 11) = 'data:image/') AS tiene_pdf
                      FROM ventas_detalles d
                      JOIN ventas v ON v.id = d.venta_id
                 LEFT JOIN clientes c ON c.id = v.id_cliente
                 LEFT JOIN comunas co ON co.id = c.comuna_id
                 LEFT JOIN productos p ON p.id = d.producto_id
                 LEFT JOIN unidades un ON un.id = p.unidad_id
                     WHERE v.es_venta = 1 AND UPPER(v.tipo_documento) NOT IN ('COTIZACIÓN','COTIZACION')
                       AND NOT {SqlAnulada}
                       -- Los servicios no se despachan (unidad Servicio/Horas, o «Servicio…» sin inventario)
                       AND COALESCE(un.nombre,'') NOT IN ('Servicio','Horas')
                       AND NOT (COALESCE(p.manejainventario,1) = 0 AND COALESCE(p.nombre,'') LIKE 'Servicio%')";
        var pars = new List<(string, object?)>();
        if (ventaUuids is not null)
        {
            // Consulta por documentos: la lista de uuids reemplaza el rango de fechas y la búsqueda.
            // Van incrustados como cadenas literales `'…'` porque el driver no acepta un array como
            // parámetro; solo llegan uuids ya validados como hex.
            d += " AND v.uuid IN (" + string.Join(",", ventaUuids.Select(u => "'" + u + "'")) + ")";
        }
        else
        {
            // The upper bound is exclusive and one day past `hasta`, so a `v.fecha` stored with a
            // time part on the last day still matches. Example: Hasta = 2024-03-31 gives `v.fecha
            // < '2024-04-01'`.
            d += " AND v.fecha >= $desde AND v.fecha < $hasta";
            pars.Add(("$desde", desde.ToString("yyyy-MM-dd")));
            pars.Add(("$hasta", hasta.AddDays(1).ToString("yyyy-MM-dd")));
        }
        // A uuid query ignores the client, product and profile searches. It does not ignore
        // `Publico` or `Pago`; the default filter sets those to "all".
        var cli = ventaUuids is not null ? "" : (f.Cliente ?? "").Trim();
        if (cli.Length > 0)
        {
            d += @" AND (v.razon_social LIKE $cli OR c.razon_social LIKE $cli
                           OR REPLACE(REPLACE(REPLACE(COALESCE(NULLIF(NULLIF(v.rut_cliente,''),'-'), c.rut, ''), '.', ''), '-', ''), ' ', '') LIKE $cliRut)";
            pars.Add(("$cli", "%" + cli + "%"));
            // The RUT pattern drops spaces, dashes and dots from the search text, to match the RUT
            // normalised the same way on the SQL side. Example: "12.345.678-9" is searched as
            // "%123456789%".
            pars.Add(("$cliRut", "%" + new string(cli.Where(ch => ch is not (' ' or '-' or '.')).ToArray()) + "%"));
        }
        var prod = ventaUuids is not null ? "" : (f.Producto ?? "").Trim();
        if (prod.Length > 0)
        {
            d += " AND (p.nombre LIKE $prod OR p.codigo LIKE $prod OR d.descripcion LIKE $prod)";
            pars.Add(("$prod", "%" + prod + "%"));
        }
        if (f.PerfilId > 0 && ventaUuids is null)
        {
            d += @" AND d.producto_id IN (SELECT pp.producto_id FROM despacho_perfiles_productos pp
                                             JOIN despacho_perfiles pf ON pf.id = pp.perfil_id
                                            WHERE pp.perfil_id = $perfil AND pf.borrado = 0)";
            pars.Add(("$perfil", f.PerfilId));
        }
        // Público/sin cliente: se excluyen SOLO en la vista (id_cliente 0 o sin cliente registrado,
        // o cliente genérico con RUT 1-9 / 66.666.666-6 / 11.111.111-1); la base queda intacta.
        if (!f.Publico)
        {
            // `c.id IS NOT NULL` drops sales whose client row no longer exists, not only id 0. RUT
            // dots and spaces are removed before the comparison.
            d += @" AND v.id_cliente > 0 AND c.id IS NOT NULL
                      AND REPLACE(REPLACE(COALESCE(c.rut,''),'.',''),' ','') NOT IN ('1-9','66666666-6','11111111-1')
                      AND UPPER(TRIM(COALESCE(c.razon_social,''))) NOT IN ('','-','CLIENTE GENERICO','CLIENTE GENÉRICO')";
        }
        if (f.Pago == "debe") d += " AND UPPER(COALESCE(v.estado_pago,'')) = 'DEBE'";
        else if (f.Pago == "pagado") d += " AND UPPER(COALESCE(v.estado_pago,'')) = 'PAGADO'";

        // Despacho vigente de cada línea: el primero no anulado ni borrado en que la línea no quedó
        // 'NO ENTREGADO'. Va como LEFT JOIN para que una línea sin despacho vigente quede con NULL
        // (pendiente) y vuelva a la cola.
        d += @") q
            LEFT JOIN despachos_detalle ddx ON ddx.id = (
                SELECT dd.id FROM despachos_detalle dd JOIN despachos s ON s.id = dd.despacho_id
                 WHERE dd.venta_id = q.venta_id AND dd.linea = q.linea AND "
                + SqlVigente + @"
                 ORDER BY s.id LIMIT 1)
            LEFT JOIN despachos ds ON ds.id = ddx.despacho_id";
        // El estado se filtra sobre el join del despacho; se antepone WHERE antes del ORDER BY.
        d += f.Estado switch
        {
            "pendiente"   => " WHERE ds.id IS NULL",
            "en_despacho" => " WHERE ds.id IS NOT NULL AND ddx.estado_entrega <> 'ENTREGADO'",
            "entregado"   => " WHERE ddx.estado_entrega = 'ENTREGADO'",
            _             => "" // "todos"
        };
        // The cap of 3000 rows applies after the state filter. Ordering newest first keeps the
        // lines of each document together and in insertion order.
        d += " ORDER BY q.fecha DESC, q.venta_id DESC, q.det_id ASC LIMIT 3000";

        return Db.Query(cn, d, pars.ToArray()).Select(r =>
        {
            long detId = Convert.ToInt64(r["det_id"]), ventaId = Convert.ToInt64(r["venta_id"]), linea = Convert.ToInt64(r["linea"]);
            var fecha = Fecha(r["fecha"]);
            var tipo = Texto(r["tipo_documento"]); var doc = Texto(r["doc_numero"]);
            var total = Num(r["total_doc"]); var adeu = Num(r["adeudado"]); var estPago = Texto(r["estado_pago"]);
            var raz = Texto(r["razon_social"]); var rut = Texto(r["rut"]); var ciu = Texto(r["ciudad"]);
            var cod = Texto(r["codigo"]); var prodNom = Texto(r["producto"]);
            var cant = Num(r["cantidad"]); var sub = Num(r["subtotal"]);
            // A LEFT JOIN miss comes back as null, and that null marks the line as pending (see
            // `Pendiente`).
            long? despId = r["despacho_id"] == null ? null : Convert.ToInt64(r["despacho_id"]);
            return new Linea(detId, ventaId, linea, fecha, tipo, doc, total, adeu, estPago, raz, rut, ciu, cod, prodNom,
                             cant, sub, despId, r["despacho_numero"] == null ? 0L : Convert.ToInt64(r["despacho_numero"]),
                             Texto(r["despacho_estado"]), Convert.ToInt64(r["tiene_pdf"] ?? 0L) == 1,
                             Texto(r["estado_entrega"]), Texto(r["venta_uuid"]));
        }).ToList();
    }

    // Despachos PREPARADO/EN RUTA sin bloqueo, con su n° y responsable.
    public static List<Abierto> Abiertos(SqliteConnection cn)
        => Db.Query(cn, @"SELECT id, numero, fecha_despacho, responsable FROM despachos
                        WHERE estado IN ('PREPARADO','EN RUTA') AND borrado = 0 ORDER BY id DESC LIMIT 50")
            .Where(r => Bloqueo(cn, Convert.ToInt64(r["id"])) == "")
            .Select(r => new Abierto(Convert.ToInt64(r["id"]), Convert.ToInt64(r["numero"]),
                                     Fecha(r["fecha_despacho"]), Texto(r["responsable"]))).ToList();

    // Motivo por el que un despacho no se puede editar ("" = editable).
    public static string Bloqueo(SqliteConnection cn, long id)
    {
        // The stored-state checks run before the document check, which is the more costly query.
        var estado = Db.Scalar<string>(cn, "SELECT estado FROM despachos WHERE id = $id AND borrado = 0", ("$id", id));
        if (estado == null) return "El despacho no existe.";
        if (estado == "ENTREGADO") return "El despacho ya fue entregado.";
        if (estado == "ANULADO") return "El despacho está anulado.";
        // A line whose sale row is missing counts the same as a cancelled document and blocks
        // editing.
        return Db.Scalar<long>(cn, $@"SELECT COUNT(*) FROM despachos_detalle dd LEFT JOIN ventas v ON v.id = dd.venta_id
                                              WHERE dd.despacho_id = $id AND (v.id IS NULL OR {SqlAnulada})", ("$id", id)) > 0
            ? "Tiene documentos anulados." : "";
    }

    // ----- Despacho: guardar -----

    // Pone las líneas que siguen pendientes en un despacho nuevo (o en uno abierto).
    // Devuelve (Id, Numero, Incluidas, Omitidas, Error); las líneas ya despachadas o con
    // documento anulado se omiten y se cuentan.
    public static (long Id, long Numero, int Incluidas, int Omitidas, string? Error) Crear(
        IReadOnlyCollection<long> detIds, DateTime fecha, string responsable, string vehiculo, string observaciones, long destinoId = 0)
    {
        // Ids of 0 or less and repeated ids are dropped before counting. Omitted lines are
        // therefore counted on this cleaned list.
        var ids = detIds.Where(i => i > 0).Distinct().ToList();
        if (ids.Count == 0) return (0, 0, 0, 0, "Selecciona al menos una línea.");
        try
        {
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            long id, numero;
            if (destinoId > 0)
            {
                var motivo = Bloqueo(cn, destinoId);
                var n      = Db.Scalar<long>(cn, "SELECT numero FROM despachos WHERE id = $id", ("$id", destinoId));
                // `n` is read before the check, so the message can name the dispatch. When the
                // dispatch does not exist, `n` is 0.
                if (motivo != "") return (0, 0, 0, 0, $"No se puede agregar al despacho N° {n}: {motivo}");
                id = destinoId; numero = n;
            }
            else
            {
                // The next number is MAX+1 over every dispatch row, borrado or not, so numbers are
                // not reused after a deletion. The first dispatch gets 1.
                numero = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(numero), 0) + 1 FROM despachos");
                // Each of these returns 0 when the session id has no row. It is then stored as
                // NULL instead of a dangling reference.
                var u  = Db.Scalar<long>(cn, "SELECT id FROM usuarios WHERE id = $u", ("$u", Session.UserId));
                var s  = Db.Scalar<long>(cn, "SELECT id FROM sucursales WHERE id = $s", ("$s", Session.SucursalId));
                Db.Execute(cn, @"INSERT INTO despachos (numero, fecha_despacho, estado, responsable, vehiculo, observaciones, usuario_id, sucursal_id)
                                 VALUES ($n, $f, 'PREPARADO', $r, $v, $o, $u, $s)",
                    ("$n", numero), ("$f", fecha.ToString("yyyy-MM-dd")), ("$r", Corta(responsable, 120)),
                    ("$v", Corta(vehiculo, 60)), ("$o", (observaciones ?? "").Trim()),
                    ("$u", u > 0 ? u : null), ("$s", s > 0 ? s : null));
                id = Db.LastInsertId(cn);
            }
            int ok = 0;
            foreach (var detId in ids)
            {
                var lin = Db.Query(cn, $@"
                    SELECT d.id, d.venta_id, {Ordinal("d")} AS linea, d.cantidad,
                           (SELECT pr.id FROM productos pr WHERE pr.id = d.producto_id) AS producto_id
                      FROM ventas_detalles d JOIN ventas v ON v.id = d.venta_id
                     WHERE d.id = $d AND NOT {SqlAnulada}", ("$d", detId)).FirstOrDefault();
                // A sale line that was deleted or whose document is cancelled is skipped and
                // counted as omitted.
                if (lin == null) continue;
                long ventaId = Convert.ToInt64(lin["venta_id"]), linea = Convert.ToInt64(lin["linea"]);
                // This runs inside the same transaction as the inserts. Because of that, a
                // duplicate id in one call is already filtered by the Distinct above, and a line
                // inserted earlier in this loop is counted here as well.
                if (Db.Scalar<long>(cn, $@"SELECT COUNT(*) FROM despachos_detalle dd JOIN despachos s ON s.id = dd.despacho_id
                                                     WHERE dd.venta_id = $v AND dd.linea = $l AND {SqlVigente}",
                                    ("$v", ventaId), ("$l", linea)) > 0) continue; // ya despachada
                Db.Execute(cn, @"INSERT INTO despachos_detalle (despacho_id, venta_id, venta_detalle_id, linea, producto_id, cantidad)
                                 VALUES ($ds, $v, $d, $l, $p, $c)",
                    ("$ds", id), ("$v", ventaId), ("$d", detId), ("$l", linea),
                    ("$p", lin["producto_id"]), ("$c", lin["cantidad"]));
                ok++;
            }
            // Returning before Commit lets the `using` dispose the transaction uncommitted. That
            // discards the new header as well, so no empty dispatch is left behind and its number
            // is not used.
            if (ok == 0) return (0, 0, 0, 0, "Las líneas elegidas ya están en otro despacho o sus documentos fueron anulados.");
            tx.Commit();
            return (id, numero, ok, ids.Count - ok, null);
        }
        catch (Exception ex) { Bitacora.Escribir("DespachoService.Crear", ex); return (0, 0, 0, 0, "No se pudo completar la operación: " + ex.Message); }
    }

    // ----- Entrega SIN despacho -----
    //
    // Se apoya SIEMPRE en un despacho (numerado y trazable): se crea en PREPARADO y se cierra en
    // ENTREGADO en un segundo paso. Responsable por defecto «Retiro en local».
    public static (long Id, long Numero, int Incluidas, int Omitidas, string? Error) EntregarSinDespacho(
        IReadOnlyCollection<long> detIds, DateTime fecha, string? quienRetira, string observaciones)
    {
        var responsable = (quienRetira ?? "").Trim();
        if (responsable.Length == 0) responsable = RetiroEnLocal;
        var creado = Crear(detIds, fecha, responsable, RetiroEnLocal, observaciones, 0);
        if (creado.Error != null) return creado;
        // An empty removal list means only the header changes. Closing as ENTREGADO marks every
        // still-PENDIENTE line as delivered.
        var e = Guardar(creado.Id, fecha, "ENTREGADO", responsable, RetiroEnLocal, observaciones,
                        Array.Empty<long>());
        // Null means success. Any other value is the error text from Guardar, and the lines are
        // already committed by Crear in its own transaction.
        if (e == null) return creado;
        // El despacho quedó creado pero no cerró: las líneas sí se guardaron, así que se informa
        // sin fingir que no se hizo nada.
        return (creado.Id, creado.Numero, creado.Incluidas, creado.Omitidas,
                $"Las líneas quedaron en el despacho N° {creado.Numero} pero no se pudo marcar entregado: {e}");
    }

    // «Parcial» NO es un estado guardado: sale del estado guardado + de las líneas.
    //
    //   estado = ENTREGADO  y  todavía hay líneas PENDIENTES   →  ENTREGA PARCIAL
    //   estado = ENTREGADO  y ninguna línea pendiente           →  ENTREGADO
    public static bool EsEntregaParcial(string? estado, int pendientes) =>
        estado == "ENTREGADO" && pendientes > 0;

    // ----- Mantenedor: historial -----

    public sealed record Cabecera(long Id, long Numero, DateTime FechaDespacho, string Estado, string Responsable,
                                  string Vehiculo, string Observaciones, string EntregadoEn, string CreadoEn);

    public sealed record LineaDespacho(long LineaId, long DespachoId, long VentaId, DateTime Fecha,
                                       string TipoDocumento, string DocNumero, double TotalDoc, double Adeudado, string EstadoPago,
                                       bool Anulada, string RazonSocial, string Rut, string Direccion, string Telefono, string Contacto,
                                       string Ciudad, string Codigo, string Producto, double Cantidad, double Subtotal,
                                       string EstadoEntrega = "PENDIENTE", string EntregaEn = "")
    {
        // Una línea de documento anulado se muestra como ANULADO, sea cual sea su entrega.
        public string Entrega => Anulada ? "ANULADO" : EstadoEntrega;
    }

    public sealed record Resumen(Cabecera Cab, int Lineas, int Documentos, double Total, string Ciudades, int Clientes,
                                 int Anuladas, int Entregadas = 0, int NoEntregadas = 0, int Pendientes = 0)
    {
        // Un despacho entregado o anulado, o con líneas anuladas, queda cerrado (solo consulta).
        public bool Editable => Cab.Estado != "ENTREGADO" && Cab.Estado != "ANULADO" && Anuladas == 0;
        /// <summary>
        /// The order of checks matches `Bloqueo(cn, id)`. The stored state wins over cancelled
        /// documents.
        /// </summary>
        public string Bloqueo => Cab.Estado == "ENTREGADO" ? "Entregado" : Cab.Estado == "ANULADO" ? "Anulado" :
                                 Anuladas > 0 ? "Tiene documentos anulados" : "";

        // Entrega parcial = ENTREGADO con líneas aún PENDIENTES.
        public bool EntregaParcial => DespachoService.EsEntregaParcial(Cab.Estado, Pendientes);
    }

    // Despachos no borrados del rango (inclusivo), con filtro opcional de estado y búsqueda por
    // responsable, vehículo, n° de despacho o cliente.
    public static List<Resumen> Historial(DateTime desde, DateTime hasta, string estado = "", string buscar = "")
    {
        if (desde > hasta) (desde, hasta) = (hasta, desde);
        var sql = "SELECT * FROM despachos ds WHERE ds.borrado = 0 AND ds.fecha_despacho >= $d AND ds.fecha_despacho <= $h";
        var pars = new List<(string, object?)> { ("$d", desde.ToString("yyyy-MM-dd")), ("$h", hasta.ToString("yyyy-MM-dd")) };
        var est = (estado ?? "").Trim().ToUpperInvariant();
        if (Estados.Contains(est))
        {
            sql += " AND ds.estado = $e";
            pars.Add(("$e", est));
        }
        var q = (buscar ?? "").Trim();
        if (q.Length > 0)
        {
            sql += @" AND (ds.responsable LIKE $q OR ds.vehiculo LIKE $q OR ds.numero = $n
                          OR EXISTS (SELECT 1 FROM despachos_detalle d2 JOIN ventas v2 ON v2.id = d2.venta_id
                                      LEFT JOIN clientes c2 ON c2.id = v2.id_cliente
                                     WHERE d2.despacho_id = ds.id AND (v2.razon_social LIKE $q OR c2.razon_social LIKE $q)))";
            pars.Add(("$q", "%" + q + "%"));
            // N° de despacho solo si la búsqueda es un entero corto; -1 no coincide con ninguno.
            pars.Add(("$n", q.Length < 10 && q.All(char.IsAsciiDigit) ? long.Parse(q, CultureInfo.InvariantCulture) : -1L));
        }
        sql += " ORDER BY ds.fecha_despacho DESC, ds.numero DESC, ds.id DESC LIMIT 500";
        using var cn = Db.Open();
        var cabs = Db.Query(cn, sql, pars.ToArray()).Select(CabeceraDe).ToList();
        // `LineasDe` loads the lines of all headers in a single query. Each dispatch then picks
        // its group, so the history does not run one query per row.
        var lineas = LineasDe(cn, cabs.Select(c => c.Id)).GroupBy(l => l.DespachoId).ToDictionary(g => g.Key, g => g.ToList());
        var cmp = StringComparer.Create(CultureInfo.GetCultureInfo("es-CL"), true);
        return cabs.Select(c =>
        {
            // A dispatch without lines gets an empty list, and its counts and total come out as 0.
            var m = lineas.GetValueOrDefault(c.Id) ?? new List<LineaDespacho>();
            return new Resumen(c, m.Count, m.Select(l => l.VentaId).Distinct().Count(), m.Sum(l => l.Subtotal),
                               string.Join(", ", m.Select(l => l.Ciudad).Where(x => x.Length > 0).Distinct(cmp).OrderBy(x => x, cmp)),
                               m.Select(l => l.RazonSocial).Distinct(cmp).Count(), m.Count(l => l.Anulada),
                               m.Count(l => l.Entrega == "ENTREGADO"), m.Count(l => l.Entrega == "NO ENTREGADO"),
                               m.Count(l => l.Entrega == "PENDIENTE"));
        }).ToList();
    }

    // Cabecera, líneas (por ciudad, cliente y documento) y motivo de bloqueo de un despacho.
    public static (Cabecera?, List<LineaDespacho>, string) Detalle(long id)
    {
        using var cn = Db.Open();
        var r = Db.Query(cn, "SELECT * FROM despachos WHERE id = $id AND borrado = 0", ("$id", id)).FirstOrDefault();
        if (r == null) return (null, new List<LineaDespacho>(), "El despacho no existe.");
        var cmp = StringComparer.Create(CultureInfo.GetCultureInfo("es-CL"), true);
        var lineas = LineasDe(cn, new[] { id })
            .OrderBy(l => l.Ciudad, cmp).ThenBy(l => l.RazonSocial, cmp).ThenBy(l => l.VentaId).ThenBy(l => l.LineaId).ToList();
        return (CabeceraDe(r), lineas, Bloqueo(cn, id));
    }

    // Guarda la cabecera y quita las líneas indicadas. Devuelve null si todo fue bien, o el error.
    public static string? Guardar(long id, DateTime fecha, string estado, string responsable, string vehiculo,
                                  string observaciones, IReadOnlyCollection<long> quitar)
    {
        try
        {
            using var cn = Db.Open();
            var motivo = Bloqueo(cn, id);
            if (motivo != "") return "Este despacho no se puede editar: " + motivo;
            estado = (estado ?? "").Trim().ToUpperInvariant();
            if (!Estados.Contains(estado)) return "Estado inválido.";
            using var tx = cn.BeginTransaction();
            // `entregado_en` is stamped only when saving as ENTREGADO. Any other state keeps the
            // previous value.
            Db.Execute(cn, @"UPDATE despachos SET fecha_despacho = $f, estado = $e, responsable = $r, vehiculo = $v, observaciones = $o,
                                    entregado_en = CASE WHEN $e = 'ENTREGADO' THEN datetime('now','localtime') ELSE entregado_en END
                              WHERE id = $id",
                ("$f", fecha.ToString("yyyy-MM-dd")), ("$e", estado), ("$r", Corta(responsable, 120)),
                ("$v", Corta(vehiculo, 60)), ("$o", (observaciones ?? "").Trim()), ("$id", id));
            // Al cerrar el despacho, las líneas aún pendientes quedan entregadas.
            if (estado == "ENTREGADO")
                Db.Execute(cn, @"UPDATE despachos_detalle SET estado_entrega = 'ENTREGADO', entrega_en = datetime('now','localtime')
                                  WHERE despacho_id = $id AND estado_entrega = 'PENDIENTE'", ("$id", id));
            // The dispatch id in the WHERE clause keeps ids belonging to other dispatches from
            // being deleted through this call.
            foreach (var lineaId in quitar.Distinct())
                Db.Execute(cn, "DELETE FROM despachos_detalle WHERE despacho_id = $id AND id = $l", ("$id", id), ("$l", lineaId));
            // This check runs after the deletions but before Commit. Returning here drops the
            // header update and the deletions together.
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM despachos_detalle WHERE despacho_id = $id", ("$id", id)) == 0 && estado != "ANULADO")
                return "El despacho quedaría sin líneas. Si ya no se usa, cámbialo a «Anulado».";
            // The recalculation runs only when lines were removed. A header-only save keeps the
            // state exactly as the user chose it.
            if (quitar.Count > 0) Recalcular(cn, id);
            tx.Commit();
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("DespachoService.Guardar", ex); return "No se pudo completar la operación: " + ex.Message; }
    }

    // ----- Entrega por línea -----

    // Marca la entrega de varias líneas de un despacho y recalcula su estado.
    // Devuelve (marcadas, omitidas, motivos de omisión, error).
    public static (int, int, List<string>, string?) MarcarEntrega(long despachoId, IReadOnlyCollection<long> lineaIds, string estado)
    {
        estado = (estado ?? "").Trim().ToUpperInvariant();
        if (!Entregas.Contains(estado)) return (0, 0, new List<string>(), "Estado de entrega inválido.");
        var ids = lineaIds.Where(i => i > 0).Distinct().ToList();
        if (ids.Count == 0) return (0, 0, new List<string>(), "Marca al menos una línea.");
        try
        {
            using var cn = Db.Open();
            var actual = Db.Scalar<string>(cn, "SELECT estado FROM despachos WHERE id = $id AND borrado = 0", ("$id", despachoId));
            if (actual == null) return (0, 0, new List<string>(), "El despacho no existe.");
            if (actual == "ANULADO") return (0, 0, new List<string>(), "El despacho está anulado: sus líneas ya no tienen entrega.");
            using var tx = cn.BeginTransaction();
            int ok = 0;
            var motivos = new List<string>();
            foreach (var lineaId in ids)
            {
                var lin = Db.Query(cn, $@"SELECT dd.id, dd.venta_id, dd.linea, dd.estado_entrega, (v.id IS NULL OR {SqlAnulada}) AS anulada
                                          FROM despachos_detalle dd LEFT JOIN ventas v ON v.id = dd.venta_id
                                         WHERE dd.despacho_id = $d AND dd.id = $l", ("$d", despachoId), ("$l", lineaId)).FirstOrDefault();
                // A line already in the requested state is skipped silently. It is counted neither
                // as marked nor as omitted.
                if (lin == null || Texto(lin["estado_entrega"]) == estado) continue;
                if (Convert.ToInt64(lin["anulada"] ?? 0L) == 1) { motivos.Add("documento anulado"); continue; }
                // Una línea NO ENTREGADO pudo ir ya en otro despacho vigente: entonces no se reactiva aquí.
                if (Texto(lin["estado_entrega"]) == "NO ENTREGADO")
                {
                    // `dd.id <> $l` excludes this same row. If any other current dispatch holds
                    // the same sale line, reactivating this one would put the line in two
                    // dispatches at once.
                    var otro = Db.Scalar<long>(cn, $@"SELECT s.numero FROM despachos_detalle dd JOIN despachos s ON s.id = dd.despacho_id
                                                      WHERE dd.venta_id = $v AND dd.linea = $n AND dd.id <> $l AND {SqlVigente} LIMIT 1",
                        ("$v", lin["venta_id"]), ("$n", lin["linea"]), ("$l", lineaId));
                    if (otro > 0) { motivos.Add($"ya va en el despacho N° {otro}"); continue; }
                }
                Db.Execute(cn, @"UPDATE despachos_detalle SET estado_entrega = $e,
                                        entrega_en = CASE WHEN $e = 'PENDIENTE' THEN NULL ELSE datetime('now','localtime') END
                                  WHERE id = $l", ("$e", estado), ("$l", lineaId));
                ok++;
            }
            // The recalculation runs even when nothing changed (ok = 0). This still corrects a
            // state that no longer matches the lines.
            Recalcular(cn, despachoId);
            tx.Commit();
            return (ok, motivos.Count, motivos.Distinct().ToList(), null);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("DespachoService.MarcarEntrega", ex);
            return (0, 0, new List<string>(), "No se pudo completar la operación: " + ex.Message);
        }
    }

    // Ajusta el estado del despacho a sus líneas vigentes: ENTREGADO con pendientes vuelve a EN RUTA,
    // y sin pendientes y con alguna entregada pasa a ENTREGADO. Devuelve el estado resultante.
    public static string Recalcular(SqliteConnection cn, long id)
    {
        var estado = Db.Scalar<string>(cn, "SELECT estado FROM despachos WHERE id = $id AND borrado = 0", ("$id", id)) ?? "";
        if (estado is "" or "ANULADO") return estado;
        // SQLite evaluates a comparison to 0 or 1, so SUM counts matching rows. With no rows SUM
        // is NULL, hence the COALESCE to 0. Lines of cancelled or missing documents are left out
        // of both counts.
        var r = Db.Query(cn, $@"SELECT COALESCE(SUM(dd.estado_entrega = 'PENDIENTE'), 0) AS pend,
                                       COALESCE(SUM(dd.estado_entrega = 'ENTREGADO'), 0) AS ent
                                  FROM despachos_detalle dd LEFT JOIN ventas v ON v.id = dd.venta_id
                                 WHERE dd.despacho_id = $id AND NOT (v.id IS NULL OR {SqlAnulada})", ("$id", id)).First();
        long pend = Convert.ToInt64(r["pend"] ?? 0L), ent = Convert.ToInt64(r["ent"] ?? 0L);
        // A dispatch with only NO ENTREGADO lines (pend = 0, ent = 0) keeps its stored state.
        // Neither branch applies to it.
        if (pend > 0 && estado == "ENTREGADO")
        {
            Db.Execute(cn, "UPDATE despachos SET estado = 'EN RUTA', entregado_en = NULL WHERE id = $id", ("$id", id));
            return "EN RUTA";
        }
        if (pend == 0 && ent > 0 && estado != "ENTREGADO")
        {
            Db.Execute(cn, "UPDATE despachos SET estado = 'ENTREGADO', entregado_en = datetime('now','localtime') WHERE id = $id", ("$id", id));
            return "ENTREGADO";
        }
        return estado;
    }

    // Resultado de quitar líneas de un despacho: además del error, expone si el despacho quedaría
    // sin líneas y su estado, para que la pantalla pueda ofrecer «Anular» en vez de perder los cambios.
    public sealed record ResultadoQuitar(int Quitadas, int Omitidas, List<string> Motivos, string? Error,
                                         bool QuedariaVacio = false, bool Anulado = false, string Estado = "", string EstadoAnterior = "");

    // Quita líneas de un despacho. Las entregadas (de documentos vigentes) no se quitan; si el despacho
    // quedaría vacío, se anula solo cuando `anularSiQuedaVacio` lo permite.
    public static ResultadoQuitar Quitar(long despachoId, IReadOnlyCollection<long> lineaIds, bool anularSiQuedaVacio = false)
    {
        var ids = lineaIds.Where(i => i > 0).Distinct().ToList();
        if (ids.Count == 0) return new ResultadoQuitar(0, 0, new List<string>(), "Marca al menos una línea.");
        try
        {
            using var cn = Db.Open();
            var actual = Db.Scalar<string>(cn, "SELECT estado FROM despachos WHERE id = $id AND borrado = 0", ("$id", despachoId));
            if (actual == null) return new ResultadoQuitar(0, 0, new List<string>(), "El despacho no existe.");
            if (actual == "ANULADO") return new ResultadoQuitar(0, 0, new List<string>(), "El despacho está anulado: sus líneas ya están libres.");
            using var tx = cn.BeginTransaction();
            var quitar = new List<long>();
            var motivos = new List<string>();
            foreach (var lineaId in ids)
            {
                var lin = Db.Query(cn, $@"SELECT dd.id, dd.estado_entrega, (v.id IS NULL OR {SqlAnulada}) AS anulada
                                          FROM despachos_detalle dd LEFT JOIN ventas v ON v.id = dd.venta_id
                                         WHERE dd.despacho_id = $d AND dd.id = $l", ("$d", despachoId), ("$l", lineaId)).FirstOrDefault();
                if (lin == null) continue;
                // A delivered line of a cancelled or missing document can still be removed. Only
                // delivered lines of live documents are protected.
                if (Convert.ToInt64(lin["anulada"] ?? 0L) != 1 && Texto(lin["estado_entrega"]) == "ENTREGADO") motivos.Add("ya fue entregada");
                else quitar.Add(lineaId);
            }
            if (quitar.Count == 0)
                return new ResultadoQuitar(0, motivos.Count, motivos.Distinct().ToList(),
                    motivos.Count > 0 ? "Las líneas entregadas no se quitan del despacho." : "Las líneas marcadas ya no están en este despacho.");
            var total = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM despachos_detalle WHERE despacho_id = $id", ("$id", despachoId));
            // Compared with the total row count, this includes delivered lines that were kept. So
            // `>=` is reached only when every line of the dispatch is in `quitar`.
            if (quitar.Count >= total)
            {
                if (!anularSiQuedaVacio)
                    return new ResultadoQuitar(0, 0, new List<string>(),
                        "El despacho quedaría sin líneas. Si ya no se usa, cámbialo a «Anulado».", true, false, actual, actual);
                // When the dispatch empties, it is cancelled instead of having its rows deleted.
                // Its lines are kept but stop counting as current, so they return to the queue.
                Db.Execute(cn, "UPDATE despachos SET estado = 'ANULADO' WHERE id = $id", ("$id", despachoId));
                tx.Commit();
                return new ResultadoQuitar(0, 0, new List<string>(), null, false, true, "ANULADO", actual);
            }
            foreach (var lineaId in quitar)
                Db.Execute(cn, "DELETE FROM despachos_detalle WHERE despacho_id = $id AND id = $l", ("$id", despachoId), ("$l", lineaId));
            var nuevo = Recalcular(cn, despachoId);
            tx.Commit();
            return new ResultadoQuitar(quitar.Count, motivos.Count, motivos.Distinct().ToList(), null, false, false, nuevo, actual);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("DespachoService.Quitar", ex);
            return new ResultadoQuitar(0, 0, new List<string>(), "No se pudo completar la operación: " + ex.Message);
        }
    }

    public static string EntregaTexto(string entrega) => entrega switch
    {
        "ENTREGADO"    => "Entregado",
        "NO ENTREGADO" => "No entregado",
        "ANULADO"      => "Anulado",
        _              => "Pendiente"
    };

    // Líneas de varios despachos, con los datos del documento y del cliente.
    public static List<LineaDespacho> LineasDe(SqliteConnection cn, IEnumerable<long> despachoIds)
    {
        var ids = despachoIds.Distinct().ToList();
        if (ids.Count == 0) return new List<LineaDespacho>();
        // Son enteros: se incrustan sin riesgo.
        var lista = string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));
        return Db.Query(cn, $@"
            SELECT dd.id AS linea_id, dd.despacho_id, dd.venta_id, dd.cantidad,
                   v.fecha, v.tipo_documento, v.doc_numero, v.total AS total_doc, v.adeudado,
                   UPPER(COALESCE(v.estado_pago,'')) AS estado_pago,
                   (v.id IS NULL OR {SqlAnulada}) AS anulada,
                   {SqlRazon} AS razon_social, {SqlRut} AS rut,
                   COALESCE(c.direccion,'') AS direccion, COALESCE(c.telefono,'') AS telefono, COALESCE(c.contacto,'') AS contacto,
                   {SqlCiudad} AS ciudad,
                   COALESCE(p.codigo,'') AS codigo, COALESCE(NULLIF(p.nombre,''), vd.descripcion, '') AS producto,
                   COALESCE(vd.subtotal, 0) AS subtotal,
                   COALESCE(dd.estado_entrega, 'PENDIENTE') AS estado_entrega, dd.entrega_en
              FROM despachos_detalle dd
         LEFT JOIN ventas v ON v.id = dd.venta_id
         LEFT JOIN ventas_detalles vd ON vd.venta_id = dd.venta_id AND {Ordinal("vd")} = dd.linea
         LEFT JOIN clientes c ON c.id = v.id_cliente
         LEFT JOIN comunas co ON co.id = c.comuna_id
         LEFT JOIN productos p ON p.id = COALESCE(dd.producto_id, vd.producto_id)
             WHERE dd.despacho_id IN ({lista})
             ORDER BY dd.despacho_id, dd.id")
            .Select(r => new LineaDespacho(Convert.ToInt64(r["linea_id"]), Convert.ToInt64(r["despacho_id"]), Convert.ToInt64(r["venta_id"]),
                                           Fecha(r["fecha"]), Texto(r["tipo_documento"]), Texto(r["doc_numero"]),
                                           Num(r["total_doc"]), Num(r["adeudado"]), Texto(r["estado_pago"]),
                                           Convert.ToInt64(r["anulada"] ?? 0L) == 1,
                                           Texto(r["razon_social"]), Texto(r["rut"]), Texto(r["direccion"]), Texto(r["telefono"]),
                                           Texto(r["contacto"]), Texto(r["ciudad"]), Texto(r["codigo"]), Texto(r["producto"]),
                                           Num(r["cantidad"]), Num(r["subtotal"]), Texto(r["estado_entrega"]),
                                           r["entrega_en"] == null ? "" : FechaHora(r["entrega_en"]))).ToList();
    }

    public static string DocTexto(string tipo)
    {
        var t = (tipo ?? "").Trim().ToUpperInvariant();
        if (t.StartsWith("FACTURA", StringComparison.Ordinal)) return "Factura";
        if (t == "BOLETA") return "Boleta";
        // Any type other than factura or boleta is shown in title case under es-CL. An empty or
        // null type gives "".
        return t.Length == 0 ? "" : CultureInfo.GetCultureInfo("es-CL").TextInfo.ToTitleCase(t.ToLowerInvariant());
    }

    public static string Documento(string tipo, string docNumero, long ventaId) =>
        DocTexto(tipo) + " N° " + (string.IsNullOrWhiteSpace(docNumero) ? ventaId.ToString(CultureInfo.InvariantCulture) : docNumero.Trim());

    public static string EstadoTexto(string estado) => estado switch
    {
        "PREPARADO" => "Preparado",
        "EN RUTA"   => "En ruta",
        "ENTREGADO" => "Entregado",
        "ANULADO"   => "Anulado",
        _           => estado
    };

    private static Cabecera CabeceraDe(Dictionary<string, object> r) =>
        new(Convert.ToInt64(r["id"]), Convert.ToInt64(r["numero"]), Fecha(r["fecha_despacho"]), Texto(r["estado"]),
            Texto(r["responsable"]), Texto(r["vehiculo"]), Texto(r["observaciones"]),
            r["entregado_en"] == null ? "" : FechaHora(r["entregado_en"]), FechaHora(r["creado_en"]));

    private static string Corta(string? s, int max)
    {
        var t = (s ?? "").Trim();
        // This cuts by UTF-16 units after trimming. Example: max 60 keeps the first 60 characters.
        return t.Length <= max ? t : t.Substring(0, max);
    }

    /// <summary>
    /// A null value gives "", so callers never receive null.
    /// </summary>
    private static string Texto(object? v) => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// A DBNull reaching here would throw, because only null maps to 0. The queries coalesce the
    /// columns this is used on.
    /// </summary>
    private static double Num(object? v) => v == null ? 0d : Convert.ToDouble(v, CultureInfo.InvariantCulture);

    /// <summary>
    /// An unparseable or null value gives DateTime.MinValue instead of throwing.
    /// </summary>
    private static DateTime Fecha(object? v) =>
        DateTime.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : DateTime.MinValue;

    /// <summary>
    /// An unparseable value gives "", the same as a null.
    /// </summary>
    private static string FechaHora(object? v) =>
        DateTime.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd-MM-yyyy HH:mm") : "";
}
