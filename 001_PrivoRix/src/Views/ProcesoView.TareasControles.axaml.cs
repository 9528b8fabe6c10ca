/*
 * Builds, in code, the row templates for a stage's task list and control list in the process view.
 * Each template returns a fresh Grid per item whose child texts and buttons bind to that item's
 * properties through the DataContext the list supplies. The row and its buttons also bind Tag to
 * the item itself and carry style classes, so code elsewhere that reacts to those classes can find
 * the item a row or button stands for.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.Models;

namespace PrivoRix.Views
{
    // Las tareas de cada etapa se arrastran para cambiarlas de lugar o de etapa;
    // los controles, para llevarlos a otra etapa.
    public partial class ProcesoView : UserControl
    {
        public ProcesoView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Declared as FuncDataTemplate&lt;object&gt;, so it accepts any item. The lambda ignores
        /// the item and the name scope because every value comes from bindings, not from reading
        /// the item directly.
        /// </summary>
        private IDataTemplate CrearPlantillaTarea()
        {
            return new FuncDataTemplate<object>((_, _) =>
            {
                // A Transparent background, unlike a null one, lets the whole row receive pointer
                // input, including the empty space between its texts.
                var fila = new Grid
                {
                    Background = Brushes.Transparent,
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
                };
                // Task rows carry both classes; control rows further down carry only "dd-fuente".
                fila.Classes.Add("dd-fuente");
                fila.Classes.Add("dd-destino");
                // A Binding with no path binds to the DataContext itself, so Tag holds the item
                // object.
                fila.Bind(Control.TagProperty, new Binding());
                // The margin comes from the item's Margen property, so each task can be offset on
                // its own.
                fila.Bind(Layoutable.MarginProperty, new Binding("Margen"));
                ToolTip.SetTip(fila, "Arrástrala para cambiarla de lugar o de etapa");

                var numero = new TextBlock
                {
                    Margin = new Thickness(0, 0, 7, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                numero.Bind(TextBlock.TextProperty, new Binding("Numero"));
                fila.Children.Add(numero);

                var nombre = new TextBlock
                {
                    FontSize = 12.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                // The name sits in the star column, so it takes the width left over by the number
                // and the button and wraps inside it.
                Grid.SetColumn(nombre, 1);
                nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
                fila.Children.Add(nombre);

                var quitar = new Button
                {
                    Content = new TextBlock { Text = "✕", FontSize = 10, Opacity = 0.6 }
                };
                Grid.SetColumn(quitar, 2);
                quitar.Classes.Add("plano");
                quitar.Classes.Add("chico");
                quitar.Classes.Add("pr-quitar-tarea");
                // The remove button gets the same item in its Tag, so it is tied to its own row's
                // item.
                quitar.Bind(Control.TagProperty, new Binding());
                ToolTip.SetTip(quitar, "Quitar la tarea");
                fila.Children.Add(quitar);

                return fila;
            });
        }

        private IDataTemplate CrearPlantillaControl()
        {
            return new FuncDataTemplate<object>((_, _) =>
            {
                // Same transparent hit area as task rows, but with two columns: texts and buttons.
                var fila = new Grid
                {
                    Background = Brushes.Transparent,
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                fila.Classes.Add("dd-fuente");
                fila.Bind(Control.TagProperty, new Binding());
                ToolTip.SetTip(fila, "Arrástralo a otra etapa");

                var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

                var nombre = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
                nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
                textos.Children.Add(nombre);

                var detalle = new TextBlock
                {
                    FontSize = 9.5,
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeight.SemiBold
                };
                detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
                // The detail line is hidden when TieneDetalle is false, so no empty line takes
                // space.
                detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneDetalle"));
                // The resource observable looks up "Acento" from the detail's place in the tree
                // and pushes a new brush whenever that resource changes.
                detalle.Bind(TextBlock.ForegroundProperty, detalle.GetResourceObservable("Acento"));
                textos.Children.Add(detalle);

                var critico = new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(4, 0, 4, 0),
                    Background = new SolidColorBrush(Color.Parse("#D13438")),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 1, 0, 0),
                    Child = new TextBlock
                    {
                        Text = "PUNTO CRÍTICO",
                        FontSize = 8.5,
                        FontWeight = FontWeight.Bold,
                        Foreground = Brushes.White
                    }
                };
                critico.Bind(Visual.IsVisibleProperty, new Binding("EsPuntoCritico"));
                textos.Children.Add(critico);

                fila.Children.Add(textos);

                var botones = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Top
                };
                // Top alignment keeps the buttons level with the first line when the texts wrap
                // onto several lines.
                Grid.SetColumn(botones, 1);

                var editar = new Button
                {
                    Content = new PathIcon
                    {
                        Data = this.FindResource("IconEditar") as Geometry,
                        Width = 9,
                        Height = 9
                    }
                };
                editar.Classes.Add("icono");
                editar.Classes.Add("plano");
                editar.Classes.Add("chico");
                editar.Classes.Add("pr-editar-control");
                // Edit and remove both carry the item in Tag; only their classes set them apart.
                editar.Bind(Control.TagProperty, new Binding());
                ToolTip.SetTip(editar, "Cambiar el control");
                botones.Children.Add(editar);

                var quitar = new Button
                {
                    Content = new TextBlock { Text = "✕", FontSize = 9.5, Opacity = 0.6 }
                };
                quitar.Classes.Add("plano");
                quitar.Classes.Add("chico");
                quitar.Classes.Add("pr-quitar-control");
                quitar.Bind(Control.TagProperty, new Binding());
                ToolTip.SetTip(quitar, "Quitar el control");
                botones.Children.Add(quitar);

                fila.Children.Add(botones);

                return fila;
            });
        }
    }
}
