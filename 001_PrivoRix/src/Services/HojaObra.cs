/*
 * Builds two PDF reports for one obra: a budget and a numbered payment statement, both drawn on
 * the shared page helper HojaObra. HojaObra owns the Pdf and a downward-growing cursor Y. Each
 * drawing step reads Y, draws, and then advances Y. Espacio is called first when the next block
 * might pass YTope; it closes the page with Pie, opens a new one and redraws the header. The
 * constructor reads the company name and RUT from config_empresa and stamps the first header at
 * once. Callers must call Pie for the last page before returning the Pdf.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;

namespace PrivoRix.Services;

// Base de los PDF de obra: totales a pesos chilenos, miles con puntos («$1.234.567») y cintillo.
internal sealed class HojaObra
{
    /// <summary>
    /// es-CL groups thousands with a dot and uses a comma for decimals, which P and Num rely on.
    /// </summary>
    public static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    public const string Negro = "#111111", Gris = "#6b7280", Cabecera = "#eeeeee",
                        Suave = "#f7f7f7", Azul = "#0063b1", Borde = "#c8c8c8";
    /// <summary>
    /// X0 and X1 are the left and right content edges, and W = X1 - X0. YTope is the lowest Y a row
    /// may reach; the footer sits below it at 768.
    /// </summary>
    public const double X0 = 40, X1 = 572, W = 532, YTope = 740;

    public readonly Pdf Pdf = new();
    /// <summary>
    /// Public so report builders can draw free text at Y; they must advance Y themselves
    /// afterwards.
    /// </summary>
    public double Y;

    private readonly string _titulo, _sub, _empresa, _rutEmpresa;
    private readonly ObrasService.Obra _obra;
    private int _pagina = 1;

    public HojaObra(ObrasService.Obra obra, string titulo, string sub)
    {
        _obra = obra;
        _titulo = titulo;
        _sub = sub;
        using var cn = Db.Open();
        var emp = Db.Query(cn, "SELECT nombre, IFNULL(nombre_fantasia,'') AS f, IFNULL(rut,'') AS rut FROM config_empresa WHERE id = 1")
                  .FirstOrDefault();
        // Uses nombre_fantasia when it is non-empty, otherwise nombre. With no config row the
        // company line is blank.
        _empresa = emp != null ? Convert.ToString(emp["f"]) is { Length: > 0 } f ? f : Convert.ToString(emp["nombre"]) ?? "" : "";
        _rutEmpresa = emp != null ? Convert.ToString(emp["rut"]) ?? "" : "";
        Encabezado();
    }

    /// <summary>
    /// Rounds to whole pesos before grouping, so 1234567.6 gives "$1.234.568".
    /// </summary>
    public static string P(double v) => "$" + Math.Round(v).ToString("N0", Cl);
    /// <summary>
    /// Keeps up to two decimals and drops trailing zeros: 1234.5 gives "1.234,5" and 3 gives "3".
    /// </summary>
    public static string Num(double v) => v.ToString("#,##0.##", Cl);

    private void Encabezado()
    {
        // Resets Y to the top, so this is only valid on a fresh page. Body content starts at 36 +
        // 15 + 16 + 44 = 111.
        Y = 36;
        Pdf.Texto(X0, Y, _empresa, 12, true);
        Pdf.Texto(X1, Y, _titulo, 14, true, Negro, 2);
        Y += 15;
        if (_rutEmpresa.Length > 0)
            Pdf.Texto(X0, Y, "RUT " + _rutEmpresa, 8.5, color: Gris);
        Pdf.Texto(X1, Y, _sub, 9.5, color: Gris, align: 2);
        Y += 16;
        Pdf.Rect(X0, Y, W, 34, Suave, Borde);
        Pdf.Texto(X0 + 8, Y + 5, _obra.Codigo + " · " + _obra.Nombre, 10.5, true, Azul);
        Pdf.Texto(X0 + 8, Y + 19,
                  "Cliente: " + (_obra.Cliente.Length > 0 ? _obra.Cliente : "—") +
                  (_obra.Direccion.Length > 0 ? " · " + _obra.Direccion : ""), 8.5);
        Y += 44;
    }

    /// <summary>
    /// Drawn at a fixed position regardless of Y, centred on 306 (X0 + W/2), using the page number
    /// current when it is called.
    /// </summary>
    public void Pie() =>
        Pdf.Texto(306, 768, $"{_titulo} · {_obra.Codigo} · página {_pagina} · {DateTime.Now:dd-MM-yyyy HH:mm}",
                  7.2, color: Gris, align: 1);

    // Si `alto` no cabe antes de YTope, salta página y reestampa el encabezado.
    public void Espacio(double alto)
    {
        // Any height larger than the usable page, such as Tabla's Espacio(1000), always forces a
        // break.
        if (Y + alto <= YTope) return;
        Pie();
        Pdf.NuevaPagina();
        _pagina++;
        Encabezado();
    }

    // filas: (celdas, negrita, cabecera-de-tramo) — la cabecera se repite en cada página.
    public void Tabla((string Texto, double X, int Align, double Ancho)[] cols,
                      IEnumerable<(string[] Celdas, bool Negrita, bool Seccion)> filas)
    {
        void Cabeza()
        {
            Pdf.Rect(X0, Y, W, 16, Cabecera);
            foreach (var (t, x, a, _) in cols)
                Pdf.Texto(x, Y + 4, t, 7.5, true, Negro, a);
            Y += 18;
        }
        // Reserves room for the 18-point column header plus at least one row, so a header is never
        // left alone at the page bottom.
        Espacio(36);
        Cabeza();
        var n = 0;
        foreach (var (celdas, negrita, seccion) in filas)
        {
            // A row needs 15 points. When it does not fit, the page is forced to break and the
            // column header is redrawn, so every page starts with it.
            if (Y + 15 > YTope) { Espacio(1000); Cabeza(); }
            // Section rows get a blue band and do not advance n. Only the remaining rows stripe,
            // every second one.
            if (seccion)
                Pdf.Rect(X0, Y - 2, W, 14, "#e8f0fa");
            else if (n++ % 2 == 1)
                Pdf.Rect(X0, Y - 2, W, 14, Suave);
            // Extra cells beyond the columns are ignored, and missing cells leave their columns
            // blank.
            for (var i = 0; i < cols.Length && i < celdas.Length; i++)
            {
                var s = celdas[i];
                // Only left-aligned cells are measured and trimmed. Characters are dropped until
                // the text plus "…" fits, but at least three are kept, so a very narrow column can
                // still overflow.
                if (cols[i].Align == 0 && Pdf.Medir(s, 8, negrita) > cols[i].Ancho)   // a la izquierda: corta con «…»
                {
                    while (s.Length > 3 && Pdf.Medir(s + "…", 8, negrita) > cols[i].Ancho)
                        s = s[..^1];
                    s += "…";
                }
                Pdf.Texto(cols[i].X, Y, s, 8, negrita, Negro, cols[i].Align);
            }
            Y += 14;
        }
        Y += 6;
    }

    public void Total(string etiqueta, string valor, bool fuerte = false)
    {
        Espacio(16);
        // The label is right-aligned at 462 and the value at 568, so totals line up under the
        // right-hand columns.
        Pdf.Texto(462, Y, etiqueta, fuerte ? 10 : 9, fuerte, Negro, 2);
        Pdf.Texto(568, Y, valor, fuerte ? 10 : 9, fuerte, Negro, 2);
        Y += fuerte ? 16 : 14;
    }
}

// Presupuesto de la obra: partidas por ítem jerárquico, con subtotales, IVA y totales.
public static class PresupuestoObraPdf
{
    public static string Generar(long obraId)
    {
        var o = ObrasService.ObraPorId(obraId);
        // Construir is evaluated before the path argument, so a missing obra throws there first.
        return Construir(obraId).Guardar(Carpetas.RutaLibre($"Presupuesto {o!.Codigo} {o.Nombre}", ".pdf"));
    }

    public static Pdf Construir(long obraId)
    {
        var o = ObrasService.ObraPorId(obraId) ?? throw new InvalidOperationException("La obra no existe.");
        const string titulo = "PRESUPUESTO";
        var hoja = new HojaObra(o, titulo, $"Fecha {DateTime.Today:dd-MM-yyyy}");
        var ps = ObrasService.Partidas(obraId);

        // Each column is (header, x, align, width). Align 0 is left and 2 is right; the width only
        // matters for left-aligned columns.
        var cols = new[]
        {
            ("Ítem", 44.0, 0, 40.0), ("Descripción", 90.0, 0, 250.0), ("Und", 340.0, 0, 34.0),
            ("Cantidad", 418.0, 2, 0.0), ("P. unitario", 492.0, 2, 0.0), ("Total", 568.0, 2, 0.0),
        };
        // Cada parte (obra principal y adicionales) lleva su propio subtotal.
        IEnumerable<(string[], bool, bool)> Rama(IEnumerable<ObrasService.Partida> l) =>
            l.Select(p => ((string[])[p.Item, new string(' ', ObrasService.NivelItem(p.Item) * 5) + p.Descripcion,
                                         p.Unidad, HojaObra.Num(p.Cantidad), HojaObra.P(p.PrecioUnit), HojaObra.P(p.Total)],
                           p.Item.Trim().Length > 0 && ps.Any(x => x.Item.Trim().StartsWith(p.Item.Trim() + ".",
                                                                   StringComparison.Ordinal)),
                           false));

        // Rama indents descriptions by five spaces per item level. It bolds a row when any partida
        // in ps has an item starting with that item plus ".": "2" is bold if "2.1" exists, but not
        // if only "21" exists.
        var principales = ps.Where(p => !p.Adicional).ToList();
        var adicionales = ps.Where(p => p.Adicional).ToList();
        // The subtotal row is flagged as a section, so it is bold and sits on the blue band. It
        // sums Total over every row of the branch.
        hoja.Tabla(cols, Rama(principales).Append(
            (new[] { "", "Subtotal obra", "", "", "", HojaObra.P(principales.Sum(p => p.Total)) }, true, true)));

        if (adicionales.Count > 0)
        {
            hoja.Espacio(30);
            hoja.Pdf.Texto(HojaObra.X0, hoja.Y, "Obras adicionales", 10, true);
            hoja.Y += 16;
            hoja.Tabla(cols, Rama(adicionales).Append(
                (new[] { "", "Subtotal adicionales", "", "", "", HojaObra.P(adicionales.Sum(p => p.Total)) }, true, true)));
        }

        // IVA y TOTAL — la tasa es la de la empresa; si no hay una válida se usa 19 %.
        double iva;
        using (var cn = Db.Open())
            iva = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");
        if (iva <= 0) iva = 0.19;

        // Net is taken over all partidas, so it equals the two subtotals added together.
        var neto = ps.Sum(p => p.Total);
        // IVA is rounded to whole pesos before it is added. For example, neto 1000003 at 0.19
        // gives 190001 and a TOTAL of $1.190.004.
        var ivaMonto = Math.Round(neto * iva);
        hoja.Y += 4;
        hoja.Total("Neto", HojaObra.P(neto));
        // The rate is stored as a fraction, so 0.19 is printed as "IVA 19 %".
        hoja.Total($"IVA {iva * 100:0} %", HojaObra.P(ivaMonto));
        hoja.Total("TOTAL", HojaObra.P(neto + ivaMonto), true);

        // Bloque de condiciones: plazo, anticipo, retención y observaciones de la obra.
        hoja.Y += 10;
        hoja.Espacio(60);
        var condiciones = new List<string>();
        if (o.Inicio.HasValue && o.Termino.HasValue)
            condiciones.Add($"Plazo: del {o.Inicio:dd-MM-yyyy} al {o.Termino:dd-MM-yyyy} ({(o.Termino.Value - o.Inicio.Value).TotalDays + 1:0} días corridos).");
        if (o.Anticipo > 0)
            condiciones.Add($"Anticipo: {HojaObra.P(o.Anticipo)} (neto), que se descuenta en proporción en cada estado de pago.");
        if (o.RetencionPct > 0)
            condiciones.Add($"Retención: {o.RetencionPct.ToString("0.#", HojaObra.Cl)} % de cada estado de pago, que se devuelve al recibir la obra.");
        condiciones.Add("Valores netos en pesos chilenos; el IVA se agrega al facturar.");
        if (o.Observaciones.Length > 0) condiciones.Add(o.Observaciones);
        foreach (var c in condiciones)
        {
            // Space is checked per line, so the conditions list can continue on a new page. Long
            // lines are not wrapped.
            hoja.Espacio(13);
            hoja.Pdf.Texto(HojaObra.X0, hoja.Y, "· " + c, 8.5, color: HojaObra.Gris);
            hoja.Y += 13;
        }

        // Espacio only stamps the footer on pages it leaves, so the last page needs this call.
        hoja.Pie();
        return hoja.Pdf;
    }
}

// Estado de pago N: avance del período con la cadena anterior / período / acumulado
// y el cálculo neto + IVA.
public static class EstadoPagoPdf
{
    public static string Generar(long obraId, long epId)
    {
        var o = ObrasService.ObraPorId(obraId);
        // Single throws when epId is not among this obra's payment statements.
        var ep = ObrasService.EstadosPago(obraId).Single(e => e.Id == epId);
        return Construir(obraId, epId).Guardar(Carpetas.RutaLibre($"Estado de pago {ep.Numero} {o!.Codigo}", ".pdf"));
    }

    public static Pdf Construir(long obraId, long epId)
    {
        var o = ObrasService.ObraPorId(obraId) ?? throw new InvalidOperationException("La obra no existe.");
        var ep = ObrasService.EstadosPago(obraId).Single(e => e.Id == epId);
        var hoja = new HojaObra(o, $"ESTADO DE PAGO N° {ep.Numero}",
                                $"Avance al {ep.Fecha:dd-MM-yyyy}" + (ep.Estado == "ANULADO" ? " · ANULADO" : ""));

        var cols = new[]
        {
            ("Ítem", 44.0, 0, 34.0), ("Descripción", 80.0, 0, 150.0), ("Und", 236.0, 0, 28.0),
            ("Contrato", 300.0, 2, 0.0), ("P. unit.", 352.0, 2, 0.0), ("Anterior", 400.0, 2, 0.0),
            ("Período", 446.0, 2, 0.0), ("Acum.", 490.0, 2, 0.0), ("%", 516.0, 2, 0.0),
            ("Monto", 568.0, 2, 0.0),
        };
        // A missing percentage prints as "—". Rows are never bold or section rows, so they all
        // alternate stripes.
        hoja.Tabla(cols, ep.Lineas.Select(l => ((string[])[l.Item, l.Descripcion, l.Unidad,
            HojaObra.Num(l.CantidadContrato), HojaObra.P(l.PrecioUnit), HojaObra.Num(l.Anterior),
            HojaObra.Num(l.Periodo), HojaObra.Num(l.Acumulado), l.Pct?.ToString("0", HojaObra.Cl) ?? "—",
            HojaObra.P(l.Monto)], false, false)));

        hoja.Y += 4;
        // Every amount comes precomputed from the statement and is only formatted here. Deductions
        // are printed with a leading minus.
        hoja.Total("Monto del período", HojaObra.P(ep.Monto));
        hoja.Total($"Retención {o.RetencionPct.ToString("0.#", HojaObra.Cl)} %", "-" + HojaObra.P(ep.Retencion));
        if (ep.AnticipoDesc > 0) hoja.Total("Descuento anticipo", "-" + HojaObra.P(ep.AnticipoDesc));
        hoja.Total("Neto a facturar", HojaObra.P(ep.Neto), true);
        hoja.Total("IVA", HojaObra.P(ep.Iva));
        hoja.Total("TOTAL", HojaObra.P(ep.Total), true);
        if (ep.Factura.Length > 0) hoja.Total("Factura", ep.Factura);

        hoja.Y += 30;
        // The signature block needs 70 points: lines at Y + 30 and role labels centred under each
        // 180-point line.
        hoja.Espacio(70);
        foreach (var (x, rol) in new[] { (70.0, "Contratista"), (362.0, "Mandante / ITO") })
        {
            hoja.Pdf.Linea(x, hoja.Y + 30, x + 180, hoja.Y + 30, HojaObra.Negro);
            hoja.Pdf.Texto(x + 90, hoja.Y + 34, rol, 8.5, color: HojaObra.Gris, align: 1);
        }
        hoja.Y += 50;
        hoja.Pie();
        return hoja.Pdf;
    }
}
