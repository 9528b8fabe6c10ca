using System;
using System.Collections.Generic;

namespace PrivoRix.Services;

/// <summary>
/// Datos del cliente de una venta, para imprimirlos o verlos en pantalla. Tienen que
/// salir siempre igual en la guía y en el historial.
/// </summary>
public static class DatosCliente
{
    /// <summary>
    /// Columnas del cliente, tomadas de la tabla de clientes unida con el alias `c`.
    /// </summary>
    public const string Columnas =
        "IFNULL(c.direccion,'') AS cli_direccion, IFNULL(c.comuna,'') AS cli_comuna,\n" +
        "                   IFNULL(c.telefono,'') AS cli_telefono, IFNULL(c.contacto,'') AS cli_contacto, IFNULL(c.email,'') AS cli_email";

    /// <summary>
    /// Los datos que corresponde mostrar, en el orden en que van. Cada uno aparece solo
    /// si está cargado en el cliente, no hay filas con el "(Sin ...)" de relleno.
    /// </summary>
    public static List<(string Titulo, string Valor)> Lineas(IReadOnlyDictionary<string, object?> r)
    {
        // Missing keys, null values and values that are not strings all become "", so every later
        // check only needs Length > 0.
        string T(string k) => (r.TryGetValue(k, out var o) ? o as string : null)?.Trim() ?? "";

        // La dirección se muestra entera: la comuna se agrega al final cuando no viene
        // incluida en ella, y se descarta cuando ya está.
        var dir = T("cli_direccion");
        var com = T("cli_comuna");
        // The check ignores case, so "Centro" is not appended to "Calle 5 CENTRO". With "Calle 5"
        // and "Centro" the result is "Calle 5, Centro". With an empty address it is just "Centro".
        if (com.Length > 0 &&
            !dir.Contains(com, StringComparison.OrdinalIgnoreCase))
            dir = dir.Length > 0 ? dir + ", " + com : com;

        // The order in which lines are added is the display order. Valor looks lines up by these
        // titles, so a caller must pass "Teléfonos" or "Correo" exactly as written here.
        var lineas = new List<(string, string)>();
        if (dir.Length > 0) lineas.Add(("Dirección", dir));
        if (T("cli_telefono").Length > 0) lineas.Add(("Teléfonos", T("cli_telefono")));
        if (T("cli_contacto").Length > 0) lineas.Add(("Persona a cargo", T("cli_contacto")));
        if (T("cli_email").Length > 0) lineas.Add(("Correo", T("cli_email")));
        return lineas;
    }

    /// <summary>Un dato puntual del cliente; vacío si no está cargado.</summary>
    public static string Valor(IReadOnlyDictionary<string, object?> r, string clave)
        => Lineas(r).Find(x => x.Titulo == clave).Valor ?? "";

    /// <summary>Los datos del cliente como texto, uno por línea.</summary>
    public static string Texto(IReadOnlyDictionary<string, object?> r)
        => string.Join("\n", Lineas(r).ConvertAll(x => x.Titulo + ": " + x.Valor));
}
