using System.IO;
using PrivoRix.Controls;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Proceso: es FABRICAR un producto — pasos, máquinas, tiempos, calidad, tareas y qué se
/// necesita para hacerlo (el despiece a fondo es de Producción). Dos vistas del mismo dato
/// (workflow): el DIBUJO para ver de un vistazo cómo anda la planta
/// (se lee arriba a abajo: editar, tocar paso por paso con +/−) y la PLANILLA para
/// completarlo rápido con el teclado. Cada cambio se aplica al tiro.
/// </summary>
public partial class ProcesoViewModel : ViewModelBase
{
    public ProcesoViewModel(Action<string> irA) : this() { _irA = irA; }

    /// <summary>Lo que hay que hacer para que el producto se pueda fabricar: camino + máquinas + tiempos.</summary>
    private static FlujoDatos ArmarFlujo(SqliteConnection cn,
        IReadOnlyList<FabricaService.Etapa> camino, string perfil, long? perfilId = null)
    {
        var centrosT = IndustriaService.Centros(cn).ToDictionary(c => c.Id);
        var centros = centrosT.ToDictionary(c => c.Key, c => c.Value.Nombre);
        var de = IndustriaService.CentroDeEtapas(cn);
        var tareas = PerfilesFabricaService.Tareas(cn);
        var puntos = CalidadService.Puntos(cn);
        var pasos = camino.Select(e =>
        {
            var lineas = new List<string>();
            // EnArbol returns the tasks in tree order; top-level tasks get a bullet and subtasks
            // an indented ring.
            foreach (var t in PerfilesFabricaService.EnArbol(tareas.Where(t => t.EtapaId == e.Id)))
                lineas.Add(t.PadreId is null ? "• " + t.Nombre : "     ◦ " + t.Nombre);
            // A stage without a work centre, or whose centre id is not in the list, shows an empty
            // machine name.
            var mac = de.TryGetValue(e.Id, out var cid) && centros.TryGetValue(cid, out var cn0) ? cn0 : "";
            var tpo = e.MinEstandar > 0 ? e.MinEstandar.ToString("0.#", InvComun.Cl) + " min por unidad" : "";
            // External is looked up again on the full centre record. A missing centre counts as
            // not external.
            var ext = de.TryGetValue(e.Id, out var cid2) && centrosT.TryGetValue(cid2, out var c2) && c2.EsExterno;
            return new PasoFlujo(e.Nombre, e.Color, mac, tpo, lineas,
                puntos.Where(p => p.EtapaId == e.Id).Select(p => p.Nombre + (p.EsMedida ? " (" + p.RangoTxt + ")" : "")).ToList(), ext);
        }).ToList();
        // An empty route name leaves the plain "Proceso" title.
        var proceso = perfil.Length > 0 ? "Proceso: " + perfil : "Proceso";
        // lo que se compra o fabrica para hacerlo: solo si ya se conoce qué lleva
        return new FlujoDatos(proceso, "Orden de producción", "Producto terminado → stock o entrega", pasos,
            perfilId is long id ? MaterialesDe(cn, id) : "");
    }

    /// <summary>
    /// Lo que se necesita para fabricar — UNA definición que usan los dos recorridos del diálogo
    /// «Ajustar» (el del camino entero y el del producto suelto, única fuente por el dueño
    /// 2026-05-28): texto "• Materiales: …" bajo el camino y ser materia prima en el AVISO de
    /// arranque (MateriasPrimasConVenta). Las compras de la subcontratación NO hacen falta para
    /// fabricar: no cuentan ni aquí ni en el aviso — el producto está disponible porque el
    /// control externo se le aplica al final y una entrega lo deja RECIBIDO.
    /// Centralizado en EditorProcesoService (dos copias
    /// divergentes del mismo criterio).</summary>
    internal static string MaterialesDe(SqliteConnection cn, long perfilId)
        => EditorProcesoService.Materiales(cn, perfilId);

    /// <summary>Árbol de qué lleva un producto, anidado a fondo — la pestaña «Árbol» del módulo
    /// Receta, ESTE MISMO SE USA AQUÍ (el código a fondo está en
    /// RecetaViewModel). Una receta se abre
    /// mientras el hijo también tenga su receta (a 5 niveles, anillos protegidos). Léido al
    /// ARMAR la pestaña: nada se guarda.</summary>
    private static NodoArbolReceta ArmarArbol(SqliteConnection cn, long productoId, double cantidad,
        int nivel, HashSet<long> camino)
    {
        string nombre   = Db.Scalar<string>(cn, "SELECT nombre FROM productos WHERE id = $p",
                                            ("$p", productoId)) ?? "";
        string unidad   = RendimientoService.UnidadDe(cn, productoId);
        long? rid       = ProduccionService.RecetaActiva(cn, productoId);
        var hijos       = new List<NodoArbolReceta>();
        double costoUnit;
        // The product is only expanded while it has an active recipe, the depth is below 5 and it
        // is not already on the current branch. camino.Add returns false for a product already
        // being expanded, so a recipe loop stops there and is priced as a basic unit instead of
        // recursing forever.
        if (rid is long receta && nivel < 5 && camino.Add(productoId))
        {
            costoUnit = 0;
            foreach (var i in ProduccionService.Insumos(cn, receta))
            {
                var hijo = ArmarArbol(cn, i.InsumoId, i.Cantidad, nivel + 1, camino);
                hijos.Add(hijo);
                // The parent's unit cost adds up quantity × the input row's CostoUnit, not the
                // child's computed total. For example, 2 L at $300 plus 0.1 kg at $1,000 gives 700
                // per unit.
                costoUnit += i.Cantidad * i.CostoUnit;   // SIN merma acumulada arriba: el fix del 5 de julio, el mismo del botón Ajustar
            }
            // Taken off the branch on the way out, so the same input can still be expanded under a
            // different sibling; only a repeat on one branch is cut.
            camino.Remove(productoId);
        }
        else costoUnit = MermasService.CostoUnitario(cn, productoId);   // unidad básica: no se despieza más
        string und      = cantidad.ToString("#,##0.####", InvComun.Cl) + " " + unidad;
        // The root shows the cost of one unit and is labelled "1 <unit>". Children are scaled by
        // their quantity: a child at 350 per unit with quantity 2 shows 700.
        double costo    = nivel == 0 ? costoUnit : costoUnit * cantidad;
        return new NodoArbolReceta(nombre,
                             nivel == 0 ? "1 " + unidad : und,
                             costo > 0 ? "costo $" + InvComun.N0(costo) : "",
                             rid is not null, hijos);
    }

    // todo se aplica al toque (ajustes en vivo, sin guardar al final) —
    // el dibujo se rehace con cada cambio al ratito, sin perder el scroll ni el zoom
    private void Hecho(string? err, string ok)
    {
        // On error only the message is shown and the drawing is not rebuilt, so the view keeps the
        // last good state.
        if (err is not null) { Aviso(err, true); return; }
        Aviso(ok, false);
        Dibujar();
    }

    public bool Viendo => !Editando;
    public bool PerfilEditable => PerfilSel is { Id: > 0 };
    public bool EditorVisible => Editando && PerfilEditable;
    public bool SinCaminoVisible => Editando && !PerfilEditable;

    // primero «Todas las etapas», después los caminos
    private void RecargarPerfiles(long? elegir)
    {
        // _cargando stays true while the list and the selection are rebuilt, and the drawing is
        // redone once at the end instead of on every intermediate change.
        _cargando = true;
        Perfiles.Clear();
        Perfiles.Add(TodasLasEtapas);
        Perfiles.AddRange(PerfilesFabricaService.Perfiles(true).Select(p => new ComboItem(p.Id, p.Nombre)));
        OnPropertyChanged(nameof(Perfiles));
        // The requested route is chosen when it is present. Otherwise the first real route (index
        // 1) is chosen, and "Todas las etapas" only when there are no routes at all.
        PerfilSel = Perfiles.FirstOrDefault(p => p.Id == elegir) ?? (Perfiles.Count > 1 ? Perfiles[1] : Perfiles[0]);
        _cargando = false;
        Dibujar();
    }

    // ── acciones del dibujo ──

    public void Subir(PasoEditRow r)
    {
        // Every route action needs a real route (Id > 0); with "Todas las etapas" selected they do
        // nothing.
        if (PerfilSel is not { Id: > 0 } pf) return;
        Hecho(EditorProcesoService.MoverEtapa(pf.Id, r.EtapaId, -1), $"«{r.Nombre}» subió un lugar.");
    }

    public void Bajar(PasoEditRow r)
    {
        if (PerfilSel is not { Id: > 0 } pf) return;
        Hecho(EditorProcesoService.MoverEtapa(pf.Id, r.EtapaId, +1), $"«{r.Nombre}» bajó un lugar.");
    }

    public void Quitar(PasoEditRow r)
    {
        if (PerfilSel is not { Id: > 0 } pf) return;
        Hecho(EditorProcesoService.QuitarEtapa(pf.Id, r.EtapaId),
            $"«{r.Nombre}» salió de este camino (la etapa sigue existiendo para los otros).");
    }

    public void GuardarTiempo(PasoEditRow r)
    {
        var t = r.TiempoTxt.Trim();
        // An empty box means 0 (no time). Text that cannot be read becomes −1, which the next line
        // rejects, so a typo never saves as zero.
        double min = t.Length == 0 ? 0 : InvComun.LeerNumero(t, out var v) ? v : -1;
        if (min < 0) { Aviso("El tiempo debe ser un número de minutos.", true); return; }
        // Equal within 1e-9 counts as unchanged, so leaving the box without an edit writes nothing
        // and does not redraw.
        if (Math.Abs(min - r.P.Etapa.MinEstandar) < 1e-9) return; // sin cambios
        var err = EditorProcesoService.GuardarTiempo(r.EtapaId, min);
        Hecho(err, $"«{r.Nombre}» toma {(min > 0 ? BalanceoService.Min(min) : "—")} por unidad.");
    }

    public void AgregarTarea(PasoEditRow r)
    {
        var t = r.NuevaTarea.Trim();
        if (t.Length == 0) return;
        var (_, err) = EditorProcesoService.AgregarTarea(r.EtapaId, t, 0);
        Hecho(err, $"Tarea «{t}» agregada a «{r.Nombre}».");
    }

    public void QuitarTarea(TareaEditRow t)
        => Hecho(EditorProcesoService.QuitarTarea(t.T.Id), $"Tarea «{t.Nombre}» quitada.");

    public void QuitarControl(ControlEditRow c)
        => Hecho(EditorProcesoService.QuitarControl(c.C.Id), $"Control «{c.C.Nombre}» quitado.");

    // ── productos que se fabrican por este camino ──

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void AgregarProducto()
    {
        if (PerfilSel is not { Id: > 0 } pf || ProductoAgregar is not { } pr) return;
        Hecho(PerfilesFabricaService.AsignarProducto(pf.Id, pr.Id), $"«{pr.Nombre}» ahora se fabrica por este camino.");
        // The product choice is cleared whether or not the assignment succeeded.
        ProductoAgregar = null;
    }

    public void QuitarProducto(ComboItem pr)
    {
        if (PerfilSel is not { Id: > 0 } pf) return;
        PerfilesFabricaService.QuitarProducto(pf.Id, pr.Id);
        Hecho(null, $"«{pr.Nombre}» ya no usa este camino.");
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Manual()
    {
        if (PerfilSel is not { Id: > 0 } pf)
        {
            Aviso("Elige un camino para su manual.", true);
            return;
        }
        try
        {
            var ruta = ManualProcesoPdf.Generar(pf.Id, Carpetas.Descargas);
            Plataforma.AbrirEnSistema(ruta);
            Aviso($"Manual de procesos en {Carpetas.DescargasNombre}: {Path.GetFileName(ruta)}", false);
        }
        catch (Exception ex)
        {
            Aviso("No se pudo armar el manual: " + ex.Message, true);
            Bitacora.Escribir("Manual de procesos", ex);
        }
    }

    // ── paso atascado: el AVISO trae un botón que lleva a su remedio (cuello + control ajusta la estructura) ──

    /// <summary>Lleva al remedio del aviso de Proceso: abre el modal correcto o la pestaña que
    /// corresponde. Sólo LEE lo cargado (ajusta la estructura).</summary>
    public void Arreglar(HallazgoProcesoRow h)
    {
        var x = h.H;
        var fila = PasosEdit.FirstOrDefault(r => r.EtapaId == x.EtapaId);
        switch (x.Accion)
        {
            case "MAQUINA":
            case "TIEMPO":
                if (fila is not null) AbrirPaso(fila);
                break;
            case "CONTROL":
                var ctrl = fila?.Controles.FirstOrDefault(c => c.C.Id == x.PuntoId);
                // The control is matched by the point id on the step's row. If the step or the
                // control is not loaded, nothing opens.
                if (ctrl is not null) AbrirControl(fila!, ctrl);
                break;
            case "RECETA":
                Pestania = 1; // Despiece
                // Keeps the current product if the one in the warning is not in the list.
                ProductoSel = Productos.FirstOrDefault(pr => pr.Id == x.ProductoId) ?? ProductoSel;
                break;
            case PanelProductos:
                Aviso("Agrega abajo, en «Productos de este camino», los productos que se fabrican así.", false);
                break;
            case "TAREAS":
                Aviso($"Escribe las tareas de «{fila?.Nombre}» en su tarjeta (abajo de la máquina) y presiona Enter.", false);
                break;
            case "PROVEEDOR":
                _irA?.Invoke("Centros de trabajo");
                break;
            case "HABILIDADES":
                _irA?.Invoke("Habilidades y turnos");
                break;
        }
    }

    // ── ayudantes de los modales ──

    /// <summary>Abre el modal para agregar una etapa en la posición indicada del camino elegido.</summary>
    public void AbrirInsertar(int indice)
    {
        if (PerfilSel is not { Id: > 0 } p) return;
        // Stages already on this route are left out of the list, so a stage cannot appear twice on
        // one route. First throws if the selected route is no longer listed.
        var ya = PerfilesFabricaService.Perfiles(false).First(x => x.Id == p.Id).EtapaIds.ToHashSet();
        EtapasDisponibles = new List<ComboItem> { EtapaNuevaItem }
            .Concat(FabricaService.Etapas(true).Where(e => !ya.Contains(e.Id)).Select(e => new ComboItem(e.Id, e.Nombre))).ToList();
        OnPropertyChanged(nameof(EtapasDisponibles));
        EtapaElegida = EtapaNuevaItem;
        EtapaNueva = "";
        ErrorModal = "";
        _insertarEn = indice;
        _creandoCamino = false;
        CreandoCaminoVisible = false;
        _insertarExterna = false;
        // indice is the insert position: 0 is the start and ≥ the step count is the end. Otherwise
        // the new stage goes after step indice − 1, whose name the title shows.
        TituloInsertar = indice == 0 ? "Agregar una etapa al comienzo"
            : indice >= PasosEdit.Count ? "Agregar una etapa al final"
            : $"Agregar una etapa después de «{PasosEdit[indice - 1].Nombre}»";
        ModalInsertar = true;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void NuevoCamino()
    {
        EtapasDisponibles = new List<ComboItem> { EtapaNuevaItem }
            .Concat(FabricaService.Etapas(true).Select(e => new ComboItem(e.Id, e.Nombre))).ToList();
        OnPropertyChanged(nameof(EtapasDisponibles));
        EtapaElegida = EtapaNuevaItem;
        EtapaNueva = "";
        CaminoNombre = "";
        RubroElegido = null;
        ErrorModal = "";
        _creandoCamino = true;
        CreandoCaminoVisible = true;
        TituloInsertar = "Un camino nuevo";
        ModalInsertar = true;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CerrarInsertar() { ModalInsertar = false; ErrorModal = ""; }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void ConfirmarInsertar()
    {
        ErrorModal = "";
        if (_creandoCamino)
        {
            // un rubro elegido arma el camino desde su plantilla
            if (RubroElegido is { Length: > 0 } rubro)
            {
                var (idPlantilla, errPlantilla) = EditorProcesoService.DesdePlantilla(rubro);
                if (errPlantilla is not null) { ErrorModal = errPlantilla; return; }
                ModalInsertar = false;
                RecargarPerfiles(idPlantilla);
                Aviso($"Camino «{rubro}» armado con las etapas y tareas típicas del rubro: ajústalo tocando el dibujo.", false);
                return;
            }
            var (idCamino, errCamino) = EditorProcesoService.CrearCamino(CaminoNombre,
                EtapaElegida is { Id: > 0 } primera ? primera.Id : null, EtapaNueva);
            if (errCamino is not null) { ErrorModal = errCamino; return; }
            ModalInsertar = false;
            RecargarPerfiles(idCamino);
            Aviso($"Camino «{CaminoNombre.Trim()}» creado: agrega sus etapas con «+».", false);
            return;
        }
        if (PerfilSel is not { Id: > 0 } pf) return;
        var (etapaId, err) = EditorProcesoService.InsertarEtapa(pf.Id, _insertarEn,
            EtapaElegida is { Id: > 0 } elegida ? elegida.Id : null, EtapaNueva);
        if (err is not null) { ErrorModal = err; return; }
        // The stage is already inserted at this point. If assigning the external service fails,
        // the error is shown but the new stage stays on the route.
        if (_insertarExterna)
        {
            var nombre = EtapaElegida is { Id: > 0 } ee ? ee.Nombre : EtapaNueva.Trim();
            var errM = EditorProcesoService.AsignarMaquina(etapaId, null, nombre + " (servicio externo)", "EXTERNO").error;
            if (errM is not null) { ErrorModal = errM; return; }
        }
        ModalInsertar = false;
        Hecho(null, _insertarExterna
            ? "Etapa agregada: se hace afuera. Indica quién la hace (proveedor) y cuánto demora."
            : "Etapa agregada: ponle su máquina y su tiempo.");
    }

    /// <summary>Abre el formulario del paso-a-paso para cambiar la máquina / tiempos por el paso.</summary>
    public void AbrirPaso(PasoEditRow r)
    {
        _paso = r;
        MaquinasDisponibles = new List<ComboItem> { SinMaquinaItem, MaquinaNuevaItem }
            .Concat(IndustriaService.Centros(true).Select(c => new ComboItem(c.Id, c.Nombre + (c.EsExterno ? " (afuera)" : "")))).ToList();
        OnPropertyChanged(nameof(MaquinasDisponibles));
        PasoNombre = r.Nombre;
        PasoTiempo = r.P.Etapa.MinEstandar > 0 ? r.P.Etapa.MinEstandar.ToString("0.##", InvComun.Cl) : "";
        PasoPreparacion = r.P.Etapa.MinPreparacion > 0 ? r.P.Etapa.MinPreparacion.ToString("0.##", InvComun.Cl) : "";
        // With no machine assigned, a step flagged SinMaquina opens on the "new machine" item with
        // its own name prefilled, so one confirm creates it.
        MaquinaElegida = r.P.Centro is { } c0
            ? MaquinasDisponibles.FirstOrDefault(m => m.Id == c0.Id)
            : (r.SinMaquina ? MaquinaNuevaItem : SinMaquinaItem);
        MaquinaNueva = r.SinMaquina ? r.Nombre : "";
        MaquinaExterna = false;
        ErrorModal = "";
        // el aviso aparece SÓLO cuando hay productos con tiempo propio: el
        // tiempo del paso vale para todos los productos que no tienen uno especial
        PasoAyudaTiempo = r.ConTiempoPropio > 0
            ? $"Ojo: {r.ConTiempoPropio} {(r.ConTiempoPropio == 1 ? "producto tiene" : "productos tienen")} su propio tiempo en esta etapa (se usa ese); este es el tiempo general para los demás."
            : "";
        ModalPaso = true;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CerrarPaso() { ModalPaso = false; ErrorModal = ""; }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void GuardarPaso()
    {
        double Dec(string s)
        {
            // Blank counts as 0 and unreadable as −1, the same rule the inline time box uses.
            if (s.Trim().Length == 0) return 0;
            return InvComun.LeerNumero(s, out var v) ? v : -1;
        }
        if (_paso is not { } r) return;
        ErrorModal = "";
        // 1) un cambio de nombre (para pasos traídos de otro camino)
        if (PasoNombre.Trim() != r.Nombre)
        {
            var err = EditorProcesoService.Renombrar(r.EtapaId, PasoNombre);
            if (err is not null) { ErrorModal = err; return; }
        }
        // 2) los tiempos del paso (agrupar/preparación irían acá)
        var min = Dec(PasoTiempo); var prep = Dec(PasoPreparacion);
        // Both times use the same rule: blank means 0 and unreadable means −1. Either negative
        // stops the save before anything about times or the machine is written.
        if (min < 0 || prep < 0) { ErrorModal = "Los tiempos deben ser números de minutos."; return; }
        {
            var errT = EditorProcesoService.GuardarTiempo(r.EtapaId, min, prep);
            if (errT is not null) { ErrorModal = errT; return; }
        }
        // 3) la máquina
        if (MaquinaElegida is { } me)
        {
            var actual = r.P.Centro?.Id ?? 0L;
            // The item with Id −1 creates a new machine. It is named from MaquinaNueva, or from
            // the step name when that is blank, and is external when MaquinaExterna is set.
            if (me.Id == -1)
            {
                var errM = EditorProcesoService.AsignarMaquina(r.EtapaId, null,
                    MaquinaNueva.Trim().Length > 0 ? MaquinaNueva : PasoNombre, MaquinaExterna ? "EXTERNO" : "MAQUINA").error;
                if (errM is not null) { ErrorModal = errM; return; }
            }
            else if (me.Id != actual)
            {
                var errM = EditorProcesoService.AsignarMaquina(r.EtapaId, me.Id > 0 ? me.Id : null, "", "MAQUINA").error;
                if (errM is not null) { ErrorModal = errM; return; }
            }
        }
        ModalPaso = false;
        Hecho(null, $"«{PasoNombre.Trim()}» guardada.");
    }

    // ── control: lecturas del sensor ──

    /// <summary>El equipo entrega un número → los rangos de aquí decidirán por él.</summary>
    public bool HaySensorControl => SensorControlTxt.Length > 0;

    private void CargarRangosControl()
    {
        RangosControl.Clear();
        if (_controlId is not { } id) return;
        foreach (var r in CalidadService.RangosDe(id))
            RangosControl.Add(new RangoProductoRow { R = r, Unidad = ControlUnidad });
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void AgregarRango()
    {
        // A blank bound becomes null, meaning that side of the range is open. Unreadable text is
        // rejected with a message.
        double? N(string s) => s.Trim().Length == 0 ? null : (InvComun.LeerNumero(s, out var v) ? v : null);
        if (_controlId is not { } id) return;
        if (RangoProducto is not { } pr) { ErrorModal = "Elige el producto."; return; }
        if ((RangoMin.Trim().Length > 0 && N(RangoMin) == null) || (RangoMax.Trim().Length > 0 && N(RangoMax) == null))
        { ErrorModal = "El mínimo y el máximo deben ser números (o quedar vacíos)."; return; }
        var err = CalidadService.GuardarRangoProducto(id, pr.Id, N(RangoMin), N(RangoMax));
        if (err is not null) { ErrorModal = err; return; }
        ErrorModal = "";
        RangoMin = RangoMax = "";
        RangoProducto = null;
        CargarRangosControl();
    }

    public void QuitarRango(RangoProductoRow r)
    {
        CalidadService.QuitarRangoProducto(r.R.Id);
        CargarRangosControl();
    }
}
