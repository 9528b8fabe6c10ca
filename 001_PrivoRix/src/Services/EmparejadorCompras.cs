using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Propone, línea a línea, qué producto del sistema podría ser cada ítem de una compra
/// de proveedor — para que el usuario solo lo revise y confirme, sin partir a cero.
///
/// Lee con el mismo criterio que la conciliación (porque lo que aquí se aprueba es lo
/// que después se confirma y lo que el descuento de inventario mira):
///   · la memoria proveedor+artículo (tabla <c>proveedor_producto_map</c>);
///   · el historial ya conciliado a mano: la misma descripción de un proveedor que se
///     emparejó antes apunta al mismo artículo;
///   · el código, cuando sí coincide;
///   · el nombre parecido, solo como propuesta para revisar.
///
/// Lo que se puede emparejar con seguridad, se empareja; lo demás se propone para
/// revisar o, si está habilitada, se le pregunta a la IA. El inventario no se mueve
/// hasta que el usuario confirme.
/// </summary>
public static partial class EmparejadorCompras
{
    /// <summary>Palabras vacías: no dicen nada del producto.</summary>
    private static readonly HashSet<string> Vacias = new()
    {
        "de", "la", "el", "los", "las", "y", "con", "para", "por", "en", "un", "una", "x",
        "sin", "al", "del", "un", "und", "unid"
    };

    /// <summary>
    /// Proveedor que, por lo que se le compra, es probable que NO gestione inventario
    /// con sus facturas: empresas de servicios, bancos, transportes… Su factura suele ser
    /// UN servicio en vez de una lista de artículos.
    ///
    /// Eso no es una regla siempre cierta — hay proveedores de servicios que mandan la
    /// compra, con detalle y stock. Por eso NO se omite sola: se propone al usuario
    /// marcarlo. Esta constante solo es la pista para ofrecer <see cref="PareceServicio"/>.
    /// </summary>
    private static readonly string[] ProveedorServicio =
    {
        "telefon", "movil", "entel", "claro chile", "wom ", "vtr", "gtd", "mundo pacifico",
        "chilexpress", "starken", "correos de chile", "bluexpress",
        "banco", "santander", "bci", "scotiabank", "itau", "getnet", "transbank",
        "aguas", "essal", "electric", "energia", "suralis", "saesa", "cge", "enel",
        "frontel", "petrobras", "copec", "shell", "aramco", "esmax",
        "obispado", "seguros", "isapre", "afp ", "notaria", "municipalidad", "universidad",
        "autopista"
    };

    /// <summary>Marcas de una línea que cobra un servicio, en cualquier factura.</summary>
    private static readonly string[] LineaServicio =
    {
        "envio", "despacho", "flete", "transporte", "courier", "encomienda",
        "cargo fijo", "cargo por", "comision", "honorario", "arriendo", "arrendamiento",
        "consumo agua", "agua potable", "energia", "electricidad", "banda ancha",
        "plan ", "gasolina", "petroleo", "diesel", "kerosene", "parafina", "peaje",
        "dominio", "hosting", "mantencion", "suscripcion", "servicio de", "ajuste",
        "interes", "multa", "seguro"
    };

    /// <summary>Rut sin puntos ni guion, en mayúsculas: solo letras y dígitos.</summary>
    public static string NormRut(string rut) =>
        new string((rut ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Texto en minúsculas, sin tildes, con letras y dígitos separados por un solo espacio.</summary>
    public static string Norm(string s)
    {
        var d = (s ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        var espacio = false;
        foreach (var ch in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(ch)) { sb.Append(ch); espacio = false; }
            else if (!espacio && sb.Length > 0) { sb.Append(' '); espacio = true; }
        }
        return sb.ToString().Trim();
    }

    /// <summary>Palabras de un texto ya normalizado, sin vacías ni letras sueltas (los dígitos sí).</summary>
    private static string[] Tokens(string norm) =>
        norm.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => !Vacias.Contains(t) && (t.Length >= 2 || char.IsDigit(t[0])))
            .Distinct()
            .ToArray();

    /// <summary>Lo que el usuario marcó de cada proveedor: rut → si su factura gestiona inventario.
    /// Si hay varias filas, gana la más reciente.</summary>
    public static Dictionary<string, bool> TiposProveedor(SqliteConnection cn)
    {
        var tipos = new Dictionary<string, bool>();
        foreach (var r in Db.Query(cn,
            "SELECT rut, inventario FROM compras_proveedor_tipo WHERE IFNULL(borrado,0) = 0 ORDER BY IFNULL(updated_at, created_at), id"))
            tipos[NormRut(Convert.ToString(r["rut"]) ?? "")] = Convert.ToInt64(r["inventario"]) == 1;
        return tipos;
    }

    /// <summary>Ruts de los proveedores marcados como sin inventario.</summary>
    public static HashSet<string> NoInventario(SqliteConnection cn) =>
        TiposProveedor(cn).Where(x => !x.Value).Select(x => x.Key).ToHashSet();

    /// <summary>Marca si el proveedor gestiona inventario; null quita la marca.</summary>
    public static void MarcarProveedor(string rut, string nombre, bool? inventario)
    {
        var n = NormRut(rut);
        if (n.Length == 0) return;
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        var ids = Db.Query(cn, "SELECT id, rut FROM compras_proveedor_tipo WHERE IFNULL(borrado,0) = 0")
            .Where(r => NormRut(Convert.ToString(r["rut"]) ?? "") == n)
            .Select(r => Convert.ToInt64(r["id"]))
            .ToList();

        // Con marca se conserva la primera fila; sin marca se borran todas.
        foreach (var id in ids.Skip(inventario.HasValue ? 1 : 0))
            Db.Execute(cn, "UPDATE compras_proveedor_tipo SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $id", ("$id", id));

        if (inventario.HasValue)
        {
            if (ids.Count > 0)
                Db.Execute(cn,
                    "UPDATE compras_proveedor_tipo SET inventario = $i, nombre = $n, updated_at = datetime('now','localtime') WHERE id = $id",
                    ("$i", inventario.Value ? 1 : 0), ("$n", nombre.Trim()), ("$id", ids[0]));
            else
                Db.Execute(cn,
                    "INSERT INTO compras_proveedor_tipo (rut, nombre, inventario, updated_at) VALUES ($r, $n, $i, datetime('now','localtime'))",
                    ("$r", rut.Trim()), ("$n", nombre.Trim()), ("$i", inventario.Value ? 1 : 0));
        }
        tx.Commit();
    }

    /// <summary>Los servicios marcados por el usuario: el par proveedor+detalle
    /// (rut vacío = ese detalle, de cualquier proveedor). El par, no solo el detalle, para
    /// no esconder el mismo detalle de otro proveedor.</summary>
    public static HashSet<(string Rut, string Desc)> ServiciosMarcados(SqliteConnection cn)
    {
        return Db.Query(cn,
            "SELECT rut, descripcion FROM compras_servicio_desc WHERE IFNULL(borrado,0) = 0")
            .Select(r => (NormRut(Convert.ToString(r["rut"]) ?? ""), Norm(Convert.ToString(r["descripcion"]) ?? "")))
            .ToHashSet();
    }

    /// <summary>¿Este detalle, de este proveedor, es un servicio?</summary>
    public static bool EsServicio(HashSet<(string Rut, string Desc)> marcados, string rut, string descripcion)
    {
        var d = Norm(descripcion);
        return d.Length > 0 && (marcados.Contains((NormRut(rut), d)) || marcados.Contains(("", d)));
    }

    public static void MarcarServicio(string rut, string descripcion, bool todos)
    {
        var d = Norm(descripcion);
        if (d.Length == 0) return;
        var r = todos ? "" : rut.Trim();
        using var cn = Db.Open();
        // Skips the insert when the same pair is already marked, or, for a mark on every supplier,
        // when the detail is already marked for all. The second lookup keeps a per-supplier mark
        // from being skipped just because a mark for all already covers it.
        if (EsServicio(ServiciosMarcados(cn), r, d) && (todos || ServiciosMarcados(cn).Contains((NormRut(r), d)))) return;
        Db.Execute(cn,
            "INSERT INTO compras_servicio_desc (rut, descripcion, updated_at) VALUES ($r, $d, datetime('now','localtime'))",
            ("$r", r), ("$d", d));
        // Lo que se propuso con la regla vieja ya no cuadra: fuera las propuestas de las líneas sin revisar
        Db.Execute(cn,
            "DELETE FROM compras_propuestas WHERE det_id IN (SELECT d.id FROM compras_factura_detalle d WHERE d.conciliado = 0)");
    }

    public static void DesmarcarServicio(string rut, string descripcion)
    {
        var d = Norm(descripcion);
        using var cn = Db.Open();
        foreach (var r in Db.Query(cn, "SELECT id, rut, descripcion FROM compras_servicio_desc WHERE IFNULL(borrado,0) = 0"))
        {
            if (Norm(Convert.ToString(r["descripcion"]) ?? "") != d) continue;
            var fila = NormRut(Convert.ToString(r["rut"]) ?? "");
            // A row with an empty rut marks the detail for every supplier, so it is unmarked from
            // any supplier's line. A row with another rut belongs to that supplier and stays.
            if (fila != "" && fila != NormRut(rut)) continue;   // el de otro proveedor: ese se queda
            Db.Execute(cn, "UPDATE compras_servicio_desc SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $id", ("$id", r["id"]));
        }
    }

    /// <summary>¿La línea es de esas que cobra un servicio, por su texto?</summary>
    public static bool PareceLineaServicio(string descripcion)
    {
        // Padding with spaces lets markers such as "plan " or "wom " match at the start or end of
        // the text. Without it, a trailing-space marker would miss a word at the very end.
        var d = " " + Norm(descripcion) + " ";
        return LineaServicio.Any(s => d.Contains(s, StringComparison.Ordinal));
    }

    /// <summary>¿El nombre del proveedor delata un servicio, o casi todas sus líneas lo son?</summary>
    public static bool PareceServicio(string nombre, int lineas, int lineasServicio)
    {
        var n = " " + Norm(nombre) + " ";
        return ProveedorServicio.Any(s => n.Contains(s, StringComparison.Ordinal))
               || (lineas > 0 && lineasServicio >= Math.Max(1, lineas * 0.8));
    }

    /// <summary>Confianza: 2 = subirla sola; 1 = proponer y que el usuario lo vea.</summary>
    public const int Segura = 2;
    public const int Propuesta = 1;

    /// <summary>Datos que el emparejador consulta, cargados una vez por pasada.</summary>
    private sealed class Contexto
    {
        /// <summary>rut+descripción → el producto que el usuario ya había elegido.</summary>
        public Dictionary<(string Rut, string Desc), long> Memoria = new();

        /// <summary>descripción → producto → (veces conciliado, proveedores que lo usaron).</summary>
        public Dictionary<string, Dictionary<long, (int Veces, HashSet<string> Provs)>> Historia = new();

        /// <summary>Activos con inventario manejado: código compacto y palabras del nombre.</summary>
        public List<(long Id, string Nombre, string[] Tokens)> Productos = new();

        public HashSet<long> Activos = new();

        /// <summary>rut+código que el proveedor usa → productos.</summary>
        public Dictionary<string, HashSet<long>> CodProveedor = new();

        /// <summary>código propio del producto → productos.</summary>
        public Dictionary<string, HashSet<long>> CodPropio = new();
    }

    private static Contexto Cargar(SqliteConnection cn)
    {
        var c = new Contexto();

        foreach (var r in Db.Query(cn,
            "SELECT id, IFNULL(codigo,'') AS codigo, nombre FROM productos " +
            "WHERE activo = 1 AND manejainventario = 1 AND IFNULL(borrado,0) = 0"))
        {
            var id = Convert.ToInt64(r["id"]);
            c.Activos.Add(id);
            c.Productos.Add((id, Norm(Convert.ToString(r["codigo"])!).Replace(" ", ""),
                             Tokens(Norm(Convert.ToString(r["nombre"])!))));

            var cod = PrototipoCompras.CodigoNormal(Convert.ToString(r["codigo"]) ?? "");
            if (cod.Length > 0)
                (c.CodPropio.TryGetValue(cod, out var s) ? s : c.CodPropio[cod] = new()).Add(id);
        }

        // Código que cada proveedor usa para cada producto propio — se ingresa una vez y
        // desde entonces la línea de ese proveedor se propone sola, sin tocar nada más.
        try
        {
            foreach (var r in Db.Query(cn,
                "SELECT proveedor_rut, codigo, producto_id FROM productos_codigos_proveedor " +
                "WHERE IFNULL(borrado, 0) = 0 AND TRIM(codigo) <> ''"))
            {
                var pid = Convert.ToInt64(r["producto_id"]);
                if (!c.Activos.Contains(pid)) continue;
                var key = NormRut(Convert.ToString(r["proveedor_rut"]) ?? "") + "|" +
                          PrototipoCompras.CodigoNormal(Convert.ToString(r["codigo"]) ?? "");
                (c.CodProveedor.TryGetValue(key, out var s) ? s : c.CodProveedor[key] = new()).Add(pid);
            }
        }
        catch { /* base sin la tabla todavía: se sigue sin códigos de proveedor */ }

        foreach (var r in Db.Query(cn,
            "SELECT rut_proveedor, desc_prov, producto_id FROM proveedor_producto_map " +
            "WHERE IFNULL(borrado,0) = 0 ORDER BY id"))
        {
            var pid = Convert.ToInt64(r["producto_id"]);
            if (!c.Activos.Contains(pid)) continue;
            c.Memoria[(NormRut(Convert.ToString(r["rut_proveedor"]) ?? ""), Norm(Convert.ToString(r["desc_prov"]) ?? ""))] = pid;
        }

        foreach (var r in Db.Query(cn,
            @"SELECT d.descripcion, d.producto_id_conciliado AS pid, f.rut_proveedor
                                           FROM compras_factura_detalle d JOIN compras_factura f ON f.id = d.compra_id
                                          WHERE d.conciliado = 1 AND d.producto_id_conciliado IS NOT NULL"))
        {
            var pid = Convert.ToInt64(r["pid"]);
            if (!c.Activos.Contains(pid)) continue;
            var desc = Norm(Convert.ToString(r["descripcion"]) ?? "");
            if (desc.Length == 0) continue;
            if (!c.Historia.TryGetValue(desc, out var por))
                c.Historia[desc] = por = new Dictionary<long, (int, HashSet<string>)>();
            var (veces, provs) = por.TryGetValue(pid, out var prev) ? prev : (0, new HashSet<string>());
            provs.Add(NormRut(Convert.ToString(r["rut_proveedor"]) ?? ""));
            por[pid] = (veces + 1, provs);
        }

        return c;
    }

    /// <summary>Un producto propuesto para una línea, de dónde sale y con qué confianza.</summary>
    public sealed record Proposicion(long ProductoId, string Origen, int Nivel);

    /// <summary>Lo que el sistema propone para una línea, en orden de confianza, o null.</summary>
    private static Proposicion? Proponer(Contexto c, string rut, string descripcion, string codigos = "")
    {
        var rutN = NormRut(rut);

        // 0) El código del proveedor, cuando la ficha lo trae: es el identificador de verdad
        // (la factura puede venir con el mismo artículo cambiado de nombre, o distinto).
        foreach (var cod in PrototipoCompras.CodigosDeLinea(codigos).Select(PrototipoCompras.CodigoNormal)
                                            .Where(k => k.Length > 0))
        {
            // A supplier code decides only when it points to exactly one product. If it is shared
            // by several products, it falls through to the product's own code and then to the
            // text.
            if (c.CodProveedor.TryGetValue(rutN + "|" + cod, out var de) && de.Count == 1)
                return new(de.First(), "codigo_proveedor", Segura);       // su código → su producto
            // A code from the line is checked against the supplier's codes first, then against the
            // product's own code. The first code that resolves wins, so the order of codes on the
            // line matters.
            if (c.CodPropio.TryGetValue(cod, out var pp) && pp.Count == 1)
                return new(pp.First(), "codigo", Segura);                 // el mismo código sí coincide
        }

        var desc = Norm(descripcion);
        if (desc.Length == 0) return null;

        // 1) Lo que el usuario ya eligió con este proveedor y este artículo.
        if (c.Memoria.TryGetValue((rutN, desc), out var m)) return new(m, "memoria", Segura);

        // 2) La misma descripción ya conciliada (con este proveedor o con otro). Si siempre
        // fue el mismo artículo y este mismo proveedor está entre los que lo emparejaron, es confiable.
        if (c.Historia.TryGetValue(desc, out var por) && por.Count > 0)
        {
            // When one description was reconciled to several products, the most frequent one is
            // proposed, but only as something to review. With a tie on count, the first one found
            // wins.
            var top = por.OrderByDescending(x => x.Value.Veces).First();
            var sola = por.Count == 1;
            // The match is automatic only if the description always led to the same product and
            // this supplier was one of those who chose it. If another supplier chose it, it is
            // only proposed.
            return new(top.Key, "historia", sola && top.Value.Provs.Contains(rutN) ? Segura : Propuesta);
        }

        // 3) Palabras parecidas al nombre de un producto — propuesta para revisar, nunca automática.
        // El código también cuenta como palabra: "alc72" dice de qué producto se trata mejor que
        // las palabras trilladas con que el proveedor describe la línea.
        var dt = Tokens(desc);
        var compacta = desc.Replace(" ", "");

        // El código propio como llave (con alguna cifra y de 4 o más caracteres): como palabra de
        // la descripción o, si es largo, dentro de ella sin espacios; solo si resulta inequívoco.
        var porCodigo = c.Productos
            .Where(p => p.Nombre.Length >= 4 && p.Nombre.Any(char.IsDigit) &&
                        (dt.Contains(p.Nombre) || (p.Nombre.Length >= 6 && compacta.Contains(p.Nombre))))
            .ToList();
        // Two products matching by code is ambiguous, so no code proposal is made and the line
        // falls through to word scoring.
        if (porCodigo.Count == 1) return new(porCodigo[0].Id, "codigo", Segura);

        if (dt.Length == 0) return null;   // solo marcas, o solo números sueltos

        // Coincidencia exacta (1 punto) y prefijo de al menos 4 letras con largo parecido (0,6).
        // Sin ninguna coincidencia exacta, no hay puntaje.
        double Puntaje(string[] pt)
        {
            if (pt.Length == 0) return 0;
            double shared = 0; int matched = 0;
            foreach (var t in pt)
            {
                if (dt.Contains(t)) { shared += 1; matched++; continue; }
                if (t.Length >= 4 && dt.Any(x => x.Length >= 4 && Math.Abs(x.Length - t.Length) <= 2 &&
                    (x.StartsWith(t, StringComparison.Ordinal) || t.StartsWith(x, StringComparison.Ordinal))))
                    shared += 0.6;
            }
            if (matched == 0) return 0;
            // The score blends how much of the product name is covered (60%) with how much of the
            // description is covered, capped at 1 (40%). For a product with 2 words that both
            // appear in a 4-word description: 0.6·2/2 + 0.4·2/4 = 0.8.
            return 0.6 * shared / pt.Length + 0.4 * Math.Min(1, shared / dt.Length);
        }
        var best = c.Productos.Select(p => (p.Id, S: Puntaje(p.Tokens))).Where(x => x.S > 0).OrderByDescending(x => x.S).Take(2).ToList();
        if (best.Count == 0) return null;
        var second = best.Count > 1 ? best[1].S : 0;
        // The best score must reach 0.55 and lead the runner-up by at least 0.12. For example,
        // 0.80 against 0.70 is rejected as too close to call.
        if (best[0].S >= 0.55 && best[0].S - second >= 0.12)
            return new(best[0].Id, "palabras", Propuesta);

        return null;
    }

    public sealed record Resultado(int Lineas, int Seguras, int Propuestas, int SinPropuesta, int ProveedoresOmitidos);

    /// <summary>
    /// Recalcula las propuestas.
    /// <para><paramref name="detIds"/> acota a estas líneas y su propuesta se rehace siempre:
    /// sin esto, adoptar un código nuevo no surtía efecto hasta la próxima vez
    /// que se importara un documento.
    /// <paramref name="soloNuevas"/> saltea a quien ya tiene propuesta y no la toca: lo que
    /// recuerda la IA y cualquier emparejamiento manual siguen intactos.</para>
    /// </summary>
    public static Resultado ProponerPendientes(IReadOnlyCollection<long>? detIds = null, bool soloNuevas = false)
    {
        using var cn = Db.Open();
        var noInventario = NoInventario(cn);   // proveedores cuya factura no gestiona stock
        // The ids are longs formatted with the invariant culture, so the IN list holds only digits
        // and commas. An empty list returns before it is used, because "IN ()" would be invalid
        // SQL.
        var soloDet = detIds == null
            ? ""
            : " AND d.id IN (" + string.Join(",", detIds.Select(i => i.ToString(CultureInfo.InvariantCulture))) + ")";
        if (detIds != null && detIds.Count == 0)
            return new(0, 0, 0, 0, 0);

        // Solo líneas que de veras bajarían inventario: las de un ingreso manual que ya traen producto no.
        var lineas = Db.Query(cn, $@"
            SELECT d.id, d.descripcion, IFNULL(d.codigo, '') AS codigo, f.rut_proveedor FROM compras_factura_detalle d JOIN compras_factura f ON f.id = d.compra_id
             WHERE d.conciliado = 0 AND (COALESCE(f.is_manual,0) = 0 OR d.producto_id IS NULL) AND COALESCE(f.borrado,0) = 0 AND f.pago <> 'ANULADO'{soloDet}{(soloNuevas ? " AND NOT EXISTS (SELECT 1 FROM compras_propuestas cp WHERE cp.det_id = d.id)" : "")}");

        if (lineas.Count == 0) return new(0, 0, 0, 0, 0);

        var c = Cargar(cn);
        var serv = ServiciosMarcados(cn);

        int seguras = 0, propuestas = 0, sin = 0, omitidas = 0;
        // Líneas que la IA ya revisó: su propuesta no se borra al recalcular.
        var done = Db.Query(cn, "SELECT det_id FROM compras_propuestas WHERE origen = 'ia'")
            .Select(x => Convert.ToInt64(x["det_id"])).ToHashSet();
        using var tx = cn.BeginTransaction();

        foreach (var r in lineas)
        {
            var detId = Convert.ToInt64(r["id"]);
            var rut = Convert.ToString(r["rut_proveedor"]) ?? "";

            // A row with product 0 and level 0 records that the line was evaluated. Origen ''
            // means no proposal was found and the line can go to the AI. 'omitida' means it was
            // set aside on purpose.
            void Anotar(string origen = "") => Db.Execute(cn,
                "INSERT OR REPLACE INTO compras_propuestas (det_id, producto_id, origen, nivel) VALUES ($d, 0, $o, 0)",
                ("$d", detId), ("$o", origen));

            // La propuesta se rehace al pedirla, salvo la que ya dejó la IA.
            if (!done.Contains(detId))
                Db.Execute(cn, "DELETE FROM compras_propuestas WHERE det_id = $d", ("$d", detId));

            // Proveedor sin gestión de inventario: ni se propone ni está "pendiente".
            // La fila queda en 0/'omitida' para que el panel lo entienda.
            if (noInventario.Contains(NormRut(rut))
                || EsServicio(serv, rut, Convert.ToString(r["descripcion"]) ?? ""))
            { omitidas++; Anotar("omitida"); continue; }

            var prop = Proponer(c, rut, Convert.ToString(r["descripcion"]) ?? "",
                                Convert.ToString(r["codigo"]) ?? "");
            // Una línea que cobra un servicio (envío, flete, arriendo…) no es un artículo de
            // stock: no se le busca producto aunque alguna palabra esté cerca de uno.
            if (prop != null && prop.Origen == "palabras"
                && PareceLineaServicio(Convert.ToString(r["descripcion"]) ?? ""))
                prop = null;

            // Ya revisada por la IA: sin propuesta propia se respeta su fila.
            if (prop == null && done.Contains(detId))
                sin++;
            else if (prop == null)
            {
                sin++;
                Anotar();                                // sin propuesta posible (queda a mano)
            }
            else
            {
                Db.Execute(cn,
                    "INSERT OR REPLACE INTO compras_propuestas (det_id, producto_id, origen, nivel) VALUES ($d, $p, $o, $n)",
                    ("$d", detId), ("$p", prop.ProductoId), ("$o", prop.Origen), ("$n", prop.Nivel));
                if (prop.Nivel == Segura) seguras++; else propuestas++;
            }
        }

        tx.Commit();
        return new(lineas.Count, seguras, propuestas, sin, omitidas);
    }

    /// <summary>
    /// Borra las filas de las líneas sin propuesta (producto 0, origen '' u 'omitida'),
    /// para que la próxima pasada las vuelva a evaluar.
    /// </summary>
    public static void OlvidarSinPropuesta()
    {
        try
        {
            using var cn = Db.Open();
            Db.Execute(cn, "DELETE FROM compras_propuestas WHERE producto_id = 0 AND origen IN ('', 'omitida')");
        }
        catch { /* aún no existe la base: la próxima pasada lo limpia */ }
    }

    /// <summary>Las propuestas listas: id de línea → producto propuesto y por qué.</summary>
    public static Dictionary<long, (long ProductoId, string Nombre, string Origen, int Nivel)> Propuestas(
        IEnumerable<long> detIds)
    {
        var ids = detIds.ToList();
        var r = new Dictionary<long, (long, string, string, int)>();
        if (ids.Count == 0) return r;
        using var cn = Db.Open();
        // Ids are sent in batches of 500 so the IN list stays a manageable size. The JOIN drops
        // rows with product 0, so lines set aside or without a proposal do not appear.
        foreach (var chunk in ids.Chunk(500))
            foreach (var x in Db.Query(cn,
                $"SELECT cp.det_id, cp.producto_id, p.nombre, cp.origen, cp.nivel FROM compras_propuestas cp\n                                              JOIN productos p ON p.id = cp.producto_id WHERE cp.det_id IN ({string.Join(",", chunk)})"))
                r[Convert.ToInt64(x["det_id"])] = (Convert.ToInt64(x["producto_id"]),
                    Convert.ToString(x["nombre"]) ?? "", Convert.ToString(x["origen"]) ?? "", Convert.ToInt32(x["nivel"]));
        return r;
    }

    /// <summary>Líneas por consulta a la nube.</summary>
    public const int TandaIa = 15;
    public static bool IaAutomatica { get; set; } = true;
    private static readonly object _iaCandado = new();
    private static bool _iaCorriendo;

    public static string TextoOrigen(string origen) => origen switch
    {
        "memoria"           => "ya lo emparejaste con este proveedor",
        "historia"          => "igual a una compra ya conciliada",
        "codigo"            => "coincide el código",
        "codigo_proveedor"  => "código del proveedor en la ficha",
        "palabras"          => "nombre parecido · revísalo",
        "ia"                => "propuesto por la IA · revísalo",
        _                   => origen
    };

    /// <summary>Cuántas líneas están esperando que la IA las revise.</summary>
    public static int PendientesParaIa()
    {
        try { return LineasParaIa(int.MaxValue).Count; } catch { return 0; }
    }

    /// <summary>Las líneas que el emparejador no resolvió solo, con lo que se necesita
    /// para preguntarle a la nube (<see cref="NubeService.EmparejarConIa"/>).
    /// Ordenadas por factura reciente — las pendientes más nuevas primero.</summary>
    private static List<(long Det, string Descripcion, string Rut, string Proveedor)> LineasParaIa(int max)
    {
        // Líneas sin propuesta (producto 0, origen '') aún sin conciliar, de documentos vigentes.
        // Las que cobran un servicio no se mandan.
        using var cn = Db.Open();
        return Db.Query(cn, @"SELECT d.id, d.descripcion, f.rut_proveedor, f.razon_social_prov
                                FROM compras_propuestas cp
                                JOIN compras_factura_detalle d ON d.id = cp.det_id
                                JOIN compras_factura f ON f.id = d.compra_id
                               WHERE cp.producto_id = 0 AND cp.origen = '' AND d.conciliado = 0
                                 AND COALESCE(f.borrado,0) = 0 AND f.pago <> 'ANULADO'
                               ORDER BY f.fecha DESC, d.id")
            .Select(r => (Det: Convert.ToInt64(r["id"]), Descripcion: Convert.ToString(r["descripcion"]) ?? "", Rut: Convert.ToString(r["rut_proveedor"]) ?? "", Proveedor: Convert.ToString(r["razon_social_prov"]) ?? ""))
            .Where(x => !PareceLineaServicio(x.Descripcion))   // envíos, arriendos, consumo eléctrico…
            .Take(max)
            .ToList();
    }

    /// <summary>Candidatos (la nube elige de esta lista), ordenados por puntaje.</summary>
    public static List<(long Id, string Nombre)> Candidatos(
        IReadOnlyList<(long Id, string Nombre, string Codnorm, string[] Cod)> productos, string descripcion, int max = 30)
    {
        var dt = Tokens(Norm(descripcion));
        if (dt.Length == 0) return new();
        var compacta = Norm(descripcion).Replace(" ", "");
        double Puntaje((long Id, string Nombre, string Codnorm, string[] Cod) p)
        {
            // Coincidencia exacta 1 punto (1,5 si la palabra trae cifras: la medida distingue);
            // prefijo de al menos 3 letras, 0,5; el código propio dentro de la descripción, 3.
            double s = 0;
            foreach (var t in p.Cod)
                if (dt.Contains(t)) s += t.Any(char.IsDigit) ? 1.5 : 1;
                else if (t.Length >= 3 && dt.Any(x => x.Length >= 3 && (x.StartsWith(t, StringComparison.Ordinal) || t.StartsWith(x, StringComparison.Ordinal))))
                    s += 0.5;
            if (p.Codnorm.Length >= 4 && compacta.Contains(p.Codnorm)) s += 3;   // el código propio
            // Normalizado por la raíz del número de palabras del producto, para que los
            // nombres largos no acaparen los candidatos.
            return s == 0 ? 0 : s / Math.Sqrt(Math.Max(1, p.Cod.Length));
        }
        return productos
            .Select(p => (p, S: Puntaje(p)))
            .Where(x => x.S > 0)
            .OrderByDescending(x => x.S)
            .Take(max)
            .Select(x => (x.p.Id, x.p.Nombre))
            .ToList();
    }

    private static List<(long Id, string Nombre, string Codnorm, string[] Cod)> ProductosParaIa()
    {
        using var cn = Db.Open();
        return Db.Query(cn,
                "SELECT id, IFNULL(codigo,'') AS codigo, nombre FROM productos " +
                "WHERE activo = 1 AND manejainventario = 1 AND IFNULL(borrado,0) = 0")
            .Select(r => (
                Id: Convert.ToInt64(r["id"]),
                Nombre: Convert.ToString(r["nombre"]) ?? "",
                Codnorm: Norm(Convert.ToString(r["codigo"])!).Replace(" ", ""),
                Cod: Tokens(Norm(Convert.ToString(r["nombre"])!)))).ToList();
    }

    /// <summary>Palabras significativas de un nombre de producto o categoría, normalizadas,
    /// con el mismo criterio del emparejador.</summary>
    public static string[] TokensPublicos(string nombre) => Tokens(Norm(nombre));

    // -----------  Propuestas de la IA  -----------

    /// <summary>El resultado de la pasada: <c>R</c> va del índice de la línea del plan a su propuesta.</summary>
    public sealed record PropuestasPlan(Dictionary<int, NubeService.PropuestaIa> R,
                                         int Enviadas, int Productos, int Categorias,
                                         double CostoUsd, string Modelo, string? Error, bool NoHabilitada);

    /// <summary>
    /// Las propuestas de la IA (producto o categoría) para las líneas nuevas que no son
    /// servicio de UN documento, por índice 0-base del plan. Se mandan en lotes de 30,
    /// cada línea con hasta 30 candidatos. Un 403 deja la IA como no habilitada.
    /// </summary>
    public static PropuestasPlan ProponerParaPlan(
        IReadOnlyList<LineaPrototipo> plan, string proveedorNombre)
    {
        var invalido = new Dictionary<int, NubeService.PropuestaIa>();
        // Returns at once with no call when the automatic AI is off or a 403 was already seen. The
        // flag is passed back so the caller knows why.
        if (!IaAutomatica || IaNoHabilitada)
            return new(invalido, 0, 0, 0, 0, "", null, IaNoHabilitada);

        var idx = new List<int>();
        for (int i = 0; i < plan.Count; i++)
            if (plan[i].EsNuevo && !plan[i].EsServicio) idx.Add(i);
        if (idx.Count == 0)
            return new(invalido, 0, 0, 0, 0, "", null, false);

        List<(long, string, string, string[])> productos;
        List<string> categorias;
        try
        {
            productos = ProductosParaIa();
            categorias = PrototipoCompras.NombresCategorias()
                .SelectMany(c => PrototipoCompras.SubcategoriasDe(c).Select(sc => c + " > " + sc))
                .Take(500).ToList();
        }
        catch (Exception e) { return new(invalido, 0, 0, 0, 0, "", e.Message, false); }

        int enviadas = 0, productosN = 0, categoriasN = 0;
        double costo = 0;
        string modeloU = "";

        foreach (var lote in idx.Chunk(30))
        {
            // The line id sent is the plan index plus one, and line 629 subtracts one. The two
            // must stay paired.
            var lineas = lote.Select(i => new NubeService.LineaIa(
                i + 1, plan[i].Descripcion, proveedorNombre,
                Candidatos(productos, plan[i].Descripcion, 30))).ToList();

            var (r, c, m, e, status) = NubeService.ConciliarConIa(lineas, categorias);
            if (e != null)
            {
                // A 403 turns the AI off for the rest of the session and is reported as "not
                // enabled" instead of an error. Any other error is returned as is, with the totals
                // gathered up to that point.
                if (status == 403) IaNoHabilitada = true;
                return new(invalido, enviadas, productosN, categoriasN, costo, modeloU,
                           status == 403 ? null : e, status == 403);
            }
            costo += c;
            if (m.Length > 0) modeloU = m;
            enviadas += lineas.Count;
            foreach (var (i, p) in r)
            {
                invalido[(int)i - 1] = p;
                if (p.Producto is > 0) productosN++;
                else if (p.Categoria != null) categoriasN++;
            }
        }

        return new(invalido, enviadas, productosN, categoriasN, costo, modeloU, null, false);
    }

    /// <summary>
    /// No reintentar si la cuenta no puede usar la IA: el plan normal y sus
    /// propuestas automáticas al guardar siguen andando, sin consultas por
    /// documento que nadie aprovecha.
    /// </summary>
    public static bool IaNoHabilitada { get; private set; }
    public static void OlvidarIaNoHabilitada() => IaNoHabilitada = false;

    /// <summary>
    /// Le pregunta a la nube las líneas que el emparejador no resolvió y guarda
    /// lo que contesta, como propuesta (origen 'ia') — la línea queda lista para
    /// elegir con un clic (nada de esto toca el inventario todavía: como toda
    /// propuesta, se escribe al confirmar o aceptar, jamás al importar).
    ///
    /// El candado vigila que no se corra dos veces a la vez: la segunda vuelve
    /// sin hacer nada. Revisa a lo más <paramref name="max"/> líneas por pasada,
    /// en tandas de <see cref="TandaIa"/>.
    /// </summary>
    public static ResultadoIa ProponerConIa(int max = 2000, Action<int, int>? avance = null)
    {
        // The flag is checked and set inside the lock. The work runs outside the lock, and the
        // finally block resets the flag even if something throws.
        lock (_iaCandado)
        {
            if (_iaCorriendo || IaNoHabilitada) return new(0, 0, 0, null, IaNoHabilitada);
            _iaCorriendo = true;
        }
        try
        {
            var lineas = LineasParaIa(max);
            if (lineas.Count == 0) return new(0, 0, 0, null, false);

            var productos = ProductosParaIa();
            int revisadas = 0, propuestas = 0;
            double costo = 0;
            using var cn = Db.Open();

            void Anotar(long det, long producto) => Db.Execute(cn,
                "INSERT OR REPLACE INTO compras_propuestas (det_id, producto_id, origen, nivel) VALUES ($d, $p, 'ia', $n)",
                ("$d", det), ("$p", producto), ("$n", producto > 0 ? 1 : 0));

            foreach (var tanda in lineas.Chunk(TandaIa))
            {
                // Las líneas sin ningún parecido se dan por imposibles sin gastar una consulta.
                var conCandidatos = new List<NubeService.LineaIa>();
                foreach (var l in tanda)
                {
                    var cand = Candidatos(productos, l.Descripcion);
                    // A line with no candidates is marked as reviewed with no product. This also
                    // keeps it from going back to the cloud on the next pass.
                    if (cand.Count == 0) { Anotar(l.Det, 0); revisadas++; continue; }
                    conCandidatos.Add(new NubeService.LineaIa(l.Det, l.Descripcion, l.Proveedor, cand));
                }
                if (conCandidatos.Count > 0)
                {
                    var (resp, usd, err, status) = NubeService.EmparejarConIa(conCandidatos);
                    if (err != null)
                    {
                        if (status == 403) IaNoHabilitada = true;
                        return new(revisadas, propuestas, costo, status == 403 ? null : err,
                                   status == 403);
                    }
                    costo += usd;
                    foreach (var l in conCandidatos)
                    {
                        var hit = resp.TryGetValue(l.Id, out var h) ? h : null;
                        // A line the cloud did not answer is recorded with product 0 so it is not
                        // asked about again.
                        Anotar(l.Id, hit ?? 0);
                        revisadas++;
                        if (hit != null) propuestas++;
                    }
                }

                avance?.Invoke(revisadas, lineas.Count);
            }
            return new(revisadas, propuestas, costo, null, false);
        }
        finally
        {
            lock (_iaCandado) _iaCorriendo = false;
        }
    }

    public sealed record ResultadoIa(int Revisadas, int Propuestas, double CostoUsd, string? Error,
                                      bool NoHabilitada);


    public sealed record ProveedorCompras(string Rut, string Nombre,
        int Facturas, int Pendientes, IReadOnlyList<string> Ejemplos,
        bool? Inventario, bool PareceServicio);
}
