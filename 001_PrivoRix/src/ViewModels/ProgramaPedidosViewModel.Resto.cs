using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ProgramaLineaRow : ObservableObject
{
    /// <summary>
    /// Una línea guardada de produccion_programa (con el código, nombre y unidad de su producto):
    /// PUNTUAL = una sola vez en su fecha; DIARIA = los siete días; SEMANAL = los días ISO de
    /// dias_semana (1 = lunes … 7 = domingo, separados por coma).
    /// </summary>
    public static ProgramaLineaRow Desde(Dictionary<string, object?> r)
    {
        var frecuencia = (Convert.ToString(r["frecuencia"]) ?? "").Trim().ToUpperInvariant();
        var dias = (Convert.ToString(r["dias_semana"]) ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        bool todos = frecuencia == "DIARIA" || (frecuencia != "PUNTUAL" && dias.Count == 0);
        bool Dia(int n) => todos || dias.Contains(n.ToString(CultureInfo.InvariantCulture));
        return new ProgramaLineaRow
        {
            Id = Convert.ToInt64(r["id"]),
            ProductoId = Convert.ToInt64(r["producto_id"]),
            Codigo = Convert.ToString(r["codigo"]) ?? "",
            Nombre = Convert.ToString(r["nombre"]) ?? "",
            Unidad = Convert.ToString(r["unidad"]) ?? "",
            CantidadTxt = Convert.ToDouble(r["cantidad"] ?? 0d).ToString("0.###", InvComun.Cl),
            HoraTxt = Convert.ToString(r["hora"]) ?? "",
            UnaVez = frecuencia == "PUNTUAL",
            FechaPuntual = DateTime.TryParse(Convert.ToString(r["fecha_puntual"]), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var f) ? f : DateTime.Today.AddDays(1),
            Lun = Dia(1), Mar = Dia(2), Mie = Dia(3), Jue = Dia(4), Vie = Dia(5), Sab = Dia(6), Dom = Dia(7),
        };
    }
}
