using Avalonia.Controls;

namespace PrivoRix.Views
{
    public partial class InformeProduccionView : UserControl
    {
        /// <summary>
        /// Builds the layout (InformeProduccionView.2.axaml.cs) before the panel is used.
        /// </summary>
        public InformeProduccionView() => InitializeComponent();
    }
}
