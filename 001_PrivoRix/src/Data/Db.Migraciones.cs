using System;
using Microsoft.Data.Sqlite;
using PrivoRix.Models;

namespace PrivoRix.Data
{
    public static partial class Db
    {
        /// <summary>
        /// This runs at every startup against an existing database, so each step has to be safe to
        /// repeat. EnsureColumn adds a column only when it is missing. Each data move is guarded by
        /// a column check, a stored-definition check, NOT EXISTS, or a condition that no longer
        /// matches once the step is done. New NOT NULL columns need a DEFAULT, because SQLite's
        /// ALTER TABLE ADD COLUMN rejects NOT NULL without one.
        /// </summary>
        private static void Migrate(SqliteConnection cn)
        {
            EnsureColumn(cn, "config_empresa", "validar_stock", "INTEGER NOT NULL DEFAULT 0");
            // balanza: prefijos y tipo de código que la etiqueta lleva el peso
            EnsureColumn(cn, "config_empresa", "balanza_prefijos", "TEXT NOT NULL DEFAULT '20,25,26'");
            EnsureColumn(cn, "config_empresa", "balanza_modo", "TEXT NOT NULL DEFAULT 'peso'");
            EnsureColumn(cn, "config_empresa", "ciudad_sii", "TEXT NOT NULL DEFAULT ''");  // ciudad para DTEs al SII (si no hay en el domicilio)
            EnsureColumn(cn, "usuarios", "debe_cambiar_clave", "INTEGER NOT NULL DEFAULT 0");

            // permiso retirado: se quita de los roles que lo tenían y del catálogo de permisos
            Execute(cn, @"DELETE FROM rol_permiso WHERE permiso_id IN
                      (SELECT id FROM permisos WHERE flag = 'rep_ventas_productos')");
            // Role links are removed before the permission itself, because the subquery on the
            // line above finds the permission ids only while the permission rows still exist.
            Execute(cn, @"DELETE FROM permisos WHERE flag = 'rep_ventas_productos'");

            // imágenes: productos_imagenes admitía UNA imagen por producto (UNIQUE) — había que
            // reconstruir la tabla quitando esa restricción que ya no corresponde.
            var defImagenes = Scalar<string>(cn,
                "SELECT sql FROM sqlite_master WHERE type='table' AND name='productos_imagenes'");
            // This test matches any "UNIQUE" text in the stored CREATE statement, not only the
            // per-product constraint. After the rebuild, the new definition contains no UNIQUE, so
            // the branch does not run again.
            if (defImagenes != null && defImagenes.Contains("UNIQUE"))
            {
                // The old table is renamed first so that the new table can take the original name.
                // Rows are then copied across with their ids, so references to image ids stay
                // valid.
                Execute(cn, "ALTER TABLE productos_imagenes RENAME TO productos_imagenes_vieja");
                Execute(cn, @"CREATE TABLE productos_imagenes (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                producto_id INTEGER NOT NULL REFERENCES productos(id),
                imagen_base64 TEXT NOT NULL,
                mime_type TEXT NOT NULL DEFAULT 'image/jpeg',
                uploaded_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                orden INTEGER NOT NULL DEFAULT 0)");
                // The id is copied explicitly so each image keeps its identity. AUTOINCREMENT then
                // continues above the highest copied id.
                Execute(cn, @"INSERT INTO productos_imagenes (id, producto_id, imagen_base64, mime_type, uploaded_at, orden)
                          SELECT id, producto_id, imagen_base64, mime_type, uploaded_at, orden
                            FROM productos_imagenes_vieja");
                // The old table is dropped only after the copy succeeds. Any index on it is
                // dropped with it, which is why the producto_id index is recreated on the next
                // line.
                Execute(cn, "DROP TABLE productos_imagenes_vieja");
                // The index on producto_id is needed again now that a product can have several
                // image rows.
                Execute(cn, @"CREATE INDEX IF NOT EXISTS idx_productos_imagenes_producto ON productos_imagenes(producto_id)");
            }

            // usuarios: ligar el acceso a Control Total con un trabajador del personal
            EnsureColumn(cn, "usuarios", "personal_id", "INTEGER REFERENCES personal(id)");

            EnsureColumn(cn, "categorias", "descripcion", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "categorias", "venta_online", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(cn, "categorias", "created_at", "TEXT");
            EnsureColumn(cn, "categorias", "updated_at", "TEXT");
            EnsureColumn(cn, "subcategorias", "descripcion", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "subcategorias", "venta_online", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(cn, "subcategorias", "created_at", "TEXT");
            EnsureColumn(cn, "subcategorias", "updated_at", "TEXT");
            EnsureColumn(cn, "productos", "subcategoria_id", "INTEGER REFERENCES subcategorias(id)");
            EnsureColumn(cn, "productos", "descripcion", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "productos", "margen", "REAL");
            EnsureColumn(cn, "productos", "venta_online", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(cn, "productos", "es_delivery", "INTEGER NOT NULL DEFAULT 0");

            // el código del proveedor pasa a ser una TABLA (varios por producto y proveedor), así
            // que los códigos que estaban guardados en las columnas planas se migran una sola vez.
            EnsureColumn(cn, "productos", "costo_fuente", "TEXT NOT NULL DEFAULT 'manual'");
            // This move runs only while the flat column codigo_prov1 still exists. The flat
            // columns are kept, so this block runs on every startup. It stays idempotent because
            // each flat code is blanked after it is copied, and NOT EXISTS skips any row already
            // present.
            if (TieneColumna(cn, "productos", "codigo_prov1"))
            {
                // Supplier slots 1 and 2 are handled the same way. The slot number is put into the
                // column names, for example proveedor2_rut and codigo_prov2.
                foreach (var n in new[] { "1", "2" })
                {
                    // The insert and the blanking run in one batch. The flat code is cleared only
                    // after it has been copied, so a second pass finds nothing to copy. Codes are
                    // trimmed, and blank or NULL codes are skipped. The duplicate check compares
                    // product, supplier RUT and trimmed code. A NULL RUT never equals anything in
                    // SQL, so such a row would not count as a duplicate.
                    Execute(cn, $@"INSERT INTO productos_codigos_proveedor (producto_id, proveedor_rut, proveedor_nombre, codigo)
                               SELECT p.id, p.proveedor{n}_rut, p.proveedor{n}_nombre, TRIM(p.codigo_prov{n}) FROM productos p
                                WHERE TRIM(IFNULL(p.codigo_prov{n}, '')) <> ''
                                  AND NOT EXISTS (SELECT 1 FROM productos_codigos_proveedor c WHERE c.producto_id = p.id
                                                  AND c.proveedor_rut = p.proveedor{n}_rut AND c.codigo = TRIM(p.codigo_prov{n}));
                               UPDATE productos SET codigo_prov{n} = '' WHERE TRIM(IFNULL(codigo_prov{n}, '')) <> ''");
                }
            }

            // PDFs de proveedores: documentos importados como entradas de stock y su estado
            EnsureColumn(cn, "proto_productos", "producto_id", "INTEGER");
            // Each pair is a column name and its SQL type and default, added to
            // proto_importaciones if missing.
            foreach (var (nombre, tipo) in new[] {
                ("compra_id", "INTEGER"), ("compra_creada", "INTEGER NOT NULL DEFAULT 0"),
                ("compra_ref_id", "INTEGER"), ("ref_pago", "TEXT"), ("ref_adeudado", "REAL"),
                ("estado", "TEXT NOT NULL DEFAULT 'INGRESADA'"), ("lote", "TEXT NOT NULL DEFAULT ''"),
                ("archivo", "TEXT NOT NULL DEFAULT ''"),
                ("deshecha_en", "TEXT"), ("deshecha_por", "TEXT") })
                EnsureColumn(cn, "proto_importaciones", nombre, tipo);
            EnsureColumn(cn, "proto_importacion_lineas", "det_id", "INTEGER");
            EnsureColumn(cn, "proto_importacion_lineas", "calce", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "prefacturacion_servicios", "pago_avisado", "INTEGER NOT NULL DEFAULT 0");
            // el programa de puntos: configuración del programa en la empresa
            foreach (var (nombre, tipo) in new[] {
                ("puntos_activo", "INTEGER NOT NULL DEFAULT 0"), ("puntos_valor", "REAL NOT NULL DEFAULT 1"),
                ("puntos_minimo", "INTEGER NOT NULL DEFAULT 0"), ("puntos_tope_pct", "REAL NOT NULL DEFAULT 100"),
                ("puntos_vigencia_meses", "INTEGER NOT NULL DEFAULT 0"), ("puntos_inactivos_meses", "INTEGER NOT NULL DEFAULT 24"),
                ("puntos_texto_programa", "TEXT NOT NULL DEFAULT ''"), ("puntos_texto_consentimiento", "TEXT NOT NULL DEFAULT ''"),
                ("puntos_texto_analisis", "TEXT NOT NULL DEFAULT ''"), ("puntos_version", "INTEGER NOT NULL DEFAULT 1") })
                EnsureColumn(cn, "config_empresa", nombre, tipo);
            EnsureColumn(cn, "productos_codigos_proveedor", "descripcion", "TEXT NOT NULL DEFAULT ''");  // catálogo por PDFs

            // un abono por parcialidad puede quedar asociado a UNA fila de caja (la del cierre)
            EnsureColumn(cn, "cierres_caja_detalle", "abono_id", "INTEGER REFERENCES ventas_abonos(id)");
            EnsureColumn(cn, "clientes", "lista_precio_id", "INTEGER REFERENCES listas_precio(id)");
            EnsureColumn(cn, "ventas", "lista_precio_id", "INTEGER REFERENCES listas_precio(id)"); // lista elegida en la venta
            EnsureColumn(cn, "tienda_config", "lista_precio_id", "INTEGER REFERENCES listas_precio(id)"); // lista que ve la tienda online

            // plazo a crédito (contado / 30 / 60 / 90 días / personalizado)
            EnsureColumn(cn, "ventas", "fecha_vencimiento", "TEXT");
            EnsureColumn(cn, "clientes", "dias_plazo", "INTEGER NOT NULL DEFAULT 0");

            // datos del cliente: ubicación en Google Maps y comuna como lista desplegable — la
            // comuna se importa a la tabla comunas y el campo texto queda reemplazado por comuna_id
            // (el texto antiguo se conserva por compatibilidad).
            EnsureColumn(cn, "clientes", "ubicacion_mapas", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "clientes", "comuna_id", "INTEGER REFERENCES comunas(id)");
            // Clasificación comercial del cliente (campo Clasificación de la ficha)
            EnsureColumn(cn, "clientes", "categoria_id", "INTEGER REFERENCES categories(id)");
            // Etapa comercial del cliente (CRM del mapa de clientes), guardada en el cliente mismo.
            // NULL = sin etapa asignada todavía.
            EnsureColumn(cn, "clientes", "pipeline_estado", "TEXT");

            // The distinct, non-blank client comuna texts are added to the catalog. The comparison
            // ignores case and surrounding spaces, so " Ñuñoa" and "ñuñoa" count as the same name.
            // SQLite's lower() folds only ASCII letters, so accented capitals can still produce
            // separate rows. This must run before the UPDATE below so that every comuna text has a
            // catalog row to point to.
            Execute(cn, @"INSERT INTO comunas (comuna, activo)
                      SELECT DISTINCT trim(comuna), 1 FROM clientes
                       WHERE trim(IFNULL(comuna,'')) <> ''
                         AND lower(trim(comuna)) NOT IN (SELECT lower(comuna) FROM comunas)");
            // Only clients without a comuna_id and with a non-blank text are linked, so a link
            // already chosen by hand is never overwritten. LIMIT 1 picks one row when the catalog
            // holds several names that differ only in case.
            Execute(cn, @"UPDATE clientes SET comuna_id = (SELECT co.id FROM comunas co
                                                        WHERE lower(co.comuna) = lower(trim(clientes.comuna)) LIMIT 1)
                       WHERE comuna_id IS NULL AND trim(IFNULL(comuna,'')) <> ''");
            // giros de los clientes: los textuales se importan a la tabla giros; los que son
            // sólo dígitos quedan marcados como borrados.
            Execute(cn, @"INSERT INTO giros (nombre, estado)
                      SELECT DISTINCT trim(giro), 1 FROM clientes
                       WHERE trim(IFNULL(giro,'')) <> ''
                         AND trim(giro) GLOB '*[^0-9]*'
                         AND lower(trim(giro)) NOT IN (SELECT lower(nombre) FROM giros)");
            // Giros whose trimmed name is all digits are marked as deleted. This includes rows
            // that were already in the giros table. Rows already marked are skipped, so repeating
            // the step changes nothing.
            Execute(cn, @"UPDATE giros SET borrado = 1 WHERE borrado = 0 AND trim(nombre) NOT GLOB '*[^0-9]*'");

            // unidades de medida: catálogo real
            EnsureColumn(cn, "unidades", "activo", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn(cn, "unidades", "created_at", "TEXT");
            EnsureColumn(cn, "unidades", "updated_at", "TEXT");
            // imagen del documento (cotización) para compartirlo
            EnsureColumn(cn, "ventas", "docu_imagen_base64", "TEXT");
            EnsureColumn(cn, "ventas", "atencion", "TEXT NOT NULL DEFAULT ''");  // a la atención de (al imprimir)
            EnsureColumn(cn, "ventas", "condiciones", "TEXT NOT NULL DEFAULT ''");  // condiciones de este documento (al imprimir)
            EnsureColumn(cn, "ventas", "validez_doc", "TEXT NOT NULL DEFAULT ''");  // vigencia al imprimir
            EnsureColumn(cn, "ventas", "doc_final_id", "INTEGER");  // doc. de venta a que dio origen (cotiza./pedido facturado)

            // encabezado/pie del documento (ticket, cotización)
            EnsureColumn(cn, "config_empresa", "sitio_web", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "config_empresa", "datos_transferencia", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "config_empresa", "pie_firma", "TEXT NOT NULL DEFAULT ''");
            // pie de cotización/pedido personalizado
            EnsureColumn(cn, "config_empresa", "validez_documento", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "config_empresa", "condiciones_pago", "TEXT NOT NULL DEFAULT ''");
            // pronósticos de venta: método de proyección
            EnsureColumn(cn, "config_empresa", "pronostico_metodo", "TEXT NOT NULL DEFAULT 'AUTO'");
            // costo de la calidad: umbrales de inspección/recepción y reproceso
            EnsureColumn(cn, "config_empresa", "cc_min_inspeccion", "REAL NOT NULL DEFAULT 3");
            EnsureColumn(cn, "config_empresa", "cc_min_recepcion", "REAL NOT NULL DEFAULT 10");
            EnsureColumn(cn, "config_empresa", "cc_pct_reproceso", "REAL NOT NULL DEFAULT 30");
            EnsureColumn(cn, "config_empresa", "info_adicional", "TEXT NOT NULL DEFAULT ''"); // banner opcional debajo de los totales

            // stock bajo/crítico en su nivel de ALERTA operacional
            EnsureColumn(cn, "productos", "stock_critico", "REAL NOT NULL DEFAULT 0");
            EnsureColumn(cn, "productos", "stock_maximo", "REAL NOT NULL DEFAULT 0");

            // GASTOS: conciliación sin repetir lo ya usado — el ítem conciliado queda marcado.
            EnsureColumn(cn, "compras_factura_detalle", "conciliado", "INTEGER NOT NULL DEFAULT 0");
            // producto de bodega al que se asoció el ítem al conciliar
            EnsureColumn(cn, "compras_factura_detalle", "producto_id_conciliado", "INTEGER REFERENCES productos(id)");

            // compras de la app móvil: el ítem recibido con su código y descripción tal cual lo
            // reciben, y el factor de equivalencia que los empareja con un producto de bodega
            EnsureColumn(cn, "compras_factura_detalle", "codigo", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "compras_factura_detalle", "detalle", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "compras_factura_detalle", "unidades_por_pack", "REAL NOT NULL DEFAULT 1");
            EnsureColumn(cn, "productos_codigos_proveedor", "unidades", "REAL NOT NULL DEFAULT 1");
            // giro del proveedor guardado en la compra
            EnsureColumn(cn, "compras_factura", "giro_prov", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "compras_factura", "extras", "INTEGER NOT NULL DEFAULT 0");
            // compras que hacen REFERENCIA a un documento anterior (NC/ND a una factura)
            EnsureColumn(cn, "compras_factura", "folio_ref", "TEXT");
            EnsureColumn(cn, "compras_factura", "ref_tipo_doc", "TEXT");
            EnsureColumn(cn, "compras_factura", "factura_ref_id", "INTEGER REFERENCES compras_factura(id)");
            // compra importada con datos de factura incompletos: queda marcada para completar
            EnsureColumn(cn, "compras_factura", "por_completar", "INTEGER NOT NULL DEFAULT 0");

            // CONTROL DE GASTOS: tipo de gasto, visado y origen del documento en facturas y boletas
            foreach (var tbl in new[] { "compras_factura", "compras_boleta" })
            {
                EnsureColumn(cn, tbl, "tipo_gasto", "TEXT NOT NULL DEFAULT ''");
                EnsureColumn(cn, tbl, "visado", "TEXT NOT NULL DEFAULT ''");
                EnsureColumn(cn, tbl, "visado_por", "TEXT NOT NULL DEFAULT ''");
                EnsureColumn(cn, tbl, "visado_en", "TEXT");
                EnsureColumn(cn, tbl, "origen_doc", "TEXT NOT NULL DEFAULT ''");
            }

            // SEGUIMIENTO: si un cliente merece seguimiento o no — por defecto sí
            EnsureColumn(cn, "clientes", "seguimiento", "INTEGER NOT NULL DEFAULT 1");

            // FORMULARIO COMPLETO DE PERSONAL
            EnsureColumn(cn, "personal", "nacionalidad", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "personal", "direccion", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "personal", "fono", "TEXT NOT NULL DEFAULT ''");  // teléfono fijo
            EnsureColumn(cn, "personal", "movil", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "personal", "fecha_nac", "TEXT");
            EnsureColumn(cn, "personal", "comuna", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "personal", "sexo", "TEXT NOT NULL DEFAULT 'N'");
            EnsureColumn(cn, "personal", "estado_postulacion_id", "INTEGER");

            // marca "PLANTA" del personal
            var existePlanta = TieneColumna(cn, "personal", "planta");
            // The planta column is added after the check above and before the backfill below. That
            // order is what makes the backfill run only once.
            EnsureColumn(cn, "personal", "planta", "INTEGER NOT NULL DEFAULT 0");
            // en qué ETAPA se anotó la merma (nullable: las filas anteriores se leen igual)
            EnsureColumn(cn, "produccion_mermas", "etapa_id", "INTEGER REFERENCES fabrica_etapas(id)");
            EnsureColumn(cn, "personal", "foto_base64", "TEXT NOT NULL DEFAULT ''");  // foto del trabajador (terminal de operaciones)
            // The flag is backfilled only in the same run that created the planta column, and only
            // if fabrica_operarios has personal_id. Later manual changes to planta are therefore
            // never overwritten. Only active operators with a non-null personal_id are marked.
            if (!existePlanta && TieneColumna(cn, "fabrica_operarios", "personal_id"))
            {
                // los operarios de planta ya existentes quedan identificados
                Execute(cn, "UPDATE personal SET planta = 1 WHERE id IN (SELECT personal_id FROM fabrica_operarios WHERE activo = 1 AND personal_id IS NOT NULL)");
            }
            // The old telefono value is copied into movil only where movil is still empty and
            // telefono is not. Repeating this is harmless, and a movil typed by hand is kept. If
            // either value is NULL, the comparison is not true, so those rows are left unchanged.
            Execute(cn, "UPDATE personal SET movil = telefono WHERE movil = '' AND telefono <> ''");

            // recuperación de contraseña a su correo
            EnsureColumn(cn, "usuarios", "recovery_email", "TEXT NOT NULL DEFAULT ''");

            // nombre de fantasía mostrado en la interfaz (la razón social sigue en los papeles fiscales)
            EnsureColumn(cn, "config_empresa", "nombre_fantasia", "TEXT NOT NULL DEFAULT ''");

            // cierre de caja automático, modo turnos y candado de venta
            EnsureColumn(cn, "config_empresa", "cierre_auto_time", "TEXT NOT NULL DEFAULT '02:00:00'");
            EnsureColumn(cn, "config_empresa", "caja_modo_turnos", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn(cn, "config_empresa", "caja_candado_venta", "INTEGER NOT NULL DEFAULT 1");

            // módulo al que pertenece cada permiso
            EnsureColumn(cn, "permisos", "modulo", "TEXT NOT NULL DEFAULT ''");

            // Menú principal por módulos: donde la columna se crea por primera vez se entrega
            // con módulos preactivados.
            var existeModulos = TieneColumna(cn, "config_empresa", "modulos");
            EnsureColumn(cn, "config_empresa", "modulos", "TEXT NOT NULL DEFAULT ''");
            if (!existeModulos)
            {
                // The preset applies only to the configuration row with id 1, and only while its
                // modulos is still empty.
                Execute(cn, "UPDATE config_empresa SET modulos = 'ot,crm' WHERE id = 1 AND IFNULL(modulos,'') = ''");
            }

            // PROVEEDORES: dirección, ubicación en Google Maps, contacto y si sigue activo
            EnsureColumn(cn, "proveedores", "direccion", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "proveedores", "ubicacion_mapas", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "proveedores", "contacto", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "proveedores", "activo", "INTEGER NOT NULL DEFAULT 1");

            // SUCURSALES: comuna, caja asignada y consignación
            EnsureColumn(cn, "sucursales", "comuna", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "sucursales", "caja", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "sucursales", "consignacion", "INTEGER NOT NULL DEFAULT 0");

            // notas de crédito SII: fecha del documento según el XML
            EnsureColumn(cn, "ventas_notas_sii", "fecha_nota", "TEXT");
            // totales e IVA de la NC
            EnsureColumn(cn, "ventas_notas_sii", "neto", "REAL NOT NULL DEFAULT 0");
            EnsureColumn(cn, "ventas_notas_sii", "iva", "REAL NOT NULL DEFAULT 0");
            EnsureColumn(cn, "ventas_notas_sii", "modo", "TEXT NOT NULL DEFAULT 'corrige'"); // corrige | repone
            EnsureColumn(cn, "ventas_notas_sii", "bloquea_factura", "INTEGER NOT NULL DEFAULT 0");
            // quién emitió la nota (trazabilidad) — sin REFERENCES: las cuentas admin pueden ser
            // id 0/negativos, que no existen como usuarios reales.
            EnsureColumn(cn, "ventas_notas_sii", "usuario_id", "INTEGER");

            // recetas con explosión de subrecetas: rendimiento de la base + marca por insumo
            EnsureColumn(cn, "produccion_recetas", "rinde", "REAL NOT NULL DEFAULT 1");
            EnsureColumn(cn, "produccion_recetas_detalle", "explotar", "INTEGER NOT NULL DEFAULT 0");

            // Obras: el estado de pago guarda la factura emitida
            EnsureColumn(cn, "obra_estados_pago", "venta_id", "INTEGER REFERENCES ventas(id)");

            EnsureColumn(cn, "fabrica_etapas", "icono", "TEXT NOT NULL DEFAULT ''");             // icono de la etapa
            EnsureColumn(cn, "fabrica_etapas", "min_estandar", "REAL NOT NULL DEFAULT 0");       // tiempo estándar
            EnsureColumn(cn, "fabrica_etapas", "min_preparacion", "REAL NOT NULL DEFAULT 0");    // setup
            EnsureColumn(cn, "obra_partidas", "predecesoras", "TEXT NOT NULL DEFAULT ''");

            // ubicación de la obra
            EnsureColumn(cn, "obras", "latitud", "REAL");
            EnsureColumn(cn, "obras", "longitud", "REAL");
            EnsureColumn(cn, "obras", "radio_m", "REAL NOT NULL DEFAULT 150");

            // plano detallado de la obra: torres y pisos
            EnsureColumn(cn, "obras", "torres", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "obras", "pisos", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(cn, "obras", "protocolo_id", "INTEGER REFERENCES terr_protocolos(id)"); // protocolo de calidad de esta obra
            EnsureColumn(cn, "obras", "monto_contrato", "REAL NOT NULL DEFAULT 0");
            EnsureColumn(cn, "obras", "contacto", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "obras", "contacto_fono", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "obras", "contacto_email", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "obra_estados_pago", "forma_pago", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "obra_bitacora", "tipo", "TEXT NOT NULL DEFAULT 'General'");
            EnsureColumn(cn, "obra_bitacora", "importancia", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn(cn, "obra_bitacora", "foto2", "BLOB");
            EnsureColumn(cn, "obra_bitacora", "foto2_nombre", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "obra_bitacora", "foto3", "BLOB");

            // correo de facturación del proveedor y desde cuándo esa casilla recibe facturas
            EnsureColumn(cn, "proveedores", "correo_facturacion", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "proveedores", "correo_facturacion_origen", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "proveedores", "casilla_avisado_en", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "proveedores", "casilla_recibe_desde", "TEXT NOT NULL DEFAULT ''");

            // editor de plantillas de correo (proveedores): el pedido al proveedor y el aviso
            EnsureColumn(cn, "config_empresa", "plantilla_pedido_asunto", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "config_empresa", "plantilla_pedido_cuerpo", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "config_empresa", "plantilla_aviso_asunto", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "config_empresa", "plantilla_aviso_cuerpo", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "obra_bitacora", "foto3_nombre", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "terr_trabajadores", "foto", "BLOB");   // foto del trabajador
            EnsureColumn(cn, "ventas", "obra_id", "INTEGER REFERENCES obras(id)");   // la venta ya trae la obra
            // ubicación y consentimiento firmado del trabajador
            EnsureColumn(cn, "terr_trabajadores", "usa_geo", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(cn, "terr_trabajadores", "consent_en", "TEXT");
            EnsureColumn(cn, "terr_trabajadores", "consent_texto", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "terr_trabajadores", "consent_firma", "TEXT NOT NULL DEFAULT ''");
            // la OC recibida se liga a la obra y marca si ya se cargó
            EnsureColumn(cn, "fabrica_oc", "obra_id", "INTEGER REFERENCES obras(id)");
            EnsureColumn(cn, "fabrica_oc", "obra_cargada", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(cn, "terr_vehiculos", "es_maquinaria", "INTEGER NOT NULL DEFAULT 0");
            // mantenciones por HORAS para maquinaria: lectura inicial del horómetro
            EnsureColumn(cn, "terr_vehiculos", "horas_inicial", "REAL NOT NULL DEFAULT 0");
            EnsureColumn(cn, "terr_veh_km", "horas", "REAL NOT NULL DEFAULT 0");
            EnsureColumn(cn, "terr_vehiculos", "costo_km", "REAL NOT NULL DEFAULT 0");  // costo por km para vehículos livianos
            EnsureColumn(cn, "terr_retiros", "maestranza_id", "INTEGER");   // un insumo consumido desde la maestranza (trazabilidad del costo)
            EnsureColumn(cn, "terr_avances", "cuadrilla_id", "INTEGER");     // cuadrilla que ejecutó el avance

            // el requerimiento de activos se puede gestionar por línea
            EnsureColumn(cn, "terr_requisicion_detalle", "estado", "TEXT NOT NULL DEFAULT 'PENDIENTE'");
            EnsureColumn(cn, "terr_requisicion_detalle", "obs", "TEXT NOT NULL DEFAULT ''");

            // obra de cada línea de la solicitud
            EnsureColumn(cn, "terr_requisicion_detalle", "obra_id", "INTEGER");

            EnsureColumn(cn, "terr_avances", "cuadrilla", "TEXT NOT NULL DEFAULT ''");   // cuadrilla que ejecutó el avance
            // protocolo de calidad: codificación, documento oficial y firmas
            EnsureColumn(cn, "terr_protocolos", "codigo", "TEXT NOT NULL DEFAULT ''");          // codificación general (ej. TS-1)
            EnsureColumn(cn, "terr_protocolos", "revision", "TEXT NOT NULL DEFAULT ''");        // revisión
            EnsureColumn(cn, "terr_protocolos", "titulo_doc", "TEXT NOT NULL DEFAULT ''");      // título del documento (independiente del nombre)
            EnsureColumn(cn, "terr_protocolos", "elaborado_por", "TEXT NOT NULL DEFAULT ''");  // firma y cargo: elaborado
            EnsureColumn(cn, "terr_protocolos", "elaborado_cargo", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "terr_protocolos", "revisado_por", "TEXT NOT NULL DEFAULT ''");    // revisado
            EnsureColumn(cn, "terr_protocolos", "revisado_cargo", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "terr_protocolos", "controlado_por", "TEXT NOT NULL DEFAULT ''");  // control documental (3ª firma)
            EnsureColumn(cn, "terr_protocolos", "controlado_cargo", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "terr_protocolos", "repite_nombre", "TEXT NOT NULL DEFAULT 'Piso'"); // nombre del bucle de repetición en la app
            EnsureColumn(cn, "terr_protocolos", "procedimiento_id", "INTEGER REFERENCES terr_procedimientos(id)"); // la actividad/procedimiento del protocolo
            EnsureColumn(cn, "terr_obra_protocolos", "repeticiones", "INTEGER NOT NULL DEFAULT 0"); // N° de pisos/repeticiones de este protocolo en esta obra
            // datos de entrega y recepción de la guía de despacho
            foreach (var col in new[] { "orden_compra", "contacto", "contacto_fono", "recibe",
                "fecha_entrega", "ciudad", "entregado_por", "recibido_por", "recibido_rut", "recibido_en",
                "condicion" })
                EnsureColumn(cn, "terr_guias", col, "TEXT NOT NULL DEFAULT ''");
            // datos de traslado por tipo de guía (SII): despacho/recepción/devolución
            foreach (var col in new[] { "chofer_rut", "patente", "tipo" })
                EnsureColumn(cn, "terr_guias", col, "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "terr_guias", "sucursal_destino_id", "INTEGER REFERENCES sucursales(id)"); // destino por sucursal (→ consignación)
            EnsureColumn(cn, "terr_guias", "cliente_id", "INTEGER REFERENCES clientes(id)"); // destino por cliente
            EnsureColumn(cn, "terr_guias", "traspaso_comprobante", "INTEGER NOT NULL DEFAULT 0"); // comprobante de traspaso a bodega
            // vínculo del ítem de protocolo con la obra
            EnsureColumn(cn, "terr_protocolo_items", "obra_id", "INTEGER REFERENCES obras(id)");
            EnsureColumn(cn, "terr_maestranza_horas", "etapa", "TEXT NOT NULL DEFAULT ''");
            // importar a materia prima los productos creados en la maestranza
            EnsureColumn(cn, "terr_maestranza_piezas", "producto_id", "INTEGER REFERENCES productos(id)");
            // vincular cada retiro con su guía de despacho
            EnsureColumn(cn, "terr_retiros", "guia_id", "INTEGER REFERENCES terr_guias(id)");
            EnsureColumn(cn, "terr_guias", "maestranza_id", "INTEGER REFERENCES terr_maestranza(id)");  // guía hija de una OT de maestranza
            // vínculo con la incidencia que originó el registro
            EnsureColumn(cn, "recordatorios", "inconveniente_id", "INTEGER REFERENCES terr_inconvenientes(id)");
            EnsureColumn(cn, "terr_programa", "inconveniente_id", "INTEGER REFERENCES terr_inconvenientes(id)");
            EnsureColumn(cn, "terr_tareas", "inconveniente_id", "INTEGER REFERENCES terr_inconvenientes(id)");
            // PLANIFICACIÓN DIARIA: distinguir una nota de trabajo de una tarea propiamente tal.
            // El tipo por defecto es TAREA, así que todo lo que había antes se conserva.
            EnsureColumn(cn, "recordatorios", "tipo", "TEXT NOT NULL DEFAULT 'TAREA'");
            EnsureColumn(cn, "recordatorios", "avance", "INTEGER NOT NULL DEFAULT 0");
            // personal asignado en la pauta: texto crudo separado por ; o ,
            EnsureColumn(cn, "terr_programa", "personal", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "recordatorios", "nc_empresa", "INTEGER NOT NULL DEFAULT 0"); // no conformidad: empresa
            EnsureColumn(cn, "recordatorios", "nc_empresa_causa", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "recordatorios", "nc_mandante", "INTEGER NOT NULL DEFAULT 0"); // no conformidad: mandante
            EnsureColumn(cn, "recordatorios", "nc_mandante_causa", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "recordatorios", "reprogramada", "INTEGER NOT NULL DEFAULT 0"); // no se cumplió en fecha/hora
            EnsureColumn(cn, "recordatorios", "fecha_original", "TEXT");                      // fecha prevista original
            // ejecución efectiva, zona/recinto y responsable
            EnsureColumn(cn, "recordatorios", "fase", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "recordatorios", "zona_recinto", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "recordatorios", "responsable", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "recordatorios", "mano_obra", "TEXT NOT NULL DEFAULT ''");      // a cargo de quién está
            // ventana EFECTIVA de ejecución
            EnsureColumn(cn, "recordatorios", "fecha_fin", "TEXT");
            // recordatorio PRIVADO (no visible a otros supervisores)
            EnsureColumn(cn, "recordatorios", "privada", "INTEGER NOT NULL DEFAULT 0");
            // personas ASIGNADAS al trabajo: texto crudo con los nombres separados por ;
            EnsureColumn(cn, "recordatorios", "personal", "TEXT NOT NULL DEFAULT ''");
            // HORAS EXTRA REALIZADAS, en horas decimales
            foreach (var tbl in new[] { "recordatorios", "terr_programa" })
                EnsureColumn(cn, tbl, "horas_extra", "REAL NOT NULL DEFAULT 0");
            // misma codificación en la pauta diferida
            foreach (var tbl in new[] { "terr_programa", "terr_tareas" })
            {
                EnsureColumn(cn, tbl, "nc_empresa", "INTEGER NOT NULL DEFAULT 0");
                EnsureColumn(cn, tbl, "nc_empresa_causa", "TEXT NOT NULL DEFAULT ''");
                EnsureColumn(cn, tbl, "nc_mandante", "INTEGER NOT NULL DEFAULT 0");
                EnsureColumn(cn, tbl, "nc_mandante_causa", "TEXT NOT NULL DEFAULT ''");
                EnsureColumn(cn, tbl, "reprogramada", "INTEGER NOT NULL DEFAULT 0");
                EnsureColumn(cn, tbl, "fecha_original", "TEXT");
            }
            EnsureColumn(cn, "terr_inconvenientes", "gestion", "TEXT NOT NULL DEFAULT ''");  // gestión del cambio: qué seguimiento y en qué plazo
            EnsureColumn(cn, "obra_estados_pago", "comprobante_pago", "TEXT NOT NULL DEFAULT ''");  // comprobante (transferencia/boleta) del pago
            // FOTOS MARCADAS: la foto original y las marcas se guardan aparte
            foreach (var (tabla, columna) in PrivoRix.Services.FotosMarcadas.Columnas)
            {
                EnsureColumn(cn, tabla, columna + "_original", "BLOB");
                EnsureColumn(cn, tabla, columna + "_marcas", "TEXT NOT NULL DEFAULT ''");
                EnsureColumn(cn, tabla, columna + "_obs", "TEXT NOT NULL DEFAULT ''"); // texto integrado en la imagen
            }

            // BORRADORES DE VENTA
            PrivoRix.Services.BorradoresVenta.Asegurar(cn);

            // maestranza por etapas
            EnsureColumn(cn, "terr_maestranza", "etapa", "TEXT NOT NULL DEFAULT 'REQUERIMIENTO'");
            EnsureColumn(cn, "terr_maestranza", "complejidad", "TEXT NOT NULL DEFAULT ''");  // sencilla / compleja
            EnsureColumn(cn, "terr_maestranza", "analisis", "TEXT NOT NULL DEFAULT ''");     // análisis previo del requerimiento

            // vehículos: mantenciones por horas (maquinaria/generadores)
            EnsureColumn(cn, "terr_veh_planes", "cada_horas", "REAL NOT NULL DEFAULT 0");
            EnsureColumn(cn, "terr_veh_mantenciones", "horas", "REAL NOT NULL DEFAULT 0");

            // turno asignado a cada operario
            EnsureColumn(cn, "fabrica_operarios", "turno_id", "INTEGER REFERENCES fabrica_turnos(id)");

            // habilitación por checklist antes de la etapa
            EnsureColumn(cn, "fabrica_etapas", "exige_habilitacion", "INTEGER NOT NULL DEFAULT 0");

            // lecturas de sensores: orden asociada y su propio mínimo/máximo
            EnsureColumn(cn, "fabrica_sensor_lecturas", "orden_id", "INTEGER");
            EnsureColumn(cn, "fabrica_sensor_lecturas", "minimo", "REAL");
            EnsureColumn(cn, "fabrica_sensor_lecturas", "maximo", "REAL");

            // retención de lote con motivo y causa raíz de la no conformidad
            // (categoría, diagrama Ishikawa y verificación de eficacia)
            EnsureColumn(cn, "fabrica_lotes", "retenido", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(cn, "fabrica_lotes", "motivo_retencion", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "fabrica_no_conformidades", "porques", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "fabrica_no_conformidades", "causa_raiz", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "fabrica_no_conformidades", "causa_categoria", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "fabrica_no_conformidades", "ishikawa", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "fabrica_no_conformidades", "eficaz", "INTEGER");
            EnsureColumn(cn, "fabrica_no_conformidades", "verificacion", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "fabrica_no_conformidades", "verificada_en", "TEXT");
            // versión de la receta CONGELADA al programar la orden — las órdenes viejas (NULL)
            // toman la receta actual
            EnsureColumn(cn, "produccion_ordenes_detalle", "receta_version", "INTEGER");

            // muestreo por intervalo y límites SPC del punto de control
            EnsureColumn(cn, "fabrica_calidad_puntos", "cada_n_ordenes", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn(cn, "fabrica_calidad_puntos", "piezas_muestra", "INTEGER NOT NULL DEFAULT 0");
            // instrumento de medición vinculado al punto de control
            EnsureColumn(cn, "fabrica_calidad_puntos", "instrumento_id", "INTEGER REFERENCES fabrica_instrumentos(id)");
            EnsureColumn(cn, "fabrica_calidad_puntos", "spc_centro", "REAL");
            EnsureColumn(cn, "fabrica_calidad_puntos", "spc_lci", "REAL");
            EnsureColumn(cn, "fabrica_calidad_puntos", "spc_lcs", "REAL");
            EnsureColumn(cn, "fabrica_calidad_puntos", "spc_rango_centro", "REAL");
            EnsureColumn(cn, "fabrica_calidad_puntos", "spc_rango_lcs", "REAL");
            EnsureColumn(cn, "fabrica_calidad_puntos", "spc_n", "INTEGER");
            EnsureColumn(cn, "fabrica_calidad_puntos", "spc_fijado_en", "TEXT");
            EnsureColumn(cn, "fabrica_calidad_puntos", "spc_fijado_nombre", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "fabrica_calidad_puntos", "spc_reaccion", "TEXT NOT NULL DEFAULT ''");
            // PCC del plan HACCP sobre los puntos de control existentes
            EnsureColumn(cn, "fabrica_calidad_puntos", "es_pcc", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(cn, "fabrica_calidad_puntos", "pcc_peligro", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "fabrica_calidad_puntos", "pcc_frecuencia", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "fabrica_calidad_puntos", "pcc_accion", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "fabrica_calidad_puntos", "pcc_verificacion", "TEXT NOT NULL DEFAULT ''");

            // perfil de fabricación ligado a la orden
            EnsureColumn(cn, "produccion_ordenes", "fabrica_perfil_id", "INTEGER REFERENCES fabrica_perfiles(id)");

            // centro de trabajo de cada etapa y datos del centro externo
            EnsureColumn(cn, "fabrica_etapas", "centro_id", "INTEGER REFERENCES fabrica_centros(id)");
            EnsureColumn(cn, "fabrica_centros", "proveedor_id", "INTEGER REFERENCES proveedores(id)");
            EnsureColumn(cn, "fabrica_centros", "costo_externo", "REAL NOT NULL DEFAULT 0");
            EnsureColumn(cn, "fabrica_centros", "dias_externo", "INTEGER NOT NULL DEFAULT 0");

            // entrega del producto terminado: cuándo, quién y con qué cantidades
            EnsureColumn(cn, "produccion_ordenes", "entregada_en", "TEXT");
            EnsureColumn(cn, "produccion_ordenes", "entregada_por", "INTEGER");
            EnsureColumn(cn, "produccion_ordenes", "recibido_por", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "produccion_ordenes", "recibido_rut", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "produccion_ordenes_detalle", "cantidad_entregada", "REAL");

            // revisión formal de la orden de producción: version arranca en 1
            EnsureColumn(cn, "produccion_ordenes", "version", "INTEGER NOT NULL DEFAULT 1");

            // hora de la programación y hora de entrega de la orden
            EnsureColumn(cn, "produccion_programa", "hora", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "produccion_ordenes", "hora_entrega", "TEXT NOT NULL DEFAULT ''");

            // estado de entrega por línea de despacho. DEFAULT 'PENDIENTE'; al crear la columna,
            // las líneas de despachos ya ENTREGADOS quedan ENTREGADO con la fecha del despacho.
            if (!TieneColumna(cn, "despachos_detalle", "estado_entrega"))
            {
                // The column is added directly, not through EnsureColumn, because the backfill
                // below must run only in the run that creates it. On later startups the outer
                // check is false.
                Execute(cn, "ALTER TABLE despachos_detalle ADD COLUMN estado_entrega TEXT NOT NULL DEFAULT 'PENDIENTE'");
                // entrega_en must exist before the UPDATE below writes to it.
                EnsureColumn(cn, "despachos_detalle", "entrega_en", "TEXT");
                // Lines belonging to dispatches already marked ENTREGADO take the dispatch's
                // delivered time. When that is NULL, they take its dispatch date. All other lines
                // keep the 'PENDIENTE' default.
                Execute(cn, @"UPDATE despachos_detalle SET estado_entrega = 'ENTREGADO',
                                 entrega_en = (SELECT COALESCE(d.entregado_en, d.fecha_despacho) FROM despachos d WHERE d.id = despacho_id)
                           WHERE despacho_id IN (SELECT id FROM despachos WHERE estado = 'ENTREGADO')");
            }
            // This covers a database where estado_entrega already existed but entrega_en did not.
            // When the branch above has run, this call does nothing.
            EnsureColumn(cn, "despachos_detalle", "entrega_en", "TEXT");

            // banners del catálogo: titular y texto sobre la imagen
            EnsureColumn(cn, "tienda_banners", "titulo", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "tienda_banners", "texto", "TEXT NOT NULL DEFAULT ''");

            // modo catálogo (sin mostrar precio en la tienda online)
            EnsureColumn(cn, "categorias", "modo_catalogo", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(cn, "subcategorias", "modo_catalogo", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(cn, "productos", "modo_catalogo", "INTEGER NOT NULL DEFAULT 0");
            // esconde el producto del catálogo de venta aunque tenga stock
            EnsureColumn(cn, "productos", "oculto_ventas", "INTEGER NOT NULL DEFAULT 0");
            // fecha tope de la oferta, texto libre
            EnsureColumn(cn, "productos", "oferta_hasta", "TEXT NOT NULL DEFAULT ''");
            // bandera por empresa para cambiar el precio en la línea de una venta
            EnsureColumn(cn, "config_empresa", "ticket_cambio", "INTEGER NOT NULL DEFAULT 0");
            // rama de clasificación; '' significa sin señal de origen
            EnsureColumn(cn, "productos", "rama", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "categorias", "rama", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "subcategorias", "rama", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "clientes", "ramas", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "cil_precios", "valor_llenada", "REAL");
            EnsureColumn(cn, "cil_precios", "valor_garantia", "REAL");
            EnsureColumn(cn, "cil_movimientos", "retira", "TEXT NOT NULL DEFAULT ''"); // quién retiró el cilindro

            EnsureColumn(cn, "etq_plantillas", "carpeta", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "etq_plantillas", "creado", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(cn, "etq_plantillas", "formato", "TEXT NOT NULL DEFAULT ''");

            // cargos de cilindros: se relaja el CHECK tipo IN ('arriendo','atraso'). SQLite no puede
            // ALTER un CHECK en sitio, así que se reescribe sqlite_master directamente, solo si aún
            // está la definición corta.
            if ((Scalar<string>(cn, "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = 'cil_cargos'") ?? "")
                .Contains("CHECK (tipo IN ('arriendo','atraso'))"))
            {
                // The CHECK on cil_cargos.tipo is removed by rewriting its stored CREATE text
                // instead of rebuilding the table. This branch runs only while sqlite_master still
                // holds the short CHECK text, so once the text is replaced it never runs again.
                // The replace() pattern must match the stored definition character for character,
                // including spacing and the doubled quotes. If it does not match, nothing changes
                // and the branch runs again at every startup. The current schema_version is read
                // before writable_schema is turned on so it can be bumped once afterwards.
                var v = Scalar<long>(cn, "PRAGMA schema_version");
                Execute(cn, "PRAGMA writable_schema = ON");
                Execute(cn, "UPDATE sqlite_master SET sql = replace(sql, 'tipo TEXT NOT NULL CHECK (tipo IN (''arriendo'',''atraso''))', 'tipo TEXT NOT NULL') WHERE type = 'table' AND name = 'cil_cargos'");
                // Raising schema_version by one, for example from 41 to 42, makes SQLite reload
                // the schema from sqlite_master, so the relaxed definition takes effect. Without
                // the bump, statements already prepared could keep using the old CHECK.
                Execute(cn, "PRAGMA schema_version = " + (v + 1));
                // writable_schema is turned back off at once, so that no later statement in this
                // method can write sqlite_master directly.
                Execute(cn, "PRAGMA writable_schema = OFF");
            }

            EnsureColumn(cn, "config_empresa", "ticket_cambio_texto", "TEXT NOT NULL DEFAULT ''");
            NivelesTienda.MigrarDesdeConfig(cn);

            // cliente_id deja de ser obligatorio en órdenes y programa de producción; si se quitó
            // la restricción, se regeneran los disparadores de sincronización.
            var relajoCliente = false;
            foreach (var tabla in new[] { "produccion_ordenes", "produccion_programa" })
            {
                // The NOT NULL on cliente_id is lifted only where it is still present, so this
                // loop does nothing once both tables are relaxed.
                if (ColumnaObligatoria(cn, tabla, "cliente_id"))
                { QuitarObligatoria(cn, tabla, "cliente_id"); relajoCliente = true; }
            }
            // The sync triggers are regenerated only when at least one table was relaxed, and only
            // once after both tables are handled. This keeps them in step with the changed tables.
            if (relajoCliente) MapaSync.AplicarDisparadores(cn);

            // un equipo que ya estaba vinculado a la nube rebobina su cursor de sincronización
            // una sola vez, marcado con 'nube_rebobinado'.
            if (string.IsNullOrEmpty(Scalar<string>(cn, "SELECT valor FROM ui_prefs WHERE clave = 'nube_rebobinado'"))
                && Scalar<long>(cn, @"SELECT COUNT(*) FROM ui_prefs
                                  WHERE clave = 'nube_token' OR (clave = 'nube_en_llavero' AND valor = '1')") > 0)
            {
                // Setting the cursor to '0' makes the next sync start from the beginning. The
                // UPDATE touches only an existing 'nube_cursor' row and creates none.
                Execute(cn, "UPDATE ui_prefs SET valor = '0' WHERE clave = 'nube_cursor'");
                // The upsert sets the flag whether or not a 'nube_rebobinado' row already exists
                // with an empty value. This relies on clave being unique or the primary key of
                // ui_prefs, which ON CONFLICT (clave) requires.
                Execute(cn, @"INSERT INTO ui_prefs (clave, valor) VALUES ('nube_rebobinado','1')
                          ON CONFLICT (clave) DO UPDATE SET valor = '1'");
            }
        }
    }
}
