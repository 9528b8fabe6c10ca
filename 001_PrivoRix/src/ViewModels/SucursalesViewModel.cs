/*
 * Keeps the branch table editable from one screen. Cargar fills Sucursales from the database,
 * filtered by the trimmed search text, and reruns on every Buscar change and every refresh. Nueva
 * and Editar copy a blank or chosen row into the Edit* fields, rebuild the commune list and open
 * the modal. Guardar validates, inserts when EditId is 0 or updates otherwise, then closes the
 * modal and reloads. Alternar flips a branch's activo flag and guards deactivation. While the
 * modal is open, PuedeRefrescarSolo is false, so live refreshes wait until it closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Mantenimiento de SUCURSALES (CLAUDE.md TABLAS: sucursales): lista buscable
/// por nombre y modal Nueva/Editar, con el flag "consignación" por sucursal.
/// Quitar (desactivar) no se permite para la sucursal 1, ni para la sucursal
/// en la que se está trabajando, ni para la última sucursal activa.
/// </summary>
public partial class SucursalesViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public ObservableCollection<SucursalFila> Sucursales { get; } = new();

    /// <summary>"(Seleccione)" + COMUNAS_CL (select Comuna del modal).</summary>
    public ObservableCollection<string> ComunasCombo { get; } = new();

    /// <summary>
    /// Sentinel first item of ComunasCombo; Guardar stores it as an empty commune.
    /// </summary>
    public const string SinComuna = "(Seleccione)";

    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private SucursalFila? _seleccionada;

    [ObservableProperty] private long _editId;
    [ObservableProperty] private string _editNombre = "";
    [ObservableProperty] private string _editAbreviatura = "";
    [ObservableProperty] private string _editComuna = SinComuna;
    [ObservableProperty] private string _editDireccion = "";
    [ObservableProperty] private string _editFono = "";
    [ObservableProperty] private string _editCaja = "";
    [ObservableProperty] private bool _editConsignacion;

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _modalAbierto;

    public SucursalesViewModel()
    {
        // Only the list is loaded here; ComunasCombo stays empty until Nueva or Editar fills it.
        Refrescar();
    }

    // ---------------- En vivo ----------------

    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "sucursales", "comunas" };

    /// <summary>Sin modal abierto el refresco en vivo muestra los cambios de otra
    /// sesión (CLAUDE.md "datos en vivo entre sesiones").
    /// Con el modal abierto no se refresca.</summary>
    public bool PuedeRefrescarSolo => !ModalAbierto;

    public void Refrescar() => Cargar();

    partial void OnBuscarChanged(string value) => Cargar();

    /// <summary>
    /// An empty trimmed search makes $f = '' true, so every row not marked deleted comes back,
    /// while "san" matches any name containing it. A null borrado counts as not deleted. Rows come
    /// back in ascending id order.
    /// </summary>
    private void Cargar()
    {
        using var conn = Db.Open();
        Sucursales.Clear();
        foreach (var r in Db.Query(conn, @"
            SELECT * FROM sucursales
             WHERE IFNULL(borrado, 0) = 0
               AND ($f = '' OR nombre LIKE '%' || $f || '%')
             ORDER BY id ASC", ("$f", Buscar.Trim())))
        {
            Sucursales.Add(new SucursalFila
            {
                Id = (long)r["id"],
                Nombre = (string)r["nombre"],
                Abreviatura = (r["abreviatura"] as string) ?? "",
                Comuna = (r["comuna"] as string) ?? "",
                Direccion = (r["direccion"] as string) ?? "",
                Fono = (r["fono"] as string) ?? "",
                Caja = (r["caja"] as string) ?? "",
                Consignacion = Convert.ToInt64(r["consignacion"] ?? 0L) == 1,
                Activo = Convert.ToInt64(r["activo"] ?? 1L) == 1,
            });
        }
    }

    private void CargarComunas(string actual)
    {
        ComunasCombo.Clear();
        ComunasCombo.Add(SinComuna);
        foreach (var c in Comunas.Lista()) ComunasCombo.Add(c);
        // A stored commune missing from the current list is appended so the row's value stays
        // selectable. EditComuna is assigned only after the items exist.
        if (actual.Length > 0 && !ComunasCombo.Contains(actual)) ComunasCombo.Add(actual);
        EditComuna = actual.Length > 0 ? actual : SinComuna;
    }

    [RelayCommand]
    private void Nueva()
    {
        Seleccionada = null;
        // EditId 0 is what makes Guardar insert instead of update.
        EditId = 0; EditNombre = ""; EditAbreviatura = ""; EditDireccion = "";
        EditFono = ""; EditCaja = ""; EditConsignacion = false;
        CargarComunas("");
        Estado = ""; ModalAbierto = true;
    }

    [RelayCommand]
    private void Editar(SucursalFila fila)
    {
        if (fila == null) return;
        Seleccionada = fila;
        EditId = fila.Id;
        EditNombre = fila.Nombre;
        EditAbreviatura = fila.Abreviatura;
        EditDireccion = fila.Direccion;
        EditFono = fila.Fono;
        EditCaja = fila.Caja;
        EditConsignacion = fila.Consignacion;
        CargarComunas(fila.Comuna);
        Estado = ""; ModalAbierto = true;
    }

    [RelayCommand]
    private void CerrarModal()
    {
        ModalAbierto = false;
        Estado = "";
    }

    [RelayCommand]
    private void Guardar()
    {
        // Set to error up front so every early return shows its message as an error; it turns
        // false only after the write completes.
        EstadoEsError = true;
        var nombre = EditNombre.Trim();
        if (nombre.Length == 0) { Estado = "El nombre es obligatorio."; return; }
        // Choosing the sentinel saves an empty commune rather than the "(Seleccione)" text.
        var comuna = EditComuna == SinComuna ? "" : EditComuna.Trim();

        using var conn = Db.Open();
        if (EditId == 0)
        {
            Db.Execute(conn, @"INSERT INTO sucursales (nombre, abreviatura, comuna, direccion, fono, caja, consignacion, activo)
                             VALUES ($n, $ab, $co, $dir, $fo, $ca, $cg, 1)",
                ("$n", nombre), ("$ab", EditAbreviatura.Trim()), ("$co", comuna),
                ("$dir", EditDireccion.Trim()), ("$fo", EditFono.Trim()),
                ("$ca", EditCaja.Trim()), ("$cg", EditConsignacion ? 1 : 0));
            // The new row's id replaces 0, so EditId now names the inserted branch.
            EditId = Db.LastInsertId(conn);
        }
        else
        {
            Db.Execute(conn, @"UPDATE sucursales SET nombre=$n, abreviatura=$ab, comuna=$co, direccion=$dir,
                             fono=$fo, caja=$ca, consignacion=$cg WHERE id=$id",
                ("$n", nombre), ("$ab", EditAbreviatura.Trim()), ("$co", comuna),
                ("$dir", EditDireccion.Trim()), ("$fo", EditFono.Trim()),
                ("$ca", EditCaja.Trim()), ("$cg", EditConsignacion ? 1 : 0), ("$id", EditId));
        }
        EstadoEsError = false;
        Estado = "Guardado correctamente";
        ModalAbierto = false;
        Cargar();
    }

    [RelayCommand]
    private void Alternar(SucursalFila fila)
    {
        if (fila == null) return;
        EstadoEsError = true;
        using var conn = Db.Open();
        // The checks apply only when deactivating; activating needs none.
        if (fila.Activo)
        {
            // La sucursal 1 es la principal; la "en uso" es la activa de Session —
            // desactivarla dejaría la sesión apuntando a una sucursal inactiva.
            if (fila.Id == 1) { Estado = "La sucursal principal (id 1) no se puede desactivar."; return; }
            if (fila.Id == Session.SucursalId) { Estado = "No puedes desactivar la sucursal en la que estás trabajando."; return; }
            // With two active branches the count is 2 and this one may be deactivated. With one
            // left, which is this row, the count is 1 and the change is refused.
            long activas = Db.Scalar<long>(conn, "SELECT COUNT(*) FROM sucursales WHERE activo = 1");
            if (activas <= 1) { Estado = "No puede desactivar todas las sucursales. Debe quedar al menos una activa."; return; }
        }
        Db.Execute(conn, "UPDATE sucursales SET activo = $a WHERE id = $id",
            ("$a", fila.Activo ? 0 : 1), ("$id", fila.Id));
        EstadoEsError = false;
        Estado = fila.Activo ? $"Sucursal \"{fila.Nombre}\" desactivada." : $"Sucursal \"{fila.Nombre}\" activada.";
        // Reloading replaces the rows, so the list shows the new activo state.
        Cargar();
    }
}
