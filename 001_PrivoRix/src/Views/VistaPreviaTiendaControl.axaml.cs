/*
 * Avalonia user control whose code only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.Models;

namespace PrivoRix.Views
{
    public partial class VistaPreviaTiendaControl : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the elements declared in the XAML layout.
        /// </summary>
        public VistaPreviaTiendaControl() { InitializeComponent(); }
    }
}
