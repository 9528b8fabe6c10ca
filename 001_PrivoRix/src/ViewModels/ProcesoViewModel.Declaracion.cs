namespace PrivoRix.ViewModels;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>El proceso con lo mínimo útil para editarlo: los pasos y, de la etapa elegida, sus tareas y lo que se le inspecciona.</summary>
public partial class ProcesoViewModel
{
}
