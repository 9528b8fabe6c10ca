/*
 * Loads the office's view of site work and keeps it current. Today's summary, attendance for a
 * date range, the progress checklist of one chosen work and the list of site issues all come from
 * TerrenoService, over connections opened with Db.Open. Changing a filter reloads the data through
 * partial OnChanged hooks, and the _cargando flag holds those hooks back while several properties
 * are assigned together. The modal actions (manual mark, progress, new issue, resolve) call a
 * service method that reports an error string: on error the modal stays open with the message,
 * otherwise it closes, Cargar runs and Aviso posts a status. The progress and issue modals share
 * one FotosFormulario and the VisorFotosViewModel viewer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// El terreno visto desde la oficina. Cuatro pestañas:
///   - "Hoy": quién está en obra ahora y las alertas del día.
///   - "Asistencia": las jornadas y las marcaciones del período; una marcación se puede anotar
///     a mano o quitar.
///   - "Avance": los casilleros del estado de avance de una obra, para marcar, visar o deshacer.
///   - "Inconvenientes": lo anotado en obra, para resolver o reabrir.
/// </summary>
public partial class TerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // Las pestañas, en el orden de la vista.
    public const int PestaniaHoy = 0;
    public const int PestaniaAsistencia = 1;
    public const int PestaniaAvance = 2;
    public const int PestaniaInconvenientes = 3;

    readonly Action<string>? _irA;
    /// <summary>
    /// While true, Cargar, CargarAvance and CargarInconvenientes return at once, so assigning
    /// several filter properties in a row does not fire one reload per property.
    /// </summary>
    bool _cargando;

    [ObservableProperty] private int _pestania = PestaniaHoy;

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    // ---- permisos ----
    public bool PuedeEditar => Session.HasPerm("terr_editar");
    /// <summary>
    /// Like PuedeEditar and VerCostos, this reads Session on every access; the rows built in the
    /// load methods copy the value at load time.
    /// </summary>
    public bool PuedeVisar => Session.HasPerm("terr_visar");
    public bool VerCostos => Session.HasPerm("terr_costos");

    // ---- refresco en vivo ----
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "terr_marcaciones", "terr_avances", "terr_inconvenientes", "terr_trabajadores", "obras" };

    /// <summary>
    /// True only when the photo viewer and all five modals (mark, progress, issue, resolve,
    /// confirm) are closed, so a refresh does not clear and refill the lists while one of them is
    /// showing.
    /// </summary>
    public bool PuedeRefrescarSolo =>
        !Visor.Abierto && !MarcaAbierta && !AvanceAbierto && !InconvAbierto && !ResolverAbierto && !ConfirmarAbierto;

    public void Refrescar() => Cargar();

    // ---- filtros comunes ----
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private ComboItem? _obraFiltro;
    [ObservableProperty] private ComboItem? _trabajadorFiltro;

    /// <summary>
    /// Each of these four filters reloads all tabs, because Cargar ends by calling CargarAvance and
    /// CargarInconvenientes.
    /// </summary>
    partial void OnDesdeChanged(DateTime? value) => Cargar();
    partial void OnHastaChanged(DateTime? value) => Cargar();
    partial void OnObraFiltroChanged(ComboItem? value) => Cargar();
    partial void OnTrabajadorFiltroChanged(ComboItem? value) => Cargar();

    // ---- pestaña Hoy ----
    public ObservableCollection<EnObraRow> EnObra { get; } = new();
    public bool NadieEnObra => EnObra.Count == 0;
    [ObservableProperty] private string _hEnObra = "0";
    [ObservableProperty] private string _hEnObraDetalle = "";
    [ObservableProperty] private string _hInconvenientes = "0";
    [ObservableProperty] private string _hSinVisar = "0";
    [ObservableProperty] private string _hStockCritico = "0";
    [ObservableProperty] private string _hFlota = "0";
    [ObservableProperty] private string _hFlotaDetalle = "";

    // ---- pestaña Asistencia ----
    public ObservableCollection<JornadaRow> Jornadas { get; } = new();
    public ObservableCollection<MarcacionRow> Marcaciones { get; } = new();
    [ObservableProperty] private string _aHoras = "—";
    [ObservableProperty] private string _aCosto = "—";
    [ObservableProperty] private string _aJornadas = "0";
    [ObservableProperty] private string _aSinSalida = "0";
    [ObservableProperty] private string _aAMano = "0";

    // ---- pestaña Avance ----
    public List<ComboItem> ObrasAvance { get; private set; } = new();
    public List<string> EstadosAvance { get; } =
        new() { "(Todos)", "Pendiente", "Terminado sin visar", "Visado" };
    [ObservableProperty] private ComboItem? _obraAvance;
    [ObservableProperty] private string _estadoAvance = "(Todos)";
    public ObservableCollection<CasilleroRow> Casilleros { get; } = new();
    [ObservableProperty] private string _vAvance = "—";
    [ObservableProperty] private double _vAvanceValor;
    [ObservableProperty] private string _vHechos = "0";
    [ObservableProperty] private string _vVisados = "0";
    [ObservableProperty] private string _vPendientes = "0";
    [ObservableProperty] private string _avanceMensaje = "";

    /// <summary>
    /// The progress tab's own selectors reload only that tab, not attendance or issues.
    /// </summary>
    partial void OnObraAvanceChanged(ComboItem? value) => CargarAvance();
    partial void OnEstadoAvanceChanged(string value) => CargarAvance();

    // ---- pestaña Inconvenientes ----
    public List<string> EstadosInconv { get; } =
        new() { "Abiertos", "Resueltos", "(Todos)" };
    [ObservableProperty] private string _estadoInconv = "Abiertos";
    public ObservableCollection<InconvenienteRow> Inconvenientes { get; } = new();
    [ObservableProperty] private string _iAbiertos = "0";
    [ObservableProperty] private string _iResueltos = "0";

    partial void OnEstadoInconvChanged(string value) => CargarInconvenientes();

    // ---- modal: marcar a mano ----
    public List<string> TiposMarca { get; } = new() { "Llegada", "Salida" };
    [ObservableProperty] private bool _marcaAbierta;
    [ObservableProperty] private ComboItem? _mTrabajador;
    [ObservableProperty] private ComboItem? _mObra;
    [ObservableProperty] private string _mTipo = "Llegada";
    [ObservableProperty] private DateTime? _mFecha;
    [ObservableProperty] private string _mHora = "";
    [ObservableProperty] private string _mMotivo = "";
    [ObservableProperty] private string _mError = "";
    public List<ComboItem> TrabajadoresActivos { get; private set; } = new();
    public List<ComboItem> ObrasVigentes { get; private set; } = new();

    // ---- modal: marcar avance ----
    [ObservableProperty] private bool _avanceAbierto;
    [ObservableProperty] private string _avTitulo = "";
    [ObservableProperty] private ComboItem? _avTrabajador;
    [ObservableProperty] private DateTime? _avFecha;
    [ObservableProperty] private string _avObservacion = "";
    [ObservableProperty] private string _avError = "";
    private CasilleroRow? _avCasillero;

    // ---- modal: anotar inconveniente (también desde la oficina) ----
    [ObservableProperty] private bool _inconvAbierto;
    [ObservableProperty] private ComboItem? _inObra;
    [ObservableProperty] private string _inTorre = "";
    [ObservableProperty] private string _inPiso = "";
    [ObservableProperty] private string _inDescripcion = "";
    [ObservableProperty] private ComboItem? _inTrabajador;
    [ObservableProperty] private string _inError = "";

    /// <summary>La foto de los modales de avance e inconveniente: una sola, que se puede marcar
    /// en el visor antes de guardar.</summary>
    private FotosFormulario? _fotosModal;
    /// <summary>
    /// Created on first use and shared by the progress and issue modals, which is why both open
    /// with FijarFoto(null).
    /// </summary>
    public FotosFormulario FotosModal => _fotosModal ??= new FotosFormulario(1, () => Visor, "Foto");
    public bool HayFoto => FotosModal.HayFotos;

    /// <summary>
    /// Clears the modal photo first, so at most the new file is kept; passing null just empties it.
    /// </summary>
    public void FijarFoto(string? ruta)
    {
        FotosModal.Limpiar();
        if (ruta == null) { OnPropertyChanged(nameof(HayFoto)); return; }
        // The error goes to both AvError and InError because either modal may be the open one.
        if (!FotosModal.Sumar(ruta))
        { AvError = InError = "Ese archivo no es una imagen."; return; }
        OnPropertyChanged(nameof(HayFoto));
    }

    [RelayCommand] private void QuitarFoto() => FijarFoto(null);

    /// <summary>
    /// Takes the first photo ready to save, if any: its Final bytes go with the record and the
    /// whole item goes to GuardarExtrasFoto once the record id exists.
    /// </summary>
    private (byte[]? Foto, FotoParaGuardar? Extras) FotoDelModal()
    {
        var f = FotosModal.ParaGuardar().FirstOrDefault();
        if (f != null) return (f.Final, f);
        return (null, null);
    }

    // ---------- visor de fotos (marcar por encima) ----------
    public VisorFotosViewModel Visor { get; } = new();

    // ---- resolver un inconveniente ----
    [ObservableProperty] private bool _resolverAbierto;
    [ObservableProperty] private string _reTitulo = "";
    [ObservableProperty] private string _reSolucion = "";
    [ObservableProperty] private string _reError = "";
    private long _reId;

    // ---- confirmar lo que no se deshace a la ligera ----
    [ObservableProperty] private bool _confirmarAbierto;
    [ObservableProperty] private string _confirmarTexto = "";
    [ObservableProperty] private string _confirmarBoton = "Aceptar";
    private Action? _alConfirmar;

    public TerrenoViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        // Set before the filter assignments below so their change hooks do not load; the single
        // Cargar at the end loads everything once.
        _cargando = true;
        Obras = TerrenoComun.ComboObras(true, "(Todas las obras)");
        Trabajadores = TerrenoComun.ComboTrabajadores(true, "(Todos)");
        ObraFiltro = Obras[0];
        TrabajadorFiltro = Trabajadores[0];
        // Skip(1) drops the first entry, the one the attendance filter starts on, so the progress
        // selector lists only real works and preselects the first of them.
        ObrasAvance = Obras.Skip(1).ToList();
        ObraAvance = ObrasAvance.FirstOrDefault();
        var hoy = DateTime.Today;
        Desde = new DateTime(hoy.Year, hoy.Month, 1);
        Hasta = hoy;
        _cargando = false;
        Cargar();
    }

    /// <summary>
    /// Writes the status line shared by all tabs; error decides how it is shown.
    /// </summary>
    private void Aviso(string texto, bool error)
    {
        Estado = texto;
        EstadoEsError = error;
    }

    public List<ComboItem> Obras { get; private set; }
    public List<ComboItem> Trabajadores { get; private set; }

    // ---------- periodos rápidos ----------
    [RelayCommand]
    private void PeriodoHoy()
    {
        // Desde is set with loading held back; Hasta is set after the flag drops, so its hook
        // loads when the date actually changes, and the explicit Cargar covers the case where
        // Hasta already held that date and no change fires.
        _cargando = true;
        Desde = DateTime.Today;
        _cargando = false;
        Hasta = DateTime.Today;
        Cargar();
    }

    [RelayCommand]
    private void PeriodoSemana()
    {
        var hoy = DateTime.Today;
        // Days since Monday: DayOfWeek counts Sunday as 0, so (0+6)%7 = 6 goes back to the
        // previous Monday, Monday gives 0, and Wednesday (3) gives 2.
        var lunes = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
        _cargando = true;
        Desde = lunes;
        _cargando = false;
        Hasta = hoy;
        Cargar();
    }

    [RelayCommand]
    private void PeriodoMes()
    {
        var hoy = DateTime.Today;
        _cargando = true;
        Desde = new DateTime(hoy.Year, hoy.Month, 1);
        _cargando = false;
        Hasta = hoy;
        Cargar();
    }

    [RelayCommand]
    private void Cargar()
    {
        // Returns silently while the constructor or a period command is assigning filters.
        if (_cargando) return;
        try
        {
            using var con = Db.Open();
            var s = Session.SucursalId;

            // ---- Hoy ----
            var res = TerrenoService.ResumenHoy(con, s);
            // The list is rebuilt from scratch on every load, sorted by work and then by worker.
            EnObra.Clear();
            foreach (var j in TerrenoService.EnObraAhora(con).OrderBy(x => x.Obra).ThenBy(x => x.Trabajador))
                EnObra.Add(new EnObraRow { J = j });
            OnPropertyChanged(nameof(NadieEnObra));

            HEnObra = EnObra.Count.ToString();
            // Example: 5 people in 2 distinct works out of 12 active workers gives "de 12
            // trabajadores · 2 obra(s)"; exactly 1 worker drops the "es". The works are counted
            // from the rows in EnObra by distinct ObraId.
            HEnObraDetalle = $"de {res.Trabajadores} trabajador{(res.Trabajadores == 1 ? "" : "es")} · " +
                             $"{EnObra.Select(e => e.J.ObraId).Distinct().Count()} obra(s)";
            HInconvenientes = res.InconvenientesAbiertos.ToString();
            HSinVisar = res.SinVisar.ToString();
            HStockCritico = res.StockCritico.ToString();
            HFlota = res.AlertasFlota.ToString();
            HFlotaDetalle = res.AlertasVencidas > 0
                ? $"{res.AlertasVencidas} vencida(s)"
                : "ninguna vencida";

            // ---- Asistencia ----
            var desde = Desde ?? DateTime.Today;
            var hasta = Hasta ?? DateTime.Today;
            // A missing selection becomes 0 for the service; an empty date becomes today.
            long obraId = ObraFiltro?.Id ?? 0;
            long trabId = TrabajadorFiltro?.Id ?? 0;

            var jornadas = TerrenoService.Jornadas(con, desde, hasta, obraId, trabId);
            Jornadas.Clear();
            foreach (var j in jornadas) Jornadas.Add(new JornadaRow { J = j, VerCostos = VerCostos });

            Marcaciones.Clear();
            foreach (var m in TerrenoService.Marcaciones(con, desde, hasta, obraId, trabId, 5000))
                Marcaciones.Add(new MarcacionRow { M = m, PuedeEditar = PuedeEditar });

            // Totals are summed over the jornadas list, not over Marcaciones; cost stays "—"
            // without the costs permission.
            AHoras = TerrenoComun.Horas(jornadas.Sum(j => j.Horas));
            ACosto = VerCostos ? TerrenoComun.Pesos(jornadas.Sum(j => j.Costo)) : "—";
            AJornadas = jornadas.Count.ToString();
            ASinSalida = jornadas.Count(j => j.Abierta).ToString();
            AAMano = jornadas.Count(j => j.AMano).ToString();
        }
        catch (Exception ex) { Aviso("Error al cargar: " + ex.Message, true); }

        // Runs after the try, so the progress and issue tabs still reload, each on its own
        // connection, when the summary or attendance part failed.
        CargarAvance();
        CargarInconvenientes();
    }

    // ---------- hoja del estado de avance ----------
    [RelayCommand]
    private void HojaProtocolo()
    {
        // An Id of 0 or less is refused, as in CargarAvance.
        if (ObraAvance == null || ObraAvance.Id <= 0)
        {
            AvanceMensaje = "Elige una obra.";
            return;
        }
        try
        {
            List<long> protocolos;
            // The connection is closed before the sheets are built, since AbrirHojaProtocolo takes
            // no connection.
            using (var con0 = Db.Open()) protocolos = TerrenoService.ProtocolosDeObra(con0, ObraAvance.Id);
            if (protocolos.Count == 0)
            {
                AvanceMensaje = "Esta obra no tiene estado de avance. Elígelo en la ficha de la obra.";
                return;
            }
            string? aviso = null;
            // ??= calls AbrirHojaProtocolo only while no message has come back, so the first
            // message stops the remaining sheets and is the one shown.
            foreach (var pid in protocolos)
                aviso ??= TerrenoService.AbrirHojaProtocolo(ObraAvance.Id, pid);
            // With no message, the wording depends on the count: one sheet, or "Las 3 hojas…" for
            // three.
            AvanceMensaje = aviso ?? (protocolos.Count == 1
                ? "La hoja del estado de avance quedó en " + Carpetas.DescargasNombre + "."
                : $"Las {protocolos.Count} hojas quedaron en {Carpetas.DescargasNombre}.");
        }
        catch (Exception ex) { AvanceMensaje = "No se pudo armar la hoja: " + ex.Message; }
    }

    /// <summary>
    /// Refills the progress tab for ObraAvance. The totals use every box of the work, and
    /// EstadoAvance only narrows which rows are shown.
    /// </summary>
    private void CargarAvance()
    {
        if (_cargando) return;
        // Cleared before the try, so any early return or error leaves the grid empty.
        Casilleros.Clear();
        try
        {
            var obra = ObraAvance;
            if (obra == null || obra.Id <= 0)
            {
                AvanceMensaje = "Crea una obra en «Configurar terreno».";
                VAvance = "—"; VAvanceValor = 0;
                return;
            }
            using var con = Db.Open();
            var cas = TerrenoService.Casilleros(con, obra.Id);
            if (cas.Count == 0)
            {
                AvanceMensaje = "Esta obra no tiene estado de avance. Elígelo en «Configurar terreno».";
                VAvance = "—"; VAvanceValor = 0;
                VHechos = VVisados = VPendientes = "0";
                return;
            }
            int hechos = cas.Count(c => c.Hecho);
            // Percent of boxes done, one decimal: 7 of 9 gives 77.777… and rounds to 77.8, then is
            // formatted with InvComun.Cl.
            VAvanceValor = Math.Round(hechos * 100.0 / cas.Count, 1);
            VAvance = VAvanceValor.ToString("0.0", InvComun.Cl) + " %";
            VHechos = $"{hechos} de {cas.Count}";
            VVisados = cas.Count(c => c.Visado).ToString();
            VPendientes = (cas.Count - hechos).ToString();

            // "Visado" tests only Visado, while "Terminado sin visar" needs Hecho and not Visado.
            foreach (var c in cas.Where(c => EstadoAvance switch
            {
                "Pendiente" => !c.Hecho,
                "Terminado sin visar" => c.Hecho && !c.Visado,
                "Visado" => c.Visado,
                _ => true
            }))
                Casilleros.Add(new CasilleroRow { C = c, PuedeEditar = PuedeEditar, PuedeVisar = PuedeVisar });
            // The message is cleared only when some row passes the filter.
            AvanceMensaje = Casilleros.Count == 0 ? "Nada con ese estado." : "";
        }
        catch (Exception ex) { AvanceMensaje = "Error al cargar el avance: " + ex.Message; }
    }

    /// <summary>
    /// Refills the issues tab, using the attendance tab's work filter (ObraFiltro), not the
    /// progress selector.
    /// </summary>
    private void CargarInconvenientes()
    {
        if (_cargando) return;
        Inconvenientes.Clear();
        try
        {
            using var con = Db.Open();
            long obraId = ObraFiltro?.Id ?? 0;
            // el filtro por estado pasa en C# sobre esto: los contadores miran todos.
            var todos = TerrenoService.Inconvenientes(con, obraId, "", null, null);
            // Counted over the full result so both totals stay the same whatever EstadoInconv
            // shows.
            IAbiertos = todos.Count(i => i.Abierto).ToString();
            IResueltos = todos.Count(i => !i.Abierto).ToString();
            // A thumbnail is loaded only for issues marked ConFoto, one photo read per such row.
            foreach (var i in todos.Where(i => EstadoInconv switch
            {
                "Abiertos" => i.Abierto,
                "Resueltos" => !i.Abierto,
                _ => true
            }))
                Inconvenientes.Add(new InconvenienteRow
                {
                    I = i,
                    PuedeEditar = PuedeEditar,
                    Miniatura = i.ConFoto ? TerrenoComun.Miniatura(TerrenoService.FotoInconveniente(i.Id)) : null
                });
        }
        catch (Exception ex) { Aviso("Error al cargar los inconvenientes: " + ex.Message, true); }
    }

    // ---------- saltos a otros módulos y pestañas ----------
    [RelayCommand] private void IrAFlota() => _irA?.Invoke("Vehículos y maquinaria");
    /// <summary>
    /// These jumps need the irA callback from the constructor; without one they do nothing.
    /// </summary>
    [RelayCommand] private void IrAMateriales() => _irA?.Invoke("Entregar material");
    [RelayCommand] private void VerInconvenientes() => Pestania = PestaniaInconvenientes;
    [RelayCommand] private void VerAvance() => _irA?.Invoke("Ejecutado de la obra");

    /// <summary>Cierra el modal de más arriba; false si no había ninguno abierto.</summary>
    public bool CerrarLoDeArriba()
    {
        // Checked from the topmost layer down, so a confirmation over another modal closes first;
        // it goes through CancelarConfirmar so its pending action is dropped.
        if (ConfirmarAbierto) { CancelarConfirmar(); return true; }
        if (ResolverAbierto) { ResolverAbierto = false; return true; }
        if (InconvAbierto) { InconvAbierto = false; return true; }
        if (AvanceAbierto) { AvanceAbierto = false; return true; }
        if (MarcaAbierta) { MarcaAbierta = false; return true; }
        return false;
    }

    // ---------- anotar una marcación a mano ----------
    [RelayCommand]
    private void AbrirMarca()
    {
        // Without the permission, only the status line explains why and the modal stays closed.
        if (!PuedeEditar)
        {
            Aviso("Anotar una marcación a mano pide el permiso «Registrar y corregir (oficina)».",
                true);
            return;
        }
        // Both lists are rebuilt on every opening and announced by hand, because they are plain
        // properties, not observable ones.
        TrabajadoresActivos = TerrenoComun.ComboTrabajadores(false, "(Elige el trabajador)");
        OnPropertyChanged(nameof(TrabajadoresActivos));
        ObrasVigentes = TerrenoComun.ComboObras(false, "(Elige la obra)");
        OnPropertyChanged(nameof(ObrasVigentes));
        // Starts on the first entry, the "(Elige …)" prompt, so a real choice has to be made.
        MTrabajador = TrabajadoresActivos[0];
        MObra = ObrasVigentes[0];
        MTipo = "Llegada";
        MFecha = DateTime.Today;
        MHora = DateTime.Now.ToString("HH:mm");
        MMotivo = "";
        MError = "";
        MarcaAbierta = true;
    }

    [RelayCommand] private void CerrarMarca() => MarcaAbierta = false;

    [RelayCommand]
    private void GuardarMarca()
    {
        // Accepts "8:30" or "08:30" with a colon; "8.30" or "830" is refused before any call to
        // the service.
        if (!TimeSpan.TryParseExact(MHora.Trim(), new[] { @"h\:mm", @"hh\:mm" },
                CultureInfo.InvariantCulture, out var hora))
        {
            MError = "Escribe la hora como 08:30.";
            return;
        }
        // The screen's words map to the values the service takes: "Llegada" to ENTRADA, anything
        // else to SALIDA.
        var tipo = MTipo == "Llegada" ? "ENTRADA" : "SALIDA";
        // The date at midnight plus the parsed time: the chosen day and "08:30" give that day at
        // 08:30.
        var momento = (MFecha ?? DateTime.Today).Date + hora;
        // A missing worker or work is sent as 0, and the service's error message ends in MError.
        var (_, err) = TerrenoService.MarcarDesdeOficina(
            MTrabajador?.Id ?? 0, MObra?.Id ?? 0, tipo, momento, MMotivo);
        // On error the modal stays open with everything the user typed.
        if (err != null) { MError = err; return; }
        MarcaAbierta = false;
        // Reloads before Aviso, so the success message is the one left on the status line.
        Cargar();
        Aviso("Marcación anotada a mano.", false);
    }

    // ---------- fotos de la pestaña Asistencia ----------
    public void VerFotoMarcacion(MarcacionRow m)
        => TerrenoComun.VerFoto(TerrenoService.FotoMarcacion(m.M.Id),
            $"Marcación {m.Trabajador} {m.M.Momento:dd-MM-yyyy HHmm}");

    /// <summary>
    /// Does nothing without the edit permission; otherwise the removal waits in the confirmation
    /// until AceptarConfirmar runs it.
    /// </summary>
    public void PedirQuitarMarcacion(MarcacionRow m)
    {
        if (!PuedeEditar) return;
        // The closure keeps m, so the removal targets the row that was clicked even if the lists
        // reload before accepting.
        Confirmar($"¿Quitar la {m.Tipo.ToLowerInvariant()} de {m.Trabajador} " +
            $"del {m.MomentoTxt}?", "Quitar", () =>
        {
            var err = TerrenoService.QuitarMarcacion(m.M.Id);
            Cargar();
            Aviso(err ?? "Marcación quitada.", err != null);
        });
    }

    // ---------- modal: marcar avance ----------
    public void MarcarTerminado(CasilleroRow c)
    {
        // The row decides through PuedeMarcar whether it can be marked; a refused row opens
        // nothing.
        if (!c.PuedeMarcar) return;
        _avCasillero = c;
        TrabajadoresActivos = TerrenoComun.ComboTrabajadores(false, "(Sin indicar)");
        OnPropertyChanged(nameof(TrabajadoresActivos));
        // Adds " · " and the place only when Lugar is not empty.
        AvTitulo = c.Item + (c.C.Lugar.Length > 0 ? " · " + c.C.Lugar : "");
        AvTrabajador = TrabajadoresActivos[0];
        AvFecha = DateTime.Today;
        AvObservacion = "";
        AvError = "";
        // Clears a photo left over from an earlier progress or issue modal, since both share
        // FotosModal.
        FijarFoto(null);
        AvanceAbierto = true;
    }

    [RelayCommand] private void CerrarAvance() => AvanceAbierto = false;

    [RelayCommand]
    private void GuardarAvance()
    {
        // Saves against the work now selected in ObraAvance and the box kept by MarcarTerminado.
        if (_avCasillero == null || ObraAvance == null) return;
        var cas = _avCasillero.C;
        // The photo bytes go with the record; the marks and original are written after, because
        // they need the new id.
        var (foto, extras) = FotoDelModal();
        var (id, err) = TerrenoService.RegistrarAvance(
            ObraAvance.Id, cas.ItemId, cas.Torre, cas.Piso,
            AvTrabajador?.Id, AvObservacion, foto, AvFecha);
        if (err != null)
        {
            AvError = err;
            return;
        }
        // Skipped by GuardarExtrasFoto when there is no photo or the id is not positive.
        GuardarExtrasFoto("terr_avances", id, extras);
        AvanceAbierto = false;
        Cargar();
        Aviso("Ítem marcado como terminado.", false);
    }

    // ---------- visado, deshacer y foto del avance ----------
    public void Visar(CasilleroRow c, bool visar)
    {
        // Only boxes that already have a progress record (AvanceId set) can be approved or
        // unapproved, and only with the approve permission.
        if (c.C.AvanceId is not { } id || !PuedeVisar) return;
        var err = TerrenoService.Visar(id, visar);
        Cargar();
        Aviso(err ?? (visar ? "Avance visado." : "Visado quitado."), err != null);
    }

    public void PedirDeshacer(CasilleroRow c)
    {
        // Needs both a progress record and the row's PuedeDeshacer; the removal runs only after
        // confirmation.
        if (c.C.AvanceId is not { } id || !c.PuedeDeshacer) return;
        Confirmar($"¿Deshacer «{c.Item}» {c.C.Lugar}? Volverá a quedar pendiente.", "Deshacer", () =>
        {
            var err = TerrenoService.QuitarAvance(id);
            Cargar();
            Aviso(err ?? "Avance deshecho.", err != null);
        });
    }

    public void VerFotoAvance(CasilleroRow c)
    {
        if (c.C.AvanceId is not { } id) return;
        FotoGuardada? f;
        // Reads the stored photo of that progress record; null means it has none.
        using (var con = Db.Open())
            f = FotosMarcadas.Leer(con, "terr_avances", id, "foto");
        if (f is null) { Aviso("Ese avance no tiene foto.", true); return; }
        AbrirFotoAvance(Visor, id, "Avance: " + c.Item, c.C.Lugar, f, PuedeEditar, Cargar);
    }

    /// <summary>
    /// Public and static, so other screens can open a progress photo in their own viewer. Without
    /// edit rights it opens read-only; otherwise saving writes each changed photo back and then
    /// runs despues, here Cargar.
    /// </summary>
    public static void AbrirFotoAvance(VisorFotosViewModel visor, long avanceId, string titulo,
        string sub, FotoGuardada f, bool editable, Action despues)
    {
        var foto = new FotoParaMarcar("Foto", "", f.Original, f.Marcas, f.Observacion, avanceId);
        // The single photo carries avanceId as its key.
        if (!editable) { visor.AbrirParaVer(titulo, sub, new[] { foto }, 0); return; }
        visor.AbrirParaMarcar(titulo, sub, new[] { foto }, 0, cambiadas =>
        {
            using var con = Db.Open();
            // Only photos flagged Cambiada are written.
            foreach (var v in cambiadas.Where(v => v.Cambiada))
                FotosMarcadas.Guardar(con, "terr_avances", avanceId, "foto", v.ParaGuardar());
            despues();
            return null;
        });
    }

    // ---------- modal: anotar inconveniente ----------
    [RelayCommand]
    private void NuevoInconveniente()
    {
        if (!PuedeEditar)
        {
            Aviso("Anotar un inconveniente desde la oficina pide el permiso «Registrar y corregir (oficina)».",
                true);
            return;
        }
        ObrasVigentes = TerrenoComun.ComboObras(false, "(Elige la obra)");
        OnPropertyChanged(nameof(ObrasVigentes));
        TrabajadoresActivos = TerrenoComun.ComboTrabajadores(false, "(Sin indicar)");
        OnPropertyChanged(nameof(TrabajadoresActivos));
        // Preselects the work chosen on the progress tab if it is among the current works, else
        // the prompt entry.
        InObra = ObrasVigentes.FirstOrDefault(o => o.Id == (ObraAvance?.Id ?? 0)) ?? ObrasVigentes[0];
        InTorre = "";
        InPiso = "";
        InDescripcion = "";
        InTrabajador = TrabajadoresActivos[0];
        InError = "";
        FijarFoto(null);
        InconvAbierto = true;
    }

    [RelayCommand] private void CerrarInconv() => InconvAbierto = false;

    [RelayCommand]
    private void GuardarInconv()
    {
        int piso = 0;
        // An empty zone counts as 0; "3" passes, "3a" stops here with an error.
        if (InPiso.Trim().Length > 0 && !int.TryParse(InPiso.Trim(), out piso))
        {
            InError = "La zona es un número.";
            return;
        }
        var (foto, extras) = FotoDelModal();
        // Sent with a missing work as 0 and null in the other two places; validation is left to
        // the service.
        var (id, err) = TerrenoService.RegistrarInconveniente(
            InObra?.Id ?? 0, null, InTorre, piso, InDescripcion, foto, InTrabajador?.Id, null);
        if (err != null)
        {
            InError = err;
            return;
        }
        GuardarExtrasFoto("terr_inconvenientes", id, extras);
        InconvAbierto = false;
        Cargar();
        // Switches to the issues tab so the new entry is in view.
        Pestania = PestaniaInconvenientes;
        Aviso("Inconveniente anotado.", false);
    }

    /// <summary>Guarda las marcas y el original de la foto recién registrada en
    /// <paramref name="tabla"/>.</summary>
    private static void GuardarExtrasFoto(string tabla, long id, FotoParaGuardar? f)
    {
        // Nothing to write without a photo or without a positive record id.
        if (f == null || id <= 0) return;
        using var con = Db.Open();
        FotosMarcadas.GuardarExtras(con, tabla, id, new[] { f });
    }

    // ---------- modal: resolver ----------
    public void Resolver(InconvenienteRow i)
    {
        // The row decides through PuedeResolver whether it can be resolved; _reId is kept for
        // GuardarResolver.
        if (!i.PuedeResolver) return;
        _reId = i.I.Id;
        ReTitulo = i.Descripcion;
        ReSolucion = "";
        ReError = "";
        ResolverAbierto = true;
    }

    [RelayCommand] private void CerrarResolver() => ResolverAbierto = false;

    [RelayCommand]
    private void GuardarResolver()
    {
        // The solution text goes to the service as typed; its error keeps the modal open.
        var err = TerrenoService.ResolverInconveniente(_reId, ReSolucion);
        if (err != null)
        {
            ReError = err;
            return;
        }
        ResolverAbierto = false;
        Cargar();
        Aviso("Inconveniente resuelto.", false);
    }

    /// <summary>
    /// Runs without confirmation, unlike removing a mark or undoing progress.
    /// </summary>
    public void Reabrir(InconvenienteRow i)
    {
        if (!i.PuedeReabrir) return;
        var err = TerrenoService.ReabrirInconveniente(i.I.Id);
        Cargar();
        Aviso(err ?? "Inconveniente reabierto.", err != null);
    }

    public void VerFotoInconveniente(InconvenienteRow i)
    {
        // The viewer gets every issue now listed that has a photo, not only the clicked one, so
        // the user can page through them.
        var fotos = Inconvenientes.Where(x => x.I.ConFoto).ToList();
        List<FotoParaMarcar> items;
        // Rows whose stored photo reads as null are dropped, so the count in the subtitle can be
        // lower than the rows marked ConFoto.
        using (var con = Db.Open())
            items = fotos
                .Select(x => (x, f: FotosMarcadas.Leer(con, "terr_inconvenientes", x.I.Id, "foto")))
                .Where(t => t.f != null)
                .Select(t => new FotoParaMarcar(t.Item1.FechaTxt + " · " + t.Item1.I.Obra,
                    t.Item1.I.Descripcion, t.f!.Original, t.f.Marcas, t.f.Observacion, t.Item1.I.Id))
                .ToList();
        var titulo = "Fotos de los inconvenientes";
        var sub = $"{items.Count} con foto en la lista";
        // Starts on the clicked issue's photo; if it is missing, FindIndex gives -1 and Math.Max
        // turns it into 0.
        int inicio = Math.Max(0, items.FindIndex(f => f.Clave is long cl && cl == i.I.Id));
        if (!PuedeEditar) { Visor.AbrirParaVer(titulo, sub, items, inicio); return; }
        Visor.AbrirParaMarcar(titulo, sub, items, inicio, cambiadas =>
        {
            using var cn = Db.Open();
            // The key is the issue id set when the list was built; only changed photos with a long
            // key are written.
            foreach (var v in cambiadas.Where(x => x.Cambiada && x.Clave is long))
                FotosMarcadas.Guardar(cn, "terr_inconvenientes", (long)v.Clave, "foto", v.ParaGuardar());
            Cargar();
            return null;
        });
    }

    // ---------- confirmación de acciones irreversibles ----------
    private void Confirmar(string texto, string boton, Action accion)
    {
        // Only one confirmation at a time: a new call replaces the text and the pending action.
        ConfirmarTexto = texto;
        ConfirmarBoton = boton;
        _alConfirmar = accion;
        ConfirmarAbierto = true;
    }

    [RelayCommand]
    private void CancelarConfirmar()
    {
        // Dropping the action means a later accept cannot run it.
        ConfirmarAbierto = false;
        _alConfirmar = null;
    }

    [RelayCommand]
    private void AceptarConfirmar()
    {
        ConfirmarAbierto = false;
        // The action is taken and cleared before it runs, so it runs once, and an action that
        // opens a new confirmation keeps its own pending action.
        var a = _alConfirmar;
        _alConfirmar = null;
        a?.Invoke();
    }
}
