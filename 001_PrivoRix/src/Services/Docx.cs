using System.IO.Compression;
using System.Security;
using System.Text;

namespace PrivoRix.Services;

/// <summary>Guarda un <see cref="Documento"/> como archivo de Word (.docx): un paquete zip con el
/// texto en word/document.xml, cada bloque como un párrafo o una tabla.</summary>
public static class Docx
{
    /// <summary>Escribe el documento en <paramref name="ruta"/>; devuelve null si salió bien, o el error.</summary>
    public static string? Guardar(Documento doc, string ruta)
    {
        try
        {
            using var fs = File.Create(ruta);
            using var zip = new ZipArchive(fs, ZipArchiveMode.Create);
            Escribir(zip, "[Content_Types].xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>" +
                "</Types>");
            Escribir(zip, "_rels/.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>" +
                "</Relationships>");
            Escribir(zip, "word/document.xml", Cuerpo(doc));
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    private static void Escribir(ZipArchive zip, string nombre, string xml)
    {
        using var w = new StreamWriter(zip.CreateEntry(nombre).Open(), new UTF8Encoding(false));
        w.Write(xml);
    }

    private static string Cuerpo(Documento doc)
    {
        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>")
          .Append("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>");
        foreach (var b in doc.Bloques)
        {
            switch (b.Tipo)
            {
                case TipoBloque.Titulo: Parrafo(sb, b.Texto, negrita: true, tamano: 32); break;
                case TipoBloque.Subtitulo: Parrafo(sb, b.Texto, negrita: false, tamano: 26); break;
                case TipoBloque.Seccion: Parrafo(sb, b.Texto, negrita: true, tamano: 24); break;
                case TipoBloque.Vineta: Parrafo(sb, "• " + b.Texto); break;
                case TipoBloque.Campo: Parrafo(sb, $"{b.Texto}: {(b.Extra.Length > 0 ? b.Extra : "—")}"); break;
                case TipoBloque.Nota: Parrafo(sb, b.Texto, cursiva: true); break;
                case TipoBloque.Espacio: Parrafo(sb, ""); break;
                case TipoBloque.Tabla:
                    sb.Append("<w:tbl><w:tblPr><w:tblBorders>")
                      .Append("<w:top w:val=\"single\" w:sz=\"4\"/><w:bottom w:val=\"single\" w:sz=\"4\"/>")
                      .Append("<w:insideH w:val=\"single\" w:sz=\"4\"/><w:insideV w:val=\"single\" w:sz=\"4\"/>")
                      .Append("</w:tblBorders></w:tblPr>");
                    Fila(sb, b.Encabezados, negrita: true);
                    foreach (var f in b.Filas) Fila(sb, f, negrita: false);
                    sb.Append("</w:tbl>");
                    if (b.Filas.Count == 0) Parrafo(sb, "(sin registros)");
                    break;
                default: Parrafo(sb, b.Texto); break;
            }
        }
        sb.Append("</w:body></w:document>");
        return sb.ToString();
    }

    private static void Fila(StringBuilder sb, string[] celdas, bool negrita)
    {
        sb.Append("<w:tr>");
        foreach (var c in celdas)
        {
            sb.Append("<w:tc>");
            Parrafo(sb, c, negrita);
            sb.Append("</w:tc>");
        }
        sb.Append("</w:tr>");
    }

    private static void Parrafo(StringBuilder sb, string texto, bool negrita = false, bool cursiva = false, int tamano = 0)
    {
        sb.Append("<w:p><w:r>");
        if (negrita || cursiva || tamano > 0)
        {
            sb.Append("<w:rPr>");
            if (negrita) sb.Append("<w:b/>");
            if (cursiva) sb.Append("<w:i/>");
            if (tamano > 0) sb.Append($"<w:sz w:val=\"{tamano}\"/>");
            sb.Append("</w:rPr>");
        }
        sb.Append("<w:t xml:space=\"preserve\">").Append(SecurityElement.Escape(texto)).Append("</w:t></w:r></w:p>");
    }
}
