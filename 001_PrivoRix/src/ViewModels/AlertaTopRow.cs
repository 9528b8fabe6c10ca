namespace PrivoRix.ViewModels;

/// <summary>
/// Una fila de las alertas del TOP de la Home: un texto accionable y,
/// opcionalmente, una cifra a su derecha.
/// </summary>
public record AlertaTopRow(string Texto, string Cifra);
