using Avalonia.Controls;

namespace PrivoRix.Views
{
    /// <summary>
    /// Vista de mapa de clientes con la lista de consultas guardadas.
    /// </summary>
    public partial class GeoClientesView : UserControl
    {
    }
}
