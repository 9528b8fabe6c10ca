/*
 * Collects supplier form fields, checks that the RUT and business name are present and that the
 * RUT is valid, then returns an existing non-deleted supplier with the same normalized RUT or
 * inserts a new one. The result is delivered once through a TaskCompletionSource. Guardar
 * completes it with a ProveedorItem and Cancelar completes it with null. Once the task has
 * completed, later Guardar calls return immediately.
 */
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class AltaProveedorViewModel : ObservableObject
{
    [ObservableProperty] private string _editRut = "";
    [ObservableProperty] private string _editRazon = "";
    [ObservableProperty] private string _editDireccion = "";
    [ObservableProperty] private string _editGiro = "";
    [ObservableProperty] private string _editContacto = "";
    [ObservableProperty] private string _editTelefono = "";
    [ObservableProperty] private string _editEmail = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    public string TituloFormulario => "Datos Proveedor";

    /// <summary>
    /// Callers await this to get the saved supplier, or null if the form was cancelled.
    /// </summary>
    public Task<object?> Resultado => _fin.Task;
    public bool Terminado => _fin.Task.IsCompleted;
    private readonly TaskCompletionSource<object?> _fin = new();

    [RelayCommand]
    private void Guardar()
    {
        // This guard stops a second click from inserting again after a result was set.
        if (Terminado) return;
        // This is set before validation so every message below shows as an error; the success
        // paths only blank the message.
        EstadoEsError = true;
        string rut = EditRut.Trim().ToUpperInvariant();
        string rutNorm = Rut.Normalizar(rut);
        string razon = EditRazon.Trim();
        if (rutNorm.Length == 0 || razon.Length == 0) { Estado = "RUT y Razón Social son obligatorios"; return; }
        if (!Rut.EsValido(rut)) { Estado = "RUT inválido (revisa dígito verificador)"; return; }
        using var cn = Db.Open();
        // Stored RUTs go through the same normalization as the input before comparing, so equal
        // RUTs written in different formats still match.
        var existe = Db.Query(cn, "SELECT rut, razon_social FROM proveedores WHERE COALESCE(borrado,0) = 0")
            .FirstOrDefault(r => Rut.Normalizar(r["rut"] as string) == rutNorm);
        if (existe is not null)
        {
            Estado = "";
            // The existing row is returned unchanged, and the other fields typed into the form are
            // discarded.
            _fin.TrySetResult(new ProveedorItem { Rut = (string)existe["rut"]!, RazonSocial = (string)existe["razon_social"]! });
            return;
        }
        // The RUT is stored trimmed and upper-cased rather than normalized; ubicacion_mapas is
        // left empty and activo is set to 1.
        Db.Execute(cn, @"INSERT INTO proveedores
                         (rut, razon_social, direccion, giro, ubicacion_mapas, contacto, telefono, email, activo)
                         VALUES ($r, $n, $d, $g, '', $c, $t, $e, 1)",
            ("$r", rut), ("$n", razon), ("$d", EditDireccion.Trim()), ("$g", EditGiro.Trim()),
            ("$c", EditContacto.Trim()), ("$t", EditTelefono.Trim()), ("$e", EditEmail.Trim()));
        Estado = "";
        _fin.TrySetResult(new ProveedorItem { Rut = rut, RazonSocial = razon });
    }

    [RelayCommand]
    private void Cancelar()
    {
        // This has no effect if Guardar already set a result.
        _fin.TrySetResult(null);
    }
}
