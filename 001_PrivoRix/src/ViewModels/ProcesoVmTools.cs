namespace PrivoRix.ViewModels;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public partial class PasoEditRow : ObservableObject
{
    public PrivoRix.Services.EditorProcesoService.Paso P { get; init; } = default!;
    public int Numero { get; init; }
    public bool EsPrimero { get; init; }
    public bool EsUltimo { get; init; }
    public List<TareaEditRow> Tareas { get; init; } = new();
    public List<ControlEditRow> Controles { get; init; } = new();

    public long EtapaId => P.Etapa.Id;
    public string Nombre => P.Etapa.Nombre;
    /// <summary>
    /// A stage with no colour falls back to a fixed orange; the background below uses the same
    /// colour at 0.14 opacity.
    /// </summary>
    public IBrush Color => IconoEtapaGeo.Pincel(string.IsNullOrEmpty(P.Etapa.Color) ? "#E67E22" : P.Etapa.Color, 1);
    public IBrush Fondo => IconoEtapaGeo.Pincel(string.IsNullOrEmpty(P.Etapa.Color) ? "#E67E22" : P.Etapa.Color, 0.14);
    public StreamGeometry Icono => IconoEtapaGeo.De(P.Etapa.Icono);
    public string Maquina => P.Centro != null ? P.Centro.Nombre + (P.Centro.EsExterno ? " (afuera)" : "") : "Elegir máquina o puesto";
    public bool SinMaquina => P.Centro == null;

    /// <summary>Productos de esta etapa que tienen su propio tiempo (no el general).</summary>
    public int ConTiempoPropio { get; init; }
    /// <summary>
    /// Once any product has its own time, the box hint says the value is per product and not only
    /// minutes.
    /// </summary>
    public string TiempoPlaceholder => ConTiempoPropio > 0 ? "por producto" : "min";
    /// <summary>
    /// Example: 1 reads "1 producto tiene", 3 reads "3 productos tienen".
    /// </summary>
    public string TiempoAyuda => ConTiempoPropio > 0
        ? $"{ConTiempoPropio} {(ConTiempoPropio == 1 ? "producto tiene" : "productos tienen")} su propio tiempo en esta etapa; este es el general (Enter para guardar)"
        : "Minutos por unidad (Enter para guardar)";
    public bool TieneControles => Controles.Count > 0;

    /// <summary>Un puesto afuera (un centro externo).</summary>
    public bool EsExterno => P.Centro is { EsExterno: true };
    public string Figura => EsExterno ? "PREDEFINIDO" : "PROCESO";
    /// <summary>
    /// A transparent or non-solid edge falls back to the stage colour, so the outline is always
    /// visible.
    /// </summary>
    public IBrush Trazo => Borde is ISolidColorBrush s && s.Color.A > 0 ? Borde : Color;
    /// <summary>
    /// External work centres get 28 instead of 14 side padding so the text fits inside the wider
    /// outline.
    /// </summary>
    public Thickness Interior => EsExterno ? new Thickness(28, 10, 28, 12) : new Thickness(14, 10, 14, 12);

    [ObservableProperty] private string _tiempoTxt = "";
    [ObservableProperty] private string _nuevaTarea = "";

    /// <summary>El color del filo del paso: queda transparente si no se da.</summary>
    public IBrush Borde { get; init; } = Brushes.Transparent;
}

/// <summary>Una tarea de la etapa, con su viñeta y sangría según tenga o no una tarea padre.</summary>
public class TareaEditRow
{
    public PrivoRix.Services.PerfilesFabricaService.Tarea T { get; init; } = default!;
    public string Nombre => T.Nombre;
    /// <summary>
    /// Child tasks are indented 18 and get a hollow bullet, while top-level tasks get none and a
    /// solid bullet.
    /// </summary>
    public Thickness Sangria => T.PadreId != null ? new Thickness(18, 0, 0, 0) : default;
    public string Vineta => T.PadreId != null ? "◦" : "•";
}

public class ControlEditRow
{
    public PrivoRix.Services.CalidadService.Punto C { get; init; } = default!;
    /// <summary>Con lo que lo mide el sensor, si lo hay.</summary>
    public string Sensor { get; init; } = "";
    /// <summary>
    /// Measured controls show their range; the rest are yes/no checks.
    /// </summary>
    public string Texto => C.Nombre + (C.EsMedida ? " (" + C.RangoTxt + ")" : " (sí/no)");
    public bool EsPcc => C.EsPcc;
    /// <summary>Cuántos productos de este paso tienen un rango propio para este control.</summary>
    public int RangosPropios { get; init; }
    /// <summary>Lo que suma a la pregunta: el sensor, y si algún producto afina los rangos acá.</summary>
    public string Extra => string.Join(" · ", new[]{
        Sensor.Length > 0 ? "lo mide el sensor " + Sensor : "",
        RangosPropios > 0 ? $"{RangosPropios} producto(s) con su rango" : ""}.Where(x => x.Length > 0));
    /// <summary>
    /// Empty parts are dropped before joining, so with no sensor and no own ranges this is empty
    /// and the extra line is hidden.
    /// </summary>
    public bool HayExtra => Extra.Length > 0;
}
