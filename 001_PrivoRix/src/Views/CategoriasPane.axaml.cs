using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;
// PÁGINA CATEGORÍAS — CRUD con modal embebido.
public partial class CategoriasPane : UserControl
{
    public CategoriasPane()
    {
        InitializeComponent();
        // Línea cliqueable centralizada: pulsar un registro abre su edición; botones de fila
        // resueltos con un catch-all burbujeante Tag-based (no-op si ya hubo handler específico).
        PrivoRix.Controls.ModalRegistro.AbrirAlPinchar(Tabla,
            fila => { if (fila is PrivoRix.ViewModels.CatRow f && DataContext is PrivoRix.ViewModels.CategoriasViewModel v) v.EditarCategoria(f); });
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v) return;
            // The click may start on the inner PathIcon, so walk up to the nearest Button.
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            // Only row buttons carry their CatRow in Tag; other buttons, such as Agregar, fall
            // through here.
            if (btn?.Tag is not PrivoRix.ViewModels.CatRow f || DataContext is not PrivoRix.ViewModels.CategoriasViewModel g) return;
            // These class names must match the Acciones column template.
            if (btn.Classes.Contains("accion-editar")) g.EditarCategoria(f);
            else if (btn.Classes.Contains("accion-toggle")) g.ToggleCategoria(f);
        }, RoutingStrategies.Bubble);
    }
}
