using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using PrivoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>
/// La celda editable del plan: lo que se planifica para un producto en una
/// semana. El planificador puede fijar el número a mano; queda fijado hasta
/// que se borre.
/// </summary>
public partial class PlanCelda : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public long    ProductoId { get; init; }
    public int     Semana     { get; init; }
    public double  Demanda    { get; init; }
    public double  Ordenado   { get; init; }
    public bool    Fijado     { get; init; }
    public double  PlanInicial { get; init; }
    public double  Pronostico  { get; init; }
    public double  Pedido      { get; init; }
    public double  Restante    { get; init; }
    public double  Anticipo    { get; init; }
    /// <summary>Lo que quedaría libre al final de la semana; null si no se proyecta.</summary>
    public double? Proyectado  { get; init; }
    /// <summary>
    /// Estrategia de produccion de la fila (clave de las estrategias del
    /// servicio de MRP II, p. ej. MTS).
    /// </summary>
    public string Estrategia { get; init; } = "";
    /// <summary>
    /// Cómo se pronosticó la demanda de la semana; vacío si no hubo nada
    /// que pronosticar.
    /// </summary>
    public string MetodoPronostico { get; init; } = "";
    /// <summary>Texto corto con lo pedido, el pronóstico restante y lo que
    /// ya está en órdenes.</summary>
    public string Detalle => string.Join(" · ", new[] {
        (Pedido > 0 || Restante <= 0) ? "pide " + Q(Pedido) : "",
        Restante > 0 ? "pron. " + Q(Restante) : "",
        Ordenado > 0 ? "orden " + Q(Ordenado) : "",
    }.Where(x => x.Length > 0));

    /// <summary>
    /// Pinning takes precedence over a negative projection, so a pinned cell stays blue even when
    /// the week would end short; a null projection never turns red.
    /// </summary>
    public IBrush Fondo => Fijado ? Paleta.FondoAzul
        : Proyectado is < 0 ? Paleta.FondoRojo : Brushes.Transparent;

    /// <summary>Explicación del número de la celda para mostrar al pasar
    /// el puntero.</summary>
    public string Ayuda
    {
        get
        {
            // The projection is copied to a local once so the pattern match and the text built
            // from it use the same value.
            double? proyectado = Proyectado;
            string detalle = "Pedido " + Q(Pedido)
                + (Pronostico > 0 ? $"; pronóstico {Q(Pronostico)} esta semana"
                    + (MetodoPronostico.Length > 0
                       ? " (" + PronosticoService.Nombre(MetodoPronostico).ToLowerInvariant() + ")" : "")
                    + $", del que los pedidos consumieron {Q(Math.Max(0, Math.Round(PronosticoSemana - Restante, 3)))} (quedan {Q(Restante)})" : "")
                + "; ya en órdenes " + Q(Ordenado) + "."
                + (proyectado is { } p ? " Quedarían libres " + Q(p)
                    + " al final de la semana." : "")
                + (Anticipo > 0 ? " Armar contra pedido: no se arma, pero se compran por adelantado los materiales de "
                    + Q(Anticipo) + "." : "");
            // A pinned cell always explains itself as manual; otherwise the lead sentence depends
            // on whether the row's strategy key is exactly "MTS".
            return (Fijado ? "Fijado a mano. "
                : Estrategia == "MTS" ? "Lo que falta para cubrir la semana y quedar en el stock de seguridad. "
                : "Igual a la demanda. ")
                + detalle
                + " Bórralo para volver a lo calculado.";
        }
    }
    /// <summary>El pronóstico de esta semana antes de que lo consumieran
    /// los pedidos.</summary>
    public double PronosticoSemana { get; init; }

    /// <summary>
    /// Formato corto de cantidades, con hasta tres decimales.
    /// </summary>
    public static string Q(double v) => v.ToString("#,##0.###", InvComun.Cl);

    /// <summary>
    /// El número que el planificador escribe en la celda.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _texto = "";
}

/// <summary>Estrategia de produccion para un producto en el plan maestro.</summary>
public record OpcionEstrategia(string Clave, string Nombre, string Detalle);

/// <summary>La fila del plan maestro: un producto con sus celdas por
/// semana.</summary>
public class PlanFila
{
    public PrivoRix.Services.MrpIIService.FilaPlan F { get; init; } = null!;
    public string          Nombre        => F.Nombre;
    public string          Unidad        => F.Unidad;

    /// <summary>Las opciones de <see cref="PrivoRix.Services.MrpIIService.Estrategias"/>,
    /// en el orden en que salen en el desplegable.</summary>
    public static readonly IReadOnlyList<OpcionEstrategia> Opciones
        = PrivoRix.Services.MrpIIService.Estrategias
            .Select(e => new OpcionEstrategia(e.Codigo, e.Nombre, e.Detalle)).ToList();
    /// <summary>
    /// Every row exposes the same shared list, so item references match across rows and the
    /// selection lookup can compare by key.
    /// </summary>
    public IReadOnlyList<OpcionEstrategia> EstrategiasOpciones => Opciones;

    /// <summary>La estrategia elegida: se busca en la lista de opciones por
    /// la clave del producto; si no está, se toma la primera.</summary>
    private OpcionEstrategia? _estrategia;
    public OpcionEstrategia Estrategia
    {
        // The first read caches the match for the product's key, falling back to the first option
        // when no key matches; later reads never re-check F.Estrategia.
        get => _estrategia ??= Opciones.FirstOrDefault(
                   o => o.Clave == F.Estrategia) ?? Opciones[0];
        set
        {
            // Re-selecting the current key, or a null from the view, returns without notifying, so
            // AlCambiarEstrategia fires only on a real change of key.
            if (value == null || value.Clave == Estrategia.Clave) return;
            _estrategia = value;
            AlCambiarEstrategia?.Invoke(this, value.Clave);
        }
    }

    /// <summary>Se avisa al cambiar la estrategia de la fila.</summary>
    public Action<PlanFila, string>? AlCambiarEstrategia { get; init; }

    /// <summary>Línea de detalle: unidad, stock libre y de seguridad,
    /// anticipo y método de pronóstico.</summary>
    public string Linea => F.Unidad
        + (F.EsParaStock ? " · libre " + PlanCelda.Q(F.StockLibre)
            + " · seguridad " + PlanCelda.Q(F.StockSeguridad) : "")
        + (F.Anticipo.Any(a => a > 0) ? " · anticipa " + PlanCelda.Q(F.Anticipo.Sum()) : "")
        + (F.MetodoPronostico.Length > 0
           ? " · pron.: " + PronosticoService.Nombre(F.MetodoPronostico).ToLowerInvariant() : "");
    public IReadOnlyList<PlanCelda> Celdas  { get; init; } = Array.Empty<PlanCelda>();
}

/// <summary>Una celda de la proyección de material: lo que quedaría del
/// insumo al fin de la semana, lo que se consume y lo que entra por
/// órdenes de compra.</summary>
public class MaterialCelda
{
    public double  Proyectado { get; init; }
    /// <summary>
    /// Bruta is shown rounded to two decimals with a minus sign, Recepcion without rounding with a
    /// plus sign; zero values are left out of the text.
    /// </summary>
    public double  Bruta      { get; init; }   // consumo bruto de la semana
    public double  Recepcion  { get; init; }   // OC con fecha esa semana
    public double  Pedir      { get; init; }   // a pedir por el lead time
    public double  Minimo     { get; init; }
    public string  ProyectadoTxt => PlanCelda.Q(Math.Round(Proyectado, 2));
    public string  Movimiento => (Bruta > 0 ? "−" + PlanCelda.Q(Math.Round(Bruta, 2)) : "")
                               + (Recepcion > 0 ? " +" + PlanCelda.Q(Recepcion) : "");
    public string  PedirTxt  => Pedir > 0 ? "Pedir " + PlanCelda.Q(Math.Round(Pedir, 2)) : "";
    public bool    HayPedir  => Pedir > 0;
    /// <summary>
    /// Red for a negative projection wins over amber for one below the minimum; with Minimo at
    /// zero, only negative values are flagged.
    /// </summary>
    public IBrush  Fg        => Proyectado < 0 ? Paleta.Rojo
                              : Proyectado < Minimo ? Paleta.Ambar : Paleta.Texto;
}

/// <summary>La fila de material: stock de hoy, mínimo y la curva hacia
/// adelante.</summary>
public class MaterialFila
{
    public PrivoRix.Services.MrpIIService.FilaMaterial F { get; init; } = null!;
    public string Nombre  => F.Nombre;
    public string Detalle => "Stock hoy " + PlanCelda.Q(Math.Round(F.StockHoy, 2))
                           + " " + F.Unidad + (F.Minimo > 0 ? " · mínimo " + PlanCelda.Q(F.Minimo) : "");
    public IReadOnlyList<MaterialCelda> Celdas { get; init; } = Array.Empty<MaterialCelda>();
}

/// <summary>Carga de un centro en una semana: las horas cargadas y su
/// porcentaje contra la capacidad.</summary>
public class CapacidadCelda
{
    public double Horas  { get; init; }
    public double Uso    { get; init; }
    /// <summary>
    /// Hours at zero or below show a dash instead of a percentage, even if Uso holds a value.
    /// </summary>
    public string UsoTxt   => Horas > 0 ? $"{Uso:0} %" : "—";
    public string HorasTxt => Horas > 0 ? $"{Horas:0.#} h" : "";
    /// <summary>
    /// Thresholds are strict: exactly 100 % is amber and exactly 85 % is green; a week with no
    /// hours stays transparent regardless of Uso.
    /// </summary>
    public IBrush Fondo => Uso > 100 ? Paleta.FondoRojo
                         : Uso > 85  ? Paleta.FondoAmbar
                         : Horas > 0 ? Paleta.FondoVerde : Brushes.Transparent;
    public IBrush Fg    => Uso > 100 ? Paleta.Rojo : Uso > 85 ? Paleta.Ambar : Paleta.Texto;
}

/// <summary>Un centro de producción con su jornada semanal y su uso.</summary>
public class CapacidadFila
{
    public PrivoRix.Services.MrpIIService.FilaCapacidad F { get; init; } = null!;
    public string Centro  => F.Centro;
    public IBrush Pincel  => IconoEtapaGeo.Pincel(F.Color);
    public string Detalle => $"capacidad {F.CapacidadSemana:0.#} h/semana";
    public IReadOnlyList<CapacidadCelda> Celdas { get; init; } = Array.Empty<CapacidadCelda>();
}

/// <summary>Una línea de producción y su ritmo contra la demanda: el takt,
/// la etapa cuello de botella y si la línea alcanza.</summary>
public class RitmoFila
{
    public PrivoRix.Services.MrpIIService.RitmoLinea R { get; init; } = null!;
    /// <summary>
    /// Durations of an hour or more use the shared duration format; below ten minutes one decimal
    /// is kept, e.g. 7.25 gives "7.3 min" and 12.6 gives "13 min".
    /// </summary>
    private static string M(double m) => m >= 60
        ? PrivoRix.Services.FabricaService.Duracion(m)
        : m.ToString(m < 10 ? "0.#" : "0", InvComun.Cl) + " min";
    public string Linea        => R.Linea;
    public IBrush Pincel       => IconoEtapaGeo.Pincel(R.Color);
    public string Unidades     => R.UnidadesSemana.ToString("0.#", InvComun.Cl);
    public string Disponible   => R.MinDisponibles > 0
        ? PrivoRix.Services.FabricaService.Duracion(R.MinDisponibles) : "sin jornada";
    public string Takt         => R.Takt is { } t ? "1 cada " + M(t) : "—";
    public string Cuello       => R.Cuello?.Etapa ?? "sin tiempos estándar";
    public string Ciclo        => R.Cuello != null ? M(R.Ciclo) + " por unidad" : "—";
    public string Etapas       => string.Join(" · ", R.Etapas.Select(e => e.Etapa + " " + M(e.MinPorUnidad)));
    /// <summary>Si la línea alcanza la demanda y con qué carga del ritmo.</summary>
    public string EstadoTxt => R.Takt is null
        ? (R.MinDisponibles <= 0 ? "Asigna centros con jornada" : "Sin demanda")
        : R.Cuello is null ? "Faltan tiempos estándar"
        : !R.Alcanza ? $"No alcanza: {R.Carga:0} % del ritmo"
        : $"Alcanza ({R.Carga:0} % del ritmo)";
    /// <summary>
    /// Gray whenever takt or bottleneck is missing, mirroring the first two branches of EstadoTxt;
    /// among rows that reach demand, a load above 85 % is amber.
    /// </summary>
    public IBrush EstadoFg     => R.Takt is null || R.Cuello is null ? Paleta.Gris
        : R.Alcanza ? (R.Carga > 85 ? Paleta.Ambar : Paleta.Verde) : Paleta.Rojo;
}

/// <summary>Una semana del plan en pesos: compras, materiales, mano de
/// obra, máquina, costo, venta y margen bruto.</summary>
public class FinanzasFila
{
    public PrivoRix.Services.MrpIIService.SemanaFinanzas S { get; init; } = null!;
    /// <summary>
    /// Day and month only; the year is not shown.
    /// </summary>
    public string Semana     => "Semana del " + S.Semana.ToString("dd-MM");
    public string Compras    => "$" + InvComun.N0(S.Compras);
    public string Materiales => "$" + InvComun.N0(S.Materiales);
    public string ManoObra   => "$" + InvComun.N0(S.ManoObra);
    public string Maquina   => "$" + InvComun.N0(S.Maquina);
    public string Costo      => "$" + InvComun.N0(S.Costo);
    public string Venta      => "$" + InvComun.N0(S.Venta);
    /// <summary>
    /// The sign is written before the currency symbol from the absolute value, e.g. −1500 shows as
    /// "−$" followed by 1500 formatted.
    /// </summary>
    public string Margen     => (S.Margen < 0 ? "−$" : "$") + InvComun.N0(Math.Abs(S.Margen));
    public IBrush MargenFg   => S.Margen < 0 ? Paleta.Rojo : Paleta.Verde;
}
