using System;
using System.Collections.Generic;
using System.Linq;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>El cálculo del informe, que llaman el constructor, los filtros y Refrescar.</summary>
public partial class InformeProduccionViewModel : ViewModelBase, IRefrescable
{
    /// <summary>
    /// Calcula el informe del período y del cliente elegidos, y llena los totales, las cuatro
    /// pestañas y el gráfico por día.
    /// </summary>
    private void Calcular()
    {
        // Mientras Periodo mueve la primera fecha no se calcula: falta la otra.
        if (_cambiando) return;
        try
        {
            var r = InformeProduccionService.Calcular((Desde ?? DateTime.Today).Date, (Hasta ?? DateTime.Today).Date, FiltroCliente);
            _informe = r;

            Productos.Clear();
            foreach (var p in r.Productos) Productos.Add(new InfProductoRow { F = p });
            Clientes.Clear();
            foreach (var c in r.Clientes) Clientes.Add(new InfClienteRow { F = c });
            Dias.Clear();
            foreach (var d in r.Dias) Dias.Add(new InfDiaRow { F = d });
            Insumos.Clear();
            foreach (var i in r.Insumos) Insumos.Add(new InfInsumoRow { F = i });

            ProducidoTxt = r.Producido.Length > 0 ? r.Producido : "—";
            OrdenesTxt = r.Ordenes == 1 ? "1 orden terminada" : $"{r.Ordenes:N0} órdenes terminadas";
            ValorTxt = "$" + InvComun.N0(r.Valor);
            ValorDetalle = r.ValorClientes > 0
                ? $"a clientes ${InvComun.N0(r.ValorClientes)} · facturado ${InvComun.N0(r.Facturado)}" : "";
            CostoTxt = "$" + InvComun.N0(r.Costo);
            GananciaTxt = "$" + InvComun.N0(r.Ganancia);
            MargenTxt = r.Margen is { } m ? m.ToString("0.0", InvComun.Cl) + " % de margen" : "";
            MermaTxt = "$" + InvComun.N0(r.MermaCosto);
            MermaDetalle = r.MermaPorc is { } mp ? mp.ToString("0.0", InvComun.Cl) + " % de lo producido" : "";

            Grafico = new Grafico
            {
                Titulo = "Valor y costo por día",
                Etiquetas = r.Dias.Select(d => d.Fecha.ToString("dd-MM")).ToList(),
                Series = new List<SerieGrafico>
                {
                    new() { Nombre = "Valor neto", Valores = r.Dias.Select(d => d.Valor).ToList() },
                    new() { Nombre = "Costo", Color = "#F59E0B", Valores = r.Dias.Select(d => d.Costo).ToList() },
                },
            };

            Mensaje = r.HayDatos ? "" : "No hay órdenes terminadas en el período.";
        }
        catch (Exception ex)
        {
            EstadoEsError = true;
            Estado = "No se pudo calcular el informe: " + ex.Message;
        }
    }
}
