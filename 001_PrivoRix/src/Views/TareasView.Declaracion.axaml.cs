#nullable disable
using Avalonia.Controls;

namespace PrivoRix.Views
{
  /// <summary>
  /// Vista: Listado de las Tareas de un lead y creacion de tareas
  /// </summary>
  public partial class TareasView : UserControl
  {
  }
}
