/*
 * Builds, in code, the Avalonia controls for the rows and cells of the cutting optimizer view: a
 * piece row, the actions for a scrap piece, a lone edit button and a description text cell. Each
 * control binds to its DataContext by property path, so it only works where the row's item is that
 * context. The buttons get no click handler here. Their style classes tell them apart, and their
 * Tag holds the bound item itself. The two private helpers supply the numeric text boxes and the
 * resource-backed icons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class OptimizadorCorteView : UserControl
    {
        // Fila de pieza: tipo, etiqueta, medidas, cantidad y botón para quitarla.
        internal static Control CrearFilaPieza()
        {
            var fila = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("320,*,100,100,70,30"),
                ColumnSpacing = 6,
                Margin = new Thickness(0, 0, 0, 5)
            };

            var tipo = new ComboBox();
            // The choices come from the row item's Tipos, and the chosen one is bound to its Tipo.
            // With no Grid.SetColumn call, the combo stays in column 0.
            tipo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tipos"));
            tipo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Tipo"));
            // Each type in the list is shown by its Nombre.
            tipo.DisplayMemberBinding = new Binding("Nombre");
            tipo.HorizontalAlignment = HorizontalAlignment.Stretch;
            fila.Children.Add(tipo);

            var etiqueta = new TextBox();
            Grid.SetColumn(etiqueta, 1);
            etiqueta.Bind(TextBox.TextProperty, new Binding("Etiqueta"));
            etiqueta.PlaceholderText = "Ej.: Travesaño";
            fila.Children.Add(etiqueta);

            // Length, width and quantity go in columns 2 to 4, bound through Text, so converting
            // the text to the item's property types is left to the binding.
            fila.Children.Add(CrearCampoNumerico(2, "LargoMm"));
            fila.Children.Add(CrearCampoNumerico(3, "AnchoMm"));
            fila.Children.Add(CrearCampoNumerico(4, "Cantidad"));

            var quitar = new Button();
            Grid.SetColumn(quitar, 5);
            quitar.Classes.Add("icono");
            quitar.Classes.Add("plano");
            quitar.Classes.Add("dp-quitar");
            // An empty Binding points Tag at the whole DataContext, so the button carries the
            // piece item it belongs to.
            quitar.Bind(Control.TagProperty, new Binding());
            quitar.Padding = new Thickness(5, 3, 5, 3);
            ToolTip.SetTip(quitar, "Quitar");
            quitar.Content = CrearIcono("IconQuitar", 11);
            fila.Children.Add(quitar);

            return fila;
        }

        // Acciones sobre un retazo: corregir su medida o descartarlo.
        internal static Control CrearAccionesRetazo()
        {
            var acciones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(4, 2, 4, 2)
            };

            var editar = new Button();
            editar.Classes.Add("icono");
            editar.Classes.Add("plano");
            editar.Classes.Add("rz-editar");
            // Like the remove button, it holds the scrap item in Tag, and the rz-editar and
            // rz-descartar classes separate the two actions.
            editar.Bind(Control.TagProperty, new Binding());
            editar.Padding = new Thickness(6, 3, 6, 3);
            ToolTip.SetTip(editar, "Corregir la medida");
            editar.Content = CrearIcono("IconEditar", 12);
            acciones.Children.Add(editar);

            var descartar = new Button();
            descartar.Classes.Add("plano");
            descartar.Classes.Add("rz-descartar");
            descartar.Bind(Control.TagProperty, new Binding());
            descartar.Padding = new Thickness(8, 3, 8, 3);
            ToolTip.SetTip(descartar, "Ya no sirve (se usó en otra cosa o se botó)");
            // Unlike the edit button, it has no "icono" class and shows a text label.
            descartar.Content = new TextBlock { Text = "Descartar", FontSize = 11.5 };
            acciones.Children.Add(descartar);

            return acciones;
        }

        /// <summary>
        /// Same Tag and class pattern as the other buttons, with class mt-editar and its own
        /// margin, and no panel around it.
        /// </summary>
        internal static Control CrearBotonEditar()
        {
            var editar = new Button();
            editar.Classes.Add("icono");
            editar.Classes.Add("plano");
            editar.Classes.Add("mt-editar");
            editar.Bind(Control.TagProperty, new Binding());
            editar.Padding = new Thickness(7, 3, 7, 3);
            editar.Margin = new Thickness(4, 2, 4, 2);
            ToolTip.SetTip(editar, "Editar");
            editar.Content = CrearIcono("IconEditar", 12);
            return editar;
        }

        internal static Control CrearCeldaTexto()
        {
            var texto = new TextBlock();
            // Shows the item's Descripcion as read-only text.
            texto.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            texto.FontSize = 12;
            texto.Padding = new Thickness(4, 2, 4, 2);
            return texto;
        }

        private static TextBox CrearCampoNumerico(int columna, string ruta)
        {
            var campo = new TextBox();
            Grid.SetColumn(campo, columna);
            campo.Bind(TextBox.TextProperty, new Binding(ruta));
            campo.TextAlignment = TextAlignment.Right;
            return campo;
        }

        private static PathIcon CrearIcono(string recurso, double tamano)
        {
            var icono = new PathIcon();
            // Binds Data to an observable of the keyed resource, so the geometry is looked up in
            // resources the icon can reach and follows later changes to that resource.
            icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable(recurso));
            icono.Width = tamano;
            icono.Height = tamano;
            return icono;
        }
    }
}
