/*
 * Authenticates users against the SQLite tables for users, branches, roles and permissions, and on
 * success fills the static Session with the user, branch, role name and permission flags. Login
 * and VerificarPermiso share one process-wide failure counter and lockout deadline, both guarded
 * by a single lock. Bloqueado is checked before any database work, FrenoFuerzaBruta records each
 * credential failure, and a full success resets the count. RestaurarSesion repeats Login's checks
 * and session filling without a password or lockout. The file also defines a branch item for
 * selection lists and an observable progress step whose mark and opacity follow its state.
 */
using System;
using System.Linq;
using System.Threading;
using BCrypt.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

public record SucursalItem(long Id, string Nombre)
{
    /// <summary>
    /// Returning only the name makes anything that renders the item through ToString show the
    /// branch name rather than the record's default text with the Id.
    /// </summary>
    public override string ToString() => Nombre;
}

public static class Auth
{
    /// <summary>
    /// Consecutive credential failures since the last success or reset; it is read and written only
    /// under _cerrojo.
    /// </summary>
    private static int _fallos;

    /// <summary>
    /// Returns null on success or a user-facing message on failure. Unknown user, wrong password
    /// and non-active state all give the same text and each go through FrenoFuerzaBruta, while
    /// branch errors return distinct messages without touching the counter.
    /// </summary>
    public static string? Login(string usuario, string password, long sucursalId)
    {
        if (Bloqueado(out var espera)) return espera;

        using var con = Db.Open();

        // Coincidencia exacta primero; si no, en minúsculas.
        var filas = Db.Query(con, "SELECT id, usuario, password, nombre_completo, estado, role_id, sucursales_asignadas, debe_cambiar_clave FROM usuarios " +
            "WHERE (usuario = $u OR usuario = $ul) AND borrado = 0 " +
            "ORDER BY usuario = $u DESC LIMIT 1",
            ("$u", usuario.Trim()), ("$ul", usuario.Trim().ToLowerInvariant()));

        if (filas.Count == 0)
        {
            _ = BCrypt.Net.BCrypt.Verify(password, HashFicticio); // igualar tiempo
            FrenoFuerzaBruta();
            return "Usuario o clave incorrectos.";
        }

        var u = filas[0];
        if (!BCrypt.Net.BCrypt.Verify(password, (string)u["password"]))
        {
            FrenoFuerzaBruta();
            return "Usuario o clave incorrectos.";
        }
        if ((string)u["estado"] != "Activo")
        {
            FrenoFuerzaBruta();
            return "Usuario o clave incorrectos.";
        }

        // "*" grants every branch; otherwise the column is a comma list of ids compared as text.
        // For example, " 1, 3 " with branch 3 trims and splits to ["1","3"] and passes, while
        // branch 4 is refused.
        var asignadas = ((string)u["sucursales_asignadas"]).Trim();
        if (asignadas != "*" && !asignadas.Split(',', StringSplitOptions.TrimEntries).Contains(sucursalId.ToString()))
            return "No tienes acceso a esa sucursal.";

        // The branch must also exist and be active; unlike SucursalesActivas, this query does not
        // filter on borrado.
        var suc = Db.Query(con, "SELECT nombre FROM sucursales WHERE id = $s AND activo = 1", ("$s", sucursalId));
        if (suc.Count == 0)
            return "Sucursal no válida.";

        // Clearing first keeps fields and flags of any earlier session out of the new one, and
        // because the session is only touched after every check has passed, a failed login leaves
        // the previous session as it was.
        Session.Clear();
        Session.UserId = (long)u["id"];
        Session.Usuario = (string)u["usuario"];
        Session.NombreCompleto = (string)u["nombre_completo"];
        Session.RoleId = (long)u["role_id"];
        // A role id with no row in roles leaves RolNombre empty instead of null.
        Session.RolNombre = Db.Scalar<string>(con, "SELECT nombre FROM roles WHERE id = $r", ("$r", Session.RoleId)) ?? "";
        Session.SucursalId = sucursalId;
        Session.SucursalNombre = (string)suc[0]["nombre"];
        Session.DebeCambiarClave = Convert.ToInt64(u["debe_cambiar_clave"]) == 1;

        // Only permissions with acceso = 1 become flags, one string per row.
        var perms = Db.Query(con, """
            SELECT p.flag FROM rol_permiso rp JOIN permisos p ON p.id = rp.permiso_id
              WHERE rp.role_id = $r AND rp.acceso = 1
            """, ("$r", Session.RoleId));
        foreach (var fila in perms)
            Session.Flags.Add((string)fila["flag"]);

        lock (_cerrojo) _fallos = 0; // éxito reinicia el contador
        return null; // OK
    }

    // ── Freno contra fuerza bruta ───────────────────────────────────────
    // Cerrojo in-memory por proceso: de nada sirve con BD ensayables offline.
    // Tras 5 fallos, esperas crecientes (30 s → 1 min … tope 15 min).
    // Un login correcto reinicia el contador.

    // BCrypt de una clave imposible, para gastar el mismo tiempo cuando el
    // usuario no existe (anti enumeración por tiempos de respuesta).
    // Se genera a coste 10 para no retrasar el arranque de la app.
    private static readonly Lazy<string> _hashFicticio = new(
        () => BCrypt.Net.BCrypt.HashPassword(Guid.NewGuid().ToString("N"), workFactor: 10));
    /// <summary>
    /// Lazy defers generating the hash to the first lookup of an unknown user, so that first
    /// failure also pays the hashing cost.
    /// </summary>
    private static string HashFicticio => _hashFicticio.Value;
    /// <summary>
    /// MinValue means no lockout is in force, since any current time is later.
    /// </summary>
    private static DateTime _cerradoHasta = DateTime.MinValue;
    /// <summary>
    /// Guards both _fallos and _cerradoHasta so that counting and deadline updates from concurrent
    /// calls stay consistent.
    /// </summary>
    private static readonly object _cerrojo = new();

    /// <summary>Reinicia el freno (para pruebas de integración que varían el
    /// mismo usuario; en uso real el cerrojo es por proceso, no persistido).</summary>
    public static void ReiniciarFreno()
    {
        lock (_cerrojo) { _fallos = 0; _cerradoHasta = DateTime.MinValue; }
    }

    /// <summary>
    /// Computes the remaining lockout from the deadline. With 12.3 s left the message rounds up to
    /// 13 seconds; once the deadline has passed it returns false with an empty message.
    /// </summary>
    private static bool Bloqueado(out string mensaje)
    {
        lock (_cerrojo)
        {
            var resta = _cerradoHasta - DateTime.Now;
            mensaje = resta > TimeSpan.Zero
                ? $"Demasiados intentos fallidos. Espera {Math.Ceiling(resta.TotalSeconds)} segundos y vuelve a intentar."
                : "";
            return resta > TimeSpan.Zero;
        }
    }

    private static void FrenoFuerzaBruta()
    {
        // The fixed delay runs outside the lock, so concurrent failing attempts sleep in parallel
        // instead of queuing behind each other.
        Thread.Sleep(600);
        lock (_cerrojo)
        {
            _fallos++;
            // From the fifth failure on, the wait doubles: 5 gives 30 s, 6 gives 60 s, 7 gives 120
            // s, and from the tenth (960 s) it is capped at 900 s. Each new failure sets the
            // deadline again from now.
            if (_fallos >= 5)
                _cerradoHasta = DateTime.Now.AddSeconds(Math.Min(900, 30 * Math.Pow(2, _fallos - 5)));
        }
    }

    /// <summary>
    /// Verifica credenciales + permiso de una sección sin tocar la sesión
    /// abierta. Devuelve el mensaje de error o null si autoriza.
    /// </summary>
    public static string? VerificarPermiso(string usuario, string password, string flag)
    {
        if (Bloqueado(out var espera)) return espera;

        using var con = Db.Open();
        var filas = Db.Query(con, "SELECT password, estado, role_id FROM usuarios " +
            "WHERE (usuario = $u OR usuario = $ul) AND borrado = 0 " +
            "ORDER BY usuario = $u DESC LIMIT 1",
            ("$u", usuario.Trim()), ("$ul", usuario.Trim().ToLowerInvariant()));
        if (filas.Count == 0)
        {
            _ = BCrypt.Net.BCrypt.Verify(password, HashFicticio);
            FrenoFuerzaBruta();
            return "Usuario o clave incorrectos.";
        }
        var u = filas[0];
        if (!BCrypt.Net.BCrypt.Verify(password, (string)u["password"]))
        {
            FrenoFuerzaBruta();
            return "Usuario o clave incorrectos.";
        }
        if ((string)u["estado"] != "Activo")
        {
            FrenoFuerzaBruta();
            return "Usuario o clave incorrectos.";
        }
        // Role id 1 skips the flag lookup and is authorised for any flag; other roles need a row
        // with acceso = 1 for exactly this flag.
        var roleId = (long)u["role_id"];
        if (roleId != 1)
        {
            var tiene = Db.Query(con, """
                SELECT 1 FROM rol_permiso rp JOIN permisos p ON p.id = rp.permiso_id
                  WHERE rp.role_id = $r AND rp.acceso = 1 AND p.flag = $f
                """, ("$r", roleId), ("$f", flag));
            if (tiene.Count == 0)
            {
                // A missing permission is delayed like a failure but not counted, so it never
                // triggers the lockout, and valid credentials do not reset the counter on this
                // path.
                Thread.Sleep(600);
                return "Ese usuario no tiene permiso para esta sección.";
            }
        }
        // Only a fully authorised check resets the shared counter, the same one Login uses.
        lock (_cerrojo) _fallos = 0;
        return null;
    }

    /// <summary>Cambio de clave obligatorio (siembra inicial / reset del supervisor).</summary>
    public static string? CambiarClaveActual(string nueva)
    {
        // A null argument is treated as empty and so fails the 6-character minimum.
        nueva ??= "";
        if (nueva.Length < 6) return "La clave nueva debe tener al menos 6 caracteres.";
        if (Session.UserId == 0) return "No hay sesión activa.";
        using var con = Db.Open();
        // Hashing uses the library's default work factor, and the same statement clears the
        // forced-change mark so that the database and the Session flag set next agree.
        Db.Execute(con, "UPDATE usuarios SET password = $p, debe_cambiar_clave = 0 WHERE id = $id",
            ("$p", BCrypt.Net.BCrypt.HashPassword(nueva)), ("$id", Session.UserId));
        Session.DebeCambiarClave = false;
        return null;
    }

    /// <summary>Reabre una sesión previa (Recordarme) sin pedir clave. false si
    /// el usuario ya no existe/está inactivo o la sucursal no es válida.</summary>
    public static bool RestaurarSesion(long usuarioId, long sucursalId)
    {
        // Performs Login's status, branch and session-filling steps but without a password, the
        // brute-force lockout or the counter, reporting any failure only as false.
        using var con = Db.Open();
        var filas = Db.Query(con, "SELECT id, usuario, nombre_completo, estado, role_id, sucursales_asignadas, debe_cambiar_clave FROM usuarios WHERE id = $i AND borrado = 0", ("$i", usuarioId));
        if (filas.Count == 0) return false;
        var u = filas[0];
        if ((string)u["estado"] != "Activo") return false;
        var asignadas = ((string)u["sucursales_asignadas"]).Trim();
        if (asignadas != "*" && !asignadas.Split(',', StringSplitOptions.TrimEntries).Contains(sucursalId.ToString())) return false;
        var suc = Db.Query(con, "SELECT nombre FROM sucursales WHERE id = $s AND activo = 1", ("$s", sucursalId));
        if (suc.Count == 0) return false;
        Session.Clear();
        Session.UserId = (long)u["id"];
        Session.Usuario = (string)u["usuario"];
        Session.NombreCompleto = (string)u["nombre_completo"];
        Session.RoleId = (long)u["role_id"];
        Session.RolNombre = Db.Scalar<string>(con, "SELECT nombre FROM roles WHERE id = $r", ("$r", Session.RoleId)) ?? "";
        Session.SucursalId = sucursalId;
        Session.SucursalNombre = (string)suc[0]["nombre"];
        Session.DebeCambiarClave = Convert.ToInt64(u["debe_cambiar_clave"]) == 1;
        foreach (var fila in Db.Query(con, """
            SELECT p.flag FROM rol_permiso rp JOIN permisos p ON p.id = rp.permiso_id
              WHERE rp.role_id = $r AND rp.acceso = 1
            """, ("$r", Session.RoleId)))
            Session.Flags.Add((string)fila["flag"]);
        return true;
    }

    public static SucursalItem[] SucursalesActivas()
    {
        using var con = Db.Open();
        // IFNULL treats a null borrado as not deleted; rows come back ordered by id.
        return Db.Query(con, "SELECT id, nombre FROM sucursales WHERE activo = 1 AND IFNULL(borrado, 0) = 0 ORDER BY id")
            .Select(r => new SucursalItem((long)r["id"], (string)r["nombre"]))
            .ToArray();
    }
}

/// <summary>Paso de un avance: 0 = pendiente, 1 = en curso, 2 = hecho.</summary>
public partial class PasoAvance : ObservableObject
{
    /// <summary>
    /// The generated Estado property calls OnEstadoChanged after each change.
    /// </summary>
    [ObservableProperty] private int _estado;

    /// <summary>
    /// Any state other than 1 or 2 falls to the hollow mark, so an out-of-range 3 shows "○" yet
    /// gets full opacity from Opacidad.
    /// </summary>
    public string Marca => Estado switch
    {
        1 => "●",
        2 => "✓",
        _ => "○",
    };

    public double Opacidad => Estado != 0 ? 1d : 0.45;

    /// <summary>
    /// Marca and Opacidad are computed from Estado and raise no notifications of their own, so this
    /// hook announces them whenever Estado changes.
    /// </summary>
    partial void OnEstadoChanged(int value)
    {
        OnPropertyChanged(nameof(Marca));
        OnPropertyChanged(nameof(Opacidad));
    }

    /// <summary>
    /// Set once at creation and raises no change notification.
    /// </summary>
    public string Texto { get; init; } = "";
}
