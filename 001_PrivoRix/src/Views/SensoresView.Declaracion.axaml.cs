using Avalonia.Controls;
using Gescom.Core;
using PrivoRix.Controls;

namespace PrivoRix.Views
{
    public partial class SensoresView : UserControl
    {
    }
}
