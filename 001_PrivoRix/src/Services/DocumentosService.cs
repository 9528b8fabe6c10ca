using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Control documental de la fábrica: planos, instrucciones de trabajo, procedimientos y fichas
/// técnicas.
///
/// Un documento tiene un <b>código</b> estable —PL-001, IT-SOLD-02— y trae consigo su
/// historia de <b>revisiones</b>. Solo una está vigente. Subir una revisión nueva la deja «en borrador» hasta
/// que alguien la <b>aprueba</b>; al aprobarla, la que estaba vigente pasa a obsoleta.
/// El archivo se guarda completo: un plano es el producto, no se le recorta ni comprime.
/// </summary>
public static class DocumentosService
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public const string Borrador = "BORRADOR", Vigente = "VIGENTE", Obsoleta = "OBSOLETA";

    /// <summary>Tope del archivo de una revisión. Un plano.pdf o un jpg escaneado caben de sobra; más
    /// grande es un escaneo mal hecho, no un plano.</summary>
    public const int MaxBytes = 8 * 1024 * 1024;

    /// <summary>Tipos de documento: clave guardada y texto que se muestra.</summary>
    public static readonly (string Clave, string Texto)[] Tipos =
    [
        ("PLANO", "Plano"), ("INSTRUCCION", "Instrucción de trabajo"), ("PROCEDIMIENTO", "Procedimiento"),
        ("FICHA", "Ficha técnica"), ("OTRO", "Otro")
    ];

    // ========== Lectura ==========

    /// <summary>Todos los documentos, con la revisión vigente de cada uno. tipos: ver <see cref="Tipos"/>.</summary>
    public static List<Documento> Lista(bool soloActivos = true)
    {
        using var cn = Db.Open();
        // The subqueries give the current revision number and approval date, the total number of
        // revisions and the number of drafts. Documents marked as deleted never appear. Inactive
        // ones appear only when soloActivos is false.
        return Db.Query(cn, $@"SELECT d.*, IFNULL(p.nombre,'') AS producto, IFNULL(e.nombre,'') AS etapa,
                                      (SELECT MAX(r.numero) FROM fabrica_documento_revisiones r WHERE r.documento_id = d.id AND r.estado = '{Vigente}') AS vigente,
                                      (SELECT MAX(r.aprobado_en) FROM fabrica_documento_revisiones r WHERE r.documento_id = d.id AND r.estado = '{Vigente}') AS desde,
                                      (SELECT COUNT(*) FROM fabrica_documento_revisiones r WHERE r.documento_id = d.id) AS n,
                                      (SELECT COUNT(*) FROM fabrica_documento_revisiones r WHERE r.documento_id = d.id AND r.estado = '{Borrador}') AS borr
                                 FROM fabrica_documentos d LEFT JOIN productos p ON p.id = d.producto_id LEFT JOIN fabrica_etapas e ON e.id = d.etapa_id
                                WHERE IFNULL(d.borrado,0) = 0 {(soloActivos ? "AND d.activo = 1" : "")} ORDER BY d.codigo")
            .Select(r => new Documento(
                Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["titulo"]) ?? "",
                Convert.ToString(r["tipo"]) ?? "OTRO", r["producto_id"] == null ? null : Convert.ToInt64(r["producto_id"]),
                Convert.ToString(r["producto"]) ?? "", r["etapa_id"] == null ? null : Convert.ToInt64(r["etapa_id"]),
                Convert.ToString(r["etapa"]) ?? "", r["vigente"] == null ? null : Convert.ToInt32(r["vigente"]),
                Fecha(r["desde"]), Convert.ToInt32(r["n"]), Convert.ToInt32(r["borr"]) > 0, Convert.ToInt64(r["activo"]) == 1)).ToList();
    }

    /// <summary>Alta o edición del documento (no de sus revisiones). El código se mayusculiza: PL-001 = pl-001.</summary>
    public static (long Id, string Error) Guardar(long? id, string codigo, string titulo, string tipo,
        long? productoId, long? etapaId, bool activo)
    {
        // The code is upper-cased before both the duplicate check and the save, so "pl-001" and
        // "PL-001" count as the same code.
        codigo = (codigo ?? "").Trim().ToUpperInvariant();
        titulo = (titulo ?? "").Trim();
        if (codigo.Length < 2) return (0, "Ponle un código al documento (ej.: PL-001, IT-SOLD-02).");
        if (titulo.Length < 3) return (0, "Escribe el título del documento.");
        // An unknown type key is saved as "OTRO" instead of being rejected.
        if (Tipos.All(t => t.Clave != tipo)) tipo = "OTRO";

        using var cn = Db.Open();
        // Passing id ?? 0 excludes the document being edited from the duplicate count. A new
        // document uses 0, which excludes nothing.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_documentos WHERE upper(codigo) = $c AND IFNULL(borrado,0) = 0 AND id <> $i",
                ("$c", codigo), ("$i", id ?? 0)) > 0)
            return (0, $"Ya hay un documento con el código {codigo}.");
        var pars = new[] { ("$c", codigo), ("$t", titulo), ("$ti", tipo), ("$p", productoId),
            ("$e", etapaId), ("$a", (object)(activo ? 1 : 0)), ("$i", id ?? 0) };
        if (id is > 0)
        {
            Db.Execute(cn, @"UPDATE fabrica_documentos SET codigo = $c, titulo = $t, tipo = $ti, producto_id = $p, etapa_id = $e, activo = $a,
                                    updated_at = datetime('now','localtime') WHERE id = $i", pars);
            return (id.Value, null);
        }
        Db.Execute(cn, "INSERT INTO fabrica_documentos (codigo, titulo, tipo, producto_id, etapa_id, activo) VALUES ($c, $t, $ti, $p, $e, $a)", pars);
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>Historia de revisiones de un documento, de la más nueva a la más vieja.</summary>
    public static List<Revision> Revisiones(long documentoId)
    {
        using var cn = Db.Open();
        // length(archivo) gives the size without loading the file contents into the list.
        return Db.Query(cn, @"SELECT id, documento_id, numero, fecha, cambios, estado, archivo_nombre, length(archivo) AS bytes, aprobado_nombre, aprobado_en, cambio_id
                                FROM fabrica_documento_revisiones WHERE documento_id = $d ORDER BY numero DESC", ("$d", documentoId))
            .Select(r => new Revision(
                Convert.ToInt64(r["id"]), Convert.ToInt64(r["documento_id"]), Convert.ToInt32(r["numero"]),
                Fecha(r["fecha"]) ?? DateTime.Today, Convert.ToString(r["cambios"]) ?? "", Convert.ToString(r["estado"]) ?? Borrador,
                Convert.ToString(r["archivo_nombre"]) ?? "", r["bytes"] == null ? 0L : Convert.ToInt64(r["bytes"]),
                Convert.ToString(r["aprobado_nombre"]) ?? "", Fecha(r["aprobado_en"]), r["cambio_id"] == null ? null : Convert.ToInt64(r["cambio_id"]))).ToList();
    }

    // ========== Escritura ==========

    /// <summary>Sube un archivo como revisión nueva (queda en borrador). Un documento solo tiene una
    /// revisión en borrador a la vez: si ya hay una, se aprueba o se quita antes de subir otra.</summary>
    public static (long Id, string Error) NuevaRevision(long documentoId, byte[] archivo, string nombreArchivo, string cambios, long? cambioId = null)
    {
        if (archivo.Length == 0) return (0, "Elige el archivo de la revisión (PDF o imagen).");
        // The limit is 8 × 1024 × 1024 = 8,388,608 bytes. A file exactly that size is accepted.
        if (archivo.Length > MaxBytes) return (0, "El archivo pesa más de 8 MB: guárdalo más liviano (por ejemplo, el PDF en calidad normal).");
        if ((cambios ?? "").Trim().Length < 3) return (0, "Escribe qué cambió en esta revisión.");

        using var cn = Db.Open();
        // This enforces the rule of at most one draft per document. The new number below is only
        // computed once this check has passed.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_documento_revisiones WHERE documento_id = $d AND estado = 'BORRADOR'", ("$d", documentoId)) > 0)
            return (0, "Este documento ya tiene una revisión en borrador: apruébala o quítala antes de subir otra.");
        // Revisions are numbered from 0: with no rows MAX is null and IFNULL turns it into -1, so
        // the first upload is number 0. With revisions 0, 1 and 2 already stored, the next one is
        // 3. Numbers of removed drafts can be reused, since only the current maximum counts.
        var numero = (int)Db.Scalar<long>(cn, "SELECT IFNULL(MAX(numero),-1) + 1 FROM fabrica_documento_revisiones WHERE documento_id = $d", ("$d", documentoId));

        Db.Execute(cn, @"INSERT INTO fabrica_documento_revisiones (documento_id, numero, fecha, cambios, estado, archivo, archivo_nombre, cambio_id)
                         VALUES ($d, $n, $f, $c, 'BORRADOR', $a, $an, $ca)",
            ("$d", documentoId), ("$n", numero), ("$f", DateTime.Today.ToString("yyyy-MM-dd", Inv)), ("$c", cambios.Trim()),
            ("$a", archivo), ("$an", Path.GetFileName(nombreArchivo ?? "archivo")), ("$ca", cambioId));
        var id = Db.LastInsertId(cn);
        Tocar(cn, documentoId);
        return (id, null);
    }

    /// <summary>Aprueba una revisión en borrador: la que era vigente queda obsoleta y esta pasa a ser la vigente.</summary>
    public static string Aprobar(long revisionId)
    {
        using var cn = Db.Open();
        var r = Db.Query(cn, "SELECT documento_id, estado FROM fabrica_documento_revisiones WHERE id = $i", ("$i", revisionId)).FirstOrDefault();
        if (r is null) return "La revisión ya no existe.";
        if (Convert.ToString(r["estado"]) != Borrador) return "Solo se aprueba una revisión en borrador.";
        var docId = Convert.ToInt64(r["documento_id"]);
        // The approver's name is copied onto the revision as text: the full name, or the user name
        // when the full name is empty, and an empty string when the session user has no row.
        var aprobador = Db.Scalar<string>(cn, "SELECT COALESCE(NULLIF(nombre_completo,''), usuario) FROM usuarios WHERE id = $u", ("$u", Session.UserId)) ?? "";

        using var tx = cn.BeginTransaction();
        // Order matters. The current revision is marked obsolete before the draft is promoted.
        // Reversed, this UPDATE would also catch the newly promoted revision and leave the
        // document with nothing current. The transaction makes both changes land together or not
        // at all.
        Db.Execute(cn, "UPDATE fabrica_documento_revisiones SET estado = 'OBSOLETA' WHERE documento_id = $d AND estado = 'VIGENTE'", ("$d", docId));
        Db.Execute(cn, "UPDATE fabrica_documento_revisiones SET estado = 'VIGENTE', aprobado_nombre = $q, aprobado_en = datetime('now','localtime') WHERE id = $i",
            ("$q", aprobador), ("$i", revisionId));
        Tocar(cn, docId);
        tx.Commit();
        return null;
    }

    /// <summary>Quita una revisión que todavía es un borrador (las aprobadas no se tocan: son la historia).</summary>
    public static string QuitarBorrador(long revisionId)
    {
        using var cn = Db.Open();
        // The estado filter means approved or obsolete revisions are never deleted here. A zero
        // result, meaning no matching draft, is treated as not found.
        var docId = Db.Scalar<long>(cn, "SELECT documento_id FROM fabrica_documento_revisiones WHERE id = $i AND estado = 'BORRADOR'", ("$i", revisionId));
        if (docId == 0) return "Solo se quita una revisión en borrador (las aprobadas quedan en la historia).";
        Db.Execute(cn, "DELETE FROM fabrica_documento_revisiones WHERE id = $i", ("$i", revisionId));
        Tocar(cn, docId);
        return null;
    }

    /// <summary>
    /// Every change to a document's revisions also refreshes the document's updated_at.
    /// </summary>
    private static void Tocar(SqliteConnection cn, long documentoId) =>
        Db.Execute(cn, "UPDATE fabrica_documentos SET updated_at = datetime('now','localtime') WHERE id = $i", ("$i", documentoId));

    /// <summary>Escribe el archivo de una revisión a la carpeta temporal y devuelve la ruta, para abrirlo
    /// en el visor de PDFs o en el programa que lo abra. Si se pasa carpeta, lo guarda ahí con su nombre.</summary>
    public static string Exportar(long revisionId, string carpeta = null)
    {
        using var cn = Db.Open();
        var f = Db.Query(cn, @"SELECT r.archivo, r.archivo_nombre, r.numero, d.codigo FROM fabrica_documento_revisiones r JOIN fabrica_documentos d ON d.id = r.documento_id
                                WHERE r.id = $i", ("$i", revisionId)).FirstOrDefault();
        // Returns null when the revision does not exist or holds no byte content.
        if (f?["archivo"] is not byte[] bytes) return null;
        var dir = carpeta ?? Path.Combine(Path.GetTempPath(), "GescomDocumentos");
        Directory.CreateDirectory(dir);
        var ext = Path.GetExtension(Convert.ToString(f["archivo_nombre"]) ?? "");
        // The exported name is built from the code and the number, for example "PL-001 rev 3.pdf".
        // Exporting the same revision again overwrites that file. The extension comes from the
        // stored original name and may be empty.
        var ruta = Path.Combine(dir, $"{f["codigo"]} rev {f["numero"]}{ext}");
        File.WriteAllBytes(ruta, bytes);
        return ruta;
    }

    // ========== Para los cruces con las otras pestañas ==========

    /// <summary>
    /// Los documentos VIGENTES que le tocan a una etapa (por la etapa misma o por los productos que
    /// pasan por ella). Devuelve además el id y el número de la revisión vigente de cada documento.
    /// </summary>
    public static List<(Documento Doc, long RevisionId, int Numero)> VigentesPara(long? etapaId, IEnumerable<long> productos)
    {
        var ps = productos.ToHashSet();
        // A document qualifies through its stage only when etapaId is given, or through its
        // product when that product is in the list. Documents with no current revision are
        // skipped.
        var docs = Lista().Where(d => d.RevisionVigente is not null
            && (etapaId is not null && d.EtapaId == etapaId || d.ProductoId is { } p && ps.Contains(p))).ToList();
        if (docs.Count == 0) return [];
        using var cn = Db.Open();
        // This runs one query per document on a single shared connection. If there were more than
        // one current row, the highest number would win.
        return docs.Select(d => (d, Db.Scalar<long>(cn, @"SELECT id FROM fabrica_documento_revisiones WHERE documento_id = $d AND estado = 'VIGENTE' ORDER BY numero DESC LIMIT 1",
                ("$d", d.Id)), d.RevisionVigente!.Value)).ToList();
    }

    // ========== Modelos y ayudas ==========

    private static DateTime? Fecha(object v) =>
        DateTime.TryParse(Convert.ToString(v, Inv), Inv, System.Globalization.DateTimeStyles.None, out var f) ? f : null;

    public sealed record Documento(long Id, string Codigo, string Titulo, string Tipo, long? ProductoId, string Producto,
        long? EtapaId, string Etapa, int? RevisionVigente, DateTime? VigenteDesde, int Revisiones, bool HayBorrador, bool Activo)
    {
        /// <summary>
        /// An unknown key yields the default tuple, whose Texto is null, so the raw key is shown
        /// instead.
        /// </summary>
        public string TipoTxt => Tipos.FirstOrDefault(t => t.Clave == Tipo).Texto ?? Tipo;
    }

    public sealed record Revision(long Id, long DocumentoId, int Numero, DateTime Fecha, string Cambios, string Estado,
        string Archivo, long Bytes, string AprobadoPor, DateTime? AprobadoEn, long? CambioId);
}
