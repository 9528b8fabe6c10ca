using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class TablerosViewModel : ViewModelBase
{
    public TablerosViewModel ComoProgramaDeTrabajo()
    {
        SoloPlan = true;
        var dia = Tableros.FirstOrDefault(t => t.Def.Clave == "obras")?.Def;
        if (dia != null) Elegido = dia;
        Modo = 1;                       // el calendario
        Escala = "semana";
        // El plan de semana se programa por cuadrilla.
        AgruparPor("cuadrilla");
        return this;
    }

    /// <summary>
    /// Copia la semana del control en curso a la siguiente (API REVISION-004).
    /// Envía el lunes de la semana del ancla y, si hubo copia, el calendario pasa a la
    /// semana siguiente.
    /// </summary>
    [RelayCommand]
    private void CopiarSemana()
    {
        if (!PuedeEditarPlan) { Avisar("No tienes permiso para programar actividades.", true); return; }
        // Monday-based offset: DayOfWeek counts from Sunday = 0, so Monday gives 0 and Sunday
        // gives 6. A Wednesday anchor gives (3+6)%7 = 3, going back three days to Monday.
        var offset = ((int)Ancla.DayOfWeek + 6) % 7;
        var domingo = Ancla.Date.AddDays(-offset);
        int copiadas;
        try { copiadas = TerrenoService.CopiarSemanaPrograma(domingo); }
        catch (Exception e) { Avisar("No se pudo copiar la semana: " + e.Message, true); return; }
        // Zero is not an error: there was nothing to copy, or the copy was already done, so the
        // calendar stays on the current week.
        if (copiadas == 0)
        {
            Avisar("No había actividades de cuadrilla que copiar (o ya estaban copiadas).", false);
            return;
        }
        // Jump to the week that just received the copies, so the new activities are on screen;
        // this happens only when something was copied.
        Ancla = domingo.AddDays(7);
        ArmarCalendario();
        Avisar(copiadas == 1
            ? "1 actividad copiada a la semana siguiente."
            : $"{copiadas} actividades copiadas a la semana siguiente.", false);
    }

    private ColorWidget ColorDeObra(long obraId)
    {
        // CalObras arranca con «Todas»: la primera obra toma el primer color de la paleta.
        int i = CalObras.FindIndex(o => o.Id == obraId);
        // Index 0 is «Todas» and an unknown id gives -1; both map to palette slot 0. The index
        // wraps around, so with 8 colours the ninth project reuses the first.
        string hex = _paletaObras[Math.Max(i - 1, 0) % _paletaObras.Length];
        return ColorWidget.Buscar(hex) ?? ColorWidget.Todos[1];
    }

    public System.Collections.ObjectModel.ObservableCollection<OpcionObraColor> LeyendaObras { get; } = new();
    public bool HayLeyenda => LeyendaObras.Count > 0;

    private void ArmarLeyenda(IEnumerable<TarjetaTablero> delPeriodo)
    {
        LeyendaObras.Clear();
        // Only planned activities tied to a project feed the legend, and each project appears
        // once.
        foreach (var id in delPeriodo.Where(t => t.Tipo == "PROGRAMA" && t.ObraId is > 0).Select(t => t.ObraId!.Value).Distinct())
        {
            var o = CalObras.FirstOrDefault(x => x.Id == id);
            if (o != null) LeyendaObras.Add(new OpcionObraColor(o.Id, o.Nombre, ColorDeObra(id)));
        }
        OnPropertyChanged(nameof(HayLeyenda));
    }

    /// <summary>Clic en un ítem de la leyenda: filtra el calendario a esa obra;
    /// clic en el ítem activo regresa a «Todas».</summary>
    public void FiltrarPorObra(OpcionObraColor o)
    {
        // Clicking the active project again, or a project no longer listed, falls back to «Todas».
        CalObra = CalObra?.Id == o.Id ? CalObras[0] : CalObras.FirstOrDefault(x => x.Id == o.Id) ?? CalObras[0];
    }

    /// <summary>
    /// Marca hecha o reabre la actividad abierta (API REVISION-003): si el servidor
    /// responde con error, no se cierra.
    /// </summary>
    [RelayCommand]
    private void AlternarHecha()
    {
        if (_evId is not { } id) return;
        if (!PuedeEditarPlan) { EvError = "No tienes permiso para cambiar el programa."; return; }
        // The request asks for the opposite of the current state; on an error the activity stays
        // open and shows the message.
        var (ok, error) = TerrenoService.CerrarEnPlan(id, !EvHecha);
        if (error != null) { EvError = error; return; }
        // Read before the calendar is rebuilt, since the notice depends on the state before the
        // toggle.
        var reabrir = EvHecha;
        EvAbierto = false;
        ArmarCalendario();
        _recordatorios?.Cargar();
        Avisar(reabrir ? "«" + EvTitulo + "» volvió a pendiente."
            : ok ? "«" + EvTitulo + "» quedó hecha: el avance de la obra quedó marcado."
            : "«" + EvTitulo + "» quedó hecha.", false);
    }
}
