using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Perfiles de fabricación («caminos»): qué etapas recorre un producto y en qué orden, qué
/// productos siguen cada camino, las tareas (y subtareas) de cada etapa con su instrucción de
/// trabajo, y el checklist de esas tareas en cada orden de producción.
/// Una orden sigue el perfil elegido en ella; si no tiene uno, el del primero de sus productos que
/// tenga perfil; y si ninguno tiene, pasa por todas las etapas.
/// </summary>
public static class PerfilesFabricaService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Un camino: sus etapas en orden y cuántos productos lo siguen.</summary>
    public sealed record Perfil(long Id, string Nombre, string Color, bool Activo, IReadOnlyList<long> EtapaIds, int Productos);

    /// <summary>Un producto que se fabrica por un camino.</summary>
    public sealed record ProductoDePerfil(long ProductoId, string Producto);

    /// <summary>Una tarea de una etapa; con <see cref="PadreId"/> es subtarea de otra.</summary>
    public sealed record Tarea(long Id, long EtapaId, long? PadreId, string Nombre, double MinEstimado, bool Activo, int Orden);

    /// <summary>
    /// Un ítem del checklist de una orden. Una tarea con subtareas queda hecha cuando lo están
    /// todas sus subtareas (y entonces su hora es la de la última).
    /// </summary>
    public sealed record ItemCheck(long TareaId, long EtapaId, string Nombre, bool EsSubtarea, bool TieneSubtareas,
        int SubHechas, int SubTotal, bool Hecha, DateTime? HechaEn, string Quien);

    /// <summary>El perfil que sigue una orden: el elegido en ella, o el que le dan sus productos
    /// (<see cref="Mezcla"/>: sus productos tienen perfiles distintos y se sigue el del primero).</summary>
    public sealed record PerfilOrden(long? PerfilId, string Nombre, bool Elegido, bool Mezcla);

    // ═════════════════════════════════════════════════════════════ perfiles

    public static List<Perfil> Perfiles(bool soloActivos = false)
    {
        using var cn = Db.Open();
        return Perfiles(cn, soloActivos);
    }

    public static List<Perfil> Perfiles(SqliteConnection cn, bool soloActivos = false)
    {
        var etapas = Db.Query(cn, "SELECT perfil_id, etapa_id FROM fabrica_perfil_etapas ORDER BY id")
            .GroupBy(r => Convert.ToInt64(r["perfil_id"]))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<long>)g.Select(r => Convert.ToInt64(r["etapa_id"])).ToList());
        return Db.Query(cn, @"SELECT p.id, IFNULL(p.nombre,'') AS nombre, IFNULL(p.color,'') AS color, IFNULL(p.activo,1) AS activo,
                                     (SELECT COUNT(*) FROM fabrica_producto_perfil pp JOIN productos pr ON pr.id = pp.producto_id
                                       WHERE pp.perfil_id = p.id AND IFNULL(pp.borrado,0) = 0) AS n
                                FROM fabrica_perfiles p
                               WHERE IFNULL(p.borrado,0) = 0 AND ($solo = 0 OR IFNULL(p.activo,1) = 1)
                               ORDER BY p.nombre COLLATE NOCASE, p.id", ("$solo", soloActivos ? 1 : 0))
            .Select(r =>
            {
                var id = Convert.ToInt64(r["id"]);
                var color = Convert.ToString(r["color"]) ?? "";
                return new Perfil(id, Convert.ToString(r["nombre"]) ?? "", color.Length > 0 ? color : "#2E86C1",
                    Convert.ToInt64(r["activo"]) == 1, etapas.GetValueOrDefault(id) ?? Array.Empty<long>(), Convert.ToInt32(r["n"]));
            }).ToList();
    }

    /// <summary>
    /// Crea (<paramref name="id"/> nulo) o edita un camino con sus etapas en el orden dado.
    /// Devuelve el id, o el motivo si no se pudo.
    /// </summary>
    public static (long id, string? error) GuardarPerfil(long? id, string nombre, string color, bool activo, IEnumerable<long> etapas)
    {
        var n = (nombre ?? "").Trim();
        if (n.Length < 2) return (0, "Ponle un nombre al perfil.");
        var camino = etapas.Distinct().ToList();
        if (camino.Count == 0) return (0, "El camino necesita al menos una etapa.");

        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_perfiles WHERE lower(nombre) = lower($n) AND IFNULL(borrado,0) = 0 AND id <> $i",
                ("$n", n), ("$i", id ?? 0)) > 0)
            return (0, $"Ya hay un perfil llamado «{n}».");
        var existentes = Db.Query(cn, "SELECT id FROM fabrica_etapas").Select(r => Convert.ToInt64(r["id"])).ToHashSet();
        if (camino.Any(e => !existentes.Contains(e))) return (0, "Una de las etapas del camino ya no existe.");

        using var tx = cn.BeginTransaction();
        long pid;
        if (id is long editar)
        {
            if (Db.Execute(cn, @"UPDATE fabrica_perfiles SET nombre = $n, color = $c, activo = $a, actualizado_en = datetime('now','localtime')
                                  WHERE id = $i AND IFNULL(borrado,0) = 0",
                    ("$n", n), ("$c", (color ?? "").Trim()), ("$a", activo ? 1 : 0), ("$i", editar)) == 0)
                return (0, "Ese perfil ya no existe.");
            pid = editar;
            Db.Execute(cn, "DELETE FROM fabrica_perfil_etapas WHERE perfil_id = $p", ("$p", pid));
        }
        else
        {
            Db.Execute(cn, "INSERT INTO fabrica_perfiles (nombre, color, activo) VALUES ($n, $c, $a)",
                ("$n", n), ("$c", (color ?? "").Trim()), ("$a", activo ? 1 : 0));
            pid = Db.LastInsertId(cn);
        }
        // El orden del camino es el orden de las filas.
        foreach (var e in camino)
            Db.Execute(cn, "INSERT INTO fabrica_perfil_etapas (perfil_id, etapa_id) VALUES ($p, $e)", ("$p", pid), ("$e", e));
        tx.Commit();
        return (pid, null);
    }

    /// <summary>Da de baja un camino y suelta sus productos; no se puede con órdenes sin terminar que lo sigan.</summary>
    public static string? EliminarPerfil(long id)
    {
        using var cn = Db.Open();
        var enCurso = Db.Scalar<long>(cn, @"SELECT COUNT(*) FROM produccion_ordenes WHERE fabrica_perfil_id = $p AND IFNULL(borrado,0) = 0
                                              AND IFNULL(estado,'') NOT IN ('TERMINADO','ENTREGADO','ANULADO')", ("$p", id));
        if (enCurso > 0)
            return enCurso == 1 ? "Hay 1 orden sin terminar que sigue este perfil: cámbiala de perfil o termínala primero."
                                : $"Hay {enCurso} órdenes sin terminar que siguen este perfil: cámbialas de perfil o termínalas primero.";
        using var tx = cn.BeginTransaction();
        if (Db.Execute(cn, "UPDATE fabrica_perfiles SET borrado = 1, actualizado_en = datetime('now','localtime') WHERE id = $p AND IFNULL(borrado,0) = 0", ("$p", id)) == 0)
            return "Ese perfil ya no existe.";
        Db.Execute(cn, "UPDATE fabrica_producto_perfil SET borrado = 1, actualizado_en = datetime('now','localtime') WHERE perfil_id = $p AND IFNULL(borrado,0) = 0", ("$p", id));
        tx.Commit();
        return null;
    }

    /// <summary>
    /// Crea el camino del rubro con las etapas de su plantilla (buscadas por nombre), si la empresa
    /// no tiene ya un perfil con ese nombre: lo que la empresa armó no se pisa.
    /// </summary>
    public static void CompletarPlantilla(SqliteConnection cn, string rubro, IEnumerable<(string Nombre, string Color)> etapas, string color)
    {
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_perfiles WHERE lower(nombre) = lower($n) AND IFNULL(borrado,0) = 0", ("$n", rubro)) > 0)
            return;
        var ids = etapas.Select(e => Db.Scalar<long>(cn, "SELECT id FROM fabrica_etapas WHERE lower(nombre) = lower($n) ORDER BY id LIMIT 1", ("$n", e.Nombre)))
            .Where(e => e > 0).Distinct().ToList();
        if (ids.Count == 0) return;
        Db.Execute(cn, "INSERT INTO fabrica_perfiles (nombre, color, activo) VALUES ($n, $c, 1)", ("$n", rubro), ("$c", color));
        long pid = Db.LastInsertId(cn);
        foreach (var e in ids)
            Db.Execute(cn, "INSERT INTO fabrica_perfil_etapas (perfil_id, etapa_id) VALUES ($p, $e)", ("$p", pid), ("$e", e));
    }

    // ═════════════════════════════════════════════════════════════ productos

    public static List<ProductoDePerfil> ProductosDe(long perfilId)
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"SELECT pp.producto_id, IFNULL(pr.nombre,'') AS nombre FROM fabrica_producto_perfil pp
                                JOIN productos pr ON pr.id = pp.producto_id
                               WHERE pp.perfil_id = $p AND IFNULL(pp.borrado,0) = 0 ORDER BY pr.nombre COLLATE NOCASE", ("$p", perfilId))
            .Select(r => new ProductoDePerfil(Convert.ToInt64(r["producto_id"]), Convert.ToString(r["nombre"]) ?? ""))
            .ToList();
    }

    /// <summary>El camino por el que se fabrica el producto, o null si no tiene.</summary>
    public static long? PerfilDeProducto(SqliteConnection cn, long productoId)
        => CacheCalculo.Memo($"perfil_producto:{productoId}", () =>
        {
            var id = Db.Scalar<long>(cn, @"SELECT pp.perfil_id FROM fabrica_producto_perfil pp JOIN fabrica_perfiles p ON p.id = pp.perfil_id
                                            WHERE pp.producto_id = $p AND IFNULL(pp.borrado,0) = 0 AND IFNULL(p.borrado,0) = 0
                                            ORDER BY pp.id DESC LIMIT 1", ("$p", productoId));
            return id > 0 ? id : (long?)null;
        });

    /// <summary>El producto pasa a fabricarse por este camino (un producto sigue un solo camino).</summary>
    public static string? AsignarProducto(long perfilId, long productoId)
    {
        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_perfiles WHERE id = $p AND IFNULL(borrado,0) = 0", ("$p", perfilId)) == 0)
            return "Ese perfil ya no existe.";
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE id = $p", ("$p", productoId)) == 0)
            return "Ese producto ya no existe.";
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_producto_perfil WHERE producto_id = $p AND perfil_id = $f AND IFNULL(borrado,0) = 0",
                ("$p", productoId), ("$f", perfilId)) > 0)
            return null;
        using var tx = cn.BeginTransaction();
        Db.Execute(cn, "UPDATE fabrica_producto_perfil SET borrado = 1, actualizado_en = datetime('now','localtime') WHERE producto_id = $p AND IFNULL(borrado,0) = 0",
            ("$p", productoId));
        Db.Execute(cn, "INSERT INTO fabrica_producto_perfil (producto_id, perfil_id) VALUES ($p, $f)", ("$p", productoId), ("$f", perfilId));
        tx.Commit();
        return null;
    }

    public static void QuitarProducto(long perfilId, long productoId)
    {
        using var cn = Db.Open();
        Db.Execute(cn, @"UPDATE fabrica_producto_perfil SET borrado = 1, actualizado_en = datetime('now','localtime')
                          WHERE perfil_id = $f AND producto_id = $p AND IFNULL(borrado,0) = 0", ("$f", perfilId), ("$p", productoId));
    }

    // ═════════════════════════════════════════════════════════════ caminos

    /// <summary>Las etapas (de las dadas) que recorre el camino, en su orden.</summary>
    public static List<FabricaService.Etapa> EtapasDePerfil(SqliteConnection cn, long perfilId, IEnumerable<FabricaService.Etapa> etapas)
    {
        var ids = CacheCalculo.Memo($"perfil_etapas:{perfilId}", () => CaminoDb(cn, perfilId));
        var porId = etapas.GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());
        return ids.Where(porId.ContainsKey).Select(i => porId[i]).ToList();
    }

    /// <summary>Las etapas (de las dadas) que le tocan a la orden: las de su perfil, o todas si no tiene.</summary>
    public static List<FabricaService.Etapa> EtapasDeOrden(SqliteConnection cn, long ordenId, IEnumerable<FabricaService.Etapa> etapas)
        => DeOrden(cn, ordenId).PerfilId is long pid ? EtapasDePerfil(cn, pid, etapas) : etapas.ToList();

    public static PerfilOrden DeOrden(SqliteConnection cn, long ordenId)
        => CacheCalculo.Memo($"perfil_orden:{ordenId}", () =>
        {
            var elegido = Db.Query(cn, @"SELECT o.fabrica_perfil_id AS id, IFNULL(p.nombre,'') AS nombre FROM produccion_ordenes o
                                           JOIN fabrica_perfiles p ON p.id = o.fabrica_perfil_id AND IFNULL(p.borrado,0) = 0
                                          WHERE o.id = $o", ("$o", ordenId)).FirstOrDefault();
            var productos = Db.Query(cn, "SELECT producto_id FROM produccion_ordenes_detalle WHERE orden_id = $o ORDER BY id", ("$o", ordenId))
                .Select(r => Convert.ToInt64(r["producto_id"])).ToList();
            return Armar(cn, elegido, productos);
        });

    private static PerfilOrden Armar(SqliteConnection cn, Dictionary<string, object?>? elegido, IEnumerable<long> productos)
    {
        if (elegido != null)
            return new PerfilOrden(Convert.ToInt64(elegido["id"]), Convert.ToString(elegido["nombre"]) ?? "", true, false);
        var perfiles = productos.Select(p => PerfilDeProducto(cn, p)).Where(p => p.HasValue).Select(p => p!.Value).ToList();
        if (perfiles.Count == 0) return new PerfilOrden(null, "", false, false);
        var nombre = Db.Scalar<string>(cn, "SELECT nombre FROM fabrica_perfiles WHERE id = $p", ("$p", perfiles[0])) ?? "";
        return new PerfilOrden(perfiles[0], nombre, false, perfiles.Distinct().Count() > 1);
    }

    /// <summary>Deja calculado de una vez el perfil de varias órdenes (y sus caminos) para un cálculo en curso.</summary>
    public static void Precargar(SqliteConnection cn, IEnumerable<long> ordenIds)
    {
        if (!CacheCalculo.Activo) return;
        var ids = ordenIds.Distinct().Where(i => !CacheCalculo.Tiene($"perfil_orden:{i}")).ToList();
        for (var i = 0; i < ids.Count; i += 500)
        {
            var tanda = string.Join(",", ids.Skip(i).Take(500));
            var elegidos = Db.Query(cn, $@"SELECT o.id AS orden, o.fabrica_perfil_id AS id, IFNULL(p.nombre,'') AS nombre FROM produccion_ordenes o
                                             JOIN fabrica_perfiles p ON p.id = o.fabrica_perfil_id AND IFNULL(p.borrado,0) = 0
                                            WHERE o.id IN ({tanda})")
                .ToDictionary(r => Convert.ToInt64(r["orden"]));
            var lineas = Db.Query(cn, $"SELECT orden_id, producto_id FROM produccion_ordenes_detalle WHERE orden_id IN ({tanda}) ORDER BY id")
                .GroupBy(r => Convert.ToInt64(r["orden_id"]))
                .ToDictionary(g => g.Key, g => g.Select(r => Convert.ToInt64(r["producto_id"])).ToList());
            foreach (var id in ids.Skip(i).Take(500))
            {
                var perfil = Armar(cn, elegidos.GetValueOrDefault(id), lineas.GetValueOrDefault(id) ?? new List<long>());
                CacheCalculo.Poner($"perfil_orden:{id}", perfil);
                if (perfil.PerfilId is long pid && !CacheCalculo.Tiene($"perfil_etapas:{pid}"))
                    CacheCalculo.Poner($"perfil_etapas:{pid}", CaminoDb(cn, pid));
            }
        }
    }

    private static List<long> CaminoDb(SqliteConnection cn, long perfilId)
        => Db.Query(cn, "SELECT etapa_id FROM fabrica_perfil_etapas WHERE perfil_id = $p ORDER BY id", ("$p", perfilId))
            .Select(r => Convert.ToInt64(r["etapa_id"])).ToList();

    /// <summary>Fija el camino de la orden (null: el que le den sus productos).</summary>
    public static string? CambiarPerfilOrden(long ordenId, long? perfilId)
    {
        using var cn = Db.Open();
        var estado = Db.Query(cn, "SELECT IFNULL(estado,'') AS estado FROM produccion_ordenes WHERE id = $o AND IFNULL(borrado,0) = 0", ("$o", ordenId)).FirstOrDefault();
        if (estado == null) return "Esa orden ya no existe.";
        if (Convert.ToString(estado["estado"]) is "TERMINADO" or "ENTREGADO" or "ANULADO")
            return "La orden ya está cerrada: su camino no cambia.";
        if (perfilId is long p && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_perfiles WHERE id = $p AND IFNULL(borrado,0) = 0", ("$p", p)) == 0)
            return "Ese perfil ya no existe.";
        Db.Execute(cn, "UPDATE produccion_ordenes SET fabrica_perfil_id = $p WHERE id = $o", ("$p", perfilId), ("$o", ordenId));
        return null;
    }

    // ═════════════════════════════════════════════════════════════ tareas

    /// <summary>Las tareas (de una etapa, o de todas), en el orden de cada etapa.</summary>
    public static List<Tarea> Tareas(SqliteConnection cn, long? etapaId = null, bool soloActivas = false)
        => Db.Query(cn, @"SELECT id, etapa_id, padre_id, IFNULL(nombre,'') AS nombre, IFNULL(min_estimado,0) AS min, IFNULL(activo,1) AS activo, IFNULL(orden,0) AS orden
                            FROM fabrica_tareas
                           WHERE IFNULL(borrado,0) = 0 AND ($e IS NULL OR etapa_id = $e) AND ($solo = 0 OR IFNULL(activo,1) = 1)
                           ORDER BY etapa_id, orden, id", ("$e", etapaId), ("$solo", soloActivas ? 1 : 0))
            .Select(r => new Tarea(Convert.ToInt64(r["id"]), Convert.ToInt64(r["etapa_id"]),
                r["padre_id"] is null ? null : Convert.ToInt64(r["padre_id"]), Convert.ToString(r["nombre"]) ?? "",
                Convert.ToDouble(r["min"]), Convert.ToInt64(r["activo"]) == 1, Convert.ToInt32(r["orden"])))
            .ToList();

    /// <summary>Las tareas en orden de árbol: cada tarea seguida de sus subtareas. Una subtarea
    /// cuya tarea no viene en la lista queda como principal.</summary>
    public static List<Tarea> EnArbol(IEnumerable<Tarea> tareas)
    {
        var lista = tareas.OrderBy(t => t.Orden).ThenBy(t => t.Id).ToList();
        var ids = lista.Select(t => t.Id).ToHashSet();
        var hijos = lista.Where(t => t.PadreId is long p && ids.Contains(p)).ToLookup(t => t.PadreId!.Value);
        var arbol = new List<Tarea>();
        foreach (var t in lista.Where(t => !(t.PadreId is long p && ids.Contains(p))))
        {
            arbol.Add(t);
            arbol.AddRange(hijos[t.Id]);
        }
        return arbol;
    }

    /// <summary>
    /// Crea (<paramref name="id"/> nulo) o edita una tarea. Una subtarea cuelga de una tarea
    /// principal de la misma etapa, y una tarea con subtareas no puede pasar a ser subtarea.
    /// </summary>
    public static (long id, string? error) GuardarTareaId(long? id, long etapaId, long? padreId, string nombre, double minutos, bool activa)
    {
        var n = (nombre ?? "").Trim();
        if (n.Length == 0) return (0, "Ponle un nombre a la tarea.");
        if (minutos < 0) return (0, "Los minutos estimados no pueden ser negativos.");
        using var cn = Db.Open();
        if (padreId is long padre)
        {
            if (padre == id) return (0, "Una tarea no puede ser subtarea de sí misma.");
            var p = Db.Query(cn, "SELECT etapa_id, padre_id FROM fabrica_tareas WHERE id = $p AND IFNULL(borrado,0) = 0", ("$p", padre)).FirstOrDefault();
            if (p == null) return (0, "La tarea de arriba ya no existe.");
            if (Convert.ToInt64(p["etapa_id"]) != etapaId) return (0, "La tarea de arriba es de otra etapa.");
            if (p["padre_id"] is not null) return (0, "Una subtarea no puede tener subtareas.");
            if (id is long yo && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_tareas WHERE padre_id = $i AND IFNULL(borrado,0) = 0", ("$i", yo)) > 0)
                return (0, "Esta tarea tiene subtareas: no puede pasar a ser subtarea.");
        }
        if (id is long editar)
        {
            var antes = Db.Query(cn, "SELECT etapa_id, padre_id FROM fabrica_tareas WHERE id = $i AND IFNULL(borrado,0) = 0", ("$i", editar)).FirstOrDefault();
            if (antes == null) return (0, "Esa tarea ya no existe.");
            // Si cambia de lugar (otra etapa u otra tarea de arriba), va al final de su nuevo grupo.
            bool mueve = Convert.ToInt64(antes["etapa_id"]) != etapaId
                         || (antes["padre_id"] is null ? null : Convert.ToInt64(antes["padre_id"])) != padreId;
            Db.Execute(cn, @"UPDATE fabrica_tareas SET etapa_id = $e, padre_id = $p, nombre = $n, min_estimado = $m, activo = $a,
                                    orden = CASE WHEN $mueve = 1 THEN $sig ELSE orden END, actualizado_en = datetime('now','localtime') WHERE id = $i",
                ("$e", etapaId), ("$p", padreId), ("$n", n), ("$m", minutos), ("$a", activa ? 1 : 0),
                ("$mueve", mueve ? 1 : 0), ("$sig", SiguienteOrden(cn, etapaId, padreId)), ("$i", editar));
            return (editar, null);
        }
        Db.Execute(cn, "INSERT INTO fabrica_tareas (etapa_id, padre_id, nombre, min_estimado, activo, orden) VALUES ($e, $p, $n, $m, $a, $o)",
            ("$e", etapaId), ("$p", padreId), ("$n", n), ("$m", minutos), ("$a", activa ? 1 : 0), ("$o", SiguienteOrden(cn, etapaId, padreId)));
        return (Db.LastInsertId(cn), null);
    }

    private static int SiguienteOrden(SqliteConnection cn, long etapaId, long? padreId)
        => Db.Scalar<int>(cn, @"SELECT IFNULL(MAX(orden), 0) + 1 FROM fabrica_tareas
                                 WHERE etapa_id = $e AND IFNULL(padre_id, 0) = IFNULL($p, 0) AND IFNULL(borrado,0) = 0",
            ("$e", etapaId), ("$p", padreId));

    /// <summary>
    /// Quita una tarea (con sus subtareas). Si ya se marcó en alguna orden no se borra: queda
    /// inactiva para conservar su historia, y eso se avisa con <c>inactivada</c>.
    /// </summary>
    public static (bool inactivada, string? error) EliminarTarea(long id)
    {
        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_tareas WHERE id = $i AND IFNULL(borrado,0) = 0", ("$i", id)) == 0)
            return (false, "Esa tarea ya no existe.");
        bool usada = Db.Scalar<long>(cn, @"SELECT COUNT(*) FROM fabrica_tareas_hechas h JOIN fabrica_tareas t ON t.id = h.tarea_id
                                            WHERE t.id = $i OR t.padre_id = $i", ("$i", id)) > 0;
        Db.Execute(cn, usada
                ? "UPDATE fabrica_tareas SET activo = 0, actualizado_en = datetime('now','localtime') WHERE (id = $i OR padre_id = $i) AND IFNULL(borrado,0) = 0"
                : "UPDATE fabrica_tareas SET activo = 0, borrado = 1, actualizado_en = datetime('now','localtime') WHERE (id = $i OR padre_id = $i) AND IFNULL(borrado,0) = 0",
            ("$i", id));
        return (usada, null);
    }

    /// <summary>Sube (<paramref name="dir"/> &lt; 0) o baja la tarea un lugar entre sus hermanas.</summary>
    public static void MoverTarea(long id, int dir)
    {
        if (dir == 0) return;
        using var cn = Db.Open();
        var t = Db.Query(cn, "SELECT etapa_id, padre_id FROM fabrica_tareas WHERE id = $i AND IFNULL(borrado,0) = 0", ("$i", id)).FirstOrDefault();
        if (t == null) return;
        var hermanas = Db.Query(cn, @"SELECT id FROM fabrica_tareas WHERE etapa_id = $e AND IFNULL(padre_id, 0) = IFNULL($p, 0) AND IFNULL(borrado,0) = 0
                                       ORDER BY orden, id", ("$e", t["etapa_id"]), ("$p", t["padre_id"]))
            .Select(r => Convert.ToInt64(r["id"])).ToList();
        int i = hermanas.IndexOf(id), j = i + Math.Sign(dir);
        if (i < 0 || j < 0 || j >= hermanas.Count) return;
        (hermanas[i], hermanas[j]) = (hermanas[j], hermanas[i]);
        using var tx = cn.BeginTransaction();
        for (int k = 0; k < hermanas.Count; k++)
            Db.Execute(cn, "UPDATE fabrica_tareas SET orden = $o, actualizado_en = datetime('now','localtime') WHERE id = $i", ("$o", k + 1), ("$i", hermanas[k]));
        tx.Commit();
    }

    // ═════════════════════════════════════════════════════════════ instrucciones

    /// <summary>La instrucción de trabajo de la tarea: su texto y su foto (si tiene).</summary>
    public static (string Texto, byte[]? Foto) InstruccionDe(long tareaId)
    {
        using var cn = Db.Open();
        var r = Db.Query(cn, "SELECT IFNULL(instruccion,'') AS t, instruccion_foto AS f FROM fabrica_tareas WHERE id = $i", ("$i", tareaId)).FirstOrDefault();
        return r == null ? ("", null) : (Convert.ToString(r["t"]) ?? "", r["f"] as byte[] is { Length: > 0 } f ? f : null);
    }

    /// <summary>Guarda la instrucción. La foto: null la deja como está, vacía la quita.</summary>
    public static string? GuardarInstruccion(long tareaId, string texto, byte[]? foto)
    {
        using var cn = Db.Open();
        int n = foto == null
            ? Db.Execute(cn, "UPDATE fabrica_tareas SET instruccion = $t, actualizado_en = datetime('now','localtime') WHERE id = $i",
                ("$t", (texto ?? "").Trim()), ("$i", tareaId))
            : Db.Execute(cn, "UPDATE fabrica_tareas SET instruccion = $t, instruccion_foto = $f, actualizado_en = datetime('now','localtime') WHERE id = $i",
                ("$t", (texto ?? "").Trim()), ("$f", foto.Length == 0 ? null : foto), ("$i", tareaId));
        return n == 0 ? "Esa tarea ya no existe." : null;
    }

    /// <summary>Qué tareas tienen instrucción escrita y cuáles foto.</summary>
    public static Dictionary<long, (bool Texto, bool Foto)> ConInstruccion(SqliteConnection cn)
        => Db.Query(cn, @"SELECT id, LENGTH(TRIM(IFNULL(instruccion,''))) > 0 AS t, IFNULL(LENGTH(instruccion_foto),0) > 0 AS f
                            FROM fabrica_tareas WHERE IFNULL(borrado,0) = 0
                             AND (LENGTH(TRIM(IFNULL(instruccion,''))) > 0 OR IFNULL(LENGTH(instruccion_foto),0) > 0)")
            .ToDictionary(r => Convert.ToInt64(r["id"]), r => (Convert.ToInt64(r["t"]) == 1, Convert.ToInt64(r["f"]) == 1));

    // ═════════════════════════════════════════════════════════════ checklist

    /// <summary>El checklist de la orden por etapa de su camino: las tareas activas en orden de
    /// árbol, con quién y cuándo se hizo cada una.</summary>
    public static Dictionary<long, List<ItemCheck>> Checklist(SqliteConnection cn, long ordenId)
    {
        var hechas = Db.Query(cn, @"SELECT h.tarea_id, h.hecha_en, COALESCE(op.nombre, NULLIF(u.nombre_completo,''), u.usuario, '') AS quien
                                      FROM fabrica_tareas_hechas h LEFT JOIN fabrica_operarios op ON op.id = h.operario_id
                                      LEFT JOIN usuarios u ON u.id = h.usuario_id WHERE h.orden_id = $o ORDER BY h.id", ("$o", ordenId))
            .GroupBy(r => Convert.ToInt64(r["tarea_id"]))
            .ToDictionary(g => g.Key, g => (En: LeerTs(g.Last()["hecha_en"]), Quien: Convert.ToString(g.Last()["quien"]) ?? ""));
        var tareas = Tareas(cn, null, true);
        var lista = new Dictionary<long, List<ItemCheck>>();
        foreach (var e in EtapasDeOrden(cn, ordenId, FabricaService.Etapas(cn, false)))
        {
            var items = new List<ItemCheck>();
            var deEtapa = EnArbol(tareas.Where(t => t.EtapaId == e.Id));
            foreach (var t in deEtapa)
            {
                var subs = deEtapa.Where(s => s.PadreId == t.Id).ToList();
                if (subs.Count > 0)
                {
                    var subHechas = subs.Where(s => hechas.ContainsKey(s.Id)).ToList();
                    bool todas = subHechas.Count == subs.Count;
                    items.Add(new ItemCheck(t.Id, e.Id, t.Nombre, false, true, subHechas.Count, subs.Count, todas,
                        todas ? subHechas.Max(s => hechas[s.Id].En) : null, ""));
                }
                else
                {
                    var h = hechas.TryGetValue(t.Id, out var x) ? x : default;
                    bool hecha = hechas.ContainsKey(t.Id);
                    items.Add(new ItemCheck(t.Id, e.Id, t.Nombre, t.PadreId != null && deEtapa.Any(p => p.Id == t.PadreId),
                        false, 0, 0, hecha, hecha ? h.En : null, hecha ? h.Quien : ""));
                }
            }
            if (items.Count > 0) lista[e.Id] = items;
        }
        return lista;
    }

    /// <summary>
    /// Marca (o desmarca) una tarea en la orden a nombre del operario, o del usuario si no se dice
    /// quién. Una tarea con subtareas marca o desmarca todas sus subtareas.
    /// </summary>
    public static string? Marcar(long ordenId, long tareaId, bool hecha, long? operarioId, DateTime? ahora = null)
    {
        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM produccion_ordenes WHERE id = $o AND IFNULL(borrado,0) = 0", ("$o", ordenId)) == 0)
            return "Esa orden ya no existe.";
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_tareas WHERE id = $t AND IFNULL(borrado,0) = 0", ("$t", tareaId)) == 0)
            return "Esa tarea ya no existe.";
        var subs = Db.Query(cn, "SELECT id FROM fabrica_tareas WHERE padre_id = $t AND IFNULL(borrado,0) = 0 AND IFNULL(activo,1) = 1", ("$t", tareaId))
            .Select(r => Convert.ToInt64(r["id"])).ToList();
        var cuales = subs.Count > 0 ? subs : new List<long> { tareaId };
        var cuando = (ahora ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss", Inv);
        using var tx = cn.BeginTransaction();
        foreach (var t in cuales)
        {
            var clave = Clave(cn, ordenId, t);
            if (!hecha)
                Db.Execute(cn, "DELETE FROM fabrica_tareas_hechas WHERE clave = $c OR (orden_id = $o AND tarea_id = $t)", ("$c", clave), ("$o", ordenId), ("$t", t));
            // Lo ya marcado conserva su hora y quién lo hizo.
            else if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_tareas_hechas WHERE orden_id = $o AND tarea_id = $t", ("$o", ordenId), ("$t", t)) == 0)
                Db.Execute(cn, @"INSERT INTO fabrica_tareas_hechas (clave, orden_id, tarea_id, operario_id, usuario_id, hecha_en)
                                 VALUES ($c, $o, $t, $op, $u, $h)",
                    ("$c", clave), ("$o", ordenId), ("$t", t), ("$op", operarioId),
                    ("$u", operarioId == null && Session.UserId > 0 ? Session.UserId : (long?)null), ("$h", cuando));
        }
        tx.Commit();
        return null;
    }

    /// <summary>La clave de la marca: el uuid de la orden y el de la tarea (o sus ids si no tienen).</summary>
    private static string Clave(SqliteConnection cn, long ordenId, long tareaId)
    {
        var o = Db.Scalar<string>(cn, "SELECT uuid FROM produccion_ordenes WHERE id = $o", ("$o", ordenId));
        var t = Db.Scalar<string>(cn, "SELECT uuid FROM fabrica_tareas WHERE id = $t", ("$t", tareaId));
        return (string.IsNullOrEmpty(o) ? ordenId.ToString(Inv) : o) + ":" + (string.IsNullOrEmpty(t) ? tareaId.ToString(Inv) : t);
    }

    private static DateTime? LeerTs(object? v)
        => DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var t) ? t : null;
}
