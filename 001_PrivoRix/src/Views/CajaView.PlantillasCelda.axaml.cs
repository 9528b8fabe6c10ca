/*
 * Sets up the cash view. Its DataGrid may only be edited on rows marked as manual, and it reacts
 * to two properties of its view model: one refreshes the filter pills, the other positions the
 * close-detail blocks and moves focus to the modal when it opens. The static cell templates build
 * controls in code for the date, status and amount columns, plus an editing box for the amount.
 * Every binding path resolves against the row object the grid gives each cell.
 */
using PrivoRix.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Linq;

namespace PrivoRix.Views
{
    public partial class CajaView : UserControl
    {
        public CajaView()
        {
            InitializeComponent();

            if (this.FindControl<DataGrid>("GridMovDia") is { } grid)
            {
                // Cancelling here blocks edit mode on any row whose data is not a MovDiaRow, or
                // whose EsManual is false, so automatic movements stay read-only.
                grid.BeginningEdit += (_, e) =>
                {
                    var fila = e.Row.DataContext as MovDiaRow;
                    if (fila == null || !fila.EsManual)
                        e.Cancel = true;
                };
            }

            // The subscription is made each time the DataContext changes, so the handlers attach
            // to whichever CajaViewModel is current.
            DataContextChanged += (_, _) =>
            {
                if (DataContext is not CajaViewModel vm)
                    return;

                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == "HistFiltro")
                    {
                        RefrescarPildoras(vm);
                        return;
                    }
                    if (e.PropertyName == "DetalleCierreAbierto")
                    {
                        UbicarBloquesCierre(vm);
                        // Focus is posted to the UI dispatcher instead of set directly, so it runs
                        // after this property-change handler has returned.
                        if (vm.DetalleCierreAbierto)
                            Dispatcher.UIThread.Post(() => ModalCierre.Focus());
                    }
                };
            };
        }

        /// <summary>
        /// The text and the pill share one Panel and overlap. Their visibility is bound to
        /// EsDiaAnterior and to its negation ("!"), so only one of them shows at a time.
        /// </summary>
        internal static readonly FuncDataTemplate<object> PlantillaFecha = new((_, _) =>
        {
            var panel = new Panel
            {
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var texto = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            texto.Bind(TextBlock.TextProperty, new Binding("Fecha"));
            texto.Bind(Visual.IsVisibleProperty, new Binding("!EsDiaAnterior"));
            panel.Children.Add(texto);

            var pildora = new Border();
            pildora.Classes.Add("pill");
            // A resource observable is used rather than a fixed brush, so the pill follows changes
            // to the AcentoSuave resource.
            pildora.Bind(Border.BackgroundProperty, pildora.GetResourceObservable("AcentoSuave"));
            ToolTip.SetTip(pildora, "Venta de un día anterior al pago");
            pildora.Bind(Visual.IsVisibleProperty, new Binding("EsDiaAnterior"));
            var textoPildora = new TextBlock();
            textoPildora.Bind(TextBlock.TextProperty, new Binding("Fecha"));
            pildora.Child = textoPildora;
            panel.Children.Add(pildora);

            return panel;
        });

        /// <summary>
        /// Uses the same overlay scheme as the date cell, switched by TieneEstado. The pill's
        /// background and foreground both come from converters applied to the Estado value.
        /// </summary>
        internal static readonly FuncDataTemplate<object> PlantillaEstado = new((_, _) =>
        {
            var panel = new Panel
            {
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var texto = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            texto.Bind(TextBlock.TextProperty, new Binding("Estado"));
            texto.Bind(Visual.IsVisibleProperty, new Binding("!TieneEstado"));
            panel.Children.Add(texto);

            var pildora = new Border();
            pildora.Classes.Add("pill");
            pildora.Bind(Visual.IsVisibleProperty, new Binding("TieneEstado"));
            pildora.Bind(Border.BackgroundProperty, new Binding("Estado") { Converter = Converters.EstadoBg });
            var textoPildora = new TextBlock();
            textoPildora.Bind(TextBlock.TextProperty, new Binding("Estado"));
            textoPildora.Bind(TextBlock.ForegroundProperty, new Binding("Estado") { Converter = Converters.EstadoFg });
            pildora.Child = textoPildora;
            panel.Children.Add(pildora);

            return panel;
        });

        internal static readonly FuncDataTemplate<object> PlantillaImporte = new((_, _) =>
        {
            var texto = new TextBlock
            {
                Margin = new Thickness(10, 0, 10, 0),
                TextAlignment = TextAlignment.Right,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            texto.Bind(TextBlock.TextProperty, new Binding("ImporteTexto"));
            // The "negativo" class follows EsNegativo, and the style added to this TextBlock turns
            // its text red while that class is set.
            texto.BindClass("negativo", new Binding("EsNegativo"), null);
            texto.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("negativo"))
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, Paleta.Rojo) }
            });
            return texto;
        });

        /// <summary>
        /// Used while a cell is in edit mode; it binds ImporteEdicion rather than the formatted
        /// ImporteTexto.
        /// </summary>
        internal static readonly FuncDataTemplate<object> PlantillaImporteEdicion = new((_, _) =>
        {
            var caja = new TextBox { TextAlignment = TextAlignment.Right };
            caja.Bind(TextBox.TextProperty, new Binding("ImporteEdicion"));
            return caja;
        });
    }
}
