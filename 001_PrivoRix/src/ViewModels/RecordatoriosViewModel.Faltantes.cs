using System;
using System.Collections.Generic;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Miembro que sus llamadores (la pantalla y los tableros) usan y no estaba en ninguna pieza.
public partial class RecordatoriosViewModel
{
    /// <summary>Lee de la base lo que muestra la pantalla: las tareas con las del plan (programa de
    /// cuadrillas y tareas del personal), las listas propias, las obras y las listas del plan; y la rearma.</summary>
    public void Cargar()
    {
        try
        {
            using var cn = Db.Open();
            _todos = TerrenoService.PlanCompleto();
            _listas = RecordatoriosService.Listas();
            var obras = TerrenoService.Obras(cn, soloVigentes: true);
            _obras = obras.ToDictionary(o => o.Id, o => o.Codigo.Length > 0 ? o.Codigo + " · " + o.Nombre : o.Nombre);

            // El filtro por obra: se conserva la elegida si sigue.
            _armandoFiltro = true;
            long antes = ObraFiltro?.Id ?? 0;
            ObrasFiltro = new List<ComboItem> { new(0, "(Todas las obras)") }
                .Concat(_obras.OrderBy(o => o.Value).Select(o => new ComboItem(o.Key, o.Value))).ToList();
            OnPropertyChanged(nameof(ObrasFiltro));
            ObraFiltro = ObrasFiltro.FirstOrDefault(o => o.Id == antes) ?? ObrasFiltro[0];
            _armandoFiltro = false;

            int Pendientes(Func<RecordatoriosService.Recordatorio, bool> f) => _todos.Count(r => r.PadreId is null && !r.Terminado && f(r));

            MisListas.Clear();
            foreach (var l in _listas)
                MisListas.Add(new FilaLista
                {
                    Id = l.Id, Clave = "L" + l.Id, Nombre = l.Nombre,
                    Color = ColorWidget.Buscar(l.Color) ?? ColorWidget.Todos[1],
                    Cuenta = Pendientes(r => r.ListaId == l.Id && !TerrenoService.EsTipoDelPlan(r.Tipo)),
                });

            // Una lista por obra vigente que tiene algo: tareas o partidas.
            ListasObras.Clear();
            foreach (var o in obras.Where(o => _todos.Any(r => r.ObraId == o.Id) || RecordatoriosService.PartidasDeObra(cn, o.Id).Count > 0))
                ListasObras.Add(new FilaLista
                {
                    Id = o.Id, Clave = "O" + o.Id, Nombre = _obras[o.Id], EsObra = true,
                    Color = ColorWidget.Buscar("gris"), Cuenta = Pendientes(r => r.ObraId == o.Id),
                });

            // Las listas del plan: las sin asignar y las mías siempre; el programa y las tareas del personal si hay.
            ListasPlan.Clear();
            foreach (var (clave, nombre, tipo, color) in new[]
                     {
                         ("PLAN-N", "Sin asignar", SinAsignar, "gris"), ("PLAN-M", "Solo mías", SoloMias, "violeta"),
                         ("PLAN-P", "Programa de cuadrillas", TerrenoService.PlanPrograma, "turquesa"),
                         ("PLAN-T", "Tareas del personal", TerrenoService.PlanTareaPersonal, "ambar"),
                     })
            {
                if (TerrenoService.EsTipoDelPlan(tipo) && !_todos.Any(r => r.Tipo == tipo)) continue;
                ListasPlan.Add(new FilaLista
                {
                    Clave = clave, Nombre = nombre, TipoPlan = tipo, Color = ColorWidget.Buscar(color),
                    Cuenta = Pendientes(r => EsDeLista(r, tipo)),
                });
            }
            OnPropertyChanged(nameof(HayPlan));
            OnPropertyChanged(nameof(HayObras));
            // La lista elegida pudo desaparecer (se borró): se vuelve a «Hoy».
            if (!Fichas.Any(f => f.Clave == Elegida) && !TodasLasListas.Any(l => l.Clave == Elegida)) Elegida = "hoy";
        }
        catch (Exception ex) { Aviso = "No se pudo cargar: " + ex.Message; AvisoEsError = true; }
        Armar();
    }

    /// <summary>El color de una tarea: el de su lista; las del plan y las que no tienen lista, el de su clase.</summary>
    private ColorWidget ColorDe(RecordatoriosService.Recordatorio r)
        => r.Tipo == TerrenoService.PlanPrograma ? ColorWidget.Buscar("turquesa")
         : r.Tipo == TerrenoService.PlanTareaPersonal ? ColorWidget.Buscar("ambar")
         : _listas.FirstOrDefault(l => l.Id == r.ListaId) is { } l ? ColorWidget.Buscar(l.Color) ?? ColorWidget.Todos[1]
         : ColorWidget.Todos[1];

    /// <summary>La fila de una tarea con sus subtareas (las de su padre en <c>_todos</c>), en el color
    /// dado y con su origen (cuadrilla, responsable) y su obra.</summary>
    private ItemRecordatorio Item(RecordatoriosService.Recordatorio r, ColorWidget color, string origen)
    {
        var it = new ItemRecordatorio
        {
            Vm = this, Id = r.Id, Color = color, Origen = origen,
            Obra = r.ObraId is { } o && _obras.TryGetValue(o, out var nom) ? nom : "",
            EsEvento = r.EsEvento, Privada = r.Privada,
            Titulo = r.Titulo, Notas = r.Notas, Fecha = r.Fecha, Prioridad = r.Prioridad,
            Marcado = r.Marcado, Terminado = r.Terminado, Avance = r.Avance,
        };
        foreach (var s in _todos.Where(x => x.PadreId == r.Id).OrderBy(x => x.Orden).ThenBy(x => x.Id))
            it.Subtareas.Add(new ItemRecordatorio
            {
                Vm = this, Id = s.Id, EsSubtarea = true, Color = color,
                Titulo = s.Titulo, Notas = s.Notas, Fecha = s.Fecha, Prioridad = s.Prioridad,
                Marcado = s.Marcado, Terminado = s.Terminado, Avance = s.Avance, Armando = false,
            });
        // Ya armada: de aquí en adelante lo que se cambie se guarda.
        it.Armando = false;
        return it;
    }
}
