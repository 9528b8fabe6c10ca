/*
 * Holds only a title, for screens that show just a heading.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

public class PlaceholderViewModel : ViewModelBase
{
    public string Titulo { get; }

    public PlaceholderViewModel(string titulo)
    {
        Titulo = titulo;
    }
}
