using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ComparadorPreciosView : UserControl
{
}
