/*
 * Presents a CierresService.Cierre as display text for a list of closing requests: its title,
 * amount, who requested it and who resolved it, with a colour and a state label. Any state other
 * than APROBADO or RECHAZADO is shown as pending, in amber.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    // Los cierres que ya se pidieron y con qué terminaron.
    public sealed class CierreMesRow
    {
        public CierresService.Cierre C { get; init; } = null!;

        public string Titulo => C.TipoTxt + " · " + C.Periodo;
        public string Total => "$" + InvComun.N0(C.Total);
        public string Pedido => "Pedido por " + C.PedidoPor + " el " + Fecha(C.PedidoEn);
        /// <summary>
        /// Any resolved state that is not APROBADO reads as "Rechazado". The comment is appended
        /// only when it is non-empty.
        /// </summary>
        public string Resuelto => C.Estado == "PENDIENTE"
            ? "Esperando aprobación"
            : (C.Estado == "APROBADO" ? "Aprobado" : "Rechazado") + " por " + C.ResueltoPor
              + " el " + Fecha(C.ResueltoEn) + (C.Comentario.Length > 0 ? " · " + C.Comentario : "");
        public bool Pendiente => C.Estado == "PENDIENTE";
        public Avalonia.Media.IBrush Color => C.Estado switch
        {
            "APROBADO" => Paleta.Verde,
            "RECHAZADO" => Paleta.Rojo,
            _ => Paleta.Ambar,
        };
        public string Estado => C.Estado switch
        {
            "APROBADO" => "APROBADO",
            "RECHAZADO" => "RECHAZADO",
            _ => "PENDIENTE",
        };

        /// <summary>
        /// Parses with the invariant culture; a timestamp that does not parse is shown unchanged.
        /// </summary>
        private static string Fecha(string ts) =>
            DateTime.TryParse(ts, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("dd-MM-yyyy HH:mm") : ts;
    }
}
