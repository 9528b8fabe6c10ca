/*
 * Builds, in code, the row and card templates for the accounts-payable-by-supplier report and
 * wires one click handler for the whole view. The constructor assigns a shared row template to the
 * summary list and a card template to the block list, and the static helpers assemble each summary
 * row as a three-column grid whose cells bind to the row item's properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ReporteProveedoresPorPagarView : UserControl
    {
        /// <summary>
        /// Passing true lets the list reuse built rows for new items, which is why the row binds
        /// everything instead of reading the item once.
        /// </summary>
        private static readonly FuncDataTemplate<object> FilaProveedorTemplate =
            new FuncDataTemplate<object>((item, scope) => CrearFilaProveedor(), true);

        public ReporteProveedoresPorPagarView()
        {
            InitializeComponent();
            // Las filas del resumen y las tarjetas por proveedor se arman en código.
            ListaResumen.ItemTemplate = FilaProveedorTemplate;
            ListaBloques.ItemTemplate = new FuncDataTemplate<PagoProveedorBloque>((_, scope) => CrearTarjetaProveedor(scope));
            // Registering with handledEventsToo set to true lets AlClic still see clicks from
            // buttons inside rows and cards after another handler has marked them handled.
            AddHandler(Button.ClickEvent, AlClic, RoutingStrategies.Bubble, true);
        }

        private static Control CrearFilaProveedor()
        {
            // The name column takes the leftover width; both amount columns stay fixed at 170
            // pixels so totals line up across rows.
            var fila = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(170, GridUnitType.Pixel),
                    new ColumnDefinition(170, GridUnitType.Pixel)
                }
            };

            var nombre = new TextBlock { TextWrapping = TextWrapping.Wrap };
            nombre.Bind(TextBlock.TextProperty, new Binding("Proveedor"));

            var boton = new Button { Content = nombre };
            boton.Classes.Add("enlace");
            boton.Classes.Add("accion-ir");
            // An empty binding path binds Tag to the whole row item, so a click handler can read
            // the supplier from the button.
            boton.Bind(Control.TagProperty, new Binding());

            // Only the left, right and bottom edges get a border here; the amount cells get theirs
            // from the celda class alone.
            var celdaNombre = new Border { BorderThickness = new Thickness(1, 0, 1, 1), Child = boton };
            celdaNombre.Classes.Add("celda");
            Grid.SetColumn(celdaNombre, 0);
            fila.Children.Add(celdaNombre);

            fila.Children.Add(CrearCeldaImporte("TotalFacturadoTexto", 1));
            fila.Children.Add(CrearCeldaImporte("TotalAdeudadoTexto", 2));

            return fila;
        }

        private static Border CrearCeldaImporte(string propiedad, int columna)
        {
            var texto = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            texto.Bind(TextBlock.TextProperty, new Binding(propiedad));

            var celda = new Border { Child = texto };
            celda.Classes.Add("celda");
            Grid.SetColumn(celda, columna);
            return celda;
        }
    }
}
