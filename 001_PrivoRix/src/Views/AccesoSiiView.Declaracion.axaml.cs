using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Views;

public partial class AccesoSiiView : UserControl
{
}
