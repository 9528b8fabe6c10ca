using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class MiJornadaView : UserControl
{
}
