namespace PrivoRix.ViewModels;

/// <summary>Fondo de teselas de un mapa (Controls.CacheTeselas).</summary>
public enum CapaMapa
{
    OpenStreetMap,
    Satelite,
    Calles,
    Topografia,
    CartoVoyager,
}
