using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using static PrivoRix.Services.SensoresService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrivoRix.ViewModels;

/// <summary>Una tarjeta del panel: el sensor con su última señal. Lo que se dice es
/// por qué está bien o mal, con palabras y no con un número escueto.</summary>
public class SensorRow
{
    /// <summary>
    /// S must be assigned when the row is created. Every property reads it without a null check.
    /// </summary>
    public Sensor S { get; init; } = null!;
    /// <summary>
    /// E is null until the sensor has sent its first reading.
    /// </summary>
    public EstadoSensor? E { get; init; }

    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    public string Nombre => S.Nombre;
    public string Codigo => S.Codigo;
    public string Protocolo => SensoresService.NombreProtocolo(S.Protocolo);

    /// <summary>El símbolo de lo que mide, ya trazado como geometría vectorial.</summary>
    public StreamGeometry Icono => IconoEtapaGeo.De(SensoresService.IconoSenal(S.Senal));

    /// <summary>Sin ningún dato, o con más de un rato sin señal, la última lectura ya
    /// no es de ahora, y se dice en vez de repetirse.</summary>
    public bool SinSenal => E?.En is not { } t || Ahora - t > S.SinSenalTras;

    /// <summary>Medida que se ha ido del rango.</summary>
    public bool Fuera => S.Senal == "MEDIDA" && E?.FueraDesde is not null && !SinSenal;

    /// <summary>La máquina está parada: la señal de estado está a 0 o el contador
    /// tiene una parada abierta.</summary>
    public bool Detenida => !SinSenal && (S.Senal switch
    {
        "ESTADO" => (E?.Valor ?? 1) < 0.5,
        "CONTADOR" => E?.ParadaId is not null,
        _ => false
    });

    /// <summary>Número mostrado en grande. El nombre y la unidad borran cualquier duda
    /// de si es presión, temperatura o amperaje: de cada señal se muestra la que
    /// de verdad manda.</summary>
    public string Valor
    {
        get
        {
            // With no value yet the card shows a dash, even for counters, so PiezasHoy is not
            // shown until the sensor has sent something.
            if (E?.Valor is not { } v) return "—";
            return S.Senal switch
            {
                // el estado se traduce a lo que de verdad se mira
                "ESTADO" => v > 0.5 ? "En marcha" : "Detenida",
                // se muestra el acumulado del día, no el último valor recibido
                "CONTADOR" => PiezasHoy.ToString("#,##0", Cl),
                // desde mil se omiten los decimales
                _ => v.ToString(Math.Abs(v) >= 1000 ? "#,##0" : "#,##0.##", Cl)
            };
        }
    }

    /// <summary>La unidad se calla donde el valor ya dice la cosa y un «ON/OFF» debajo
    /// no aporta: «En marcha / ON/OFF» era confuso.</summary>
    public string ValorUnidad => S.Senal switch
    {
        "ESTADO" => "",
        "CONTADOR" => "piezas hoy",
        _ => S.Unidad
    };

    /// <summary>Piezas del día del sensor, que rellena quien crea la fila.</summary>
    public double PiezasHoy { get; init; }

    /// <summary>La señal no dice sí/parado, dice «qué hay que mirar».</summary>
    public string EstadoTxt
    {
        get
        {
            // The checks go from least to most specific. No signal or a failed connection hides
            // the out-of-range and stopped states, because a stale reading cannot be judged.
            if (E is null) return "Esperando el primer dato";
            if (SinSenal) return "Sin señal";
            if (E.Conexion == "ERROR") return "Error de conexión";
            if (Fuera) return "Fuera de rango";
            if (Detenida) return "Detenida";
            // "En rango" appears only when a measurement has at least one limit to compare
            // against. Any other connected sensor just says "Conectado".
            return S.Senal == "MEDIDA" && (S.Minimo is not null || S.Maximo is not null)
                ? "En rango" : "Conectado";
        }
    }

    /// <summary>
    /// Grey means the card cannot tell: no data, a silent sensor or a connection error. Only with a
    /// live reading does the card turn red or green.
    /// </summary>
    public IBrush Tono =>
        E is null || SinSenal || E.Conexion == "ERROR" ? Paleta.Gris
        : Fuera || Detenida ? Paleta.Rojo : Paleta.Verde;

    /// <summary>
    /// These conditions must stay the same as in Tono, so the background always matches the main
    /// colour.
    /// </summary>
    public IBrush TonoFondo =>
        E is null || SinSenal || E.Conexion == "ERROR" ? Paleta.FondoGris
        : Fuera || Detenida ? Paleta.FondoRojo : Paleta.FondoVerde;

    /// <summary>El símbolo va en el color de cada tipo de señal; la caja de atrás, en
    /// el mismo color muy suave.</summary>
    public IBrush ColorIcono => S.Senal switch
    {
        "CONTADOR" => Pincel("#E67E22"),
        "ESTADO" => Pincel("#2E86C1"),
        "ENERGIA" => Pincel("#C9A100"),
        _ => Pincel("#8E44AD")
    };

    /// <summary>
    /// These use the same colours as ColorIcono at 16% opacity. A new signal type must be added to
    /// both.
    /// </summary>
    public IBrush FondoIcono => S.Senal switch
    {
        "CONTADOR" => Pincel("#E67E22", 0.16),
        "ESTADO" => Pincel("#2E86C1", 0.16),
        "ENERGIA" => Pincel("#C9A100", 0.16),
        _ => Pincel("#8E44AD", 0.16)
    };

    private static IBrush Pincel(string h, double o = 1) => IconoEtapaGeo.Pincel(h, o);

    /// <summary>«Rango: 40 a 60 bar» — el umbral, para compararlo a ojo con el número.</summary>
    public string Rango
    {
        get
        {
            // With neither limit the text is empty, so TieneRango is false. If only one limit
            // exists, the missing side shows "—", for example "Rango: — a 60 bar".
            if (S.Minimo is null && S.Maximo is null) return "";
            return $"Rango: {S.Minimo?.ToString("0.##", Cl) ?? "—"}" +
                   $" a {S.Maximo?.ToString("0.##", Cl) ?? "—"} {S.Unidad}".TrimEnd();
        }
    }

    public bool TieneRango => Rango.Length > 0;

    /// <summary>A qué está unido el sensor: centro de control, punto de control y/o
    /// medidor de energía.</summary>
    public string UnidoA => string.Join(" · ", new[]
    {
        S.Centro,
        S.Punto.Length > 0 ? "control «" + S.Punto + "»" : "",
        S.Medidor.Length > 0 ? "medidor «" + S.Medidor + "»" : ""
    }.Where(x => x.Length > 0));

    public bool TieneUnido => UnidoA.Length > 0;

    /// <summary>«hace 4 min» — cuánto hace de la última señal; pasada la hora, la
    /// fecha y hora en que llegó.</summary>
    public string Hace
    {
        get
        {
            if (E?.En is not { } t) return "";
            // At least one second is always shown, so a very recent or slightly future timestamp
            // never reads "hace 0 s".
            var seg = (Ahora - t).TotalSeconds;
            if (seg < 60) return $"hace {Math.Max(1, (int)seg)} s";
            // Under an hour the minutes are truncated: 119 seconds shows as "hace 1 min". From 60
            // minutes on, the day and time of arrival are shown instead.
            if ((Ahora - t).TotalMinutes < 60) return $"hace {(int)(Ahora - t).TotalMinutes} min";
            return "el " + t.ToString("dd-MM HH:mm");
        }
    }

    /// <summary>Por qué da error, solo cuando la conexión ha fallado.</summary>
    public string Error => E?.Conexion == "ERROR" ? E.Error : "";

    public bool TieneError => Error.Length > 0;

    /// <summary>Mínimo y máximo en bruto por si alguna vista quiere graficarlos.</summary>
    public double? Minimo => S.Minimo;
    public double? Maximo => S.Maximo;

    /// <summary>
    /// An inactive sensor still shows its card, dimmed to 55% opacity.
    /// </summary>
    public double Opacidad => S.Activo ? 1 : 0.55;

    public bool EsEstado => S.Senal == "ESTADO";

    /// <summary>En castellano claro qué hace el sensor con su señal.</summary>
    public string PorQue => S.Senal switch
    {
        "CONTADOR" => S.ParadaSiQuieto ? "Cuenta piezas y, si se queda quieto, abre la parada"
                                       : "Cuenta las piezas",
        "ESTADO" => $"Si se detiene más de {S.ParadaMin.ToString("0.#", Cl)} min, abre la parada sola",
        "ENERGIA" => "Deja la lectura del día en su medidor",
        _ => S.PuntoId is not null
            ? $"Anota el control cada {S.InspeccionCadaMin} min y al salirse de rango"
            : "Avisa si se sale de su rango"
    };

    /// <summary>Los últimos valores (los procesados, como los ve el operador), viejo → nuevo,
    /// para el minigráfico de la tarjeta.</summary>
    public IReadOnlyList<double> Historia { get; init; } = Array.Empty<double>();

    /// <summary>
    /// This is fixed when the row is built, so SinSenal, Hace and the other time checks agree
    /// within a single render. It does not change until a new row is made.
    /// </summary>
    public DateTime Ahora { get; init; } = DateTime.Now;
}

/// <summary>Una opción de sensor que se puede elegir, con su icono.</summary>
public partial class OpcionSensor : ObservableObject
{
    [ObservableProperty] private bool _elegida;
    public string Clave { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Explicacion { get; init; } = "";
    public string IconoKey { get; init; } = "IconUsoDatos";

    public Avalonia.Media.StreamGeometry Icono => IconoEtapaGeo.De(IconoKey);
}
