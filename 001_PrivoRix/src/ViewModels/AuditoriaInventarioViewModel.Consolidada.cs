/*
 * Lists inventory audits as read-only rows, with filter combos and header KPIs. The constructor
 * and the Actualizar and Limpiar commands all go through Cargar. Cargar rebuilds the combo lists,
 * resolves the branch the session may see, builds one parameterized SQL query from the current
 * filters, and replaces Filas and the KPI strings. When there is no session it blanks the rows and
 * KPIs and refills the combos. A failure that AppLog.Absorb accepts clears the rows and KPIs but
 * leaves the filters as they were.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.ViewModels.Empleados;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.ViewModels;

/// <summary>Fila de auditoría para listar (lectura, 19e).</summary>
public sealed class AuditoriaFilaRow
{
    /// <summary>
    /// Display strings, already formatted by Cargar. The two state booleans are always set as
    /// opposites of each other.
    /// </summary>
    public string Numero { get; init; } = "";
    public string Fecha { get; init; } = "";
    public string Auditor { get; init; } = "";
    public string Sucursal { get; init; } = "";
    public bool EstadoAbierta { get; init; }
    public bool EstadoFinalizada { get; init; }
    public string Estado { get; init; } = "";
    /// <summary>
    /// Cargar always sets this to false, and Saldos to the matching text.
    /// </summary>
    public bool SaldosAplicados { get; init; }
    public string Saldos { get; init; } = "Sin aplicar";
    public string Items { get; init; } = "";
    /// <summary>
    /// True when the sum of absolute differences across the audit's items is zero, including when
    /// the audit has no items.
    /// </summary>
    public bool SinDif { get; init; }
}

/// <summary>
/// Vista Auditoría de inventario consolidada (19e). Migra las funciones de BlindInventario.cs
/// del legacy WPF: lista las auditorias con auditor, sucursal, fecha, estado e items.
/// Filtros (sucursal, usuario, estado, texto en buscador, rango de fecha) y KPIs en el encabezado.
/// Lectura; el intake queda dormido hasta fase autorizada (no se amplía).
/// </summary>
public sealed partial class AuditoriaInventarioViewModel : ViewModelBase
{
    /// <summary>
    /// Starts with only the "all" entry, so the combo has something to bind before the
    /// constructor's Cargar fills it.
    /// </summary>
    private System.Collections.Generic.List<PrivoRix.Models.ComboItem> _sucursales =
        new() { PrivoRix.Models.ComboItem.Todas };
    public System.Collections.Generic.List<PrivoRix.Models.ComboItem> Sucursales
    {
        get => _sucursales;
        private set => SetProperty(ref _sucursales, value);
    }
    /// <summary>
    /// Cargar assigns this with ??=, so a user's choice survives a reload. Only Limpiar puts it
    /// back to the entry with a null Id.
    /// </summary>
    [ObservableProperty] private PrivoRix.Models.ComboItem? _sucursalSel;
    private System.Collections.Generic.List<PrivoRix.Models.ComboItem> _usuarios =
        new() { PrivoRix.Models.ComboItem.Todos };
    public System.Collections.Generic.List<PrivoRix.Models.ComboItem> Usuarios
    {
        get => _usuarios;
        private set => SetProperty(ref _usuarios, value);
    }
    [ObservableProperty] private PrivoRix.Models.ComboItem? _usuarioSel;
    private System.Collections.Generic.List<PrivoRix.Models.ComboItem> _estados =
        AuditoriaInventarioCore.CrearEstados();
    public System.Collections.Generic.List<PrivoRix.Models.ComboItem> Estados
    {
        get => _estados;
        private set => SetProperty(ref _estados, value);
    }
    [ObservableProperty] private PrivoRix.Models.ComboItem? _estadoSel;
    [ObservableProperty] private string? _buscar;
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private string? _kpiAuditorias;
    [ObservableProperty] private string? _kpiItemsDif;
    [ObservableProperty] private string? _kpiMerma;
    [ObservableProperty] private string? _kpiFaltante;
    [ObservableProperty] private string? _kpiSobrante;
    private ObservableCollection<AuditoriaFilaRow> _filas = new();
    public ObservableCollection<AuditoriaFilaRow> Filas
    {
        get => _filas;
        private set => SetProperty(ref _filas, value);
    }

    /// <summary>
    /// Created lazily, once, inside Cargar. The role check runs each time the command executes, not
    /// when it is created.
    /// </summary>
    public IRelayCommand? VolverInventarioCommand { get; private set; }

    public AuditoriaInventarioViewModel()
    {
        Cargar();
    }

    [RelayCommand] private void Actualizar() => Cargar();
    [RelayCommand] private void Limpiar()
    {
        // Clears every filter and selects the null-Id entries before reloading. Setting these
        // properties alone does not run a query.
        Desde = Hasta = null;
        Buscar = null;
        SucursalSel = Sucursales.FirstOrDefault(s => s.Id == null);
        UsuarioSel = Usuarios.FirstOrDefault(u => u.Id == null);
        EstadoSel = Estados.FirstOrDefault(e => e.Id == null);
        Cargar();
    }

    private void Cargar()
    {
        try
        {
            // Opened before the session check, because the no-session branch also needs it to fill
            // the branch combo.
            var con = Db.Open();

            // 24B-C2: el botón Volver respeta el rol — el súper vuelve a Inventario (su operativa),
            // un jefe al Dashboard.
            VolverInventarioCommand ??= new RelayCommand(() => App.Main?.Go(
                PrivoRix.Views.AreaAccesoCore.Permitido(App.Session?.RolModo, PrivoRix.Seguridad.Areas.Inventario)
                    ? "inventario" : "inicio"));
            // With no session, the combos are still filled so the view can show its filters, but
            // no audits are queried.
            if (App.Session == null)
            {
                KpiAuditorias = KpiItemsDif = KpiMerma = KpiFaltante = KpiSobrante = null;
                Filas = new ObservableCollection<AuditoriaFilaRow>();
                Sucursales = AuditoriaInventarioCore.PoblarSucursales(con, "");
                Usuarios = new List<PrivoRix.Models.ComboItem> { PrivoRix.Models.ComboItem.Todos };
                Estados = AuditoriaInventarioCore.CrearEstados();
                SucursalSel ??= Sucursales.FirstOrDefault(s => s.Id == null);
                UsuarioSel ??= Usuarios.FirstOrDefault(u => u.Id == null);
                EstadoSel ??= Estados.FirstOrDefault(e => e.Id == null);
                return;
            }
            // When verTodo is false, sucVisible pins every later list, the KPIs and the WHERE
            // clause to the session's branch.
            bool verTodo = AuditoriaInventarioCore.TodasLasSucursales(con, App.Session.UsuarioId ?? "");
            string sucVisible = verTodo ? "" : (App.Session.SucursalId ?? "");

            // 24B-C1: el rol con la sucursal fija no ve la lista de sucursales (no flexibiliza).
            Sucursales = PrivoRix.Views.CollectionFilterCore.Para("auditoria", verTodo, "")
                ? AuditoriaInventarioCore.PoblarSucursales(con, sucVisible)
                : AuditoriaInventarioCore.SucursalesFilaUnica(sucVisible);
            // These selections are taken from lists that were just rebuilt. The ??= keeps an
            // existing selection and only fills one in when it is null.
            SucursalSel ??= Sucursales.FirstOrDefault(s => s.Id == null);
            Usuarios = AuditoriaInventarioCore.ListarUsuarios(con, sucVisible);
            UsuarioSel ??= Usuarios.FirstOrDefault(u => u.Id == null);
            Estados = AuditoriaInventarioCore.CrearEstados();
            EstadoSel ??= Estados.FirstOrDefault(e => e.Id == null);

            var suc = SucursalSel?.Id;
            var usr = UsuarioSel?.Id;
            var estado = EstadoSel?.Id;
            var buscar = string.IsNullOrWhiteSpace(Buscar) ? null : Buscar!.Trim();
            // With no dates chosen, the range runs from ten years ago up to, but not including,
            // tomorrow, so audits from today are included.
            var desde = Desde ?? DateTime.Today.AddYears(-10);
            var hasta = Hasta ?? DateTime.Today.AddDays(1);

            // The KPIs follow only the visible branch and the date range. The user, state, text
            // and selected-branch filters do not change them.
            var kpi = AuditoriaInventarioCore.ConsultarKpiConSobrantes(con, sucVisible, desde, hasta);
            var r = con.CreateCommand();
            // The column positions marked 0–7 are the indexes the reader loop uses below. Any
            // change to the SELECT must keep them in step.
            var sb = new System.Text.StringBuilder(@"
SELECT a.id,                                            -- 0
       a.fecha_inicio,                                  -- 1
       (SELECT COUNT(1) FROM Item_Auditoria x WHERE x.id_auditoria = a.id) AS items,   -- 2
       COALESCE((SELECT SUM(ABS(x.sobrante_faltante)) FROM Item_Auditoria x WHERE x.id_auditoria = a.id), 0) AS dif,  -- 3
       a.abierta,                                       -- 4
       a.id_usuario_finalizador,                        -- 5
       u.nombre AS auditor,                             -- 6
       s.nombre AS suc                                  -- 7
FROM Auditorias a
LEFT JOIN Usuarios u ON u.id = a.id_usuario_finalizador
LEFT JOIN Sucursales s ON s.id = a.id_sucursal
WHERE a.fecha_inicio >= $desde AND a.fecha_inicio < $hasta
");
            // Only the date part is sent, with the time set to midnight. The upper bound is
            // exclusive: Hasta = 5 March includes audits up to 4 March 23:59 and leaves out 5
            // March itself.
            r.Parameters.AddWithValue("$desde", desde.ToString("yyyy-MM-dd 00:00:00"));
            r.Parameters.AddWithValue("$hasta", hasta.ToString("yyyy-MM-dd 00:00:00"));
            var sbCond = new System.Text.StringBuilder();
            // A user restricted to one branch gets their session branch plus audits with no
            // branch, whatever the combo shows. Only a user who may see every branch filters by
            // the selected branch.
            if (!verTodo)
            {
                sbCond.Append(" AND (a.id_sucursal = $suc OR a.id_sucursal IS NULL)");
                r.Parameters.AddWithValue("$suc", App.Session.SucursalId ?? "");
            }
            else if (suc != null)
            {
                sbCond.Append(" AND a.id_sucursal = $suc");
                r.Parameters.AddWithValue("$suc", suc);
            }
            if (usr != null)
            {
                sbCond.Append(" AND a.id_usuario_finalizador = $usr");
                r.Parameters.AddWithValue("$usr", usr);
            }
            // The state filter applies only when it matches one of the two constants; any other Id
            // adds no condition.
            if (estado == AuditoriaInventarioCore.EstadoAbierta) sbCond.Append(" AND a.abierta = 1");
            else if (estado == AuditoriaInventarioCore.EstadoFinalizada) sbCond.Append(" AND a.abierta = 0");
            if (!string.IsNullOrEmpty(buscar))
            {
                // The text must equal the audit id exactly, or appear anywhere in the auditor or
                // branch name. $l is bound once and used twice.
                sbCond.Append(" AND (a.id = $t OR u.nombre LIKE $l OR s.nombre LIKE $l)");
                r.Parameters.AddWithValue("$t", buscar);
                r.Parameters.AddWithValue("$l", "%" + buscar + "%");
            }
            sb.Append(sbCond);
            // Newest first, with the id breaking ties between audits that started at the same
            // moment.
            sb.Append(" ORDER BY a.fecha_inicio DESC, a.id DESC");
            r.CommandText = sb.ToString();

            var filas = new ObservableCollection<AuditoriaFilaRow>();
            using var reader = r.ExecuteReader();
            while (reader.Read())
            {
                // The counts come as integers that Convert.ToInt64 reads. The date, finalizer and
                // both names can be NULL because of the LEFT JOINs.
                var id = Convert.ToInt64(reader.GetValue(0));
                var f = reader.IsDBNull(1) ? null : System.Convert.ToString(reader.GetValue(1));
                var items = Convert.ToInt64(reader.GetValue(2));
                var dif = Convert.ToInt64(reader.GetValue(3));
                var abierta = Convert.ToInt64(reader.GetValue(4)) == 1;
                var idAue = reader.IsDBNull(5) ? (long?)null : Convert.ToInt64(reader.GetValue(5));
                var labelAue = reader.IsDBNull(6) ? null : System.Convert.ToString(reader.GetValue(6));
                var labelSuc = reader.IsDBNull(7) ? null : System.Convert.ToString(reader.GetValue(7));

                // The auditor label falls back in order: joined name, then "Auditor #" with the
                // finalizer id, then "Sin auditor" when there is no finalizer.
                filas.Add(new AuditoriaFilaRow
                {
                    Numero = id.ToString(),
                    Fecha = AuditoriaInventarioCore.FechaBonita(f),
                    Auditor = labelAue ?? (idAue != null ? "Auditor #" + idAue : "Sin auditor"),
                    Sucursal = labelSuc ?? "Sin sucursal",
                    EstadoAbierta = abierta,
                    EstadoFinalizada = !abierta,
                    Estado = AuditoriaInventarioCore.EstadoTexto(abierta),
                    SaldosAplicados = false, // columna no existe; siempre false (sin mutación)
                    Saldos = AuditoriaInventarioCore.SaldosTexto(false),
                    Items = AuditoriaInventarioCore.ItemsTexto(items),
                    SinDif = dif == 0
                });
            }
            // The whole collection is replaced, not cleared, so the SetProperty in Filas raises a
            // change notification and the grid rebinds.
            Filas = filas;
            // es-AR N0 uses a dot as the thousands separator and no decimals, so 12345 shows as
            // "12.345".
            var fmt = new System.Globalization.CultureInfo("es-AR");
            KpiAuditorias = kpi.Auditorias.ToString("N0", fmt);
            KpiItemsDif = kpi.ItemsDif.ToString("N0", fmt);
            KpiMerma = kpi.Merma.ToString("N0", fmt);
            KpiFaltante = kpi.SoloFaltante.ToString("N0", fmt);
            KpiSobrante = kpi.SoloSobrante.ToString("N0", fmt);
        }
        catch (Exception ex) when (AppLog.Absorb(ex))
        {
            // Only the results are cleared here. The combos and selections stay, so Actualizar can
            // retry with the same filters.
            KpiAuditorias = KpiItemsDif = KpiMerma = KpiFaltante = KpiSobrante = null;
            Filas = new ObservableCollection<AuditoriaFilaRow>();
        }
    }
}
