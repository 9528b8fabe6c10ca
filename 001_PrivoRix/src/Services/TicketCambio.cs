using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services
{
    /// <summary>
    /// Comprobante de cambio desprendible que acompaña al voucher de venta: un
    /// ticket chico con los productos de la venta y la leyenda de cambio.
    /// 
    /// Los datos se arman una vez (<see cref="Datos"/>) y de ellos salen el texto
    /// plano y el HTML.
    /// </summary>
    public static class TicketCambio
    {
        /// <summary>Leyenda por defecto, cuando la empresa no configuró una propia.</summary>
        public const string LeyendaPorDefecto =
            "Cambios dentro de 30 días desde la fecha de compra, presentando este ticket. El producto debe estar sin uso, en buen estado, con sus etiquetas y embalaje original. No se hace devolución de dinero.";
        /// <summary>Interruptor y leyenda del ticket, leídos de config_empresa;
        /// <see cref="Forzado"/> los reemplaza durante una impresión concreta.</summary>
        public static (bool ventaActiva, string leyenda) Config(SqliteConnection cn)
        {
            // The per-thread override wins over the database even when the feature is switched off
            // in config_empresa. A blank override text falls back to the default notice.
            if (Forzado is var f && f.HasValue) return (f.Value.ventaActiva, string.IsNullOrWhiteSpace(f.Value.leyenda) ? LeyendaPorDefecto : f.Value.leyenda.Trim());
            try
            {
                var r = Db.Query(cn,
                    "SELECT IFNULL(ticket_cambio,0) AS t, IFNULL(ticket_cambio_texto,'') AS x FROM config_empresa WHERE id = 1");
                // With no company row the ticket counts as switched off.
                if (r.Count == 0) return (false, LeyendaPorDefecto);
                string leyenda = (Convert.ToString(r[0]["x"]) ?? "").Trim();
                // Only a stored value of exactly 1 switches the ticket on.
                return (Convert.ToInt64(r[0]["t"] ?? 0) == 1, leyenda.Length > 0 ? leyenda : LeyendaPorDefecto);
            }
            catch
            {
                // Antes de sincronizar la estructura (cliente nuevo al que aún no le ha
                // llegado el DDL) las columnas no existen. Desactivado es lo seguro: una
                // caja de un negocio sin este ticket no debe imprimir una hoja de más.
                return (false, LeyendaPorDefecto);
            }
        }

        /// <summary>
        /// Arma los datos del ticket desde la venta guardada. null cuando el ticket
        /// está desactivado, no es una venta o no existe.
        /// </summary>
        public static Datos Leer(SqliteConnection cn, long ventaId, string documento)
        {
            var (activo, leyenda) = Config(cn);
            // Without an id greater than zero there is no saved sale to read, so nothing is
            // printed.
            if (!activo || ventaId <= 0) return null;
            var v = Db.Query(cn, "SELECT fecha, es_venta FROM ventas WHERE id = $id",
                ("$id", ventaId));
            // Rows whose es_venta is not 1 get no exchange ticket.
            if (v.Count == 0 || Convert.ToInt64(v[0]["es_venta"] ?? 0) != 1) return null;
            // If the date cannot be parsed, fecha stays at DateTime.MinValue and the ticket shows
            // that value.
            DateTime.TryParse(Convert.ToString(v[0]["fecha"]),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var fecha);
            string empresa = Db.Scalar<string>(cn,
                "SELECT IFNULL(NULLIF(TRIM(nombre_fantasia),''), nombre) FROM config_empresa WHERE id = 1") ?? "";
            // The line name falls back from the product name to the line description to
            // "Producto", so a deleted product or blank names still give a printable line. Lines
            // keep their insertion order.
            var lineas = Db.Query(cn,
                    @"SELECT IFNULL(p.codigo,'') AS codigo,
                             COALESCE(NULLIF(TRIM(p.nombre),''), NULLIF(TRIM(d.descripcion),''), 'Producto') AS nombre, d.cantidad
                                         FROM ventas_detalles d LEFT JOIN productos p ON p.id = d.producto_id
                                     WHERE d.venta_id = $id ORDER BY d.id",
                    ("$id", ventaId))
                .Select(r => ($"{Convert.ToString(r["codigo"])}", $"{Convert.ToString(r["nombre"])}", Convert.ToDouble(r["cantidad"] ?? 0)))
                .ToList();
            return new Datos(empresa, documento, fecha, ventaId, lineas, leyenda);
        }

        /// <summary>Override por hilo: mientras tiene valor, reemplaza el interruptor
        /// y la leyenda de config_empresa para la impresión en curso, sin tocarlos.</summary>
        [ThreadStatic] public static (bool ventaActiva, string leyenda)? Forzado;

        /// <summary>
        /// Whole quantities print with no decimals and fractional ones with up to three, using the
        /// Chilean decimal comma: 2 prints as "2" and 1.5 as "1,5".
        /// </summary>
        private static string Cant(double c)
            => c.ToString(c % 1 == 0 ? "0" : "0.###", System.Globalization.CultureInfo.GetCultureInfo("es-CL"));

        // ---------------------------------------------------------------
        // Los datos, ya armados: la base del texto plano y del HTML.
        // ---------------------------------------------------------------

        public sealed record Datos(string Empresa, string Documento, DateTime Fecha,
            long VentaId, System.Collections.Generic.List<(string codigo, string nombre, double cantidad)> Lineas,
            string Leyenda);

        // ---------------------------------------------------------------
        // Texto plano a un ancho dado en caracteres.
        // ---------------------------------------------------------------

        public static string Texto(Datos t, int ancho)
        {
            var sb = new System.Text.StringBuilder();
            // Text longer than the width is truncated to it and gets no left padding. Otherwise
            // the padding is half the leftover space: with a width of 32, a 16-character line gets
            // 8 spaces.
            void Centro(string s)
                => sb.AppendLine(new string(' ', Math.Max(0, (ancho - (s.Length > ancho ? ancho : s.Length)) / 2))
                                 + (s.Length > ancho ? s[..ancho] : s));
            sb.AppendLine();   // margen del corte
            Centro("- - - - - corte aquí - - - - -");
            sb.AppendLine();
            Centro("TICKET DE CAMBIO");
            Centro(t.Empresa);
            Centro(t.Documento);
            Centro($"{t.Fecha:dd-MM-yyyy HH:mm}  ·  Venta {t.VentaId}");
            sb.AppendLine(new string('-', ancho));
            foreach (var (codigo, nombre, cantidad) in t.Lineas)
            {
                string cab = $"{Cant(cantidad)} x ";
                // The first line of the name goes after the "qty x " prefix. The lines after it
                // are indented by the prefix length so the name stays in one column.
                foreach (var (txt, i) in Partir(nombre, ancho - cab.Length).Select((x, i) => (x, i)))
                    sb.AppendLine((i == 0 ? cab : new string(' ', cab.Length)) + txt);
                // The code goes on its own line under the name, cut to the same column width so it
                // never wraps.
                if (codigo.Length > 0)
                    sb.AppendLine(new string(' ', cab.Length)
                        + (codigo.Length > ancho - cab.Length ? codigo[..(ancho - cab.Length)] : codigo));
            }
            sb.AppendLine(new string('-', ancho));
            foreach (string l in Partir(t.Leyenda, ancho))
                sb.AppendLine(l);
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>Bloque HTML del ticket; <paramref name="esc"/> escapa el texto.</summary>
        public static string Html(Datos t, Func<string, string> esc)
        {
            var h = new System.Text.StringBuilder();
            h.Append("<div class='c ch' style='margin-top:4mm;letter-spacing:1px'>- - - - - - corte aquí - - - - - -</div>");
            h.Append("<div class='c n' style='margin-top:2mm'>TICKET DE CAMBIO</div>");
            h.Append($"<div class='c ch'>{esc(t.Empresa)}</div>");
            h.Append($"<div class='c ch'>{esc(t.Documento)}</div>");
            // The date and sale id are not passed through esc; only the text fields are escaped.
            h.Append($"<div class='c ch'>{t.Fecha:dd-MM-yyyy HH:mm} · Venta {t.VentaId}</div>");
            h.Append("<div class='raya'></div><table>");
            foreach (var (codigo, nombre, cantidad) in t.Lineas)
                h.Append($"<tr><td style='white-space:nowrap;vertical-align:top'>{Cant(cantidad)} x&nbsp;</td>" +
                         $"<td>{esc(nombre)}{(codigo.Length > 0 ? "<br><span class='ch'>" + esc(codigo) + "</span>" : "")}</td></tr>");
            h.Append("</table><div class='raya'></div>");
            h.Append($"<div class='ch'>{esc(t.Leyenda)}</div>");
            return h.ToString();
        }

        /// <summary>Corta por palabras al ancho del ticket; una palabra más larga
        /// que el ancho se corta en seco.</summary>
        private static IEnumerable<string> Partir(string texto, int ancho)
        {
            // Widths under eight are raised to eight, so a very narrow ticket or a long quantity
            // prefix never leaves a zero or negative width for the name.
            ancho = Math.Max(8, ancho);
            var linea = new System.Text.StringBuilder();
            foreach (string w in (texto ?? "").Replace("\r", " ").Replace("\n", " ")
                                                .Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // The pending line is flushed when adding a space and this word would pass the
                // width. With a width of 10, "abc" followed by "defghij" gives 3+1+7=11, so
                // "defghij" starts a new line.
                if (linea.Length > 0 && linea.Length + 1 + w.Length > ancho)
                { yield return linea.ToString(); linea.Clear(); }
                // A word longer than the width only keeps its first ancho characters; the rest of
                // that word is dropped, not carried to the next line.
                if (w.Length > ancho)
                {
                    if (linea.Length > 0) { yield return linea.ToString(); linea.Clear(); }
                    yield return w[..ancho];
                    continue;
                }
                if (linea.Length > 0) linea.Append(' ');
                linea.Append(w);
            }
            if (linea.Length > 0) yield return linea.ToString();
        }
    }
}
