/*
 * Keeps a bank of job applicants in SQLite, in the postulantes_rrhh table, and hires them into the
 * personal table. Listar and Obtener read rows through the same joined SELECT and map them with
 * Leer into Ficha objects. Guardar and CambiarEstado write them back; Guardar builds its SQL from
 * Columnas and takes its parameters from Valores, so those two lists must stay aligned. Contratar
 * reads an applicant, creates or fills in the matching personal row, moves the application state
 * and then hands the contract to Contratos.GuardarContrato. The other members are fixed choice
 * lists and text helpers for display and for building messages to an applicant.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Banco de postulantes (RRHH). Cada postulante indica el cargo postulado y su estado de postulación;
/// al contratarlo queda registrado en Personal y se le guarda un contrato.
/// </summary>
public static class Postulantes
{
    /// <summary>Requisito del banco de postulantes: Recursos Humanos.</summary>
    public const string Permiso = "cfg_personal";

    /// <summary>Idiomas estándar que ofrece la aplicación.</summary>
    public static readonly IReadOnlyList<string> Idiomas = new[]
    {
        "Español", "Inglés", "Francés", "Portugués", "Alemán", "Italiano",
        "Chino Mandarín", "Japonés", "Coreano", "Ruso", "Árabe", "Mapudungun", "Otro"
    };

    /// <summary>Nacionalidades estándar ordenadas alfabéticamente.</summary>
    public static readonly IReadOnlyList<string> Nacionalidades = new[]
    {
        "Chilena", "Argentina", "Boliviana", "Brasileña", "Colombiana", "Peruana", "Ecuatoriana",
        "Venezolana", "Uruguaya", "Paraguaya", "Mexicana", "Estadounidense", "Canadiense",
        "Costarricense", "Panameña", "Guatemalteca", "Hondureña", "Salvadoreña", "Nicaragüense",
        "Puertorriqueña", "Cubana", "Dominicana", "Española", "Portuguesa", "Italiana", "Francesa",
        "Alemana", "Británica", "Irlandesa", "Belga", "Holandesa", "Suiza", "Austriaca", "Sueca",
        "Noruega", "Finlandesa", "Danesa", "Polaca", "Checa", "Eslovaca", "Húngara", "Rumana",
        "Búlgara", "Griega", "Turca", "Rusa", "Ucraniana", "Croata", "Serbia", "Bosnia", "Eslovena",
        "Estonia", "Letona", "Lituana", "China", "Japonesa", "Coreana", "India", "Pakistaní",
        "Bangladesí", "Tailandesa", "Vietnamita", "Malasia", "Singapurense", "Indonesia", "Filipina",
        "Camboyana", "Laosiana", "Mongola", "Nepalí", "Srilanquesa", "Bhutanesa", "Emiratí",
        "Qatarí", "Kuwaití", "Bahrainí", "Saudí", "Israelí", "Libanesa", "Jordana", "Iraní",
        "Egipcia", "Marroquí", "Argelina", "Tunecina", "Libia", "Sudafricana", "Nigeriana",
        "Keniana", "Etíope", "Ghanesa", "Tanzana", "Ugandesa", "Camerunesa", "Congoleña",
        "Senegalesa", "Angoleña", "Mozambiqueña", "Zimbabuense", "Australiana", "Neozelandesa",
        "Otro"
    }.OrderBy(n => n, StringComparer.Create(CultureInfo.GetCultureInfo("es-CL"), true)).ToArray();

    /// <summary>Licencias de conducción permitidas en Chile (Clase A1 a A5, B, C, D, E y F).</summary>
    public static readonly IReadOnlyList<string> Licencias = new[]
    {
        "Clase A1", "Clase A2", "Clase A3", "Clase A4", "Clase A5",
        "Clase B", "Clase C", "Clase D", "Clase E", "Clase F"
    };

    /// <summary>Rangos de antigüedad: clave guardada y etiqueta mostrada.</summary>
    public static readonly IReadOnlyList<(string Clave, string Etiqueta)> Antiguedades = new[]
    {
        ("lt1", "Menos de 1 año"), ("1-2", "1 a 2 años"), ("3-5", "3 a 5 años"),
        ("6-9", "6 a 9 años"), ("10+", "10 años y más")
    };

    /// <summary>Columnas editables de la ficha, en orden y con el mismo nombre que en la tabla.</summary>
    private static readonly string[] Columnas =
    {
        "rut", "nombres", "apellidos", "nacionalidad", "email", "fono_postulante", "direccion_postulante",
        "ciudad", "cargo_id", "cargo_postulado", "estado_postulacion_id", "antiguedad_laboral", "idiomas",
        "licencia_conducir", "recomendaciones", "nombre_recomendador", "fono_recomendador",
        "ciudad_recomendador", "nota_adicional", "institucion1", "carrera_estudiada1", "tiempo_estudio1",
        "salio_titulado1", "institucion2", "carrera_estudiada2", "tiempo_estudio2", "salio_titulado2",
        "institucion3", "curso_estudiado1", "tiempo_estudio_post1", "salio_titulado_post1", "institucion4",
        "curso_estudiado2", "tiempo_estudio_post2", "salio_titulado_post2", "empresa1", "cargo_desempenado1",
        "experiencia_en_cargo1", "empresa2", "cargo_desempenado2", "experiencia_en_cargo2", "empresa3",
        "cargo_desempenado3", "experiencia_en_cargo3", "fecha_nacimiento"
    };

    /// <summary>Mensajes rápidos para comunicarse con un postulante.</summary>
    public sealed record PlantillaMensaje(string Id, string Etiqueta, string Detalle, bool AgregaContacto)
    {
        /// <summary>
        /// Returning the label means anything that shows the record through ToString displays
        /// Etiqueta rather than the full record text.
        /// </summary>
        public override string ToString() => Etiqueta;
    }

    /// <summary>
    /// Four fixed templates keyed by Id. ArmarMensaje appends LineaContacto only for those with
    /// AgregaContacto set, which here are "entrevista" and "contratado".
    /// </summary>
    public static readonly IReadOnlyList<PlantillaMensaje> Mensajes = new[]
    {
        new PlantillaMensaje("entrevista", "Entrevista de selección",
                             "Saliste seleccionado para efectuar la entrevista de selección.", AgregaContacto: true),
        new PlantillaMensaje("psicologica", "Entrevista psicológica",
                             "Saliste seleccionado para el segundo proceso de selección, que es la entrevista psicológica.",
                             AgregaContacto: false),
        new PlantillaMensaje("contratado", "Ingreso a la empresa",
                             "Saliste seleccionado para formar parte de nuestra empresa. ¡Felicitaciones!",
                             AgregaContacto: true),
        new PlantillaMensaje("no-seleccionado", "No seleccionado",
                             "No fuiste seleccionado para este proceso de postulación, pero no te desanimes, " +
                             "tus datos están guardados y constantemente los estamos revisando. De darse otra " +
                             "oportunidad te volveremos a contactar, y quién sabe, ¡tal vez esa sea la indicada!",
                             AgregaContacto: false)
    };

    /// <summary>
    /// Added as its own paragraph after the template's Detalle, and only when the template asks for
    /// it.
    /// </summary>
    private const string LineaContacto = "Te contactaremos para organizar tu proceso de integración a nuestro equipo.";

    /// <summary>
    /// The LEFT JOINs keep applicants whose cargo_id or estado_postulacion_id is null or has no
    /// match. Their cargo_nombre and estado_nombre then come back null, and Leer turns them into
    /// "". Rows with borrado set are never returned. The text ends in an open WHERE, so Listar can
    /// append " AND ..." clauses directly.
    /// </summary>
    private const string SelectBase = @"
        SELECT p.*, c.nombre AS cargo_nombre, e.nombre AS estado_nombre
          FROM postulantes_rrhh p
          LEFT JOIN cargos c ON c.id = p.cargo_id
          LEFT JOIN estado_postulacion e ON e.id = p.estado_postulacion_id
         WHERE p.borrado = 0";

    /// <summary>
    /// Captures the first run of digits with an optional decimal part after a dot or a comma. For
    /// "1,5 años" it captures "1,5".
    /// </summary>
    private static readonly Regex RxNumero = new(@"([0-9]+(?:[.,][0-9]+)?)", RegexOptions.Compiled);

    /// <summary>Devuelve la etiqueta de una clave de antigüedad. Una clave desconocida se muestra tal
    /// cual.</summary>
    public static string EtiquetaAntiguedad(string? valor)
    {
        // A null value counts as blank.
        var v = (valor ?? "").Trim();
        // A miss yields the default tuple, whose Clave is null. That null is what the next line
        // tests.
        var par = Antiguedades.FirstOrDefault(a => a.Clave == v);
        // "3-5" gives "3 a 5 años". An unknown key such as "abc" is returned unchanged. Null or
        // blank input gives "-".
        return par.Clave is null ? v.Length > 0 ? v : "-" : par.Etiqueta;
    }

    /// <summary>Convierte el guardado interno SI/NO en el texto que se muestra.</summary>
    public static string SiNo(string? valor)
    {
        // The comparison ignores case and surrounding spaces, so "si " and "SI" both count as yes.
        var v = (valor ?? "").Trim().ToUpperInvariant();
        if (v.Length == 0) return "-";
        if (v == "SI") return "Sí";
        // Any other non-empty text is returned trimmed in its original case. Since v is non-empty
        // here, valor is not null.
        return v == "NO" ? "No" : valor!.Trim();
    }

    /// <summary>Convierte textos como "6 meses", "2 años" o "1,5 años" en años, conservando las
    /// fracciones.</summary>
    public static double DuracionEnAnios(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return 0;
        var txt = valor.ToLowerInvariant();
        var match = RxNumero.Match(txt);
        if (!match.Success) return 0;
        // The comma is swapped for a dot and the text is parsed with the invariant culture, so
        // "1,5" and "1.5" both give 1.5. If the number cannot be parsed, the result is 0, not an
        // error.
        if (!double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Float,
                             CultureInfo.InvariantCulture, out var numero))
            return 0;
        // The unit is the text between the first number and the next one; if it contains "mes"
        // it counts as months, so "18 meses" → 1.5. The check is a plain substring one, so
        // "semestre" also contains "mes" and "4 semestres" → 0.333.
        var resto = txt.Substring(match.Index + match.Length);
        // Only the first quantity counts. For "2 años 6 meses" the unit is the text " años "
        // before the 6, so the result is 2 and the six months are not added.
        var siguiente = RxNumero.Match(resto);
        var unidad = siguiente.Success ? resto.Substring(0, siguiente.Index) : resto;
        // Text with no month marker is taken as years, so "3" and "3 años" both give 3.
        return unidad.Contains("mes") ? numero / 12d : numero;
    }

    /// <summary>Formato del resumen de experiencia y estudios.</summary>
    public static string ResumenAnios(double totalAnios)
    {
        // Zero, negative and unparsable totals, which DuracionEnAnios turns into 0, all show as
        // "-".
        if (totalAnios <= 0) return "-";
        // The total is converted to whole months first, rounding halves up. Example: 1.5 gives 18
        // months, so anios is 1 and resto is 6.
        var meses = (int)Math.Round(totalAnios * 12, MidpointRounding.AwayFromZero);
        var anios = meses / 12;
        var resto = meses % 12;
        var partes = new List<string>();
        if (anios > 0) partes.Add($"{anios} {(anios == 1 ? "año" : "años")}");
        if (resto > 0) partes.Add($"{resto} {(resto == 1 ? "mes" : "meses")}");
        // This is reached when a small positive total rounds to 0 months. For example, 0.03 years
        // is 0.36 months, which gives "0 meses (0,00 años)".
        if (partes.Count == 0) partes.Add("0 meses");
        // The decimal figure is recomputed from the rounded months and printed with the es-CL
        // decimal comma. Example: 18 months prints "1,50", and the full result is "1 año y 6 meses
        // (1,50 años)".
        var decimales = (meses / 12.0).ToString("0.00", CultureInfo.GetCultureInfo("es-CL"));
        return string.Join(" y ", partes) + " (" + decimales + " años)";
    }

    /// <summary>Arma el mensaje que se enviará al postulante a partir de la plantilla elegida. Si no se
    /// indica la empresa, se usa la registrada en Contratos.</summary>
    public static string ArmarMensaje(PlantillaMensaje plantilla, Ficha? p, string? empresa = null)
    {
        // With a null ficha, or blank names, the greeting uses a line of underscores to be filled
        // in by hand.
        var nombre = $"{p?.Nombres} {p?.Apellidos}".Trim();
        if (nombre.Length == 0) nombre = "________";
        var emp = (empresa ?? "").Trim();
        // Contratos.Empresa() is only consulted when no company name was passed in. If that name
        // is also blank, the signature becomes just "Equipo.".
        if (emp.Length == 0) emp = Contratos.Empresa().Nombre.Trim();
        var sb = new StringBuilder();
        // Paragraphs are separated by "\n\n". The layout is greeting, fixed opening, the
        // template's Detalle, the optional contact line, then the sign-off.
        sb.Append("Estimado/a: ").Append(nombre).Append("\n\n");
        sb.Append("Esperamos que te encuentres muy bien.\n\n");
        sb.Append("En relación a tu postulación, te informamos que:\n\n");
        sb.Append(plantilla.Detalle);
        if (plantilla.AgregaContacto)
            sb.Append("\n\n").Append(LineaContacto);
        sb.Append("\n\nSaludos cordiales,\n");
        sb.Append(emp.Length > 0 ? "Equipo " + emp + "." : "Equipo.");
        return sb.ToString();
    }

    /// <summary>
    /// Null and DBNull both become "", which lets Leer read nullable columns without checks.
    /// Numbers are formatted with the invariant culture.
    /// </summary>
    private static string S(object? v) => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    /// <summary>Lee una fila de la tabla de postulantes.</summary>
    private static Ficha Leer(Dictionary<string, object?> r) => new()
    {
        Id = Convert.ToInt64(r["id"]),
        Rut = S(r.GetValueOrDefault("rut")).Trim(),
        Nombres = S(r.GetValueOrDefault("nombres")).Trim(),
        Apellidos = S(r.GetValueOrDefault("apellidos")).Trim(),
        Nacionalidad = S(r.GetValueOrDefault("nacionalidad")).Trim(),
        Email = S(r.GetValueOrDefault("email")).Trim(),
        Fono = S(r.GetValueOrDefault("fono_postulante")).Trim(),
        Direccion = S(r.GetValueOrDefault("direccion_postulante")).Trim(),
        Ciudad = S(r.GetValueOrDefault("ciudad")).Trim(),
        CargoId = r.GetValueOrDefault("cargo_id") is { } cid and not DBNull ? Convert.ToInt64(cid) : null,
        CargoPostulado = S(r.GetValueOrDefault("cargo_postulado")).Trim(),
        CargoNombre = S(r.GetValueOrDefault("cargo_nombre")).Trim(),
        EstadoId = r.GetValueOrDefault("estado_postulacion_id") is { } eid and not DBNull
            ? Convert.ToInt64(eid)
            : null,
        EstadoNombre = S(r.GetValueOrDefault("estado_nombre")).Trim(),
        Antiguedad = S(r.GetValueOrDefault("antiguedad_laboral")).Trim(),
        Idiomas = S(r.GetValueOrDefault("idiomas")).Trim(),
        Licencia = S(r.GetValueOrDefault("licencia_conducir")).Trim(),
        Recomendaciones = S(r.GetValueOrDefault("recomendaciones")).Trim(),
        NombreRecomendador = S(r.GetValueOrDefault("nombre_recomendador")).Trim(),
        FonoRecomendador = S(r.GetValueOrDefault("fono_recomendador")).Trim(),
        CiudadRecomendador = S(r.GetValueOrDefault("ciudad_recomendador")).Trim(),
        NotaAdicional = S(r.GetValueOrDefault("nota_adicional")).Trim(),
        FechaNacimiento = S(r.GetValueOrDefault("fecha_nacimiento")).Trim(),
        CreadoEn = S(r.GetValueOrDefault("created_at")).Trim(),
        Institucion1 = S(r.GetValueOrDefault("institucion1")).Trim(),
        Carrera1 = S(r.GetValueOrDefault("carrera_estudiada1")).Trim(),
        Tiempo1 = S(r.GetValueOrDefault("tiempo_estudio1")).Trim(),
        Titulado1 = S(r.GetValueOrDefault("salio_titulado1")).Trim(),
        Institucion2 = S(r.GetValueOrDefault("institucion2")).Trim(),
        Carrera2 = S(r.GetValueOrDefault("carrera_estudiada2")).Trim(),
        Tiempo2 = S(r.GetValueOrDefault("tiempo_estudio2")).Trim(),
        Titulado2 = S(r.GetValueOrDefault("salio_titulado2")).Trim(),
        Institucion3 = S(r.GetValueOrDefault("institucion3")).Trim(),
        Curso1 = S(r.GetValueOrDefault("curso_estudiado1")).Trim(),
        TiempoPost1 = S(r.GetValueOrDefault("tiempo_estudio_post1")).Trim(),
        TituladoPost1 = S(r.GetValueOrDefault("salio_titulado_post1")).Trim(),
        Institucion4 = S(r.GetValueOrDefault("institucion4")).Trim(),
        Curso2 = S(r.GetValueOrDefault("curso_estudiado2")).Trim(),
        TiempoPost2 = S(r.GetValueOrDefault("tiempo_estudio_post2")).Trim(),
        TituladoPost2 = S(r.GetValueOrDefault("salio_titulado_post2")).Trim(),
        Empresa1 = S(r.GetValueOrDefault("empresa1")).Trim(),
        CargoExp1 = S(r.GetValueOrDefault("cargo_desempenado1")).Trim(),
        ExpTiempo1 = S(r.GetValueOrDefault("experiencia_en_cargo1")).Trim(),
        Empresa2 = S(r.GetValueOrDefault("empresa2")).Trim(),
        CargoExp2 = S(r.GetValueOrDefault("cargo_desempenado2")).Trim(),
        ExpTiempo2 = S(r.GetValueOrDefault("experiencia_en_cargo2")).Trim(),
        Empresa3 = S(r.GetValueOrDefault("empresa3")).Trim(),
        CargoExp3 = S(r.GetValueOrDefault("cargo_desempenado3")).Trim(),
        ExpTiempo3 = S(r.GetValueOrDefault("experiencia_en_cargo3")).Trim()
    };

    /// <summary>Lista postulantes vivos con filtros opcionales por cargo y datos de ficha.</summary>
    public static List<Ficha> Listar(Filtros? f = null)
    {
        // A null filter set means no filtering at all. Only the SelectBase conditions then apply.
        f ??= new Filtros();
        // Each active filter appends one AND clause to the SQL and one named parameter to args.
        // Column names come from literals in this method, and user values travel only as
        // parameters.
        var sql = new StringBuilder(SelectBase);
        var args = new List<(string, object?)>();

        // A CargoId of 0 or less disables this filter.
        if (f.CargoId > 0)
        {
            sql.Append(" AND p.cargo_id = $cid");
            args.Add(("$cid", f.CargoId));
        }

        // One name matches either the free-text cargo_postulado or the joined cargos.nombre, so
        // the same parameter appears twice in the clause.
        if (f.CargoNombre.Trim().Length > 0)
        {
            sql.Append(" AND (p.cargo_postulado = $cnom OR c.nombre = $cnom)");
            args.Add(("$cnom", f.CargoNombre.Trim()));
        }

        // Each helper call needs a distinct parameter name; the third argument supplies it. Blank
        // values add nothing, so the order of these calls only changes the SQL text, not the
        // result.
        Igualdad("ciudad", f.Ciudad, "ciudad");
        Igualdad("antiguedad_laboral", f.Antiguedad, "antig");
        Contiene("idiomas", f.Idioma, "idioma");
        Igualdad("licencia_conducir", f.Licencia, "lic");
        Contiene("institucion1", f.Institucion1, "i1");
        Contiene("carrera_estudiada1", f.Carrera1, "ca1");
        Contiene("tiempo_estudio1", f.Tiempo1, "t1");
        Mismo("salio_titulado1", f.Titulado1, "st1");
        Contiene("institucion2", f.Institucion2, "i2");
        Contiene("carrera_estudiada2", f.Carrera2, "ca2");
        Contiene("tiempo_estudio2", f.Tiempo2, "t2");
        Mismo("salio_titulado2", f.Titulado2, "st2");
        Contiene("institucion3", f.Institucion3, "i3");
        Contiene("curso_estudiado1", f.Curso1, "cu1");
        Contiene("tiempo_estudio_post1", f.TiempoPost1, "tp1");
        Mismo("salio_titulado_post1", f.TituladoPost1, "sp1");
        Contiene("institucion4", f.Institucion4, "i4");
        Contiene("curso_estudiado2", f.Curso2, "cu2");
        Contiene("tiempo_estudio_post2", f.TiempoPost2, "tp2");
        Mismo("salio_titulado_post2", f.TituladoPost2, "sp2");
        Contiene("empresa1", f.Empresa1, "e1");
        Contiene("cargo_desempenado1", f.CargoExp1, "ce1");
        Contiene("experiencia_en_cargo1", f.ExpTiempo1, "x1");
        Contiene("empresa2", f.Empresa2, "e2");
        Contiene("cargo_desempenado2", f.CargoExp2, "ce2");
        Contiene("experiencia_en_cargo2", f.ExpTiempo2, "x2");
        Contiene("empresa3", f.Empresa3, "e3");
        Contiene("cargo_desempenado3", f.CargoExp3, "ce3");
        Contiene("experiencia_en_cargo3", f.ExpTiempo3, "x3");
        // Newest applicants come first, and id breaks ties between rows with the same created_at.
        sql.Append(" ORDER BY p.created_at DESC, p.id DESC");

        // The connection lives only for this call. Every row is mapped through Leer before the
        // connection is disposed.
        using var c = Db.Open();
        return Db.Query(c, sql.ToString(), args.ToArray()).Select(Leer).ToList();

        // Exact match on the trimmed value. A blank or null value skips the filter.
        void Igualdad(string columna, string? valor, string nombre)
        {
            var v = (valor ?? "").Trim();
            if (v.Length == 0) return;
            sql.Append($" AND p.{columna} = ${nombre}");
            args.Add(("$" + nombre, v));
        }

        // The value is wrapped as %value%, giving a substring match. For example, "Inglés" matches
        // a stored "Español, Inglés".
        void Contiene(string columna, string? valor, string nombre)
        {
            var v = (valor ?? "").Trim();
            if (v.Length == 0) return;
            sql.Append($" AND p.{columna} LIKE ${nombre}");
            args.Add(("$" + nombre, "%" + v + "%"));
        }

        // Only SI or NO, in any case, activates the filter. Any other text, including blank,
        // leaves the column unfiltered. The upper-casing matches how Valores stores these columns.
        void Mismo(string columna, string? valor, string nombre)
        {
            var v = (valor ?? "").Trim().ToUpperInvariant();
            if (v is not ("SI" or "NO")) return;
            sql.Append($" AND p.{columna} = ${nombre}");
            args.Add(("$" + nombre, v));
        }
    }

    /// <summary>Carga todos los datos de un postulante por su id interno.</summary>
    public static Ficha? Obtener(long id)
    {
        // Ids of 0 or less return null without opening a connection.
        if (id <= 0) return null;
        using var c = Db.Open();
        // This is the same query as SelectBase narrowed to one id. A soft-deleted or unknown id
        // gives no row, and the method returns null.
        var row = Db.Query(c, @"
        SELECT p.*, c.nombre AS cargo_nombre, e.nombre AS estado_nombre
          FROM postulantes_rrhh p
          LEFT JOIN cargos c ON c.id = p.cargo_id
          LEFT JOIN estado_postulacion e ON e.id = p.estado_postulacion_id
         WHERE p.borrado = 0 AND p.id = $id",
            ("$id", id)).FirstOrDefault();
        return row is null ? null : Leer(row);
    }

    /// <summary>Ciudades de la tabla Comunas más las que ya existen en postulantes.</summary>
    public static List<string> Ciudades()
    {
        using var c = Db.Open();
        // Active, non-deleted comunas come first, in alphabetical order, with blank names dropped.
        var ciudades = Db.Query(c, "SELECT comuna FROM comunas WHERE activo = 1 AND borrado = 0 ORDER BY comuna")
            .Select(r => S(r["comuna"]).Trim()).Where(s => s.Length > 0).ToList();
        // Cities typed on applicants are appended after the comunas, in their own alphabetical
        // order. The combined list is therefore not sorted as a whole.
        foreach (var r in Db.Query(c, @"SELECT DISTINCT ciudad FROM postulantes_rrhh
                                          WHERE borrado = 0 AND TRIM(ciudad) <> '' ORDER BY ciudad"))
        {
            var ciudad = S(r["ciudad"]).Trim();
            // The duplicate check ignores case, so an applicant city "SANTIAGO" is not added again
            // when "Santiago" is already listed.
            if (ciudad.Length > 0 && !ciudades.Contains(ciudad, StringComparer.OrdinalIgnoreCase))
                ciudades.Add(ciudad);
        }

        return ciudades;
    }

    /// <summary>
    /// Builds one parameter per entry in Columnas, named "$" plus the column. Guardar relies on
    /// this one-to-one match for both INSERT and UPDATE, so a new column must be added to both
    /// lists. Ids that are null or not positive are stored as NULL. SI/NO fields are stored in
    /// upper case, and a blank birth date is stored as NULL.
    /// </summary>
    private static (string, object?)[] Valores(Ficha p) => new (string, object?)[]
    {
        ("$rut", p.Rut.Trim()), ("$nombres", p.Nombres.Trim()), ("$apellidos", p.Apellidos.Trim()),
        ("$nacionalidad", p.Nacionalidad.Trim()), ("$email", p.Email.Trim()), ("$fono_postulante", p.Fono.Trim()),
        ("$direccion_postulante", p.Direccion.Trim()), ("$ciudad", p.Ciudad.Trim()),
        ("$cargo_id", p.CargoId is > 0 ? p.CargoId : null), ("$cargo_postulado", p.CargoPostulado.Trim()),
        ("$estado_postulacion_id", p.EstadoId is > 0 ? p.EstadoId : null),
        ("$antiguedad_laboral", p.Antiguedad.Trim()), ("$idiomas", p.Idiomas.Trim()),
        ("$licencia_conducir", p.Licencia.Trim()), ("$recomendaciones", p.Recomendaciones.Trim()),
        ("$nombre_recomendador", p.NombreRecomendador.Trim()), ("$fono_recomendador", p.FonoRecomendador.Trim()),
        ("$ciudad_recomendador", p.CiudadRecomendador.Trim()), ("$nota_adicional", p.NotaAdicional.Trim()),
        ("$institucion1", p.Institucion1.Trim()), ("$carrera_estudiada1", p.Carrera1.Trim()),
        ("$tiempo_estudio1", p.Tiempo1.Trim()), ("$salio_titulado1", p.Titulado1.Trim().ToUpperInvariant()),
        ("$institucion2", p.Institucion2.Trim()), ("$carrera_estudiada2", p.Carrera2.Trim()),
        ("$tiempo_estudio2", p.Tiempo2.Trim()), ("$salio_titulado2", p.Titulado2.Trim().ToUpperInvariant()),
        ("$institucion3", p.Institucion3.Trim()), ("$curso_estudiado1", p.Curso1.Trim()),
        ("$tiempo_estudio_post1", p.TiempoPost1.Trim()), ("$salio_titulado_post1", p.TituladoPost1.Trim().ToUpperInvariant()),
        ("$institucion4", p.Institucion4.Trim()), ("$curso_estudiado2", p.Curso2.Trim()),
        ("$tiempo_estudio_post2", p.TiempoPost2.Trim()), ("$salio_titulado_post2", p.TituladoPost2.Trim().ToUpperInvariant()),
        ("$empresa1", p.Empresa1.Trim()), ("$cargo_desempenado1", p.CargoExp1.Trim()),
        ("$experiencia_en_cargo1", p.ExpTiempo1.Trim()), ("$empresa2", p.Empresa2.Trim()),
        ("$cargo_desempenado2", p.CargoExp2.Trim()), ("$experiencia_en_cargo2", p.ExpTiempo2.Trim()),
        ("$empresa3", p.Empresa3.Trim()), ("$cargo_desempenado3", p.CargoExp3.Trim()),
        ("$experiencia_en_cargo3", p.ExpTiempo3.Trim()),
        ("$fecha_nacimiento", p.FechaNacimiento.Trim().Length > 0 ? p.FechaNacimiento.Trim() : null)
    };

    /// <summary>Inserta un postulante nuevo o actualiza la ficha existente.</summary>
    public static (long id, string? error) Guardar(Ficha p)
    {
        // Both checks run before any database access. On failure, the incoming Id is returned
        // along with the message.
        if (p.Rut.Trim().Length == 0) return (p.Id, "El RUT del postulante es obligatorio.");
        if (p.Nombres.Trim().Length == 0) return (p.Id, "Los nombres del postulante son obligatorios.");
        using var c = Db.Open();
        var valores = Valores(p);
        // An Id of 0 or less marks a new applicant, and a positive Id updates that row.
        if (p.Id <= 0)
        {
            var nombres = string.Join(", ", Columnas);
            // Produces "$rut, $nombres, ..." in the same order as the column list. This is what
            // ties each column to its Valores entry.
            var marcadores = string.Join(", ", Columnas.Select(cn => "$" + cn));
            Db.Execute(c, $"INSERT INTO postulantes_rrhh ({nombres}) VALUES ({marcadores})", valores);
            // The new id is read on the same connection right after the insert. It is written back
            // into p, so a second Guardar on the same object updates instead of inserting again.
            p.Id = Db.LastInsertId(c);
        }
        else
        {
            // Every editable column is rewritten, including blanks, so the Ficha must hold the
            // complete record. updated_at is set in local time; created_at is left alone.
            var asignaciones = string.Join(", ", Columnas.Select(cn => $"{cn} = ${cn}"));
            Db.Execute(c, "UPDATE postulantes_rrhh SET " + asignaciones + ", updated_at = datetime('now','localtime') " +
                          "WHERE id = $id", valores.Append(("$id", p.Id)).ToArray());
        }

        return (p.Id, null);
    }

    /// <summary>Actualiza solamente el estado de una postulación sin tocar el resto de la ficha.</summary>
    public static string? CambiarEstado(long id, long estadoId)
    {
        // The result is an error message, or null on success.
        if (id <= 0 || estadoId <= 0) return "Datos inválidos";
        using var c = Db.Open();
        // Soft-deleted applicants count as not found, so their state cannot be changed. This check
        // runs before the update.
        if (Db.Scalar<long>(c, "SELECT COUNT(*) FROM postulantes_rrhh WHERE id = $id AND borrado = 0",
            ("$id", id)) == 0)
            return "No se encontró el postulante";
        // Only estado_postulacion_id and updated_at change. The other fields of the record are not
        // touched.
        Db.Execute(c, @"UPDATE postulantes_rrhh SET estado_postulacion_id = $e,
                          updated_at = datetime('now','localtime') WHERE id = $id",
            ("$e", estadoId), ("$id", id));
        return null;
    }

    /// <summary>Estados de postulación disponibles, ordenados por nombre.</summary>
    public static List<(long Id, string Nombre)> Estados()
    {
        // Returns (id, trimmed name) pairs for non-deleted states ordered by name. This is the
        // source of the ids passed to CambiarEstado and Contratar.
        using var c = Db.Open();
        return Db.Query(c, "SELECT id, nombre FROM estado_postulacion WHERE borrado = 0 ORDER BY nombre")
            .Select(r => (Convert.ToInt64(r["id"]), S(r["nombre"]).Trim())).ToList();
    }

    /// <summary>Cargos para asociar a la postulación del candidato.</summary>
    public static List<(long Id, string Nombre)> Cargos()
    {
        // Same shape as Estados, but for cargos. Ficha.CargoId refers to these ids.
        using var c = Db.Open();
        return Db.Query(c, "SELECT id, nombre FROM cargos WHERE borrado = 0 ORDER BY nombre")
            .Select(r => (Convert.ToInt64(r["id"]), S(r["nombre"]).Trim())).ToList();
    }

    /// <summary>Datos del postulante para imprimir un contrato con los mismos campos del módulo Contratos.</summary>
    public static Contratos.DatosTrabajador ComoTrabajador(Ficha p) => new()
    {
        Id = 0,
        Rut = p.Rut,
        Nombres = p.Nombres,
        Apellidos = p.Apellidos,
        Nacionalidad = p.Nacionalidad,
        FechaNac = p.FechaNacimiento,
        Direccion = p.Direccion,
        Cargo = p.CargoPostulado.Length > 0 ? p.CargoPostulado : p.CargoNombre
    };

    /// <summary>Contrata al postulante: lo crea en Personal o completa los datos que le falten, actualiza
    /// el estado y guarda el contrato con la rutina de Contratos.</summary>
    public static (long idPersonal, long idContrato, string aviso, string? error) Contratar(
        long postulanteId, long estadoDestino, Contratos.DatosGuardar contrato)
    {
        // Obtener already rejects ids of 0 or less and soft-deleted applicants.
        var p = Obtener(postulanteId);
        if (p is null) return (0, 0, "", "No se encontró el postulante");
        var rut = p.Rut.Trim();
        if (rut.Length == 0) return (0, 0, "", "El postulante no tiene RUT válido");
        // The free-text cargo wins, and the joined cargo name is the fallback. This is the same
        // rule as CargoTabla and ComoTrabajador.
        var cargo = p.CargoPostulado.Length > 0 ? p.CargoPostulado : p.CargoNombre;
        // A destination state of 0 or less keeps the applicant's current state. That state may be
        // null.
        long? estado = estadoDestino > 0 ? estadoDestino : p.EstadoId;
        string? fechaNac = p.FechaNacimiento.Length > 0 ? p.FechaNacimiento : null;
        using var c = Db.Open();
        string aviso;
        long idPersonal;
        // Personal is matched on the exact trimmed RUT. If several rows share it, the one with the
        // lowest id is used.
        var existente = Db.Query(c, "SELECT * FROM personal WHERE rut = $r ORDER BY id LIMIT 1",
            ("$r", rut));
        if (existente.Count > 0)
        {
            idPersonal = Convert.ToInt64(existente[0]["id"]);
            var cambios = new List<(string columna, object? valor)>();
            // Fills a column only when the applicant has a value and the personal row's column is
            // empty. Existing personal data is never overwritten.
            void Completar(string columna, string valor)
            {
                if (valor.Trim().Length == 0) return;
                if (S(existente[0].GetValueOrDefault(columna)).Trim().Length > 0) return;
                cambios.Add((columna, valor.Trim()));
            }

            Completar("nacionalidad", p.Nacionalidad);
            Completar("direccion", p.Direccion);
            Completar("email", p.Email);
            Completar("fono", p.Fono);
            // The single applicant phone is used to fill three personal columns: fono, movil and
            // telefono.
            Completar("movil", p.Fono);
            Completar("telefono", p.Fono);
            Completar("comuna", p.Ciudad);
            Completar("cargo", cargo);
            // Handled separately because fechaNac may be null, which Completar does not accept.
            if (fechaNac is not null && S(existente[0].GetValueOrDefault("fecha_nac")).Trim().Length == 0)
                cambios.Add(("fecha_nac", fechaNac));
            // Unlike the other fields, the state is updated even when one is already set. For
            // example, an existing 3 and a target of 5 writes 5. A null target leaves the existing
            // state as it is.
            long? estadoActual = existente[0].GetValueOrDefault("estado_postulacion_id") is not null
                and not DBNull ? Convert.ToInt64(existente[0]["estado_postulacion_id"]) : null;
            if (estado is not null && estado != estadoActual)
                cambios.Add(("estado_postulacion_id", estado));
            if (cambios.Count > 0)
            {
                // Parameters are numbered by position. For example, changes to email and fono give
                // "email = $v0, fono = $v1", with $id added last.
                var asig = string.Join(", ", cambios.Select((ch, i) => ch.columna + " = $v" + i));
                Db.Execute(c, "UPDATE personal SET " + asig + " WHERE id = $id",
                    cambios.Select((ch, i) => ("$v" + i, ch.valor))
                           .Append(("$id", idPersonal))
                           .ToArray());
            }

            // The notice tells whether the existing row actually changed.
            aviso = cambios.Count > 0
                ? "El postulante ya existía; se actualizó su ficha."
                : "El postulante ya existe en Personal";
        }
        else
        {
            // A new personal row copies the applicant's data. The phone goes into telefono, fono
            // and movil. The row is created active, with comision and vendedor set to 0 and sexo
            // set to 'N'.
            Db.Execute(c, @"INSERT INTO personal (rut, nombres, apellidos, cargo, telefono, email, comision,
                                                   vendedor, activo, nacionalidad, direccion, fono, movil,
                                                   fecha_nac, comuna, sexo, estado_postulacion_id)
                             VALUES ($rut,$nom,$ape,$car,$tel,$mail,0,0,1,$nac,$dir,$fono,$movil,$fnac,$com,'N',$est)",
                ("$rut", rut), ("$nom", p.Nombres.Trim()), ("$ape", p.Apellidos.Trim()), ("$car", cargo.Trim()),
                ("$tel", p.Fono.Trim()), ("$mail", p.Email.Trim()), ("$nac", p.Nacionalidad.Trim()),
                ("$dir", p.Direccion.Trim()), ("$fono", p.Fono.Trim()), ("$movil", p.Fono.Trim()),
                ("$fnac", fechaNac), ("$com", p.Ciudad.Trim()), ("$est", estado));
            // The new row's id is read on the same connection right after the insert, and it
            // becomes the owner of the contract below.
            idPersonal = Db.LastInsertId(c);
            aviso = "Postulante contratado correctamente.";
        }

        // The applicant's own state changes only when a positive destination was given. With 0,
        // only the personal row may have received the current state.
        if (estadoDestino > 0)
            Db.Execute(c, @"UPDATE postulantes_rrhh SET estado_postulacion_id = $e,
                              updated_at = datetime('now','localtime') WHERE id = $id",
                ("$e", estadoDestino), ("$id", postulanteId));

        // This step runs after the personal and applicant writes, which are not undone here if it
        // fails. In that case the result carries the personal id, a contract id of 0, the notice
        // and the error.
        var (idContrato, errorContrato) = Contratos.GuardarContrato(idPersonal, null, contrato);
        return errorContrato is not null
            ? (idPersonal, 0, aviso, errorContrato)
            : (idPersonal, idContrato, aviso, null);
    }

    /// <summary>Filtros opcionales para la búsqueda de postulantes.</summary>
    public sealed class Filtros
    {
        /// <summary>
        /// Zero, the default, means no cargo filter.
        /// </summary>
        public long CargoId { get; set; }
        /// <summary>
        /// Matched against both the free-text cargo and the cargo table name.
        /// </summary>
        public string CargoNombre { get; set; } = "";
        public string Ciudad { get; set; } = "";
        public string Antiguedad { get; set; } = "";
        /// <summary>
        /// Substring match on the stored idiomas text.
        /// </summary>
        public string Idioma { get; set; } = "";
        public string Licencia { get; set; } = "";
        public string Institucion1 { get; set; } = "";
        public string Carrera1 { get; set; } = "";
        public string Tiempo1 { get; set; } = "";
        /// <summary>
        /// Only "SI" or "NO", in any case, filter. Any other text is ignored. The same holds for
        /// the other Titulado fields.
        /// </summary>
        public string Titulado1 { get; set; } = "";
        public string Institucion2 { get; set; } = "";
        public string Carrera2 { get; set; } = "";
        public string Tiempo2 { get; set; } = "";
        public string Titulado2 { get; set; } = "";
        public string Institucion3 { get; set; } = "";
        public string Curso1 { get; set; } = "";
        public string TiempoPost1 { get; set; } = "";
        public string TituladoPost1 { get; set; } = "";
        public string Institucion4 { get; set; } = "";
        public string Curso2 { get; set; } = "";
        public string TiempoPost2 { get; set; } = "";
        public string TituladoPost2 { get; set; } = "";
        public string Empresa1 { get; set; } = "";
        public string CargoExp1 { get; set; } = "";
        public string ExpTiempo1 { get; set; } = "";
        public string Empresa2 { get; set; } = "";
        public string CargoExp2 { get; set; } = "";
        public string ExpTiempo2 { get; set; } = "";
        public string Empresa3 { get; set; } = "";
        public string CargoExp3 { get; set; } = "";
        public string ExpTiempo3 { get; set; } = "";
    }

    /// <summary>Datos completos de un postulante.</summary>
    public sealed class Ficha
    {
        /// <summary>
        /// 0 or less marks an unsaved applicant, which Guardar inserts.
        /// </summary>
        public long Id { get; set; }
        public string Rut { get; set; } = "";
        public string Nombres { get; set; } = "";
        public string Apellidos { get; set; } = "";
        public string Nacionalidad { get; set; } = "";
        public string Email { get; set; } = "";
        public string Fono { get; set; } = "";
        public string Direccion { get; set; } = "";
        public string Ciudad { get; set; } = "";
        /// <summary>
        /// Null when the applicant has no linked cargo. Valores also writes non-positive ids as
        /// NULL.
        /// </summary>
        public long? CargoId { get; set; }
        public string CargoPostulado { get; set; } = "";
        /// <summary>
        /// Filled only from the join when reading. It is not part of Columnas, so setting it does
        /// not save anything.
        /// </summary>
        public string CargoNombre { get; set; } = "";
        public long? EstadoId { get; set; }
        /// <summary>
        /// Read-only name from the estado_postulacion join, like CargoNombre.
        /// </summary>
        public string EstadoNombre { get; set; } = "";
        public string Antiguedad { get; set; } = "";
        public string Idiomas { get; set; } = "";
        public string Licencia { get; set; } = "";
        public string Recomendaciones { get; set; } = "";
        public string NombreRecomendador { get; set; } = "";
        public string FonoRecomendador { get; set; } = "";
        public string CiudadRecomendador { get; set; } = "";
        public string NotaAdicional { get; set; } = "";
        /// <summary>
        /// Kept as text. Blank is saved as NULL, and Contratar passes it to personal only when
        /// non-empty.
        /// </summary>
        public string FechaNacimiento { get; set; } = "";
        /// <summary>
        /// Comes from created_at when reading and is never written by Guardar.
        /// </summary>
        public string CreadoEn { get; set; } = "";
        public string Institucion1 { get; set; } = "";
        public string Carrera1 { get; set; } = "";
        public string Tiempo1 { get; set; } = "";
        public string Titulado1 { get; set; } = "";
        public string Institucion2 { get; set; } = "";
        public string Carrera2 { get; set; } = "";
        public string Tiempo2 { get; set; } = "";
        public string Titulado2 { get; set; } = "";
        public string Institucion3 { get; set; } = "";
        public string Curso1 { get; set; } = "";
        public string TiempoPost1 { get; set; } = "";
        public string TituladoPost1 { get; set; } = "";
        public string Institucion4 { get; set; } = "";
        public string Curso2 { get; set; } = "";
        public string TiempoPost2 { get; set; } = "";
        public string TituladoPost2 { get; set; } = "";
        public string Empresa1 { get; set; } = "";
        public string CargoExp1 { get; set; } = "";
        public string ExpTiempo1 { get; set; } = "";
        public string Empresa2 { get; set; } = "";
        public string CargoExp2 { get; set; } = "";
        public string ExpTiempo2 { get; set; } = "";
        public string Empresa3 { get; set; } = "";
        public string CargoExp3 { get; set; } = "";
        public string ExpTiempo3 { get; set; } = "";

        /// <summary>RRHH: muestra "Apellidos Nombres", y solo los nombres si apellidos está vacío.</summary>
        public string NombreTabla
        {
            get
            {
                // Trim drops the joining space when one part is blank. For example, Apellidos ""
                // and Nombres "Ana" give "Ana". "-" is returned only when both are empty.
                var unido = (Apellidos + " " + Nombres).Trim();
                return unido.Length > 0 ? unido : (Nombres.Length > 0 ? Nombres : "-");
            }
        }

        /// <summary>"Nombres Apellidos" con espacio entre ambos y Trim para evitar espacios extra.</summary>
        public string NombreCompleto => (Nombres + " " + Apellidos).Trim();

        /// <summary>
        /// Blank cities display as "-". CargoTabla and EstadoTabla follow the same placeholder
        /// rule.
        /// </summary>
        public string CiudadTabla => Ciudad.Length > 0 ? Ciudad : "-";

        /// <summary>
        /// Uses the same free-text-first order as Contratar.
        /// </summary>
        public string CargoTabla => CargoPostulado.Length > 0 ? CargoPostulado :
            (CargoNombre.Length > 0 ? CargoNombre : "-");

        public string EstadoTabla => EstadoNombre.Length > 0 ? EstadoNombre : "-";

        /// <summary>
        /// Skips blank parts, so "X" and "Y" give "X, Y", while "X" and "" give just "X".
        /// </summary>
        public string DireccionCompleta => string.Join(", ",
            new[] { Direccion, Ciudad }.Where(s => s.Trim().Length > 0)).Trim();

        /// <summary>
        /// Sums the four study durations, each parsed by DuracionEnAnios, with unreadable ones
        /// counting as 0. For example, "5 años" plus "6 meses" gives 5.5, which ResumenAnios shows
        /// as "5 años y 6 meses (5,50 años)".
        /// </summary>
        public double TotalEstudios => DuracionEnAnios(Tiempo1) + DuracionEnAnios(Tiempo2) +
                                       DuracionEnAnios(TiempoPost1) + DuracionEnAnios(TiempoPost2);

        /// <summary>
        /// Same approach as TotalEstudios, applied to the three job durations.
        /// </summary>
        public double TotalExperiencia => DuracionEnAnios(ExpTiempo1) + DuracionEnAnios(ExpTiempo2) +
                                          DuracionEnAnios(ExpTiempo3);
    }
}
