/*
 * Collects a document as an ordered list of typed blocks and renders it as plain text. Each fluent
 * method appends one block and returns the same instance, so calls chain. ATexto then walks the
 * blocks in insertion order and formats each one by its type.
 */
using System.Text;

namespace PrivoRix.Services;

public record Bloque(TipoBloque Tipo, string Texto = "", string Extra = "")
{
    public string[] Encabezados { get; init; } = Array.Empty<string>();
    public List<string[]> Filas { get; init; } = new();
}

/// <summary>
/// Constructor fluido del documento.
/// </summary>
public class Documento
{
    public string Titulo { get; init; } = "";
    public List<Bloque> Bloques { get; } = new();

    public Documento Add(TipoBloque tipo, string texto = "", string extra = "")
    {
        Bloques.Add(new Bloque(tipo, texto, extra));
        return this;
    }

    public Documento Seccion(string t) => Add(TipoBloque.Seccion, t);
    public Documento P(string t) => Add(TipoBloque.Parrafo, t);
    public Documento Vineta(string t) => Add(TipoBloque.Vineta, t);
    public Documento Campo(string etiqueta, string valor) => Add(TipoBloque.Campo, etiqueta, valor);
    public Documento Nota(string t) => Add(TipoBloque.Nota, t);
    public Documento Espacio() => Add(TipoBloque.Espacio);

    /// <summary>
    /// Stores the header array and row list as given. Every row must have exactly as many cells as
    /// there are headers, because rendering looks up each cell's width by its header index.
    /// </summary>
    public Documento Tabla(string[] encabezados, List<string[]> filas)
    {
        Bloques.Add(new Bloque(TipoBloque.Tabla) { Encabezados = encabezados, Filas = filas });
        return this;
    }

    /// <summary>Renderiza el documento como texto plano.</summary>
    public string ATexto()
    {
        var sb = new StringBuilder();
        foreach (var b in Bloques)
        {
            switch (b.Tipo)
            {
                case TipoBloque.Titulo:
                    sb.AppendLine(b.Texto.ToUpperInvariant());
                    sb.AppendLine(new string('=', 66));
                    break;
                case TipoBloque.Subtitulo:
                    sb.AppendLine(b.Texto); sb.AppendLine(); break;
                case TipoBloque.Seccion:
                    sb.AppendLine(); sb.AppendLine(b.Texto); sb.AppendLine(new string('-', 66)); break;
                case TipoBloque.Parrafo:
                    sb.AppendLine(b.Texto); break;
                case TipoBloque.Vineta:
                    sb.AppendLine("  · " + b.Texto); break;
                case TipoBloque.Campo:
                    // The label is left-aligned in 26 characters, and an empty value prints as an
                    // em dash. For example, Campo("RUT", "") renders as two spaces, "RUT" padded
                    // to 26 characters, then ": —".
                    sb.AppendLine($"  {b.Texto,-26}: {(b.Extra.Length > 0 ? b.Extra : "—")}"); break;
                case TipoBloque.Nota:
                    sb.AppendLine(); sb.AppendLine(b.Texto); break;
                case TipoBloque.Espacio:
                    sb.AppendLine(); break;
                case TipoBloque.Tabla:
                    // Each column's width is the longest of its header and that column's cells. A
                    // header "Id" over cells "7" and "123" gives width 3, so every cell in that
                    // column is padded to 3 characters.
                    var anchos = b.Encabezados.Select((h, i) => Math.Max(h.Length, b.Filas.Select(f => f[i].Length).Append(h.Length).Max())).ToArray();
                    sb.AppendLine("  " + string.Join("  ", b.Encabezados.Select((h, i) => h.PadRight(anchos[i]))));
                    sb.AppendLine("  " + string.Join("  ", anchos.Select(a => new string('-', a))));
                    foreach (var f in b.Filas)
                        sb.AppendLine("  " + string.Join("  ", f.Select((c, i) => c.PadRight(anchos[i]))));
                    // With no rows, the header and dashed rule are still printed, followed by this
                    // placeholder line.
                    if (b.Filas.Count == 0) sb.AppendLine("  (sin registros)");
                    break;
            }
        }
        return sb.ToString();
    }
}
