using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;
using System;
using TP = PrivoRix.Services.TerminalPlantaService;

namespace PrivoRix.ViewModels;

/// <summary>Quiénes están en planta: la foto (la que el equipo ya cargó en el perfil), su burbuja y si están trabajando.</summary>
public partial class PersonaTerminalRow : ObservableObject
{
    public TP.Persona P { get; init; } = null!;
    public string Nombre => P.Nombre;
    public string Iniciales => P.Iniciales;
    public Bitmap? Foto { get; init; }
    /// <summary>
    /// Only a person who is working gets the stage colour; a free person is always grey.
    /// </summary>
    public IBrush Pincel => P.Trabajando ? IconoEtapaGeo.Pincel(P.Color) : Paleta.Gris;
    public bool Trabajando => P.Trabajando;
    public string Estado => P.Trabajando ? $"N° {P.Numero} · {P.Etapa}" : "Libre";
    /// <summary>
    /// Clamped at zero so a start time a little ahead of the local clock never shows a negative
    /// duration.
    /// </summary>
    public string Tiempo => P.Desde is DateTime d ? FabricaService.Duracion(Math.Max(0, (DateTime.Now - d).TotalMinutes)) : "";

    /// <summary>Vuelve a dibujar la cuenta del "hace 2h 15m" sin volver a traer nada de la base.</summary>
    public void Tick() => OnPropertyChanged(nameof(Tiempo));
}

/// <summary>Un papel en su zócalo de abajo de la pantalla.</summary>
public class DocumentoTerminalRow
{
    public string Texto { get; init; } = "";
    public long RevisionId { get; init; }
}

/// <summary>Un pedido esperando o trabajándose, ya revisable contra el día de hoy.</summary>
public class ColaTerminalRow
{
    public TP.EnCola C { get; init; } = null!;
    public bool EsMia { get; init; }
    public string Numero => $"N° {C.Numero}";
    public string Cliente => C.Cliente;
    public string Resumen => C.Resumen;
    public string Etapa => C.Etapa;
    public IBrush Pincel => IconoEtapaGeo.Pincel(C.Color);
    /// <summary>
    /// An overdue order shows "Atrasada" ahead of its hour, and a due date other than today shows
    /// as day-month, e.g. 03-11.
    /// </summary>
    public string Cuando => (C.Atrasada(DateTime.Today) ? "Atrasada · " : C.Fecha.Date == DateTime.Today ? "Hoy" : C.Fecha.ToString("dd-MM")) + (C.Hora.Length > 0 ? " " + C.Hora : "");
    public IBrush CuandoFg => C.Atrasada(DateTime.Today) ? Paleta.Rojo : C.Fecha.Date == DateTime.Today ? Paleta.Ambar : Paleta.Gris;
    /// <summary>
    /// One is added to the finished stages to give the current one, e.g. 2 done of 5 reads "Etapa 3
    /// de 5".
    /// </summary>
    public string Avance => $"Etapa {C.EtapasHechas + 1} de {C.EtapasTotal}";
    /// <summary>
    /// Checked in order: at the supplier, then workers present, then started but paused, otherwise
    /// waiting.
    /// </summary>
    public string Quienes => C.Afuera ? "En el proveedor" : C.Trabajando.Count > 0 ? "Trabajando: " + string.Join(", ", C.Trabajando) : C.EnCurso ? "En curso (en pausa)" : "Esperando";
    /// <summary>
    /// Hidden for orders out at the supplier and for the viewer's own order.
    /// </summary>
    public bool PuedeEmpezar => !C.Afuera && !EsMia;
    public string Boton => C.Trabajando.Count > 0 ? "Sumarme" : C.EnCurso ? "Seguir" : "Empezar";
    public string Habilidad { get; init; } = "";
    public IBrush HabilidadFg { get; init; } = Paleta.Gris;
    public bool HayHabilidad => Habilidad.Length > 0;
}

/// <summary>Un ítem de la secuencia del perfil de la fábrica.<para/>
/// Los grupos (<c>EsGrupo</c>) no se tocan: muestran cuántas de sus subtareas ya se marcaron.</summary>
public class TareaTerminalRow
{
    public PerfilesFabricaService.ItemCheck T { get; init; } = null!;
    public string Nombre => T.Nombre;
    public bool Hecha => T.Hecha;
    /// <summary>La marca de una tarea ya hecha.</summary>
    public string Marca => !T.Hecha ? "" : "✓";
    public bool ConInstruccion { get; init; }
    public string Detalle => !T.TieneSubtareas
        ? (T.Hecha ? $"{T.HechaEn:HH:mm}" + (T.Quien.Length > 0 ? " · " + T.Quien : "") : "")
        : $"{T.SubHechas} de {T.SubTotal}";
    /// <summary>La celda ya hecha entera en verde muy claro; lo que sigue, sin color de fondo.</summary>
    public IBrush Fondo => !T.Hecha ? Brushes.Transparent : Paleta.FondoVerde;
    public bool EsGrupo => T.TieneSubtareas;
    /// <summary>Solo se marcan las que no tienen subtareas.</summary>
    public bool Tocable => !T.TieneSubtareas;
    /// <summary>Las subtareas se muestran indentadas respecto de su grupo.</summary>
    public Thickness Sangria => new(T.EsSubtarea ? 34 : 0, 0, 0, 0);
}

/// <summary>Un control para hacer con su cara de aprobado o no cumple, se hayan hecho ya o falten.</summary>
public class ControlTerminalRow
{
    public TP.Control C { get; init; } = null!;
    public string Nombre => C.Punto.Nombre;
    /// <summary>
    /// Critical-point, piece-count and instrument notes are added only when they apply; the piece
    /// note appears only for more than one piece.
    /// </summary>
    public string Rango => (C.Punto.EsPcc ? "PUNTO CRÍTICO (PCC) · " : "") + C.Punto.RangoTxt + (C.Piezas > 1 ? $" · revisar {C.Piezas} piezas" : "") + (C.AvisoInstrumento != null ? " · ⚠ instrumento sin calibrar al día: avisa al supervisor" : "");
    /// <summary>
    /// A null Aprobado means the check has not been done yet, shown as "Falta" in amber.
    /// </summary>
    public string Resultado => C.Aprobado is bool a ? (a ? "Aprobado · " : "Rechazado · ") + C.Ultimo : "Falta";
    public IBrush ResultadoFg => C.Aprobado is bool b ? (b ? Paleta.Verde : Paleta.Rojo) : Paleta.Ambar;
}

/// <summary>Un puesto u ocupación para el menú de cada quien.</summary>
public record OpcionPuesto(long? EtapaId, string Nombre);
