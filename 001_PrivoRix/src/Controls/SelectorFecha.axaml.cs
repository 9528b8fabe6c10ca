using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace PrivoRix.Controls
{
    /// <summary>
    /// Botón que despliega un calendario en lugar del texto manual dd-MM-yyyy.
    /// Expone <see cref="Fecha"/>, enlazable en ambos sentidos.
    /// </summary>
    public partial class SelectorFecha : UserControl
    {
        public static readonly StyledProperty<DateTime?> FechaProperty =
            AvaloniaProperty.Register<SelectorFecha, DateTime?>(
                nameof(Fecha), null, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

        /// <summary>Fecha elegida (null = sin fecha).</summary>
        public DateTime? Fecha
        {
            get => GetValue(FechaProperty);
            set => SetValue(FechaProperty, value);
        }

        /// <summary>
        /// Nombre de este extremo del rango ("Desde"/"Hasta", "Inicio"/"Fin").
        /// Si se define, al elegir una fecha se empuja la del otro extremo para
        /// que inicio ≤ fin.
        /// </summary>
        public string Rango { get; set; } = "";

        /// <summary>
        /// Substring match, so names like "FechaDesde" count as a start. An empty Rango is never a
        /// start.
        /// </summary>
        private bool EsInicio => Rango.Contains("Desde") || Rango.Contains("Inicio");

        private string NombrePareja()
        {
            // The first pair found wins, and Replace swaps every occurrence: "FechaDesde" looks
            // for "FechaHasta".
            foreach (var (propio, opuesto) in new[] { ("Desde", "Hasta"), ("Hasta", "Desde"), ("Inicio", "Fin"), ("Fin", "Inicio") })
                if (Rango.Contains(propio)) return Rango.Replace(propio, opuesto);
            return "";
        }

        private SelectorFecha? Pareja()
        {
            var nombre = NombrePareja();
            if (nombre.Length == 0) return null;
            // Searches outward from the nearest ancestor, so the closest matching picker is used.
            // Before the control is in a visual tree there are no ancestors, and this returns
            // null.
            foreach (var ancestro in this.GetVisualAncestors())
            {
                var o = ancestro.GetVisualDescendants().OfType<SelectorFecha>().FirstOrDefault(x => x.Rango == nombre);
                if (o != null) return o;
            }
            return null;
        }

        public SelectorFecha()
        {
            InitializeComponent();
            Cal.SelectedDatesChanged += (_, _) =>
            {
                // Actualizar sets Cal.SelectedDate, which raises this event. Without the flag,
                // binding or code changes would re-run Elegir and close the flyout.
                if (_sincronizando) return;
                Elegir(Cal.SelectedDate);
                Btn.Flyout?.Hide();
            };
            // Runs on every Fecha change, including ones from the binding, so the text and the
            // calendar follow.
            PropertyChanged += (_, e) =>
            {
                if (e.Property == FechaProperty) Actualizar();
            };
            Actualizar();
        }

        /// <summary>
        /// Mete la fecha elegida y, si es de un rango, empuja a su pareja para
        /// que inicio nunca quede después de fin.
        /// </summary>
        public void Elegir(DateTime? fecha)
        {
            // Nothing moves unless both ends have a date. Example: choosing Desde 15-03-2024 with
            // Hasta 10-03-2024 sets Hasta to 31-03-2024. Choosing Hasta 10-03-2024 with Desde
            // 15-03-2024 sets Desde to 01-03-2024.
            if (fecha is { } f && Pareja() is { } op && op.Fecha is { } o)
            {
                if (EsInicio && o.Date < f.Date)
                    op.Fecha = new DateTime(f.Year, f.Month, DateTime.DaysInMonth(f.Year, f.Month));
                else if (!EsInicio && o.Date > f.Date)
                    op.Fecha = new DateTime(f.Year, f.Month, 1);
            }
            Fecha = fecha;
        }

        private bool _sincronizando;

        private void Actualizar()
        {
            Txt.Text = Fecha?.ToString("dd-MM-yyyy") ?? "elegir…";
            _sincronizando = true;
            try
            {
                Cal.SelectedDate = Fecha;
                // Que el calendario muestre el mes de la fecha elegida.
                if (Fecha is { } f) Cal.DisplayDate = f;
            }
            finally { _sincronizando = false; }
        }
    }
}
