// Gescom/Views/MrpIIView.axaml.cs — MRP II: plan maestro.
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class MrpIIView : UserControl
{
}
