/*
 * Three read-only row models wrap one service record each (a person still working on a stage, the
 * arrival for a shift already underway, a job waiting at its first task) and turn its fields into
 * the Spanish text, brushes and flags the views bind to. Every value is computed on read from the
 * wrapped record and is never stored, so a row only changes when it is built again from new data.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using PrivoRix.Views;

namespace PrivoRix.ViewModels;

/// <summary>Una persona que lleva demasiado tiempo en su etapa actual.</summary>
public sealed class PersonaAtrasoRow
{
    /// <summary>
    /// Must be set in the initializer, because nearly every property below reads it.
    /// </summary>
    public PersonasPlantaService.EnCurso E { get; init; } = null!;
    public Bitmap? Foto { get; init; }
    public bool Brilla { get; init; }
    /// <summary>Si cambió de etapa desde la última vez que miraste, lo dice en una línea.</summary>
    public string Cambio { get; init; } = "";
    /// <summary>
    /// The default empty string keeps the change line hidden.
    /// </summary>
    public bool HayCambio => Cambio.Length > 0;
    static readonly System.Globalization.CultureInfo Cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");
    public string Nombre => E.Nombre;
    public string Iniciales => PersonalPlanta.Iniciales(E.Nombre);
    /// <summary>
    /// For Numero 42 with no product this gives "N° 42", and with a product it gives "N° 42 ·
    /// product".
    /// </summary>
    public string Orden => $"N° {E.Numero}" + (E.Producto.Length > 0 ? " · " + E.Producto : "");
    public string Etapa => E.Etapa;
    public IBrush EtapaColor => IconoEtapaGeo.Pincel(E.Color, 1);
    public bool Olvidado => E.Olvidado;
    public bool NoOlvidado => !E.Olvidado;
    public string OlvidoTxt => $"Su reloj sigue abierto desde el {E.Desde:dd-MM} a las {E.Desde:HH:mm} ({FabricaService.Duracion(E.MinPersona)})";
    /// <summary>
    /// One person or fewer gets the singular verb; two or more get the plural and the head count.
    /// </summary>
    public string Llevan => E.Juntos <= 1 ? "Lleva " + FabricaService.Duracion(E.MinEtapa)
        : $"Llevan {FabricaService.Duracion(E.MinEtapa)} (entre {E.Juntos})";
    public string Estandar => E.MinEstandar > 0 ? "debería tomar " + FabricaService.Duracion(E.MinEstandar) : "sin tiempo estándar";
    /// <summary>
    /// Avance is a fraction, so 0.85 shows as "85 %" and null shows a dash.
    /// </summary>
    public string Pct => E.Avance is { } p ? $"{p * 100:0} %" : "—";
    /// <summary>Barra de avance: el 200 % llena la barra.</summary>
    public double Barra => Math.Min(100, (E.Avance ?? 0) * 50);
    /// <summary>
    /// Any unknown level falls through to grey. OLVIDO uses the same amber as JUSTO.
    /// </summary>
    public IBrush Color => E.Nivel switch { "ATRASADO" => Paleta.Rojo, "JUSTO" => Paleta.Ambar, "BIEN" => Paleta.Verde, "OLVIDO" => Paleta.Ambar, _ => Paleta.Gris };
    public string NivelTxt => E.Nivel switch { "OLVIDO" => "¿Se olvidó de cerrar?", "ATRASADO" => "Atrasado", "JUSTO" => "Al límite", "BIEN" => "A tiempo", _ => "Sin estándar" };
    public string Desde => $"en esta etapa desde las {E.Desde:HH:mm}";
}

/// <summary>Llegada de un turno ya empezado: a tiempo, tarde o todavía no llega.</summary>
public sealed class AsistenciaTurnoRow
{
    public PersonasPlantaService.Asistencia A { get; init; } = null!;
    public Bitmap? Foto { get; init; }
    public string Nombre => A.Nombre;
    public string Iniciales => PersonalPlanta.Iniciales(A.Nombre);
    public bool NoLlega => A.Estado == "SIN_LLEGAR";
    public string Titulo => NoLlega ? "No ha llegado" : "Llegó " + FabricaService.Duracion(A.MinutosTarde) + " tarde";
    /// <summary>
    /// Inicio is split into hours and minutes, so 7 h 5 min reads "07:05".
    /// </summary>
    public string Detalle => $"Turno {A.Turno} desde las {A.Inicio.Hours:00}:{A.Inicio.Minutes:00}" +
        (A.Llego is { } k ? $" · llegó a las {k:HH:mm}" : " · sin marca de entrada ni trabajo empezado");
    /// <summary>Hoy depende de él para seguir.</summary>
    public string Depende => A.Depende.Count == 0 ? "" : "Hoy depende de esta persona: " + string.Join(", ", A.Depende);
    public bool HayDepende => A.Depende.Count > 0;
    /// <summary>
    /// Red only when the person is missing and others depend on them. Missing with no dependants is
    /// amber, and a late arrival is grey.
    /// </summary>
    public IBrush Color => NoLlega ? (A.Depende.Count > 0 ? Paleta.Rojo : Paleta.Ambar) : Paleta.Gris;
}

/// <summary>Un trabajo que espera en su primera tarea, con el tiempo ya pasado.</summary>
public sealed class EsperaRow
{
    public PersonasPlantaService.Esperando E { get; init; } = null!;
    /// <summary>
    /// The creator supplies this as the reference time. For Desde 10:00 and Ahora 10:45, Hace
    /// passes 45 minutes to Duracion, and a null Desde shows only "esperando".
    /// </summary>
    public DateTime Ahora { get; init; }
    public string Titulo => $"N° {E.Numero} · {E.Cliente}";
    public string Producto => E.Producto;
    public string Etapa => E.Etapa;
    public IBrush EtapaColor => IconoEtapaGeo.Pincel(E.Color, 1);
    public string Hace => E.Desde is { } d
        ? "esperando " + FabricaService.Duracion((Ahora - d).TotalMinutes)
        : "esperando";
    public bool Atrasada => E.Atrasada;
}
