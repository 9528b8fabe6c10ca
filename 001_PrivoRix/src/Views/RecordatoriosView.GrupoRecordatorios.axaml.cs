/*
 * Builds one group's visual tree in code: a bold title bound to Titulo, MostrarTitulo and
 * Color.Pincel, above an ItemsControl that lists Items. All bindings resolve against the
 * DataContext the returned panel inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class RecordatoriosView : UserControl
    {
        private static Control CrearGrupoRecordatorios()
        {
            // The 10-unit bottom margin spaces this group from whatever is stacked below it.
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 10)
            };

            var titulo = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(4, 4, 0, 6)
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            titulo.Bind(Visual.IsVisibleProperty, new Binding("MostrarTitulo"));
            titulo.Bind(TextBlock.ForegroundProperty, new Binding("Color.Pincel"));
            panel.Children.Add(titulo);

            var items = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<ItemRecordatorio>((item, scope) => CrearItemRecordatorio())
            };
            items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
            panel.Children.Add(items);

            return panel;
        }
    }
}
