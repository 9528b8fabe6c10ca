using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PrototipoComprasView : UserControl
{
}
