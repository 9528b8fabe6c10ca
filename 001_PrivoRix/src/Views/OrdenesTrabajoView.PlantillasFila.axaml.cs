/*
 * Builds in code the cell content for two grid columns: a colored status pill and a set of three
 * icon buttons for each row. Each template ignores its arguments and creates new controls for
 * every cell. Their bindings resolve against the cell's DataContext, which is the row item. Each
 * button tells which action it is by its style class, and which row it belongs to by Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class OrdenesTrabajoView : UserControl
    {
        // Celda de estado: "pill" con fondo y color de texto según el estado de la orden.
        private static readonly IDataTemplate PlantillaEstado =
            new FuncDataTemplate<object>((_, _) => CrearPillEstado());

        // Celda de acciones de la fila: imprimir, editar y anular.
        private static readonly IDataTemplate PlantillaAcciones =
            new FuncDataTemplate<object>((_, _) => CrearAccionesFila());

        private static Control CrearPillEstado()
        {
            var pill = new Border();
            pill.Classes.Add("pill");
            // Background, text and text color all come from properties of the row item, so the
            // pill only sets the shape and margin.
            pill.Bind(Border.BackgroundProperty, new Binding("EstadoFondo"));
            pill.Margin = new Thickness(6, 0, 6, 0);

            var texto = new TextBlock();
            pill.Child = texto;
            texto.Bind(TextBlock.TextProperty, new Binding("Estado"));
            texto.Bind(TextBlock.ForegroundProperty, new Binding("EstadoTexto"));
            return pill;
        }

        private static Control CrearAccionesFila()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(6, 0, 6, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The class names passed here are the only thing that tells the three buttons apart,
            // because all of them share the same Tag.
            panel.Children.Add(CrearBotonFila("fila-imprimir", "Imprimir", "IconImprimir", false));
            panel.Children.Add(CrearBotonFila("fila-editar", "Editar", "IconEditar", false));
            panel.Children.Add(CrearBotonFila("fila-anular", "Anular", "IconBasurero", true));
            return panel;
        }

        private static Button CrearBotonFila(string clase, string tip, string recursoIcono, bool peligro)
        {
            var boton = new Button();
            boton.Classes.Add("icono");
            boton.Classes.Add("plano");
            boton.Classes.Add(clase);
            // A Binding with no path binds Tag to the whole DataContext, so each button holds its
            // row's item.
            boton.Bind(Control.TagProperty, new Binding());
            boton.Padding = new Thickness(6, 3, 6, 3);
            ToolTip.SetTip(boton, tip);

            var icono = new PathIcon();
            boton.Content = icono;
            // The icon geometry is looked up by resource key through the control's resource chain,
            // and it follows that resource if it changes.
            icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable(recursoIcono));
            icono.Width = 14;
            icono.Height = 14;
            // Only the cancel button passes true, so only its icon takes the danger color. The
            // other icons keep the foreground they inherit.
            if (peligro)
                icono.Bind(PathIcon.ForegroundProperty, icono.GetResourceObservable("TextoPeligro"));
            return boton;
        }
    }
}
