using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>Fila del listado de órdenes de producción.</summary>
    public class OrdenProdRow
    {
        public long Id { get; init; }
        public long Numero { get; init; }
        public DateTime FechaOrden { get; init; }
        public string Hora { get; init; } = "";
        public long Version { get; init; } = 1;
        public string Cliente { get; init; } = "";
        public string Sucursal { get; init; } = "";
        public string Usuario { get; init; } = "";
        public string Resumen { get; init; } = "";
        public string Estado { get; init; } = "";
        public string Observaciones { get; init; } = "";
        public string Factura { get; init; } = "";
        public string EntregadaEn { get; init; } = "";
        public string RecibidoPor { get; init; } = "";
        public string TerminadaEn { get; init; } = "";

        public string Fecha => FechaOrden.ToString("dd-MM-yyyy");
        public string HoraTxt => Hora.Length > 0 ? Hora : "—";
        public string Codigo => ProduccionService.CodigoControl(Numero, Version);
        /// <summary>
        /// Pending orders are editable by anyone; once past pending, the edit permission is needed.
        /// Cancelled orders and orders with a linked sale are never editable.
        /// </summary>
        public bool EsEditable => Estado != "ANULADO" && VentaId is null
            && (EsPendiente || Session.HasPerm("prod_ordenes_editar"));
        /// <summary>Fecha + hora de la orden (orden cronológico real).</summary>
        public string FechaHoraOrden => FechaOrden.ToString("yyyy-MM-dd") + " " + ProduccionService.ClaveHora(Hora);

        /// <summary>Id de la venta que consumió/produjo esta orden, o null.</summary>
        public long? VentaId { get; init; }
        /// <summary>Total neto de la venta enlazada (0 si no hay venta).</summary>
        public double TotalNeto { get; init; }
        public string TotalNetoTxt => "$" + InvComun.N0(TotalNeto);
        public bool Entregada => EntregadaEn.Length > 0;
        /// <summary>
        /// Orders for own stock are recognised only by this exact customer text, so renaming it
        /// turns them into customer orders.
        /// </summary>
        public bool EsDeCliente => Cliente != "Local (stock propio)";
        public bool EsPendiente => Estado == "PENDIENTE";
        /// <summary>
        /// Orders that are delivered or already tied to a sale can no longer be cancelled, even
        /// with permission.
        /// </summary>
        public bool EsAnulable => Estado != "ANULADO" && VentaId is null && !Entregada
            && Session.HasPerm("prod_ordenes_editar");
        /// <summary>
        /// Unlike EsEntregable, this also requires no prior delivery, no sale and the delivery
        /// permission; EsEntregable only says the order is of a kind that gets delivered.
        /// </summary>
        public bool PuedeEntregar => Estado == "TERMINADO" && EsDeCliente && !Entregada
            && VentaId is null && Session.HasPerm("prod_entregas");
        public bool EsEntregable => Estado == "TERMINADO" && EsDeCliente;
        /// <summary>Fase de la orden para mostrar: las terminadas quedan
        /// «POR ENTREGAR» si son de un cliente o «EN STOCK» si son locales.</summary>
        public string Etapa
        {
            get
            {
                // Finished orders are split by who gets them, so "TERMINADA" never reaches the
                // colour switches; an unknown stage falls through to green.
                string etapa = ProduccionService.Etapa(Estado, Entregada, VentaId.HasValue);
                return etapa == "TERMINADA" ? (EsDeCliente ? "POR ENTREGAR" : "EN STOCK") : etapa;
            }
        }

        /// <summary>Color del estado: pendiente ámbar, terminada verde, por
        /// entregar azul, facturada gris, anulada roja.</summary>
        public IBrush EstadoFg => Etapa switch
        {
            "PENDIENTE" => Paleta.Ambar,
            "POR ENTREGAR" => Paleta.Azul,
            "ANULADA" => Paleta.Rojo,
            "FACTURADA" => Paleta.Gris,
            _ => Paleta.Verde,
        };
        /// <summary>
        /// Must keep the same stage cases as EstadoFg so text and background colours match.
        /// </summary>
        public IBrush EstadoBg => Etapa switch
        {
            "PENDIENTE" => Paleta.FondoAmbar,
            "POR ENTREGAR" => Paleta.FondoAzul,
            "ANULADA" => Paleta.FondoRojo,
            "FACTURADA" => Paleta.FondoGris,
            _ => Paleta.FondoVerde,
        };
    }

    /// <summary>Renglón de producción de una orden: lo pedido según la receta
    /// y la cantidad producida, editable como texto.</summary>
    public partial class LineaOrdenRow : ObservableObject
    {
        public long Id { get; init; }
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public string Unidad { get; init; } = "";
        public double Pedida { get; init; }
        public string PedidaTxt => Pedida.ToString("#,##0.###", InvComun.Cl);
        public bool ConReceta { get; init; }
        public string AvisoReceta => ConReceta ? "" : "sin receta";
        /// <summary>Lo ya registrado (0 en borrador/pendiente): el stock de
        /// partida se calcula devolviendo lo gastado en la generación.</summary>
        public double Original { get; init; }
        [ObservableProperty] private string _producidaTxt = "";
        /// <summary>
        /// Empty text fails parsing and counts as invalid, the same as a negative amount.
        /// </summary>
        public bool TextoValido
            => InvComun.LeerNumero(ProducidaTxt, out double vv) && vv >= 0;
        /// <summary>
        /// Unreadable or negative text yields 0 rather than an error; use TextoValido to tell a
        /// real zero from bad input.
        /// </summary>
        public double Producida
            => InvComun.LeerNumero(ProducidaTxt, out double v) && v >= 0 ? v : 0;
    }

    /// <summary>Movimiento de stock de una orden: entrada, salida y saldo.</summary>
    public class MovOrdenRow
    {
        /// <summary>
        /// Tolerance for the balance sign, three decimals like the quantity format: a balance must
        /// fall below -0.0005 to count as negative.
        /// </summary>
        private const double EpsSaldo = 0.0005;

        public string Tipo { get; init; } = "";
        public string Producto { get; init; } = "";
        public string Unidad { get; init; } = "";
        public double Entrada { get; init; }
        public double Salida { get; init; }
        public string EntradaTxt => InvComun.NumOGuion(Entrada);
        public string SalidaTxt => InvComun.NumOGuion(Salida);
        public double Stock { get; init; }
        /// <summary>Saldo en cero es un movimiento parejo; solo lo gastado sin
        /// stock para reponerlo se pinta de rojo, como en la venta.</summary>
        public string StockTxt => Stock.ToString("#,##0.###", InvComun.Cl);
        /// <summary>
        /// Anything above -0.0005 paints green, so a balance left at a tiny negative by
        /// floating-point rounding after an even movement does not show as a shortage.
        /// </summary>
        public IBrush StockFg => Stock < -EpsSaldo ? Paleta.Rojo : Paleta.Verde;
    }
}
