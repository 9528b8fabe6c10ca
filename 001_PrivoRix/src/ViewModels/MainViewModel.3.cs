/*
 * Builds the main navigation menu from the active modules, the session state and the platform.
 * ArmarMenu empties Items, adds a start entry, then passes each section to Grupo as tuples of
 * title, permission key, view-model factory, optional tag and icon name. A few single entries go
 * through Add, or straight into Items. Module flags computed once near the top decide which groups
 * exist, and many entries get "\0" in the permission slot instead of a key when their condition
 * fails. Most factories build a new view model each time they run, while Lazy instances let some
 * entries share one instance per build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Rebuilds the whole menu from scratch, reading the session, the platform and the module list
    /// at call time. Conditions are evaluated once per call, so a change in modules, store state or
    /// contracted services only shows after ArmarMenu runs again.
    /// </summary>
    private void ArmarMenu()
    {
        // Clearing first means that calling ArmarMenu again replaces the menu instead of appending
        // a second copy. Each call also creates fresh Lazy holders, so instances shared inside one
        // build are not carried into the next.
        Items.Clear();
        Func<string, Func<ViewModelBase>> pend = t => () => new PlaceholderViewModel(t);

        var lazyInformes = new Lazy<InformesViewModel>(() => new InformesViewModel());

        // The start entry is added before any group, so it heads Items. Its factory depends on
        // Session.EsAppCilindros: it opens a CilindrosViewModel in that mode and an
        // InicioViewModel wired to IrA otherwise.
        Items.Add(new NavItem("Inicio", "IconInicio",
            Session.EsAppCilindros ? () => new CilindrosViewModel() : (() => new InicioViewModel(IrA))));

        // The module list is read once and reused for every Contains check below. It is also kept
        // in _modulosDelMenu, which records the modules this build was made from.
        var modulos = Session.ModulosActivos();
        _modulosDelMenu = modulos;

        // The flags chain together: fabrica and despiece also require produccion, and produccion
        // is false on a phone. For example, on a phone with "produccion" and "fabrica" active,
        // produccion is false, so fabrica is false too. The Producción and Industria groups are
        // then skipped, and the Compras purchase-order condition sees !fabrica as true.
        bool geo = modulos.Contains("crm");
        // The work-order entries need both the "ot" module and a point of sale.
        // Session.SinPuntoDeVenta() returning true turns this off even when "ot" is active.
        bool panelOt = modulos.Contains("ot") && !Session.SinPuntoDeVenta();
        bool produccion = modulos.Contains("produccion") && !Plataforma.EsTelefono;
        bool fabrica = produccion && modulos.Contains("fabrica");
        bool despiece = produccion && modulos.Contains("despiece");
        // The store state is captured here and read much later, when the Configuración list is
        // built, so both points see the same value.
        bool tiendaActiva = Session.TiendaActiva;

        // The tuple slots are title, permission key, factory, tag and icon. Later lists and
        // AddRange arrays use the same element types, so they combine even where the element names
        // differ.
        var clientesItems = new List<(string, string, Func<ViewModelBase> vm, string tag, string icon)>
        {
            ("Lista de clientes", "cfg_clientes", () => new ClientesViewModel(), null, "IconPersonasLista"),
            ("Programa Clientes", Plataforma.EsTelefono || Session.SinPuntoDeVenta()
                ? "\0" : "cfg_clientes",
                () => PuntosService.Contratado
                    ? (ViewModelBase)new PuntosClientesViewModel()
                    : new ModuloBloqueadoViewModel("puntos", "Puntos por compra"),
                tag: null, icon: PuntosService.Contratado ? "IconEstrella" : "IconEscudoCandado"),
        };
        // Every geo entry carries the same "geo_consultar" key.
        if (geo)
        {
            clientesItems.AddRange(new (string, string, Func<ViewModelBase>, string, string)[]
            {
                ("Geo Clientes", "geo_consultar", () => new GeoClientesViewModel(), null, "IconMapa"),
                ("Tareas", "geo_consultar", () => new TareasViewModel(), null, "IconTareas"),
                ("Actividades", "geo_consultar", () => new ActividadesViewModel(), null, "IconHistorial"),
            });
        }
        // El escritorio centraliza las solicitudes de cotización de la tienda web.
        if (PrivoRix.Services.SolicitudesWebService.Habilitado && !Plataforma.EsTelefono)
        {
            // Appended after the optional geo entries, so it ends the Clientes group whenever both
            // conditions hold. It reuses the "crear_venta" key rather than a key of its own.
            clientesItems.Add(("Solicitudes de cotización Web", "crear_venta",
                () => new SolicitudesWebViewModel(), null, "IconSobre"));
        }
        // Grupo takes the entries as an array, so the list is frozen here. Changes to
        // clientesItems after this line would not reach the menu.
        Grupo("Clientes", "IconClientes", clientesItems.ToArray());

        // The Lazy wrapper is cheap to create even when panelOt is false. The view model itself is
        // only built the first time one of the work-order entries reads Value.
        var lazyCostosOt = new Lazy<CostosOtViewModel>(() => new CostosOtViewModel(IrA));

        var ventasItems = new List<(string, string, Func<ViewModelBase>, string, string)>
        {
            ("Nueva Venta", "crear_venta", () => new VentasViewModel(), null, "IconAgregarCirculo"),
            ("Consulta Venta", "consv_consultar", () => new ConsultaVentasViewModel(IrA), null, "IconBuscar"),
            // Los despachos reutilizan el mismo permiso de consulta de ventas.
            ("Despachos", "consv_consultar", () => new DespachosViewModel(), null, "IconCamion"),
        };
        // On a desktop this entry is always added. On a phone it needs at least one SII bridge,
        // the same test that guards the Impuestos group further down.
        if (!Plataforma.EsTelefono || PrivoRix.Services.SiiRemoto.Puentes().Count > 0)
        {
            ventasItems.Add(("Notas de crédito / débito", "sii_consultar",
                () => new NotasCreditoDebitoViewModel(), null, "IconDocumentoTexto"));
        }
        // Optional entries are inserted before the AddRange below, so Prefacturación, when
        // present, sits between the sale and the price entries.
        if (PrefacturacionServicios.Disponible)
        {
            ventasItems.Add(("Prefacturación", "crear_venta",
                () => new PrefacturacionServiciosViewModel(), null, "IconReciboDinero"));
        }
        // These four are appended after the optional entries. Three of them are removed again by
        // title when there is no point of sale, just before the group is built.
        ventasItems.AddRange(new (string, string, Func<ViewModelBase>, string, string)[]
        {
            ("Consulta de Precios", "crear_venta", () => new ConsultaPreciosViewModel(), null, "IconEtiquetas"),
            ("Pedidos / Cotizaciones", "cot_ver", () => new CotizacionesViewModel(), null, "IconDocumentoOk"),
            ("Predictor de Pedidos", "ventas_predictor", () => new PredictorPedidosViewModel(), null, "IconTendencia"),
            ("Catálogo de Productos", "ventas_catalogos", () => new CatalogoProductosViewModel(), null, "IconCuadricula"),
        });
        // "Costos de OT" opens lazyCostosOt.Value, and the profitability page's cost review sets
        // its dates on that same instance before going there. It is created on first use and
        // reused for the rest of this build.
        if (panelOt)
        {
            // The profitability page gets a callback that takes a date range, sets it on the
            // shared lazyCostosOt instance, then navigates with IrA("Costos de OT"). Because
            // navigation goes by title, renaming the "Costos de OT" entry would break that jump.
            ventasItems.AddRange(new (string, string, Func<ViewModelBase>, string, string)[]
            {
                ("Órdenes de Trabajo", "ot_trabajo", () => new OrdenesTrabajoViewModel(), null, "IconPortapapelesTarea"),
                ("Costos de OT", "ot_costos", () => lazyCostosOt.Value, null, "IconDinero"),
                ("Rentabilidad Servicio Técnico", "ot_costos", () => new RentabilidadOtViewModel(IrA,
                    (desde, hasta) => { lazyCostosOt.Value.FijarRango(desde, hasta); IrA("Costos de OT"); }), null, "IconFlechaTendencia"),
            });
        }
        // Una venta directa no muestra consulta de precios, catálogo ni predictor.
        if (Session.SinPuntoDeVenta()) ventasItems.RemoveAll(v => v.Item1 is "Consulta de Precios" or "Predictor de Pedidos" or "Catálogo de Productos");
        // The group is built only after the removal of "Consulta de Precios", "Predictor de
        // Pedidos" and "Catálogo de Productos" without a point of sale. That filter matches on
        // Item1, so those titles must stay exactly as written above.
        Grupo("Ventas", "IconVentas", ventasItems.ToArray());

        // Several entries switch their permission slot between a key and "\0" at build time, based
        // on a service flag. Bandeja needs BandejaFacturasViewModel.Disponible, the prototype
        // entry needs PrototipoCompras.SubidaMasivaDisponible, and Conciliación gets "\0" in
        // direct mode. The purchase-order entry needs "terreno" and not (fabrica and an active
        // industry). That is the complement of the Industria condition, so the two entries never
        // both get a key. For example, with terreno and fabrica active and industry on, this slot
        // gets "\0" and the Industria group carries the entry under "fab_costos".
        Grupo("Compras", "IconCompras",
            ("Bandeja de facturas",
             BandejaFacturasViewModel.Disponible ? "compras_acceso" : "\0",
             () => new BandejaFacturasViewModel(), null, "IconCajaFlechaArriba"),
            ("Facturas", "compras_acceso", () => new ComprasViewModel(), null, "IconDocumentoTexto"),
            (PrototipoComprasViewModel.Titulo,
             PrototipoCompras.SubidaMasivaDisponible ? "compras_acceso" : "\0",
             () => new PrototipoComprasViewModel(), null, "IconBalanza"),
            ("Conciliación de Compras", PrototipoCompras.ModoDirecto() ? "\0" : "inv_conciliacion",
             () => new ConciliacionComprasViewModel(), null, "IconBalanza"),
            // En industria las órdenes de compra viven bajo fab_costos (Industria > Planificar).
            ("Órdenes de compra", modulos.Contains("terreno") && (!fabrica || !PrivoRix.Services.Session.IndustriaActiva()) ? "compras_acceso" : "\0",
             () => new OrdenesCompraViewModel(), null, "IconCarrito"),
            ("Egresos Varios", "egv_crear", () => new EgresosVariosViewModel(), null, "IconBilletera"),
            ("Comparador de Precios", "com_comparador", () => new ComparadorPreciosViewModel(), null, "IconEtiquetas"),
            ("Estimador de compras", "compras_acceso", () => new EstimadorComprasViewModel(), null, "IconCarrito"));

        var lazyInventario = new Lazy<ConsolidadoInventarioViewModel>(() => new ConsolidadoInventarioViewModel());
        // The three paid-module entries share one pattern: "\0" on a phone, a factory that picks
        // the real page or ModuloBloqueadoViewModel when invoked, and an icon picked once at build
        // time. If a module's state changes without a rebuild, the icon and the opened page can
        // disagree. In the label-designer entry, `a || b ? x : y` groups as `(a || b) ? x : y`, so
        // either module yields "inv_consultar" on a desktop.
        Grupo("Inventario", "IconInventario",
            ("Inventario", "inv_consultar", () => new InventarioViewModel(), null, "IconPortapapelesDatos"),
            ("Conteo de Inventario", "inv_cambiar_stock", () => new ConteoInventarioViewModel(), null, "IconEscaner"),
            ("Auditoría de Inventario", "inv_auditoria", () => new AuditoriaInventarioViewModel(), null, "IconLibroOk"),
            ("Movimientos de Inventario", "inv_movimientos", () => new MovimientosInventarioViewModel(), null, "IconListaVinetas"),
            ("Stock Bajo Mínimo", "rep_stock_minimo", () => new StockBajoMinimoViewModel(), null, "IconAlerta"),
            ("Traspaso", "trasp_acceso", () => new TraspasosViewModel(), null, "IconTraspasos"),
            ("Productos Duplicados", "inv_proddup", () => new ProductosDuplicadosViewModel(), null, "IconPortapapelesError"),
            // Sin el módulo de pago se muestra el bloqueo en vez de la opción.
            ("Análisis de inventario", Plataforma.EsTelefono ? "\0" : "inv_consultar",
                () => PrivoRix.Services.Session.InventarioAvanzadoActivo()
                    ? new InventarioPlantaViewModel()
                    : new ModuloBloqueadoViewModel("inventario_avanzado", "Análisis de inventario"),
                null, PrivoRix.Services.Session.InventarioAvanzadoActivo() ? "IconTendencia" : "IconEscudoCandado"),
            // Bodega y etiquetas: sin el módulo se muestra el bloqueo en vez de la opción.
            ("Bodega y ubicaciones", Plataforma.EsTelefono ? "\0" : "inv_consultar",
                () => PrivoRix.Services.Session.BodegaActiva()
                    ? new BodegaViewModel()
                    : new ModuloBloqueadoViewModel("bodega_ubicaciones", "Bodega y ubicaciones"),
                null, PrivoRix.Services.Session.BodegaActiva() ? "IconUbicacion" : "IconEscudoCandado"),
            ("Etiquetas y código de barras", Plataforma.EsTelefono ? "\0" : "inv_consultar",
                () => PrivoRix.Services.Session.EtiquetasActivo()
                    ? new EtiquetasViewModel()
                    : new ModuloBloqueadoViewModel("etiquetas", "Etiquetas y código de barras"),
                null, PrivoRix.Services.Session.EtiquetasActivo() ? "IconEtiquetas" : "IconEscudoCandado"),
            ("Diseñador de etiquetas", Plataforma.EsTelefono ? "\0"
                : modulos.Contains("disenador_etiquetas") || modulos.Contains("cilindros") ? "inv_consultar"
                : "\0", () => new EtiquetadorViewModel(), null, "IconEditar"));

        // This group requires the "cilindros" module and a non-phone platform.
        if (modulos.Contains("cilindros") && !Plataforma.EsTelefono)
        {
            // All seven cylinder entries pass the same local function, so they all open one
            // CilindrosViewModel per build and differ only in their tag. The start entry built
            // earlier creates its own separate instance.
            var lazyCil = new Lazy<CilindrosViewModel>(() => new CilindrosViewModel());
            ViewModelBase cil() => lazyCil.Value;
            // The designer entry gets a key only when Session.EsAppCilindros is true; otherwise it
            // gets "\0" even though the group exists.
            Grupo("Cilindros", "IconCilindro",
                ("Resumen de cilindros", "cil_ver", cil, "cil:0", "IconGraficoMultiple"),
                ("Lista de cilindros", "cil_ver", cil, "cil:1", "IconListaVinetas"),
                ("Escaneo de cilindros", "cil_mover", cil, "cil:2", "IconEscaner"),
                ("Facturación de arriendos", "cil_facturar", cil, "cil:3", "IconReciboDinero"),
                ("Garantías de cilindros", "cil_garantias", cil, "cil:5", "IconDineroMano"),
                ("Trazabilidad de cilindros", "cil_ver", cil, "cil:6", "IconHistorial"),
                ("Reglas y precios de arriendo", "cil_reglas", cil, "cil:4", "IconOpciones"),
                ("Diseñador de etiquetas", Session.EsAppCilindros ? "cil_ver" : "\0",
                    () => new EtiquetadorViewModel(), null, "IconEditar"));
        }

        // The first eight entries always carry their keys inside this group. The fabrica entries
        // get "\0" without the fabrica module, and the cutting optimizer gets "\0" without
        // despiece.
        if (produccion)
        {
            Grupo("Producción", "IconProduccion",
                ("Recetas", "prod_recetas", () => new RecetasViewModel(), null, "IconLibroOk"),
                ("Producción", "prod_pedidos", () => new ProduccionViewModel(), null, "IconProduccion"),
                ("Órdenes", "prod_ordenes", () => new OrdenesProduccionViewModel(), null, "IconPortapapelesTarea"),
                ("Entregas", "prod_entregas", () => new EntregasProduccionViewModel(), null, "IconCamion"),
                ("Prefactura", "prod_facturar", () => new PrefacturaProduccionViewModel(), null, "IconReciboDinero"),
                ("Precios por cliente", "prod_precios", () => new PreciosClienteViewModel(), null, "IconEtiquetas"),
                ("Mermas", "prod_mermas", () => new MermasViewModel(), null, "IconFlechaTendenciaBaja"),
                ("Informe de producción", "prod_informe", () => new InformeProduccionViewModel(), null, "IconGraficoMultiple"),
                // Con el módulo de fábrica: la planta, sus costos y su configuración.
                ("Planta", fabrica ? "fab_planta" : "\0", () => new PlantaViewModel(), null, "IconProduccion"),
                ("Costo real", fabrica ? "fab_costos" : "\0", () => new CostosFabricaViewModel(), null, "IconCalculadoraDinero"),
                ("Rendimiento por operario", fabrica ? "fab_costos" : "\0", () => new RendimientoOperariosViewModel(), null, "IconVelocimetro"),
                ("Configurar fábrica", fabrica ? "fab_config" : "\0", () => new ConfigFabricaViewModel(), null, "IconOpciones"),
                ("Optimizador de corte", despiece ? "cor_optimizar" : "\0", () => new OptimizadorCorteViewModel(), null, "IconBalanza"));
        }

        // This requires fabrica, which already implies produccion and a non-phone platform, plus
        // Session.IndustriaActiva().
        if (fabrica && Session.IndustriaActiva())
        {
            // The rows whose title starts with "§" carry no factory, tag or icon and follow the ──
            // markers that split the group into stages. Entries such as the plant-today and board
            // pages receive IrA and TieneEntrada as delegates rather than results.
            Grupo("Industria", "IconProduccion",
                ("Tu planta hoy", "fab_planta", () => new TuPlantaHoyViewModel(IrA, TieneEntrada), null, "IconInicio"),
                // ── Planificar ──
                ("§Planificar", "", null, null, null),
                ("Programación de la planta", "fab_planta", () => new ProgramacionPlantaViewModel(), null, "IconCalendario"),
                ("Plan maestro (MRP II)", "fab_costos", () => new MrpIIViewModel(), null, "IconCalendario"),
                ("Ventas y operaciones (S&OP)", "fab_costos", () => new SopViewModel(), null, "IconCalendario"),
                ("Simulación (qué pasa si)", "fab_costos", () => new SimulacionViewModel(), null, "IconTendencia"),
                ("Planificación de materiales", "fab_costos", () => new MaterialesMrpViewModel(), null, "IconCarrito"),
                // Las órdenes de compra son parte de planificar: cerrar el MRP y comprar.
                ("Órdenes de compra", "fab_costos", () => new OrdenesCompraViewModel(), null, "IconCarrito"),
                ("Kanban de reposición", "fab_planta", () => new KanbanViewModel(), null, "IconCuadricula"),
                ("Subcontratación", "fab_planta", () => new SubcontratosViewModel(), null, "IconCamion"),
                // ── Producir ──
                ("§Producir", "", null, null, null),
                ("Tablero de la planta", "fab_planta", () => new TableroIndustriaViewModel(IrA, TieneEntrada), null, "IconGraficoMultiple"),
                ("Terminal de planta", "fab_planta", () => new TerminalPlantaViewModel(), null, "IconPersonasLista"),
                ("Tablet de planta", "fab_planta", () => new TabletPlantaViewModel(), null, "IconPersonasLista"),
                ("Pantalla de planta (andon)", "fab_planta", () => new AndonViewModel(false), null, "IconVelocimetro"),
                ("Perfiles y rutas", "fab_config", () => new PerfilesFabricaViewModel(), null, "IconListaVinetas"),
                ("Tareas e instrucciones", "fab_config", () => new TareasFabricaViewModel(), null, "IconPortapapelesTarea"),
                ("Centros de trabajo", "fab_config", () => new CentrosTrabajoViewModel(), null, "IconOpciones"),
                ("Balanceo de línea", "fab_planta", () => new BalanceoViewModel(), null, "IconBarras"),
                ("Cambios de ingeniería y documentos", "fab_ingenieria", () => new IngenieriaViewModel(), null, "IconListaVinetas"),
                ("Diagramas del proceso", "fab_ingenieria", () => new ProcesoViewModel(IrA), null, "IconGraficoMultiple"),
                ("Productos a medida", "fab_ingenieria", () => new ProductosMedidaViewModel(), null, "IconListaVinetas"),
                ("Lotes y trazabilidad", "fab_planta", () => new LotesViewModel(), null, "IconEtiquetas"),
                ("Números de serie y garantías", "fab_planta", () => new SeriesViewModel(), null, "IconEtiquetas"),
                // ── Calidad ──
                ("§Calidad", "", null, null, null),
                ("Calidad", "fab_calidad", () => new CalidadViewModel(), null, "IconEscudoOk"),
                // Abre directo la pestaña de control estadístico (SPC).
                ("¿Mi proceso va bien?", "fab_calidad",
                    () => new CalidadViewModel { Pestania = 6, TituloPantalla = "¿Mi proceso va bien?", TecnicoPantalla = "CONTROL ESTADÍSTICO DEL PROCESO · SPC" }, null, "IconTendencia"),
                ("Reclamos de clientes (8D)", "fab_calidad", () => new ReclamosViewModel(), null, "IconEscudoOk"),
                ("Inocuidad (HACCP y BPM)", "fab_calidad", () => new HaccpViewModel(), null, "IconEscudoOk"),
                ("Rotulado de alimentos", "fab_calidad", () => new RotuladoViewModel(), null, "IconEscudoOk"),
                ("Auditorías internas", "fab_calidad", () => new AuditoriasViewModel(), null, "IconLibroOk"),
                ("Calidad de proveedores", "fab_calidad", () => new ProveedoresCalidadViewModel(), null, "IconCamion"),
                ("Costo de la calidad", "fab_costos", () => new CostoCalidadViewModel(), null, "IconBalanza"),
                ("Calidad para clientes exigentes", "fab_calidad", () => new CalidadReguladaViewModel(), null, "IconEscudoOk"),
                // ── Mantener ──
                ("§Mantener", "", null, null, null),
                ("Mantenimiento", "fab_mantener", () => new MantenimientoViewModel(), null, "IconOpciones"),
                ("Herramentales y moldes", "fab_mantener", () => new HerramentalesViewModel(), null, "IconOpciones"),
                ("Paradas y OEE", "fab_mantener", () => new OeeViewModel(), null, "IconVelocimetro"),
                ("Energía y seguridad", "fab_mantener", () => new EnergiaSeguridadViewModel(), null, "IconVelocimetro"),
                // Fuera del teléfono.
                ("Sensores y máquinas conectadas", Plataforma.EsTelefono ? "\0" : "fab_mantener", () => new SensoresViewModel(), null, "IconUsoDatos"),
                ("Sensores en vivo", "fab_mantener", () => new SensoresEnVivoViewModel(), null, "IconUsoDatos"),
                // ── Personas ──
                ("§Personas", "", null, null, null),
                ("Atrasos del turno", "fab_personas", () => new AtrasosViewModel(), null, "IconReloj"),
                ("Jornada de cada persona", "fab_personas", () => new JornadaViewModel(), null, "IconPersonasLista"),
                ("Habilidades y turnos", "fab_personas", () => new HabilidadesViewModel(), null, "IconPersonasLista"),
                ("Productividad y cumplimiento", "fab_costos", () => new IndicadoresViewModel(), null, "IconVelocimetro"),
                ("Pago a trato", "fab_costos", () => new TratosViewModel(), null, "IconCalculadoraDinero"),
                // ── Mejorar ──
                ("§Mejorar", "", null, null, null),
                ("Mejora continua (SMED y 5S)", "fab_planta", () => new MejoraContinuaViewModel(), null, "IconTendencia"),
                ("Costo estándar vs real", "fab_costos", () => new CostoEstandarViewModel(), null, "IconBalanza"),
                ("Costos indirectos", "fab_costos", () => new IndirectosViewModel(), null, "IconCalculadoraDinero"),
                ("Costos a la contabilidad", "fab_costos", () => new AsientosProduccionViewModel(), null, "IconCalculadoraDinero"),
                ("Análisis de fábrica", "fab_costos", () => new AnalisisFabricaViewModel(), null, "IconBarras"),
                ("Aprobaciones y bitácora", "fab_planta", () => new AprobacionesViewModel(), null, "IconLibroOk"),
                ("Planta de práctica", Plataforma.EsTelefono ? "\0" : "fab_planta", () => new PlantaPracticaViewModel(), null, "IconEdificio"));
        }

        // Obras va aparte cuando el plan no incluye también terreno.
        bool obrasPlan = modulos.Contains("obras") && modulos.Contains("terreno");
        // A standalone Obras entry appears only when "obras" is active without "terreno" on a
        // desktop. For example, with {obras} alone it is added here. With {obras, terreno},
        // obrasPlan is true and Obras moves into the Terreno group instead.
        if (modulos.Contains("obras") && !Plataforma.EsTelefono && !obrasPlan)
            Add("Obras", "IconInventario", "obr_ver", () => new ObrasViewModel());
        // This test and the next are mutually exclusive on EsTelefono, so a terreno user gets
        // either this single-entry group or the full desktop set, never both.
        if (modulos.Contains("terreno") && Plataforma.EsTelefono)
        {
            // En el teléfono, el trabajador de terreno solo marca su jornada.
            Grupo("Terreno", "IconUbicacion",
                ("Mi jornada", "terr_marcar", () => new MiJornadaViewModel(), null, "IconPersonaCirculo"));
        }

        // Several groups below open the same view-model types preset through object initializers,
        // such as Pestania and Modo. Each click builds a fresh instance with that preset rather
        // than switching tabs on a shared one.
        if (modulos.Contains("terreno") && !Plataforma.EsTelefono)
        {
            // The inline conditional picks one of two tuples of the same type, so it fills a
            // single entry slot. Obras management appears with obrasPlan, and "Obras y geocercas"
            // under "terr_editar" appears otherwise.
            Grupo("Terreno", "IconUbicacion",
                ("Inicio de operación", "terr_ver", () => new OperacionViewModel(IrA, TieneEntrada), null, "IconInicio"),
                ("Estados de avance y procedimientos", "terr_ver", () => new DocumentosTerrenoViewModel(), null, "IconPortapapelesTarea"),
                // Con el plan de obras se muestra su gestión; sin obras, la configuración de terreno.
                obrasPlan
                    ? ("Obras", "obr_ver", () => new ObrasViewModel(), null, "IconUbicacion")
                    : ("Obras y geocercas", "terr_editar", () => new ConfigTerrenoViewModel(), null, "IconUbicacion"),
                ("Cuadrillas", "terr_editar", () => new ConfigTerrenoViewModel { Pestania = 4 }, null, "IconPersonasLista"),
                ("Programa de trabajo", "terr_ver", () => new ProgramaTrabajoViewModel(IrA), null, "IconCalendarioMes"),
                ("Tableros", "terr_tableros", () => new TablerosViewModel(), null, "IconCuadricula"),
                ("Hoy en terreno", "terr_ver", () => new TerrenoViewModel(IrA), null, "IconCalendarioDia"),
                ("Ejecutado de la obra", "terr_ver", () => new EjecutadoObraViewModel(0), null, "IconOk"),
                ("Inconvenientes", "terr_ver", () => new TerrenoViewModel(IrA) { Pestania = TerrenoViewModel.PestaniaInconvenientes }, null, "IconAlerta"),
                ("Visor de obras", "terr_ver", () => new PersonalTerrenoViewModel { Pestania = 1 }, null, "IconMapa"));
            // Mi jornada appears here under the same key as the phone-only group above, so desktop
            // users reach it through this group.
            Grupo("Personal en terreno", "IconPersonaCirculo",
                ("Mi jornada", "terr_marcar", () => new MiJornadaViewModel(), null, "IconPersonaCirculo"),
                ("Dónde está el personal", "terr_ver", () => new PersonalTerrenoViewModel(), null, "IconUbicacion"),
                ("Asistencia", "terr_ver", () => new TerrenoViewModel(IrA) { Pestania = TerrenoViewModel.PestaniaAsistencia }, null, "IconReloj"),
                ("Movimientos del personal", "terr_ver", () => new PersonalTerrenoViewModel { Pestania = 2 }, null, "IconListaVinetas"),
                ("Bitácora del personal", "terr_ver", () => new PersonalTerrenoViewModel { Pestania = 4 }, null, "IconLibroOk"),
                ("Tareas del personal", "terr_ver", () => new GestionTerrenoViewModel { Pestania = 1, Modo = "tareas" }, null, "IconPortapapelesTarea"),
                ("Trabajadores y acuerdo de uso", "terr_editar", () => new ConfigTerrenoViewModel { Pestania = 1 }, null, "IconTarjetaContacto"));
            // Every Maestranza entry creates a MaestranzaViewModel under "terr_ver". They differ
            // only by the initial Pestania, and the base entry leaves it at its default.
            Grupo("Maestranza", "IconPortapapelesAjustes",
                ("Órdenes de fabricación", "terr_ver", () => new MaestranzaViewModel(), null, "IconPortapapelesAjustes"),
                ("Consulta por etapa", "terr_ver", () => new MaestranzaViewModel { Pestania = 1 }, null, "IconListaVinetas"),
                ("Revisiones de taller", "terr_ver", () => new MaestranzaViewModel { Pestania = 2 }, null, "IconEscudoOk"),
                ("Análisis de planos", "terr_ver", () => new MaestranzaViewModel { Pestania = 4 }, null, "IconDocumentoTexto"));
            // The Despensa entries mix MaterialesTerrenoViewModel, constructed with IrA, and
            // GestionTerrenoViewModel, set up by Pestania and Modo, all under "terr_ver".
            Grupo("Despensa", "IconCajaFlechaArriba",
                ("Entregar material", "terr_ver", () => new MaterialesTerrenoViewModel(IrA), null, "IconCajaFlechaArriba"),
                ("Petición de materiales", "terr_ver", () => new GestionTerrenoViewModel { Pestania = 5, Modo = "peticiones" }, null, "IconCarrito"),
                ("Stock crítico", "terr_ver", () => new MaterialesTerrenoViewModel(IrA) { Pestania = MaterialesTerrenoViewModel.PestaniaStock }, null, "IconAlerta"),
                ("Guías de despacho", "terr_ver", () => new GestionTerrenoViewModel { Pestania = 4, Modo = "guias" }, null, "IconCamion"),
                ("Rendición de gastos", "terr_ver", () => new GestionTerrenoViewModel { Pestania = 3, Modo = "gastos" }, null, "IconBilletera"));
            // The fleet board receives IrA. The other fleet entries open FlotaTerrenoViewModel at
            // different Pestania values.
            Grupo("Flota", "IconCamion",
                ("Tablero de flota", "terr_ver", () => new FlotaTableroViewModel(IrA), null, "IconCuadricula"),
                ("Vehículos y maquinaria", "terr_ver", () => new FlotaTerrenoViewModel(), null, "IconCamion"),
                ("Kilometraje y combustible", "terr_ver", () => new FlotaTerrenoViewModel { Pestania = 1 }, null, "IconVelocimetro"),
                ("Mantenciones", "terr_ver", () => new FlotaTerrenoViewModel { Pestania = 2 }, null, "IconPortapapelesAjustes"));
            // Cost-related entries use "terr_costos" while the rest use "terr_ver", so the group
            // can show to users holding either key.
            Grupo("Reportes de producción", "IconGraficoMultiple",
                ("Panel de rendimiento", "terr_ver", () => new RendimientoViewModel(IrA), null, "IconGraficoMultiple"),
                ("Centros de costo", "terr_costos", () => new GestionTerrenoViewModel { Modo = "costos" }, null, "IconCalculadoraDinero"),
                ("Costo por obra", "terr_costos", () => new MaterialesTerrenoViewModel(IrA) { Pestania = MaterialesTerrenoViewModel.PestaniaCostos }, null, "IconDinero"),
                ("Tablero de producción", "terr_ver", () => new MaestranzaViewModel { Pestania = 3 }, null, "IconTendencia"),
                ("Análisis y planos de fabricación", "terr_ver", () => new MaestranzaViewModel { Pestania = 4 }, null, "IconDocumentoTexto"),
                ("Horas hombre por centro de costo", "terr_ver", () => new GestionTerrenoViewModel { Pestania = 6, Modo = "horas" }, null, "IconReloj"),
                ("Horas hombre: programado y real", "terr_ver", () => new HorasProgramadoRealViewModel(), null, "IconCalendarioOk"),
                ("Ranking de eficiencia", "terr_costos", () => new GestionTerrenoViewModel { Pestania = 2, Modo = "ranking" }, null, "IconTrofeo"),
                ("Consumo de materiales por trabajador", "terr_ver", () => new MaterialesTerrenoViewModel(IrA) { Pestania = MaterialesTerrenoViewModel.PestaniaConsumo }, null, "IconUsoDatos"));
        }

        // Caja is added as a single entry through Add rather than Grupo, and only when there is a
        // point of sale.
        if (!Session.SinPuntoDeVenta()) Add("Caja", "IconCaja", "caja_consultar", () => new CajaViewModel());

        // The condition is the same as for the credit and debit notes entry. On a phone with at
        // least one bridge, the repair entry still gets "\0", so three entries carry keys.
        if (!Plataforma.EsTelefono || PrivoRix.Services.SiiRemoto.Puentes().Count > 0)
        {
            // All four Impuestos entries use "sii_consultar"; only the bridge-repair entry
            // additionally depends on the platform.
            Grupo("Impuestos", "IconBanco",
                ("Configuración SII", "sii_consultar", () => new AccesoSiiViewModel(), null, "IconOpciones"),
                ("Registro de Compra y Venta", "sii_consultar", () => new RegistroCompraVentaSiiViewModel(), null, "IconBanco"),
                ("Cuadratura SII e IVA", "sii_consultar", () => new CuadraturaSiiViewModel(), null, "IconBalanza"),
                ("Reparar puente SII", Plataforma.EsTelefono ? "\0" : "sii_consultar", () => new RepararPuenteViewModel(), null, "IconLlave"));
        }

        // Most reports carry a fixed key. The price-list report needs defined lists and a desktop,
        // and the points report follows the same build-time-icon, call-time-page pattern as the
        // Clientes program entry.
        Grupo("Reportes", "IconInformes",
            ("Auditoría Interna", "auditoria_ver", () => new ReporteAuditoriaInternaViewModel(), null, "IconEscudoOk"),
            ("Alertas del Día", "rep_dashboard_alertas", () => new ReporteAlertasDiaViewModel(IrA), null, "IconRayo"),
            ("Cobranzas", "cobranza_ver", () => new CobranzaViewModel(), null, "IconReciboDinero"),
            ("Resumen General", "rep_resumen", () => new ReporteResumenGeneralViewModel(), null, "IconVelocimetro"),
            ("Ventas Diarias", "rep_ventas_d", () => new ReporteVentasDiariasViewModel(), null, "IconCalendarioDia"),
            ("Ventas Mensuales", "rep_ventas_m", () => new ReporteVentasMensualesViewModel(), null, "IconCalendarioMes"),
            ("Ventas Anuales", "rep_ventas_a", () => new ReporteVentasAnualesViewModel(), null, "IconCalendario"),
            ("Ventas de Productos", "rep_ventas_subcategoria", () => new ReporteVentasProductosViewModel(), null, "IconBarras"),
            ("Ventas por Proveedor", "rep_ventas_proveedor", () => new ReporteVentasProveedorViewModel(), null, "IconCamion"),
            // Solo con listas de precios definidas y fuera del teléfono.
            ("Ventas por lista de precios",
                PrivoRix.Services.ListasPrecioService.HayListas() && !Plataforma.EsTelefono
                    ? "rep_ventas_subcategoria" : "\0",
                () => new ReporteVentasListaPrecioViewModel(), null, "IconEtiquetas"),
            ("Ranking ventas por vendedor", "", () => new ReporteRankingVendedorViewModel(), null, "IconTrofeo"),
            ("Evolución ventas de productos", "rep_evol_ventas_productos", () => new ReporteEvolucionVentasViewModel(), null, "IconLinea"),
            ("Análisis de Costos", "", () => new ReporteAnalisisCostosViewModel(), null, "IconCalculadoraDinero"),
            ("Compras Diarias", "rep_compras_d", () => new ReporteComprasDiariasViewModel(), null, "IconCalendarioDia"),
            ("Compras Mensuales", "rep_compras_m", () => new ReporteComprasMensualesViewModel(), null, "IconCalendarioMes"),
            ("Compras Anuales", "rep_compras_a", () => new ReporteComprasAnualesViewModel(), null, "IconCalendario"),
            ("Compras por Proveedor y Producto", Plataforma.EsTelefono ? "\0" : "rep_rank_prov", () => new ReporteComprasProveedorProductoViewModel(), null, "IconCamion"),
            ("Proveedores por Pagar", "rep_cxp", () => new ReporteProveedoresPorPagarViewModel(), null, "IconDineroMano"),
            ("Resultados", "rep_resultados", () => new ReporteResultadosViewModel(), null, "IconTorta"),
            ("Ranking Productos", "rep_rank_prod", () => new ReporteRankingProductosViewModel(), null, "IconTrofeo"),
            ("Ranking Proveedores", "rep_rank_prov", () => new ReporteRankingProveedoresViewModel(), null, "IconTrofeo"),
            ("Ranking días y horas", "rep_rank_dia_hora", () => new ReporteRankingDiasViewModel(), null, "IconReloj"),
            ("Cuentas por Cobrar (Antigüedad)", "rep_cxc_antiguedad", () => new ReporteCuentasCobrarAntiguedadViewModel(), null, "IconHistorial"),
            ("Clientes Inactivos", "rep_clientes_inactivos", () => new ReporteClientesInactivosViewModel(), null, "IconPersonaProhibida"),
            ("Proyección de Cobros", "rep_proyeccion_cobros", () => new ReporteProyeccionCobrosViewModel(), null, "IconCalendarioOk"),
            ("Ingresos por Medio de Pago", "rep_ingresos_medio_pago", () => new ReporteIngresosMedioPagoViewModel(), null, "IconTarjeta"),
            ("Predictor de Reposición", "rep_predictor_reposicion", () => new ReportePredictorReposicionViewModel(), null, "IconCajaFlechaArriba"),
            ("Clientes en Caída", "rep_clientes_caida", () => new ReporteClientesCaidaViewModel(), null, "IconFlechaTendenciaBaja"),
            // Sin el módulo de puntos se muestra el bloqueo en vez del reporte.
            ("Compras y tendencias",
                Plataforma.EsTelefono || Session.SinPuntoDeVenta()
                    ? "\0" : "rep_clientes_caida",
                () => PuntosService.Contratado
                    ? (ViewModelBase)new ReporteTendenciasPuntosViewModel()
                    : new ModuloBloqueadoViewModel("puntos", "Puntos por compra"),
                null, PuntosService.Contratado ? "IconTendencia" : "IconEscudoCandado"),
            ("Productos sin Rotación", "rep_productos_sin_rotacion", () => new ReporteProductosSinRotacionViewModel(), null, "IconCajaVacia"),
            ("Margen por Producto", "rep_margen_productos", () => new ReporteMargenProductosViewModel(), null, "IconPorcentaje"),
            ("Factibilidad Comercial", "rep_factibilidad", () => new ReporteFactibilidadViewModel(), null, "IconUsoDatos"),
            ("Comparativa Anual", "rep_comparativa_anual", () => new ReporteComparativaAnualViewModel(), null, "IconGraficoMultiple"));

        var lazyUsuarios = new Lazy<UsuariosViewModel>(() => new UsuariosViewModel());
        // The Configuración list starts empty so that store entries, when present, come first in
        // the group.
        var config = new List<(string, string, Func<ViewModelBase> vm, string tag, string icon)>();
        // This reads the tiendaActiva value captured near the top, not a fresh Session read.
        if (tiendaActiva)
        {
            // Both store entries use "config_store". On a phone, the removal right after drops
            // "Configuración de tienda" and keeps "Pedidos online".
            config.AddRange(new (string, string, Func<ViewModelBase>, string, string)[]
            {
                ("Configuración de tienda", "config_store", () => new ConfigTiendaViewModel(), null, "IconTienda"),
                ("Pedidos online", "config_store", () => new PedidosOnlineViewModel(), null, "IconCarrito"),
            });
        }
        // La tienda va en Configuración; en el teléfono no es del trabajo diario.
        if (Plataforma.EsTelefono) config.RemoveAll(e => e.Item1 == "Configuración de tienda");
        // Recursos Humanos, Usuarios and Permisos all build a UsuariosViewModel, each gated
        // differently. Permisos passes SoloAdministrador in the permission slot instead of a key
        // string.
        config.AddRange(new (string, string, Func<ViewModelBase>, string, string)[]
        {
            ("Productos", "cfg_productos", () => new ProductosViewModel(), null, "IconProductos"),
            ("Listas de precios", Plataforma.EsTelefono ? "\0" : "cfg_productos", () => new ListasPrecioViewModel(), null, "IconEtiquetas"),
            ("Medios de Pago", "cfg_mediopago", () => new MediosDePagoViewModel(), null, "IconTarjeta"),
            ("Puntos", Plataforma.EsTelefono || Session.SinPuntoDeVenta()
                ? "\0" : "cfg_parametros",
                () => PuntosService.Contratado
                    ? (ViewModelBase)new PuntosConfigViewModel()
                    : new ModuloBloqueadoViewModel("puntos", "Puntos por compra"),
                null, PuntosService.Contratado ? "IconEstrella" : "IconEscudoCandado"),
            ("Proveedores", "cfg_proveedores", () => new ProveedoresViewModel(), null, "IconCamion"),
            ("Sucursales", "cfg_sucursales", () => new SucursalesViewModel(), null, "IconEdificio"),
            ("Recursos Humanos", "cfg_personal", () => new UsuariosViewModel(), null, "IconTarjetaContacto"),
            ("Comunas", "cfg_comunas", () => new ComunasViewModel(), null, "IconUbicacion"),
            ("Usuarios", "cfg_usuarios", () => new UsuariosViewModel(), null, "IconPersonaCirculo"),
            ("Permisos", SoloAdministrador, () => new UsuariosViewModel(), null, "IconEscudoCandado"),
            ("Parámetros", "cfg_parametros", () => new ParametrosViewModel(), null, "IconOpciones"),
            ("Orden de Trabajo", "work_order", () => new ConfigOtViewModel(), null, "IconPortapapelesAjustes"),
            ("Impresión", "", () => new ConfigImpresionViewModel(), null, "IconImprimir"),
        });
        // Mi suscripción is appended after the fixed list, so when SuscripcionService.Disponible
        // is true on a desktop it is the last Configuración entry.
        if (SuscripcionService.Disponible && !Plataforma.EsTelefono)
            config.Add(("Mi suscripción", SoloAdministrador, () => new MiSuscripcionViewModel(), null, "IconCalendarioOk"));
        // Any entry added to config after this call would not reach the menu, because Grupo
        // receives an array copy.
        Grupo("Configuración", "IconParametros", config.ToArray());

        // Ayuda is added as a single item after every group, so it ends Items.
        Items.Add(new NavItem("Ayuda", "IconAyuda", () => new PrivoRix.ViewModels.AyudaViewModel(IrA)));

        // Both loaders run only after the last entry is in Items, so the menu list is complete
        // when they start.
        CargarAtajos();
        CargarBarra();
    }
}
