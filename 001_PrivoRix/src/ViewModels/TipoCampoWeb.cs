namespace PrivoRix.ViewModels;

/// <summary>Cómo se edita un campo de la configuración de la tienda web.</summary>
public enum TipoCampoWeb
{
    Texto,
    Numero,
    Bool,
    Opcion,
    Multilinea,
    Html,
    Imagen,
    Color,
}
