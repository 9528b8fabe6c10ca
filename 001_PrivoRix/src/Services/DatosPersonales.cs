/*
 * Gives a customer's personal data to them, erases it while keeping the tax documents, and
 * produces the privacy documents that have to be shown on request. Every method that reads the
 * database opens its own connection with Open and disposes of it before returning. Each document
 * is built by chaining calls on a Documento, and the string versions turn it into plain text with
 * ATexto. Anonimizar refuses while a debt is still owed. Otherwise it blanks the customer row,
 * replaces the name on that customer's sales and passes the same connection to the points service.
 * Because the deletion certificate receives the name and RUT as arguments, the caller has to read
 * them before anonymizing, since afterwards the row only holds TextoSuprimido.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;
using static PrivoRix.Data.Db;

namespace PrivoRix.Services;

/// Cumplimiento de la Ley 21.719 (derechos ARCO+, portabilidad y supresión).
///
/// Este servicio entrega:
///
/// 1. ACCESO y PORTABILIDAD → InformePersona, a partir de los datos reales.
/// 2. SUPRESIÓN → Anonimizar, conservando solo lo que la norma tributaria obliga
///    a guardar (montos e IVA de los documentos emitidos).
/// 3. TRANSPARENCIA → AvisoPrivacidad y RegistroTratamiento, que el responsable
///    debe poder exhibir en cualquier momento.
///
/// Los documentos tributarios que han sido emitidos NO se borran: la ley obliga
/// a conservarlos por los plazos legales. Se anonimizan: se quita la
/// identificación que apuntaba a la persona y se anota por qué.
public static class DatosPersonales
{
    /// <summary>
    /// Marker written into clientes.razon_social and ventas.razon_social by Anonimizar, so an
    /// erased customer and their sales still show a readable value instead of an empty name.
    /// </summary>
    public const string TextoSuprimido = "(datos suprimidos)";

    // ─── 1 · Buscar a quién se le pide el informe ────────────────────────
    public static List<PersonaDato> Buscar(string filtro)
    {
        // The connection is disposed when the method returns, after the results have been copied
        // into PersonaDato records by ToList.
        using var c = Open();
        // Wraps the trimmed filter in wildcards so LIKE matches it anywhere in the name or RUT.
        // For example, "  ana " becomes "%ana%". The query returns at most 200 rows, ordered by
        // name.
        var p = "%" + filtro.Trim() + "%";
        return Query(c, @"
            SELECT c.id, c.rut, c.razon_social, c.telefono, c.email,
                   (SELECT COUNT(*) FROM ventas v WHERE v.id_cliente = c.id) AS docs,
                   (SELECT IFNULL(SUM(v.adeudado), 0) FROM ventas v
                     WHERE v.id_cliente = c.id AND v.estado_pago = 'DEBE'
                       AND v.estado_documento <> 'ANULADO') AS deuda
              FROM clientes c
             WHERE c.razon_social LIKE $f OR c.rut LIKE $f
             ORDER BY c.razon_social LIMIT 200", ("$f", p))
            .Select(r => new PersonaDato(
                Id:       (long)r["id"],
                Rut:      (string)r["rut"],
                Nombre:   (string)r["razon_social"],
                Contacto: string.Join(" · ", new[] { (string)r["telefono"], (string)r["email"] }
                                .Where(s => s.Length > 0)),
                Ventas:     (int)Convert.ToInt64(r["docs"]),
                Deuda:      Convert.ToDouble(r["deuda"]))).ToList();
    }

    // ─── 2 · Informe que se le entrega a la persona ──────────────────────
    public static Documento DocInformePersona(long clienteId)
    {
        // The customer row, the company row, the sales and the payments are all read on this one
        // connection. The points data comes through PuntosService calls.
        using var c = Open();
        var doc = new Documento { Titulo = "Informe de datos personales" };

        // SELECT * is used so the column loop below can read any identification field by name.
        var filas = Query(c, "SELECT * FROM clientes WHERE id = $i", ("$i", clienteId));
        if (filas.Count == 0) return doc;                // persona no encontrada: documento vacío
        var cl = filas[0];
        // Indexes [0] directly, so the report relies on config_empresa having a row with id 1.
        var emp = Query(c, "SELECT nombre, rut FROM config_empresa WHERE id = 1")[0];

        // Blank company fields are replaced by bracketed placeholders through Vacio, so the header
        // never shows an empty value.
        doc.Add(TipoBloque.Titulo,    "Informe de datos personales")
           .Add(TipoBloque.Subtitulo, "Ley 21.719 · Derecho de acceso y portabilidad")
           .Campo("Responsable del tratamiento", Vacio(emp["nombre"], "[nombre de la empresa]"))
           .Campo("RUT del responsable",         Vacio(emp["rut"],    "[RUT]"))
           .Campo("Fecha de emisión",            DateTime.Now.ToString("dd-MM-yyyy HH:mm"));

        doc.Seccion("1. DATOS DE IDENTIFICACIÓN Y CONTACTO");
        // Each pair is a printed label and a clientes column. A NULL column is printed as an empty
        // string, so every label still appears even when it has no value.
        foreach (var (lbl, col) in new[] {
            ("Nombre o razón social", "razon_social"), ("RUT", "rut"), ("Giro", "giro"),
            ("Dirección", "direccion"), ("Comuna", "comuna"), ("Contacto", "contacto"),
            ("Teléfono", "telefono"), ("Correo electrónico", "email"),
            ("Notas internas", "notas"), ("Estado", "estado") })
            doc.Campo(lbl, (cl[col] ?? "").ToString()!);

        doc.Seccion("2. FINALIDAD Y BASE DE LICITUD")
           .P("Sus datos se tratan para emitir documentos de venta, llevar el control de " +
              "pagos y deudas, y cumplir obligaciones tributarias.")
           .P("Base de licitud: ejecución de la relación comercial y cumplimiento de un " +
              "deber legal (normativa tributaria).");

        // The list is read once and used twice: for the section 3 table and again for the balance
        // at section 5, so both always come from the same rows.
        var docs = Query(c, @"SELECT fecha, tipo_documento, doc_numero, total, estado_pago, estado_documento, adeudado
                FROM ventas WHERE id_cliente = $i ORDER BY fecha", ("$i", clienteId));
        // The row count goes into the section heading. An annulled document stays in the table,
        // with " (ANULADO)" added to its payment state.
        doc.Seccion($"3. DOCUMENTOS ASOCIADOS ({docs.Count})")
           .Tabla(new[] { "Fecha", "Documento", "N°", "Total", "Estado" },
                  docs.Select(v => new[]
                  {
                      Fecha((string)v["fecha"]), (string)v["tipo_documento"], (string)v["doc_numero"],
                      Convert.ToDouble(v["total"]).ToString("N0"),
                      (string)v["estado_pago"] + ((string)v["estado_documento"] == "ANULADO" ? " (ANULADO)" : "")
                  }).ToList());

        // Payments have no customer column of their own, so they are joined to ventas to keep only
        // those belonging to this customer. venta_id is shown as the internal document reference.
        var abonos = Query(c, @"SELECT a.fecha, a.monto, a.venta_id FROM ventas_abonos a
               JOIN ventas v ON v.id = a.venta_id
              WHERE v.id_cliente = $i ORDER BY a.fecha", ("$i", clienteId));
        doc.Seccion($"4. PAGOS Y ABONOS REGISTRADOS ({abonos.Count})")
           .Tabla(new[] { "Fecha", "Abono", "Documento interno" },
                  abonos.Select(a => new[]
                  {
                      Fecha((string)a["fecha"]), Convert.ToDouble(a["monto"]).ToString("N0"),
                      a["venta_id"].ToString()!
                  }).ToList());

        // Only rows still marked DEBE and not annulled add their adeudado. For example, 1,000 owed
        // plus 500 on an annulled document gives 1,000. This is the same rule Buscar and
        // Anonimizar apply in SQL.
        double deuda = docs.Where(v => (string)v["estado_pago"] == "DEBE"
                                    && (string)v["estado_documento"] != "ANULADO")
                           .Sum(v => Convert.ToDouble(v["adeudado"]));
        // A balance of zero or less prints "Sin saldos pendientes." instead of an amount.
        doc.Seccion("5. SALDO PENDIENTE")
           .P(deuda > 0 ? $"Saldo por pagar: {deuda:N0}" : "Sin saldos pendientes.");

        // Programa de puntos: si la persona está en él, también es su información.
        var mov = PuntosService.Movimientos(clienteId).Where(m => m.Tipo != "VENTA").ToList();
        // The points section is added only if the person has movements other than VENTA or has
        // consent records. If they have neither, the report has no points section at all.
        var cons = PuntosService.Consentimientos(clienteId);
        if (mov.Count > 0 || cons.Count > 0)
        {
            // The balance comes from a separate PuntosService.Saldo call and is not derived from
            // the movements listed below.
            doc.Seccion("PROGRAMA DE PUNTOS")
               .P($"Saldo: {PuntosService.Saldo(clienteId).Disponibles:N0} puntos.")
               .Tabla(new[] { "Fecha", "Autorización", "Acción", "Versión" },
                      cons.Select(a => new[]
                      {
                          a.Fecha.ToString("dd-MM-yyyy HH:mm"), a.Finalidad, a.Accion,
                          a.Version.ToString()
                      }).ToList())
               .Tabla(new[] { "Fecha", "Movimiento", "Puntos", "Detalle" },
                      mov.Select(m => new[]
                      {
                          m.Fecha.ToString("dd-MM-yyyy"), m.Tipo, m.Puntos.ToString("N0"), m.Detalle
                      }).ToList());
        }

        // Closes the report with the rights section and the note. The note is always present,
        // including when sections 3 and 4 have empty tables.
        doc.Seccion("6. SUS DERECHOS")
           .P("Puede solicitar al responsable el acceso, la rectificación, la supresión de " +
              "sus datos, oponerse a su tratamiento y pedir su portabilidad.")
           .P("La supresión no alcanza a los documentos tributarios, que la ley obliga a " +
              "conservar; en ese caso los datos que lo identifican se eliminan y el " +
              "documento queda anonimizado.")
           .Nota("Informe generado por Gescom.");
        // Returned in fluent form so InformePersona can convert it to text and the UI can render
        // the same structure.
        return doc;
    }
    /// Informe en texto plano — se conserva para exportarlo a .txt.
    public static string InformePersona(long clienteId) => DocInformePersona(clienteId).ATexto();

    /// Lo guarda como archivo para entregárselo a la persona.
    public static string? ExportarPersona(long clienteId, string destino)
    {
        // Any exception from building the report or writing the file is caught and turned into the
        // returned message, so the caller only checks for null.
        try
        {
            var txt = InformePersona(clienteId);
            // An empty text is taken to mean the person was not found, and nothing is written.
            if (txt.Length == 0) return "No se encontró a esa persona.";
            // UTF8Encoding(true) writes a byte-order mark, so editors read the accented Spanish
            // text as UTF-8.
            File.WriteAllText(destino, txt, new UTF8Encoding(true));
            return null;
        }
        catch (Exception ex) { return "No se pudo exportar: " + ex.Message; }
    }

    // ─── 3 · Supresión ───────────────────────────────────────────────────
    /// Borra los datos identificatorios conservando los documentos tributarios,
    /// que por ley deben guardarse. Devuelve null si se ejecutó, o el
    /// motivo por el que no se puede.
    public static string? Anonimizar(long clienteId, out string resumen)
    {
        // Set first so every early return leaves the out parameter defined, as C# requires.
        resumen = "";
        // The lookup, the debt check, the count, both updates and PuntosService.Suprimir all run
        // on this one connection.
        using var c = Open();

        // The name is read before any update, because after the first UPDATE the row holds only
        // TextoSuprimido. It is needed for the refusal message and for the summary.
        var cli = Query(c, "SELECT razon_social FROM clientes WHERE id = $i",
                        ("$i", clienteId));
        // An unknown id returns a message without touching any table.
        if (cli.Count == 0) return "No se encontró a esa persona.";
        // Capture the name now; it cannot be read back from the row once it has been overwritten.
        string nombre = (string)cli[0]["razon_social"];

        // No se borra a quien todavía debe: la deuda es una obligación de la
        // empresa y sus datos siguen siendo necesarios para cobrarla.
        double deuda = Scalar<double>(c, @"SELECT IFNULL(SUM(adeudado), 0) FROM ventas
               WHERE id_cliente = $i AND estado_pago = 'DEBE' AND estado_documento <> 'ANULADO'",
               ("$i", clienteId));
        // Any positive balance blocks the erasure before anything is written, so a refused request
        // changes nothing. The message tells the user how to clear the block.
        if (deuda > 0)
            return $"No se puede suprimir: {nombre} mantiene una deuda vigente de {deuda:N0}. " +
                   $"Mientras exista la obligación pendiente hay base legítima para conservar sus " +
                   $"datos. Registra el pago (o anula el documento) y vuelve a intentarlo.";

        // Counts every sale of the customer, annulled ones included, because the UPDATE on ventas
        // below touches all of them. This number is the one reported in the log and in the
        // summary.
        long docs = Scalar<long>(c, "SELECT COUNT(*) FROM ventas WHERE id_cliente = $i",
                                 ("$i", clienteId));

        // 1) Fuera todo lo que identifica a la persona.
        Execute(c, @"UPDATE clientes SET rut = '', razon_social = $sup, giro = '', direccion = '',
                            comuna = '', contacto = '', telefono = '', email = '', notas = '',
                            estado = 'Inactivo'
                          WHERE id = $i",
                ("$sup", TextoSuprimido), ("$i", clienteId));

        // 2) Los documentos ya emitidos tienen que conservarse, pero
        // no tienen por qué seguir mostrando el nombre de la persona.
        Execute(c, @"UPDATE ventas SET razon_social = $sup, rut_cliente = ''
                          WHERE id_cliente = $i", ("$sup", TextoSuprimido), ("$i", clienteId));

        // 3) El programa de puntos.
        PuntosService.Suprimir(c, clienteId);

        // The log entry records the customer id, the current user and the document count, but not
        // the name.
        Bitacora.Escribir($"Ley 21.719 · supresión de datos del cliente {clienteId} " +
                          $"por {Session.Usuario}: {docs} documento(s) anonimizados", null);

        // Built only after every step has run. It uses the name captured before the updates.
        resumen = $"Datos de \"{nombre}\" suprimidos. Se anonimizaron {docs} documento(s), " +
                  $"conservando montos e IVA por obligación tributaria.";
        // Null means the erasure was carried out; a non-null string is the reason it was not.
        return null;
    }

    // ─── 4 · Documentos para exhibir ─────────────────────────────────────
    /// Aviso de privacidad, en el formato Documento.
    public static Documento DocAvisoPrivacidad()
    {
        // Reads the whole company row because the notice uses name, RUT, address, email and phone.
        using var c = Open();
        // Like the other documents, this indexes [0] and so expects config_empresa to have a row
        // with id 1.
        var emp = Query(c, "SELECT * FROM config_empresa WHERE id = 1")[0];
        // Computed once because the company name appears both in the subtitle and in the first
        // paragraph.
        string empresa = Vacio(emp["nombre"], "[nombre de la empresa]");

        var d = new Documento { Titulo = "Aviso de privacidad" };
        return d
            .Add(TipoBloque.Titulo, "Aviso de privacidad")
            .Add(TipoBloque.Subtitulo, empresa)
            .P($"{empresa}, RUT {Vacio(emp["rut"], "[RUT]")}, con domicilio en " +
               $"{Vacio(emp["direccion"], "[dirección]")}, es responsable del tratamiento de los " +
               "datos personales que usted nos entrega.")
            .Seccion("¿QUÉ DATOS TRATAMOS?")
            .P("Nombre o razón social, RUT, giro, dirección, comuna, teléfono y correo " +
               "electrónico, junto con el historial de sus compras y pagos.")
            .Seccion("¿PARA QUÉ?")
            .P("Para emitir sus documentos de venta, llevar el control de pagos y deudas, y " +
               "cumplir nuestras obligaciones tributarias y contables.")
            .Seccion("¿CON QUÉ FUNDAMENTO?")
            .P("En la ejecución de la relación comercial que usted mantiene con nosotros y en el " +
               "cumplimiento de deberes legales.")
            .Seccion("¿POR CUÁNTO TIEMPO?")
            .P("Mientras dure la relación comercial y, después, durante los plazos que la " +
               "normativa tributaria obliga a conservar la documentación.")
            .Seccion("¿CON QUIÉN LOS COMPARTIMOS?")
            .P("Con nadie, salvo cuando la ley o la autoridad competente lo exijan. Los datos se " +
               "guardan en nuestros propios equipos.")
            .Seccion("SUS DERECHOS")
            .P("Usted puede pedirnos acceder a sus datos, rectificarlos, suprimirlos, oponerse a su " +
               "tratamiento y solicitar su portabilidad.")
            .P($"Para ejercerlos escríbanos a {Vacio(emp["email"], "[correo de contacto]")} o " +
               $"llámenos al {Vacio(emp["fono"], "[teléfono]")}. Responderemos su solicitud en los " +
               "plazos que fija la ley.")
            .Nota($"Vigente desde {DateTime.Now:dd-MM-yyyy}.");
    }

    /// <summary>
    /// Plain-text version of the notice, for use with GuardarTexto.
    /// </summary>
    public static string AvisoPrivacidad() => DocAvisoPrivacidad().ATexto();

    /// Registro de actividades de tratamiento, generado a partir de lo que hay
    /// en la base de datos. Es el documento que el responsable debe mantener al
    /// día — aquí se calcula, para que no quede la diferencia entre lo que
    /// dice el papel y lo que guarda el sistema.
    public static Documento DocRegistroTratamiento()
    {
        // Every figure in the register is counted at generation time, so the document reflects the
        // current tables.
        using var c = Open();
        var emp = Query(c, "SELECT * FROM config_empresa WHERE id = 1")[0];

        long clientes  = Scalar<long>(c, "SELECT COUNT(*) FROM clientes");
        // A customer counts as having contact data if any one of phone, email or address is not
        // empty. Diagnostico uses the same condition.
        long conDatos  = Scalar<long>(c, "SELECT COUNT(*) FROM clientes WHERE telefono <> '' OR email <> '' OR direccion <> ''");
        long proov     = Scalar<long>(c, "SELECT COUNT(*) FROM proveedores");
        long usuarios  = Scalar<long>(c, "SELECT COUNT(*) FROM usuarios");
        long personal  = Scalar<long>(c, "SELECT COUNT(*) FROM personal");

        // Titulo is set on the object, and the same text is also added as the first block.
        var d = new Documento { Titulo = "Registro de actividades de tratamiento" };
        d.Add(TipoBloque.Titulo,    "Registro de actividades de tratamiento")
         .Add(TipoBloque.Subtitulo, "Ley 21.719 sobre protección de datos personales")
         .Campo("Responsable",       Vacio(emp["nombre"], "[nombre]"))
         .Campo("RUT",               Vacio(emp["rut"],    "[RUT]"))
         .Campo("Domicilio",         Vacio(emp["direccion"], "[dirección]"))
         .Campo("Contacto",          Vacio(emp["email"], "[correo]") + " · " + Vacio(emp["fono"], "[teléfono]"))
         .Campo("Actualizado",       DateTime.Now.ToString("dd-MM-yyyy"));

        // Each section is a two-column Aspecto/Detalle table built from fixed rows, with the
        // counts inserted as text.
        d.Seccion("A. CLIENTES")
         .Tabla(new[] { "Aspecto", "Detalle" }, new List<string[]>
        {
            new[] { "Registros",          $"{clientes} ({conDatos} con datos de contacto)" },
            new[] { "Categorías de datos","Identificación (nombre, RUT), contacto (dirección, comuna, teléfono, correo) e historial comercial (compras, pagos, deudas)." },
            new[] { "Finalidad",          "Emisión de documentos de venta, control de cobranza y cumplimiento tributario." },
            new[] { "Base de licitud",    "Ejecución de la relación comercial y cumplimiento de deber legal." },
            new[] { "Conservación",       "Mientras dure la relación y luego según los plazos tributarios de conservación." },
            new[] { "Destinatarios",      "Ninguno, salvo requerimiento legal." },
        });

        d.Seccion("B. PROVEEDORES")
         .Tabla(new[] { "Aspecto", "Detalle" }, new List<string[]>
        {
            new[] { "Registros",          proov.ToString() },
            new[] { "Alcance",            "Solo constituyen datos personales los de proveedores que son personas naturales." },
            new[] { "Finalidad",          "Registro de compras y cumplimiento tributario." },
        });

        // Staff and system users are counted from separate tables and shown together in one row.
        d.Seccion("C. PERSONAL Y USUARIOS DEL SISTEMA")
         .Tabla(new[] { "Aspecto", "Detalle" }, new List<string[]>
        {
            new[] { "Registros",          $"{personal} en personal · {usuarios} usuarios del sistema" },
            new[] { "Categorías de datos","Identificación, cargo y credenciales de acceso (las claves se guardan cifradas, nunca en texto)." },
            new[] { "Finalidad",          "Control de acceso, trazabilidad de operaciones y gestión interna." },
        });

        // The backup bullet reads Respaldo.CifrarRespaldos when the document is generated, so its
        // wording follows the current setting.
        d.Seccion("D. MEDIDAS DE SEGURIDAD APLICADAS")
         .Vineta("Acceso al sistema con usuario y clave personal (claves cifradas).")
         .Vineta("Permisos por rol: cada usuario ve solo lo que le corresponde.")
         .Vineta("La sección Configuración exige reconfirmar credenciales de administrador aunque haya una sesión abierta.")
         .Vineta("Respaldo automático diario, conservando las últimas 14 copias.")
         .Vineta("Respaldos manuales" + (Respaldo.CifrarRespaldos
                ? " CIFRADOS con clave (AES-256)."
                : " SIN cifrar. Se recomienda activar el cifrado en Configuración."))
         .Vineta("Registro de incidencias del sistema en bitácora.");

        // The closing section describes the access and erasure features of this class.
        // DocConstanciaSupresion is the written record it mentions.
        d.Seccion("E. EJERCICIO DE DERECHOS")
         .P("El sistema permite entregar a cada persona el detalle de sus datos (acceso y " +
            "portabilidad) y suprimirlos conservando anonimizados los documentos tributarios que " +
            "la ley obliga a mantener. Cada supresión deja una constancia escrita.")
         .Nota("Documento generado por Gescom.");
        return d;
    }
    /// <summary>
    /// Plain-text version of the register, for use with GuardarTexto.
    /// </summary>
    public static string RegistroTratamiento() => DocRegistroTratamiento().ATexto();

    /// Constancia de que se ejecutó una supresión, como prueba de que se
    /// atendió la solicitud.
    public static Documento DocConstanciaSupresion(string nombre, string rut, long docsAnonimizados)
    {
        // Only the company name and RUT are read; the data about the person comes in through the
        // parameters.
        using var c = Open();
        // Expects a config_empresa row with id 1, like the other documents.
        var emp = Query(c, "SELECT nombre, rut FROM config_empresa WHERE id = 1")[0];
        // The date and the user are taken when the certificate is built, so it should be generated
        // right after Anonimizar succeeds.
        var d = new Documento { Titulo = "Constancia de supresión de datos personales" };
        return d
            .Add(TipoBloque.Titulo,    "Constancia de supresión de datos personales")
            .Add(TipoBloque.Subtitulo, "Ley 21.719 · Derecho de supresión")
            .Campo("Responsable del tratamiento", Vacio(emp["nombre"], "[nombre de la empresa]"))
            .Campo("RUT del responsable",         Vacio(emp["rut"],    "[RUT]"))
            .Campo("Titular de los datos",        nombre)
            .Campo("RUT del titular",             rut)
            .Campo("Fecha y hora de la supresión", DateTime.Now.ToString("dd-MM-yyyy HH:mm"))
            .Campo("Ejecutada por",               Session.Usuario)
            .Seccion("QUÉ SE SUPRIMIÓ")
            .Vineta("Nombre o razón social y RUT.")
            .Vineta("Dirección, comuna, teléfono, correo electrónico y datos de contacto.")
            .Vineta("Notas internas asociadas a la persona.")
            .Seccion("QUÉ SE CONSERVÓ Y POR QUÉ")
            .P($"Se conservaron {docsAnonimizados} documento(s) de venta con sus montos, IVA y " +
               "folios, ya anonimizados: la normativa tributaria obliga a mantener la documentación " +
               "por los plazos legales, y esos documentos ya no permiten identificar al titular.")
            .Seccion("EFECTO")
            .P("A partir de esta fecha el responsable no conserva datos que permitan identificar al " +
               "titular, salvo lo indicado en el punto anterior. La supresión es definitiva y no " +
               "puede revertirse.")
            .Nota("Constancia generada automáticamente por Gescom en el momento de la supresión.");
    }

    /// <summary>
    /// Follows the same convention as ExportarPersona: null on success, a message if the write
    /// throws. It writes UTF-8 with a byte-order mark.
    /// </summary>
    public static string? GuardarTexto(string texto, string destino)
    {
        try { File.WriteAllText(destino, texto, new UTF8Encoding(true)); return null; }
        catch (Exception ex) { return "No se pudo guardar: " + ex.Message; }
    }

    // ─── 5 · Diagnóstico ─────────────────────────────────────────────────
    /// Qué datos personales tiene el sistema y qué se hace con ellos. Sirve para
    /// auditar la situación real antes de responder un requerimiento de acceso.
    public record PuntoDiagnostico(bool Ok, string Texto);

    /// <summary>
    /// Returns a fixed list of five points, in order: contact data, debts, notes, backups and
    /// company data. Ok false marks a point that needs attention.
    /// </summary>
    public static List<PuntoDiagnostico> Diagnostico()
    {
        // Items are added in display order; this order is the one listed above.
        var lista = new List<PuntoDiagnostico>();
        using var c = Open();

        // Despite its name, this variable counts customers whose notas field is not empty.
        long clientes   = Scalar<long>(c, "SELECT COUNT(*) FROM clientes WHERE notas <> ''");
        long conContacto= Scalar<long>(c, "SELECT COUNT(*) FROM clientes WHERE telefono <> '' OR email <> '' OR direccion <> ''");
        // Counts distinct customers with an unpaid, non-annulled sale. Rows with id_cliente of
        // zero or less are excluded, so sales not tied to a customer are not counted.
        long conDeuda   = Scalar<long>(c, @"SELECT COUNT(DISTINCT id_cliente) FROM ventas WHERE estado_pago = 'DEBE' AND estado_documento <> 'ANULADO' AND id_cliente > 0");

        // This point is always created with Ok true; it only reports how many records hold contact
        // data.
        lista.Add(new PuntoDiagnostico(true, $"Guardas datos de contacto de {conContacto} persona(s) o empresa(s)."));
        // Ok is true only when the debt count is zero, and the same test chooses the text.
        lista.Add(new PuntoDiagnostico(conDeuda == 0, conDeuda == 0
            ? "No hay deudas vigentes registradas a nombre de personas."
            : $"{conDeuda} persona(s) con deuda vigente: los datos de deuda exigen más cuidado y no se pueden suprimir mientras la obligación siga viva."));
        lista.Add(new PuntoDiagnostico(clientes == 0, clientes == 0
            ? "Ningún cliente tiene notas internas escritas."
            : $"{clientes} cliente(s) tienen notas internas. Revisa que no contengan juicios personales ni datos sensibles (salud, situación económica)."));
        // Backup encryption is read from Respaldo.CifrarRespaldos at call time, and the same flag
        // sets both Ok and the message.
        lista.Add(new PuntoDiagnostico(Respaldo.CifrarRespaldos, Respaldo.CifrarRespaldos
            ? "Los respaldos manuales se guardan cifrados con clave."
            : "Los respaldos NO están cifrados: si el pendrive se pierde, los datos quedan expuestos y eso constituye una brecha que debe notificarse."));

        // Reads only the four fields that the check below requires.
        var emp = Query(c, "SELECT nombre, rut, email, fono FROM config_empresa WHERE id = 1")[0];
        // Every one of nombre, rut, email and fono must have a non-blank value after trimming. A
        // NULL counts as blank, so one missing field makes the point fail.
        bool empCompleto = new[] { "nombre", "rut", "email", "fono" }
            .All(k => (emp[k] ?? "").ToString()!.Trim().Length > 0);
        lista.Add(new PuntoDiagnostico(empCompleto, empCompleto
            ? "Los datos de la empresa están completos para figurar como responsable."
            : "Faltan datos de la empresa (nombre, RUT, correo o teléfono): son obligatorios en el aviso de privacidad y en el registro de tratamiento."));

        return lista;
    }

    // ─── Helpers ─────────────────────────────────────────────────────────
    private static string Vacio(object? valor, string siVacio)
    {
        // A NULL value becomes an empty string, and whitespace-only text becomes empty after Trim.
        // For example, "   " returns the placeholder, while " ACME " returns "ACME".
        var s = (valor ?? "").ToString()!.Trim();
        return s.Length > 0 ? s : siVacio;
    }

    /// <summary>
    /// Parses with the invariant culture and prints day-month-year. Text that cannot be parsed is
    /// returned unchanged, so a bad value in fecha is shown as stored instead of throwing.
    /// </summary>
    private static string Fecha(string iso)
        => DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var f)
            ? f.ToString("dd-MM-yyyy") : iso;
}
