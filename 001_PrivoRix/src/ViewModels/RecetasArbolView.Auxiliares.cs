using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace PrivoRix.ViewModels;

/// <summary>Una línea "producto: mínimo a máximo unidad" de los rangos de un producto.</summary>
public class RangoProductoRow
{
    public Services.CalidadService.RangoProducto R { get; init; } = null!;
    public string Unidad { get; init; } = "";
    /// <summary>
    /// When Minimo or Maximo is null it shows "—"; TrimEnd drops the trailing space left when
    /// Unidad is empty, e.g. "Sal: 1 a 2.5".
    /// </summary>
    public string Texto => $"{R.Producto}: {R.Minimo?.ToString("0.###", InvComun.Cl) ?? "—"}"
                           + $" a {R.Maximo?.ToString("0.###", InvComun.Cl) ?? "—"} {Unidad}".TrimEnd();
}

/// <summary>
/// Un hallazgo listo para mostrar y, si aplica, arreglar: el color
/// depende del nivel del hallazgo.
/// </summary>
public class HallazgoProcesoRow
{
    public Services.RevisionProcesoService.Hallazgo H { get; init; } = null!;
    public string Titulo => H.Titulo;
    public string Detalle => H.Detalle;
    public IBrush Color => H.Nivel switch
    {
        "ERROR"     => Paleta.Rojo,
        "ADVERTENCIA" => Paleta.Ambar,
        _           => Paleta.Azul
    };
    public IBrush Fondo => H.Nivel switch
    {
        "ERROR"     => Paleta.FondoRojo,
        "ADVERTENCIA" => Paleta.FondoAmbar,
        _           => Paleta.FondoAzul
    };
    /// <summary>
    /// Any level other than ERROR or ADVERTENCIA is shown as DATO with blue colors, so a new or
    /// misspelled level never fails and falls to the informative style.
    /// </summary>
    public string Nivel => H.Nivel switch
    {
        "ERROR" => "ERROR",
        "ADVERTENCIA" => "OJO",
        _ => "DATO"
    };
    /// <summary>
    /// The fix button only appears when the finding carries a non-empty action; Accion is read as a
    /// non-null string.
    /// </summary>
    public bool PuedeArreglar => H.Accion.Length > 0;
}

/// <summary>
/// Un renglón del editor de receta. ObservableObject porque lo único
/// que cambia mientras se edita es la cantidad.
/// </summary>
public partial class NodoEditRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public long ProductoId { get; init; }
    public long? PadreId   { get; init; }
    public int  Nivel      { get; init; }
    public string Nombre   { get; init; } = "";
    public string Unidad   { get; init; } = "";
    /// <summary>El renglón ya lleva receta y se puede abrir un nivel más.</summary>
    public bool EsElaborado { get; init; }
    /// <summary>Costo del ingrediente, ya formateado.</summary>
    public string Costo    { get; init; } = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _cantidadTxt = "";

    /// <summary>
    /// A row without a parent is the recipe's root product; every other row is an ingredient.
    /// </summary>
    public bool EsRaiz       => PadreId is null;
    public bool EsIngrediente => PadreId is not null;
    /// <summary>Un ingrediente comprado puede recibir receta propia mientras no pase del nivel 7.</summary>
    public bool PuedeCrearReceta => EsIngrediente && !EsElaborado && Nivel < 7;
    /// <summary>Un ingrediente se mete DENTRO de otro, no al lado.</summary>
    public bool PuedeAgregar => EsRaiz || EsElaborado;
    /// <summary>Sangría visual por nivel.</summary>
    public Thickness Sangria => new(Nivel * 26, 0, 0, 0);
    /// <summary>Violeta: los productos elaborados se distinguen de los comprados.</summary>
    public Avalonia.Media.IBrush Color => EsRaiz ? Paleta.Azul : (EsElaborado ? IconoEtapaGeo.Pincel("#8E44AD", 1d) : Paleta.Texto);
}

/// <summary>
/// Una línea del cuadro explicado (M18): la figura, su nombre y qué significa.
/// </summary>
public sealed record LeyendaFigura(string Figura, string Nombre, string Significa);

/// <summary>
/// Una etapa del modal de importar pasos (M21): qué significa en la
/// plataforma. Vista plana sobre el paso importado.
/// </summary>
public sealed class ImportarPasoRow
{
    public Services.IntercambioProcesos.VistaPaso V { get; init; } = null!;
    public int Numero => V.Numero;
    public string Nombre => V.Paso.Nombre;
    /// <summary>PREDEFINIDO si el paso se hace afuera, PROCESO si no.</summary>
    public string Figura => V.Paso.Externo ? "PREDEFINIDO" : "PROCESO";
    /// <summary>
    /// Four cases: machine and outside, machine only, outside without a machine, or neither.
    /// </summary>
    public string Maquina => V.Paso.Maquina.Length > 0
        ? V.Paso.Maquina + (V.Paso.Externo ? " (afuera)" : "")
        : (V.Paso.Externo ? "se hace afuera" : "sin máquina");
    public string EtapaEstado => V.EtapaExiste ? "ya existe: se usa tal como está" : "etapa nueva";
    public bool EtapaExiste => V.EtapaExiste;
    public bool EtapaNueva => !V.EtapaExiste;
    /// <summary>Si la máquina del paso ya existe o se crea nueva.</summary>
    public string MaquinaEstado => V.Paso.Maquina.Length == 0
        ? ""
        : (V.MaquinaExiste ? "máquina que ya tienes" : "máquina nueva");
    /// <summary>Resumen de lo que trae el paso: tiempo por unidad, tareas y controles.</summary>
    public string Detalle
    {
        get
        {
            const string sep = " · ";
            var partes = new[]
            {
                V.Paso.Minutos > 0 ? Services.BalanceoService.Min(V.Paso.Minutos!.Value) + " por unidad" : "",
                V.Paso.Tareas.Count > 0 ? $"{V.Paso.Tareas.Count} {(V.Paso.Tareas.Count == 1 ? "tarea" : "tareas")}" : "",
                V.Paso.Controles.Count > 0
                    ? $"{V.Paso.Controles.Count} {(V.Paso.Controles.Count == 1 ? "control" : "controles")}: {string.Join(", ", V.Paso.Controles.Select(c => c.Nombre))}"
                    : ""
            }.Where(s => s.Length > 0);
            // Empty parts were filtered out before, so the separator never appears doubled or at
            // the ends; with nothing to say it returns "" and TieneDetalle hides the line.
            return string.Join(sep, partes);
        }
    }
    public bool TieneDetalle => Detalle.Length > 0;
}

/// <summary>
/// Fila informativa del modal de caminos a importar (M29).
/// </summary>
public sealed class CaminoExcelRow
{
    public Services.ImportarExcelProduccion.CaminoExcel C { get; init; } = null!;
    public string Nombre => C.Nombre;
    /// <summary>Las etapas como una sola línea corrida: "Cortes → Preparación → Cubrir → Freír".</summary>
    public string Etapas => string.Join(" → ", C.Pasos.Select(p => p.Nombre));
    public string Detalle
    {
        get
        {
            string r = $"{C.Pasos.Count} etapa(s)";
            // Only the first four products are listed, followed by "…" if there are more; each
            // uses its second text and falls back to the first when that is empty.
            if (C.Productos.Count > 0)
                r += $" · {C.Productos.Count} producto(s): {string.Join(", ", C.Productos.Take(4).Select(p => p.Item2.Length > 0 ? p.Item2 : p.Item1))}"
                     + (C.Productos.Count > 4 ? "…" : "");
            return r;
        }
    }
}

/// <summary>
/// Renglón del modal de importar recetas (M30): el nombre y sus
/// primeros ingredientes.
/// </summary>
public sealed class RecetaExcelRow
{
    public Services.ImportarExcelProduccion.RecetaExcel R { get; init; } = null!;
    /// <summary>
    /// The code only goes in parentheses when it exists and differs from the name, so nothing is
    /// shown twice.
    /// </summary>
    public string Nombre => R.Nombre + (R.Codigo.Length > 0 && R.Codigo != R.Nombre ? " (" + R.Codigo + ")" : "");
    /// <summary>
    /// Same rule of four items and an ellipsis; the quantity uses up to four decimals without
    /// trailing zeros.
    /// </summary>
    public string Detalle => $"{R.Ingredientes.Count} ingrediente(s): "
        + string.Join(", ", R.Ingredientes.Take(4).Select(i => $"{i.Nombre} {i.Cantidad.ToString("0.####", InvComun.Cl)} {i.Unidad}"))
        + (R.Ingredientes.Count > 4 ? "…" : "");
}

/// <summary>Una línea del editor de producción — un producto y cuánto se hace.</summary>
public partial class LineaProdRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";
    public long ProductoId { get; init; }
    public bool TieneReceta { get; init; }
    public double CostoUnit { get; init; }
    public double PrecioNeto { get; init; }

    /// <summary>
    /// Every edit of the quantity must refresh the three totals shown; a new derived text shown on
    /// screen has to be added to this list or it will go stale.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(CostoTxt), nameof(VentaTxt), nameof(MargenTxt))]
    private string _cantidadTxt = "1";

    /// <summary>Lo que se pide, redondeado a tres decimales; 0 si no es un número positivo.</summary>
    public double Cantidad
        => InvComun.LeerNumero(CantidadTxt, out var c) && c > 0
            ? Math.Round(c, 3)
            : 0d;
    /// <summary>Aviso corto cuando el producto no tiene receta.</summary>
    public string AvisoReceta => TieneReceta ? "" : "sin receta";

    /// <summary>
    /// Cantidad is 0 for text that is not a positive number, so cost, sale and margin drop to zero
    /// instead of going negative or failing; e.g. "2,5" with CostoUnit 1000 gives 2500 if
    /// LeerNumero accepts the comma.
    /// </summary>
    public double Costo => Cantidad * CostoUnit;
    public double Venta => Cantidad * PrecioNeto;
    public string CostoTxt => TieneReceta ? "$" + InvComun.N0(Costo) : "—";
    public string VentaTxt => "$" + InvComun.N0(Venta);
    /// <summary>
    /// Without a recipe the unit cost means nothing, so cost and margin show "—" while the sale
    /// value is still shown.
    /// </summary>
    public string MargenTxt => TieneReceta ? "$" + InvComun.N0(Venta - Costo) : "—";
}

/// <summary>
/// Una línea del cálculo de insumos: lo necesario, lo que hay y lo que falta.
/// </summary>
public class InsumoCalcRow
{
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";
    /// <summary>False si el artículo no lleva control de existencias.</summary>
    public bool ControlaStock { get; init; } = true;
    public double Necesario { get; init; }
    public double Stock { get; init; }
    public double Faltante { get; init; }

    /// <summary>Faltante visible — con una tolerancia por el error de coma flotante.</summary>
    public bool Falta => ControlaStock && Faltante > 0.0005;
    public string NecesarioTxt => Necesario.ToString("#,##0.###", InvComun.Cl);
    public string StockTxt => ControlaStock ? Stock.ToString("#,##0.###", InvComun.Cl) : "—";
    /// <summary>
    /// When nothing is missing a hyphen is shown, different from the "—" used for stock that is not
    /// tracked.
    /// </summary>
    public string FaltanteTxt => Falta ? Faltante.ToString("#,##0.###", InvComun.Cl) : "-";
    public IBrush FaltanteFg => Falta ? Paleta.Rojo : Paleta.Verde;
}
