/*
 * Reacts to property changes in the sales query view model through the toolkit's generated change
 * hooks, which run only when a value actually changes. Any filter change re-runs Cargar, and the
 * web combo values are mapped onto those same filters, which reloads in turn. Edits to document,
 * credit-change, SII note and payment fields re-raise notifications for derived properties. The
 * mass state picker enables or disables the payment form choice, and the client search queries the
 * clientes table on every keystroke.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using System;

namespace PrivoRix.ViewModels;

/// <summary>
/// Consulta de ventas: al cambiar cualquier filtro se re-ejecuta la consulta (Cargar).
/// </summary>
public partial class ConsultaVentasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Each field gets a generated public property with change notification; none of these has a
    /// hook in this file.
    /// </summary>
    [ObservableProperty] private string _notaSiiEmisionId = "";
    [ObservableProperty] private int _tipoNotaSiiPendiente;
    [ObservableProperty] private string _estadoNotaSii = "";
    [ObservableProperty] private bool _estadoNotaSiiEsError;
    [ObservableProperty] private bool _servicioAbierto;
    [ObservableProperty] private string _servicioCliente = "";
    [ObservableProperty] private string _servicioCodigo = "";
    [ObservableProperty] private string _servicioNombre = "";
    [ObservableProperty] private string _servicioDetalle = "";
    [ObservableProperty] private string _servicioTotal = "";
    [ObservableProperty] private string _servicioFolio = "";

    // La consulta se re-ejecuta sola al cambiar cualquier filtro.
    partial void OnDesdeChanged(DateTime? value) => Cargar();
    partial void OnHastaChanged(DateTime? value) => Cargar();
    partial void OnFiltroTextoChanged(string value) => Cargar();
    partial void OnTipoFiltroChanged(string value) => Cargar();
    partial void OnEstadoFiltroChanged(string value) => Cargar();
    partial void OnFiltroDocChanged(string value) => Cargar();       // Documento
    partial void OnFiltroClienteChanged(string value) => Cargar();   // Cliente
    partial void OnSucursalFiltroChanged(ComboItem? value) => Cargar(); // Sucursal

    // Los filtros web guardan el texto visible "(Todos)"; el valor real es "TODOS".
    partial void OnTipoFiltroWebChanged(string? value) => TipoFiltro = (value is null or "(Todos)") ? "TODOS" : value;
    partial void OnEstadoFiltroWebChanged(string? value) => EstadoFiltro = (value is null or "(Todos)") ? "TODOS" : value;

    /// <summary>
    /// The property name is a plain string, so renaming CamposModificados will not be caught by the
    /// compiler.
    /// </summary>
    partial void OnNumDocChanged(string value) => OnPropertyChanged("CamposModificados");
    partial void OnNcAtencionChanged(string value) => OnPropertyChanged("CamposModificados");
    partial void OnNcDetalleChanged(string value) => OnPropertyChanged("CamposModificados");

    // ------------------------------------------------------------------
    // Cambio masivo: elegir el estado nuevo abre/cierra la selección de forma.
    // PAGADO la habilita (la primera por defecto); ANULADO y los demás la deshabilitan.
    // ------------------------------------------------------------------
    partial void OnMassEstadoChanged(string value)
    {
        // MassFormas must hold at least one entry, since PAGADO and every other unlisted state,
        // including empty, read MassFormas[0].
        switch (value)
        {
            case "PAGADO":
                MassFormaHabilitada = true;
                MassForma = MassFormas[0];
                break;
            case "ANULADO":
                MassForma = "ANULADO";
                MassFormaHabilitada = false;
                break;
            default:
                MassFormaHabilitada = false;
                MassForma = MassFormas[0];
                break;
        }
    }

    // ====== Anular con motivo ======
    partial void OnMotivoSelChanged(string value) { OnPropertyChanged("MotivoEsOtro"); MotivoError = ""; }

    // ====== Abonos del saldo ======
    // Re-sanea el texto y refresca el resumen en vivo al teclear.
    partial void OnAbonoEfectivoTxtChanged(string value)  { var n = SoloDigitos(value); if (n != value) AbonoEfectivoTxt = n; else RefrescarResumenAbonos(); }
    partial void OnAbonoTarjetasTxtChanged(string value) { var n = SoloDigitos(value); if (n != value) AbonoTarjetasTxt = n; else RefrescarResumenAbonos(); }
    partial void OnAbonoChequeTxtChanged(string value)      { var n = SoloDigitos(value); if (n != value) AbonoChequeTxt = n; else RefrescarResumenAbonos(); }
    partial void OnAbonoTransferTxtChanged(string value)      { var n = SoloDigitos(value); if (n != value) AbonoTransferTxt = n; else RefrescarResumenAbonos(); }

    // Buscador de cliente para el cambio a crédito: sugerencias por RUT/nombre
    // y click para elegir.
    partial void OnCvBuscarChanged(string value)
    {
        CvResultados.Clear();
        // Null, empty or whitespace input leaves the list cleared and never opens a connection.
        var q = (value ?? "").Trim(); if (q.Length == 0) return;
        using var cn = Db.Open();
        // $q is bound as a parameter and wrapped in % on both sides, so it matches anywhere in the
        // RUT or name; at most 8 active clients come back, sorted by name.
        foreach (var r in Db.Query(cn, @"
            SELECT id, rut, razon_social FROM clientes
             WHERE estado = 'Activo' AND (rut LIKE '%' || $q || '%' OR razon_social LIKE '%' || $q || '%')
             ORDER BY razon_social LIMIT 8", ("$q", q)))
            CvResultados.Add(new ClienteItem { Id = (long)r["id"], Rut = (string)r["rut"], RazonSocial = (string)r["razon_social"] });
    }
    /// <summary>
    /// Clearing CvBuscar empties CvResultados through OnCvBuscarChanged, which can reset the
    /// selection to null; the null check makes that pass a no-op.
    /// </summary>
    partial void OnCvResultadoSelChanged(ClienteItem? value) { if (value == null) return; CvCliente = value; CvBuscar = ""; }
    partial void OnCvClienteChanged(ClienteItem? value) => OnPropertyChanged(nameof(CvPuedeConfirmar));
    partial void OnCvDocNumeroChanged(string value) => OnPropertyChanged(nameof(CvPuedeConfirmar));

    /// <summary>
    /// CvEnSii feeds three derived properties, so all three must be re-notified together.
    /// </summary>
    partial void OnCvEnSiiChanged(bool value) { OnPropertyChanged(nameof(CvManual)); OnPropertyChanged(nameof(CvTextoBoton)); OnPropertyChanged(nameof(CvPuedeConfirmar)); }
    partial void OnCvTrabajandoChanged(bool value) => OnPropertyChanged(nameof(CvPuedeConfirmar));

    // Marcar/desmarcar todas las filas.
    partial void OnMarcaGlobalChanged(bool value)
    {
        // While _marcandoTodas is set, MarcaGlobal is being changed by the marking code itself,
        // and skipping MarcarTodas prevents re-marking every row.
        if (!_marcandoTodas) MarcarTodas(value);
    }

    /// <summary>
    /// Both note actions depend on NotaSiiPendiente, so the view must re-read them whenever it
    /// flips.
    /// </summary>
    partial void OnNotaSiiPendienteChanged(bool value) {
        OnPropertyChanged(nameof(PuedeAnularBoletaConNota));
        OnPropertyChanged(nameof(PuedePrepararNotaSii));
    }
}
