/*
 * Keeps a register of measuring instruments and their calibrations in SQLite tables, and works out
 * each instrument's calibration state for display. Lista reads instruments together with their
 * latest non-deleted calibration date and result, builds Instrumento records whose computed
 * properties decide overdue and soon, and sorts the list. Guardar validates and then inserts or
 * updates an instrument. Registrar appends a calibration row that Lista and Historial later read
 * back. Each method opens its own connection through Db.Open.
 */
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Instrumentos de medición con calibración, para la pantalla "Mis herramientas".
///
/// Lleva qué instrumento se usa en la operación, cuándo se calibró por última vez y qué resultado dio.
/// El estado (vencido, pronto, al día) se calcula aquí para que la pantalla solo lo pinte.
/// Vencido: sin calibración, con la próxima fecha ya pasada (Proxima &lt; hoy) o con resultado "fuera".
/// Pronto: la próxima fecha cae dentro de los próximos 15 días.
/// </summary>
public static class InstrumentosService
{
  /// <summary>
  /// Invariant culture keeps date parsing and the yyyy-MM-dd text independent of the machine's
  /// regional settings.
  /// </summary>
  static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

  /// <summary>
  /// These codes are what the resultado column stores; Registrar accepts only codes listed in
  /// Resultados, and Fuera forces the overdue state.
  /// </summary>
  public const string Ok = "OK", Ajustado = "AJUSTADO", Fuera = "FUERA";
  public static readonly (string Codigo, string Texto)[] Resultados = {
    (Ok, "Dentro de lo aceptado"), (Ajustado, "Se ajustó y quedó bien"), (Fuera, "Fuera: no usar"),
  };

  /// <summary>
  /// Un instrumento de medición, con su estado de calibración ya calculado para que la pantalla solo lo pinte.
  /// </summary>
  public sealed record Instrumento(long Id, string Codigo, string Nombre, string Tipo,
      string Ubicacion, int CadaDias, bool Activo, DateTime? Ultima, string UltimoResultado)
  {
    /// <summary>
    /// The due date is the date part of the last calibration plus the interval, so a calibration on
    /// day 10 with CadaDias 30 is due on day 40.
    /// </summary>
    public DateTime? Proxima => Ultima?.Date.AddDays(CadaDias);
    /// <summary>
    /// Inactive instruments are never overdue, and Ultima is checked for null first, so an
    /// uncalibrated active instrument is always overdue.
    /// </summary>
    public bool Vencido => Activo && (Ultima is null || Proxima < DateTime.Today || UltimoResultado == Fuera);
    /// <summary>
    /// Both sides are midnight dates, so the difference is whole days. A due date exactly 15 days
    /// ahead gives 15 &lt;= 15 and counts as soon, while overdue instruments are excluded.
    /// </summary>
    public bool Pronto => Activo && !Vencido && Proxima is { } p && (p - DateTime.Today).TotalDays <= 15;
    /// <summary>
    /// The order of the checks sets their priority, so an inactive instrument with a Fuera result
    /// still shows Inactivo, and Fuera wins over every date-based state.
    /// </summary>
    public string Estado => !Activo ? "Inactivo" : UltimoResultado == Fuera ? "Fuera: no usar"
                          : Ultima is null ? "Sin calibrar" : Vencido ? "Vencido" : Pronto ? "Pronto" : "Al día";
  }

  /// <summary>Una calibración registrada de un instrumento.</summary>
  public sealed record Calibracion(long Id, DateTime Fecha, string Resultado, string Certificado,
      double Costo, string Observacion, string Quien);

  // ---------------------------------------------------------------------------------
  //  LISTA
  // ---------------------------------------------------------------------------------

  public static List<Instrumento> Lista(bool soloActivos = false)
  {
    using var c = Db.Open();
    // Both subqueries skip deleted calibrations. The result subquery breaks same-date ties by the
    // highest id, so the most recently entered row that day supplies the result. soloActivos only
    // splices in a fixed literal.
    return Db.Query(c,
        $@"SELECT i.id, i.codigo, i.nombre, i.tipo, i.ubicacion, i.cada_dias, i.activo,
                  (SELECT MAX(c.fecha) FROM fabrica_calibraciones c WHERE c.instrumento_id = i.id AND IFNULL(c.borrado,0) = 0) AS ultima,
                  (SELECT c.resultado FROM fabrica_calibraciones c WHERE c.instrumento_id = i.id AND IFNULL(c.borrado,0) = 0 ORDER BY c.fecha DESC, c.id DESC LIMIT 1) AS res
             FROM fabrica_instrumentos i WHERE IFNULL(i.borrado,0) = 0 {(soloActivos ? "AND i.activo = 1" : "")} ORDER BY i.codigo")
       .Select(r =>
       {
         // A null ultima becomes an empty string through Convert.ToString, so TryParse fails and
         // ult stays null, which marks the instrument as uncalibrated.
         var ult = DateTime.TryParse(Convert.ToString(r["ultima"]), Inv, System.Globalization.DateTimeStyles.None, out var f)
             ? (DateTime?)f : null;
         // The sort runs after construction because it uses computed properties: descending on
         // booleans puts overdue first, then soon, then orders by code.
         return new Instrumento(Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "",
             Convert.ToString(r["nombre"]) ?? "", Convert.ToString(r["tipo"]) ?? "",
             Convert.ToString(r["ubicacion"]) ?? "", Convert.ToInt32(r["cada_dias"]),
             Convert.ToInt64(r["activo"]) == 1, ult, Convert.ToString(r["res"]) ?? "");
       })
       .OrderByDescending(i => i.Vencido).ThenByDescending(i => i.Pronto).ThenBy(i => i.Codigo)
       .ToList();
  }

  /// <summary>Crea o edita. Devuelve el id; <paramref name="error"/> si el código está repetido o falta el nombre.</summary>
  public static (long id, string? error) Guardar(long? id, string codigo, string nombre, string tipo,
      string ubicacion, int cadaDias, bool activo)
  {
    // Trimming and uppercasing happen before the duplicate check, so "pm-01 " and "PM-01" collide.
    codigo = (codigo ?? "").Trim().ToUpperInvariant();
    nombre = (nombre ?? "").Trim();
    if (codigo.Length < 1) return (0, "Ponle un código al instrumento (el de su etiqueta, ej.: PM-01).");
    if (nombre.Length < 2) return (0, "Escribe qué instrumento es (ej.: Pie de metro digital 150 mm).");
    if (cadaDias is < 1 or > 3650) return (0, "La frecuencia de calibración va de 1 a 3.650 días.");

    using var c = Db.Open();
    // The check ignores deleted rows and the row being edited; for a new instrument the id
    // compared against is 0.
    if (Db.Scalar<long>(c, "SELECT COUNT(*) FROM fabrica_instrumentos WHERE codigo = $c AND IFNULL(borrado,0) = 0 AND id <> $i",
                        ("$c", codigo), ("$i", id ?? 0)) > 0)
      return (0, $"Ya existe el instrumento {codigo}.");

    // An id of zero or less is treated as a new instrument and falls through to the INSERT.
    if (id is { } actual && actual > 0)
    {
      Db.Execute(c,
          "UPDATE fabrica_instrumentos SET codigo = $c, nombre = $n, tipo = $t, ubicacion = $u, cada_dias = $d, activo = $a, updated_at = datetime('now','localtime') WHERE id = $i",
          ("$c", codigo), ("$n", nombre), ("$t", (tipo ?? "").Trim()), ("$u", (ubicacion ?? "").Trim()),
          ("$d", cadaDias), ("$a", activo ? 1 : 0), ("$i", actual));
      return (actual, null);
    }
    Db.Execute(c,
        "INSERT INTO fabrica_instrumentos (codigo, nombre, tipo, ubicacion, cada_dias, activo) VALUES ($c, $n, $t, $u, $d, $a)",
        ("$c", codigo), ("$n", nombre), ("$t", (tipo ?? "").Trim()), ("$u", (ubicacion ?? "").Trim()),
        ("$d", cadaDias), ("$a", activo ? 1 : 0));
    // LastInsertId is read on the same connection c, which SQLite needs in order to report this
    // insert's row id.
    return (Db.LastInsertId(c), null);
  }

  // ---------------------------------------------------------------------------------
  //  CALIBRACIONES
  // ---------------------------------------------------------------------------------

  /// <summary>Registra una calibración. Devuelve el error o null.</summary>
  public static string? Registrar(long instrumentoId, DateTime fecha, string resultado, string certificado,
      double costo, string observacion)
  {
    // The match is exact and case-sensitive, and every check here runs before any connection is
    // opened.
    if (Resultados.All(r => r.Codigo != resultado)) return "Elige el resultado de la calibración.";
    if (costo < 0) return "El costo no puede ser negativo.";
    if (fecha.Date > DateTime.Today) return "La fecha de calibración no puede ser futura.";
    using var c = Db.Open();
    if (Db.Scalar<long>(c, "SELECT COUNT(*) FROM fabrica_instrumentos WHERE id = $i", ("$i", instrumentoId)) <= 0)
      return "El instrumento no existe.";
    // Dates are stored as yyyy-MM-dd text, which sorts correctly as a string for MAX and ORDER BY.
    // Math.Round uses banker's rounding by default, so 12.5 is stored as 12. When no user is
    // logged in, usuario_id is stored as null.
    Db.Execute(c,
        "INSERT INTO fabrica_calibraciones (instrumento_id, fecha, resultado, certificado, costo, observacion, usuario_id) VALUES ($i, $f, $r, $c, $co, $o, $u)",
        ("$i", instrumentoId), ("$f", fecha.ToString("yyyy-MM-dd", Inv)), ("$r", resultado),
        ("$c", (certificado ?? "").Trim()), ("$co", Math.Round(costo)), ("$o", (observacion ?? "").Trim()),
        ("$u", Session.UserId > 0 ? Session.UserId : null));
    return null;
  }

  public static List<Calibracion> Historial(long instrumentoId)
  {
    using var c = Db.Open();
    // The LEFT JOIN keeps calibrations whose user is null or missing, and quien falls back from
    // the full name to the username to an empty string. ParseExact throws if any stored fecha is
    // not in yyyy-MM-dd form.
    return Db.Query(c,
        @"SELECT c.id, c.fecha, c.resultado, c.certificado, c.costo, c.observacion, COALESCE(NULLIF(u.nombre_completo,''), u.usuario, '') AS quien
                                FROM fabrica_calibraciones c LEFT JOIN usuarios u ON u.id = c.usuario_id
                               WHERE c.instrumento_id = $i AND IFNULL(c.borrado,0) = 0 ORDER BY c.fecha DESC, c.id DESC",
        ("$i", instrumentoId))
       .Select(r => new Calibracion(Convert.ToInt64(r["id"]), DateTime.ParseExact(Convert.ToString(r["fecha"])!, "yyyy-MM-dd", Inv),
           Convert.ToString(r["resultado"]) ?? "", Convert.ToString(r["certificado"]) ?? "",
           Convert.ToDouble(r["costo"]), Convert.ToString(r["observacion"]) ?? "", Convert.ToString(r["quien"]) ?? ""))
       .ToList();
  }

  /// <summary>Para el aviso: en qué puntos de control se usa este instrumento.</summary>
  public static List<string> PuntosQueLoUsan(long instrumentoId)
      => CalidadService.Puntos(null, true)
          .Where(p => p.InstrumentoId == instrumentoId)
          .Select(p => $"{p.Etapa} · {p.Nombre}").ToList();
}
