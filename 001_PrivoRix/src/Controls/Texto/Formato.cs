namespace PrivoRix.Controls.Texto;

/// <summary>
/// Formato de un trozo de texto.
///
/// El formato es un valor por trozo y el HTML se genera siempre a partir
/// de él, nunca se guarda derivado.
///
/// Record struct: comparación por valor, sin asignaciones, y usable como
/// clave o en colecciones sin preocuparse por la identidad.
/// </summary>
public readonly record struct Formato(
    bool Negrita = false,
    bool Cursiva = false,
    bool Subrayado = false,
    bool Tachado = false,
    string? Color = null,
    string? Enlace = null,
    string? Tamano = null)
{
    public const string Pequeno = "small";
    public const string Grande = "large";
    public const string Enorme = "huge";

    public static readonly Formato Normal = new();

    /// <summary>Multiplicador del tamaño de fuente.</summary>
    public static double Factor(string? tamano) => tamano switch
    {
        Pequeno => 0.75,
        Grande => 1.5,
        Enorme => 2.5,
        _ => 1.0,
    };

    /// <summary>Solo acepta tamaños conocidos: lo que no lo sea vuelve a normal.</summary>
    public static string? Normalizar(string? tamano) => tamano is Pequeno or Grande or Enorme ? tamano : null;

    /// <summary>
    /// Record equality compares every field, so a format with an empty-string colour is not Normal.
    /// </summary>
    public bool EsNormal => this == Normal;
}
