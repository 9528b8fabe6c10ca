/*
 * Builds the Avalonia controls for parts of the sales view in code, with no XAML. The pieces are a
 * category header row, an article row, an empty four-column panel for payment methods, and a
 * payment button. Each control reads its text, icon and command through bindings on its data
 * context, so the caller must set a suitable DataContext, usually as an item template. Every call
 * returns a fresh control tree and no state is shared between calls.
 */
using Avalonia; using Avalonia.Controls; using Avalonia.Controls.Documents; using Avalonia.Controls.Primitives; using Avalonia.Input; using Avalonia.Layout; using Avalonia.Media; using Avalonia.Platform.Storage; using Avalonia.Threading;
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.IO; using System.Linq; using System.Text;
using System.Text.RegularExpressions; using System.Threading.Tasks; using PrivoRix.Models; using PrivoRix.Services; using PrivoRix.ViewModels;
namespace PrivoRix.Views {
    public partial class VentasView : UserControl {
        private Grid CreateCategorySection() {
            // The first column is fixed at 140 units for the category name, and the sale type
            // takes whatever width is left.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("140,*"), Cursor = new Cursor(StandardCursorType.Hand) };
            header.Children.Add(new TextBlock { [Grid.ColumnProperty] = 0, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("NombreCategoria"), FontSize = 12 });
            header.Children.Add(new TextBlock { [Grid.ColumnProperty] = 1, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("TipoVenta"), FontSize = 12, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
            return header;
        }
        private Grid CreateArticuloCard() {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 12, Margin = new Thickness(0, 5) };
            grid.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("NombreArticulo"), FontSize = 15, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
            var tbCant = new TextBlock { [Grid.ColumnProperty] = 1, FontSize = 15, FontWeight = FontWeight.Bold, Opacity = 0.6 };
            // The quantity is split into two runs so that only the number is bound and the "×"
            // prefix stays fixed, giving text such as "×3".
            tbCant.Inlines.Add(new Run { Text = "×" }); tbCant.Inlines.Add(new Run { [!Run.TextProperty] = new Avalonia.Data.Binding("Cantidad") });
            grid.Children.Add(tbCant);
            var tbPrecio = new TextBlock { [Grid.ColumnProperty] = 2, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Precio"), FontSize = 16, FontWeight = FontWeight.ExtraBold };
            // The brush comes from the "VvPrecio" resource through an observable, so the colour
            // follows any change to that resource.
            tbPrecio.Bind(TextBlock.ForegroundProperty, tbPrecio.GetResourceObservable("VvPrecio"));
            grid.Children.Add(tbPrecio);
            return grid;
        }
        private UniformGrid CreatePaymentMethodsPanel() {
            // Children fill four columns and the row count follows from the child count, so six
            // methods give two rows.
            return new UniformGrid { Columns = 4 };
        }
        private Button CreatePaymentButton() {
            // The button's own DataContext is the payment item, so the command is looked up on the
            // DataContext of the nearest ItemsControl ancestor. The empty binding passes that
            // payment item as the parameter, which means the button only gets a command when it
            // sits inside an ItemsControl.
            var btn = new Button { Classes = { "vv-pago" }, [!Button.CommandProperty] = new Avalonia.Data.Binding("DataContext.CobrarCommand") { RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } }, [!Button.CommandParameterProperty] = new Avalonia.Data.Binding() };
            var sp = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
            sp.Children.Add(new PathIcon { [!PathIcon.DataProperty] = new Avalonia.Data.Binding("Icono"), Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Center });
            sp.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Nombre"), HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            btn.Content = sp; return btn;
        }
    }
}
