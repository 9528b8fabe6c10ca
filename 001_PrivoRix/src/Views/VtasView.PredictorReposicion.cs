using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Views;

public partial class ReportePredictorReposicionView : UserControl
{
}
