using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Las operaciones del editor del proceso: los caminos y sus etapas, la máquina, las
/// tareas y los controles de calidad de cada etapa, y las recetas de sus productos.
/// Cada cambio que se guarda queda apuntado en la bitácora de la planta.
/// </summary>
public static class EditorProcesoService
{
    /// <summary>
    /// Apunta en la bitácora de la planta un cambio de receta, con el nombre del producto
    /// y el del insumo. Un error al apuntar se registra y no corta la operación.
    /// </summary>
    private static void AnotarReceta(string accion, long productoId, long insumoId, string detalle)
    {
        // The audit write runs after the change has been saved. Swallowing its errors keeps a
        // logging failure from reporting a saved change as failed.
        try
        {
            using var cn = Db.Open();
            // A product deleted in the meantime logs with an empty name rather than throwing.
            var producto = Db.Scalar<string>(cn, "SELECT nombre FROM productos WHERE id = $p", ("$p", productoId)) ?? "";
            var insumo = Db.Scalar<string>(cn, "SELECT nombre FROM productos WHERE id = $p", ("$p", insumoId)) ?? "";
            BitacoraPlanta.Anotar(accion, "Receta", producto, insumo + (detalle.Length > 0 ? " · " + detalle : ""));
        }
        catch (Exception ex) { Bitacora.Escribir("Bitácora de la planta", ex); }
    }

    /// <summary>
    /// Apunta en la bitácora de la planta un cambio del proceso, con el nombre del camino
    /// (si se indica) y el de la etapa. Un error al apuntar se registra y no corta la operación.
    /// </summary>
    private static void AnotarCamino(string accion, long? perfilId, long etapaId, string detalle)
    {
        try
        {
            using var cn = Db.Open();
            // Time and control changes pass no route, and the route name is then left empty.
            var camino = perfilId is { } p
                ? Db.Scalar<string>(cn, "SELECT nombre FROM fabrica_perfiles WHERE id = $p", ("$p", p)) ?? ""
                : "";
            var etapa = Db.Scalar<string>(cn, "SELECT nombre FROM fabrica_etapas WHERE id = $e", ("$e", etapaId)) ?? "";
            BitacoraPlanta.Anotar(accion, "Proceso", camino,
                $"{etapa}{(detalle.Length > 0 ? " · " + detalle : "")}");
        }
        catch (Exception ex) { Bitacora.Escribir("Bitácora de la planta", ex); }
    }
    /// <summary>Los pasos de un camino cargados para editar: la etapa, su máquina
    /// asignada, el árbol de sus tareas y sus controles de calidad.</summary>
    public sealed record Paso(FabricaService.Etapa Etapa, IndustriaService.Centro? Centro,
        IReadOnlyList<PerfilesFabricaService.Tarea> Tareas, IReadOnlyList<CalidadService.Punto> Controles);
    /// <summary>
    /// Returns an empty list when the route does not exist. Stages in the route that are missing
    /// from the stage list are skipped rather than failing.
    /// </summary>
    public static List<Paso> Pasos(long perfilId)
    {
        using var cn = Db.Open();
        var p = PerfilesFabricaService.Perfiles(cn, soloActivos: false).FirstOrDefault(x => x.Id == perfilId);
        if (p == null) return new List<Paso>();
        var etapas = FabricaService.Etapas(cn, soloActivas: true).ToDictionary(e => e.Id);
        var centros = IndustriaService.Centros(cn, soloActivos: true).ToDictionary(c => c.Id);
        var deEtapa = IndustriaService.CentroDeEtapas(cn);   // un viaje, no uno por etapa
        var tareas = PerfilesFabricaService.Tareas(cn, soloActivas: true);
        var puntos = CalidadService.Puntos(cn, soloActivos: false);
        // The lookups are done once and filtered per stage, so loading makes a fixed number of
        // queries however many stages the route has. A stage with no machine, or whose machine is
        // missing, gets null.
        return p.EtapaIds.Where(etapas.ContainsKey).Select(id => new Paso(etapas[id],
            deEtapa.TryGetValue(id, out var c) && centros.TryGetValue(c, out var cc) ? cc : null,
            PerfilesFabricaService.EnArbol(tareas.Where(t => t.EtapaId == id)),
            puntos.Where(x => x.EtapaId == id).ToList())).ToList();
    }

    /// <summary>El camino que el editor lee y escribe, o el error si ya no existe.</summary>
    private static (PerfilesFabricaService.Perfil? perfil, string? error) Perfil(long perfilId)
    {
        var perfil = PerfilesFabricaService.Perfiles().FirstOrDefault(x => x.Id == perfilId);
        return perfil != null ? (perfil, null) : (null, "Ese camino ya no existe.");
    }
    private static string? GuardarCamino(PerfilesFabricaService.Perfil p, IReadOnlyList<long> etapas)
        => PerfilesFabricaService.GuardarPerfil(p.Id, p.Nombre, p.Color, p.Activo, etapas).error;

    /// <summary>Un camino desde cero: se le da un nombre y nace con una etapa, la que
    /// se eligió o una nueva escrita en el mismo cuadro. El color se toma de los que
    /// usan las etapas.</summary>
    public static (long id, string? error) CrearCamino(string nombre, long? etapaId, string? nuevaEtapa)
    {
        nombre = (nombre ?? "").Trim();
        // Names shorter than two characters after trimming are refused.
        if (nombre.Length < 2) return (0, "Ponle un nombre al camino (por ejemplo «Pan del día» o «Muebles en melamina»).");
        var primera = EtapaParaInsertar(etapaId, nuevaEtapa ?? "");
        if (primera.error != null) return (0, primera.error);
        // The colour comes from the name's hash modulo the palette size, so it always falls inside
        // the 10 entries.
        var color = ColoresEtapa[Math.Abs(nombre.GetHashCode()) % ColoresEtapa.Length];
        return PerfilesFabricaService.GuardarPerfil(null, nombre, color, true, new[] { primera.id });
    }

    /// <summary>Resuelve la etapa que se va a meter: una que ya existe, o una nueva
    /// —que entonces se crea en el tablero—.</summary>
    private static (long id, string? error) EtapaParaInsertar(long? etapaId, string nuevaEtapa)
    {
        // A positive id is trusted as an existing stage and is not looked up here. Zero, negative
        // or null falls through to the typed name.
        if (etapaId is > 0) return (etapaId.Value, null);
        var nombre = (nuevaEtapa ?? "").Trim();
        if (nombre.Length < 2) return (0, "Elige una etapa que ya existe o escribe el nombre de la nueva.");
        using (var cn0 = Db.Open())
        {
            // Si ya está en el tablero, se usa esa; no se crea una duplicada.
            if (Db.Scalar<long?>(cn0, "SELECT id FROM fabrica_etapas WHERE lower(nombre) = lower($n)",
                    ("$n", nombre)) is { } enTablero)
                return (enTablero, null);
        }
        // A new stage picks its colour by cycling the palette on the current stage count. With 10
        // colours, the 11th stage gets the first colour again.
        var nueva = FabricaService.GuardarEtapa(null, nombre,
            ColoresEtapa[FabricaService.Etapas().Count % ColoresEtapa.Length],
            true, "", default, default);
        // GuardarEtapa returns an error text or null. On null, the new id is looked up by name
        // afterwards.
        if (nueva != null) return (0, nueva);
        using var cn = Db.Open();
        return (Db.Scalar<long>(cn, "SELECT id FROM fabrica_etapas WHERE lower(nombre) = lower($n)",
            ("$n", nombre))!, null);
    }

    /// <summary>Inserta una etapa en el camino en el lugar indicado. Si la etapa es nueva,
    /// se crea en el tablero y entra en el camino. El cambio queda en la bitácora.</summary>
    public static (long id, string? error) InsertarEtapa(long perfilId, int indice, long? etapaId, string nuevaEtapa = "")
    {
        var r = InsertarEtapaSinAnotar(perfilId, indice, etapaId, nuevaEtapa);
        if (r.error == null)
            AnotarCamino("Agregó una etapa al camino", perfilId, r.id, $"en el lugar {indice + 1}");
        return r;
    }

    private static (long id, string? error) InsertarEtapaSinAnotar(long perfilId, int indice, long? etapaId, string nuevaEtapa = "")
    {
        var (perfil, error) = Perfil(perfilId);
        if (perfil == null) return (0, error);
        var primera = EtapaParaInsertar(etapaId, nuevaEtapa ?? "");
        if (primera.error != null) return (0, primera.error);
        // A stage appears at most once per route. An existing stage that is already in the route
        // is refused before anything is saved.
        if (perfil.EtapaIds.Contains(primera.id)) return (0, "Esa etapa ya está en este camino.");
        var etapas = perfil.EtapaIds.ToList();
        // The index is clamped, so an out-of-range index puts the stage at the start or the end
        // instead of throwing.
        etapas.Insert(Math.Clamp(indice, 0, etapas.Count), primera.id);
        var err = GuardarCamino(perfil, etapas);
        return err != null ? (0, err) : (primera.id, null);
    }

    /// <summary>Quita una etapa del camino. No deja un camino vacío: por lo menos una
    /// etapa se queda.</summary>
    public static string? QuitarEtapa(long perfilId, long etapaId)
    {
        var err = QuitarEtapaSinAnotar(perfilId, etapaId);
        if (err == null) AnotarCamino("Sacó una etapa del camino", perfilId, etapaId, "");
        return err;
    }

    private static string? QuitarEtapaSinAnotar(long perfilId, long etapaId)
    {
        var (perfil, error) = Perfil(perfilId);
        if (perfil == null) return error;
        // The route must keep at least one stage, so removal is refused when only one is left.
        // Removing a stage that is not in the route saves the same list again.
        if (perfil.EtapaIds.Count <= 1)
            return "Un camino necesita al menos una etapa: agrega otra antes de quitar esta.";
        return GuardarCamino(perfil, perfil.EtapaIds.Where(x => x != etapaId).ToList());
    }

    /// <summary>Mueve una etapa un lugar arriba (<c>-1</c>) o abajo (<c>+1</c>) en el camino.</summary>
    public static string? MoverEtapa(long perfilId, long etapaId, int direccion)
    {
        var (perfil, error) = Perfil(perfilId);
        if (perfil == null) return error;
        var etapas = perfil.EtapaIds.ToList();
        var i = etapas.IndexOf(etapaId);
        // Only the sign of the direction counts, so any positive value moves one step down and any
        // negative value moves one step up. Zero gives dest == i and just saves the same order.
        var dest = i + Math.Sign(direccion);
        // A stage that is missing, or a move past either end, is silently ignored and returns no
        // error.
        if (i < 0 || dest < 0 || dest >= etapas.Count) return null;
        (etapas[i], etapas[dest]) = (etapas[dest], etapas[i]);
        return GuardarCamino(perfil, etapas);
    }

    /// <summary>Cuántos insumos pide el camino: cada insumo cuenta una vez aunque lo
    /// usen varios productos, y solo de los productos que ya tienen receta.</summary>
    public static string Materiales(SqliteConnection cn, long perfilId)
    {
        var productos = PerfilesFabricaService.ProductosDe(perfilId);
        if (productos.Count == 0) return "Asigna sus productos para saber qué entra";
        var insumos = new HashSet<long>();
        var conReceta = 0;
        foreach (var pp in productos)
        {
            // Products without an active recipe are skipped and not counted. An insumo used by
            // several products is counted once through the set.
            if (ProduccionService.RecetaActiva(cn, pp.ProductoId) is not { } receta) continue;
            conReceta++;
            foreach (var i in ProduccionService.Insumos(cn, receta)) insumos.Add(i.InsumoId);
        }
        // Products exist but none has a recipe, so this is worded differently from having no
        // products at all.
        if (conReceta == 0) return "Sus productos todavía no tienen receta";
        return $"{insumos.Count} {(insumos.Count == 1 ? "insumo" : "insumos")} según la receta de {conReceta} {(conReceta == 1 ? "producto" : "productos")}";
    }

    /// <summary>Mueve una etapa arrastrándola: el hueco es ANTES de la etapa con ese
    /// índice, contando desde 0; el hueco igual al conteo es el del fondo.</summary>
    public static string? MoverEtapaA(long perfilId, long etapaId, int hueco)
    {
        var error = MoverEtapaASinAnotar(perfilId, etapaId, hueco);
        if (error == null) AnotarCamino("Cambió de lugar una etapa", perfilId, etapaId, $"al lugar {hueco + 1}");
        return error;
    }

    private static string? MoverEtapaASinAnotar(long perfilId, long etapaId, int hueco)
    {
        var (perfil, error) = Perfil(perfilId);
        if (perfil == null) return error;
        var etapas = perfil.EtapaIds.ToList();
        var i = etapas.IndexOf(etapaId);
        if (i < 0) return "Esa etapa ya no está en este camino.";
        // Gaps run from 0 to Count inclusive. Count is the slot after the last stage, so a drop
        // past either end lands at the top or the bottom.
        hueco = Math.Clamp(hueco, 0, etapas.Count);
        // Gap i is just before the stage and gap i+1 is just after it, so both leave the order
        // unchanged and nothing is saved or logged.
        if (hueco == i || hueco == i + 1) return null;   // ya está en ese hueco
        etapas.RemoveAt(i);
        // Removing the stage first shifts every later index down by one, so a gap after the old
        // position is reduced by one. For example, moving index 1 of [A,B,C,D] to gap 4 removes B
        // to give [A,C,D], then inserts at 3 to give [A,C,D,B].
        etapas.Insert(hueco > i ? hueco - 1 : hueco, etapaId);
        return GuardarCamino(perfil, etapas);
    }

    /// <summary>Mueve un control de calidad a otra etapa. Si el control todavía no tiene
    /// ninguna inspección se mueve tal cual. Si ya tiene, se crea una copia en la etapa de
    /// destino, los peligros y sensores pasan a la copia y el original se inactiva, así
    /// su historial no se borra.</summary>
    public static string? MoverControlA(long puntoId, long etapaDestino)
    {
        var punto = CalidadService.Puntos(soloActivos: true).FirstOrDefault(x => x.Id == puntoId);
        if (punto == null) return "Ese control ya no existe.";
        // Moving a control onto its own stage is a no-op with no error.
        if (punto.EtapaId == etapaDestino) return null;
        long inspecciones;
        using (var cn0 = Db.Open())
            inspecciones = Db.Scalar<long>(cn0, "SELECT COUNT(*) FROM fabrica_inspecciones WHERE punto_id = $p",
                ("$p", puntoId));
        // A control with no inspections keeps its id and only changes stage. Only one with history
        // gets a copy, so past inspections stay on the stage where they were taken.
        if (inspecciones == 0)
            return CalidadService.GuardarPunto(puntoId, etapaDestino, punto.Nombre, punto.Tipo,
                punto.Unidad, punto.Minimo, punto.Maximo, true);   // sin historial se mueve tal cual
        var error = CalidadService.GuardarPunto(null, etapaDestino, punto.Nombre, punto.Tipo,
            punto.Unidad, punto.Minimo, punto.Maximo, true);
        if (error != null) return error;
        using var cn = Db.Open();
        // This picks up the copy's id by stage and name, taking the highest because an inactive
        // older control can share that name at the destination stage.
        var nuevo = Db.Scalar<long>(cn, "SELECT MAX(id) FROM fabrica_calidad_puntos WHERE etapa_id = $e AND nombre = $n",
            ("$e", etapaDestino), ("$n", punto.Nombre));
        // The hazard and sensor moves and the deactivation commit together. A failure before
        // Commit leaves the original still active and still owning its hazards and sensors.
        using var tx = cn.BeginTransaction();
        // Los peligros que colgaban del original se quedan con la copia.
        Db.Execute(cn, "UPDATE fabrica_haccp_peligros SET punto_id = $n WHERE punto_id = $p",
            ("$n", nuevo), ("$p", puntoId));
        // Igual el sensor: sin esto seguiría apuntando al control que se inactiva.
        Db.Execute(cn, @"UPDATE fabrica_sensores SET punto_id = $n, updated_at = datetime('now','localtime')
                         WHERE punto_id = $p", ("$n", nuevo), ("$p", puntoId));
        // The original is deactivated rather than deleted, so inspections recorded against its id
        // keep pointing at a row that exists.
        Db.Execute(cn, "UPDATE fabrica_calidad_puntos SET activo = 0, updated_at = datetime('now','localtime') WHERE id = $p",
            ("$p", puntoId));
        tx.Commit();
        return null;
    }

    /// <summary>Pasa un insumo de una receta a otra: lo agrega en la de destino con su
    /// cantidad y unidad y lo quita de la de origen. La receta de origen no puede
    /// quedar vacía.</summary>
    public static string? PasarIngrediente(long desdeProducto, long haciaProducto, long insumoId)
    {
        // Moving an ingredient onto its own recipe does nothing and reports no error.
        if (desdeProducto == haciaProducto) return null;
        var ingredientes = Ingredientes(desdeProducto);
        var ing = ingredientes.FirstOrDefault(i => i.InsumoId == insumoId);
        if (ing == null) return "Ese ingrediente ya no está en esa receta.";
        // This checks the source's current list. A single-ingredient source is refused here before
        // anything is written to the destination.
        if (ingredientes.Count <= 1)
            return "La receta de origen quedaría sin ingredientes: agrégale otro antes de sacar este.";
        // Primero se agrega a la de destino (lo que puede fallar: ya lo tiene, otra
        // unidad sin conversión) y SOLO si entra se quita de la de origen. Al revés,
        // un error a mitad dejaba el ingrediente en NINGUNA receta.
        var errorAgregar = AgregarIngrediente(haciaProducto, insumoId, ing.Cantidad, ing.Unidad);
        if (errorAgregar != null) return errorAgregar;
        return QuitarIngrediente(desdeProducto, insumoId);
    }

    /// <summary>Cambia los minutos por unidad de la etapa y, si se indica, su preparación;
    /// <c>preparacion</c> en null la deja como está.</summary>
    public static string? GuardarTiempo(long etapaId, double minutos, double? preparacion = null)
    {
        var error = GuardarTiempoSinAnotar(etapaId, minutos, preparacion);
        if (error == null)
            AnotarCamino("Cambió el tiempo de una etapa", null, etapaId,
                $"{minutos.ToString("0.##", Inv)} min por unidad"
                + (preparacion is { } pr ? $", preparación {pr.ToString("0.##", Inv)} min" : ""));
        return error;
    }

    private static string? GuardarTiempoSinAnotar(long etapaId, double minutos, double? preparacion = null)
    {
        // A null preparation compares false, so only a negative value given explicitly is refused.
        if (minutos < 0 || preparacion < 0) return "El tiempo no puede ser negativo.";
        var e = FabricaService.Etapas().FirstOrDefault(x => x.Id == etapaId);
        if (e == null) return "Esa etapa ya no existe.";
        // Every other field of the stage is passed back unchanged, because GuardarEtapa writes the
        // whole row.
        return FabricaService.GuardarEtapa(e.Id, e.Nombre, e.Color, e.Activo, e.IconoElegido,
            minutos, preparacion ?? e.MinPreparacion);
    }

    /// <summary>Cambia el nombre de una etapa. El color, el ícono y los tiempos se quedan
    /// como están.</summary>
    public static string? Renombrar(long etapaId, string nombre)
    {
        var e = FabricaService.Etapas().FirstOrDefault(x => x.Id == etapaId);
        if (e == null) return "Esa etapa ya no existe.";
        // The name is only trimmed here. Any length check is left to GuardarEtapa.
        return FabricaService.GuardarEtapa(e.Id, (nombre ?? "").Trim(), e.Color, e.Activo, e.IconoElegido,
            e.MinEstandar, e.MinPreparacion);
    }

    /// <summary>La máquina de la etapa: un centro que ya existe (<c>centroId</c>), o uno
    /// por el nombre escrito. Escribir una máquina que ya existe —sin mirar mayúsculas—
    /// usa esa; si no, la crea. Sin centro ni nombre, quita la máquina.</summary>
    public static (long centroId, string? error) AsignarMaquina(long etapaId, long? centroId,
        string nuevaMaquina = "", string tipo = "MAQUINA")
    {
        // Without a positive id, the typed name decides. An empty name clears the machine, and the
        // returned id is then 0.
        if (centroId is not > 0)
        {
            var nombre = (nuevaMaquina ?? "").Trim();
            if (nombre.Length == 0) return (0, IndustriaService.AsignarCentro(etapaId, null));
            // Lookup is case-insensitive, so a typed existing machine is reused instead of
            // duplicated.
            using (var cn0 = Db.Open())
                centroId = Db.Scalar<long?>(cn0, "SELECT id FROM fabrica_centros WHERE lower(nombre) = lower($n)",
                    ("$n", nombre));
            if (centroId == null)
            {
                var nuevo = IndustriaService.GuardarCentro(null, nombre, tipo, 8, 5, 0,
                    ColoresEtapa[Math.Abs(nombre.GetHashCode()) % ColoresEtapa.Length], true);
                if (nuevo.error != null) return (0, nuevo.error);
                centroId = nuevo.id;
            }
        }
        var e = IndustriaService.AsignarCentro(etapaId, centroId);
        return e != null ? (0, e) : (centroId.Value, null);
    }

    /// <summary>Una tarea de la etapa («Porcionar masa»). <c>padreId</c> la cuelga bajo
    /// un grupo («Preparación de moldes»).</summary>
    public static (long id, string? error) AgregarTarea(long etapaId, string nombre,
        double minutos = 0, long? padreId = null)
        => PerfilesFabricaService.GuardarTareaId(null, etapaId, padreId, nombre, minutos, true);

    /// <summary>Quita una tarea del paso.</summary>
    public static string? QuitarTarea(long tareaId) => PerfilesFabricaService.EliminarTarea(tareaId).error;

    /// <summary>Agrega un control de calidad a la etapa, de medida (con mínimo y máximo)
    /// o de sí/no, y lo apunta en la bitácora.</summary>
    public static string? AgregarControl(long etapaId, string nombre, bool esMedida,
        string unidad, double? minimo, double? maximo)
    {
        var error = AgregarControlSinAnotar(etapaId, nombre, esMedida, unidad, minimo, maximo);
        if (error == null)
            AnotarCamino("Agregó un control de calidad", null, etapaId,
                nombre + (esMedida ? $" ({minimo?.ToString(Inv)} a {maximo?.ToString(Inv)} {unidad})" : " (sí/no)"));
        return error;
    }

    private static string? AgregarControlSinAnotar(long etapaId, string nombre, bool esMedida,
        string unidad, double? minimo, double? maximo)
    {
        // The order check runs only when both limits are given. A measure with one open end is
        // accepted.
        if (esMedida && minimo is { } lo && maximo is { } hi && lo > hi)
            return "El mínimo no puede ser mayor que el máximo.";
        // Yes/no controls always store null limits, whatever values were passed.
        return CalidadService.GuardarPunto(null, etapaId, nombre,
            esMedida ? "MEDIDA" : "SI_NO",
            unidad, esMedida ? minimo : null, esMedida ? maximo : null, true);
    }

    /// <summary>Quita un control de calidad de la etapa y lo apunta en la bitácora.</summary>
    public static string? QuitarControl(long puntoId)
    {
        var error = QuitarControlSinAnotar(puntoId);
        // The log entry gives only the id, because the control no longer has a name available once
        // it is removed.
        if (error == null) BitacoraPlanta.Anotar("Quitó un control de calidad", "Proceso", "", "control id " + puntoId);
        return error;
    }

    private static string? QuitarControlSinAnotar(long puntoId)
        => CalidadService.EliminarPunto(puntoId).error;

    /// <summary>Cambia el nombre, el modo y los límites de un control que ya está
    /// puesto, en su lugar: se guarda el mismo control, así su historial de
    /// inspecciones no se parte. El cambio queda en la bitácora.</summary>
    public static string? EditarControl(long puntoId, string nombre, bool esMedida,
        string unidad, double? minimo, double? maximo)
    {
        var error = EditarControlSinAnotar(puntoId, nombre, esMedida, unidad, minimo, maximo);
        if (error == null)
            BitacoraPlanta.Anotar("Cambió un control de calidad", "Proceso", "",
                nombre + (esMedida ? $" ({minimo?.ToString(Inv)} a {maximo?.ToString(Inv)} {unidad})" : " (sí/no)"));
        return error;
    }

    private static string? EditarControlSinAnotar(long puntoId, string nombre, bool esMedida,
        string unidad, double? minimo, double? maximo)
    {
        var punto = CalidadService.Puntos(soloActivos: true).FirstOrDefault(x => x.Id == puntoId);
        if (punto == null) return "Ese control ya no existe.";
        if (esMedida && minimo is { } lo && maximo is { } hi && lo > hi)
            return "El mínimo no puede ser mayor que el máximo.";
        // Saving with the same id keeps the control's stage and history, so only the name, mode
        // and limits change.
        return CalidadService.GuardarPunto(puntoId, punto.EtapaId, nombre,
            esMedida ? "MEDIDA" : "SI_NO",
            unidad, esMedida ? minimo : null, esMedida ? maximo : null, true);
    }

    /// <summary>Carga el camino de un rubro desde su plantilla. Devuelve el camino que
    /// se creó o, si ya existía, el que lleva el nombre del rubro.</summary>
    public static (long perfilId, string? error) DesdePlantilla(string rubro)
    {
        if (FabricaService.Plantillas.All(p => p.Rubro != rubro)) return (0, "Elige un rubro de la lista.");
        // The ids from before are kept so the route that CompletarPerfil adds can be told apart.
        // When nothing new appears, the existing route with the rubro's name is returned.
        var antes = PerfilesFabricaService.Perfiles().Select(p => p.Id).ToHashSet();
        FabricaService.CompletarPerfil(rubro);
        var nuevo = PerfilesFabricaService.Perfiles().FirstOrDefault(p => !antes.Contains(p.Id))
            ?? PerfilesFabricaService.Perfiles().FirstOrDefault(p => string.Equals(p.Nombre, rubro, StringComparison.OrdinalIgnoreCase));
        return nuevo != null ? (nuevo.Id, null) : (0, "No se pudo armar el camino del rubro.");
    }

    // ---------------- Receta visual sobre un camino ----------------

    /// <summary>An ingredient of a product's active recipe, in order. <c>EsElaborado</c>
    /// tells whether the ingredient has a recipe of its own.</summary>
    public sealed record Ingrediente(long InsumoId, string Nombre, double Cantidad,
        string Unidad, double CostoUnit, bool EsElaborado, bool Fabricar);

    /// <summary>Los insumos de la receta activa del producto, en su orden.</summary>
    public static List<Ingrediente> Ingredientes(long productoId)
    {
        using var cn = Db.Open();
        if (ProduccionService.RecetaActiva(cn, productoId) is not { } receta)
            return new List<Ingrediente>();
        // An ingredient counts as elaborado when it has an active recipe of its own, which means
        // one extra query per ingredient.
        return ProduccionService.Insumos(cn, receta).Select(i => new Ingrediente(
            i.InsumoId, i.Nombre, i.CantidadReceta, i.UnidadReceta, i.CostoUnit,
            ProduccionService.RecetaActiva(cn, i.InsumoId) != null, i.Explotar)).ToList();
    }

    /// <summary>Applies a change on the product's active recipe (or a new one) by
    /// rewriting its whole ingredient list. <c>cambio</c> edits the list and returns an
    /// error to refuse it.</summary>
    private static string? Reescribir(long productoId,
        Func<List<(long insumoId, double cantidad, string unidad, bool explotar)>, string?> cambio)
    {
        long? id;
        // With no active recipe, the new recipe is saved with a yield of 1 and empty notes.
        double rinde = 1;   // no recipe yet: yield of 1
        string notas = "";
        List<(long insumoId, double cantidad, string unidad, bool explotar)> lista;
        using (var cn = Db.Open())
        {
            id = ProduccionService.RecetaActiva(cn, productoId);
            if (id is { } rId)
            {
                rinde = ProduccionService.Rinde(cn, rId);
                notas = Db.Scalar<string>(cn, "SELECT IFNULL(notas,'') FROM produccion_recetas WHERE id = $r",
                    ("$r", rId)) ?? "";
                lista = ProduccionService.Insumos(cn, rId)
                    .Select(i => (i.InsumoId, i.CantidadReceta, i.UnidadReceta, i.Explotar)).ToList();
            }
            else lista = new List<(long, double, string, bool)>();
        }
        // The callback edits the loaded list in place. A non-null result refuses the change before
        // the empty check and before anything is saved.
        var error = cambio(lista);
        if (error != null) return error;
        // This guard also covers a product with no recipe yet, whose list starts empty, when the
        // callback adds nothing.
        if (lista.Count == 0) return "La receta necesita al menos un ingrediente.";
        // A recipe can't depend on itself, directly or through another one.
        using (var cn = Db.Open())
            foreach (var l in lista)
                if (ProduccionService.UsaAlProducto(cn, l.insumoId, productoId))
                    return "«" + Nombre(cn, l.insumoId) + "» ya lleva este producto en su receta: sería una receta circular.";
        // Saving passes the old recipe id, or null when none exists, and keeps the previous yield
        // and notes. Only the ingredient list changes. The flag list carries the ingredients
        // marked to explode.
        return ProduccionService.GuardarReceta(id, productoId, notas,
            true, lista.Select(x => (x.insumoId, x.cantidad, x.unidad)).ToList(), rinde,
            lista.Where(x => x.explotar).Select(x => x.insumoId).ToList(),
            null, "Cambio en el dibujo de la receta").Error;
    }

    /// <summary>The ingredient's name for the circular-recipe message. Reuses the
    /// connection already open on the call site.</summary>
    private static string Nombre(SqliteConnection cn, long productoId)
        => Db.Scalar<string>(cn, "SELECT nombre FROM productos WHERE id = $p", ("$p", productoId)) ?? "?";

    /// <summary>Cambia la cantidad de un ingrediente de la receta del producto. La unidad,
    /// si se indica, también se cambia; si no, se queda la que tenía.</summary>
    public static string? CambiarCantidad(long productoId, long insumoId, double cantidad, string? unidad = null)
    {
        var error = CambiarCantidadSinAnotar(productoId, insumoId, cantidad, unidad);
        if (error == null)
            AnotarReceta("Cambió una cantidad de la receta", productoId, insumoId,
                cantidad.ToString("0.####", Inv) + (unidad != null ? " " + unidad : ""));
        return error;
    }

    private static string? CambiarCantidadSinAnotar(long productoId, long insumoId, double cantidad, string? unidad = null)
    {
        if (cantidad <= 0) return "La cantidad debe ser mayor que cero (para sacarlo, usa «Quitar»).";
        return Reescribir(productoId, l =>
        {
            var i = l.FindIndex(x => x.insumoId == insumoId);
            if (i < 0) return "Ese ingrediente ya no está en la receta.";
            // The explode flag and the position are kept. The unit changes only when one is given.
            l[i] = (insumoId, cantidad, unidad ?? l[i].unidad, l[i].explotar);
            return null;
        });
    }

    /// <summary>Agrega un insumo a la receta del producto.</summary>
    public static string? AgregarIngrediente(long productoId, long insumoId, double cantidad, string unidad)
    {
        var error = AgregarIngredienteSinAnotar(productoId, insumoId, cantidad, unidad);
        if (error == null)
            AnotarReceta("Agregó un ingrediente a la receta", productoId, insumoId,
                cantidad.ToString("0.####", Inv) + " " + unidad);
        return error;
    }

    private static string? AgregarIngredienteSinAnotar(long productoId, long insumoId, double cantidad, string unidad)
    {
        if (cantidad <= 0) return "Indica cuánto lleva (mayor que cero).";
        // The direct self-reference is caught here. Indirect cycles are caught later in
        // Reescribir.
        if (insumoId == productoId) return "Un producto no puede llevarse a sí mismo.";
        return Reescribir(productoId, l =>
        {
            if (l.Any(x => x.insumoId == insumoId)) return "Ese ingrediente ya está en la receta: cambia su cantidad.";
            // A new ingredient goes at the end of the list and is not marked to explode.
            l.Add((insumoId, cantidad, unidad, false));
            return null;
        });
    }

    /// <summary>Quita un insumo de la receta del producto. No deja una receta vacía.</summary>
    public static string? QuitarIngrediente(long productoId, long insumoId)
    {
        var error = QuitarIngredienteSinAnotar(productoId, insumoId);
        if (error == null)
            AnotarReceta("Quitó un ingrediente de la receta", productoId, insumoId, "");
        return error;
    }

    private static string? QuitarIngredienteSinAnotar(long productoId, long insumoId)
        => Reescribir(productoId, l =>
        {
            // RemoveAll returning 0 means the ingredient was already gone. An emptied list is
            // refused here with a clearer message than the generic check in Reescribir gives.
            if (l.RemoveAll(x => x.insumoId == insumoId) == 0) return "Ese ingrediente ya no está en la receta.";
            return l.Count == 0 ? "Es el último ingrediente: la receta necesita al menos uno (agrega otro antes de quitarlo)." : null;
        });

    /// <summary>Cambia un insumo de la receta por otro, conservando el lugar, la
    /// cantidad y la unidad.</summary>
    public static string? Reemplazar(long productoId, long insumoViejo, long insumoNuevo)
    {
        var error = ReemplazarSinAnotar(productoId, insumoViejo, insumoNuevo);
        if (error == null)
            AnotarReceta("Cambió un ingrediente de la receta", productoId, insumoNuevo,
                "en vez de id " + insumoViejo);
        return error;
    }

    private static string? ReemplazarSinAnotar(long productoId, long insumoViejo, long insumoNuevo)
        => Reescribir(productoId, l =>
        {
            var i = l.FindIndex(x => x.insumoId == insumoViejo);
            if (i < 0) return "Ese ingrediente ya no está en la receta.";
            // This is refused so the recipe never holds the same product twice.
            if (l.Any(x => x.insumoId == insumoNuevo)) return "El nuevo ingrediente ya está en la receta.";
            // The replacement takes the old slot, quantity, unit and explode flag. Only the
            // product id changes.
            l[i] = (insumoNuevo, l[i].cantidad, l[i].unidad, l[i].explotar);
            return null;
        });

    // ---------------- Insumo nuevo, a la mano ----------------

    /// <summary>Da de alta un insumo desde el paso, sin ir a otra pantalla. Devuelve el id
    /// del producto: el existente —mismo código propio o mismo nombre— o el que se creó.
    /// <para>Solo sirve para ponérselo a la receta: nace sin precio de venta; lo demás se
    /// llena desde Administración.</para></summary>
    public static (long productoId, string? error) CrearInsumo(string nombre, string unidad,
        double costoNeto, string? codigoPropio = null)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length < 2) return (0, "Escribe el nombre del insumo.");
        if (costoNeto < 0) return (0, "El costo no puede ser negativo.");
        // A blank unit becomes "un". Units are stored in lower case so the switch below can match
        // them.
        unidad = string.IsNullOrWhiteSpace(unidad) ? "un" : unidad.Trim().ToLowerInvariant();
        using var cn = Db.Open();
        codigoPropio = (codigoPropio ?? "").Trim();
        // Ya existe: no se crea de nuevo. Por código propio primero; si no, por nombre.
        if (codigoPropio.Length > 0 && Db.Scalar<long?>(cn, "SELECT id FROM productos WHERE codigo = $c AND activo = 1",
            ("$c", codigoPropio)) is { } porCodigo) return (porCodigo, null);
        if (Db.Scalar<long?>(cn, "SELECT id FROM productos WHERE lower(nombre) = lower($n) AND activo = 1",
            ("$n", nombre)) is { } porNombre) return (porNombre, null);

        // La unidad se busca por abreviatura o nombre; si no está, se crea.
        long
            Unidad(string abr, string nombre) =>
            Db.Scalar<long>(cn, @"SELECT IFNULL((SELECT id FROM unidades WHERE lower(abreviatura) = lower($a) OR lower(nombre) = lower($n) LIMIT 1), 0)",
                ("$a", abr), ("$n", nombre));

        // Unknown abbreviations get the generic "Unidad" name, but they are still stored under the
        // abbreviation that was typed.
        var nombreUnidad = unidad switch { "kg" => "Kilo", "g" => "Gramo", "lt" => "Litro",
                                           "ml" => "Mililitro", "m" => "Metro", "m2" => "Metro cuadrado", _ => "Unidad" };
        var unidadId = Unidad(unidad, nombreUnidad != "Unidad" || unidad == "un" ? nombreUnidad : unidad);
        if (unidadId == 0)
        {
            Db.Execute(cn, "INSERT INTO unidades (nombre, abreviatura) VALUES ($n, $a)",
                ("$n", nombreUnidad), ("$a", unidad));
            unidadId = Db.LastInsertId(cn);
        }

        // El código propio si está libre; si no, un correlativo INS-0001... que no se repita.
        var seq = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos") + 1;
        string cedula;
        // This check counts inactive products too, so an own code held by an inactive product
        // falls back to the INS sequence.
        if (codigoPropio.Length > 0 && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE codigo = $c",
            ("$c", codigoPropio)) == 0) cedula = codigoPropio;
        else
            do { cedula = "INS-" + (seq++).ToString("0000", Inv); }
            while (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE codigo = $c", ("$c", cedula)) > 0);

        Db.Execute(cn, @"INSERT INTO productos (codigo, nombre, unidad_id, costo, costo_promedio, precio_venta, manejainventario, venta_online, activo)
                         VALUES ($c, $n, $u, $co, $cp, 0, 1, 0, 1)",
            ("$c", cedula), ("$n", nombre), ("$u", unidadId),
            ("$co", costoNeto), ("$cp", Math.Round(costoNeto * 1.19, 2)));
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>Los productos activos para los cuadros de búsqueda del editor, por nombre,
    /// con la abreviatura de su unidad (<c>un</c> si no tienen), hasta <c>max</c> filas.</summary>
    public static List<(long id, string nombre, string unidad)> Buscables(int max = 4000)
    {
        using var cn = Db.Open();
        // Products without a unit show "un". The result is ordered by name and capped at max rows.
        return Db.Query(cn, @"SELECT p.id, p.nombre, IFNULL(u.abreviatura,'un') AS u FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id
                               WHERE p.activo = 1 ORDER BY p.nombre LIMIT $m", ("$m", max))
            .Select(r => (id: Convert.ToInt64(r["id"]), nombre: Convert.ToString(r["nombre"]) ?? "",
                          u: Convert.ToString(r["u"]) ?? "un"))
            .ToList();
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] ColoresEtapa =
    {
        "#2E86C1", "#E67E22", "#27AE60", "#8E44AD", "#C0392B",
        "#16A085", "#B7950B", "#5D6D7E", "#D35400", "#1ABC9C"
    };
}
