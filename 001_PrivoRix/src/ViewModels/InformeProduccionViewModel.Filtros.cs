/*
 * Drives a production report screen: the client list, the date range and the selected tab feed a
 * recalculation, and the last computed report is what printing and exporting use. Changing the
 * client or either date runs Calcular through the generated change hooks, and the period shortcut
 * commands set both dates at once. Printing turns the stored report into a PDF and opens it, while
 * exporting writes the rows of the active tab. Both report their outcome through Estado and
 * EstadoEsError.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.InformeProduccionService;

namespace PrivoRix.ViewModels;

/// <summary>
/// Informe del período de lo producido a las órdenes de producción: totales
/// (producido, valor, costos, ganancia y su margen, mermas) y cuatro vistas —por
/// producto, por cliente, por día y de insumos— para imprimir o exportar.
/// </summary>
public partial class InformeProduccionViewModel : ViewModelBase, IRefrescable
{
    /// <summary>
    /// These properties are get-only, so the collection instances are fixed for the object's life
    /// and bound views change only through their contents.
    /// </summary>
    public ObservableCollection<InfProductoRow> Productos { get; } = [];
    public ObservableCollection<InfClienteRow> Clientes { get; } = [];
    public ObservableCollection<InfDiaRow> Dias { get; } = [];
    public ObservableCollection<InfInsumoRow> Insumos { get; } = [];

    /// <summary>
    /// Defaults to the first day of the current month through today.
    /// </summary>
    [ObservableProperty] private DateTime? _desde = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private ComboItem _clienteSel;
    /// <summary>
    /// Selects which view Exportar writes: 1 clients, 2 days, 3 inputs, and any other value
    /// products.
    /// </summary>
    [ObservableProperty] private int _pestania;

    [ObservableProperty] private string _producidoTxt = "—";
    [ObservableProperty] private string _ordenesTxt = "";
    [ObservableProperty] private string _valorTxt = "$0";
    [ObservableProperty] private string _valorDetalle = "";
    [ObservableProperty] private string _costoTxt = "$0";
    [ObservableProperty] private string _gananciaTxt = "$0";
    [ObservableProperty] private string _margenTxt = "";
    [ObservableProperty] private string _mermaTxt = "$0";
    [ObservableProperty] private string _mermaDetalle = "";
    [ObservableProperty] private string _mensaje = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private Grafico _grafico;
    /// <summary>
    /// Set to true only while Periodo assigns Desde.
    /// </summary>
    private bool _cambiando;
    /// <summary>
    /// Holds the report that Imprimir and Exportar use; both return without doing anything while it
    /// is null.
    /// </summary>
    private Informe _informe;

    public InformeProduccionViewModel()
    {
        // The two fixed entries use -1 for all clients and 0 for walk-in sales. The query lists
        // only clients that appear on some production order, and the Id > 0 filter keeps them from
        // colliding with these two entries.
        ClientesFiltro = [new ComboItem(-1, "(Todos los clientes)"), new ComboItem(0, "Local (mesón)")];
        ClientesFiltro.AddRange(InvComun.Tabla(@"SELECT id, razon_social AS nombre FROM clientes
                                             WHERE id IN (SELECT cliente_id FROM produccion_ordenes WHERE cliente_id IS NOT NULL)
                                             ORDER BY razon_social", "").Where(c => c.Id > 0));
        // Assigned to the field rather than the property so OnClienteSelChanged does not fire,
        // leaving the Calcular call below as the first calculation.
        _clienteSel = ClientesFiltro[0];
        Calcular();
    }

    public List<ComboItem> ClientesFiltro { get; }
    /// <summary>
    /// -1 yields null, meaning no filter; 0 selects the local entry and any positive id a client. A
    /// null selection also yields null.
    /// </summary>
    private long? FiltroCliente => ClienteSel is { Id: >= 0 } c ? c.Id : null;

    /// <summary>
    /// The generated hooks run only when the value actually changes, so reselecting the same item
    /// triggers no recalculation.
    /// </summary>
    partial void OnClienteSelChanged(ComboItem value) => Calcular();
    partial void OnDesdeChanged(DateTime? value) => Calcular();
    partial void OnHastaChanged(DateTime? value) => Calcular();

    public void Refrescar() => Calcular();

    private void Periodo(DateTime d, DateTime h)
    {
        _cambiando = true;
        Desde = d;
        _cambiando = false;
        Hasta = h;
        // Hasta now holds h, so this call runs once both bounds are in place, including when h
        // equalled the previous Hasta and OnHastaChanged did not fire.
        if (Hasta == h) Calcular();
    }

    [RelayCommand] private void PeriodoHoy() => Periodo(DateTime.Today, DateTime.Today);
    /// <summary>
    /// Counts back to Monday: DayOfWeek is 0 for Sunday, so Wednesday gives (3 + 6) % 7 = 2 days
    /// back and Sunday gives 6.
    /// </summary>
    [RelayCommand] private void PeriodoSemana() => Periodo(DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7)), DateTime.Today);
    [RelayCommand] private void PeriodoMes() => Periodo(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today);
    [RelayCommand]
    private void PeriodoMesAnterior()
    {
        // First day of the previous month; one month later minus a day is its last day, so from
        // any day in March the range is 1 February to the end of February.
        var d = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        Periodo(d, d.AddMonths(1).AddDays(-1));
    }

    /// <summary>
    /// Null is gray, below 0 is red, 0 up to under 20 is amber and 20 or more is green, so 19.9 is
    /// amber and 20 is green.
    /// </summary>
    public static IBrush ColorMargen(double? m) => m is null ? Paleta.Gris : m < 0 ? Paleta.Rojo : m < 20 ? Paleta.Ambar : Paleta.Verde;

    /// <summary>Genera el informe como PDF en Descargas y lo abre.</summary>
    [RelayCommand]
    private void Imprimir()
    {
        if (_informe is not { } r) return;
        try
        {
            // Any exception from generating or opening the file is reported in Estado instead of
            // propagating.
            OrdenesProduccionViewModel.AbrirArchivo(InformeProduccionPdf.Generar(r));
            EstadoEsError = false;
            Estado = $"Informe guardado en {Carpetas.DescargasNombre}: ábrelo e imprímelo en hoja carta.";
        }
        catch (Exception ex)
        {
            EstadoEsError = true;
            Estado = $"No se pudo generar el informe: {ex.Message}";
        }
    }

    [RelayCommand]
    private void Exportar()
    {
        if (_informe is not { } r) return;
        // Both period bounds are written as dd-MM-yyyy. When a client or the local entry is
        // selected, up to 24 letters and digits of the report's filter label are appended,
        // dropping spaces and punctuation.
        var sufijo = $"{r.Desde:dd-MM-yyyy}_al_{r.Hasta:dd-MM-yyyy}"
                   + (FiltroCliente.HasValue ? "_" + new string(r.Filtro.Where(char.IsLetterOrDigit).Take(24).ToArray()) : "");
        // Each branch passes a file prefix, a sheet title, headers, one object array per row in
        // header order, and one number per column. Margins are rounded to one decimal and stay
        // null when absent, and the local row leaves Facturado empty.
        var res = Pestania switch
        {
            1 => InvComun.Exportar("produccion_por_cliente_" + sufijo, "Por cliente",
                new[] { "Cliente", "Órdenes", "Cantidad", "Valor neto", "Costo", "Ganancia", "Margen %", "Participación %", "Facturado" },
                r.Clientes.Select(c => new object[] { c.Cliente, c.Ordenes, c.Cantidad, c.Valor, c.Costo, c.Ganancia,
                    c.Margen is { } m ? Math.Round(m, 1) : null, Math.Round(c.Participacion, 1), c.EsLocal ? null : c.Facturado }),
                new double[] { 36, 10, 22, 14, 14, 14, 11, 14, 14 }),
            2 => InvComun.Exportar("produccion_por_dia_" + sufijo, "Por día",
                new[] { "Fecha", "Órdenes", "Producido", "Valor neto", "Costo", "Ganancia" },
                r.Dias.Select(d => new object[] { d.Fecha.ToString("dd-MM-yyyy"), d.Ordenes, d.Cantidad, d.Valor, d.Costo, d.Ganancia }),
                new double[] { 14, 10, 24, 14, 14, 14 }),
            3 => InvComun.Exportar("produccion_insumos_" + sufijo, "Insumos",
                new[] { "Insumo", "Consumo según recetas", "Unidad", "Costo neto" },
                r.Insumos.Select(i => new object[] { i.Insumo, i.Consumo, i.Unidad, i.Costo }),
                new double[] { 34, 20, 10, 14 }),
            _ => InvComun.Exportar("produccion_por_producto_" + sufijo, "Por producto",
                new[] { "Producto", "Unidad", "Producido", "A clientes", "Local", "Valor neto", "Costo", "Ganancia", "Margen %", "Merma" },
                r.Productos.Select(p => new object[] { p.Producto, p.Unidad, p.Producido, p.Clientes, p.Local, p.Valor, p.Costo, p.Ganancia,
                    p.Margen is { } m ? Math.Round(m, 1) : null, p.Merma }),
                new double[] { 30, 8, 12, 12, 12, 14, 14, 14, 11, 10 })
        };
        // Shows the exporter's own message and sets the error flag when the export failed.
        EstadoEsError = !res.Ok;
        Estado = res.Msg;
    }
}
