/*
 * Runs the applicant screen: a filtered list, a detail form in a modal, a message composer, and a
 * contract generator that opens as a second modal on top of the form. CargarCatalogos fills both
 * the filter combos and the form combos, and Cargar turns the current filter values into a Filtros
 * object and refills the list from Postulantes.Listar. Opening a record puts the applicant in
 * Edicion and sets separate combo-bound properties from it. VolcarCombos copies those properties
 * back into Edicion before a save, a contract generation or the opening of the generator. The
 * generator keeps the templates, branch data, company data and detected markers in private fields
 * loaded when it opens, and each template choice, branch choice or manual-field edit rebuilds the
 * marker list and the preview.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.Postulantes;
using Contratos = PrivoRix.Services.Contratos;

namespace PrivoRix.ViewModels;

/// <summary>Postulantes: lista con filtros rápidos y avanzados, y la ficha en modal. Permiso cfg_personal.</summary>
public partial class PostulantesViewModel : ViewModelBase
{
    /// <summary>
    /// Permission key read by PuedeEditar; every write action checks it before doing anything.
    /// </summary>
    public const string Permiso = "cfg_personal";
    private const string SinPermiso = "No tienes permiso para administrar postulantes (Recursos Humanos).";
    /// <summary>
    /// Sentinel labels placed first in the filter combos; Cargar compares against them and sends an
    /// empty string instead, so the label text never reaches the query.
    /// </summary>
    private const string TodosCargos = "Todos los cargos";
    private const string TodasCiudades = "Todas las ciudades";
    private const string Todas = "Todas";
    private const string Todos = "Todos";
    /// <summary>
    /// Id-0 placeholders at the top of the form combos; VolcarCombos turns id 0 into a null id on
    /// the record.
    /// </summary>
    private const string SinCargo = "Sin cargo";
    private const string SinEstado = "Sin estado";
    /// <summary>
    /// Shown when the stored nationality is empty or not in the catalog; VolcarCombos saves this
    /// placeholder as an empty string.
    /// </summary>
    private const string SinNacionalidad = "Selecciona una nacionalidad";

    /// <summary>
    /// Computed on each read and never raised as a change, so bindings see it only when they first
    /// read it.
    /// </summary>
    public bool PuedeEditar => Session.HasPerm(Permiso);

    // ---------------- lista y filtros ----------------
    public ObservableCollection<Ficha> Lista { get; } = new();
    /// <summary>
    /// Filter catalogs, each starting with its "all" sentinel and rebuilt from scratch by
    /// CargarCatalogos.
    /// </summary>
    public ObservableCollection<ComboItem> CargosFiltro { get; } = new();
    public ObservableCollection<string> CiudadesFiltro { get; } = new();
    public ObservableCollection<string> AntiguedadesFiltro { get; } = new();
    public ObservableCollection<string> IdiomasFiltro { get; } = new();
    public ObservableCollection<string> LicenciasFiltro { get; } = new();

    /// <summary>
    /// Null only before the first catalog load; Cargar treats null like id 0, which applies no
    /// position filter.
    /// </summary>
    [ObservableProperty] private ComboItem? _cargoFiltro;
    [ObservableProperty] private string _ciudadFiltro = TodasCiudades;
    [ObservableProperty] private string _antiguedadFiltro = Todas;
    [ObservableProperty] private string _idiomaFiltro = Todos;
    [ObservableProperty] private string _licenciaFiltro = Todas;
    [ObservableProperty] private bool _avanzadosAbiertos;

    /// <summary>
    /// Advanced filters: the text fields go to the query as typed, while the four Titulado fields
    /// hold labels from OpcionesTitulado that ValorTitulado converts.
    /// </summary>
    [ObservableProperty] private string _fInstitucion1 = "";
    [ObservableProperty] private string _fCarrera1 = "";
    [ObservableProperty] private string _fTiempo1 = "";
    [ObservableProperty] private string _fTitulado1 = Todos;
    [ObservableProperty] private string _fInstitucion2 = "";
    [ObservableProperty] private string _fCarrera2 = "";
    [ObservableProperty] private string _fTiempo2 = "";
    [ObservableProperty] private string _fTitulado2 = Todos;
    [ObservableProperty] private string _fInstitucion3 = "";
    [ObservableProperty] private string _fCurso1 = "";
    [ObservableProperty] private string _fTiempoPost1 = "";
    [ObservableProperty] private string _fTituladoPost1 = Todos;
    [ObservableProperty] private string _fInstitucion4 = "";
    [ObservableProperty] private string _fCurso2 = "";
    [ObservableProperty] private string _fTiempoPost2 = "";
    [ObservableProperty] private string _fTituladoPost2 = Todos;
    [ObservableProperty] private string _fEmpresa1 = "";
    [ObservableProperty] private string _fCargoExp1 = "";
    [ObservableProperty] private string _fExpTiempo1 = "";
    [ObservableProperty] private string _fEmpresa2 = "";
    [ObservableProperty] private string _fCargoExp2 = "";
    [ObservableProperty] private string _fExpTiempo2 = "";
    [ObservableProperty] private string _fEmpresa3 = "";
    [ObservableProperty] private string _fCargoExp3 = "";
    [ObservableProperty] private string _fExpTiempo3 = "";

    /// <summary>
    /// Empty-list text; Cargar switches between the no-records and no-matches wording depending on
    /// whether any filter is set.
    /// </summary>
    [ObservableProperty] private string _vacio = "Sin postulantes registrados aún.";
    [ObservableProperty] private string _listaMsg = "";
    [ObservableProperty] private bool _listaEsError;

    public List<string> OpcionesTitulado { get; } = ["Todos", "Sí", "No"];
    /// <summary>
    /// Stored yes/no values with a blank first entry for unanswered, unlike the display labels
    /// above.
    /// </summary>
    public List<string> OpcionesSiNo { get; } = ["", "SI", "NO"];

    // ---------------- ficha en modal ----------------
    [ObservableProperty] private bool _modalAbierto;
    /// <summary>
    /// The applicant being shown. The combos below are bound separately and reach this object only
    /// through VolcarCombos, and replacing it raises the derived properties through
    /// OnEdicionChanged.
    /// </summary>
    [ObservableProperty] private Ficha _edicion = new();
    [ObservableProperty] private string _fichaMsg = "";
    [ObservableProperty] private bool _fichaEsError;

    public ObservableCollection<ComboItem> CargosFicha { get; } = new();
    public ObservableCollection<ComboItem> EstadosFicha { get; } = new();
    public ObservableCollection<string> CiudadesFicha { get; } = new();
    public ObservableCollection<string> NacionalidadesFicha { get; } = new();
    public ObservableCollection<string> AntiguedadesFicha { get; } = new();
    public ObservableCollection<string> LicenciasFicha { get; } = new();

    /// <summary>
    /// FichaEstado is written to the record by Guardar; EstadoNuevo is the separate choice that
    /// GuardarEstado applies at once.
    /// </summary>
    [ObservableProperty] private ComboItem? _fichaCargo;
    [ObservableProperty] private ComboItem? _fichaEstado;
    [ObservableProperty] private ComboItem? _estadoNuevo;
    [ObservableProperty] private string _fichaCiudad = "";
    [ObservableProperty] private string _fichaNacionalidad = SinNacionalidad;
    [ObservableProperty] private string _fichaAntiguedad = "";
    [ObservableProperty] private string _fichaLicencia = "";
    [ObservableProperty] private DateTime? _fichaFechaNac;

    /// <summary>
    /// An Id of zero or less marks a record not yet saved; Guardar stores the real Id afterwards,
    /// which switches the title.
    /// </summary>
    public string FichaTitulo => Edicion.Id <= 0 ? "Nuevo postulante" : "Detalle del postulante";
    public string TotalEstudios => ResumenAnios(Edicion.TotalEstudios);
    public string TotalExperiencia => ResumenAnios(Edicion.TotalExperiencia);

    // ---------------- contratos: generador en modal ----------------
    [ObservableProperty] private bool _modalGeneradorAbierto;
    [ObservableProperty] private ComboItem? _genPlantillaSel;
    [ObservableProperty] private ComboItem? _genSucursalSel;
    public ObservableCollection<ComboItem> GenPlantillas { get; } = new();
    public ObservableCollection<ComboItem> GenSucursales { get; } = new();
    public ObservableCollection<MarcadorDetectado> GenDetectados { get; } = new();
    public ObservableCollection<CampoManualContrato> GenManuales { get; } = new();
    [ObservableProperty] private string _genPreview = "";
    [ObservableProperty] private string _genDetectadosVacio = "Selecciona una plantilla para ver los marcadores.";
    [ObservableProperty] private string _genManualesVacio = "Selecciona una plantilla para continuar.";
    [ObservableProperty] private string _genMsg = "";
    [ObservableProperty] private bool _genEsError;

    /// <summary>
    /// Generator state loaded by AbrirGenerador; the selection handlers and GenerarContrato look
    /// templates and branches up by id in these lists instead of querying again.
    /// </summary>
    private List<Contratos.Plantilla> _genCache = [];
    private List<Contratos.DatosSucursal> _genSucursalesDatos = [];
    /// <summary>
    /// Assigned by AbrirGenerador before the generator modal opens.
    /// </summary>
    private Contratos.DatosEmpresa _genEmpresa = null!;
    /// <summary>
    /// Markers found in the selected template, resolved one by one by Actualizar.
    /// </summary>
    private List<string> _genMarcadores = [];

    // ---------------- mensajes ----------------
    public List<PlantillaMensaje> PlantillasMensaje { get; } = [.. Postulantes.Mensajes];
    [ObservableProperty] private PlantillaMensaje? _mensajeSel;
    [ObservableProperty] private string _mensajeTexto = "";
    [ObservableProperty] private string _mensajeMsg = "";
    /// <summary>
    /// Whitespace-only text counts as no message.
    /// </summary>
    public bool HayMensaje => MensajeTexto.Trim().Length > 0;
    public bool PuedeEnviarEmail => HayMensaje && Edicion.Email.Trim().Length > 0;
    /// <summary>
    /// A phone with no digits makes WhatsappDe return an empty string, which disables sending.
    /// </summary>
    public bool PuedeEnviarWhatsapp => HayMensaje && WhatsappDe(Edicion.Fono).Length > 0;

    /// <summary>Avisa a la vista que se contrató a un postulante.</summary>
    public Action? AlContratar { get; set; }

    /// <summary>
    /// Catalogs load first so Cargar finds CargoFiltro already set to the all-positions entry.
    /// </summary>
    public PostulantesViewModel()
    {
        CargarCatalogos();
        Cargar();
  }

    // ---------------- catálogos de la lista ----------------

    public void CargarCatalogos()
    {
        // Fetched once here and reused for both the filter and the form combos.
        var cargos = Postulantes.Cargos();
        var estados = Postulantes.Estados();
        var ciudades = Postulantes.Ciudades();

        // Remember the chosen id before clearing so the same position is reselected after the
        // reload; if it is gone, the all-positions entry is used.
        var cargoAntes = CargoFiltro?.Id ?? 0;
        CargosFiltro.Clear();
        CargosFiltro.Add(new ComboItem(0, TodosCargos));
        foreach (var (id, nombre) in cargos) CargosFiltro.Add(new ComboItem(id, nombre));
        CargoFiltro = CargosFiltro.FirstOrDefault(c => c.Id == cargoAntes) ?? CargosFiltro[0];

        CiudadesFiltro.Clear();
        CiudadesFiltro.Add(TodasCiudades);
        foreach (var c in ciudades) CiudadesFiltro.Add(c);
        // A previously chosen city no longer in the catalog reverts to all cities; the three
        // combos below follow the same rule.
        if (!CiudadesFiltro.Contains(CiudadFiltro)) CiudadFiltro = TodasCiudades;

        AntiguedadesFiltro.Clear();
        AntiguedadesFiltro.Add(Todas);
        foreach (var (_, etiqueta) in Postulantes.Antiguedades) AntiguedadesFiltro.Add(etiqueta);
        if (!AntiguedadesFiltro.Contains(AntiguedadFiltro)) AntiguedadFiltro = Todas;

        IdiomasFiltro.Clear();
        IdiomasFiltro.Add(Todos);
        foreach (var i in Postulantes.Idiomas) IdiomasFiltro.Add(i);
        if (!IdiomasFiltro.Contains(IdiomaFiltro)) IdiomaFiltro = Todos;

        LicenciasFiltro.Clear();
        LicenciasFiltro.Add(Todas);
        foreach (var l in Postulantes.Licencias) LicenciasFiltro.Add(l);
        if (!LicenciasFiltro.Contains(LicenciaFiltro)) LicenciaFiltro = Todas;

        // Form catalogs start with an id-0 or blank placeholder; MostrarFicha appends stored
        // values that are missing from them.
        CargosFicha.Clear();
        CargosFicha.Add(new ComboItem(0, SinCargo));
        foreach (var (id, nombre) in cargos) CargosFicha.Add(new ComboItem(id, nombre));

        EstadosFicha.Clear();
        EstadosFicha.Add(new ComboItem(0, SinEstado));
        foreach (var (id, nombre) in estados) EstadosFicha.Add(new ComboItem(id, nombre));

        CiudadesFicha.Clear();
        CiudadesFicha.Add("");
        foreach (var c in ciudades) CiudadesFicha.Add(c);

        NacionalidadesFicha.Clear();
        NacionalidadesFicha.Add(SinNacionalidad);
        foreach (var n in Postulantes.Nacionalidades) NacionalidadesFicha.Add(n);

        AntiguedadesFicha.Clear();
        AntiguedadesFicha.Add("");
        foreach (var (_, etiqueta) in Postulantes.Antiguedades) AntiguedadesFicha.Add(etiqueta);

        LicenciasFicha.Clear();
        LicenciasFicha.Add("");
        foreach (var l in Postulantes.Licencias) LicenciasFicha.Add(l);
    }

    // La antigüedad se guarda como valor y se muestra con su etiqueta.
    private static string ValorAntiguedad(string etiqueta)
    {
        // Null and whitespace-only labels both map to an empty value.
        var e = (etiqueta ?? "").Trim();
        if (e.Length == 0) return "";
        // A tuple that is not found comes back as the default with a null Item1, so an unknown
        // label is returned unchanged.
        return Postulantes.Antiguedades.FirstOrDefault(a => a.Item2 == e).Item1 ?? e;
    }

    private static string EtiquetaTitulado(string valor) =>
        Postulantes.SiNo(valor) switch { "Sí" => "Sí", "No" => "No", _ => Todos };

    private static string ValorTitulado(string etiqueta) =>
        etiqueta switch { "Sí" => "SI", "No" => "NO", _ => "" };

    // ---------------- acciones de la lista ----------------

    [RelayCommand]
    public void Cargar()
    {
        // Sentinel labels become empty strings so the query ignores them; the seniority label is
        // converted back to its stored value.
        var f = new Filtros
        {
            CargoId = CargoFiltro?.Id ?? 0,
            Ciudad = CiudadFiltro == TodasCiudades ? "" : CiudadFiltro,
            Antiguedad = AntiguedadFiltro == Todas ? "" : ValorAntiguedad(AntiguedadFiltro),
            Idioma = IdiomaFiltro == Todos ? "" : IdiomaFiltro,
            Licencia = LicenciaFiltro == Todas ? "" : LicenciaFiltro,
            Institucion1 = FInstitucion1,
            Carrera1 = FCarrera1,
            Tiempo1 = FTiempo1,
            Titulado1 = ValorTitulado(FTitulado1),
            Institucion2 = FInstitucion2,
            Carrera2 = FCarrera2,
            Tiempo2 = FTiempo2,
            Titulado2 = ValorTitulado(FTitulado2),
            Institucion3 = FInstitucion3,
            Curso1 = FCurso1,
            TiempoPost1 = FTiempoPost1,
            TituladoPost1 = ValorTitulado(FTituladoPost1),
            Institucion4 = FInstitucion4,
            Curso2 = FCurso2,
            TiempoPost2 = FTiempoPost2,
            TituladoPost2 = ValorTitulado(FTituladoPost2),
            Empresa1 = FEmpresa1,
            CargoExp1 = FCargoExp1,
            ExpTiempo1 = FExpTiempo1,
            Empresa2 = FEmpresa2,
            CargoExp2 = FCargoExp2,
            ExpTiempo2 = FExpTiempo2,
            Empresa3 = FEmpresa3,
            CargoExp3 = FCargoExp3,
            ExpTiempo3 = FExpTiempo3,
        };
        var hayAvanzados = f.CargoId > 0 || f.Ciudad.Length > 0 || f.Antiguedad.Length > 0
            || f.Idioma.Length > 0 || f.Licencia.Length > 0
            || new[] { f.Institucion1, f.Carrera1, f.Tiempo1, f.Titulado1, f.Institucion2,
                f.Carrera2, f.Tiempo2, f.Titulado2, f.Institucion3, f.Curso1, f.TiempoPost1,
                f.TituladoPost1, f.Institucion4, f.Curso2, f.TiempoPost2, f.TituladoPost2,
                f.Empresa1, f.CargoExp1, f.ExpTiempo1, f.Empresa2, f.CargoExp2, f.ExpTiempo2,
                f.Empresa3, f.CargoExp3, f.ExpTiempo3 }
                .Any(s => s.Trim().Length > 0);

        // Cleared and refilled instead of replaced, so bindings to Lista stay attached to the same
        // collection.
        Lista.Clear();
        foreach (var p in Postulantes.Listar(f)) Lista.Add(p);

        Vacio = hayAvanzados
            ? "No se encontraron postulantes."
            : "Sin postulantes registrados aún.";
    }

    [RelayCommand]
    private void AlternarAvanzados() => AvanzadosAbiertos = !AvanzadosAbiertos;

    [RelayCommand]
    private void LimpiarFiltros()
    {
        // After CargarCatalogos, the first entry is the all-positions item.
        CargoFiltro = CargosFiltro.FirstOrDefault();
        CiudadFiltro = TodasCiudades;
        AntiguedadFiltro = Todas;
        IdiomaFiltro = Todos;
        LicenciaFiltro = Todas;
        FInstitucion1 = FCarrera1 = FTiempo1 = FInstitucion2 = FCarrera2 = FTiempo2 = "";
        FInstitucion3 = FCurso1 = FTiempoPost1 = FInstitucion4 = FCurso2 = FTiempoPost2 = "";
        FEmpresa1 = FCargoExp1 = FExpTiempo1 = FEmpresa2 = FCargoExp2 = FExpTiempo2 = "";
        FEmpresa3 = FCargoExp3 = FExpTiempo3 = "";
        FTitulado1 = FTitulado2 = FTituladoPost1 = FTituladoPost2 = Todos;
        // Reloads with every filter empty, so the wording falls back to the no-records text.
        Cargar();
    }

    // ---------------- acciones en el modal ----------------

    /// <summary>Abre la ficha de un postulante existente.</summary>
    public void Abrir(Ficha fila)
    {
        // The list row may hold only part of the record, so the full record is loaded by id; if
        // that returns null, the row itself is shown.
        var completa = Postulantes.Obtener(fila.Id) ?? fila;
        MostrarFicha(completa);
    }

    [RelayCommand]
    private void Nuevo()
    {
        MostrarFicha(new Ficha());
    }

    private void MostrarFicha(Ficha p)
    {
        // Reloads catalogs first so the combos include entries added since the list was opened.
        CargarCatalogos();
        Edicion = p;

        // A null id selects the id-0 placeholder, and so does an id that is no longer in the
        // catalog.
        FichaCargo = CargosFicha.FirstOrDefault(c => c.Id == (p.CargoId ?? 0)) ?? CargosFicha[0];
        FichaEstado = EstadosFicha.FirstOrDefault(e => e.Id == (p.EstadoId ?? 0)) ?? EstadosFicha[0];

        // A stored city missing from the catalog is appended so the combo can still show it, and
        // VolcarCombos writes it back unchanged instead of blank.
        if (p.Ciudad.Length > 0 && !CiudadesFicha.Contains(p.Ciudad)) CiudadesFicha.Add(p.Ciudad);
        FichaCiudad = p.Ciudad;
        // Nationality is not appended: an unknown stored value shows the placeholder and would be
        // saved as empty.
        FichaNacionalidad = p.Nacionalidad.Length > 0 && NacionalidadesFicha.Contains(p.Nacionalidad)
            ? p.Nacionalidad : SinNacionalidad;
        // Stored seniority is shown by its label; a value without a matching label shows blank.
        var antiguedad = Postulantes.EtiquetaAntiguedad(p.Antiguedad);
        FichaAntiguedad = AntiguedadesFicha.Contains(antiguedad) ? antiguedad : "";
        if (p.Licencia.Length > 0 && !LicenciasFicha.Contains(p.Licencia)) LicenciasFicha.Add(p.Licencia);
        FichaLicencia = p.Licencia;

        // An empty or unparseable date leaves the picker empty; VolcarCombos writes the date back
        // as yyyy-MM-dd.
        FichaFechaNac = DateTime.TryParse(p.FechaNacimiento, out var fec) ? fec : null;

        // The state-change combo starts on the record's current state.
        EstadoNuevo = FichaEstado;
        MensajeSel = null;
        MensajeTexto = "";
        MensajeMsg = "";
        FichaMsg = "";
        FichaEsError = false;
        // Called explicitly because OnEdicionChanged does not fire when the same Ficha instance is
        // shown again.
        RefrescarCalculados();
        ModalAbierto = true;
    }

    private void RefrescarCalculados()
    {
        OnPropertyChanged(nameof(FichaTitulo));
        OnPropertyChanged(nameof(TotalEstudios));
        OnPropertyChanged(nameof(TotalExperiencia));
        OnPropertyChanged(nameof(PuedeEnviarEmail));
        OnPropertyChanged(nameof(PuedeEnviarWhatsapp));
    }

    partial void OnEdicionChanged(Ficha value) => RefrescarCalculados();

    [RelayCommand]
    private void CerrarModal() => ModalAbierto = false;

    /// <summary>
    /// Read by the view without change notification, so it reflects the two flags at the moment it
    /// is read.
    /// </summary>
    public bool HayModalAbierto => ModalAbierto || ModalGeneradorAbierto;

    /// <summary>Cierra el modal que está encima; devuelve false si no había ninguno abierto.</summary>
    public bool CerrarModalSuperior()
    {
        // The generator is checked first because it opens on top of the form; with both open, the
        // first call closes the generator and the second closes the form.
        if (ModalGeneradorAbierto) { ModalGeneradorAbierto = false; return true; }
        if (ModalAbierto) { ModalAbierto = false; return true; }
        return false;
    }

    private void VolcarCombos()
    {
        // A null selection or id 0 becomes null. The name is copied only when a position is set.
        Edicion.CargoId = FichaCargo is { Id: > 0 } c ? c.Id : null;
        if (Edicion.CargoId is not null) Edicion.CargoNombre = FichaCargo!.Nombre;

        Edicion.EstadoId = FichaEstado is { Id: > 0 } e ? e.Id : null;
        // The state name is cleared whenever no state is selected.
        Edicion.EstadoNombre = Edicion.EstadoId is not null ? FichaEstado!.Nombre : "";

        Edicion.Ciudad = (FichaCiudad ?? "").Trim();
        Edicion.Nacionalidad = FichaNacionalidad == SinNacionalidad ? "" : (FichaNacionalidad ?? "").Trim();
        Edicion.Antiguedad = ValorAntiguedad(FichaAntiguedad);
        Edicion.Licencia = (FichaLicencia ?? "").Trim();
        // Fixed year-month-day text, which DateTime.TryParse in MostrarFicha reads back; a null
        // date is saved as empty.
        Edicion.FechaNacimiento = FichaFechaNac?.ToString("yyyy-MM-dd") ?? "";
    }

    [RelayCommand]
    private void Guardar()
    {
        // The error flag is set first so every early return shows its message as an error; it is
        // cleared only on success.
        FichaEsError = true;
        if (!PuedeEditar) { FichaMsg = SinPermiso; return; }
        VolcarCombos();
        // Returns the id together with an error text; on error the user's edits stay in Edicion
        // and in the form.
        var (id, error) = Postulantes.Guardar(Edicion);
        if (error is not null) { FichaMsg = error; return; }
        // Storing the id enables state changes and contracts, which reject Id <= 0, and switches
        // FichaTitulo through the refresh below.
        Edicion.Id = id;
        RefrescarCalculados();
        // Catalogs and list reload so the saved record shows up under the current filters.
        CargarCatalogos();
        Cargar();
        FichaEsError = false;
        FichaMsg = "Postulante guardado correctamente.";
    }

    [RelayCommand]
    private void GuardarEstado()
    {
        FichaEsError = true;
        if (!PuedeEditar) { FichaMsg = SinPermiso; return; }
        // A state change needs a saved row id.
        if (Edicion.Id <= 0) { FichaMsg = "Guarda primero la ficha del postulante."; return; }
        if (EstadoNuevo is not { Id: > 0 } sel) { FichaMsg = "Selecciona un estado de postulación."; return; }

        // Applies only the state by id; other unsaved edits in the form are not written by this
        // call.
        var error = Postulantes.CambiarEstado(Edicion.Id, sel.Id);
        if (error is not null) { FichaMsg = "Error: " + error; return; }

        // Mirrors the change locally and moves FichaEstado too, so a later Guardar, which reads
        // FichaEstado through VolcarCombos, does not write the old state back.
        Edicion.EstadoId = sel.Id;
        Edicion.EstadoNombre = sel.Nombre;
        FichaEstado = EstadosFicha.FirstOrDefault(e => e.Id == sel.Id) ?? FichaEstado;
        Cargar();
        FichaEsError = false;
        FichaMsg = "Estado actualizado correctamente.";
    }

    // ---------------- contratos: generador ----------------

    [RelayCommand]
    private void AbrirGenerador()
    {
        // Same guard order as GenerarContrato: permission, saved record, then a non-blank Rut.
        FichaEsError = true;
        if (!PuedeEditar) { FichaMsg = SinPermiso; return; }
        if (Edicion.Id <= 0) { FichaMsg = "Guarda primero la ficha del postulante."; return; }
        if (Edicion.Rut.Trim().Length == 0) { FichaMsg = "El postulante no tiene RUT válido"; return; }

        // Templates are listed again each time the generator opens; an empty list stops here,
        // before any generator state changes.
        _genCache = Contratos.ListarPlantillas();
        if (_genCache.Count == 0)
        {
            FichaMsg = "No hay plantillas de contrato guardadas. Crea una antes de generar contratos.";
            return;
        }
        FichaMsg = "";

        // Form edits go into Edicion so markers resolve from what is on screen, not from what was
        // last saved.
        VolcarCombos();
        _genEmpresa = Contratos.Empresa();
        _genSucursalesDatos = Contratos.Sucursales();

        GenPlantillas.Clear();
        GenPlantillas.Add(new ComboItem(0, "Selecciona una plantilla..."));
        foreach (var p in _genCache) GenPlantillas.Add(new ComboItem(p.Id, p.Nombre));

        GenSucursales.Clear();
        GenSucursales.Add(new ComboItem(0, "Seleccione una sucursal..."));
        foreach (var s in _genSucursalesDatos) GenSucursales.Add(new ComboItem(s.Id, s.Nombre));

        // Reset before the selections: assigning GenPlantillaSel runs OnGenPlantillaSelChanged,
        // and Actualizar is then called explicitly so the empty-state texts are set even if no
        // change is raised.
        _genMarcadores = [];
        GenManuales.Clear();
        GenDetectados.Clear();
        GenPreview = "";
        GenMsg = "";
        GenPlantillaSel = GenPlantillas[0];
        GenSucursalSel = GenSucursales[0];
        Actualizar();
        ModalGeneradorAbierto = true;
    }

    [RelayCommand]
    private void CerrarGenerador() => ModalGeneradorAbierto = false;

    partial void OnGenPlantillaSelChanged(ComboItem? value)
    {
        // Values already typed are kept by marker key, so switching between templates that share a
        // manual marker keeps what was entered.
        var antes = GenManuales.ToDictionary(c => c.Clave, c => c.Valor);
        GenManuales.Clear();
        var plantilla = _genCache.FirstOrDefault(p => p.Id == (value?.Id ?? 0));
        // The placeholder id or an unknown template gives no markers.
        _genMarcadores = plantilla is null ? [] : Contratos.ExtraerMarcadores(plantilla.Contenido);
        // Only markers whose source is manual get an input field; AlCambiar makes each edit
        // rebuild the detected list and the preview.
        foreach (var m in _genMarcadores.Where(m => Contratos.FuenteDe(m) == "manual"))
            GenManuales.Add(new CampoManualContrato
            {
                Clave = m, Etiqueta = Contratos.EtiquetaDe(m),
                Valor = antes.GetValueOrDefault(m, ""), AlCambiar = Actualizar,
            });
        Actualizar();
    }

    partial void OnGenSucursalSelChanged(ComboItem? value) => Actualizar();

    /// <summary>
    /// Badge background by marker source; any source not listed gets the grey brush.
    /// </summary>
    private static IBrush FondoDe(string fuente) => fuente switch
    {
        "manual" => Paleta.FondoAmbar,
        "empresa" => new SolidColorBrush(Color.Parse("#330078D4")),
        "sucursal" => new SolidColorBrush(Color.Parse("#3300A3B4")),
        _ => Paleta.FondoGris,
    };

    /// <summary>
    /// Keys are compared ignoring case when markers are resolved.
    /// </summary>
    private Dictionary<string, string> ManualesGenerador() =>
        GenManuales.ToDictionary(c => c.Clave, c => c.Valor, StringComparer.OrdinalIgnoreCase);

    private void Actualizar()
    {
        // The placeholder id 0 finds no template, which clears the preview and shows the selection
        // hints.
        var plantilla = _genCache.FirstOrDefault(p => p.Id == (GenPlantillaSel?.Id ?? 0));
        GenDetectados.Clear();
        if (plantilla is null)
        {
            GenPreview = "";
            GenDetectadosVacio = "Selecciona una plantilla para ver los marcadores detectados.";
            GenManualesVacio = "Selecciona una plantilla para continuar.";
            return;
        }
        var manuales = ManualesGenerador();
        // The placeholder branch id 0 finds none, so null is passed as the branch to resolution
        // and replacement.
        var sucursal = _genSucursalesDatos.FirstOrDefault(s => s.Id == (GenSucursalSel?.Id ?? 0));
        // Converted on every refresh, so the preview follows whatever Edicion holds at that
        // moment.
        var trabajador = Postulantes.ComoTrabajador(Edicion);
        foreach (var clave in _genMarcadores)
        {
            var fuente = Contratos.FuenteDe(clave);
            var valor = Contratos.ResolverValor(clave, trabajador, _genEmpresa, sucursal, manuales);
            // Only empty manual or branch values are flagged as pending; empty values from other
            // sources are not flagged.
            GenDetectados.Add(new MarcadorDetectado
            {
                Clave = clave,
                Etiqueta = Contratos.EtiquetaDe(clave),
                Insignia = Contratos.InsigniaDe(fuente),
                FondoInsignia = FondoDe(fuente),
                Valor = valor,
                Pendiente = valor.Length == 0 && (fuente == "manual" || fuente == "sucursal"),
            });
        }
        GenDetectadosVacio = _genMarcadores.Count == 0 ? "La plantilla no tiene marcadores." : "";
        GenManualesVacio = GenManuales.Count == 0
            ? "Todos los campos se completan automáticamente." : "";
        // The preview uses the same inputs as the marker list, so the two always agree.
        GenPreview = Contratos.Reemplazar(plantilla.Contenido, trabajador, _genEmpresa, sucursal, manuales);
    }

    // ---------------- mensajes al postulante ----------------

    partial void OnMensajeSelChanged(PlantillaMensaje? value)
    {
        // Builds the text from the chosen template and the current applicant; clearing the
        // selection clears the text.
        MensajeTexto = value is null ? "" : Postulantes.ArmarMensaje(value, Edicion);
        MensajeMsg = "";
        // These are computed properties, so they are raised by hand after the text changes.
        OnPropertyChanged(nameof(HayMensaje));
        OnPropertyChanged(nameof(PuedeEnviarEmail));
        OnPropertyChanged(nameof(PuedeEnviarWhatsapp));
    }

    public void AvisarCopiado() => MensajeMsg = "Mensaje copiado al portapapeles.";

    /// <summary>Deja el teléfono en el formato que espera wa.me: con el código 56 y, si faltaba, el 9 del celular.</summary>
    public static string WhatsappDe(string fono)
    {
        // Keeps only digits. Example: "9 1234 5678" gives 912345678, nine digits, so it returns
        // 56912345678; "1234 5678" gives eight digits and also returns 56912345678; other lengths
        // come back as bare digits.
        var solo = new string((fono ?? "").Where(char.IsDigit).ToArray());
        if (solo.Length == 0) return "";
        if (solo.StartsWith("56")) return solo;
        return solo.Length == 9 ? "56" + solo : solo.Length == 8 ? "569" + solo : solo;
    }

    [RelayCommand]
    private void EnviarCorreo()
    {
        if (!PuedeEnviarEmail) { MensajeMsg = "El postulante no tiene correo registrado."; return; }
        // Both parts are percent-escaped so spaces, line breaks and ampersands in the message
        // survive in the mailto URI.
        var asunto = Uri.EscapeDataString("Proceso de postulación");
        var cuerpo = Uri.EscapeDataString(MensajeTexto);
        Plataforma.AbrirEnSistema.Invoke($"mailto:{Edicion.Email.Trim()}?subject={asunto}&body={cuerpo}");
        MensajeMsg = "Se abrió tu programa de correo.";
    }

    [RelayCommand]
    private void EnviarWhatsapp()
    {
        var wa = WhatsappDe(Edicion.Fono);
        // The number is computed before the check, but it is used only when sending is allowed.
        if (!PuedeEnviarWhatsapp) { MensajeMsg = "El postulante no tiene teléfono registrado."; return; }
        Plataforma.AbrirEnSistema.Invoke("https://wa.me/" + wa + "?text=" + Uri.EscapeDataString(MensajeTexto));
        MensajeMsg = "Se abrió WhatsApp con el mensaje.";
    }

    [RelayCommand]
    private void GenerarContrato()
    {
        // Error flag set up front so each early return below is shown as an error.
        GenEsError = true;
        if (!PuedeEditar) { GenMsg = SinPermiso; return; }
        if (Edicion.Id <= 0) { GenMsg = "Guarda primero la ficha del postulante."; return; }
        if (GenPlantillaSel is not { Id: > 0 } ps) { GenMsg = "Selecciona una plantilla."; return; }

        // Si la empresa tiene configurada una carpeta de respaldo, el PDF se copia ahí también
        // (Configuración › Contratos).
        var carpetaRespaldo = Contratos.CarpetaRespaldo();
        // An empty setting means no backup; a configured folder that does not exist stops
        // generation before any number is registered.
        if (carpetaRespaldo.Length > 0 && !Directory.Exists(carpetaRespaldo))
        {
            GenMsg = "No se encuentra la carpeta de respaldo configurada: " + carpetaRespaldo;
            return;
        }

        // Looked up in the list loaded when the generator opened.
        var plantilla = _genCache.FirstOrDefault(p => p.Id == ps.Id);
        if (plantilla is null) { GenMsg = "Plantilla no encontrada."; return; }

        // Lleva los datos escritos en el formulario a la ficha.
        VolcarCombos();

        // El código de factura entra como un campo más de los escritos a mano y se registra antes
        // de generar el PDF, para que el número no se repita si algo falla después.
        var manuales = ManualesGenerador();
        // A code typed by the user is kept as is; otherwise the next code is taken and written
        // into the manual values so the PDF prints it.
        var codigo = (manuales.GetValueOrDefault(Contratos.Cod) ?? "").Trim();
        if (codigo.Length == 0)
        {
            codigo = Contratos.SiguienteCodigoFactura();
            manuales[Contratos.Cod] = codigo;
        }

        // On error, nothing is generated; on success, guardado.Id is passed to the PDF generation.
        var guardado = Contratos.RegistrarFactura(codigo, Edicion.Id, plantilla.Id,
            Session.UserId, Session.Usuario);
        if (guardado.Error is not null)
        {
            GenMsg = guardado.Error + " No se generó el contrato, para no entregar un número repetido.";
            return;
        }

        var sucursal = _genSucursalesDatos.FirstOrDefault(s => s.Id == (GenSucursalSel?.Id ?? 0));
        string destino;
        string destinoRespaldo;
        try
        {
            // If this throws, the code is already registered, so a retry with the code field empty
            // takes a new number.
            var resultado = Contratos.GenerarPdf(plantilla, Postulantes.ComoTrabajador(Edicion),
                _genEmpresa, sucursal, manuales, guardado.Id, carpetaRespaldo);
            destino = resultado.PdfEscritorio;
            destinoRespaldo = resultado.PdfRespaldo;
        }
        catch (Exception ex)
        {
            GenMsg = "No se pudo guardar " + ex.Message;
            return;
        }

        GenEsError = false;
        // Opens the desktop copy only after generation has succeeded.
        Contratos.AlAbrir(destino);
        var aviso = "Contrato n° " + codigo + " generado y guardado en " + destino;
        // An empty backup path while a folder is configured means the copy did not happen; the
        // contract still counts as generated and the message says so.
        if (destinoRespaldo.Length > 0) aviso += " y copiado a " + destinoRespaldo;
        else if (carpetaRespaldo.Length > 0) aviso += ". No se pudo copiar a la carpeta de respaldo: " + carpetaRespaldo;
        else aviso += ".";
        GenMsg = aviso;

        // Adds a note to the applicant with the template title, or its name when the title is
        // empty, followed by the contract number.
        GestionIntranet.EstampaEnFicha(Edicion.Id,
            (plantilla.Titulo.Length > 0 ? plantilla.Titulo : plantilla.Nombre) + " — Contrato n° " + codigo);
    }
}
