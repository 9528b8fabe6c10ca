using System.Linq;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaFontWeight = Avalonia.Media.FontWeight;

namespace PrivoRix.ViewModels;

/// <summary>Una orden en curso convertida para el tablero: la tarjeta de Jira de la fábrica.</summary>
public class TarjetaPlantaRow
{
    /// <summary>El color de la etapa como pincel: el acento de la tarjeta.</summary>
    public Avalonia.Media.IBrush Acento => IconoEtapaGeo.Pincel(Color);

    /// <summary>La tarjeta entera: número, cliente, resumen y quién la trabaja.</summary>
    public PrivoRix.Services.FabricaService.Tarjeta T { get; init; } = null!;

    /// <summary>
    /// Everything below reads through T, so T must be set before the row is bound.
    /// </summary>
    public long OrdenId => T.OrdenId;
    public string Titulo => $"N° {T.Numero}";

    /// <summary>Atrasada: su fecha compromiso es de un día pasado.</summary>
    public bool Atrasada => T.Fecha.Date < System.DateTime.Today;

    /// <summary>
    /// Today shows «Hoy», any other day shows dd-MM without a year; the time is appended only when
    /// T.Hora is non-empty, e.g. «Hoy · 14:30».
    /// </summary>
    public string Cuando => (T.Fecha.Date == System.DateTime.Today ? "Hoy" : T.Fecha.ToString("dd-MM"))
        + (T.Hora.Length > 0 ? " · " + T.Hora : "");
    public Avalonia.Media.IBrush CuandoFg => Atrasada ? Paleta.Rojo : Paleta.Gris;
    public string Cliente => T.Cliente;
    public string Resumen => T.Resumen;

    /// <summary>La etapa en la que está parada la orden.</summary>
    public long EtapaId { get; init; }

    /// <summary>Nombre de la etapa: el encabezado de la columna del tablero lo usa como respaldo.</summary>
    public string EtapaNombre { get; init; } = "";

    //— avance y tiempo («Etapa 1 de 8 · 12 min») —

    /// <summary>Quién trabaja esta tarjeta ahora (puede ser más de uno).</summary>
    public bool HayTrabajando => T.Trabajando.Count > 0;
    /// <summary>
    /// Elapsed time is measured from each worker's Desde to the moment of binding; it does not tick
    /// by itself, it only moves when the row is rebuilt.
    /// </summary>
    public string TrabajandoTxt => string.Join(" · ", T.Trabajando.Select(w =>
        $"{w.Operario} ({PrivoRix.Services.FabricaService.Duracion((System.DateTime.Now - w.Desde).TotalMinutes)})"));

    /// <summary>«Etapa 2 de 8 · 12 min»: dónde va y lo que lleva ya delante.</summary>
    public string AvanceTxt => $"Etapa {System.Math.Min(T.EtapasHechas + 1, T.EtapasTotal)} de {T.EtapasTotal}"
        + (T.Minutos > 0 ? " · " + PrivoRix.Services.FabricaService.Duracion(T.Minutos) : "");

    //— etapas de la orden —

    /// <summary>Los puntos de las etapas de la orden.</summary>
    public System.Collections.Generic.IReadOnlyList<PuntoEtapa> Puntos { get; init; } = System.Array.Empty<PuntoEtapa>();

    /// <summary>Color de la etapa.</summary>
    public string Color { get; init; } = "#2E86C1";

    //— acciones: lo que sugiere la tarjeta, sin entrar a reportar (como en Jira) —

    public bool Lista => T.Lista;                       // la última etapa: ya no hay nada qué empezar

    /// <summary>Se puede empezar esta etapa: si está en curso, hace falta una persona más.</summary>
    public bool PuedeEmpezar => !Lista && !EsExterna;   // lo externo se envía, no se «empieza»

    /// <summary>El texto del botón de comenzar: «Empezar» si nadie hace esta etapa; si ya la hace alguien, «+ Persona».</summary>
    public string TextoEmpezar => HayTrabajando ? "+ Persona" : "Empezar";

    /// <summary>El dibujo del botón de comenzar (cambia de dibujo según el caso).</summary>
    public Avalonia.Media.StreamGeometry? IconoEmpezar => IconoEtapaGeo.De(HayTrabajando ? "AccPersona" : "AccEmpezar");

    /// <summary>Pausar es quitarse: solo si está en curso y hay alguien para quitarse.</summary>
    public bool PuedePausar => !Lista && HayTrabajando;

    /// <summary>Lista la etapa (interna o externa recibida): se puede abrir la conclusión.</summary>
    public bool PuedeTerminarEtapa => !Lista && Envio == null;

    /// <summary>La etapa se consigue fuera: la acción es enviarla al proveedor.</summary>
    public bool EsExterna { get; init; }

    /// <summary>El envío abierto de esta orden en esta etapa (nulo si no hay ninguno).</summary>
    public PrivoRix.Services.SubcontratosService.Subcontrato? Envio { get; init; }
    /// <summary>
    /// Sending is offered only for an external stage with no open shipment that is not finished;
    /// once sent, PuedeRecibir takes over.
    /// </summary>
    public bool PuedeEnviar => EsExterna && Envio == null && !Lista;
    public bool PuedeRecibir => Envio != null;

    /// <summary>El proveedor al que suele enviarse esta etapa; vacío si no hay uno.</summary>
    public string ProveedorHabitual { get; init; } = "";

    /// <summary>«En el proveedor · vuelve hoy» o «Servicio externo: enviar a …»; vacío si no aplica.</summary>
    public string ExternoTxt => Envio is { } e
        ? "En " + e.Proveedor + " · vuelve " + (e.Comprometido.Date == System.DateTime.Today ? "hoy" : e.Comprometido.ToString("dd-MM"))
        : (EsExterna ? "Servicio externo: "
            + (ProveedorHabitual.Length > 0 ? "enviar a " + ProveedorHabitual : "enviar a un proveedor") : "");

    /// <summary>
    /// Derived from ExternoTxt, so any change that empties that text also hides the block.
    /// </summary>
    public bool HayExterno => ExternoTxt.Length > 0;
    public Avalonia.Media.IBrush ExternoFg =>
        Envio is { } env && env.Atrasado(System.DateTime.Now) ? Paleta.Rojo : Paleta.Azul;

    /// <summary>Los ítems pendientes del checklist de esta etapa bajo esta orden; vacío si todo está hecho.</summary>
    public string TareasTxt { get; init; } = "";
    /// <summary>
    /// Empty text means nothing is pending and the block is hidden.
    /// </summary>
    public bool HayTareas => TareasTxt.Length > 0;

    /// <summary>
    /// Los pasos y condiciones que faltan en LO CONDICIONAL; vacío cuando lo condicional está completo.
    /// </summary>
    public string PerfilTxt { get; init; } = "";
    /// <summary>
    /// Same rule for the conditional profile: empty means complete and hidden.
    /// </summary>
    public bool HayPerfil => PerfilTxt.Length > 0;

    /// <summary>El movimiento reciente de la tarjeta: borde y etiqueta se encienden al lanzarse.</summary>
    public bool Brilla { get; init; }

    /// <summary>El avisito suave del último cambio de la tarjeta; vacío si no cambió nada.</summary>
    public string Cambio { get; init; } = "";
    /// <summary>
    /// Empty means no recent change, so the notice is hidden.
    /// </summary>
    public bool HayCambio => Cambio.Length > 0;
}
