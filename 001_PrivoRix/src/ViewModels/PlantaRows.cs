using Avalonia.Media;
using PrivoRix.Services;
using System.Collections.Generic;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una fila de número (Nueva): imagen + título + frase.
/// </summary>
public class NumeroPlantaRow
{
    public string Texto { get; init; } = "";
    /// <summary>Color del título.</summary>
    public IBrush Color { get; init; } = Paleta.Texto;
    /// <summary>Fondo de la imagen.</summary>
    public IBrush Fondo { get; init; } = Paleta.FondoGris;
    /// <summary>
    /// Resolved from IconoKey on every read; an empty key yields whatever IconoEtapaGeo.De returns
    /// for it.
    /// </summary>
    public Avalonia.Media.StreamGeometry Icono => IconoEtapaGeo.De(IconoKey);
    /// <summary>Clave del icono (IconoEtapaGeo).</summary>
    public string IconoKey { get; init; } = "";
    /// <summary>Valor que se muestra en "Número elegido" al tocarla y se guarda como tal.</summary>
    public string Valor { get; init; } = "";
    public bool Elegido { get; init; }
    /// <summary>
    /// Computed from Elegido and Color, so the chosen row gets a border in its own title colour and
    /// the others keep a transparent border of the same width.
    /// </summary>
    public IBrush BordeElegido => Elegido ? Color : Avalonia.Media.Brushes.Transparent;
    /// <summary>Vacío o "NUEVO": abre ficha nueva; "EDITAR:&lt;n&gt;": abre esa ficha.</summary>
    public string Destino { get; init; } = "";
}

/// <summary>
/// Una fila del panel "Secciones y áreas" — tarjeta rica: icono con su color, foto
/// eventual de ejemplo, métrica relevante y frase descriptiva.
/// </summary>
public class AreaPlantaRow
{
    /// <summary>Origen de los nombres (todos editables/importables) para no perderlo.</summary>
    public NombresIndustria.Area Area { get; init; }
    /// <summary>
    /// Titulo, Frase, Icono and colours read through Area on every access rather than being copied
    /// when the row is built.
    /// </summary>
    public string Titulo => Area.Titulo;
    public string Frase => Area.Frase;
    public Avalonia.Media.StreamGeometry Icono => IconoEtapaGeo.De(Area.Icono);
    /// <summary>
    /// Icon colour at full opacity, while FondoIcono uses the same colour at 0.16 so the icon
    /// stands out against its background.
    /// </summary>
    public IBrush Color => IconoEtapaGeo.Pincel(Area.Color, 1d);
    public IBrush FondoIcono => IconoEtapaGeo.Pincel(Area.Color, 0.16);
    /// <summary>Métrica relevante ("3", "$ 240.000"); "—" si no hay.</summary>
    public string Metrica { get; init; } = "—";
    /// <summary>Etiqueta bajo la métrica ("en taller").</summary>
    public string MetricaTexto { get; init; } = "";
    /// <summary>0..1 de avance; -1 = no aplica a esta sección (no se pinta barra).</summary>
    public double Progreso { get; init; } = -1;
    /// <summary>
    /// Any negative Progreso hides the bar, not only -1; values above 1 are not clamped here.
    /// </summary>
    public bool TieneProgreso => Progreso >= 0;
    public IBrush ColorProgreso { get; init; } = Paleta.Verde;
    /// <summary>Estado textual: "Al día", "Pendientes", "Atrasado".</summary>
    public string Estado { get; init; } = "";
    public IBrush EstadoColor { get; init; } = Paleta.Verde;
    public IBrush EstadoFondo { get; init; } = Paleta.FondoVerde;
    /// <summary>Chips de pendientes bajo la frase.</summary>
    public List<string> Pendientes { get; init; } = new();
    /// <summary>
    /// Reads Count directly, so Pendientes must never be set to null or the binding throws.
    /// </summary>
    public bool TienePendientes => Pendientes.Count > 0;
    /// <summary>Pantalla del menú principal a abrir.</summary>
    public string Destino { get; init; } = "";
    /// <summary>Texto del botón derecho de la tarjeta (Abrir / Gestionar).</summary>
    public string Boton { get; init; } = "Abrir";
}

/// <summary>Una fila del listado "Necesita tu criterio".</summary>
public class PrimeroPlantaRow
{
    public PrivoRix.Services.AvisosIndustriaService.Aviso A { get; init; }
    public int Numero { get; init; }
    public string Titulo => A.Titulo;
    public string Detalle => A.Detalle;
    public Avalonia.Media.StreamGeometry Icono => IconoEtapaGeo.De(A.Icono);
    /// <summary>
    /// Color, Fondo and Etiqueta all follow A.Urgente, so an urgent alert is red with "URGENTE" and
    /// any other is amber with "PARA HOY".
    /// </summary>
    public IBrush Color => A.Urgente ? Paleta.Rojo : Paleta.Ambar;
    public IBrush Fondo => A.Urgente ? Paleta.FondoRojo : Paleta.FondoAmbar;
    /// <summary>Etiqueta del nivel: URGENTE / PARA HOY.</summary>
    public string Etiqueta => A.Urgente ? "URGENTE" : "PARA HOY";
    /// <summary>Sección a la que pertenece (chip).</summary>
    public string Area { get; init; } = "";
    public IBrush AreaColor { get; init; } = Paleta.Gris;
    /// <summary>
    /// Set by whoever builds the row; nothing in this class derives it from Area.
    /// </summary>
    public bool PuedeIr { get; init; }
}
