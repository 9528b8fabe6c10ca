/*
 * Builds the IngenieriaView user control by loading its Avalonia XAML layout each time an instance
 * is created.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Win32;
using Path = System.IO.Path;
using File = System.IO.File;
using OtherFontFamily = Avalonia.Media.FontFamily;
using Avalonia.Controls.Primitives;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Views;

public partial class IngenieriaView : UserControl
{
    public IngenieriaView()
    {
        // Loads the markup from the matching .axaml file, so controls declared there exist only
        // after this call returns.
        InitializeComponent();
    }
}
