/*
 * Builds, in code, the controls for one row of the weekly programme and for each day cell inside
 * it, taking all text, colours and visibility from bindings on the data context. The bound item is
 * the row object, then each CeldaPrograma, then each TarjetaPrograma. ConstruirFila creates a
 * group header and a row body, and the body holds an ItemsControl whose template calls
 * ConstruirCelda once per day. The builders are static and keep no state, so each template call
 * produces a fresh, independent tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    // Calendario semanal del PROGRAMA DE TRABAJO: cada fila muestra su título
    // y una celda por día con las tarjetas de actividades; el botón de la celda
    // permite programar una actividad ese día.
    public partial class ProgramaTrabajoView : UserControl
    {
        // constructor: el de ProgramaTrabajoView.Clics.axaml.cs (con los manejadores de clic y toque)

        // Fila del programa: cabecera de grupo opcional, título con detalle y las celdas de la semana.
        private static Control ConstruirFila()
        {
            // A plain Panel places its children in the same space, so the header and body depend
            // on their EsCabecera and EsFila bindings to decide which of them an item shows.
            var fila = new Panel();

            var cabecera = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 8, 0, 4),
            };
            cabecera.Bind(Visual.IsVisibleProperty, new Binding("EsCabecera"));
            cabecera.Classes.Add("pill");
            cabecera.Classes.Add("azul");

            var textoCabecera = new TextBlock { FontSize = 11.5 };
            textoCabecera.Bind(TextBlock.TextProperty, new Binding("Cabecera"));
            cabecera.Child = textoCabecera;
            fila.Children.Add(cabecera);

            var cuerpo = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 4, 0, 4),
            };
            cuerpo.Bind(Visual.IsVisibleProperty, new Binding("EsFila"));
            // Following the LineaSuave resource through an observable lets the bottom border brush
            // update whenever that resource changes, rather than keeping the first value it found.
            cuerpo.Bind(Border.BorderBrushProperty, cuerpo.GetResourceObservable("LineaSuave"));

            // Row 0 holds the title and detail, and row 1 holds the day cells. Both rows are Auto,
            // so the row grows to fit the tallest cell.
            var rejilla = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };

            var encabezado = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(6, 2, 0, 4),
            };

            var titulo = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            encabezado.Children.Add(titulo);

            var detalle = new TextBlock
            {
                FontSize = 12,
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            encabezado.Children.Add(detalle);
            rejilla.Children.Add(encabezado);

            var celdas = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(CrearPanelCeldas),
                ItemTemplate = new FuncDataTemplate<CeldaPrograma>((_, _) => ConstruirCelda()),
            };
            Grid.SetRow(celdas, 1);
            celdas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Celdas"));
            rejilla.Children.Add(celdas);

            cuerpo.Child = rejilla;
            fila.Children.Add(cuerpo);

            return fila;
        }

        // Una columna por día de la semana laboral.
        private static Panel CrearPanelCeldas() => new UniformGrid { Columns = 6 };

        // Celda de un día: tarjetas de actividades y botón para programar una nueva.
        private static Control ConstruirCelda()
        {
            // MinHeight keeps a day with no cards tall enough to show its add button and to line
            // up with the other days.
            var celda = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(4),
                Margin = new Thickness(2, 0, 2, 0),
                MinHeight = 86,
            };
            celda.Bind(Border.BackgroundProperty, new Binding("Fondo"));

            var contenido = new StackPanel { Spacing = 4 };

            var tarjetas = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<TarjetaPrograma>((_, _) => ConstruirTarjeta()),
            };
            tarjetas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tarjetas"));
            contenido.Children.Add(tarjetas);

            var agregar = new Button();
            agregar.Classes.Add("celda-mas");
            agregar.Classes.Add("plano");
            agregar.Classes.Add("pg-nueva");
            // A Binding with no path targets the data context itself, so the button's Tag holds
            // the CeldaPrograma of its day, and code that gets this button as the sender can tell
            // which cell was clicked.
            agregar.Bind(Control.TagProperty, new Binding());
            // Days whose PuedeAgregar is false hide the button, so nothing can be scheduled on
            // them from here.
            agregar.Bind(Visual.IsVisibleProperty, new Binding("PuedeAgregar"));
            ToolTip.SetTip(agregar, "Programar una actividad este día");

            var icono = new PathIcon { Width = 11, Height = 11 };
            // The icon geometry is read from the IconAgregar resource and is updated if that
            // resource changes.
            icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconAgregar"));
            agregar.Content = icono;
            contenido.Children.Add(agregar);

            celda.Child = contenido;
            return celda;
        }
    }
}
