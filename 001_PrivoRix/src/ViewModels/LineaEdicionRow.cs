/*
 * Holds one editable row's values; the toolkit generates change-notifying public properties from
 * these fields for data binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;

namespace PrivoRix.ViewModels
{
    public partial class LineaEdicionRow : ObservableObject
    {
        /// <summary>
        /// Starts null, while the three strings below start empty rather than null.
        /// </summary>
        [ObservableProperty] private ComboItem? _insumo;
        [ObservableProperty] private string _formula = "";
        [ObservableProperty] private string _siVariable = "";
        [ObservableProperty] private string _siValor = "";
    }
}
