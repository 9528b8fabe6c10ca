namespace PrivoRix.ViewModels;

/// <summary>Elemento de combo: el <see cref="Valor"/> se guarda y el <see cref="Texto"/> se muestra.</summary>
public record OpcionTexto(string Valor, string Texto)
{
    /// <summary>
    /// Combos without an item template display ToString, so this shows Texto instead of the
    /// record's default member dump.
    /// </summary>
    public override string ToString() => Texto;
}
