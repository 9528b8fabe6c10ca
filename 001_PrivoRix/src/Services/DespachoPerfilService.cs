using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

// Operaciones de perfiles de despacho sobre la BD (tablas despacho_perfiles y despacho_perfiles_productos).
// Toda conversión de tipos sobre las filas de la BD usa Convert.ToInt64/ToInt32/ToString — no cast directos
// (en SQLite las columnas INTEGER llegan como Int64 y los cast directos fallan con el catch-all de logging).
public static class DespachoPerfilService
{
    // Largo máximo del nombre del perfil.
    public const int LargoNombre = 60;

    // Productos que nunca se despachan (fuera del catálogo para elegir): servicios y
    // sin stock — concepto o servicio, y que NO ofrece pedir sin stock (manejainventario=0).
    private const string SqlNoServicio =
        "COALESCE(un.nombre,'') NOT IN ('Servicio','Horas') AND NOT (COALESCE(p.manejainventario,1) = 0 AND COALESCE(p.nombre,'') LIKE 'Servicio%')";

    // ---------- Perfiles ----------

    // Perfiles registrados con la cantidad de productos de cada uno.
    public static List<Perfil> Listar()
    {
        using var conn = Db.Open();
        // Sorting is done in memory with es-CL rules, ignoring case, instead of SQL ORDER BY.
        var cmp = StringComparer.Create(CultureInfo.GetCultureInfo("es-CL"), ignoreCase: true);
        return Db.Query(conn, @"SELECT pf.id, pf.nombre,
                                     (SELECT COUNT(DISTINCT pp.producto_id) FROM despacho_perfiles_productos pp WHERE pp.perfil_id = pf.id) AS n
                                FROM despacho_perfiles pf WHERE pf.borrado = 0")
            .Select(r => new Perfil(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "",
                                    Convert.ToInt32(r["n"] ?? 0)))
            .OrderBy(p => p.Nombre, cmp).ToList();
    }

    // Productos que componen un perfil.
    public static HashSet<long> ProductosDe(long perfilId)
    {
        using var conn = Db.Open();
        // Joining the profile returns an empty set for a deleted or unknown id even if link rows
        // remain.
        return Db.Query(conn, @"SELECT DISTINCT pp.producto_id FROM despacho_perfiles_productos pp
                                JOIN despacho_perfiles pf ON pf.id = pp.perfil_id
                               WHERE pp.perfil_id = $p AND pf.borrado = 0",
                           ("$p", perfilId)).Select(r => Convert.ToInt64(r["producto_id"])).ToHashSet();
    }

    // ---------- Catálogo de productos (para elegir los del perfil) ----------

    // Productos activos no-servicio, con categoría y subcategoría. Más los ya incluidos en incluir (por si fueran inactivos).
    public static List<ProductoCatalogo> Catalogo(IReadOnlyCollection<long>? incluir = null)
    {
        using var conn = Db.Open();
        // Ids are longs formatted with the invariant culture, so the IN list holds only digits and
        // an optional sign. A null or empty list adds no clause.
        string extra = incluir != null && incluir.Count > 0
            ? " OR p.id IN (" + string.Join(",", incluir.Select(i => i.ToString(CultureInfo.InvariantCulture))) + ")"
            : "";
        var cmp = StringComparer.Create(CultureInfo.GetCultureInfo("es-CL"), ignoreCase: true);
        // The extra clause is ORed outside the active/non-service test, so included ids appear
        // even if inactive or a service, but never if borrado = 1.
        return Db.Query(conn, $@"
            SELECT p.id, COALESCE(p.codigo,'') AS codigo, COALESCE(p.nombre,'') AS nombre, p.activo,
                   COALESCE(c.id, 0) AS cat_id, COALESCE(c.nombre, '') AS cat,
                   COALESCE(s.id, 0) AS sub_id, COALESCE(s.nombre, '') AS sub
              FROM productos p
         LEFT JOIN unidades un ON un.id = p.unidad_id
         LEFT JOIN subcategorias s ON s.id = p.subcategoria_id AND s.borrado = 0
         LEFT JOIN categorias c ON c.id = COALESCE(p.categoria_id, s.categoria_id) AND c.borrado = 0
             WHERE p.borrado = 0 AND ((p.activo = 1 AND {SqlNoServicio}){extra})")
            .Select(r => new ProductoCatalogo(Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "",
                                              Convert.ToString(r["nombre"]) ?? "", Convert.ToInt64(r["cat_id"] ?? 0L),
                                              Convert.ToString(r["cat"]) ?? "", Convert.ToInt64(r["sub_id"] ?? 0L),
                                              Convert.ToString(r["sub"]) ?? "", Convert.ToInt64(r["activo"] ?? 1L) == 1))
            .OrderBy(p => p.Nombre, cmp).ThenBy(p => p.Codigo, cmp).ToList();
    }

    // ---------- Guardar / eliminar ----------

    // Guarda el perfil y reemplaza su set de productos. id=0 ⇒ nuevo. Devuelve el id del perfil o null + mensaje.
    public static (long Id, string? Error) Guardar(long id, string nombre, IReadOnlyCollection<long> productos)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length == 0) return (0, "Escribe un nombre para el perfil.");
        // Truncation happens after Trim, so a cut name can end in a space; the duplicate check
        // below compares against this cut value.
        if (nombre.Length > LargoNombre) nombre = nombre[..LargoNombre];
        // Ids of zero or below are dropped and repeats collapsed before the empty check, so a list
        // of only zeros counts as no selection.
        var prods = productos.Where(p => p > 0).Distinct().ToList();
        if (prods.Count == 0) return (0, "Selecciona al menos un producto para el perfil.");

        try
        {
            using var conn = Db.Open();
            // Existence is checked before opening the transaction, so the UPDATE below still runs
            // if the profile is soft-deleted in between.
            if (id > 0 && Db.Scalar<long>(conn, "SELECT COUNT(*) FROM despacho_perfiles WHERE id = $id AND borrado = 0",
                                          ("$id", id)) == 0)
                return (0, "El perfil ya no existe (quizás se eliminó en otro equipo).");
            // compara sin espacios de los bordes: un perfil "Caja " no bloquea el nombre "Caja"
            if (Db.Query(conn, "SELECT id, nombre FROM despacho_perfiles WHERE borrado = 0 AND id <> $id",
                         ("$id", id)).Any(r => string.Equals((Convert.ToString(r["nombre"]) ?? "").Trim(), nombre, StringComparison.CurrentCultureIgnoreCase)))
                return (0, $"Ya existe un perfil llamado «{nombre}».");

            // The rename or insert, the link deletions and the link inserts commit together; any
            // exception skips Commit and the disposed transaction rolls back.
            using var tx = conn.BeginTransaction();
            if (id > 0) Db.Execute(conn, "UPDATE despacho_perfiles SET nombre = $n WHERE id = $id", ("$n", nombre), ("$id", id));
            else { Db.Execute(conn, "INSERT INTO despacho_perfiles (nombre) VALUES ($n)", ("$n", nombre)); id = Db.LastInsertId(conn); }

            // Reconcilia por upsert en vez de borrar-y-reinsertar (ese patrón dejaba filas con el mismo vínculo duplicado).
            // Si la BD trae duplicados heredados, el primero por producto se queda y el resto se borra.
            var existentes = Db.Query(conn,
                "SELECT id, producto_id FROM despacho_perfiles_productos WHERE perfil_id = $p", ("$p", id))
                .Select(r => (Fila: Convert.ToInt64(r["id"]), ProductoId: Convert.ToInt64(r["producto_id"]))).ToList();
            var quedan = new HashSet<long>();
            foreach (var (fila, productoId) in existentes)
            {
                // A row survives only if its product is still selected and is the first row seen
                // for it; later rows for the same product fail the HashSet Add and are deleted.
                if (!prods.Contains(productoId) || !quedan.Add(productoId))
                    Db.Execute(conn, "DELETE FROM despacho_perfiles_productos WHERE id = $i", ("$i", fila));
            }
            // Insert only products not already kept; a kept product keeps its existing row, so
            // re-saving the same set writes nothing new.
            foreach (var pid in prods.Where(p => !quedan.Contains(p)))
            {
                // por carrera con un borrado recién confirmado: el multiselect pudo traer el producto
                // justo después del borrado (el vínculo abortaba todo con FK constraint failed)
                if (Db.Scalar<long>(conn, "SELECT COUNT(*) FROM productos WHERE id = $p", ("$p", pid)) != 0)
                    Db.Execute(conn, "INSERT INTO despacho_perfiles_productos (perfil_id, producto_id) VALUES ($pf, $p)",
                               ("$pf", id), ("$p", pid));
            }
            tx.Commit();
            return (id, null);
        }
        catch (Exception ex) { Bitacora.Escribir("DespachoPerfilService.Guardar", ex); return (0, "No se pudo guardar el perfil: " + ex.Message); }
    }

    /// <summary>
    /// Soft-deletes a profile. Returns null on success, otherwise a user-facing message.
    /// </summary>
    public static string? Eliminar(long id)
    {
        try
        {
            using var conn = Db.Open();
            // Only a live row counts as changed; deleting twice returns the message instead of
            // null. Link rows are left in place.
            int n = Db.Execute(conn, "UPDATE despacho_perfiles SET borrado = 1 WHERE id = $id AND borrado = 0", ("$id", id));
            return n > 0 ? null : "El perfil ya no existe.";
        }
        catch (Exception ex) { Bitacora.Escribir("DespachoPerfilService.Eliminar", ex); return "No se pudo eliminar el perfil: " + ex.Message; }
    }

    // ---------- Tipos ----------

    public sealed record Perfil(long Id, string Nombre, int Productos);

    /// <summary>
    /// CategoriaId and SubcategoriaId are 0 when the product has no live category or subcategory.
    /// </summary>
    public sealed record ProductoCatalogo(long Id, string Codigo, string Nombre, long CategoriaId,
                                          string Categoria, long SubcategoriaId, string Subcategoria, bool Activo);
}
