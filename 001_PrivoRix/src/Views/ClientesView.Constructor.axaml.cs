/*
 * Builds the clients user control by loading its markup when it is constructed.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ClientesView : Avalonia.Controls.UserControl
{
    public ClientesView()
    {
        // Loads the paired markup, so named controls stay unset until this call returns.
        InitializeComponent();
    }
}
