using System.Text.Json;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// El borrador del despacho se guarda, sin fecha, separado por usuario (Prefs, la pareja de
/// texto de la BD) en una clave "despachos.borrador.u{usuarioId}". Así cada cajero conserva el
/// suyo y al reiniciar vuelve con lo que tenía abierto.
///
/// Guardar un borrador no aparta nada de nadie: el único tiempo que cuenta es el del despacho
/// definitivo.
///
/// Así que al volver no se puede dar por hecho que aquellas líneas siguen ahí: otro despacho
/// pudo tomarlas, o la venta pudo anularse. <see cref="Revisar"/> las reconoce antes de mostrarlas.
///
/// Lo que se guarda es la forma de identificar la línea (venta + línea), no su contenido.
/// Así el despacho no arrastra el stock de cuando se agregó.
/// </summary>
public static class DespachoBorrador
{
    public static string Clave(long usuarioId) =>
        "despachos.borrador.u" + usuarioId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Entrada en disco: la venta por su uuid y el número de línea.
    /// </summary>
    public readonly record struct Entrada(string VentaUuid, long Linea);

    /// <remarks>
    /// Sin borrador, o con uno que ya no se entiende, no hay nada que recuperar.
    /// </remarks>
    public static List<Entrada> Leer(long usuarioId)
    {
        try
        {
            using var doc = JsonDocument.Parse(Prefs.GetTexto(Clave(usuarioId), "[]"));
            var lista = new List<Entrada>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var v = item.TryGetProperty("v", out var vp) ? vp.GetString() ?? "" : "";
                var l = item.TryGetProperty("l", out var lp) && lp.TryGetInt64(out var ln) ? ln : 0L;
                var entrada = new Entrada(v, l);
                // Entries with no uuid, a line number of zero or less, or a repeat of one already
                // read are dropped, so a hand-edited or partly written value still yields a usable
                // list.
                if (v.Length > 0 && l > 0 && !lista.Contains(entrada)) lista.Add(entrada);
            }
            return lista;
        }
        catch
        {
            return new List<Entrada>();
        }
    }

    public static void Guardar(long usuarioId, IEnumerable<Entrada> entradas)
    {
        try
        {
            var arr = entradas.Distinct()
                              .Select(e => new Dictionary<string, object?> { ["v"] = e.VentaUuid, ["l"] = e.Linea })
                              .ToList();
            // An empty selection removes the key instead of storing "[]", so Leer then falls back
            // to its "[]" default with the same result.
            if (arr.Count == 0) Prefs.Borrar(Clave(usuarioId));
            else Prefs.SetTexto(Clave(usuarioId), JsonSerializer.Serialize(arr));
        }
        catch (Exception ex) { Bitacora.Escribir("DespachoBorrador.Guardar", ex); }
    }

    /// <summary>
    /// Qué del borrador sigue siendo despachable. Las que otro despacho ya tomó o cuya
    /// venta se anuló se listan aparte con el motivo, no se echan así nomás.
    /// </summary>
    public sealed record Revision(List<DespachoService.Linea> Validas, List<Caida> Caidas)
    {
        /// <summary>"Descripción: motivo" de cada una, para mostrarlas de una vez.</summary>
        public string TextoCaidas => string.Join("; ", Caidas.Select(c => $"{c.Descripcion}: {c.Motivo}"));
    }

    /// <param name="Dato">La línea, solo cuando sigue existiendo pero ya no está pendiente. Permite verla igual.</param>
    public sealed record Caida(Entrada Entrada, string Descripcion, string Motivo, DespachoService.Linea? Dato);

    public static Revision Revisar(IReadOnlyCollection<Entrada> entradas)
    {
        var validas = new List<DespachoService.Linea>();
        var caidas = new List<Caida>();
        if (entradas.Count == 0) return new Revision(validas, caidas);

        using var cn = Db.Open();

        // Una misma venta puede aparecer varias veces: una sola consulta para todas las ventas.
        var dato = DespachoService.LineasDeVentas(cn, entradas.Select(e => e.VentaUuid))
                                  .GroupBy(l => l.Clave)
                                  .ToDictionary(g => g.Key, g => g.First());

        foreach (var e in entradas)
        {
            // Keyed by Entrada (sale uuid + line number), which assumes Linea.Clave yields the
            // same Entrada value; a saved line that no query row matches falls through to the
            // lookup of why it is gone.
            if (dato.TryGetValue(e, out var linea))
            {
                if (linea.Pendiente)
                {
                    validas.Add(linea);
                    continue;
                }

                // Any state other than "ENTREGADO" on a non-pending line is reported as taken by
                // another dispatch.
                var motivo = linea.EstadoEntrega == "ENTREGADO"
                    ? $"ya fue entregada (despacho N° {linea.DespachoNumero})"
                    : $"ya está en el despacho N° {linea.DespachoNumero}";
                caidas.Add(new Caida(e, Describir(linea), motivo, linea));
                continue;
            }

            // La línea no apareció: se averigua por qué.
            var v = Db.Query(cn,
                @"SELECT v.id, v.tipo_documento, v.doc_numero, (UPPER(COALESCE(v.estado_documento,'')) = 'ANULADO' OR UPPER(COALESCE(v.estado_pago,'')) = 'ANULADO' OR v.total = 0 OR v.borrado = 1) AS anulada
                                      FROM ventas v WHERE v.uuid = $u",
                ("$u", e.VentaUuid)).FirstOrDefault();

            // No row at all means the sale itself is gone, so there is no document to describe it
            // by.
            if (v == null)
                caidas.Add(new Caida(e, "Venta eliminada", "ya no existe", null));
            else
            {
                var doc = DespachoService.Documento(
                    Convert.ToString(v["tipo_documento"]) ?? "",
                    Convert.ToString(v["doc_numero"]) ?? "",
                    Convert.ToInt64(v["id"]));
                // Comparisons in SQLite come back as integer 0 or 1, so 1 is read as voided.
                var anulada = Convert.ToInt64(v["anulada"] ?? 0L) == 1;
                caidas.Add(new Caida(e, $"{doc} (línea {e.Linea})",
                    anulada ? "su documento fue anulado" : "la línea ya no existe", null));
            }
        }

        return new Revision(validas, caidas);
    }

    private static string Describir(DespachoService.Linea l) =>
        DespachoService.Documento(l.TipoDocumento, l.DocNumero, l.VentaId) + " · " + l.Producto;
}
