/*
 * Connects two user actions in this view to its view model: a picked photo goes to FijarFotoRend,
 * and Escape calls CerrarLoDeArriba. Both handlers do nothing unless DataContext is a
 * GestionTerrenoViewModel.
 */
#pragma warning disable CS8767
#nullable enable
namespace PrivoRix.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Markup.Xaml;

    /// <summary>
    /// Vista Gestión Terreno: tablas de tareas, rendiciones y requisiciones.
    /// </summary>
    public partial class GestionTerrenoView : UserControl
    {
        // constructor: el de GestionTerrenoView.axaml.cs

        private async void OnElegirFotoRecurso(object a, RoutedEventArgs b)
        {
            if (this.DataContext is PrivoRix.ViewModels.GestionTerrenoViewModel vm)
            {
                var f = await TerrenoFotos.Elegir(this);
                // A null result from the picker leaves the view model unchanged.
                if (f != null) vm.FijarFotoRend(f);
            }
        }

        private void OnPulsarEscape(object a, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                var vm = this.DataContext as PrivoRix.ViewModels.GestionTerrenoViewModel;
                // The key is marked handled only when CerrarLoDeArriba returns true, so an unused
                // Escape keeps routing to other handlers.
                if (vm != null && vm.CerrarLoDeArriba()) { e.Handled = true; }
            }
        }
    }
}
