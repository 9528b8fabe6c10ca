using System;
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Vista de configuración del terreno (obras, trabajadores, cuadrillas).
/// La lógica es de la ConfigTerrenoViewModel; aquí solo hay las acciones que
/// necesitan el diálogo de elegir un archivo en el disco y el teclado.</summary>
public partial class ConfigTerrenoView : UserControl
{
    /// <summary>
    /// Event handlers must return void, so this one is async void. It does nothing unless the
    /// DataContext is a ConfigTerrenoViewModel.
    /// </summary>
    private async void ElegirFotoTrab(object? a, Avalonia.Interactivity.RoutedEventArgs b)
    {
        if (DataContext is ConfigTerrenoViewModel vm)
        {
            // A null result means no file was chosen, so the worker's photo is left unchanged.
            string? f = await TerrenoFotos.Elegir(this);
            if (f != null) vm.FijarFotoTrab(f);
        }
    }

    // Intro: lanza la búsqueda en el mapa.
    private void BuscarMapaEnter(object? a, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is ConfigTerrenoViewModel vm)
        {
            vm.BuscarEnMapaCommand.Execute(null);
            // Marking Enter handled stops it from reaching parent controls after the search has
            // run.
            e.Handled = true;
        }
    }

    // Escape: cierra lo que esté abierto encima.
    private void Escape(object? a, KeyEventArgs e)
    { if (e.Key == Key.Escape && DataContext is ConfigTerrenoViewModel vm && vm.CerrarLoDeArriba()) e.Handled = true; }
}
