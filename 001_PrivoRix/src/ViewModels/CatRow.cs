using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.ViewModels;

/// <summary>Fila mínima para las listas de Catálogos (ComboBox muestra Nombre).</summary>
public class CatRow
{
    public long Id { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so a ComboBox showing Nombre gets text even when none is
    /// set.
    /// </summary>
    public string Nombre { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public bool Activa { get; init; }
    /// <summary>
    /// Derived from Activa on each read, so it always matches the flag; there is no setter because
    /// the text is never stored separately.
    /// </summary>
    public string EstadoTexto => Activa ? "Activo" : "Desactivado";
    /// <summary>
    /// Inverse of Activa, letting bindings react to inactive rows without a converter.
    /// </summary>
    public bool Inactiva => !Activa;
    public bool VentaOnline { get; init; }
    public bool ModoCatalogo { get; init; }
    /// <summary>Categoría (taxonomía) del producto. 0 = sin categoría.</summary>
    public long CategoriaId { get; init; }
    public string Categoria { get; init; } = "";
    /// <summary>Abreviatura del IVA (solo filas de tipo Iva).</summary>
    public string Abreviatura { get; init; } = "";
}
