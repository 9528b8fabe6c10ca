/*
 * Creates the view control and loads its markup-defined layout on construction.
 */
using Avalonia.Controls;
using PrivoRix.Models;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class UsuariosView : UserControl
{
    public UsuariosView()
    {
        InitializeComponent();
    }
}
