/*
 * Reacts to property changes in the quality view model through the change hooks that the toolkit's
 * generated properties call after a value is set. Edits to the two sets of S, O and D inputs, the
 * category or any of the six Ish texts only announce that a dependent property (AmfeNpr, AmfeNpr2
 * or Ishikawa) has changed, so bound views read it again. Date, order and filter changes instead
 * reload data.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;
using PrivoRix.Models;

namespace PrivoRix.ViewModels
{
    public partial class CalidadViewModel : ViewModelBase
    {

        /// <summary>
        /// The three S, O and D hooks all raise AmfeNpr, so editing any one of them refreshes it.
        /// </summary>
        partial void OnAmfeSChanged(int value)  => OnPropertyChanged(nameof(AmfeNpr));
        partial void OnAmfeOChanged(int value)  => OnPropertyChanged(nameof(AmfeNpr));
        partial void OnAmfeDChanged(int value)  => OnPropertyChanged(nameof(AmfeNpr));
        /// <summary>
        /// The second set of inputs refreshes only AmfeNpr2 and leaves AmfeNpr untouched.
        /// </summary>
        partial void OnAmfeS2Changed(int value) => OnPropertyChanged(nameof(AmfeNpr2));
        partial void OnAmfeO2Changed(int value) => OnPropertyChanged(nameof(AmfeNpr2));
        partial void OnAmfeD2Changed(int value) => OnPropertyChanged(nameof(AmfeNpr2));
        /// <summary>
        /// While _iniciando is true, setting either date runs no search, so initial values do not
        /// each start a Buscar call.
        /// </summary>
        partial void OnDesdeChanged(DateTime? value) { if (!_iniciando) Buscar(); }
        partial void OnHastaChanged(DateTime? value) { if (!_iniciando) Buscar(); }
        partial void OnOrdenSelChanged(ComboItem? value) { if (!_iniciando) CargarPuntosOrden(); }
        /// <summary>
        /// Unlike the date and order hooks, this one has no _iniciando check, so it reloads on
        /// every change.
        /// </summary>
        partial void OnSoloAbiertasChanged(bool value) => CargarNoConformidades();
        partial void OnNcCategoriaChanged(Categoria6M value) => OnPropertyChanged(nameof(Ishikawa));
        partial void OnIsh0Changed(string value) => OnPropertyChanged(nameof(Ishikawa));
        partial void OnIsh1Changed(string value) => OnPropertyChanged(nameof(Ishikawa));
        partial void OnIsh2Changed(string value) => OnPropertyChanged(nameof(Ishikawa));
        partial void OnIsh3Changed(string value) => OnPropertyChanged(nameof(Ishikawa));
        partial void OnIsh4Changed(string value) => OnPropertyChanged(nameof(Ishikawa));
        partial void OnIsh5Changed(string value) => OnPropertyChanged(nameof(Ishikawa));
    }
}
