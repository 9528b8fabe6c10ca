/*
 * Shows a live picture of the shift: who is working and how far behind, whose clock was left
 * running, who waits for a machine, and attendance. Cargar takes one snapshot from
 * PersonasPlantaService.Ahora and all photos in one query. It then rebuilds every collection and
 * KPI text, and records per-operator changes in a Novedades tracker so rows can be marked. A
 * DispatcherTimer repeats Cargar every 30 seconds unless the close dialog is open, and Detener and
 * Reanudar stop and restart it. PedirCerrar fills and opens that dialog for a forgotten clock, and
 * ConfirmarCerrar validates the typed time, closes the clock through the service and reloads.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using static PrivoRix.Services.PersonasPlantaService;

namespace PrivoRix.ViewModels;

/// <summary>
/// En vivo: quien llego y arrancaron, y ahora
/// cuales atrasados, los que estan al limite,
/// y quien espera una maquina.
/// </summary>
public partial class AtrasosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Also passed as the source name to Bitacora.Escribir when Cargar fails.
    /// </summary>
    public const string Pantalla = "Atrasos del turno";

    /// <summary>
    /// A read-only list of four table names; nothing in this class reads it itself.
    /// </summary>
    public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "fabrica_tiempos", "fabrica_avance",
                "produccion_ordenes", "fabrica_asistencia" };
    private readonly DispatcherTimer _reloj;
    private readonly Action<string>? _irA;
    // En modales no se refresca (postergarCargar).
    public bool PuedeRefrescarSolo => !CerrarAbierto;

    /// <summary>
    /// Runs the same full reload as the timer, but without the CerrarAbierto check the timer
    /// applies.
    /// </summary>
    public void Refrescar() => Cargar();

    /// <summary>Al salir de la pantalla: para de mirar.</summary>
    public void Detener() => _reloj.Stop();

    /// <summary>Al volver: sigue mirando.</summary>
    public void Reanudar()
    {
        // If the timer is already running, Reanudar returns at once, so repeated calls cause no
        // extra reloads.
        if (_reloj.IsEnabled) return;
        _reloj.Start();
        Cargar();
    }

    public AtrasosViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        // Loads before the timer exists, so the first data appears at once instead of after the
        // first 30-second tick.
        Cargar();
        _reloj = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30),
        };
        // Ticks skip the reload while the close dialog is open, so the lists are not rebuilt while
        // the supervisor is typing a time.
        _reloj.Tick += (_, _) => { if (!CerrarAbierto) Cargar(); };
        _reloj.Start();
    }

    /// <summary>Estaba arrancado de mas y nadie lo avisó. El supervisor pone la hora y se cierra.</summary>
    [ObservableProperty] private bool _hayOlvidados;

    /// <summary>
    /// Cargar puts each working entry into exactly one of Olvidados or Personas, chosen by its
    /// Olvidado flag.
    /// </summary>
    public ObservableCollection<PersonaAtrasoRow> Olvidados { get; } = new();

    /// <summary>Rel de alguien que se olvido de cerrar: el supervisor pone la hora.</summary>
    [ObservableProperty] private bool _cerrarAbierto;
    [ObservableProperty] private string _cerrarTitulo = "";
    [ObservableProperty] private string _cerrarAyuda = "";
    [ObservableProperty] private DateTime? _cerrarFecha;
    [ObservableProperty] private string _cerrarHora = "";
    [ObservableProperty] private string _cerrarError = "";

    /// <summary>
    /// Set by PedirCerrar and never cleared; ConfirmarCerrar does nothing while it is still null.
    /// </summary>
    private PersonaAtrasoRow? _cerrando;

    public ObservableCollection<PersonaAtrasoRow> Personas { get; } = new();

    [ObservableProperty] private bool _hayAsistencia;
    [ObservableProperty] private bool _nadieTrabajando;

    public ObservableCollection<EsperaRow> Esperan { get; } = new();
    [ObservableProperty] private bool _hayEsperas;

    public ObservableCollection<AsistenciaTurnoRow> Asistencia { get; } = new();

    [ObservableProperty] private bool _hayLibres;
    [ObservableProperty] private bool _hayAusentes;

    /// <summary>
    /// Kept across reloads and keyed by operator id, so each load can be compared with the state
    /// seen before.
    /// </summary>
    private readonly Novedades<long> _novedades = new()
    {
        SoloLoUltimo = true,
        DuraBrillo = TimeSpan.FromSeconds(6),
    };

    [ObservableProperty] private string _kpiAtrasados = "0";
    [ObservableProperty] private string _kpiLimite = "0";
    [ObservableProperty] private string _kpiATiempo = "0";
    [ObservableProperty] private string _kpiEsperan = "0";

    [ObservableProperty] private string _libresTxt = "";
    [ObservableProperty] private string _ausentesTxt = "";

    [ObservableProperty] private string _actualizado = "";
    [ObservableProperty] private string _estado = "";

    [RelayCommand]
    private void CancelarCerrar() => CerrarAbierto = false;

    public void PedirCerrar(PersonaAtrasoRow p)
    {
        _cerrando = p;
        // The suggested moment is split into a date and an HH:mm text to prefill the dialog's two
        // inputs.
        var horaSug = PersonasPlantaService.HoraSugeridaDeCierre(p.E);

        CerrarTitulo = "Cerrar el reloj de " + p.Nombre;

        CerrarAyuda =
              $"Empezó {p.Etapa} de la orden N° {p.E.Numero} "
            + $"el {p.E.Desde:dd-MM} a las {p.E.Desde:HH:mm}. "
            + "¿A qué hora dejó de trabajar de verdad? "
            + "Te sugerimos la última vez que marcó algo (o el tiempo estándar de la etapa).";

        CerrarFecha = horaSug.Date;
        CerrarHora = horaSug.ToString("HH:mm");
        CerrarError = "";
        CerrarAbierto = true;
    }

    [RelayCommand]
    private void ConfirmarCerrar()
    {
        var p = _cerrando;
        if (p == null) return;
        // Dots become colons and spaces are trimmed, so "17.30 " is read as 17:30. An empty date
        // or unparseable text leaves the dialog open with the error.
        if (!CerrarFecha.HasValue
            || !TimeSpan.TryParse(
                CerrarHora.Trim().Replace('.', ':'),
                CultureInfo.InvariantCulture,
                out var hora)
            || hora < TimeSpan.Zero
            || hora >= TimeSpan.FromDays(1))
        {
            CerrarError =
                "Escribe la hora como 17:30.";
            return;
        }

        // The hour is added to the start of the chosen day. Text that parses as a span of a day
        // or more is refused above, so the close time stays on the chosen day.
        var cuando = CerrarFecha.Value.Date + hora;
        // A non-null result is an error message, which is shown while the dialog stays open. Only
        // a null result closes the dialog and reloads.
        var err = PersonasPlantaService.CerrarOlvidado(
            p.E, cuando);
        if (err != null) { CerrarError = err; return; }

        CerrarAbierto = false;
        Cargar();
    }

    [RelayCommand]
    private void Cargar()
    {
        try
        {
            // Every list and count below comes from this one snapshot, so the KPIs and the rows
            // agree with each other.
            var t = PersonasPlantaService.Ahora();

            // Fotos en una sola consulta, no una por fila.
            var fotos = new System.Collections.Generic.Dictionary<long, string>();
            // The connection is disposed right after the photos are read; later rows look up their
            // photo in this dictionary.
            using (var cn = Db.Open())
                fotos = PersonalPlanta.FotosDeOperarios(cn);

            // The state key is "orden|etapa|nivel". If order or stage differ from the previous
            // key, the text is "ahora en" plus the stage. Otherwise the level changed: for example
            // "12|3|BIEN" becoming "12|3|JUSTO" gives "llegó al límite".
            foreach (var e in t.Trabajando)
                _novedades.Mirar(e.OperarioId,
                    e.OrdenId + "|" + e.EtapaId + "|" + e.Nivel,
                    antes =>
                    {
                        var partes = antes.Split('|');
                        if (partes[0] != e.OrdenId.ToString()
                            || partes[1] != e.EtapaId.ToString())
                            return "ahora en " + e.Etapa;
                        // Pasó a atrasado o cambió de color.

                        return e.Nivel switch
                        {
                            "ATRASADO" => "pasó a atrasado",
                            "JUSTO" => "llegó al límite",
                            _ => "cambió",
                        };
                    }, t.Ahora);
            // Called once, after every Mirar of this load and before any Marca is read.
            _novedades.Cerrar();

            Personas.Clear();
            Olvidados.Clear();
            foreach (var e in t.Trabajando)
            {
                // Gives whether the row is marked and the change text that goes with it.
                var (brilla, cambio) = _novedades.Marca(e.OperarioId, t.Ahora);
                var p = new PersonaAtrasoRow
                {
                    E = e,
                    Foto = PersonalPlanta.BitmapDe(e.OperarioId,
                        fotos.GetValueOrDefault(e.OperarioId)),
                    Brilla = brilla,
                    Cambio = cambio,
                };

                (e.Olvidado ? Olvidados : Personas).Add(p);
            }
            HayOlvidados = Olvidados.Count > 0;

            // Esperando una máquina (ni una etapa a la mano).
            Esperan.Clear();
            // Only the first 30 waits get rows, but KpiEsperan and HayEsperas use the full count.
            foreach (var w in t.Esperan.Take(30))
                Esperan.Add(new EsperaRow { E = w, Ahora = t.Ahora });

            // Asistencia (el reloj de checada).
            Asistencia.Clear();
            foreach (var a in PersonasPlantaService.AsistenciaDelTurno(t.Ahora))
                Asistencia.Add(new AsistenciaTurnoRow
                {
                    A = a,
                    Foto = PersonalPlanta.BitmapDe(a.OperarioId,
                        fotos.GetValueOrDefault(a.OperarioId)),
                });
            HayAsistencia = Asistencia.Count > 0;

            KpiAtrasados = t.Trabajando
                .Count(x => x.Nivel == "ATRASADO").ToString();
            KpiLimite = t.Trabajando
                .Count(x => x.Nivel == "JUSTO").ToString();
            KpiATiempo = t.Trabajando
                .Count(x => x.Nivel == "BIEN").ToString();
            KpiEsperan = t.Esperan.Count.ToString();
            // Forgotten clocks are ignored here, so a shift with only forgotten entries still
            // shows nobody working.
            NadieTrabajando =
                t.Trabajando.Count(x => !x.Olvidado) == 0;
            HayEsperas = t.Esperan.Count > 0;
            // Only the second element of each free item is shown, joined with commas.
            LibresTxt = string.Join(", ",
                t.Libres.Select(l => l.Item2));
            HayLibres = t.Libres.Count > 0;
            AusentesTxt = string.Join(", ", t.Ausentes);
            HayAusentes = t.Ausentes.Count > 0;
            Actualizado = "Actualizado " + t.Ahora.ToString("HH:mm:ss")
                + " · se pone al día sola";
            Estado = "";
        }
        catch (Exception ex)
        {
            // The message is shown on screen and logged; the next tick or refresh tries again.
            Estado = "No se pudo leer el turno: " + ex.Message;
            Bitacora.Escribir(Pantalla, ex);
        }
    }

    /// <summary>
    /// La foto y el nombre te llevan a la jornada entera de la
    /// persona, dia por dia.
    /// </summary>
    public void VerJornada(PersonaAtrasoRow p)
    {
        // The static request is set before navigating so the journey screen knows whose day to
        // open. If _irA is null, only the request is recorded.
        JornadaViewModel.Pedida = p.E.OperarioId;
        _irA?.Invoke("Jornada de cada persona");
    }
}
