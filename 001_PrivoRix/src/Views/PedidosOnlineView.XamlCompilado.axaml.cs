/*
 * Builds in code the visual trees for two item layouts of the orders view. Build_8 lays out an
 * entry with a title, a date and optional detail and message lines. Build_9 lays out an attachment
 * row with a name, a detail line and two icon buttons. Each method ignores its service provider,
 * creates new controls on every call and returns the root as object, so the caller must cast it.
 * Every shown value comes from bindings resolved against the data context the returned root
 * receives.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class PedidosOnlineView : UserControl
    {
        private partial class XamlClosure_177
        {
            public static object Build_8(IServiceProvider serviceProvider)
            {
                var stackPanel = new StackPanel
                {
                    Spacing = 2.0,
                    Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
                };

                // The star column gives the title whatever width is left, and the Auto column
                // sizes to the date, which keeps the date at the right edge.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                stackPanel.Children.Add(grid);

                var tituloText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold
                };
                Grid.SetColumn(tituloText, 0);
                // The ! indexer attaches a binding to that property, and the path "Titulo"
                // resolves on the data context inherited from the root panel.
                tituloText[!TextBlock.TextProperty] = new Binding("Titulo");
                grid.Children.Add(tituloText);

                var fechaText = new TextBlock
                {
                    FontSize = 11.0
                };
                Grid.SetColumn(fechaText, 1);
                fechaText[!TextBlock.TextProperty] = new Binding("Fecha");
                grid.Children.Add(fechaText);

                var detalleText = new TextBlock
                {
                    FontSize = 11.0
                };
                detalleText[!TextBlock.TextProperty] = new Binding("Detalle");
                // Visibility follows TieneDetalle, not whether Detalle is empty, so the data item
                // must keep the two consistent. A hidden line takes no space in the StackPanel.
                detalleText[!Visual.IsVisibleProperty] = new Binding("TieneDetalle");
                stackPanel.Children.Add(detalleText);

                var mensajeText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12.0
                };
                mensajeText[!TextBlock.TextProperty] = new Binding("Mensaje");
                // This line is shown or hidden by TieneMensaje in the same way. Wrap lets long
                // messages grow downward instead of being clipped.
                mensajeText[!Visual.IsVisibleProperty] = new Binding("TieneMensaje");
                stackPanel.Children.Add(mensajeText);

                return stackPanel;
            }

            public static object Build_9(IServiceProvider serviceProvider)
            {
                // The name and detail fill the star column and each button sizes to its own
                // content. The bottom margin of 6 separates one row from the next.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                    Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
                };

                var datosPanel = new StackPanel
                {
                    Spacing = 1.0
                };
                Grid.SetColumn(datosPanel, 0);
                grid.Children.Add(datosPanel);

                var nombreText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap
                };
                nombreText[!TextBlock.TextProperty] = new Binding("Nombre");
                datosPanel.Children.Add(nombreText);

                var detalleText = new TextBlock
                {
                    FontSize = 11.0
                };
                detalleText[!TextBlock.TextProperty] = new Binding("Detalle");
                datosPanel.Children.Add(detalleText);

                var descargarButton = new Button
                {
                    Padding = new Thickness(7.0, 5.0, 7.0, 5.0),
                    Margin = new Thickness(6.0, 0.0, 6.0, 0.0)
                };
                Grid.SetColumn(descargarButton, 1);
                // Both buttons share the "icono" class, and the second class is the only thing
                // here that tells the download button apart from the delete button.
                descargarButton.Classes.Add("icono");
                descargarButton.Classes.Add("accion-descargar");
                // A binding with no path puts the row's whole data item in Tag, so code handling
                // the button can tell which attachment it belongs to.
                descargarButton[!Control.TagProperty] = new Binding();
                ToolTip.SetTip(descargarButton, "Descargar");
                var descargarIcon = new PathIcon
                {
                    Width = 14.0,
                    Height = 14.0
                };
                // The icon geometry is fetched by resource key through an observable, so it
                // follows later changes to that resource.
                descargarIcon.Bind(PathIcon.DataProperty, descargarIcon.GetResourceObservable("IconGuardar"));
                descargarButton.Content = descargarIcon;
                grid.Children.Add(descargarButton);

                var borrarButton = new Button
                {
                    Padding = new Thickness(7.0, 5.0, 7.0, 5.0)
                };
                Grid.SetColumn(borrarButton, 2);
                borrarButton.Classes.Add("icono");
                borrarButton.Classes.Add("accion-borrar-adjunto");
                borrarButton[!Control.TagProperty] = new Binding();
                ToolTip.SetTip(borrarButton, "Eliminar adjunto");
                var borrarIcon = new PathIcon
                {
                    Width = 14.0,
                    Height = 14.0
                };
                borrarIcon.Bind(PathIcon.DataProperty, borrarIcon.GetResourceObservable("IconBasurero"));
                // The foreground also comes from a resource key, which styles the delete icon
                // separately from the download icon.
                borrarIcon.Bind(PathIcon.ForegroundProperty, borrarIcon.GetResourceObservable("TextoPeligro"));
                borrarButton.Content = borrarIcon;
                grid.Children.Add(borrarButton);

                return grid;
            }
        }
    }
}
