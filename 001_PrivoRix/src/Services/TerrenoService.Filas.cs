/*
 * Builds a PDF technical report for one maestranza order. The order, the company row, production,
 * attachments, stage history, reviews with photos, worker hours and withdrawn materials are each
 * read over one connection and drawn as sections in that order. Local functions share the running
 * vertical position y and the page counter: Asegura starts a new page when the next block would
 * pass 745, and Nueva resets y to 50 and draws the page caption. Cabecera also runs once at the
 * end so the page current at that point gets its caption.
 */
using System;
using System.Linq;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Services;

public static partial class TerrenoService
{
    public static Pdf InformeMaestranzaPdf(long ordenId)
    {
        // Every query in the report uses this one connection, which is disposed when the method
        // returns.
        using var con = Db.Open();
        // First() throws InvalidOperationException when no order matches ordenId, so the report
        // cannot be built for a missing order.
        var o = OrdenesMaestranza(con, null, null, 0, ordenId, false).First();
        var e = Db.Query(con, "SELECT nombre, nombre_fantasia, rut FROM config_empresa WHERE id = 1").First();
        // The trade name is shown when it is not empty; otherwise the legal name is used.
        string empresa = S(e["nombre_fantasia"]).Length > 0 ? S(e["nombre_fantasia"]) : S(e["nombre"]);
        var pdf = new Pdf();
        double y = 50;
        int pagina = 1;

        pdf.Texto(40, y, empresa, 13, true);
        pdf.Texto(572, y, "INFORME TÉCNICO DE MAESTRANZA", 13, true, "#111111", 2);
        y += 17;
        pdf.Texto(40, y, $"{S(e["nombre"])} · RUT {S(e["rut"])}", 9, false, "#444444");
        pdf.Texto(572, y, $"Orden de maestranza N° {o.Numero}", 12, true, "#0067B8", 2);
        y += 13;
        pdf.Texto(572, y, $"Emitido el {DateTime.Now:dd-MM-yyyy HH:mm}", 9, false, "#444444", 2);
        y += 14;

        // The caption sits at y 770, below the 745 limit used by Asegura, so body text never
        // overlaps it.
        void Cabecera() { pdf.Texto(572, 770, $"Informe de maestranza {o.Numero} · pág. {pagina}", 8.5, false, "#555555", 2); }
        void Nueva() { pdf.NuevaPagina(); pagina++; Cabecera(); y = 50; }
        // For example, with y at 730 and a block of 26, 756 is over 745, so a page is added and y
        // restarts at 50.
        void Asegura(double alto) { if (y + alto > 745) Nueva(); }
        // Reserving 26 rather than the bar's 17 keeps a section title from being left alone at the
        // bottom of a page.
        void Seccion(string texto) { Asegura(26); pdf.Rect(40, y, 532, 17, "#E8EEF5", "#8A97A8", .6); pdf.Texto(46, y + 4.5, texto, 9.5, true, "#1B2A3A"); y += 17; }
        void Parrafo(string texto, double tam, string color, double sangria)
        {
            // DefaultIfEmpty makes empty text still take one line, and each wrapped line checks
            // for a page break on its own.
            foreach (var linea in pdf.Envolver(texto, 520 - sangria, tam).DefaultIfEmpty(""))
            { Asegura(tam + 4); pdf.Texto(46 + sangria, y, linea, tam, false, color); y += tam + 3; }
            y += 5;
        }
        void Fila(string etiqueta, string valor)
        {
            // A value over 95 characters shows "Véase abajo" in the cell, and the full text is
            // then wrapped underneath with an indent of 6.
            bool largo = valor.Length > 95;
            Asegura(18); pdf.Rect(40, y, 532, 17.5, null, "#8A97A8", .5); pdf.Texto(45, y + 4.5, etiqueta, 9.5, true);
            pdf.Texto(174, y + 4.5, largo ? "Véase abajo" : valor, 9.5, false, largo ? "#666666" : "#111111");
            y += 17.5;
            if (largo) Parrafo(valor, 9.5, "#222222", 6);
        }

        Seccion("Requerimiento de fabricación");
        Fila("Obra", o.Obra);
        Fila("Qué se fabrica", o.Descripcion);
        Fila("Fecha del requerimiento", o.Fecha.ToString("dd-MM-yyyy"));
        Fila("Plazo de entrega", o.Requerida?.ToString("dd-MM-yyyy") ?? "Sin plazo anotado");
        // The workshop stage name is appended only while the order is open.
        Fila("Estado", o.NombreEstado + (o.Abierta ? " · " + NombreEtapaTaller(o.Etapa) : ""));
        if (o.Terminada is { } ter) Fila("Terminada el", ter.ToString("dd-MM-yyyy"));
        if (o.Despachada is { } des) Fila("Despachada el", des.ToString("dd-MM-yyyy"));
        Fila("Observación", o.Observacion);
        y += 4;

        Asegura(30);
        pdf.Texto(40, y, "Pieza", 9, true); pdf.Texto(430, y, "Pedido", 9, true, "#111111", 2); pdf.Texto(572, y, "Producido", 9, true, "#111111", 2);
        y += 13; pdf.Linea(40, y, 572, y, "#999999", .6); y += 7;
        // The range runs from 2000-01-01 through tomorrow, so all production for this order up to
        // today is included.
        var prod = Produccion(con, new DateTime(2000, 1, 1), DateTime.Today.AddDays(1), 0, 0, ordenId);
        foreach (var p in o.Piezas)
        {
            Asegura(14);
            pdf.Texto(40, y, p.Descripcion.Length > 70 ? p.Descripcion[..70] + "…" : p.Descripcion, 9.5);
            pdf.Texto(430, y, $"{FormatearCantidad(p.Cantidad)} {p.Unidad}".Trim(), 9.5, false, "#222222", 2);
            // Production is matched to a piece by description, ignoring case, so rows whose piece
            // text differs are not counted.
            double hecho = prod.Where(x => string.Equals(x.Pieza, p.Descripcion, StringComparison.OrdinalIgnoreCase)).Sum(x => x.Cantidad);
            pdf.Texto(572, y, FormatearCantidad(hecho), 9.5, false, "#222222", 2);
            y += 13.5;
        }

        Seccion("Análisis del jefe de taller");
        Fila("Complejidad", o.Complejidad);
        Parrafo(o.Analisis.Length > 0 ? o.Analisis : "Sin anotaciones de análisis.", 9.5, o.Analisis.Length > 0 ? "#222222" : "#777777", 0);
        var adjuntosMan = AdjuntosTaller(con, ordenId);
        if (adjuntosMan.Count > 0)
        {
            y += 4; Asegura(16);
            pdf.Texto(40, y, "Planos y documentos adjuntos", 9.5, true, "#444444"); y += 13.5;
            foreach (var d in adjuntosMan)
            {
                Asegura(13);
                // Size is shown in whole kilobytes; for example, 3072 bytes prints as "3 KB".
                pdf.Texto(50, y, $"• {d.Nombre}  ({d.Tamano / 1024.0:#,##0} KB · {d.Momento:dd-MM-yyyy}{(d.Quien.Length > 0 ? " · " + d.Quien : "")})", 9, false);
                y += 12.5;
            }
        }

        Seccion("Recorrido por etapas");
        var pasos = RecorridoTaller(con, ordenId);
        if (pasos.Count == 0) Parrafo("Sin movimientos anotados.", 9.5, "#777777", 0);
        // Only stage and note entries are listed; other entry types in the history are skipped.
        foreach (var x in pasos.Where(x => x.Tipo == "ETAPA" || x.Tipo == "NOTA"))
        {
            Asegura(14);
            pdf.Texto(40, y, x.Momento.ToString("dd-MM-yyyy HH:mm"), 8.5, false, "#555555");
            pdf.Texto(128, y, x.Tipo == "NOTA" ? "Anotación" : NombreEtapaTaller(x.Etapa), 8.5, true, "#333333");
            // A note shows its text, while a stage row shows its text only when it starts with
            // "Vuelve". The person is added after it, empty parts are dropped, and the rest is
            // joined with " · " and wrapped to 262 points.
            foreach (var sub in pdf.Envolver(string.Join(" · ", new[] { x.Tipo == "NOTA" ? x.Texto : x.Texto.StartsWith("Vuelve") ? x.Texto : "", x.Quien }.Where(q => q.Length > 0)), 262, 8.5).DefaultIfEmpty(""))
            { Asegura(12); pdf.Texto(310, y, sub, 8.5, false, "#444444"); y += 11.5; }
            y += 1.5;
        }

        Seccion("Revisiones");
        var revs = Revisiones(con, null, null, 0, ordenId);
        if (revs.Count == 0) Parrafo("Sin revisiones anotadas.", 9.5, "#777777", 0);
        foreach (var r in revs)
        {
            // 52 keeps the 25-point title band together with at least the start of what follows
            // it.
            Asegura(52);
            pdf.Rect(40, y, 532, 19, "#F2F4F7", null, 0);
            pdf.Texto(46, y + 5, NombreEtapaTaller(r.Etapa), 9.5, true);
            pdf.Texto(566, y + 5, $"{(r.Aprobada ? "APROBADA" : "CON OBSERVACIONES")} · {r.Momento:dd-MM-yyyy HH:mm} · {r.Revisor}", 9, true, r.Aprobada ? "#1E8449" : "#C0392B", 2);
            y += 25;
            if (r.Observacion.Length > 0) Parrafo(r.Observacion, 9.5, "#222222", 6);
            var fotos = FotosRevision(r.Id);
            if (fotos.Count > 0)
            {
                // Space for one row of photos of about 118 points is reserved. Photos advance 176
                // points to the right, and since only about three fit inside the 532-point width,
                // the next photo starts a new row.
                Asegura(128);
                double xf = 46;
                foreach (var f in fotos)
                {
                    // Starting at 46, slots fall at 46, 222 and 398; the next one, at 574, passes
                    // 572 and wraps to a new row 126 lower.
                    if (xf + 168 > 572) { xf = 46; y += 126; Asegura(128); }
                    try
                    {
                        var (fw, fh) = Pdf.MedirImagen(f);
                        // The scale keeps the aspect ratio inside a 168 by 118 box; for example,
                        // 800 by 600 gives min(0.21, 0.197), about 157 by 118.
                        if (fw > 0 && fh > 0) { double escala = Math.Min(168.0 / fw, 118.0 / fh); pdf.Imagen(f, xf, y, fw * escala, fh * escala); }
                    }
                    catch { }
                    // The slot advances even when an image was not drawn, so that slot stays
                    // blank.
                    xf += 176;
                }
                y += 126;
            }
            y += 9;
        }

        Seccion("Producción y horas por operario");

        var horas = HorasMaestranza(con, ordenId, 0, false).Where(h => h.Horas > 0).ToList();
        // Workers come from both production and hours, are deduplicated by id and name together,
        // and are sorted by name.
        var operarios = prod.Select(p => (p.TrabajadorId, p.Trabajador)).Concat(horas.Select(h => (h.TrabajadorId, h.Trabajador))).Distinct().OrderBy(t => t.Trabajador).ToList();
        if (operarios.Count == 0) Parrafo("Sin horas ni producción anotadas.", 9.5, "#777777", 0);
        else
        {
            Asegura(28);
            pdf.Texto(40, y, "Operario", 9, true); pdf.Texto(300, y, "Horas de taller", 9, true, "#111111", 2); pdf.Texto(320, y, "Qué produjo", 9, true);
            y += 13; pdf.Linea(40, y, 572, y, "#999999", .6); y += 7;
            foreach (var ened in operarios)
            {
                Asegura(14);
                // Each worker's production is summed per piece, ignoring case, and shown as
                // "quantity piece" pairs.
                string hechas = string.Join(" · ", prod.Where(p => p.TrabajadorId == ened.TrabajadorId).GroupBy(p => p.Pieza, StringComparer.OrdinalIgnoreCase).Select(g => FormatearCantidad(g.Sum(x => x.Cantidad)) + " " + g.Key));
                pdf.Texto(40, y, ened.Trabajador, 9.5);
                pdf.Texto(300, y, $"{horas.Where(h => h.TrabajadorId == ened.TrabajadorId).Sum(h => h.Horas).ToString("0.0#", InvComun.Cl)} h", 9.5, false, "#222222", 2);
                pdf.Texto(320, y, hechas.Length == 0 ? "—" : hechas.Length > 58 ? hechas[..58] + "…" : hechas, 9, false, "#222222");
                y += 13.5;
            }
            Asegura(24); y += 3; pdf.Linea(40, y, 572, y, "#999999", .6); y += 7;
            pdf.Texto(40, y, "Total", 9.5, true);
            pdf.Texto(300, y, $"{horas.Sum(h => h.Horas).ToString("0.0#", InvComun.Cl)} h", 9.5, true, "#111111", 2);
            // The totals line takes produced and ordered pieces from the order itself, not from
            // the per-worker rows above.
            pdf.Texto(320, y, $"{FormatearCantidad(o.Producido)} piezas de {FormatearCantidad(o.Pedido)}", 9.5, true);
            y += 18;
        }

        Seccion("Materiales usados");
        // Adds up the non-voided withdrawals of each product charged to this order.
        var mats = Db.Query(con, @"SELECT p.codigo, p.nombre, IFNULL(u.abreviatura,'') AS unidad, SUM(r.cantidad) AS cantidad
                                    FROM terr_retiros r JOIN productos p ON p.id = r.producto_id LEFT JOIN unidades u ON u.id = p.unidad_id
                                   WHERE r.maestranza_id = $m AND r.anulado = 0 GROUP BY p.id ORDER BY p.nombre", ("$m", ordenId)).ToList();
        if (mats.Count == 0) Parrafo("Sin material retirado contra esta orden.", 9.5, "#777777", 0);
        foreach (var m in mats)
        {
            Asegura(14);
            pdf.Texto(40, y, S(m["codigo"]), 9.5);
            pdf.Texto(130, y, S(m["nombre"]), 9.5);
            pdf.Texto(572, y, $"{FormatearCantidad(D(m["cantidad"]))} {S(m["unidad"])}".Trim(), 9.5, false, "#222222", 2);
            y += 13.5;
        }

        // Asegura(90) leaves y at 655 or less, so y + 30 is at most 685 and the signature lines
        // always land at 690.
        Asegura(90);
        y = Math.Max(y + 30, 690);
        pdf.Linea(60, y, 260, y, "#555555", .8); pdf.Texto(160, y + 12, "Jefe de taller", 9, false, "#555555", 1);
        pdf.Linea(352, y, 552, y, "#555555", .8); pdf.Texto(452, y + 12, "Recibe conforme", 9, false, "#555555", 1);
        // This captions the last page.
        Cabecera();
        return pdf;
    }
}
