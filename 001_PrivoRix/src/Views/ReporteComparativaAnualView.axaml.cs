using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace PrivoRix.Views;
public partial class ReporteComparativaAnualView : UserControl { public ReporteComparativaAnualView() => InitializeComponent(); }
