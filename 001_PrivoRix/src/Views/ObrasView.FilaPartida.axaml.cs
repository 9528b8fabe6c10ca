/*
 * Builds two data templates in code: a seven-column grid row that edits one line item, and a small
 * label. Each row shows a type picker, description, unit, quantity, unit price, a read-only
 * subtotal and a remove button. Every binding path resolves against the DataContext given to that
 * template instance. The remove button binds its Tag to the whole item, so the item travels with
 * the button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using PrivoRix.Models;
using PrivoRix.ViewModels;
using PrivoRix.Services.Exports;
using PrivoRix.Services;

namespace PrivoRix.Views;

public partial class ObrasView : UserControl
{
    private partial class XamlClosure_162
    {
        /// <summary>
        /// Each call returns a new, independent row tree; serviceProvider is not read.
        /// </summary>
        public static object Build_24(System.IServiceProvider serviceProvider)
        {
            // Fixed columns total 540 px plus six 6 px gaps, so in an 800 px row the star
            // description column gets 800 − 576 = 224 px.
            var fila = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(150.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(70.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(90.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(100.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(100.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(30.0, GridUnitType.Pixel))
                },
                ColumnSpacing = 6.0,
                Margin = new Thickness(0.0, 0.0, 0.0, 5.0)
            };

            // With no Grid.SetColumn call, the picker stays in column 0.
            var tipo = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Both the choices (Tipos) and the current choice (Tipo) come from the same row item.
            tipo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tipos"));
            tipo.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding("Tipo"));
            fila.Children.Add(tipo);

            var descripcion = new TextBox
            {
                PlaceholderText = "Ej.: Hormigón H25, jornal, betonera…"
            };
            // Each later control must set its own column, or it would stack in column 0 on top of
            // the picker.
            Grid.SetColumn(descripcion, 1);
            descripcion.Bind(TextBox.TextProperty, new Binding("Descripcion"));
            fila.Children.Add(descripcion);

            var unidad = new TextBox();
            Grid.SetColumn(unidad, 2);
            unidad.Bind(TextBox.TextProperty, new Binding("Unidad"));
            fila.Children.Add(unidad);

            // Cantidad and PrecioUnitario are edited as text and right-aligned like figures.
            var cantidad = new TextBox
            {
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(cantidad, 3);
            cantidad.Bind(TextBox.TextProperty, new Binding("Cantidad"));
            fila.Children.Add(cantidad);

            var precio = new TextBox
            {
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(precio, 4);
            precio.Bind(TextBox.TextProperty, new Binding("PrecioUnitario"));
            fila.Children.Add(precio);

            // The subtotal is a TextBlock, so the user can't edit it; it only reflects the item's
            // Subtotal.
            var subtotal = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(subtotal, 5);
            subtotal.Bind(TextBlock.TextProperty, new Binding("Subtotal"));
            fila.Children.Add(subtotal);

            var quitar = new Button
            {
                Padding = new Thickness(5.0, 3.0, 5.0, 3.0)
            };
            Grid.SetColumn(quitar, 6);
            // These class names let styles pick the button's look.
            quitar.Classes.Add("icono");
            quitar.Classes.Add("plano");
            quitar.Classes.Add("apu-quitar");
            // An empty-path binding puts the row's own data item in Tag.
            quitar.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(quitar, "Quitar");

            var icono = new PathIcon
            {
                Width = 11.0,
                Height = 11.0
            };
            // The icon geometry is looked up by resource key and follows changes to that resource.
            icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconQuitar"));
            quitar.Content = icono;
            fila.Children.Add(quitar);

            return fila;
        }

        /// <summary>
        /// Label template that shows one item's Nombre in 12-point text.
        /// </summary>
        public static object Build_25(System.IServiceProvider serviceProvider)
        {
            var etiqueta = new TextBlock
            {
                FontSize = 12.0,
                Padding = new Thickness(4.0, 2.0, 4.0, 2.0)
            };
            etiqueta.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            return etiqueta;
        }
    }
}
