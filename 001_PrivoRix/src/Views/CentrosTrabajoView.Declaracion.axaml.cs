using Avalonia.Controls;
 
namespace PrivoRix.Views;
 
public partial class CentrosTrabajoView : UserControl
{
}
