using PrivoRix.Data;

namespace PrivoRix.Services;

public static partial class ClienteSii
{
    /// <summary>El RUT de la columna comparado sin puntos, espacios ni guion y en mayúscula.</summary>
    private const string RutSql = "REPLACE(REPLACE(REPLACE(UPPER(IFNULL(rut, '')), '.', ''), ' ', ''), '-', '')";

    /// <summary>Ficha del cliente local con ese RUT (el más antiguo si hay repetidos); null si no está.</summary>
    public static FichaCliente? BuscarLocal(string? rut)
    {
        var clave = Compacto(rut);
        if (clave.Length < 2) return null;
        using var cn = Db.Open();
        var r = Db.Query(cn, $@"SELECT id, rut, razon_social, direccion, comuna, giro, telefono, email, contacto
                                  FROM clientes WHERE {RutSql} = $r AND IFNULL(borrado, 0) = 0
                                 ORDER BY id LIMIT 1", ("$r", clave)).FirstOrDefault();
        if (r == null) return null;
        return new FichaCliente
        {
            Id = Convert.ToInt64(r["id"]),
            Rut = Convert.ToString(r["rut"]) ?? "",
            RazonSocial = Convert.ToString(r["razon_social"]) ?? "",
            Direccion = Convert.ToString(r["direccion"]) ?? "",
            Comuna = Convert.ToString(r["comuna"]) ?? "",
            Giro = Convert.ToString(r["giro"]) ?? "",
            Telefono = Convert.ToString(r["telefono"]) ?? "",
            Email = Convert.ToString(r["email"]) ?? "",
            Contacto = Convert.ToString(r["contacto"]) ?? "",
        };
    }

    /// <summary>
    /// Guarda la ficha: si el cliente no existe (por id o por RUT) lo crea; si existe y
    /// <paramref name="actualizar"/>, le escribe lo que la ficha trae (un dato en blanco no borra el
    /// que había); si existe y no se pide actualizar, lo deja como está. Devuelve su id y si se creó.
    /// </summary>
    public static (long Id, bool Nuevo) Guardar(FichaCliente f, bool actualizar)
    {
        if (!RutValido(f.Rut)) throw new InvalidOperationException("El RUT no es válido (revisa el dígito verificador).");
        var rut = RutLimpio(f.Rut);
        string T(string? s) => (s ?? "").Trim();
        using var cn = Db.Open();
        long id = f.Id > 0
            ? Db.Scalar<long>(cn, "SELECT IFNULL(MAX(id), 0) FROM clientes WHERE id = $id AND IFNULL(borrado, 0) = 0", ("$id", f.Id))
            : 0;
        if (id == 0)
            id = Db.Scalar<long>(cn, $"SELECT IFNULL(MIN(id), 0) FROM clientes WHERE {RutSql} = $r AND IFNULL(borrado, 0) = 0",
                ("$r", Compacto(rut)));
        // La comuna escrita se enlaza con la tabla comunas cuando el nombre calza.
        var comunaId = T(f.Comuna).Length == 0 ? null
            : Db.Query(cn, "SELECT id FROM comunas WHERE lower(comuna) = lower($c) LIMIT 1", ("$c", T(f.Comuna)))
                .FirstOrDefault()?["id"];
        if (id == 0)
        {
            Db.Execute(cn, @"INSERT INTO clientes (rut, razon_social, direccion, giro, comuna, comuna_id, contacto, telefono, email, estado)
                             VALUES ($r, $n, $d, $g, $c, $ci, $k, $t, $e, 'Activo')",
                ("$r", rut), ("$n", T(f.RazonSocial).Length > 0 ? T(f.RazonSocial) : rut), ("$d", T(f.Direccion)),
                ("$g", T(f.Giro)), ("$c", T(f.Comuna)), ("$ci", comunaId), ("$k", T(f.Contacto)),
                ("$t", T(f.Telefono)), ("$e", T(f.Email)));
            return (Db.LastInsertId(cn), true);
        }
        if (actualizar)
            Db.Execute(cn, @"UPDATE clientes SET
                                 rut = $r,
                                 razon_social = COALESCE(NULLIF($n, ''), razon_social),
                                 direccion = COALESCE(NULLIF($d, ''), direccion),
                                 giro = COALESCE(NULLIF($g, ''), giro),
                                 comuna = COALESCE(NULLIF($c, ''), comuna),
                                 comuna_id = COALESCE($ci, comuna_id),
                                 contacto = COALESCE(NULLIF($k, ''), contacto),
                                 telefono = COALESCE(NULLIF($t, ''), telefono),
                                 email = COALESCE(NULLIF($e, ''), email)
                             WHERE id = $id",
                ("$r", rut), ("$n", T(f.RazonSocial)), ("$d", T(f.Direccion)), ("$g", T(f.Giro)),
                ("$c", T(f.Comuna)), ("$ci", comunaId), ("$k", T(f.Contacto)), ("$t", T(f.Telefono)),
                ("$e", T(f.Email)), ("$id", id));
        return (id, false);
    }
}
