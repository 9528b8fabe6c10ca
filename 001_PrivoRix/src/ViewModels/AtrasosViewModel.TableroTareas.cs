using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.ViewModels.Empleados;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.ViewModels;

/// <summary>
/// 24B-C — Tablero en vivo de tareas sin hacer (atrasos). La UI, a su ritmo, muestra
/// "quién tiene pendientes y esperan" y "quién olvidó las suyas": al jefe le basta
/// revisar esto y asignar; no hay que perseguir nada. Solo rotación por turnos y tareas
/// asignables; nada queda marcado hecho sin firma de persona. Solo lectura/asignación.
/// </summary>
public sealed partial class AtrasosViewModel : ViewModelBase
{
    public ObservableCollection<PersonaAtrasoRow> Olvidados { get; } = new();
    public ObservableCollection<EsperaRow> Esperan { get; } = new();
    [ObservableProperty] private bool _hayOlvidados;
    [ObservableProperty] private bool _hayEsperas;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private string _actualizado = "";

    // 24B-C7 — Cierre guiado a mano con firma: el jefe rellena qué pasó (por qué no se hizo),
    // y al confirmar se registra el detalle, se cierra la tarea y queda firmado. Se encadena
    // al flujo 24B-C3. La firma es el jefe que cierra a mano (no la persona que la pidió).
    [ObservableProperty] private bool _cerrarAbierto;
    [ObservableProperty] private string? _cerrarTitulo;
    [ObservableProperty] private string? _cerrarAyuda;        // texto de ayuda del modo (24B-C7)
    [ObservableProperty] private DateTime? _cerrarFecha;      // elige el jefe, no es automático
    [ObservableProperty] private string? _cerrarHora;
    [ObservableProperty] private string? _cerrarError;

    // 24B-C8 (Pantalla N): "Tareas libres" — pendientes sin quién y chips de personas (personal,
    // solo lectura/asignación). A quién se le asigna destapa esperas. Solo lectura/asignación.
    [ObservableProperty] private bool _hayLibres;
    [ObservableProperty] private string? _libresTxt;          // todas las libres de la sucursal
    [ObservableProperty] private bool _hayAusentes;
    [ObservableProperty] private string? _ausentesTxt;        // libres de quien está de baja/vacaciones (24B-C9)

    // 24A — (Pantalla J) Cubrir sustituciones: súper ve los turnos descubiertos de hoy y quién
    // puede cubrir; sin cobertura la casilla queda bloqueada. Solo lectura en el cuerpo.
    [ObservableProperty] private bool _hayCobertura;
    [ObservableProperty] private string? _coberturaTxt;
    [ObservableProperty] private string _plan = "";
    [ObservableProperty] private bool _hayTurnos;
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<AsistenciaTurnoRow> _asistenciaTurnos = new();

    [RelayCommand]
    private void Cargar()
    {
        try
        {
            // Without a session every list is emptied and every section hidden, so rows loaded for
            // an earlier user never stay visible.
            if (App.Session == null)
            {
                Estado = "Inicia sesión para ver las esperas y atrasos.";
                Olvidados.Clear(); Esperan.Clear();
                // Chained assignment sets all six visibility flags to false in one statement.
                HayOlvidados = HayEsperas = HayLibres = HayCobertura = HayAusentes = HayTurnos = false;
                return;
            }
            var rows = EmpleadosCore.ConsultarAtrasos();
            if (rows.Count == 0)
            {
                Olvidados.Clear(); Esperan.Clear();
                Estado = AtrasosBoardCore.Vacio;
                HayOlvidados = HayEsperas = HayLibres = HayCobertura = HayAusentes = HayTurnos = false;
            }
            else
            {
                // Agrupa returns olvidados and esperas already ordered; the first olvidado is
                // taken as the person with the most forgotten tasks.
                var b = AtrasosBoardCore.Agrupa(rows);
                Olvidados.Clear();
                foreach (var o in b.Olvidados)
                {
                    // Pantalla N: la persona con más olvidos destaca (tono visual, no código).
                    Olvidados.Add(new PersonaAtrasoRow { Nombre = o.Persona, OlvidoTxt = o.Linea,
                        Alerta = o.Persona == b.Olvidados.FirstOrDefault()?.Persona });
                }
                Esperan.Clear();
                foreach (var e in b.Esperan) Esperan.Add(new EsperaRow { Linea = e.Linea, Titulo = e.Titulo,
                    Etapa = e.Etapa, EtapaColor = EtapaBrush(e.Etapa), Hace = e.Hace, Producto = e.Producto, Atrasada = e.Atrasada });
                // Temporary status; the final Estado is rebuilt further down once the other
                // sections have loaded.
                Estado = string.Format(AtrasosBoardCore.Fmt, Olvidados.Count, Esperan.Count);
                HayOlvidados = Olvidados.Count > 0;
                HayEsperas = Esperan.Count > 0;
            }
            // Pantalla N + 24B-C8: tareas libres + chips de personas (personal, solo lectura).
            var libres = TareasAsignacionCore.ConsultarLibres();
            HayLibres = libres.Count > 0;
            LibresTxt = libres.Count == 0
                ? null
                : TareasAsignacionCore.FmtLibres(TareasAsignacionCore.Construye(libres, new List<PersonaAtrasoRow>()));
            // 24B-C9: libres de quien está de baja/vacaciones (solo lectura).
            var ausentes = TareasAsignacionCore.ConsultarLibresAusentes();
            HayAusentes = ausentes.Count > 0;
            AusentesTxt = ausentes.Count == 0
                ? null
                : TareasAsignacionCore.FmtLibres(TareasAsignacionCore.Construye(ausentes, new List<PersonaAtrasoRow>()));
            // 24A Pantalla J (solo súper): descubiertos de hoy + quién cubre; sin cobertura la
            // casilla queda bloqueada. Solo lectura en el cuerpo.
            var cob = AsistenciaCobertura.Consultar();
            // Sets HayCobertura first, because the ternary below reads it to decide between the
            // joined text and null.
            HayCobertura = cob.Any();
            CoberturaTxt = HayCobertura
                ? string.Join("\n", cob.Select(AsistenciaCobertura.PlanFila))
                : null;
            // 24A: la foto de cada turno (listo / falta N) sale de la MISMA función del
            // bot — AsistenciaCore.ConsultarTurnos. ConsultarAusentes da quién falta hoy; la lógica
            // de capacidad es compartida, no se duplica.
            var faltan = EmpleadosCore.ConsultarAusentes();
            var horario = AsistenciaCore.ConsultarHorario();
            var turnos = AsistenciaCore.ConsultarTurnos(faltan, horario);
            // Plural by count: one absent gives "Falta: Ana…", two or more give "Faltan: …".
            Plan = faltan.Count == 0
                ? "Sin faltas hoy — todos los empleados están a su turno."
                : $"Falta{(faltan.Count == 1 ? "" : "n")}: {string.Join(", ", faltan.Select(f => f.Nombre))}. Abajo, cada turno y si se abre / falta alguien.";
            HayTurnos = turnos.Count > 0;
            // Pantalla N (24A): turno CON quién falta y si sí se puede abrir.
            AsistenciaTurnos = new System.Collections.ObjectModel.ObservableCollection<AsistenciaTurnoRow>(
                turnos.Select(t => new AsistenciaTurnoRow
                {
                    Titulo = t.Titulo,
                    Detalle = string.Join("\n", t.Personal.Select(p => p.Puesto + " — " + p.Nombre)),
                    Estado = t.Faltan.Count == 0 ? "Listo" : $"Falta {t.Faltan.Count}",
                    Depende = t.Titular != null && faltan.Any(h => h.Nombre == t.Titular.Nombre)
                        ? "Depende de " + t.Titular.Nombre + " (hoy se ausenta)"
                        : "",
                }));
            // Overwrites both earlier Estado values. It uses the current counts (0/0 when there
            // were no rows) and appends one suffix for each section that is present.
            Estado = string.Format(AtrasosBoardCore.Fmt, Olvidados.Count, Esperan.Count)
                   + (HayAusentes ? " · libres de ausentes como Pendiente con dueño" : "")
                   + (HayCobertura ? " · cubrir sustituciones (Cubrir Turnos)" : "");
            // Uses the local clock, hours and minutes only.
            Actualizado = $"Actualizado {System.DateTime.Now:HH:mm}";
        }
        catch (Exception ex) when (AppLog.Absorb(ex))
        {
            // On failure the lists and flags are reset, so the board shows no partial data from an
            // interrupted load.
            Olvidados.Clear();
            Esperan.Clear();
            Estado = "No se pudieron cargar las esperas. Toca Refrescar para reintentar.";
            HayOlvidados = HayEsperas = HayLibres = HayCobertura = HayAusentes = HayTurnos = false;
        }
    }

    /// <summary>Color de la etapa para que sea reconocible de un vistazo (no es código, es lectura).</summary>
    private static Avalonia.Media.IBrush EtapaBrush(string etapa) => etapa switch
    {
        "Revisar" => Avalonia.Media.Brushes.OrangeRed,
        "En resolver" => Avalonia.Media.Brushes.DodgerBlue,
        "En espera" => Avalonia.Media.Brushes.Goldenrod,
        _ => Avalonia.Media.Brushes.Gray,
    };

    // 24B-C7 — Cierre guiado a mano con firma (flujo 24B-C3). El jefe abre el cierre de una
    // espera o de un olvidado, rellena el detalle y confirma: se registra y se cierra la tarea,
    // con la firma del jefe (quien selló el cierre). Decide la persona, la máquina no inventa.

    [RelayCommand]
    private void AbrirCerrarEspera(EsperaRow? row)
    {
        if (row == null) return;
        CerrarTitulo = $"¿Qué pasó con «{row.Titulo}» de {row.Producto}?";
        // Each entry point sets the title first, then shares the rest of the modal setup through
        // CerrarContexto.
        CerrarContexto("Espera", row.Solicitante, row.Solicitud, row.TareaId);
    }

    [RelayCommand]
    private void AbrirCerrarOlvidado(PersonaAtrasoRow? row)
    {
        if (row == null) return;
        CerrarTitulo = $"¿Qué pasó con la tarea olvidada de {row.Nombre}?";
        CerrarContexto("Olvidado", row.Nombre, row.SolicitudDefault, row.TareaId);
    }

    // 24B-C8: abre la caja de resolución de una tarea libre (sin desasignar nada).
    [RelayCommand]
    private void AbrirResolverLibre(PersonaAtrasoRow? row)
    {
        if (row == null) return;
        CerrarTitulo = $"Cerrar «{row.Titulo}» — qué deja";
        // A free task has no requester, so the requester is empty and the task title is used as
        // the request.
        CerrarContexto("Libre", "", row.Titulo, row.TareaId);
    }

    private void CerrarContexto(string motivo, string solicitante, string solicitud, int tareaId)
    {
        CerrarMotivo = motivo; CerrarSolicitante = solicitante; CerrarSolicitud = solicitud;
        CerrarRegistroId = tareaId;
        // Clears the refresh-after-close flag left by a previous confirm before the modal reopens.
        CerrarDespuesRefrescar = false;                // bandera limpia del modo anterior
        var ahora = DateTime.Now;
        // Date defaults to today at midnight; the manager can change it before confirming.
        CerrarFecha = ahora.Date;                        // el jefe la elige; por defecto hoy
        CerrarHora = ahora.ToString("HH:mm");            // la hora se rellena sola; un clic para corregir
        CerrarAyuda = AtrasosBoardCore.AyudaCierre;
        CerrarError = null;
        CerrarAbierto = true;
    }

    /// <summary>
    /// Firma al cierre se rellena sola con el jefe logueado (ya nadie la teclea).
    /// Si no hay sesión, FIRMA_REQUERIDA del core. Inyectable ⇒ probable (test).
    /// </summary>
    internal static Func<string?> FirmaCierre = () => App.Session?.UsuarioId;

    [RelayCommand]
    private void CancelarCerrar() { CerrarAbierto = false; _ = Refrescar(); }

    /// <summary>
    /// Confirma el cierre guiado a mano con firma (24B-C7). Encadena: primero el detalle
    /// cerrado en fecha y hora con la firma del jefe (CerrarCore.CerrarHito); luego cierra
    /// la tarea, porque CerrarHito solo registra y el cierre depende del flujo (24B-C3).
    /// CerrarTareaCore valida sesión (USUARIO_SIN_SESION), detalle y tarea existente, y queda
    /// firmado con quien lo cierra (el jefe que confirma); anula OC.
    /// </summary>
    [RelayCommand]
    private void ConfirmarCerrar()
    {
        try
        {
            // A date is required; the pattern match also extracts the non-null value into f.
            if (CerrarFecha is not { } f) { CerrarError = "Pon la fecha del cierre."; return; }
            int id = CerrarRegistroId;
            var bioId = FirmaCierre();
            // Motive, requester and request are passed twice in the same order, and the task id is
            // passed last.
            var r = AtrasosBoardCore.CerrarDesdeModalidadConfirm(
                CerrarMotivo, f,
                new DateTime(f.Year, f.Month, f.Day, 0, 0, 0),     // solo importa la fecha a efectos del cierre
                CerrarSolicitante, CerrarSolicitud,
                bioId,
                CerrarMotivo, CerrarSolicitante, CerrarSolicitud,
                id);
            if (r.Ok)
            {
                // The task is closed only after the core accepted the detail and signature.
                // Session is asserted non-null at this point.
                EmpleadosCore.CerrarTarea(App.Session!, id);
                CerrarAbierto = false;
                AvisoGlobal.Flash(r.Mensaje, "#3A9E5C", AtrasosBoardCore.AvisoSegundos);
                // The flag is set before the refresh starts, so the refresh can see that it
                // follows a successful close.
                CerrarDespuesRefrescar = true;
                _ = Refrescar();
            }
            else
            {
                CerrarError = r.Mensaje;
            }
        }
        catch (Exception ex) when (AppLog.Absorb(ex))
        {
            // The exception text appears inside the modal and the modal stays open for a retry.
            CerrarError = ex.Message;
        }
    }
}
