using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Models;
using PrivoRix.ViewModels;
using Gescom.Models.Enums;
namespace PrivoRix.Views;
public partial class PostulantesView : UserControl
{
}
