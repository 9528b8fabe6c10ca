using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Actividades comerciales del CRM (clientes_actividades): llamadas, correos, reuniones,
/// visitas y notas registradas sobre un cliente, con su resultado.
/// </summary>
public static class CrmActividades
{
    /// <summary>Tipos de actividad: el valor que se guarda y la etiqueta que se ve.</summary>
    public static readonly (string Valor, string Etiqueta)[] Tipos =
    {
        ("llamada", "Llamada"), ("correo", "Correo"), ("reunion", "Reunión"),
        ("visita", "Visita"), ("nota", "Nota"), ("tarea", "Tarea"),
    };

    private static string S(object? v) => v is null or DBNull ? "" : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
    private static long? LN(object? v) => v is null or DBNull ? null : Convert.ToInt64(v, CultureInfo.InvariantCulture);

    private static ActividadCrm Leer(Dictionary<string, object?> r)
    {
        var cliente = S(r["cliente_nombre"]);
        var lead = CrmTareas.NombreLead(r["lead_snapshot"] as string);
        return new ActividadCrm
        {
            Id = LN(r["id"]) ?? 0,
            ClienteId = LN(r["cliente_id"]),
            ClienteNombre = cliente.Length > 0 ? cliente : lead,
            EsLead = cliente.Length == 0 && lead.Length > 0,
            Tipo = S(r["tipo"]) is { Length: > 0 } t ? t : "nota",
            Descripcion = S(r["descripcion"]),
            Resultado = S(r["resultado"]),
            Usuario = S(r["usuario"]),
            Fecha = CrmTareas.LeerFecha(r["fecha"]),
            CreatedAt = CrmTareas.LeerFecha(r["created_at"]),
        };
    }

    /// <summary>Historial de actividades según los filtros, lo más reciente primero.</summary>
    public static List<ActividadCrm> Listar(SqliteConnection cn, FiltroActividades f)
    {
        // Filtros vacíos (null o "") no filtran; «hasta» incluye el día entero.
        return Db.Query(cn, @"
            SELECT a.*, c.razon_social AS cliente_nombre
              FROM clientes_actividades a
         LEFT JOIN clientes c ON c.id = a.cliente_id
             WHERE a.borrado = 0
               AND ($cid IS NULL OR a.cliente_id = $cid)
               AND ($tipo = '' OR a.tipo = $tipo)
               AND ($usr = '' OR a.usuario = $usr)
               AND ($res = '' OR a.resultado LIKE '%' || $res || '%')
               AND ($desde IS NULL OR date(COALESCE(a.fecha, a.created_at)) >= $desde)
               AND ($hasta IS NULL OR date(COALESCE(a.fecha, a.created_at)) <= $hasta)
             ORDER BY COALESCE(a.fecha, a.created_at) DESC, a.id DESC
             LIMIT $lim",
            ("$cid", f.ClienteId is > 0 ? f.ClienteId : null),
            ("$tipo", f.Tipo ?? ""), ("$usr", f.Usuario ?? ""), ("$res", (f.Resultado ?? "").Trim()),
            ("$desde", f.Desde?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("$hasta", f.Hasta?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("$lim", f.Limite))
            .Select(Leer).ToList();
    }

    /// <summary>Los usuarios que han registrado actividades, para el filtro.</summary>
    public static List<string> Usuarios(SqliteConnection cn) =>
        Db.Query(cn, "SELECT DISTINCT usuario FROM clientes_actividades WHERE borrado = 0 AND usuario <> '' ORDER BY usuario COLLATE NOCASE")
            .Select(r => S(r["usuario"])).ToList();

    public static (long Id, string? Error) Crear(long? clienteId, string tipo, string descripcion, string resultado, DateTime fecha)
    {
        if (clienteId is null or <= 0) return (0, "Selecciona cliente válido");
        var desc = (descripcion ?? "").Trim();
        if (desc.Length == 0) return (0, "La descripción es obligatoria");
        using var cn = Db.Open();
        Db.Execute(cn, @"INSERT INTO clientes_actividades (cliente_id, tipo, descripcion, resultado, usuario, fecha)
                         VALUES ($cid, $tipo, $desc, $res, $usr, $fecha)",
            ("$cid", clienteId), ("$tipo", string.IsNullOrWhiteSpace(tipo) ? "nota" : tipo.Trim()),
            ("$desc", desc), ("$res", (resultado ?? "").Trim()), ("$usr", CrmTareas.UsuarioActual),
            ("$fecha", CrmTareas.Sql(fecha)));
        return (Db.LastInsertId(cn), null);
    }

    public static string? Actualizar(long id, string tipo, string descripcion, string resultado, DateTime? fecha)
    {
        if (id <= 0) return "ID inválido";
        var desc = (descripcion ?? "").Trim();
        if (desc.Length == 0) return "La descripción es obligatoria";
        using var cn = Db.Open();
        // Sin fecha se conserva la que tenía.
        return Db.Execute(cn, @"UPDATE clientes_actividades SET tipo = $tipo, descripcion = $desc, resultado = $res,
                                       fecha = COALESCE($fecha, fecha)
                                 WHERE id = $id AND borrado = 0",
            ("$tipo", string.IsNullOrWhiteSpace(tipo) ? "nota" : tipo.Trim()), ("$desc", desc),
            ("$res", (resultado ?? "").Trim()), ("$fecha", fecha is { } f ? CrmTareas.Sql(f) : null), ("$id", id)) == 0
            ? "La actividad ya no existe"
            : null;
    }

    public static string? Eliminar(long id)
    {
        if (id <= 0) return "ID inválido";
        using var cn = Db.Open();
        return Db.Execute(cn, "UPDATE clientes_actividades SET borrado = 1 WHERE id = $id AND borrado = 0", ("$id", id)) == 0
            ? "La actividad ya no existe"
            : null;
    }

    /// <summary>Vencimiento de la tarea de seguimiento: el siguiente día hábil a las 10:00.</summary>
    public static DateTime? VencimientoSeguimiento(DateTime? desde = null)
    {
        var d = (desde ?? DateTime.Today).Date.AddDays(1);
        while (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) d = d.AddDays(1);
        return d.AddHours(10);
    }
}
