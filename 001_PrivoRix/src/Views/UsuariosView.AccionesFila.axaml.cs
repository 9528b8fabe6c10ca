/*
 * Builds, in code, the controls that templates use for user rows and list items: a centred set of
 * icon buttons per row, a status toggle switch, an icon-and-text item and a wrapping panel. Every
 * control binds to properties of its data context (Activo, Habilitado, Descripcion, Icono,
 * Nombre), so it only works where that context is a row object exposing them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.Views
{
    public partial class UsuariosView : UserControl
    {
        // Acciones de cada fila de usuario: editar, desactivar/activar y eliminar.
        private Control CrearAccionesUsuario()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var editar = CrearBotonFila("Editar", "IconEditar", "cargo-editar");
            panel.Children.Add(editar);

            // Desactivar and Activar share the "cargo-toggle" class but have opposite visibility
            // bindings, so only one shows per row: an active row offers Desactivar, an inactive
            // one Activar.
            var desactivar = CrearBotonFila("Desactivar", "IconOk", "cargo-toggle", "ok");
            desactivar.Bind(Visual.IsVisibleProperty, new Binding("Activo"));
            panel.Children.Add(desactivar);

            var activar = CrearBotonFila("Activar", "IconAnular", "cargo-toggle", "no");
            activar.Bind(Visual.IsVisibleProperty, new Binding("!Activo"));
            panel.Children.Add(activar);

            var eliminar = CrearBotonFila("Eliminar", "IconBasurero", "cargo-eliminar", "no");
            panel.Children.Add(eliminar);

            return panel;
        }

        /// <summary>
        /// Each button gets the "icono" and "fila" classes, then any extra classes in the given
        /// order, so styles can target the action by class.
        /// </summary>
        private Button CrearBotonFila(string tooltip, string icono, params string[] clases)
        {
            var boton = new Button();
            boton.Classes.Add("icono");
            boton.Classes.Add("fila");
            foreach (var clase in clases)
                boton.Classes.Add(clase);

            // A Binding with no path binds Tag to the whole data context, so the clicked button
            // carries its row object.
            boton.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(boton, tooltip);
            // The as cast gives null when the resource is missing or is not a Geometry, leaving
            // the icon blank.
            boton.Content = new PathIcon { Data = this.FindResource(icono) as Geometry };
            return boton;
        }

        // Interruptor de estado con su descripción como tooltip.
        private Control CrearInterruptorEstado()
        {
            // Empty On/Off contents hide the switch's text labels, leaving only the knob.
            var interruptor = new ToggleSwitch
            {
                OnContent = "",
                OffContent = "",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            interruptor.Bind(ToggleSwitch.IsCheckedProperty, new Binding("Habilitado"));
            interruptor.Bind(ToolTip.TipProperty, new Binding("Descripcion"));
            return interruptor;
        }

        // Elemento con icono y texto.
        private Control CrearItemConIcono()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(4, 2, 4, 2)
            };

            var icono = new PathIcon
            {
                Width = 15,
                Height = 15,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Icono must supply geometry data for the PathIcon to draw.
            icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
            icono.Classes.Add("nav-icon");
            panel.Children.Add(icono);

            var texto = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            panel.Children.Add(texto);

            return panel;
        }

        private Panel CrearPanelEnvolvente()
        {
            // A new WrapPanel is returned on each call, so children flow in a line and wrap when
            // space runs out.
            return new WrapPanel();
        }
    }
}
