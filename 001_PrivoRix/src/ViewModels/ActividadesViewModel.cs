/*
 * Lists CRM activities grouped by day and edits them through a modal. Refrescar reloads the client
 * and user lists, then calls Cargar, which queries activities with the current filters and
 * rebuilds Grupos. Every filter property fires a change hook that calls Cargar, so each filter
 * edit reruns the query. NuevaActividad or AbrirActividad fill the Act* modal fields, and
 * GuardarActividad creates or updates depending on EsNueva. Deletion waits for confirmation in
 * Dialogo, and navigation goes through the optional irA callback, with the target client id passed
 * via static properties on the other view models.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// Actividades CRM (port de Actividades.xaml.cs): listado agrupado por día, filtros (cliente/tipo/
    /// usuario/resultado/rango de fechas), y modal de actividad (Nueva/Editar: cliente, tipo, fecha,
    /// descripción, resultado, "Crear tarea de seguimiento" en alta), eliminar con confirmación.
    /// </summary>
    public partial class ActividadesViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        /// <summary>
        /// Navigation callback taking a screen name; when null, the navigation commands still set
        /// their pending state but do not switch screens.
        /// </summary>
        private readonly Action<string>? _irA;

        [ObservableProperty] private ClienteItem? _filtroCliente;
        [ObservableProperty] private ComboItemTexto _filtroTipo;
        [ObservableProperty] private string _filtroUsuario;
        [ObservableProperty] private DateTime? _filtroDesde;
        [ObservableProperty] private DateTime? _filtroHasta;

        [ObservableProperty] private string _estado = "";
        [ObservableProperty] private bool _estadoEsError;

        /// <summary>
        /// Computed from Grupos without automatic notification, so Cargar raises its change after
        /// rebuilding the groups.
        /// </summary>
        public bool SinActividades => Grupos.Count == 0;

        /// <summary>Valor del filtro "Usuario" que equivale a no filtrar por usuario.</summary>
        public const string TodosLosUsuarios = "Todos";

        // Modal Nueva/Editar.
        [ObservableProperty] private bool _modalAbierto;
        [ObservableProperty] private bool _esNueva;
        [ObservableProperty] private long _actividadId;
        [ObservableProperty] private string _tituloModal = "Nueva actividad";
        [ObservableProperty] private ClienteItem? _actCliente;
        [ObservableProperty] private string _actClienteNombre = "";
        [ObservableProperty] private ComboItemTexto _actTipo = null!;
        [ObservableProperty] private DateTime? _actFecha;
        [ObservableProperty] private string _actDescripcion = "";
        [ObservableProperty] private string _actResultado = "";
        [ObservableProperty] private bool _actSeguimiento;
        [ObservableProperty] private string _actError = "";

        /// <summary>
        /// Registrar, editar y eliminar actividades requiere el permiso <c>geo_consultar</c>;
        /// sin él sólo se ve el listado.
        /// </summary>
        public bool PuedeEditar => Session.HasPerm("geo_consultar");

        /// <summary>El refresco automático sólo corre sin modal ni diálogo abierto.</summary>
        public bool PuedeRefrescarSolo => !ModalAbierto && !Dialogo.Abierto;
        /// <summary>
        /// Shared confirmation dialog; while it is open, PuedeRefrescarSolo is false.
        /// </summary>
        public DialogoInv Dialogo { get; } = new();

        public ObservableCollection<GrupoActividades> Grupos { get; } = new();
        public List<ClienteItem> Clientes { get; private set; } = new();
        public List<ComboItemTexto> TiposFiltro { get; } = new List<ComboItemTexto> { new("", "Todos") }
            .Concat(CrmActividades.Tipos.Select(t => new ComboItemTexto(t.Valor, t.Etiqueta))).ToList();
        public List<ComboItemTexto> Tipos { get; } = CrmActividades.Tipos
            .Select(t => new ComboItemTexto(t.Valor, t.Etiqueta)).ToList();
        public List<string> UsuariosFiltro { get; private set; } = new();

        [ObservableProperty]
        private string _filtroResultado = "";

        public ActividadesViewModel(Action<string>? irA = null)
        {
            _irA = irA;
            // Each assignment fires its change hook and so already runs Cargar; Refrescar then
            // loads clients and users and loads the list once more.
            FiltroTipo = TiposFiltro[0];
            FiltroUsuario = TodosLosUsuarios;
            Refrescar();
        }

        // --- Vivo -------------------------------------------------------------

        public IReadOnlyCollection<string> TablasQueMira { get; } =
            new[] { "clientes_actividades", "clientes_tareas", "clientes", "usuarios" };

        /// <summary>
        /// Reloads lookup data first and then the list, so the user filter can be checked against
        /// fresh users before querying.
        /// </summary>
        public void Refrescar()
        {
            using (var cfg = Db.Open())
            {
                // Only clients in state Activo or Inactivo that are not deleted, sorted by name
                // ignoring case; AbrirActividad looks clients up in this list.
                Clientes = Db.Query(cfg,
                        @"SELECT id, rut, razon_social FROM clientes
                                       WHERE estado IN ('Activo','Inactivo') AND borrado = 0
                                       ORDER BY razon_social COLLATE NOCASE")
                    .Select(r => new ClienteItem
                    {
                        Id = Convert.ToInt64(r["id"]),
                        Rut = r["rut"] as string ?? "",
                        RazonSocial = r["razon_social"] as string ?? ""
                    }).ToList();
                UsuariosFiltro = new List<string> { TodosLosUsuarios };
                UsuariosFiltro.AddRange(CrmActividades.Usuarios(cfg));
            }
            // Both lists are replaced rather than mutated, so bindings only see them through these
            // explicit notifications.
            OnPropertyChanged(nameof(Clientes));
            OnPropertyChanged(nameof(UsuariosFiltro));

            if (FiltroUsuario == null || !UsuariosFiltro.Contains(FiltroUsuario))
                FiltroUsuario = TodosLosUsuarios;
            Cargar();
        }

        // Filtros reactivos (port XAML: los controles disparaban Cargar por evento).
        partial void OnFiltroClienteChanged(ClienteItem? value) => Cargar();
        partial void OnFiltroTipoChanged(ComboItemTexto value) => Cargar();
        partial void OnFiltroUsuarioChanged(string value) => Cargar();
        partial void OnFiltroResultadoChanged(string value) => Cargar();
        partial void OnFiltroDesdeChanged(DateTime? value) => Cargar();
        partial void OnFiltroHastaChanged(DateTime? value) => Cargar();

        public void Cargar()
        {
            using var cfg = Db.Open();
            List<ActividadCrm> lista = CrmActividades.Listar(cfg, new FiltroActividades(
                FiltroCliente?.Id,
                FiltroTipo?.Valor,
                FiltroUsuario == TodosLosUsuarios ? "" : FiltroUsuario,
                FiltroResultado,
                FiltroDesde,
                FiltroHasta));

            // The bound collection is cleared and refilled in place rather than replaced.
            Grupos.Clear();
            // Agrupadas por día, más recientes primero.
            foreach (var g in lista.GroupBy(a => (a.Fecha ?? a.CreatedAt)?.Date ?? DateTime.MinValue)
                                   .OrderByDescending(g => g.Key))
            {
                Grupos.Add(new GrupoActividades
                {
                    Titulo = TituloDia(g.Key),
                    Items = g.Select(a => new ActividadFila { A = a }).ToList()
                });
            }
            OnPropertyChanged(nameof(SinActividades));
        }

        /// <summary>Encabezado de grupo: "Lunes dd-MM-yyyy" (o "Sin fecha").</summary>
        public static string TituloDia(DateTime dia)
        {
            // DateTime.MinValue is the key Cargar gives activities with neither Fecha nor
            // CreatedAt.
            if (dia == DateTime.MinValue) return "Sin fecha";
            // The es-CL day name comes lowercase, so its first letter is raised: "martes" becomes
            // "Martes" followed by the date in dd-MM-yyyy.
            var dn = dia.ToString("dddd", CultureInfo.GetCultureInfo("es-CL"));
            return char.ToUpperInvariant(dn[0]) + dn[1..] + " " + dia.ToString("dd-MM-yyyy");
        }

        [RelayCommand]
        private void LimpiarFiltros()
        {
            FiltroCliente = null;
            // Each reset fires its own change hook and reloads the list, and Cargar runs once more
            // at the end.
            FiltroTipo = TiposFiltro[0];
            FiltroUsuario = TodosLosUsuarios;
            FiltroResultado = "";
            FiltroDesde = null;
            FiltroHasta = null;
            Cargar();
        }

        // --- Modal Nueva/Editar / Eliminar ------------------------------------

        private void Avisar(string texto, bool error = false)
        {
            // The error flag is set before the text, so anything reacting to Estado already sees
            // the matching flag.
            EstadoEsError = error;
            Estado = texto;
        }

        [RelayCommand]
        private void NuevaActividad()
        {
            // Resets every modal field so nothing carries over from a previously opened activity;
            // the type defaults to the first entry and the date to today.
            if (!PuedeEditar) { Avisar("No tienes permiso para registrar actividades.", true); return; }
            EsNueva = true;
            ActividadId = 0;
            TituloModal = "Nueva actividad";
            ActCliente = null;
            ActClienteNombre = "";
            ActTipo = Tipos[0];
            ActFecha = DateTime.Today;
            ActDescripcion = "";
            ActResultado = "";
            ActSeguimiento = false;
            ActError = "";
            ModalAbierto = true;
        }

        [RelayCommand]
        public void AbrirActividad(ActividadFila? fila)
        {
            if (fila == null) return;
            EsNueva = false;
            ActividadId = fila.Id;
            TituloModal = "Actividad";
            // Opening needs no permission, so the modal also serves as a read-only view. The
            // client may not be found if it is outside the Activo/Inactivo list, so the displayed
            // name comes from the row, with "—" when it is empty.
            ActCliente = Clientes.FirstOrDefault(c => c.Id == fila.ClienteId);
            ActClienteNombre = fila.ClienteNombre.Length > 0 ? fila.ClienteNombre : "—";
            // An unknown type falls back to the first type, and a missing Fecha falls back to the
            // date part of CreatedAt.
            ActTipo = Tipos.FirstOrDefault(t => t.Valor == fila.A.Tipo) ?? Tipos[0];
            ActFecha = fila.A.Fecha ?? fila.A.CreatedAt?.Date;
            ActDescripcion = fila.A.Descripcion;
            ActResultado = fila.A.Resultado;
            ActSeguimiento = false;
            ActError = "";
            ModalAbierto = true;
        }

        [RelayCommand]
        private void CerrarModal()
        {
            ModalAbierto = false;
            ActError = "";
        }

        [RelayCommand]
        private void GuardarActividad()
        {
            if (!PuedeEditar) { ActError = "No tienes permiso para registrar actividades."; return; }
            // A null type selection is saved as "nota".
            string tipo = ActTipo?.Valor ?? "nota";

            if (EsNueva)
            {
                // Only creation needs a client; Actualizar identifies the record by ActividadId
                // alone.
                if (ActCliente == null) { ActError = "Selecciona cliente válido"; return; }
                // A new activity without a date is stored with today's date, whereas the edit path
                // passes ActFecha through even when it is null.
                string error = CrmActividades.Crear(ActCliente.Id, tipo, ActDescripcion, ActResultado, ActFecha ?? DateTime.Today).Error;
                if (error != null) { ActError = error; return; }

                string? errorTarea = null;
                // The follow-up task is attempted only after the activity was created. It is
                // assigned to the current user with priority "media" and a due date from
                // VencimientoSeguimiento, and its title includes the type value.
                if (ActSeguimiento)
                {
                    errorTarea = CrmTareas.Crear(ActCliente.Id, "Seguimiento", "Seguimiento · " + tipo,
                                    ActDescripcion, CrmActividades.VencimientoSeguimiento(),
                                    Session.Usuario, "media").Error;
                }

                // A failed task does not undo the activity: the modal still closes and the list
                // reloads before the combined error is shown.
                ModalAbierto = false;
                Cargar();
                if (errorTarea != null)
                {
                    Avisar("Actividad guardada, pero no se pudo crear la tarea de seguimiento: " + errorTarea, true);
                    return;
                }
                Avisar(ActSeguimiento ? "Actividad guardada y tarea de seguimiento creada" : "Actividad guardada");
            }
            else
            {
                string error = CrmActividades.Actualizar(ActividadId, tipo, ActDescripcion, ActResultado, ActFecha);
                if (error != null) { ActError = error; return; }
                ModalAbierto = false;
                Cargar();
                Avisar("Actividad guardada");
            }
        }

        [RelayCommand]
        public void CrearTareaSeguimiento(ActividadFila? fila)
        {
            if (fila == null) return;
            if (!PuedeEditar) { Avisar("No tienes permiso para crear tareas.", true); return; }
            // A row with a client id of zero or less has no client to attach the task to;
            // otherwise the title uses the client name, or "cliente" when the name is empty.
            if (fila.ClienteId <= 0) { Avisar("Esta actividad no tiene un cliente al que asignarle la tarea.", true); return; }
            string error = CrmTareas.Crear(fila.ClienteId, "Seguimiento",
                                           "Seguimiento · " + (fila.ClienteNombre.Length > 0 ? fila.ClienteNombre : "cliente"),
                                           "", CrmActividades.VencimientoSeguimiento(),
                                           Session.Usuario, "media").Error;
            if (error != null) { Avisar(error, true); return; }
            Avisar("Tarea de seguimiento creada");
        }

        [RelayCommand]
        public void EliminarActividad(ActividadFila? fila)
        {
            if (fila == null) return;
            if (!PuedeEditar) { Avisar("No tienes permiso para eliminar actividades.", true); return; }
            // The id is captured for the closure, which runs only if the user confirms in the
            // dialog.
            long id = fila.Id;
            Dialogo.Confirmar("", "¿Eliminar esta actividad?", () =>
            {
                string error = CrmActividades.Eliminar(id);
                if (error != null) { Avisar(error, true); return; }
                Cargar();
                Avisar("Actividad eliminada");
            }, "Eliminar");
        }

        /// <summary>Abre la Lista de clientes posicionada en el cliente de la actividad.</summary>
        [RelayCommand]
        public void AbrirFichaCliente(ActividadFila? fila)
        {
            if (fila == null || fila.ClienteId <= 0) return;
            // The pending client id is stored statically before navigating, so the client list
            // screen can pick it up when shown.
            ClientesViewModel.FichaPendiente = fila.ClienteId;
            _irA?.Invoke("Lista de clientes");
        }

        [RelayCommand]
        private void VerEnMapa()
        {
            // The pending map client is set only when a client is selected, but the modal closes
            // and navigation happens either way.
            if (ActCliente != null) GeoClientesViewModel.ClientePendiente = ActCliente.Id;
            ModalAbierto = false;
            _irA?.Invoke("Geo Clientes");
        }
    }
}
