namespace PrivoRix.Services;

/// <summary>Turno de caja abierto (fila de cierres_caja con status ABIERTA).</summary>
public sealed class CajaAbierta
{
    public long Id { get; init; }
    public string FechaApertura { get; init; } = "";
    public double MontoInicial { get; init; }
    public long UsuarioId { get; init; }
}

/// <summary>Totales de un turno (o de un día): monto inicial, ingresos y egresos manuales y los
/// cobros por forma de pago.</summary>
public sealed class ResumenCaja
{
    public double MontoInicial { get; set; }
    public double Ingresos { get; set; }
    public double Egresos { get; set; }
    public double Efectivo { get; set; }
    public double Tarjetas { get; set; }
    public double Transferencias { get; set; }
    public double Cheques { get; set; }
    public double TotalVentas { get; set; }
    /// <summary>Lo que debe haber en la gaveta: inicial + cobros en efectivo + ingresos − egresos.</summary>
    public double EfectivoEsperado => MontoInicial + Efectivo + Ingresos - Egresos;
}
