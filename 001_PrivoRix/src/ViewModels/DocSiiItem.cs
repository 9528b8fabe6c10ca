using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;
using System.Globalization;

namespace PrivoRix.ViewModels;

/// <summary>
/// Documento del SII por importar, con su estado de importacion.
///
/// Tiene que avisar cuando se actualiza el estado, porque la fila lo lee y lo
/// pinta.
/// </summary>
public partial class DocSiiItem : ObservableObject
{
    /// <summary>
    /// The source document is kept as given; every column below reads from it, so changes to it are
    /// not observed or repainted.
    /// </summary>
    public DocSiiItem(CompraSiiService.DocumentoSii d) { D = d; }

    public CompraSiiService.DocumentoSii D { get; }
    /// <summary>
    /// Read-only views over the document; they never raise change notifications because the
    /// document does not change.
    /// </summary>
    public string Fecha => InvComun.Fecha(D.Fecha);
    public string Proveedor => D.RazonSocial;
    public string Rut => D.EmisorRut;
    public string Tipo => D.Tipo;
    public bool SoloRcv => D.SoloRcv;
    public string Folio => D.Folio;

    /// <summary>Folio como numero, para ordenar por el (el ordenador compara
    /// textos y dejaria el "10" antes que el "9"). Va de la mano con
    /// <see cref="Folio"/>, asi que basta con que el DataGrid ordene por uno.</summary>
    public double FolioNum => double.TryParse(D.Folio, NumberStyles.Any,
        CultureInfo.InvariantCulture, out var n) ? n : 0;
    /// <summary>
    /// Numeric amount kept apart from MontoTxt so sorting compares numbers, not the formatted text.
    /// </summary>
    public double Monto => D.Monto;
    public string MontoTxt => "$" + InvComun.N0(D.Monto);

    /// <summary>Resultado de la importacion, mientras dura la pasada. Cuando esta,
    /// manda sobre el estado en vivo.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EstadoTxt), nameof(Tono), nameof(Puede))]
    private string _resultado = "";

    /// <summary>El aviso del resultado en detalle.</summary>
    [ObservableProperty]
    private string _resultadoDetalle = "";

    /// <summary>Si el resultado es un error: entonces se pinta en rojo.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tono))]
    private bool _resultadoEsError;

    /// <summary>
    /// Changing the state also changes EstadoTxt, Tono and Puede, which the attribute announces so
    /// the row and checkbox follow.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EstadoTxt), nameof(Tono), nameof(Puede))]
    private int _estado;   // 0 ninguno, 1 falta, 2 ya importado

    /// <summary>El estado del documento para pintarlo en la fila y el boton: el
    /// resultado de la importacion manda sobre el estado del inventario.</summary>
    public string EstadoTxt => Resultado.Length > 0 ? Resultado
        : Estado switch { 1 => "Falta", 2 => "Ya está", _ => "No se importa" };

    /// <summary>El tono del estado, para el color de la fila.
    /// Resultado > estado > neutro.</summary>
    public TonoEstado Tono => Resultado.Length > 0 ? new(ResultadoEsError ? "rojo" : Resultado.Contains("falta") ? "ambar" : "verde")
        : Estado switch { 1 => new("ambar"), 2 => new("verde"), _ => new("gris") };

    /// <summary>Solo se puede seleccionar lo que todavia no se importo (y lo
    /// que esta sin resultado de importacion).</summary>
    public bool Puede => Estado == 1 && Resultado.Length == 0;

    /// <summary>
    /// Se dispara al marcar/desmarcar la casilla, para recalcular el estimado.
    /// </summary>
    public System.Action? AlMarcar { get; set; }

    // Con ObservableProperty el setter genera OnPropertyChanged por si solo,
    // asi la fila se actualiza sola.
    [ObservableProperty]
    private bool _sel;
    partial void OnSelChanged(bool value)
    {
        // Un documento que no se puede importar no se puede seleccionar: el check se
        // revierte y no se anota como elegido.
        if (value && !Puede) { Sel = false; return; }
        // Runs only for a selection that stands, and also on unchecking, so the estimate is
        // recomputed either way; a reverted check does not call it.
        AlMarcar?.Invoke();
    }
}
