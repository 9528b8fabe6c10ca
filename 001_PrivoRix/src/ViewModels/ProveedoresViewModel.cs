/*
 * Backs a screen that lists suppliers from the proveedores table, filters them by a search text
 * and edits one supplier at a time in a modal form. Cargar rebuilds the Proveedores collection
 * from the database in four cases: on construction, whenever the search text changes, after a save
 * and after an activation toggle. Editar, or a change of Seleccionado, copies a row into the Edit*
 * fields through CargarFicha. Guardar validates those fields and writes the row, then writes the
 * billing email and its origin in a second UPDATE. It then records the inventory choice through
 * EmparejadorCompras. Automatic refreshing is only allowed while the modal is closed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ProveedoresViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Computed from the origin field, so OnEditCorreoFacturacionOrigenChanged raises its change
    /// notification by hand.
    /// </summary>
    public bool HayOrigenCorreoFacturacion => EditCorreoFacturacionOrigen.Length > 0;

    public ObservableCollection<ProveedorRow> Proveedores { get; } = new();

    [ObservableProperty] private string _buscar = "";

    // ── Modal de edición ──────────────────────────────────────────
    [ObservableProperty] private ProveedorRow? _seleccionado;
    [ObservableProperty] private long _editId;
    [ObservableProperty] private string _editRut = "";
    [ObservableProperty] private string _editRazon = "";
    [ObservableProperty] private string _editDireccion = "";
    [ObservableProperty] private string _editGiro = "";
    [ObservableProperty] private string _editUbicacionMapas = "";
    [ObservableProperty] private string _editContacto = "";
    [ObservableProperty] private string _editTelefono = "";
    [ObservableProperty] private string _editEmail = "";
    [ObservableProperty] private string _editCorreoFacturacion = "";

    // Origen del correo de facturación actualmente mostrado. Vacío cuando no hay
    // correo o no se conoce su origen.
    [ObservableProperty] private string _editCorreoFacturacionOrigen = "";
    /// <summary>
    /// Billing email as it was when the form was filled. Guardar compares the edited email against
    /// it to decide whether the stored origin survives, and Nuevo resets it to empty.
    /// </summary>
    private string _correoFacturacionCargado = "";

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _modalAbierto;

    public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "proveedores" };

    // "Productos que inventariamos" (3 opciones): Sin decidir (null), Sí (true), No (false).
    public System.Collections.Generic.List<string> OpcionesInventario { get; } = new()
    {
        "Sin decidir",
        "Sí, le compro inventario",
        "No (servicios: luz, internet, arriendo…)",
    };
    /// <summary>
    /// CargarInventario and GuardarInventario compare these texts by exact string against
    /// OpcionesInventario, so the default must stay identical to entry 1.
    /// </summary>
    [ObservableProperty] private string _editInventario = "Sí, le compro inventario";

    public string TituloFormulario => "Datos Proveedor";

    // Con el modal abierto no se refresca solo, para no perder lo que se está editando.
    public bool PuedeRefrescarSolo => !ModalAbierto;

    /// <summary>
    /// The list is queried as soon as the view model is created.
    /// </summary>
    public ProveedoresViewModel() => Refrescar();

    public void Refrescar() => Cargar();

    // ── Comandos del listado ──────────────────────────────────────

    [RelayCommand]
    private void Nuevo()
    {
        // Seleccionado is cleared first because OnSeleccionadoChanged returns on null and so won't
        // refill the form over the blank fields.
        Seleccionado = null;
        // An EditId of 0 is what makes Guardar insert a new row instead of updating one.
        EditId = 0;
        EditRut = ""; EditRazon = ""; EditDireccion = ""; EditGiro = "";
        EditUbicacionMapas = ""; EditContacto = ""; EditTelefono = ""; EditEmail = ""; EditCorreoFacturacion = ""; _correoFacturacionCargado = ""; EditCorreoFacturacionOrigen = "";
        EditInventario = OpcionesInventario[1];   // default: "Sí, le compro inventario"
        Estado = "";
        OnPropertyChanged(nameof(TituloFormulario));
        ModalAbierto = true;
    }

    [RelayCommand]
    private void Editar(ProveedorRow? fila)
    {
        if (fila is null) return;
        Seleccionado = fila;
        CargarFicha(fila);
        ModalAbierto = true;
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
        // The error flag is raised up front so every early return below shows its message as an
        // error. It is only cleared once everything has been written.
        EstadoEsError = true;
        string rut = EditRut.Trim().ToUpperInvariant();
        string rutNorm = Rut.Normalizar(rut);
        string razon = EditRazon.Trim();
        // Checking the normalized RUT means a value made only of separators still counts as empty.
        if (rutNorm.Length == 0 || razon.Length == 0)
        {
            Estado = "RUT y Razón Social son obligatorios";
            return;
        }
        if (!Rut.EsValido(rut))
        {
            Estado = "RUT inválido (revisa dígito verificador)";
            return;
        }
        using var conn = Db.Open();
        // Chequeo de duplicado comparando los RUT normalizados (puntos/guión/DV),
        // no el texto tal como quedó guardado.
        var conflicto = Db.Query(conn,
            "SELECT id, rut FROM proveedores WHERE id <> $id",
            ("$id", EditId)).Any(r => Rut.Normalizar(r["rut"] as string) == rutNorm);
        if (conflicto)
        {
            Estado = EditId == 0 ? "El RUT ya existe en el sistema" : "El RUT ya existe en otro proveedor";
            return;
        }
        string correoFacturacion = CorreoFacturacion.Normal(EditCorreoFacturacion);
        if (correoFacturacion.Length > 0 && !CorreoFacturacion.Valido(correoFacturacion))
        {
            EstadoEsError = true;
            Estado = "El correo de facturación no es válido (ej.: facturas@proveedor.cl).";
            return;
        }
        // Sin correo no hay origen. Si el correo es el mismo que se cargó y tenía origen,
        // se conserva ese origen; en otro caso queda "Escrito por ti".
        string origenCorreo = correoFacturacion.Length == 0 ? "" : correoFacturacion == CorreoFacturacion.Normal(_correoFacturacionCargado) && EditCorreoFacturacionOrigen.Length > 0 ? EditCorreoFacturacionOrigen : "Escrito por ti";
        if (EditId == 0)
        {
            Db.Execute(conn,
                @"INSERT INTO proveedores
                             (rut, razon_social, direccion, giro, ubicacion_mapas, contacto, telefono, email, activo)
                             VALUES ($r, $n, $d, $g, $m, $c, $t, $e, 1)",
                ("$r", rut), ("$n", razon),
                ("$d", EditDireccion.Trim()), ("$g", EditGiro.Trim()),
                ("$m", EditUbicacionMapas.Trim()), ("$c", EditContacto.Trim()),
                ("$t", EditTelefono.Trim()), ("$e", EditEmail.Trim()));
            // The new id goes into EditId so the billing-email UPDATE below targets the row just
            // inserted.
            EditId = Db.LastInsertId(conn);
        }
        else
        {
            Db.Execute(conn,
                @"UPDATE proveedores SET rut=$r, razon_social=$n, direccion=$d, giro=$g,
                             ubicacion_mapas=$m, contacto=$c, telefono=$t, email=$e WHERE id=$id",
                ("$r", rut), ("$n", razon),
                ("$d", EditDireccion.Trim()), ("$g", EditGiro.Trim()),
                ("$m", EditUbicacionMapas.Trim()), ("$c", EditContacto.Trim()),
                ("$t", EditTelefono.Trim()), ("$e", EditEmail.Trim()),
                ("$id", EditId));
        }
        // Both branches share this statement, which depends on EditId already pointing at the
        // saved row.
        Db.Execute(conn,
            "UPDATE proveedores SET correo_facturacion = $cf, correo_facturacion_origen = $co WHERE id = $id",
            ("$cf", correoFacturacion), ("$co", origenCorreo), ("$id", EditId));
        // Receives the trimmed, uppercased RUT rather than the normalized one. Failures inside it
        // are swallowed, so the supplier stays saved.
        GuardarInventario(rut, razon);
        EstadoEsError = false;
        Estado = "Proveedor guardado correctamente";
        // The modal is closed before the reload. Estado keeps the success message after it.
        ModalAbierto = false;
        Cargar();
        OnPropertyChanged(nameof(TituloFormulario));
    }

    [RelayCommand]
    private void Alternar(ProveedorRow? fila)
    {
        if (fila is null) return;
        using var conn = Db.Open();
        // The new value is the opposite of the row's loaded state, not of a fresh read from the
        // database.
        Db.Execute(conn, "UPDATE proveedores SET activo = $a WHERE id = $id",
            ("$a", fila.Activo ? 0 : 1), ("$id", fila.Id));
        EstadoEsError = false;
        // fila.Activo still holds the old state here, so a row that was active reports
        // "desactivado".
        Estado = fila.Activo
            ? $"Proveedor \"{fila.RazonSocial}\" desactivado."
            : $"Proveedor \"{fila.RazonSocial}\" activado.";
        Cargar();
    }

    // Lee la decisión "productos que inventariamos" de este proveedor al abrir el modal:
    // true → "Sí, le compro inventario", false → "No (servicios…)", sin dato → "Sin decidir".
    // Se busca por RUT normalizado.
    private void CargarInventario(string rut)
    {
        bool? inv = null;
        try
        {
            using var conn = Db.Open();
            // The lookup key uses EmparejadorCompras.NormRut, not the Rut.Normalizar used for the
            // duplicate check in Guardar.
            var tipos = EmparejadorCompras.TiposProveedor(conn);
            if (tipos.TryGetValue(EmparejadorCompras.NormRut(rut), out var tipo))
            {
                inv = tipo;
            }
        }
        catch
        {
            // Sin datos disponibles: queda como "Sin decidir".
        }
        // A missing key or any exception leaves inv null, which maps to "Sin decidir" (entry 0).
        EditInventario = inv is true ? OpcionesInventario[1] : inv is false ? OpcionesInventario[2] : OpcionesInventario[0];
    }

    // Se escribe junto con el INSERT/UPDATE principal de Guardar.
    private void GuardarInventario(string rut, string razon)
    {
        // Any text other than entries 1 and 2, including "Sin decidir", is sent as null.
        bool? inv = EditInventario == OpcionesInventario[1] ? true
            : EditInventario == OpcionesInventario[2] ? false : null;
        try
        {
            EmparejadorCompras.MarcarProveedor(rut, razon, inv);
        }
        catch
        {
            // No bloquea el guardado del proveedor.
        }
    }

    /// <summary>
    /// Each change to the search text runs a fresh query and rebuilds the whole list.
    /// </summary>
    partial void OnBuscarChanged(string value) => Cargar();

    partial void OnEditCorreoFacturacionOrigenChanged(string value) => OnPropertyChanged(nameof(HayOrigenCorreoFacturacion));

    private void Cargar()
    {
        using var conn = Db.Open();
        // The list is emptied before querying. If the query throws, the collection is left empty.
        Proveedores.Clear();
        // An empty trimmed filter matches every row. Otherwise it is a substring match on rut or
        // razon_social. Rows sort active first, then by name ignoring case, then newest id first
        // among equal names.
        var filas = Db.Query(conn, @"
            SELECT * FROM proveedores
             WHERE $f = '' OR rut LIKE '%' || $f || '%' OR razon_social LIKE '%' || $f || '%'
             ORDER BY activo DESC, razon_social COLLATE NOCASE ASC, id DESC",
            ("$f", Buscar.Trim()));
        foreach (var f in filas)
        {
            Proveedores.Add(new ProveedorRow
            {
                Id = (long)f["id"],
                Rut = (string)f["rut"],
                RazonSocial = (string)f["razon_social"],
                Direccion = f["direccion"] as string ?? "",
                Giro = (string)f["giro"],
                UbicacionMapas = f["ubicacion_mapas"] as string ?? "",
                Contacto = f["contacto"] as string ?? "",
                Telefono = (string)f["telefono"],
                Email = (string)f["email"],
                CorreoFacturacion = Convert.ToString(f["correo_facturacion"]) ?? "",
                CorreoFacturacionOrigen = Convert.ToString(f["correo_facturacion_origen"]) ?? "",
                Activo = Convert.ToInt64(f["activo"] ?? 1L) == 1L
            });
        }
    }

    /// <summary>
    /// Selecting a list row fills the form without opening the modal; only Editar and Nuevo open
    /// it.
    /// </summary>
    partial void OnSeleccionadoChanged(ProveedorRow? value)
    {
        if (value is null) return;
        CargarFicha(value);
    }

    private void CargarFicha(ProveedorRow p)
    {
        EditId = p.Id;
        EditRut = p.Rut;
        EditRazon = p.RazonSocial;
        EditDireccion = p.Direccion;
        EditGiro = p.Giro;
        EditUbicacionMapas = p.UbicacionMapas;
        EditContacto = p.Contacto;
        EditTelefono = p.Telefono;
        EditEmail = p.Email;
        EditCorreoFacturacion = p.CorreoFacturacion;
        _correoFacturacionCargado = p.CorreoFacturacion;
        // An origin is shown only when there is also an email, so a stored origin with no email is
        // dropped from the form.
        EditCorreoFacturacionOrigen = p.CorreoFacturacion.Length > 0 && p.CorreoFacturacionOrigen.Length > 0 ? p.CorreoFacturacionOrigen : "";
        // Inventory is read through its own connection, after the text fields are set.
        CargarInventario(p.Rut);
        Estado = "";
        OnPropertyChanged(nameof(TituloFormulario));
    }
}
