namespace PrivoRix.Controls.Texto;

/// <summary>
/// Un pedazo de texto con un formato aplicado.
///
/// Los trozos vacíos se eliminan al normalizar un bloque.
/// </summary>
public sealed class Trozo
{
    public Trozo() { }

    public Trozo(string texto, Formato formato = default)
    {
        // A null text becomes empty, so Largo and Normalizar never meet a null Texto.
        Texto = texto ?? "";
        Formato = formato;
    }

    /// <summary>
    /// Texto del trozo. Nunca tiene saltos de línea: esos van aparte, como
    /// bloques. Separar un párrafo en varios bloques en vez de varias
    /// líneas dentro de uno es lo que simplifica todas las operaciones de
    /// edición.
    /// </summary>
    public string Texto { get; set; } = "";

    public Formato Formato { get; set; }

    public bool Negrita => Formato.Negrita;
    public bool Cursiva => Formato.Cursiva;
    public bool Subrayado => Formato.Subrayado;
    public bool Tachado => Formato.Tachado;
    public string? Color => Formato.Color;
    public string? Enlace => Formato.Enlace;
    public string? Tamano => Formato.Tamano;

    /// <summary>
    /// Formato is a value type, so the copy shares no formatting state with this piece and editing
    /// one leaves the other alone.
    /// </summary>
    public Trozo Clonar() => new(Texto, Formato);

    public override string ToString() => Texto;
}
