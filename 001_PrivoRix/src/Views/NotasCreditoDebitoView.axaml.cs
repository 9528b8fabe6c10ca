/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views
{
    public partial class NotasCreditoDebitoView : UserControl
    {
        public NotasCreditoDebitoView()
        {
            InitializeComponent();
        }
    }
}
