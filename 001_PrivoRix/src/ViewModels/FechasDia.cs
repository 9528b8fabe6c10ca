namespace PrivoRix.ViewModels;

/// <summary>Los bordes del día de una fecha de filtro (sin fecha, la de hoy).</summary>
public static class FechasDia
{
    /// <summary>El día a las 00:00:00.</summary>
    public static DateTime InicioDeDia(this DateTime? fecha) => (fecha ?? DateTime.Today).Date;

    /// <summary>El día a las 23:59:59.9999999.</summary>
    public static DateTime FinDeDia(this DateTime? fecha) => (fecha ?? DateTime.Today).Date.AddDays(1).AddTicks(-1);
}
