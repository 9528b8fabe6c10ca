/*
 * Turns supplier-quality data into display text and brushes for the purchasing view, and holds the
 * fixed option labels for its state and history filters. Each row class wraps one service record
 * set at init and derives every shown value from it when read, using "—" or a short phrase where
 * data is missing. Class A, B and C and reception results map to colour pairs from Paleta, with
 * gray or amber for anything else.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static PrivoRix.Services.PrototipoCompras;

namespace PrivoRix.ViewModels;

public partial class PrototipoComprasViewModel : ViewModelBase, IRefrescable
{
    public static readonly string[] FiltrosEstado =
        {"Todos los estados", "Listos", "Con campos faltantes", "Sugeridos (revisa)", "Servicios o cargos"};

    public static readonly string[] EstadosHistorial =
        {"Todas", "Ingresadas", "Deshechas"};

    /// <summary>
    /// Reads the label one position ahead of c, so c=0 with three entries gives ListaColumnas[1],
    /// while c=2 or any negative c gives SinColumna.
    /// </summary>
    private string Etiqueta(int c) => c < 0 || c + 1 >= ListaColumnas.Count ? SinColumna : ListaColumnas[c + 1];
}

public class EvaluacionProveedorRow
{
    public PrivoRix.Services.ProveedoresCalidadService.Evaluacion E { get; init; } = null!;
    public string Proveedor => E.Proveedor;
    public string Clase => E.Clase;
    public Avalonia.Media.IBrush ClaseFg => E.Clase switch
    {
        "A" => Paleta.Verde, "B" => Paleta.Ambar, "C" => Paleta.Rojo, _ => Paleta.Gris,
    };
    public Avalonia.Media.IBrush ClaseFondo => E.Clase switch
    {
        "A" => Paleta.FondoVerde, "B" => Paleta.FondoAmbar, "C" => Paleta.FondoRojo, _ => Paleta.FondoGris,
    };
    public string Nota => E.Nota is { } n ? n.ToString("0") : "sin datos";
    public string Calidad => E.Calidad is { } q ? (q * 100).ToString("0.#") + " %" : "—";
    /// <summary>
    /// Zero receptions shows "—", and the rejection count is added only when it is nonzero.
    /// </summary>
    public string Recepciones => E.Recepciones == 0
        ? "—"
        : E.Rechazos != 0 ? $"{E.Recepciones} ({E.Rechazos} con rechazo)" : $"{E.Recepciones}";
    public string Puntualidad => Pct(E.Puntualidad);
    /// <summary>
    /// An index within 0.5 of 100 reads as average, while 103.4 gives "3.4 % más caro" and 96 gives
    /// "4 % más barato". The compared-product count is appended in every case except when there is
    /// no index.
    /// </summary>
    public string Precio => E.IndicePrecio is not { } p
        ? "sin comparación"
        : (Math.Abs(p - 100) < 0.5 ? "igual al promedio"
            : p > 100 ? $"{p - 100:0.#} % más caro" : $"{100 - p:0.#} % más barato")
          + $" ({E.ProductosComparados} prod.)";
    public string Compras => E.Compras == 0 ? "—" : $"{E.Compras} · ${InvComun.N0(E.Monto)}";
    static string Pct(double? v) => v is { } d ? $"{d:0} %" : "—";
}

public class RecepcionRow
{
    public PrivoRix.Services.ProveedoresCalidadService.Recepcion R { get; init; } = null!;
    public string Fecha => R.Fecha.ToString("dd-MM-yyyy");
    public string Proveedor => R.Proveedor;
    public string Producto => R.Producto.Length > 0 ? R.Producto : "—";
    public string Lote => R.Lote.Length > 0 ? R.Lote : "—";
    public string Cantidades => R.Rechazada > 0
        ? $"{R.Recibida.ToString("#,##0.##", InvComun.Cl)} recibido · {R.Rechazada.ToString("#,##0.##", InvComun.Cl)} rechazado"
        : $"{R.Recibida.ToString("#,##0.##", InvComun.Cl)} recibido";
    public string Resultado => R.ResultadoTxt;
    public Avalonia.Media.IBrush ResultadoFg => R.Resultado switch
    {
        "ACEPTADO" => Paleta.Verde, "RECHAZADO" => Paleta.Rojo, _ => Paleta.Ambar,
    };
    /// <summary>
    /// Shows the matching action's name, or "—" when the action code is empty or no name is found.
    /// </summary>
    public string Accion => PrivoRix.Services.ProveedoresCalidadService.Acciones
        .FirstOrDefault(a => a.Codigo == R.Accion).Nombre is { } t && R.Accion.Length > 0 ? t : "—";
    public string Observacion => R.Observacion;
}
