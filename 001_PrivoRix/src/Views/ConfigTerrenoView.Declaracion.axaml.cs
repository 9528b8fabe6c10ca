using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ConfigTerrenoView : UserControl
    {
    }
}
