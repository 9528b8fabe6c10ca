using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Lógica del módulo Tareas: carpetas por período (Hoy, Esta semana, Vencidas, Todas,
/// Completadas, Eliminadas), por prioridad, por tipo y por usuario, cada una una
/// <c>CarpetaTarea</c>; la lista filtrada, el modal de la tarea con su conversación y
/// adjuntos, y el editor de tipos. El trabajo con la BD lo hacen <see cref="CrmTareas"/> y <see cref="Db"/>.
/// </summary>
public partial class TareasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    private readonly Action<string>? _irA;

    public TareasViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        // Cada vez que la lista se rehace (filtro, papelera, conteos…), la cabecera y
        // el mensaje de arrastre deben mirar el estado nuevo, no el del último Listar.
        Tareas.CollectionChanged += (_, _) =>
        {
            // These depend on Tareas.Count, so they are raised on every clear and add.
            OnPropertyChanged(nameof(VerVaciar));
            OnPropertyChanged(nameof(VerAyudaMover));
        };

        // Carpetas fijas del filtro por período, en el orden de la izquierda.
        foreach (var (clave, titulo, icono, color) in new (string clave, string titulo, string icono, string color)[]
                 {
                     ("hoy", "Hoy", "CrmSol", "#0A84FF"),
                     ("semana", "Esta semana", "IconCalendario", "#5856D6"),
                     ("vencidas", "Vencidas", "IconAlerta", "#FF3B30"),
                     ("todas", "Todas", "CrmBandeja", "#8E8E93"),
                     ("completadas", "Completadas", "CrmCheckCirculo", "#34C759"),
                     ("eliminadas", "Eliminadas", "IconBasurero", "#AAAAAA"),
                 })
            CarpetasPeriodo.Add(new CarpetaTarea
            {
                Clase = "periodo", Valor = clave, Titulo = titulo,
                IconoKey = icono, Color = color, ConConteo = true,
            });

        // Prioridades: fijas (no se borran ni se renombran).
        foreach (var (valor, titulo, color) in new (string valor, string titulo, string color)[]
                 { ("urgente", "Urgente", "#FF3B30"), ("alta", "Alta", "#FF9500"),
                   ("media", "Media", "#0A84FF"), ("baja", "Baja", "#888888") })
            CarpetasPrioridad.Add(new CarpetaTarea
            {
                Clase = "prioridad", Valor = valor, Titulo = titulo,
                IconoKey = "CrmBandera", Color = color,
            });

        // Data is loaded before a pending task is opened, because AbrirTarea reads the users and
        // types.
        Refrescar();

        // Tarea pedida desde otro módulo: abrirla al entrar.
        if (AbrirAlEntrar is { } pendiente)
        {
            // The static request is cleared before use, so the task opens once even if the lookup
            // fails.
            AbrirAlEntrar = null;
            using var cn = Db.Open();
            // A task that no longer exists is skipped silently.
            if (CrmTareas.Buscar(cn, pendiente) is { } dada) AbrirTarea(new TareaFila { T = dada });
        }
    }

    /// <summary>
    /// Si viene distinto de null, se abre esa tarea al crear el módulo.
    /// </summary>
    public static long? AbrirAlEntrar { get; set; }

    // ===== datos descargados =====

    private List<TareaCrm> _todas = new();

    // ===== carpetas: períodos, prioridades, tipos (editables) y usuarios =====

    public ObservableCollection<CarpetaTarea> CarpetasPeriodo { get; } = new();
    public ObservableCollection<CarpetaTarea> CarpetasPrioridad { get; } = new();
    public ObservableCollection<CarpetaTarea> CarpetasTipo { get; } = new();
    public ObservableCollection<CarpetaTarea> CarpetasUsuario { get; } = new();

    public ObservableCollection<TareaFila> Tareas { get; } = new();

    /// <summary>No hay tareas en pantalla: muestra el estado vacío.</summary>
    public bool SinTareas => Tareas.Count == 0;

    /// <summary>Carpeta seleccionada ("clase:valor") — el filtro de <see cref="Listar"/> la lee.</summary>
    [ObservableProperty] private string _carpetaActiva = "periodo:todas";
    [ObservableProperty] private string _tituloActual = "Todas las tareas";

    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private string _estado = "";

    partial void OnCarpetaActivaChanged(string value)
    {
        OnPropertyChanged(nameof(EsPapelera));
        OnPropertyChanged(nameof(VerVaciar));
        OnPropertyChanged(nameof(VerAyudaMover));
    }

    /// <summary>
    /// Every change to the search text filters the list again from memory, without touching the
    /// database.
    /// </summary>
    partial void OnBuscarChanged(string value) => Listar();

    // ===== refresco en vivo + diálogo in-app =====

    public DialogoInv Dialogo { get; } = new();

    /// <summary>Crear, modificar y eliminar tareas.</summary>
    public bool PuedeEditar => Session.HasPerm("geo_consultar");

    /// <summary>"Administrar tipos de tarea": crear/renombrar/eliminar/ordenar las listas del menú.</summary>
    public bool PuedeGestionarTipos => Session.HasPerm("geo_editar");

    /// <summary>Tablas que <see cref="Refrescar"/> relee: las tareas y todo lo que las adorna.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
        { "clientes_tareas", "tareas_tipos", "tareas_comentarios", "tareas_adjuntos", "clientes", "usuarios" };

    /// <summary>
    /// Solo recarga en vivo si no hay nada abierto encima: algún diálogo in-app o el
    /// editor de tipos.
    /// </summary>
    public bool PuedeRefrescarSolo => !Dialogo.Abierto && !TipoEditAbierto && !TiposAbierto;

    // ===== datos en memoria para el modal =====

    private List<TipoTarea> _tipos = new();
    private List<string> _usuarios = new();

    public List<ClienteItem> Clientes { get; private set; } = new();

    /// <summary>Nombres de los tipos vigentes para la propia tarea en el modal. Los llena PrepararCombos.</summary>
    public List<string> TiposNombres { get; private set; } = new();

    /// <summary>Las prioridades del combo, con la inicial en mayúscula.</summary>
    public List<ComboItemTexto> Prioridades { get; } =
        CrmTareas.Prioridades.Select(p => new ComboItemTexto(p,
            char.ToUpperInvariant(p[0]) + p[1..])).ToList();

    /// <summary>Usuarios que se pueden asignar en el modal.</summary>
    public ObservableCollection<AsignableFila> Asignables { get; } = new();

    public ObservableCollection<ComentarioFila> Comentarios { get; } = new();
    public ObservableCollection<AdjuntoFila> Adjuntos { get; } = new();

    public bool SinComentarios => Comentarios.Count == 0;
    public bool SinAdjuntos => Adjuntos.Count == 0;

    /// <summary>Cuántos comentarios tiene la tarea: título de la sección.</summary>
    public int CuentaComentarios => Comentarios.Count;

    [ObservableProperty] private string _nuevoMensaje = "";

    // ===== editor de carpetas/tipos =====

    public ObservableCollection<TipoFila> TiposLista { get; } = new();

    public List<IconoOpcion> IconosDisponibles { get; } = CrmTareas.Iconos
        .Select(i => new IconoOpcion { Sf = i.Sf, Etiqueta = i.Etiqueta, Recurso = i.Recurso }).ToList();

    public List<ColorOpcion> ColoresDisponibles { get; } = CrmTareas.Colores
        .Select(c => new ColorOpcion { Valor = c.Clave, Etiqueta = c.Nombre, Hex = c.Hex }).ToList();

    [ObservableProperty] private string _tipoTitulo = "Nuevo tipo de tarea";
    [ObservableProperty] private string _tipoNombre = "";
    [ObservableProperty] private string _tipoOrden = "";
    [ObservableProperty] private string _tipoError = "";
    [ObservableProperty] private string _tiposEstado = "";

    // ===== filtros (carpeta + período + búsqueda) =====

    /// <summary>
    /// Recarga lista + contadores + carpetas desde la BD sin volver al inicio: re-lee la
    /// carpeta actual (no fuerza "Todas") y, si el modal está abierto, recarga también la
    /// conversación de esa tarea.
    /// </summary>
    public void Refrescar()
    {
        using var cn = Db.Open();
        _todas = CrmTareas.Todas(cn);
        _tipos = CrmTareas.Tipos(cn);
        _usuarios = CrmTareas.Usuarios(cn);
        Clientes = Db.Query(cn, "SELECT id, rut, razon_social FROM clientes WHERE estado IN ('Activo','Inactivo') AND borrado = 0 ORDER BY razon_social COLLATE NOCASE")
            .Select(r => new ClienteItem { Id = Convert.ToInt64(r["id"]), Rut = r["rut"] as string ?? "", RazonSocial = r["razon_social"] as string ?? "" }).ToList();
        OnPropertyChanged(nameof(Clientes));
        ArmarCarpetas();
        Listar();
        // Modal abierto sobre una tarea: mira también su conversación nueva.
        if (ModalTareaAbierto && TareaId > 0) CargarConversacion(TareaId);
    }

    private void ArmarCarpetas()
    {
        var ahora = DateTime.Now;
        var conteos = CrmTareas.Contar(_todas, ahora);
        // The counts are looked up by each period's Valor, so CrmTareas.Contar must return all six
        // keys ("hoy" through "eliminadas"), or the indexer throws.
        foreach (var c in CarpetasPeriodo) c.Conteo = conteos[c.Valor];

        // Tipos: solo los activos.
        var nuevosTipos = _tipos
            .Where(t => t.Activo)
            .Select(t => new CarpetaTarea
            {
                Clase = "tipo", Valor = t.Nombre, Titulo = t.Nombre,
                IconoKey = CrmTareas.RecursoIcono(t.Icono), Color = CrmTareas.HexColor(t.Color),
            })
            .ToList();
        Sincronizar(CarpetasTipo, nuevosTipos);

        // Usuarios: uno por cada usuario.
        var nuevosUsuarios = _usuarios
            .Select(u => new CarpetaTarea
            {
                Clase = "usuario", Valor = u, Titulo = u, IconoKey = "CrmPersona", Color = "#5E5CE6",
            })
            .ToList();
        Sincronizar(CarpetasUsuario, nuevosUsuarios);

        MarcarActiva();
    }

    /// <summary>
    /// Deja <paramref name="destino"/> igual a <paramref name="nuevas"/>; si ya coinciden
    /// (misma clave, icono y color en el mismo orden) no la toca, para que el menú no parpadee.
    /// </summary>
    private static void Sincronizar(ObservableCollection<CarpetaTarea> destino, List<CarpetaTarea> nuevas)
    {
        // Only the key, icon and color are compared, so a folder whose title changes while those
        // three stay the same keeps the old object. Any difference in count or order rebuilds the
        // whole collection.
        if (destino.Count == nuevas.Count && destino.Zip(nuevas)
                .All(p => p.First.Clave == p.Second.Clave && p.First.IconoKey == p.Second.IconoKey
                          && p.First.Color == p.Second.Color))
            return;
        destino.Clear();
        foreach (var c in nuevas) destino.Add(c);
    }

    /// <summary>Reordena una carpeta de tipo en el menú; la fija del principio no se mueve.</summary>
    public void MoverTipo(CarpetaTarea c, int destino)
    {
        var desde = CarpetasTipo.IndexOf(c);
        // A folder that is not in the menu, or is the fixed one, is never moved.
        if (desde < 0 || CarpetasTipo.Count == 0 || c.EsFija) return;
        // When the first folder is fixed, index 0 is off limits. With four folders and a fixed
        // first one, a drop target of 0 is clamped to 1 and a target of 9 to 3.
        var primero = CarpetasTipo.Count > 0 && CarpetasTipo[0].EsFija ? 1 : 0;
        destino = Math.Clamp(destino, primero, CarpetasTipo.Count - 1);
        if (desde != destino) CarpetasTipo.Move(desde, destino);
    }

    /// <summary>Elimina un tipo de tarea (lista); sus tareas pasan a General.</summary>
    public void EliminarLista(string nombre)
    {
        // The permission is checked before any dialog opens.
        if (!PuedeGestionarTipos) { Avisar("No tienes permiso para administrar los tipos de tarea.", true); return; }
        // The General type can never be deleted, because it receives the tasks of deleted types.
        if (CrmTareas.EsGeneral(nombre)) return;
        long id;
        using (var cn = Db.Open())
            id = CrmTareas.Tipos(cn).FirstOrDefault(t => t.Nombre == nombre)?.Id ?? 0;
        if (id <= 0) return;
        var n = CrmTareas.TareasDeTipo(nombre);
        var texto = n switch
        {
            0 => "¿Eliminar la lista «" + nombre + "»? No tiene tareas.",
            1 => "¿Eliminar la lista «" + nombre + "»? Su tarea pasa a General.",
            _ => $"¿Eliminar la lista «{nombre}»? Sus {n} tareas pasan a General.",
        };
        Dialogo.Confirmar("", texto, () =>
        {
            var (_, err) = CrmTareas.EliminarTipo(id);
            if (err is not null) { Avisar(err, true); TiposEstado = err; return; }
            // If the open folder was the deleted type, the view switches to General, where its
            // tasks went.
            if (CarpetaActiva == "tipo:" + nombre) CarpetaActiva = "tipo:General";
            TrasCambiarTipos();
            TiposEstado = "Lista «" + nombre + "» eliminada.";
        }, confirmar: "Eliminar", peligro: true);
    }

    /// <summary>Guarda el orden actual de las carpetas de tipo.</summary>
    public void GuardarOrdenTipos()
    {
        var nombres = CarpetasTipo.Select(c => c.Valor).ToList();
        // When the save fails, the menu keeps the new order while the database does not.
        var err = CrmTareas.OrdenarTipos(nombres);
        if (err is not null) { Estado = err; return; }
        // Mirrors the saved order in memory without rereading the database. Types not in the menu,
        // such as inactive ones, go to the end (int.MaxValue) in their current relative order,
        // because OrderBy is stable.
        _tipos = _tipos.OrderBy(t =>
        {
            var i = nombres.IndexOf(t.Nombre);
            return i >= 0 ? i : int.MaxValue;
        }).ToList();
    }

    private IEnumerable<CarpetaTarea> TodasLasCarpetas =>
        CarpetasPeriodo.Concat(CarpetasPrioridad).Concat(CarpetasTipo).Concat(CarpetasUsuario);

    /// <summary>
    /// Exactly one folder should end up active. If the stored key no longer exists, for example
    /// after a type was renamed or deleted, the view falls back to "Todas" and recomputes the
    /// marks.
    /// </summary>
    private void MarcarActiva()
    {
        var hay = false;
        foreach (var c in TodasLasCarpetas)
        {
            c.Activa = c.Clave == CarpetaActiva;
            hay |= c.Activa;
        }
        // la carpeta activa puede haberse borrado o renombrado → vuelve a "Todas"
        if (!hay)
        {
            CarpetaActiva = "periodo:todas";
            TituloActual = "Todas las tareas";
            foreach (var c in TodasLasCarpetas) c.Activa = c.Clave == CarpetaActiva;
        }
    }

    [RelayCommand]
    public void AbrirCarpeta(CarpetaTarea? carpeta)
    {
        if (carpeta is null) return;
        CarpetaActiva = carpeta.Clave;
        TituloActual = carpeta.Clase == "periodo" && carpeta.Valor == "todas" ? "Todas las tareas" : carpeta.Titulo;
        MarcarActiva();
        Listar();
    }

    public void Listar()
    {
        var ahora = DateTime.Now;
        // Splitting at most in two keeps any later ':' inside the value, so "tipo:a:b" filters by
        // "a:b". A key with no ':' falls back to the value "todas".
        var partes = CarpetaActiva.Split(':', 2);
        var clase = partes[0];
        var valor = partes.Length > 1 ? partes[1] : "todas";
        // Every class except the period one hides deleted tasks. For periods, CrmTareas.EnPeriodo
        // decides, including for "eliminadas".
        IEnumerable<TareaCrm> q = clase switch
        {
            "prioridad" => _todas.Where(t => !t.Eliminada && t.Prioridad == valor),
            "tipo" => _todas.Where(t => !t.Eliminada && string.Equals(t.Tipo, valor, StringComparison.OrdinalIgnoreCase)),
            "usuario" => _todas.Where(t => !t.Eliminada && CrmTareas.AsignadaA(t, valor)),
            _ => _todas.Where(t => CrmTareas.EnPeriodo(t, valor, ahora)),
        };
        var bus = Buscar.Trim();
        if (bus.Length > 0) q = q.Where(t =>
            t.Titulo.Contains(bus, StringComparison.OrdinalIgnoreCase) ||
            t.ClienteNombre.Contains(bus, StringComparison.OrdinalIgnoreCase) ||
            t.Descripcion.Contains(bus, StringComparison.OrdinalIgnoreCase));

        Tareas.Clear();
        foreach (var t in q)
        {
            // Types are matched ignoring case, the same way the type filter works. A task whose
            // type is unknown gets the "tag" icon and the gray #8E8E93.
            var tipoFila = _tipos.FirstOrDefault(x => string.Equals(x.Nombre, t.Tipo, StringComparison.OrdinalIgnoreCase));
            Tareas.Add(new TareaFila
            {
                T = t,
                Vencida = t.VencidaA(ahora),
                TipoIconoKey = CrmTareas.RecursoIcono(tipoFila?.Icono ?? "tag"),
                TipoColor = tipoFila is null ? "#8E8E93" : CrmTareas.HexColor(tipoFila.Color),
            });
        }
        OnPropertyChanged(nameof(SinTareas));
    }

    // ===== línea de estado con tono (rojo solo si es error) =====

    [ObservableProperty] private bool _estadoEsError;

    private void Avisar(string texto, bool error = false)
    {
        // Calls that are not errors clear the line and drop their text, so success messages never
        // show here. Only errors are displayed, in red.
        if (!error) { Estado = ""; EstadoEsError = false; return; }
        EstadoEsError = true;
        Estado = texto;
    }

    // ===== modal de la tarea =====

    [ObservableProperty] private bool _modalTareaAbierto;
    [ObservableProperty] private bool _tareaEsNueva;
    [ObservableProperty] private long _tareaId;
    [ObservableProperty] private string _tareaTituloModal = "Nueva tarea";
    // Vínculo con el cliente: fijo en tareas existentes, elegido en tareas nuevas.
    [ObservableProperty] private ClienteItem? _tareaCliente;
    [ObservableProperty] private string _tareaClienteNombre = "";
    // La tarea es de un lead.
    [ObservableProperty] private bool _tareaEsLead;
    // La tarea está ligada a un cliente (no lead).
    [ObservableProperty] private bool _tareaTieneCliente;
    [ObservableProperty] private string _tareaTitulo = "";
    [ObservableProperty] private string _tareaDescripcion = "";
    [ObservableProperty] private string? _tareaTipo;
    [ObservableProperty] private ComboItemTexto? _tareaPrioridad;
    [ObservableProperty] private DateTime? _tareaFecha;
    [ObservableProperty] private string _tareaHora = "10:00";
    [ObservableProperty] private string _tareaError = "";

    // Solo lectura: línea de estado y marcas de auditoría.
    [ObservableProperty] private bool _tareaCompletada;
    [ObservableProperty] private bool _tareaEliminada;
    [ObservableProperty] private string _tareaInfoEstado = "";
    [ObservableProperty] private string _tareaInfoCreada = "";
    [ObservableProperty] private string _tareaInfoEliminada = "";

    /// <summary>La vista bloquea edición sobre una tarea eliminada (solo deja restaurar).</summary>
    public bool TareaEditable => !TareaEliminada && PuedeEditar;

    /// <summary>
    /// El modal ensancha al consultar una existente: a la izquierda los datos, a la
    /// derecha la conversación.
    /// </summary>
    public double AnchoModalTarea => TareaEsNueva ? 660 : 980;

    partial void OnTareaEsNuevaChanged(bool value) => OnPropertyChanged(nameof(AnchoModalTarea));
    partial void OnTareaEliminadaChanged(bool value) => OnPropertyChanged(nameof(TareaEditable));

    [RelayCommand]
    private void NuevaTarea()
    {
        if (!PuedeEditar) { Avisar("No tienes permiso para crear tareas.", true); return; }
        PrepararCombos();
        TareaEsNueva = true;
        TareaId = 0;
        TareaTituloModal = "Nueva tarea";
        TareaCliente = null;
        TareaClienteNombre = "";
        TareaEsLead = false;
        TareaTieneCliente = false;
        TareaTitulo = "";
        TareaDescripcion = "";
        TareaTipo = TiposNombres.FirstOrDefault();
        TareaPrioridad = Prioridades.First(p => p.Valor == "media");
        TareaFecha = DateTime.Today.AddDays(1);
        TareaHora = "10:00";
        TareaCompletada = false;
        TareaEliminada = false;
        TareaInfoEstado = TareaInfoCreada = TareaInfoEliminada = "";
        // A new task starts with nobody checked; saving with none checked assigns the session
        // user.
        foreach (var a in Asignables) a.Marcado = false;   // nada marcado en tarea nueva
        Comentarios.Clear(); Adjuntos.Clear(); NuevoMensaje = ""; TareaError = "";
        ModalTareaAbierto = true;
    }

    /// <summary>Lista de tipos + los asignables, conservando los ya marcados.</summary>
    private void PrepararCombos()
    {
        using var cn = Db.Open();
        TiposNombres = CrmTareas.NombresTipos(cn);
        OnPropertyChanged(nameof(TiposNombres));
        // The checked names survive the rebuild of the list, compared ignoring case.
        var marcados = Asignables.Where(a => a.Marcado).Select(a => a.Nombre).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Asignables.Clear();
        foreach (var u in _usuarios) Asignables.Add(new AsignableFila { Nombre = u, Marcado = marcados.Contains(u) });
    }

    [RelayCommand]
    public void AbrirTarea(TareaFila? fila)
    {
        if (fila is null) return;
        using var cn = Db.Open();
        var t = CrmTareas.Buscar(cn, fila.Id);
        // A task that is gone is reported and the lists are reloaded so its row disappears.
        if (t is null) { Avisar("La tarea ya no existe.", true); Refrescar(); return; }

        PrepararCombos();
        TareaEsNueva = false;
        TareaId = t.Id;
        TareaTituloModal = "Tarea";
        TareaCliente = Clientes.FirstOrDefault(c => c.Id == t.ClienteId);
        TareaClienteNombre = t.ClienteNombre;
        TareaEsLead = t.EsLead;
        TareaTieneCliente = !t.EsLead && t.ClienteId is > 0;
        TareaTitulo = t.Titulo;
        TareaDescripcion = t.Descripcion;
        // The stored type is matched ignoring case against the active names, so the combo shows
        // its own spelling.
        TareaTipo = TiposNombres.FirstOrDefault(x => string.Equals(x, t.Tipo, StringComparison.OrdinalIgnoreCase)) ?? t.Tipo;
        // An inactive or unknown type is appended to the combo list so the current value still
        // shows and is saved unchanged.
        if (!string.IsNullOrEmpty(TareaTipo) && !TiposNombres.Contains(TareaTipo))
        { TiposNombres = TiposNombres.Concat(new[] { TareaTipo }).ToList(); OnPropertyChanged(nameof(TiposNombres)); }
        // When the stored priority is not in the list, the combo falls back to the second entry.
        TareaPrioridad = Prioridades.FirstOrDefault(p => p.Valor == t.Prioridad) ?? Prioridades[1];
        TareaFecha = t.Vencimiento?.Date;
        TareaHora = t.Vencimiento?.ToString("HH:mm") ?? "10:00";
        TareaCompletada = t.Completada;
        TareaEliminada = t.Eliminada;

        // Asignados que no están en la lista se agregan; se marcan los de la tarea.
        var mios = t.Asignados;
        // Assigned users not in the user list, for example those from another source, are added so
        // their check can be shown.
        foreach (var n in mios.Where(n => !Asignables.Any(a => string.Equals(a.Nombre, n, StringComparison.OrdinalIgnoreCase))))
            Asignables.Add(new AsignableFila { Nombre = n });
        foreach (var a in Asignables)
            a.Marcado = mios.Any(n => string.Equals(n, a.Nombre, StringComparison.OrdinalIgnoreCase));

        TareaInfoEstado = t.Eliminada ? "eliminada" : t.Estado;
        var autor = t.UsuarioCreador.Length > 0 ? t.UsuarioCreador : "—";
        TareaInfoCreada = autor + (t.CreatedAt is { } fc ? " · " + fc.ToString("dd-MM-yyyy HH:mm") : "");
        TareaInfoEliminada = t.DeletedAt is { } fd ? fd.ToString("dd-MM-yyyy HH:mm") : "";

        NuevoMensaje = ""; TareaError = "";
        CargarConversacion(TareaId);
        ModalTareaAbierto = true;
    }

    [RelayCommand]
    private void CerrarModalTarea()
    {
        ModalTareaAbierto = false;
        TareaError = "";
    }

    /// <summary>Los asignados marcados, unidos en un solo texto.</summary>
    private string AsignadosElegidos() => CrmTareas.UnirAsignados(Asignables.Where(a => a.Marcado).Select(a => a.Nombre));

    [RelayCommand]
    private void GuardarTarea()
    {
        if (!PuedeEditar) { TareaError = "No tienes permiso para modificar tareas."; return; }
        if (!GeoClientesViewModel.LeerHora(TareaHora, out var hora))
        { TareaError = "La hora del vencimiento debe ser HH:MM"; return; }
        // The date's midnight plus the parsed time. A date with 14:30 gives 14:30 on that day.
        // With no date the due value is null, yet the time must still parse.
        DateTime? venc = TareaFecha is { } f ? f.Date + hora : null;
        var asignados = AsignadosElegidos();
        // With nobody checked, the task goes to the current session user, so it is never saved
        // without an assignee.
        if (asignados.Length == 0) asignados = Session.Usuario; // sin marcados: el usuario actual

        if (TareaEsNueva)
        {
            if (TareaCliente is null)
            { TareaError = "Selecciona un cliente válido de la lista"; return; }
            // A new task needs a client picked from the list. Existing tasks keep their link, so
            // Actualizar takes no client.
            var (_, err) = CrmTareas.Crear(TareaCliente!.Id, TareaTipo, TareaTitulo, TareaDescripcion, venc, asignados, TareaPrioridad?.Valor ?? "media");
            if (err is not null) { TareaError = err; return; }
            ModalTareaAbierto = false;
            Refrescar();
            Avisar("Tarea creada");
        }
        else
        {
            var err = CrmTareas.Actualizar(TareaId, TareaTitulo, TareaDescripcion, TareaTipo, venc, asignados, TareaPrioridad?.Valor ?? "media");
            if (err is not null) { TareaError = err; return; }
            ModalTareaAbierto = false;
            Refrescar();
            Avisar("Tarea guardada");
        }
    }

    // ===== marcar / eliminar =====

    [RelayCommand]
    public void AlternarCompletada(TareaFila? fila)
    {
        if (fila is null) return;
        if (!PuedeEditar) { Avisar("No tienes permiso para modificar tareas.", true); return; }
        // On a deleted task the check restores it instead of toggling completion.
        if (fila.Eliminada) { Restaurar(fila.Id); return; }      // check verde sobre una eliminada = restaurar
        CambiarEstado(fila.Id, fila.Completada ? "pendiente" : "completada");
    }

    /// <summary>Completar o reabrir desde el modal.</summary>
    [RelayCommand]
    private void AlternarEstadoTarea()
    {
        if (TareaId <= 0) return;
        if (!PuedeEditar) { TareaError = "No tienes permiso para modificar tareas."; return; }
        // This uses the state loaded when the modal opened, not a fresh read.
        CambiarEstado(TareaId, TareaCompletada ? "pendiente" : "completada");
        ModalTareaAbierto = false;
    }

    private void CambiarEstado(long id, string estado)
    {
        var err = CrmTareas.CambiarEstado(id, estado);
        if (err is not null) { Avisar(err, true); return; }
        Refrescar();
        Avisar(estado == "completada" ? "Tarea completada" : "Tarea reabierta");
    }

    [RelayCommand]
    private void EliminarTarea()
    {
        if (TareaId <= 0) return;
        if (!PuedeEditar) { TareaError = "No tienes permiso para modificar tareas."; return; }
        // The id is copied before the dialog, because TareaId can change before the user confirms.
        var id = TareaId;
        Dialogo.Confirmar("", "¿Eliminar esta tarea?", () =>
        {
            var err = CrmTareas.Eliminar(id);
            if (err is not null) { Avisar(err, true); return; }
            ModalTareaAbierto = false;
            Refrescar();
            Avisar("Tarea eliminada");
        }, confirmar: "Eliminar", peligro: true);
    }

    // ===== carpetas-destino: arrastrar / "mover a…" =====

    /// <summary>La carpeta activa es la papelera ("Eliminadas").</summary>
    public bool EsPapelera => CarpetaActiva == "periodo:eliminadas";

    public bool VerVaciar => EsPapelera && Tareas.Count > 0 && PuedeEditar;
    public bool VerAyudaMover => !EsPapelera && Tareas.Count > 0 && PuedeEditar;

    [RelayCommand]
    private void VaciarPapelera()
    {
        if (!PuedeEditar) { Avisar("No tienes permiso para modificar tareas.", true); return; }
        // Lo que vaciar borra es la papelera COMPLETA (no lo filtrado en pantalla).
        var n = _todas.Count(t => t.Eliminada);
        // With an empty bin, no dialog is shown.
        if (n == 0) return;
        Dialogo.Confirmar("",
            (n == 1 ? "¿Vaciar Eliminadas? La tarea se borra para siempre." : $"¿Vaciar Eliminadas? Las {n} tareas se borran para siempre.")
            + " Esta acción NO se puede deshacer.",
            () =>
            {
                var (borradas, err) = CrmTareas.VaciarPapelera();
                if (err is not null) { Avisar(err, true); return; }
                Refrescar();
                Avisar(borradas == 1 ? "Eliminadas quedó vacía (1 tarea borrada)" : $"Eliminadas quedó vacía ({borradas} tareas borradas)");
            }, confirmar: "Vaciar", peligro: true);
    }

    /// <summary>Sirven de destino todas las carpetas salvo "Vencidas".</summary>
    public static bool EsDestino(CarpetaTarea c) => !(c.Clase == "periodo" && c.Valor == "vencidas");

    /// <summary>
    /// Mueve una tarea a otra carpeta-destino: según la carpeta cambia su tipo, prioridad,
    /// asignado, vencimiento o estado. A Eliminadas es un borrado recuperable.
    /// </summary>
    public void MoverA(TareaFila fila, CarpetaTarea destino)
    {
        if (!PuedeEditar) { Avisar("No tienes permiso para modificar tareas.", true); return; }
        // "Vencidas" is derived from the due date, so it cannot be a drop target.
        if (!EsDestino(destino)) return;
        var t = fila.T;

        // ===== a la papelera → soft‑delete recuperable =====
        if (destino.Clase == "periodo" && destino.Valor == "eliminadas")
        {
            // Dropping a deleted task onto the bin again does nothing.
            if (fila.Eliminada) return; // ya está ahí
            var errE = CrmTareas.Eliminar(t.Id);
            if (errE is not null) { Avisar(errE, true); return; }
            Refrescar();
            Avisar("«" + fila.Titulo + "» quedó en Eliminadas");
            return;
        }

        // ===== si venía de la papelera, RESTAURAR primero (→ pendiente) y luego mover normal
        // (ej. Eliminadas → Completadas: restaura como pendiente y la lleva a Completadas) =====
        if (fila.Eliminada)
        {
            // A task in the bin is restored first. If that fails nothing else changes; if it
            // succeeds but the later update fails, the task stays restored.
            var errR = CrmTareas.Restaurar(t.Id);
            if (errR is not null) { Avisar(errR, true); return; }
        }

        // Hoy / Esta semana: la fecha pasa a hoy conservando la hora (12:00 si no tenía).
        var hoy = DateTime.Today;
        // Monday of the current week. DayOfWeek counts Sunday as 0, so (0+6)%7 = 6 steps back from
        // Sunday, and Wednesday (3) gives (3+6)%7 = 2.
        var lunes = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
        // A task with no due date is treated as due today at 12:00. The type, priority and user
        // moves below also write this value, so those moves give the task that date.
        var vencActual = t.Vencimiento ?? hoy.AddHours(12);
        // Despite the name, this is today at the task's own time of day, for example 17:45 when it
        // was due at 17:45. It is 12:00 only when there was no due date.
        var hoy12 = hoy + vencActual.TimeOfDay;

        // ===== Usuarios = ASIGNAR, Tipos = CAMBIAR TIPO, Prioridades = CAMBIAR PRIORIDAD =====
        string? err = destino.Clase switch
        {
            "tipo" => CrmTareas.Actualizar(t.Id, t.Titulo, t.Descripcion, destino.Valor, vencActual, t.UsuarioAsignado, t.Prioridad),
            "prioridad" => CrmTareas.Actualizar(t.Id, t.Titulo, t.Descripcion, t.Tipo, vencActual, t.UsuarioAsignado, destino.Valor),
            "usuario" => CrmTareas.Actualizar(t.Id, t.Titulo, t.Descripcion, t.Tipo, vencActual, destino.Valor, t.Prioridad),
            "periodo" when destino.Valor == "hoy" => CrmTareas.Actualizar(t.Id, t.Titulo, t.Descripcion, t.Tipo, hoy12, t.UsuarioAsignado, t.Prioridad),
            // Esta semana: solo cambia el vencimiento si cae fuera de esta semana.
            "periodo" when destino.Valor == "semana" && (vencActual.Date < hoy || vencActual.Date > lunes.AddDays(6))
                => CrmTareas.Actualizar(t.Id, t.Titulo, t.Descripcion, t.Tipo, hoy12, t.UsuarioAsignado, t.Prioridad),
            "periodo" when destino.Valor == "completadas" => t.Completada ? null : CrmTareas.CambiarEstado(t.Id, "completada"),
            _ => null,
        };
        // Hoy y Esta semana son de pendientes: una tarea completada se reabre.
        if (err is null && destino.Clase == "periodo" && destino.Valor is "hoy" or "semana" && t.Completada)
            err = CrmTareas.CambiarEstado(t.Id, "pendiente");

        Refrescar();
        // fila.Eliminada still holds the state from before the restore, which picks the
        // "recuperada" wording for tasks taken out of the bin.
        Avisar(err ?? (fila.Eliminada ? $"«{fila.Titulo}» recuperada en «{destino.Titulo}»" : $"«{fila.Titulo}» movida a «{destino.Titulo}»"), err is not null);
    }

    /// <summary>Recupera una tarea de la papelera a la carpeta-destino elegida.</summary>
    public void RestaurarEn(TareaFila fila, CarpetaTarea destino)
    {
        // Only tasks in the bin are restored; calls for any other task do nothing.
        if (!fila.Eliminada) return;
        MoverA(fila, destino);
    }

    /// <summary>Borrar directo desde la lista, sin abrir la ficha: soft-delete (papelera) o permanente si ya está allí.</summary>
    [RelayCommand]
    private void BorrarDesdeLista(TareaFila? fila)
    {
        if (fila is null) return;
        if (!PuedeEditar) { Avisar("No tienes permiso para modificar tareas.", true); return; }
        var id = fila.Id; var titulo = fila.Titulo;
        // A task already in the bin is deleted for good, while any other goes to the bin.
        if (fila.Eliminada)
        {
            Dialogo.Confirmar("", "¿Eliminar permanentemente «" + titulo + "»? Esta acción NO se puede deshacer.", () =>
            {
                var err = CrmTareas.EliminarPermanente(id);
                if (err is not null) { Avisar(err, true); return; }
                Refrescar(); Avisar("Tarea eliminada permanentemente");
            }, confirmar: "Eliminar", peligro: true);
        }
        else
        {
            Dialogo.Confirmar("", "¿Eliminar «" + titulo + "»? Queda en Eliminadas, de donde se puede restaurar.", () =>
            {
                var err = CrmTareas.Eliminar(id);
                if (err is not null) { Avisar(err, true); return; }
                Refrescar(); Avisar("Tarea eliminada");
            }, confirmar: "Eliminar", peligro: true);
        }
    }

    /// <summary>En el modal de una tarea eliminada: la vuelve a pendiente y cierra.</summary>
    [RelayCommand]
    private void RestaurarTarea()
    {
        if (TareaId <= 0) return;
        Restaurar(TareaId);
        ModalTareaAbierto = false;
    }

    private void Restaurar(long id)
    {
        var err = CrmTareas.Restaurar(id);
        if (err is not null) { Avisar(err, true); return; }
        Refrescar();
        Avisar("Tarea restaurada");
    }

    [RelayCommand]
    private void EliminarPermanente()
    {
        if (TareaId <= 0) return;
        if (!PuedeEditar) { TareaError = "No tienes permiso para modificar tareas."; return; }
        var id = TareaId;
        Dialogo.Confirmar("", "¿Eliminar permanentemente esta tarea? Esta acción NO se puede deshacer.", () =>
        {
            var err = CrmTareas.EliminarPermanente(id);
            if (err is not null) { Avisar(err, true); return; }
            ModalTareaAbierto = false;
            Refrescar();
            Avisar("Tarea eliminada permanentemente");
        }, confirmar: "Eliminar", peligro: true);
    }

    // ===== cliente y comentarios =====

    [RelayCommand]
    private void AbrirFichaCliente()
    {
        using var cn = Db.Open();
        // The client id is read fresh from the database. Tasks without a client do nothing and the
        // modal stays open.
        if (CrmTareas.Buscar(cn, TareaId)?.ClienteId is not { } cid || cid <= 0) return;
        ModalTareaAbierto = false;
        ClientesViewModel.FichaPendiente = cid;
        _irA?.Invoke("Lista de clientes");
    }

    [RelayCommand]
    private void VerEnMapa()
    {
        using var cn = Db.Open();
        if (CrmTareas.Buscar(cn, TareaId)?.ClienteId is { } cid && cid > 0)
            GeoClientesViewModel.ClientePendiente = cid;
        ModalTareaAbierto = false;
        _irA?.Invoke("Geo Clientes");
    }

    [RelayCommand]
    private void EnviarMensaje()
    {
        // Text that is only whitespace is ignored, but non-empty text is sent untrimmed.
        if (TareaId <= 0 || NuevoMensaje.Trim().Length == 0) return;
        var (_, err) = CrmTareas.AgregarComentario(TareaId, NuevoMensaje);
        if (err is not null) { TareaError = err; return; }
        NuevoMensaje = "";
        TareaError = "";
        CargarConversacion(TareaId);
    }

    /// <summary>Relee los comentarios y adjuntos de la tarea abierta en el modal.</summary>
    private void CargarConversacion(long tareaId)
    {
        using var cn = Db.Open();
        Comentarios.Clear();
        foreach (var c in CrmTareas.Comentarios(cn, tareaId))
            Comentarios.Add(new ComentarioFila
            {
                EsMio = string.Equals(c.Usuario, CrmTareas.UsuarioActual, StringComparison.OrdinalIgnoreCase),
                Usuario = c.Usuario,
                Mensaje = c.Mensaje,
                Cuando = c.CreatedAt?.ToString("dd-MM-yyyy HH:mm") ?? "",
            });
        Adjuntos.Clear();
        foreach (var a in CrmTareas.Adjuntos(cn, tareaId))
            Adjuntos.Add(new AdjuntoFila
            {
                Id = a.Id,
                Nombre = a.OriginalName.Length > 0 ? a.OriginalName : a.Filename,
                Detalle = CrmTareas.Tamano(a.SizeBytes) + (a.CreatedAt is { } f ? " · " + f.ToString("dd-MM-yyyy HH:mm") : ""),
            });
        OnPropertyChanged(nameof(SinComentarios));
        OnPropertyChanged(nameof(SinAdjuntos));
        OnPropertyChanged(nameof(CuentaComentarios));
    }

    // ===== adjuntos (BLOB en tareas_adjuntos) =====

    /// <summary>Elige un archivo y lo adjunta a la tarea.</summary>
    [RelayCommand]
    private async Task AdjuntarArchivo()
    {
        if (TareaId <= 0) return;
        if (!PuedeEditar) { TareaError = "No tienes permiso para modificar tareas."; return; }
        var ruta = await Plataforma.ElegirArchivo.Invoke("Adjunto de la tarea", CrmTareas.Extensiones);
        if (string.IsNullOrEmpty(ruta)) return;
        var err = CrmTareas.GuardarAdjunto(TareaId, ruta);
        if (err is not null) { TareaError = err; return; }
        TareaError = "";
        CargarConversacion(TareaId);
    }

    [RelayCommand]
    public void DescargarAdjunto(AdjuntoFila? fila)
    {
        if (fila is null) return;
        var (dest, err) = CrmTareas.DescargarAdjunto(fila.Id);
        // A null path without an error message is also treated as a failure.
        if (err is not null || dest is null)
        {
            TareaError = err ?? "No se pudo guardar el archivo.";
            return;
        }
        Plataforma.AbrirEnSistema.Invoke(dest);
        TareaError = "";
        Avisar("Archivo guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(dest));
    }

    [RelayCommand]
    public void EliminarAdjunto(AdjuntoFila? fila)
    {
        if (fila is null) return;
        if (!PuedeEditar) { TareaError = "No tienes permiso para modificar tareas."; return; }
        var id = fila.Id;
        Dialogo.Confirmar("", "¿Eliminar el archivo «" + fila.Nombre + "»?", () =>
        {
            var err = CrmTareas.EliminarAdjunto(id);
            if (err is not null) { TareaError = err; return; }
            CargarConversacion(TareaId);
        }, confirmar: "Eliminar", peligro: true);
    }

    // ===== editor de carpetas y tipos de tarea (modal) =====

    [ObservableProperty] private bool _tiposAbierto;

    [RelayCommand]
    private void AbrirTipos()
    {
        CargarTipos();
        TiposEstado = "";
        TiposAbierto = true;
    }

    [RelayCommand]
    private void CerrarTipos()
    {
        TiposAbierto = false;
        TiposEstado = "";
    }

    private void CargarTipos()
    {
        using var cn = Db.Open();
        _tipos = CrmTareas.Tipos(cn);
        TiposLista.Clear();
        foreach (var t in _tipos) TiposLista.Add(new TipoFila { T = t });
    }

    // ===== edición de un tipo =====

    [ObservableProperty] private bool _tipoEditAbierto;
    [ObservableProperty] private long _tipoId;
    [ObservableProperty] private IconoOpcion? _tipoIcono;
    [ObservableProperty] private ColorOpcion? _tipoColor;

    [RelayCommand]
    private void NuevoTipo()
    {
        TipoId = 0; TipoTitulo = "Nuevo tipo de tarea"; TipoNombre = "";
        // IconosDisponibles must not be empty. A missing "blue" leaves the color null.
        TipoIcono = IconosDisponibles[0];
        TipoColor = ColoresDisponibles.FirstOrDefault(c => c.Valor == "blue");
        TipoOrden = "";
        TipoError = "";
        TipoEditAbierto = true;
    }

    [RelayCommand]
    public void EditarTipo(TipoFila? fila)
    {
        if (fila is null) return;
        TipoId = fila.Id;
        TipoTitulo = "Tipo de tarea";
        TipoNombre = fila.Nombre;
        // The icon is matched first by its stored key, then by the resource it maps to, and
        // otherwise the first icon is used.
        TipoIcono = IconosDisponibles.FirstOrDefault(i => i.Sf == fila.T.Icono)
                    ?? IconosDisponibles.FirstOrDefault(i => i.Recurso == CrmTareas.RecursoIcono(fila.T.Icono))
                    ?? IconosDisponibles[0];
        TipoColor = ColoresDisponibles.FirstOrDefault(c => string.Equals(c.Valor, fila.T.Color, StringComparison.OrdinalIgnoreCase))
                    ?? ColoresDisponibles.FirstOrDefault(c => c.Valor == "blue");
        // The invariant culture keeps the number free of culture-specific grouping, so the
        // TryParse at save time reads it back.
        TipoOrden = fila.Orden.ToString(System.Globalization.CultureInfo.InvariantCulture);
        TipoError = "";
        TipoEditAbierto = true;
    }

    [RelayCommand]
    private void EliminarTipoFila(TipoFila? fila)
    {
        if (fila is not null) EliminarLista(fila.Nombre);
    }

    [RelayCommand]
    private void CerrarTipoEdit()
    {
        TipoEditAbierto = false;
        TipoError = "";
    }

    [RelayCommand]
    private void GuardarTipo()
    {
        if (!PuedeGestionarTipos) { TipoError = "No tienes permiso para administrar los tipos de tarea."; return; }
        // Text that is not an integer becomes null. The order is only sent when an existing type
        // is updated; new types ignore it.
        long? orden = long.TryParse(TipoOrden.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var o) ? o : null;
        string? err;
        if (TipoId == 0)
        {
            (_, err) = CrmTareas.CrearTipo(TipoNombre, TipoIcono?.Sf, TipoColor?.Valor);
        }
        else
        {
            err = CrmTareas.ActualizarTipo(TipoId, TipoNombre, TipoIcono?.Sf, TipoColor?.Valor, orden);
        }
        if (err is not null) { TipoError = err; return; }
        TipoEditAbierto = false;
        CargarTipos();
        // The menu is rebuilt right away so new or renamed types show up. A renamed active folder
        // falls back to "Todas".
        ArmarCarpetas();      // refleja al instante los tipos nuevos/editados en el menú lateral
        Listar();
        TiposEstado = "Tipo de tarea guardado";
    }

    [RelayCommand]
    public void AlternarTipo(TipoFila? fila)
    {
        if (fila is null) return;
        if (!PuedeGestionarTipos) { TiposEstado = "No tienes permiso para administrar los tipos de tarea."; return; }
        if (fila.Activo)
        {
            // The confirmation runs later and uses the fila captured here.
            Dialogo.Confirmar("", "¿Desactivar «" + fila.Nombre + "»? Sus tareas pasan a la carpeta General.", () =>
            {
                var err = CrmTareas.DesactivarTipo(fila.Id);
                TiposEstado = err ?? "Tipo «" + fila.Nombre + "» desactivado.";
                TrasCambiarTipos();
            }, confirmar: "Desactivar", peligro: true);
        }
        else
        {
            var err = CrmTareas.ActivarTipo(fila.Id);
            TiposEstado = err ?? "Tipo «" + fila.Nombre + "» activado.";
            TrasCambiarTipos();
        }
    }

    private void TrasCambiarTipos()
    {
        // Tasks are reread because deactivating or deleting a type moves its tasks to General.
        using (var cn = Db.Open()) { _todas = CrmTareas.Todas(cn); }
        CargarTipos();
        ArmarCarpetas();
        Listar();
    }
}
