/*
 * Row view models for a skills, shifts and attendance screen: each class wraps a
 * HabilidadesService record or plain values and turns them into the strings and brushes that grid
 * cells bind to. Skill cells map a level from 1 to 3 and an optional expiry date to a label and
 * colours. The shift and attendance rows are the editable ones: when their combo changes they
 * write back through HabilidadesService, but only once the owner has cleared Cargando. That flag
 * keeps the initial value, set while the grid is being filled, from being saved.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Celda del mapa, ya resuelta al nivel visible.</summary>
public class CeldaMatrizRow
{
    public long OperarioId { get; init; }
    public long EtapaId    { get; init; }
    public string Persona  { get; init; } = "";
    public string Etapa    { get; init; } = "";
    public int Nivel       { get; init; }
    public DateTime? Vence { get; init; }

    /// <summary>
    /// Only dates are compared, so a certification that expires today still counts as valid. A null
    /// Vence never expires.
    /// </summary>
    public bool Vencida => Vence is { } v && v.Date < DateTime.Today;

    /// <summary>La letra que lee el color: por daltonismo el color no basta.</summary>
    public string Texto => Vencida ? "Vencida" : Nivel switch { 1 => "Aprendiz", 2 => "Autónomo", 3 => "Instructor", _ => "—" };

    /// <summary>
    /// Expiry takes priority over level. A level of 0 or outside 1–3 gets a transparent background,
    /// and its foreground falls to grey.
    /// </summary>
    public IBrush Fondo => Vencida ? Paleta.FondoRojo
        : Nivel switch { 1 => Paleta.FondoAmbar, 2 => Paleta.FondoVerde, 3 => Paleta.FondoAzul, _ => Brushes.Transparent };

    public IBrush Fg => Vencida ? Paleta.Rojo
        : Nivel switch { 1 => Paleta.Ambar, 2 => Paleta.Verde, 3 => Paleta.Azul, _ => Paleta.Gris };

    /// <summary>
    /// Clamp keeps the index between 0 and 3, so a level of 5 reads Niveles[3]. This assumes
    /// Niveles has at least four entries.
    /// </summary>
    public string Tip => $"{Persona} en {Etapa}: {HabilidadesService.Niveles[Math.Clamp(Nivel, 0, 3)]}"
        + (Vence is DateTime v ? $" · certificación hasta el {v:dd-MM-yyyy}" : "");
}

/// <summary>Una persona y, a su lado, cada etapa con lo que sabe hacer.</summary>
public class FilaMatrizRow
{
    public long OperarioId { get; init; }
    public string Nombre   { get; init; } = "";
    public string Turno    { get; init; } = "";
    public List<CeldaMatrizRow> Celdas { get; init; } = new();

    public string Iniciales => PersonalPlanta.Iniciales(Nombre);
    public Bitmap? Foto { get; init; }

    /// <summary>
    /// Only cells at level 2 or higher that are not expired count. For example, levels 1, 2 and 3
    /// with the 3 expired give "1 de 3 etapas".
    /// </summary>
    public string Resumen => $"{Celdas.Count(c => c.Nivel >= 2 && !c.Vencida)} de {Celdas.Count} etapas";
}

public class TurnoRow
{
    public HabilidadesService.Turno T { get; init; } = null!;
    public string Nombre    => T.Nombre;
    public IBrush? Pincel   => IconoEtapaGeo.Pincel(T.Color, 1d);
    public string Horario   => T.HorarioTxt + (T.CruzaMedianoche ? " (al día siguiente)" : "");
    public string Dias      => T.DiasTxt;
    public string Horas     => $"{T.Horas:0.#} h";
    public string Personas  => T.Personas == 1 ? "1 persona" : $"{T.Personas} personas";
    public string Estado    => T.Activo ? "Activo" : "Inactivo";
}

public partial class PersonaTurnoRow : ObservableObject
{
    public long OperarioId { get; init; }
    public string Nombre { get; init; } = "";
    public List<ComboItem> Opciones { get; init; } = new();
    [ObservableProperty] private ComboItem? _turno;

    /// <summary>
    /// This starts true. The owner must set it to false after assigning the initial Turno; until
    /// then, combo changes are not saved.
    /// </summary>
    public bool Cargando { get; set; } = true;

    partial void OnTurnoChanged(ComboItem? value)
    {
        // An option with Id greater than 0 assigns that shift. Any other option, or null, passes
        // null to AsignarTurno.
        if (!Cargando)
            HabilidadesService.AsignarTurno(OperarioId, value is { Id: > 0 } ? value.Id : null);
    }
}

public partial class AsistenciaRow : ObservableObject
{
    public HabilidadesService.Persona P { get; init; } = null!;
    public DateTime Dia { get; init; }
    public bool Cargando { get; set; } = true;

    [ObservableProperty] private ComboItemTexto? _estado;

    partial void OnEstadoChanged(ComboItemTexto? value)
    {
        // Picking "LIBRE" writes nothing and does not raise Cambio, just like changes made while
        // Cargando is true.
        if (Cargando || value == null || value.Valor == "LIBRE")
            return;

        HabilidadesService.Marcar(P.Id, Dia, value.Valor, P.Observacion);
        // This is raised only after a mark is saved, so the owner can refresh totals or coverage.
        Cambio?.Invoke();
    }

    /// <summary>
    /// "LIBRE" is added as the first choice. It is not one of the service's attendance states,
    /// which is why the handler above skips it.
    /// </summary>
    public List<ComboItemTexto> Opciones { get; } = HabilidadesService.EstadosAsistencia
        .Select(e => new ComboItemTexto(e.Codigo, e.Nombre))
        .Prepend(new ComboItemTexto("LIBRE", "Libre (no le toca)")).ToList();
    public string Nombre => P.Nombre;
    public string Turno => P.Turno.Length > 0 ? P.Turno : "sin turno";
    /// <summary>
    /// The entry time is shown when there is one. Without it, "no le toca" appears only when the
    /// state is LIBRE; any other state shows empty.
    /// </summary>
    public string Entrada => P.Entrada is { } e ? e.ToString("HH:mm")
                                                : P.Estado == "LIBRE" ? "no le toca" : "";

    public Action? Cambio { get; set; }
}

/// <summary>Muestrario de colores de turno, una ficha por cada uno, con el que
/// esté puesto marcado.</summary>
public partial class ColorTurnoRow : ObservableObject
{
    public string Hex { get; init; } = "";
    public string Nombre { get; init; } = "";
    /// <summary>
    /// A new brush is parsed from Hex on every read of this property.
    /// </summary>
    public IBrush Pincel => new ImmutableSolidColorBrush(Color.Parse(Hex));
    [ObservableProperty] private bool _elegido;
}

/// <summary>Un día de la semana con casilla.</summary>
public partial class DiaTurnoRow : ObservableObject
{
    public string Nombre { get; init; } = "";
    [ObservableProperty] private bool _marcado;
}

/// <summary>Cobertura de una etapa: quién la sabe y quién está hoy.</summary>
public class CoberturaRow
{
    public HabilidadesService.Cobertura C { get; init; } = null!;

    public string Etapa => C.Etapa;
    public IBrush? Pincel => IconoEtapaGeo.Pincel(C.Color, 1d);
    public string Exige => C.Exige ? "Sí" : "No";
    static string N(int n, string uno, string varios) => $"{n} {(n == 1 ? uno : varios)}";
    public string Saben => $"{N(C.Instructores, "instructor", "instructores")} · "
                         + $"{N(C.Autonomos, "autónomo", "autónomos")} · "
                         + $"{N(C.Aprendices, "aprendiz", "aprendices")}";
    /// <summary>
    /// Whether to show "nadie" depends on the count, not on the list; otherwise the names in
    /// Quienes are joined.
    /// </summary>
    public string Hoy => C.PresentesHabilitados == 0 ? "nadie" : string.Join(", ", C.Quienes);
    public string Programadas => C.ProgramadasHoy == 0 ? "—" : C.ProgramadasHoy.ToString();

    /// <summary>
    /// The checks run in order. No one present today wins first, then no risk gives "Bien". With
    /// risk, zero autonomous plus instructors gives "Nadie la sabe"; otherwise it reads as one
    /// person.
    /// </summary>
    public string Estado => C.SinNadieHoy ? "Sin nadie hoy"
                          : !C.Riesgo     ? "Bien"
                          : C.Autonomos + C.Instructores == 0 ? "Nadie la sabe"
                          : "Riesgo: 1 sola persona";

    /// <summary>
    /// The colour is red when no one is present today or no one is autonomous or an instructor. It
    /// is amber for risk and green otherwise.
    /// </summary>
    public IBrush EstadoFg => C.SinNadieHoy ? Paleta.Rojo
                            : C.Autonomos + C.Instructores == 0 ? Paleta.Rojo
                            : C.Riesgo   ? Paleta.Ambar
                            : Paleta.Verde;
}
