/*
 * Builds, in code instead of markup, the controls HabilidadesView uses for items: a horizontal row
 * of matrix cells, each cell button, a legend entry, an edit button, and a description row with a
 * combo box. Every builder returns a new control whose content comes only from bindings resolved
 * against the DataContext it later receives. The bound items must therefore expose the named
 * properties, such as Celdas, Texto, Fondo, Nombre, Opciones and Seleccionada. Style classes like
 * plano and hb-celda connect each control to matching styles.
 */
namespace PrivoRix.Views {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using PrivoRix.ViewModels;

    public partial class HabilidadesView : UserControl {
        /// <summary>
        /// The row lists the Celdas collection left to right and builds each item with CrearCelda.
        /// The celda argument goes unused because the cell reads its item through its DataContext.
        /// </summary>
        private static ItemsControl CrearFilaCeldas() {
            var fila = new ItemsControl();
            fila.Bind(ItemsControl.ItemsSourceProperty, new Binding("Celdas"));
            // A height of 38 equals the cell button height, so each row holds exactly one line of
            // cells, and the bottom margin of 4 spaces the rows apart.
            fila.Height = 38;
            fila.Margin = new Thickness(0, 0, 0, 4);
            fila.ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });
            fila.ItemTemplate = new FuncDataTemplate<CeldaMatrizRow>((celda, _) => CrearCelda());
            return fila;
        }

        private static Button CrearCelda() {
            var boton = new Button();
            boton.Classes.Add("plano");
            boton.Classes.Add("hb-celda");
            // A Binding with no path sets Tag to the DataContext itself, the cell item, so a click
            // handler can find the pressed cell from the sender's Tag.
            boton.Bind(Control.TagProperty, new Binding());
            boton.Width = 118;
            boton.Height = 38;
            boton.Margin = new Thickness(0, 0, 4, 0);
            boton.Padding = new Thickness(0);
            // Stretching the content with zero padding lets the Border fill the whole 118 by 38
            // button, so the Fondo background covers the entire cell.
            boton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            boton.VerticalContentAlignment = VerticalAlignment.Stretch;
            boton.Bind(ToolTip.TipProperty, new Binding("Detalle"));

            var marco = new Border();
            boton.Content = marco;
            marco.Bind(Border.BackgroundProperty, new Binding("Fondo"));
            // The brush comes from the LineaSuave resource through an observable, so it follows
            // the resource if the resource changes.
            marco.Bind(Border.BorderBrushProperty, marco.GetResourceObservable("LineaSuave"));
            marco.BorderThickness = new Thickness(1);
            marco.CornerRadius = new CornerRadius(5);

            var texto = new TextBlock();
            marco.Child = texto;
            texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
            texto.Bind(TextBlock.ForegroundProperty, new Binding("ColorTexto"));
            texto.FontWeight = FontWeight.SemiBold;
            texto.HorizontalAlignment = HorizontalAlignment.Center;
            texto.VerticalAlignment = VerticalAlignment.Center;
            return boton;
        }

        private static StackPanel CrearLeyenda() {
            var panel = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            // A corner radius of 5, half of the 10 px side, makes the square render as a circle.
            var punto = new Border {
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(5)
            };
            punto.Bind(Border.BackgroundProperty, new Binding("Color"));
            panel.Children.Add(punto);

            var nombre = new TextBlock();
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            panel.Children.Add(nombre);
            return panel;
        }

        private static Button CrearBotonEditar() {
            var boton = new Button();
            boton.Classes.Add("icono");
            boton.Classes.Add("plano");
            boton.Classes.Add("hb-turno");
            // As with cells, Tag holds the bound item so the edit handler knows which entry to
            // edit.
            boton.Bind(Control.TagProperty, new Binding());
            boton.Padding = new Thickness(7, 3, 7, 3);
            boton.Margin = new Thickness(4, 2, 4, 2);
            ToolTip.SetTip(boton, "Editar");

            var icono = new PathIcon();
            boton.Content = icono;
            icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconEditar"));
            icono.Width = 12;
            icono.Height = 12;
            return boton;
        }

        private static Grid CrearFilaSeleccion() {
            // In a 500 px wide grid, the star column gets 280 px after the 10 px gap and the fixed
            // 210 px combo column.
            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(10, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(210, GridUnitType.Pixel))
                },
                Margin = new Thickness(0, 3, 0, 3)
            };

            var etiqueta = new TextBlock();
            grid.Children.Add(etiqueta);
            etiqueta.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            etiqueta.VerticalAlignment = VerticalAlignment.Center;
            // The label stays in column 0 and is cut with an ellipsis when it is wider than the
            // star column.
            etiqueta.TextTrimming = TextTrimming.CharacterEllipsis;

            var combo = new ComboBox();
            grid.Children.Add(combo);
            Grid.SetColumn(combo, 2);
            combo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Opciones"));
            // SelectedItem binds two-way by default, so picking an option writes it back to
            // Seleccionada.
            combo.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding("Seleccionada"));
            combo.DisplayMemberBinding = new Binding("Nombre");
            combo.HorizontalAlignment = HorizontalAlignment.Stretch;
            return grid;
        }
    }
}
