using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.Views
{
    /// <summary>
    /// Catálogo de cilindros vendidos. Cada fila es un rango de códigos de
    /// barras con su costo mensual, datos de cobro y de garantía.
    /// </summary>
    public partial class CilindrosView : UserControl
    {
        /// <summary>
        /// Fila de un rango: nombre y primer código a la izquierda, y cuatro
        /// campos editables alineados a la derecha.
        /// </summary>
        private static Control CrearFilaRango()
        {
            // Column 0 stretches for the name and codes. Odd columns are fixed 8 or 6 gaps, and
            // the four 96-wide fields sit at indices 2, 4, 6 and 8, matching the values passed to
            // CrearCampo.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,8,96,6,96,6,96,6,96"),
                Margin = new Thickness(0, 2, 0, 2),
            };

            var datos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            var nombre = new TextBlock();
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            nombre.FontWeight = FontWeight.SemiBold;
            datos.Children.Add(nombre);

            var codigos = new TextBlock();
            // Only the first code of the range is shown; the ellipsis stands for the rest.
            codigos.Bind(TextBlock.TextProperty, new Binding("CodigoDesde") { StringFormat = "Códigos {0}-…" });
            codigos.Classes.Add("hint");
            codigos.FontSize = 10.5;
            datos.Children.Add(codigos);

            // No column is set, so this panel lands in column 0.
            grid.Children.Add(datos);
            grid.Children.Add(CrearCampo(2, "CostoMensualTexto", "$ mes"));
            grid.Children.Add(CrearCampo(4, "FechaCobroTexto", "No cobra"));
            grid.Children.Add(CrearCampo(6, "ReglaCobroTexto", "La regla"));
            grid.Children.Add(CrearCampo(8, "GarantiaTexto", "Sin garantía"));

            return grid;
        }

        /// <summary>
        /// columna should be 2, 4, 6 or 8 so the box lands in a 96-wide field column and not in a
        /// spacer.
        /// </summary>
        private static TextBox CrearCampo(int columna, string propiedad, string marcador)
        {
            var campo = new TextBox();
            Grid.SetColumn(campo, columna);
            campo.Bind(TextBox.TextProperty, new Binding(propiedad));
            campo.TextAlignment = TextAlignment.Right;
            campo.PlaceholderText = marcador;
            return campo;
        }
    }
}
