/*
 * Builds the plant-floor display: each load calls AndonService.Calcular, turns every machine into
 * a MaquinaAndonRow with colours, texts and a change marker, and fills the KPI and alert
 * properties. A DispatcherTimer ticking every 5 seconds updates the clock and reloads once 30
 * seconds have passed since the last load attempt. Detener and Reanudar stop and restart that
 * timer. Comparar passes each machine's signature to a Novedades store that lives in the view
 * model, so every reload can say what changed since the one before. After every load, the column
 * count is recomputed from the last width the view reported.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    // Qué hay que ver en la sala: qué está haciendo cada máquina y si hay alertas.
    // Se refresca solo cada 30 segundos sin tocar nada.
    public class MaquinaAndonRow
    {
        private static readonly IBrush Blanco = new ImmutableSolidColorBrush(Avalonia.Media.Colors.White);
        private static readonly IBrush Negro = new ImmutableSolidColorBrush(Color.Parse("#1B1B1B"));

        public AndonService.Maquina M { get; init; } = null!;
        public DateTime Ahora { get; init; }

        public string Nombre => M.Nombre;
        public Avalonia.Media.IBrush Fondo
        {
            get
            {
                // Maps the state code to a hex colour, and any unrecognised state falls back to
                // grey. A new brush is built on every read of Fondo.
                var c = M.Estado switch
                {
                    "TRABAJANDO" => "#107C10",
                    "DETENIDA" => "#C50F1F",
                    "PLANIFICADA" => "#0F6CBD", // azul: parada planificada = aviso, no alarma
                    "ESPERANDO" => "#F2B200",
                    "FUERA_TURNO" => "#4A4A4A",
                    _ => "#6B6B6B",
                };
                return new ImmutableSolidColorBrush(Color.Parse(c));
            }
        }
        /// <summary>
        /// Only the yellow ESPERANDO background gets dark ink; every other background uses white
        /// text.
        /// </summary>
        public IBrush Tinta => M.Estado == "ESPERANDO" ? Negro : Blanco;

        public string EstadoTxt => M.Estado switch
        {
            "TRABAJANDO" => "TRABAJANDO",
            "DETENIDA" => "DETENIDA",
            "PLANIFICADA" => "PARADA PLANIFICADA",
            "ESPERANDO" => "ESPERANDO",
            "FUERA_TURNO" => "FUERA DE TURNO",
            _ => "SIN TRABAJO",
        };
        public string Tiempo
        {
            get
            {
                // Returns empty when there is no start time or the clock has not passed it. For
                // example, Desde 10:00 and Ahora 11:30 give 90 minutes to FabricaService.Duracion.
                if (M.Desde is not { } d || Ahora <= d) return "";
                return FabricaService.Duracion((Ahora - d).TotalMinutes);
            }
        }
        /// <summary>
        /// Recomputes Tiempo on each read rather than caching it.
        /// </summary>
        public bool HayTiempo => Tiempo.Length > 0;
        public string Detalle => M.Detalle;
        public string Operarios => string.Join(", ", M.Operarios);
        public bool HayOperarios => M.Operarios.Count > 0;
        public string Hoy => M.TotalHoy == 0
            ? "Hoy: nada programado"
            : $"Hoy: {M.HechasHoy} de {M.TotalHoy} hechas";
        /// <summary>
        /// AvanceHoy is read as a fraction, so 0.42 becomes 42, and null becomes 0.
        /// </summary>
        public double AvancePct => (double)(M.AvanceHoy ?? 0) * 100;
        /// <summary>
        /// The availability fraction is shown as a whole percent, so 0.9 gives "Disponible hoy 90
        /// %"; null leaves the text empty and hides it.
        /// </summary>
        public string Disponibilidad => M.DisponibilidadHoy is { } d
            ? $"Disponible hoy {d * 100:0} %"
            : "";
        public bool HayDisponibilidad => Disponibilidad.Length > 0;
        public string Atrasadas => M.Atrasadas == 0 ? "" : $"{M.Atrasadas} irán tarde";
        public bool HayAtrasadas => M.Atrasadas > 0;
        public bool Brilla { get; init; }
        public string Cambio { get; init; } = "";
        public bool HayCambio => Cambio.Length > 0;

        public string EstadoCorto => EstadoTxt;
    }

    public partial class AndonViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        public const int SegundosRefresco = 30;

        private readonly DispatcherTimer _reloj;

        [ObservableProperty] private double _kpiEntregasPct;

        [ObservableProperty] private bool _hayDetenidas;
        [ObservableProperty] private bool _hayAtrasadas;
        [ObservableProperty] private bool _hayAlertas;
        [ObservableProperty] private bool _sinMaquinas;
        public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
        {
            "fabrica_tiempos", "fabrica_avance", "fabrica_paradas", "produccion_ordenes"
        };

        public ObservableCollection<MaquinaAndonRow> Maquinas { get; } = new();
        [ObservableProperty] private string _hora = "";
        [ObservableProperty] private string _fecha = "";

        [ObservableProperty] private string _kpiEntregas = "—";

        [ObservableProperty] private string _kpiAndando = "—";
        [ObservableProperty] private string _kpiDetenidas = "0";

        [ObservableProperty] private string _kpiFpy = "—";
        [ObservableProperty] private string _kpiAtrasadas = "0";
        [ObservableProperty] private string _kpiDiasSin = "—";
        [ObservableProperty] private string _alertas = "";
        [ObservableProperty] private string _actualizado = "";
        [ObservableProperty] private int _columnas = 4;

        // Qué máquinas cambiaron desde la vuelta anterior, y por cuanto tiempo
        // se les sigue marcando. Se guarda acá y no en la tarjeta, porque la
        // tarjeta se rehace solita en cada vuelta y se perdería.
        // Solo la máquina que acaba de cambiar trae novedad: una vuelta tranquila
        // no es novedad de nada.
        public bool PuedeRefrescarSolo => true;
        private readonly Novedades<long> _novedades = new() { SoloLoUltimo = true };

        /// <summary>
        /// Fields are joined with '|' in a fixed order: state, detail, operators, done count.
        /// Comparar splits the old signature and reads index 0 as the state, 2 as the operators and
        /// 3 as the count, so reordering breaks those checks.
        /// </summary>
        private static string Firma(AndonService.Maquina m) =>
            $"{m.Estado}|{m.Detalle}|{string.Join(",", m.Operarios)}|{m.HechasHoy}";
        // Marca y entrega qué cambió y qué se sigue marcando.
        public List<MaquinaAndonRow> Comparar(IReadOnlyList<AndonService.Maquina> maquinas, DateTime ahora)
        {
            foreach (var m in maquinas)
                _novedades.Mirar(m.CentroId, Firma(m), antes =>
                {
                    var a = antes.Split('|');
                    // Builds the previous state's label by copying the machine with its old state
                    // and reading EstadoTxt. For example, a machine that was DETENIDA gives
                    // "antes: detenida".
                    if (a[0] != m.Estado) return "antes: " + new MaquinaAndonRow { M = m with { Estado = a[0] } }.EstadoTxt.ToLower(Es);
                    // Only an increase counts as finished work. For example, old 3 and new 5 give
                    // "+2 hechas", while a drop falls through to the checks below.
                    if (a.Length > 3 && int.TryParse(a[3], out var h0) && m.HechasHoy > h0)
                        return m.HechasHoy - h0 == 1 ? "+1 hecha" : $"+{m.HechasHoy - h0} hechas";
                    // Operators are compared as the same comma-joined text used in the signature.
                    if (a.Length > 2 && a[2] != string.Join(",", m.Operarios)) return "cambió quién trabaja";
                    return "cambió el trabajo";
                }, ahora);
            // Called once after every machine has been seen and before any Marca call.
            _novedades.Cerrar();

            return maquinas.Select(m =>
            {
                // Marca returns whether the card should glow and the change text to show for that
                // machine at this moment.
                var (b, txt) = _novedades.Marca(m.CentroId, ahora);
                return new MaquinaAndonRow { M = m, Ahora = ahora, Brilla = b, Cambio = txt };
            }).ToList();
        }

        public AndonViewModel(bool aparte = false)
        {
            EsAparte = aparte;
            // Loads immediately, so the screen is filled before the first 5-second tick.
            Cargar();
            // Reloj que sigue solo: la hora y un vigilante barato.
            _reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _reloj.Tick += (_, _) => Tick();
            _reloj.Start();
        }
        public bool EsAparte { get; }
        public void Refrescar() => Cargar();

        /// <summary>
        /// Ancho disponible en px. Máquinas grandes y pocas -> pocas columnas,
        /// así se leen de lejos. Muchas -> más columnas hasta que quepan parejo.
        /// </summary>
        
        public void AjustarAncho(double ancho)
        {
            var n = Maquinas.Count;
            // Each column needs about 300 px, with at least one. The machine count then caps the
            // result: up to 4 machines get one column each, 5–6 get 3, 7–8 get 4, and more get
            // whatever the width allows. For example, 1200 px with 5 machines gives min(4, 3) = 3.
            var cuantas = Math.Max(1, (int)(ancho / 300));
            Columnas = Math.Max(1, Math.Min(cuantas,
                n <= 4 ? Math.Max(1, n) : n <= 6 ? 3 : n <= 8 ? 4 : cuantas));
        }

        private void Tick()
        {
            Hora = DateTime.Now.ToString("HH:mm", Es);
            // Because the timer ticks every 5 seconds, a reload lands up to about 5 seconds after
            // the 30-second mark.
            if ((DateTime.Now - _ultimaCarga).TotalSeconds >= SegundosRefresco) Cargar();
        }

        public void Detener() => _reloj.Stop();
        public void Reanudar()
        {
            // Restarts only when the timer is stopped, so calling this while the timer runs does
            // nothing.
            if (!_reloj.IsEnabled) { _reloj.Start(); Cargar(); } // al volver, de una
        }

        private DateTime _ultimaCarga = DateTime.MinValue;

        [RelayCommand]
        private void Cargar()
        {
            // Stamped before the service call, so a failing load also counts and is retried 30
            // seconds later instead of on every tick.
            _ultimaCarga = DateTime.Now;
            AndonService.Planta p;
            try { p = AndonService.Calcular(); }
            catch (Exception ex)
            {
                Bitacora.Escribir("Andon", ex);
                // Returns before touching the rows or KPIs, so the last good values stay on
                // screen.
                Actualizado = "No se pudo actualizar: se reintenta en 30 segundos.";
                return;
            }
            Hora = p.Ahora.ToString("HH:mm", Es);
            var f = p.Ahora.ToString("dddd d 'de' MMMM", Es);
            // Capitalises only the day name's first letter; an empty string is left as it is.
            Fecha = f.Length > 0 ? char.ToUpper(f[0], Es) + f[1..] : f;

            // Rows are rebuilt on every load, which is why change marks live in _novedades and not
            // in the rows.
            Maquinas.Clear();
            foreach (var m in Comparar(p.Maquinas, p.Ahora)) Maquinas.Add(m);
            SinMaquinas = p.Maquinas.Count == 0;

            KpiEntregas = p.OrdenesHoy == 0
                ? "sin entregas hoy"
                : $"{p.TerminadasHoy} de {p.OrdenesHoy}";
            // For example, 3 finished of 4 orders gives 75; no orders gives 0 rather than dividing
            // by zero.
            KpiEntregasPct = p.OrdenesHoy == 0 ? 0 : 100.0 * p.TerminadasHoy / p.OrdenesHoy;
            KpiAndando = p.Maquinas.Count == 0 ? "—" : $"{p.Andando} de {p.EnTurno}";
            
            KpiDetenidas = p.Detenidas.ToString();
            HayDetenidas = p.Detenidas > 0;
            KpiFpy = p.FpyHoy is { } fp ? $"{fp * 100:0} %" : "—";
            KpiAtrasadas = p.AtrasadasPendientes.ToString();
            KpiDiasSin = p.DiasSinAccidentes is { } d ? d.ToString() : "—";
            HayAtrasadas = p.AtrasadasPendientes > 0;

            Alertas = string.Join("   •   ", p.Alertas);
            HayAlertas = p.Alertas.Count > 0;

            Actualizado = $"Actualizado {p.Ahora:HH:mm:ss} · se renueva sola cada {SegundosRefresco} s";
            // Reapplies the last known width because the machine count, and so the column caps,
            // may have changed.
            AjustarAncho(_ultimoAncho);
        }

        /// <summary>
        /// Assumed width until the view reports one through Ancho.
        /// </summary>
        private double _ultimoAncho = 1200;
        public void Ancho(double w) { _ultimoAncho = w; AjustarAncho(w); }

        /// <summary>
        /// Raised with no arguments by the PantallaAparte command.
        /// </summary>
        public event Action? PidioPantallaAparte;

        [RelayCommand]
        private void PantallaAparte() => PidioPantallaAparte?.Invoke();
        /// <summary>
        /// The es-CL culture formats the clock and date and lowercases the previous-state text.
        /// </summary>
        private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-CL");
    }
}
