/*
 * Classifies every table of the SQLite database for synchronization between equipos and installs
 * the triggers that feed the sync_cola queue. The static lists are looked up case-insensitively by
 * the small predicates and by AplicarDisparadores. AplicarDisparadores builds three triggers for
 * each Propias table through DisparadoresDe, and three for each Detalles child that has a foreign
 * key to its parent through DisparadoresDeDetalle. It then hashes that DDL and reinstalls the
 * triggers in one transaction only when the stored fingerprint or the trigger count no longer
 * matches. For the generated SQL to run, each Propias table needs uuid, actualizado_en and borrado
 * columns, and sync_cola needs a unique index on (tabla, fila_uuid) limited to rows where
 * enviado_en IS NULL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Data;

/// <summary>
/// El mapa de sincronización: clasifica cada tabla según quién la mantiene y en qué orden viajan los datos.
/// Propias (viajan por uuid), detalles (viajan con su padre) y locales (no viajan nunca).
/// </summary>
public static class MapaSync
{
    /// <summary>Propias: las tablas que viajan entre equipos, identificadas por su uuid.</summary>
    public static readonly string[] Propias = {
        "config_empresa", "sucursales", "roles", "usuarios", "personal", "cargos", "estado_postulacion",
        "postulantes_rrhh",
        "contrato_plantillas", "personal_contratos", "personal_contratos_pdf",
        "categorias", "subcategorias", "unidades", "productos", "productos_imagenes",
        "proveedores", "clientes", "medios_de_pago", "comunas", "categories", "giros",
        "ventas", "ventas_abonos", "ventas_documentos", "ventas_notas_sii", "compras_factura", "compras_boleta",
        "notas_credito_compra_pendientes", "compras_documentos",
        "inventarios", "inventario_movimientos", "traslados_detalle", "movimientos_inventario",
        "inventario_auditorias", "proveedor_producto_map",
        "cierres_caja", "ingresos_caja", "egresos_caja", "cobranza_gestion", "ventas_prefactura", "ot_parrafos", "ot_ingreso",
        "auditoria_eventos", "auditoria_config",
        "predictor_cliente_estado", "predictor_gestiones",
        "produccion_recetas", "produccion_programa", "produccion_ordenes",
        "precios_cliente", "listas_precio", "productos_precios_lista",
        "productos_codigos_proveedor", "productos_precios_cantidad",
        "compras_proveedor_tipo", "compras_servicio_desc",
        "compras_importacion_bitacora",
        "compras_importacion_descartadas",
        "prefacturacion_servicios",
        "puntos_medios", "puntos_exclusiones", "puntos_consentimientos", "puntos_movimientos",
        "proveedor_lista_productos",
        "produccion_mermas",
        "fabrica_etapas", "fabrica_operarios", "fabrica_avance", "fabrica_tiempos", "fabrica_otros_costos", "fabrica_estandar", "fabrica_perfiles",
        "fabrica_producto_perfil", "fabrica_tareas", "fabrica_tareas_hechas",
        "fabrica_centros",
        "fabrica_calidad_puntos", "fabrica_inspecciones", "fabrica_no_conformidades",
        "fabrica_lotes", "fabrica_lote_consumos", "fabrica_paradas",
        "fabrica_mant_planes", "fabrica_mant_registros",
        "fabrica_subcontratos", "fabrica_oc",
        "fabrica_plan_maestro", "fabrica_producto_estrategia", "produccion_receta_versiones",
        "fabrica_kanban", "fabrica_kanban_senales",
        "fabrica_indirectos",
        "bodega_ubicaciones", "bodega_stock",
        "fabrica_instrumentos", "fabrica_calibraciones", "fabrica_amfe", "fabrica_smed_pasos", "fabrica_5s_auditorias",
        "fabrica_sop", "fabrica_sop_familias", "fabrica_sop_ciclos", "fabrica_habilidades", "fabrica_turnos", "fabrica_asistencia",
        "fabrica_secuencia", "fabrica_formatos", "fabrica_reclamos", "fabrica_recepciones", "fabrica_documentos", "fabrica_cambios",
        "fabrica_mant_ot", "fabrica_medidores", "fabrica_lecturas", "fabrica_incidentes", "fabrica_spc_senales",
        "fabrica_herramentales", "fabrica_herramental_uso",
        "fabrica_haccp_peligros", "fabrica_haccp_desviaciones", "fabrica_haccp_verificaciones", "fabrica_bpm_items", "fabrica_bpm_registros",
        "fabrica_retiros", "pallets", "fabrica_costos_calidad", "fabrica_auditorias", "fabrica_balanceos", "fabrica_sensores",
        "fabrica_cuentas_contables", "fabrica_tratos", "fabrica_bitacora", "fabrica_cierres", "fabrica_firmas", "fabrica_msa", "fabrica_ppap",
        "fabrica_nutricion", "fabrica_modelos", "fabrica_modelo_variantes", "fabrica_series_productos", "fabrica_series", "fabrica_calidad_rangos",
        "corte_materiales", "corte_despieces", "corte_retazos",
        "obras", "obra_partidas", "obra_avances", "obra_estados_pago", "obra_gastos", "obra_bitacora", "obra_ep_adjuntos", "obra_devoluciones",
        "terr_procedimientos", "terr_procedimiento_pasos", "terr_trabajadores", "terr_protocolos", "terr_protocolo_items", "terr_marcaciones",
        "terr_avances", "terr_inconvenientes", "terr_retiros", "terr_vehiculos", "terr_veh_km", "terr_veh_planes",
        "cil_cilindros", "cil_movimientos", "cil_reglas", "cil_precios", "cil_cargos", "cil_garantias",
        "etq_plantillas",
        "terr_veh_mantenciones", "terr_veh_insumos", "terr_veh_cierres", "terr_veh_asignaciones", "terr_tareas", "terr_rendiciones",
        "terr_guias", "terr_cuadrillas", "terr_programa", "terr_requisiciones", "terr_maestranza", "terr_maestranza_horas",
        "terr_maestranza_produccion", "terr_maestranza_revisiones", "terr_novedades", "terr_config",
        "inicio_tableros", "recordatorio_listas", "recordatorios", "adjuntos", "despachos", "despacho_perfiles",
        "clientes_ubicaciones", "territorios_venta", "clientes_actividades", "clientes_tareas", "tareas_tipos", "tareas_comentarios", "tareas_adjuntos",
        "tienda_config", "tienda_banners", "tienda_envio_config", "tienda_envio_options", "tienda_pedidos", "tienda_pedido_adjuntos",
        "tienda_web_contenido", "tienda_web_media", "tienda_productos_web", "tienda_categorias_web", "tienda_colecciones",
        "sii_encargos", "sii_puentes"
    };

    /// <summary>Tablas con ID de alta fija: el código valida contra el ID de cada nombre conocido.</summary>
    public static readonly IReadOnlyDictionary<string, (string col, Dictionary<string, long> ids)> IdsFijos = new Dictionary<string, (string, Dictionary<string, long>)>(StringComparer.OrdinalIgnoreCase)
    {
        // Each entry maps a table to the column that holds the name and to a name-to-id table;
        // both levels ignore case. For example, a roles row whose nombre is "administrador"
        // resolves to id 1, and a medios_de_pago row with tipo "Puntos" resolves to 7.
        ["roles"] = ("nombre", new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
            { ["Administrador"] = 1, ["Vendedor"] = 2, ["Administrativo"] = 3, ["Bodega"] = 4 }),
        ["medios_de_pago"] = ("tipo", new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
            { ["EFECTIVO"] = 1, ["TRANSFERENCIA"] = 2, ["TARJETA"] = 3, ["CHEQUE"] = 4, ["ABONOS"] = 5, ["ANULADO"] = 6, ["PUNTOS"] = 7 }),
    };

    /// <summary>Columnas-ID cuyo nombre no designa la tabla de origen: por tabla, columna → tabla a la que apunta.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> EnlacesImplicitos = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
    {
        ["ventas"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { ["id_cliente"] = "clientes", ["medio_pago_id"] = "medios_de_pago", ["doc_final_id"] = "ventas" },
        ["ventas_detalles"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["producto_id"] = "productos" },
        ["terr_avances"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["cuadrilla_id"] = "terr_cuadrillas" },
        ["terr_retiros"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { ["maestranza_id"] = "terr_maestranza", ["guia_id"] = "terr_guias" },
        ["terr_guias"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["maestranza_id"] = "terr_maestranza" },
        ["recordatorios"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["inconveniente_id"] = "terr_inconvenientes" },
        ["terr_programa"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["inconveniente_id"] = "terr_inconvenientes" },
        ["terr_tareas"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["inconveniente_id"] = "terr_inconvenientes" },
        ["ventas_abonos"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["medio_pago_id"] = "medios_de_pago" },
        ["compras_factura_detalle"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["producto_id"] = "productos" },
        ["cierres_caja_detalle"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { ["venta_id"] = "ventas", ["sucursal_id"] = "sucursales", ["usuario_id"] = "usuarios", ["abono_id"] = "ventas_abonos" },
        ["egresos_caja"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["usuario_id"] = "usuarios" },
        ["ingresos_caja"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["usuario_id"] = "usuarios" },
        ["ventas_notas_sii"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["usuario_id"] = "usuarios" },
        ["personal"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["estado_postulacion_id"] = "estado_postulacion" },
        ["ventas_prefactura"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { ["id_cliente"] = "clientes", ["factura_id"] = "ventas" },
        ["ventas_prefactura_abonos"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["medio_pago_id"] = "medios_de_pago" },
        ["cierres_caja"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["anulado_por"] = "usuarios" },
        ["produccion_ordenes"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["entregada_por"] = "usuarios" },
    };

    /// <summary>Columnas que parecen enlaces pero no lo son: no se traducen entre equipos.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> NoSonEnlaces = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["auditoria_eventos"] = new[] { "entidad_id" },
        ["inventario_movimientos"] = new[] { "doc_ref_id" },
        ["movimientos_inventario"] = new[] { "id_movimiento" },
        ["traslados_detalle"] = new[] { "comprobante_id" },
        ["inventario_auditorias"] = new[] { "movimiento_aplicacion_id" },
        ["despachos_detalle"] = new[] { "venta_detalle_id" },
        ["produccion_ordenes"] = new[] { "recibido_por" },
        ["tienda_notif_visto"] = new[] { "usuario_id", "last_seen_id" },
        ["compras_propuestas"] = new[] { "det_id", "producto_id" },
        ["proto_productos"] = new[] { "categoria_id", "subcategoria_id", "producto_id" },
        ["proto_importacion_lineas"] = new[] { "importacion_id", "producto_id", "det_id" },
        ["proto_importaciones"] = new[] { "compra_id", "compra_ref_id", "deshecha_por" },
        ["proto_codigos_proveedor"] = new[] { "proto_id" },
        ["proto_codigos_aprendidos"] = new[] { "codigo_id" },
        ["fabrica_sensor_lecturas"] = new[] { "sensor_id", "orden_id" },
        ["fabrica_sensor_horas"] = new[] { "sensor_id", "orden_id" },
        ["fabrica_sensor_eventos"] = new[] { "sensor_id", "orden_id" },
        ["fabrica_sensor_estado"] = new[] { "sensor_id", "parada_id" },
        ["fabrica_sensor_piezas"] = new[] { "sensor_id" },
        ["fabrica_cierres"] = new[] { "pedido_por", "resuelto_por" },
        ["compras_factura"] = new[] { "visado_por" },
        ["compras_boleta"] = new[] { "visado_por" },
        ["terr_protocolos"] = new[] { "elaborado_por", "revisado_por", "controlado_por" },
        ["terr_procedimientos"] = new[] { "elaborado_por", "revisado_por" },
        ["terr_guias"] = new[] { "entregado_por", "recibido_por" },
        ["ventas_borradores"] = new[] { "sucursal_id" },
    };

    /// <summary>Lo que se elimina al recibir la baja de su dueño: documentos y cobros.</summary>
    public static readonly HashSet<string> SeEliminanAlRecibirBaja = new(StringComparer.OrdinalIgnoreCase)
    {
        "ventas", "ventas_abonos", "ventas_notas_sii", "inventario_movimientos", "movimientos_inventario", "compras_factura", "compras_boleta",
        "notas_credito_compra_pendientes", "compras_documentos", "cierres_caja", "egresos_caja", "ingresos_caja", "auditoria_eventos", "ot_ingreso", "traslados_detalle", "inventario_auditorias",
    };

    /// <summary>Lo que muere en cascada con su padre (tabla hija y columna FK), en la misma transacción.</summary>
    public static readonly IReadOnlyDictionary<string, (string tabla, string colFk)[]> MuerenCon = new Dictionary<string, (string, string)[]>(StringComparer.OrdinalIgnoreCase)
    {
        // A venta lists seven children, all linked by venta_id. cierres_caja_detalle also appears
        // under ventas_abonos, linked there by abono_id, so a cash-close line can be reached from
        // either parent through a different column.
        ["ventas"] = new[] { ("ventas_documentos", "venta_id"), ("ventas_abonos", "venta_id"), ("ventas_notas_sii", "venta_id"), ("cobranza_gestion", "venta_id"), ("despachos_detalle", "venta_id"), ("ventas_prefactura_detalle", "venta_id"), ("cierres_caja_detalle", "venta_id") },
        ["ventas_abonos"] = new[] { ("cierres_caja_detalle", "abono_id") },
        ["cierres_caja"] = new[] { ("ingresos_caja", "caja_id"), ("egresos_caja", "caja_id") },
    };

    /// <summary>Tablas de detalle: clave = hijo; valor = su padre.</summary>
    public static readonly IReadOnlyDictionary<string, string> Detalles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["ventas_detalles"] = "ventas",
        ["compras_factura_detalle"] = "compras_factura",
        ["cierres_caja_detalle"] = "cierres_caja",
        ["productos_pack_detalle"] = "productos",
        ["rol_permiso"] = "roles",
        ["ventas_prefactura_detalle"] = "ventas_prefactura",
        ["ventas_prefactura_abonos"] = "ventas_prefactura",
        ["inventario_auditoria_detalles"] = "inventario_auditorias",
        ["ot_items"] = "ot_ingreso",
        ["ot_ingreso_parrafos"] = "ot_ingreso",
        ["produccion_recetas_detalle"] = "produccion_recetas",
        ["produccion_receta_subproductos"] = "produccion_recetas",
        ["produccion_ordenes_detalle"] = "produccion_ordenes",
        ["obra_apu"] = "obra_partidas",
        ["obra_ep_detalle"] = "obra_estados_pago",
        ["despachos_detalle"] = "despachos",
        ["despacho_perfiles_productos"] = "despacho_perfiles",
        ["fabrica_perfil_etapas"] = "fabrica_perfiles",
        ["fabrica_oc_detalle"] = "fabrica_oc",
        ["terr_guia_detalle"] = "terr_guias",
        ["terr_requisicion_detalle"] = "terr_requisiciones",
        ["terr_maestranza_piezas"] = "terr_maestranza",
        ["terr_cuadrilla_miembros"] = "terr_cuadrillas",
        ["terr_obra_protocolos"] = "obras",
        ["terr_maestranza_bitacora"] = "terr_maestranza",
        ["terr_requisicion_pasos"] = "terr_requisiciones",
        ["fabrica_nc_acciones"] = "fabrica_no_conformidades",
        ["fabrica_mant_plan_repuestos"] = "fabrica_mant_planes",
        ["fabrica_mant_repuestos"] = "fabrica_mant_registros",
        ["fabrica_5s_acciones"] = "fabrica_5s_auditorias",
        ["fabrica_modelo_medidas"] = "fabrica_modelos",
        ["fabrica_modelo_lineas"] = "fabrica_modelos",
        ["fabrica_serie_eventos"] = "fabrica_series",
        ["fabrica_reclamo_acciones"] = "fabrica_reclamos",
        ["fabrica_documento_revisiones"] = "fabrica_documentos",
        ["fabrica_cambio_tareas"] = "fabrica_cambios",
        ["fabrica_mant_ot_chequeo"] = "fabrica_mant_ot",
        ["fabrica_herramental_productos"] = "fabrica_herramentales",
        ["fabrica_herramental_eventos"] = "fabrica_herramentales",
        ["pallet_items"] = "pallets",
        ["fabrica_auditoria_items"] = "fabrica_auditorias",
        ["tienda_pedido_detalles"] = "tienda_pedidos",
        ["tienda_pedido_historial"] = "tienda_pedidos",
        ["tienda_envio_option_branches"] = "tienda_envio_options",
        ["tienda_coleccion_items"] = "tienda_colecciones",
    };

    /// <summary>Locales: tablas de cada equipo que no viajan nunca.</summary>
    public static readonly string[] Locales = { "ui_prefs", "terr_maestranza_adjuntos", "config", "permisos", "sync_cola", "sync_alias", "sync_espera", "sync_vistos", "sqlite_sequence", "tienda_notif_visto", "compras_propuestas", "ventas_borradores", "proto_productos", "proto_importaciones", "proto_importacion_lineas", "proto_codigos_proveedor", "proto_codigos_aprendidos",
        "proto_marcas", "compras_abreviaturas",
        "fabrica_sensor_lecturas", "fabrica_sensor_estado", "fabrica_sensor_piezas", "fabrica_sensor_horas", "fabrica_sensor_eventos", "fabrica_tablet_recibidos" };

    /// <summary>Columnas de control que viajan con toda fila propia.</summary>
    public static readonly string[] ColumnasViajeras = { "uuid", "actualizado_en", "borrado" };

    /// <summary>Columnas IDENTIDAD: las que identifican la fila buscando por elección; viajan con el
    /// alta. Una identidad nunca se edita: cambiarla es borrar + crear.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> ClavesDeIdentidad = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["roles"] = new[] { "nombre" },
        ["medios_de_pago"] = new[] { "tipo" },
        ["usuarios"] = new[] { "usuario" },
        ["productos"] = new[] { "codigo" },
        ["clientes"] = new[] { "rut" },
        ["proveedores"] = new[] { "rut" },
        ["categorias"] = new[] { "nombre" },
        ["subcategorias"] = new[] { "nombre" },
        ["unidades"] = new[] { "nombre" },
        ["sucursales"] = new[] { "nombre" },
        ["comunas"] = new[] { "comuna" },
        ["categories"] = new[] { "name" },
        ["giros"] = new[] { "nombre" },
        ["cargos"] = new[] { "nombre" },
        ["estado_postulacion"] = new[] { "nombre" },
        ["auditoria_config"] = new[] { "clave" },
        ["tareas_tipos"] = new[] { "nombre" },
        ["tienda_pedidos"] = new[] { "codigo" },
        ["tienda_envio_options"] = new[] { "option_key" },
        ["tienda_web_contenido"] = new[] { "clave" },
        ["tienda_colecciones"] = new[] { "nombre" },
        ["sii_puentes"] = new[] { "equipo" },
        ["fabrica_etapas"] = new[] { "nombre" },
        ["fabrica_operarios"] = new[] { "nombre" },
        ["fabrica_avance"] = new[] { "clave" },
        ["fabrica_perfiles"] = new[] { "nombre" },
        ["fabrica_tareas_hechas"] = new[] { "clave" },
        ["fabrica_plan_maestro"] = new[] { "clave" },
        ["fabrica_producto_estrategia"] = new[] { "clave" },
        ["bodega_ubicaciones"] = new[] { "codigo" },
        ["fabrica_instrumentos"] = new[] { "codigo" },
        ["fabrica_documentos"] = new[] { "codigo" },
        ["fabrica_medidores"] = new[] { "codigo" },
        ["fabrica_herramentales"] = new[] { "codigo" },
        ["fabrica_sensores"] = new[] { "codigo" },
        ["fabrica_cuentas_contables"] = new[] { "clave" },
        ["fabrica_bitacora"] = new[] { "equipo", "secuencia" },
        ["fabrica_nutricion"] = new[] { "clave" },
        ["fabrica_series_productos"] = new[] { "clave" },
        ["fabrica_series"] = new[] { "serie" },
        ["fabrica_calidad_rangos"] = new[] { "clave" },
        ["fabrica_herramental_uso"] = new[] { "clave" },
        ["pallets"] = new[] { "codigo" },
        ["fabrica_balanceos"] = new[] { "clave" },
        ["fabrica_haccp_verificaciones"] = new[] { "clave" },
        ["fabrica_bpm_items"] = new[] { "clave" },
        ["fabrica_bpm_registros"] = new[] { "clave" },
        ["fabrica_sop"] = new[] { "clave" },
        ["fabrica_habilidades"] = new[] { "clave" },
        ["fabrica_secuencia"] = new[] { "clave" },
        ["fabrica_formatos"] = new[] { "clave" },
        ["fabrica_turnos"] = new[] { "nombre" },
        ["fabrica_asistencia"] = new[] { "clave" },
        ["fabrica_sop_familias"] = new[] { "familia" },
        ["fabrica_sop_ciclos"] = new[] { "mes" },
        ["bodega_stock"] = new[] { "clave" },
        ["fabrica_centros"] = new[] { "nombre" },
        ["fabrica_lotes"] = new[] { "codigo" },
        ["obras"] = new[] { "codigo" },
        ["terr_vehiculos"] = new[] { "patente" },
        ["terr_protocolos"] = new[] { "nombre" },
        ["terr_veh_planes"] = new[] { "nombre" },
        ["terr_veh_cierres"] = new[] { "fecha" },
        ["terr_config"] = new[] { "clave" },
        ["cil_cilindros"] = new[] { "codigo" },
        ["cil_reglas"] = new[] { "clave" },
        ["cil_precios"] = new[] { "clave" },
        ["etq_plantillas"] = new[] { "nombre" },
        ["inicio_tableros"] = new[] { "usuario" },
    };

    /// <summary>Tablas de una sola fila.</summary>
    public static readonly string[] Singletons = { "config_empresa", "tienda_config", "tienda_envio_config" };

    /// <summary>Columnas que cada equipo guarda para sí y no se sobrescriben al recibir la fila.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> ColumnasDeCadaEquipo = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["config_empresa"] = new[] { "modulos" },
    };

    /// <summary>
    /// Maps a table to one column name. The only entry is permisos, which Locales also lists, so it
    /// names a table that is never queued by the triggers built here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ClavesNaturales = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["permisos"] = "flag" };

    /// <summary>
    /// Linear, case-insensitive scan of the three names in Singletons; "Tienda_Config" returns
    /// true.
    /// </summary>
    public static bool EsSingleton(string tabla) => Singletons.Contains(tabla, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both levels ignore case, and an unknown table simply yields false through TryGetValue. Only
    /// config_empresa.modulos currently returns true, for example ("CONFIG_EMPRESA", "Modulos").
    /// </summary>
    public static bool EsColumnaDeCadaEquipo(string tabla, string columna) =>
        ColumnasDeCadaEquipo.TryGetValue(tabla, out var cs) && cs.Contains(columna, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Linear scan of the whole Propias array on each call, comparing without regard to case.
    /// </summary>
    public static bool EsPropia(string tabla) => Propias.Contains(tabla, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True when the table is in Propias, is a key of Detalles, or is in Locales. For example,
    /// sync_cola is classified as local and ventas_detalles as a detail. A table missing from all
    /// three lists returns false.
    /// </summary>
    public static bool EstaClasificada(string tabla) => EsPropia(tabla) || Detalles.ContainsKey(tabla) || Locales.Contains(tabla, StringComparer.OrdinalIgnoreCase);

    /// <summary>Instala los disparadores de la cola de sincronización: los de cada tabla propia y los de cada
    /// detalle que tenga FK hacia su padre. Si la huella guardada coincide y están todos, no hace nada.</summary>
    public static void AplicarDisparadores(SqliteConnection cn)
    {
        // Holds every CREATE TRIGGER statement in generation order. The full text and its order
        // feed the fingerprint below, so reordering Propias or editing any trigger template
        // changes the hash and forces a reinstall.
        var ddl = new List<string>();
        // Each Propias table contributes three statements, for insert, update and delete, in array
        // order.
        foreach (var t in Propias) ddl.AddRange(DisparadoresDe(t));
        // Each Detalles pair is deconstructed as child table and parent table.
        foreach (var (hijo, padre) in Detalles)
        {
            var columna = Db.Query(cn, $"PRAGMA foreign_key_list({hijo})")
                .FirstOrDefault(f => string.Equals(f["table"] as string, padre, StringComparison.OrdinalIgnoreCase))?["from"] as string;
            // A detail without an FK to its parent gets no triggers, so edits to its rows queue
            // nothing for the parent.
            if (columna != null) ddl.AddRange(DisparadoresDeDetalle(hijo, padre, columna));
        }
        // Fingerprint is the SHA-256 of all statements joined with "\n", written as 64 uppercase
        // hex characters. Any change to the table lists, the trigger templates or a detected FK
        // column changes it.
        var huellaActual = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", ddl))));
        // The check can fail before ui_prefs exists; in that case control falls through to a full
        // reinstall.
        try
        {
            // Reads the fingerprint stored by the last successful install under the key
            // sync_disparadores_huella.
            var guardada = Db.Scalar<string>(cn, "SELECT valor FROM ui_prefs WHERE clave = 'sync_disparadores_huella'");
            // Counts the sync triggers actually present, whatever code created them.
            var reales = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM sqlite_master WHERE type='trigger' AND name LIKE 'tg_sync_%'");
            // Each generated statement holds exactly one CREATE TRIGGER. With two Propias tables
            // and one detail that has an FK, this gives 3 × 2 + 3 = 9.
            var esperados = ddl.Count(s => s.Contains("CREATE TRIGGER", StringComparison.OrdinalIgnoreCase));
            // Both conditions must hold. A matching hash with one trigger dropped by hand gives
            // reales 8 against esperados 9, so the triggers are reinstalled.
            if (guardada == huellaActual && reales == esperados) return;    // ya están: salir sin tocar nada
        }
        catch { /* sin tabla ui_prefs o sin fila: se reinstalan abajo */ }
        // Dropping and recreating run in one transaction. If any statement throws before Commit,
        // disposing the transaction rolls everything back and the previous triggers stay in place.
        using var tx = cn.BeginTransaction();
        // Drops every existing sync trigger, including those of tables no longer listed, so only
        // the current DDL remains afterwards.
        foreach (var fila in Db.Query(cn,
            "SELECT name FROM sqlite_master WHERE type='trigger' AND name LIKE 'tg_sync_%'"))
            Db.Execute(cn, $"DROP TRIGGER IF EXISTS {fila["name"]}");
        // Creates the triggers in the same order that was hashed.
        foreach (var d in ddl) Db.Execute(cn, d);
        // The fingerprint is written inside the same transaction. If this write fails, the error
        // is ignored, and the next call finds no matching fingerprint and reinstalls again.
        try { Db.Execute(cn,
            "INSERT OR REPLACE INTO ui_prefs (clave, valor) VALUES ('sync_disparadores_huella', $h)",
            ("$h", huellaActual)); }
        catch { }
        // Makes the drops, the new triggers and the stored fingerprint visible together.
        tx.Commit();
    }

    /// <summary>Los disparadores de una tabla de detalle: al cambiar una fila del hijo, encola 'cambio' en el padre.</summary>
    public static IEnumerable<string> DisparadoresDeDetalle(string hijo, string padre, string columna)
    {
        // Insert and update read the child's NEW row, while delete must read OLD because the
        // deleted row only exists as OLD.
        foreach (var (sufijo, fila) in new[] { ("ins", "NEW"), ("upd", "NEW"), ("del", "OLD") })
        {
            // Maps the name suffix to the SQL event, so "ins" builds tg_sync_det_ins_{hijo} AFTER
            // INSERT.
            var evento = sufijo switch { "ins" => "INSERT", "upd" => "UPDATE", _ => "DELETE" };
            // Any change to a child line queues 'cambio' for the parent row found through the FK
            // column. For example, inserting into ventas_detalles with venta_id 7 queues
            // ('ventas', uuid of venta 7). If the parent is missing or its uuid is null or empty,
            // the SELECT yields no row and nothing is queued. When a pending unsent entry already
            // exists, only encolado_en is refreshed, so a pending 'alta' or 'baja' keeps its
            // operation.
            yield return $"\nCREATE TRIGGER tg_sync_det_{sufijo}_{hijo} AFTER {evento} ON {hijo} BEGIN\n" +
                "  INSERT INTO sync_cola (tabla, fila_uuid, operacion, encolado_en)\n" +
                $"  SELECT '{padre}', p.uuid, 'cambio', datetime('now','localtime')\n" +
                $"    FROM {padre} p WHERE p.id = {fila}.{columna} AND p.uuid IS NOT NULL AND p.uuid <> ''\n" +
                "  ON CONFLICT (tabla, fila_uuid) WHERE enviado_en IS NULL DO UPDATE SET\n" +
                "    encolado_en = excluded.encolado_en;\n" +
                "END";
        }
    }

    /// <summary>Los disparadores de una tabla propia: alta (con uuid si falta), cambio/baja lógica y borrado físico.</summary>
    public static IEnumerable<string> DisparadoresDe(string t)
    {
        // Gives the new row a random 32-hex-character uuid when it has none and stamps
        // actualizado_en. The queue row reads the uuid back from the table, because NEW still
        // holds the value from before this UPDATE. This UPDATE can itself fire tg_sync_upd, which
        // queues 'cambio'; the upsert below then turns that pending entry into 'alta', because its
        // CASE keeps 'alta' or takes the new operation.
        yield return $"\nCREATE TRIGGER tg_sync_ins_{t} AFTER INSERT ON {t} BEGIN\n" +
            $"  UPDATE {t} SET uuid = CASE WHEN NEW.uuid IS NULL OR NEW.uuid = ''\n" +
            "                             THEN lower(hex(randomblob(16))) ELSE NEW.uuid END,\n" +
            "                 actualizado_en = datetime('now','localtime')\n" +
            "   WHERE rowid = NEW.rowid;\n" +
            "  INSERT INTO sync_cola (tabla, fila_uuid, operacion, encolado_en)\n" +
            $"  SELECT '{t}', x.uuid, 'alta', datetime('now','localtime')\n" +
            $"    FROM {t} x WHERE x.rowid = NEW.rowid\n" +
            "  ON CONFLICT (tabla, fila_uuid) WHERE enviado_en IS NULL DO UPDATE SET\n" +
            "    encolado_en = excluded.encolado_en,\n" +
            "    operacion = CASE WHEN sync_cola.operacion = 'alta' THEN 'alta' ELSE excluded.operacion END;\n" +
            "END";
        // Stamps actualizado_en only when the statement left it unchanged or null, so an UPDATE
        // that sets its own timestamp keeps it. Queues 'baja' only on the change from borrado 0 to
        // 1; restoring a row from 1 to 0, or an OLD.borrado of NULL, queues 'cambio'. A row still
        // pending as 'alta' stays 'alta' even when it is edited or soft-deleted before sending.
        yield return $"\nCREATE TRIGGER tg_sync_upd_{t} AFTER UPDATE ON {t} BEGIN\n" +
            $"  UPDATE {t} SET actualizado_en = datetime('now','localtime')\n" +
            "   WHERE rowid = NEW.rowid\n" +
            "     AND (NEW.actualizado_en IS OLD.actualizado_en OR NEW.actualizado_en IS NULL);\n" +
            "  INSERT INTO sync_cola (tabla, fila_uuid, operacion, encolado_en)\n" +
            $"  VALUES ('{t}', NEW.uuid,\n" +
            "          CASE WHEN NEW.borrado = 1 AND OLD.borrado = 0 THEN 'baja' ELSE 'cambio' END,\n" +
            "          datetime('now','localtime'))\n" +
            "  ON CONFLICT (tabla, fila_uuid) WHERE enviado_en IS NULL DO UPDATE SET\n" +
            "    encolado_en = excluded.encolado_en,\n" +
            "    operacion = CASE WHEN sync_cola.operacion = 'alta' THEN 'alta' ELSE excluded.operacion END;\n" +
            "END";
        // A physical delete queues 'baja' with the deleted row's uuid and overwrites any pending
        // operation, including an unsent 'alta'.
        yield return $"\nCREATE TRIGGER tg_sync_del_{t} AFTER DELETE ON {t} BEGIN\n" +
            "  INSERT INTO sync_cola (tabla, fila_uuid, operacion, encolado_en)\n" +
            $"  VALUES ('{t}', OLD.uuid, 'baja', datetime('now','localtime'))\n" +
            "  ON CONFLICT (tabla, fila_uuid) WHERE enviado_en IS NULL DO UPDATE SET\n" +
            "    encolado_en = excluded.encolado_en, operacion = 'baja';\n" +
            "END";
    }

    /// <summary>Cantidad de filas de la cola aún no enviadas.</summary>
    public static long Pendientes(SqliteConnection cn) =>
        Db.Scalar<long>(cn, "SELECT COUNT(*) FROM sync_cola WHERE enviado_en IS NULL");
}
