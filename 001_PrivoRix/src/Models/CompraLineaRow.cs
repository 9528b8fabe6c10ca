namespace PrivoRix.Models;

/// <summary>La línea de compra asociada a una receta.</summary>
public class CompraLineaRow
{
}
