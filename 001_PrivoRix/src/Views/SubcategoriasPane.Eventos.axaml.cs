/*
 * Routes subcategory rows to the CategoriasViewModel in DataContext, either through the row
 * callback given to ModalRegistro.AbrirAlPinchar or through clicks on tagged buttons inside the
 * pane.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;
using System;
using System.Linq;

namespace PrivoRix.Views;

public partial class SubcategoriasPane : UserControl
{
    public SubcategoriasPane()
    {
        // Runs first so that Tabla is loaded before it is passed on.
        InitializeComponent();
        ModalRegistro.AbrirAlPinchar(Tabla, fila =>
        {
            if (fila is CatRow c && DataContext is CategoriasViewModel vm) vm.EditarSubcategoria(c);
        });
        // A single bubbling handler on the pane serves the buttons of every row.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v) return;
            // The click source may be a child of the button, such as its text, so the nearest
            // Button ancestor is used.
            var b = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            // Buttons without a CatRow in Tag are ignored.
            if (b?.Tag is not CatRow c || DataContext is not CategoriasViewModel vm) return;
            // The style class picks the action, and "accion-editar" wins if a button has both
            // classes.
            if (b.Classes.Contains("accion-editar")) vm.EditarSubcategoria(c);
            else if (b.Classes.Contains("accion-toggle")) vm.ToggleSubcategoria(c);
        }, RoutingStrategies.Bubble);
    }
}
