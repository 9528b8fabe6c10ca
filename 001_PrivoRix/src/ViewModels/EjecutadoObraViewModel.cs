using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// «Ver lo ejecutado» de una obra: el avance DE LA OBRA, mirado desde la partida,
/// no desde la zona. Por cada partida dice cuántos de sus lugares ya están hechos; abierta una partida,
/// marca el avance y lo visa. Las zonas con sus resultados son otra cosa (Protocolos terreno), que responde
/// a otra pregunta: «cómo van las eléctricas del piso 2» y no «cuánto lleva la partida»
/// (TerrenoService.EjecutadoObra).
/// Refresca solo; marcar y visar pueden escribirse desde cualquier ventana. Hace de madre del
/// visor de fotos, igual que Protocolo.
/// </summary>
public partial class EjecutadoObraViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Titulo = "Ejecutado de la obra";

    /// <summary>
    /// La obra a abrir la próxima vez, fijada desde la ficha de una obra («Ver lo ejecutado»).
    /// Se gasta al abrirse: estático, para no tener que tocar la firma de quien abre la ventana.
    /// </summary>
    public static long ObraPedida;

    /// <summary>
    /// Cargar and CargarLugares clear and refill the collections the open dialogs are bound to. A
    /// background refresh waits until the photo viewer, the forms and the confirmation are all
    /// closed.
    /// </summary>
    public bool PuedeRefrescarSolo => !Visor.Abierto && !NuevaAbierta && !LugaresAbierta && !MarcarAbierta && !ConfirmarAbierto;        // un sondeo no puede comerse algo de la pantalla
    public void Refrescar() => Cargar();

    public bool PuedeEditar  => Session.HasPerm("terr_editar");
    public bool PuedeVisar   => Session.HasPerm("terr_visar");

    /// <summary>Las tablas que mira: el avance, los lugares del protocolo y la vinculación obra→protocolo.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
        { "terr_avances", "terr_protocolo_items", "terr_obra_protocolos", "obras" };

    /// <summary>
    /// Starts true because the constructor sets Desde, Hasta and Obra, and each of those change
    /// hooks calls Cargar. The guard stays up until the constructor clears it and loads once. Any
    /// code that sets several filters in a row has to raise and lower it the same way.
    /// </summary>
    private bool _cargando = true;          // el constructor inicializa Obra a pelo: sin eso Cargar() corría varias veces

    // ----------- Filtros -----------

    public List<ComboItem> Obras { get; }

    /// <summary>Qué partidas muestro.</summary>
    public List<string> Vistas { get; } = ["Todas las partidas", "Pendientes y en curso", "Terminadas",
                                           "Con avance en el período"];
    [ObservableProperty] private string _vista = "Todas las partidas";

    /// <summary>Los botones «Esta semana / Este mes / Todo»: ponen el período completo y cargan.</summary>
    [RelayCommand] private void PeriodoSemana()
    {
        var hoy = DateTime.Today;
        // Desde is set under the guard so it does not trigger its own load. Hasta is usually today
        // already, so assigning it raises nothing, and the explicit Cargar below makes sure the
        // new period is loaded.
        _cargando = true;
        // Monday as day zero: a Wednesday (DayOfWeek 3) gives (3+6)%7 = 2, so it goes back two
        // days. A Sunday (0) gives 6, which lands on the Monday before.
        Desde = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));   // la semana empieza el lunes
        _cargando = false;
        Hasta = hoy;
        Cargar();
    }
    [RelayCommand] private void PeriodoMes()
    {
        var hoy = DateTime.Today;
        _cargando = true;
        Desde = new DateTime(hoy.Year, hoy.Month, 1);
        _cargando = false;
        Hasta = hoy;
        Cargar();
    }
    [RelayCommand] private void PeriodoTodo()
    {
        _cargando = true;
        Desde = new DateTime(2000, 1, 1);
        _cargando = false;
        Hasta = DateTime.Today;
        Cargar();
    }

    // ----------- Mensajes, barra de estado, indicadores -----------

    private void Aviso(string t, bool e = false) { Estado = t; EstadoEsError = e; }

    public ObservableCollection<PartidaEjecutadaRow> Partidas { get; } = [];
    public bool HayPartidas => Partidas.Count > 0;            // el aviso «esta obra no tiene estado de avance» solo aparece si NO hay partidas

    [RelayCommand] private void Cargar()
    {
        if (_cargando) return;
        Partidas.Clear();
        try
        {
            // Without an obra, every indicator is reset. Otherwise the figures from the previously
            // selected obra would stay on screen.
            if (Obra is not { Id: > 0 } o)
            {
                Mensaje = "Todavía no hay obras. Créalas en Terreno → Obras.";
                KAvance = "—"; KAvanceValor = 0; KAvanceDetalle = "";
                KTerminadas = KPeriodo = KPropias = "0";
                KTerminadasDetalle = KPeriodoDetalle = KPropiasDetalle = "";
                return;
            }
            using var cn = Db.Open();
            var partidas = TerrenoService.EjecutadoObra(cn, o.Id, Desde, Hasta);
            int total = partidas.Sum(p => p.Total), hechos = partidas.Sum(p => p.Hechos);
            // Worked example: 17 places done out of 50 gives 34.0. With no places at all, the
            // value stays 0 and the text shows «—», never a division by zero.
            KAvanceValor = total > 0 ? Math.Round(hechos * 100d / total, 1) : 0;
            KAvance = total > 0 ? KAvanceValor.ToString("0.0", InvComun.Cl) + " %" : "—";
            KAvanceDetalle = total > 0 ? $"{hechos} de {total} lugares ejecutados · {partidas.Sum(p => p.Visados)} visados" : "";
            KTerminadas = $"{partidas.Count(p => p.Terminada)} de {partidas.Count}";
            KTerminadasDetalle = $"{partidas.Count(p => p.Empezada && !p.Terminada)} en curso · {partidas.Count(p => !p.Empezada)} sin empezar";
            KPeriodo = partidas.Sum(p => p.EnPeriodo).ToString();
            KPeriodoDetalle = $"lugares ejecutados entre el {Desde ?? DateTime.Today:dd-MM} y el {Hasta ?? DateTime.Today:dd-MM}";
            KPropias = partidas.Count(p => p.Propia).ToString();
            KPropiasDetalle = "agregadas solo a esta obra";
            foreach (var p in partidas.Where(p => Vista switch
                     {
                         "Pendientes y en curso"    => !p.Terminada,
                         "Terminadas"               => p.Terminada,
                         "Con avance en el período" => p.EnPeriodo > 0,
                         _                          => true
                     }))
                Partidas.Add(new PartidaEjecutadaRow { P = p, PuedeEditar = PuedeEditar });
            // partidas counts everything the service returned and Partidas only what passed the
            // filter. An obra with no progress state is told apart from a filter that hides
            // everything.
            Mensaje = partidas.Count == 0 ? "Esta obra no tiene estado de avance. Elígelo en la ficha de la obra (Terreno → Obras → Datos)."
                    : Partidas.Count == 0 ? "No hay partidas con ese filtro." : "";
        }
        catch (Exception ex) { Mensaje = "No se pudo cargar lo ejecutado: " + ex.Message; }
        finally { OnPropertyChanged(nameof(HayPartidas)); }
    }

    /// <summary>La hoja del estado de avance de la obra, una por protocolo, en la carpeta de descargas.</summary>
    [RelayCommand] private void HojaProtocolo()
    {
        if (Obra is not { Id: > 0 } o) return;
        try
        {
            List<long> protocolos;
            using (var cn = Db.Open()) protocolos = TerrenoService.ProtocolosDeObra(cn, o.Id);
            if (protocolos.Count == 0) { Aviso("Esta obra no tiene estado de avance.", true); return; }
            string? error = null;
            foreach (var id in protocolos)
                error ??= TerrenoService.AbrirHojaProtocolo(o.Id, id);
            Aviso(error ?? (protocolos.Count == 1 ? "La hoja del estado de avance quedó en " + Carpetas.DescargasNombre + "."
                                                   : $"Las {protocolos.Count} hojas quedaron en {Carpetas.DescargasNombre}."), error is not null);
        }
        catch (Exception ex) { Aviso("No se pudo armar la hoja: " + ex.Message, true); }
    }

    [ObservableProperty] private string _kAvance = "—";
    /// <summary>El valor del indicador, número 0–100 para la barra bajo los cuatro. El texto «34 %» arriba es el mismo número con el signo puesto al final: la barra pinta el número solo.</summary>
    [ObservableProperty] private double _kAvanceValor;
    [ObservableProperty] private string _kAvanceDetalle = "";
    [ObservableProperty] private string _kTerminadas = "0";
    [ObservableProperty] private string _kTerminadasDetalle = "";
    [ObservableProperty] private string _kPeriodo = "0";
    [ObservableProperty] private string _kPeriodoDetalle = "";
    [ObservableProperty] private string _kPropias = "0";
    [ObservableProperty] private string _kPropiasDetalle = "";
    [ObservableProperty] private string _mensaje = "";

    // ----------- La ventana abierta de una partida: sus lugares y el marcar -----------

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    /// <summary>Protocolos de esta obra a los que se les puede agregar una partida propia — lo que el formulario de arriba ofrece.</summary>
    public List<ComboItem> ProtocolosObra { get; private set; } = [];

    [ObservableProperty] private bool _nuevaAbierta;
    [ObservableProperty] private ComboItem? _nProtocolo;
    [ObservableProperty] private string _nNombre = "", _nGrupo = "";
    [ObservableProperty] private bool _nSeRepite = true;   // la partida se repite en cada zona del protocolo
    [ObservableProperty] private string _nError = "";
    [ObservableProperty] private string _nRepiteTexto = "En cada zona";   // lo que preguntan los botones, según el protocolo

    /// <summary>Lo contrario de NSeRepite, para el otro botón de opción: o lo uno o lo otro.</summary>
    public bool NUnaVez { get => !NSeRepite; set { if (value) NSeRepite = false; } }
    partial void OnNSeRepiteChanged(bool value) => OnPropertyChanged(nameof(NUnaVez));

    /// <summary>El último protocolo cambia lo que dicen los botones («En cada planta / Solo en esta»).</summary>
    partial void OnNProtocoloChanged(ComboItem? value) => NRepiteTexto = "En cada " + RepiteDe(value?.Id ?? 0).ToLowerInvariant();

    private static string RepiteDe(long protocoloId)
    {
        // If the protocol is missing or the read fails, the buttons fall back to «Zona» rather
        // than leaving the form without text.
        try { using var cn = Db.Open(); return TerrenoService.ProtocoloPorId(cn, protocoloId)?.RepiteNombre ?? "Zona"; }
        catch { return "Zona"; }
    }
    public string NObra => Obra?.Nombre ?? "";
    [RelayCommand] private void NuevaPartida()
    {
        if (!PuedeEditar) { Aviso("Agregar partidas pide el permiso «Registrar y corregir (oficina)».", true); return; }   // el TerrenoService lo vuelve a comprobar; el cuadro sin guardar sería lo feo
        if (Obra is not { Id: > 0 } o) return;
        using (var cn = Db.Open())
        {
            var protos = TerrenoService.Protocolos(cn).ToDictionary(p => p.Id, p => p.Nombre);
            // The ContainsKey filter also drops protocol ids linked to the obra but absent from
            // Protocolos, so protos[p] never throws.
            ProtocolosObra = TerrenoService.ProtocolosDeObra(cn, o.Id)            // solo los que están en la obra: si no, la partida no saldría en la pantalla que miro
                                           .Where(protos.ContainsKey).Select(p => new ComboItem(p, protos[p])).ToList();
        }
        OnPropertyChanged(nameof(ProtocolosObra));
        OnPropertyChanged(nameof(NObra));
        if (ProtocolosObra.Count == 0) { Aviso("Esta obra no tiene estado de avance: elígelo primero en la ficha de la obra.", true); return; }
        NProtocolo = ProtocolosObra[0]; NNombre = ""; NGrupo = ""; NSeRepite = true; NError = "";
        // Assigning the same ComboItem again does not fire the change hook, so the button text is
        // refreshed by hand.
        OnNProtocoloChanged(NProtocolo);      // por si el protocolo ya era ese y no cambia el valor
        NuevaAbierta = true;
    }
    [RelayCommand] private void CerrarNueva() => NuevaAbierta = false;
    [RelayCommand] private void GuardarNueva()
    {
        if (Obra is not { Id: > 0 } o) return;
        var error = TerrenoService.AgregarPartidaObra(o.Id, NProtocolo?.Id ?? 0, NGrupo, NNombre, NSeRepite).Error;
        // The form stays open with what was typed, so the user can correct it.
        if (error is not null) { NError = error; return; }   // se queda escrita y se corrige, no cuadro de aviso
        NuevaAbierta = false;
        // la mira arriba: si no, la que se acaba de meter no la ve mientras la lista la esté filtrando
        _cargando = true; Vista = "Todas las partidas"; _cargando = false; Cargar();
        Aviso($"Partida «{NNombre.Trim()}» agregada a {o.Nombre}. La cuadrilla ya la ve en el programa y en el teléfono.");
    }

    /// <summary>
    /// Quitar la partida de esta obra: pregunta claramente, y lo negado — estar ya ejecutada —
    /// lo explica el TerrenoService. Solo se ofrece cuando no hay nada hecho.
    /// </summary>
    public void PedirQuitar(PartidaEjecutadaRow p)
    {
        if (!p.PuedeQuitar) return;
        Confirmar("¿Quitar la partida «" + p.P.Nombre + "» de esta obra? No tiene nada ejecutado.", "Quitar", () =>
        {
            var error = TerrenoService.QuitarPartidaObra(p.P.ItemId);
            Cargar();
            Aviso(error ?? "Partida quitada.", error is not null);
        });
    }
    private PartidaEjecutadaRow? _partida;
    [ObservableProperty] private string _lTitulo = "";

    [ObservableProperty] private string _lDetalle = "";
    public ObservableCollection<CasilleroRow> Lugares { get; } = [];

    public void VerLugares(PartidaEjecutadaRow p)
    {
        _partida = p;
        LTitulo = p.P.Nombre;
        CargarLugares();
        LugaresAbierta = true;
    }

    private void CargarLugares()
    {
        Lugares.Clear();
        if (_partida is null || Obra is not { Id: > 0 } o) return;
        using var cn = Db.Open();
        // All the obra's places are read and narrowed to the open partida's item, so the count in
        // LDetalle covers just that partida.
        var lugares = TerrenoService.Casilleros(cn, o.Id).Where(c => c.ItemId == _partida.P.ItemId).ToList();
        foreach (var c in lugares)
            Lugares.Add(new CasilleroRow
            {
                C = c, PuedeEditar = PuedeEditar, PuedeVisar = PuedeVisar,
                Miniatura = c.ConFoto && c.AvanceId is { } aid ? TerrenoComun.Miniatura(TerrenoService.FotoAvance(aid)) : null
            });
        LDetalle = $"{_partida.P.Protocolo} · {_partida.P.ComoSeRegistra.ToLowerInvariant()} · {lugares.Count(c => c.Hecho)} de {lugares.Count} ejecutados";
    }

    /// <summary>
    /// Closing reloads the list because marking, approving or undoing inside it changes the counts
    /// of each partida.
    /// </summary>
    [RelayCommand] private void CerrarLugares() { LugaresAbierta = false; Cargar(); }

    [ObservableProperty] private bool _lugaresAbierta;

    // ----------- Marcar un lugar -----------

    [ObservableProperty] private string _mTitulo = "";
    public List<ComboItem> Trabajadores { get; private set; } = [];
    [ObservableProperty] private ComboItem? _mTrabajador;
    [ObservableProperty] private DateTime? _mFecha;
    [ObservableProperty] private string _mObservacion = "";
    [ObservableProperty] private string _mError = "";
    [ObservableProperty] private bool _marcarAbierta;
    private CasilleroRow? _lugar;

    public VisorFotosViewModel Visor { get; } = new();

    public FotosFormulario MFotos => _mFotos ??= new FotosFormulario(1, () => Visor, "Foto de lo ejecutado");
    private FotosFormulario? _mFotos;          // al marcar hay una: la del avance

    public void Marcar(CasilleroRow c)
    {
        if (!c.PuedeMarcar) return;
        _lugar = c;
        Trabajadores = TerrenoComun.ComboTrabajadores(true, "(Sin indicar)");
        OnPropertyChanged(nameof(Trabajadores));
        MTitulo = c.Item + (c.C.Lugar.Length > 0 ? " · " + c.C.Lugar : "");
        MTrabajador = Trabajadores[0]; MFecha = DateTime.Today; MObservacion = ""; MError = "";
        MFotos.Limpiar();
        MarcarAbierta = true;
    }
    [RelayCommand] private void CerrarMarcar() => MarcarAbierta = false;
    [RelayCommand] private void GuardarMarcar()
    {
        if (_lugar is not { } c || Obra is not { Id: > 0 } o) return;
        // The form was built for a single photo, so at most one is saved with the progress.
        var f = MFotos.ParaGuardar().FirstOrDefault();
        var (avanceId, error) = TerrenoService.RegistrarAvance(o.Id, c.C.ItemId, c.C.Torre, c.C.Piso,
            MTrabajador?.Id, MObservacion, f?.Final, MFecha);
        if (error is not null) { MError = error; return; }
        // The marks on the photo are stored only once the progress row exists. Without an id there
        // is no row to attach them to.
        if (f is not null && avanceId > 0)
        { using var cn = Db.Open(); FotosMarcadas.GuardarExtras(cn, "terr_avances", avanceId, new[] { f }); }
        MarcarAbierta = false;
        CargarLugares();
    }

    /// <summary>Visar o quitar el visto de un lugar hecho.</summary>
    public void Visar(CasilleroRow c, bool visar)
    {
        if (c.C.AvanceId is not { } id || !PuedeVisar) return;
        var error = TerrenoService.Visar(id, visar);
        // The list is reloaded whether or not approval succeeded, so it shows what the database
        // holds.
        CargarLugares();
        if (error is not null) Aviso(error, true);
    }

    /// <summary>Quitar el avance de un lugar, tras preguntar: vuelve a quedar pendiente.</summary>
    public void PedirDeshacer(CasilleroRow c)
    {
        // Only places that have a progress row can be undone; a pending place has nothing to
        // remove.
        if (c.C.AvanceId is not { } id || !c.PuedeDeshacer) return;
        Confirmar($"¿Deshacer «{c.Item}» {c.C.Lugar}? Volverá a quedar pendiente.", "Deshacer", () =>
        {
            var error = TerrenoService.QuitarAvance(id);
            CargarLugares();
            if (error is not null) Aviso(error, true);
        });
    }

    /// <summary>
    /// Abrir la foto de un lugar marcado y moverse entre las de la partida abierta. Con permiso de edición
    /// el visor deja marcarlas, y las cambiadas se guardan.
    /// </summary>
    public void VerFoto(CasilleroRow c)
    {
        // Only places with a photo and a progress row take part, so the viewer can move through
        // every photo of the open partida.
        var fotos = Lugares.Where(x => x.C.ConFoto && x.C.AvanceId is not null).ToList();
        List<FotoParaMarcar> lista;
        using (var cn = Db.Open())
            lista = fotos.Select(x => (fila: x, f: FotosMarcadas.Leer(cn, "terr_avances", x.C.AvanceId!.Value, "foto")))
                  .Where(t => t.f is not null)
                  .Select(t => new FotoParaMarcar(t.fila.Lugar,
                       t.fila.FechaTxt + " · " + t.fila.Trabajador + (t.fila.Observacion.Length > 0 ? " · " + t.fila.Observacion : ""),
                       t.f!.Original, t.f.Marcas, t.f.Observacion, t.fila.C.AvanceId!.Value))
                  .ToList();
        // If the chosen place's photo could not be read, FindIndex returns -1, and the viewer
        // opens on the first photo instead.
        int i = Math.Max(0, lista.FindIndex(f => f.Clave is long a && a == c.C.AvanceId));
        if (!PuedeEditar) { Visor.AbrirParaVer(LTitulo, LDetalle, lista, i); return; }
        Visor.AbrirParaMarcar(LTitulo, LDetalle, lista, i, cambiadas =>
        {
            using var cn = Db.Open();
            // Only photos whose marks were changed are written back, each under the progress id it
            // came from.
            foreach (var v in cambiadas.Where(v => v.Cambiada && v.Clave is long))
                FotosMarcadas.Guardar(cn, "terr_avances", (long)v.Clave!, "foto", v.ParaGuardar());
            CargarLugares();
            return null;
        });
    }

    // ----------- Quitar una partida o deshacer un lugar: preguntar claramente -----------

    [ObservableProperty] private bool _confirmarAbierto;
    [ObservableProperty] private string _confirmarTexto = "", _confirmarBoton = "";
    private Action? _alConfirmar;
    private void Confirmar(string texto, string boton, Action accion)
    { ConfirmarTexto = texto; ConfirmarBoton = boton; _alConfirmar = accion; ConfirmarAbierto = true; }
    /// <summary>
    /// The action is taken out before it runs, so a second press, or a Confirmar raised from inside
    /// it, cannot run the same action twice.
    /// </summary>
    [RelayCommand] private void SiConfirmar() { ConfirmarAbierto = false; var a = _alConfirmar; _alConfirmar = null; a?.Invoke(); }
    [RelayCommand] private void NoConfirmar() { ConfirmarAbierto = false; _alConfirmar = null; }

    /// <summary>Escape: lo de encima primero, una pulsación cierra una capa.</summary>
    public bool CerrarLoDeArriba()
    {
        // Checked from the top layer down: the viewer sits over the confirmation, which sits over
        // the mark form, which sits over the list of places. Each press closes only one of them.
        if (Visor.Abierto) { Visor.CerrarCommand.Execute(null); return true; }
        if (ConfirmarAbierto) { NoConfirmar(); return true; }
        if (MarcarAbierta) { MarcarAbierta = false; return true; }
        if (LugaresAbierta) { CerrarLugares(); return true; }
        if (NuevaAbierta) { NuevaAbierta = false; return true; }
        return false;
    }

    // ----------- Periodo / obra / qué mirar -----------

    [ObservableProperty] private ComboItem? _obra;
    partial void OnObraChanged(ComboItem? value) => Cargar();

    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    partial void OnDesdeChanged(DateTime? value) => Cargar();
    partial void OnHastaChanged(DateTime? value) => Cargar();
    partial void OnVistaChanged(string value) => Cargar();

    public EjecutadoObraViewModel(long obraId = 0)
    {
        // ObraPedida is static and is cleared as soon as it is read, so a later window opened
        // without an obra does not reopen the same one.
        if (obraId == 0) { obraId = ObraPedida; ObraPedida = 0; }   // la que aparcó la ficha de la obra: se gasta aquí
        // Skip(1) drops the «(Elige la obra)» placeholder row, so Obras holds only real obras.
        Obras = TerrenoComun.ComboObras(false, "(Elige la obra)").Skip(1).ToList();
        var hoy = DateTime.Today;
        // un mes, no la temporada: el indicador NO es lo ejecutado hasta hoy, es el del PERIODO.
        // Mes y no semana: con la semana, un avance de hace pocos días quedaba fuera y el indicador daba «—».
        Desde = new DateTime(hoy.Year, hoy.Month, 1);
        Hasta = hoy;
        // The order of preference is the requested obra, then the one with the latest progress,
        // then the first in the list. With no obras at all, Obra stays null and Cargar shows the
        // «no hay obras» message.
        Obra = Obras.FirstOrDefault(o => o.Id == obraId) ?? ObraConMovimiento() ?? Obras.FirstOrDefault();
        _cargando = false;
        Cargar();
    }

    /// <summary>
    /// La obra donde hay algo que mirar: la en ejecución con el avance más reciente. Elegir por el orden
    /// de la lista dejaba la alfabéticamente primera, a menudo sin avance ni partidas: la pantalla vacía.
    /// Si ninguna tiene avances, queda la primera de la lista.
    /// </summary>
    private ComboItem? ObraConMovimiento()
    {
        try
        {
            using var cn = Db.Open();
            // IFNULL turns «no progress in any obra in progress» into 0. No listed obra has Id 0,
            // so the lookup returns null and the caller falls back to the first obra.
            long id = Db.Scalar<long>(cn,
                "SELECT IFNULL((SELECT a.obra_id FROM terr_avances a JOIN obras o ON o.id = a.obra_id\n"
              + "                                             WHERE o.estado = 'EN_EJECUCION' ORDER BY a.fecha DESC, a.id DESC LIMIT 1), 0)");
            return Obras.FirstOrDefault(o => o.Id == id);
        }
        catch { return null; }
    }
}
