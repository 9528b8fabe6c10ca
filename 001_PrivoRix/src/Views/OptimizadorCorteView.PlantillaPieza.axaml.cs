/*
 * Builds the row template for the piece list in code and forwards list box picks to the view
 * model. AlCrearXaml treats the first child of paneles as a ListBox and passes each picked
 * SugerenciaMov to ElegirProducto. PlantillaPieza makes a fresh grid for each item, with a name
 * box, three number boxes and a remove button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class OptimizadorCorteView : UserControl
    {
        void AlCrearXaml()
        {
            // The first child of paneles must be a ListBox, or the handler hookup below fails.
            var lista = paneles.Children[0] as ListBox;
            lista.SelectionChanged += (_, _) =>
            {
                // A cleared selection, a non-SugerenciaMov item or another DataContext is ignored.
                if (lista.SelectedItem is SugerenciaMov s && DataContext is OptimizadorCorteViewModel vm) vm.ElegirProducto(s);
            };
        }

        // Fila de una pieza: nombre, largo, ancho, cantidad y botón para quitarla.
        static readonly FuncDataTemplate<object> PlantillaPieza = new FuncDataTemplate<object>((_, _) => CrearFilaPieza());

        static Grid CrearFilaPieza()
        {
            var fila = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,70,70,52,30"),
                ColumnSpacing = 5,
                Margin = new Thickness(0, 0, 0, 5)
            };

            var nombre = new TextBox { PlaceholderText = "Ej.: Larguero" };
            nombre.Bind(TextBox.TextProperty, new Binding("Nombre"));
            fila.Children.Add(nombre);

            fila.Children.Add(CrearCampoNumerico("Largo", 1));
            fila.Children.Add(CrearCampoNumerico("Ancho", 2));
            fila.Children.Add(CrearCampoNumerico("Cantidad", 3));

            var quitar = new Button { Padding = new Thickness(5, 3, 5, 3) };
            Grid.SetColumn(quitar, 4);
            quitar.Classes.Add("icono");
            quitar.Classes.Add("plano");
            quitar.Classes.Add("pz-quitar");
            // An empty binding path puts the row's whole data item, the piece itself, in Tag.
            quitar.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(quitar, "Quitar");

            var icono = new PathIcon { Width = 11, Height = 11 };
            // Binding to the resource observable updates the icon whenever the IconQuitar resource
            // changes.
            icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconQuitar"));
            quitar.Content = icono;
            fila.Children.Add(quitar);

            return fila;
        }

        /// <summary>
        /// The propiedad argument is a binding path on the row's item, and columna picks the grid
        /// column.
        /// </summary>
        static TextBox CrearCampoNumerico(string propiedad, int columna)
        {
            var campo = new TextBox { TextAlignment = TextAlignment.Right };
            Grid.SetColumn(campo, columna);
            campo.Bind(TextBox.TextProperty, new Binding(propiedad));
            return campo;
        }
    }
}
