using Avalonia.Controls;

namespace PrivoRix.Views
{
    public partial class InformeProduccionView : UserControl
    {
        /// <summary>
        /// Loads the layout from the matching XAML file before the panel is used.
        /// </summary>
        public InformeProduccionView() => InitializeComponent(true);
    }
}
