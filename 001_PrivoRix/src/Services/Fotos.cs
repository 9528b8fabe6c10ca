namespace PrivoRix.Services;

/// <summary>
/// Una foto NUEVA para guardar — lo que el panel entrega al guardar.
/// <c>Original</c> son los BYTES ORIGINALES de la imagen; <c>Marcas</c> la capa
/// de marcas dibujada encima, vacía si no hay ninguna; <c>Observacion</c> el
/// cuadro de texto del pie.
/// </summary>
public sealed record FotoParaGuardar(byte[] Original, string Marcas = "", string Observacion = "")
{
  /// <summary>
  /// An empty Marcas string means no mark layer, and then the original bytes are saved unchanged.
  /// </summary>
  public bool TieneMarcas => Marcas.Length > 0;

  /// <summary>Los bytes que se guardan: el original con las marcas encima, o el original tal cual si no lleva marcas.</summary>
  public byte[] Final => TieneMarcas ? MarcasFoto.Aplanar(Original, Marcas) : Original;
}

/// <summary>Una foto ya guardada: los bytes finales, el original, sus marcas y la observación.</summary>
public sealed record FotoGuardada(byte[] Foto, byte[] Original, string Marcas, string Observacion);
