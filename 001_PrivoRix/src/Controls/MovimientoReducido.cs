namespace PrivoRix.Controls;

/// <summary>
/// Movimiento reducido: con la preferencia <c>movimiento_reducido</c> en "1", las pantallas
/// no animan (listas que entran deslizándose, diapositivas del ingreso, videos, mapas): aparecen
/// de una vez. Se lee una sola vez, al primer uso.
/// </summary>
public static class MovimientoReducido
{
    private static bool? _activo;

    public static bool Activo => _activo ??= LeerPreferencia();

    private static bool LeerPreferencia()
    {
        try { return Services.Prefs.GetTexto("movimiento_reducido", "") == "1"; }
        catch { return false; }
    }
}
