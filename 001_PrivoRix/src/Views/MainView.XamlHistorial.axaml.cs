/*
 * Builds Avalonia controls in code for two kinds of shortcut buttons, history entries and toolbar
 * entries, plus a bare horizontal panel. Each Build method returns a new control tree on every
 * call, and its bindings resolve against the data context it is given, reading Descripcion, Icono
 * and Titulo. Build_5 and Build_6 produce identical history buttons. Build_8 takes its command
 * from the nearest ItemsControl's data context and passes menu clicks up to the enclosing
 * MainView.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace PrivoRix.Views
{
    public partial class MainView : UserControl
    {
        private partial class XamlClosure_141
        {
            /// <summary>
            /// The provider argument is not used; a fresh Button is created per call, so items
            /// never share controls.
            /// </summary>
            public static object Build_5(IServiceProvider provider)
            {
                var boton = new Button();
                boton.Classes.Add("atajo");
                boton.Classes.Add("historial");
                // A path-less Binding sets Tag to the whole data-context object, so code handling
                // the button can recover the item it represents.
                boton.Bind(Control.TagProperty, new Binding());
                boton.Bind(ToolTip.TipProperty, new Binding("Descripcion"));

                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10
                };
                boton.Content = panel;

                var icono = new PathIcon();
                icono.Classes.Add("nav-icon");
                icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
                icono.VerticalAlignment = VerticalAlignment.Center;
                panel.Children.Add(icono);

                var texto = new TextBlock();
                texto.Bind(TextBlock.TextProperty, new Binding("Titulo"));
                texto.FontSize = 12;
                texto.VerticalAlignment = VerticalAlignment.Center;
                panel.Children.Add(texto);

                return boton;
            }

            /// <summary>
            /// Same classes, bindings, spacing and font size as Build_5; the two are separate
            /// copies, so a change to one does not reach the other.
            /// </summary>
            public static object Build_6(IServiceProvider provider)
            {
                var boton = new Button();
                boton.Classes.Add("atajo");
                boton.Classes.Add("historial");
                boton.Bind(Control.TagProperty, new Binding());
                boton.Bind(ToolTip.TipProperty, new Binding("Descripcion"));

                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10
                };
                boton.Content = panel;

                var icono = new PathIcon();
                icono.Classes.Add("nav-icon");
                icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
                icono.VerticalAlignment = VerticalAlignment.Center;
                panel.Children.Add(icono);

                var texto = new TextBlock();
                texto.Bind(TextBlock.TextProperty, new Binding("Titulo"));
                texto.FontSize = 12;
                texto.VerticalAlignment = VerticalAlignment.Center;
                panel.Children.Add(texto);

                return boton;
            }

            public static object Build_7(IServiceProvider provider)
            {
                // Only a horizontal StackPanel with spacing 2 is created, with no children or
                // bindings.
                return new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2
                };
            }

            public static object Build_8(IServiceProvider provider)
            {
                var boton = new Button();
                boton.Classes.Add("atajo-barra");
                // The "activo" class is added or removed as the bound Activo value changes,
                // letting styles highlight the active shortcut.
                boton.BindClass("activo", new Binding("Activo"), null);
                // The button's own data context is the item, so the command is looked up on the
                // DataContext of the nearest ItemsControl ancestor; without such an ancestor the
                // binding finds no source and no command is set.
                boton.Bind(Button.CommandProperty, new Binding("DataContext.EjecutarAtajoCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                });
                // The path-less binding passes the item itself as the parameter of
                // EjecutarAtajoCommand.
                boton.Bind(Button.CommandParameterProperty, new Binding());
                boton.Bind(ToolTip.TipProperty, new Binding("Descripcion"));

                var menu = new ContextMenu();
                var quitar = new MenuItem { Header = "Quitar de la barra" };
                // MainView is looked up from the captured button each time the item is clicked; if
                // the button is not inside a MainView, the null-conditional call does nothing.
                quitar.Click += (sender, e) => boton.FindAncestorOfType<MainView>()?.QuitarDeBarra_Click(sender, e);
                menu.Items.Add(quitar);
                boton.ContextMenu = menu;

                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 7
                };
                boton.Content = panel;

                var icono = new PathIcon();
                icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
                icono.VerticalAlignment = VerticalAlignment.Center;
                panel.Children.Add(icono);

                var texto = new TextBlock();
                texto.Bind(TextBlock.TextProperty, new Binding("Titulo"));
                texto.FontSize = 12.5;
                texto.VerticalAlignment = VerticalAlignment.Center;
                panel.Children.Add(texto);

                return boton;
            }
        }
    }
}
