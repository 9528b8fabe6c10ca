/*
 * Main window, with its title replaced when Session.EsAppCilindros is set and the profile name
 * appended when one is set.
 */
using Avalonia.Controls;
using PrivoRix.Data;

namespace PrivoRix.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        if (Services.Session.EsAppCilindros)
            Title = "Gescom Cilindros";

        if (Db.Perfil.Length > 0)
            Title += " · " + Db.Perfil;
    }
}
