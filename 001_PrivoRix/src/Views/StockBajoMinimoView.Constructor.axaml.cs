/*
 * Creates this user control and builds its content from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class StockBajoMinimoView : UserControl
    {
        public StockBajoMinimoView()
        {
            InitializeComponent();
        }
    }
}
