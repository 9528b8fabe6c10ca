/*
 * Code-behind for an Avalonia user control whose constructor only loads the layout declared in its
 * paired markup file, with no further logic here.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Input;
using System.IO;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls.Documents;
using System.Timers;
using System.Text.Json;
using System.Net.Http;
using SkiaSharp;
using Path = System.IO.Path;
using File = System.IO.File;
using Avalonia.Controls.Shapes;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Views;

public partial class ReporteResumenGeneralView : UserControl
{
    public ReporteResumenGeneralView()
    {
        // Builds the visual tree from the markup, so any named control is usable only after this
        // call returns; code that touches controls must come after it.
        InitializeComponent();
    }
}
