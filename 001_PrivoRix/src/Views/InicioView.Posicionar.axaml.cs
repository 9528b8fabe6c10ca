/*
 * Builds the view, then once it loads runs its combo and positioning helpers over the whole
 * control.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Views
{
    public partial class InicioView : UserControl
    {
        public InicioView()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                AplicarOscuroCombos(this);
                RecorrerYPosicionar(this);
                // Subscribed only inside Loaded, so data-context changes before the first load
                // never call PositionWidgets.
                DataContextChanged += (_, _) => PositionWidgets();
            };
        }
    }
}
