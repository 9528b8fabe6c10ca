namespace PrivoRix.Services;
using System.Text.Json.Serialization;

/// <summary>
/// Una marca que se le pone a la figura del paso: un círculo, un rectángulo, una flecha, una
/// mano alzada o un texto. Se guardan las marcas, no la imagen, así que la figura se puede
/// volver a abrir y cambiar después de cortada.
/// </summary>
public sealed class Marca
{
    /// <summary>
    /// These values are the "t" stored in JSON, so changing one makes saved marks unreadable.
    /// </summary>
    public const string Libre = "libre", Circulo = "circulo", Rectangulo = "rect",
        Flecha = "flecha", Texto = "texto", Cuadro = "cuadro";

    [JsonPropertyName("t")] public string Tipo { get; set; } = Libre;
    [JsonPropertyName("c")] public string Color { get; set; } = "#E53935";
    [JsonPropertyName("g")] public int Tamano { get; set; } = 2;
    /// <summary>
    /// Each point is an array of coordinates; how many a mark needs depends on its type.
    /// </summary>
    [JsonPropertyName("p")] public List<double[]> Puntos { get; set; } = new();
    // el texto y su tamaño
    [JsonPropertyName("x")] public string? Escrito { get; set; }
    [JsonPropertyName("e")] public double Escala { get; set; } = 1;

    /// <summary>
    /// Text and box both carry writing in Escrito scaled by Escala.
    /// </summary>
    [JsonIgnore] public bool EsTexto => Tipo == Texto || Tipo == Cuadro;
}
