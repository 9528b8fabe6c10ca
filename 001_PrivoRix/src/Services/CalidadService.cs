using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Calidad de la producción: qué se revisa en cada etapa, las inspecciones que se registran sobre cada
/// orden, las no conformidades (con su proceso PDCA) y los indicadores (carta de control, tasa de
/// primera pasada, Pareto). Apilado sobre producción, datos maestros/catálogos y operarios.
/// </summary>
public static class CalidadService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Timestamps are stored as sortable invariant text. Date filters compare the first 10
    /// characters as strings, and Reincidencias compares full timestamps the same way.
    /// </summary>
    private static string Ts(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    private static string F(DateTime t) => t.ToString("yyyy-MM-dd", Inv);
    /// <summary>Lee una fecha guardada como texto; si no se puede leer, devuelve <see cref="DateTime.MinValue"/>.</summary>
    private static DateTime LeerTs(object? v) =>
        DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var t) ? t : DateTime.MinValue;
    /// <summary>El usuario de la sesión, o null si no hay nadie conectado.</summary>
    private static long? Usuario() => Session.UserId > 0 ? Session.UserId : null;

    public const string SiNo = "SI_NO", Medida = "MEDIDA";
    /// <summary>Las acciones que significan que la orden tuvo un problema (lo que se aceptó igual no cuenta).</summary>
    private const string AccionesConProblema = "'MERMA','REPROCESO','DEVOLUCION'";
    public static readonly (string Codigo, string Nombre)[] Acciones =
    {
        ("REPROCESO", "Reproceso"),
        ("MERMA", "Merma (se pierde)"),
        ("ACEPTADO", "Se aceptó igual"),
        ("DEVOLUCION", "Devolución del cliente"),
    };
    /// <summary>Estado de una no conformidad para mostrar: «ABIERTA» → «Abierta», «CERRADA» → «Cerrada».</summary>
    public static string NombreEstado(string estado) => estado switch { "ABIERTA" => "Abierta", "CERRADA" => "Cerrada", _ => estado };
    /// <summary>Estados del PDCA de una no conformidad (los muestra la pantalla como una línea de avance).</summary>
    public const string Planificar = "Planificar", Hacer = "Hacer", Verificar = "Verificar", Actuar = "Actuar", Cerrada = "Cerrada";

    /// <summary>
    /// En qué paso del PDCA va una no conformidad: <b>Planificar</b> (no se investigó la causa, no hay
    /// acciones o se verificó que no funcionaron), <b>Hacer</b> (hay acciones pero no todas están hechas),
    /// <b>Verificar</b> (todo hecho, falta confirmar si funcionó), <b>Actuar</b> (funcionó: falta
    /// estandarizar y cerrar) y <b>Cerrada</b>. Regla pura —sin base de datos— para que la lista y la pantalla digan lo mismo.
    /// </summary>
    public static string PasoPdca(bool abierta, string? causaRaiz, int acciones, int hechas, bool? eficaz)
    {
        // A closed case is Cerrada no matter what else it has, so the close status alone decides.
        if (!abierta) return Cerrada;
        // A failed verification sends the case back to Planificar before anything else is looked
        // at, even when all actions are done.
        if (eficaz == false) return Planificar;
        // Without a root cause or without any action there is nothing to carry out yet, so the
        // case stays in planning.
        if (string.IsNullOrWhiteSpace(causaRaiz) || acciones == 0) return Planificar;
        if (hechas < acciones) return Hacer;
        // Only an explicit true moves the case to Actuar. Null means not yet verified.
        return eficaz == true ? Actuar : Verificar;
    }
    /// <summary>Motivos de rechazo más frecuentes (se eligen de una lista o se escribe uno propio).</summary>
    public static readonly string[] MotivosTipicos =
        { "Fuera de medida", "Mala terminación", "Material defectuoso", "Error de armado", "Quemado / sobrecocido",
          "Crudo / falta cocción", "Contaminación", "Golpe o daño", "Falta de pieza", "Etiquetado incorrecto", "Otro" };

    /// <summary>
    /// Las seis categorías de la vieja Ishikawa (6M). Son fijas y quedan en el código, como las acciones
    /// de la no conformidad: no son datos de la empresa, son la herramienta.
    /// </summary>
    public static readonly (string Codigo, string Nombre, string Ejemplos)[] Categorias6M =
    {
        ("MANO_OBRA", "Mano de obra", "capacitación, apuro, cansancio, rotación"),
        ("MAQUINA", "Máquina", "desgaste, calibración, falla, herramienta"),
        ("METODO", "Método", "instrucción poco clara, paso omitido, secuencia"),
        ("MATERIAL", "Material", "proveedor, lote, especificación, almacenaje"),
        ("MEDICION", "Medición", "instrumento descalibrado, criterio, muestreo"),
        ("MEDIO", "Medio ambiente", "temperatura, humedad, orden y limpieza"),
    };

    // ---- Qué se revisa en cada etapa (para gente sin conocimientos de calidad) -------------------

    /// <summary>Un punto de control de una etapa. Es SI_NO (¿sin rebabas?) o MEDIDA (4,1 a 4,9 mm).</summary>
    public sealed record Punto(long Id, long EtapaId, string Etapa, string Nombre, string Tipo, string Unidad,
        double? Minimo, double? Maximo, bool Activo)
    {
        public bool EsMedida => Tipo == Medida;
        /// <summary>
        /// Limits are shown with the es-CL culture, so 4.1 is displayed as 4,1. A missing limit is
        /// shown as a dash.
        /// </summary>
        public string RangoTxt => EsMedida ? $"{Minimo?.ToString("0.###", CultureInfo.GetCultureInfo("es-CL")) ?? "—"} a {Maximo?.ToString("0.###", CultureInfo.GetCultureInfo("es-CL")) ?? "—"} {Unidad}".Trim() : "Sí / No";
        /// <summary>Si una medida cae dentro del rango (por el mínimo y/o el máximo que estén puestos).</summary>
        public bool Aprueba(double v) => !(Minimo is { } a && v < a - 1e-9) && !(Maximo is { } b && v > b + 1e-9);
        /// <summary>
        /// Cada cuántas órdenes se trae una muestra: 1 = cada orden; 5 = una de cada cinco. Para lo que se
        /// revisa una vez el turno (sin rebabas, quemado) una sobra.
        /// </summary>
        public int CadaNOrdenes { get; init; } = 1;
        /// <summary>Cuántas piezas revisar. 0 = automático según el tamaño del lote (nivel II de NCH 2004).</summary>
        public int PiezasMuestra { get; init; }
        public long? InstrumentoId { get; init; }
        /// <summary>
        /// Example: CadaNOrdenes 5 and PiezasMuestra 0 give "1 de cada 5 órdenes · piezas según el
        /// lote".
        /// </summary>
        public string MuestreoTxt => (CadaNOrdenes > 1 ? $"1 de cada {CadaNOrdenes} órdenes" : "cada orden")
            + " · " + (PiezasMuestra > 0 ? $"{PiezasMuestra} pieza(s)" : "piezas según el lote");
        // HACCP (PCC): un punto crítico de control garantiza la inocuidad. Lleva el plan ahí mismo, porque
        // la frecuencia y quién verifica son del punto y no de un registro aparte que se desactualizaría.
        public bool EsPcc { get; init; }
        public string PccPeligro { get; init; } = "";
        public string PccFrecuencia { get; init; } = "";
        public string PccAccion { get; init; } = "";
        public string PccVerificacion { get; init; } = "";
    }

    /// <summary>Tamaño de la muestra para controlar un lote (NCH 2004 Z1.4, inspección normal nivel II).</summary>
    public static int MuestraZ14(double lote)
    {
        // Lot size is rounded up and floored at 1: 0 or 0.4 is treated as 1 piece, and 12.2 as 13.
        int n = (int)Math.Ceiling(Math.Max(1, lote));
        // Each pair is (largest lot for that row, sample size). The first row whose limit covers
        // the lot is used. A lot of 100 matches the 150 row and gives 20 pieces.
        var tabla = new[] { (8, 2), (15, 3), (25, 5), (50, 8), (90, 13), (150, 20), (280, 32), (500, 50),
            (1200, 80), (3200, 125), (10000, 200), (35000, 315), (150000, 500) };
        // The sample is capped at the lot itself. A lot of 5 matches the 8 row and gives min(5, 2)
        // = 2, and a lot of 1 gives 1. No sample is ever larger than what was produced.
        foreach (var (tope, muestra) in tabla) if (n <= tope) return Math.Min(n, muestra);
        // Any lot above 150000 gets the fixed maximum of 800.
        return 800;
    }

    /// <summary>Cuántas piezas hay que revisar en este punto para la orden dada.</summary>
    public static int PiezasAInspeccionar(Punto p, double lote)
        => p.PiezasMuestra > 0 ? (int)Math.Min(p.PiezasMuestra, Math.Max(1, Math.Ceiling(lote))) : MuestraZ14(lote);

    /// <summary><b>1 de cada N órdenes</b>: cada cuántas órdenes toca esta revisión. Si el punto trae 5, toca
    /// la orden nº 5, 10, 15…: para lo que se mira una vez el turno (la rebaba, el quemado) una sobra.
    /// 1 (el valor por defecto) significa cada orden.</summary>
    public static bool TocaEnOrden(Punto p, long numeroOrden) => p.CadaNOrdenes <= 1 || numeroOrden % p.CadaNOrdenes == 0;

    /// <summary>Si el instrumento del punto tiene la calibración vencida, un aviso para mostrarlo: una medida
    /// con instrumento descalibrado es una medida que no se puede creer (mide una cosa y dice otra).</summary>
    public static string? AvisoInstrumento(Punto p)
    {
        if (p.InstrumentoId is not { } iid) return null;
        var i = InstrumentosService.Lista(false).FirstOrDefault(x => x.Id == iid);
        return i is { Vencido: true }
            ? $"El instrumento «{i.Nombre}» tiene la calibración {(i.Ultima is null ? "sin registrar" : "vencida")}: la medida puede no ser confiable."
            : null;
    }

    /// <summary>El punto dice cada cuántas órdenes se trae una muestra y cuántas piezas y con qué instrumento
    /// se mide: después, cuando el operario mide y el sistema no le pregunta nada, esto es lo que se aplica.</summary>
    public static string? GuardarMuestreo(long puntoId, int? cadaN, int? piezas, long? instrumentoId, bool cambiarInstrumento)
    {
        // Null leaves the stored value unchanged. Only values that are given are range-checked.
        if (cadaN is { } c && (c < 1 || c > 100)) return "«1 de cada» va de 1 a 100 órdenes.";
        if (piezas is { } p && (p < 0 || p > 10000)) return "Las piezas a revisar van de 0 (automático) a 10.000.";
        using var cn = Db.Open();
        // COALESCE keeps the current sampling values when the argument is null. The instrument is
        // written only when cambiarInstrumento is set, so passing null with the flag clears it.
        Db.Execute(cn, @"UPDATE fabrica_calidad_puntos SET cada_n_ordenes = COALESCE($c, cada_n_ordenes), piezas_muestra = COALESCE($p, piezas_muestra)
                           " + (cambiarInstrumento ? ", instrumento_id = $i" : "") + ", updated_at = datetime('now','localtime') WHERE id = $id",
            ("$c", cadaN), ("$p", piezas), ("$i", instrumentoId), ("$id", puntoId));
        return null;
    }

    // ---- Rangos propios por producto ---------------------------------------------------------

    /// <summary>
    /// El rango especial que tiene un control para <b>un producto concreto</b>. Es una fila aparte
    /// (fabrica_calidad_rangos, de solo agregar, como la dosificación por producto), no un campo extra
    /// en el punto: anotarle uno nuevo mañana no le pisa el de antes.
    /// </summary>
    public sealed record RangoProducto(long Id, long PuntoId, long ProductoId, string Producto, double? Minimo, double? Maximo);

    /// <summary>Los rangos propios de un control, con el nombre del producto para mostrarlos.</summary>
    public static List<RangoProducto> RangosDe(long puntoId)
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"SELECT r.id, r.punto_id, r.producto_id, IFNULL(p.nombre,'') AS producto, r.minimo, r.maximo
                                FROM fabrica_calidad_rangos r LEFT JOIN productos p ON p.id = r.producto_id
                               WHERE r.punto_id = $p AND IFNULL(r.borrado,0) = 0 ORDER BY p.nombre", ("$p", puntoId))
            .Select(r => new RangoProducto(Convert.ToInt64(r["id"]), Convert.ToInt64(r["punto_id"]),
                Convert.ToInt64(r["producto_id"]), Convert.ToString(r["producto"]) ?? "",
                r["minimo"] != null ? Convert.ToDouble(r["minimo"]) : null, r["maximo"] != null ? Convert.ToDouble(r["maximo"]) : null)).ToList();
    }

    /// <summary>
    /// El rango con el que se juzga una medida: el del producto si es que se hizo a ese producto tiene
    /// uno propio; si no, el del control. Es lo único que define si una medida se aprueba o se rechaza,
    /// así que la inspección y el gráfico de control tienen que usar <b>el mismo</b> criterio: por eso vive aquí.
    /// </summary>
    public static (double? Min, double? Max, bool EsDelProducto) RangoPara(SqliteConnection cn, long puntoId, long? productoId)
    {
        if (productoId is { } pid)
        {
            var r = Db.Query(cn, "SELECT minimo, maximo FROM fabrica_calidad_rangos WHERE punto_id = $p AND producto_id = $pr AND IFNULL(borrado,0) = 0 ORDER BY id DESC LIMIT 1",
                ("$p", puntoId), ("$pr", pid)).FirstOrDefault();
            // When a product has several active ranges for the same control, the one with the
            // highest id wins.
            if (r != null) return (r["minimo"] != null ? Convert.ToDouble(r["minimo"]) : null, r["maximo"] != null ? Convert.ToDouble(r["maximo"]) : null, true);
        }
        var q = Db.Query(cn, "SELECT minimo, maximo FROM fabrica_calidad_puntos WHERE id = $p", ("$p", puntoId)).FirstOrDefault();
        // An unknown control gives no limits at all, so every value is treated as passing.
        return q != null ? (q["minimo"] != null ? Convert.ToDouble(q["minimo"]) : null, q["maximo"] != null ? Convert.ToDouble(q["maximo"]) : null, false) : (null, null, false);
    }

    /// <summary>El producto de una orden (el primero del detalle: es por orden, no por ítem, hoy).</summary>
    public static long? ProductoDeOrden(SqliteConnection cn, long ordenId)
        => Db.Scalar<long?>(cn, "SELECT producto_id FROM produccion_ordenes_detalle WHERE orden_id = $o ORDER BY id LIMIT 1", ("$o", ordenId));

    /// <summary>
    /// Anota (o actualiza) el rango de un control para un producto. Usa el UUID de los dos (estable entre
    /// instalaciones) para que la clave sea la misma en el PC y en la tablet, como la dosificación.
    /// </summary>
    public static string? GuardarRangoProducto(long puntoId, long productoId, double? minimo, double? maximo)
    {
        // A range needs at least one limit. A single limit only checks that side.
        if (minimo is null && maximo is null) return "Escribe el mínimo, el máximo o ambos.";
        if (minimo is { } a && maximo is { } b && a > b) return "El mínimo no puede ser mayor que el máximo.";
        using var cn = Db.Open();
        var up = Db.Scalar<string>(cn, "SELECT uuid FROM fabrica_calidad_puntos WHERE id = $p", ("$p", puntoId));
        var upr = Db.Scalar<string>(cn, "SELECT uuid FROM productos WHERE id = $p", ("$p", productoId));
        if (string.IsNullOrEmpty(up) || string.IsNullOrEmpty(upr)) return "Ese control o ese producto ya no existe.";
        // The key joins the two UUIDs, so the same control and product always map to the same row,
        // on every installation.
        var clave = up + ":" + upr;
        // An existing key is updated, and borrado is set back to 0. Saving again therefore
        // restores a range that was removed.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_calidad_rangos WHERE clave = $c", ("$c", clave)) > 0)
            Db.Execute(cn, "UPDATE fabrica_calidad_rangos SET minimo = $mi, maximo = $ma, borrado = 0, updated_at = datetime('now','localtime') WHERE clave = $c",
                ("$mi", minimo), ("$ma", maximo), ("$c", clave));
        else
            Db.Execute(cn, "INSERT INTO fabrica_calidad_rangos (clave, punto_id, producto_id, minimo, maximo) VALUES ($c, $p, $pr, $mi, $ma)",
                ("$c", clave), ("$p", puntoId), ("$pr", productoId), ("$mi", minimo), ("$ma", maximo));
        // Bitácora: el rango de un control define si una medida aprueba, así que
        // cambiarlo —más angosto o más holgado— es una decisión que hay que poder rastrear.
        string nCtrl = Db.Scalar<string>(cn, "SELECT nombre FROM fabrica_calidad_puntos WHERE id = $p", ("$p", puntoId)) ?? "";
        string nProd = Db.Scalar<string>(cn, "SELECT nombre FROM productos WHERE id = $p", ("$p", productoId)) ?? "";
        BitacoraPlanta.Anotar("Cambió el rango de un control para un producto", "Control de calidad", nCtrl,
            $"{nProd}: {minimo?.ToString("0.###") ?? "—"} a {maximo?.ToString("0.###") ?? "—"}");
        return null;
    }

    /// <summary>Borra un rango (los rangos van «de solo agregar»: se marcan, no se borran de la tabla).</summary>
    public static void QuitarRangoProducto(long id)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_calidad_rangos SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
    }

    /// <summary>Los controles. Sin etapa, todos (lo usa la bandeja de calidad); con etapa, los de esa etapa.</summary>
    public static List<Punto> Puntos(SqliteConnection cn, long? etapaId = null, bool soloActivos = true)
    {
        return Db.Query(cn, $@"SELECT p.id, p.etapa_id, IFNULL(e.nombre,'') AS etapa, p.nombre, p.tipo, p.unidad, p.minimo, p.maximo, p.activo,
                               IFNULL(p.cada_n_ordenes,1) AS cada_n, IFNULL(p.piezas_muestra,0) AS piezas, p.instrumento_id,
                               IFNULL(p.es_pcc,0) AS es_pcc, IFNULL(p.pcc_peligro,'') AS pcc_peligro, IFNULL(p.pcc_frecuencia,'') AS pcc_frecuencia,
                               IFNULL(p.pcc_accion,'') AS pcc_accion, IFNULL(p.pcc_verificacion,'') AS pcc_verificacion
                          FROM fabrica_calidad_puntos p LEFT JOIN fabrica_etapas e ON e.id = p.etapa_id
                         WHERE ($e IS NULL OR p.etapa_id = $e) {(soloActivos ? "AND p.activo = 1" : "")} ORDER BY e.orden, p.orden, p.id",
            ("$e", etapaId))
            .Select(r => new Punto(Convert.ToInt64(r["id"]), Convert.ToInt64(r["etapa_id"]), Convert.ToString(r["etapa"]) ?? "",
                Convert.ToString(r["nombre"]) ?? "", Convert.ToString(r["tipo"]) ?? SiNo, Convert.ToString(r["unidad"]) ?? "",
                r["minimo"] != null ? Convert.ToDouble(r["minimo"]) : null, r["maximo"] != null ? Convert.ToDouble(r["maximo"]) : null,
                Convert.ToInt64(r["activo"]) == 1)
            { CadaNOrdenes = Math.Max(1, Convert.ToInt32(r["cada_n"])), PiezasMuestra = Math.Max(0, Convert.ToInt32(r["piezas"])),
              InstrumentoId = r["instrumento_id"] != null ? Convert.ToInt64(r["instrumento_id"]) : null,
              EsPcc = Convert.ToInt64(r["es_pcc"]) == 1, PccPeligro = Convert.ToString(r["pcc_peligro"]) ?? "",
              PccFrecuencia = Convert.ToString(r["pcc_frecuencia"]) ?? "", PccAccion = Convert.ToString(r["pcc_accion"]) ?? "", PccVerificacion = Convert.ToString(r["pcc_verificacion"]) ?? "" })
            .ToList();
    }

    public static List<Punto> Puntos(long? etapaId = null, bool soloActivos = true)
    { using var cn = Db.Open(); return Puntos(cn, etapaId, soloActivos); }

    public static string? GuardarPunto(long? id, long etapaId, string nombre, string tipo, string? unidad, double? minimo, double? maximo, bool activo)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length < 3) return "Escribe qué se revisa (ej.: Temperatura del horno, Medida del ancho, ¿Sin rebabas?).";
        // Any type other than MEDIDA is stored as SI_NO.
        tipo = tipo == Medida ? Medida : SiNo;
        if (tipo == Medida && minimo is null && maximo is null) return "Para una medida indica el mínimo, el máximo o ambos.";
        if (minimo is { } a && maximo is { } b && a > b) return "El mínimo no puede ser mayor que el máximo.";
        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_etapas WHERE id = $e", ("$e", etapaId)) == 0) return "Elige la etapa.";
        // A yes/no control always stores an empty unit and null limits, even if the caller sent
        // values.
        if (id is { } pid && pid > 0)
            Db.Execute(cn, @"UPDATE fabrica_calidad_puntos SET etapa_id = $e, nombre = $n, tipo = $t, unidad = $u, minimo = $mi, maximo = $ma, activo = $a,
                                    updated_at = datetime('now','localtime') WHERE id = $i",
                ("$e", etapaId), ("$n", nombre), ("$t", tipo), ("$u", tipo == Medida ? (unidad ?? "").Trim() : ""),
                ("$mi", tipo == Medida ? minimo : null), ("$ma", tipo == Medida ? maximo : null), ("$a", activo ? 1 : 0), ("$i", pid));
        else
            Db.Execute(cn, @"INSERT INTO fabrica_calidad_puntos (etapa_id, nombre, tipo, unidad, minimo, maximo, activo, orden)
                             VALUES ($e, $n, $t, $u, $mi, $ma, $a, (SELECT IFNULL(MAX(orden),0) + 10 FROM fabrica_calidad_puntos WHERE etapa_id = $e))",
                ("$e", etapaId), ("$n", nombre), ("$t", tipo), ("$u", tipo == Medida ? (unidad ?? "").Trim() : ""),
                ("$mi", tipo == Medida ? minimo : null), ("$ma", tipo == Medida ? maximo : null), ("$a", activo ? 1 : 0));
        return null;
    }

    /// <summary>
    /// Quita un control: si tiene inspecciones, se desactiva (la historia no se pierde) en vez de borrarse.
    /// </summary>
    public static (bool desactivado, string? error) EliminarPunto(long id)
    {
        using var cn = Db.Open();
        // A control that has inspections is only deactivated, so the history stays readable.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_inspecciones WHERE punto_id = $p", ("$p", id)) > 0)
        {
            Db.Execute(cn, "UPDATE fabrica_calidad_puntos SET activo = 0, updated_at = datetime('now','localtime') WHERE id = $p", ("$p", id));
            return (true, null);
        }
        // HACCP hazards that point to the control are unlinked first, so they survive the DELETE.
        Db.Execute(cn, "UPDATE fabrica_haccp_peligros SET punto_id = NULL WHERE punto_id = $p", ("$p", id));
        Db.Execute(cn, "DELETE FROM fabrica_calidad_puntos WHERE id = $p", ("$p", id));
        return (false, null);
    }

    // ---- Inspecciones ------------------------------------------------------------------------

    public sealed record Inspeccion(long Id, long OrdenId, long Numero, long PuntoId, string Punto, string Etapa, string Tipo,
        double? Valor, bool Aprobado, string Observacion, string Quien, DateTime Fecha, string Unidad);

    public static List<Inspeccion> Inspecciones(DateTime desde, DateTime hasta, long? ordenId = null, long? puntoId = null)
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"SELECT i.id, i.orden_id, o.numero, i.punto_id, p.nombre AS punto, IFNULL(e.nombre,'') AS etapa, p.tipo, p.unidad, i.valor, i.aprobado,
                                     i.observacion, COALESCE(op.nombre, NULLIF(u.nombre_completo,''), u.usuario, '') AS quien, i.fecha
                                FROM fabrica_inspecciones i JOIN fabrica_calidad_puntos p ON p.id = i.punto_id JOIN produccion_ordenes o ON o.id = i.orden_id
                                LEFT JOIN fabrica_etapas e ON e.id = p.etapa_id LEFT JOIN fabrica_operarios op ON op.id = i.operario_id LEFT JOIN usuarios u ON u.id = i.usuario_id
                               WHERE ($o IS NULL OR i.orden_id = $o) AND ($p IS NULL OR i.punto_id = $p)
                                 AND ($o IS NOT NULL OR (substr(i.fecha,1,10) >= $d AND substr(i.fecha,1,10) <= $h))
                               ORDER BY i.fecha DESC, i.id DESC LIMIT 2000",
            ("$o", ordenId), ("$p", puntoId), ("$d", F(desde)), ("$h", F(hasta)))
            .Select(r => new Inspeccion(Convert.ToInt64(r["id"]), Convert.ToInt64(r["orden_id"]), Convert.ToInt64(r["numero"]),
                Convert.ToInt64(r["punto_id"]), Convert.ToString(r["punto"]) ?? "", Convert.ToString(r["etapa"]) ?? "",
                Convert.ToString(r["tipo"]) ?? SiNo, r["valor"] != null ? Convert.ToDouble(r["valor"]) : null,
                Convert.ToInt64(r["aprobado"]) == 1, Convert.ToString(r["observacion"]) ?? "",
                Convert.ToString(r["quien"]) ?? "", LeerTs(r["fecha"]), Convert.ToString(r["unidad"]) ?? ""))
            .ToList();
    }

    /// <summary>
    /// Inspecciona una orden en un punto. Para una medida se indica <paramref name="valor"/> y el veredicto
    /// sale del rango; para Sí/No se indica <paramref name="siNo"/>, y falta marcarlo.
    /// <paramref name="ahora"/>: cuándo pasó de verdad. Por defecto «ahora»; la pasada offline la manda (el inspector puede
    /// quedar fuera de línea y sincronizarse minutos después: sin esto, la inspección —y el control de temperatura que dispara—
    /// se atribuían al minuto de la tablet).
    /// </summary>
    public static (bool aprobado, string? error) Inspeccionar(long ordenId, long puntoId, double? valor, bool? siNo,
        string? observacion, long? operarioId, DateTime? ahora = null)
    {
        var (apr, err, _) = InspeccionarYRevisar(ordenId, puntoId, valor, siNo, observacion, operarioId, ahora);
        return (apr, err);
    }

    /// <summary>
    /// Inspecciona y, además, le da la <b>señal estadística</b> (carta de control) y la <b>alarma
    /// HACCP</b> a la medida que se acaba de registrar, y devuelve los avisos para mostrarlos enseguida. Es
    /// lo que hacen los dos sitios donde se mide —la vista de Producción y la de Calidad—, y antes cada
    /// uno completaba el trabajo a su manera; por eso viven aquí, donde lo comparten.
    /// </summary>
    public static (bool aprobado, string? error, List<string> avisos) InspeccionarYRevisar(long ordenId, long puntoId,
        double? valor, bool? siNo, string? observacion, long? operarioId, DateTime? ahora = null)
    {
        var (apr, err, avisos) = InspeccionarSinAnotar(ordenId, puntoId, valor, siNo, observacion, operarioId, ahora);
        // The tablet is notified only when the inspection was saved.
        if (err == null) TabletPlanta.HuboCambio();
        if (err == null) try
        {
            // Bitácora: cada inspección aprobada o rechazada. Va DESPUÉS de guardar
            // y una falla aquí nunca tira abajo la inspección, que ya quedó registrada.
            using var cn0 = Db.Open();
            string nombreP = Db.Scalar<string>(cn0, "SELECT nombre FROM fabrica_calidad_puntos WHERE id = $p", ("$p", puntoId)) ?? "";
            long numero = Db.Scalar<long>(cn0, "SELECT numero FROM produccion_ordenes WHERE id = $o", ("$o", ordenId));
            // A yes/no check whose siNo was null cannot reach this point, because
            // InspeccionarSinAnotar returns an error for it. So "no" here always means a real
            // rejection.
            BitacoraPlanta.Anotar(apr ? "Control aprobado" : "Control rechazado", "Orden", $"N° {numero}", nombreP + ": "
                + (valor.HasValue ? valor.Value.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("es-CL")) : (siNo == true ? "sí" : "no")), null, ahora);
        }
        catch (Exception ex) { Bitacora.Escribir("Bitácora de la planta", ex); }
        return (apr, err, avisos);
    }

    private static (bool aprobado, string? error, List<string> avisos) InspeccionarSinAnotar(long ordenId, long puntoId,
        double? valor, bool? siNo, string? observacion, long? operarioId, DateTime? ahora)
    {
        var avisos = new List<string>();
        using var cn = Db.Open();
        // Orders that were deleted or annulled cannot be inspected.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM produccion_ordenes WHERE id = $o AND IFNULL(borrado,0) = 0 AND estado <> 'ANULADO'", ("$o", ordenId)) == 0)
            return (false, "Elige una orden vigente.", avisos);
        // Inactive points are included, so an inspection can still be recorded against a control
        // that was deactivated after the order started.
        var p = Puntos(cn, soloActivos: false).FirstOrDefault(x => x.Id == puntoId);
        if (p == null) return (false, "Ese punto de control ya no existe.", avisos);
        bool aprobado;
        if (p.EsMedida)
        {
            if (valor is not { } v) return (false, "Anota la medida de «" + p.Nombre + "».", avisos);
            var rango = RangoPara(cn, puntoId, ProductoDeOrden(cn, ordenId));
            // Same tolerance as Punto.Aprueba, so a value that only differs from a limit by
            // rounding noise passes. The range comes from RangoPara, so a product-specific range
            // overrides the control's own range.
            aprobado = !(rango.Min is { } a && v < a - 1e-9) && !(rango.Max is { } b && v > b + 1e-9);
        }
        else
        {
            if (siNo is not { } ok) return (false, "Marca si «" + p.Nombre + "» está bien o no.", avisos);
            // A yes/no check never stores a number, even if the caller sent one.
            aprobado = ok; valor = null;
        }
        // An operator id that no longer exists is stored as null rather than failing the
        // inspection.
        if (operarioId is { } op && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_operarios WHERE id = $p", ("$p", op)) == 0) operarioId = null;
        Db.Execute(cn, "INSERT INTO fabrica_inspecciones (orden_id, punto_id, valor, aprobado, observacion, operario_id, fecha, usuario_id) VALUES ($o, $p, $v, $a, $ob, $op, $f, $u)",
            ("$o", ordenId), ("$p", puntoId), ("$v", valor), ("$a", aprobado ? 1 : 0), ("$ob", (observacion ?? "").Trim()), ("$op", operarioId),
            ("$f", Ts(ahora ?? DateTime.Now)), ("$u", Usuario()));
        // Read right after the INSERT and before the SPC and HACCP steps, which may write on the
        // same connection and change the last inserted id.
        long inspeccionId = Db.LastInsertId(cn);
        // Una medida entra a la carta de control del punto: si lleva la tendencia durante varios turnos,
        // hay una señal aunque cada medida siga dentro de especificación. Se valora además del rango de
        // más abajo porque las dos preguntas son distintas: ¿está fuera de especificación? / ¿viene corrido?
        if (p.EsMedida) try { avisos = SpcService.RevisarTrasMedir(cn, puntoId, ordenId, ahora); } catch (Exception ex) { Bitacora.Escribir("Control estadístico tras medir", ex); }
        // Un PCC con el valor fuera de rango o rechazado abre su desviación SOLO: el operador está
        // anotando y no debe acordarse además de un trámite que mira otra área. Tiene su propio cuidado
        // dentro —y la falla de esto no debe tirar abajo la inspección, que ya está guardada—.
        if (p.EsPcc && !aprobado) try { avisos.Insert(0, HaccpService.AbrirDesviacion(cn, p, ordenId, inspeccionId, valor, ahora ?? DateTime.Now)); } catch (Exception ex) { Bitacora.Escribir("HACCP: desviación", ex); }
        return (aprobado, null, avisos);
    }

    public static void QuitarInspeccion(long id)
    {
        using var cn = Db.Open();
        // Any HACCP deviation that points to the inspection is unlinked before the row is deleted,
        // so the deviation stays.
        Db.Execute(cn, "UPDATE fabrica_haccp_desviaciones SET inspeccion_id = NULL WHERE inspeccion_id = $i", ("$i", id));
        Db.Execute(cn, "DELETE FROM fabrica_inspecciones WHERE id = $i", ("$i", id));
    }

    // ---- No conformidades (y su PDCA) --------------------------------------------------------

    /// <summary>
    /// No conformidad con su ciclo PDCA: el <b>hallazgo</b> (lo de abajo) y, después, la <b>causa raíz</b>
    /// y las <b>acciones</b>, con quién se compromete a hacer cada una y cuándo. Cerrar el caso y abrir
    /// uno nuevo «por lo mismo» deja de ser la conducta: el caso se cierra recién cuando se ve si la
    /// acción funcionó y queda estándar.
    /// </summary>
    public sealed record NoConformidad(long Id, long? OrdenId, long? Numero, long? EtapaId, string? Etapa, long? ProductoId, string? Producto,
        string Motivo, string Descripcion, double Cantidad, string Accion, string Estado, DateTime Fecha, string? Cierre, string Quien)
    {
        /// <summary>
        /// For an unknown code, FirstOrDefault returns a default tuple whose Nombre is null, so the
        /// raw code is shown instead.
        /// </summary>
        public string AccionTxt => Acciones.FirstOrDefault(a => a.Codigo == Accion).Nombre ?? Accion;
        /// <summary>Abierta o cerrada: no existe archivar un caso.</summary>
        public bool Abierta => Estado == "ABIERTA";
        // La causa raíz y su categoría se leen de la misma no conformidad; de entrada no hay.
        public string CausaRaiz { get; init; } = "";
        public string Categoria { get; init; } = "";
        /// <summary>Acciones planificadas y cuántas se completaron (no son campos guardados: se suman a la consulta).</summary>
        public int AccionesTotal { get; init; }
        public int AccionesHechas { get; init; }
        /// <summary>
        /// Si la acción funcionó. Null = no se ha verificado (todavía no se miden los resultados); false =
        /// no funcionó, y se vuelve a planificar. Recién con true el caso se puede cerrar.
        /// </summary>
        public bool? Eficaz { get; init; }
        /// <summary>Dónde va en el PDCA: <see cref="PasoPdca"/>.</summary>
        public string Pdca => PasoPdca(Abierta, CausaRaiz, AccionesTotal, AccionesHechas, Eficaz);
    }

    /// <summary>
    /// Las no conformidades de un período. <paramref name="soloAbiertas"/>: lo que falta cerrar (lo que
    /// revisa el jefe de planta fijándose si las que abrió el operario —calidad en línea— las cierran).
    /// </summary>
    public static List<NoConformidad> NoConformidades(DateTime desde, DateTime hasta, bool soloAbiertas = false)
    {
        using var cn = Db.Open();
        return Db.Query(cn, $@"SELECT n.id, n.orden_id, o.numero, n.etapa_id, IFNULL(e.nombre,'') AS etapa, n.producto_id, IFNULL(p.nombre,'') AS producto,
                                      n.motivo, n.descripcion, n.cantidad, n.accion, n.estado, n.fecha, n.cierre,
                                      IFNULL(n.causa_raiz,'') AS causa_raiz, IFNULL(n.causa_categoria,'') AS causa_categoria, n.eficaz,
                                      (SELECT COUNT(*) FROM fabrica_nc_acciones x WHERE x.nc_id = n.id) AS acc_total,
                                      (SELECT COUNT(*) FROM fabrica_nc_acciones x WHERE x.nc_id = n.id AND x.hecha_en IS NOT NULL) AS acc_hechas,
                                      COALESCE(NULLIF(u.nombre_completo,''), u.usuario, '') AS quien
                                 FROM fabrica_no_conformidades n LEFT JOIN produccion_ordenes o ON o.id = n.orden_id LEFT JOIN fabrica_etapas e ON e.id = n.etapa_id
                                 LEFT JOIN productos p ON p.id = n.producto_id LEFT JOIN usuarios u ON u.id = n.usuario_id
                                WHERE substr(n.fecha,1,10) >= $d AND substr(n.fecha,1,10) <= $h {(soloAbiertas ? "AND n.estado = 'ABIERTA'" : "")}
                                ORDER BY n.fecha DESC, n.id DESC", ("$d", F(desde)), ("$h", F(hasta)))
            .Select(r => new NoConformidad(Convert.ToInt64(r["id"]), r["orden_id"] != null ? Convert.ToInt64(r["orden_id"]) : null,
                r["numero"] != null ? Convert.ToInt64(r["numero"]) : null, r["etapa_id"] != null ? Convert.ToInt64(r["etapa_id"]) : null,
                Convert.ToString(r["etapa"]), r["producto_id"] != null ? Convert.ToInt64(r["producto_id"]) : null, Convert.ToString(r["producto"]),
                Convert.ToString(r["motivo"]) ?? "", Convert.ToString(r["descripcion"]) ?? "", Convert.ToDouble(r["cantidad"]),
                Convert.ToString(r["accion"]) ?? "", Convert.ToString(r["estado"]) ?? "", LeerTs(r["fecha"]),
                Convert.ToString(r["cierre"]), Convert.ToString(r["quien"]) ?? "")
            { CausaRaiz = Convert.ToString(r["causa_raiz"]) ?? "", Categoria = Convert.ToString(r["causa_categoria"]) ?? "",
              AccionesTotal = Convert.ToInt32(r["acc_total"]), AccionesHechas = Convert.ToInt32(r["acc_hechas"]),
              Eficaz = r["eficaz"] != null ? Convert.ToInt64(r["eficaz"]) == 1 : null })
            .ToList();
    }

    /// <summary>Abre (o actualiza) una no conformidad. Si viene <paramref name="fecha"/>, así queda (turno anterior).</summary>
    public static string? GuardarNoConformidad(long? id, long? ordenId, long? etapaId, long? productoId, string motivo,
        string descripcion, double cantidad, string accion, DateTime? fecha = null)
    {
        var error = GuardarNoConformidadSinAnotar(id, ordenId, etapaId, productoId, motivo, descripcion, cantidad, accion, fecha);
        if (error == null)
        {
            // Bitácora: la no conformidad abierta o cambiada.
            string que = (id is { } k && k > 0) ? "No conformidad cambiada" : "No conformidad abierta";
            BitacoraPlanta.Anotar(que, "Calidad", ordenId is { } o ? $"Orden id {o}" : "",
                $"{(motivo ?? "").Trim()} · {cantidad.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("es-CL"))} · {accion}");
        }
        return error;
    }
    private static string? GuardarNoConformidadSinAnotar(long? id, long? ordenId, long? etapaId, long? productoId, string motivo,
        string descripcion, double cantidad, string accion, DateTime? fecha)
    {
        motivo = (motivo ?? "").Trim();
        if (motivo.Length < 2) return "Elige o escribe el motivo.";
        if (cantidad < 0) return "La cantidad no puede ser negativa.";
        if (!Acciones.Any(a => a.Codigo == accion)) return "Elige qué se hizo (reproceso, merma, se aceptó o devolución).";
        using var cn = Db.Open();
        if (ordenId is { } oid && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM produccion_ordenes WHERE id = $o", ("$o", oid)) == 0) return "Esa orden no existe.";
        if (id is { } i && i > 0)
            Db.Execute(cn, @"UPDATE fabrica_no_conformidades SET orden_id = $o, etapa_id = $e, producto_id = $p, motivo = $m, descripcion = $d, cantidad = $c, accion = $a,
                                    updated_at = datetime('now','localtime') WHERE id = $i",
                ("$o", ordenId), ("$e", etapaId), ("$p", productoId), ("$m", motivo), ("$d", (descripcion ?? "").Trim()),
                ("$c", Math.Round(cantidad, 3)), ("$a", accion), ("$i", i));
        else
            Db.Execute(cn, @"INSERT INTO fabrica_no_conformidades (orden_id, etapa_id, producto_id, motivo, descripcion, cantidad, accion, estado, fecha, usuario_id)
                             VALUES ($o, $e, $p, $m, $d, $c, $a, 'ABIERTA', $f, $u)",
                ("$o", ordenId), ("$e", etapaId), ("$p", productoId), ("$m", motivo), ("$d", (descripcion ?? "").Trim()), ("$c", Math.Round(cantidad, 3)),
                ("$a", accion), ("$f", Ts(fecha ?? DateTime.Now)), ("$u", Usuario()));
        return null;
    }

    public static string? CerrarNoConformidad(long id, string cierre)
    {
        cierre = (cierre ?? "").Trim();
        if (cierre.Length < 3) return "Escribe qué se hizo para que no se repita.";
        using var cn = Db.Open();
        // Closes the case whatever its PDCA step is. EstandarizarYCerrar is the path that requires
        // verification.
        Db.Execute(cn, "UPDATE fabrica_no_conformidades SET estado = 'CERRADA', cierre = $c, updated_at = datetime('now','localtime') WHERE id = $i", ("$c", cierre), ("$i", id));
        return null;
    }

    public static void ReabrirNoConformidad(long id)
    {
        using var cn = Db.Open();
        // Only the status changes. The closing text and the verification stay as they were.
        Db.Execute(cn, "UPDATE fabrica_no_conformidades SET estado = 'ABIERTA', updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
    }

    public static void QuitarNoConformidad(long id)
    {
        using var cn = Db.Open();
        // Se borran sus acciones y se corta primero el vínculo de lo que mira hacia la no conformidad (la
        // carta de control, las desviaciones del HACCP y los ítems de auditoría): de lo contrario el borrado
        // tropezaría y la pantalla no podría quitar el caso.
        Db.Execute(cn, "DELETE FROM fabrica_nc_acciones WHERE nc_id = $i", ("$i", id));
        Db.Execute(cn, "UPDATE fabrica_spc_senales SET nc_id = NULL WHERE nc_id = $i", ("$i", id));
        Db.Execute(cn, "UPDATE fabrica_haccp_desviaciones SET nc_id = NULL WHERE nc_id = $i", ("$i", id));
        Db.Execute(cn, "UPDATE fabrica_auditoria_items SET nc_id = NULL WHERE nc_id = $i", ("$i", id));
        Db.Execute(cn, "DELETE FROM fabrica_no_conformidades WHERE id = $i", ("$i", id));
    }

    // ---- Causa (Ishikawa y los «por qué») ----------------------------------------------------

    /// <summary>
    /// La causa de una no conformidad: se manda directo a corregir la consecuencia (mueve la velocidad,
    /// carga más pasta) y la causa raíz sigue donde estaba, así que el problema vuelve —escrito en cada
    /// caso hace la historia visible: por eso va aparte de la descripción.
    /// </summary>
    public sealed record Causa(IReadOnlyList<string> Porques, string CausaRaiz, string Categoria, IReadOnlyDictionary<string, IReadOnlyList<string>> Ishikawa,
        bool? Eficaz, string Verificacion, DateTime? VerificadaEn);

    /// <summary>Texto → por-categoría. Formato <c>CODIGO|texto</c>, una línea por causa; las líneas que no
    /// siguen el formato se descartan.</summary>
    private static Dictionary<string, IReadOnlyList<string>> LeerIshikawa(string? t)
        => (t ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.Split('|', 2)).Where(p => p.Length == 2 && p[1].Trim().Length > 0)
            .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(p => p[1].Trim()).ToList());

    public static Causa CausaDe(long ncId)
    {
        using var cn = Db.Open();
        var r = Db.Query(cn, "SELECT porques, causa_raiz, causa_categoria, ishikawa, eficaz, verificacion, verificada_en FROM fabrica_no_conformidades WHERE id = $i", ("$i", ncId)).FirstOrDefault();
        if (r == null) return new Causa(Array.Empty<string>(), "", "", new Dictionary<string, IReadOnlyList<string>>(), null, "", null);
        // Blank lines are dropped, so a saved list never contains empty entries.
        var porques = (Convert.ToString(r["porques"]) ?? "").Split('\n', StringSplitOptions.None).Where(x => x.Trim().Length > 0).ToList();
        return new Causa(porques, Convert.ToString(r["causa_raiz"]) ?? "", Convert.ToString(r["causa_categoria"]) ?? "",
            LeerIshikawa(Convert.ToString(r["ishikawa"])),
            r["eficaz"] != null ? Convert.ToInt64(r["eficaz"]) == 1 : null, Convert.ToString(r["verificacion"]) ?? "",
            LeerTs(r["verificada_en"]) is var v && v > DateTime.MinValue ? v : null);
    }

    /// <summary>
    /// Guarda la causa: los «por qué» (hasta cinco), la causa raíz, el Ishikawa (categoría → alternativas)
    /// y la categoría de la causa raíz. La regla solo valida forma.
    /// </summary>
    public static string? GuardarCausa(long ncId, IReadOnlyList<string> porques, string causaRaiz, string categoria,
        IReadOnlyDictionary<string, IReadOnlyList<string>> ishikawa)
    {
        categoria ??= "";
        if (categoria.Length > 0 && Categorias6M.All(c => c.Codigo != categoria)) return "Elige la categoría de la causa (mano de obra, máquina, método…).";
        // Newlines are replaced because the list is stored one item per line. Blank entries are
        // removed and at most five are kept.
        var p = porques.Select(x => (x ?? "").Replace("\n", " ").Trim()).Where(x => x.Length > 0).Take(5).ToList();
        // Categories outside the six are dropped. '|' inside a cause becomes '/' so that
        // LeerIshikawa can still split the line.
        var texto = string.Join("\n", ishikawa.Where(k => Categorias6M.Any(c => c.Codigo == k.Key)).SelectMany(k =>
            k.Value.Select(v => (v ?? "").Replace("|", "/").Replace("\n", " ").Trim()).Where(v => v.Length > 0).Select(v => $"{k.Key}|{v}")));
        using var cn = Db.Open();
        // Zero rows affected means the id does not exist.
        return Db.Execute(cn, @"UPDATE fabrica_no_conformidades SET porques = $p, causa_raiz = $c, causa_categoria = $k, ishikawa = $i,
                                        updated_at = datetime('now','localtime') WHERE id = $id",
            ("$p", string.Join("\n", p)), ("$c", (causaRaiz ?? "").Trim()), ("$k", categoria), ("$i", texto), ("$id", ncId)) == 0
            ? "La no conformidad ya no existe." : null;
    }

    /// <summary>Una acción de la no conformidad: qué se va a hacer, quién se compromete y para cuándo.</summary>
    public sealed record AccionNc(long Id, string Accion, string Responsable, DateTime? Compromiso, DateTime? HechaEn)
    {
        public bool Hecha => HechaEn.HasValue;
        /// <summary>Comprometida, no hecha y con la fecha ya pasada: es lo que revisa el jefe de planta.</summary>
        public bool Atrasada => !Hecha && Compromiso is { } c && c.Date < DateTime.Today;
    }

    public static List<AccionNc> AccionesDe(long ncId)
    {
        using var cn = Db.Open();
        return Db.Query(cn, "SELECT id, accion, responsable, compromiso, hecha_en FROM fabrica_nc_acciones WHERE nc_id = $n ORDER BY id", ("$n", ncId))
            .Select(r => new AccionNc(Convert.ToInt64(r["id"]), Convert.ToString(r["accion"]) ?? "", Convert.ToString(r["responsable"]) ?? "",
                LeerTs(r["compromiso"]) is var c && c > DateTime.MinValue ? c : null,
                LeerTs(r["hecha_en"]) is var h && h > DateTime.MinValue ? h : null)).ToList();
    }

    /// <summary>
    /// Marca la no conformidad como cambiada. Con <paramref name="replanifica"/>, además borra la verificación
    /// anterior: una acción nueva deja sin valor el resultado que se había medido.
    /// </summary>
    private static void Tocar(SqliteConnection cn, long ncId, bool replanifica = false)
        => Db.Execute(cn, "UPDATE fabrica_no_conformidades SET " + (replanifica ? "eficaz = NULL, verificacion = '', verificada_en = NULL, " : "")
            + "updated_at = datetime('now','localtime') WHERE id = $i", ("$i", ncId));

    public static string? AgregarAccion(long ncId, string accion, string? responsable, DateTime? compromiso)
    {
        accion = (accion ?? "").Trim();
        if (accion.Length < 3) return "Escribe qué se va a hacer.";
        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_no_conformidades WHERE id = $i", ("$i", ncId)) == 0) return "La no conformidad ya no existe.";
        Db.Execute(cn, "INSERT INTO fabrica_nc_acciones (nc_id, accion, responsable, compromiso) VALUES ($n, $a, $r, $c)",
            ("$n", ncId), ("$a", accion), ("$r", (responsable ?? "").Trim()), ("$c", compromiso is { } c ? F(c) : null));
        // A new action makes any earlier verification obsolete, so eficaz, the comment and the
        // date are cleared.
        Tocar(cn, ncId, replanifica: true);
        return null;
    }

    public static void MarcarAccion(long accionId, bool hecha, DateTime? cuando = null)
    {
        using var cn = Db.Open();
        long ncId = Db.Scalar<long>(cn, "SELECT nc_id FROM fabrica_nc_acciones WHERE id = $i", ("$i", accionId));
        Db.Execute(cn, "UPDATE fabrica_nc_acciones SET hecha_en = $h, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$h", hecha ? Ts(cuando ?? DateTime.Now) : null), ("$i", accionId));
        // Marking or unmarking an action only touches updated_at and keeps the verification. An
        // action id that is not found reads as 0, and then nothing is touched.
        if (ncId > 0) Tocar(cn, ncId);
    }

    public static void QuitarAccion(long accionId)
    {
        using var cn = Db.Open();
        long ncId = Db.Scalar<long>(cn, "SELECT nc_id FROM fabrica_nc_acciones WHERE id = $i", ("$i", accionId));
        Db.Execute(cn, "DELETE FROM fabrica_nc_acciones WHERE id = $i", ("$i", accionId));
        // Removing an action also keeps the verification.
        if (ncId > 0) Tocar(cn, ncId);
    }

    // ---- Eficacia y estandarización -------------------------------------------------------------

    /// <summary>
    /// Reincidencias del mismo motivo (y de la misma etapa, si la tiene) después de la última acción hecha
    /// de esta no conformidad: la señal de que la acción no fue eficaz. Devuelve además la fecha de esa
    /// acción y los días que pasaron desde entonces. Mientras queden acciones sin hacer, no se cuenta nada.
    /// </summary>
    public static (DateTime? ultima, int reincidencias, int diasDesde) Reincidencias(long ncId, DateTime? hoy = null)
    {
        using var cn = Db.Open();
        var nc = Db.Query(cn, "SELECT motivo, etapa_id FROM fabrica_no_conformidades WHERE id = $i", ("$i", ncId)).FirstOrDefault();
        // While any action is pending, the result is (null, 0, 0).
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_nc_acciones WHERE nc_id = $i AND hecha_en IS NULL", ("$i", ncId)) > 0) return (null, 0, 0);
        var ultima = LeerTs(Db.Scalar<string>(cn, "SELECT MAX(hecha_en) FROM fabrica_nc_acciones WHERE nc_id = $i", ("$i", ncId)));
        if (nc == null || ultima == DateTime.MinValue) return (null, 0, 0);
        // A repeat has the same motive, ignoring case, and a later date than the last completed
        // action. When this case has no stage, it matches every stage.
        long n = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_no_conformidades WHERE id <> $i AND lower(motivo) = lower($m)\n                                           AND ($e IS NULL OR etapa_id = $e) AND fecha > $d",
            ("$i", ncId), ("$m", nc["motivo"]), ("$e", nc["etapa_id"]), ("$d", Ts(ultima)));
        // Whole days, rounded down and never negative. A reference date before the last action
        // gives 0.
        return (ultima, (int)n, Math.Max(0, (int)((hoy ?? DateTime.Now) - ultima).TotalDays));
    }

    /// <summary>
    /// Verificación: ¿la acción funcionó? No se cierra el caso «porque ya se hizo»: se mide si el
    /// problema sigue apareciendo. Exige al menos una acción y que todas estén hechas.
    /// </summary>
    public static string? VerificarNc(long ncId, bool eficaz, string comentario)
    {
        using var cn = Db.Open();
        var total = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_nc_acciones WHERE nc_id = $i", ("$i", ncId));
        var pend = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_nc_acciones WHERE nc_id = $i AND hecha_en IS NULL", ("$i", ncId));
        // Verification requires at least one action, and all of them done.
        if (total == 0) return "Primero planifica al menos una acción.";
        if (pend > 0) return "Todavía hay acciones sin hacer: márcalas como hechas antes de verificar.";
        Db.Execute(cn, "UPDATE fabrica_no_conformidades SET eficaz = $e, verificacion = $v, verificada_en = $t, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$e", eficaz ? 1 : 0), ("$v", (comentario ?? "").Trim()), ("$t", Ts(DateTime.Now)), ("$i", ncId));
        return null;
    }

    /// <summary>
    /// Estandarizar y cerrar: una sola acción. Deja en el cierre la causa raíz (con su categoría), las
    /// acciones que sí funcionaron, cuándo se verificó y el estándar que queda, para no tener que rehacer
    /// el análisis del mismo problema: eso se pagó una vez, en esta no conformidad.
    /// </summary>
    public static string? EstandarizarYCerrar(long ncId, string estandar)
    {
        var c = CausaDe(ncId);
        // Only a case verified as effective can be standardized.
        if (c.Eficaz != true) return "Primero verifica que la acción funcionó.";
        var acciones = AccionesDe(ncId);
        string cierre = "Causa raíz: " + (c.CausaRaiz.Length > 0 ? c.CausaRaiz : "—")
            + (c.Categoria.Length > 0 ? " (" + Categorias6M.First(k => k.Codigo == c.Categoria).Nombre + ")" : "")
            + ". Acciones: " + string.Join("; ", acciones.Select(a => a.Accion))
            + $". Verificado que funcionó el {c.VerificadaEn:dd-MM-yyyy}"
            + ((estandar ?? "").Trim().Length > 0 ? ". Queda como estándar: " + estandar.Trim() : "") + ".";
        // The closing text is built from the stored cause and actions at this moment.
        return CerrarNoConformidad(ncId, cierre);
    }

    /// <summary>
    /// <b>Causas</b>: cuántas no conformidades del período tienen su causa en cada una de las seis
    /// categorías, de la más frecuente a la menos.
    /// </summary>
    public static List<(string Grupo, int N)> CausasPorCategoria(DateTime desde, DateTime hasta)
        => NoConformidades(desde, hasta) is var all
           ? all.Where(n => n.Categoria.Length > 0)
                .GroupBy(n => n.Categoria).Select(g => (Categorias6M.FirstOrDefault(c => c.Codigo == g.Key).Nombre ?? g.Key, g.Count()))
                .OrderByDescending(x => x.Item2).ToList()
           : new();

    /// <summary>
    /// Pareto de desvíos del período, en dos miradas: las cantidades de las no conformidades por motivo,
    /// o cuántas veces se repitió cada motivo junto con cuántas veces se rechazó cada punto de control.
    /// Acumula el % para ver la «vital few» que concentra el 80%.
    /// </summary>
    public sealed record BarraPareto(string Motivo, double Valor, double PctAcumulado);

    public static List<BarraPareto> Pareto(DateTime desde, DateTime hasta, bool porCantidad)
    {
        var nc = NoConformidades(desde, hasta);
        // Counts rejected inspections per control, inside the same 2000-row cap as Inspecciones.
        var porConteo = Inspecciones(desde, hasta).Where(i => !i.Aprobado)
            .GroupBy(i => "Rechazo: " + i.Punto).Select(g => (g.Key, (double)g.Count()));
        var porMotivo = nc.GroupBy(n => n.Motivo).Select(g => (g.Key, porCantidad ? g.Sum(x => x.Cantidad) : g.Count()));
        // Rejected inspections have no quantity, so they only take part in the count view.
        var rechazos = porCantidad ? Enumerable.Empty<(string, double)>() : porConteo;
        // Items with zero are left out, so an empty period gives an empty list.
        var todos = porMotivo.Concat(rechazos).Where(x => x.Item2 > 0).OrderByDescending(x => x.Item2).ToList();
        double total = todos.Sum(x => x.Item2), acum = 0;
        // Example: values 6, 3 and 1 give cumulative shares of 60%, 90% and 100%.
        return todos.Select(x => { acum += x.Item2; return new BarraPareto(x.Item1, x.Item2, total > 0 ? acum / total * 100 : 0); }).ToList();
    }

    // ---- Carta de control (SPC) ---------------------------------------------------------------

    /// <summary>Una medida sobre la serie, con el dato fuera de especificación si cayó afuera.</summary>
    public sealed record CartaControl(string Punto, string Unidad, IReadOnlyList<(DateTime Fecha, double Valor, long Numero)> Valores,
        double Promedio, double LimiteInferior, double LimiteSuperior, double? Minimo, double? Maximo)
    {
        /// <summary>Puntos fuera de la banda de control (±3σ) y puntos fuera de especificación, para resumir.</summary>
        public int FueraDeControl => Valores.Count(v => v.Valor < LimiteInferior - 1e-9 || v.Valor > LimiteSuperior + 1e-9);
        public int FueraDeRango => Valores.Count(v => (Minimo is { } a && v.Valor < a - 1e-9) || (Maximo is { } b && v.Valor > b + 1e-9));
    }

    /// <summary>
    /// La serie de un punto de control de medida, con la línea media y la banda de control (media ± 3 σ
    /// de las propias medidas, estimada sobre muestra: hay productos con pocas medidas). Da la
    /// curva-base sobre la que se tomaron las acciones correctivas —y sobre la que se ve, al volver a
    /// auditar, si se sostienen.
    /// </summary>
    public static CartaControl? Carta(long puntoId, DateTime desde, DateTime hasta)
    {
        var p = Puntos(soloActivos: false).FirstOrDefault(x => x.Id == puntoId);
        if (p == null || !p.EsMedida) return null;
        var vals = Inspecciones(desde, hasta, null, puntoId)
            .Where(i => i.Valor != null).OrderBy(i => i.Fecha).Select(i => (i.Fecha, i.Valor!.Value, i.Numero)).ToList();
        // With no values, the average and limits are 0 and only the specification limits are
        // meaningful.
        if (vals.Count == 0) return new CartaControl(p.Nombre, p.Unidad, vals, 0, 0, 0, p.Minimo, p.Maximo);
        double prom = vals.Average(v => v.Value);
        // Sample standard deviation, dividing by n - 1. With a single value σ is 0, so both
        // control limits equal that value.
        double sigma = vals.Count > 1 ? Math.Sqrt(vals.Sum(v => Math.Pow(v.Value - prom, 2)) / (vals.Count - 1)) : 0;
        return new CartaControl(p.Nombre, p.Unidad, vals, prom, prom - 3 * sigma, prom + 3 * sigma, p.Minimo, p.Maximo);
    }

    // ---- Capacidad del proceso (Cp/Cpk) ------------------------------------------------------

    /// <summary>
    /// Capacidad de un control medido: cuánta variación natural tiene frente a la banda de
    /// especificación. <see cref="Cp"/> mira solo la dispersión; <see cref="Cpk"/> además
    /// castiga por estar corrido hacia un lado. Sobre σ estimada de las medidas del período (muestra).
    /// </summary>
    public sealed record CapacidadProceso(long PuntoId, string Punto, string Etapa, string Unidad, int N, double Media, double Sigma,
        double? Minimo, double? Maximo)
    {
        /// <summary>
        /// Cp needs both limits and some variation. Example: limits 4.1 to 4.9 and σ 0.1 give 0.8 /
        /// 0.6 = 1.33.
        /// </summary>
        public double? Cp => Minimo is { } a && Maximo is { } b && Sigma > 0 ? (b - a) / (6 * Sigma) : null;
        public double? Cpk
        {
            get
            {
                if (Sigma <= 0 || (Minimo == null && Maximo == null)) return null;
                var partes = new List<double>();
                // Cpk takes the closer side. Example: mean 4.6, limits 4.1 to 4.9, σ 0.1 give
                // min(1.0, 1.67) = 1.0. With only one limit, only that side counts.
                if (Maximo is { } b) partes.Add((b - Media) / (3 * Sigma));
                if (Minimo is { } a) partes.Add((Media - a) / (3 * Sigma));
                return partes.Min();
            }
        }
        /// <summary>Pocas medidas es un indicio; a partir de <see cref="MinimoConfiable"/> el número se lee.</summary>
        public const int MinimoConfiable = 25;
        /// <summary>
        /// A case is flagged as off-centre when Cp is more than 0.3 above Cpk. Example: Cp 1.33
        /// with Cpk 1.0 gives "Justo · descentrado".
        /// </summary>
        public string Lectura => N < 2 ? "Faltan medidas"
            : Cpk is not { } k ? "Sin variación o sin tolerancia"
            : (k >= 1.33 ? "Capaz" : k >= 1 ? "Justo" : "No capaz")
                + (Cp is { } p && p - k > 0.3 ? " · descentrado" : "") + (N < MinimoConfiable ? " · pocas medidas" : "");
    }

    /// <summary>La capacidad de un control en el período, o null si no tiene tolerancia o medidas suficientes.</summary>
    public static CapacidadProceso? Capacidad(long puntoId, DateTime desde, DateTime hasta)
        => Capacidades(desde, hasta).FirstOrDefault(c => c.PuntoId == puntoId);

    /// <summary>
    /// La capacidad de cada control medido que tiene tolerancia y al menos dos medidas en el período,
    /// del menos capaz al más capaz (los que no se pueden calcular van al final).
    /// </summary>
    public static List<CapacidadProceso> Capacidades(DateTime desde, DateTime hasta)
    {
        var medidas = Inspecciones(desde, hasta).Where(i => i.Valor != null)
            .GroupBy(i => i.PuntoId).ToDictionary(g => g.Key, g => g.Select(i => i.Valor!.Value).ToList());
        var lista = new List<CapacidadProceso>();
        foreach (var p in Puntos(soloActivos: false).Where(p => p.EsMedida && (p.Minimo != null || p.Maximo != null)))
        {
            // At least two values are needed for a sample σ.
            if (!medidas.TryGetValue(p.Id, out var vals) || vals.Count < 2) continue;
            double media = vals.Average();
            double sigma = Math.Sqrt(vals.Sum(x => Math.Pow(x - media, 2)) / (vals.Count - 1));
            lista.Add(new CapacidadProceso(p.Id, p.Nombre, p.Etapa, p.Unidad, vals.Count, media, sigma, p.Minimo, p.Maximo));
        }
        // A null Cpk sorts as MaxValue, so those controls go last.
        return lista.OrderBy(c => c.Cpk ?? double.MaxValue).ToList();
    }

    // ---- Primera pasada (FPY) ----------------------------------------------------------------

    public sealed record FpyEtapa(long EtapaId, string Etapa, string Color, double Pasaron, double ConProblema)
    {
        /// <summary>% sin problemas que pasaron esta etapa a la primera. Null si nada pasó por ella.</summary>
        public double? Fpy => Pasaron > 0 ? Math.Max(0, (Pasaron - Math.Min(Pasaron, ConProblema)) / Pasaron) : null;
    }

    public sealed record FpyResumen(double Producido, double ConProblema, IReadOnlyList<FpyEtapa> Etapas)
    {
        /// <summary>El primer intento del trabajo: lo que no tuvo NINGÚN problema, de lo que se produjo.</summary>
        public double? Fpy => Producido > 0 ? Math.Max(0, (Producido - Math.Min(Producido, ConProblema)) / Producido) : null;
        /// <summary>FPY encadenado: solo el que pasa todas las etapas — lo que el proceso entrega de una sola vez.</summary>
        public double? Encadenado
        {
            get
            {
                var conDatos = Etapas.Where(e => e.Fpy != null).ToList();
                // The chained FPY multiplies the stages that have data. Example: 0.9 and 0.8 give
                // 0.72.
                return conDatos.Count == 0 ? null : conDatos.Aggregate(1d, (a, e) => a * e.Fpy!.Value);
            }
        }
    }

    /// <summary>
    /// <b>First Pass Yield</b> real: de las órdenes del período, cuáles pasaron cada etapa SIN que nadie
    /// les hiciera nada (sin retrabajo, sin merma, sin devolución). Es la pregunta que más pesa en el informe
    /// de Mejora Continua —«se produce bien o hay que pasar varias veces por lo mismo»— y hasta ahora
    /// solo se podía responder punto por punto.
    /// </summary>
    public static FpyResumen Fpy(DateTime desde, DateTime hasta)
    {
        using var cn = Db.Open();
        // Producido (kg) de cada orden cerrada en el período: es el «100%» contra el que mide el FPY.
        var ordenes = Db.Query(cn, @"SELECT o.id, IFNULL(SUM(d.cantidad_producida),0) AS prod FROM produccion_ordenes o
                                       JOIN produccion_ordenes_detalle d ON d.orden_id = o.id
                                      WHERE IFNULL(o.borrado,0) = 0 AND o.estado = 'TERMINADO' AND substr(o.fecha,1,10) >= $d AND substr(o.fecha,1,10) <= $h
                                      GROUP BY o.id", ("$d", F(desde)), ("$h", F(hasta)))
            .ToDictionary(r => Convert.ToInt64(r["id"]), r => Convert.ToDouble(r["prod"]));
        // With no finished orders, there are zeros and no stages, so both FPY values are null.
        if (ordenes.Count == 0) return new FpyResumen(0, 0, System.Array.Empty<FpyEtapa>());

        // No conformidades que se resolvieron tocando la orden: reproceso, merma o devolución (lo que se
        // aceptó igual no cuenta). Cada orden cuenta por la cantidad con que se resolvió, acotada a lo producido.
        string ocurrInList = string.Join(",", ordenes.Keys);
        var conProblema = Db.Query(cn, $@"SELECT orden_id, etapa_id, SUM(cantidad) AS c FROM fabrica_no_conformidades
                                  WHERE orden_id IN ({ocurrInList}) AND accion IN ({AccionesConProblema}) GROUP BY orden_id, etapa_id");
        // Each order counts its problem amount across all stages, capped at what it produced.
        // Example: 120 kg reported on a 100 kg order counts as 100.
        double prob = conProblema.GroupBy(r => Convert.ToInt64(r["orden_id"]))
            .Sum(g => Math.Min(ordenes[g.Key], g.Sum(r => Convert.ToDouble(r["c"]))));

        // Por etapa: lo que pasó y lo que no pasó sin tocarse, del total de la orden.
        var avance = Db.Query(cn, $@"SELECT a.etapa_id, a.orden_id FROM fabrica_avance a WHERE a.orden_id IN ({ocurrInList}) AND a.estado = 'TERMINADA'");
        var etapas = FabricaService.Etapas(cn, false);
        var filas = new List<FpyEtapa>();
        foreach (var e in etapas)
        {
            var ordenesEtapa = avance.Where(r => Convert.ToInt64(r["etapa_id"]) == e.Id).Select(r => Convert.ToInt64(r["orden_id"])).Distinct().ToList();
            if (ordenesEtapa.Count == 0) continue;
            // A stage is measured against the full production of each finished order that
            // completed it.
            double producido = ordenesEtapa.Sum(o => ordenes[o]);
            // Problem rows without a stage count only in the overall figure. A stage's amount sums
            // every order in the period that has a problem at that stage.
            double problema = conProblema.Where(r => r["etapa_id"] != null && Convert.ToInt64(r["etapa_id"]) == e.Id).Sum(r => Convert.ToDouble(r["c"]));
            filas.Add(new FpyEtapa(e.Id, e.Nombre, e.Color, producido, Math.Min(producido, problema)));
        }
        // Stages with no FPY sort as 1, next to the clean ones and after all stages that had
        // problems.
        return new FpyResumen(ordenes.Values.Sum(), prob, filas.OrderBy(x => x.Fpy ?? 1).ToList());
    }

    /// <summary>
    /// Resumen del período: cuántas inspecciones se hicieron y cuántas salieron aprobadas.
    /// </summary>
    public static (int Total, int Aprobadas) Resumen(DateTime desde, DateTime hasta)
    {
        using var cn = Db.Open();
        var r = Db.Query(cn, @"SELECT COUNT(*) AS t, IFNULL(SUM(CASE WHEN i.aprobado = 1 THEN 1 ELSE 0 END),0) AS a
                                FROM fabrica_inspecciones i JOIN fabrica_calidad_puntos p ON p.id = i.punto_id JOIN produccion_ordenes o ON o.id = i.orden_id
                               WHERE substr(i.fecha,1,10) >= $d AND substr(i.fecha,1,10) <= $h",
            ("$d", F(desde)), ("$h", F(hasta))).First();
        return (Convert.ToInt32(r["t"]), Convert.ToInt32(r["a"]));
    }
}
