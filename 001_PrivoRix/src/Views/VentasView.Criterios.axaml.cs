/*
 * Builds, in code, the Avalonia controls for the sales view's per-line and criterion items: a
 * line-detail panel, a net-amount text box, a criterion header, a criterion selection button and
 * two empty layout panels. Each control binds to properties of its own DataContext, the item it
 * shows. The editable boxes and the button also reach up the visual tree. The boxes read IsBusy
 * from the enclosing DataGrid's DataContext to disable themselves while busy. The button runs a
 * command found on the enclosing ItemsControl's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.Models;
using static PrivoRix.Services.Auth;
using System;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class VentasView : UserControl
    {
        /// <summary>
        /// Loads the XAML markup for this partial class. The static factories below hold no
        /// instance state, so each call returns a new, separate control tree.
        /// </summary>
        public VentasView() => AvaloniaXamlLoader.Load(this);

        /// <summary>
        /// Finds the nearest DataGrid ancestor, reads IsBusy from its DataContext and inverts it
        /// with BoolConverters.Not. When this is bound to IsEnabled, true from IsBusy yields false,
        /// disabling the control. A new Binding is made on each call so every target gets its own
        /// binding object.
        /// </summary>
        private static Binding NoOcupadoBinding() => new Binding("DataContext.IsBusy")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) },
            Converter = BoolConverters.Not
        };

        /// <summary>
        /// Stacks the item's HelpText, wrapped, above an editable Descripcion box.
        /// </summary>
        private static Control CrearDetalleLinea()
        {
            var p_tint = new StackPanel { Margin = new Thickness(6, 4, 6, 4), Spacing = 4, VerticalAlignment = VerticalAlignment.Center };

            var tb1 = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("HelpText"),
                TextWrapping = TextWrapping.Wrap
            };
            p_tint.Children.Add(tb1);

            var tb2 = new TextBox();
            tb2[!TextBox.TextProperty] = new Binding("Descripcion");
            // The description box is shown only while the item's RequiereAgrandeza is true.
            tb2[!Visual.IsVisibleProperty] = new Binding("RequiereAgrandeza");
            tb2[!InputElement.IsEnabledProperty] = NoOcupadoBinding();
            tb2.PlaceholderText = "Detalle / descripción";
            // AcceptsReturn with wrapping makes the box multiline, and MinHeight keeps room for
            // about two lines of text.
            tb2.AcceptsReturn = true; tb2.TextWrapping = TextWrapping.Wrap; tb2.MinHeight = 44; tb2.FontSize = 11.5;
            p_tint.Children.Add(tb2);

            return p_tint;
        }

        private static Control CrearNetoLinea()
        {
            var tb3 = new TextBox();
            // The neto-linea class lets styles target this box. Its text is right-aligned so
            // amounts line up.
            tb3.Classes.Add("neto-linea");
            tb3[!TextBox.TextProperty] = new Binding("NetoLineInput");
            tb3.TextAlignment = TextAlignment.Right;
            tb3.Margin = new Thickness(4, 3, 4, 3);
            tb3.MinWidth = 120;
            tb3.VerticalAlignment = VerticalAlignment.Center;
            tb3[!InputElement.IsEnabledProperty] = NoOcupadoBinding();
            return tb3;
        }

        private static Control CrearCabeceraCriterio()
        {
            var tb6 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

            var tb4 = new PathIcon();
            tb4[!PathIcon.DataProperty] = new Binding("Data");
            tb4.Width = 15; tb4.Height = 15; tb4.VerticalAlignment = VerticalAlignment.Center;
            tb6.Children.Add(tb4);

            var tb5 = new TextBlock();
            tb5[!TextBlock.TextProperty] = new Binding("Titulo");
            tb5.FontWeight = FontWeight.SemiBold; tb5.VerticalAlignment = VerticalAlignment.Center;
            tb6.Children.Add(tb5);

            return tb6;
        }

        private static Panel CrearPanelCriterios()
        {
            // UniformGrid with three columns gives every child an equal cell, filled row by row.
            // Seven children, for example, make three rows, with a single child in the last row.
            var tb7 = new UniformGrid { Columns = 3 };
            return tb7;
        }

        private static Control CrearBotonCriterio()
        {
            var tb16 = new Button();
            // Adds or removes the accent class as the item's IsCriteria changes.
            tb16.BindClass("accent", new Binding("IsCriteria"), null);
            tb16.Margin = new Thickness(3); tb16.HorizontalAlignment = HorizontalAlignment.Stretch; tb16.MinHeight = 58;
            tb16.HorizontalContentAlignment = HorizontalAlignment.Center; tb16.VerticalContentAlignment = VerticalAlignment.Center;
            // The command lives on the nearest ItemsControl's DataContext rather than on the item,
            // hence the ancestor lookup.
            tb16[!Button.CommandProperty] = new Binding("DataContext.SeleccionarVendedorCriterioCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            };
            // A path-less Binding passes the button's own DataContext, the item, as the command
            // parameter.
            tb16[!Button.CommandParameterProperty] = new Binding();

            var tb14 = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
            tb16.Content = tb14;

            var tb12 = new PathIcon();
            tb12[!PathIcon.DataProperty] = new Binding("Data");
            tb12.Width = 16; tb12.Height = 16; tb12.HorizontalAlignment = HorizontalAlignment.Center;
            tb14.Children.Add(tb12);

            var tb13 = new TextBlock();
            tb13[!TextBlock.TextProperty] = new Binding("Titulo");
            tb13.FontSize = 11; tb13.FontWeight = FontWeight.SemiBold; tb13.HorizontalAlignment = HorizontalAlignment.Center;
            tb14.Children.Add(tb13);

            return tb16;
        }

        private static Panel CrearPanelHorizontal()
        {
            // Horizontal stack with 8 units between children, created new on each call.
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            return panel;
        }
    }
}
