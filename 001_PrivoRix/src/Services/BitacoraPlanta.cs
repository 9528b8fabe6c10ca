/*
 * Writes audit rows to fabrica_bitacora as one hash chain per machine name, lists them by date and
 * words, and checks every chain. Anotar reads the machine's last row, takes the next sequence
 * number and that row's seal as "anterior", then hashes the new row with Sello and inserts it in a
 * transaction under a lock. Verificar reads all rows back by machine and sequence and recomputes
 * each seal with the same Sello, so both sides must format every field the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>La bitácora compartida: cada equipo agrega sus filas con una cadena de sellos propia. El sello se
/// calcula sobre lo que dice la fila más el sello de la anterior: cambiar o borrar una fila del medio corta la
/// cadena hacia adelante, algo que <see cref="Verificar"/> muestra en la consulta.</summary>
public static class BitacoraPlanta
{
    public sealed record Entrada(long Id, string Equipo, long Secuencia, DateTime Ts, string Usuario,
        string Accion, string Entidad, string Referencia, string Detalle, string Anterior, string Sello);

    /// <summary>
    /// Filas counts every row read, Equipos the distinct machine names, and Problemas holds one
    /// readable message per fault found.
    /// </summary>
    public sealed record Verificacion(int Filas, int Equipos, IReadOnlyList<string> Problemas)
    {
        /// <summary>Ninguna fila fue tocada.</summary>
        public bool Intacta => Problemas.Count == 0;
    }

    /// <summary>
    /// Invariant culture keeps the sequence number and timestamp text the same on any locale, so a
    /// seal recomputed on another machine matches.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Serialises Anotar within this process, so two threads can't both read the same last row and
    /// write the same sequence number.
    /// </summary>
    private static readonly object Cerrojo = new();

    private static string Equipo()
    {
        // A null or blank machine name becomes "equipo", and all such machines then share one
        // chain.
        string nombre = (Licencia.NombreEquipo() ?? "equipo").Trim();
        return nombre.Length > 0 ? nombre : "equipo";
    }

    public static string Sello(string equipo, long secuencia, string ts, string usuario, string accion,
        string entidad, string referencia, string detalle, string anterior)
    {
        string texto = string.Join("\u001F", equipo, secuencia.ToString(Inv), ts, usuario, accion, entidad,
            referencia, detalle, anterior);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto))).ToLowerInvariant();
    }

    public static void Anotar(string accion, string entidad, string referencia, string detalle,
        string? usuario = null, DateTime? cuando = null)
    {
        try
        {
            lock (Cerrojo)
            {
                using var con = Db.Open();
                using var tx = con.BeginTransaction();
                string equipo = Equipo();
                var ultima = Db.Query(con,
                    "SELECT secuencia, sello FROM fabrica_bitacora WHERE equipo = $e ORDER BY secuencia DESC LIMIT 1",
                    ("$e", equipo)).FirstOrDefault();
                // A machine's first row gets sequence 1 and an empty "anterior", which is the
                // chain start Verificar expects.
                long secuencia = ultima == null ? 1 : Convert.ToInt64(ultima["secuencia"]) + 1;
                string anterior = ultima != null ? Convert.ToString(ultima["sello"]) ?? "" : "";
                // Seconds precision only, because Verificar re-formats the parsed timestamp with
                // this same pattern before rehashing.
                string ts = (cuando ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss", Inv);
                // Without an explicit user, the session full name is used, or the login when the
                // name is empty.
                string quien = usuario ?? (Session.NombreCompleto.Length > 0 ? Session.NombreCompleto : Session.Usuario);
                // Fields are trimmed before hashing so the stored text and the hashed text are
                // identical.
                accion = (accion ?? "").Trim();
                entidad = (entidad ?? "").Trim();
                referencia = (referencia ?? "").Trim();
                detalle = (detalle ?? "").Trim();
                string sello = Sello(equipo, secuencia, ts, quien, accion, entidad, referencia, detalle, anterior);
                Db.Execute(con, @"INSERT INTO fabrica_bitacora (equipo, secuencia, ts, usuario, accion, entidad, referencia, detalle, anterior, sello)
                                 VALUES ($e, $s, $t, $u, $a, $en, $r, $d, $an, $se)",
                    ("$e", equipo), ("$s", secuencia), ("$t", ts), ("$u", quien), ("$a", accion), ("$en", entidad),
                    ("$r", referencia), ("$d", detalle), ("$an", anterior), ("$se", sello));
                // If any step throws, the transaction is disposed without a commit and no row is
                // written.
                tx.Commit();
            }
        }
        catch (Exception ex)
        {
            // The error is logged and not rethrown, so a failed audit never stops the caller.
            Bitacora.Escribir("Bitácora de la planta", ex);
        }
    }

    /// <summary>
    /// Both dates are inclusive and compared as yyyy-MM-dd text against the first ten characters of
    /// ts. Every search word must appear, ignoring accents and case, and maximo is applied after
    /// that filter.
    /// </summary>
    public static List<Entrada> Lista(DateTime desde, DateTime hasta, string texto = "", int maximo = 2000)
    {
        using var con = Db.Open();
        var palabras = BusquedaTexto.Palabras(texto).Select(BusquedaTexto.SinTildes).ToList();
        return Db.Query(con, @"SELECT id, equipo, secuencia, ts, usuario, accion, entidad, referencia, detalle, anterior, sello FROM fabrica_bitacora
                               WHERE substr(ts,1,10) >= $d AND substr(ts,1,10) <= $h ORDER BY ts DESC, id DESC",
                ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)))
            .Select(Leer)
            .Where(e => palabras.Count == 0 || palabras.All(p =>
                BusquedaTexto.SinTildes($"{e.Usuario} {e.Accion} {e.Entidad} {e.Referencia} {e.Detalle}")
                    .Contains(p, StringComparison.OrdinalIgnoreCase)))
            .Take(maximo)
            .ToList();
    }

    private static Entrada Leer(Dictionary<string, object> r) =>
        new(Convert.ToInt64(r["id"]),
            Convert.ToString(r["equipo"]) ?? "",
            Convert.ToInt64(r["secuencia"]),
            DateTime.TryParse(Convert.ToString(r["ts"]), Inv, DateTimeStyles.None, out var ts) ? ts : DateTime.MinValue,
            Convert.ToString(r["usuario"]) ?? "",
            Convert.ToString(r["accion"]) ?? "",
            Convert.ToString(r["entidad"]) ?? "",
            Convert.ToString(r["referencia"]) ?? "",
            Convert.ToString(r["detalle"]) ?? "",
            Convert.ToString(r["anterior"]) ?? "",
            Convert.ToString(r["sello"]) ?? "");

    /// <summary>Recorre la cadena de cada equipo y describe cada hueco, corte o fila cambiada.</summary>
    public static Verificacion Verificar()
    {
        using var con = Db.Open();
        var filas = Db.Query(con,
                "SELECT id, equipo, secuencia, ts, usuario, accion, entidad, referencia, detalle, anterior, sello FROM fabrica_bitacora ORDER BY equipo, secuencia")
            .Select(Leer).ToList();
        var problemas = new List<string>();
        foreach (var grupo in filas.GroupBy(f => f.Equipo))
        {
            // Each machine's chain is checked from sequence 1 with an empty previous seal.
            string anterior = "";
            long esperada = 1;
            foreach (var fila in grupo)
            {
                string ts = fila.Ts.ToString("yyyy-MM-dd HH:mm:ss", Inv);
                // After a gap the expected number jumps to the row's own sequence plus one.
                // Sequences 1, 2, 4 report "missing 3, next is 4" once and then expect 5.
                if (fila.Secuencia != esperada)
                    problemas.Add($"Equipo «{grupo.Key}»: falta la anotación N° {esperada} (sigue la {fila.Secuencia}).");
                if (fila.Anterior != anterior)
                    problemas.Add($"Equipo «{grupo.Key}», anotación N° {fila.Secuencia} ({ts}): no calza con la anterior (la cadena se cortó ahí).");
                if (Sello(fila.Equipo, fila.Secuencia, ts, fila.Usuario, fila.Accion, fila.Entidad, fila.Referencia,
                        fila.Detalle, fila.Anterior) != fila.Sello)
                    problemas.Add($"Equipo «{grupo.Key}», anotación N° {fila.Secuencia} ({ts}, {fila.Accion}): su contenido fue cambiado después de anotarse.");
                anterior = fila.Sello;
                esperada = fila.Secuencia + 1;
                // Only the current machine's loop stops here. Later machines are still checked,
                // and each can add more messages before its own loop breaks.
                if (problemas.Count > 50) break;
            }
        }
        // Filas counts every row read, even when checking stopped early.
        return new Verificacion(filas.Count, filas.Select(f => f.Equipo).Distinct().Count(), problemas);
    }
}
