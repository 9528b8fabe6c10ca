/*
 * Builds, in code rather than markup, the controls for the cells of the dispatches grid: an
 * action-button strip, a selection checkbox and text cells. Each control gets its per-row look and
 * state from bindings against the row item in its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class DespachosView : UserControl
    {
        /// <summary>
        /// The as-cast yields null whenever the lookup result is not a Geometry, so a missing key
        /// leaves the icon without a shape instead of throwing.
        /// </summary>
        private Geometry? IconFromResource(string clave) => this.FindResource(clave) as Geometry;

        // Celda de acciones de cada despacho: manifiesto, abrir borrador y abrir despacho ya enviado.
        private StackPanel CrearCeldaAcciones()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // A path-less Binding sets Tag to the whole row item, so each button carries its own
            // dispatch.
            var btnManifiesto = new Button
            {
                Classes = { "icono", "azul", "fila", "accion-manifiesto" },
                [!Control.TagProperty] = new Binding(),
                Content = new PathIcon { Data = IconFromResource("IconImprimir"), Width = 13, Height = 13 }
            };
            ToolTip.SetTip(btnManifiesto, "Manifiesto");

            // This button and the next share the accion-abrir class; EsBorrador and its negation
            // !EsBorrador make them mutually exclusive, so each row shows either the edit icon or
            // the padlock icon.
            var btnAbrir = new Button
            {
                Classes = { "icono", "azul", "fila", "accion-abrir" },
                [!Control.TagProperty] = new Binding(),
                [!Visual.IsVisibleProperty] = new Binding("EsBorrador"),
                [!ToolTip.TipProperty] = new Binding("TooltipBotones"),
                Content = new PathIcon { Data = IconFromResource("IconEditar"), Width = 13, Height = 13 }
            };

            var btnAbrirBloqueado = new Button
            {
                Classes = { "icono", "fila", "accion-abrir" },
                [!Control.TagProperty] = new Binding(),
                [!Visual.IsVisibleProperty] = new Binding("!EsBorrador"),
                [!ToolTip.TipProperty] = new Binding("TooltipBotones"),
                Content = new PathIcon { Data = IconFromResource("IconEscudoCandado"), Width = 13, Height = 13 }
            };

            panel.Children.Add(btnManifiesto);
            panel.Children.Add(btnAbrir);
            panel.Children.Add(btnAbrirBloqueado);
            return panel;
        }

        /// <summary>
        /// IsChecked binds two-way by default in Avalonia, so ticking writes back to Seleccionado;
        /// rows where PuedeSeleccionarse is false show no checkbox.
        /// </summary>
        private static CheckBox CrearCeldaSeleccion()
        {
            return new CheckBox
            {
                [!CheckBox.IsCheckedProperty] = new Binding("Seleccionado"),
                [!Visual.IsVisibleProperty] = new Binding("PuedeSeleccionarse"),
                HorizontalAlignment = HorizontalAlignment.Center,
                MinHeight = 18,
                Padding = new Thickness(0),
                Margin = new Thickness(0)
            };
        }

        private static TextBlock CrearCeldaReferencia() => CrearCeldaTexto("Referencia");

        private static TextBlock CrearCeldaCliente() => CrearCeldaTexto("Cliente");

        /// <summary>
        /// Every text cell shares the row's opacity and decoration bindings, so row-level dimming
        /// or striking applies to all columns alike; overlong text is cut with an ellipsis.
        /// </summary>
        private static TextBlock CrearCeldaTexto(string rutaTexto)
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(rutaTexto),
                [!Visual.OpacityProperty] = new Binding("OpacidadFila"),
                [!TextBlock.TextDecorationsProperty] = new Binding("DecoracionFila"),
                FontSize = 12,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }
    }
}
