using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

// ============================================================================
// CONTRATOS
// Port del controlador de contratos del sistema original.
//
// LIMPIEZA: en el sistema original los marcadores {{X}} se mostraban en
// varios puntos y no se usaban todos. Acá UN SOLO registro ([Marcadores])
// alimenta todo: el motor de reemplazo, el panel "Variables disponibles" y
// el editor de clausulas extras. Agregar una variable = una linea.
//
// Vigencia: las plantillas y los contratos viven en data.db. Las plantillas
// son solo guia: el contrato guarda su propia copia editable en
// personal_contratos.contenido (regla 5 de CLAUDE.md). Borrar una plantilla
// no rompe ningun contrato porque ya nacio copiado.
// ============================================================================
public static partial class Contratos
{
    // Tope del PDF firmado adjunto (MAX_BYTES). A diferencia de las facturas
    // aqui SE exige un PDF: es el documento legal firmado.
    public const long TopePdfBytes = 10 * 1024 * 1024;
    // Extension aceptada para el PDF firmado.
    public const string Extensiones = "pdf";

    // Estados del contrato (enum del original).
    public const string Borrador = "borrador";
    public const string Firmado = "firmado";

    // Fuentes de cada marcador: de donde se llena el valor.
    public const string FuenteTrabajador = "trabajador";
    public const string FuenteManual = "manual";
    public const string FuenteEmpresa = "empresa";
    public const string FuenteSucursal = "sucursal";

    // ------------------------------------------------------------------
    // Orden de lista del original ($MARCADORES), mismo orden: ahi los
    // marcadores nuevos simplemente se listaban al final. Texto =
    // {{ + clave + }} y etiqueta solo para el operador. Para agregar una
    // variable: UNA linea aqui y ya aparece en el motor, el panel lateral
    // y el editor de clausulas extras.
    // ------------------------------------------------------------------
    public static readonly IReadOnlyList<Marcador> Marcadores =
    [
        new("Trabajador", "Nombre completo", "NOMBRE_COMPLETO", FuenteTrabajador),
        new("Trabajador", "RUT", "RUT", FuenteTrabajador),
        new("Trabajador", "Nacionalidad", "NACIONALIDAD", FuenteTrabajador),
        new("Trabajador", "Fecha nacimiento", "FECHA_NACIMIENTO", FuenteTrabajador),
        new("Trabajador", "Nacido el", "NACIDO_EL", FuenteTrabajador),
        new("Trabajador", "Domicilio", "DOMICILIO_TRABAJADOR", FuenteTrabajador),
        new("Trabajador", "Cargo postulado", "CARGO_POSTULADO", FuenteTrabajador),
        new("Trabajador", "Fecha ingreso", "FECHA_INGRESO", FuenteManual),
        new("Trabajador", "Lugar trabajo", "LUGAR_TRABAJO", FuenteSucursal),
        new("Trabajador", "Jornada", "JORNADA", FuenteManual),
        new("Trabajador", "Sueldo base", "SUELDO_BASE", FuenteManual),
        new("Trabajador", "Porcentaje gratificación", "GRATIFICACION_PORCENTAJE", FuenteManual),
        new("Trabajador", "Día pago", "DIA_PAGO", FuenteManual),
        new("Trabajador", "Tipo contrato", "TIPO_CONTRATO", FuenteManual),
        new("Trabajador", "Sueldo total", "SUELDO", FuenteManual),
        new("Empresa", "Nombre empresa", "EMPRESA_NOMBRE", FuenteEmpresa),
        new("Empresa", "RUT empresa", "EMPRESA_RUT", FuenteEmpresa),
        new("Empresa", "Dirección empresa", "EMPRESA_DIRECCION", FuenteEmpresa),
        new("Sucursal", "Nombre sucursal", "NOMBRE_SUCURSAL", FuenteSucursal),
        new("Sucursal", "Dirección sucursal", "DIRECCION_SUCURSAL", FuenteSucursal),
        new("Contrato", "Fecha del contrato", "FECHA_CONTRATO", FuenteManual),
        new("Contrato", "Cláusula adicional", "CLAUSULA_EXTRA", FuenteManual)
    ];

    // Bloques "semi-codigo" del original ($BLOQUES). Cada uno esta escrito
    // a mano en su contenido (el fallback del panel derecho). El nombre del
    // original arrastra un reemplazo legado; en el rediseño estos textos
    // usan marcadores validos, que es su equivalente vigente.
    public static readonly IReadOnlyList<(string Codigo, string Etiqueta, string Texto)> Bloques =
    [
        ("jornada", "Cláusula jornada",
         "El trabajador se compromete a cumplir una jornada de trabajo de {{JORNADA}}, distribuyéndose conforme a las necesidades operativas de la empresa."),
        ("remuneracion", "Cláusula remuneración",
         "El empleador remunerará al trabajador con un sueldo base de {{SUELDO_BASE}} pesos, más una gratificación equivalente al {{GRATIFICACION_PORCENTAJE}} del sueldo base, pagaderos el día {{DIA_PAGO}} de cada mes."),
        ("confidencialidad", "Cláusula confidencialidad",
         "El trabajador se obliga a mantener en estricta reserva toda información confidencial o estratégica de {{EMPRESA_NOMBRE}}, aun después del término de este contrato.")
    ];

    // {{ CLAVE }}: mayusculas, digitos y guion bajo, con espacios opcionales
    // dentro de las llaves.
    private static readonly Regex RxMarcador = new("{{\\s*([A-Z0-9_]+)\\s*}}", RegexOptions.Compiled);

    // Mismo patron que ya usan Emisores.cs / Productos.cs: UPPERCASE +
    // quitar llaves. "{{rut}}" y "RUT" casan con el mismo marcador.
    private static string Normalizar(string clave) =>
        clave.Replace("{", "").Replace("}", "").Trim().ToUpperInvariant();

    public static string FuenteDe(string clave)
    {
        var c = Normalizar(clave);
        // A key that is not registered is treated as manual, which is why unknown markers show up
        // as pending manual values.
        return Marcadores.FirstOrDefault(m => m.Clave == c)?.Fuente ?? FuenteManual;
    }

    public static string EtiquetaDe(string clave)
    {
        var c = Normalizar(clave);
        // Without a registered label, the normalized key itself is shown.
        return Marcadores.FirstOrDefault(m => m.Clave == c)?.Etiqueta ?? c;
    }

    // "Manual" / "Empresa" / "Sucursal" / "Auto" (trabajador y resto):
    // insignia de fuente del panel de variables.
    public static string InsigniaDe(string fuente) => fuente switch
    {
        FuenteManual => "Manual",
        FuenteEmpresa => "Empresa",
        FuenteSucursal => "Sucursal",
        _ => "Auto"
    };

    // Marcadores unicos {{TOKEN}} de una plantilla, en orden de aparicion
    // (los del original ademas iban en MAYUSCULA). Sirve para las insignias
    // de eleccion en la lista de plantillas.
    public static List<string> ExtraerMarcadores(string? contenido)
    {
        var lista = new List<string>();
        if (string.IsNullOrEmpty(contenido)) return lista;
        foreach (Match m in RxMarcador.Matches(contenido))
        {
            // The pattern already only matches uppercase keys, and the trim drops surrounding
            // spaces. For example, "{{ RUT }}" and "{{RUT}}" count once.
            var clave = m.Groups[1].Value.Trim().ToUpperInvariant();
            // The first occurrence decides the position in the list.
            if (!lista.Contains(clave)) lista.Add(clave);
        }
        return lista;
    }

    // Columna de personal.db que puede venir DBNull (igual que en el resto
    // de los servicios del rediseño).
    private static string S(object? v) =>
        v is null || v is DBNull ? "" : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    // ------------------------------------------------------------------
    // Lectura de las fuentes del reemplazo.
    // ------------------------------------------------------------------

    // Snapshot de un trabajador. Puede no existir (null): el contrato se
    // sigue abriendo o guardando, solo quedan en blanco los marcadores del
    // trabajador. El original se caia con trabajador null; aqui no.
    public static DatosTrabajador? Trabajador(long personalId)
    {
        using var cn = Db.Open();
        var r = Db.Query(
            cn,
            "SELECT * FROM personal WHERE id = $id",
            ("$id", personalId)).FirstOrDefault();
        // A missing worker yields null instead of an exception. The optional columns are read with
        // GetValueOrDefault so a personal table without them still loads.
        return r == null ? null : new DatosTrabajador
        {
            Id = personalId,
            Rut = S(r["rut"]).Trim(),
            Nombres = S(r["nombres"]).Trim(),
            Apellidos = S(r["apellidos"]).Trim(),
            Nacionalidad = S(r.GetValueOrDefault("nacionalidad")).Trim(),
            FechaNac = S(r.GetValueOrDefault("fecha_nac")).Trim(),
            Direccion = S(r.GetValueOrDefault("direccion")).Trim(),
            Cargo = S(r["cargo"]).Trim()
        };
    }

    // Snapshot de la empresa (config_empresa); lo que falta queda "".
    public static DatosEmpresa Empresa()
    {
        using var cn = Db.Open();
        var r = Db.Query(cn, "SELECT nombre, rut, direccion FROM config_empresa WHERE id = 1").FirstOrDefault();
        return r == null ? new DatosEmpresa() : new DatosEmpresa
        {
            Nombre = S(r["nombre"]).Trim(),
            Rut = S(r["rut"]).Trim(),
            Direccion = S(r["direccion"]).Trim()
        };
    }

    // Para el selector de sucursal ({{NOMBRE_SUCURSAL}} /
    // {{DIRECCION_SUCURSAL}}). "" = sin sucursal: esos dos marcadores
    // quedan en blanco (el original devolvia null y no reemplazaba).
    public static List<DatosSucursal> Sucursales()
    {
        using var cn = Db.Open();
        return Db.Query(
                cn,
                "SELECT id, nombre, comuna, direccion FROM sucursales " +
                "WHERE activo = 1 AND IFNULL(borrado, 0) = 0 ORDER BY nombre")
            .Select(r => new DatosSucursal
            {
                Id = (long)r["id"],
                Nombre = S(r["nombre"]).Trim(),
                Comuna = S(r["comuna"]).Trim(),
                Direccion = S(r["direccion"]).Trim()
            })
            .ToList();
    }

    // Fecha ISO a dd-MM-YYYY. "" si vacia. Si no parsea, la deja tal cual
    // llega (fecha cruda, como el original: use el valor y listo).
    public static string FechaDmy(string? ymd)
    {
        if (string.IsNullOrWhiteSpace(ymd)) return "";
        var s = ymd.Trim();
        // Only the first 10 characters are parsed, so "2024-01-31 08:00" gives "31-01-2024".
        // Anything that does not parse is returned trimmed, as it came in.
        return s.Length >= 10
            && DateTime.TryParseExact(s[..10], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            ? dt.ToString("dd-MM-yyyy")
            : s;
    }

    // Equivalente de resolverValorMarcador_() del original. Orden igual al
    // de su switch (trabajador -> empresa -> sucursal -> manual):
    //   NOMBRE_COMPLETO / RUT / NACIONALIDAD / FECHA_NACIMIENTO / NACIDO_EL /
    //     DOMICILIO_TRABAJADOR / CARGO_POSTULADO ... trabajador; "" si es null.
    //   EMPRESA_* / NOMBRE_SUCURSAL / DIRECCION_SUCURSAL ..... empresa / sucursal.
    //   LUGAR_TRABAJO ............ direccion de la sucursal; sin sucursal,
    //                              el valor manual.
    //   Todo lo demas ............ manual.
    public static string ResolverValor(string clave, DatosTrabajador? t, DatosEmpresa? e,
        DatosSucursal? s, IReadOnlyDictionary<string, string>? manuales)
    {
        var c = Normalizar(clave);
        // Keys are normalized before the lookup, so `manuales` must be keyed by the uppercase key
        // without braces. A key that is present with a null value resolves to "", the same as a
        // missing key.
        string Manual() => manuales != null && manuales.TryGetValue(c, out var v) ? v ?? "" : "";

        return c switch
        {
            "NOMBRE_COMPLETO" => t?.NombreCompleto ?? "",
            "RUT" => t?.Rut ?? "",
            "NACIONALIDAD" => t?.Nacionalidad ?? "",
            "FECHA_NACIMIENTO" => FechaDmy(t?.FechaNac),
            "NACIDO_EL" => FechaDmy(t?.FechaNac) is { Length: > 0 } f ? "Nacido el " + f : "",
            "DOMICILIO_TRABAJADOR" => t?.Direccion ?? "",
            "CARGO_POSTULADO" => t?.Cargo ?? "",
            "EMPRESA_NOMBRE" => e?.Nombre ?? "",
            "EMPRESA_RUT" => e?.Rut ?? "",
            "EMPRESA_DIRECCION" => e?.Direccion ?? "",
            "NOMBRE_SUCURSAL" => s?.Nombre ?? "",
            "DIRECCION_SUCURSAL" => s?.DireccionCompleta ?? "",
            "LUGAR_TRABAJO" => s == null ? Manual() : s.DireccionCompleta,
            _ => Manual()
        };
    }

    // Reemplazo global de {{MARCA}} (mayusculas, digitos y _). Lo que no
    // resuelve queda TAL CUAL ("{{VARIABLE_DESCONOCIDA}}") solo si no casa
    // con el patron; los marcadores que casan y no tienen valor quedan en
    // blanco.
    public static string Reemplazar(string? plantilla, DatosTrabajador? t, DatosEmpresa? e,
        DatosSucursal? s, IReadOnlyDictionary<string, string>? manuales)
    {
        if (string.IsNullOrEmpty(plantilla)) return "";
        // Each matched marker is resolved independently through ResolverValor. Text that does not
        // fit the marker pattern (lowercase keys, single braces) is never matched and stays
        // untouched.
        return RxMarcador.Replace(plantilla,
            m => ResolverValor(m.Groups[1].Value, t, e, s, manuales));
    }

    // Marcadores de fuente manual que estan vacios o ausentes en `manuales`.
    // Diagnostico del original: este helper existia y NADIE lo llamaba. Acá
    // lo conecta el formulario al guardar, para avisar sin bloquear.
    public static List<string> ManualesPendientes(IEnumerable<string> marcadores,
        IReadOnlyDictionary<string, string>? manuales) =>
        marcadores.Where(m => FuenteDe(m) == FuenteManual)
            .Where(m => manuales == null ||
                        !manuales.TryGetValue(m, out var v) || string.IsNullOrWhiteSpace(v))
            .ToList();

    // ------------------------------------------------------------------
    // Edicion de refinamiento del contrato (edicion por partes): operan sobre el
    // texto y devuelven el texto nuevo + la posicion donde debe quedar el cursor.
    // PURO, sin estado: la UI se limita a sacar el texto y el rango de la
    // seleccion, y a escribir el resultado de vuelta. Todo trabaja por INDICES.
    // ------------------------------------------------------------------

    // Inserta `insertar` en [inicio, fin). Si hay texto seleccionado (rango no
    // vacio) lo reemplaza entero. El cursor queda al final del texto insertado.
    public static (string Texto, int CursorPos) Insertar(string texto, int inicio, int fin, string insertar)
    {
        texto ??= "";
        (inicio, fin) = Rango(texto, inicio, fin);
        // The range comes from Rango, so the slices never go out of bounds. A reversed range such
        // as (7, 3) is handled as (3, 7).
        var nuevo = texto[..inicio] + insertar + texto[fin..];
        return (nuevo, inicio + insertar.Length);
    }

    // Envuelve el rango [inicio, fin) con prefijo y sufijo (ej. *...* para
    // negrita, _..._ para cursiva). El cursor queda despues del sufijo.
    public static (string Texto, int CursorPos) Envolver(string texto, int inicio, int fin, string prefijo, string sufijo)
    {
        texto ??= "";
        (inicio, fin) = Rango(texto, inicio, fin);
        var nuevo = texto[..inicio] + prefijo + texto[inicio..fin] + sufijo + texto[fin..];
        // The cursor lands after the suffix. For example, wrapping "abc" at 0 to 3 with "*" and
        // "*" gives "*abc*" with the cursor at 5.
        return (nuevo, inicio + prefijo.Length + (fin - inicio) + sufijo.Length);
    }

    // Pasa el rango a mayusculas/minusculas (culture es-CL, como el resto del
    // sistema). Si el rango esta vacio devuelve el texto SIN cambio.
    public static string CambiarCaja(string texto, int inicio, int fin, bool mayusculas)
    {
        texto ??= "";
        (inicio, fin) = Rango(texto, inicio, fin);
        // An empty selection returns the original string instance, so callers can detect "no
        // change" by comparing the result with the input.
        if (inicio == fin) return texto;
        var corte = texto[inicio..fin];
        corte = mayusculas
            ? corte.ToUpper(CultureInfo.GetCultureInfo("es-CL"))
            : corte.ToLower(CultureInfo.GetCultureInfo("es-CL"));
        return texto[..inicio] + corte + texto[fin..];
    }

    // Normaliza el rango: acota los indices al texto y los ordena.
    private static (int Inicio, int Fin) Rango(string texto, int a, int b)
    {
        // Indices are clamped to 0 through Length, so negative values or positions past the end
        // coming from the UI still produce valid slices.
        var x = Math.Clamp(a, 0, texto.Length);
        var y = Math.Clamp(b, 0, texto.Length);
        return x <= y ? (x, y) : (y, x);
    }

    // Fecha de actualizacion de plantillas/contratos como dd-MM-yyyy HH:mm.
    // "-" si viene vacia; si no parsea, el valor tal cual.
    public static string FechaHora(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return "-";
        // The value is parsed with the invariant culture, so SQLite's "yyyy-MM-dd HH:mm:ss" text
        // is read the same way on any machine.
        return DateTime.TryParse(valor, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var dt)
            ? dt.ToString("dd-MM-yyyy HH:mm")
            : valor!;
    }

    // ------------------------------------------------------------------
    // Plantillas (tabla contrato_plantillas)
    // ------------------------------------------------------------------

    public static List<Plantilla> ListarPlantillas()
    {
        using var cn = Db.Open();
        return Db.Query(
                cn,
                @"SELECT id, nombre, descripcion, contenido, updated_at FROM contrato_plantillas
                               WHERE borrado = 0 ORDER BY updated_at DESC, id DESC")
            .Select(r => new Plantilla(
                (long)r["id"],
                S(r["nombre"]),
                S(r["descripcion"]),
                S(r["contenido"]),
                S(r["updated_at"])))
            .ToList();
    }

    public static (long Id, string? Error) GuardarPlantilla(long id, string? nombre,
        string? descripcion, string? contenido)
    {
        var n = (nombre ?? "").Trim();
        var d = (descripcion ?? "").Trim();
        var c = (contenido ?? "").Trim();
        // The trimmed values are what gets stored, and whitespace-only input counts as empty.
        if (n.Length == 0 || c.Length == 0) return (0, "Nombre y contenido son obligatorios.");
        try
        {
            using var cn = Db.Open();
            if (id > 0)
            {
                var n2 = Db.Execute(
                    cn,
                    @"UPDATE contrato_plantillas
                                               SET nombre = $n, descripcion = $d, contenido = $c,
                                                   updated_at = datetime('now','localtime')
                                             WHERE id = $id AND borrado = 0",
                    ("$n", n), ("$d", d), ("$c", c), ("$id", id));
                // An id that is deleted or unknown updates no rows and is reported back, instead
                // of silently creating a new template.
                return n2 == 0 ? (0, "La plantilla ya no existe.") : (id, null);
            }
            Db.Execute(
                cn,
                "INSERT INTO contrato_plantillas (nombre, descripcion, contenido) VALUES ($n, $d, $c)",
                ("$n", n), ("$d", d), ("$c", c));
            // The new id is read on the same connection as the INSERT, which keeps it tied to that
            // insert.
            return (Db.LastInsertId(cn), null);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Contratos.GuardarPlantilla", ex);
            return (0, "No se pudo guardar la plantilla.");
        }
    }

    // Borrado logico (regla 4 de CLAUDE.md): queda oculta de la lista, no se
    // destruye.
    public static string? BorrarPlantilla(long id)
    {
        // A non-positive id is rejected without touching the database. A valid but unknown id
        // updates nothing and still returns null, which counts as success.
        if (id <= 0) return "ID inválido";
        try
        {
            using var cn = Db.Open();
            Db.Execute(
                cn,
                "UPDATE contrato_plantillas SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $id",
                ("$id", id));
            return null;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Contratos.BorrarPlantilla", ex);
            return "No se pudo eliminar la plantilla.";
        }
    }

    // ------------------------------------------------------------------
    // Contratos del trabajador (tabla personal_contratos)
    // ------------------------------------------------------------------

    // manual_values se guarda como JSON. parsearManuales_() del original
    // devolvia {} ante un JSON invalido o vacio: ningun dato se pierde y el
    // lote no se cae.
    public static Dictionary<string, string> LeerManuales(string? json)
    {
        // The dictionary is case-insensitive, so "sueldo_base" and "SUELDO_BASE" in the stored
        // JSON land on the same entry, and the last one read wins.
        var res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return res;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A JSON array or scalar at the root yields an empty dictionary, just like invalid
            // JSON.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return res;
            foreach (var p in doc.RootElement.EnumerateObject())
                res[p.Name] = p.Value.ValueKind == JsonValueKind.String
                    ? p.Value.GetString() ?? ""
                    : p.Value.ToString();
        }
        catch
        {
            /* JSON invalido -> {} como el original, sin reventar */
        }
        return res;
    }

    // El contrato del trabajador. Con contratoId solo devuelve SI es de ese
    // trabajador (el filtro personal_id del original contra trampeo por URL);
    // sin contratoId es el contrato NO borrado mas reciente (ORDER BY
    // updated_at DESC).
    public static Contrato? ObtenerContrato(long personalId, long? contratoId = null)
    {
        if (personalId <= 0) return null;
        using var cn = Db.Open();
        var sql = @"SELECT pc.*, cp.nombre AS plantilla_nombre, s.nombre AS sucursal_nombre,
                           TRIM(COALESCE(p.nombres,'') || ' ' || COALESCE(p.apellidos,'')) AS trabajador_nombre,
                           (SELECT COUNT(*) FROM personal_contratos_pdf d
                             WHERE d.contrato_id = pc.id AND d.borrado = 0 AND d.contenido IS NOT NULL
                               AND length(CAST(d.contenido AS BLOB)) > 0) AS pdfs
                      FROM personal_contratos pc
                      LEFT JOIN contrato_plantillas cp ON cp.id = pc.plantilla_id
                      LEFT JOIN sucursales s ON s.id = pc.sucursal_id
                      LEFT JOIN personal p ON p.id = pc.personal_id
                     WHERE pc.personal_id = $pid AND pc.borrado = 0";
        // With a contratoId the filter also requires pc.personal_id = $pid, so a contract that
        // belongs to another worker returns null. Without one, the most recently updated
        // non-deleted contract is returned, with id as the tiebreak.
        sql += contratoId is > 0
            ? " AND pc.id = $cid LIMIT 1"
            : " ORDER BY pc.updated_at DESC, pc.id DESC LIMIT 1";

        // The parameter list must match the SQL chosen above: $cid is bound only when the id
        // filter was appended.
        var r = (contratoId is > 0
                ? Db.Query(cn, sql, ("$pid", personalId), ("$cid", contratoId.Value))
                : Db.Query(cn, sql, ("$pid", personalId)))
            .FirstOrDefault();
        return r == null ? null : new Contrato
        {
            Id = (long)r["id"],
            PersonalId = personalId,
            PlantillaId = r["plantilla_id"] as long?,
            SucursalId = r["sucursal_id"] as long?,
            Titulo = S(r["titulo"]),
            Contenido = S(r["contenido"]),
            ManualValues = LeerManuales(S(r["manual_values"])),
            Estado = S(r["estado"]) == Firmado ? Firmado : Borrador,
            ArchivoPdf = S(r["archivo_pdf"]),
            PlantillaNombre = S(r["plantilla_nombre"]),
            SucursalNombre = S(r["sucursal_nombre"]),
            TrabajadorNombre = S(r["trabajador_nombre"]),
            UpdatedAt = S(r["updated_at"]),
            TienePdf = Convert.ToInt64(r["pdfs"] ?? 0L) > 0
        };
    }

    // Inserta (contratoId nulo / 0) o actualiza el contrato del trabajador.
    // created_by lo llena el servicio, nunca el form. Si el contratoId no
    // pertenece a ese trabajador, el UPDATE no toca filas y devuelve error.
    public static (long Id, string? Error) GuardarContrato(long personalId, long? contratoId, DatosGuardar datos)
    {
        if (personalId <= 0) return (0, "ID de trabajador inválido");
        if (string.IsNullOrWhiteSpace(datos.Contenido)) return (0, "El contenido del contrato es obligatorio");

        var titulo = (datos.Titulo ?? "").Trim();
        // Unknown or missing states are coerced to borrador rather than rejected.
        var estado = (datos.Estado ?? Borrador).Trim().ToLowerInvariant();
        if (estado != Borrador && estado != Firmado) estado = Borrador;
        var archivo = (datos.ArchivoPdf ?? "").Trim();
        // Nulos logicos: 0 / "" al no ser FK de ninguna tabla.
        object? plantillaId = datos.PlantillaId is > 0 ? datos.PlantillaId : null;
        object? sucursalId = datos.SucursalId is > 0 ? datos.SucursalId : null;
        // An empty or null dictionary is stored as NULL. Relaxed escaping keeps accented text
        // readable in the stored JSON, and LeerManuales reads either form back.
        var mv = datos.ManualValues is { Count: > 0 }
            ? JsonSerializer.Serialize(datos.ManualValues,
                new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
            : null;

        try
        {
            using var cn = Db.Open();
            // The worker must exist in personal before any insert or update. An unknown id gets
            // the same message as a non-positive one.
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM personal WHERE id = $p", ("$p", personalId)) == 0)
                return (0, "ID de trabajador inválido");

            if (contratoId is > 0)
            {
                var n = Db.Execute(
                    cn,
                    @"UPDATE personal_contratos
                                            SET plantilla_id = $pl, sucursal_id = $su, titulo = $ti, contenido = $co,
                                                manual_values = $mv, estado = $es, archivo_pdf = $ar,
                                                updated_at = datetime('now','localtime')
                                          WHERE id = $id AND personal_id = $p AND borrado = 0",
                    ("$pl", plantillaId), ("$su", sucursalId), ("$ti", titulo.Length > 0 ? titulo : null),
                    ("$co", datos.Contenido), ("$mv", mv), ("$es", estado),
                    ("$ar", archivo.Length > 0 ? archivo : null), ("$id", contratoId), ("$p", personalId));
                // Zero affected rows covers a contract that is deleted, missing, or owned by
                // another worker. All three report the same generic error.
                return n > 0 ? (contratoId.Value, null) : (0, "No se pudo guardar el contrato");
            }

            Db.Execute(
                cn,
                @"INSERT INTO personal_contratos
                                 (personal_id, plantilla_id, sucursal_id, titulo, contenido, manual_values, estado, archivo_pdf, created_by)
                             VALUES ($p, $pl, $su, $ti, $co, $mv, $es, $ar, $cb)",
                ("$p", personalId), ("$pl", plantillaId), ("$su", sucursalId),
                ("$ti", titulo.Length > 0 ? titulo : null), ("$co", datos.Contenido), ("$mv", mv),
                ("$es", estado), ("$ar", archivo.Length > 0 ? archivo : null),
                ("$cb", Session.UserId > 0
                        && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM usuarios WHERE id = $u", ("$u", Session.UserId)) > 0
                    ? Session.UserId : null));
            return (Db.LastInsertId(cn), null);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Contratos.GuardarContrato", ex);
            return (0, "No se pudo guardar el contrato");
        }
    }

    // ------------------------------------------------------------------
    // PDF firmado / extra persistente del contrato.
    // El PDF "legal" vive en personal_contratos_pdf.contenido, BLOB de la
    // fila.
    // ------------------------------------------------------------------

    public static bool EsPdf(byte[] datos) =>
        datos.Length >= 4 && datos[0] == '%' && datos[1] == 'P' && datos[2] == 'D' && datos[3] == 'F';

    // Valida extension, tamano y firma %PDF de un PDF del disco
    // (file-bytes.service.js del original).
    public static string? ValidarPdf(string ruta)
    {
        try
        {
            // The extension check runs first, so a wrongly named file is rejected without being
            // opened.
            if (!string.Equals(Path.GetExtension(ruta), ".pdf", StringComparison.OrdinalIgnoreCase))
                return "El archivo debe tener extensión .pdf";
            var fi = new FileInfo(ruta);
            // A missing file and an empty file get the same message.
            if (!fi.Exists || fi.Length == 0) return "No se recibió el archivo";
            if (fi.Length > TopePdfBytes) return "El PDF no puede exceder 10 MB";
            // Files shorter than 4 bytes leave the rest of the buffer as zeros, so EsPdf fails and
            // the file is rejected as not a PDF.
            var cab = new byte[4];
            using (var fs = File.OpenRead(ruta))
                fs.ReadExactly(cab, 0, (int)Math.Min(4, fi.Length));
            return EsPdf(cab) ? null : "Solo se permiten archivos PDF";
        }
        catch (Exception ex)
        {
            return "No se pudo leer el archivo: " + ex.Message;
        }
    }

    // Adjunta un PDF del disco: lo valida, lee sus bytes y lo guarda con el
    // nombre del archivo.
    public static string? AdjuntarPdf(long contratoId, string ruta)
    {
        var error = ValidarPdf(ruta);
        if (error != null) return error;
        byte[] datos;
        try
        {
            datos = File.ReadAllBytes(ruta);
        }
        catch (Exception ex)
        {
            return "No se pudo leer el archivo: " + ex.Message;
        }
        // The stored name is only the file name, with the directory part of the path dropped.
        return AdjuntarPdf(contratoId, Path.GetFileName(ruta), datos);
    }

    // guardarContratoPdfDesdeArchivo_() del original (misma limpieza):
    // soft-deletear el que estaba + INSERT del nuevo + la marca en el
    // contrato, todo en UNA transaccion (el original encadenaba 3 INSERT sin
    // transaccion: un fallo a mitad dejaba el contrato marcado como firmado
    // sin su PDF).
    public static string? AdjuntarPdf(long contratoId, string? nombreArchivo, byte[] datos)
    {
        if (contratoId <= 0) return "Debes guardar el contrato antes de adjuntar un PDF.";
        if (datos.Length == 0) return "No se recibió el archivo";
        // This overload checks everything again on its own, because it can receive bytes that did
        // not come from ValidarPdf.
        if (!string.Equals(Path.GetExtension(nombreArchivo ?? ""), ".pdf", StringComparison.OrdinalIgnoreCase))
            return "El archivo debe tener extensión .pdf";
        if (datos.Length > TopePdfBytes) return "El PDF no puede exceder 10 MB";
        if (!EsPdf(datos)) return "Solo se permiten archivos PDF";
        var nombre = Path.GetFileName(nombreArchivo ?? "").Trim();

        try
        {
            using var cn = Db.Open();
            // The existence check runs before the transaction so a deleted or unknown contract
            // returns a message without opening one.
            if (Db.Scalar<long>(cn,
                    "SELECT COUNT(*) FROM personal_contratos WHERE id = $c AND borrado = 0",
                    ("$c", contratoId)) == 0) return "Contrato inválido";

            // The soft delete, the new PDF row and the "firmado" mark on the contract commit
            // together. A failure before Commit leaves all three unchanged when the transaction is
            // disposed.
            using var tx = cn.BeginTransaction();
            // Clearing contenido on the superseded rows means TienePdf and LeerPdf only ever see
            // the newly inserted PDF.
            Db.Execute(
                cn,
                @"UPDATE personal_contratos_pdf SET borrado = 1, contenido = NULL WHERE contrato_id = $c AND borrado = 0",
                ("$c", contratoId));
            Db.Execute(
                cn,
                @"INSERT INTO personal_contratos_pdf (contrato_id, nombre_archivo, mime_type, contenido)
                             VALUES ($c, $n, 'application/pdf', $d)",
                ("$c", contratoId), ("$n", nombre), ("$d", datos));
            // Attaching a PDF always forces the contract into the signed state, whatever its
            // previous estado.
            Db.Execute(
                cn,
                @"UPDATE personal_contratos SET archivo_pdf = $n, estado = 'firmado',
                                    updated_at = datetime('now','localtime') WHERE id = $c",
                ("$n", nombre), ("$c", contratoId));
            tx.Commit();
            return null;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Contratos.AdjuntarPdf", ex);
            return "No se pudo guardar el archivo";
        }
    }

    // ¿El contrato tiene un PDF firmado guardado para mostrar?: informe de
    // vencimientos, boton "Descargar PDF" y estado en la ficha del
    // trabajador (required_pdf) cuentan del mismo modo.
    public static bool TienePdf(SqliteConnection cn, long contratoId) =>
        Db.Scalar<long>(
            cn,
            @"SELECT COUNT(*) FROM personal_contratos_pdf
                               WHERE contrato_id = $c AND borrado = 0 AND contenido IS NOT NULL
                                 AND length(CAST(contenido AS BLOB)) > 0",
            ("$c", contratoId)) > 0;

    // El PDF adjunto mas reciente del contrato ("nombre_archivo", bytes) o
    // null si no hay. Sin archivo -> alerta "Este contrato no cuenta con un
    // PDF adjunto." en la UI.
    public static (string Nombre, byte[] Datos)? LeerPdf(long contratoId)
    {
        using var cn = Db.Open();
        var r = Db.Query(
                cn,
                @"SELECT nombre_archivo, CAST(contenido AS BLOB) AS contenido FROM personal_contratos_pdf
                                WHERE contrato_id = $c AND borrado = 0 AND contenido IS NOT NULL
                                ORDER BY id DESC LIMIT 1",
                ("$c", contratoId))
            .FirstOrDefault();
        // The row is treated as absent unless the cast content is a non-empty byte array, so a
        // NULL or zero-length BLOB counts as no PDF.
        if (r is not null && r["contenido"] is byte[] b && b.Length > 0)
            return (S(r["nombre_archivo"]), b);
        return null;
    }

    // crearPdfFinalDescargable_() del original, replanteado: exige que
    // EXISTA un PDF firmado adjunto y lo escribe en la ruta libre que entrega
    // Carpetas.RutaLibre, con su nombre original.
    public static (string? Ruta, string? Error) DescargarPdf(long contratoId, string nombreBase)
    {
        // Un error al armar y guardar el PDF es mensaje de accion FALLIDA,
        // no "el sistema se rompio" (CLAUDE.md regla 1).
        try
        {
            var pdf = LeerPdf(contratoId);
            if (pdf is null)
                return (null, "Este contrato no tiene un PDF firmado guardado en este equipo.");
            // nombre del archivo adjunto primero; si llega sin nombre, el
            // base
            var n = Path.GetFileNameWithoutExtension(pdf.Value.Nombre.Trim());
            // A blank stored name falls back to nombreBase.
            if (n.Length == 0) n = nombreBase;
            var dest = Carpetas.RutaLibre(n, ".pdf");
            File.WriteAllBytes(dest, pdf.Value.Datos);
            return (dest, null);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Contratos.DescargarPdf", ex);
            return (null, "No se pudo guardar el PDF: " + ex.Message);
        }
    }

    // Un marcador: category = subtitulo del grupo, label = texto amigable,
    // key = clave pura, source = de donde se llena su valor (para la
    // insignia Manual/Empresa/Sucursal del panel).
    public sealed record Marcador(string Categoria, string Etiqueta, string Clave, string Fuente)
    {
        /// <summary>
        /// The text inserted into a template is always the canonical form without inner spaces.
        /// </summary>
        public string Texto => "{{" + Clave + "}}";
        public string Insignia => InsigniaDe(Fuente);
    }

    // Trabajador del snapshot del reemplazo ($trabajador de
    // recopilarDatosParaReemplazo_ en el original).
    public sealed class DatosTrabajador
    {
        public long Id { get; init; }
        /// <summary>
        /// The Trim drops the separating space when either part is empty.
        /// </summary>
        public string NombreCompleto => (Nombres + " " + Apellidos).Trim();
        public string Rut { get; init; } = "";
        public string Nombres { get; init; } = "";
        public string Apellidos { get; init; } = "";
        public string Nacionalidad { get; init; } = "";
        public string FechaNac { get; init; } = "";
        public string Direccion { get; init; } = "";
        public string Cargo { get; init; } = "";
    }

    // Empresa del snapshot (config clave->valor; faltantes "").
    public sealed class DatosEmpresa
    {
        public string Nombre { get; init; } = "";
        public string Rut { get; init; } = "";
        public string Direccion { get; init; } = "";
    }

    // Sucursal referenciada por el contrato / lista de activas.
    public sealed class DatosSucursal
    {
        public long Id { get; init; }
        public string Nombre { get; init; } = "";
        public string Direccion { get; init; } = "";
        public string Comuna { get; init; } = "";
        /// <summary>
        /// The comuna is appended only when present. For example, "Av. Uno 123" with "Ñuñoa" gives
        /// "Av. Uno 123, Ñuñoa".
        /// </summary>
        public string DireccionCompleta => Direccion + (Comuna.Length > 0 ? ", " + Comuna : "");
    }

    // Plantilla del catalogo (tabla contrato_plantillas, reemplaza la hoja).
    public sealed record Plantilla(
        long Id,
        string Nombre,
        string Descripcion,
        string Contenido,
        string UpdatedAt)
    {
        public string Actualizado => FechaHora(UpdatedAt);
        // contrato_plantillas no guarda título: queda vacío y quien lo usa toma el nombre.
        public string Titulo { get; init; } = "";
    }

    // Contrato del trabajador (tabla personal_contratos) con los JOINs de la
    // pantalla: plantilla, sucursal y trabajador.
    public sealed class Contrato
    {
        public long Id { get; init; }
        public long PersonalId { get; init; }
        public long? PlantillaId { get; init; }
        public long? SucursalId { get; init; }
        public string Titulo { get; init; } = "";
        public string Contenido { get; init; } = "";
        public Dictionary<string, string> ManualValues { get; init; } = new();
        public string Estado { get; init; } = Contratos.Borrador;
        public string ArchivoPdf { get; init; } = "";
        public bool TienePdf { get; init; }
        public string PlantillaNombre { get; init; } = "";
        public string SucursalNombre { get; init; } = "";
        public string TrabajadorNombre { get; init; } = "";
        public string UpdatedAt { get; init; } = "";
        /// <summary>
        /// Only the exact lowercase "firmado" counts as signed. ObtenerContrato already maps every
        /// other stored value to borrador.
        /// </summary>
        public bool EsFirmado => Estado == Contratos.Firmado;
    }

    public sealed class DatosGuardar
    {
        public long? PlantillaId { get; init; }
        public long? SucursalId { get; init; }
        public string? Titulo { get; init; }
        public string Contenido { get; init; } = "";
        public IReadOnlyDictionary<string, string>? ManualValues { get; init; }
        public string? Estado { get; init; }
        public string? ArchivoPdf { get; init; }
    }
}
