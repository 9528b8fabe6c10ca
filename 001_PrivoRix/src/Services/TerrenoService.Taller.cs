using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// El TALLER DE MAESTRANZA (HERRERÍA): producir las piezas de acero en el taller y
/// despacharlas a la obra para armarlas. El revisor aprueba cada etapa con foto y el piso
/// avanza solo. La obra recibe la orden despachada (<see cref="RecibirEnObra"/>), arma las
/// piezas y aprueba el armado en la obra (<see cref="RegistrarArmado"/>). Todo queda anotado
/// en el legajo de la orden.
/// </summary>
public static partial class TerrenoService
{
    // ---------------- revisiones ----------------

    /// <summary>Las revisiones registradas en el taller, de la más vieja a la más nueva, con la
    /// orden (pieza) y su obra. <paramref name="desde"/>/<paramref name="hasta"/>(fecha de
    /// la revisión; <c>null</c> = sin tope) acotan el rango; <paramref name="obraId"/> (0 =
    /// todas) y <paramref name="ordenId"/> (0 = todas) restringen a una obra o una orden.</summary>
    public static List<RevisionTaller> Revisiones(SqliteConnection cn, DateTime? desde = null,
        DateTime? hasta = null, long obraId = 0, long ordenId = 0)
    {
        // SQLite evaluates each IS NOT NULL as 0 or 1, so their sum is the number of filled photo
        // slots, from 0 to 3. The date filter compares only the first 10 characters of momento, so
        // a bound matches the whole day. An empty $d or $h switches that bound off.
        string sql = @"SELECT r.id, r.orden_id, r.etapa, r.momento, r.resultado, r.observacion, r.revisor, m.numero, m.obra_id, m.descripcion,
                              o.codigo || ' · ' || o.nombre AS obra,
                              (r.foto1 IS NOT NULL) + (r.foto2 IS NOT NULL) + (r.foto3 IS NOT NULL) AS fotos
                         FROM terr_maestranza_revisiones r JOIN terr_maestranza m ON m.id = r.orden_id JOIN obras o ON o.id = m.obra_id
                        WHERE ($m = 0 OR r.orden_id = $m) AND ($o = 0 OR m.obra_id = $o)
                          AND ($d = '' OR substr(r.momento, 1, 10) >= $d) AND ($h = '' OR substr(r.momento, 1, 10) <= $h)
                        ORDER BY r.momento, r.id";
        // A null desde or hasta is sent as an empty string, which the query reads as "no bound".
        // An obraId or ordenId of 0 likewise means "all".
        var filas = Db.Query(cn, sql, ("$m", ordenId), ("$o", obraId),
                             ("$d", desde is { } dd ? F(dd) : ""), ("$h", hasta is { } hh ? F(hh) : ""));
        return filas.Select(r =>
        {
            long id = L(r["id"]), oid = L(r["orden_id"]), num = L(r["numero"]), obra = L(r["obra_id"]);
            string nObra = S(r["obra"]), desc = S(r["descripcion"]), etapa = S(r["etapa"]);
            // A review whose momento cannot be read still appears in the list, dated
            // DateTime.MinValue, instead of being dropped.
            return new RevisionTaller(id, oid, num, obra, nObra, desc, etapa, Momento(r["momento"]) ?? DateTime.MinValue,
                S(r["resultado"]), S(r["observacion"]), S(r["revisor"]), (int)L(r["fotos"]));
        }).ToList();
    }

    /// <summary>Hasta tres fotos que se guardaron en una revisión del taller (vacía si no
    /// hay fotos o la revisión no existe).</summary>
    public static List<byte[]> FotosRevision(long revisionId)
    {
        using var cn = Db.Open();
        var fila = Db.Query(cn, "SELECT foto1, foto2, foto3 FROM terr_maestranza_revisiones WHERE id = $i", ("$i", revisionId)).FirstOrDefault();
        if (fila is null) return new List<byte[]>();
        // Slots are read in order foto1, foto2, foto3, and null or empty slots are skipped. A
        // review with photos only in foto1 and foto3 therefore returns a list of two.
        return new[] { "foto1", "foto2", "foto3" }
            .Select(k => fila[k] as byte[]).Where(b => b is { Length: > 0 })
            .Select(b => b!).ToList();
    }

    /// <summary>Registra la revisión de la ETAPA actual de una orden del taller, con hasta
    /// tres fotos. <paramref name="aprobada"/> en una etapa de revisión: el piso <b>avanza</b>
    /// a la etapa siguiente. Si el revisor <b>observó</b>, exige el texto de lo observado.
    /// Sin revisor firma el usuario actual. Devuelve (id, etapa, null) o (0, "", error).</summary>
    public static (long id, string etapa, string? error) RegistrarRevision(long ordenId, bool aprobada,
        string observacion, string revisor, IReadOnlyList<byte[]>? fotos = null, DateTime? ahora = null)
        => RegistrarRevision(ordenId, aprobada, observacion, revisor, ConMarcas(fotos), ahora);

    /// <summary>Las fotos sueltas como fotos para guardar, sin marcas.</summary>
    static List<FotoParaGuardar> ConMarcas(IReadOnlyList<byte[]>? fotos)
        => (fotos ?? Array.Empty<byte[]>()).Where(b => b is { Length: > 0 })
            .Select(b => new FotoParaGuardar(b, "", "")).ToList();

    /// <summary>Igual que la anterior, con las fotos ya marcadas (hasta tres).</summary>
    public static (long id, string etapa, string? error) RegistrarRevision(long ordenId, bool aprobada,
        string observacion, string revisor, IReadOnlyList<FotoParaGuardar> fotosMarcadas, DateTime? ahora = null)
    {
        // Only photos with original bytes count, and only the first three are kept, matching the
        // three photo columns. Any further photos are dropped.
        var marcadas = fotosMarcadas.Where(x => x.Original is { Length: > 0 }).Take(3).ToList();
        var fotos = FotosMarcadas.Finales(marcadas);
        observacion = (observacion ?? "").Trim();
        // Las observaciones no se arreglan en silencio: se anota qué se vio para volver.
        if (!aprobada && observacion.Length < 3)
            return (0, "", "Anota qué se observó: con eso el maestro sabe qué corregir.");
        using var cn = Db.Open();
        // OrdenAbierta supplies its own error message. The stage recorded is the order's current
        // stage, read before any advance.
        var (o, err) = OrdenAbierta(cn, ordenId);
        if (o is null) return (0, "", err);
        string etapa = o.Etapa;
        revisor = string.IsNullOrWhiteSpace(revisor) ? QuienSoy(cn) : revisor.Trim();
        var lista = fotos; // 0..3 (foto1..foto3) no nulas
        // Photos fill foto1, foto2 and foto3 in order, and unused slots stay NULL. The photo count
        // in Revisiones relies on those NULLs.
        Db.Execute(cn, @"INSERT INTO terr_maestranza_revisiones (orden_id, etapa, momento, resultado, observacion, revisor, foto1, foto2, foto3, usuario_id)
                         VALUES ($m, $e, $mo, $r, $o, $rv, $f1, $f2, $f3, $u)",
            ("$m", ordenId), ("$e", etapa), ("$mo", FH(ahora ?? DateTime.Now)),
            ("$r", aprobada ? "APROBADA" : "OBSERVADA"),
            ("$o", observacion), ("$rv", revisor),
            ("$f1", lista.Count > 0 ? lista[0] : null),
            ("$f2", lista.Count > 1 ? lista[1] : null),
            ("$f3", lista.Count > 2 ? lista[2] : null),
            ("$u", Usuario));
        // The id is read right after the INSERT on this connection. It must come before
        // GuardarExtras and AnotarTaller, which may write rows of their own.
        long id = Db.LastInsertId(cn);
        FotosMarcadas.GuardarExtras(cn, "terr_maestranza_revisiones", id, marcadas);
        AnotarTaller(cn, ordenId, etapa, "REVISION", (aprobada ? "Revisión aprobada" : "Revisión con observaciones")
            + " por " + revisor + (observacion.Length > 0 ? ": " + observacion : "")
            + (lista.Count > 0 ? $" ({lista.Count} foto{(lista.Count == 1 ? "" : "s")})" : ""), ahora);

        if (aprobada)
        {
            var et = EtapaDe(etapa);
            // Only an approved review of a stage marked as a review stage moves the order forward.
            // If the advance fails, the review stays saved and the stage it was recorded against
            // is returned.
            if (et is { EsRevision: true })
            {
                // The advance does not run inside the review's connection, so the review is
                // already stored when it is attempted.
                var (nuevaEtapa, errAvance) = AvanzarEtapaMaestranza(ordenId, "", ahora);
                if (errAvance is null) etapa = nuevaEtapa;
            }
        }
        return (id, etapa, null);
    }

    // --------------- la obra recibe la pieza y la arma ---------------

    /// <summary>La obra recibe la orden despachada por el taller: pasa a EN_OBRA y queda
    /// anotado en el legajo de la orden. null o el error.</summary>
    public static string? RecibirEnObra(long ordenId, DateTime? ahora = null)
    {
        using var cn = Db.Open();
        // The state check is part of the UPDATE itself. Zero affected rows covers both a missing
        // order and an order that is not DESPACHADA.
        int n = Db.Execute(cn, "UPDATE terr_maestranza SET estado = 'EN_OBRA', updated_at = datetime('now','localtime') WHERE id = $i AND estado = 'DESPACHADA'", ("$i", ordenId));
        if (n == 0) return "Solo se recibe en obra una orden despachada.";
        AnotarTaller(cn, ordenId, EtapaArmadoObra, "ETAPA", "Piezas recibidas en la obra: por armar", ahora);
        return null;
    }

    /// <summary>Revisión del <b>armado</b> de la pieza en la obra (etapa
    /// <see cref="EtapaArmadoObra"/>). Observa → la orden vuelve a EN_OBRA para rearmar.
    /// Aprueba → la orden queda ARMADA (ciclo terminado en la obra). Si observa, exige el
    /// texto de lo observado; sin revisor firma el usuario actual. Si las piezas no llegaron
    /// (todavía despachada), las da por recibidas en la obra. Devuelve
    /// (id revisión, estado nuevo, null) o (0, "", error).</summary>
    public static (long id, string estado, string? error) RegistrarArmado(long ordenId, bool aprobada,
        string observacion, string revisor, IReadOnlyList<byte[]>? fotos = null, DateTime? ahora = null)
        => RegistrarArmado(ordenId, aprobada, observacion, revisor, ConMarcas(fotos), ahora);

    /// <summary>Igual que la anterior, con las fotos del armado marcadas cuando corresponda.</summary>
    public static (long id, string estado, string? error) RegistrarArmado(long ordenId, bool aprobada,
        string observacion, string revisor, IReadOnlyList<FotoParaGuardar> fotosMarcadas, DateTime? ahora = null)
    {
        var marcadas = fotosMarcadas.Where(x => x.Original is { Length: > 0 }).Take(3).ToList();
        var fotos = FotosMarcadas.Finales(marcadas);
        observacion = (observacion ?? "").Trim();
        // The same rule as for stage reviews applies: an observed assembly needs at least 3
        // characters of text saying what was seen.
        if (!aprobada && observacion.Length < 3)
            return (0, "", "Anota qué se observó en el armado: con eso la cuadrilla sabe qué corregir.");
        using var cn = Db.Open();
        var o = OrdenesMaestranza(cn, id: ordenId).FirstOrDefault();
        if (o is null) return (0, "", "La orden ya no existe.");
        // A dispatched order is first marked as received, with the same log entry as
        // RecibirEnObra, so the assembly review can go ahead in one step.
        if (o.Estado == "DESPACHADA")
        {
            Db.Execute(cn, "UPDATE terr_maestranza SET estado = 'EN_OBRA' WHERE id = $i", ("$i", ordenId));
            AnotarTaller(cn, ordenId, EtapaArmadoObra, "ETAPA", "Piezas recibidas en la obra: por armar", ahora);
        }
        else if (o.Estado != "EN_OBRA")
            return (0, o.Estado, "El armado se revisa cuando las piezas ya están en la obra.");
        revisor = string.IsNullOrWhiteSpace(revisor) ? QuienSoy(cn) : revisor.Trim();
        var lista = fotos;
        Db.Execute(cn, @"INSERT INTO terr_maestranza_revisiones (orden_id, etapa, momento, resultado, observacion, revisor, foto1, foto2, foto3, usuario_id)
                         VALUES ($m, $e, $mo, $r, $o, $rv, $f1, $f2, $f3, $u)",
            ("$m", ordenId), ("$e", EtapaArmadoObra), ("$mo", FH(ahora ?? DateTime.Now)),
            ("$r", aprobada ? "APROBADA" : "OBSERVADA"),
            ("$o", observacion), ("$rv", revisor),
            ("$f1", lista.Count > 0 ? lista[0] : null),
            ("$f2", lista.Count > 1 ? lista[1] : null),
            ("$f3", lista.Count > 2 ? lista[2] : null),
            ("$u", Usuario));
        long id = Db.LastInsertId(cn);
        FotosMarcadas.GuardarExtras(cn, "terr_maestranza_revisiones", id, marcadas);
        AnotarTaller(cn, ordenId, EtapaArmadoObra, "REVISION", (aprobada ? "Armado aprobado" : "Armado con observaciones")
            + " por " + revisor + (observacion.Length > 0 ? ": " + observacion : ""), ahora);
        // An observed assembly leaves the order EN_OBRA, so it can be reviewed again after
        // rearming.
        if (!aprobada) return (id, "EN_OBRA", null);       // mal armado: rearmar y volver a revisar
        // Only an approved assembly closes the cycle, with state ARMADA.
        Db.Execute(cn, "UPDATE terr_maestranza SET estado = 'ARMADA', updated_at = datetime('now','localtime') WHERE id = $i", ("$i", ordenId));
        AnotarTaller(cn, ordenId, EtapaArmadoObra, "ETAPA", "Armada en la obra: ciclo terminado", ahora);
        return (id, "ARMADA", null);
    }

    // --------------- adjuntos del taller ---------------

    /// <summary>Carpeta de los archivos adjuntos de UNA orden de taller (se crea al adjuntar).</summary>
    public static string CarpetaAdjuntosTaller(long ordenId)
        => Path.Combine(Path.GetDirectoryName(Db.DbPath) ?? ".", "adjuntos", "maestranza", ordenId.ToString(Inv));

    /// <summary>Los archivos adjuntos de la orden del taller: primero los guardados en la
    /// base y después los copiados aparte a la carpeta de la orden (con id negativo).</summary>
    public static List<AdjuntoTaller> AdjuntosTaller(SqliteConnection cn, long ordenId)
    {
        // This runs before reading, so records still held for the order in the old way show up in
        // the list below.
        Adjuntos.TraerDeMaestranza(cn);
        var lista = Adjuntos.De(cn, "maestranza", ordenId)
            .Select(a => new AdjuntoTaller(a.Id, ordenId, a.Nombre, "", a.Tamano, a.Momento, a.Quien))
            .ToList();
        // Copied-aside files get negated ids so they never clash with database attachments.
        // QuitarAdjuntoTaller uses the sign to tell them apart, for example -4 means row 4 of
        // terr_maestranza_adjuntos.
        lista.AddRange(Db.Query(cn, "SELECT * FROM terr_maestranza_adjuntos WHERE orden_id = $m ORDER BY id", ("$m", ordenId))
                         .Select(r => new AdjuntoTaller(-L(r["id"]), L(r["orden_id"]), S(r["nombre"]), S(r["ruta"]),
                              L(r["tamano"]), Momento(r["momento"]) ?? DateTime.MinValue, S(r["quien"]))));
        return lista;
    }

    /// <summary>Agrega un archivo al legajo del taller. Hasta 2,5 MB quedan guardados
    /// dentro de la propia base y viajan a los demás equipos. Más grandes se copian ENTEROS
    /// a la carpeta de la orden y quedan solo en este equipo. Devuelve (id, error, aviso).</summary>
    public static (long id, string? error, string aviso) AdjuntarAMaestranza(long ordenId, string rutaOrigen)
    {
        try
        {
            if (!File.Exists(rutaOrigen)) return (0, "No se encontró el archivo.", "");
            var info = new FileInfo(rutaOrigen);
            // The hard limit is 80 × 1024 × 1024 = 83,886,080 bytes.
            if (info.Length > 80L * 1024 * 1024) return (0, "El archivo pesa más de 80 MB.", "");
            using var cn = Db.Open();
            var o = OrdenesMaestranza(cn, id: ordenId).FirstOrDefault();
            if (o is null) return (0, "La orden ya no existe.", "");
            // The threshold is 2,500,000 bytes, which is decimal 2.5 MB. A file of exactly that
            // size is still stored in the database.
            if (info.Length <= 2500000L)
            {
                string? e = Adjuntos.Agregar("maestranza", ordenId, rutaOrigen);
                if (e is not null) return (0, e, "");
                AnotarTaller(cn, ordenId, o.Etapa, "ADJUNTO", "Adjunto: " + info.Name, null);
                // The id returned is the highest attachment id for this order, taken to be the row
                // that Agregar just inserted. If the order has no rows it is 0.
                return (Db.Scalar<long>(cn, "SELECT IFNULL(MAX(id), 0) FROM adjuntos WHERE maestranza_id = $m", ("$m", ordenId)), null, "");
            }
            // archivo mayor al tope: se copia ENTERO a la carpeta de la orden
            string carpeta = CarpetaAdjuntosTaller(ordenId);
            Directory.CreateDirectory(carpeta);
            // Existing names are never overwritten. "plano.pdf" becomes "plano (2).pdf", then
            // "plano (3).pdf", and so on.
            string f = Path.Combine(carpeta, info.Name); int i = 2;
            while (File.Exists(f)) f = Path.Combine(carpeta, $"{Path.GetFileNameWithoutExtension(info.Name)} ({i++}){info.Extension}");
            // The file is copied before the record is inserted. If the copy fails, the exception
            // is caught below and no record is left behind.
            File.Copy(rutaOrigen, f);
            Db.Execute(cn, "INSERT INTO terr_maestranza_adjuntos (orden_id, nombre, ruta, tamano, momento, quien, usuario_id) VALUES ($m, $n, $r, $t, $mo, $q, $u)",
                ("$m", ordenId), ("$n", Path.GetFileName(f)), ("$r", f), ("$t", info.Length), ("$mo", FH(DateTime.Now)), ("$q", QuienSoy(cn)), ("$u", Usuario));
            long newId = Db.LastInsertId(cn);
            AnotarTaller(cn, ordenId, o.Etapa, "ADJUNTO", "Adjunto: " + Path.GetFileName(f), null);
            // The negated id follows the same convention as AdjuntosTaller, so the caller can pass
            // it straight to QuitarAdjuntoTaller.
            return (-newId, null, $"«{info.Name}» pesa más de {2.5.ToString("0.0", PrivoRix.ViewModels.InvComun.Cl)} MB: quedó solo en este equipo (no viaja a los demás).");
        }
        catch (Exception ex) { return (0, "No se pudo adjuntar: " + ex.Message, ""); }
    }

    /// <summary>Quita un adjunto del taller: null (salió) o el motivo. Un id negativo es un
    /// archivo COPIADO aparte: se saca el registro y el archivo.</summary>
    public static string? QuitarAdjuntoTaller(long id)
    {
        // A positive id is an attachment stored in the database, removed through Adjuntos.
        if (id > 0)
        {
            Adjuntos.Quitar(id);
            return null;
        }
        using var cn = Db.Open();
        // The stored id is the positive counterpart of the negative id received.
        var row = Db.Query(cn, "SELECT orden_id, nombre, ruta FROM terr_maestranza_adjuntos WHERE id = $i", ("$i", -id)).FirstOrDefault();
        if (row is null) return "Ese adjunto ya no existe.";
        try
        {
            // Errors while deleting the file are ignored. The record is removed either way, so the
            // attachment leaves the list even if the file stays on disk.
            if (File.Exists(S(row["ruta"]))) File.Delete(S(row["ruta"]));
        }
        catch { }
        Db.Execute(cn, "DELETE FROM terr_maestranza_adjuntos WHERE id = $i", ("$i", -id));
        return null;
    }

    /// <summary>Arma el informe técnico del taller de una orden (PDF) y lo abre en el
    /// visor. null o el error.</summary>
    public static string? AbrirInformeMaestranza(long ordenId)
    {
        try
        {
            using var cn = Db.Open();
            var o = OrdenesMaestranza(cn, id: ordenId).FirstOrDefault();
            if (o is null) return "La orden ya no existe.";
            // A "/" in the obra name would be read as a folder separator, so it is replaced.
            // RutaLibre chooses the final path.
            string ruta = Carpetas.RutaLibre($"Informe técnico maestranza OM {o.Numero} - {o.Obra.Replace("/", "-")}", ".pdf");
            File.WriteAllBytes(ruta, InformeMaestranzaPdf(ordenId).Generar());
            Plataforma.AbrirEnSistema(ruta);
            return null;
        }
        catch (Exception ex) { return "No se pudo armar el informe: " + ex.Message; }
    }
}
