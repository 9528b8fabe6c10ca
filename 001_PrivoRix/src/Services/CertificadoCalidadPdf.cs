using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Certificado de calidad de un lote: el documento que la empresa entrega al cliente para acreditar que
/// el lote cumple sus especificaciones.  Reúne los datos del lote (y su orden), agrega por control las
/// inspecciones (mínimo, máximo, promedio, cuántas cumplieron), lista los insumos que consumió y cuántas
/// no conformidades tuvo su orden, abiertas y cerradas, y emite un PDF con la identidad de la empresa.
/// </summary>
public static class CertificadoCalidadPdf
{
    /// <summary>Una línea del certificado: un control y lo que se midió en él.</summary>
    /// <param name="Etapa">La etapa del proceso en que se inspecciona.</param>
    /// <param name="Punto">El control (nombre).</param>
    /// <param name="Especificacion">Cómo se evalúa (p.ej. «350 a 400 °C», «Sí / No»).</param>
    /// <param name="Muestras">Cuántas inspecciones hay.</param>
    /// <param name="Aprobadas">Cuántas cumplieron.</param>
    /// <param name="Minimo">El valor mínimo medido (control de medida).</param>
    /// <param name="Maximo">El valor máximo medido.</param>
    /// <param name="Promedio">El promedio.</param>
    /// <param name="Unidad">La unidad de medida.</param>
    /// <param name="Instrumento">El instrumento con el que se midió (código y nombre).</param>
    /// <param name="InstrumentoVencido">Si su calibración está vencida al emitirse.</param>
    public sealed record Linea(string Etapa, string Punto, string Especificacion, int Muestras,
        int Aprobadas, double? Minimo, double? Maximo, double? Promedio, string Unidad, string Instrumento,
        bool InstrumentoVencido)
    {
        /// <summary>Si todas las muestras cumplieron.</summary>
        public bool Cumple => Muestras > 0 && Aprobadas == Muestras;

        /// <summary>El resultado formateado (rango y promedio).</summary>
        public string Resultado
        {
            get
            {
                if (Muestras == 0) return "—";
                if (Minimo is double min && Maximo is double max)
                {
                    // A spread under 1e-9 counts as one value, so identical readings print once
                    // instead of as "5 a 5".
                    string rango = Math.Abs(min - max) < 1e-9 ? N(min) : $"{N(min)} a {N(max)}";
                    // The average is left out for a single sample because it would only repeat
                    // that sample.
                    string prom = Promedio is double p && Muestras > 1 ? $" (prom. {N(p)})" : "";
                    return $"{rango}{prom}{(Unidad.Length > 0 ? " " + Unidad : "")}";
                }
                // Yes/No controls, and measured controls with no numeric value recorded, report a
                // count of passes instead of a range.
                return $"{Aprobadas} de {Muestras} conformes";
            }
        }

        /// <summary>
        /// Numbers use Chilean formatting, so 1234.5 prints as "1.234,5" and at most three decimals
        /// appear.
        /// </summary>
        private static string N(double v) => v.ToString("#,##0.###", Cl);
    }

    /// <summary>Los datos del certificado.</summary>
    /// <param name="Lote">El lote.</param>
    /// <param name="Empresa">La empresa que lo emite.</param>
    /// <param name="RutEmpresa">Su RUT.</param>
    /// <param name="Cliente">El cliente (o vacío si no lo hay).</param>
    /// <param name="Lineas">Los controles del lote.</param>
    /// <param name="Insumos">Los lotes de insumo que consumió.</param>
    /// <param name="NcAbiertas">No conformidades abiertas de la orden del lote.</param>
    /// <param name="NcCerradas">No conformidades cerradas.</param>
    public sealed record Datos(LotesService.Lote Lote, string Empresa, string RutEmpresa, string Cliente,
        IReadOnlyList<Linea> Lineas, IReadOnlyList<string> Insumos, int NcAbiertas, int NcCerradas)
    {
        /// <summary>Si no se le hizo control ninguno.</summary>
        public bool SinInspecciones => Lineas.All(l => l.Muestras == 0);

        /// <summary>Si todo lo controlado cumple y no hay NC abiertas.</summary>
        public bool Conforme => !SinInspecciones && Lineas.Where(l => l.Muestras > 0).All(l => l.Cumple)
                                && NcAbiertas == 0;

        /// <summary>El dictamen del certificado.</summary>
        public string Dictamen => SinInspecciones ? "SIN INSPECCIONES REGISTRADAS"
            : Conforme ? "CONFORME" : "CON OBSERVACIONES";
    }

    private static readonly System.Globalization.CultureInfo Cl =
        System.Globalization.CultureInfo.GetCultureInfo("es-CL");
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Reúne los datos de un lote.</summary>
    /// <param name="loteId">El lote.</param>
    /// <returns>Los datos, o <c>null</c> si el lote no existe o es de insumo.</returns>
    public static Datos? Reunir(long loteId)
    {
        using var cn = Data.Db.Open();
        LotesService.Lote? lote = LotesService.PorId(cn, loteId);
        // Input lots never get a certificate; callers receive null, the same as for a lot that
        // does not exist.
        if (lote is null || lote.EsInsumo) return null;

        var cfg = Data.Db.Query(cn, "SELECT nombre, rut FROM config_empresa WHERE id = 1").FirstOrDefault();

        // Los controles de la orden, agrupados por control.
        var lineas = new List<Linea>();
        // A lot with no production order keeps these at zero and has no lines, so its verdict is
        // "SIN INSPECCIONES REGISTRADAS".
        int ncAb = 0, ncCe = 0;
        if (lote.OrdenId is long oid)
        {
            Dictionary<long, InstrumentosService.Instrumento> instr = InstrumentosService.Lista(false)
                .ToDictionary(i => i.Id);
            var grupos = Data.Db.Query(cn,
                @"SELECT i.punto_id, i.valor, i.aprobado, p.nombre, p.tipo, p.unidad, p.minimo, p.maximo, p.instrumento_id, IFNULL(e.nombre,'') AS etapa, IFNULL(e.orden,0) AS eorden
                                               FROM fabrica_inspecciones i JOIN fabrica_calidad_puntos p ON p.id = i.punto_id LEFT JOIN fabrica_etapas e ON e.id = p.etapa_id
                                              WHERE i.orden_id = $o ORDER BY e.orden, p.nombre",
                ("$o", oid)).GroupBy(r => Convert.ToInt64(r["punto_id"]));
            // GroupBy keeps groups in order of first appearance, so the stage and name ordering
            // from the SQL carries through to the table.
            foreach (IGrouping<long, Dictionary<string, object?>> g in grupos)
            {
                // Every row in a group shares the same control columns, so the first row supplies
                // name, type, limits and instrument.
                Dictionary<string, object?> p = g.First();
                double? min = p["minimo"] is null ? null : Convert.ToDouble(p["minimo"]);
                double? max = p["maximo"] is null ? null : Convert.ToDouble(p["maximo"]);
                string unidad = Convert.ToString(p["unidad"]) ?? "";
                bool medida = Convert.ToString(p["tipo"]) == "MEDIDA";
                string spec = medida
                    ? (min is double vmin && max is double vmax ? $"{vmin.ToString("#,##0.###", Cl)} a {vmax.ToString("#,##0.###", Cl)} {unidad}".Trim()
                      : min is double vmn ? ("mínimo " + vmn.ToString("#,##0.###", Cl) + " " + unidad).Trim()
                      : max is double vmx ? ("máximo " + vmx.ToString("#,##0.###", Cl) + " " + unidad).Trim() : "")
                    : "Sí / No";
                // Inspections with a null value still count in Muestras and Aprobadas but are left
                // out of min, max and average.
                var vals = g.Where(r => r["valor"] is not null).Select(r => Convert.ToDouble(r["valor"])).ToList();
                Object? iid = p["instrumento_id"];
                // An instrument id missing from the dictionary gives an empty instrument column
                // and is not marked as expired.
                InstrumentosService.Instrumento? inst = iid is not null && instr.TryGetValue(Convert.ToInt64(iid), out InstrumentosService.Instrumento? desde) ? desde : null;
                lineas.Add(new Linea(Convert.ToString(p["etapa"]) ?? "", Convert.ToString(p["nombre"]) ?? "",
                    spec, g.Count(), g.Count(r => Convert.ToInt64(r["aprobado"]) == 1),
                    medida && vals.Count > 0 ? vals.Min() : null, medida && vals.Count > 0 ? vals.Max() : null,
                    medida && vals.Count > 0 ? Math.Round(vals.Average(), 3) : null,
                    medida ? unidad : "", inst is null ? "" : (inst.Codigo + " " + inst.Nombre).Trim(),
                    inst?.Vencido ?? false));
            }
            // Only the ABIERTA and CERRADA states are counted, so rows in any other state appear
            // in neither total.
            ncAb = (int)Data.Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_no_conformidades WHERE orden_id = $o AND estado = 'ABIERTA'", ("$o", oid));
            ncCe = (int)Data.Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_no_conformidades WHERE orden_id = $o AND estado = 'CERRADA'", ("$o", oid));
        }

        // Each entry reads "insumo: lote código" and is printed as given in the traceability list.
        var insumos = LotesService.ConsumosDe(lote.Id).Select(c => c.Insumo + ": lote " + c.Codigo).ToList();
        return new Datos(lote, Convert.ToString(cfg?["nombre"]) ?? "", Convert.ToString(cfg?["rut"]) ?? "",
            lote.Cliente is { Length: > 0 } c && c != "Local (stock propio)" ? c : "", lineas, insumos, ncAb, ncCe);
    }

    /// <summary>Emite el PDF del certificado.</summary>
    /// <param name="loteId">El lote.</param>
    /// <param name="carpeta">La carpeta de salida.</param>
    /// <param name="destinatario">A quién se dirige el certificado (si es vacío, el cliente del lote).</param>
    /// <returns>La ruta del PDF, o <c>null</c> si no se puede emitir.</returns>
    public static string? Guardar(long loteId, string carpeta, string destinatario = "")
    {
        Datos? d = Reunir(loteId);
        if (d is null) return null;
        Pdf pdf = Construir(d, destinatario);
        Directory.CreateDirectory(carpeta);
        string path = Path.Combine(carpeta, $"Certificado de calidad lote {d.Lote.Codigo}.pdf");
        pdf.Guardar(path);
        return path;
    }

    /// <summary>Arma el PDF con los datos reunidos.</summary>
    /// <param name="d">Los datos.</param>
    /// <param name="destinatario">A quién se dirige.</param>
    /// <returns>El PDF sin guardar.</returns>
    public static Pdf Construir(Datos d, string destinatario = "")
    {
        var pdf = new Pdf();
        double y = 40;
        pdf.Texto(40, y, d.Empresa, 13, true); y += 16;
        if (d.RutEmpresa.Length > 0) { pdf.Texto(40, y, "RUT " + d.RutEmpresa, 9.5, false, "#5A6A80"); y += 14; }
        y += 6;
        pdf.Texto(40, y, "CERTIFICADO DE CALIDAD", 17, true, "#164F9F"); y += 22;
        pdf.Texto(40, y, $"Emitido el {DateTime.Today:dd-MM-yyyy}", 9.5, false, "#5A6A80"); y += 18;

        // Datos del lote.
        LotesService.Lote lote = d.Lote;
        var filas = new List<(string, string)> { ("Producto", lote.Producto), ("Lote", lote.Codigo) };
        filas.Add(("Cantidad", (lote.Cantidad.ToString("#,##0.###", Cl) + " " + lote.Unidad).Trim()));
        filas.Add(("Fecha de elaboración", lote.Fecha.ToString("dd-MM-yyyy")));
        if (lote.Vencimiento is { } v) filas.Add(("Vence", v.ToString("dd-MM-yyyy")));
        if (lote.Numero is { } n) filas.Add(("Orden de producción", $"N° {n}"));
        // A recipient that is not blank after trimming replaces the lot's client in the Cliente
        // row.
        string dest = destinatario.Trim().Length > 0 ? destinatario.Trim() : d.Cliente;
        if (dest.Length > 0) filas.Add(("Cliente", dest));
        // The box height is 16 points per row plus 12 of padding, so five rows give a 92-point
        // box.
        pdf.Rect(40, y, 532, filas.Count * 16 + 12, "#F4F6FA", "#D5DBE5", 0.8, 6, 6, 6, 6);
        double fy = y + 8;
        foreach ((string label, string valor) in filas)
        {
            pdf.Texto(52, fy, label, 9.5, false, "#5A6A80");
            pdf.Texto(190, fy, valor, 10, true);
            fy += 16;
        }
        // This steps past the box plus a 14-point gap, so five rows move y by 106.
        y += filas.Count * 16 + 26;

        // Resultados de los controles.
        pdf.Texto(40, y, "Resultados de los controles", 11.5, true); y += 18;
        // These are the left edges of the five columns in points; the table spans 532 points from
        // x 40 to x 572.
        double[] col = { 40, 135, 285, 385, 505 };
        // The header is a local function so it can be drawn again at the top of each new page, and
        // it moves the shared y down by 20.
        void Encabezado()
        {
            pdf.Rect(40, y - 3, 532, 18, "#164F9F", null, 0, 3, 3, 3, 3);
            string[] h = { "Etapa", "Control", "Especificación", "Resultado", "Cumple" };
            for (int i = 0; i < h.Length; i++) pdf.Texto(col[i] + 4, y, h[i], 9, true, "#FFFFFF");
            y += 20;
        }
        Encabezado();
        if (d.Lineas.Count == 0)
        {
            pdf.Texto(44, y, "La orden no tiene inspecciones registradas.", 9.5, false, "#5A6A80"); y += 16;
        }
        int z = 0;
        foreach (Linea l in d.Lineas)
        {
            // The instrument and any expired-calibration warning are appended to the control name,
            // so they wrap inside the Control column.
            var pt = pdf.Envolver(l.Punto + (l.Instrumento.Length > 0 ? " · " + l.Instrumento + (l.InstrumentoVencido ? " (calibración vencida)" : "") : ""), col[2] - col[1] - 5, 8.8);
            var et = pdf.Envolver(l.Etapa, col[1] - col[0] - 7, 8.8);
            var sp = pdf.Envolver(l.Especificacion, col[3] - col[2] - 5, 8.8);
            // A row's height follows its tallest wrapped column at 11 points per line plus 5, with
            // a floor of 16, so three lines give 38.
            int alto = Math.Max(16, Math.Max(pt.Count, Math.Max(et.Count, sp.Count)) * 11 + 5);
            // 842 points is the A4 page height; rows stop 190 points above the bottom, and a new
            // page starts with the header repeated.
            if (y + alto > 842 - 190) { pdf.NuevaPagina(); y = 40; Encabezado(); }
            // Every second data row gets a light background band so rows are easier to tell apart.
            if (z++ % 2 == 1) pdf.Rect(40, y - 3, 532, alto, "#F7F8FB", null, 0, 0, 0, 0, 0);
            double yl = y;
            foreach (string a in et) { pdf.Texto(col[0] + 4, yl, a, 8.8); yl += 11; }
            yl = y;
            foreach (string a in pt) { pdf.Texto(col[1] + 4, yl, a, 8.8); yl += 11; }
            yl = y;
            foreach (string a in sp) { pdf.Texto(col[2] + 4, yl, a, 8.8); yl += 11; }
            // The result and the verdict are drawn on the row's first line only.
            pdf.Texto(col[3] + 4, y, l.Resultado, 8.8);
            pdf.Texto(col[4] + 4, y, l.Muestras == 0 ? "—" : l.Cumple ? "Sí" : "No", 9, true,
                l.Muestras == 0 ? "#5A6A80" : l.Cumple ? "#107C10" : "#C50F1F");
            y += alto;
        }
        y += 10;

        // Insumos consumidos.
        if (d.Insumos.Count > 0)
        {
            // The traceability block starts a new page if less than 250 points remain, and it
            // lists at most 18 input lots.
            if (y > 842 - 250) { pdf.NuevaPagina(); y = 40; }
            pdf.Texto(40, y, "Trazabilidad: lotes de insumo usados", 11, true); y += 16;
            foreach (string i in d.Insumos.Take(18))
            {
                pdf.Texto(48, y, "• " + i, 9); y += 13;
            }
            y += 8;
        }

        // No conformidades.
        if (d.NcAbiertas + d.NcCerradas > 0)
        {
            // The text turns red only when there are open nonconformities; a lot with only closed
            // ones is shown in grey.
            pdf.Texto(40, y, $"No conformidades de la orden: {d.NcCerradas} cerrada(s), {d.NcAbiertas} abierta(s).",
                9.5, false, d.NcAbiertas > 0 ? "#C50F1F" : "#5A6A80");
            y += 16;
        }

        // Dictamen y firmas.
        if (y > 842 - 200) { pdf.NuevaPagina(); y = 40; }
        y += 6;
        // The colour follows the verdict: green for conforme, grey for no inspections, red for con
        // observaciones.
        string colD = d.Conforme ? "#107C10" : d.SinInspecciones ? "#5A6A80" : "#C50F1F";
        pdf.Rect(40, y, 532, 40, "#FFFFFF", colD, 1.4, 6, 6, 6, 6);
        pdf.Texto(54, y + 8, "Dictamen", 9.5, false, "#5A6A80");
        pdf.Texto(54, y + 20, d.Dictamen, 13, true, colD);
        y += 56;
        // The certifying statement is printed only for a conforming lot; any other verdict gets
        // the statement that results are reported as recorded.
        foreach (string linea in pdf.Envolver(d.Conforme
            ? "Se certifica que el lote indicado fue elaborado y controlado según los procedimientos de la empresa, y que los resultados de sus controles cumplen con lo especificado."
            : "Los resultados registrados se informan tal cual; ver los controles marcados y las no conformidades de la orden.", 532, 9.5))
        {
            pdf.Texto(40, y, linea, 9.5); y += 13;
        }
        y += 44;
        // The signature line is drawn on the right, from x 352 to the 572 margin, with the
        // officer's title below it.
        pdf.Linea(352, y, 572, y, "#5A6A80", 0.8);
        pdf.Texto(352, y + 5, "Responsable de calidad", 9, false, "#5A6A80");
        return pdf;
    }
}
