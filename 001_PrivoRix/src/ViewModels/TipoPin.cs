namespace PrivoRix.ViewModels;

/// <summary>Qué representa un PinMapa.</summary>
public enum TipoPin
{
    Cliente,
    Lead,
    Direccion,
    Parada,
}
