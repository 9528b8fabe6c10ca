using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace PrivoRix.ViewModels
{
    /// <summary>Cobro registrado desde la Consola de Ventas.</summary>
    public sealed record PagoEnConsola(double Monto, string Metodo, string Fecha, string Nota);
}
