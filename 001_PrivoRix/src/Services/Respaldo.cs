using System.Collections.Generic;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services
{
    public static class Respaldo
    {
        // Respalda una vez al día, en segundo plano. El backup va a un
        // parcial: no mueve el archivo vivo.
        public static void Automatico()
        {
            // The work runs on a pool thread and any exception is swallowed, so a failed automatic
            // backup never reaches the caller or the user.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // Waits 25 seconds so the backup does not compete with application startup.
                    await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(25));
                    AutomaticoAhora();
                }
                catch { }
            });
        }

        public static void AutomaticoAhora()
        {
            try
            {
                if (!System.IO.File.Exists(Db.DbPath)) return;
                var dir = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(Db.DbPath)!, "respaldos");
                System.IO.Directory.CreateDirectory(dir);
                var destino = System.IO.Path.Combine(dir,
                    "gescom-" + System.DateTime.Now.ToString("yyyyMMdd") + ".db");
                // Only one backup per local calendar day. A file that already exists for today is
                // kept as it is.
                if (System.IO.File.Exists(destino)) return; // ya hay de hoy
                // The copy is written under a temporary name and renamed only when complete. An
                // interrupted run therefore never leaves a file with today's name, which would
                // block the rest of the day's backups.
                var temporal = destino + ".parcial";
                if (System.IO.File.Exists(temporal)) System.IO.File.Delete(temporal);
                using (var conUso = Db.Open())
                using (var origen = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + temporal))
                {
                    origen.Open();
                    // This is an online copy taken through an open connection, so it is consistent
                    // even while the live database is in use.
                    conUso.BackupDatabase(origen);
                }
                // Pooled connections keep the temporary file open, and the rename that follows
                // could fail while they do.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                System.IO.File.Move(temporal, destino);
                foreach (var ext in new[] { "-wal", "-shm" })
                    if (System.IO.File.Exists(temporal + ext)) System.IO.File.Delete(temporal + ext);

                // Quedarse con los últimos 14
                var archivos = System.IO.Directory.GetFiles(dir, "gescom-*.db");
                // The yyyyMMdd names sort alphabetically in date order, so the oldest backups come
                // first.
                System.Array.Sort(archivos);
                // With 16 files this deletes the first 2. With 14 or fewer, the loop body never
                // runs.
                for (int i = 0; i < archivos.Length - 14; i++)
                    System.IO.File.Delete(archivos[i]);
            }
            catch { }
        }

        // ---- Cifrado del respaldo ----------------------------------------

        // Los respaldos llevan usuarios y clientes. Sin preferencia guardada,
        // se cifran en el teléfono y no en el PC.
        public static bool CifrarRespaldos
        {
            get
            {
                var v = Prefs.GetTexto("resp_cifrar", "");
                // "1" forces encryption on and "0" forces it off. Only a missing value falls back
                // to the platform default.
                return v == "1" || (v.Length == 0 && Plataforma.EsTelefono);
            }
            set => Prefs.SetTexto("resp_cifrar", value ? "1" : "0");
        }

        // Con clave no vacía deja un .db cifrado; con "" deja el de siempre,
        // utilizable con cualquier programa SQLite. Devuelve null si salió bien.
        public static string? Exportar(string destino, string clave = "")
        {
            // Con clave se genera a un temporal y se cifra a `destino`; sin
            // clave, `destino` es la base de siempre.
            var temporal = clave.Length > 0 ? destino + ".plano" : destino;
            try
            {
                // VACUUM INTO fails if its target already exists, so any leftover file from an
                // earlier attempt is removed first.
                if (System.IO.File.Exists(temporal)) System.IO.File.Delete(temporal);
                using (var cn = Db.Open())
                using (var cmd = cn.CreateCommand())
                {
                    // Writes a compacted, consistent copy of the open database to the given path.
                    cmd.CommandText = "VACUUM INTO $destino";
                    cmd.Parameters.AddWithValue("$destino", temporal);
                    cmd.ExecuteNonQuery();
                }
                if (clave.Length > 0)
                {
                    RespaldoCifrado.Cifrar(temporal, destino, clave);
                    System.IO.File.Delete(temporal);
                }
                return null;
            }
            catch (System.Exception ex)
            {
                // Without a password, the temporary path is the requested destination itself, so
                // that file is not deleted here.
                if (clave.Length > 0 && System.IO.File.Exists(temporal))
                {
                    try { System.IO.File.Delete(temporal); } catch { }
                }
                return "No se pudo crear el respaldo: " + ex.Message;
            }
        }

        // Mira el archivo ANTES de cambiar nada: que sea de verdad una base
        // de este sistema (no un Word renombrado como .db), de cuándo es y
        // cuánto trae, y si es más viejo que lo que ya hay aquí — para que
        // quien restaure no pierda en silencio lo de después de esa fecha.
        // Devuelve null si el archivo sirve; si no, el motivo.
        public static string Examinar(string origen, out string resumen, out string? advertencia)
        {
            resumen = "";
            advertencia = null;
            if (!System.IO.File.Exists(origen)) return "No se encontró el archivo indicado.";
            // An encrypted file is rejected before SQLite tries to open it.
            if (RespaldoCifrado.EsCifrado(origen))
                return "Ese respaldo está cifrado: escribe su clave para poder restaurarlo.";
            long ventasAqui;
            string ultimaAqui;
            try
            {
                // Read-only mode keeps the check from modifying the chosen file.
                using (var cn = new SqliteConnection("Data Source=" + origen + ";Mode=ReadOnly"))
                {
                    cn.Open();
                    // Tiene que traer las tablas básicas del sistema.
                    foreach (var t in new[] { "productos", "ventas", "usuarios", "config_empresa" })
                        using (var chk = cn.CreateCommand())
                        {
                            chk.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name = $t";
                            chk.Parameters.AddWithValue("$t", t);
                            // Each required table is checked on its own, so the message names the
                            // first one missing.
                            if ((long)chk.ExecuteScalar()! == 0)
                                return "Ese archivo no es una base de Gescom (falta la tabla " + t + ").";
                        }
                    using var cmd = cn.CreateCommand();
                    var clientes = TieneTabla(cn, "clientes") ? "(SELECT COUNT(*) FROM clientes)" : "0";
                    var fotos = TieneTabla(cn, "productos_imagenes") ? "(SELECT IFNULL(COUNT(*), 0) FROM productos_imagenes)" : "0";
                    cmd.CommandText = $@"
                SELECT (SELECT COUNT(*) FROM productos),
                       {clientes},
                       (SELECT COUNT(*) FROM usuarios),
                       {fotos},
                       (SELECT COUNT(*) FROM ventas WHERE estado_pago = 'DEBE')";
                    using var rd = cmd.ExecuteReader();
                    rd.Read();
                    resumen = rd.GetInt64(0) + " productos · " + rd.GetInt64(3) + " fotos · " +
                              rd.GetInt64(1) + " clientes · " + rd.GetInt64(2) + " usuarios";
                    if (rd.GetInt64(4) > 0) resumen += " · " + rd.GetInt64(4) + " deudas por cobrar";
                    (ventasAqui, ultimaAqui) = Pulso(cn);
                }
            }
            catch (System.Exception ex)
            {
                return "No se pudo leer el archivo: " + ex.Message;
            }
            // ¿Es más viejo que lo de aquí? Solo si hay ventas que perder.
            try
            {
                if (!System.IO.File.Exists(Db.DbPath)) return null;
                using var aqui = Db.Open();
                var (ventasEste, ultimaEste) = Pulso(aqui);
                // Without local sales there is nothing to lose, so no warning is given.
                if (ventasEste == 0) return null;
                // Dates are compared as ordinal strings. This matches chronological order only if
                // both bases store `fecha` in the same sortable format. The result is only a
                // warning and never blocks the restore.
                if (ventasAqui < ventasEste
                    || string.Compare(ultimaAqui, ultimaEste, System.StringComparison.Ordinal) < 0)
                    advertencia = $"El archivo elegido viene ATRASADO respecto de este equipo: "
                        + $"trae {ventasAqui} ventas (última: {Legible(ultimaAqui)}) y aquí hay {ventasEste} "
                        + $"(última: {Legible(ultimaEste)}). Si continúas, "
                        + "lo hecho en este equipo después de esa fecha se pierde.";
            }
            catch { }
            return null;
        }

        private static (long Ventas, string Ultima) Pulso(SqliteConnection cn)
        {
            using var cmd = cn.CreateCommand();
            // With no sales the result is "", which sorts before any date in the ordinal
            // comparison.
            cmd.CommandText = "SELECT COUNT(*), IFNULL(MAX(fecha), '') FROM ventas";
            using var rd = cmd.ExecuteReader();
            rd.Read();
            return (rd.GetInt64(0), rd.GetString(1));
        }

        private static bool TieneTabla(SqliteConnection cn, string t)
        {
            using var chk = cn.CreateCommand();
            chk.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name = $t";
            chk.Parameters.AddWithValue("$t", t);
            return (long)chk.ExecuteScalar()! > 0;
        }

        private static string NombreRespaldoLibre(string origenAEvitar)
        {
            var dir = System.IO.Path.GetDirectoryName(Db.DbPath)!;
            // The name is precise to the second. A clash adds -2, -3 and so on, so an existing
            // file is never overwritten.
            var baseNom = System.IO.Path.Combine(dir, "gescom-respaldo-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            var destino = baseNom + ".db";
            // Also skips the name of the file being restored, so the pre-restore copy can never
            // overwrite it.
            for (int n = 2; System.IO.File.Exists(destino)
                || origenAEvitar != "" && System.IO.Path.GetFullPath(destino)
                    == System.IO.Path.GetFullPath(origenAEvitar); n++)
                destino = baseNom + "-" + n + ".db";
            return destino;
        }

        private static string Legible(string fechaIso)
        {
            return System.DateTime.TryParse(fechaIso, out var d)
                ? d.ToString("dd-MM-yyyy HH:mm")
                : (fechaIso == "" ? "sin ventas" : fechaIso);
        }

        // Respalda y BORRA todos los datos (con respaldo previo obligatorio).
        public static string? BorrarTodo(out string respaldoEn)
        {
            respaldoEn = "";
            try
            {
                // El respaldo previo es obligatorio: si la copia falla, no se borra nada.
                if (System.IO.File.Exists(Db.DbPath))
                {
                    // The name is chosen before copying, and the copy does not overwrite, so an
                    // existing backup is never lost.
                    respaldoEn = NombreRespaldoLibre("");
                    // Only the main file is copied and its -wal is not. Pending changes have to
                    // reach the main file first, and pooled handles are released before the copy.
                    Db.Checkpoint();
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    System.IO.File.Copy(Db.DbPath, respaldoEn);
                }
            }
            catch (System.Exception ex)
            {
                return "No se pudo respaldar la base antes de borrarla, así que NO se borró nada: " + ex.Message;
            }
            try
            {
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // Old -wal and -shm files are removed so the new empty database does not pick up
                // the previous journal.
                if (System.IO.File.Exists(Db.DbPath)) System.IO.File.Delete(Db.DbPath);
                foreach (var ext in new[] { "-wal", "-shm" })
                    if (System.IO.File.Exists(Db.DbPath + ext)) System.IO.File.Delete(Db.DbPath + ext);
                Db.EnsureCreated(); // crea una base limpia
                return null;
            }
            catch (System.Exception ex)
            {
                return "No se pudo borrar la base: " + ex.Message;
            }
        }

        // Reemplaza la base actual por la del archivo indicado. Si el archivo
        // está cifrado, se descifra antes a un temporal que se borra al final.
        public static string? Restaurar(string origen, out string resumen, string clave = "")
        {
            resumen = "";
            var temporal = "";
            // An encrypted file needs its password before anything is decrypted or replaced.
            if (RespaldoCifrado.EsCifrado(origen))
            {
                if (clave.Length == 0)
                    return "Ese respaldo está cifrado: escribe su clave para restaurarlo.";
                // A random name in the temp folder keeps simultaneous or leftover decryptions from
                // colliding.
                temporal = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "gescom-descifrado-" + System.Guid.NewGuid().ToString("N") + ".db");
                var falla = RespaldoCifrado.Descifrar(origen, temporal, clave);
                if (falla != null) { LimpiarTemporal(temporal); return falla; }
                origen = temporal;
            }
            try
            {
                return RestaurarPlano(origen, out resumen);
            }
            finally
            {
                // The decrypted copy is removed whether the restore succeeds or fails.
                LimpiarTemporal(temporal);
            }
        }

        private static void LimpiarTemporal(string ruta)
        {
            if (ruta.Length == 0 || !System.IO.File.Exists(ruta)) return;
            try { System.IO.File.Delete(ruta); } catch { }
        }

        private static string? RestaurarPlano(string origen, out string resumen)
        {
            var falla = Examinar(origen, out resumen, out var ojo);
            if (falla != null) return falla;
            // Un respaldo del aparato antes de pisarlo, por si se restauró por error.
            try
            {
                if (System.IO.File.Exists(Db.DbPath))
                {
                    Db.Checkpoint();
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    // If this safety copy fails, the restore does not continue.
                    System.IO.File.Copy(Db.DbPath, NombreRespaldoLibre(origen));
                }
            }
            catch (System.Exception ex)
            {
                return "No se pudo respaldar la base actual, así que NO se restauró nada: " + ex.Message;
            }
            // Las claves actuales se leen antes de reemplazar la base.
            var claves = ClavesVigentes();
            try
            {
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // Overwrites the live database. From here on the previous data exists only in the
                // safety copy.
                System.IO.File.Copy(origen, Db.DbPath, true);
                // Si había WAL/SHM de la versión anterior de la base, se quitan
                // para que SQLite no los mezcle con el archivo recién copiado
                // (que podría dejar los datos inconsistentes o inconclusos).
                foreach (var ext in new[] { "-wal", "-shm" })
                    if (System.IO.File.Exists(Db.DbPath + ext)) System.IO.File.Delete(Db.DbPath + ext);
            }
            catch (System.Exception ex)
            {
                return "No se pudo reemplazar la base: " + ex.Message;
            }
            // Un respaldo de una versión anterior puede no traer todo el
            // esquema actual: se actualiza su estructura.
            try { Db.EnsureCreated(); }
            catch (System.Exception ex)
            {
                return "La base se copió, pero no se pudo actualizar su estructura: " + ex.Message;
            }
            // Y se conservan las claves vigentes de este equipo.
            try { if (ConservarClaves(claves) > 0) resumen += " · se conservaron las claves actuales"; }
            catch { }
            return null;
        }

        // Las claves vigentes (sin cambio pendiente) antes de restaurar.
        private static List<ClaveVigente> ClavesVigentes()
        {
            var lista = new List<ClaveVigente>();
            try
            {
                if (!System.IO.File.Exists(Db.DbPath)) return lista;
                using var cn = Db.Open();
                // Only users with a usable password and no pending password change are carried
                // over.
                foreach (var u in Db.Query(cn, @"SELECT usuario, password, nombre_completo, rut, role_id FROM usuarios
                           WHERE IFNULL(debe_cambiar_clave, 0) = 0 AND password <> ''"))
                    lista.Add(new ClaveVigente((string)u["usuario"], (string)u["password"],
                        (string)u["nombre_completo"], (string)u["rut"],
                        System.Convert.ToInt64(u["role_id"])));
            }
            catch { }
            return lista;
        }

        // Escribe encima de la base restaurada. Quien cambió su clave sigue entrando con ella.
        private static int ConservarClaves(List<ClaveVigente> claves)
        {
            if (claves.Count == 0) return 0;
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            int corregidos = 0;
            foreach (var c in claves)
                corregidos += Db.Execute(cn,
                    "UPDATE usuarios SET password = $p, debe_cambiar_clave = 0 WHERE usuario = $u",
                    ("$p", c.Hash), ("$u", c.Usuario));
            // El usuario en sesión: si no está en la base restaurada se crea; si está, queda activo.
            var propio = claves.Find(c => c.Usuario == Session.Usuario);
            if (propio != null)
            {
                if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM usuarios WHERE usuario = $u", ("$u", propio.Usuario)) == 0)
                {
                    // Si su rol no existe en la base restaurada, se usa el rol 1.
                    var role = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM roles WHERE id = $r", ("$r", propio.RoleId)) > 0
                        ? propio.RoleId : 1L;
                    // The recreated user gets '*' and no forced password change.
                    Db.Execute(cn, @"INSERT INTO usuarios (usuario, rut, password, nombre_completo, estado, role_id, sucursales_asignadas, debe_cambiar_clave)
                                 VALUES ($u, $rut, $p, $n, 'Activo', $r, '*', 0)",
                        ("$u", propio.Usuario), ("$rut", propio.Rut), ("$p", propio.Hash),
                        ("$n", propio.Nombre), ("$r", role));
                    corregidos++;
                }
                else
                    // Y activo: en el respaldo puede venir dado de baja.
                    Db.Execute(cn, "UPDATE usuarios SET estado = 'Activo' WHERE usuario = $u", ("$u", propio.Usuario));
            }
            // Everything is one transaction. An exception before this point rolls back all the
            // password updates together.
            tx.Commit();
            return corregidos;
        }

        private sealed record ClaveVigente(string Usuario, string Hash, string Nombre, string Rut, long RoleId);
    }
}
