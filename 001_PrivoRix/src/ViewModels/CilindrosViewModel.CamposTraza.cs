/*
 * Holds the bindable state of the cylinders view: the tab index, a status message, the trace
 * fields, the KPI texts, the list filters and the print choices, plus one handler that applies a
 * chosen client. ClienteListo sets ClienteAbierto to false, calls CargarCombos, then looks the
 * client up in Clientes. If it is not there, it reads the name from the database. The result goes
 * to ReglaCliente or ClienteSel depending on _clienteParaReglas, and Aviso is then called with the
 * given message.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class CilindrosViewModel : ViewModelBase
{
    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property with change notification,
    /// such as Pestania for _pestania, and the view binds to those properties.
    /// </summary>
    [ObservableProperty] private int _pestania;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    [ObservableProperty] private string _trazaBuscar = "";
    [ObservableProperty] private bool _hayTraza;
    [ObservableProperty] private string _trazaCodigo = "";
    [ObservableProperty] private string _trazaGas = "";
    [ObservableProperty] private string _trazaEstado = "";
    [ObservableProperty] private string _trazaEstadoClave = "";
    [ObservableProperty] private string _trazaDonde = "";
    [ObservableProperty] private string _trazaArriendos = "";
    [ObservableProperty] private string _trazaClientes = "";
    [ObservableProperty] private string _trazaDias = "";
    [ObservableProperty] private string _trazaCobrado = "";
    [ObservableProperty] private string _trazaAlta = "";
    [ObservableProperty] private string _trazaVacio = "";

    [ObservableProperty] private string _kpiDisponibles = "";
    [ObservableProperty] private string _kpiArrendados = "";
    [ObservableProperty] private string _kpiVacios = "";
    [ObservableProperty] private string _kpiEliminados = "";
    [ObservableProperty] private string _kpiVencidos = "";
    [ObservableProperty] private string _kpiPorVencer = "";
    [ObservableProperty] private string _kpiPendiente = "";
    [ObservableProperty] private string _kpiPromedioDias = "";
    [ObservableProperty] private bool _sinCilindros;

    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private ComboItem? _filtroEstado;
    [ObservableProperty] private ComboItem? _filtroGas;
    [ObservableProperty] private ComboItem? _filtroCliente;
    [ObservableProperty] private string _totalLista = "";

    [ObservableProperty] private string? _impresoraSel;
    [ObservableProperty] private EtiquetasService.Formato _formatoSel;
    [ObservableProperty] private CilDiseno _disenoSel;

    /// <summary>
    /// The lookup runs after CargarCombos, so a client added just before this call can already be
    /// found in Clientes.
    /// </summary>
    private void ClienteListo(long id, string aviso)
    {
        ClienteAbierto = false;
        CargarCombos();
        ComboItem? item = Clientes.FirstOrDefault(c => c.Id == id);
        // Falls back to a direct query by id. If no row is found, item stays null and the target
        // selection is set to null.
        if (item == null)
        {
            using (var cn = Db.Open())
            {
                var fila = Db.Query(cn, "SELECT razon_social, rut FROM clientes WHERE id = $id",
                    new (string, object)[] { ("$id", id) }).FirstOrDefault();
                if (fila != null)
                {
                    // A rut that is blank after trimming gives just razon_social, while rut "12"
                    // gives "Name · 12".
                    string texto = (Convert.ToString(fila["rut"]) ?? "").Trim().Length > 0
                        ? $"{fila["razon_social"]} · {fila["rut"]}"
                        : Convert.ToString(fila["razon_social"]) ?? "";
                    item = new ComboItem(id, texto);
                }
            }
        }
        // _clienteParaReglas decides which of the two selections receives the item.
        if (_clienteParaReglas)
            ReglaCliente = item;
        else
            ClienteSel = item;
        Aviso(aviso, false);
    }
}
