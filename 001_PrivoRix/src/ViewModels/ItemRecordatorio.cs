using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Un recordatorio en pantalla y, a la vez, su fila editable en la base.</summary>
public sealed partial class ItemRecordatorio : ObservableObject
{
        public RecordatoriosViewModel? Vm { get; init; }
        public long Id { get; init; }
        public bool EsPartida { get; init; }
        public bool EsSubtarea { get; init; }
        public ColorWidget Color { get; init; } = ColorWidget.Todos[1];
        public string Origen { get; init; } = "";
        public string Obra { get; init; } = "";
        public bool VerOrigen => Origen.Length > 0;
        public bool VerObra => Obra.Length > 0;
        /// <summary>Evento del día nacido del calendario (se borra con el evento).</summary>
        public bool EsEvento { get; init; }
        public bool Privada { get; init; }
        /// <summary>Color de la barrita por porcentaje (<see cref="RecordatoriosViewModel.ColorAvance"/>).</summary>
        public IBrush ColorDelAvance => RecordatoriosViewModel.ColorAvance(Avance);
        /// <summary>Porcentaje para mostrar (sin decimales).</summary>
        public string AvanceTxtPct => $"{Math.Round(Avance):0} %";
        public bool TieneAvance => Pct >= 0;
        public bool TieneSubtareas => Subtareas.Count > 0;
        public string SubtareasTxt => Subtareas.Count == 0 ? ""
            : $"{Subtareas.Count(s => s.Terminado)} de {Subtareas.Count}";
        /// <summary>Línea del plan: id negativo y nada editable.</summary>
        public bool EsDelPlan => Id < 0;
        public bool Editable => !EsPartida && !EsDelPlan;
        public bool PuedeSubtarea => !EsPartida && !EsSubtarea && !EsDelPlan;
        public bool PuedeAbrir => !EsPartida && !EsSubtarea;
        private bool _guardando;

        /// <summary>Aviso del padre: sus subtareas cambiaron (crear, tachar o borrar).</summary>
        public void AvisarSubtareas()
        {
            // Changes inside Subtareas are not tracked automatically, so the parent must call this
            // after any create, check or delete.
            OnPropertyChanged(nameof(TieneSubtareas));
            OnPropertyChanged(nameof(SubtareasTxt));
        }

        [ObservableProperty] private string _titulo = "";
        [ObservableProperty] private string _notas = "";
        [ObservableProperty] private bool _expandido = true;

        [ObservableProperty] private DateTime? _fecha;
        [ObservableProperty] private int _prioridad;
        [ObservableProperty] private bool _marcado;
        [ObservableProperty] private bool _terminado;
        /// <summary>Avance manual 0–100 (<see cref="Pct"/> = -1 si no hay).</summary>
        [ObservableProperty] private double _avance;
        /// <summary>
        /// A value of -1 means there is no progress, and TieneAvance hides the bar in that case.
        /// </summary>
        public double Pct { get; init; } = -1;
        public string AvanceTxt { get; init; } = "";
        public ObservableCollection<ItemRecordatorio> Subtareas { get; } = new();
        /// <summary>
        /// This starts true so that filling in the properties at creation does not write to the
        /// store. It must be set to false once the item is built, or no edit is ever saved.
        /// </summary>
        public bool Armando { get; set; } = true;

        private void Guardar(bool conFecha = false)
        {
            // Saves are skipped while the item is being built, for group header rows, and for ids
            // of zero or below. The flag also stops a save that triggers another change from
            // saving again inside itself.
            if (Armando || EsPartida || Id <= 0 || _guardando) return;
            _guardando = true;
            try { RecordatoriosService.Guardar(Id, Titulo, Notas, Fecha, Prioridad, Marcado, conFecha); }
            finally { _guardando = false; }
        }

        partial void OnTituloChanged(string value) => Guardar();
        partial void OnNotasChanged(string value) { OnPropertyChanged(nameof(TieneNotas)); Guardar(); }
        partial void OnFechaChanged(DateTime? value)
        {
            // All three depend on Fecha, so the bindings must be told they changed.
            foreach (var p in new[] { nameof(TieneFecha), nameof(FechaTxt), nameof(FechaFg) }) OnPropertyChanged(p);
            // la fecha se envía aunque sea null, porque también es «quitarla»
            Guardar(conFecha: true);
        }
        partial void OnPrioridadChanged(int value)
        {
            foreach (var p in new[] { nameof(TienePrioridad), nameof(PrioridadTxt), nameof(PrioridadFg), nameof(PrioridadAyuda) })
                OnPropertyChanged(p);
            Guardar();
        }
        partial void OnMarcadoChanged(bool value)
        {
            OnPropertyChanged(nameof(BanderaFg));
            OnPropertyChanged(nameof(BanderaOpacidad));
            Guardar();
        }
        /// <summary>
        /// Completion only refreshes the display here and is not saved through Guardar.
        /// </summary>
        partial void OnTerminadoChanged(bool value)
        {
            // FechaFg is included because an overdue date turns red only while the reminder is
            // unfinished.
            foreach (var p in new[] { nameof(CirculoBorde), nameof(CirculoRelleno), nameof(OpacidadTexto), nameof(FechaFg) })
                OnPropertyChanged(p);
        }
        // Al llegar al 100% queda terminada y, al deshacer el 100%, vuelve a estar abierta.
        partial void OnAvanceChanged(double value)
        {
            OnPropertyChanged(nameof(ColorDelAvance));
            OnPropertyChanged(nameof(AvanceTxtPct));
            // This uses the same guard as Guardar, so progress during building or on plan lines is
            // shown but not stored.
            if (Armando || EsPartida || Id <= 0) return;
            // Progress is rounded before it is stored and compared. For example, 99.6 becomes 100
            // and completes the reminder, while 99.4 becomes 99 and leaves it open.
            int pct = (int)Math.Round(value);
            RecordatoriosService.FijarAvance(Id, pct);
            // Terminado is written and the view model notified only when the 100 threshold is
            // crossed, not on every progress change.
            if ((pct >= 100) != Terminado)
            {
                Terminado = pct >= 100;
                Vm?.AvanceCambio();
            }
        }

        public bool TieneFecha => Fecha.HasValue;
        /// <summary>Hoy / Mañana / Ayer o, en general, dd-MM-aaaa.</summary>
        public string FechaTxt => Fecha switch
        {
            { } f when f.Date == DateTime.Today => "Hoy",
            { } f when f.Date == DateTime.Today.AddDays(1) => "Mañana",
            { } f when f.Date == DateTime.Today.AddDays(-1) => "Ayer",
            { } f => f.ToString("dd-MM-yyyy"),
            _ => ""
        };
        /// <summary>Gris; en rojo si ya ha pasado y no está terminado.</summary>
        public IBrush FechaFg => Fecha is { } f && f.Date < DateTime.Today && !Terminado
            ? Paleta.Rojo : Paleta.Gris;

        public bool TienePrioridad => Prioridad > 0;
        /// <summary>
        /// The value is clamped so the text stays between none and three marks. For example, 5
        /// gives "!!!" and a negative value gives "".
        /// </summary>
        public string PrioridadTxt => new string('!', Math.Clamp(Prioridad, 0, 3));
        public IBrush PrioridadFg => RecordatoriosViewModel.ColorPrioridad(Prioridad).Muestra;
        public string PrioridadAyuda => (Prioridad switch
        {
            1 => "Prioridad baja",
            2 => "Prioridad media",
            3 => "Prioridad alta",
            _ => "Sin prioridad"
        }) + " (clic para cambiar)";

        /// <summary>
        /// Notes made only of whitespace count as empty.
        /// </summary>
        public bool TieneNotas => Notas.Trim().Length > 0;

        public IBrush BanderaFg => Marcado ? Paleta.Ambar : new SolidColorBrush(Avalonia.Media.Color.Parse("#8E8E93"));
        /// <summary>Marcada = encendida; sin marcar = 45 %.</summary>
        public double BanderaOpacidad => Marcado ? 1.0 : 0.45;

        // ── «Completada» = círculo relleno del color de la categoría ────
        // Sin rellenar: borde gris (Apple HIG, #8E8E93) y por dentro nada.
        // Rellenada del todo: exactamente el color de la categoría y fin.
        public IBrush CirculoBorde => Terminado ? Color.Muestra : new SolidColorBrush(Avalonia.Media.Color.Parse("#8E8E93"));
        public IBrush CirculoRelleno => Terminado ? Color.Muestra : Brushes.Transparent;
        /// <summary>Al completarla, todo el elemento baja al 50 % (icono y texto).</summary>
        public double OpacidadTexto => Terminado ? 0.5 : 1.0;
}
