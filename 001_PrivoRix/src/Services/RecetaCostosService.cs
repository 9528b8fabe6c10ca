using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Un insumo dentro de una receta.</summary>
public class InsumoReceta
{
    public long InsumoId { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";     // unidad del maestro de insumos
    /// <summary>Unidad con la que se pidió el insumo en la receta.</summary>
    public string UnidadReceta { get; init; } = "";
    /// <summary>Cantidad convertida a la unidad del maestro, que es la que usa el
    /// costo unitario.</summary>
    public double Cantidad { get; init; }
    /// <summary>Qty en UnidadReceta.</summary>
    public double CantidadReceta { get; init; }
    public double CostoUnit { get; init; }
    public bool Explotar { get; init; }
    public bool ControlaStock { get; init; } = true;
}

/// <summary>Un nodo del árbol de una receta, con su nivel de profundidad.</summary>
public sealed record NodoReceta(int Nivel, long ProductoId, string Nombre, double Cantidad,
                                string Unidad, double CostoUnit, bool TieneReceta, bool SeFabrica)
{
    /// <summary>
    /// Rounded to two decimals per node, so summing nodes can differ by cents from rounding the
    /// total.
    /// </summary>
    public double Costo => Math.Round(Cantidad * CostoUnit, 2);
}

/// <summary>
/// Conversiones entre la unidad en que se mide un insumo y la que se pide en la
/// receta (masa con masa, volumen con volumen). Si son distintas no hay factor
/// posible y vale 1.
/// </summary>
public static class UnidadesReceta
{
    private static (string grupo, double aBase)? Leer(string u)
    {
        // Case, surrounding spaces and trailing dots are ignored, so "Kg." and " KG" both read as
        // kilograms.
        switch ((u ?? "").Trim().ToLowerInvariant().TrimEnd('.'))
        {
            case "kg": case "kilo": case "kilos": case "kgs": case "k":
                // The base is grams for mass and millilitres for volume; the number is how many
                // base units one of this unit holds.
                return ("masa", 1000);
            case "gr": case "gramo": case "grs": case "gramos": case "g":
                return ("masa", 1);
            case "lt": case "litro": case "lts": case "litros": case "l":
                return ("volumen", 1000);
            case "ml": case "cc": case "mililitro": case "mililitros":
                return ("volumen", 1);
            default:
                return null;
        }
    }

    /// <summary>Por cuánto se multiplica una cantidad que está en
    /// <paramref name="unidadReceta"/> para pasarla a la unidad del maestro.
    /// 1 si no son conmensurables.</summary>
    public static double Factor(string unidadReceta, string unidadMaestro)
    {
        var a = Leer(unidadReceta);
        var b = Leer(unidadMaestro);
        // Unknown units or a mass/volume mix give 1, which leaves the quantity unchanged rather
        // than failing.
        if (a is null || b is null || a.Value.grupo != b.Value.grupo) return 1;
        // Example: recipe in g and master in kg gives 1 / 1000 = 0.001, so 250 g becomes 0.25 kg.
        return a.Value.aBase / b.Value.aBase;
    }

    /// <summary>Unidades ofrecibles en una receta para un insumo cuya unidad
    /// maestra es esa. Siempre incluye la del maestro; si es de masa o de
    /// volumen, también la otra escala. Sin unidad maestra, solo vale "un".</summary>
    public static List<string> Opciones(string unidadMaestro)
    {
        var leido = Leer(unidadMaestro);
        var maestro = (unidadMaestro ?? "").Trim();
        var lista = new List<string>();
        // The master unit is kept exactly as typed, so a later "kg" is skipped when the master is
        // "KG" but still added for "kilo".
        if (maestro.Length > 0) lista.Add(maestro);
        if (leido?.grupo == "masa") foreach (var u in new[] { "kg", "g" })
            if (!lista.Contains(u, StringComparer.OrdinalIgnoreCase)) lista.Add(u);
        if (leido?.grupo == "volumen") foreach (var u in new[] { "lt", "ml" })
            if (!lista.Contains(u, StringComparer.OrdinalIgnoreCase)) lista.Add(u);
        // "un" is reached only when the master unit is blank, since any non-empty master was
        // already added.
        if (lista.Count == 0) lista.Add("un");
        return lista;
    }
}

/// <summary>Economía de una receta a un precio.</summary>
public record EconomiaReceta(double Costo, double PrecioVenta, double PrecioNeto)
{
    public double Margen => PrecioNeto - Costo;
    /// <summary>Margen como porcentaje del precio neto.</summary>
    public double MargenPct => PrecioNeto > 0 ? Margen / PrecioNeto * 100 : 0;
}

/// <summary>Un producto con lo justo para una grilla.</summary>
public sealed record ProductoGrilla(long Id, string Codigo, string Nombre, string Unidad);

/// <summary>Una línea de una orden de producción: lo que hay que fabricar de un producto.</summary>
public class LineaOrdenProduccion
{
    public long Id { get; init; }
    public long ProductoId { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";
    public long? RecetaId { get; init; }
    public double CantidadPedida { get; init; }
    public double CantidadProducida { get; init; }
    public double CantidadEntregada { get; init; }
    /// <summary>
    /// The tolerance keeps floating-point noise from flagging a delivery as adjusted when it equals
    /// production.
    /// </summary>
    public bool EntregaAjustada => Math.Abs(CantidadEntregada - CantidadProducida) > 1e-7;
}

/// <summary>
/// Un cliente de un día: una columna de la planilla de despacho.
/// Bloqueada dice si la orden ya existe y dejó de estar pendiente.
/// </summary>
public sealed class DespachoDia
{
    /// <summary>0 para una columna nueva que todavía no existe en la tabla.</summary>
    public long OrdenId { get; init; }
    public long Numero { get; init; }
    public long ClienteId { get; init; }
    public string Cliente { get; init; } = "";
    public long Version { get; init; } = 1;
    public string Hora { get; set; } = "";
    public string Etapa { get; init; } = "";
    /// <summary>
    /// A column not yet saved (OrdenId 0) is never locked, whatever its stage says.
    /// </summary>
    public bool Bloqueada => OrdenId > 0 && Etapa != "PENDIENTE";
    /// <summary>Si la columna salió de lo habitual del cliente.</summary>
    public bool DesdeHabitual { get; init; }
    /// <summary>Cantidad por producto.</summary>
    public Dictionary<long, double> Cantidades { get; init; } = new();
}

/// <summary>Todo lo que hay que reservar para un producto, sea directo o de una receta.</summary>
public class NecesidadProducto
{
    public long ProductoId { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";
    public double Cantidad { get; set; }
    public bool ConReceta { get; set; }
    public List<string> Clientes { get; } = new();
    /// <summary>Clientes que piden el producto, a qué hora y cuánto de cada uno.</summary>
    public List<(string cliente, string hora, double cantidad)> Reparto { get; } = new();
}

/// <summary>Un insumo a reservar y si el stock alcanza.</summary>
public class NecesidadInsumo
{
    public long InsumoId { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";
    public bool ControlaStock { get; set; } = true;
    public double Necesario { get; set; }
    public double Stock { get; set; }

    /// <summary>Lo que falta comprar: la parte del <b>Necesario</b> que el
    /// <b>Stock</b> no cubre, en la unidad del insumo. Nunca es negativo y
    /// vale 0 si el insumo no controla stock.</summary>
    public double Faltante => !ControlaStock ? 0 : Math.Max(0, Math.Round(Necesario - Stock, 3));

    /// <summary>Si hay que comprarlo.</summary>
    public bool Falta => ControlaStock && Necesario - Stock > 0.0005;
}
