namespace PrivoRix.ViewModels;

/// <summary>Ítem de combo: valor interno y nombre mostrado.</summary>
public record ComboItemTexto(string Valor, string Nombre)
{
    public override string ToString() => Nombre;
}
