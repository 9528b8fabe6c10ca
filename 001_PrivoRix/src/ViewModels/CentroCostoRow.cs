/*
 * Wraps one cost-centre record for a single grid row, pairing each amount as a raw double with a
 * peso-formatted string. The principal centre is handled apart from work sites: it shows its name
 * without a code, a dash for maintenance and progress, and a permanent state. Result and state
 * labels are derived from the amounts and flags, and their brushes are picked from those labels.
 */
using Avalonia.Media;
using PrivoRix.Services;
using static PrivoRix.ViewModels.TerrenoComun;   // Pesos
using static PrivoRix.ViewModels.InvComun;       // Cl

namespace PrivoRix.ViewModels;

/// <summary>Fila de la malla de centros de costo: el ingreso, las columnas de costo, la utilidad y el avance en una sola grilla.</summary>
public class CentroCostoRow
{
    /// <summary>
    /// Must be set in the object initializer; reading any property before that throws a
    /// NullReferenceException.
    /// </summary>
    public TerrenoService.CentroCosto C { get; init; } = null!;
    public bool PuedeEditar { get; init; }

    public string Centro => C.Principal ? C.Nombre : $"{C.Codigo} · {C.Nombre}";
    public string Tipo   => C.Principal ? "Principal" : "Obra";

    public double Ingresos => C.Ingresos;
    public string IngresosTxt => Pesos(C.Ingresos);

    public double Materiales => C.Materiales;
    public string MaterialesTxt => Pesos(C.Materiales);

    public double ManoObra => C.ManoObra;
    public string ManoObraTxt => Pesos(C.ManoObra);

    public double Otros => C.Otros;
    public string OtrosTxt => Pesos(C.Otros);

    public double Maestranza => C.Maestranza;
    public string MaestranzaTxt => C.Principal ? "—" : Pesos(C.Maestranza);

    public double Movilizacion => C.Movilizacion;
    public string MovilizacionTxt => Pesos(C.Movilizacion);

    public double Costos => C.Costos;
    public string CostosTxt => Pesos(C.Costos);

    public double Utilidad => C.Utilidad;
    /// <summary>
    /// The margin is appended only when MargenPct has a value, e.g. 12.34 gives "  (12.3 %)".
    /// </summary>
    public string UtilidadTxt => Pesos(C.Utilidad)
        + (C.MargenPct is double m ? $"  ({m.ToString("0.#", Cl)} %)" : "");
    public IBrush UtilidadFg => C.Utilidad < 0 ? Paleta.Rojo : Paleta.Verde;

    /// <summary>
    /// Order matters: no income and no costs is checked first, then no income alone gives "SOLO
    /// COSTOS" whatever Utilidad holds, and only positive income lets the sign of Utilidad decide.
    /// </summary>
    public string Resultado => C.Ingresos <= 0 && C.Costos <= 0 ? "SIN MOVIMIENTO"
                             : C.Ingresos <= 0                 ? "SOLO COSTOS"
                             : C.Utilidad < 0                  ? "PÉRDIDA" : "UTILIDAD";
    /// <summary>
    /// Matches the exact label strings of Resultado, so a renamed label falls through to grey.
    /// </summary>
    public IBrush ResultadoFg => Resultado switch
    {
        "UTILIDAD" => Paleta.Verde,
        "PÉRDIDA"  => Paleta.Rojo,
        "SOLO COSTOS" => Paleta.Ambar,
        _ => Paleta.Gris
    };

    /// <summary>Solo las obras tienen avance; el principal no muestra avance.</summary>
    public string AvanceTxt => C.Principal ? "—" : C.AvancePct.ToString("0", Cl) + " %";

    public string Estado => C.Principal ? "PERMANENTE" : (C.Terminada ? "TERMINADA" : "ACTIVA");
    public IBrush EstadoFg => C.Principal ? Paleta.Azul : (C.Terminada ? Paleta.Gris : Paleta.Verde);
    public IBrush EstadoBg => C.Principal ? Paleta.FondoAzul : (C.Terminada ? Paleta.FondoGris : Paleta.FondoVerde);

    public bool EsObra => !C.Principal;
    /// <summary>
    /// Terminada makes this and PuedeReabrir mutually exclusive, and both stay false for the
    /// principal centre or without PuedeEditar.
    /// </summary>
    public bool PuedeTerminar => EsObra && PuedeEditar && !C.Terminada;
    public bool PuedeReabrir  => EsObra && PuedeEditar && C.Terminada;
}
