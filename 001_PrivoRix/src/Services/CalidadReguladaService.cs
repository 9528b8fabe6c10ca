using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Calidad regulada de la planta. Cuatro piezas que en las auditorías siempre piden y que
/// en los archivos aparecen sueltas o olvidadas:
/// (a) la <b>firma electrónica</b> de los certificados, con la clave del mismo usuario y un <b>sello
/// de verificación</b> (la huella de lo firmado) que queda guardado junto a la firma;
/// (b) el <b>plan de control en una hoja</b>, armado solo del AMFE, el camino y la maestra de controles;
/// (c) los <b>PPAP AIAG por nivel</b>, con la evidencia tomada de la planta y la firma al final;
/// (d) el <b>estudio de repetibilidad y reproducibilidad (MSA / GRR)</b>, por el método de medias y rangos
/// con las constantes tabuladas (K1 para el rango promedio de las repeticiones · K2 para la amplitud de
/// las medias · K3 según la cantidad de piezas).
///
/// La firma se hace siempre con la clave del usuario que firma: la sesión sola no basta.</summary>
public static class CalidadReguladaService
{
    /// <summary>La frase que escribe y firma el proveedor en su certificado de envío (PSW).</summary>
    public const string SignificadoPsw = "Certifico que las muestras representan la producción y que se cumplen todos los requisitos del cliente";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    // ---------------------------------------------------------------------------------------------
    // Firma electrónica — el mecanismo que usa todo esto
    // ---------------------------------------------------------------------------------------------

    /// <summary>Una firma guardada: quién firmó, qué significa y cuándo, con su sello.</summary>
    public sealed record Firma(long Id, string Entidad, string Referencia, string Significado, string Usuario,
        string Nombre, DateTime Ts, string Sello)
    {
        public string Texto => $"Firmado por {Nombre} ({Usuario}) el {Ts:dd-MM-yyyy HH:mm}: «{Significado}»";
    }

    /// <summary>Huella de lo firmado. Une entidad · id · significado · usuario · fecha · texto: si después
    /// alguien cambia el certificado, la huella ya no cuadra (la firma queda visiblemente rota).</summary>
    private static string SelloFirma(string entidad, string referencia, string significado, string usuario, string ts, string contenido)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8
               .GetBytes(string.Join('\u001f', entidad, referencia, significado, usuario, ts, contenido)))).ToLowerInvariant();

    /// <summary>Firmar es certificar: identifica a quien firma y deja escrito qué se firma y cuándo.
    /// La clave es obligatoria porque es el usuario de siempre (no se crean cuentas nuevas para esto).</summary>
    public static (Firma? Firma, string? Error) Firmar(string entidad, string referencia, string significado,
        string contenido, string usuario, string clave, string flag)
    {
        // A non-null return is the error text. The signature is refused before anything is read or
        // written.
        var quien = Auth.VerificarPermiso(usuario, clave, flag);
        if (quien != null) return (null, quien);
        string nombre;
        using (var db = Db.Open())
            nombre = Db.Scalar<string>(db, "SELECT IFNULL(NULLIF(TRIM(nombre_completo),''), usuario) FROM usuarios WHERE usuario = $u AND borrado = 0",
                         ("$u", usuario.Trim())) ?? usuario.Trim();
        // The timestamp is formatted once with invariant culture. The same string feeds the seal,
        // the stored row and the returned DateTime, so recomputing the seal later from the stored
        // ts matches.
        var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv);
        // The seal uses the trimmed user name, the same value stored in the row, so verification
        // recomputes from identical inputs.
        var sello = SelloFirma(entidad, referencia, significado, usuario.Trim(), ts, contenido);
        using var conn = Db.Open();
        Db.Execute(conn,
            @"INSERT INTO fabrica_firmas (entidad, referencia, significado, usuario, nombre, ts, contenido, sello)
              VALUES ($e, $r, $s, $u, $n, $t, $c, $se)",
            ("$e", entidad), ("$r", referencia), ("$s", significado), ("$u", usuario.Trim()), ("$n", nombre),
            ("$t", ts), ("$c", contenido), ("$se", sello));
        var id = Db.LastInsertId(conn);
        BitacoraPlanta.Anotar("Firmó electrónicamente", entidad, referencia, significado, nombre);
        return (new Firma(id, entidad, referencia, significado, usuario.Trim(), nombre, DateTime.ParseExact(ts, "yyyy-MM-dd HH:mm:ss", Inv), sello), null);
    }

    /// <summary>Una firma por su id. <c>intacta</c> dice si la huella todavía cuadra
    /// (es decir, nadie cambió el certificado después de firmado).</summary>
    public static Firma? FirmaPorId(long id, out bool intacta)
    {
        // Stays false when the id is not found.
        intacta = false;
        using (var conn = Db.Open())
        {
            var r = Db.Query(conn, "SELECT * FROM fabrica_firmas WHERE id = $i", ("$i", id)).FirstOrDefault();
            if (r == null) return null;
            var ts = Convert.ToString(r["ts"]) ?? "";
            // The seal is recomputed from the stored columns. Any later edit to entity, reference,
            // meaning, user, ts or contenido makes intacta false. nombre is not part of the seal.
            intacta = SelloFirma(Convert.ToString(r["entidad"]) ?? "", Convert.ToString(r["referencia"]) ?? "",
                Convert.ToString(r["significado"]) ?? "", Convert.ToString(r["usuario"]) ?? "", ts,
                Convert.ToString(r["contenido"]) ?? "") == Convert.ToString(r["sello"]);
            return new Firma(id, Convert.ToString(r["entidad"]) ?? "", Convert.ToString(r["referencia"]) ?? "",
                Convert.ToString(r["significado"]) ?? "", Convert.ToString(r["usuario"]) ?? "",
                Convert.ToString(r["nombre"]) ?? "",
                DateTime.ParseExact(ts, "yyyy-MM-dd HH:mm:ss", Inv),
                Convert.ToString(r["sello"]) ?? "");
        }
    }

    // ---------------------------------------------------------------------------------------------
    // Plan de control — la hoja que pide el cliente, armada sola con lo que ya está cargado
    // ---------------------------------------------------------------------------------------------

    /// <summary>Una fila del plan de control: el paso del camino, la característica, su clase, su control
    /// y el plan de reacción. Lo que falta queda vacío: el plan no lo inventa, lo deja visible para completarlo.</summary>
    public sealed record FilaPlan(int Paso, string Etapa, string Maquina, string Caracteristica, string Clase,
        string Especificacion, string Metodo, string Muestra, string Frecuencia, string Registro, string Reaccion);

    /// <summary>El plan de control de un camino, ordenado como el proceso. Sale del camino (etapas y sus
    /// controles), de la maestra de controles (clase, método, instrumento) y del AMFE de cada etapa
    /// (la gravedad y la acción que se toma).</summary>
    public static List<FilaPlan> PlanDeControl(long perfilId)
    {
        var pasos = EditorProcesoService.Pasos(perfilId);
        var productos = PerfilesFabricaService.ProductosDe(perfilId).Select(p => p.ProductoId).ToHashSet();
        // AMFE entries without a product apply to every route. Others apply only when their
        // product belongs to this profile.
        var amef = AmfeService.Lista().Where(a => !a.ProductoId.HasValue || productos.Contains(a.ProductoId.Value)).ToList();
        var instr = InstrumentosService.Lista().ToDictionary(i => i.Id, i => i.Nombre);
        var ctrl = CalidadService.Puntos(null, true).ToDictionary(p => p.Id);
        var filas = new List<FilaPlan>();
        var n = 0;
        foreach (var paso in pasos)
        {
            // The step number counts route steps, not rows. Every control of one step shares the
            // same Paso.
            n++;
            var etapa = paso.Centro?.Nombre ?? "";
            var malas = amef.Where(a => a.EtapaId == paso.Etapa.Id).ToList();
            if (paso.Controles.Count == 0)
                filas.Add(new FilaPlan(n, paso.Etapa.Nombre, etapa, "— (sin control definido)",
                    malas.Any(a => a.S >= 9) ? "Revisar: AMFE grave" : "", "", "", "", "", "", ""));
            else
                foreach (var ct in paso.Controles)
                {
                    // Prefers the master control definition (class, instrument, sampling). It
                    // falls back to the step's own copy when the id is absent from the master
                    // list.
                    var c = ctrl.GetValueOrDefault(ct.Id) ?? ct;
                    // A characteristic is critical if it is a PCC, or if an AMFE entry of severity
                    // 9 or more names it in its failure mode or control text. The match is a
                    // case-insensitive substring.
                    var critico = c.EsPcc || malas.Any(a => a.S >= 9 && (a.Modo.Contains(c.Nombre, StringComparison.OrdinalIgnoreCase)
                                  || a.Control.Contains(c.Nombre, StringComparison.OrdinalIgnoreCase)));
                    // "Especial" applies to every control of the step whenever any AMFE entry
                    // there has severity 7 or more. It is not matched by name, unlike the critical
                    // test.
                    var especial = !critico && malas.Any(a => a.S >= 7);
                    var espec = c.EsMedida ? c.RangoTxt : "Sí / No (aspecto o verificación)";
                    var metodo = c.InstrumentoId is long ii && instr.TryGetValue(ii, out var nom) ? nom : (c.EsMedida ? "Medición (definir instrumento)" : "Visual / verificación");
                    var muestra = c.PiezasMuestra > 0 ? $"{c.PiezasMuestra} pieza(s)" : "Según el lote (Z1.4, nivel II)";
                    var frec = c.CadaNOrdenes > 1 ? $"1 de cada {c.CadaNOrdenes} órdenes" : "Cada orden";
                    // Non-PCC controls take the first matching AMFE action that is not empty.
                    // Otherwise they use the generic rework reaction. PCC controls always get the
                    // fixed HACCP reaction.
                    var reac = !c.EsPcc
                        ? (malas.FirstOrDefault(a => a.Accion.Length > 0 && (a.Modo.Contains(c.Nombre, StringComparison.OrdinalIgnoreCase)
                            || a.Control.Contains(c.Nombre, StringComparison.OrdinalIgnoreCase)))?.Accion ?? "Repetir la etapa (reproceso) y abrir una no conformidad")
                        : "Retener el producto, abrir la desviación (HACCP) y corregir antes de seguir";
                    filas.Add(new FilaPlan(n, paso.Etapa.Nombre, etapa, c.Nombre, critico ? "Crítica" : (especial ? "Especial" : ""),
                        espec, metodo, muestra, frec, "Inspección en Torrenex (por orden)", reac));
                }
        }
        return filas;
    }

    public static void PlanDeControlExcel(long perfilId, string ruta)
    {
        // The column order must match the header array passed to Xlsx.Guardar below.
        var filas = PlanDeControl(perfilId).Select(f => (IReadOnlyList<object?>)new object?[]
        { f.Paso, f.Etapa, f.Maquina, f.Caracteristica, f.Clase, f.Especificacion, f.Metodo, f.Muestra, f.Frecuencia, f.Registro, f.Reaccion }).ToList();
        Xlsx.Guardar(ruta, "Plan de control",
            new[] { "Paso", "Etapa", "Máquina o puesto", "Característica", "Clase", "Especificación",
                    "Método o instrumento", "Muestra", "Frecuencia", "Registro", "Plan de reacción" }, filas);
    }

    // ---------------------------------------------------------------------------------------------
    // Estudio de repetibilidad y reproducibilidad (MSA / GRR)
    // ---------------------------------------------------------------------------------------------

    /// <summary>El resultado del estudio. <c>PctGrr</c> = 100 · R&amp;R ÷ variación total (regla: bajo 10 % el
    /// instrumento es aceptable; hasta 30 % condicional; más de 30 % no sirve). <c>Ndc</c> = categorías distintas
    /// que el estudio distingue entre sí (≥ 5 es bueno).</summary>
    public sealed record ResultadoMsa(double Ev, double Av, double Grr, double Pv, double Tv,
        double PctEv, double PctAv, double PctGrr, double PctPv, double Ndc, double? PctTolerancia)
    {
        /// <summary>
        /// "Aceptable" needs both %GRR under 10 and ndc of at least 5. A low %GRR with too few
        /// categories falls to "Condicional". Lectura switches on these exact strings.
        /// </summary>
        public string Veredicto => PctGrr < 10 && Ndc >= 5 ? "Aceptable" : PctGrr <= 30 ? "Condicional" : "No aceptable";
        public string Lectura => Veredicto switch
        {
            "Aceptable" => "El instrumento mide bien: la variación de la medición es chica frente a la de las piezas.",
            "Condicional" => "Sirve con cuidado: la medición se lleva una parte importante de la variación. Revisa el método, la capacitación o el instrumento.",
            _ => "No sirve para esta característica: se mide más el error del instrumento o de las personas que las piezas."
        };
    }

    /// <summary>Un estudio ya guardado.</summary>
    public sealed record EstudioMsa(long Id, long? InstrumentoId, string Instrumento, long? PuntoId, string Caracteristica,
        DateTime Fecha, string Operadores, int Piezas, int Repeticiones, double? PctGrr, double? Ndc, string Resultado, string Responsable, string Datos);

    // Constantes tabuladas del método media-rango (AIAG): K1 según las repeticiones, K2 según las personas,
    // K3 según las piezas.
    private static readonly Dictionary<int, double> K1 = new() { [2] = 0.8862, [3] = 0.5908 };
    private static readonly Dictionary<int, double> K2 = new() { [2] = 0.7071, [3] = 0.5231 };
    private static readonly Dictionary<int, double> K3 = new() { [2] = 0.7071, [3] = 0.5231, [4] = 0.4467, [5] = 0.4030, [6] = 0.3742, [7] = 0.3534, [8] = 0.3375, [9] = 0.3249, [10] = 0.3146 };

    /// <summary>Calcula el estudio a partir de los datos tomados en planta, en la forma
    /// <c>datos[persona][pieza][repeticion]</c>. Método media-rango (AIAG): EV = media de los rangos de las
    /// repeticiones &#215; K1, AV = la parte de la variación entre personas que no es EV, R&amp;R = la raíz de
    /// sus cuadrados, PV según la amplitud de las medias de las piezas &#215; K3.</summary>
    public static (ResultadoMsa? R, string? Error) CalcularMsa(double[][][] datos, double? tolerancia = null)
    {
        var nP = datos.Length;                       // personas
        // Only 2 or 3 persons are accepted because K2 is tabulated only for those counts.
        if (nP is < 2 or > 3) return (null, "El estudio necesita 2 o 3 personas que midan.");
        var n = datos[0].Length;                     // piezas
        // The part count must have a K3 entry, so it stays within 2 to 10.
        if (n is < 2 or > 10) return (null, "El estudio necesita entre 2 y 10 piezas.");
        var r = datos[0][0].Length;                  // repeticiones
        if (r is < 2 or > 3) return (null, "Cada pieza se mide 2 o 3 veces por persona.");
        // Every person must have the same n parts and every part the same r readings. The averages
        // and ranges below assume this rectangular shape.
        if (datos.Any(o => o.Length != n || o.Any(p => p.Length != r)))
            return (null, "Faltan medidas: cada persona mide todas las piezas las mismas veces.");

        // EV is the mean of the within-cell ranges (max minus min of each part's repeated
        // readings) scaled by K1 for the repeat count. K1[r] only has entries for 2 and 3, which
        // the check above guarantees.
        var rangoProm = datos.SelectMany(o => o.Select(p => p.Max() - p.Min())).ToList().Average() * K1[r];
        var medias = datos.Select(o => o.SelectMany(p => p).Average()).ToList();
        // AV radicand is the operator spread scaled by K2 minus the EV share EV²/(n·r). For
        // example, a spread of 0.02 times 0.7071 gives 0.01414, whose square is 0.0002. With EV =
        // 0.01, n = 10 and r = 3, the subtraction is 0.0001/30.
        var radicando = Math.Pow((medias.Max() - medias.Min()) * K2[nP], 2) - rangoProm * rangoProm / (n * r);
        // A negative radicand means the operator difference is smaller than the repeatability
        // noise. AV is then taken as zero instead of letting Sqrt return NaN.
        var av = radicando > 0 ? Math.Sqrt(radicando) : 0.0;
        var grr = Math.Sqrt(rangoProm * rangoProm + av * av);
        // Each part's mean pools every reading of that part across all persons and repetitions. It
        // relies on the shape check above so that o[j] exists for every person.
        var pm = Enumerable.Range(0, n).Select(j => datos.SelectMany(o => o[j]).Average()).ToList();
        // K3 is indexed by the part count, which the range check above keeps within the table's 2
        // to 10.
        var pv = (pm.Max() - pm.Min()) * K3[n];
        var tv = Math.Sqrt(grr * grr + pv * pv);
        // TV is zero only when both GRR and PV are zero. Returning here keeps Pct from dividing by
        // zero.
        if (tv <= 0) return (null, "Todas las medidas son iguales: no hay variación que estudiar (usa piezas distintas entre sí).");
        double Pct(double x) => Math.Round(100 * x / tv, 1);
        // ndc uses 1.41·PV/GRR, floored. When GRR is zero the ratio is unbounded, so 99 stands in
        // as a large count. That value passes the Ndc ≥ 5 test in Veredicto.
        var ndc = grr > 0 ? Math.Floor(1.41 * pv / grr) : 99.0;

        return (new ResultadoMsa(Math.Round(rangoProm, 5), Math.Round(av, 5), Math.Round(grr, 5), Math.Round(pv, 5),
                Math.Round(tv, 5), Pct(rangoProm), Pct(av), Pct(grr), Pct(pv), ndc, tolerancia is > 0 ? Math.Round(600 * grr / tolerancia.Value, 1) : null), null);
    }

    public static List<EstudioMsa> Estudios()
    {
        using var db = Db.Open();
        return Db.Query(db, @"SELECT m.*, IFNULL(i.nombre,'') AS instrumento, IFNULL(p.nombre,'') AS caracteristica FROM fabrica_msa m
                               LEFT JOIN fabrica_instrumentos i ON i.id = m.instrumento_id LEFT JOIN fabrica_calidad_puntos p ON p.id = m.punto_id
                              WHERE IFNULL(m.borrado,0) = 0 ORDER BY m.fecha DESC, m.id DESC")
            .Select(r => new EstudioMsa(Convert.ToInt64(r["id"]),
                r["instrumento_id"] == null ? null : Convert.ToInt64(r["instrumento_id"]), Convert.ToString(r["instrumento"]) ?? "",
                r["punto_id"] == null ? null : Convert.ToInt64(r["punto_id"]), Convert.ToString(r["caracteristica"]) ?? "",
                DateTime.ParseExact(Convert.ToString(r["fecha"])!, "yyyy-MM-dd", Inv), Convert.ToString(r["operadores"]) ?? "",
                Convert.ToInt32(r["piezas"]), Convert.ToInt32(r["repeticiones"]),
                r["grr_pct"] == null ? null : Convert.ToDouble(r["grr_pct"]), r["ndc"] == null ? null : Convert.ToDouble(r["ndc"]),
                Convert.ToString(r["resultado"]) ?? "", Convert.ToString(r["responsable"]) ?? "", Convert.ToString(r["datos"]) ?? ""))
            .ToList();
    }

    public static (long Id, ResultadoMsa? R, string? Error) GuardarMsa(long? instrumentoId, long? puntoId,
        IReadOnlyList<string> operadores, double[][][] datos)
    {
        if (instrumentoId == null && puntoId == null) return (0, null, "Elige el instrumento o la característica que se estudia.");
        // One name per data block, each at least two characters after trimming. The count must
        // equal the number of persons in datos.
        if (operadores.Count != datos.Length || operadores.Any(o => o.Trim().Length < 2))
            return (0, null, "Escribe el nombre de cada persona que mide.");
        double? tol = null;
        if (puntoId is long pid)
        {
            var pt = CalidadService.Puntos(null, false).FirstOrDefault(p => p.Id == pid);
            // Tolerance exists only when the characteristic has both a minimum and a maximum.
            // Otherwise the tolerance percentage stays null.
            if (pt?.Minimo is double mn && pt.Maximo is double mx) tol = mx - mn;
        }
        var (r, err) = CalcularMsa(datos, tol);
        if (err != null) return (0, null, err);
        using var conn = Db.Open();
        Db.Execute(conn,
            @"INSERT INTO fabrica_msa (instrumento_id, punto_id, fecha, operadores, piezas, repeticiones, datos, grr_pct, ndc, resultado, responsable)
                         VALUES ($i, $p, $f, $o, $n, $r, $d, $g, $nd, $re, $res)",
            ("$i", instrumentoId), ("$p", puntoId), ("$f", DateTime.Today.ToString("yyyy-MM-dd", Inv)),
            ("$o", string.Join(" · ", operadores.Select(o => o.Trim()))), ("$n", datos[0].Length), ("$r", datos[0][0].Length),
            ("$d", JsonSerializer.Serialize(datos)), ("$g", r!.PctGrr), ("$nd", r.Ndc), ("$re", r.Veredicto),
            ("$res", Session.NombreCompleto.Length > 0 ? Session.NombreCompleto : Session.Usuario));
        var id = Db.LastInsertId(conn);
        BitacoraPlanta.Anotar("Estudio de medición (MSA)", "Calidad", $"%GRR {r.PctGrr.ToString("0.#", Cl)} %", $"{r.Veredicto} · ndc {r.Ndc}");
        return (id, r, null);
    }

    // ---------------------------------------------------------------------------------------------
    // PPAP AIAG por nivel
    // ---------------------------------------------------------------------------------------------

    /// <summary>Los 18 elementos del PPAP (AIAG 4.ª edición). Lo que aplica según el nivel lo define
    /// <see cref="Requerido"/>.</summary>
    public static readonly IReadOnlyList<string> ElementosPpap = new[]
    {
        "Registros de diseño", "Documentos de cambios de ingeniería", "Aprobación de ingeniería del cliente",
        "AMEF de diseño", "Diagrama de flujo del proceso", "AMEF del proceso", "Plan de control",
        "Estudios del sistema de medición (MSA)", "Resultados dimensionales", "Pruebas de material y desempeño",
        "Estudios iniciales del proceso (capacidad)", "Documentación de laboratorio calificado",
        "Aprobación de apariencia", "Muestras de producción", "Muestra maestra", "Ayudas de verificación",
        "Requisitos específicos del cliente", "Certificado de envío de la pieza (PSW)"
    };

    /// <summary>¿El elemento <paramref name="elemento"/> (1‑based) se entrega en el nivel <paramref name="nivel"/>?
    /// 1 = el certificado (18) y la apariencia (13) · 2 = +objetos seleccionados (+ resultados dimensionales, pruebas,
    /// muestras) · 3 en adelante = completo.</summary>
    public static bool Requerido(int nivel, int elemento)
        => nivel switch
        {
            1 => elemento is 13 or 18,                      // apariencia · PSW
            2 => elemento is 1 or 2 or 3 or 9 or 10 or 12 or 13 or 14 or 18,
            _ => true,
        };

    /// <summary>Un PPAP con sus elementos y su estado.</summary>
    public sealed record Ppap(long Id, long ProductoId, string Producto, long? ClienteId, string Cliente, int Nivel,
        string NumeroParte, string Revision, string Estado, List<ElementoPpap> Elementos, long? FirmaId, string NotaCliente)
    {
        public int Requeridos => Elementos.Count(e => Requerido(Nivel, e.N));
        /// <summary>
        /// NO_APLICA counts as done, the same as LISTO.
        /// </summary>
        public int Listos => Elementos.Count(e => Requerido(Nivel, e.N) && e.Estado is "LISTO" or "NO_APLICA");
        /// <summary>Se puede firmar cuando todo lo requerido está listo (el PSW queda en “PENDIENTE” porque lo
        /// firma el mismo botón).</summary>
        public bool ListoParaFirmar => Elementos.Where(e => Requerido(Nivel, e.N) && e.N != 18)
                                                 .All(e => e.Estado is "LISTO" or "NO_APLICA");
    }

    /// <summary>Un elemento del PPAP tal como se guarda.</summary>
    public sealed class ElementoPpap
    {
        public int N { get; set; }
        public string Nombre { get; set; } = "";
        public string Estado { get; set; } = "PENDIENTE";   // PENDIENTE · LISTO · NO_APLICA
        public string Nota { get; set; } = "";
        public string Evidencia { get; set; } = "";             // archivo / observación
    }

    /// <summary>Los PPAP abiertos y cerrados de los productos.</summary>
    public static List<Ppap> ListaPpap()
    {
        using var db = Db.Open();
        return Db.Query(db, @"SELECT x.*, IFNULL(p.nombre,'') AS producto, IFNULL(c.razon_social,'') AS cliente FROM fabrica_ppap x
                               LEFT JOIN productos p ON p.id = x.producto_id LEFT JOIN clientes c ON c.id = x.cliente_id
                              WHERE IFNULL(x.borrado,0) = 0 ORDER BY x.id DESC")
            .Select(r => new Ppap(Convert.ToInt64(r["id"]), Convert.ToInt64(r["producto_id"]),
                Convert.ToString(r["producto"]) ?? "",
                r["cliente_id"] == null ? null : Convert.ToInt64(r["cliente_id"]), Convert.ToString(r["cliente"]) ?? "",
                Convert.ToInt32(r["nivel"]), Convert.ToString(r["numero_parte"]) ?? "", Convert.ToString(r["revision"]) ?? "",
                Convert.ToString(r["estado"]) ?? "",
                JsonSerializer.Deserialize<List<ElementoPpap>>(Convert.ToString(r["elementos"])
                    is string el && el.Length > 0 ? el : "[]") ?? new List<ElementoPpap>(),
                r["firma_id"] == null ? null : Convert.ToInt64(r["firma_id"]), Convert.ToString(r["nota_cliente"]) ?? ""))
            .ToList();
    }

    /// <summary>Lo que ya está en la planta y sirve de evidencia al armar el PPAP: el camino, el AMFE del
    /// producto, el plan de control, los estudios de medición, las medidas y la capacidad. No se vuelve a
    /// cargar nada.</summary>
    public static List<ElementoPpap> Evidencias(long productoId)
    {
        // Uses the first profile whose products include this one. A product in several profiles
        // takes only that first route's evidence.
        var perfil = PerfilesFabricaService.Perfiles().FirstOrDefault(p => PerfilesFabricaService.ProductosDe(p.Id).Any(x => x.ProductoId == productoId));
        var amef = AmfeService.Lista().Count(a => a.ProductoId == productoId);
        var plan = perfil == null ? new List<FilaPlan>() : PlanDeControl(perfil.Id);
        var puntos = perfil == null ? new List<CalidadService.Punto>() : EditorProcesoService.Pasos(perfil.Id).SelectMany(p => p.Controles).ToList();
        var medidas = puntos.Where(p => p.EsMedida).Select(p => p.Id).ToHashSet();
        var estudios = Estudios().Where(e => (e.PuntoId is long pu && medidas.Contains(pu))
                                             || (e.InstrumentoId is long ii && puntos.Any(p => p.InstrumentoId == ii))).ToList();
        // Capability looks back 180 days and is limited to measured characteristics on this route.
        var cap = CalidadService.Capacidades(DateTime.Today.AddDays(-180), DateTime.Today)
                                .Where(c => medidas.Contains(c.PuntoId)).ToList();
        var lista = ElementosPpap.Select((n, i) => new ElementoPpap { N = i + 1, Nombre = n }).ToList();
        void Marcar(int n, bool hay, string texto)
        {
            // Either way the evidence text is written. The state only moves to LISTO when evidence
            // exists and otherwise stays PENDIENTE.
            if (hay) { lista[n - 1].Estado = "LISTO"; lista[n - 1].Evidencia = texto; }
            else lista[n - 1].Evidencia = texto;
        }
        Marcar(5, perfil != null, perfil != null ? $"Camino «{perfil.Nombre}» (Dibujo del proceso, figuras ISO 5807)" : "El producto no tiene camino: asígnalo en el Dibujo del proceso");
        Marcar(6, amef > 0, amef > 0 ? $"{amef} modo(s) de falla en el AMFE" : "Sin AMFE del producto (Industria → Calidad → AMFE)");
        Marcar(7, plan.Any(f => !f.Caracteristica.StartsWith("—")), plan.Count > 0 ? $"{plan.Count(f => !f.Caracteristica.StartsWith("—"))} característica(s) en el plan de control" : "Sin controles en el camino");
        // MSA counts as ready only if at least one study exists and none is "No aceptable".
        // "Condicional" passes.
        Marcar(8, estudios.Count > 0 && estudios.All(m => m.Resultado != "No aceptable"),
            estudios.Count > 0 ? $"{estudios.Count} estudio(s): {string.Join(", ", estudios.Select(m => m.Resultado))}" : "Sin estudios de medición de sus instrumentos");
        var conCap = cap.Count(c => c.N >= 2);
        Marcar(9, conCap > 0, conCap > 0 ? $"Medidas registradas en {conCap} característica(s)" : "Sin medidas registradas");
        // Capability needs at least one Cpk ≥ 1.33 and no computed Cpk below it. Characteristics
        // with null Cpk are ignored.
        Marcar(11, cap.Any(c => c.Cpk >= 1.33) && cap.All(c => c.Cpk == null || c.Cpk >= 1.33),
            cap.Count > 0 ? "Cpk: " + string.Join(", ", cap.Select(c => $"{c.Punto} {c.Cpk?.ToString("0.00", Cl) ?? "—"}")) : "Sin capacidad calculada (faltan medidas)");
        return lista;
    }

    /// <summary>Abre un PPAP con la evidencia ya juntada en la planta.</summary>
    public static (long Id, string? Error) CrearPpap(long productoId, long? clienteId, int nivel,
        string numeroParte, string revision)
    {
        if (productoId <= 0) return (0, "Elige el producto.");
        // Levels 1 to 5 are accepted. Requerido treats 3 to 5 alike.
        if (nivel is < 1 or > 5) return (0, "El nivel va de 1 a 5 (el habitual es el 3).");
        var lista = Evidencias(productoId);
        using var conn = Db.Open();
        Db.Execute(conn, "INSERT INTO fabrica_ppap (producto_id, cliente_id, nivel, numero_parte, revision, elementos) VALUES ($p, $c, $n, $np, $r, $e)",
            ("$p", productoId), ("$c", clienteId), ("$n", nivel), ("$np", (numeroParte ?? "").Trim()),
            ("$r", (revision ?? "").Trim()), ("$e", JsonSerializer.Serialize(lista)));
        var id = Db.LastInsertId(conn);
        BitacoraPlanta.Anotar("Abrió un PPAP", "Calidad", (numeroParte ?? "").Trim(), $"producto id {productoId}, nivel {nivel}");
        return (id, null);
    }

    public static string? GuardarElemento(long ppapId, int n, string estado, string nota)
    {
        var p = ListaPpap().FirstOrDefault(x => x.Id == ppapId);
        if (p == null) return "Ese PPAP ya no existe.";
        // Signed submissions are frozen, which keeps the contenido sealed by FirmarPsw unchanged.
        if (p.Estado is "ENVIADO" or "APROBADO") return "El PPAP ya se envió firmado: no se cambia (abre uno nuevo para otra revisión).";
        var e = p.Elementos.FirstOrDefault(x => x.N == n);
        if (e == null) return "Ese elemento no existe.";
        // The state string is stored as given. ListoParaFirmar counts only LISTO and NO_APLICA as
        // done.
        e.Estado = estado;
        e.Nota = (nota ?? "").Trim();
        using var g = Db.Open();
        Db.Execute(g, "UPDATE fabrica_ppap SET elementos = $e, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$e", JsonSerializer.Serialize(p.Elementos)), ("$i", ppapId));
        return null;
    }

    /// <summary>Firma el PSW y deja enviado el PPAP. La firma se guarda con la huella, igual que en todo.</summary>
    public static string? FirmarPsw(long ppapId, string usuario, string clave)
    {
        var p = ListaPpap().FirstOrDefault(x => x.Id == ppapId);
        if (p == null) return "Ese PPAP ya no existe.";
        if (p.Estado != "ABIERTO") return "Ese PPAP ya fue firmado.";
        if (!p.ListoParaFirmar) return "Faltan elementos: " + string.Join(", ", p.Elementos.Where(e => Requerido(p.Nivel, e.N) && e.N != 18 && e.Estado == "PENDIENTE").Select(e => $"{e.N}. {e.Nombre}"));
        // el PSW queda marcado al firmar
        p.Elementos[17].Estado = "LISTO";
        // The sealed content includes the elements with the PSW already LISTO, matching what is
        // stored next.
        var contenido = JsonSerializer.Serialize(new { p.ProductoId, p.ClienteId, p.Nivel, p.NumeroParte, p.Revision, p.Elementos });
        var (firma, err) = Firmar("PPAP", $"{p.NumeroParte} rev. {p.Revision}".Trim(), SignificadoPsw, contenido, usuario, clave, "fab_calidad");
        // On a failed signature nothing is written, so the PPAP stays ABIERTO.
        if (err != null) return err;
        using var g = Db.Open();
        Db.Execute(g, "UPDATE fabrica_ppap SET estado = 'ENVIADO', firma_id = $f, elementos = $e, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$f", firma!.Id), ("$e", JsonSerializer.Serialize(p.Elementos)), ("$i", ppapId));
        return null;
    }

    /// <summary>La respuesta del cliente: aceptado o devuelto (con lo que pide para repetirlo).</summary>
    public static string? RespuestaCliente(long ppapId, bool aprobado, string nota)
    {
        var p = ListaPpap().FirstOrDefault(x => x.Id == ppapId);
        if (p == null) return "Ese PPAP ya no existe.";
        // Only a sent PPAP takes a reply. APROBADO or RECHAZADO then blocks further replies and
        // edits to elements.
        if (p.Estado != "ENVIADO") return "Primero se firma y se envía el certificado (PSW).";
        using var g = Db.Open();
        Db.Execute(g, "UPDATE fabrica_ppap SET estado = $e, nota_cliente = $n, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$e", aprobado ? "APROBADO" : "RECHAZADO"), ("$n", (nota ?? "").Trim()), ("$i", ppapId));
        BitacoraPlanta.Anotar(aprobado ? "El cliente aprobó el PPAP" : "El cliente rechazó el PPAP", "Calidad", p.NumeroParte, (nota ?? "").Trim());
        return null;
    }
}
