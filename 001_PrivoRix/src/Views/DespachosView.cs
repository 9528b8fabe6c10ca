using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class DespachosView : UserControl
{
    private void ToggleProducto(object? sender, TappedEventArgs e)
    {
        // Source puede ser TextBlock, Border o Grid (la fila-header), no el Border del template.
        if (e.Source is not Visual source || DataContext is not DespachosViewModel vm) return;
        // Materialized because the chain is scanned up to three times.
        var ancestors = source.GetSelfAndVisualAncestors().ToList();
        // Si el clic cae sobre un ToggleButton o Button, dejamos que maneje su click (no la fila).
        if (ancestors.OfType<Avalonia.Controls.Primitives.ToggleButton>().Any()
            || ancestors.OfType<Avalonia.Controls.Button>().Any())
            return;
        // Ancestors run from the tapped element outward, so the nearest "fila-producto" border
        // wins; a tap outside one, or on a row whose DataContext isn't a ProductoPerfilRow, does
        // nothing.
        if (ancestors.OfType<Border>().FirstOrDefault(b => b.Classes.Contains("fila-producto")) is Border border
            && border.DataContext is ProductoPerfilRow row)
        {
            vm.AlternarProductoPerfil(row);  // expandir/colapsar (maneja ambos casos)
        }
    }
}
