/*
 * Handles property changes on this view model: the search text and the "only without analysis"
 * flag re-filter the analysis list, while the date range, obra, worker, show-all and piece filters
 * reload data through Cargar. Picking an obra fills the G* form fields from that obra and its
 * client.
 */
using System;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class GestionTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    partial void OnAnBuscarChanged(string value) => FiltrarAnalisis();
    partial void OnAnSoloSinAnalisisChanged(bool value) => FiltrarAnalisis();

    partial void OnDesdeChanged(DateTime? value) => Cargar();
    partial void OnHastaChanged(DateTime? value) => Cargar();
    partial void OnObraFiltroChanged(ComboItem? value) => Cargar();
    partial void OnTrabajadorFiltroChanged(ComboItem? value) => Cargar();
    partial void OnMostrarTodasChanged(bool value) => Cargar();

    partial void OnGObraChanged(ComboItem? value)
    {
        // A null selection or non-positive id leaves the already filled fields untouched.
        if (value == null || value.Id <= 0) return;
        using var cn = Db.Open();
        var obra = TerrenoService.Obra(cn, value.Id);
        if (obra == null) return;
        var cli = Db.Query(cn,
            "SELECT c.razon_social, c.rut, IFNULL(c.comuna, '') AS comuna FROM obras o JOIN clientes c ON c.id = o.cliente_id WHERE o.id = $o",
            ("$o", obra.Id)).FirstOrDefault();
        var razon = cli == null ? "" : (Convert.ToString(cli["razon_social"]) ?? "").Trim();
        // A missing client row or a blank razon_social falls back to the obra's name.
        GDestinatario = razon.Length > 0 ? razon : obra.Nombre;
        GRut = cli == null ? "" : (Convert.ToString(cli["rut"]) ?? "").Trim();
        GDireccion = obra.Direccion;
        GContacto = obra.Contacto;
        GContactoFono = obra.ContactoFono;
        GRecibe = obra.Contacto;
    }

    partial void OnPiezaFiltroChanged(string? value)
    {
        // Skips reloading while _armandoPiezas is set, and when the value is null.
        if (!_armandoPiezas && value != null) Cargar();
    }
}
