/*
 * Builds a small icon button that removes one row. Its command is the "Quitar" member of the
 * enclosing UserControl's DataContext, it passes the row's own data item as the parameter, and it
 * draws its icon from the "IconQuitar" resource.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace PrivoRix.Views
{
    public partial class ComprasView : UserControl
    {
        private partial class XamlClosure_44
        {
            public static object Build_27(IServiceProvider serviceProvider)
            {
                var button = new Button
                {
                    Padding = new Thickness(6.0, 3.0, 6.0, 3.0),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                button.Classes.Add("icono");
                ToolTip.SetTip(button, "Quitar la línea");

                // The row's DataContext is the item, not the view's model, so the command is found
                // by walking up to the nearest UserControl.
                button.Bind(Button.CommandProperty, new Binding("DataContext.Quitar")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                // A Binding with no path passes the current DataContext, which is the row item, to
                // the command.
                button.Bind(Button.CommandParameterProperty, new Binding());

                var icon = new PathIcon
                {
                    Width = 10.0,
                    Height = 10.0
                };
                // A resource observable, unlike a one-time lookup, updates the icon when
                // "IconQuitar" is replaced or found later.
                icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable("IconQuitar"));
                button.Content = icon;

                return button;
            }
        }
    }
}
