using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    /// <summary>
    /// Codebehind de EstimadorComprasView. Se encarga de pintar las columnas
    /// dinámicas en el DataGrid — una por cada mes del horizonte de
    /// histórico (únicamente aparecen en el resultado las que realmente quedaron
    /// pobladas con datos). El resto de columnas es estático y vive en el axaml.
    ///
    /// También se suscribe a cambios de HistorialMeses para, cuando el VM
    /// descubre los meses reales de la BD tras la primera consulta de histórico,
    /// reconstruir las columnas usando los rótulos dinámicos correctos.
    /// </summary>
    public partial class EstimadorComprasView : UserControl
    {
        private EstimadorComprasViewModel? _vm;

        public EstimadorComprasView()
        {
            InitializeComponent();
            // The view model can be replaced after construction, so subscription and columns
            // follow every DataContext change.
            DataContextChanged += (_, _) => OnVmChanged();
        }

        private sealed class ColorEstipEstockConverter : IValueConverter
        {
            public static readonly ColorEstipEstockConverter Instance = new();
            private static readonly IBrush Ambar = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07));
            private static readonly IBrush Transp = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
                => value is true ? Ambar : Transp;
            public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value!;
        }

        private void OnVmChanged()
        {
            // The previous view model is detached first. Otherwise a replaced DataContext would
            // keep firing rebuilds and each change would add another handler.
            if (_vm != null)
                _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm = DataContext as EstimadorComprasViewModel;
            if (_vm == null) return;
            _vm.PropertyChanged += OnVmPropertyChanged;
            // Primer pintado con la lista de meses que venga en el VM en este momento
            // (casi siempre vacía; ya llegará por evento cuando termine la extracción).
            RebuildHistorialColumnas();
        }

        private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EstimadorComprasViewModel.HistorialMeses))
            {
                // Marshal a UI thread por si el cambio viene de un Task.Run (En extracción de histórico).
                Dispatcher.UIThread.Post(RebuildHistorialColumnas);
            }
        }

        /// <summary>
        /// Borra las columnas dinámicas del histórico (tipo tag "HD") y pinta una por
        /// cada mes con datos, con su rótulo dinámico. El orden respeta el orden
        /// cronológico devuelto por la BD (viejo → reciente).
        /// </summary>
        private void RebuildHistorialColumnas()
        {
            var grid = this.FindControl<DataGrid>("Grid");
            // Without the grid or a view model of this type, the columns are left as they are.
            if (grid == null || _vm == null) return;

            // Quita columnas dinámicas previas.
            var estaticas = grid.Columns
                                .Where(c => c.Header is string && !"HD".Equals(c.Tag))
                                .ToList();
            // Clearing and re-adding only the kept columns removes every "HD" column, so repeated
            // rebuilds never duplicate months.
            grid.Columns.Clear();
            foreach (var c in estaticas) grid.Columns.Add(c);

            // Busca el índice de inserción: las columnas de historial van al cierre,
            // antes de la última columna estática (Usado Mes) si existe.
            int insertAt = grid.Columns.Count;
            for (int i = grid.Columns.Count - 1; i >= 0; i--)
            {
                // The search runs from the end and takes the last "Usado Mes". If there is none,
                // insertAt stays at Count and the months are appended.
                if ((grid.Columns[i].Header as string) == "Usado Mes") { insertAt = i; break; }
            }

            // Apunta a alinear B con C8: todos los meses — incluido el mes en curso —
            // se muestran con igual prominencia y sin color de fondo especial.
            for (int i = 0; i < _vm.HistorialMeses.Count; i++)
            {
                string rotulo = _vm.HistorialMeses[i];
                var tb = new DataGridTextColumn
                {
                    Header     = rotulo,
                    Tag        = "HD",
                    Binding    = new Avalonia.Data.Binding($"Meses[{i}]"),
                    MinWidth   = 78,
                    IsReadOnly = true,
                };
                // Inserting at insertAt + i keeps the months in the order of HistorialMeses,
                // because each insert pushes "Usado Mes" one place right. With 3 months and "Usado
                // Mes" at 5, months land at 5, 6, 7 and "Usado Mes" ends at 8.
                grid.Columns.Insert(insertAt + i, tb);
            }
        }
    }
}
