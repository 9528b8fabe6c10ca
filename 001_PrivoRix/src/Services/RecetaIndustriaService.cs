using System.Globalization;
using PrivoRix.Data;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Subproductos y versiones de la receta industrial.</summary>
public static class RecetaIndustriaService
{
    // ==================================================================
    // SUBPRODUCTOS
    // ==================================================================

    /// <summary>Valor NETO unitario de un producto: precio de venta sin el IVA que trae
    /// incluido (dividido por 1+tasa) — dicho por la dueña, «el valor neto que le pongo».
    /// Si no hay precio de venta, cae al costo neto. Exento se queda igual.</summary>
    public static double ValorNeto(SqliteConnection cn, long productoId)
    {
        // A missing price or exemption flag reads as 0, so such a product is taxed and, with price
        // 0, falls back to cost below.
        var p = Db.Query(cn, "SELECT IFNULL(precio_venta,0) AS precio, IFNULL(iva_exento,0) AS exento FROM productos WHERE id = $p",
            ("$p", productoId)).FirstOrDefault();
        if (p == null)
        {
            return 0;
        }

        double iva = Db.Scalar<double>(cn, "SELECT IFNULL(iva, 0.19) FROM config_empresa WHERE id = 1");
        // The tax rate may be stored as a percentage or a fraction: 19 becomes 0.19, while 0.19
        // stays as is.
        if (iva > 1) iva /= 100.0;
        double precio = Convert.ToDouble(p["precio"]);

        // Only an exemption flag of exactly 1 skips the division. Example: price 1190 at 19% gives
        // 1190 / 1.19 = 1000.
        double neto = Convert.ToInt64(p["exento"]) == 1 ? precio : precio / (1.0 + iva);

        // A net price of 0 or less (no sale price) falls back to the net cost. The result is
        // rounded to 4 decimals, the same precision used for stored quantities.
        return Math.Round(neto > 0 ? neto : ProduccionService.CostoNeto(cn, productoId), 4);
    }

    /// <summary>Los subproductos de una receta, valorizados.</summary>
    public static List<Subproducto> Subproductos(SqliteConnection cn, long recetaId)
    {
        return Db.Query(cn, @"SELECT s.producto_id, p.codigo, p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad, s.cantidad,
                              IFNULL(p.manejainventario,1) AS mi
                         FROM produccion_receta_subproductos s JOIN productos p ON p.id = s.producto_id LEFT JOIN unidades u ON u.id = p.unidad_id
                        WHERE s.receta_id = $r ORDER BY s.id", ("$r", recetaId))
            .Select(r => new Subproducto(
                Convert.ToInt64(r["producto_id"]),
                Convert.ToString(r["codigo"]) ?? "",
                Convert.ToString(r["nombre"]) ?? "",
                Convert.ToString(r["unidad"]) ?? "",
                Convert.ToDouble(r["cantidad"]),
                ValorNeto(cn, Convert.ToInt64(r["producto_id"])),
                Convert.ToInt64(r["mi"]) == 1))
            .ToList();
    }

    /// <summary>El CRÉDITO de una receta: el valor de sus subproductos. Sustituye al
    /// «descuento por insumos de apoyo» — «ese descuento tiene que ser lo que saco de
    /// subproductos» (acta). Una receta sin subproductos es con costo completo.</summary>
    public static double Credito(SqliteConnection cn, long recetaId)
    {
        // A recipe with no subproducts yields 0 credit without valuing anything.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM produccion_receta_subproductos WHERE receta_id = $r", ("$r", recetaId)) == 0)
        {
            return 0;
        }
        return Subproductos(cn, recetaId).Sum(s => s.Valor);
    }

    /// <summary>Validación de los subproductos antes de guardar: que exista el producto,
    /// cantidad válida, y que no se repita el producto principal ni un insumo de la misma
    /// receta (un subproducto que a la vez consume no tiene sentido contable).</summary>
    public static string? ValidarSubproductos(long productoPrincipal, IReadOnlyList<(long Id, double Cantidad)> lista, IEnumerable<long> insumos)
    {
        if (lista.Any(s => s.Id <= 0))
        {
            return "Elige el producto de cada subproducto.";
        }
        // Written as !(> 0) so that NaN is also rejected, along with zero and negatives.
        if (lista.Any(s => !(s.Cantidad > 0)))
        {
            return "Cada subproducto necesita una cantidad mayor a 0 (por cada 1 del producto).";
        }
        if (lista.Any(s => s.Id == productoPrincipal))
        {
            return "El producto principal no puede ser su propio subproducto.";
        }
        // insumos is enumerated once per subproduct, so pass a materialized collection.
        if (lista.Any(s => insumos.Contains(s.Id)))
        {
            return "Un insumo de la receta no puede ser a la vez su subproducto.";
        }
        // Checked last, so a duplicate is reported only when every earlier rule passes.
        if (lista.GroupBy(s => s.Id).Any(g => g.Count() > 1)) return "Hay un subproducto repetido.";
        return null;
    }

    /// <summary>Guarda los subproductos de una receta (se reemplazan por completo).</summary>
    internal static void EscribirSubproductos(SqliteConnection cn, long recetaId, IReadOnlyList<(long Id, double Cantidad)> lista)
    {
        // Full replace: all current rows are deleted before inserting. Validate first, because
        // duplicates are not filtered here.
        Db.Execute(cn, "DELETE FROM produccion_receta_subproductos WHERE receta_id = $r", ("$r", recetaId));
        foreach (var s in lista)
        {
            Db.Execute(cn, "INSERT INTO produccion_receta_subproductos (receta_id, producto_id, cantidad) VALUES ($r, $p, $c)",
                ("$r", recetaId), ("$p", s.Id), ("$c", Math.Round(s.Cantidad, 4)));
        }
    }

    /// <summary>Al emitirse la orden: saca del stock lo que sale como subproducto — «en
    /// stock debo no generar la descarga» (acta). Un subproducto que no controla stock
    /// (uso externo) no se toca.</summary>
    internal static void MoverSubproductos(SqliteConnection cn, long recetaId, double producida, long sucursalId, string tipo, long ordenId)
    {
        foreach (var s in Subproductos(cn, recetaId).Where(s => s.ControlaStock))
        {
            // Cantidad is per 1 unit of the main product. Example: 0.25 × 8 produced = 2.
            var cant = Math.Round(s.Cantidad * producida, 4);
            // A quantity that rounds to zero creates no stock change and no kardex row.
            if (Math.Abs(cant) <= 0)
            {
                continue;
            }
            // The signed quantity goes to stock. The kardex splits it so a positive amount is an
            // entry and a negative one an exit, and both columns are never filled.
            InvComun.SumarStock(cn, s.ProductoId, sucursalId, cant);
            InvComun.Kardex(cn, s.ProductoId, sucursalId, tipo, "PRODUCCION", ordenId,
                entrada: Math.Max(0, cant), salida: Math.Max(0, -cant), precioUnit: s.ValorUnit);
        }
    }

    public sealed record Subproducto(long ProductoId, string Codigo, string Nombre, string Unidad, double Cantidad, double ValorUnit, bool ControlaStock)
    {
        /// <summary>
        /// Line value is quantity times unit net value, not rounded.
        /// </summary>
        public double Valor => Cantidad * ValorUnit;
    }

    // ==================================================================
    // VERSIONES
    // ==================================================================

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // La foto de la receta se guarda línea a línea, con los campos separados por |;
    // insumos con sus unidades, subproductos y rinde.

    private static string Linea(LineaVersion l) =>
        string.Join("|", l.ProductoId.ToString(Inv), l.Cantidad.ToString("0.####", Inv), (l.Unidad ?? "").Replace("|", "/"), (l.Nombre ?? "").Replace("|", "/").Replace("\n", " "));

    /// <summary>
    /// Fields are written as id|cantidad|unidad|nombre, but the record takes (id, nombre, cantidad,
    /// unidad), so the indexes are reordered here. Rows with fewer than 4 fields are dropped.
    /// Numbers parse with the invariant culture, matching how Linea formats them.
    /// </summary>
    private static List<LineaVersion> Leer(string? t)
    {
        return (t ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('|')).Where(p => p.Length >= 4)
            .Select(p => new LineaVersion(long.Parse(p[0], Inv), p[3], double.Parse(p[1], Inv), p[2])).ToList();
    }

    private static (double rinde, List<LineaVersion> insumos, List<LineaVersion> subproductos) Actual(SqliteConnection cn, long recetaId)
    {
        var rinde = ProduccionService.Rinde(cn, recetaId);
        // Insumo rows are kept in insert order, so the same recipe always serializes to the same
        // text. This keeps the unchanged check in Registrar reliable.
        var insumos = Db.Query(cn, @"SELECT d.insumo_id, p.nombre, d.cantidad, d.unidad FROM produccion_recetas_detalle d JOIN productos p ON p.id = d.insumo_id
                                  WHERE d.receta_id = $r ORDER BY d.id", ("$r", recetaId))
            .Select(r => new LineaVersion(Convert.ToInt64(r["insumo_id"]), Convert.ToString(r["nombre"]) ?? "", Convert.ToDouble(r["cantidad"]), Convert.ToString(r["unidad"]) ?? "")).ToList();
        var subs = Subproductos(cn, recetaId).Select(s => new LineaVersion(s.ProductoId, s.Nombre, s.Cantidad, s.Unidad)).ToList();
        return (rinde, insumos, subs);
    }

    /// <summary>Número de la versión vigente de la receta: la más alta no borrada
    /// (0 si todavía no hay ninguna).</summary>
    public static int VersionActual(SqliteConnection cn, long recetaId)
    {
        // Deleted versions are ignored, so after deletions the current number can be lower than
        // earlier ones.
        return (int)Db.Scalar<long>(cn, "SELECT IFNULL(MAX(numero),0) FROM produccion_receta_versiones WHERE receta_id = $r AND IFNULL(borrado,0) = 0",
            ("$r", recetaId));
    }

    /// <summary>Foto de la receta como está ahora — si ya hay una versión con la misma
    /// foto no se crea otra (no se ensucia el historial con un guardar sin cambios).</summary>
    internal static int Registrar(SqliteConnection cn, long recetaId, string motivo)
    {
        var (rinde, insumos, subs) = Actual(cn, recetaId);
        string det = string.Join("\n", insumos.Select(Linea)), sub = string.Join("\n", subs.Select(Linea));

        var ultima = Db.Query(cn, @"SELECT numero, rinde, detalle, subproductos FROM produccion_receta_versiones WHERE receta_id = $r AND IFNULL(borrado,0) = 0
                                     ORDER BY numero DESC LIMIT 1", ("$r", recetaId)).FirstOrDefault();
        // A snapshot counts as unchanged only if rinde (within 1e-9) and both serialized texts
        // match the latest non-deleted version. In that case its number is reused and nothing is
        // inserted.
        if (ultima != null && Math.Abs(Convert.ToDouble(ultima["rinde"]) - rinde) < 1e-9 &&
            (Convert.ToString(ultima["detalle"]) ?? "") == det && (Convert.ToString(ultima["subproductos"]) ?? "") == sub)
        {
            return Convert.ToInt32(ultima["numero"]);
        }

        // The next number is one above the highest version ever recorded, deleted or not, so 1
        // when there is none.
        var nuevo = (int)Db.Scalar<long>(cn, "SELECT IFNULL(MAX(numero),0) FROM produccion_receta_versiones WHERE receta_id = $r",
            ("$r", recetaId)) + 1;
        Db.Execute(cn, @"INSERT INTO produccion_receta_versiones (receta_id, numero, fecha, usuario_id, motivo, rinde, detalle, subproductos)
                         VALUES ($r, $n, datetime('now','localtime'), $u, $m, $ri, $d, $s)",
            ("$r", recetaId), ("$n", nuevo), ("$u", Session.UserId > 0 ? Session.UserId : null), ("$m", (motivo ?? "").Trim()), ("$ri", rinde), ("$d", det), ("$s", sub));
        return nuevo;
    }

    /// <summary>Primera versión de un producto que ya tiene receta: la foto del estado
    /// inicial, para no perder nunca lo que se había hecho.</summary>
    internal static void AsegurarInicial(SqliteConnection cn, long recetaId)
    {
        // Only records a snapshot when no non-deleted version exists, so repeated calls do not add
        // versions.
        if (VersionActual(cn, recetaId) == 0)
        {
            Registrar(cn, recetaId, "Versión inicial");
        }
    }

    public static List<VersionReceta> Versiones(long recetaId)
    {
        using var cn = Db.Open();
        // ordenes counts distinct orders of this recipe's product that were made with this version
        // number.
        return Db.Query(cn, @"SELECT v.id, v.numero, v.fecha, v.motivo, v.rinde, v.detalle, v.subproductos,
                                     COALESCE(NULLIF(u.nombre_completo,''), u.usuario, '') AS quien,
                                     (SELECT COUNT(DISTINCT d.orden_id) FROM produccion_ordenes_detalle d JOIN produccion_recetas r ON r.producto_id = d.producto_id
                                       WHERE r.id = v.receta_id AND d.receta_version = v.numero) AS ordenes
                                FROM produccion_receta_versiones v LEFT JOIN usuarios u ON u.id = v.usuario_id
                               WHERE v.receta_id = $r AND IFNULL(v.borrado,0) = 0 ORDER BY v.numero DESC", ("$r", recetaId))
            .Select(r => new VersionReceta(
                Convert.ToInt64(r["id"]), Convert.ToInt32(r["numero"]),
                DateTime.TryParse(Convert.ToString(r["fecha"]), Inv, DateTimeStyles.None, out var f) ? f : DateTime.MinValue,
                Convert.ToString(r["quien"]) ?? "", Convert.ToString(r["motivo"]) ?? "", Convert.ToDouble(r["rinde"]),
                Leer(Convert.ToString(r["detalle"])), Leer(Convert.ToString(r["subproductos"]))) { Ordenes = Convert.ToInt32(r["ordenes"]) })
            .ToList();
    }

    /// <summary>Las diferencias entre dos versiones (la primera → la segunda), en
    /// prosa corta — «la receta cambió de rinde 5 → 6 y le agregaste 200 g de X».</summary>
    public static List<string> Cambios(VersionReceta? antes, VersionReceta despues)
    {
        // Display uses Chilean formatting (decimal comma), while the stored snapshot uses the
        // invariant culture.
        string Q(double v) => v.ToString("0.####", CultureInfo.GetCultureInfo("es-CL"));
        var salida = new List<string>();
        void Comparar(IReadOnlyList<LineaVersion> a, IReadOnlyList<LineaVersion> d, string que)
        {
            foreach (var x in d)
            {
                // Lines are matched by product id only. If the earlier version repeats a product,
                // its first line is used.
                var igual = a.FirstOrDefault(k => k.ProductoId == x.ProductoId);
                if (igual == null)
                {
                    salida.Add($"{que} nuevo: {x.Nombre} {Q(x.Cantidad)} {x.Unidad}".TrimEnd());
                }
                else if (Math.Abs(igual.Cantidad - x.Cantidad) > 1e-9 || igual.Unidad != x.Unidad)
                {
                    // When a unit is empty, this collapses the double space it leaves.
                    salida.Add($"{x.Nombre}: {Q(igual.Cantidad)} {igual.Unidad} → {Q(x.Cantidad)} {x.Unidad}".Replace("  ", " "));
                }
            }
            // Products present before but absent now are reported as removed, after the new and
            // changed ones.
            foreach (var y in a.Where(y => d.All(x => x.ProductoId != y.ProductoId)))
            {
                salida.Add($"{que} quitado: {y.Nombre}");
            }
        }
        // With no earlier version there is nothing to compare against.
        if (antes == null)
        {
            salida.Add("Primera versión.");
            return salida;
        }
        if (Math.Abs(antes.Rinde - despues.Rinde) > 1e-9)
        {
            salida.Add($"Rinde: {Q(antes.Rinde)} → {Q(despues.Rinde)}");
        }
        Comparar(antes.Insumos, despues.Insumos, "Insumo");
        Comparar(antes.Subproductos, despues.Subproductos, "Subproducto");
        if (salida.Count == 0)
        {
            salida.Add("Sin cambios en insumos ni rinde.");
        }
        return salida;
    }

    /// <summary>Vuelve a una versión vieja: reescribe la receta con sus cantidades. El
    /// volver también queda registrado (queda dicho en el motivo).</summary>
    public static (long RecetaId, string Msg) VolverA(long versionId)
    {
        long recetaId, productoId;
        bool activo;
        string notas;
        using (var cn = Db.Open())
        {
            // The recipe's notes, active flag and product come from the live recipe, not from the
            // version, so restoring does not change them.
            var v = Db.Query(cn, @"SELECT v.receta_id, v.numero, r.producto_id, r.activo, r.notas FROM produccion_receta_versiones v
                                     JOIN produccion_recetas r ON r.id = v.receta_id WHERE v.id = $i", ("$i", versionId)).FirstOrDefault();
            if (v == null)
            {
                return (0, "Esa versión ya no existe.");
            }
            recetaId = Convert.ToInt64(v["receta_id"]);
            productoId = Convert.ToInt64(v["producto_id"]);
            activo = Convert.ToInt64(v["activo"]) == 1;
            notas = Convert.ToString(v["notas"]) ?? "";
        }

        // The version list is reloaded on its own connection. The restored recipe takes its
        // insumos, rinde and subproducts from that version.
        var antigua = Versiones(recetaId).First(x => x.Id == versionId);
        // A version with no insumos cannot be restored, since it would leave the recipe empty.
        if (antigua.Insumos.Count == 0)
        {
            return (0, "Esa versión no tiene insumos.");
        }

        // Los explotables siguen siendo los de antes del volver (están en la receta, no
        // en la versión — la explosión es un dato vivo del insumo).
        var explotables = new List<long>();
        // Read before GuardarReceta overwrites the detail rows, so the current explode flags
        // survive the restore.
        using (var cx = Db.Open())
        {
            explotables = Db.Query(cx, "SELECT insumo_id FROM produccion_recetas_detalle WHERE receta_id = $r AND IFNULL(explotar,0) = 1",
                ("$r", recetaId)).Select(x => Convert.ToInt64(x["insumo_id"])).ToList();
        }

        // GuardarReceta receives the restore note as its reason, so the restore appears in the
        // history as its own version.
        return ProduccionService.GuardarReceta(recetaId, productoId, notas, activo,
            antigua.Insumos.Select(i => (i.ProductoId, i.Cantidad, i.Unidad)).ToList(), antigua.Rinde, explotables,
            antigua.Subproductos.Select(s => (s.ProductoId, s.Cantidad)).ToList(),
            $"Vuelta a la versión {antigua.Numero}");
    }

    public sealed record LineaVersion(long ProductoId, string Nombre, double Cantidad, string Unidad);

    public sealed record VersionReceta(
        long Id, int Numero, DateTime Fecha, string Usuario, string Motivo, double Rinde,
        IReadOnlyList<LineaVersion> Insumos, IReadOnlyList<LineaVersion> Subproductos)
    {
        public int Ordenes { get; init; }
    }
}
