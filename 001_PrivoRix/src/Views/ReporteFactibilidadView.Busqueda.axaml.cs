/*
 * Connects the report view's buttons and Loaded event to the view model's async search, load-more,
 * refresh and export operations, and builds row templates in code. The control is its own
 * DataContext, so markup reaches the view model through VM. On load, the static Init runs before
 * the first search.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ReporteFactibilidadView : UserControl
    {
        public ReporteFactibilidadViewModel VM { get; } = new();

        public ReporteFactibilidadView()
        {
            InitializeComponent();
            // Bindings in markup resolve against this control, so they must go through the VM
            // property.
            DataContext = this;
            // Loaded can fire again when the view is re-attached, which repeats Init and the
            // search.
            Loaded += async (_, __) => { ReporteFactibilidadViewModel.Init(); await VM.BuscarAsync(); };
        }

        private async void Buscar_Click(object s, RoutedEventArgs e) => await VM.BuscarAsync();
        private async void CargarMas_Click(object s, RoutedEventArgs e) => await VM.CargarMasAsync();
        private async void Refrescar_Click(object s, RoutedEventArgs e) => await VM.RefrescarAsync();

        private void EasyDist_Click(object s, RoutedEventArgs e)
        {
        }

        private void Exportar_Click(object s, RoutedEventArgs e)
        {
            // The task is discarded, so the handler returns at once and nothing here observes the
            // export's result or exceptions.
            _ = VM.ExportarAsync();
        }

        // Small, faded note line.
        private static readonly IDataTemplate NotaTemplate = new FuncDataTemplate<object>((_, __) =>
        {
            var texto = new TextBlock
            {
                FontSize = 9.5,
                Opacity = 0.6,
                TextAlignment = TextAlignment.Left,
                ClipToBounds = false
            };
            // The template is typed object, so "Texto" is looked up on whatever item it renders.
            texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
            return texto;
        });

        // Label on the left, value on the right.
        private static readonly IDataTemplate FilaTemplate = new FuncDataTemplate<object>((_, __) => CrearFila());

        /// <summary>
        /// Both row templates call CrearFila, so their layout is identical.
        /// </summary>
        private static readonly IDataTemplate FilaDetalleTemplate = new FuncDataTemplate<object>((_, __) => CrearFila());

        private static Control CrearFila()
        {
            // The "*,Auto" columns size the value to its text, and the name takes the remaining
            // width, ending in an ellipsis when it does not fit.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 4)
            };

            var nombre = new TextBlock
            {
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            grid.Children.Add(nombre);

            var valor = new TextBlock
            {
                FontSize = 13,
                Opacity = 0.65,
                Margin = new Thickness(10, 0, 0, 0)
            };
            Grid.SetColumn(valor, 1);
            valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
            grid.Children.Add(valor);

            return grid;
        }
    }
}
