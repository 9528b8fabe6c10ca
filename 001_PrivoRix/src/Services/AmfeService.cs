using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// <para>AMFE de producto y de proceso: para cada manera en que podría fallarse una pieza o una etapa se miden tres cosas,
/// cada una de 1 a 10 — <b>S</b> la gravedad para el cliente o para el puesto, <b>O</b> con qué frecuencia puede pasar y
/// <b>D</b> con qué facilidad se descubre antes de que llegue.</para>
/// <para>Los tres producto <b>NPR</b>: ese número no dice nada solo, hay que mirarlo frente a la rúbrica y frente a los
/// otros modos de falla. Siempre leído <u>S primero</u>: un 9 en gravedad marca el modo como prioritario aunque el NPR
/// total salga bajo 100.</para>
/// <para>La ocurrencia se sugiere a partir de la <b>frecuencia con la que ya han salido esos defectos en esa etapa</b> en
/// los últimos seis meses, repartida en diez rangos (<see cref="OcurrenciaSugerida"/>) — siempre corregible a mano
/// (AIAG-VDA FMEA 1st ed., §8.4, tabla O; umbral NPR ≥ 100).</para>
/// </summary>
public static class AmfeService
{
  private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

  /// <summary>La escala completa de 1 a 10: 1 no representa riesgo ninguno y 10 es el extremo — no existen
  /// puntuaciones intermedias.</summary>
  public static readonly string[] Escala =
  [
    "",              // el control no admite 0: el primer rótulo arranca en 1
    "1 · Mínimo",
    "2 · Muy bajo",
    "3 · Bajo",
    "4 · Algo bajo",
    "5 · Moderado",
    "6 · Algo alto",
    "7 · Alto",
    "8 · Muy alto",
    "9 · Grave",
    "10 · Extremo",
  ];

  public sealed record Fila(long Id, long? ProductoId, string Producto, long? EtapaId, string Etapa, string Modo,
                            string Efecto, string Causa, string Control, int S, int O, int D, string Accion,
                            string Responsable, DateTime? Compromiso, int? S2, int? O2, int? D2, bool Abierto, DateTime Fecha)
  {
    public int Npr => S * O * D;
    /// <summary>
    /// Yields a value only when all three second scores exist. A partial re-evaluation leaves this
    /// null.
    /// </summary>
    public int? Npr2 => S2 is { } a && O2 is { } b && D2 is { } c ? a * b * c : null;
    /// <summary>
    /// A severity of 9 or more makes an open mode a priority even when S·O·D is below 100. Closed
    /// modes are never a priority.
    /// </summary>
    public bool Prioritario => Abierto && (Npr >= 100 || S >= 9);
    /// <summary>
    /// Unlike Prioritario, this does not check Abierto, so a closed mode can still read "Alto".
    /// </summary>
    public string Riesgo => Npr >= 200 || S >= 9 ? "Alto" : Npr >= 100 ? "Medio" : "Bajo";
  }

  public static List<Fila> Lista(bool soloAbiertos = false)
  {
    using var con = Db.Open();
    // Abiertos primero, luego los de gravedad 9 o más y, dentro de cada grupo, el NPR descendente.
    return Db.Query(con, @"SELECT a.*, IFNULL(p.nombre,'') AS producto, IFNULL(e.nombre,'') AS etapa FROM fabrica_amfe a
                                 LEFT JOIN productos p ON p.id = a.producto_id LEFT JOIN fabrica_etapas e ON e.id = a.etapa_id
                                WHERE IFNULL(a.borrado,0) = 0 " + (soloAbiertos ? "AND a.estado = 'ABIERTO'" : ""))
      .Select(r => new Fila(Convert.ToInt64(r["id"]),
        r["producto_id"] is null ? null : Convert.ToInt64(r["producto_id"]), Convert.ToString(r["producto"]) ?? "",
        r["etapa_id"] is null ? null : Convert.ToInt64(r["etapa_id"]), Convert.ToString(r["etapa"]) ?? "",
        Convert.ToString(r["modo"]) ?? "", Convert.ToString(r["efecto"]) ?? "", Convert.ToString(r["causa"]) ?? "",
        Convert.ToString(r["control"]) ?? "", Convert.ToInt32(r["severidad"]), Convert.ToInt32(r["ocurrencia"]),
        Convert.ToInt32(r["deteccion"]), Convert.ToString(r["accion"]) ?? "", Convert.ToString(r["responsable"]) ?? "",
        DateTime.TryParse(Convert.ToString(r["compromiso"]), Inv, DateTimeStyles.None, out var c) ? c : null,
        r["severidad2"] is null ? null : Convert.ToInt32(r["severidad2"]),
        r["ocurrencia2"] is null ? null : Convert.ToInt32(r["ocurrencia2"]),
        r["deteccion2"] is null ? null : Convert.ToInt32(r["deteccion2"]),
        Convert.ToString(r["estado"]) == "ABIERTO",
        DateTime.TryParse(Convert.ToString(r["fecha"]), Inv, DateTimeStyles.None, out var d) ? d : DateTime.Today))
      .OrderByDescending(x => x.Abierto).ThenByDescending(x => x.S >= 9).ThenByDescending(x => x.Npr).ToList();
  }

  private static bool Valido(int v) => v is >= 1 and <= 10;

  /// <summary>Un modo de falla necesita su texto, el producto o la etapa, y los tres valores de 1 a 10. Devuelve el id
  /// guardado y el error o <c>null</c>.</summary>
  public static (long, string?) Guardar(long? id, long? productoId, long? etapaId, string modo, string efecto, string causa,
                                        string control, int s, int o, int d, string accion, string responsable, DateTime? compromiso)
  {
    modo = (modo ?? "").Trim();
    if (modo.Length < 3) return (0, "Escribe cómo podría fallar (el modo de falla).");
    // At least one of product or stage is required; both may be set.
    if (productoId is null && etapaId is null) return (0, "Elige el producto o la etapa a la que corresponde.");
    if (!Valido(s) || !Valido(o) || !Valido(d)) return (0, "Severidad, ocurrencia y detección van de 1 a 10.");
    using var con = Db.Open();
    var ps = new[] { ("$p", (object?)productoId), ("$e", etapaId), ("$m", modo), ("$ef", (efecto ?? "").Trim()),
      ("$c", (causa ?? "").Trim()), ("$co", (control ?? "").Trim()), ("$s", s), ("$o", o), ("$d", d),
      ("$a", (accion ?? "").Trim()), ("$r", (responsable ?? "").Trim()),
      ("$cp", compromiso?.ToString("yyyy-MM-dd", Inv)), ("$i", id ?? 0L) };
    // Zero or a negative id inserts a new row instead of updating. The update leaves the state and
    // second scores untouched, so editing never reopens a closed mode.
    if (id is > 0)
    {
      Db.Execute(con, @"UPDATE fabrica_amfe SET producto_id = $p, etapa_id = $e, modo = $m, efecto = $ef, causa = $c, control = $co, severidad = $s, ocurrencia = $o,
                                    deteccion = $d, accion = $a, responsable = $r, compromiso = $cp, updated_at = datetime('now','localtime') WHERE id = $i", ps);
      return (id.Value, null);
    }
    Db.Execute(con, @"INSERT INTO fabrica_amfe (producto_id, etapa_id, modo, efecto, causa, control, severidad, ocurrencia, deteccion, accion, responsable, compromiso, fecha)
                         VALUES ($p, $e, $m, $ef, $c, $co, $s, $o, $d, $a, $r, $cp, date('now','localtime'))", ps);
    // The new id is read on the same connection as the insert, which keeps it tied to this insert.
    return (Db.LastInsertId(con), null);
  }

  /// <summary>Segunda valoración tras aplicar las acciones. Con <paramref name="cerrar"/> también marca el modo como
  /// cerrado; si no, lo deja abierto.</summary>
  public static string? Reevaluar(long id, int s2, int o2, int d2, bool cerrar)
  {
    if (!Valido(s2) || !Valido(o2) || !Valido(d2)) return "Severidad, ocurrencia y detección van de 1 a 10.";
    using var con = Db.Open();
    // A zero row count means the id does not exist. Rows already soft-deleted still match and get
    // updated.
    return Db.Execute(con, @"UPDATE fabrica_amfe SET severidad2 = $s, ocurrencia2 = $o, deteccion2 = $d, estado = $e, updated_at = datetime('now','localtime') WHERE id = $i",
      ("$s", s2), ("$o", o2), ("$d", d2), ("$e", cerrar ? "CERRADO" : "ABIERTO"), ("$i", id)) == 0 ? "Esa fila ya no existe." : null;
  }

  public static void Eliminar(long id)
  {
    using var con = Db.Open();
    // The row is only flagged as deleted, never removed. Lista skips it, but Reevaluar can still
    // update it.
    Db.Execute(con, "UPDATE fabrica_amfe SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
  }

  /// <summary>
  /// Ocurrencia (1–10) sugerida a partir de cuántos defectos de esa etapa o producto se han registrado en los últimos
  /// seis meses frente a las salidas del mismo periodo, repartida en diez rangos (AIAG-VDA FMEA 1st ed., §8.4, table O).
  /// Punto de partida, no diagnóstico.
  /// </summary>
  public static (int ocurrencia, int defectos, int salidas) OcurrenciaSugerida(long? etapaId, long? productoId, DateTime? hoy = null)
  {
    // This is a fixed 180-day window rather than calendar months. The date is written as
    // yyyy-MM-dd so that the text comparison against the first ten characters of each stored date
    // orders correctly.
    var desde = (hoy ?? DateTime.Today).Date.AddDays(-180).ToString("yyyy-MM-dd", Inv);
    using var con = Db.Open();
    // La fecha se compara como texto (substr 1..10), sin convertir cada fila.
    var defectos = (int)Db.Scalar<long>(con, @"SELECT COUNT(*) FROM fabrica_no_conformidades WHERE substr(fecha,1,10) >= $d
                                               AND ($e IS NULL OR etapa_id = $e) AND ($p IS NULL OR producto_id = $p)", ("$d", desde), ("$e", etapaId), ("$p", productoId));
    // Salidas: órdenes distintas que terminaron la etapa en el periodo o, sin etapa, las órdenes terminadas que llevan
    // el producto.
    var salidas = (int)Db.Scalar<long>(con, etapaId is not null
      ? "SELECT COUNT(DISTINCT a.orden_id) FROM fabrica_avance a WHERE a.etapa_id = $e AND a.estado = 'TERMINADA' AND substr(IFNULL(a.fin, a.inicio),1,10) >= $d"
      : @"SELECT COUNT(DISTINCT o.id) FROM produccion_ordenes o JOIN produccion_ordenes_detalle dd ON dd.orden_id = o.id
                 WHERE o.estado = 'TERMINADO' AND dd.producto_id = $p AND substr(o.fecha,1,10) >= $d", ("$e", etapaId), ("$p", productoId), ("$d", desde));
    // With no completed work there is no ratio: any recorded defect gives a middle score of 5 and
    // none gives 1, so a stage that has not run yet is never shown as zero-risk once defects
    // exist.
    if (salidas <= 0) return (defectos > 0 ? 5 : 1, defectos, salidas);     // sin salidas no hay ratio posible: lo avisado pesa
    var razon = (double)defectos / salidas;
    // Arms are tested top-down, so each threshold is the lower bound of its band. For example, 3
    // defects over 200 outputs gives 0.015, which is at least 0.0125 but below 0.05, so the score
    // is 6. Zero defects falls through to 1.
    return (razon switch
    {
      >= 0.5 => 10, >= 1.0 / 3 => 9, >= 0.125 => 8, >= 0.05 => 7, >= 0.0125 => 6,
      >= 0.0025 => 5, >= 0.0005 => 4, >= 1.0 / 15000 => 3, >= 1.0 / 150000 => 2, _ => 1,
    }, defectos, salidas);
  }
}
