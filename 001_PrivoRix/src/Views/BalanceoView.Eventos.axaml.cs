/*
 * Converts clicks on row buttons into row moves: the class ba-izq calls BalanceoViewModel.Mover
 * with the button's Tag row and -1, and ba-der does the same with +1. The constructor attaches a
 * bubbling Click handler for the whole view, and Nav_Click applies the same test.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System.Linq;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class BalanceoView : UserControl
    {
        public BalanceoView()
        {
            InitializeComponent();
            // Handler unico para mover elementos (tablet no siempre dispara Command)
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Avalonia.Visual v) return;
                if (DataContext is not BalanceoViewModel vm) return;
                // The click source may be a visual inside the button, so the nearest Button at or
                // above it is used.
                var btn = v.GetSelfAndVisualAncestors()
                           .OfType<Button>().FirstOrDefault();
                var row = (btn?.Tag) as ElementoBalRow;
                if (row == null) return;
                if (btn!.Classes.Contains("ba-izq")) vm.Mover(row, -1);
                else if (btn.Classes.Contains("ba-der")) vm.Mover(row, +1);
                else return;
                // Because handledEventsToo is false, a click that is already handled is not moved
                // twice.
                e.Handled = true;
            }, RoutingStrategies.Bubble, handledEventsToo: false);
        }
        /// <summary>
        /// Clicks lacking a row Tag or a direction class stay unhandled.
        /// </summary>
        private void Nav_Click(object? s, RoutedEventArgs e)
        {
            if (e.Source is not Avalonia.Visual v) return;
            if (DataContext is not BalanceoViewModel vm) return;
            var btn = v.GetSelfAndVisualAncestors()
                       .OfType<Button>().FirstOrDefault();
            var row = (btn?.Tag) as ElementoBalRow;
            if (row == null) return;
            if (btn!.Classes.Contains("ba-izq")) vm.Mover(row, -1);
            else if (btn.Classes.Contains("ba-der")) vm.Mover(row, +1);
            else return;
            e.Handled = true;
        }
    }
}
