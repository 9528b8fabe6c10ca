/*
 * Describes one toolbox piece for a process diagram as a read-only row whose display properties
 * all derive from its Tipo string and Color. Tipo is matched against the constants to choose a
 * diagram shape (Figura), a fallback glyph (Simbolo) and whether the piece creates something new
 * (EsNueva). HuecoEtapa only wraps an index.
 */
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una pieza de la caja de herramientas.</summary>
public class PiezaRow
{
    public const string EtapaNueva = "ETAPA_NUEVA";
    public const string EtapaExterna = "ETAPA_EXTERNA";
    public const string Etapa = "ETAPA";
    public const string Maquina = "MAQUINA";
    public const string MaquinaNueva = "MAQUINA_NUEVA";
    public const string ControlMedida = "CONTROL_MEDIDA";
    public const string ControlSiNo = "CONTROL_SINO";
    public const string TareaNueva = "TAREA_NUEVA";
    public const string Insumo = "INSUMO";
    public const string InsumoNuevo = "INSUMO_NUEVO";

    public long Id { get; init; }
    public string Tipo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Detalle { get; init; } = "";
    public string Color { get; init; } = "#E67E22";

    public StreamGeometry? Icono { get; init; }
    public bool TieneIcono => Icono is not null;
    public bool SinIcono => Icono is null;

    /// <summary>
    /// Both brushes come from the same Color string and differ only in the second argument, 1
    /// versus 0.13.
    /// </summary>
    public IBrush Pincel => IconoEtapaGeo.Pincel(Color, 1);
    public IBrush Fondo => IconoEtapaGeo.Pincel(Color, 0.13);
    /// <summary>
    /// Etapa, Maquina, Insumo and both control types are not new.
    /// </summary>
    public bool EsNueva => Tipo is EtapaNueva or EtapaExterna or MaquinaNueva or TareaNueva or InsumoNuevo;

    /// <summary>La figura del diagrama que dibuja la pieza, o "" si no es una figura.</summary>
    public string Figura => Tipo switch
    {
        EtapaNueva or Etapa => "PROCESO",
        EtapaExterna => "PREDEFINIDO",
        ControlMedida or ControlSiNo => "DECISION",
        _ => "",
    };

    /// <summary>
    /// Figura is empty for Maquina, Insumo, TareaNueva, MaquinaNueva and InsumoNuevo, so only
    /// stages and controls count as figures.
    /// </summary>
    public bool EsFigura => Figura.Length > 0;
    public bool NoEsFigura => Figura.Length == 0;

    /// <summary>Para qué sirve la pieza.</summary>
    public string Ayuda => Detalle.Length > 0 ? Nombre + ": " + Detalle + ". Arrástrala al dibujo." : Nombre + ". Arrástrala al dibujo.";

    public bool TieneDetalle => Detalle.Length > 0;

    /// <summary>
    /// An unknown Tipo falls to "▤", and so does Etapa, which has no case of its own.
    /// </summary>
    public string Simbolo => Tipo switch
    {
        TareaNueva => "☰",
        MaquinaNueva => "⚙",
        EtapaNueva or EtapaExterna or InsumoNuevo => "+",
        ControlMedida => "#",
        ControlSiNo => "✓",
        Maquina => "⚙",
        Insumo => "●",
        _ => "▤",
    };
}

/// <summary>
/// A positional record, so two instances with the same Indice compare equal.
/// </summary>
public sealed record HuecoEtapa(int Indice);
