using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using PrivoRix.Data;

namespace PrivoRix.ViewModels;

/// <summary>Medio de pago de la tabla <c>medios_de_pago</c>.</summary>
public class MedioPagoRow
{
    public long Id { get; set; }
    public string Tipo { get; set; } = "";
    public bool Activado { get; set; } = true;
    public string ActivadoTexto => Activado ? "Sí" : "No";

    /// <summary>Medios 1 a 5 — del sistema, los usan la venta y la caja: se pueden
    /// activar y desactivar, pero no renombrar ni borrar.</summary>
    public bool EsDelSistema => Id >= 1 && Id <= 5;
}

/// <summary>ABM de los medios de pago del local.</summary>
public partial class MediosDePagoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>Al llegar un cambio de otro equipo refresca solo si no hay un
    /// modal abierto.</summary>
    public bool PuedeRefrescarSolo => !ModalAbierto;
    public ObservableCollection<MedioPagoRow> Medios { get; } = new();

    [ObservableProperty] private string _buscar = "";
    partial void OnBuscarChanged(string value) => Cargar();

    [ObservableProperty] private MedioPagoRow? _seleccionado;
    [ObservableProperty] private long _editId;
    [ObservableProperty] private string _editTipo = "";
    [ObservableProperty] private bool _editEsDelSistema;

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _modalAbierto;

    /// <summary>Lo que esta pantalla mira para refrescarse sola (<see cref="IEnVivo"/>).</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "medios_de_pago" };

    public MediosDePagoViewModel() => Refrescar();

    public void Refrescar() => Cargar();

    private void Cargar()
    {
        // A fresh connection is opened per load and disposed on return, so nothing is held between
        // refreshes.
        using var cn = Db.Open();
        Medios.Clear();
        // An empty or blank search lists everything; otherwise a substring match on the type.
        // Newest ids come first.
        foreach (var r in Db.Query(cn, @"
            SELECT id, tipo, activado FROM medios_de_pago
             WHERE $f = '' OR tipo LIKE '%' || $f || '%'
             ORDER BY id DESC", ("$f", Buscar.Trim())))
            Medios.Add(new MedioPagoRow
            {
                Id = (long)r["id"],
                Tipo = (string)r["tipo"],
                Activado = Convert.ToInt64(r["activado"]) == 1
            });
    }

    [RelayCommand]
    private void Nuevo()
    {
        Seleccionado = null;
        EditId = 0;
        EditTipo = "";
        EditEsDelSistema = false;
        Estado = "";
        ModalAbierto = true;
    }

    [RelayCommand]
    private void Editar(MedioPagoRow? fila)
    {
        if (fila is null) return;
        Seleccionado = fila;
        EditId = fila.Id;
        EditTipo = fila.Tipo;
        EditEsDelSistema = fila.EsDelSistema;
        Estado = EditEsDelSistema
            ? "Este medio de pago es del sistema (lo usan la venta y la caja): se puede activar o desactivar, pero no renombrar."
            : "";
        EstadoEsError = false;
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
        // Set before the checks so every early return shows its message as an error; only a
        // successful save clears it.
        EstadoEsError = true;
        var tipo = EditTipo.Trim();
        if (tipo.Length == 0) { Estado = "Campo \"Tipo\" es obligatorio"; return; }

        using var cn = Db.Open();
        // Los medios 1 a 5 son del sistema: la venta y la caja los usan por Id, así
        // que no se renombran (la administración sí los activa o desactiva).
        if (EditId != 0 && EditEsDelSistema)
        {
            var actual = Db.Scalar<string>(cn, "SELECT tipo FROM medios_de_pago WHERE id = $id",
                ("$id", EditId)) ?? "";
            if (!string.Equals(actual, tipo, StringComparison.Ordinal))
            { Estado = "Los medios de pago 1 a 5 son del sistema (los usan la venta y la caja): no se pueden renombrar."; return; }
        }
        // The duplicate check ignores case and excludes the row itself, so saving an unchanged
        // name passes. For a new medium EditId is 0, which excludes no row.
        var dup = Db.Scalar<long>(cn,
            "SELECT COUNT(*) FROM medios_de_pago WHERE UPPER(tipo) = UPPER($t) AND id <> $id",
            ("$t", tipo), ("$id", EditId));
        if (dup > 0) { Estado = "Ya existe un medio de pago con ese tipo."; return; }

        if (EditId == 0)
        {
            // New media always start switched on.
            Db.Execute(cn, "INSERT INTO medios_de_pago (tipo, activado) VALUES ($t, 1)",
                ("$t", tipo));
            // Keeps EditId pointing at the new row, so a repeated save updates it instead of
            // inserting again.
            EditId = Db.LastInsertId(cn);
        }
        else
        {
            // Only the name is written here; activation is changed solely through Alternar.
            Db.Execute(cn, "UPDATE medios_de_pago SET tipo = $t WHERE id = $id",
                ("$t", tipo), ("$id", EditId));
        }

        EstadoEsError = false;
        Estado = "Guardado correctamente";
        ModalAbierto = false;
        Cargar();
    }

    /// <summary>Activa o desactiva el medio desde el listado. Vale también para
    /// los del sistema.</summary>
    [RelayCommand]
    private void Alternar(MedioPagoRow? fila)
    {
        if (fila is null) return;
        using var cn = Db.Open();
        // The new value comes from the row as last loaded, so a row left stale by another
        // machine's change flips against that old state.
        Db.Execute(cn, "UPDATE medios_de_pago SET activado = $a WHERE id = $id",
            ("$a", fila.Activado ? 0 : 1), ("$id", fila.Id));
        EstadoEsError = false;
        Estado = fila.Activado ? $"Medio de pago \"{fila.Tipo}\" desactivado."
                               : $"Medio de pago \"{fila.Tipo}\" activado.";
        // Reloading rebuilds every row, so Seleccionado may no longer reference one of the listed
        // rows.
        Cargar();
    }
}
