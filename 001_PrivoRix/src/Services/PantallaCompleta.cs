namespace PrivoRix.Services;

/// <summary>
/// Pantalla completa de la ventana principal, pedida desde una página (la planta en vivo, una
/// ficha grande). La vista principal escucha <see cref="Cambio"/>, esconde el menú y pone la
/// ventana a pantalla completa; al soltarla vuelve todo como estaba.
/// </summary>
public static class PantallaCompleta
{
    /// <summary>¿Está pedida la pantalla completa?</summary>
    public static bool Activa { get; private set; }

    /// <summary>Avisa cada cambio real, con el estado nuevo.</summary>
    public static event Action<bool>? Cambio;

    /// <summary>Pide (o suelta) la pantalla completa. Pedir lo que ya está no avisa.</summary>
    public static void Poner(bool activa)
    {
        if (Activa == activa) return;
        Activa = activa;
        Cambio?.Invoke(activa);
    }
}
