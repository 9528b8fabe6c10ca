/*
 * Shows what one person did in the plant over a day or a date range, plus the totals and a short
 * summary sentence, and exports the same data to a two-sheet Excel workbook. Changing the person,
 * the period or either date calls Cargar. Cargar asks JornadaDe for the data, fills Hechos and the
 * KPI texts, and keeps the result in _ultima. Exportar writes that cached result, so it does
 * nothing until one load has succeeded. The _armando flag stops a reload for each single property
 * change while several properties are set together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.PersonasPlantaService;

namespace PrivoRix.ViewModels;

/// <summary>
/// Jornada de cada persona: órdenes que trabajó, tareas marcadas, controles (con los rechazados) y los problemas que levantó,
/// en un día o en un período, con los totales. Trabaja sobre <see cref="PersonasPlantaService.JornadaDe"/>.
/// </summary>
public partial class JornadaViewModel : ViewModelBase
{
    public const string Pantalla = "Jornada de cada persona";
    // Pedida se consume al armar la pantalla.

    /// <summary>Persona pedida desde otra pantalla; se consume al armar esta.</summary>
    public static long? Pedida;

    /// <summary>
    /// Formats counts with the Chilean thousands separator, so 1234 shows as "1.234".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");

    /// <summary>Las personas de la planta, activos primero.</summary>
    public ObservableCollection<ComboItem> PersonasCombo { get; } = [];

    public JornadaViewModel()
    {
        // Setting PersonaSel below would otherwise start a load before the list is ready. The
        // single Cargar at the end replaces that load.
        _armando = true;
        // Active people come first, then names are sorted ignoring case. Inactive people are still
        // listed but marked.
        foreach (var o in FabricaService.Operarios(false).OrderBy(o => !o.Activo).ThenBy(o => o.Nombre, StringComparer.CurrentCultureIgnoreCase))
            PersonasCombo.Add(new ComboItem(o.Id, o.Nombre + (o.Activo ? "" : " (inactivo)")));
        // A requested person who is not in the list falls back to the first entry. With an empty
        // list the selection is null.
        PersonaSel = PersonasCombo.FirstOrDefault(p => p.Id == Pedida) ?? PersonasCombo.FirstOrDefault();
        // Cleared so that a later visit to this screen does not reopen the same person.
        Pedida = null;
        _armando = false;
        Cargar();
    }

    [ObservableProperty] private ComboItem? _personaSel;
    [ObservableProperty] private string _periodo = "hoy"; // hoy | ayer | semana | mes | rango
    [ObservableProperty] private DateTime? _desde = DateTime.Today, _hasta = DateTime.Today;
    public bool EsRango => Periodo == "rango";

    [ObservableProperty] private Bitmap? _foto;
    [ObservableProperty] private string _iniciales = "";
    public ObservableCollection<HechoRow> Hechos { get; } = [];
    [ObservableProperty] private bool _sinHechos;

    // KPIs del período
    [ObservableProperty] private string _kpiHoras = "—", _kpiRendimiento = "—", _kpiTareas = "0", _kpiOrdenes = "0",
        _kpiControles = "0", _kpiProblemas = "0";
    [ObservableProperty] private string _lectura = "";

    [ObservableProperty] private string _estado = "";

    // Mientras se arma la pantalla o el período, los cambios de fechas y persona no recargan.
    private bool _armando;

    [RelayCommand]
    private void ElegirPeriodo(string? p)
    {
        Periodo = p ?? "hoy";
    }

    /// <summary>
    /// Both dates are set under _armando so the date handlers do not load twice. Only this method
    /// loads, once. The ranges include today, so "semana" is seven days: today minus 6 through
    /// today. "rango" keeps the dates already chosen, and any unknown value means today.
    /// </summary>
    partial void OnPeriodoChanged(string value)
    {
        var hoy = DateTime.Today;
        _armando = true;
        (Desde, Hasta) = value switch
        {
            "ayer" => (hoy.AddDays(-1), hoy.AddDays(-1)),
            "semana" => (hoy.AddDays(-6), hoy),
            "mes" => (hoy.AddDays(-29), hoy),
            "rango" => (Desde, Hasta),
            _ => (hoy, hoy)
        };
        _armando = false;
        OnPropertyChanged(nameof(EsRango));
        Cargar();
    }

    partial void OnPersonaSelChanged(ComboItem? value)
    {
        if (!_armando) Cargar();
    }

    partial void OnDesdeChanged(DateTime? value)
    {
        if (!_armando) Cargar();
    }

    partial void OnHastaChanged(DateTime? value)
    {
        if (!_armando) Cargar();
    }

    private Jornada? _ultima;

    [RelayCommand]
    private void Cargar()
    {
        Hechos.Clear();
        if (PersonaSel is not ComboItem p) { SinHechos = true; Lectura = "Aún no hay personas en la planta (Recursos Humanos → «Trabaja en planta»)."; return; }
        try
        {
            // A missing end date means a single day. Reversed dates are swapped, so a 10-to-3
            // range loads 3 to 10.
            var d = Desde ?? DateTime.Today; var h = Hasta ?? d; if (h < d) (d, h) = (h, d);
            // Kept for Exportar so the export matches what is on screen without reading it again.
            var j = _ultima = JornadaDe(p.Id, d, h);
            // Foto de la persona.
            using (var c = Db.Open())
                Foto = PersonalPlanta.BitmapDe(p.Id, PersonalPlanta.FotosDeOperarios(c).GetValueOrDefault(p.Id));
            Iniciales = PersonalPlanta.Iniciales(p.Nombre);
            var multi = h.Date > d.Date; // en un rango de días, la fecha del lado de la hora se muestra
            foreach (var x in j.Hechos) Hechos.Add(new HechoRow { H = x, VariosDias = multi });
            SinHechos = Hechos.Count == 0;
            // Los KPI, con la misma cuenta que el Excel de abajo.
            KpiHoras = FabricaService.Duracion(j.Minutos);
            // Rendimiento is standard minutes over worked minutes. For example, 450 standard
            // minutes in 480 worked minutes gives 93.75, shown as "94 %". It shows "—" when either
            // value is zero, which avoids dividing by zero.
            KpiRendimiento = j.MinEstandar > 0 && j.Minutos > 0 ? $"{j.MinEstandar / j.Minutos * 100:0} %" : "—";
            KpiTareas = j.Tareas.ToString("#,##0", Cl);
            KpiOrdenes = j.Ordenes.ToString("#,##0", Cl);
            KpiControles = j.Rechazados > 0 ? $"{j.Controles} ({j.Rechazados} rechazados)" : j.Controles.ToString();
            KpiProblemas = j.Problemas.ToString();
            // Only the first word of the name is used in the sentence.
            var nom = p.Nombre.Split(' ')[0];
            Lectura = SinHechos
                ? $"{nom} no registró nada en " + (multi ? "esos días" : d.Date == DateTime.Today ? "el día de hoy" : "ese día") + "."
                : $"{nom} trabajó {FabricaService.Duracion(j.Minutos)} en {j.Ordenes} orden(es), marcó {j.Tareas} tarea(s) y anotó {j.Controles} control(es)" +
                  (j.MinEstandar > 0 && j.Minutos > 0
                      ? $"; lo que terminó debía tomar {FabricaService.Duracion(j.MinEstandar)} ({j.MinEstandar / j.Minutos * 100:0} % de rendimiento)."
                      : ".");
            Estado = "";
        }
        catch (Exception ex) { Estado = "No se pudo leer la jornada: " + ex.Message; Bitacora.Escribir(Pantalla, ex); }
    }

    // ---- Excel ----
    [RelayCommand]
    private void Exportar()
    {
        // Without a successful load there is nothing to write.
        if (_ultima is null || PersonaSel is null) return;
        try
        {
            var d = Desde ?? DateTime.Today; var h = Hasta ?? d; if (h < d) (d, h) = (h, d);
            // The end date is added to the file name only for multi-day ranges.
            var ruta = Carpetas.RutaLibre($"Jornada {PersonaSel.Nombre} {d:dd-MM-yyyy}" + (h.Date > d.Date ? $" al {h:dd-MM-yyyy}" : ""), ".xlsx");
            var hojas = new[]
            {
                new HojaXlsx("Jornada", ["Fecha y hora", "Qué", "Detalle", "Orden", "Etapa"],
                    _ultima.Hechos.Select(x => (IReadOnlyList<object?>)[x.Cuando.ToString("dd-MM-yyyy HH:mm"), x.Tipo, x.Texto, x.Numero is { } n ? $"N° {n}" : "", x.Etapa]).ToList()),
                new HojaXlsx("Totales", ["Persona", "Desde", "Hasta", "Horas trabajadas", "Rendimiento", "Tareas", "Órdenes", "Controles", "Rechazados", "Problemas avisados"],
                    [[PersonaSel.Nombre, d.ToString("dd-MM-yyyy"), h.ToString("dd-MM-yyyy"), Math.Round(_ultima.Minutos / 60, 2),
                      _ultima.MinEstandar > 0 && _ultima.Minutos > 0 ? (object?)Math.Round(_ultima.MinEstandar / _ultima.Minutos, 3) : null,
                      _ultima.Tareas, _ultima.Ordenes, _ultima.Controles, _ultima.Rechazados, _ultima.Problemas]])
            };
            Xlsx.GuardarLibro(ruta, hojas);
            Estado = $"Listo en {Carpetas.DescargasNombre}: {Path.GetFileName(ruta)}";
            OrdenesProduccionViewModel.AbrirArchivo(ruta);
        }
        catch (Exception ex) { Estado = "No se pudo exportar: " + ex.Message; Bitacora.Escribir("Jornada: Excel", ex); }
    }
}
