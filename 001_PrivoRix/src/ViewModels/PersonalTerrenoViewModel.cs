using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.TerrenoService;

namespace PrivoRix.ViewModels;

/// <summary>Personal en terreno: el visor del personal en un mapa, dónde está cada
/// trabajador y cuándo marcó entrada, colación, término; el movimiento de cada día, las jornadas
/// cerradas y los acuerdos del uso del teléfono. La oficina lo mira y lo corrige.</summary>
public partial class PersonalTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // Las pestañas son solo "vistas" del dato ya cargado (el mapa, el movimiento de un día, las
    // jornadas o los acuerdos): moverse entre ellas no recarga.
    public const int PestaniaDonde = 0, PestaniaVisor = 1, PestaniaMovimientos = 2, PestaniaJornadas = 3,
        PestaniaBitacora = 4, PestaniaAcuerdos = 5;
    bool _cargando;

    [ObservableProperty] int pestania;
    [ObservableProperty] bool estadoEsError;
    [ObservableProperty] DateTime? desde, hasta;
    [ObservableProperty] ComboItem? obraFiltro, trabajadorFiltro;
    /// <summary>Encuadre del mapa (lo decide el código: las obras con geocerca al abrir el visor).</summary>
    [ObservableProperty] EncuadreMapa? encuadre;
    /// <summary>true = foto satelital; false = OpenStreetMap.</summary>
    [ObservableProperty] bool satelite;
    /// <summary>Obra del visor: el mapa muestra las geocercas de todas; al elegir una, se enfoca.</summary>
    [ObservableProperty] ComboItem? obraVisor;

    // Se refresca solo si nadie está anotando ni hay una confirmación abierta.
    public bool PuedeRefrescarSolo => !NovedadAbierta && !ConfirmarAbierto;

    public void Refrescar() => Cargar();

    public bool PuedeEditar => Session.HasPerm("terr_editar");

    /// <summary>De qué tablas deriva esta pantalla (para el «en vivo»: cuando cambia alguna,
    /// la pestaña al frente se refresca sola).</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "terr_marcaciones", "terr_trabajadores", "terr_novedades", "obras" };

    // — lo que se muestra
    [ObservableProperty] string estado = "";
    public ObservableCollection<SituacionRow> Situaciones { get; } = new();
    public ObservableCollection<MovimientoPersonalRow> Movimientos { get; } = new();
    public ObservableCollection<JornadaPersonalRow> Jornadas { get; } = new();
    public ObservableCollection<NovedadRow> Novedades { get; } = new();
    public ObservableCollection<AcuerdoRow> Acuerdos { get; } = new();

    // — contadores de arriba
    [ObservableProperty] string kEnObra = "0", kColacion = "0", kSalieron = "0", kSinMarca = "0", kAusentes = "0";
    [ObservableProperty] string kHoras = "—", kMarcas = "0", kAMano = "0", kPendientesAcuerdo = "0";

    // — el visor (el mapa y su recuadro de «a quién estoy mirando»)
    public ObservableCollection<PinMapa> Pines { get; } = new();
    public List<ComboItem> ObrasVisor { get; private set; } = new();
    [ObservableProperty] List<TerritorioMapa> geocercas = new();
    [ObservableProperty] CapaMapa capa = CapaMapa.OpenStreetMap;
    [ObservableProperty] string visorTexto = "";
    [ObservableProperty] string pinTexto = "";
    List<ObraT> _obrasGeo = new();

    /// <summary>Tipos de anotación de la bitácora del personal.</summary>
    public IReadOnlyList<string> TiposNovedad { get; } = TerrenoService.TiposNovedad;

    // — alta/edición de anotación de la bitácora del personal (sobre la pestaña Bitácora)
    public List<ComboItem> TodosTrabajadores { get; private set; } = new();
    [ObservableProperty] bool novedadAbierta;
    [ObservableProperty] ComboItem? nTrabajador;
    [ObservableProperty] string nTipo = "Vacaciones";
    [ObservableProperty] DateTime? nDesde, nHasta;
    [ObservableProperty] string nNota = "";
    [ObservableProperty] string nError = "";
    long? _novedadId;

    // — confirmación genérica sobre esta pantalla (quitar, firmar en papel, revocar)
    [ObservableProperty] bool confirmarAbierto;
    [ObservableProperty] string confirmarTexto = "";
    [ObservableProperty] string confirmarBoton = "Aceptar";
    Action? _alConfirmar;

    public PersonalTerrenoViewModel()
    {
        // While _cargando is true, OnObraVisorChanged skips re-framing the map, and the filters
        // are filled one by one before the single Cargar at the end.
        _cargando = true;
        var hoy = DateTime.Today;
        // Goes back to the Monday of the current week: (DayOfWeek + 6) % 7 counts days since
        // Monday, so Sunday (0) gives 6 and Monday (1) gives 0. On a Wednesday, Desde is two days
        // ago.
        Desde = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
        Hasta = hoy;
        Obras = TerrenoComun.ComboObras(false, "(Todas las obras)");
        ObraFiltro = Obras[0];
        Trabajadores = TerrenoComun.ComboTrabajadores(false, "(Todos los trabajadores)");
        TrabajadorFiltro = Trabajadores[0];
        _cargando = false;
        Cargar();
    }

    void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    public List<ComboItem> Obras { get; private set; }
    public List<ComboItem> Trabajadores { get; private set; }

    partial void OnDesdeChanged(DateTime? value) => Cargar();
    partial void OnHastaChanged(DateTime? value) => Cargar();
    partial void OnObraFiltroChanged(ComboItem? value) => Cargar();
    partial void OnTrabajadorFiltroChanged(ComboItem? value) => Cargar();

    void Periodo(DateTime d)
    {
        // The flag is turned on while Desde and Hasta change together, then Cargar is called once
        // at the end.
        _cargando = true;
        Desde = d;
        Hasta = DateTime.Today;
        _cargando = false;
        Cargar();
    }

    [RelayCommand]
    void BitacoraSemanal()
    {
        // A TrabajadorFiltro of 0 or null and a Desde of null reach the service as 0 and today. A
        // non-null return is an error message.
        var r = TerrenoService.AbrirBitacoraSemanal(TrabajadorFiltro?.Id ?? 0, Desde ?? DateTime.Today);
        Estado = r ?? $"La bitácora semanal quedó en {Carpetas.DescargasNombre}.";
        EstadoEsError = r != null;
    }

    [RelayCommand] void PeriodoHoy() => Periodo(DateTime.Today);
    [RelayCommand] void PeriodoSemana() { var h = DateTime.Today; Periodo(h.AddDays(-(((int)h.DayOfWeek + 6) % 7))); }
    [RelayCommand] void PeriodoMes() => Periodo(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));

    static List<GeoPunto> Circulo(double lat, double lng, double radioM)
    {
        var puntos = new List<GeoPunto>();
        // Draws the geofence as a 48-point polygon, one point every 7.5°, so the bounding box fits
        // the circle and not just its centre.
        for (var i = 0; i < 48; i++)
        {
            var ang = 2 * Math.PI * i / 48;
            // 111,320 m is roughly one degree of latitude. A longitude degree shrinks with
            // cos(lat), floored at 0.05 so the division never blows up near the poles. At lat -33
            // and radius 100 m, the latitude offset is about 0.0009°.
            puntos.Add(new GeoPunto(lat + radioM * Math.Cos(ang) / 111_320.0,
                lng + radioM * Math.Sin(ang) / (111_320.0 * Math.Max(Math.Cos(lat * Math.PI / 180), 0.05))));
        }
        return puntos;
    }

    /// <summary>Encuadre automático del visor: la obra elegida, o todas las que tienen geocerca.</summary>
    void EncuadrarVisor()
    {
        // No site chosen, or an Id ≤ 0 (the "all" item), frames every site with a geofence.
        // Otherwise only the chosen one is framed.
        var foco = _obrasGeo.Where(o => ObraVisor == null || ObraVisor.Id <= 0 || o.Id == ObraVisor.Id).ToList();
        // With no sites to frame, the current Encuadre is left as it was.
        if (foco.Count == 0) return;
        // The radius is at least 80 m, so a small geofence doesn't zoom in past the useful level.
        var caja = GeoCaja.De(foco.SelectMany(o => Circulo(o.Latitud!.Value, o.Longitud!.Value,
            Math.Max(o.RadioM, 80))).ToList());
        // Zoom 18 is for a single site and 15 for several. The 30% padding keeps the edges of the
        // circles away from the border of the map.
        if (caja is { } c) Encuadre = new EncuadreMapa(c, foco.Count == 1 ? 18 : 15, 0.30);
    }

    partial void OnSateliteChanged(bool value) => Capa = value ? CapaMapa.Satelite : CapaMapa.OpenStreetMap;
    partial void OnObraVisorChanged(ComboItem? value) { if (!_cargando) EncuadrarVisor(); }

    public void PinPulsado(PinMapa p) => PinTexto = p.Titulo;

    public void VerFoto(MovimientoPersonalRow m)
    {
        if (m.ConFoto)
            TerrenoComun.VerFoto(TerrenoService.FotoMarcacion(m.M.Id), $"{m.Trabajador} {m.M.Momento:dd-MM-yyyy HHmm}");
    }

    // ─── novedades ──────────────────────────────────────────────────────────────

    [RelayCommand]
    void NuevaNovedad()
    {
        if (!PuedeEditar) { Aviso("Anotar en la bitácora del personal pide el permiso «Registrar y corregir (oficina)».", true); return; }
        // The list is rebuilt on each opening so it includes any workers added since.
        // OnPropertyChanged is raised by hand because the property isn't observable.
        TodosTrabajadores = TerrenoComun.ComboTrabajadores(false, "(Elige al trabajador)");
        OnPropertyChanged(nameof(TodosTrabajadores));
        _novedadId = null;
        // Preselects the worker from the filter when there is one (Id > 0). Otherwise it takes the
        // first item, the "(Elige al trabajador)" placeholder.
        NTrabajador = TodosTrabajadores.FirstOrDefault(t => t.Id == (TrabajadorFiltro?.Id ?? 0) && t.Id > 0)
            ?? TodosTrabajadores[0];
        NTipo = "Vacaciones"; NDesde = DateTime.Today; NHasta = null; NNota = ""; NError = "";
        NovedadAbierta = true;
    }

    public void EditarNovedad(NovedadRow n)
    {
        if (!PuedeEditar) return;
        TodosTrabajadores = TerrenoComun.ComboTrabajadores(false, "(Elige al trabajador)");
        OnPropertyChanged(nameof(TodosTrabajadores));
        _novedadId = n.N.Id;
        // If the worker is no longer on the list, it falls back to the placeholder, and saving is
        // left to the service to validate.
        NTrabajador = TodosTrabajadores.FirstOrDefault(t => t.Id == n.N.TrabajadorId) ?? TodosTrabajadores[0];
        NTipo = n.N.Tipo; NDesde = n.N.Desde; NHasta = n.N.Hasta; NNota = n.N.Nota; NError = "";
        NovedadAbierta = true;
    }

    [RelayCommand]
    void CerrarNovedad() => NovedadAbierta = false;

    [RelayCommand]
    void GuardarNovedad()
    {
        var r = TerrenoService.GuardarNovedad(_novedadId, NTrabajador?.Id ?? 0, NTipo, NDesde ?? DateTime.Today, NHasta, NNota);
        // An error message in Item2 keeps the form open and shows the message without reloading.
        if (r.Item2 is { } e) { NError = e; return; }
        NovedadAbierta = false;
        Cargar();
        Pestania = PestaniaBitacora;
        Aviso("Anotado en la bitácora del personal.", false);
    }

    public void PedirQuitarNovedad(NovedadRow n)
    {
        if (!PuedeEditar) return;
        // The action captures the row, so the Id to delete is fixed when the question is asked,
        // even if a reload happens before the answer.
        Confirmar($"¿Quitar de la bitácora «{n.N.Tipo}» de {n.Trabajador} ({n.DesdeTxt})?", "Quitar",
            () => { var r = QuitarNovedad(n.N.Id); Cargar(); Aviso(r ?? "Quitado de la bitácora.", r != null); });
    }

    // — el acuerdo (uso del teléfono y la foto) —

    public void VerAcuerdo(AcuerdoRow a)
    {
        try
        {
            // RutaLibre is given the worker's name as the base for the file name, and the PDF is
            // saved there before it is opened with the system viewer.
            var d = Carpetas.RutaLibre("Acuerdo de uso del teléfono - " + a.Trabajador, ".pdf");
            System.IO.File.WriteAllBytes(d, ConsentimientoPdf(a.T.Id).Generar());
            Plataforma.AbrirEnSistema(d);
        }
        catch (Exception ex) { Aviso("No se pudo armar el PDF: " + ex.Message, true); }
    }

    public void FirmadoEnPapel(AcuerdoRow a)
    {
        // The row decides whether it can be signed. This guard only repeats that rule if the
        // button were enabled.
        if (!a.PuedeFirmarPapel) return;
        Confirmar($"¿{a.Trabajador} ya firmó el acuerdo en papel y el documento quedó archivado? "
                  + "Desde ahora podrá marcar con su teléfono.", "Sí, lo firmó",
            () => { var r = FirmarConsentimiento(a.T.Id, "Firmado en papel (archivado por la oficina)");
                Cargar(); Aviso(r ?? "Acuerdo registrado.", r != null); });
    }

    public void Revocar(AcuerdoRow a)
    {
        if (!a.PuedeRevocar) return;
        Confirmar($"¿Registrar que {a.Trabajador} revoca su consentimiento? "
                  + "Dejará de marcar con su teléfono (sus marcaciones se anotan desde la oficina).", "Revocar",
            () => { var r = RevocarConsentimiento(a.T.Id); Cargar(); Aviso(r ?? "Consentimiento revocado.", r != null); });
    }

    // — la ventanita de «¿estás seguro?» sobre esta pantalla —

    void Confirmar(string texto, string boton, Action accion)
    {
        ConfirmarTexto = texto; ConfirmarBoton = boton; _alConfirmar = accion; ConfirmarAbierto = true;
    }

    [RelayCommand] void CancelarConfirmar() { ConfirmarAbierto = false; _alConfirmar = null; }

    [RelayCommand]
    void AceptarConfirmar()
    {
        ConfirmarAbierto = false;
        // The action is taken out and cleared before it is invoked, so a double accept can't run
        // it twice. An action that opens another confirmation also doesn't lose its own.
        var a = _alConfirmar; _alConfirmar = null;
        a?.Invoke();
    }

    // — Esc: cierra lo de arriba (una ventanita, o el alta de anotación de la bitácora) —
    public bool CerrarLoDeArriba()
    {
        // Esc closes the confirmation first, since it sits on top of the note form.
        if (ConfirmarAbierto) { CancelarConfirmar(); return true; }
        if (NovedadAbierta) { NovedadAbierta = false; return true; }
        return false;
    }
}
