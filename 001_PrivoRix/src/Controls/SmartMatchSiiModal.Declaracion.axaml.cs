using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Controls
{
    public partial class SmartMatchSiiModal : UserControl
    {
    }
}
