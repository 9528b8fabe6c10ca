/*
 * Three home-screen widgets that load summaries from a SQLite connection in Cargar, keep the
 * results in private fields, and build a DetalleWidget from those fields when Detalle is called.
 * Detalle reads only what the last Cargar stored. WEstadosPago adds up payment statements that are
 * in force and not yet paid, across every work. WFlota lists fleet expiry alerts for the next 30
 * days. WTareas merges pending CRM tasks with open terrain reminders, narrows them by the widget's
 * filter and by a state tab, and persists that tab and its height through Extra.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Estados de pago por cobrar.</summary>
public sealed class WEstadosPago : WidgetInicio
{
    public override string Destino => "Obras";
    public string PorCobrar { get; private set; } = "$0";
    public string Cuantos { get; private set; } = "";
    /// <summary>
    /// Each row holds six strings in a fixed order: work, EP label, date as dd-MM-yyyy, invoice,
    /// formatted total and age in days. Detalle reads them by position (f[3] invoice, f[5] days),
    /// so the order must not change.
    /// </summary>
    private List<string[]> _filas = new();

    protected override void Cargar(SqliteConnection cn)
    {
        var lista = new List<(string Obra, ObrasService.EstadoPago Ep)>();
        // Every work returned by Obras(cn, "", "") is scanned, and a statement counts only when
        // Vigente is true and FechaPago is null.
        foreach (var o in ObrasService.Obras(cn, "", ""))
            foreach (var ep in ObrasService.EstadosPago(o.Id).Where(e => e.Vigente && e.FechaPago == null))
                lista.Add((o.Nombre, ep));

        // An empty list sums to 0, so PorCobrar still gets a formatted amount.
        PorCobrar = Plata(lista.Sum(f => f.Ep.Total));
        Fichas = new() { FichaWidget.Hacer(PorCobrar, "Por cobrar al mandante", "IconReciboDinero", "ambar", "") };
        // One statement gives "1 estado de pago sin pagar", while three give "3 estados de pago
        // sin pagar".
        Cuantos = lista.Count == 0 ? "Nada pendiente"
            : $"{lista.Count} estado{(lista.Count == 1 ? "" : "s")} de pago sin pagar";

        // Oldest statements come first. The last column is whole days since the statement date:
        // one dated ten days before today gives "10", and a future date gives a negative number.
        _filas = lista.OrderBy(f => f.Ep.Fecha)
            .Select(f => new[] { f.Obra, $"EP N° {f.Ep.Numero}", f.Ep.Fecha.ToString("dd-MM-yyyy"),
                                 f.Ep.Factura, Plata(f.Ep.Total),
                                 ((int)(DateTime.Today - f.Ep.Fecha.Date).TotalDays).ToString() }).ToList();
    }

    /// <summary>
    /// The "El más antiguo" card parses the day strings back out of _filas, treating an unparsable
    /// one as 0, and shows "0 d" when there are no rows. Numericas marks columns 4 and 5 (total and
    /// days) as numeric, and rows with no invoice are tagged "Sin factura" in grey.
    /// </summary>
    public override DetalleWidget Detalle() => new()
    {
        Titulo = "Estados de pago por cobrar", Subtitulo = Cuantos, Color = "ambar", Icono = "IconReciboDinero",
        Fichas = new()
        {
            FichaWidget.Hacer(PorCobrar, "Por cobrar", "IconReciboDinero", "ambar", ""),
            FichaWidget.Hacer(_filas.Count.ToString(), "Estados de pago", "IconDocumentoTexto", "azul", ""),
            FichaWidget.Hacer(_filas.Count == 0 ? "0 d" : _filas.Max(f => int.TryParse(f[5], out var d) ? d : 0) + " d", "El más antiguo", "IconReloj", "rojo", ""),
        },
        Items = _filas.Select(f => new ItemDetalle { Titulo = f[1] + " · " + f[0],
            Subtitulo = "Emitido el " + f[2] + (f[3].Length > 0 ? " · factura " + f[3] : ""),
            Etiqueta = f[3].Length > 0 ? "Facturado" : "Sin factura", Color = f[3].Length > 0 ? "azul" : "gris",
            Derecha = f[4], DerechaSub = "hace " + f[5] + " d", Icono = "IconReciboDinero" }).ToList(),
        Columnas = new[] { "Obra", "Estado de pago", "Fecha", "Factura", "Total", "Días" },
        Numericas = new[] { 4, 5 }, Filas = _filas,
        Destino = Destino, DestinoTexto = "Abrir Obras",
        Vacio = "No hay estados de pago pendientes."
    };
}

/// <summary>Vencimientos próximos y vencidos de la flota propia.</summary>
public sealed class WFlota : WidgetInicio
{
    public override string Destino => "Tablero de flota";
    public string Vencidas { get; private set; } = "0";
    public string PorVencer { get; private set; } = "0";
    public List<FilaWidget> Filas { get; private set; } = new();
    private List<TerrenoService.AlertaFlota> _alertas = new();

    protected override void Cargar(SqliteConnection cn)
    {
        // Alerts are kept in Orden order, and the full list feeds both the counters and Detalle.
        _alertas = TerrenoService.AlertasFlota(cn, null, 30).OrderBy(a => a.Orden).ToList();
        Vencidas = _alertas.Count(a => a.Vencido).ToString();
        // Each alert is either overdue or upcoming, so Vencidas plus PorVencer always equals the
        // number of alerts.
        PorVencer = _alertas.Count(a => !a.Vencido).ToString();
        Fichas = new() { FichaWidget.Hacer(Vencidas, "Vencidas", "IconAlerta", "rojo", ""),
                         FichaWidget.Hacer(PorVencer, "Por vencer", "IconCalendario", "ambar", "") };
        // Only the compact rows are trimmed: four when Ancho is 2 or more, otherwise two. Ancho is
        // read at load time.
        Filas = _alertas.Take(Ancho >= 2 ? 4 : 2).Select(a => new FilaWidget
            { Titulo = a.Vehiculo + " · " + a.Asunto, Detalle = a.Detalle, Alerta = a.Vencido }).ToList();
    }

    /// <summary>
    /// Detalle reuses the Fichas list built in Cargar and lists every alert, not just the trimmed
    /// Filas.
    /// </summary>
    public override DetalleWidget Detalle() => new()
    {
        Titulo = "Flota: vencimientos", Subtitulo = $"{Vencidas} vencidas · {PorVencer} por vencer", Color = "rojo", Icono = "IconCamion",
        Fichas = Fichas,
        Items = _alertas.Select(a => new ItemDetalle { Titulo = a.Vehiculo + " · " + a.Asunto, Subtitulo = a.Detalle,
            Etiqueta = a.Vencido ? "Vencida" : "Por vencer", Color = a.Vencido ? "rojo" : "ambar", Icono = "IconCamion" }).ToList(),
        Columnas = new[] { "Vehículo", "Qué", "Detalle", "Estado" },
        Filas = _alertas.Select(a => new[] { a.Vehiculo, a.Asunto, a.Detalle, a.Vencido ? "Vencida" : "Por vencer" }).ToList(),
        Destino = Destino, DestinoTexto = "Abrir el tablero de flota",
        Vacio = "Toda la flota está al día."
    };
}

/// <summary>Lo que falta por hacer, de dos fuentes: las tareas de los
/// clientes (CRM) y los tableros de terreno. El filtro las junta las dos
/// o deja solo una parte de ellas.</summary>
public partial class WTareas : WidgetInicio
{
    /// <summary>
    /// These are the only valid state values. Anything else arriving through Extra or the Estado
    /// command falls back to "pendientes".
    /// </summary>
    private static readonly string[] Estados = { "vencidas", "hoy", "semana", "pendientes" };

    private string _estado = "pendientes";
    /// <summary>
    /// This is only ever 3 or 6.
    /// </summary>
    private int _lineas = 3;
    public List<FilaTarea> Filas { get; private set; } = new();
    public string PendientesTxt { get; private set; } = "Pendientes";
    public string VencidasTxt { get; private set; } = "Vencidas";
    public string HoyTxt { get; private set; } = "Hoy";
    public string SemanaTxt { get; private set; } = "Esta semana";

    /// <summary>
    /// _todas holds every row that passed the source filter, already sorted. Filas is the part of
    /// it in the current state. The tab counters and Detalle both use _todas.
    /// </summary>
    private List<FilaTarea> _todas = new();

    public static bool VeCrm() => Session.ModuloActivo("crm") && Session.HasPerm("geo_consultar");
    public static bool VeListas() => Session.TerrenoActivo() && Session.HasPerm("terr_ver") && Session.HasPerm("terr_tableros");

    public bool VerVencidas => _estado == "vencidas";
    public bool VerHoy => _estado == "hoy";
    public bool VerSemana => _estado == "semana";
    public bool VerPendientes => _estado == "pendientes";
    public bool Vacio => Filas.Count == 0;
    public string VacioTxt => _estado switch
    {
        "vencidas" => "No hay tareas vencidas.",
        "hoy" => "No hay tareas para hoy.",
        "semana" => "No hay tareas para esta semana.",
        _ => "No hay tareas pendientes."
    };

    public override bool TieneAlto => true;
    /// <summary>
    /// Three lines give a height of 132, and six give 264.
    /// </summary>
    public double AltoMax => _lineas * 44;
    public override string AltoTxt => $"{_lineas} líneas";

    /// <summary>
    /// An "l:" filter picks a terrain list, so the target is Tableros. Tableros is also the target
    /// when the user cannot see the CRM.
    /// </summary>
    public override string Destino => (!ValorFiltro.StartsWith("l:") && VeCrm()) ? "Tareas" : "Tableros";

    public override string Extra { get => $"{_estado}|{_lineas}";
        // The format is "estado|lineas", for example "hoy|6". A null value becomes "pendientes|3",
        // and any second part other than "6" means 3 lines.
        set { var p = (value ?? "").Split('|'); _estado = p.Length > 0 && Estados.Contains(p[0]) ? p[0] : "pendientes";
              _lineas = p.Length > 1 && p[1] == "6" ? 6 : 3; } }

    public override void CambiarAlto()
    {
        // Switches between 3 and 6 lines, and notifies AltoMax and AltoTxt so the view resizes.
        _lineas = _lineas == 3 ? 6 : 3;
        OnPropertyChanged(nameof(AltoMax));
        OnPropertyChanged(nameof(AltoTxt));
    }

    /// <summary>"Todas", las tareas de los clientes, sus tipos y las listas de terreno.</summary>
    protected override List<OpcionFiltro> ArmarOpciones()
    {
        // Option values are "" for all tasks, "crm", "t:<type>" and "l:<list id>". Cargar reads
        // these prefixes and takes the rest with f[2..].
        var o = new List<OpcionFiltro> { new("", "Todas las tareas") };
        if (VeCrm())
        {
            o.Add(new("crm", "Tareas de clientes"));
            // ArmarOpciones gets no connection, so it opens one and disposes it when the if block
            // ends.
            using var cn = Db.Open();
            foreach (var t in CrmTareas.Tipos(cn, soloActivos: true))
                o.Add(new("t:" + t.Nombre, t.Nombre));
        }
        if (VeListas())
            foreach (var l in RecordatoriosService.Listas())
                o.Add(new("l:" + l.Id.ToString(CultureInfo.InvariantCulture), l.Nombre));
        return o;
    }

    /// <summary>Lo pendiente de las dos fuentes que se ven, según el filtro; la más atrasada primero.</summary>
    protected override void Cargar(SqliteConnection cn)
    {
        var hoy = DateTime.Today;
        var f = ValorFiltro;
        var todas = new List<FilaTarea>();
        // CRM tasks are included for "", "crm" or a type filter, and only those not deleted and
        // still "pendiente". A "t:X" filter keeps only tasks whose Tipo is X.
        if (VeCrm() && (f == "" || f == "crm" || f.StartsWith("t:")))
            foreach (var t in CrmTareas.Todas(cn).Where(t => !t.Eliminada && t.Estado == "pendiente" && (!f.StartsWith("t:") || t.Tipo == f[2..])))
                todas.Add(new FilaTarea { Origen = "crm", Id = t.Id, Titulo = t.Titulo, Detalle = t.ClienteNombre,
                    Grupo = t.Tipo.Length > 0 ? t.Tipo : "Tarea", Fecha = t.Vencimiento, Vencida = t.Vencimiento?.Date < hoy,
                    Cuando = Cuando(t.Vencimiento, hoy), Dueno = this });
        // Terrain reminders are included for "" or an "l:" filter, and only top-level, unfinished
        // ones. A reminder with no list never matches an "l:" filter, because its ListaId gives a
        // null string.
        if (VeListas() && (f == "" || f.StartsWith("l:")))
        {
            // Maps list id to list name. A reminder whose list is missing from this map is grouped
            // under ListaGeneral.
            var listas = RecordatoriosService.Listas().ToDictionary(l => l.Id, l => l.Nombre);
            foreach (var r in RecordatoriosService.Todos().Where(r => r.PadreId is null && !r.Terminado
                         && (!f.StartsWith("l:") || r.ListaId?.ToString(CultureInfo.InvariantCulture) == f[2..])))
                todas.Add(new FilaTarea { Origen = "terreno", Id = r.Id, Titulo = r.Titulo, Detalle = r.Notas,
                    Grupo = r.ListaId is { } l && listas.TryGetValue(l, out var n) ? n : RecordatoriosService.ListaGeneral,
                    Fecha = r.Fecha, Vencida = r.Fecha?.Date < hoy, Cuando = Cuando(r.Fecha, hoy), Dueno = this });
        }
        // Undated rows sort as DateTime.MaxValue and so go last, which puts the most overdue
        // first.
        _todas = todas.OrderBy(t => t.Fecha ?? DateTime.MaxValue).ToList();
        Filas = _todas.Where(EnEstadoActual).ToList();
        // The counters use _todas rather than Filas, so every tab shows its own total, such as
        // "Vencidas · 2", whichever tab is selected.
        string Txt(string nombre, string e) => $"{nombre} · {_todas.Count(t => EnEstado(t, e))}";
        PendientesTxt = Txt("Pendientes", "pendientes");
        VencidasTxt = Txt("Vencidas", "vencidas");
        HoyTxt = Txt("Hoy", "hoy");
        SemanaTxt = Txt("Esta semana", "semana");
    }

    /// <summary>Un registro de trabajo por hacer. El origen dice de dónde
    /// vino: el CRM o los tableros de terreno.</summary>
    public sealed class FilaTarea
    {
        /// <summary>
        /// Holds "crm" or "terreno". Reabrir, Completar, Detalle and AbrirEnSuPantalla all branch
        /// on this value.
        /// </summary>
        public string Origen { get; init; } = "";
        public long Id { get; init; }
        public string Titulo { get; init; } = "";
        public string Detalle { get; init; } = "";
        public string Grupo { get; init; } = "";
        public string Cuando { get; init; } = "";
        public DateTime? Fecha { get; init; }
        public bool Vencida { get; init; }
        public WTareas? Dueno { get; init; }
    }

    /// <summary>
    /// The state is reloaded and then the layout is saved, so the new state is stored through
    /// Extra.
    /// </summary>
    [RelayCommand]
    private void Estado(string? estado)
    {
        _estado = Estados.Contains(estado ?? "") ? estado! : "pendientes";
        Recargar();
        Inicio?.GuardarDiseno();
    }

    /// <summary>
    /// Moves the task back to pending. An error string from the CRM, or a thrown exception, is
    /// shown in Error and stops before the reload.
    /// </summary>
    private void Reabrir(FilaTarea f)
    {
        try
        {
            if (f.Origen == "crm")
            { var err = CrmTareas.CambiarEstado(f.Id, "pendiente"); if (err != null) { Error = err; return; } }
            else RecordatoriosService.Terminar(f.Id, false);
        }
        catch (Exception ex) { Error = "No se pudo reabrir: " + ex.Message; return; }
        Recargar();
    }

    [RelayCommand]
    private void Completar(FilaTarea? f)
    {
        // A null row does nothing.
        if (f == null) return;
        try
        {
            if (f.Origen == "crm")
            { var err = CrmTareas.CambiarEstado(f.Id, "completada"); if (err != null) { Error = err; return; } }
            else RecordatoriosService.Terminar(f.Id, true);
        }
        catch (Exception ex) { Error = "No se pudo terminar: " + ex.Message; return; }
        // The list is reloaded only after the change succeeded.
        Recargar();
    }

    private bool EnEstadoActual(FilaTarea t) => EnEstado(t, _estado);
    private static bool EnEstado(FilaTarea t, string estado)
    {
        var hoy = DateTime.Today;
        // La semana, de lunes a domingo.
        var lunes = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
        // "semana" includes every overdue task as well as those dated this week. "hoy" counts only
        // today's date, and any other value matches everything.
        return estado switch
        {
            "vencidas" => t.Vencida,
            "hoy" => t.Fecha?.Date == hoy,
            "semana" => t.Vencida || (t.Fecha is { } d && d.Date >= lunes && d.Date <= lunes.AddDays(6)),
            _ => true
        };
    }

    private static string Cuando(DateTime? fecha, DateTime hoy)
    {
        if (fecha is not { } f) return "";
        // A task due tomorrow gives 1 and "Mañana". One due five days ago gives "Hace 5 d". One
        // due two or more days ahead shows its date as dd-MM in the Clp culture.
        var dias = (int)(f.Date - hoy).TotalDays;
        return dias switch { 0 => "Hoy", 1 => "Mañana", -1 => "Ayer",
                             _ => dias < -1 ? $"Hace {-dias} d" : f.ToString("dd-MM", Clp) };
    }

    public override DetalleWidget Detalle()
    {
        var hoy = DateTime.Today;
        int Contar(string e) => _todas.Count(t => EnEstado(t, e));
        // The "pendientes" state maps to an empty FiltroInicial. CRM rows grouped "Cancelada" get
        // the "Reabrir" label and Completa set to false. Other CRM rows say "Completada", and
        // terrain rows say "Terminar".
        var det = new DetalleWidget
        {
            Titulo = "Tareas · " + (Filtro?.Nombre ?? "Todas las tareas"),
            Subtitulo = "La más atrasada primero · toca una ficha para ver solo esas",
            Color = "azul", Icono = "IconTareas",
            FiltroInicial = _estado == "pendientes" ? "" : _estado,
            Fichas = new()
            {   // Cada ficha es un filtro: al tocarla, la lista se queda
                // solo con lo de esa bolsa.
                FichaWidget.Hacer(Contar("vencidas").ToString(), "Vencidas", "IconAlerta", "rojo", "vencidas"),
                FichaWidget.Hacer(Contar("hoy").ToString(), "Para hoy", "IconCalendario", "ambar", "hoy"),
                FichaWidget.Hacer(Contar("semana").ToString(), "Esta semana", "IconCalendarioMes", "violeta", "semana"),
                FichaWidget.Hacer(_todas.Count.ToString(), "Pendientes", "IconTareas", "azul", "pendientes"),
            },
            Items = _todas.Select(t => new ItemDetalle {
                Titulo = t.Titulo, Subtitulo = string.IsNullOrEmpty(t.Detalle) ? t.Grupo : t.Detalle,
                Etiqueta = t.Grupo + (string.IsNullOrEmpty(t.Cuando) ? "" : " · " + t.Cuando),
                Color = t.Vencida ? "rojo" : t.Fecha?.Date == hoy ? "ambar" : "gris",
                Icono = t.Origen == "crm" ? "IconTareas" : "IconPendiente",
                FechaTxt = Cuando(t.Fecha, hoy),
                Dim = t.Origen == "crm" ? "Tarea de clientes" : "Tablero de terreno",
                Ctx = t, Completa = t.Origen == "terreno" || (t.Origen == "crm" && t.Grupo != "Cancelada"),
                LlenaTxt = t.Origen == "crm" ? (t.Grupo == "Cancelada" ? "Reabrir" : "Completada") : "Terminar"
            }).ToList(),
            Columnas = new[] { "Tarea", "Detalle", "Vence", "Estado" },
            Destino = Destino,
            DestinoTexto = Destino == "Tareas" ? "Abrir Tareas" : "Abrir la Lista de tareas",
            Vacio = VacioTxt
        };
        det.PrepararFichas();
        return det;
    }

    /// <summary>Lleva a la pantalla donde se trabaja esa tarea: al cliente
    /// dentro de Tareas o a los tableros.</summary>
    private void AbrirEnSuPantalla(FilaTarea t)
    {
        // The CRM task id is set on TareasViewModel before navigating, so it is already there when
        // Tareas opens. Terrain rows open Tableros without an id.
        if (t.Origen == "crm")
        { TareasViewModel.AbrirAlEntrar = t.Id; Inicio?.IrA("Tareas"); return; }
        Inicio?.IrA("Tableros");
    }
}
