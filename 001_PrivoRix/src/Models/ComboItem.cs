// ═══════════════════════════════════════════════════════════════════════════
// Models/ComboItem.cs — opción genérica para ComboBox (Unidad, Categoría...).
// Par id+nombre; ToString expone el nombre para mostrarlo en el combo.
// ═══════════════════════════════════════════════════════════════════════════

namespace PrivoRix.Models;

public record ComboItem(long Id, string Nombre)
{
    /// <summary>
    /// The combo shows Nombre because it displays ToString; equality still compares both Id and
    /// Nombre.
    /// </summary>
    public override string ToString() => Nombre;
}
