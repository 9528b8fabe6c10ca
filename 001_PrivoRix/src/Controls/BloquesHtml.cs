using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Controls;

/// <summary>Trozo de texto con sus estilos: negrita, cursiva, subrayado, tachado, color, tamaño,
/// o hipervínculo.</summary>
public sealed class TrozoHtml
{
    public string Texto { get; set; } = "";
    /// <summary>Dirección del hipervínculo, vacía si no lleva.</summary>
    public string Enlace { get; set; } = "";
    public bool Negrita { get; set; }
    public bool Cursiva { get; set; }
    public bool Subrayado { get; set; }
    public bool Tachado { get; set; }
    /// <summary>Color en formato <c>#RRGGBB</c>, vacío si viene el tema.</summary>
    public string Color { get; set; } = "";
    /// <summary>Tamaño de la letra, vacío si va el de siempre.</summary>
    public string Tamano { get; set; } = "";
    /// <summary>Salto de línea (<c>&lt;br&gt;</c>).</summary>
    public bool Salto { get; set; }
}

/// <summary>Bloque de párrafo con sangría, lista, tabla, etc.</summary>
public sealed class BloqueHtml
{
    public string Tipo { get; set; } = "p";
    /// <summary>
    /// Free-form text that goes with the block type; this class does not read it.
    /// </summary>
    public string Marca { get; set; } = "";
    public int Sangria { get; set; }
    public string Alineacion { get; set; } = "";
    public List<TrozoHtml> Trozos { get; } = new();
    /// <summary>Lo escrito de la tabla, con sus etiquetas; el bloque en sí no tiene trozos.</summary>
    public string Tabla { get; set; } = "";

    public int Fila { get; set; }
    public int Columna { get; set; }
    public bool Encabezado { get; set; }
    /// <summary>
    /// Line breaks count as "\n" and their own Texto is ignored.
    /// </summary>
    public string Texto => string.Concat(Trozos.Select(t => t.Salto ? "\n" : t.Texto));
    /// <summary>
    /// A "linea" block, a table, or a block with any line break is never empty, even if it has no
    /// visible text.
    /// </summary>
    public bool Vacio => Tipo != "linea" && Tabla.Length == 0 && !Trozos.Any(t => t.Salto) && Texto.Trim().Length == 0;
}
