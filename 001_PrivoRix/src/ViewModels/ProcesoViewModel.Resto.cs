using System;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>What the process editor's pieces call but none of them had.</summary>
public partial class ProcesoViewModel
{
    /// <summary>A notice that is not an error.</summary>
    private void Aviso(string t) => Aviso(t, false);

    /// <summary>
    /// The editor side of the chosen route: one row per stage with its machine, its task tree and
    /// its quality controls (with the sensor that measures each one and how many products have a
    /// range of their own). With no route chosen the list is empty.
    /// </summary>
    private void CargarEditor()
    {
        PasosEdit.Clear();
        if (PerfilSel is not { Id: > 0 } pl) return;
        try
        {
            var pasos = EditorProcesoService.Pasos(pl.Id);
            var sensores = SensoresService.Lista()
                .Where(s => s.PuntoId is not null)
                .GroupBy(s => s.PuntoId!.Value)
                .ToDictionary(g => g.Key, g => g.First().Codigo);
            for (int i = 0; i < pasos.Count; i++)
            {
                var p = pasos[i];
                PasosEdit.Add(new PasoEditRow
                {
                    P = p,
                    Numero = i + 1,
                    EsPrimero = i == 0,
                    EsUltimo = i == pasos.Count - 1,
                    Tareas = p.Tareas.Select(t => new TareaEditRow { T = t }).ToList(),
                    Controles = p.Controles.Select(c => new ControlEditRow
                    {
                        C = c,
                        Sensor = sensores.GetValueOrDefault(c.Id) ?? "",
                        RangosPropios = CalidadService.RangosDe(c.Id).Count,
                    }).ToList(),
                    TiempoTxt = p.Etapa.MinEstandar > 0 ? p.Etapa.MinEstandar.ToString("0.##", InvComun.Cl) : "",
                });
            }
        }
        catch (Exception ex)
        {
            Aviso("No se pudo leer el camino: " + ex.Message, true);
            Bitacora.Escribir("Diagramas del proceso", ex);
        }
    }

    /// <summary>
    /// Moves a task (with its subtasks) to a stage: before <paramref name="antesDe"/> when given,
    /// at the end otherwise. A moved task is always a top-level task of its new stage. Returns the
    /// error, or null.
    /// </summary>
    private static string? MoverTareaA(long tareaId, long etapaId, long? antesDe)
    {
        if (antesDe == tareaId) return null;
        using var cn = Db.Open();
        var t = Db.Query(cn, "SELECT id FROM fabrica_tareas WHERE id = $i AND IFNULL(borrado,0) = 0", ("$i", tareaId)).FirstOrDefault();
        if (t is null) return "Esa tarea ya no existe.";
        var hermanas = Db.Query(cn, @"SELECT id FROM fabrica_tareas WHERE etapa_id = $e AND padre_id IS NULL AND IFNULL(borrado,0) = 0 AND id <> $i
                                       ORDER BY orden, id", ("$e", etapaId), ("$i", tareaId))
            .Select(r => Convert.ToInt64(r["id"])).ToList();
        var pos = antesDe is long a ? hermanas.IndexOf(a) : -1;
        if (pos < 0) hermanas.Add(tareaId); else hermanas.Insert(pos, tareaId);
        using var tx = cn.BeginTransaction();
        Db.Execute(cn, "UPDATE fabrica_tareas SET etapa_id = $e, padre_id = NULL, actualizado_en = datetime('now','localtime') WHERE id = $i",
            ("$e", etapaId), ("$i", tareaId));
        Db.Execute(cn, "UPDATE fabrica_tareas SET etapa_id = $e, actualizado_en = datetime('now','localtime') WHERE padre_id = $i",
            ("$e", etapaId), ("$i", tareaId));
        for (int k = 0; k < hermanas.Count; k++)
            Db.Execute(cn, "UPDATE fabrica_tareas SET orden = $o, actualizado_en = datetime('now','localtime') WHERE id = $i",
                ("$o", k + 1), ("$i", hermanas[k]));
        tx.Commit();
        return null;
    }

    // Copiados de ProcesoViewModel.CamposPaletas.cs (que queda fuera: sus campos repiten los de .cs y .Dibujo.cs).
    /// <summary>
    /// Every change to the pallet search text reloads the pieces, with no debounce.
    /// </summary>
    partial void OnBuscarPaletaChanged(string value) => CargarPiezas();
    partial void OnBuscarPiezaChanged(string value) => CargarPiezasInsumos();

    // Cambiar de paleta o de producto lo que se VE → redibujar (los datos son los de la paleta,
    // no cambian al usar estos dos combos).
    partial void OnPerfilSelChanged(ComboItem? value) { if (!_cargando) Dibujar(); }
    /// <summary>
    /// Changing the selected product only redraws: the loaded pallet data stays as it is, so
    /// nothing is reloaded here.
    /// </summary>
    partial void OnProductoSelChanged(ComboItem? value) { if (!_cargando) Dibujar(); }
    /// <summary>
    /// While _cargando is set, the date pickers can change without redrawing, so a load does
    /// not trigger a redraw for each property it fills.
    /// </summary>
    partial void OnDesdeChanged(DateTime? value) { if (!_cargando) Dibujar(); }
    partial void OnHastaChanged(DateTime? value) { if (!_cargando) Dibujar(); }

    /// <summary>
    /// Viendo, EditorVisible and SinCaminoVisible are raised by name, so a rename of those
    /// properties needs the strings here changed too.
    /// </summary>
    partial void OnEditandoChanged(bool value)
    {
        OnPropertyChanged("Viendo");
        OnPropertyChanged("EditorVisible");
        OnPropertyChanged("SinCaminoVisible");
    }

    /// <summary>
    /// HaySensorControl is read from SensorControlTxt, so the view needs to hear about it
    /// whenever the sensor message changes.
    /// </summary>
    partial void OnSensorControlTxtChanged(string value) => OnPropertyChanged(nameof(HaySensorControl));
    partial void OnEditandoArbolChanged(bool value) => OnPropertyChanged(nameof(ViendoArbol));
    /// <summary>
    /// The unit is only overwritten when the chosen supply has a known unit in _unidades; with
    /// a null choice or an unknown supply, the unit that was already typed stays.
    /// </summary>
    partial void OnIngredienteElegidoChanged(ComboItem? value)
    {
        // Sugerir la unidad conocida del insumo elegido.
        if (value != null && _unidades.TryGetValue(value.Id, out var uSug))
            IngredienteUnidad = uSug;
    }
}
