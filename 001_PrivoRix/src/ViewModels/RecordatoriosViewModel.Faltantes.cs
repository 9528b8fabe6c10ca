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
}
