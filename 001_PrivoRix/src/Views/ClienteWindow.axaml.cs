/*
 * Collects a new client's data in a modal window, checks it, and inserts it into the clientes
 * table before closing. The constructor fills the combos from the database first and only then
 * wires the handlers, so setting the initial selections fires none of them. Guardar validates the
 * fields, rejects a RUT already in use, and writes the client row, its giro, pipeline state and
 * location in one transaction. Mostrar opens the window and returns whatever Guardar left in
 * _resultado.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Views;

/// <summary>
/// Ventana "Nuevo cliente": rellena RUT, razón social, dirección/comuna, giro, contacto, fono, correo
/// y notas, y devuelve el objeto creado.
/// </summary>
public partial class ClienteWindow : Window
{
    /// <summary>
    /// Stays null unless Guardar reaches its commit, so Mostrar returns null after Cancel, Escape
    /// or a failed check.
    /// </summary>
    private ClienteItem? _resultado;
    /// <summary>Editor del bloque Ubicación.</summary>
    private readonly UbicacionesClienteEditor _ubicacion = new();

    public ClienteWindow()
    {
        InitializeComponent();
        CargarCombos();
        PrepararUbicacion();
        TxtRut.TextChanged += Rut_TextChanged;
        CuerpoDatos.SizeChanged += Cuerpo_SizeChanged;
        KeyDown += Ventana_KeyDown;
        BtnCancelar.Click += Cancelar_Click;
        BtnGuardar.Click += Guardar_Click;
    }

    /// <summary>Crea el cliente con lo escrito (como el alta de Clientes) y cierra devolviéndolo.</summary>
    private void Guardar()
    {
        var nombre = (TxtNombre.Text ?? "").Trim();
        var rut = (TxtRut.Text ?? "").Trim();
        // Only the name is required here; an empty RUT passes and skips both the RUT check and the
        // duplicate lookup below.
        if (nombre.Length == 0) { MsgError.Text = "RUT y Razón Social son obligatorios"; return; }
        // El RUT es opcional: se revisa solo si se escribió.
        if (rut.Length > 0 && !Services.OrdenTrabajoService.RutValido(rut)) { MsgError.Text = "El RUT no es válido."; return; }
        // A non-empty coordinate error from the location editor blocks saving before any
        // connection is opened.
        if (_ubicacion.ErrorCoordenadas is { Length: > 0 }) { MsgError.Text = "Revise las coordenadas de la ubicación."; return; }

        using var cn = Db.Open();
        // Stored RUTs are normalised in SQL by removing dots and hyphens and uppercasing, so
        // "12.345.678-k" compares as "12345678K" against LimpiarRut's output; empty and deleted
        // rows never count.
        if (rut.Length > 0 && Db.Scalar<long>(cn,
            @"SELECT COUNT(*) FROM clientes
                                   WHERE upper(replace(replace(rut,'.',''),'-','')) = $r AND rut <> '' AND borrado = 0",
            ("$r", Services.OrdenTrabajoService.LimpiarRut(rut))) > 0)
        {
            MsgError.Text = "Ya existe un cliente con este RUT";
            return;
        }

        var giro = (TxtGiro.Text ?? "").Trim();
        var direccion = (TxtDireccion.Text ?? "").Trim();
        var comuna = CmbComuna.SelectedItem as ComboItem;
        var categoria = CmbCategoria.SelectedItem as EstadoClienteItem;
        long id;
        // El cliente, su giro, su estado y su ubicación entran juntos o no entra nada.
        using (var tx = cn.BeginTransaction())
        {
            // Disposing the transaction without Commit, for example after an exception in any of
            // these steps, rolls all of them back.
            ClientesViewModel.RegistrarGiro(cn, giro);
            // Only a comuna or category with a positive Id is stored; otherwise the comuna name is
            // empty and both ids are NULL, which is what the category placeholder with Id 0
            // produces.
            Db.Execute(cn,
                @"INSERT INTO clientes (rut, razon_social, direccion, giro, comuna, comuna_id, contacto, telefono,
                                                   email, notas, categoria_id, seguimiento, estado)
                             VALUES ($r, $n, $dir, $giro, $comuna, $comuna_id, $con, $tel, $email, $notas, $cat, $seg, 'Activo')",
                ("$r", rut), ("$n", nombre), ("$dir", direccion), ("$giro", giro),
                ("$comuna", comuna is { Id: > 0 } ? comuna.Nombre : ""),
                ("$comuna_id", comuna is { Id: > 0 } ? comuna.Id : System.DBNull.Value),
                ("$con", (TxtContacto.Text ?? "").Trim()), ("$tel", (TxtTelefono.Text ?? "").Trim()),
                ("$email", (TxtEmail.Text ?? "").Trim()), ("$notas", (TxtNotas.Text ?? "").Trim()),
                ("$cat", categoria is { Id: > 0 } ? categoria.Id : System.DBNull.Value),
                ("$seg", ChkSeguimiento.IsChecked == true ? 1 : 0));
            // The new row's id must be read before any other insert on this connection, because
            // the state and location updates below key on it.
            id = Db.LastInsertId(cn);
            GuardarEstadoYUbicacion(cn, id, categoria!);
            tx.Commit();
        }
        _resultado = new ClienteItem { Id = id, Rut = rut, RazonSocial = nombre, Direccion = direccion };
        Close();
    }

    private void PrepararUbicacion()
    {
        // Gives the editor live access to the address text, the chosen comuna's name (empty
        // without a real selection) and its id (0 without one).
        _ubicacion.DatosDireccion = () =>
        {
            var c = CmbComuna.SelectedItem as ComboItem;
            return (TxtDireccion.Text ?? "",
                    c != null && c.Id > 0 ? c.Nombre : "",
                    c?.Id ?? 0);
        };
        // The editor is reset before it becomes the panel's DataContext, so the panel first binds
        // to an empty state.
        _ubicacion.Limpiar(null);
        PanelUbicacion.DataContext = _ubicacion;
        // color del pin = categoría elegida
        CmbCategoria.SelectionChanged += (_, _) => _ubicacion.FijarColor((CmbCategoria.SelectedItem as EstadoClienteItem)?.Color);
        TxtDireccion.TextChanged += (_, _) => { _ubicacion.RefrescarTextoBuscar(); _ubicacion.AlCambiarDireccion(); };
        // Cambio de comuna = cambio de zona: si no tiene pin propio, volar al centro de la zona
        CmbComuna.SelectionChanged += (_, _) =>
        {
            // Centres the map on the comuna only while the client has no locations yet; a placed
            // pin is never moved by a comuna change.
            if (_ubicacion.SinUbicaciones && CmbComuna.SelectedItem is ComboItem c && c.Id > 0)
                _ubicacion.CentrarEnZona(c.Id);
            _ubicacion.AlCambiarDireccion();
        };
    }

    private void CargarCombos()
    {
        using var cn = Db.Open();
        // Both combos keep a placeholder at index 0 and select it, followed by active, non-deleted
        // rows sorted case-insensitively.
        var comunas = new System.Collections.Generic.List<ComboItem> { InvComun.Vacio("–Seleccione–") };
        foreach (var r in Db.Query(cn,
            "SELECT id, comuna FROM comunas WHERE activo = 1 AND borrado = 0 ORDER BY comuna COLLATE NOCASE"))
            comunas.Add(new ComboItem((long)r["id"], (string)r["comuna"]));
        CmbComuna.ItemsSource = comunas; CmbComuna.SelectedIndex = 0;

        var cats = new System.Collections.Generic.List<EstadoClienteItem>
            { new EstadoClienteItem { Id = 0, Nombre = "–Seleccione el estado–" } };
        foreach (var r in Db.Query(cn,
            "SELECT id, name, color FROM categories WHERE borrado = 0 ORDER BY name COLLATE NOCASE"))
            cats.Add(new EstadoClienteItem { Id = (long)r["id"], Nombre = (string)r["name"],
                Color = GeoClientesViewModel.NormalizarColor(r["color"] as string) });
        CmbCategoria.ItemsSource = cats; CmbCategoria.SelectedIndex = 0;

        // Active giros only feed the suggestion list; Guardar still accepts typed text that is not
        // in it.
        TxtGiro.ItemsSource = Db.Query(cn,
            "SELECT nombre FROM giros WHERE estado = 1 AND borrado = 0 ORDER BY nombre COLLATE NOCASE")
            .Select(r => (string)r["nombre"]).ToList();
    }

    /// <summary>Guarda pipeline y ubicación del cliente creado en la conexión dada.</summary>
    private void GuardarEstadoYUbicacion(SqliteConnection cn, long clienteId, EstadoClienteItem categoria)
    {
        // With no category or one with Id 0, name and color stay null, so the pipeline is written
        // as NULL and the location is saved without a color.
        string? nombre = null, color = null;
        if (categoria != null && categoria.Id > 0)
            foreach (var r in Db.Query(cn, "SELECT name, color FROM categories WHERE id = $id",
                ("$id", categoria.Id)))
            { nombre = r["name"] as string; color = r["color"] as string; }

        string? pipeline = EstadoCliente.PipelineDe(nombre);
        Db.Execute(cn, "UPDATE clientes SET pipeline_estado = $p WHERE id = $id",
            ("$p", pipeline ?? (object)System.DBNull.Value), ("$id", clienteId));

        // Runs on the caller's connection inside its transaction; the JSON column is updated only
        // when GuardarEn returns a value.
        var json = _ubicacion.GuardarEn(cn, clienteId, color);
        if (json != null)
            Db.Execute(cn, "UPDATE clientes SET ubicacion_mapas = $m WHERE id = $id",
                ("$m", json), ("$id", clienteId));

        EstadoCliente.PonerActivoSiFalta(cn, clienteId);
    }

    /// <summary>Abre la ventana como modal sobre la principal y devuelve el cliente creado (null si no se guardó).</summary>
    public static async Task<ClienteItem?> Mostrar()
    {
        var win = new ClienteWindow();
        // Without a desktop lifetime or main window the dialog is never shown, so the result is
        // null.
        if (Avalonia.Application.Current?.ApplicationLifetime
                is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
            && d.MainWindow != null)
            await win.ShowDialog(d.MainWindow);
        return win._resultado;
    }

    private void Cancelar_Click(object? sender, RoutedEventArgs e) => Close();
    private void Guardar_Click(object? sender, RoutedEventArgs e) => Guardar();

    private void Rut_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Rewriting Text raises this handler again; the comparison lets that second pass end
        // without another assignment once the text already holds the cleaned value, and the caret
        // is moved to the end of the rewritten text.
        string limpio = ClientesViewModel.LimpiarEntradaRut(TxtRut.Text);
        if (limpio != (TxtRut.Text ?? ""))
        { TxtRut.Text = limpio; TxtRut.CaretIndex = limpio.Length; }
    }

    // La grilla de datos ocupa al menos el alto visible del cuerpo
    private void Cuerpo_SizeChanged(object? sender, SizeChangedEventArgs e)
        => GrillaDatos.MinHeight = e.NewSize.Height;

    private void Ventana_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Escape backs out one level per press: an open card is closed first, then Agregar is
        // called while a pin is being added, and only otherwise is the window closed; marking it
        // handled keeps the key from reaching other handlers.
        if (e.Key != Avalonia.Input.Key.Escape) return;
        e.Handled = true;
        if (_ubicacion.TarjetaAbierta) { _ubicacion.CerrarTarjeta(); return; }
        if (_ubicacion.AgregandoPin)   { _ubicacion.Agregar(); return; }
        Close();
    }
}
