/*
 * Runs the form that creates a new client. The constructor fills the comuna, state and
 * line-of-business lists from the database, picks default selections, and connects the shared
 * location editor to the form's address and comuna. Change handlers on the form properties keep
 * that editor's search text, map centre and marker colour in step with the form. Guardar validates
 * the form, rejects a duplicate RUT, and inserts the client with its business state and location
 * in one transaction. Both Guardar and Cancelar finish the single-use Resultado task, which the
 * caller awaits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.ViewModels;

public partial class AltaClienteViewModel : ObservableObject
{
    public string TituloFormulario => "Nuevo cliente";

    [ObservableProperty] private ComboItem? _editComuna;

    [ObservableProperty] private EstadoClienteItem? _editEstado;

    // 0 = pestaña Ficha, 1 = pestaña Ubicación.
    [ObservableProperty] private int _pestaniaFicha;

    public List<ComboItem> ComunasCombo { get; } = new();
    public List<EstadoClienteItem> EstadosCombo { get; } = new();
    public List<string> GirosNombres { get; private set; } = new();

    // Editor de ubicación (Ficha + mapa + búsqueda) compartido con la edición del cliente.
    public UbicacionesClienteEditor Ubicaciones { get; } = new();

    public AltaClienteViewModel()
    {
        using var cn = Db.Open();
        // The placeholder goes in first so that index 0 is the "no selection" entry that the
        // constructor selects later; only entries with a positive Id are saved as a real comuna.
        ComunasCombo.Add(InvComun.Vacio("–Seleccione–"));
        foreach (var r in Db.Query(cn, "SELECT id, comuna FROM comunas WHERE activo = 1 AND borrado = 0 ORDER BY comuna COLLATE NOCASE"))
            ComunasCombo.Add(new ComboItem((long)r["id"], (string)r["comuna"]));

        // Id 0 marks the placeholder, so saving writes NULL for the category instead of an id.
        EstadosCombo.Add(new EstadoClienteItem { Id = 0, Nombre = "–Seleccione el estado–" });
        foreach (var r in Db.Query(cn, "SELECT id, name, color FROM categories WHERE borrado = 0 ORDER BY name COLLATE NOCASE"))
            EstadosCombo.Add(new EstadoClienteItem
            {
                Id = (long)r["id"],
                Nombre = (string)r["name"],
                Color = GeoClientesViewModel.NormalizarColor(r["color"] as string),
            });

        GirosNombres = Db.Query(cn, "SELECT nombre FROM giros WHERE estado = 1 AND borrado = 0 ORDER BY nombre COLLATE NOCASE")
            .Select(r => (string)r["nombre"]).ToList();

        EditComuna = ComunasCombo[0];
        // Defaults to the state literally named "Cliente Activo" when it exists, otherwise to the
        // placeholder.
        EditEstado = EstadosCombo.FirstOrDefault(x => x.Nombre == "Cliente Activo") ?? EstadosCombo[0];

        // El editor de ubicación toma la dirección y la comuna de la ficha.
        Ubicaciones.DatosDireccion = () => (EditDireccion, EditComuna is { Id: > 0 } cm ? cm.Nombre : "", EditComuna?.Id ?? 0);
        // Runs after DatosDireccion is assigned, so the editor can already read the form data
        // while it resets.
        Ubicaciones.Limpiar();
    }

    /// <summary>
    /// Completed at most once; TrySetResult ignores any later save or cancel.
    /// </summary>
    private readonly TaskCompletionSource<object?> _fin = new();
    public Task<object?> Resultado => _fin.Task;
    public bool Terminado => _fin.Task.IsCompleted;

    [ObservableProperty] private string _editRut = "";

    partial void OnEditRutChanged(string value)
    {
        var limpio = ClientesViewModel.LimpiarEntradaRut(value);
        // Assigning runs this handler again, and the repetition stops once the cleaned text equals
        // the value.
        if (limpio != value) EditRut = limpio;
    }

    [ObservableProperty] private string _editNombre = "";
    [ObservableProperty] private string _editDireccion = "";
    [ObservableProperty] private string _editGiro = "";
    [ObservableProperty] private string _editContacto = "";
    [ObservableProperty] private string _editTelefono = "";
    [ObservableProperty] private string _editEmail = "";
    [ObservableProperty] private string _editNotas = "";
    [ObservableProperty] private bool _editSeguimiento = true;
    [ObservableProperty] private string _errorFicha = "";

    partial void OnEditDireccionChanged(string value)
    {
        Ubicaciones.RefrescarTextoBuscar();
        Ubicaciones.AlCambiarDireccion();
    }

    partial void OnEditComunaChanged(ComboItem? value)
    {
        Ubicaciones.RefrescarTextoBuscar();
        // Si el cliente todavía no tenía ubicación, el mapa se centra en la comuna elegida.
        if (Ubicaciones.SinUbicaciones && value is { Id: > 0 })
            Ubicaciones.CentrarEnZona(value.Id);
        Ubicaciones.AlCambiarDireccion();
    }

    partial void OnEditEstadoChanged(EstadoClienteItem? value) => Ubicaciones.FijarColor(value?.Color);

    partial void OnPestaniaFichaChanged(int value) => Ubicaciones.RefrescarTextoBuscar();

    [RelayCommand]
    private void Guardar()
    {
        // Stops a second click from inserting the client twice after a successful save.
        if (Terminado) return;

        var nombre = EditNombre.Trim();
        var rut = EditRut.Trim();
        if (string.IsNullOrWhiteSpace(nombre))
        {
            Fallo("RUT y Razón Social son obligatorios");
            return;
        }

        // Si alguien pega el RUT en el campo "Razón Social", se rechaza en vez de guardarlo como nombre.
        if (System.Text.RegularExpressions.Regex.IsMatch(nombre, @"^[0-9]{7,8}-[0-9Kk]$"))
        {
            Fallo("Por favor ingrese la Razón Social, no un RUT.");
            return;
        }

        // The RUT is optional and is only checked when the user typed one.
        if (rut.Length > 0 && !Services.OrdenTrabajoService.RutValido(rut))
        {
            Fallo("El RUT no es válido.");
            return;
        }

        // Una coordenada escrita a mano y fuera de rango impide guardar.
        if (Ubicaciones.ErrorCoordenadas is { Length: > 0 })
        {
            // Moves to the Ubicación tab and opens the selected location's card so the bad
            // coordinate is visible.
            PestaniaFicha = 1;
            Ubicaciones.AbrirTarjeta(Ubicaciones.Elegida);
            ErrorFicha = "Revise las coordenadas de la ubicación.";
            return;
        }

        using var cn = Db.Open();
        // The SQL removes dots and hyphens and uppercases the stored RUT, so "12.345.678-k"
        // becomes "12345678K"; blank and deleted rows never count as duplicates.
        if (rut.Length > 0 && Db.Scalar<long>(cn,
            @"SELECT COUNT(*) FROM clientes
                                   WHERE upper(replace(replace(rut,'.',''),'-','')) = $r AND rut <> '' AND borrado = 0",
            ("$r", Services.OrdenTrabajoService.LimpiarRut(rut))) > 0)
        {
            Fallo("Ya existe un cliente con este RUT");
            return;
        }

        var giro = EditGiro.Trim();
        var direccion = EditDireccion.Trim();

        long id;
        // Disposing the transaction without calling Commit rolls back the giro, the client row and
        // the location together.
        using (var tx = cn.BeginTransaction())
        {
            ClientesViewModel.RegistrarGiro(cn, giro);
            Db.Execute(cn,
                @"INSERT INTO clientes (rut, razon_social, direccion, giro, comuna, comuna_id, contacto, telefono,
                                                   email, notas, categoria_id, seguimiento, estado)
                             VALUES ($r, $n, $dir, $giro, $comuna, $comuna_id, $con, $tel, $email, $notas, $cat, $seg, 'Activo')",
                ("$r", rut), ("$n", nombre), ("$dir", direccion), ("$giro", giro),
                ("$comuna", EditComuna is { Id: > 0 } ec ? ec.Nombre : ""),
                ("$comuna_id", EditComuna is { Id: > 0 } ecid ? ecid.Id : System.DBNull.Value),
                ("$con", EditContacto.Trim()), ("$tel", EditTelefono.Trim()), ("$email", EditEmail.Trim()),
                ("$notas", EditNotas.Trim()), ("$cat", EditEstado is { Id: > 0 } est ? est.Id : System.DBNull.Value),
                ("$seg", EditSeguimiento ? 1 : 0));
            // Read straight after the insert on the same connection, so it is the new client's id.
            id = Db.LastInsertId(cn);
            // Estado de negocio y ubicación se guardan en la misma transacción que el cliente.
            GuardarEstadoYUbicacion(cn, id);
            tx.Commit();
        }
        ErrorFicha = "";
        // Only id, RUT, name and address go back to the caller.
        _fin.TrySetResult(new ClienteItem { Id = id, Rut = rut, RazonSocial = nombre, Direccion = direccion });
    }

    private void Fallo(string mensaje)
    {
        // Validation messages are shown on the Ficha tab, so the form moves there first.
        PestaniaFicha = 0;
        ErrorFicha = mensaje;
    }

    // Estado de negocio + ubicación del cliente: el color del estado de negocio acompaña al marcador del mapa.
    private void GuardarEstadoYUbicacion(Microsoft.Data.Sqlite.SqliteConnection cn, long clienteId)
    {
        string? estadoNombre = null, estadoColor = null;
        // Name and colour are read again from the categories table; with the placeholder state
        // both stay null.
        if (EditEstado is { Id: > 0 } est)
            foreach (var r in Db.Query(cn, "SELECT name, color FROM categories WHERE id = $id",
                ("$id", EditEstado.Id)))
            { estadoNombre = r["name"] as string; estadoColor = r["color"] as string; }

        var pipeline = EstadoCliente.PipelineDe(estadoNombre);
        Db.Execute(cn, "UPDATE clientes SET pipeline_estado = $p WHERE id = $id",
            ("$p", (object?)pipeline ?? System.DBNull.Value), ("$id", clienteId));
        var ubicMapas = Ubicaciones.GuardarEn(cn, clienteId, estadoColor);
        // The column is only updated when the editor returns a value.
        if (ubicMapas != null)
            Db.Execute(cn, "UPDATE clientes SET ubicacion_mapas = $m WHERE id = $id",
                ("$m", ubicMapas), ("$id", clienteId));
        // Called after the pipeline and location updates, inside the same transaction.
        EstadoCliente.PonerActivoSiFalta(cn, clienteId);
    }

    [RelayCommand]
    private void Cancelar()
    {
        // Stops any pending type-ahead search before the caller receives null.
        Ubicaciones.CancelarBusquedaAlEscribir();
        _fin.TrySetResult(null);
    }
}
