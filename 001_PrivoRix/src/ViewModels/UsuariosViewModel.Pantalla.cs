/*
 * Backs a three-tab administration screen over one database: personnel records with their
 * job-title and application-status catalogs, login accounts with their branch assignments, and a
 * per-role permission checklist. Each tab keeps a full in-memory list loaded by a Cargar method
 * and a filtered ObservableCollection rebuilt by a Filtrar method whenever the filter text
 * changes. Saving anything reloads the affected lists, and personnel changes also reload the
 * combos and users, because account names and the personnel combo come from the personal table.
 * Modal forms are driven by Per*, Usu*, Cargo* and Estado* properties, and each form reports
 * through its own message and error flag. Programmatic writes are fenced by _cargandoUsuario,
 * _aplicandoPermisos and each row's Cargando flag, so that filling a form or the permission matrix
 * does not start a lookup or a save.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media.Imaging;
using BCrypt.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Reemplazo web de <c>pages/usuarios.html</c>: tres pestañas — Recursos Humanos (personal + catálogos),
/// Usuarios (cuentas y sucursales) y Permisos (checklist por rol contra la tabla <c>permisos</c>).
/// En escritorio cada pestaña se oculta si no tiene el permiso <c>cfg_personal</c>/<c>cfg_usuarios</c>;
/// la pestaña Permisos es solo para Administrador. Los permisos se aplican en el siguiente inicio de sesión.
/// </summary>
public partial class UsuariosViewModel : ViewModelBase
{
    /// <summary>
    /// Each tab's visibility is read from the current session at the moment the property is
    /// evaluated. The Permisos tab is limited to role id 1 instead of being tied to a permission
    /// flag.
    /// </summary>
    public bool VerRecursosHumanos => Services.Session.HasPerm("cfg_personal");
    public bool VerUsuarios => Services.Session.HasPerm("cfg_usuarios");
    public bool VerPermisos => Services.Session.RoleId == 1;
    public bool VerPlanta => Services.Session.FabricaActiva();
    /// <summary>
    /// Read once when the view model is built, unlike the Ver* properties above, which re-read the
    /// session on every access.
    /// </summary>
    public bool ConProduccion { get; } = Services.Session.ModulosActivos().Contains("produccion");

    [ObservableProperty] private int _pestania;

    public UsuariosViewModel()
    {
        // Catalogs load before personnel so that the cargo, comuna and estado combos already hold
        // their options when a record is first shown. Combos load before users so that Roles and
        // PersonalCombo exist when user rows are matched against them.
        CargarCatalogosRrhh();
        CargarPersonal();
        // After a candidate is hired, the personnel list, the active-personnel combo and the users
        // list are refreshed, because all three depend on the personal table.
        Postulantes = new PostulantesViewModel { AlContratar = () => { CargarPersonal(); CargarCombos(); CargarUsuarios(); } };
        CargarCombos();
        CargarUsuarios();
        // RolesPermisos is ordered by id, so this selects the lowest role id. Through
        // OnRolPermisosSelChanged, that selection builds the permission matrix right away.
        RolPermisosSel = RolesPermisos.FirstOrDefault();
        // Opens the first tab the user may see (0 Recursos Humanos, 1 Usuarios, 2 Permisos). If
        // none is allowed it still falls back to 0.
        Pestania = VerRecursosHumanos ? 0 : VerUsuarios ? 1 : VerPermisos ? 2 : 0;
    }

    /// <summary>Salta a una pestaña por nombre; respeta el filtro por permisos.</summary>
    public void ElegirPestania(string entrada)
    {
        // Unknown names map to -1, which fails every check below, so the current tab stays
        // unchanged.
        var destino = entrada switch
        {
            "Recursos Humanos" => 0,
            "Usuarios" => 1,
            "Permisos" => 2,
            _ => -1
        };
        // Because && binds tighter than ||, this reads as three separate "tab plus its permission"
        // pairs. A known tab the user cannot see is ignored silently.
        if (destino == 0 && VerRecursosHumanos || destino == 1 && VerUsuarios || destino == 2 && VerPermisos)
            Pestania = destino;
    }

    // ==================================================================== personal (RRHH)

    /// <summary>Nacionalidades en orden alfabético, con la opción vacía al inicio.</summary>
    public List<string> Nacionalidades { get; } = NacionalidadesWeb();

    /// <summary>
    /// This placeholder is shown in the combo but is never stored: PersonalGuardar turns it into an
    /// empty string, and CargarFichaPersonal turns an empty nationality back into it.
    /// </summary>
    private const string SinNacionalidad = "Selecciona nacionalidad";

    public ObservableCollection<string> ComunasCombo { get; } = new();
    /// <summary>
    /// Works the same way as SinNacionalidad. It marks "no comuna" in the combo and is saved as an
    /// empty string.
    /// </summary>
    private const string SinComuna = "(Seleccione Comuna)";

    /// <summary>Cargos activos para el combo de la trabajadora/o.</summary>
    public ObservableCollection<string> CargosCombo { get; } = new();
    /// <summary>
    /// Placeholder for "no cargo", converted to an empty string on save. RefrescarCombosCatalogo
    /// always places it first in CargosCombo.
    /// </summary>
    private const string SinCargo = "(Seleccione Cargo)";

    private static List<string> NacionalidadesWeb()
    {
        var lista = new List<string>
        {
            "Chilena", "Argentina", "Boliviana", "Brasileña", "Colombiana", "Peruana", "Ecuatoriana", "Venezolana",
            "Uruguaya", "Paraguaya", "Mexicana", "Estadounidense", "Canadiense", "Costarricense", "Panameña",
            "Guatemalteca", "Hondureña", "Salvadoreña", "Nicaragüense", "Puertorriqueña", "Cubana", "Dominicana",
            "Española", "Portuguesa", "Italiana", "Francesa", "Alemana", "Británica", "Irlandesa", "Belga",
            "Holandesa", "Suiza", "Austriaca", "Sueca", "Noruega", "Finlandesa", "Danesa", "Polaca", "Checa",
            "Eslovaca", "Húngara", "Rumana", "Búlgara", "Griega", "Turca", "Rusa", "Ucraniana", "Croata", "Serbia",
            "Bosnia", "Eslovena", "Estonia", "Letona", "Lituana", "China", "Japonesa", "Coreana", "India", "Pakistaní",
            "Bangladesí", "Tailandesa", "Vietnamita", "Malasia", "Singapurense", "Indonesia", "Filipina", "Camboyana",
            "Laosiana", "Mongola", "Nepalí", "Srilanquesa", "Bhutanesa", "Emiratí", "Qatarí", "Kuwaití", "Bahrainí",
            "Saudí", "Israelí", "Libanesa", "Jordana", "Iraní", "Egipcia", "Marroquí", "Argelina", "Tunecina", "Libia",
            "Sudafricana", "Nigeriana", "Keniana", "Etíope", "Ghanesa", "Tanzana", "Ugandesa", "Camerunesa", "Congoleña",
            "Senegalesa", "Angoleña", "Mozambiqueña", "Zimbabuense", "Australiana", "Neozelandesa", "Otro"
        };
        // The comparison is ordinal and ignores case, so accented letters sort by code point
        // rather than by Spanish collation. The placeholder is inserted only after sorting, so it
        // always stays at index 0.
        lista.Sort((a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
        lista.Insert(0, SinNacionalidad);
        return lista;
    }

    /// <summary>
    /// Carga cargos, estados de postulación y comunas activas para los combos de la ficha del trabajador.
    /// </summary>
    private void CargarCatalogosRrhh()
    {
        // A single connection serves all three catalog queries and is disposed when the method
        // returns.
        using var cx = Db.Open();

        // The master lists are cleared and reloaded, so calling this again after a save or delete
        // shows the current database state. Soft-deleted rows (borrado = 1) are left out.
        _cargosTodos.Clear();
        foreach (var r in Db.Query(cx, "SELECT id, nombre, activo FROM cargos WHERE borrado = 0 ORDER BY id"))
            _cargosTodos.Add(FilaCatalogo(r, GuardarActivoCargo));
        // Cargos come from the database by id and are then re-sorted by name with Chilean Spanish
        // culture rules, ignoring case. Estados below rely on the SQL ORDER BY nombre instead.
        _cargosTodos.Sort((a, b) => string.Compare(a.Nombre, b.Nombre, CultureInfo.GetCultureInfo("es-CL"), CompareOptions.IgnoreCase));

        _estadosTodos.Clear();
        foreach (var r in Db.Query(cx, "SELECT id, nombre, activo FROM estado_postulacion WHERE borrado = 0 ORDER BY nombre"))
            _estadosTodos.Add(FilaCatalogo(r, GuardarActivoEstado));
        // Both visible grids are rebuilt from the refreshed master lists, keeping whatever filter
        // text is currently typed.
        FiltrarCargos();
        FiltrarEstados();

        // Only active, non-deleted comunas are offered. A saved person whose comuna was later
        // deactivated still keeps that text in PerComuna, even though the combo no longer lists
        // it.
        ComunasCombo.Clear();
        ComunasCombo.Add(SinComuna);
        foreach (var r in Db.Query(cx, "SELECT comuna FROM comunas WHERE activo = 1 AND borrado = 0 ORDER BY comuna"))
            ComunasCombo.Add((string)r["comuna"]);

        // Rebuilt last because it reads _cargosTodos and _estadosTodos, which were just reloaded
        // above.
        RefrescarCombosCatalogo();
    }

    /// <summary>
    /// Personal is the filtered view bound to the grid; _personalTodos holds every row read by
    /// CargarPersonal.
    /// </summary>
    public ObservableCollection<PersonalRow> Personal { get; } = new();
    private readonly List<PersonalRow> _personalTodos = new();
    [ObservableProperty] private string _filtroPersonal = "";
    [ObservableProperty] private PersonalRow? _personalSel;
    [ObservableProperty] private bool _modalPersonalAbierto;

    public ObservableCollection<CatalogoRow> Cargos { get; } = new();
    public ObservableCollection<CatalogoRow> EstadosPostulacion { get; } = new();
    public ObservableCollection<ComboItem> EstadosPostulacionCombo { get; } = new();

    /// <summary>
    /// Runs only when the selected object actually changes. Reselecting the same row does not reach
    /// this method, which is why EditarPersonal also calls CargarFichaPersonal directly.
    /// </summary>
    partial void OnPersonalSelChanged(PersonalRow? value)
    {
        if (value is null) return; // la selección la borra el botón "Nueva persona", no hay fila que cargar
        CargarFichaPersonal(value);
    }

    partial void OnFiltroPersonalChanged(string value) => FiltrarPersonal();

    /// <summary>
    /// Copies a grid row into the Per* form fields. Empty text columns are replaced by the combo
    /// placeholders, so every combo shows a valid entry.
    /// </summary>
    private void CargarFichaPersonal(PersonalRow value)
    {
        PerId = value.Id;
        PerRut = value.Rut;
        PerNombres = value.Nombres;
        PerApellidos = value.Apellidos;
        PerNacionalidad = value.Nacionalidad.Length > 0 ? value.Nacionalidad : SinNacionalidad;
        PerDireccion = value.Direccion;
        PerEmail = value.Email;
        PerFono = value.Fono;
        // If the person has no mobile number, the older telefono column is shown instead.
        // PersonalGuardar later writes telefono from movil, or from fono when movil is empty.
        PerMovil = value.Movil.Length > 0 ? value.Movil : value.Telefono;
        // Birth dates are stored as "yyyy-MM-dd" text. An empty or malformed value, such as
        // "2001-13-40", leaves the date picker empty.
        PerFechaNac = DateTime.TryParseExact(value.FechaNac, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fn) ? fn : null;
        // Invariant format with at most two decimals. For example, 12.5 is shown as "12.5" and 10
        // is shown as "10".
        PerComision = value.Comision.ToString("0.##", CultureInfo.InvariantCulture);
        PerComuna = value.Comuna.Length > 0 ? value.Comuna : SinComuna;
        PerCargo = value.Cargo.Length > 0 ? value.Cargo : SinCargo;
        // A null status id becomes 0, which matches the "(Seleccione estado)" item. An id that is
        // not in the combo, such as a soft-deleted status, also falls back to that first item.
        PerEstadoPostulacion = EstadosPostulacionCombo.FirstOrDefault(x => x.Id == (value.EstadoPostulacionId ?? 0)) ?? EstadosPostulacionCombo.FirstOrDefault();
        // Only "N" and "F" are recognized directly. Any other stored value, including "M", selects
        // the M radio button.
        PerSexoN = value.Sexo == "N"; PerSexoF = value.Sexo == "F"; PerSexoM = !PerSexoN && !PerSexoF;
        PerVendedor = value.Vendedor;
        PerActivo = value.Activo;
        PerPlanta = value.Planta;
        PerFotoBase64 = value.FotoBase64;
        PerEstadoMsg = "";
    }

    /// <summary>Abre el modal vacío para agregar una persona (trabajadora/o o postulante).</summary>
    [RelayCommand]
    private void PersonalNuevo()
    {
        // The selection is cleared first; with a null value, OnPersonalSelChanged returns early
        // and does not reload the previous person into the form.
        PersonalSel = null;
        PerId = 0;
        PerRut = PerNombres = PerApellidos = PerDireccion = PerEmail = PerFono = PerMovil = "";
        PerNacionalidad = SinNacionalidad;
        PerFechaNac = null;
        PerComision = "0";
        PerComuna = SinComuna;
        PerCargo = SinCargo;
        PerEstadoPostulacion = EstadosPostulacionCombo.FirstOrDefault();
        PerSexoN = true; PerSexoM = false; PerSexoF = false;
        PerVendedor = false;
        PerActivo = true;
        PerEstadoMsg = "";
        PerPlanta = false; PerFotoBase64 = "";
        ModalPersonalAbierto = true;
    }

    [RelayCommand] private void CerrarModalPersonal() => ModalPersonalAbierto = false;

    /// <summary>Pestaña secundaria de Recursos Humanos.</summary>
    [ObservableProperty] private int _pestaniaRrhh;
    /// <summary>
    /// Zero means the form describes a new person. PersonalGuardar then inserts and replaces this
    /// value with the new row id.
    /// </summary>
    [ObservableProperty] private long _perId;         // id de personal en edición (0 = nuevo)
    [ObservableProperty] private string _perRut = "";
    [ObservableProperty] private string _perNombres = "", _perApellidos = "";
    [ObservableProperty] private string _perNacionalidad = "";
    [ObservableProperty] private string _perDireccion = "";
    [ObservableProperty] private string _perEmail = "";
    [ObservableProperty] private string _perFono = "", _perMovil = "";
    [ObservableProperty] private DateTime? _perFechaNac;
    [ObservableProperty] private string _perComision = "0";
    [ObservableProperty] private string _perComuna = "";
    [ObservableProperty] private string _perCargo = "";
    [ObservableProperty] private ComboItem? _perEstadoPostulacion;
    [ObservableProperty] private bool _perSexoN = true;
    [ObservableProperty] private bool _perSexoM;
    [ObservableProperty] private bool _perSexoF;
    [ObservableProperty] private bool _perVendedor;
    [ObservableProperty] private bool _perActivo = true;
    /// <summary>Figura en la planta de fabricación: al guardar se sincroniza su registro de operario.</summary>
    [ObservableProperty] private bool _perPlanta;
    /// <summary>Foto reducida y comprimida en base64, junto a la propia persona en <c>personal.foto_base64</c>.</summary>
    [ObservableProperty] private string _perFotoBase64 = "";
    [ObservableProperty] private Bitmap? _perFoto;
    [ObservableProperty] private string _perEstadoMsg = "";
    [ObservableProperty] private bool _perEsError;

    public string PerIniciales => PersonalPlanta.Iniciales($"{PerNombres} {PerApellidos}");
    public bool PerTieneFoto => PerFotoBase64.Length > 0;

    /// <summary>
    /// PuedeVerContrato depends on PerId, so a change to PerId, including the one after the first
    /// insert, refreshes the "Ver contrato" button.
    /// </summary>
    partial void OnPerIdChanged(long value) => OnPropertyChanged(nameof(PuedeVerContrato));
    partial void OnPerNombresChanged(string value) => OnPropertyChanged(nameof(PerIniciales));
    partial void OnPerApellidosChanged(string value) => OnPropertyChanged(nameof(PerIniciales));

    /// <summary>
    /// Every time the base64 text changes, the preview bitmap is rebuilt through
    /// PersonalPlanta.BitmapDe, and PerTieneFoto is re-announced for the placeholder and initials
    /// view.
    /// </summary>
    partial void OnPerFotoBase64Changed(string value)
    {
        PerFoto = PersonalPlanta.BitmapDe(value);
        OnPropertyChanged(nameof(PerTieneFoto));
    }

    [RelayCommand]
    private async Task ElegirFotoPersonal()
    {
        // A cancelled dialog returns a null or empty path and leaves the current photo untouched.
        var ruta = await Plataforma.ElegirArchivo("Foto de la persona", "jpg,jpeg,png,webp,heic");
        if (string.IsNullOrEmpty(ruta)) return;
        // A null result from ComprimirFoto is treated as an unreadable image. The photo only
        // reaches the database when PersonalGuardar runs.
        var base64 = PersonalPlanta.ComprimirFoto(ruta);
        if (base64 is null) { PerEsError = true; PerEstadoMsg = "Ese archivo no es una imagen que se pueda leer (usa JPG o PNG)."; return; }
        PerFotoBase64 = base64;
        PerEsError = false;
        PerEstadoMsg = "Foto lista: se guarda con «Guardar».";
    }

    /// <summary>
    /// Clearing the text removes the preview through OnPerFotoBase64Changed. The stored photo is
    /// only blanked when the person is saved.
    /// </summary>
    [RelayCommand] private void QuitarFotoPersonal() => PerFotoBase64 = "";

    /// <summary>"Ver contrato": abre el contrato del trabajador en edición; solo tiene sentido para alguien ya guardado.</summary>
    public ContratosViewModel Contratos { get; } = new();
    public PostulantesViewModel Postulantes { get; }

    /// <summary>
    /// A contract can only be opened for a person who already has a database id.
    /// </summary>
    public bool PuedeVerContrato => PerId > 0;

    [RelayCommand]
    private void VerContrato() => Contratos.AbrirContrato(PerId, $"{PerNombres} {PerApellidos}".Trim());

    /// <summary>Activa o desactiva un trabajador del listado directo, sin entrar a la ficha (como el toggle de la grilla web).</summary>
    public void AlternarActivoPersonal(PersonalRow fila)
    {
        // Writes the opposite of the row's current flag directly to the database. The row object
        // itself is not changed, and the reload below replaces it.
        using var cx = Db.Open();
        Db.Execute(cx, "UPDATE personal SET activo = $a WHERE id = $id",
            ("$a", fila.Activo ? 0 : 1), ("$id", fila.Id));
        // Only people marked as planta have their operator record synchronized. The new active
        // state, !fila.Activo, is passed along.
        if (fila.Planta) PersonalPlanta.SincronizarOperario(cx, fila.Id, fila.NombreCompleto, true, !fila.Activo);
        // All three reloads are needed: the grid shows the flag, PersonalCombo lists only active
        // personnel, and user names come from the personal table.
        CargarPersonal();
        CargarCombos();
        CargarUsuarios();
    }

    [RelayCommand]
    private void PersonalGuardar()
    {
        // The error flag is raised before validation, so every early return shows its message as
        // an error. The flag is cleared only after a successful write.
        PerEsError = true;
        if (PerRut.Trim().Length == 0) { PerEstadoMsg = "RUT es obligatorio."; return; }
        var comision = 0.0;
        // Commas are accepted as the decimal mark, so "12,5" parses as 12.5. An empty field stays
        // 0. Anything unparseable, negative or above 100 is rejected.
        if (PerComision.Trim().Length > 0 && (!double.TryParse(PerComision.Trim().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out comision)
            || comision < 0 || comision > 100)) { PerEstadoMsg = "Comisión no válida (0 a 100)."; return; }

        var nacionalidad = PerNacionalidad == SinNacionalidad ? "" : PerNacionalidad.Trim();
        var comuna = PerComuna == SinComuna ? "" : PerComuna.Trim();
        var cargo = PerCargo == SinCargo ? "" : PerCargo.Trim();
        // The radio buttons become one letter, and N is the default when neither M nor F is
        // selected.
        var sexo = PerSexoM ? "M" : PerSexoF ? "F" : "N";
        var fechaNac = PerFechaNac?.ToString("yyyy-MM-dd");
        // The placeholder item has id 0 and is saved as NULL rather than as status 0.
        long? estado = PerEstadoPostulacion is { Id: > 0 } ep ? ep.Id : null;
        var movil = PerMovil.Trim();
        var fono = PerFono.Trim();
        var telefono = movil.Length > 0 ? movil : fono;
        // One parameter array serves both the INSERT and the UPDATE below. Optional values such as
        // the birth date and status go in as null when empty.
        var p = new[] {
            ("$r", (object)PerRut.Trim()), ("$n", PerNombres.Trim()), ("$a", PerApellidos.Trim()), ("$c", cargo),
            ("$t", telefono), ("$e", PerEmail.Trim()), ("$com", comision),
            ("$v", PerVendedor ? 1 : 0), ("$act", PerActivo ? 1 : 0),
            ("$nac", nacionalidad), ("$dir", PerDireccion.Trim()), ("$fo", fono), ("$mo", movil),
            ("$fn", fechaNac), ("$comu", comuna), ("$sx", sexo), ("$ep", estado),
            ("$id", PerId), ("$pl", PerPlanta ? 1 : 0), ("$fo64", PerFotoBase64)
        };
        using var cx = Db.Open();
        if (PerId == 0)
        {
            Db.Execute(cx, """
                INSERT INTO personal (rut, nombres, apellidos, cargo, telefono, email, comision, vendedor, activo,
                                                   nacionalidad, direccion, fono, movil, fecha_nac, comuna, sexo, estado_postulacion_id, planta, foto_base64)
                             VALUES ($r,$n,$a,$c,$t,$e,$com,$v,$act,$nac,$dir,$fo,$mo,$fn,$comu,$sx,$ep,$pl,$fo64)
                """, p);
            // The form switches to edit mode right after the insert, so the operator sync below
            // uses the real id.
            PerId = Db.LastInsertId(cx);
        }
        else
        {
            Db.Execute(cx, """
                UPDATE personal SET rut=$r, nombres=$n, apellidos=$a, cargo=$c, telefono=$t, email=$e,
                             comision=$com, vendedor=$v, activo=$act, nacionalidad=$nac, direccion=$dir, fono=$fo,
                             movil=$mo, fecha_nac=$fn, comuna=$comu, sexo=$sx, estado_postulacion_id=$ep, planta=$pl, foto_base64=$fo64 WHERE id=$id
                """, p);
        }
        // The sync runs whenever the factory module is on, even when PerPlanta is false, so
        // clearing the flag also reaches the operator record. Without the factory module, it runs
        // only for people marked as planta.
        if (VerPlanta || PerPlanta)
            PersonalPlanta.SincronizarOperario(cx, PerId, $"{PerNombres.Trim()} {PerApellidos.Trim()}".Trim(), PerPlanta, PerActivo);
        PerEsError = false;
        PerEstadoMsg = "Guardado correctamente";
        // The modal closes before the lists reload, and PerEstadoMsg keeps the success text for
        // the page.
        ModalPersonalAbierto = false;

        CargarPersonal();
        CargarCombos();
        CargarUsuarios();
    }

    [ObservableProperty] private string _filtroEstados = "";
    [ObservableProperty] private string _estadoNombre = "";
    [ObservableProperty] private bool _modalEstadoAbierto;

    partial void OnFiltroEstadosChanged(string value) => FiltrarEstados();

    /// <summary>
    /// Rebuilds the visible status grid from _estadosTodos with a case-insensitive substring match.
    /// Blank filter text shows every non-deleted status.
    /// </summary>
    private void FiltrarEstados()
    {
        var f = FiltroEstados.Trim();
        EstadosPostulacion.Clear();
        foreach (var e in _estadosTodos)
            if (f.Length == 0 || e.Nombre.Contains(f, StringComparison.OrdinalIgnoreCase)) EstadosPostulacion.Add(e);
    }

    [RelayCommand]
    private void EstadoNuevo()
    {
        EstadoNombre = "";
        CatalogoMsg = "";
        ModalEstadoAbierto = true;
    }

    [RelayCommand] private void CerrarModalEstado() => ModalEstadoAbierto = false;

    /// <summary>
    /// This form can only create statuses, always as active. There is no duplicate-name check, and
    /// the catalog reload shows the new row.
    /// </summary>
    [RelayCommand]
    private void EstadoGuardar()
    {
        CatalogoEsError = true;
        var nombre = EstadoNombre.Trim();
        if (nombre.Length == 0) { CatalogoMsg = "El nombre del estado es obligatorio."; return; }
        using var cx = Db.Open();
        Db.Execute(cx, "INSERT INTO estado_postulacion (nombre, activo) VALUES ($n, 1)", ("$n", nombre));
        CatalogoEsError = false;
        CatalogoMsg = "Estado creado correctamente";
        ModalEstadoAbierto = false;
        CargarCatalogosRrhh();
    }

    /// <summary>
    /// Attached by FilaCatalogo as the status row's toggle callback, so the row already holds the
    /// new Activo value. Only the combos are refreshed, because the grid row is the same object.
    /// </summary>
    private void GuardarActivoEstado(CatalogoRow fila)
    {
        using var cx = Db.Open();
        Db.Execute(cx, "UPDATE estado_postulacion SET activo = $a, updated_at = datetime('now','localtime') WHERE id = $id",
            ("$a", fila.Activo ? 1 : 0), ("$id", fila.Id));
        CatalogoEsError = false;
        CatalogoMsg = $"Estado \"{fila.Nombre}\" {(fila.Activo ? "activado" : "desactivado")}.";
        RefrescarCombosCatalogo();
    }

    // ================================================================ catálogo de cargos (RRHH)

    private readonly List<CatalogoRow> _cargosTodos = new();
    [ObservableProperty] private string _filtroCargos = "";
    [ObservableProperty] private long _cargoId;
    [ObservableProperty] private string _cargoNombre = "";
    [ObservableProperty] private bool _modalCargoAbierto;
    /// <summary>
    /// Id of the cargo waiting for a second trash click. Zero means no deletion is pending.
    /// </summary>
    private long _cargoEliminarPendiente;

    partial void OnFiltroCargosChanged(string value) => FiltrarCargos();

    /// <summary>
    /// Same filtering as FiltrarEstados, applied to the cargo catalog.
    /// </summary>
    private void FiltrarCargos()
    {
        var f = FiltroCargos.Trim();
        Cargos.Clear();
        foreach (var c in _cargosTodos)
            if (f.Length == 0 || c.Nombre.Contains(f, StringComparison.OrdinalIgnoreCase)) Cargos.Add(c);
    }

    [RelayCommand]
    private void CargoNuevo()
    {
        CargoId = 0;
        CargoNombre = "";
        CatalogoMsg = "";
        ModalCargoAbierto = true;
    }

    /// <summary>Abre el mismo modal de cargo para editar el seleccionado.</summary>
    public void EditarCargo(CatalogoRow fila)
    {
        CargoId = fila.Id;
        CargoNombre = fila.Nombre;
        CatalogoMsg = "";
        ModalCargoAbierto = true;
    }

    [RelayCommand] private void CerrarModalCargo() => ModalCargoAbierto = false;

    /// <summary>
    /// CargoId 0 inserts an active cargo; any other value renames that cargo. Renaming does not
    /// touch personal.cargo, which stores the name as text.
    /// </summary>
    [RelayCommand]
    private void CargoGuardar()
    {
        CatalogoEsError = true;
        var nombre = CargoNombre.Trim();
        if (nombre.Length == 0) { CatalogoMsg = "El nombre del cargo es obligatorio."; return; }
        using var cx = Db.Open();
        if (CargoId == 0)
            Db.Execute(cx, "INSERT INTO cargos (nombre, activo) VALUES ($n, 1)", ("$n", nombre));
        else
            Db.Execute(cx, "UPDATE cargos SET nombre = $n WHERE id = $id", ("$n", nombre), ("$id", CargoId));
        CatalogoEsError = false;
        CatalogoMsg = "Cargo guardado correctamente";
        ModalCargoAbierto = false;
        CargarCatalogosRrhh();
    }

    /// <summary>
    /// Receives the row after its Activo flag has changed. Refreshing CargosCombo adds or removes
    /// the cargo from the personnel form, because that combo lists only active cargos.
    /// </summary>
    private void GuardarActivoCargo(CatalogoRow fila)
    {
        using var cx = Db.Open();
        Db.Execute(cx, "UPDATE cargos SET activo = $a WHERE id = $id",
            ("$a", fila.Activo ? 1 : 0), ("$id", fila.Id));
        CatalogoEsError = false;
        CatalogoMsg = $"Cargo \"{fila.Nombre}\" {(fila.Activo ? "activado" : "desactivado")}.";
        RefrescarCombosCatalogo();
    }

    /// <summary>Activa o desactiva un cargo del listado directo (igual que el toggle de la grilla web).</summary>
    public void AlternarActivoCargo(CatalogoRow fila) => fila.Activo = !fila.Activo;

    /// <summary>La papelera no borra al toque: la primera pulsación deja el cargo marcado para eliminar y pide la confirmación en pantalla.</summary>
    public void EliminarCargo(CatalogoRow fila)
    {
        // A first click, or a click on a different cargo than the pending one, only arms the
        // deletion and asks for confirmation. Only a second click on the same row deletes it.
        if (_cargoEliminarPendiente != fila.Id)
        {
            _cargoEliminarPendiente = fila.Id;
            CatalogoEsError = true;
            CatalogoMsg = $"¿Eliminar {fila.Nombre}? Esta acción no se puede deshacer. Vuelve a pulsar la papelera para confirmar.";
            return;
        }
        _cargoEliminarPendiente = 0;
        using var cx = Db.Open();
        // This is a soft delete: the row stays in the table with borrado = 1 and is left out of
        // the catalog query from then on.
        Db.Execute(cx, "UPDATE cargos SET borrado = 1 WHERE id = $id", ("$id", fila.Id));
        CatalogoEsError = false;
        CatalogoMsg = "Cargo eliminado.";
        CargarCatalogosRrhh();
    }

    /// <summary>
    /// Both combos are rebuilt from the master lists. Inactive cargos are dropped, but inactive
    /// statuses stay with an "(inactivo)" suffix, so a person already holding one still shows it.
    /// </summary>
    private void RefrescarCombosCatalogo()
    {
        CargosCombo.Clear();
        CargosCombo.Add(SinCargo);
        foreach (var c in _cargosTodos.Where(c => c.Activo))
            CargosCombo.Add(c.Nombre);

        EstadosPostulacionCombo.Clear();
        // The placeholder uses id 0, which PersonalGuardar saves as NULL and CargarFichaPersonal
        // maps NULL back to.
        EstadosPostulacionCombo.Add(new ComboItem(0, SinEstado));
        foreach (var e in _estadosTodos)
            EstadosPostulacionCombo.Add(new ComboItem(e.Id, e.Activo ? e.Nombre : e.Nombre + " (inactivo)"));
    }

    /// <summary>Opción vacía del combo de estado de postulación.</summary>
    private const string SinEstado = "(Seleccione estado)";

    private void CargarCombos()
    {
        using var cx = Db.Open();

        // Roles is sorted by name for the user form, while RolesPermisos keeps id order for the
        // permissions tab.
        Roles.Clear();
        RolesPermisos.Clear();
        foreach (var r in Db.Query(cx, "SELECT id, nombre FROM roles WHERE borrado = 0 ORDER BY nombre"))
            Roles.Add(new ComboItem((long)r["id"], (string)r["nombre"]));

        foreach (var r in Db.Query(cx, "SELECT id, nombre FROM roles WHERE borrado = 0 ORDER BY id"))
            RolesPermisos.Add(new ComboItem((long)r["id"], (string)r["nombre"]));

        PersonalCombo.Clear();
        // Id 0 is the "not linked" entry. UsuarioGuardar turns it into a NULL personal_id.
        PersonalCombo.Add(new ComboItem(0, SinVincular));
        // Only active personnel can be linked. The SQL concatenation can leave a stray space when
        // a part is empty, which Trim removes.
        foreach (var r in Db.Query(cx, "SELECT id, nombres || ' ' || apellidos AS nom FROM personal WHERE activo = 1 ORDER BY nom"))
            PersonalCombo.Add(new ComboItem((long)r["id"], ((string)r["nom"]).Trim()));

        SucursalesCheck.Clear();
        // Deleted or inactive branches get no checkbox. IFNULL treats a NULL borrado as not
        // deleted.
        foreach (var r in Db.Query(cx, "SELECT id, nombre FROM sucursales WHERE activo = 1 AND IFNULL(borrado, 0) = 0 ORDER BY nombre"))
            SucursalesCheck.Add(new SucursalCheck { Id = (long)r["id"], Nombre = (string)r["nombre"] });
    }

    // ==================================================================== usuarios

    public ObservableCollection<UsuarioRow> Usuarios { get; } = new();
    /// <summary>
    /// Holds every non-deleted account. Usuarios is the filtered view bound to the grid.
    /// </summary>
    private readonly List<UsuarioRow> _usuariosTodos = new();
    public ObservableCollection<ComboItem> Roles { get; } = new();
    public ObservableCollection<ComboItem> RolesPermisos { get; } = new();
    public ObservableCollection<ComboItem> PersonalCombo { get; } = new();
    public ObservableCollection<SucursalCheck> SucursalesCheck { get; } = new();
    private const string SinVincular = "— Sin vincular —";

    [ObservableProperty] private string _filtroUsuarios = "";
    [ObservableProperty] private UsuarioRow? _usuarioSel;
    [ObservableProperty] private long _usuId;                 // id en edición (0 = nuevo)
    [ObservableProperty] private string _usuRut = "";
    [ObservableProperty] private string _usuUsuario = "";
    [ObservableProperty] private string _usuClave = "";
    [ObservableProperty] private string _usuClave2 = "";
    [ObservableProperty] private ComboItem? _usuRol;
    [ObservableProperty] private ComboItem? _usuPersonal;
    [ObservableProperty] private string _usuRecoveryEmail = "";
    /// <summary>
    /// Comma-separated branch ids, or "*" for all branches. It is rewritten from the checkboxes
    /// when the form is saved.
    /// </summary>
    [ObservableProperty] private string _usuSucursales = "*";
    [ObservableProperty] private bool _usuActivo = true;
    [ObservableProperty] private string _usuEstadoMsg = "";
    [ObservableProperty] private bool _usuEsError;
    [ObservableProperty] private bool _usuRutNoRegistrado;
    [ObservableProperty] private string _usuNombrePersonal = "";
    [ObservableProperty] private bool _modalUsuarioAbierto;

    /// <summary>
    /// Raised while code fills the user form, so OnUsuRutChanged does not start a personnel lookup
    /// in the middle of loading.
    /// </summary>
    private bool _cargandoUsuario;

    partial void OnFiltroUsuariosChanged(string value) => FiltrarUsuarios();
    /// <summary>
    /// Switching to another user cancels a pending delete confirmation and re-evaluates whether the
    /// delete button applies.
    /// </summary>
    partial void OnUsuIdChanged(long value) { UsuConfirmandoEliminar = false; OnPropertyChanged(nameof(UsuPuedeEliminar)); }

    public string UsuTextoEliminar => UsuConfirmandoEliminar ? "Confirmar eliminación" : "Eliminar usuario";

    /// <summary>No se puede eliminar el usuario con el que se inició la sesión.</summary>
    public bool UsuPuedeEliminar => UsuId != 0 && UsuId != Services.Session.UserId;

    /// <summary>La primera pulsación pide confirmación; el borrado real es la marca <c>borrado = 1</c>.</summary>
    [ObservableProperty] private bool _usuConfirmandoEliminar;
    partial void OnUsuConfirmandoEliminarChanged(bool value) => OnPropertyChanged(nameof(UsuTextoEliminar));

    [RelayCommand]
    private void UsuarioEliminar()
    {
        UsuEsError = true;
        // Both guards run before confirmation is requested, so a blocked deletion never reaches
        // the second click.
        if (!UsuPuedeEliminar) { UsuEstadoMsg = "No puedes eliminar tu propio usuario mientras lo usas."; return; }
        using var cx = Db.Open();
        // Counts the other active, non-deleted administrators. If this account is an administrator
        // and that count is zero, deletion is blocked.
        var queda = Db.Scalar<long>(cx, "SELECT COUNT(*) FROM usuarios WHERE role_id = 1 AND estado = 'Activo' AND borrado = 0 AND id <> $id",
            ("$id", UsuId));
        if (Db.Scalar<long>(cx, "SELECT COUNT(*) FROM usuarios WHERE id = $id AND role_id = 1", ("$id", UsuId)) > 0 && queda == 0)
        { UsuEstadoMsg = "Es el último administrador: crea otro antes de eliminarlo."; return; }
        if (!UsuConfirmandoEliminar)
        {
            UsuConfirmandoEliminar = true;
            UsuEstadoMsg = "Se eliminarán la cuenta «" + UsuUsuario + "», su RUT, su correo y su clave. Toca «Confirmar eliminación».";
            return;
        }
        var nombre = UsuUsuario;
        // The row is kept but blanked. The identifying data is wiped, and the password is replaced
        // by a hash of a random GUID, so the old password no longer works. The username is kept,
        // and the duplicate check in UsuarioGuardar counts every row, so that name stays taken.
        Db.Execute(cx, "UPDATE usuarios SET borrado = 1, estado = 'Inactivo', rut = '', recovery_email = '', " +
                       "nombre_completo = '', debe_cambiar_clave = 1, password = $p WHERE id = $id",
            ("$p", BCrypt.Net.BCrypt.HashPassword(Guid.NewGuid().ToString("N"))), ("$id", UsuId));
        UsuConfirmandoEliminar = false;
        // Closing the modal clears UsuEstadoMsg, so the final message is written afterwards.
        CerrarModalUsuario();
        CargarUsuarios();
        UsuEsError = false;
        UsuEstadoMsg = "Usuario «" + nombre + "» eliminado.";
    }

    private void CargarPersonal()
    {
        using var cx = Db.Open();
        _personalTodos.Clear();
        // Newest people come first. Nullable text columns are replaced by empty strings, and sexo
        // defaults to "N".
        foreach (var r in Db.Query(cx, "SELECT * FROM personal ORDER BY id DESC"))
            _personalTodos.Add(new PersonalRow
            {
                Id = (long)r["id"], Rut = (string)r["rut"], Nombres = (string)r["nombres"],
                Apellidos = (string)r["apellidos"], Cargo = (string)r["cargo"],
                Comuna = (string)(r["comuna"] ?? ""),
                Telefono = (string)r["telefono"], Email = (string)r["email"],
                Nacionalidad = (string)(r["nacionalidad"] ?? ""), Direccion = (string)(r["direccion"] ?? ""), Fono = (string)(r["fono"] ?? ""),
                Movil = (string)(r["movil"] ?? ""), FechaNac = (string)(r["fecha_nac"] ?? ""), Sexo = (string)(r["sexo"] ?? "N"),
                EstadoPostulacionId = r["estado_postulacion_id"] as long?,
                Comision = Convert.ToDouble(r["comision"]), Vendedor = Convert.ToInt64(r["vendedor"]) == 1,
                Activo = Convert.ToInt64(r["activo"]) == 1,
                Planta = r.TryGetValue("planta", out var pl) && pl is not null && Convert.ToInt64(pl) == 1,
                FotoBase64 = r.TryGetValue("foto_base64", out var fotoBase64) ? Convert.ToString(fotoBase64) ?? "" : ""
            });
        FiltrarPersonal();
    }

    /// <summary>
    /// Matches the filter case-insensitively against each row's Trabajador text.
    /// </summary>
    private void FiltrarPersonal()
    {
        var f = FiltroPersonal.Trim();
        Personal.Clear();
        foreach (var p in _personalTodos)
            if (f.Length == 0 || p.Trabajador.Contains(f, StringComparison.OrdinalIgnoreCase)) Personal.Add(p);
    }

    /// <summary>Fila de catálogo (cargo o estado): al cargarse fija su estado sin repetir el guardado.</summary>
    private CatalogoRow FilaCatalogo(Dictionary<string, object?> r, Action<CatalogoRow> guardar)
    {
        // Activo is set in the initializer before any callback is attached, so loading a row does
        // not save it back. The guardar callback is attached last.
        var f = new CatalogoRow { Id = (long)r["id"], Nombre = (string)r["nombre"], Activo = Convert.ToInt64(r["activo"]) == 1 };
        f.Cargando = false;
        f.AlCambiarActivo = guardar;
        return f;
    }

    private readonly List<CatalogoRow> _estadosTodos = new();

    /// <summary>Abre la ficha de la persona de la fila en el modal.</summary>
    public void EditarPersonal(PersonalRow fila)
    {
        // Setting the selection fires OnPersonalSelChanged only for a different row. The explicit
        // load below also covers clicking the row that is already selected.
        PersonalSel = fila;
        CargarFichaPersonal(fila);
        ModalPersonalAbierto = true;
    }
    [ObservableProperty] private string _catalogoMsg = "";
    [ObservableProperty] private bool _catalogoEsError;
    [ObservableProperty] private ComboItem? _rolPermisosSel;
    [ObservableProperty] private ModuloPermisos? _moduloSel;
    [ObservableProperty] private bool _permisosEditables;
    [ObservableProperty] private string _permEstadoMsg = "";
    [ObservableProperty] private bool _permEsError;
    [ObservableProperty] private bool _pidiendoNuevoPerfil;
    [ObservableProperty] private string _nuevoPerfilNombre = "";

    private void CargarUsuarios()
    {
        using var cx = Db.Open();
        // All branches are mapped, including inactive or deleted ones, so older assignments still
        // show a name in the grid.
        var nombresSuc = Db.Query(cx, "SELECT id, nombre FROM sucursales")
            .ToDictionary(r => (long)r["id"], r => (string)r["nombre"]);
        _usuariosTodos.Clear();
        // Every non-deleted account is joined to its role. An account whose role_id has no
        // matching role row is left out by the inner join.
        foreach (var r in Db.Query(cx, """

                        SELECT u.id, u.usuario, u.rut, u.role_id, u.personal_id, u.sucursales_asignadas, u.estado, u.recovery_email,
                               r.nombre AS rol,
                               COALESCE(NULLIF(TRIM(p.nombres || ' ' || p.apellidos), ''), u.nombre_completo) AS nombre
                          FROM usuarios u
                          JOIN roles r ON r.id = u.role_id
                          LEFT JOIN personal p ON p.id = u.personal_id
                         WHERE u.borrado = 0
                         ORDER BY u.id
            """))
        {
            var sucursales = (string)r["sucursales_asignadas"];
            var fila = new UsuarioRow
            {
                Id = (long)r["id"], Usuario = (string)r["usuario"], Rut = (string)(r["rut"] ?? ""),
                NombreCompleto = (string)(r["nombre"] ?? ""), RolNombre = (string)r["rol"], RoleId = (long)r["role_id"],
                PersonalId = r["personal_id"] as long?, RecoveryEmail = (string)(r["recovery_email"] ?? ""),
                Sucursales = sucursales,
                SucursalesNombres = sucursales.Trim() == "*"
                    ? string.Join(", ", nombresSuc.Values)
                    : string.Join(", ", sucursales.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(s => long.TryParse(s, out var id) && nombresSuc.TryGetValue(id, out var n) ? n : s)),
                Estado = (string)r["estado"], Cargando = true
            };
            // The row is built with Cargando set, so this initial Activo does not trigger
            // CambiarEstadoUsuario. The callback is attached only after Cargando is cleared.
            fila.Activo = fila.Estado == "Activo";
            fila.Cargando = false;
            fila.AlCambiarActivo = CambiarEstadoUsuario;
            _usuariosTodos.Add(fila);
        }
        FiltrarUsuarios();
    }

    /// <summary>
    /// Matches the filter against the username or the RUT, case-insensitively.
    /// </summary>
    private void FiltrarUsuarios()
    {
        var f = FiltroUsuarios.Trim();
        Usuarios.Clear();
        foreach (var u in _usuariosTodos)
            if (f.Length == 0 || u.Usuario.Contains(f, StringComparison.OrdinalIgnoreCase) || u.Rut.Contains(f, StringComparison.OrdinalIgnoreCase))
                Usuarios.Add(u);
    }

    /// <summary>Toggle «Activo» de la grilla: guarda el estado, salvo que deje sin administrador activo.</summary>
    private void CambiarEstadoUsuario(UsuarioRow fila)
    {
        UsuEsError = true;
        using var cx = Db.Open();
        // Only a deactivation can leave the system without an administrator, so an activation
        // skips straight to the update.
        if (!fila.Activo)
        {
            var otrosAdmin = Db.Scalar<long>(cx, "SELECT COUNT(*) FROM usuarios WHERE role_id = 1 AND estado = 'Activo' AND id <> $id", ("$id", fila.Id));
            if (fila.RoleId == 1 && otrosAdmin == 0)
            {
                UsuEstadoMsg = "No puedes quitar el último administrador activo.";
                // The flag is reverted inside Cargando, so putting the checkbox back does not call
                // this method again.
                fila.Cargando = true;
                fila.Activo = true;
                fila.Cargando = false;
                return;
            }
        }
        Db.Execute(cx, "UPDATE usuarios SET estado = $e WHERE id = $id",
            ("$e", fila.Activo ? "Activo" : "Inactivo"), ("$id", fila.Id));
        fila.Estado = fila.Activo ? "Activo" : "Inactivo";
        // If the toggled user is open in the modal, its Activo switch is kept in step so that a
        // later save does not undo the change.
        if (UsuId == fila.Id) UsuActivo = fila.Activo;
        UsuEsError = false;
        UsuEstadoMsg = "Estado actualizado exitosamente.";
    }

    /// <summary>Marca las sucursales de la lista separada por comas; «*» las marca todas.</summary>
    private void MarcarSucursales(string csv)
    {
        // "*" marks every checkbox. Any other text is split on commas; entries that are not
        // numeric become -1 and never match a branch.
        var todas = csv.Trim() == "*";
        var ids = csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => long.TryParse(s, out var id) ? id : -1L).ToHashSet();
        foreach (var s in SucursalesCheck)
            s.Marcada = todas || ids.Contains(s.Id);
    }

    /// <summary>Usuarios: tabla + modal "Usuarios" (abre en blanco o con el usuario de la fila).</summary>
    [RelayCommand]
    private void UsuarioNuevo()
    {
        // The flag stays raised while the RUT is cleared, so no personnel lookup runs for the
        // empty value.
        _cargandoUsuario = true;
        UsuarioSel = null;
        UsuId = 0;
        UsuUsuario = ""; UsuRut = ""; UsuClave = ""; UsuClave2 = "";
        // The role with id 2 is preferred as the default. If it does not exist, the first role in
        // name order is used.
        UsuRol = Roles.FirstOrDefault(x => x.Id == 2) ?? Roles.FirstOrDefault();
        UsuPersonal = PersonalCombo.FirstOrDefault();
        UsuRecoveryEmail = "";
        UsuSucursales = "*"; MarcarSucursales("*");
        UsuActivo = true;
        UsuEstadoMsg = ""; UsuNombrePersonal = ""; UsuRutNoRegistrado = false;
        _cargandoUsuario = false;
        // UsuId may already be 0, and even a change would only notify UsuPuedeEliminar, so the
        // titles and the password hint are announced explicitly.
        OnPropertyChanged(nameof(ClaveHint)); OnPropertyChanged(nameof(UsuTituloForm)); OnPropertyChanged(nameof(UsuTextoBoton));
        ModalUsuarioAbierto = true;
    }

    public void EditarUsuario(UsuarioRow fila)
    {
        // Assigning a different row loads it through OnUsuarioSelChanged. For the row that is
        // already selected, the form is reloaded only if it currently holds another user.
        if (!ReferenceEquals(UsuarioSel, fila)) UsuarioSel = fila;
        else if (UsuId != fila.Id) OnUsuarioSelChanged(fila);

        ModalUsuarioAbierto = true;
    }

    [RelayCommand]
    private void CerrarModalUsuario()
    {
        ModalUsuarioAbierto = false;
        // Clearing the selection means the next click on the same row counts as a change and
        // reloads the form.
        UsuarioSel = null;
        UsuClave = ""; UsuClave2 = ""; UsuEstadoMsg = "";
    }

    [RelayCommand]
    private void UsuarioGuardar()
    {
        UsuEsError = true;
        // Usernames are compared and stored trimmed and in lower case, so " JPerez " is saved as
        // "jperez".
        var usuario = UsuUsuario.Trim().ToLowerInvariant();
        var rut = UsuRut.Trim();
        if (usuario.Length == 0 || rut.Length == 0) { UsuEstadoMsg = "Datos inválidos: Usuario y RUT son requeridos."; return; }
        if (usuario.Length < 3) { UsuEstadoMsg = "El nombre de usuario debe tener al menos 3 caracteres."; return; }
        if (UsuRol is null) { UsuEstadoMsg = "Selecciona un rol."; return; }
        // A new account needs both password fields filled in. When editing, two empty fields keep
        // the current password.
        if (UsuId == 0) { if (UsuClave.Length == 0 || UsuClave2.Length == 0) { UsuEstadoMsg = "La contraseña es requerida para crear un usuario."; return; } }
        // Si se escribe una clave hay que repetirla igual en las dos casillas.
        if (UsuClave.Length > 0 || UsuClave2.Length > 0) { if (UsuClave != UsuClave2) { UsuEstadoMsg = "Las contraseñas no coinciden."; return; } }
        // The length rule only applies when a password was typed. For example, "abc12" is rejected
        // and "abc123" passes.
        if (UsuClave.Length > 0 && UsuClave.Length < 6)
        { UsuEstadoMsg = UsuId == 0 ? "La clave debe tener al menos 6 caracteres." : "La clave nueva debe tener al menos 6 caracteres."; return; }

        // «Todas» = «*»: lo guardado y lo de la grilla siguen el mismo criterio.
        var marcadas = SucursalesCheck.Where(s => s.Marcada).Select(s => s.Id).ToList();
        // Both no checkbox and every checkbox are stored as "*". For example, with three branches,
        // checking all three saves "*", while checking ids 4 and 9 saves "4,9".
        var sucursales = marcadas.Count == 0 || marcadas.Count == SucursalesCheck.Count ? "*" : string.Join(",", marcadas);
        UsuSucursales = sucursales;

        using var cx = Db.Open();
        // The new form uses id 0, which matches no row, so all accounts are checked, including
        // soft-deleted ones. When editing, the account itself is excluded.
        if (Db.Scalar<long>(cx, "SELECT COUNT(*) FROM usuarios WHERE usuario = $u AND id <> $id", ("$u", usuario), ("$id", UsuId)) > 0)
        { UsuEstadoMsg = $"Ya existe un usuario \"{usuario}\"."; return; }

        if (UsuId != 0)
        {
            // True when no other active administrator exists. Combined with the checks below, an
            // account that is currently an administrator cannot lose its role or be deactivated if
            // it is the last active one.
            var sigueAdmin = Db.Scalar<long>(cx, "SELECT COUNT(*) FROM usuarios WHERE role_id = 1 AND estado = 'Activo' AND id <> $id", ("$id", UsuId)) == 0;
            var nuevoActivo = UsuRol.Id == 1 && UsuActivo;
            if (Db.Scalar<long>(cx, "SELECT COUNT(*) FROM usuarios WHERE id = $id AND role_id = 1", ("$id", UsuId)) > 0 && sigueAdmin && !nuevoActivo)
            { UsuEstadoMsg = "No puedes quitar el último administrador activo."; return; }
        }
        // The "not linked" entry (id 0) is saved as NULL.
        long? personalId = UsuPersonal is { Id: not 0 } ? UsuPersonal.Id : null;
        // A linked account takes its name from the combo entry. An unlinked one keeps the name
        // found by the RUT lookup, or an empty string.
        var nombre = personalId.HasValue ? PersonalCombo.First(x => x.Id == personalId).Nombre : UsuNombrePersonal;

        if (UsuId == 0)
        {
            // New accounts are always created with debe_cambiar_clave = 1.
            Db.Execute(cx, """
                INSERT INTO usuarios (usuario, rut, password, nombre_completo, estado, role_id, personal_id,
                                                   sucursales_asignadas, recovery_email, debe_cambiar_clave)
                             VALUES ($u, $rut, $p, $n, $e, $r, $per, $s, $re, 1)
                """,
                ("$u", usuario), ("$rut", rut), ("$p", BCrypt.Net.BCrypt.HashPassword(UsuClave)),
                ("$n", nombre), ("$e", UsuActivo ? "Activo" : "Inactivo"), ("$r", UsuRol.Id), ("$per", personalId),
                ("$s", sucursales), ("$re", UsuRecoveryEmail.Trim()));
            UsuId = Db.LastInsertId(cx);
            UsuEstadoMsg = "Usuario creado exitosamente.";
        }
        else
        {
            Db.Execute(cx, """
                UPDATE usuarios SET usuario=$u, rut=$rut, nombre_completo=$n, estado=$e,
                             role_id=$r, personal_id=$per, sucursales_asignadas=$s, recovery_email=$re WHERE id=$id
                """,
                ("$u", usuario), ("$rut", rut), ("$n", nombre), ("$e", UsuActivo ? "Activo" : "Inactivo"),
                ("$r", UsuRol.Id), ("$per", personalId), ("$s", sucursales), ("$re", UsuRecoveryEmail.Trim()),
                ("$id", UsuId));
            // Clave nueva: se fuerza el cambio en el siguiente inicio (salvo que el propio admin se cambie la suya).
            if (UsuClave.Length > 0)
                Db.Execute(cx, "UPDATE usuarios SET password = $p, debe_cambiar_clave = CASE WHEN id = $yo THEN 0 ELSE 1 END WHERE id = $id",
                    ("$yo", Session.UserId), ("$p", BCrypt.Net.BCrypt.HashPassword(UsuClave)), ("$id", UsuId));
            UsuEstadoMsg = "Usuario actualizado exitosamente.";
        }
        UsuEsError = false;
        // Both password fields are cleared after saving, so the plain text does not stay in the
        // form.
        UsuClave = ""; UsuClave2 = "";
        CargarUsuarios();
        OnPropertyChanged(nameof(ClaveHint)); OnPropertyChanged(nameof(UsuTituloForm)); OnPropertyChanged(nameof(UsuTextoBoton));
        ModalUsuarioAbierto = false;
    }

    // ==================================================================== permisos por rol

    public ObservableCollection<ModuloPermisos> Modulos { get; } = new();
    public ObservableCollection<GrupoPermisos> Grupos { get; } = new();

    public string UsuTituloForm => UsuId == 0 ? "Usuarios" : "Editar Usuario";
    public string UsuTextoBoton => UsuId == 0 ? "Grabar Usuario" : "Actualizar Usuario";
    /// <summary>
    /// These three texts depend on UsuId, and the code that changes UsuId announces them
    /// explicitly.
    /// </summary>
    public string ClaveHint => UsuId == 0 ? "Contraseña (obligatoria)" : "Contraseña (vacío = mantener la actual)";

    /// <summary>
    /// While this is raised, the AlCambiar* handlers return at once. This lets code set groups and
    /// modules without each change saving again.
    /// </summary>
    private bool _aplicandoPermisos; // guarda contra los eventos en cascada mientras la matriz se fija por código

    partial void OnUsuarioSelChanged(UsuarioRow? value)
    {
        // A null selection, coming from UsuarioNuevo or CerrarModalUsuario, leaves the form as
        // those methods set it.
        if (value is null) return;
        _cargandoUsuario = true;
        UsuId = value.Id;
        UsuUsuario = value.Usuario;
        UsuRut = value.Rut;
        UsuClave = ""; UsuClave2 = "";
        UsuRol = Roles.FirstOrDefault(x => x.Id == value.RoleId);
        // An unlinked account (null id) selects the "not linked" entry. A link to an inactive
        // person finds no entry, and UsuPersonal becomes null.
        UsuPersonal = PersonalCombo.FirstOrDefault(x => x.Id == (value.PersonalId ?? 0));
        UsuRecoveryEmail = value.RecoveryEmail;
        UsuSucursales = value.Sucursales;
        MarcarSucursales(value.Sucursales);
        UsuActivo = value.Estado == "Activo";
        UsuEstadoMsg = "";
        _cargandoUsuario = false;
        // With vincular false, only the found name is shown; the saved link is not replaced by the
        // RUT match.
        BuscarPersonalPorRut(false); // el guardado ya trae el vínculo; no lo piso
        OnPropertyChanged(nameof(ClaveHint)); OnPropertyChanged(nameof(UsuTituloForm)); OnPropertyChanged(nameof(UsuTextoBoton));
    }

    partial void OnUsuRutChanged(string value)
    {
        // Skipped while code fills the form, so that only typing in the RUT field links personnel
        // automatically.
        if (_cargandoUsuario) return;
        BuscarPersonalPorRut(true);
    }

    /// <summary>Busca al trabajador por RUT (sin puntos ni guion) y muestra su nombre; con <paramref name="vincular"/> lo deja elegido en el combo.</summary>
    private void BuscarPersonalPorRut(bool vincular)
    {
        // Both the typed RUT and the stored ones are reduced to digits and K, so "12.345.678-k"
        // and "12345678K" are treated as the same value.
        var rut = RutCompacto(UsuRut);
        if (rut.Length == 0) { UsuNombrePersonal = ""; UsuRutNoRegistrado = false; return; }
        using var cx = Db.Open();
        // Every personnel row is read and compared in memory, because the stored RUTs may use any
        // format.
        var fila = Db.Query(cx, "SELECT id, nombres, apellidos, rut FROM personal").FirstOrDefault(r => RutCompacto((string)r["rut"]) == rut);
        if (fila is null) { UsuNombrePersonal = ""; UsuRutNoRegistrado = true; return; }
        UsuRutNoRegistrado = false;
        UsuNombrePersonal = $"{fila["nombres"]} {fila["apellidos"]}".Trim();
        if (!vincular) return;
        // PersonalCombo holds only active personnel, so a match with an inactive person shows the
        // name but changes no link.
        var coincide = PersonalCombo.FirstOrDefault(x => x.Id == (long)fila["id"]);
        if (coincide is not null) UsuPersonal = coincide;
    }

    /// <summary>
    /// Upper-cases the text first, then keeps only digits and 'K'. For example, "9.876.543-k"
    /// becomes "9876543K".
    /// </summary>
    private static string RutCompacto(string rut) => new(rut.ToUpperInvariant().Where(ch => char.IsDigit(ch) || ch == 'K').ToArray());

    /// <summary>Clave del ícono que acompaña a cada módulo.</summary>
    private static string IconoModulo(string modulo) => modulo switch
    {
        "Ventas" => "IconVentas",
        "Cierre de Caja" => "IconCaja",
        "Compras" => "IconCompras",
        "Inventario" => "IconInventario",
        "Reportes" => "IconInformes",
        "Configuración" => "IconParametros",
        "Servicios" => "IconPortapapelesTarea",
        "Cobranza" => "IconReciboDinero",
        "Producción" => "IconProduccion",
        _ => "IconParametros"
    };

    /// <summary>Módulo padre del grupo elegido.</summary>
    private ModuloPermisos? ModuloDe(GrupoPermisos g) => Modulos.FirstOrDefault(m => m.Grupos.Contains(g));

    /// <summary>Escribe el booleano sin disparar su guardado: mientras <c>Cargando</c> está activo el cambio no llama a su aviso.</summary>
    private static void FijarPermiso(PermisoCheck p, bool valor) { p.Cargando = true; p.IsChecked = valor; p.Cargando = false; }
    /// <summary>
    /// Same Cargando wrap as FijarPermiso, applied to a group's or a module's Activo switch.
    /// </summary>
    private static void FijarActivo(GrupoPermisos g, bool valor) { g.Cargando = true; g.Activo = valor; g.Cargando = false; }
    private static void FijarActivo(ModuloPermisos m, bool valor) { m.Cargando = true; m.Activo = valor; m.Cargando = false; }

    private const string MsgAdmin = "El rol Administrador no puede desactivarse";

    /// <summary>Guarda el permiso y deja el grupo y el módulo encendidos/apagados según sus hijos.</summary>
    private void AlCambiarPermiso(PermisoCheck p, GrupoPermisos g)
    {
        // The guard stops the cascade that group and module updates would otherwise start.
        if (_aplicandoPermisos || RolPermisosSel is null) return;
        // For the administrator role, the checkbox is set back to checked and nothing is saved.
        if (RolPermisosSel.Id == 1) { FijarPermiso(p, true); PermEsError = true; PermEstadoMsg = MsgAdmin; return; }
        // Only the one changed permission is written. The group and module switches are display
        // state derived from their children.
        GuardarPermisos([p]);
        _aplicandoPermisos = true;
        // A group stays on while any permission in it is checked. For example, unchecking the last
        // of three turns the group off, and also the module if no other group in it is on.
        FijarActivo(g, g.Permisos.Any(x => x.IsChecked));
        if (ModuloDe(g) is { } m) FijarActivo(m, m.Grupos.Any(x => x.Activo));
        _aplicandoPermisos = false;
        PermEsError = false;
        PermEstadoMsg = $"«{p.Nombre}» {(p.IsChecked ? "activado" : "desactivado")} para el rol {RolPermisosSel.Nombre}. Se aplica en el próximo inicio de sesión.";
    }

    /// <summary>Marca/desmarca todos los permisos del grupo de un saque y guarda el grupo.</summary>
    private void AlCambiarGrupo(GrupoPermisos g)
    {
        if (_aplicandoPermisos || RolPermisosSel is null) return;
        if (RolPermisosSel.Id == 1) { FijarActivo(g, true); PermEsError = true; PermEstadoMsg = MsgAdmin; return; }
        _aplicandoPermisos = true;
        // Every permission in the group takes the group's new state, and all of them are saved in
        // one transaction.
        foreach (var p in g.Permisos) FijarPermiso(p, g.Activo);
        GuardarPermisos(g.Permisos);
        if (ModuloDe(g) is { } m) FijarActivo(m, m.Grupos.Any(x => x.Activo));
        _aplicandoPermisos = false;
        PermEsError = false;
        PermEstadoMsg = $"Grupo «{g.Nombre}» {(g.Activo ? "activado" : "desactivado")} para el rol {RolPermisosSel.Nombre}.";
    }

    /// <summary>Enciende/apaga todos los grupos y permisos del módulo y guarda todo de una.</summary>
    private void AlCambiarModulo(ModuloPermisos m)
    {
        if (_aplicandoPermisos || RolPermisosSel is null) return;
        if (RolPermisosSel.Id == 1) { FijarActivo(m, true); PermEsError = true; PermEstadoMsg = MsgAdmin; return; }
        _aplicandoPermisos = true;
        // A module switch sets every group and every permission inside it, then saves them all at
        // once.
        foreach (var g in m.Grupos)
        {
            foreach (var p in g.Permisos) FijarPermiso(p, m.Activo);
            FijarActivo(g, m.Activo);
        }
        GuardarPermisos(m.Grupos.SelectMany(g => g.Permisos));
        _aplicandoPermisos = false;
        PermEsError = false;
        PermEstadoMsg = $"Módulo «{m.Nombre}» {(m.Activo ? "activado" : "desactivado")} para el rol {RolPermisosSel.Nombre}.";
    }

    /// <summary>Guarda el acceso de cada permiso para el rol elegido, en una sola transacción.</summary>
    private void GuardarPermisos(IEnumerable<PermisoCheck> permisos)
    {
        if (RolPermisosSel is null) return;
        using var cx = Db.Open();
        using var tx = cx.BeginTransaction();
        // Each permission is upserted with 0 or 1. An unchecked permission keeps its row with
        // acceso = 0 and is not deleted.
        foreach (var p in permisos)
            Db.Execute(cx, """
                INSERT INTO rol_permiso (role_id, permiso_id, acceso) VALUES ($r, $p, $a)
                             ON CONFLICT (role_id, permiso_id) DO UPDATE SET acceso = excluded.acceso
                """, ("$r", RolPermisosSel.Id), ("$p", p.Id), ("$a", p.IsChecked ? 1 : 0));
        tx.Commit();
    }

    partial void OnRolPermisosSelChanged(ComboItem? value)
    {
        // The matrix is rebuilt from scratch for the selected role. Clearing ModuloSel also
        // empties Grupos through OnModuloSelChanged.
        Modulos.Clear();
        Grupos.Clear();
        ModuloSel = null;
        PermEstadoMsg = "";
        if (value is null) { PermisosEditables = false; return; }
        var esAdmin = value.Id == 1;
        // The administrator's matrix is read-only and shown fully checked, whatever its
        // rol_permiso rows hold.
        PermisosEditables = !esAdmin;
        if (esAdmin) { PermEsError = false; PermEstadoMsg = "El rol Administrador no puede desactivarse: siempre tiene acceso total."; }

        using var cx = Db.Open();
        // Only the ids where acceso = 1 count as granted. Rows with acceso = 0 show as unchecked.
        var asignados = Db.Query(cx, "SELECT permiso_id FROM rol_permiso WHERE role_id = $r AND acceso = 1", ("$r", value.Id))
            .Select(r => (long)r["permiso_id"]).ToHashSet();

        _aplicandoPermisos = true;
        var conFabrica = Services.Session.FabricaActiva();
        var conDespiece = Services.Session.DespieceActivo();
        var conObras = Services.Session.ObrasActivo();
        // Permissions whose flag starts with fab_, cor_, obr_ or terr_ are hidden when the
        // matching feature is off in the session. Grouping keeps the first-appearance order of the
        // "orden" sort.
        foreach (var grupoModulo in Db.Query(cx, "SELECT * FROM permisos ORDER BY orden")
            .Where(r => (conFabrica || !((string)r["flag"]).StartsWith("fab_", StringComparison.Ordinal))
                     && (conDespiece || !((string)r["flag"]).StartsWith("cor_", StringComparison.Ordinal))
                     && (conObras || !((string)r["flag"]).StartsWith("obr_", StringComparison.Ordinal))
                     && (Services.Session.TerrenoActivo() || !((string)r["flag"]).StartsWith("terr_", StringComparison.Ordinal)))
            .GroupBy(r => (string)r["modulo"]))
        {
            var grupos = new List<GrupoPermisos>();
            foreach (var g in grupoModulo.GroupBy(r => (string)r["grupo"]))
            {
                // Rows are created with Cargando set, so setting IsChecked here triggers no save.
                var permisos = g.Select(r => new PermisoCheck
                {
                    Id = (long)r["id"], Nombre = (string)r["nombre"], Flag = (string)r["flag"], Cargando = true,
                    IsChecked = esAdmin || asignados.Contains((long)r["id"])
                }).ToList();
                var grupo = new GrupoPermisos { Nombre = g.Key, Permisos = permisos, Cargando = true };
                grupo.Activo = permisos.Any(p => p.IsChecked);
                grupo.Cargando = false;
                foreach (var p in permisos)
                {
                    p.Cargando = false;
                    // The lambda captures this iteration's permission and group, so each checkbox
                    // reports to its own group.
                    p.AlCambiar = _ => AlCambiarPermiso(p, grupo);
                }
                grupo.AlCambiarActivo = AlCambiarGrupo;
                grupos.Add(grupo);
            }
            var m = new ModuloPermisos { Nombre = grupoModulo.Key, IconoKey = IconoModulo(grupoModulo.Key), Grupos = grupos, Cargando = true };
            m.Activo = grupos.Any(g => g.Activo);
            m.Cargando = false;
            m.AlCambiarActivo = AlCambiarModulo;
            Modulos.Add(m);
        }
        _aplicandoPermisos = false;
        // The first module is selected, which fills Grupos through OnModuloSelChanged.
        ModuloSel = Modulos.FirstOrDefault();
    }

    partial void OnModuloSelChanged(ModuloPermisos? value)
    {
        Grupos.Clear();
        if (value is null) return;
        // Grupos shows the same group objects as the module, so changes made on either side are
        // the same change.
        foreach (var g in value.Grupos)
            Grupos.Add(g);
    }

    [RelayCommand]
    private void PermisosGuardar()
    {
        // Without a selected role, or for the administrator role, nothing is saved.
        if (RolPermisosSel is null || RolPermisosSel.Id == 1) return;   // Administrador siempre tiene todo
        // Writes every visible permission of the role again. Permissions hidden by the feature
        // filters are not touched.
        GuardarPermisos(Modulos.SelectMany(m => m.Grupos).SelectMany(g => g.Permisos));
        PermEsError = false;
        PermEstadoMsg = $"Permisos del rol {RolPermisosSel.Nombre} guardados. Se aplican en el próximo inicio de sesión.";
    }

    /// <summary>Conjunto de permisos que recibe cada rol de producción nuevo.</summary>
    public static readonly (string Nombre, string[] Flags)[] RolesProduccion =
    {
        ("Operario de producción", ["prod_ordenes", "prod_mermas", "fab_planta", "cor_optimizar"]),
        ("Repartidor", ["prod_entregas"]),
        ("Jefe de producción", ["prod_recetas", "prod_pedidos", "prod_ordenes", "prod_ordenes_editar",
            "prod_entregas", "prod_mermas", "prod_facturar", "prod_precios", "prod_informe",
            "fab_planta", "fab_costos", "fab_config", "cor_optimizar", "cor_config"])
    };

    /// <summary>Crea los roles funcionales que la producción necesita (idempotente: no duplica un rol que ya
    /// existe ni cambia sus permisos). Devuelve (creados, ya existían) para mostrarlo.</summary>
    public static (List<string> Creados, List<string> Existian) CrearRolesProduccion()
    {
        var creados = new List<string>();
        var existian = new List<string>();
        using var cx = Db.Open();
        // Every role is created inside one transaction, and an exception propagates to the caller.
        using var tx = cx.BeginTransaction();
        foreach (var (nombre, flags) in RolesProduccion)
        {
            // A role that already exists by name is reported and left unchanged, including its
            // permissions.
            if (Db.Scalar<long>(cx, "SELECT COUNT(*) FROM roles WHERE nombre = $n", ("$n", nombre)) > 0)
                { existian.Add(nombre); continue; }
            Db.Execute(cx, "INSERT INTO roles (nombre) VALUES ($n)", ("$n", nombre));
            var id = Db.LastInsertId(cx);
            // Each flag is resolved to its permission id through a subquery. OR IGNORE skips a
            // rol_permiso row that already exists.
            foreach (var flag in flags)
                Db.Execute(cx, """
                    INSERT OR IGNORE INTO rol_permiso (role_id, permiso_id, acceso)
                                 SELECT $r, id, 1 FROM permisos WHERE flag = $f
                    """, ("$r", id), ("$f", flag));
            creados.Add(nombre);
        }
        tx.Commit();
        return (creados, existian);
    }

    [RelayCommand]
    private void CrearRolesProduccionAhora()
    {
        try
        {
            var (creados, existian) = CrearRolesProduccion();
            // The combos are reloaded so the new roles appear in both role lists before one is
            // selected.
            CargarCombos();
            if (creados.Count > 0)
                RolPermisosSel = RolesPermisos.FirstOrDefault(r => r.Nombre == creados[0]) ?? RolPermisosSel;
            PermEsError = false;
            PermEstadoMsg = creados.Count == 0
                ? "Los roles de producción ya existían (" + string.Join(", ", existian) + "): no se cambiaron. Asígnalos en la pestaña Usuarios."
                : "Roles creados: " + string.Join(", ", creados) + "."
                    + (existian.Count > 0 ? " Ya existían: " + string.Join(", ", existian) + "." : "")
                    + " Asígnale a cada persona el suyo en la pestaña Usuarios; puedes ajustar sus permisos aquí.";
        }
        catch (Exception ex)
        {
            PermEsError = true;
            PermEstadoMsg = "No se pudieron crear los roles: " + ex.Message;
        }
    }

    /// <summary>
    /// Clears the previous name and message before showing the new-profile input.
    /// </summary>
    [RelayCommand] private void PedirNuevoPerfil() { NuevoPerfilNombre = ""; PermEstadoMsg = ""; PidiendoNuevoPerfil = true; }
    [RelayCommand] private void CancelarNuevoPerfil() => PidiendoNuevoPerfil = false;

    [RelayCommand]
    private void CrearPerfil()
    {
        PermEsError = true;
        var nombre = NuevoPerfilNombre.Trim();
        if (nombre.Length == 0) { PermEstadoMsg = "El nombre del perfil es obligatorio."; return; }
        using var cx = Db.Open();
        // Names are matched exactly as typed after trimming, so names differing only in case count
        // as different.
        if (Db.Scalar<long>(cx, "SELECT COUNT(*) FROM roles WHERE nombre = $n", ("$n", nombre)) > 0)
        { PermEstadoMsg = "Ya existe un perfil con ese nombre."; return; }
        Db.Execute(cx, "INSERT INTO roles (nombre) VALUES ($n)", ("$n", nombre));
        var id = Db.LastInsertId(cx);
        PidiendoNuevoPerfil = false;
        CargarCombos();
        // The new role has no rol_permiso rows, so its matrix opens with every permission
        // unchecked.
        RolPermisosSel = RolesPermisos.FirstOrDefault(r => r.Id == id);
        PermEsError = false;
        PermEstadoMsg = $"Perfil \"{nombre}\" creado. Marca sus permisos.";
    }
}
