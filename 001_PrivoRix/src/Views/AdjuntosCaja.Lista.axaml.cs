using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using static PrivoRix.Services.Adjuntos;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Caja reutilizable de adjuntos. El texto (elegir archivo, soltarlo aquí) vive en
/// el XAML; el código solo se encarga del comportamiento sin equivalente en XAML:
/// arrastrar y soltar, y leer qué documento marca cada botón de la lista.
///
/// Los eventos se suscriben con AddHandler en el propio control para recibir también
/// los que suben desde las filas de la lista, cuyos botones llevan el documento
/// enlazado en el Tag.
/// </summary>
public partial class AdjuntosCaja : UserControl
{
    public AdjuntosCaja()
    {
        InitializeComponent();

        AddHandler(Button.ClickEvent, Click, RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, Arriba);
        AddHandler(DragDrop.DropEvent, Soltar);
    }

    /// <summary>
    /// Pulsar «Abrir» (el nombre) o «Quitar» (el basurero): cada botón lleva su documento
    /// en el Tag, enlazado en la plantilla de la fila, y la clase dice qué hacer.
    /// </summary>
    private void Click(object? _, RoutedEventArgs e)
    {
        if (e.Source is not Visual origen || DataContext is not AdjuntosVM vm)
            return;

        // El origen puede ser un elemento dentro del botón (el nombre o el icono),
        // así que se busca el botón más cercano hacia arriba.
        var boton = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();

        // The header «Adjuntar» button has no Adjunto in its Tag and runs its own command, so it
        // is ignored here.
        if (boton?.Tag is not Adjunto adj)
            return;

        // A button with neither class returns without setting Handled, so its click keeps bubbling
        // to outer handlers.
        if (boton.Classes.Contains("adj-abrir"))
            vm.Abrir(adj);
        else if (boton.Classes.Contains("adj-quitar"))
            vm.Quitar(adj);
        else
            return;

        e.Handled = true;
    }

    /// <summary>Solo acepta soltar con la caja editable y en un registro real.</summary>
    private void Arriba(object? _, DragEventArgs e)
    {
        e.DragEffects = DataContext is AdjuntosVM { PuedeEditar: true, HayRegistro: true }
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Soltar(object? _, DragEventArgs e)
    {
        // Checked again on drop, because editing or the record may change after the hover that
        // last set the drag effect.
        if (DataContext is not AdjuntosVM { PuedeEditar: true, HayRegistro: true } vm)
            return;

        IStorageItem[] items = e.DataTransfer.TryGetFiles() ?? [];

        // Files without a local path are dropped. Cast only narrows the nullable type after the
        // filter.
        var rutas = items.Select(f => f.TryGetLocalPath()).Where(r => !string.IsNullOrEmpty(r))
            .Cast<string>().ToList();
        // Agregar is never called with an empty list.
        if (rutas.Count > 0) vm.Agregar(rutas);

        e.Handled = true;
    }
}
