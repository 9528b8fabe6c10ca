using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Un tablero: columnas con fichas que se arrastran de una columna a otra.</summary>
public partial class TablerosViewModel : ViewModelBase
{
}

public sealed partial class TarjetaTablero : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>Qué construye el detalle completo de una ficha, con sus propios servicios.</summary>
    public Func<DetalleWidget> HacerDetalle
    {
        get;
        init;
    }

    /// <summary>La ficha se puede arrastrar (los recordatorios).</summary>
    public bool Arrastrable => RecordatorioId.HasValue;

    /// <summary>
    /// Pct stays -1 when no progress was set, so TienePct is false and the bar is hidden; this
    /// brush is only shown for values from 0 up.
    /// </summary>
    public Avalonia.Media.IBrush ColorDelAvance => RecordatoriosViewModel.ColorAvance(Pct);

    public string IconoTipo => EsEvento ? "IconCalendario" : "IconCalendarioOk";

    /// <summary>Aparte del chip, lleva un punto de color por la gravedad. El rojo manda.</summary>
    public int Prioridad => TieneChip
        ? (ChipColor == "rojo" ? 3 : (ChipColor == "ambar" ? 2 : 1))
        : 1;

    public ColorWidget ColorPrioridad => RecordatoriosViewModel.ColorPrioridad(Prioridad);

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _arrastrando;

    /// <summary>
    /// Opacidad is computed, so it has to be raised by hand whenever Arrastrando changes or the
    /// dragged card would not fade.
    /// </summary>
    partial void OnArrastrandoChanged(bool value) => OnPropertyChanged(nameof(Opacidad));

    public bool Terminada
    {
        get;
        init;
    }

    public bool NoCumplida
    {
        get;
        init;
    }

    public bool Reprogramada
    {
        get;
        init;
    }

    public int Reprogramaciones
    {
        get;
        init;
    }

    /// <summary>
    /// Zero and one reschedule both read "Reprogramada"; from two up the count is shown, e.g.
    /// "Reprogramada ×3".
    /// </summary>
    public string ReprogramadaTxt => Reprogramaciones <= 1 ? "Reprogramada" : $"Reprogramada ×{Reprogramaciones}";

    public DateTime? Fecha
    {
        get;
        init;
    }

    public DateTime? FechaFin
    {
        get;
        init;
    }

    /// <summary>
    /// Chip defaults to empty, so a card without a chip gets priority 1 even though ChipColor
    /// defaults to "rojo".
    /// </summary>
    public bool TieneChip => Chip.Length > 0;

    public bool TienePct => Pct >= 0;

    public bool TieneDerecha => Derecha.Length > 0;

    public bool TieneDetalle => Detalle.Length > 0;

    public ColorWidget TonoChip => ColorWidget.Buscar(ChipColor) ?? ColorWidget.Todos[4];

    /// <summary>
    /// A dragged card drops to 35% opacity and returns to full opacity when released.
    /// </summary>
    public double Opacidad => Arrastrando ? .35 : 1;

    /// <summary>Los íconos son recursos de geometría de la aplicación; las tarjetas pintan con la
    /// geometría directa, no con StaticResource de DataTemplate.</summary>
    public Avalonia.Media.Geometry Geometria
        => Avalonia.Application.Current?.TryGetResource(Icono, null, out var r) ?? false
            ? r as Avalonia.Media.Geometry
            : null;

    public string Titulo
    {
        get;
        init;
    } = "";

    public string Detalle
    {
        get;
        init;
    } = "";

    public string Icono
    {
        get;
        init;
    } = "IconListaVinetas";

    public string Derecha
    {
        get;
        init;
    } = "";

    public string Chip
    {
        get;
        init;
    } = "";

    public string ChipColor
    {
        get;
        init;
    } = "rojo";

    public double Pct
    {
        get;
        init;
    } = -1;

    public string Columna
    {
        get;
        init;
    } = "";

    /// <summary>Qué color la identifica.</summary>
    public ColorWidget Color
    {
        get;
        // Unlike the other members, Color has a public setter, so it can be changed after the card
        // is built, but no change notification is raised for it.
        set;
    } = ColorWidget.Todos[1];

    public object Clave
    {
        get;
        init;
    }

    /// <summary>Un evento se distingue de un recordatorio.</summary>
    public bool EsEvento
    {
        get;
        init;
    }

    public string Tipo
    {
        get;
        init;
    } = "";

    public bool Privada
    {
        get;
        init;
    }

    public string Responsable
    {
        get;
        init;
    } = "";

    public System.Nullable<long> ObraId
    {
        get;
        init;
    }

    public System.Nullable<long> CuadrillaId
    {
        get;
        init;
    }

    /// <summary>El id del recordatorio, si la ficha es uno.</summary>
    public System.Nullable<long> RecordatorioId
    {
        get;
        init;
    }
}
