/*
 * Lets users drop files onto the Zona area to attach them through the AdjuntosVM data context, but
 * only when it allows editing and has a record.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Panel de archivos adjuntos de un documento de Caja. La zona acepta
/// arrastre de archivos.
/// </summary>
public partial class AdjuntosCaja : UserControl
{
    public AdjuntosCaja()
    {
        InitializeComponent();
        // Handlers go on Zona after InitializeComponent, which loads the markup that Zona comes
        // from.
        Zona.AddHandler(DragDrop.DragOverEvent, ZonaDragOver);
        Zona.AddHandler(DragDrop.DropEvent, ZonaDrop);
    }

    private void ZonaDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = DataContext is AdjuntosVM vm && vm.PuedeEditar && vm.HayRegistro
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void ZonaDrop(object? sender, DragEventArgs e)
    {
        // The drag-over conditions are rechecked here, so a drop cannot add files when editing is
        // off or no record exists.
        if (DataContext is not AdjuntosVM vm || !vm.PuedeEditar || !vm.HayRegistro)
            return;
        // Files with no local path are filtered out; Cast only narrows the nullable type.
        var rutas = e.DataTransfer.TryGetFiles()?
            .Select(f => f.TryGetLocalPath())
            .Where(r => !string.IsNullOrEmpty(r))
            .Cast<string>()
            .ToList();
        // A null or empty list never reaches Agregar.
        if (rutas is { Count: > 0 })
            vm.Agregar(rutas);
        e.Handled = true;
    }
}
