using System;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Lo que de CilindrosViewModel.CamposTraza.cs no está en las otras piezas (esa pieza repite los campos).</summary>
public partial class CilindrosViewModel : ViewModelBase
{
    /// <summary>
    /// Called after a client is saved. The client list is reloaded, the client is selected in the
    /// combo that asked for it, and the notice is shown.
    /// </summary>
    private void ClienteListo(long id, string aviso)
    {
        ClienteAbierto = false;
        // Reload first so a client created just now is in Clientes before the lookup.
        CargarCombos();
        ComboItem? item = Clientes.FirstOrDefault(c => c.Id == id);
        // The client may still be missing from the reloaded list. In that case the item is built
        // from its database row, using the same text format as the list.
        if (item == null)
        {
            using (var cn = Db.Open())
            {
                var fila = Db.Query(cn, "SELECT razon_social, rut FROM clientes WHERE id = $id",
                    new (string, object)[] { ("$id", id) }).FirstOrDefault();
                if (fila != null)
                {
                    // A blank or whitespace RUT shows only the business name; otherwise the text
                    // is "name · RUT".
                    string texto = (Convert.ToString(fila["rut"]) ?? "").Trim().Length > 0
                        ? $"{fila["razon_social"]} · {fila["rut"]}"
                        : Convert.ToString(fila["razon_social"]) ?? "";
                    item = new ComboItem(id, texto);
                }
            }
        }
        // If no row is found, item stays null and the target selection is cleared.
        if (_clienteParaReglas)
            ReglaCliente = item;
        else
            ClienteSel = item;
        Aviso(aviso, false);
    }

    /// <summary>
    /// Lee todas las garantías, arma las pastillas por estado («Vigentes» junta por cobrar,
    /// cobradas y por devolver) y el total en custodia, y vuelve a mostrar la tabla con el
    /// filtro elegido.
    /// </summary>
    private void CargarGarantias()
    {
        _garTodas = CilindrosService.Garantias();
        GarPills.Clear();
        int vigentes = _garTodas.Count(g => g.Estado is "por_cobrar" or "cobrada" or "por_devolver");
        GarPills.Add(new CilPillMov { Tipo = "vigentes", Texto = $"{vigentes:N0} Vigentes",
                                      Fondo = ColorGar["vigentes"], Sel = _garEstado == "vigentes" });
        foreach (string e in new[] { "por_cobrar", "cobrada", "por_devolver", "devuelta", "retenida", "anulada" })
        {
            int n = _garTodas.Count(g => g.Estado == e);
            if (n > 0 || _garEstado == e)
                GarPills.Add(new CilPillMov { Tipo = e, Texto = $"{n:N0} {CilindrosService.NombreEstadoGarantia(e)}",
                                              Fondo = ColorGar[e], Sel = _garEstado == e });
        }
        // En custodia: lo cobrado que aún no se devuelve.
        KpiGarantias = EnvioDocumento.Pesos(_garTodas.Where(g => g.Estado is "cobrada" or "por_devolver").Sum(g => g.Monto));
        long? sel = GarantiaSel?.G.Id;
        MostrarGarantias();
        GarantiaSel = GarantiasL.FirstOrDefault(g => g.G.Id == sel) ?? GarantiasL.FirstOrDefault();
    }
}
