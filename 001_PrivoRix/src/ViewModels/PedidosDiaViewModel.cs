using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una celda de la planilla (cliente × producto).</summary>
public partial class CeldaPedidoRow : ObservableObject
{
    public long ProductoId { get; init; }
    [ObservableProperty] private string _texto = "";

    /// <summary>
    /// Negative, unreadable or empty text counts as 0, so such a cell adds nothing to the total.
    /// </summary>
    public double Valor => InvComun.LeerNumero(Texto, out double d) && d > 0 ? d : 0;
    /// <summary>
    /// Blank text is allowed; only non-empty text that does not parse as a number of at least 0 is
    /// flagged.
    /// </summary>
    public bool Invalida => Texto.Trim().Length > 0
                            && (!InvComun.LeerNumero(Texto, out double d) || !(d >= 0));
}

/// <summary>Una fila de la planilla: un cliente con sus pedidos del día. Fila final: TOTAL.</summary>
public partial class FilaPedidoDiaRow : ObservableObject
{
    /// <summary>0 = pedido nuevo en esta planilla.</summary>
    public long OrdenId { get; init; }
    public long Numero { get; init; }
    public long Version { get; init; } = 1;
    public long ClienteId { get; init; }
    public string Cliente { get; init; } = "";
    public string Etapa { get; init; } = "";
    public bool DesdeHabitual { get; init; }
    public bool EsTotal { get; init; }

    /// <summary>Con planta o despachado ya no se toca cantidades ni la hora aquí.</summary>
    public bool Bloqueada => EsTotal || (OrdenId > 0 && Etapa != "PENDIENTE");
    public bool Editable => !Bloqueada;

    /// <summary>Hora de inicio en planta.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HoraInvalida))]
    private string _horaTxt = "";
    /// <summary>
    /// The TOTAL row has no start time, so it is never flagged.
    /// </summary>
    public bool HoraInvalida => !EsTotal && ProduccionService.NormalizarHora(HoraTxt) == null;

    public ObservableCollection<CeldaPedidoRow> Celdas { get; } = new();

    /// <summary>Total de la fila con su unidad ("varias und." si se mezclan unidades).</summary>
    public string TotalTxt { get; private set; } = "";

    /// <summary>Pedido existente aún editable con todas las cantidades en 0: se anula al guardar.</summary>
    public bool SeAnulara => OrdenId > 0 && Editable && Celdas.All(c => c.Valor <= 0);

    public double Total => Celdas.Sum(c => c.Valor);

    internal void RecalcularTotal(IReadOnlyList<ProductoGrilla> productos)
    {
        // Cells are matched to products by position, so Celdas must stay in the same order as
        // productos; cells beyond the product list are ignored for units.
        var unidades = Celdas.Select((c, i) => (c, i))
            .Where(x => x.c.Valor > 0 && x.i < productos.Count)
            .Select(x => productos[x.i].Unidad).Distinct().ToList();
        // Blank for an ordinary row with nothing ordered, "0" only on the TOTAL row; a sum across
        // mixed units is not shown, e.g. 3 kg plus 2 und gives "varias und." instead of 5.
        TotalTxt = Total <= 0 ? (EsTotal ? "0" : "")
            : unidades.Count > 1 ? "varias und." : $"{PedidosDiaViewModel.Num(Total)} {unidades.FirstOrDefault()}".Trim();
        OnPropertyChanged(nameof(TotalTxt));
        // SeAnulara and the state column depend on the cell values but are computed properties, so
        // they must be raised here whenever the amounts change.
        OnPropertyChanged(nameof(SeAnulara));
        OnPropertyChanged(nameof(EstadoTxt));
        OnPropertyChanged(nameof(EstadoFg));
        OnPropertyChanged(nameof(EstadoBg));
    }

    // ---- columna Estado: pintada por ESTA fila ----
    public string EstadoTxt => EsTotal ? ""
        : OrdenId <= 0 ? (DesdeHabitual ? "Habitual · sin guardar" : "Nueva · sin guardar")
        : SeAnulara ? $"N° {Numero} · se anulará"
        : $"N° {Numero} v{Version} · {Etapa}";
    /// <summary>
    /// Any stage other than the three named falls through to green.
    /// </summary>
    public IBrush EstadoFg => EsTotal ? Brushes.Transparent
        : OrdenId <= 0 ? Paleta.Azul
        : SeAnulara ? Paleta.Rojo
        : Etapa switch { "PENDIENTE" => Paleta.Ambar, "POR ENTREGAR" => Paleta.Azul,
                          "FACTURADA" => Paleta.Gris, _ => Paleta.Verde };
    public IBrush EstadoBg => EsTotal ? Brushes.Transparent
        : OrdenId <= 0 ? Paleta.FondoAzul
        : SeAnulara ? Paleta.FondoRojo
        : Etapa switch { "PENDIENTE" => Paleta.FondoAmbar, "POR ENTREGAR" => Paleta.FondoAzul,
                          "FACTURADA" => Paleta.FondoGris, _ => Paleta.FondoVerde };
    public bool VerEstado => !EsTotal;
    public bool PuedeQuitar => Editable && !EsTotal;

    // ---- estilo de la fila ----
    public double Opacidad => Bloqueada && !EsTotal ? 0.62 : 1;
    public FontWeight Peso => EsTotal ? FontWeight.Bold : FontWeight.Normal;
}
