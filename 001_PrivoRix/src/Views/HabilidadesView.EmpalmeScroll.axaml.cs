/*
 * Keeps three scroll viewers aligned: the cell grid drives the header horizontally and the name
 * column vertically, and each of those drives the grid back on its own axis.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class HabilidadesView : UserControl
{
    public HabilidadesView()
    {
        InitializeComponent();

        // Sincroniza el scroll de las celdas con el encabezado (horizontal)
        // y con la columna de nombres (vertical).
        var moviendo = false;

        celdas.ScrollChanged += (_, _) =>
        {
            // Shared guard flag: without it, setting another viewer's Offset raises its
            // ScrollChanged and echoes back here.
            if (moviendo) return; moviendo = true;
            enc.Offset = new Avalonia.Vector(celdas.Offset.X, 0);
            nombres.Offset = new Avalonia.Vector(0, celdas.Offset.Y);
            moviendo = false;
        };
        nombres.ScrollChanged += (_, _) =>
        {
            if (moviendo) return; moviendo = true;
            // Only Y changes; the grid keeps its X.
            celdas.Offset = new Avalonia.Vector(celdas.Offset.X, nombres.Offset.Y);
            moviendo = false;
        };
        enc.ScrollChanged += (_, _) =>
        {
            if (moviendo) return; moviendo = true;
            celdas.Offset = new Avalonia.Vector(enc.Offset.X, celdas.Offset.Y);
            moviendo = false;
        };
    }
}
