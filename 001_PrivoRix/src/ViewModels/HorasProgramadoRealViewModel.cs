/*
 * Builds the screen that compares planned and actual man-hours for a date range and an optional
 * site. The constructor sets the current Monday-to-Sunday week and fills the site list, then sets
 * _listo and loads. After that, any change to Desde, Hasta or Obra reloads, except while Periodo
 * sets both dates under _cargando. Cargar makes one service call, wraps each site row and person
 * row in FilaHhComparada for the two tabs, and derives the top summary from the site totals.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Programado vs real en horas hombre: la pantalla del “cómo vamos”.
/// </summary>
public partial class HorasProgramadoRealViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Titulo = "Horas hombre: programado y real";

    /// <summary>
    /// Read once per instance, so a permission change only shows on a new screen; every row and
    /// both summary cost texts take their cost visibility from it.
    /// </summary>
    public bool VerCostos { get; } = Session.HasPerm("terr_costos");

    /// <summary>Pestaña por OBRA o por PERSONA.</summary>
    [ObservableProperty] private int _pestania;

    public ObservableCollection<FilaHhComparada> PorObra    { get; } = new();
    public ObservableCollection<FilaHhComparada> PorPersona { get; } = new();

    public List<ComboItem> Obras { get; }

    /// <summary>Período: por defecto la semana en curso, lunes a domingo.</summary>
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private ComboItem _obra;

    // --- resumen del período, arriba -------------------------------------
    [ObservableProperty] private string _kProg = "—";
    [ObservableProperty] private string _kProgSub = "";
    [ObservableProperty] private string _kReal = "—";
    [ObservableProperty] private string _kRealSub = "";
    [ObservableProperty] private string _kDiferencia = "—";
    [ObservableProperty] private string _kDiferenciaSub = "";
    [ObservableProperty] private IBrush _kDiferenciaFg = Paleta.Gris;
    [ObservableProperty] private string _kSinMarcar = "0";
    [ObservableProperty] private string _kSinMarcarSub = "";

    /// <summary>Las horas que el plan manda y el CÁLCULO (lo que se le paga).</summary>
    [ObservableProperty] private string _parametros = "";

    [ObservableProperty] private bool _vacio;

    /// <summary>En QUÉ tablas mira esta pantalla: el Avisador vigila el sello de
    /// cada una de estas; si alguna cambia mientras está abierta, se refresca SOLA.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] {
        "terr_marcaciones", "terr_programa",
        "terr_tareas", "recordatorios", "terr_config" };

    private readonly bool _listo;

    public HorasProgramadoRealViewModel()
    {
        var hoy = DateTime.Today;
        // DayOfWeek numbers Sunday as 0, so (day+6)%7 is the number of days since Monday:
        // Wednesday 3 goes 2 days back, and Sunday 0 goes 6 days back.
        Desde = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
        Hasta = Desde.Value.AddDays(6);
        // If the site list fails to load, only the Id 0 "Todas las obras" entry is kept, so the
        // screen still opens.
        try
        {
            Obras = new() { new(0, "Todas las obras") };
            Obras.AddRange(TerrenoService.Obras(true)
                .Select(o => new ComboItem(o.Id, o.Codigo.Length > 0 ? o.Codigo + " · " + o.Nombre : o.Nombre)));
        }
        catch { Obras = new() { new(0, "Todas las obras") }; }
        Obra = Obras[0];
        // The date and site assignments above ran their change handlers while _listo was false, so
        // the constructor loads exactly once, in the next line.
        _listo = true;
        Cargar();
    }

    public bool PuedeRefrescarSolo => true;

    public void Refrescar() => Cargar();

    private bool _cargando;

    /// <summary>Fija el rango DE UNA VEZ y recién después recalcula: moverle a
    /// las dos fechas por separado arma la pantalla DOS veces, con el DESDE
    /// nuevo junto a un HASTA decenas de días viejo un instante.</summary>
    private void Periodo(DateTime d, DateTime h)
    {
        // While _cargando is true, OnDesdeChanged and OnHastaChanged skip reloading, and Cargar
        // then runs once with both dates already set.
        _cargando = true;
        Desde = d; Hasta = h;
        _cargando = false;
        Cargar();
    }

    [RelayCommand] private void EstaSemana()
    {
        var hoy = DateTime.Today;
        var d   = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));     // lunes de esta semana
        Periodo(d, d.AddDays(6));
    }
    [RelayCommand] private void SemanaPasada()
    {
        var hoy = DateTime.Today;
        // Same Monday offset, seven days further back: on a Wednesday that is 9 days back.
        var d   = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7) - 7); // lunes de la semana anterior
        Periodo(d, d.AddDays(6));
    }
    [RelayCommand] private void EsteMes()
    {
        var hoy = DateTime.Today;
        var d   = new DateTime(hoy.Year, hoy.Month, 1);
        // The first day of next month minus one day is the last day of this month, for example 1
        // Feb minus one day is 31 Jan.
        Periodo(d, d.AddMonths(1).AddDays(-1));
    }

    public void Cargar()
    {
        static string N(double v) => v.ToString("#,##0.#", InvComun.Cl);

        // The lists are cleared before the service call, so if it throws, both tabs stay empty and
        // Vacio is true, while the summary fields keep their earlier values.
        PorObra.Clear(); PorPersona.Clear();
        // A cleared date picker falls back to today.
        var d = Desde ?? DateTime.Today;
        var h = Hasta ?? DateTime.Today;

        TerrenoService.HhProgramadoReal r;
        try { r = TerrenoService.HhProgramadoContraReal(d, h, Obra?.Id ?? 0); }
        catch { Vacio = true; return; }

        foreach (var o in r.PorObra)    PorObra.Add(new FilaHhComparada    { H = o, VerCostos = VerCostos });
        foreach (var p in r.PorPersona) PorPersona.Add(new FilaHhComparada { H = p, VerCostos = VerCostos, EsPersona = true });

        // The summary totals come from the site rows only. The person rows feed only the
        // unmarked-days figure.
        var progOrd = r.PorObra.Sum(o => o.ProgOrd);  var progExt = r.PorObra.Sum(o => o.ProgExt);
        var realOrd = r.PorObra.Sum(o => o.RealOrd);  var realExt = r.PorObra.Sum(o => o.RealExt);
        var prog = progOrd + progExt; var real = realOrd + realExt; var dif = real - prog;

        KProg         = N(prog) + " h";
        KReal         = N(real) + " h";
        KProgSub      = N(progOrd) + " ordinarias + " + N(progExt) + " extraordinarias"
                        + (VerCostos ? " · " + TerrenoComun.Pesos(r.PorObra.Sum(o => o.CostoProg)) : "");
        KRealSub      = N(realOrd) + " ordinarias + " + N(realExt) + " extraordinarias"
                        + (VerCostos ? " · " + TerrenoComun.Pesos(r.PorObra.Sum(o => o.CostoReal)) : "");
        KDiferencia   = (dif > 0 ? "+" : "") + N(dif) + " h";
        // prog is checked first, so the percentage never divides by zero. For example, 45 h real
        // over 40 h planned gives 112.5 %. A difference within ±0.05 h counts as a match.
        KDiferenciaSub = prog <= 0 ? "sin horas programadas en el período"
            : dif > 0.05 ? "se usó " + N(real * 100 / prog) + " % de lo programado: más horas"
            : dif < -0.05 ? "se usó " + N(real * 100 / prog) + " % de lo programado: menos horas"
            : "lo real calza con lo programado";
        // This uses the same 0.05 h tolerance and colours as FilaHhComparada.DiferenciaFg, so the
        // summary and the rows agree.
        KDiferenciaFg = Math.Abs(dif) < 0.05 ? Paleta.Verde : dif > 0 ? Paleta.Rojo : Paleta.Ambar;

        // The total counts person-days, and the count in parentheses counts people. Two people
        // missing 3 and 1 days show 4, with "2 personas".
        var conSinMarcar = r.PorPersona.Sum(x => x.DiasSinMarcar);
        KSinMarcar    = conSinMarcar.ToString();
        KSinMarcarSub = conSinMarcar == 0
            ? "todos los programados marcaron asistencia"
            : "días-persona programados sin marcación (" + r.PorPersona.Count(x => x.DiasSinMarcar > 0) + " personas)";

        // The parameters are reread on every load, so a change in terr_config shows on the next
        // refresh.
        var ph = RecordatoriosService.ParametrosDeHh();
        Parametros = $"Jornada ordinaria de {N(ph.Jornada)} h, de {ph.DiasOrdinariosTxt}; la hora extraordinaria lleva {N(ph.RecargoPct)} % de recargo. Lo programado sale del plan (Programa de trabajo y tareas) y lo real, de las marcaciones de asistencia.";

        Vacio = PorObra.Count == 0 && PorPersona.Count == 0;
    }

    /// <summary>
    /// Each handler reloads only after construction and outside Periodo, so moving a single picker
    /// reloads once.
    /// </summary>
    partial void OnDesdeChanged(DateTime? value) { if (_listo && !_cargando) Cargar(); }
    partial void OnHastaChanged(DateTime? value) { if (_listo && !_cargando) Cargar(); }
    partial void OnObraChanged(ComboItem value)  { if (_listo && !_cargando) Cargar(); }
}
