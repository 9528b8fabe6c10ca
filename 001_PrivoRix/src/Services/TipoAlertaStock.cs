namespace PrivoRix.Services;

/// <summary>Categoría de una AlertaStock, de la más grave a la menos.</summary>
public enum TipoAlertaStock
{
    Critico,
    BajoMinimo,
    SobreMaximo,
}
