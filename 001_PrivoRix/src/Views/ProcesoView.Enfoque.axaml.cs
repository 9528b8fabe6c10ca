/*
 * Focus and edit handling for the process view: it finds a quantity TextBox by the padre and
 * insumo ids in its row tag, routes edit events from time or quantity boxes to Confirmar, and
 * forwards an auto-scroll event to AutoDesplazar.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FontStyle = Avalonia.Media.FontStyle;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Models;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ProcesoView : UserControl
{
    // Enfoca y selecciona el campo "cantidad" del insumo indicado bajo el padre dado.
    private void EnfocarCantidadInsumo(long padre, long insumo)
    {
        // Posting at Background priority lets higher-priority work such as layout run first, so
        // rows that were just created can be found.
        Dispatcher.UIThread.Post(() =>
        {
            var tb = this.GetVisualDescendants().OfType<TextBox>()
                .FirstOrDefault(t => t.Classes.Contains("pr-cantidad")
                    && t.Tag is NodoEditRow r && r.PadreId == padre && r.ProductoId == insumo);
            // If no matching box exists, nothing is focused and nothing is reported.
            if (tb == null) return;
            tb.Focus();
            tb.SelectAll();
            tb.BringIntoView();
        }, DispatcherPriority.Background);
    }

    private void OnCampoEdicionEvento(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Events from any other source are ignored.
        if (e.Source is TextBox tb && (tb.Classes.Contains("pr-tiempo") || tb.Classes.Contains("pr-cantidad")))
            Confirmar(tb);
    }

    private void OnAutoDesplazar(object? sender, EventArgs e) => AutoDesplazar();
}
