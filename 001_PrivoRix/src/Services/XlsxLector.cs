using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace PrivoRix.Services;

/// <summary>
/// Lee Excel <b>.xlsx</b> directamente por su XML interno (es un ZIP con XMLs), sin librerías
/// externas. <b>Texto literal, sin supuestos:</b> cada celda se entrega tal cual está en el
/// archivo. Sin preencabezados que saltar a ciegas.
/// </summary>
public static class XlsxLector
{
    // Límites del formato .xlsx: 1.048.576 filas y 16.384 columnas (A..XFD).
    private const int MaxFilas = 1048576;
    private const int MaxColumnas = 16384;
    /// <summary>Lee un archivo (.xlsx o CSV) y devuelve <b>una hoja por pestaña</b> con sus filas.</summary>
    public static List<Hoja> Leer(string ruta)
    {
        string ext = Path.GetExtension(ruta).ToLowerInvariant();
        if (ext == ".csv" || ext == ".txt")
        {
            var filas = LeerCsv(File.ReadAllText(ruta));
            return new List<Hoja> { new(Path.GetFileNameWithoutExtension(ruta), filas) };
        }
        using var fs = File.OpenRead(ruta);
        return LeerXlsx(fs);
    }

    /// <summary>
    /// Lee un Excel desde un stream y trae <b>todas las pestañas</b> (hojas), con sus filas.
    /// </summary>
    public static List<Hoja> LeerXlsx(Stream datos)
    {
        ZipArchive zip;
        try
        {
            // leaveOpen keeps the caller's stream alive; Leer disposes its own file stream
            // separately.
            zip = new ZipArchive(datos, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException)
        {
            throw new FormatException("El archivo no es un Excel .xlsx (si es .xls antiguo, ábrelo en Excel y guárdalo como .xlsx o .csv).");
        }
        using (zip)
        {
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XNamespace rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            XNamespace pkg = "http://schemas.openxmlformats.org/package/2006/relationships";

            var workbook = CargarXml(zip, "xl/workbook.xml") ?? throw new FormatException("El Excel no trae su libro (xl/workbook.xml).");
            var rels = CargarXml(zip, "xl/_rels/workbook.xml.rels");
            var relaciones = rels?.Root?.Elements(pkg + "Relationship")
                .ToDictionary(e => (string?)e.Attribute("Id") ?? "", e => (string?)e.Attribute("Target") ?? "")
                ?? new Dictionary<string, string>();

            // Textos compartidos (uno por índice)
            var sst = CargarXml(zip, "xl/sharedStrings.xml");
            var shared = sst?.Root?.Elements(ns + "si")
                .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value)))
                .ToList() ?? new List<string>();

            var hojas = new List<Hoja>();
            var sheets = workbook.Root!.Element(ns + "sheets")?.Elements(ns + "sheet") ?? Enumerable.Empty<XElement>();
            foreach (var sh in sheets)
            {
                string nombre = (string?)sh.Attribute("name") ?? "Hoja";
                string rid = (string?)sh.Attribute(rel + "id") ?? "";
                // Without a matching relationship, the sheet file is guessed from its position in
                // the workbook (first sheet → sheet1.xml).
                string target = relaciones.TryGetValue(rid, out var t) ? t : $"worksheets/sheet{hojas.Count + 1}.xml";
                // La ruta viene relativa a xl/
                string ruta = target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;
                var xml = CargarXml(zip, ruta);
                // A sheet whose file is missing is skipped, so the result can hold fewer sheets
                // than the workbook lists.
                if (xml == null) continue;  // hoja vacía o sin archivo

                var filas = new List<List<string>>();
                foreach (var rowEl in xml.Root!.Descendants(ns + "row"))
                {
                    var celdas = new List<string>();
                    foreach (var c in rowEl.Elements(ns + "c"))
                    {
                        // Excel OMITE las celdas vacías del XML. Se expande por su referencia
                        // (r="B3" → columna B) para rellenar el hueco con "" y no correr los datos.
                        int idx = Columna((string?)c.Attribute("r") ?? "");
                        // A cell without a readable reference (missing "r", lowercase, or past
                        // column XFD) goes right after the previous one, so it never opens a gap.
                        if (idx < 0) idx = celdas.Count;
                        while (celdas.Count < idx) celdas.Add("");

                        string type = (string?)c.Attribute("t") ?? "";
                        string raw = (string?)c.Element(ns + "v") ?? "";
                        string valor = type switch
                        {
                            "s" => int.TryParse(raw, out int i) && i >= 0 && i < shared.Count ? shared[i] : "",
                            "inlineStr" => string.Concat(c.Descendants(ns + "t").Select(t => t.Value)),
                            "b" => raw == "1" ? "VERDADERO" : "FALSO",
                            _ => raw,
                        };
                        celdas.Add(valor.Trim());
                    }
                    // Respeta la fila original: si hay filas vacías, se alinean por su número
                    // de fila para no correr los datos.
                    int fila = rowEl.Attribute("r") is { } ar ? (int)ar : filas.Count + 1;
                    // An out-of-range or missing row number falls back to the next position;
                    // otherwise a bogus "r" could pad millions of empty rows.
                    if (fila < 1 || fila > MaxFilas) fila = filas.Count + 1;
                    while (filas.Count < fila - 1) filas.Add(new System.Collections.Generic.List<string>());
                    filas.Add(celdas);
                }
                hojas.Add(new Hoja(nombre, filas));
            }
            return hojas;
        }
    }

    /// <summary>"B3" → índice de columna (A=0, B=1…). Si no parsea, -1.</summary>
    private static int Columna(string referencia)
    {
        int col = 0; bool ok = false;
        foreach (char ch in referencia)
        {
            if (ch < 'A' || ch > 'Z') break;
            col = col * 26 + (ch - 'A' + 1);
            // Stops before overflow on long letter runs: "XFD" is 24*676+6*26+4 = 16384, anything
            // larger is rejected.
            if (col > MaxColumnas) return -1;
            ok = true;
        }
        // "B3" reads B as 2, then stops at the digit; minus one gives index 1. A reference
        // starting with a digit gives -1.
        return ok ? col - 1 : -1;
    }

    /// <summary>CSV: separador (; , o tab, elegido por la primera línea) y comillas.</summary>
    public static List<List<string>> LeerCsv(string texto)
    {
        // Drops a UTF-8 byte order mark left in the text so it does not stick to the first cell.
        texto = texto.TrimStart('\uFEFF');
        string primera = texto.Split('\n').FirstOrDefault() ?? "";
        // Whichever of ; tab , appears most in the first line wins; on a tie or none at all the
        // first listed, ';', is chosen.
        char sep = new[] { ';', '\t', ',' }.OrderByDescending(c => primera.Count(x => x == c)).First();
        var filas = new List<List<string>>();
        var actual = new List<string>();
        var celda = new StringBuilder();
        bool comillas = false;
        for (int i = 0; i < texto.Length; i++)
        {
            char ch = texto[i];
            if (comillas)
            {
                // Inside quotes a doubled quote is a literal quote; a single one closes the quoted
                // section and the rest of the cell is still appended.
                if (ch == '"' && i + 1 < texto.Length && texto[i + 1] == '"') { celda.Append('"'); i++; }
                else if (ch == '"') comillas = false;
                else celda.Append(ch);
                continue;
            }
            if (ch == '"') comillas = true;
            else if (ch == sep) { actual.Add(celda.ToString().Trim()); celda.Clear(); }
            else if (ch == '\n') { actual.Add(celda.ToString().Trim()); celda.Clear(); filas.Add(actual); actual = new List<string>(); }
            else if (ch != '\r') celda.Append(ch);
        }
        // A last line with no trailing newline is still kept; a trailing newline leaves no extra
        // empty row.
        if (celda.Length > 0 || actual.Count > 0) { actual.Add(celda.ToString().Trim()); filas.Add(actual); }
        return filas;
    }

    public static double? Numero(string s)
    {
        // Spaces are removed so "1 234" parses as 1234.
        s = (s ?? "").Trim().Replace(" ", "");
        if (s.Length == 0) return null;
        // Any comma sends the text to the branch below, where "1,234.56" and "1.234,56" both
        // give 1234.56.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && !s.Contains(',')) return d;
        // "1.234,56" o "1,234.56"
        string n = s.Contains(',')
            ? (s.LastIndexOf('.') > s.LastIndexOf(',') ? s.Replace(",", "") : s.Replace(".", "").Replace(',', '.'))
            : s;
        return double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    private static XDocument? CargarXml(ZipArchive zip, string nombre)
    {
        var e = zip.GetEntry(nombre);
        if (e == null) return null;
        using var st = e.Open();
        return XDocument.Load(st);
    }

    /// <summary>Una pestaña del Excel: su nombre y sus filas tal como están (texto literal).</summary>
    public sealed record Hoja(string Nombre, List<List<string>> Filas);
}
