using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Maestranza (taller): órdenes de fabricación de piezas para una obra, con las horas de los
/// trabajadores y el material que se retira de la bodega para cada orden.</summary>
public static partial class TerrenoService
{
    /// <summary>La etiqueta bonita de un estado; si no lo conoce, deja el código tal cual.</summary>
    public static string NombreEstadoMaestranza(string e) => EstadosMaestranza.FirstOrDefault(x => x.Item1 == e).Item2 ?? e;

    /// <summary>Las órdenes: las abiertas, terminadas, despachadas o en obra salen todas; las demás, las del
    /// rango de fechas pedido. Arrastra el material retirado, lo producido, las horas y desde cuándo está en
    /// la etapa. <paramref name="soloAbiertas"/> deja solo las que siguen abiertas.</summary>
    public static List<OrdenMaestranza> OrdenesMaestranza(SqliteConnection cn, DateTime? desde = null, DateTime? hasta = null,
        long obraId = 0, long id = 0, bool soloAbiertas = false) =>
        Db.Query(cn,
            @"SELECT m.*, o.codigo || ' · ' || o.nombre AS obra,
                              (SELECT IFNULL(SUM(ROUND(r.cantidad * r.costo_unit)), 0) FROM terr_retiros r WHERE r.maestranza_id = m.id AND r.anulado = 0) AS material,
                              (SELECT IFNULL(SUM(p.cantidad), 0) FROM terr_maestranza_produccion p WHERE p.orden_id = m.id) AS producido,
                              (SELECT MAX(b.momento) FROM terr_maestranza_bitacora b WHERE b.orden_id = m.id AND b.tipo = 'ETAPA') AS etapa_desde,
                              -- la guía amarrada a la orden; las de antes del enlace (19-11-2026) se reconocen por su observación «… OM N° x»
                              (SELECT g.id FROM terr_guias g WHERE g.estado <> 'ANULADA' AND (g.maestranza_id = m.id OR (g.maestranza_id IS NULL AND g.observacion LIKE '%OM N° ' || m.numero))
                                ORDER BY g.maestranza_id IS NULL, g.id DESC LIMIT 1) AS guia_id,
                              (SELECT g.numero FROM terr_guias g WHERE g.estado <> 'ANULADA' AND (g.maestranza_id = m.id OR (g.maestranza_id IS NULL AND g.observacion LIKE '%OM N° ' || m.numero))
                                ORDER BY g.maestranza_id IS NULL, g.id DESC LIMIT 1) AS guia_numero
                         FROM terr_maestranza m JOIN obras o ON o.id = m.obra_id
                        WHERE ($i = 0 OR m.id = $i) AND ($o = 0 OR m.obra_id = $o) AND ($a = 0 OR m.estado = 'ABIERTA')
                          AND ($i > 0 OR m.estado IN ('ABIERTA','TERMINADA','DESPACHADA','EN_OBRA') OR (($d = '' OR m.fecha >= $d) AND ($h = '' OR m.fecha <= $h)))
                        ORDER BY m.numero DESC",
            ("$d", desde is { } dd ? F(dd) : ""), ("$h", hasta is { } hh ? F(hh) : ""), ("$o", obraId), ("$i", id), ("$a", soloAbiertas ? 1 : 0)).Select(r =>
        {
            // Pieces and hours are queried per order, so each listed order costs two more queries.
            var o = L(r["id"]);
            var piezas = Db.Query(cn,
                "SELECT descripcion, cantidad, unidad FROM terr_maestranza_piezas WHERE orden_id = $m ORDER BY id",
                ("$m", o)).Select(p => new PiezaMaestranza(S(p["descripcion"]), D(p["cantidad"]), S(p["unidad"]))).ToList();
            // A missing stage timestamp falls back to the order date, so time in stage counts from
            // creation.
            return new OrdenMaestranza(o, L(r["numero"]), Fecha(r["fecha"]) ?? DateTime.Today, Fecha(r["fecha_requerida"]),
                L(r["obra_id"]), S(r["obra"]), S(r["descripcion"]), S(r["estado"]), Fecha(r["terminada_en"]), Fecha(r["despachada_en"]), S(r["observacion"]),
                piezas, HorasMaestranza(cn, o), D(r["material"]), D(r["producido"]),
                S(r["etapa"]), S(r["analisis"]), S(r["complejidad"]), Momento(r["etapa_desde"]) ?? Fecha(r["fecha"]))
            { GuiaId = Ln(r["guia_id"]), GuiaNumero = Ln(r["guia_numero"]) };
        }).ToList();

    /// <summary>Horas anotadas en las órdenes, por orden, por trabajador o solo las que siguen en curso.</summary>
    public static List<HoraMaestranza> HorasMaestranza(SqliteConnection cn, long ordenId = 0, long trabajadorId = 0, bool soloEnCurso = false) =>
        Db.Query(cn,
            @"SELECT h.*, t.nombre AS trabajador FROM terr_maestranza_horas h JOIN terr_trabajadores t ON t.id = h.trabajador_id
                        WHERE ($m = 0 OR h.orden_id = $m) AND ($t = 0 OR h.trabajador_id = $t) AND ($c = 0 OR (h.fin IS NULL AND h.a_mano = 0)) ORDER BY h.inicio, h.id",
            ("$m", ordenId), ("$t", trabajadorId), ("$c", soloEnCurso ? 1 : 0)).Select(h =>
        {
            // A null start becomes DateTime.MinValue instead of dropping the row.
            var fila = L(h["id"]); var o = L(h["orden_id"]); var t = L(h["trabajador_id"]);
            var n = S(h["trabajador"]); var inicio = Momento(h["inicio"]);
            return new HoraMaestranza(fila, o, t, n, inicio ?? DateTime.MinValue, Momento(h["fin"]), D(h["horas"]), D(h["valor_hh"]), S(h["nota"]), L(h["a_mano"]) == 1)
            { Etapa = S(h["etapa"]) };
        }).ToList();

    /// <summary>Crea una orden con sus piezas. Vuelve (id, número, error): en la orden quedan la obra y el requerimiento.</summary>
    public static (long Id, long Numero, string? Error) CrearMaestranza(long obraId, DateTime fecha, DateTime? requerida,
        string descripcion, string observacion, IReadOnlyList<(string Pieza, double Cantidad, string Unidad)> piezas) =>
        CrearMaestranza(obraId, fecha, requerida, descripcion, observacion,
            piezas.Select(p => (p.Pieza, p.Cantidad, p.Unidad, (long?)null)).ToList());

    /// <summary>Crea una orden con sus piezas; las que salen de un producto quedan enlazadas a él.</summary>
    public static (long Id, long Numero, string? Error) CrearMaestranza(long obraId, DateTime fecha, DateTime? requerida,
        string descripcion, string observacion, IReadOnlyList<(string Pieza, double Cantidad, string Unidad, long? ProductoId)> piezas)
    {
        descripcion = (descripcion ?? "").Trim();
        // Pieces with a blank name or a quantity of zero or less are silently dropped rather than
        // rejected.
        var validas = piezas.Where(p => (p.Pieza ?? "").Trim().Length > 0 && p.Cantidad > 0).ToList();
        if (validas.Count == 0) return (0, 0, "Indica al menos una pieza con su cantidad.");
        using var cn = Db.Open();
        var o = Obra(cn, obraId);
        if (o == null || o.Estado == "ANULADA") return (0, 0, "Elige la obra: la maestranza siempre trabaja para una obra.");
        // With no description it is built from the pieces, e.g. three pieces give "first piece y 2
        // más".
        if (descripcion.Length == 0) descripcion = validas.Count == 1 ? validas[0].Pieza.Trim() : $"{validas[0].Pieza.Trim()} y {validas.Count - 1} más";
        using var tx = cn.BeginTransaction();
        // The number is read inside the transaction as the highest existing number plus one; the
        // first order gets 1.
        var numero = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(numero), 0) + 1 FROM terr_maestranza");
        Db.Execute(cn, "INSERT INTO terr_maestranza (numero, fecha, fecha_requerida, obra_id, descripcion, observacion, usuario_id) VALUES ($n, $f, $r, $o, $d, $ob, $u)",
            ("$n", numero), ("$f", F(fecha)), ("$r", requerida is { } q ? F(q) : null), ("$o", obraId),
            ("$d", descripcion), ("$ob", (observacion ?? "").Trim()), ("$u", Usuario));
        var id = Db.LastInsertId(cn);
        foreach (var p in validas)
            Db.Execute(cn, "INSERT INTO terr_maestranza_piezas (orden_id, descripcion, cantidad, unidad, producto_id) VALUES ($m, $d, $c, $u, $p)",
                ("$m", id), ("$d", p.Pieza.Trim()), ("$c", Math.Round(p.Cantidad, 4)), ("$u", (p.Unidad ?? "").Trim()), ("$p", p.ProductoId is > 0 ? p.ProductoId : null));
        // The opening stage entry carries the order date at 09:00 when the order is backdated; for
        // today it is passed null.
        AnotarTaller(cn, id, "REQUERIMIENTO", "ETAPA", "Requerimiento de fabricación recibido" +
            (requerida is { } r ? $" · plazo de entrega {r:dd-MM-yyyy}" : ""),
            fecha.Date == DateTime.Today ? null : fecha.Date.AddHours(9));
        tx.Commit();
        return (id, numero, null);
    }

    /// <summary>
    /// Only an order that still exists and reports Abierta is returned; otherwise the caller gets a
    /// message to show.
    /// </summary>
    private static (OrdenMaestranza? Orden, string? Error) OrdenAbierta(SqliteConnection cn, long ordenId)
    {
        var o = OrdenesMaestranza(cn, id: ordenId).FirstOrDefault();
        if (o == null) return (null, "La orden de maestranza ya no existe.");
        return o.Abierta ? (o, null) : (null, $"La orden N° {o.Numero} ya no está en fabricación.");
    }

    /// <summary>Retira material de la bodega por la orden: sale a la obra de la orden y el retiro queda cargado
    /// a ella. Vuelve el retiro. La orden tiene que seguir en fabricación.</summary>
    public static (long Id, string? Error) RetirarParaMaestranza(long ordenId, long trabajadorId, long productoId, double cantidad, DateTime? fecha = null)
    {
        // This connection is closed before RetirarMaterial runs, which opens its own.
        long obraId;
        using (var cn = Db.Open())
        {
            var (o, error) = OrdenAbierta(cn, ordenId);
            if (o == null) return (0, error);
            obraId = o.ObraId;
        }
        // The withdrawal goes to the order's site, so the material is charged to the same site as
        // the order.
        var (id, err) = RetirarMaterial(obraId, trabajadorId, productoId, cantidad, null, "", 0, fecha);
        if (err != null) return (0, err);
        using var cn2 = Db.Open();
        // The link to the order is a separate update after the withdrawal has been saved; if it
        // fails, the withdrawal stays recorded without its order.
        Db.Execute(cn2, "UPDATE terr_retiros SET maestranza_id = $m WHERE id = $i", ("$m", ordenId), ("$i", id));
        return (id, null);
    }

    /// <summary>Mano de obra: un trabajador anota las horas de un día. Se valoriza con su hora al momento de
    /// anotarlas.</summary>
    public static (long Id, string? Error) AnotarHorasMaestranza(long ordenId, long trabajadorId, DateTime fecha, double horas, string nota = "", string etapa = "")
    {
        // Zero is rejected and 24 is allowed, so a full day can be logged.
        if (horas <= 0 || horas > 24) return (0, "Las horas van de más de 0 a 24.");
        using var cn = Db.Open();
        var o = OrdenesMaestranza(cn, id: ordenId).FirstOrDefault();
        // Unlike withdrawals, hours can be logged on any order that is not annulled, including
        // finished or dispatched ones.
        if (o == null || o.Estado == "ANULADA") return (0, "La orden de maestranza ya no existe.");
        var t = Trabajadores(cn).FirstOrDefault(x => x.Id == trabajadorId);
        if (t == null) return (0, "Elige el trabajador.");
        // Manual entries get the same start and end at 08:00 of the day and a_mano = 1, which
        // keeps them out of the in-progress filter that looks for a null end.
        Db.Execute(cn,
            "INSERT INTO terr_maestranza_horas (orden_id, trabajador_id, inicio, fin, horas, valor_hh, nota, a_mano, usuario_id) VALUES ($m, $t, $i, $i, $h, $v, $n, 1, $u)",
            ("$m", ordenId), ("$t", trabajadorId), ("$i", FH(fecha.Date.AddHours(8))), ("$h", Math.Round(horas, 2)),
            ("$v", t.ValorHh), ("$n", (nota ?? "").Trim()), ("$u", Usuario));
        var fila = Db.LastInsertId(cn);
        // An unknown stage is ignored and the hours are still saved without one.
        if ((etapa ?? "").Length > 0 && EtapaDe(etapa) != null)
            Db.Execute(cn, "UPDATE terr_maestranza_horas SET etapa = $e WHERE id = $i", ("$e", etapa), ("$i", fila));
        return (fila, null);
    }
}
