/*
 * Builds, in code, the two item templates of this view and handles files dropped onto it.
 * PlantillaAccion creates one row per action: text on the left, then a closing text, a "done"
 * button and a remove button. PlantillaBitacora creates one wrapped text line per log entry. Every
 * visible value comes from bindings against the item that the template is given. OnDrop passes the
 * local path of each dropped file to the view model's attach command, one call per file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PrivoRix.ViewModels;
using System.IO;
using System.Linq;

namespace PrivoRix.Views
{
    public partial class CalidadView : UserControl
    {
        /// <summary>
        /// The factory ignores its item and namespace arguments, so every row is built the same way
        /// and gets its values only through bindings on its DataContext.
        /// </summary>
        public static readonly FuncDataTemplate<object> PlantillaAccion = new((_, _) => CrearFilaAccion());

        public static readonly FuncDataTemplate<object> PlantillaBitacora = new((_, _) => CrearLineaBitacora());

        private static Control CrearFilaAccion()
        {
            var borde = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 6, 0, 6)
            };
            // GetResourceObservable looks up the brush from the control's place in the tree and
            // updates it when the resource changes, so the line follows the active theme's
            // resources.
            borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("BotonBorde"));

            // The first column takes the remaining width for the texts, and the three Auto columns
            // size to their content: closing text, done button, remove button.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
            borde.Child = grid;

            var textos = new StackPanel { Spacing = 1 };
            grid.Children.Add(textos);

            var titulo = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            textos.Children.Add(titulo);

            var responsable = new Run();
            responsable.Bind(Run.TextProperty, new Binding("Responsable"));
            var estado = new Run();
            estado.Bind(Run.TextProperty, new Binding("EstadoTexto"));
            estado.Bind(TextElement.ForegroundProperty, new Binding("EstadoColor"));

            // The runs render as one line, "responsible · state", and only the state run gets its
            // own colour.
            var detalle = new TextBlock
            {
                FontSize = 11.5,
                Inlines = new InlineCollection { responsable, new Run(" · "), estado }
            };
            detalle.Classes.Add("label");
            textos.Children.Add(detalle);

            var cierre = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            Grid.SetColumn(cierre, 1);
            cierre.Bind(TextBlock.TextProperty, new Binding("CierreTexto"));
            cierre.Bind(TextBlock.ForegroundProperty, cierre.GetResourceObservable("TextoExito"));
            grid.Children.Add(cierre);

            var textoHecha = new TextBlock { FontSize = 11.5 };
            textoHecha.Bind(TextBlock.TextProperty, new Binding("BotonHechaTexto"));
            var botonHecha = new Button
            {
                Padding = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Content = textoHecha
            };
            Grid.SetColumn(botonHecha, 2);
            botonHecha.Classes.Add("verde");
            botonHecha.Classes.Add("ca-acc-hecha");
            // A Binding with no path binds to the DataContext itself, so Tag holds the row's whole
            // item rather than one of its properties.
            botonHecha.Bind(Control.TagProperty, new Binding());
            grid.Children.Add(botonHecha);

            var icono = new PathIcon { Width = 11, Height = 11 };
            icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconQuitar"));
            var botonQuitar = new Button
            {
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Content = icono
            };
            Grid.SetColumn(botonQuitar, 3);
            botonQuitar.Classes.Add("icono");
            botonQuitar.Classes.Add("plano");
            botonQuitar.Classes.Add("ca-acc-quitar");
            // Tag holds the row item here as well, the same way as on the done button.
            botonQuitar.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(botonQuitar, "Quitar");
            grid.Children.Add(botonQuitar);

            return borde;
        }

        private static Control CrearLineaBitacora()
        {
            var fecha = new Run { FontWeight = FontWeight.SemiBold };
            fecha.Bind(Run.TextProperty, new Binding("Fecha"));
            var usuario = new Run();
            usuario.Bind(Run.TextProperty, new Binding("Usuario"));
            var texto = new Run();
            texto.Bind(Run.TextProperty, new Binding("Texto"));

            // Produces "date · user · text", with the date in semibold and wrapping when the line
            // is wider than the list.
            return new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2),
                Inlines = new InlineCollection { fecha, new Run(" · "), usuario, new Run(" · "), texto }
            };
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            // Nothing happens unless the view is bound to a CalidadViewModel and the drag carries
            // files.
            if (DataContext is not CalidadViewModel vm) return;
            if (!e.DataTransfer.Contains(DataFormat.File)) return;
            // TryGetFiles can yield null, so an empty sequence stands in and the loop simply does
            // nothing.
            var items = e.DataTransfer.TryGetFiles() ?? System.Linq.Enumerable.Empty<IStorageItem>();
            // Folders and other non-file items are skipped, and the command runs once for each
            // file, in the order given.
            foreach (var item in items)
                if (item is IStorageFile sf)
                    vm.AdjuntarBitacoraCommand.Execute(sf.Path.LocalPath);
        }
    }
}
