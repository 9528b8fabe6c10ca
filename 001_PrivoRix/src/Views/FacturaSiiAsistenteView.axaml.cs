using Avalonia.Controls;

namespace PrivoRix.Views;

/// <summary>El asistente de la factura electrónica (FacturaSiiAsistenteViewModel), encima de la pantalla que lo abre.</summary>
public partial class FacturaSiiAsistenteView : UserControl
{
    public FacturaSiiAsistenteView() { InitializeComponent(); }
}
