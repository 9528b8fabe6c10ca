using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace PrivoRix.Controls;

/// <summary>Acomoda los mosaicos en tantas columnas como quepan con el ancho mínimo dado, así la
/// ventana se estira o se encoge sola. Se recalcula <c>UniformGrid.Columns</c> del panel.</summary>
public static class Columnas
{
    public static readonly AttachedProperty<double> AnchoMinimoProperty =
        AvaloniaProperty.RegisterAttached<ItemsControl, double>("AnchoMinimo", typeof(Columnas));

    public static double GetAnchoMinimo(ItemsControl c) => c.GetValue(AnchoMinimoProperty);
    public static void SetAnchoMinimo(ItemsControl c, double v) => c.SetValue(AnchoMinimoProperty, v);

    /// <summary>
    /// The handler is removed and added again, so changing AnchoMinimo never adds a second
    /// subscription.
    /// </summary>
    static Columnas()
    {
        // Los eventos se enganchan en la propia vista, una sola vez aunque la propiedad cambie.
        AnchoMinimoProperty.Changed.AddClassHandler<ItemsControl>((c, _) =>
        {
            c.SizeChanged -= AlCambiarTamano;
            c.SizeChanged += AlCambiarTamano;
            c.LayoutUpdated -= AlAcomodar;
            c.LayoutUpdated += AlAcomodar;
        });
    }

    private static void AlCambiarTamano(object? s, SizeChangedEventArgs e)
    {
        if (s is ItemsControl c) Ajustar(c, e.NewSize.Width);
    }

    /// <summary>Red de seguridad: si SizeChanged no avisó (o avisó antes de que el panel existiera),
    /// se corrige con cada acomodo mientras el número no sea el que toca.</summary>
    private static void AlAcomodar(object? s, EventArgs e)
    {
        // This reads the current Bounds, because it can run before SizeChanged has fired or before
        // the panel existed.
        if (s is ItemsControl c) Ajustar(c, c.Bounds.Width);
    }

    /// <summary>
    /// The result is always at least 1, and a minimum width below 1 counts as 1. For example, 950 /
    /// 300 gives 3 columns.
    /// </summary>
    public static int Elegir(double ancho, double anchoMinimo)
        => Math.Max(1, (int)Math.Floor(ancho / Math.Max(1, anchoMinimo)));

    private static void Ajustar(ItemsControl c, double ancho)
    {
        // Tiny widths, seen before the first layout, are skipped, as are panels that are not a
        // UniformGrid.
        if (ancho < 10 || c.ItemsPanelRoot is not UniformGrid p) return;
        int n = Elegir(ancho, GetAnchoMinimo(c));
        // Columns is only assigned when it changes, so LayoutUpdated does not keep triggering new
        // layouts.
        if (p.Columns != n) p.Columns = n;
    }
}
