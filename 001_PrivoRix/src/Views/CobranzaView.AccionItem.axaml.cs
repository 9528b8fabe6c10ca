/*
 * Shows collection actions as cards. CobranzaView loads its layout from markup, while
 * AccionItemView builds its card in code: a header row with the action on the left and date · user
 * on the right, then a wrapped detail line. Every binding takes its values from the control's
 * DataContext, which this code never sets.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class CobranzaView : UserControl
    {
        public CobranzaView()
        {
            // Builds the controls declared in the companion markup, so it has to run before they
            // can be used.
            InitializeComponent();
        }
    }

    public class AccionItemView : UserControl
    {
        public AccionItemView()
        {
            var border = new Border { Classes = { "card" }, Padding = new Avalonia.Thickness(10,10,10,10), Margin = new Avalonia.Thickness(0,3,0,3) };
            var sp = new StackPanel { Spacing = 3 };
            // The Star column takes the leftover width for the action text, and the Auto column
            // only fits the date and user panel, which keeps that panel at the right edge.
            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(Avalonia.Controls.GridLength.Star), new ColumnDefinition(Avalonia.Controls.GridLength.Auto) } };
            var txtAccion = new TextBlock { FontSize = 12, FontWeight = Avalonia.Media.FontWeights.SemiBold, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Accion") }; Grid.SetColumn(txtAccion,0);
            grid.Children.Add(txtAccion);
            var detallePanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 }; Grid.SetColumn(detallePanel,1);
            var txtFecha = new TextBlock { FontSize = 11, Classes = { "label" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Fecha") };
            detallePanel.Children.Add(txtFecha);
            detallePanel.Children.Add(new TextBlock { FontSize = 11, Classes = { "label" }, Text = "·" });
            var txtUsuario = new TextBlock { FontSize = 11, Classes = { "label" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Usuario") };
            detallePanel.Children.Add(txtUsuario);
            grid.Children.Add(detallePanel);
            var txtDetalle = new TextBlock
            {
                FontSize = 12,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Detalle"),
                [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("Detalle") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty }
            };
            sp.Children.Add(grid);
            sp.Children.Add(txtDetalle);
            border.Child = sp;
            Content = border;
        }
    }
}
