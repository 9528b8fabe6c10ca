/*
 * Collects a new supplier's data, validates the RUT, and stores it unless a non-deleted supplier
 * with the same normalized RUT already exists, in which case that row is returned instead. Mostrar
 * opens the window modally over the main window and, once it closes, returns the item that Guardar
 * left in _resultado, or null if the user cancelled.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Mini-ventana para crear un proveedor.
/// Si ya existe, cierra y devuelve el existente sin insertar.
/// </summary>
public partial class ProveedorWindow : Window
{
    /// <summary>
    /// Stays null on cancel or failed validation; it is set just before Close so that Mostrar can
    /// read it after the dialog ends.
    /// </summary>
    private ProveedorItem? _resultado;

    public ProveedorWindow()
    {
        InitializeComponent();
    }

    private void Guardar()
    {
        var rutIn = (TxtRut.Text ?? "").Trim().ToUpperInvariant();
        var rutNorm = Rut.Normalizar(rutIn);
        var razon = (TxtRazon.Text ?? "").Trim();

        if (rutNorm.Length == 0 || razon.Length == 0)
        {
            MsgError.Text = "RUT y Razón Social son obligatorios";
            return;
        }
        // The check runs on the raw upper-cased input rather than on rutNorm, and rutIn is also
        // the value stored.
        if (!Rut.EsValido(rutIn))
        {
            MsgError.Text = "RUT inválido (revisa dígito verificador)";
            return;
        }

        using var conn = Db.Open();
        // Every non-deleted row is loaded and compared through Rut.Normalizar on both sides, so
        // stored and typed RUTs match even if they were written differently; COALESCE counts a
        // NULL borrado as not deleted.
        var existente = Db.Query(conn,
                "SELECT rut, razon_social FROM proveedores WHERE COALESCE(borrado,0) = 0")
            .FirstOrDefault(r => Rut.Normalizar(r["rut"] as string) == rutNorm);
        if (existente is not null)
        {
            // Returns the stored RUT and name rather than the typed ones.
            _resultado = new ProveedorItem { Rut = (string)existente["rut"]!, RazonSocial = (string)existente["razon_social"]! };
            Close();
            return;
        }

        Db.Execute(conn,
            @"INSERT INTO proveedores
                         (rut, razon_social, direccion, giro, ubicacion_mapas, contacto, telefono, email, activo)
                         VALUES ($r, $n, $d, $g, '', $c, $t, $e, 1)",
            ("$r", rutIn),
            ("$n", razon),
            ("$d", (TxtDireccion.Text ?? "").Trim()),
            ("$g", (TxtGiro.Text ?? "").Trim()),
            ("$c", (TxtContacto.Text ?? "").Trim()),
            ("$t", (TxtTelefono.Text ?? "").Trim()),
            ("$e", (TxtEmail.Text ?? "").Trim()));

        _resultado = new ProveedorItem { Rut = rutIn, RazonSocial = razon };
        Close();
    }

    public static async System.Threading.Tasks.Task<ProveedorItem?> Mostrar()
    {
        var win = new ProveedorWindow();
        // Without a desktop lifetime or a main window, the dialog is never shown and null is
        // returned.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
            && d.MainWindow is not null)
        {
            await win.ShowDialog(d.MainWindow);
        }
        return win._resultado;
    }

    private void OnCancelar(object? s, RoutedEventArgs e) => Close();
    private void OnGuardar(object? s, RoutedEventArgs e) => Guardar();
}
