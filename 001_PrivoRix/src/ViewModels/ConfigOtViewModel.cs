/*
 * Lists the non-deleted OT paragraphs from the ot_parrafos table in an observable collection and
 * edits one paragraph at a time through a modal form bound to the Par* properties. Refrescar
 * reloads the whole list from the database after every write. Ver copies a row into the form.
 * Guardar inserts the form when ParId is 0 and updates it otherwise, then clears the form, reloads
 * the list and closes the modal. Alternar flips a paragraph's state straight in the database.
 * EstadoMsg and EsError carry the feedback for each action.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;

namespace PrivoRix.ViewModels;

/// <summary>
/// Párrafos de OT (tabla <c>ot_parrafos</c>).
/// </summary>
public partial class ConfigOtViewModel : ViewModelBase, IRefrescable
{
    /// <summary>
    /// The title is computed from ParId and has no change notification of its own, so Ver and
    /// Limpiar raise it by hand; ParId 0 marks a paragraph not yet saved.
    /// </summary>
    public string TituloForm => ParId != 0 ? $"Párrafo N° {ParId}" : "Nuevo Párrafo";

    public ObservableCollection<OtParrafoRow> Parrafos { get; } = new();

    public string[] Tipos { get; } = { "SELECCIONABLE", "OBLIGATORIO" };
    public string[] Estados { get; } = { "ACTIVADO", "DESACTIVADO" };

    [ObservableProperty] private long   _parId;
    [ObservableProperty] private string _parNombre = "";
    [ObservableProperty] private string _parTipo = "SELECCIONABLE";
    [ObservableProperty] private string _parEstado = "ACTIVADO";
    [ObservableProperty] private string _parTexto = "";

    [ObservableProperty] private string _estadoMsg = "";
    [ObservableProperty] private bool _esError;
    [ObservableProperty] private bool _modalAbierto;      // edición de un párrafo

    public ConfigOtViewModel()
    {
        // The list is loaded as soon as the view model is built, so construction opens a database
        // connection.
        Refrescar();
    }

    public void Refrescar()
    {
        using var cn = Db.Open();
        // A null texto becomes an empty string. Deactivated rows sort after activated ones, and
        // each group is ordered by id: ids 1 (DESACTIVADO), 2 and 3 come out as 2, 3, 1.
        var filas = Db.Query(cn, "SELECT id, nombre, tipo, estado, texto FROM ot_parrafos WHERE borrado = 0")
            .Select(r => new OtParrafoRow
            {
                Id = (long)r["id"], Nombre = (string)r["nombre"], Tipo = (string)r["tipo"],
                Estado = (string)r["estado"], Texto = (string)(r["texto"] ?? ""),
            })
            .OrderBy(p => p.Desactivado ? 1 : 0).ThenBy(p => p.Id)
            .ToList();
        // Clearing and refilling keeps the same collection instance, so bound grids stay attached.
        Parrafos.Clear();
        foreach (var f in filas) Parrafos.Add(f);
    }

    /// <summary>Abre el formulario con los datos del párrafo de la fila.</summary>
    public void Ver(OtParrafoRow fila)
    {
        ParId = fila.Id;
        ParNombre = fila.Nombre;
        ParTipo = fila.Tipo;
        ParEstado = fila.Estado;
        ParTexto = fila.Texto;
        EstadoMsg = "";
        OnPropertyChanged(nameof(TituloForm));
        ModalAbierto = true;
    }

    /// <summary>Nuevo: limpia y abre el modal para un párrafo nuevo.</summary>
    [RelayCommand]
    private void Nuevo(){ Limpiar(); EstadoMsg = ""; ModalAbierto = true; }

    /// <summary>Cierra el modal y descarta el borrador.</summary>
    [RelayCommand]
    private void CerrarModal(){ ModalAbierto = false; Limpiar(); EstadoMsg = ""; }

    /// <summary>Activa/desactiva el párrafo.</summary>
    public void Alternar(OtParrafoRow fila)
    {
        using var cn = Db.Open();
        Db.Execute(cn, @"UPDATE ot_parrafos SET estado = CASE WHEN estado = 'ACTIVADO' THEN 'DESACTIVADO' ELSE 'ACTIVADO' END,
                         updated_at = datetime('now','localtime') WHERE id = $id",
            ("$id", fila.Id));
        EsError = false;
        // The row holds the state from before the toggle, so the message reports the opposite of
        // it: an active row reports "desactivado".
        EstadoMsg = $"Párrafo «{fila.Nombre}» {(fila.Activado ? "desactivado" : "activado")}.";
        // If the same paragraph is open in the form, its new state is copied there so a later
        // Guardar does not write the old state back.
        if (ParId == fila.Id) ParEstado = fila.Activado ? "DESACTIVADO" : "ACTIVADO";
        Refrescar();
    }

    [RelayCommand]
    private void Guardar()
    {
        // The flag is set up front so the early return on a missing name shows as an error; it is
        // cleared only after the write succeeds.
        EsError = true;
        var nombre = ParNombre.Trim();
        if (nombre.Length == 0) { EstadoMsg = "Falta nombre"; return; }
        // Any value other than the two allowed strings falls back to the default, so only these
        // values reach the table.
        var tipo = ParTipo == "OBLIGATORIO" ? "OBLIGATORIO" : "SELECCIONABLE";
        var estado = ParEstado == "DESACTIVADO" ? "DESACTIVADO" : "ACTIVADO";
        var texto = ParTexto.Trim();

        using var cn = Db.Open();
        if (ParId == 0)
        {
            Db.Execute(cn, "INSERT INTO ot_parrafos (nombre, tipo, estado, texto) VALUES ($n, $t, $e, $tx)",
                ("$n", nombre), ("$t", tipo), ("$e", estado), ("$tx", texto));
        }
        else
        {
            Db.Execute(cn, @"UPDATE ot_parrafos SET nombre = $n, tipo = $t, estado = $e, texto = $tx,
                             updated_at = datetime('now','localtime') WHERE id = $id",
                ("$n", nombre), ("$t", tipo), ("$e", estado), ("$tx", texto), ("$id", ParId));
        }

        EsError = false;
        EstadoMsg = "Párrafo «" + nombre + "» guardado.";
        // Limpiar leaves EstadoMsg untouched, so the success message stays visible after the form
        // is cleared.
        Limpiar();
        Refrescar();
        ModalAbierto = false;
    }

    [RelayCommand]
    private void Limpiar()
    {
        ParId = 0;
        ParNombre = "";
        ParTipo = "SELECCIONABLE";
        ParEstado = "ACTIVADO";
        ParTexto = "";
        OnPropertyChanged(nameof(TituloForm));
    }
}

/// <summary>Fila de la grilla de Párrafos (tabla <c>ot_parrafos</c>).</summary>
public class OtParrafoRow
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    public string Tipo { get; init; } = "SELECCIONABLE";
    public string Estado { get; init; } = "ACTIVADO";
    public string Texto { get; init; } = "";
    public bool Activado => Estado == "ACTIVADO";
    public bool Desactivado => !Activado;
}
