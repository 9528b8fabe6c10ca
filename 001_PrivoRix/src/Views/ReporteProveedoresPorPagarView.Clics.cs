using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

// Los botones armados en código llevan su fila en Tag y una clase que dice qué hacen.
public partial class ReporteProveedoresPorPagarView
{
    private void AlClic(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ReporteProveedoresPorPagarViewModel vm || e.Source is not Control src) return;
        var btn = src as Button ?? src.FindAncestorOfType<Button>();
        if (btn is null) return;
        if (btn.Classes.Contains("accion-ir") && btn.Tag is PagoProveedorBloque bloque) IrAProveedor(bloque);
        else if (btn.Classes.Contains("accion-volver")) Desplazador.Offset = new Avalonia.Vector(Desplazador.Offset.X, 0);
        else if (btn.Classes.Contains("accion-doc") && btn.Tag is PagoDocumento doc) vm.VerDocumento(doc);
        else if (btn.Classes.Contains("accion-orden") && btn.Tag is string columna) vm.OrdenarResumen(columna);
        else return;
        e.Handled = true;
    }
}
