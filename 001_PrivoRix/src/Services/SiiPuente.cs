/*
 * Picks the IPuenteSii in use. A bridge set through Usar wins; otherwise iOS and Android get
 * Distancia and every other platform gets Local, both created once.
 */
namespace PrivoRix.Services;

public static class SiiPuente
{
    private static IPuenteSii? _forzado;

    public static IPuenteSii Local { get; } = new PuenteSiiLocal();

    public static IPuenteSii Distancia { get; } = new PuenteSiiADistancia();

    public static IPuenteSii Actual
    {
        get
        {
            if (_forzado != null) return _forzado;
            return !OperatingSystem.IsIOS() && !OperatingSystem.IsAndroid() ? Local : Distancia;
        }
    }

    public static bool EsADistancia => Actual.ADistancia;

    public static void Usar(IPuenteSii puente) => _forzado = puente;
}
