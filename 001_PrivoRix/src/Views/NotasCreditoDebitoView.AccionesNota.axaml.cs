/*
 * Builds the action cell for each row of a grid of credit and debit notes, and refreshes the view
 * model's list when the control is attached. Each cell's buttons take the row item as their
 * parameter. Their commands come from the data context of the enclosing DataGrid.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class NotasCreditoDebitoView : UserControl
    {
        public NotasCreditoDebitoView() => InitializeComponent();

        /// <summary>
        /// Refresca la lista al mostrar la sección.
        /// </summary>
        protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // The refresh runs only when the data context is this view model and the command
            // allows it. Otherwise attaching does nothing.
            if (DataContext is NotasCreditoDebitoViewModel vm && vm.RefrescarCommand.CanExecute(null))
                await vm.RefrescarCommand.ExecuteAsync(null);
        }

        /// <summary>
        /// Celda de acciones de cada fila: crear la nota o vincular una ya emitida.
        /// </summary>
        internal static Control CrearAccionesNota()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(6, 3, 6, 3),
                VerticalAlignment = VerticalAlignment.Center
            };

            var crear = new Button();
            crear.Classes.Add("azul");
            // The binding resolves against the row item, so this button is enabled only while that
            // row's PuedeCrearNota is true.
            crear.Bind(InputElement.IsEnabledProperty, new Binding("PuedeCrearNota"));
            ToolTip.SetTip(crear, "Factura: la abre en el SII para generar la nota. Boleta: deja llena la nota de crédito que la anula");
            crear.Bind(Button.CommandProperty, ComandoDelListado("CrearNotaCommand"));
            // An empty Binding passes the row item itself as the parameter, which tells the shared
            // command which row was clicked.
            crear.Bind(Button.CommandParameterProperty, new Binding());
            crear.Content = new TextBlock { Text = "Crear nota" };
            panel.Children.Add(crear);

            var vincular = new Button();
            vincular.Classes.Add("plano");
            ToolTip.SetTip(vincular, "Vincular una nota ya emitida en el SII");
            vincular.Bind(Button.CommandProperty, ComandoDelListado("VincularNotaCommand"));
            vincular.Bind(Button.CommandParameterProperty, new Binding());
            vincular.Content = new TextBlock { Text = "Vincular" };
            panel.Children.Add(vincular);

            return panel;
        }

        /// <summary>
        /// The binding's source is the DataGrid control, not its data, so the path needs the
        /// "DataContext." prefix. For example, "CrearNotaCommand" resolves to the grid's
        /// DataContext.CrearNotaCommand.
        /// </summary>
        private static Binding ComandoDelListado(string comando) =>
            new Binding("DataContext." + comando)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
            };
    }
}
