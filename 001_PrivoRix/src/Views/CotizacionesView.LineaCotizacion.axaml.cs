/*
 * Builds in code the control tree for one quote line and returns it as a Grid with nine columns
 * and two rows. The first row holds a delete button, then code, name, unit and stock read-only
 * texts, editable quantity, price and discount boxes, and the total. The second row holds a
 * multi-line description box. Each control binds to a property of the row's own data context. The
 * delete button and the three numeric boxes instead read SoloLectura from the nearest enclosing
 * ItemsControl's DataContext, so whether they can be edited follows the list's view model rather
 * than the line item.
 */
#nullable enable

namespace PrivoRix.Views
{
    using global::System;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Data;
    using global::Avalonia.Layout;
    using global::Avalonia.Media;

    partial class CotizacionesView :
        global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_83
        {
            // Row layout of a single quote line.
            public static object Build_9(global::System.IServiceProvider serviceProvider)
            {
                var grid = new Grid();

                var columnas = new ColumnDefinitions();
                // Capacity matches the nine Add calls below; children use column indices 0 to 8 in
                // this order.
                columnas.Capacity = 9;
                columnas.Add(new ColumnDefinition(new GridLength(44, GridUnitType.Pixel)));
                columnas.Add(new ColumnDefinition(new GridLength(88, GridUnitType.Pixel)));
                // Column 2 is the only star column, so the name gets whatever width the eight
                // fixed columns leave. Those take 44+88+48+52+60+82+62+88 = 524 px, so 700 px of
                // usable width leaves the name 176 px.
                columnas.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                columnas.Add(new ColumnDefinition(new GridLength(48, GridUnitType.Pixel)));
                columnas.Add(new ColumnDefinition(new GridLength(52, GridUnitType.Pixel)));
                columnas.Add(new ColumnDefinition(new GridLength(60, GridUnitType.Pixel)));
                columnas.Add(new ColumnDefinition(new GridLength(82, GridUnitType.Pixel)));
                columnas.Add(new ColumnDefinition(new GridLength(62, GridUnitType.Pixel)));
                columnas.Add(new ColumnDefinition(new GridLength(88, GridUnitType.Pixel)));
                grid.ColumnDefinitions = columnas;

                var filas = new RowDefinitions();
                filas.Capacity = 2;
                // Both rows are Auto: row 0 is as tall as its tallest control, and row 1 is sized
                // by the description box, which is at least 40 px.
                filas.Add(new RowDefinition(new GridLength(0, GridUnitType.Auto)));
                filas.Add(new RowDefinition(new GridLength(0, GridUnitType.Auto)));
                grid.RowDefinitions = filas;

                grid.Margin = new Thickness(8, 4, 8, 4);

                var botonEliminar = new Button();
                grid.Children.Add(botonEliminar);
                Grid.SetColumn(botonEliminar, 0);
                botonEliminar.Classes.Add("icono");
                botonEliminar.Classes.Add("rojo");
                botonEliminar.Classes.Add("quitar-linea");
                // An empty-path Binding takes the whole data context, so the button carries its
                // own line item as Tag.
                botonEliminar.Bind(Control.TagProperty, new Binding());
                // The leading "!" negates the flag, so the button is enabled only while
                // SoloLectura is false.
                botonEliminar.Bind(InputElement.IsEnabledProperty, SoloLecturaBinding("!DataContext.SoloLectura"));
                botonEliminar.Padding = new Thickness(6, 3, 6, 3);
                botonEliminar.VerticalAlignment = VerticalAlignment.Top;
                botonEliminar.HorizontalAlignment = HorizontalAlignment.Left;
                ToolTip.SetTip(botonEliminar, "Eliminar");

                var icono = new PathIcon();
                botonEliminar.Content = icono;
                // The icon geometry comes from the IconBasurero resource through an observable, so
                // it follows the resource if that resource changes.
                icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconBasurero"));
                icono.Width = 13;
                icono.Height = 13;

                var codigo = new TextBlock();
                grid.Children.Add(codigo);
                Grid.SetColumn(codigo, 1);
                codigo.Bind(TextBlock.TextProperty, new Binding("Codigo"));
                codigo.FontSize = 12;
                codigo.VerticalAlignment = VerticalAlignment.Top;
                codigo.Margin = new Thickness(0, 5, 4, 0);
                // Long codes are cut with an ellipsis to fit the 88 px column, while the name
                // below wraps and grows the row instead.
                codigo.TextTrimming = TextTrimming.CharacterEllipsis;

                var nombre = new TextBlock();
                grid.Children.Add(nombre);
                Grid.SetColumn(nombre, 2);
                nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
                nombre.FontSize = 12;
                nombre.Margin = new Thickness(0, 5, 6, 0);
                nombre.TextWrapping = TextWrapping.Wrap;

                var descripcion = new TextBox();
                grid.Children.Add(descripcion);
                // Row 1, columns 1 through 7 runs from under the code to under the discount,
                // leaving the delete and total columns empty on that row.
                Grid.SetRow(descripcion, 1);
                Grid.SetColumn(descripcion, 1);
                Grid.SetColumnSpan(descripcion, 7);
                descripcion.Bind(TextBox.TextProperty, new Binding("Descripcion"));
                descripcion.FontSize = 11;
                // AcceptsReturn lets Enter insert a line break instead of leaving the text
                // unchanged, which matches the wrapping multi-line description.
                descripcion.AcceptsReturn = true;
                descripcion.TextWrapping = TextWrapping.Wrap;
                descripcion.MinHeight = 40;
                descripcion.Margin = new Thickness(0, 4, 4, 0);
                descripcion.PlaceholderText = "Descripción / detalle";

                var unidad = new TextBlock();
                grid.Children.Add(unidad);
                Grid.SetColumn(unidad, 3);
                unidad.Bind(TextBlock.TextProperty, new Binding("Unidad"));
                unidad.FontSize = 12;
                unidad.VerticalAlignment = VerticalAlignment.Top;
                unidad.Margin = new Thickness(0, 5, 0, 0);

                var existencia = new TextBlock();
                grid.Children.Add(existencia);
                Grid.SetColumn(existencia, 4);
                existencia.Bind(TextBlock.TextProperty, new Binding("Existencia"));
                existencia.FontSize = 12;
                existencia.VerticalAlignment = VerticalAlignment.Top;
                existencia.Margin = new Thickness(0, 5, 0, 0);

                var cantidad = new TextBox();
                grid.Children.Add(cantidad);
                Grid.SetColumn(cantidad, 5);
                // TextBox.Text binds two-way by default in Avalonia, so typed quantities are
                // written back to Cantidad.
                cantidad.Bind(TextBox.TextProperty, new Binding("Cantidad"));
                // Unlike the delete button, this path is not negated: the box is read-only exactly
                // when SoloLectura is true.
                cantidad.Bind(TextBox.IsReadOnlyProperty, SoloLecturaBinding("DataContext.SoloLectura"));
                cantidad.FontSize = 12;
                cantidad.Padding = new Thickness(6, 3, 6, 3);
                cantidad.Margin = new Thickness(0, 0, 4, 0);
                cantidad.VerticalAlignment = VerticalAlignment.Top;

                var precio = new TextBox();
                grid.Children.Add(precio);
                Grid.SetColumn(precio, 6);
                precio.Bind(TextBox.TextProperty, new Binding("PrecioUnitario"));
                precio.Bind(TextBox.IsReadOnlyProperty, SoloLecturaBinding("DataContext.SoloLectura"));
                precio.FontSize = 12;
                precio.Padding = new Thickness(6, 3, 6, 3);
                precio.Margin = new Thickness(0, 0, 4, 0);
                precio.VerticalAlignment = VerticalAlignment.Top;

                var descuento = new TextBox();
                grid.Children.Add(descuento);
                Grid.SetColumn(descuento, 7);
                descuento.Bind(TextBox.TextProperty, new Binding("Descuento"));
                descuento.Bind(TextBox.IsReadOnlyProperty, SoloLecturaBinding("DataContext.SoloLectura"));
                descuento.FontSize = 12;
                descuento.Padding = new Thickness(6, 3, 6, 3);
                descuento.Margin = new Thickness(0, 0, 4, 0);
                descuento.VerticalAlignment = VerticalAlignment.Top;

                var total = new TextBlock();
                grid.Children.Add(total);
                Grid.SetColumn(total, 8);
                // Total is only displayed. Right alignment inside the last 88 px column keeps
                // amounts in different rows lined up.
                total.Bind(TextBlock.TextProperty, new Binding("Total"));
                total.FontSize = 12;
                total.FontWeight = FontWeight.SemiBold;
                total.VerticalAlignment = VerticalAlignment.Top;
                total.Margin = new Thickness(0, 5, 0, 0);
                total.TextAlignment = TextAlignment.Right;

                return grid;
            }

            // Binds to the read-only flag of the quotes view model held by the enclosing list.
            private static Binding SoloLecturaBinding(string path)
            {
                // FindAncestor walks up from the bound control to the first ItemsControl, and the
                // path then starts at that control's DataContext. This is how rows reach the
                // list-level flag even though their own DataContext is a line item.
                return new Binding(path)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                };
            }
        }
    }
}
