namespace PrivoRix.Services;

// Intencion del usuario con la rueda del mapa.
public enum GestoRueda
{
    /// <summary>
    /// Nada means the wheel event leaves the map unchanged.
    /// </summary>
    Nada,
    ZoomPasos,
    ZoomContinuo,
    Desplazar,
}

// Como toca la rueda el mapa.
public enum ModoRuedaMapa
{
    Automatico,
    SiempreZoom,
    DesplazarSinModificador
}
