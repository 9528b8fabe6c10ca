using Avalonia.Controls;

namespace PrivoRix.Views
{
    public partial class InformeProduccionView : UserControl
    {
        /// <summary>
        /// Builds the layout (InformeProduccionView.Pantalla.axaml.cs) before the panel is used.
        /// </summary>
        public InformeProduccionView() => InitializeComponent();
    }
}
