/*
 * Display models for a reminders calendar, a Gantt grid and a visit compliance report, plus a
 * calendar filter entry. DiaCalendario holds a day's items and the subset on show, and derives the
 * "+N más" overflow label from the difference. CeldaGantt turns its Inicio and Fin flags into
 * rounded ends for a bar. FilaGantt and FilaCumplimiento format numbers, dates and states for
 * binding; FilaCumplimiento reads everything from its wrapped reminder R. Toggling a
 * FiltroCalendario asks its Vm to rebuild the calendar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// Un día del calendario mensual, con sus ítems y los que quedan a la vista.
public sealed class DiaCalendario
{
    public DateTime Fecha { get; init; }
    public string Encabezado { get; init; } = "";
    public List<TarjetaTablero> Items { get; init; } = new();
    /// <summary>
    /// Visibles is the part of Items shown in the cell; Ocultas subtracts the counts, so 5 items
    /// with 3 visible give "+2 más". A zero or negative difference hides the label.
    /// </summary>
    public List<TarjetaTablero> Visibles { get; init; } = new();
    public bool DelPeriodo { get; init; } = true;

    /// Número de día; el primero se escribe como "1 ene" para ubicar el mes.
    public string Numero => Fecha.Day != 1
        ? Fecha.Day.ToString()
        : Fecha.ToString("d MMM", CultureInfo.GetCultureInfo("es-CL")).TrimEnd('.');

    /// <summary>
    /// Only the date parts are compared, so any time of day on the same date counts as today.
    /// </summary>
    public bool EsHoy => Fecha.Date == DateTime.Today;
    public double Opacidad => DelPeriodo ? 1.0 : 0.4; // los días fuera del periodo van atenuados
    public int Ocultas => Items.Count - Visibles.Count;
    public string MasTxt => Ocultas > 0 ? $"+{Ocultas} más" : "";
    public bool HayMas => Ocultas > 0;
}

/// Una celda del diagrama de Gantt; las de una barra llevan su color y sus bordes redondeados.
public sealed class CeldaGantt
{
    public bool Activa { get; init; }
    public IBrush Color { get; init; } = Brushes.Gray;
    public bool Inicio { get; init; }
    public bool Fin { get; init; }
    /// <summary>
    /// CornerRadius runs top-left, top-right, bottom-right, bottom-left, so Inicio rounds the left
    /// corners and Fin the right. A one-cell bar with both set is rounded all round, and Margen
    /// insets each end by 3.
    /// </summary>
    public CornerRadius Radio => new(Inicio ? 6 : 0, Fin ? 6 : 0, Fin ? 6 : 0, Inicio ? 6 : 0);
    public Thickness Margen => new(Inicio ? 3 : 0, 0, Fin ? 3 : 0, 0);
}

/// Fila de la grilla del Gantt: un grupo o una actividad.
public sealed class FilaGantt
{
    public bool EsGrupo { get; init; }
    public bool EsActividad => !EsGrupo;
    public int N { get; init; }
    public string Grupo { get; init; } = "";
    public string Fase { get; init; } = "";
    public string Zona { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string Responsable { get; init; } = "";
    public string ManoObra { get; init; } = "";
    public double Pct { get; init; }
    /// <summary>
    /// No decimals are kept, so 42.6 reads "43 %".
    /// </summary>
    public string PctTxt => $"{Pct:0} %";
    public IBrush ColorAvance => RecordatoriosViewModel.ColorAvance(Pct);
    public double Hh { get; init; }
    /// <summary>
    /// Zero or negative hours show blank; in es-CL 1234.5 reads "1.234,5".
    /// </summary>
    public string HhTxt => Hh > 0 ? Hh.ToString("#,##0.#", CultureInfo.GetCultureInfo("es-CL")) : "";
    public double HhExtra { get; init; }
    public string HhExtraTxt => HhExtra > 0 ? HhExtra.ToString("#,##0.#", CultureInfo.GetCultureInfo("es-CL")) : "";
    public string Cumplio { get; init; } = "";
    public IBrush CumplioFg { get; init; } = Brushes.Gray;
    public bool Reprogramada { get; init; }
    public string Causa { get; init; } = "";
    public TarjetaTablero? Tarjeta { get; init; }
    public List<CeldaGantt> Celdas { get; init; } = new();
}

/// Una fila del informe de cumplimiento de visitas.
public sealed class FilaCumplimiento
{
    /// <summary>
    /// R must be assigned before any derived property is read, since every one of them dereferences
    /// it.
    /// </summary>
    public RecordatoriosService.Recordatorio R { get; init; } = null!;
    public string Lista { get; init; } = "";
    public string Titulo => R.Titulo.Length > 0 ? R.Titulo : "(sin título)";
    public string Tipo => TerrenoService.NombreTipoPlan(R.Tipo);
    public string Responsable => R.Responsable;
    public string Dia => R.Fecha?.ToString("dd-MM-yyyy") ?? "—";
    /// <summary>
    /// Reminders with no date sort last because they take DateTime.MaxValue.
    /// </summary>
    public DateTime Orden => R.Fecha ?? DateTime.MaxValue;
    public string Original => R.Reprogramada ? (R.FechaOriginal?.ToString("dd-MM-yyyy") ?? "—") : "—";
    public string VecesTxt => R.Reprogramada ? R.Reprogramaciones.ToString() : "—";
    public int Avance => R.Avance;
    public string AvanceTxt => $"{R.Avance} %";
    public IBrush ColorAvance => RecordatoriosViewModel.ColorAvance(R.Avance);
    /// <summary>
    /// A finished reminder is "Terminada" whatever its date; otherwise NoCumplida against today
    /// picks between NC and Pendiente. EstadoFg and EstadoBg follow the same three cases.
    /// </summary>
    public string Estado => !R.Terminado ? (R.NoCumplida(DateTime.Today) ? "NC · No cumplida" : "Pendiente") : "Terminada";
    public IBrush EstadoFg => !R.Terminado
        ? (R.NoCumplida(DateTime.Today) ? Paleta.Rojo : Paleta.Ambar) : Paleta.Verde;
    public IBrush EstadoBg => !R.Terminado
        ? (R.NoCumplida(DateTime.Today) ? Paleta.FondoRojo : Paleta.FondoAmbar) : Paleta.FondoVerde;
    /// <summary>
    /// Shows "—" when the flag is off, the cause text when one is given, and "Sí" otherwise;
    /// Mandante works the same way.
    /// </summary>
    public string Empresa => !R.NcEmpresa ? "—" : (R.CausaEmpresa.Length > 0 ? R.CausaEmpresa : "Sí");
    public string Mandante => !R.NcMandante ? "—" : (R.CausaMandante.Length > 0 ? R.CausaMandante : "Sí");
    public string Inconveniente { get; init; } = "—";
    public string Notas => R.Notas;
}

/// Filtro del calendario: color → ¿mostrar? (al cambiarlo se rearma el calendario).
public sealed partial class FiltroCalendario : ObservableObject
{
    public TablerosViewModel Vm { get; init; } = null!;
    public string Clave { get; init; } = "";
    public string Nombre { get; init; } = "";
    public ColorWidget Color { get; init; } = ColorWidget.Todos[1];
    [ObservableProperty] private bool _activo = true;
    [ObservableProperty] private int _cuenta;
    /// <summary>
    /// The null-conditional skips the rebuild while Vm is still unset, for example if Activo is
    /// assigned before Vm in an object initializer.
    /// </summary>
    partial void OnActivoChanged(bool value) => Vm?.ArmarCalendario();
}
