using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace PrivoRix.Services;

/// <summary>Una hoja de la planilla: su nombre, los encabezados, las filas y, si se dan, los anchos de columna.</summary>
public record HojaXlsx(string Nombre, IReadOnlyList<string> Encabezados,
    IEnumerable<IReadOnlyList<object?>> Filas, IReadOnlyList<double>? Anchos = null);

/// <summary>
/// Escribe planillas .xlsx (Office Open XML) sin bibliotecas de terceros: los números quedan como
/// números, el resto como texto, y la primera fila de cada hoja en negrita.
/// </summary>
public static class Xlsx
{
    /// <summary>Una planilla de una sola hoja.</summary>
    public static void Guardar(string ruta, string hoja, IReadOnlyList<string> encabezados,
        IEnumerable<IReadOnlyList<object?>> filas, IReadOnlyList<double>? anchos = null) =>
        GuardarLibro(ruta, new HojaXlsx(hoja, encabezados, filas, anchos));

    /// <summary>Una planilla con una hoja por cada una dada, en ese orden.</summary>
    public static void GuardarLibro(string ruta, params HojaXlsx[] hojas)
    {
        var dir = Path.GetDirectoryName(ruta);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var nombres = NombresHojas(hojas);
        using var fs = new FileStream(ruta, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create);

        var tipos = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
            "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
        for (int i = 1; i <= hojas.Length; i++)
            tipos.Append($"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
        tipos.Append("</Types>");
        Escribir(zip, "[Content_Types].xml", tipos.ToString());

        Escribir(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
            "</Relationships>");

        var libro = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
        var rels = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
        for (int i = 1; i <= hojas.Length; i++)
        {
            libro.Append($"<sheet name=\"{SecurityElement.Escape(nombres[i - 1])}\" sheetId=\"{i}\" r:id=\"rId{i}\"/>");
            rels.Append($"<Relationship Id=\"rId{i}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{i}.xml\"/>");
        }
        libro.Append("</sheets></workbook>");
        rels.Append($"<Relationship Id=\"rId{hojas.Length + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>");
        rels.Append("</Relationships>");
        Escribir(zip, "xl/workbook.xml", libro.ToString());
        Escribir(zip, "xl/_rels/workbook.xml.rels", rels.ToString());

        // Estilo 0: normal; estilo 1: negrita (los encabezados).
        Escribir(zip, "xl/styles.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
            "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
            "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
            "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
            "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
            "<cellXfs count=\"2\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
            "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs>" +
            "</styleSheet>");

        for (int i = 0; i < hojas.Length; i++)
            Escribir(zip, $"xl/worksheets/sheet{i + 1}.xml", Hoja(hojas[i]));
    }

    private static string Hoja(HojaXlsx h)
    {
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
        if (h.Anchos is { Count: > 0 } anchos)
        {
            sb.Append("<cols>");
            for (int c = 0; c < anchos.Count; c++)
                sb.Append($"<col min=\"{c + 1}\" max=\"{c + 1}\" width=\"{anchos[c].ToString(CultureInfo.InvariantCulture)}\" customWidth=\"1\"/>");
            sb.Append("</cols>");
        }
        sb.Append("<sheetData>");
        int fila = 1;
        Fila(sb, fila++, h.Encabezados.Cast<object?>().ToList(), 1);
        foreach (var f in h.Filas) Fila(sb, fila++, f, 0);
        sb.Append("</sheetData></worksheet>");
        return sb.ToString();
    }

    private static void Fila(StringBuilder sb, int fila, IReadOnlyList<object?> celdas, int estilo)
    {
        sb.Append($"<row r=\"{fila}\">");
        for (int c = 0; c < celdas.Count; c++)
        {
            string refCelda = Columna(c) + fila;
            string s = estilo > 0 ? $" s=\"{estilo}\"" : "";
            switch (celdas[c])
            {
                case null: break;
                case double d when !double.IsNaN(d) && !double.IsInfinity(d):
                    sb.Append($"<c r=\"{refCelda}\"{s}><v>{d.ToString("R", CultureInfo.InvariantCulture)}</v></c>"); break;
                case float or decimal or int or long or short or byte or uint or ulong:
                    sb.Append($"<c r=\"{refCelda}\"{s}><v>{Convert.ToString(celdas[c], CultureInfo.InvariantCulture)}</v></c>"); break;
                case bool b:
                    sb.Append($"<c r=\"{refCelda}\"{s} t=\"b\"><v>{(b ? 1 : 0)}</v></c>"); break;
                case DateTime dt:
                    Texto(sb, refCelda, s, dt.ToString(dt.TimeOfDay == TimeSpan.Zero ? "dd-MM-yyyy" : "dd-MM-yyyy HH:mm")); break;
                default:
                    Texto(sb, refCelda, s, Convert.ToString(celdas[c], CultureInfo.InvariantCulture) ?? ""); break;
            }
        }
        sb.Append("</row>");
    }

    private static void Texto(StringBuilder sb, string refCelda, string s, string texto)
    {
        if (texto.Length == 0) return;
        // Se quitan los caracteres de control que el XML no admite.
        var limpio = new string(texto.Where(ch => ch == '\t' || ch == '\n' || ch == '\r' || ch >= ' ').ToArray());
        sb.Append($"<c r=\"{refCelda}\"{s} t=\"inlineStr\"><is><t xml:space=\"preserve\">{SecurityElement.Escape(limpio)}</t></is></c>");
    }

    /// <summary>La letra de la columna: 0 → A, 25 → Z, 26 → AA.</summary>
    private static string Columna(int i)
    {
        var s = "";
        for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s;
        return s;
    }

    /// <summary>Excel pide nombres de hoja de hasta 31 caracteres, sin []:*?/\ y sin repetir.</summary>
    private static List<string> NombresHojas(HojaXlsx[] hojas)
    {
        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var l = new List<string>();
        foreach (var h in hojas)
        {
            var n = new string((h.Nombre ?? "").Select(ch => "[]:*?/\\".Contains(ch) ? ' ' : ch).ToArray()).Trim();
            if (n.Length == 0) n = "Hoja" + (l.Count + 1);
            if (n.Length > 31) n = n[..31];
            var b = n;
            for (int k = 2; !usados.Add(n); k++) n = (b.Length > 28 ? b[..28] : b) + " " + k;
            l.Add(n);
        }
        return l;
    }

    private static void Escribir(ZipArchive zip, string nombre, string contenido)
    {
        using var w = new StreamWriter(zip.CreateEntry(nombre, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        w.Write(contenido);
    }
}
