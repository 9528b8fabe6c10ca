/*
 * Code-behind for a user control that loads its XAML markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Views
{
    public partial class FichaSensorView : UserControl
    {
        /// <summary>
        /// Loading in the constructor builds the control's content from markup.
        /// </summary>
        public FichaSensorView() => AvaloniaXamlLoader.Load(this);
    }
}
