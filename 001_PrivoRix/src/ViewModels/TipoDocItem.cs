using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

// Ítem del selector de tipo de documento al cobrar en el POS (Boleta / Factura / Guía / …).
// Cada tipo lleva su icono vectorial (StreamGeometry de los recursos de la aplicación), un estado
// de selección y un estado "habilitado".
public partial class TipoDocItem : ObservableObject
{
    public string Tipo { get; init; } = "";      // "BOLETA" | "FACTURA" | "GUIA" | "PRESUPUESTO" | "NOTA DE VENTA"
    public string Etiqueta { get; init; } = "";  // "BOLETA", etc.
    /// <summary>
    /// Only FACTURA and NOTA DE VENTA get a short form; every other type uses Nombre.
    /// </summary>
    public string NombreCorto => Tipo switch
    {
        "FACTURA" => "Factura",
        "NOTA DE VENTA" => "Nota",
        _ => Nombre,
    };
    /// <summary>
    /// An empty label returns "" so Substring never runs on it; "BOLETA" becomes "Boleta".
    /// </summary>
    public string Nombre => Etiqueta.Length == 0 ? ""
        : Etiqueta.Substring(0, 1) + Etiqueta.Substring(1).ToLowerInvariant();
    public string IconoKey { get; init; } = "";  // "Ic.Boleta", etc.
    /// <summary>
    /// The resource is looked up on every read. A missing key or a resource that is not a
    /// StreamGeometry gives null.
    /// </summary>
    public StreamGeometry? Icono => Application.Current!.TryGetResource(IconoKey, null, out var o) ? o as StreamGeometry : null;

    [ObservableProperty] private bool _isSelected;

    [ObservableProperty] private bool _habilitado = true;
}
