/*
 * Runs Cargar once, the first time this view is attached to the visual tree.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class GestionTerrenoView : UserControl
{
    private bool _cargado;

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // The flag is set before Cargar runs, so later re-attachments skip loading.
        if (!_cargado) { _cargado = true; Cargar(); }
    }
}
