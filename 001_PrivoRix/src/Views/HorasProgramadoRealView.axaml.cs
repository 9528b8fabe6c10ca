using Avalonia.Controls;

namespace PrivoRix.Views;

/// <summary>Horas hombre: programado y real (el XAML enlaza todo al view model).</summary>
public partial class HorasProgramadoRealView : UserControl
{
    public HorasProgramadoRealView() => InitializeComponent();
}
