/*
 * Two button handlers show and hide the "BorderColAls" border, and a DataContextChanged handler
 * queues a background-priority pass on the UI thread. That pass finds every "tarjeta" border under
 * "RootBorder" and toggles "fila-impar" on alternate ones.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace PrivoRix.Views;

public partial class TablerosView : UserControl
{
    private void BtnColumnaAls_Click(object? sender, RoutedEventArgs e)
    {
        // If no border with that name is found, the click does nothing.
        if (this.FindControl<Border>("BorderColAls") is { } b)
            b.IsVisible = true;
    }

    private void BtnCerrarAls_Click(object? sender, RoutedEventArgs e)
    {
        if (this.FindControl<Border>("BorderColAls") is { } b)
            b.IsVisible = false;
    }

    /// <summary>Colorea cada borde de tarjeta según la fila. Se suscribe a DataContextChanged
    /// porque los templates se crean de forma lazy (el header/celdas aún no existe al entrar la UI).</summary>
    private void ColorearFilasTarjetas()
    {
        // Each call adds one more handler, so calling this twice runs the pass twice per
        // DataContext change.
        this.DataContextChanged += delegate
        {
            Avalonia.Controls.UserControl vista = this;
            Avalonia.Threading.Dispatcher.UIThread.Post(delegate
            {
                try
                {
                    var root = vista.FindControl<Control>("RootBorder");
                    if (root == null) return;
                    var tarjetas = root
                        .GetVisualDescendants()
                        .OfType<Border>()
                        .Where(b => b.Classes.Contains("tarjeta"))
                        .ToList();

                    // The order comes from visual-tree order. Cards at i = 1, 3, … get
                    // "fila-impar", and Set(false) removes it from the rest, so reruns stay
                    // consistent.
                    for (int i = 0; i < tarjetas.Count; i++)
                        tarjetas[i].Classes.Set("fila-impar", i % 2 == 1);
                }
                catch { }
            }, Avalonia.Threading.DispatcherPriority.Background);
        };
    }
}
