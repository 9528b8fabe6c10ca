/*
 * Wraps the service records for workers, site works, protocols and protocol items as grid rows.
 * Each wrapper receives its record through an init property and derives display strings and
 * palette brushes on every read. Where a row has a VerCostos flag, a false value blanks the money
 * text.
 */
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// ════════════════════════════ Trabajadores ════════════════════════════
public class TrabajadorRow
{
    public TerrenoService.Trabajador T { get; init; } = null!;
    public bool VerCostos { get; init; }
    public Avalonia.Media.Imaging.Bitmap? Foto { get; init; }

    public bool TieneFoto => Foto != null;
    public string Iniciales => TerrenoComun.Iniciales(T.Nombre);
    public string Nombre => T.Nombre;
    public string Rut => T.Rut;
    public string Cargo => T.Cargo;
    public double ValorHh => T.ValorHh;
    /// <summary>
    /// With costs hidden the text is empty, not a dash, so nothing is shown at all.
    /// </summary>
    public string ValorHhTxt => VerCostos ? TerrenoComun.Pesos(T.ValorHh) : "";
    public string Usuario => T.Usuario.Length > 0 ? T.Usuario : "—";
    public string Estado => T.Activo ? "ACTIVO" : "INACTIVO";
    public IBrush EstadoFg => T.Activo ? Paleta.Verde : Paleta.Gris;
    public IBrush EstadoBg => T.Activo ? Paleta.FondoVerde : Paleta.FondoGris;
}

// ════════════════════════════ Obras (terreno) ════════════════════════════
public class ObraTerrenoRow
{
    public TerrenoService.ObraT O { get; init; } = null!;
    public bool VerCostos { get; init; }
    public double Avance { get; init; }

    public string Codigo => O.Codigo;
    public string Nombre => O.Nombre;
    public string Cliente => O.Cliente.Length > 0 ? O.Cliente : "—";
    public string Direccion => O.Direccion;
    /// <summary>
    /// For contact "A" and phone "9" the text is "A · 9", and with an empty phone it is just "A".
    /// An empty contact gives "—" even when a phone is set.
    /// </summary>
    public string Contacto => O.Contacto.Length > 0 ? O.Contacto + (O.ContactoFono.Length > 0 ? " · " + O.ContactoFono : "") : "—";
    public string Geocerca => O.TieneGeocerca ? "Radio de " + InvComun.N0(O.RadioM) + " m" : "Sin ubicación";
    public IBrush GeocercaFg => O.TieneGeocerca ? Paleta.Verde : Paleta.Rojo;
    /// <summary>
    /// Torres "A-B" with 0 floors gives "Torres A-B". Empty Torres with 12 floors gives "1 torre ·
    /// 12 pisos".
    /// </summary>
    public string Estructura => (O.Torres.Length > 0 ? "Torres " + O.Torres : "1 torre") + (O.Pisos > 0 ? $" · {O.Pisos} pisos" : "");
    public string Protocolo => O.Protocolo.Length > 0 ? O.Protocolo : "—";
    public double Monto => O.MontoContrato;
    /// <summary>
    /// A zero or negative amount shows "—". With costs hidden the text is empty whatever the
    /// amount.
    /// </summary>
    public string MontoTxt => VerCostos ? (O.MontoContrato > 0 ? TerrenoComun.Pesos(O.MontoContrato) : "—") : "";
    /// <summary>
    /// The value is formatted to one decimal with the InvComun.Cl culture, so the decimal separator
    /// follows that culture.
    /// </summary>
    public string AvanceTxt => Avance.ToString("0.0", InvComun.Cl) + " %";
    public string Estado => ObrasService.NombreEstado(O.Estado).ToUpperInvariant();
    /// <summary>
    /// EN_EJECUCION is blue and TERMINADA is green. Any other state, including unknown ones, falls
    /// to amber. EstadoBg follows the same mapping.
    /// </summary>
    public IBrush EstadoFg => O.Estado switch
    {
        "EN_EJECUCION" => Paleta.Azul,
        "TERMINADA" => Paleta.Verde,
        _ => Paleta.Ambar,
    };
    public IBrush EstadoBg => O.Estado switch
    {
        "EN_EJECUCION" => Paleta.FondoAzul,
        "TERMINADA" => Paleta.FondoVerde,
        _ => Paleta.FondoAmbar,
    };
}

// ════════════════════════════ Protocolos ════════════════════════════

/// <summary>Una fila de la grilla de protocolos.</summary>
public class ProtocoloRow
{
    public TerrenoService.Protocolo P { get; init; } = null!;
    public string Nombre => P.Nombre;
    /// <summary>
    /// Only exactly 1 takes the singular; 0 gives "0 ítems".
    /// </summary>
    public string ItemsTxt => P.Items == 1 ? "1 ítem" : $"{P.Items} ítems";
    public string Estado => P.Activo ? "ACTIVO" : "INACTIVO";
    public IBrush EstadoFg => P.Activo ? Paleta.Verde : Paleta.Gris;
    public IBrush EstadoBg => P.Activo ? Paleta.FondoVerde : Paleta.FondoGris;
}

public class ItemProtocoloRow
{
    public TerrenoService.ItemProtocolo I { get; init; } = null!;
    public string Grupo => I.Grupo;
    public string Nombre => I.Nombre;
    /// <summary>
    /// Items marked PorPiso show "En cada zona"; all others show "Una vez por torre".
    /// </summary>
    public string Repite => I.PorPiso ? "En cada zona" : "Una vez por torre";
}
