/*
 * Builds, in code, the cell templates for data rows: small action-button strips for maintenances,
 * plans and closures, plus a coloured status badge. Each template call creates fresh controls for
 * one row, and every displayed value comes from bindings against that row's data context rather
 * than from the item argument. CrearBotonFila is the shared builder: it tags each button with its
 * row, binds its visibility to a named row property and loads its icon from a resource key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Interactivity;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class FlotaTerrenoView : UserControl
    {
        public FlotaTerrenoView() { InitializeComponent(); }

        // Acciones de fila para mantenimientos: corregir y quitar.
        private static IDataTemplate PlantillaAccionesMantenimiento() =>
            new FuncDataTemplate<object>((item, scope) =>
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                // Both buttons bind to the same EsEditable property, so they appear or hide
                // together, and only their classes and tooltip set them apart.
                panel.Children.Add(CrearBotonFila(new[] { "fila", "mt-editar" }, "Corregir", "EsEditable", "IconEditar"));
                panel.Children.Add(CrearBotonFila(new[] { "fila", "rojo", "mt-quitar" }, "Quitar", "EsEditable", "IconBasurero"));
                return panel;
            });

        // Acción de fila para planes: editar.
        private static IDataTemplate PlantillaAccionesPlan() =>
            new FuncDataTemplate<object>((item, scope) =>
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(CrearBotonFila(new[] { "fila", "pl-editar" }, "Editar", "PuedeEditar", "IconEditar"));
                return panel;
            });

        // Insignia de estado con colores enlazados.
        private static IDataTemplate PlantillaEstado() =>
            new FuncDataTemplate<object>((item, scope) =>
            {
                var borde = new Border
                {
                    CornerRadius = new CornerRadius(9, 9, 9, 9),
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(6, 0, 6, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The background, text and text colour all come from the row, so the badge's look
                // depends on EstadoFondo, EstadoTexto and EstadoColor, while the border fixes only
                // shape and spacing.
                borde.Bind(Border.BackgroundProperty, new Binding("EstadoFondo"));

                var texto = new TextBlock
                {
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold
                };
                texto.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
                texto.Bind(TextBlock.ForegroundProperty, new Binding("EstadoColor"));

                borde.Child = texto;
                return borde;
            });

        // Acción de fila para cierres: reabrir.
        private static IDataTemplate PlantillaAccionesCierre() =>
            new FuncDataTemplate<object>((item, scope) =>
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(CrearBotonFila(new[] { "fila", "ci-reabrir" }, "Reabrir", "PuedeReabrir", "IconConsulta"));
                return panel;
            });

        private static Button CrearBotonFila(string[] clases, string ayuda, string propiedadVisible, string claveIcono)
        {
            var boton = new Button();
            foreach (var clase in clases)
                boton.Classes.Add(clase);
            // A Binding with no path binds to the data context itself, so Tag carries the whole
            // row item for whatever handles the button.
            boton.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(boton, ayuda);
            // When the named property is false, the button leaves the horizontal panel's layout,
            // so the remaining buttons close the gap.
            boton.Bind(Visual.IsVisibleProperty, new Binding(propiedadVisible));

            var icono = new PathIcon
            {
                Width = 14,
                Height = 14
            };
            // The resource observable resolves the key from the icon's place in the visual tree,
            // so Data is filled once the icon is attached and follows later changes to that
            // resource.
            icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable(claveIcono));
            boton.Content = icono;
            return boton;
        }
    }
}
