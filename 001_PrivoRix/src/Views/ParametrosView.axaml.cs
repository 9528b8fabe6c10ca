using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    /// <summary>
    /// Vue de la fenêtre Paramètres
    /// </summary>
    public partial class ParametrosView : UserControl
    {


        /// <summary>
        /// Builds the control tree from the matching markup; named controls exist only after
        /// InitializeComponent runs.
        /// </summary>
        public ParametrosView()
        {
            InitializeComponent();
        }


    }
}
