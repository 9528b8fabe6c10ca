using Avalonia.Controls;

namespace PrivoRix.Views;

// Miembro que su llamador (AlCargar, en ObrasView.axaml.cs) usa y no estaba en ninguna pieza.
public partial class ObrasView
{
    /// <summary>Pone el foco en la caja de búsqueda de cliente (la misma de ObrasView.Buscadores.axaml.cs).</summary>
    private void EnfocarBuscarCliente() => this.FindControl<TextBox>("BuscarClienteObra")?.Focus();
}
