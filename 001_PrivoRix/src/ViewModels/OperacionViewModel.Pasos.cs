/*
 * Builds the operations overview. Cargar opens one database connection and gathers counts for
 * works, crews, the weekly program, workshop orders, stock, fleet, requisitions and cost centres.
 * It turns them into five ordered SeccionOperacion groups of PasoOperacion cards, held in
 * Secciones. Each count is read through Seguro, so a failing query shows a zero or an empty value
 * instead of stopping the load. Refrescar and the generated CargarCommand both rebuild everything
 * from scratch. Abrir hands a card's Destino to the navigation callback given to the constructor,
 * and the tiene predicate sets each card's Disponible flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Avalonia.Media;
using TS = PrivoRix.Services.TerrenoService;

namespace PrivoRix.ViewModels;

/// <summary>Un paso del flujo: explica qué se hace ahí y abre la pantalla.</summary>
public class PasoOperacion
{
    /// <summary>
    /// Numero is assigned by the local Paso function in Cargar, in creation order, so it runs on
    /// across sections instead of restarting in each one.
    /// </summary>
    public int Numero { get; init; }
    public string Titulo { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string IconoKey { get; init; } = "IconInicio";

    /// <summary>El ícono como geometría de colores del sistema: se dibuja siempre de la
    /// misma forma (ver <see cref="IconoEtapaGeo"/>), no con la fuente del tema.</summary>
    public Avalonia.Media.StreamGeometry Icono => IconoEtapaGeo.De(IconoKey);
    public string Color { get; init; } = "#0078D4";
    public string Dato { get; init; } = "";     // el número grande a la derecha
    public string DatoQue { get; init; } = "";  // lo que significa
    public string Alerta { get; init; } = "";   // aviso en ámbar si hay algo que atender
    public string Boton { get; init; } = "Abrir";
    public string Destino { get; init; } = "";
    public bool Disponible { get; init; } = true;

    /// <summary>
    /// Both brushes are built anew on every read by parsing Color, so Color must hold a string that
    /// Color.Parse accepts, such as the default "#0078D4". An unparsable value throws when the
    /// brush is read.
    /// </summary>
    public IBrush Tinta => new SolidColorBrush(Avalonia.Media.Color.Parse(Color));
    /// <summary>
    /// The same colour as Tinta, at 13 % opacity, giving a faint version of it.
    /// </summary>
    public IBrush Fondo => new SolidColorBrush(Avalonia.Media.Color.Parse(Color)) { Opacity = 0.13 };
    /// <summary>
    /// An empty Alerta means there is nothing to flag; Cargar passes "" whenever the condition for
    /// a warning is not met.
    /// </summary>
    public bool HayAlerta => Alerta.Length > 0;
}

/// <summary>
/// A titled group of steps. Cargar builds five of them, in the order Preparar, Planificar,
/// Ejecutar, Abastecer, Controlar.
/// </summary>
public class SeccionOperacion
{
    public string Titulo { get; init; } = "";
    public string Subtitulo { get; init; } = "";
    public List<PasoOperacion> Pasos { get; init; } = new();
}

/// <summary>Vista general de la operación: no es un módulo más, es el orden en que se
/// recorren. Cada paso muestra el dato clave (cuánto falta, cuánto hay) y abre la
/// pantalla donde se hace, sin que nadie tenga que acordarse de dónde está cada cosa.</summary>
public partial class OperacionViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Navigation callback; when it is null, Abrir does nothing.
    /// </summary>
    private readonly Action<string>? _irA;
    /// <summary>
    /// Decides, for each destination, whether a step is available. The constructor defaults it to a
    /// predicate that accepts everything.
    /// </summary>
    private readonly Func<string, bool> _tiene;
    public bool PuedeRefrescarSolo => true;
    public void Refrescar() => Cargar();
    /// <summary>
    /// Names of the tables whose data feeds this overview.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
    {
        "terr_programa", "terr_maestranza", "terr_requisiciones",
        "terr_marcaciones", "terr_avances", "obras",
    };

    /// <summary>
    /// Cleared and refilled on every Cargar, so the whole list is replaced instead of individual
    /// items being updated.
    /// </summary>
    public ObservableCollection<SeccionOperacion> Secciones { get; } = new();
    [ObservableProperty] private string _fechaTxt = "";

    /// <summary>
    /// Cargar runs here, so the database is queried during construction and the sections are filled
    /// as soon as the object exists.
    /// </summary>
    public OperacionViewModel(Action<string>? irA = null, Func<string, bool>? tiene = null)
    {
        _irA = irA;
        _tiene = tiene ?? (_ => true);
        Cargar();
    }

    public void Abrir(PasoOperacion p)
    {
        // A step with an empty Destino does not navigate, and a null callback also makes this call
        // do nothing.
        if (p.Destino.Length > 0) _irA?.Invoke(p.Destino);
    }

    // Un dato que falle no tira abajo el resto del tablero.
    private static T Seguro<T>(Func<T> f, T porDefecto)
    {
        // The bare catch swallows every exception type, so the caller cannot tell a failure from a
        // real default value such as zero.
        try { return f(); }
        catch { return porDefecto; }
    }

    /// <summary>
    /// The attribute generates a CargarCommand, so the view can trigger the same reload that
    /// Refrescar does.
    /// </summary>
    [RelayCommand]
    private void Cargar()
    {
        FechaTxt = "Hoy, " + DateTime.Today.ToString("dddd d 'de' MMMM", InvComun.Cl);
        // Opening the connection is not wrapped in Seguro, so a failure here leaves Cargar before
        // Secciones is cleared and the previous cards stay in place. All later queries share this
        // connection, which is disposed when Cargar returns.
        using var cn = Db.Open();
        // Steps back to this week's Monday. DayOfWeek counts Sunday as 0, so (d + 6) % 7 gives the
        // days since Monday: Wednesday 3 gives 2, and Sunday 0 gives 6.
        var lunes = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));

        // Asks for the program from that Monday to five days later; on failure the board works
        // with an empty list.
        var programa = Seguro(() => TS.Programa(cn, lunes, lunes.AddDays(5)), new List<TS.ActividadPrograma>());
        // Today's activities are picked out of the weekly list by comparing only the date part.
        var hoy = programa.Where(p => p.Fecha.Date == DateTime.Today).ToList();
        // Only works in the EN_EJECUCION state are counted and checked for a missing geofence or
        // progress status.
        var obras = Seguro(() => TS.Obras(cn), new List<TS.ObraT>()).Where(o => o.Estado == "EN_EJECUCION").ToList();
        var sinGeo = obras.Count(o => !o.TieneGeocerca);
        // A ProtocoloId that is null, zero or negative counts as having no progress status
        // assigned.
        var sinProtocolo = obras.Count(o => o.ProtocoloId is null or <= 0);
        var cuadrillas = Seguro(() => TS.Cuadrillas(cn), new List<TS.Cuadrilla>());
        var ordenes = Seguro(() => TS.OrdenesMaestranza(cn), new List<TS.OrdenMaestranza>());
        // EtapaDe may return null for an unknown stage, and the == true comparison counts those
        // orders as not in review.
        var enRevision = ordenes.Count(m => TS.EtapaDe(m.Etapa)?.EsRevision == true);
        // .Count is taken inside the lambda, so a failure in either the query or the count falls
        // back to 0.
        var enObra = Seguro(() => TS.EnObraAhora(cn).Count, 0);
        var stockCritico = Seguro(() => TS.StockCriticoDe(cn, Session.SucursalId).Count, 0);
        var flota = Seguro(() => TS.AlertasFlota(cn).Count, 0);

        // Conteos crudos por si una pantalla nueva no tiene su propio método.
        long Scalar(string sql) => Seguro(() => Db.Scalar<long>(cn, sql), 0L);
        // Requisitions still in SOLICITADA become the Despensa alert. Those in EN_OPERACIONES or
        // EN_GERENCIA become the figure for requests waiting for approval.
        var pedidosPend = Scalar("SELECT COUNT(*) FROM terr_requisiciones WHERE estado = 'SOLICITADA'");
        var pedidosAVisar = Scalar("SELECT COUNT(*) FROM terr_requisiciones WHERE estado IN ('EN_OPERACIONES','EN_GERENCIA')");
        // Progress entries with no visado_por become the alert on the Personal card.
        var avAVisar = Scalar("SELECT COUNT(*) FROM terr_avances WHERE visado_por IS NULL");
        // Open issues become the alert on the "Hoy en la obra" card.
        var incAbiertos = Scalar("SELECT COUNT(*) FROM terr_inconvenientes WHERE estado = 'ABIERTO'");
        // Without the terr_costos permission the loss count is 0 and no query runs. With it, the
        // code counts non-principal cost centres from January 1 to today that have income above
        // zero and a negative profit.
        var ccPerdida = Session.HasPerm("terr_costos")
            ? Seguro(() => TS.CentrosDeCosto(cn, new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today)
                .Count(c => !c.Principal && c.Ingresos > 0 && c.Utilidad < 0), 0) : 0;

        // Counter captured by the local Paso function. It starts at 0 on each load, so the twelve
        // steps are numbered 1 to 12 every time.
        var pasos = 0;
        Secciones.Clear();

        // On the works card a missing geofence outranks a missing progress status, and only the
        // first warning that applies is shown. For example, 2 works without a geofence and 3
        // without a status yield "2 obras sin geocerca".
        Secciones.Add(new SeccionOperacion
        {
            Titulo = "1 · Preparar",
            Subtitulo = "Se hace una vez y se ajusta cuando cambia algo. El estado de avance es el que manda todo lo demás.",
            Pasos = new()
            {
                Paso("Estados de avance", "El maestro de todo: la lista de actividades que hay que cumplir en una obra, por zona o por torre.",
                    "IconPortapapelesTarea", "#0078D4", Scalar("SELECT COUNT(*) FROM terr_protocolos WHERE activo = 1").ToString(),
                    "estados de avance activos", "", "Ver los estados de avance", "Estados de avance y procedimientos"),
                Paso(MainViewModel.TituloObras(), "Cada obra con su estado de avance, sus torres y zonas, y su geocerca en el mapa para marcar la llegada.",
                    "IconUbicacion", "#107C10", obras.Count.ToString(), "obras en ejecución",
                    sinGeo > 0 ? Pl(sinGeo, "obra sin geocerca", "obras sin geocerca")
                    : sinProtocolo > 0 ? Pl(sinProtocolo, "obra sin estado de avance", "obras sin estado de avance") : "",
                    "Obras y su geocerca", MainViewModel.TituloObras()),
                Paso("Cuadrillas", "Los equipos de trabajo: un maestro y sus ayudantes, por línea (ductos de basura, climatización).",
                    "IconPersonasLista", "#8764B8", cuadrillas.Count.ToString(),
                    $"cuadrillas · {cuadrillas.Sum(c => c.Miembros.Count)} personas", cuadrillas.Count == 0 ? "Falta crear las cuadrillas" : "",
                    "Armar las cuadrillas", "Cuadrillas"),
            }
        });

        // The empty-week warning appears only when crews exist; with no crews, the crews card
        // already shows its own alert.
        Secciones.Add(new SeccionOperacion
        {
            Titulo = "2 · Planificar",
            Subtitulo = "La semana de cada cuadrilla, armada con las actividades del estado de avance de cada obra.",
            Pasos = new()
            {
                Paso("Programa de trabajo", "El tablero semanal: qué cuadrilla va a qué obra cada día y qué actividad del estado de avance hace.",
                    "IconCalendarioMes", "#B25E00", programa.Count.ToString(),
                    $"actividades esta semana · {programa.Count(p => p.Hecha)} hechas",
                    programa.Count == 0 && cuadrillas.Count > 0 ? "La semana está sin programar" : "", "Programar la semana", "Programa de trabajo"),
            }
        });

        // The today card shows done over planned, such as "2 de 5", and reads "0 de 0" on a day
        // with nothing scheduled.
        Secciones.Add(new SeccionOperacion
        {
            Titulo = "3 · Ejecutar",
            Subtitulo = "Las piezas se fabrican en la maestranza con la supervisión del jefe de taller y se arman en la obra. La cuadrilla marca desde el teléfono.",
            Pasos = new()
            {
                Paso("Maestranza", "Las piezas que se fabrican en el taller, etapa por etapa, con las revisiones y fotos del jefe de taller.",
                    "IconPortapapelesAjustes", "#D13438", ordenes.Count.ToString(), "órdenes en fabricación",
                    enRevision > 0 ? Pl(enRevision, "orden esperando revisión", "órdenes esperando revisión") : "", "Ir al taller", "Órdenes de fabricación"),
                Paso("Hoy en la obra", "Lo programado para hoy: la cuadrilla lo marca hecho y el estado de avance queda anotado en el mismo acto.",
                    "IconOk", "#107C10", hoy.Count(p => p.Hecha) + " de " + hoy.Count, "actividades de hoy hechas",
                    incAbiertos > 0 ? Pl(incAbiertos, "inconveniente abierto", "inconvenientes abiertos") : "", "Ver lo ejecutado", "Ejecutado de la obra"),
                Paso("Personal", "Entrada, salida a colación, regreso y salida de cada trabajador, marcadas en su teléfono dentro de la geocerca.",
                    "IconPersonaCirculo", "#038387", enObra.ToString(), "personas en obra ahora",
                    avAVisar > 0 ? Pl(avAVisar, "avance por visar", "avances por visar") : "", "Dónde está el personal", "Dónde está el personal"),
            }
        });

        // The fleet card is the only one in this section with a fixed alert text; the others build
        // theirs with Pl and the count.
        Secciones.Add(new SeccionOperacion
        {
            Titulo = "4 · Abastecer",
            Subtitulo = "Despensa entrega el material a quien lo pide y lo carga a la obra. Lo que hay que comprar pasa por los gerentes, ítem por ítem.",
            Pasos = new()
            {
                Paso("Despensa", "Entregar material al personal indicando la obra: sale de la bodega y queda en el costo de esa obra.",
                    "IconCajaFlechaArriba", "#8764B8", stockCritico.ToString(), "materiales en stock crítico",
                    pedidosPend > 0 ? Pl(pedidosPend, "pedido por entregar", "pedidos por entregar") : "", "Entregar material", "Entregar material"),
                Paso("Petición de materiales", "Despensa pide, el gerente de operaciones filtra, el gerente general aprueba todo o una parte, y sale la orden de compra.",
                    "IconCarrito", "#0078D4", pedidosAVisar.ToString(), "peticiones esperando aprobación", "",
                    "Ver las peticiones", "Petición de materiales"),
                Paso("Flota", "Vehículos y maquinaria: kilometraje de cada jornada, combustible, documentos por vencer y mantenciones.",
                    "IconCamion", "#B25E00", flota.ToString(), "avisos de la flota",
                    flota > 0 ? "Hay mantenciones o documentos por vencer" : "", "Ver la flota", "Tablero de flota"),
            }
        });

        // The completion figure is done over total times 100, rounded with Math.Round: 7 of 9
        // gives 77.8 and shows "78 %". An empty week shows a dash instead of dividing by zero.
        Secciones.Add(new SeccionOperacion
        {
            Titulo = "5 · Controlar",
            Subtitulo = "El objetivo: saber qué obra deja utilidad y cuál pérdida, y cómo rinde cada persona.",
            Pasos = new()
            {
                Paso("Resultado por obra", "Ingresos, costos (materiales, maestranza, instalación, movilización, gastos) y utilidad de cada obra.",
                    "IconCalculadoraDinero", "#107C10", ccPerdida.ToString(), "obras con pérdida este año",
                    ccPerdida > 0 ? "Revisar las obras con pérdida" : "", "Centros de costo", "Centros de costo"),
                Paso("Panel de rendimiento", "Los resultados en gráficos, cada uno con su lectura en palabras: costos, horas, cumplimiento del programa y producción.",
                    "IconGraficoMultiple", "#C239B3", programa.Count > 0
                        ? Math.Round(programa.Count(p => p.Hecha) * 100.0 / programa.Count) + " %" : "—",
                    "del programa de la semana cumplido", "", "Ver el rendimiento", "Panel de rendimiento"),
            }
        });

        // Local factory that gives each card the next number and asks _tiene whether the card's
        // destination is available. Because it is local, it shares the pasos counter with Cargar.
        PasoOperacion Paso(string titulo, string desc, string icono, string color,
            string dato, string que, string alerta, string boton, string destino)
        {
            pasos++;
            return new PasoOperacion
            {
                Numero = pasos, Titulo = titulo, Descripcion = desc, IconoKey = icono, Color = color,
                Dato = dato, DatoQue = que, Alerta = alerta, Boton = boton, Destino = destino,
                Disponible = _tiene(destino),
            };
        }
    }

    /// <summary>
    /// The singular text is used only for exactly 1; any other count, including 0, uses the plural,
    /// so 3 gives "3 pedidos por entregar". Every caller first checks that the count is above zero.
    /// </summary>
    private static string Pl(long c, string uno, string varios) => c == 1 ? "1 " + uno : $"{c} {varios}";
}
