/*
 * Seeds an SQLite database with its baseline rows and runs one-time permission and sync
 * migrations, all through the Execute and Scalar helpers of Db on the connection it is given.
 * Single configuration rows are always ensured. Roles, payment methods, branches, communes, units,
 * categories and the first admin user are seeded only when the cloud link is absent, and most of
 * them only while their table is still empty. The permission catalog is upserted by flag on every
 * call. Each later migration is gated by a marker key in ui_prefs, so it runs at most once per
 * database. The steps depend on their order: the catalog must exist before any grant refers to its
 * flags.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Data;

public static partial class Db
{
    /// <summary>
    /// Safe to call on every start: each step either checks for existing rows, relies on INSERT OR
    /// IGNORE, or is gated by a ui_prefs marker. The servidor test reads the stored token or the
    /// keychain flag, treating a missing token as empty, so only a 64-character token or a keychain
    /// value of "1" counts as linked.
    /// </summary>
    private static void Seed(SqliteConnection cn)
    {
        // Fila única de configuración de empresa.
        Execute(cn, "INSERT OR IGNORE INTO config_empresa (id, nombre) VALUES (1, 'Mi Empresa')");
        // Fila única de la tienda.
        Execute(cn, "INSERT OR IGNORE INTO tienda_config (id) VALUES (1)");
        // Fila única de despacho de la tienda.
        Execute(cn, "INSERT OR IGNORE INTO tienda_envio_config (id) VALUES (1)");
        // Con la nube enlazada (token guardado o en el llavero) no se siembran
        // sucursales, roles, medios de pago, maestros ni el usuario inicial.
        var servidor = (Scalar<string>(cn, "SELECT valor FROM ui_prefs WHERE clave = 'nube_token'") ?? "").Length == 64
            || Scalar<string>(cn, "SELECT valor FROM ui_prefs WHERE clave = 'nube_en_llavero'") == "1";
        // Sucursal principal para que las ventas tengan a dónde imputar el stock.
        if (!servidor && Scalar<long>(cn, "SELECT COUNT(*) FROM sucursales") == 0)
            Execute(cn, "INSERT INTO sucursales (nombre, abreviatura) VALUES ('Principal', 'PPAL')");
        // Roles estándar.
        if (!servidor)
            Execute(cn, "INSERT OR IGNORE INTO roles (id, nombre) VALUES (1,'Administrador'),(2,'Vendedor'),(3,'Administrativo'),(4,'Bodega')");
        // Medios de pago predefinidos.
        if (!servidor)
            Execute(cn, "INSERT OR IGNORE INTO medios_de_pago (id, tipo) VALUES (1,'EFECTIVO'),(2,'TRANSFERENCIA'),(3,'TARJETA'),(4,'CHEQUE')");
        // Abonos y puntos se crean desactivados.
        if (!servidor)
            Execute(cn, "INSERT OR IGNORE INTO medios_de_pago (id, tipo, activado) VALUES (5,'ABONOS',0)");
        // Id 7 is inserted only if no payment method already has a type that reads PUNTOS after
        // trimming and upper-casing. For example, an existing row ' puntos' under another id
        // blocks this insert, so the database never gains a second points method.
        if (!servidor)
            Execute(cn, "INSERT OR IGNORE INTO medios_de_pago (id, tipo, activado) SELECT 7, 'PUNTOS', 0 WHERE NOT EXISTS (SELECT 1 FROM medios_de_pago WHERE UPPER(TRIM(tipo)) = 'PUNTOS')");
        // Comunas de Chile precargadas; el listado es editable.
        if (!servidor && Scalar<long>(cn, "SELECT COUNT(*) FROM comunas") == 0)
        {
            // Runs only when the communes table is empty, so user edits to the list survive later
            // starts. Each entry becomes one active row through a bound parameter.
            foreach (var c in ComunasChile.Lista)
                Execute(cn, "INSERT INTO comunas (comuna, activo) VALUES ($c, 1)", ("$c", c));
        }
        // Unidades y categorías iniciales para el alta de producto. Editables.
        if (!servidor && Scalar<long>(cn, "SELECT COUNT(*) FROM unidades") == 0)
            Execute(cn, "INSERT INTO unidades (nombre, abreviatura) VALUES ('Unidad','un'),('Kilo','kg'),('Litro','lt'),('Metro','mt'),('Caja','cj')");
        // Like units, the default category is written only into an empty table. A database whose
        // categories were all deleted gets 'General' back on the next start.
        if (!servidor && Scalar<long>(cn, "SELECT COUNT(*) FROM categorias") == 0)
            Execute(cn, "INSERT INTO categorias (nombre) VALUES ('General')");

        // Catálogo de permisos: se inserta o actualiza por flag, con el orden de la lista.
        var funciones = new (string Modulo, string Grupo, string Nombre, string Flag)[]
        {
            ("Inicio", "Inicio", "Ver las cifras del negocio (ventas, por cobrar y gráficos)", "inicio_cifras"),

            ("Ventas", "Nueva Venta", "Crear Venta", "crear_venta"),
            ("Ventas", "Nueva Venta", "Cambiar precios", "cambiar_precio"),
            ("Ventas", "Nueva Venta", "Acceso a descuentos", "acceso_descuento"),
            ("Ventas", "Nueva Venta", "Crear Producto", "crear_producto"),
            ("Ventas", "Consulta Venta", "Consultar", "consv_consultar"),
            ("Ventas", "Consulta Venta", "Editar Detalles", "consv_editar"),
            ("Ventas", "Consulta Venta", "Edición Estados de Pago", "consv_estado_pago"),
            ("Ventas", "Consulta Venta", "Anular venta", "ventas_anular"),
            ("Ventas", "Consulta Venta", "Eliminar ventas", "fac_eliminar_ventas"),
            ("Ventas", "Consulta Venta", "Predictor de Órdenes", "ventas_predictor"),
            ("Ventas", "Consulta Venta", "Generador de Catálogos", "ventas_catalogos"),

            ("Ventas", "Consulta Notas Venta/Cotizaciones", "Consultar", "cot_ver"),
            ("Ventas", "Consulta Notas Venta/Cotizaciones", "Editar Detalles", "nv_edit_det"),
            ("Ventas", "Consulta Notas Venta/Cotizaciones", "Editar Estado Documento", "nv_edit_estado"),
            ("Ventas", "Consulta Notas Venta/Cotizaciones", "Anular cotizaciones", "cot_anular"),

            ("Geo Clientes", "Geo Clientes", "Consultar", "geo_consultar"),
            ("Geo Clientes", "Geo Clientes", "Editar", "geo_editar"),

            ("Cierre de Caja", "Cierre de Caja", "Consultar", "caja_consultar"),
            ("Cierre de Caja", "Cierre de Caja", "Egresos de caja", "caja_egresos"),
            ("Cierre de Caja", "Cierre de Caja", "Ingresos de caja", "caja_ingresos"),
            ("Cierre de Caja", "Cierre de Caja", "Puede ver la caja de otros usuarios", "caja_ver_todas"),
            ("Cierre de Caja", "Cierre de Caja", "Anular cierre de caja", "caja_anular"),
            ("Cierre de Caja", "Cierre de Caja", "Solo abrir la caja, sin ver montos", "caja_sin_montos"),

            ("Compras", "Facturas", "Consultar", "fac_consultar"),
            ("Compras", "Facturas", "Registrar compras", "compras_acceso"),
            ("Compras", "Facturas", "Consultar compras", "compras_consulta"),
            ("Compras", "Facturas", "Comparador de precios", "com_comparador"),
            ("Compras", "Facturas", "Visar facturas escaneadas", "compras_visar"),
            ("Compras", "Egresos Varios", "Crear", "egv_crear"),
            ("Compras", "Egresos Varios", "Consultar", "egv_consultar"),

            ("Inventario", "Inventario", "Consultar", "inv_consultar"),
            ("Inventario", "Inventario", "Cambiar stock", "inv_cambiar_stock"),
            ("Inventario", "Inventario", "Consultar movimientos", "inv_movimientos"),
            ("Inventario", "Inventario", "Productos Duplicados", "inv_proddup"),
            ("Inventario", "Inventario", "Auditoría de Inventario", "inv_auditoria"),
            ("Inventario", "Inventario", "Conciliación de Compras", "inv_conciliacion"),
            ("Inventario", "Traspaso", "Acceso a la opción", "trasp_acceso"),
            ("Inventario", "Traspaso", "Consulta de traspasos", "trasp_consulta"),

            ("Impuestos", "Registro de Compras y Ventas", "Consultar RCV y cuadratura del SII", "sii_consultar"),

            ("Reportes", "Reportes", "Ventas Diarias", "rep_ventas_d"),
            ("Reportes", "Reportes", "Ventas Mensuales", "rep_ventas_m"),
            ("Reportes", "Reportes", "Ventas Anuales", "rep_ventas_a"),
            ("Reportes", "Reportes", "Compras Diarias", "rep_compras_d"),
            ("Reportes", "Reportes", "Compras Mensuales", "rep_compras_m"),
            ("Reportes", "Reportes", "Compras Anuales", "rep_compras_a"),
            ("Reportes", "Reportes", "Proveedores por Pagar", "rep_cxp"),
            ("Reportes", "Reportes", "Resultados", "rep_resultados"),
            ("Reportes", "Reportes", "Ranking Productos", "rep_rank_prod"),
            ("Reportes", "Reportes", "Ranking Proveedores", "rep_rank_prov"),
            ("Reportes", "Reportes", "Ranking día-horas", "rep_rank_dia_hora"),
            ("Reportes", "Reportes", "Dashboard de Alertas", "rep_dashboard_alertas"),
            ("Reportes", "Reportes", "Cuentas por Cobrar (Antigüedad)", "rep_cxc_antiguedad"),
            ("Reportes", "Reportes", "Clientes Inactivos", "rep_clientes_inactivos"),
            ("Reportes", "Reportes", "Proyección de Cobros", "rep_proyeccion_cobros"),
            ("Reportes", "Reportes", "Ingresos por Medio de Pago", "rep_ingresos_medio_pago"),
            ("Reportes", "Reportes", "Predictor de Reposición", "rep_predictor_reposicion"),
            ("Reportes", "Reportes", "Clientes en Caída", "rep_clientes_caida"),
            ("Reportes", "Reportes", "Productos sin Rotación", "rep_productos_sin_rotacion"),
            ("Reportes", "Reportes", "Margen por Producto", "rep_margen_productos"),
            ("Reportes", "Reportes", "Stock Bajo Mínimo", "rep_stock_minimo"),
            ("Reportes", "Reportes", "Comparativa Anual", "rep_comparativa_anual"),
            ("Reportes", "Reportes", "Factibilidad Comercial", "rep_factibilidad"),
            ("Reportes", "Reportes", "Ventas por Proveedor", "rep_ventas_proveedor"),
            ("Reportes", "Reportes", "Ventas de Productos", "rep_ventas_subcategoria"),
            ("Reportes", "Reportes", "Evolución ventas de productos", "rep_evol_ventas_productos"),
            ("Reportes", "Reportes", "Ranking ventas por vendedor", "rep_rank_vendedor"),
            ("Reportes", "Reportes", "Resumen General", "rep_resumen"),
            ("Reportes", "Reportes", "Ver Auditoría Interna", "auditoria_ver"),
            ("Reportes", "Informes (iPhone)", "Ingresos por medio de pago", "rep_medios_pago"),
            ("Reportes", "Informes (iPhone)", "Ranking de productos", "rep_rank_productos"),
            ("Reportes", "Informes (iPhone)", "Ranking de proveedores", "rep_rank_proveedores"),
            ("Reportes", "Informes (iPhone)", "Margen por producto", "rep_margen"),
            ("Reportes", "Informes (iPhone)", "Cuentas por cobrar (antigüedad)", "rep_antiguedad"),
            ("Reportes", "Informes (iPhone)", "Clientes inactivos", "rep_cli_inactivos"),
            ("Reportes", "Informes (iPhone)", "Productos sin rotación", "rep_sin_rotacion"),
            ("Reportes", "Informes (iPhone)", "Comparativa anual", "rep_comparativa"),

            ("Cobranza", "Cobranza", "Ver cobranza", "cobranza_ver"),
            ("Cobranza", "Cobranza", "Generar prefacturas", "cobranza_prefacturar"),
            ("Cobranza", "Cobranza", "Registrar pagos", "cobranza_pagar"),

            ("Configuración", "Configuración", "Tienda online", "config_store"),
            ("Configuración", "Configuración", "Clientes", "cfg_clientes"),
            ("Configuración", "Configuración", "Productos", "cfg_productos"),
            ("Configuración", "Configuración", "Configuración de tienda", "config_store"),
            ("Configuración", "Configuración", "Orden de Trabajo", "work_order"),
            ("Configuración", "Configuración", "Proveedores", "cfg_proveedores"),
            ("Configuración", "Configuración", "Personal", "cfg_personal"),
            ("Configuración", "Configuración", "Usuarios", "cfg_usuarios"),
            ("Configuración", "Configuración", "Parámetros", "cfg_parametros"),
            ("Configuración", "Configuración", "Medios de Pago", "cfg_mediopago"),
            ("Configuración", "Configuración", "Sucursales", "cfg_sucursales"),
            ("Configuración", "Configuración", "Comunas", "cfg_comunas"),

            ("Servicios", "Servicios", "Órdenes de Trabajo", "ot_trabajo"),
            ("Servicios", "Servicios", "OT · Costos y rentabilidad", "ot_costos"),

            ("Producción", "Producción", "Recetas", "prod_recetas"),
            ("Producción", "Producción", "Pedidos de producción por cliente", "prod_pedidos"),
            ("Producción", "Producción", "Órdenes de producción (ver, imprimir la hoja y terminar)", "prod_ordenes"),
            ("Producción", "Producción", "Crear, editar y anular órdenes", "prod_ordenes_editar"),
            ("Producción", "Producción", "Registrar entregas", "prod_entregas"),
            ("Producción", "Producción", "Mermas", "prod_mermas"),
            ("Producción", "Producción", "Prefactura (facturar órdenes)", "prod_facturar"),
            ("Producción", "Producción", "Precios por cliente", "prod_precios"),
            ("Producción", "Producción", "Informe de producción", "prod_informe"),
            ("Producción", "Fábrica", "Tablero de planta (empezar y terminar etapas)", "fab_planta"),
            ("Producción", "Fábrica", "Costo real de las órdenes", "fab_costos"),
            ("Producción", "Fábrica", "Configurar etapas y operarios", "fab_config"),
            ("Producción", "Fábrica", "Calidad (controles, no conformidades, inocuidad, auditorías)", "fab_calidad"),
            ("Producción", "Fábrica", "Mantenimiento, moldes, energía y máquinas conectadas", "fab_mantener"),
            ("Producción", "Fábrica", "Personas (habilidades, turnos y asistencia)", "fab_personas"),
            ("Producción", "Fábrica", "Cambiar el proceso (dibujo, rutas, recetas, cambios de ingeniería)", "fab_ingenieria"),
            ("Producción", "Fábrica", "Aprobar cierres del mes (pago a trato y asientos)", "fab_aprobar"),
            ("Producción", "Despiece y corte", "Optimizador de corte y retazos", "cor_optimizar"),
            ("Producción", "Despiece y corte", "Despiece de productos y materiales", "cor_config"),

            ("Obras", "Obras", "Ver obras", "obr_ver"),
            ("Obras", "Obras", "Presupuesto, avance y gastos", "obr_editar"),
            ("Obras", "Obras", "Estados de pago", "obr_ep"),
            ("Obras", "Obras", "Cargar material directo a la obra (sin pasar por Despensa)", "obr_material"),

            ("Terreno", "Terreno", "Ver terreno: asistencia, avance, materiales y flota", "terr_ver"),
            ("Terreno", "Terreno", "Registrar y corregir (oficina)", "terr_editar"),
            ("Terreno", "Terreno", "Visar el avance", "terr_visar"),
            ("Terreno", "Terreno", "Ver costos por obra y valor de la hora", "terr_costos"),
            ("Terreno", "Terreno", "Mi jornada: marcar, avanzar y retirar material", "terr_marcar"),
            ("Terreno", "Terreno", "Aprobar requisiciones (gerente operativo, primer filtro)", "terr_req_op"),
            ("Terreno", "Terreno", "Aprobar requisiciones (gerente general, aprobación final)", "terr_req_gg"),
            ("Terreno", "Terreno", "Tableros Kanban (gerente general, gerente de operaciones y encargado de taller)", "terr_tableros"),

            ("Cilindros", "Cilindros", "Ver cilindros, semáforo y KPIs", "cil_ver"),
            ("Cilindros", "Cilindros", "Registrar movimientos escaneando el código (ingreso, arriendo, retorno, baja)", "cil_mover"),
            ("Cilindros", "Cilindros", "Traspasar arriendos a facturación", "cil_facturar"),
            ("Cilindros", "Cilindros", "Reglas, precios y tipos de gas", "cil_reglas"),
            ("Cilindros", "Cilindros", "Garantías: cobrar, devolver y retener", "cil_garantias"),
        };

        // Running position of each entry in the list above. It is stored in the orden column, so
        // the list order drives the order in which permissions are shown.
        var orden = 0;
        // Runs on every call, not just the first, so new, renamed or regrouped entries in the list
        // reach databases created earlier.
        foreach (var (modulo, grupo, nombre, flag) in funciones)
        {
            // Incremented before use, so positions are 1-based: inicio_cifras gets 1 and
            // crear_venta gets 2.
            orden++;
            // INSERT OR IGNORE skips the row if it would break a table constraint. The row's id is
            // left untouched in that case, which keeps existing rol_permiso links valid.
            Execute(cn, "INSERT OR IGNORE INTO permisos (modulo, grupo, nombre, flag, orden) VALUES ($m, $g, $n, $f, $o)",
                ("$m", modulo), ("$g", grupo), ("$n", nombre), ("$f", flag), ("$o", orden));
            // Rewrites module, group, name and position for the row with this flag, whether it was
            // just inserted or already existed. A flag listed more than once keeps the values of
            // its last entry. Counting the list, config_store is entry 81 as "Tienda online" and
            // entry 84 as "Configuración de tienda", so it ends with the second name and position
            // 84.
            Execute(cn, "UPDATE permisos SET modulo = $m, grupo = $g, nombre = $n, orden = $o WHERE flag = $f",
                ("$m", modulo), ("$g", grupo), ("$n", nombre), ("$f", flag), ("$o", orden));
        }

        // Una sola vez por base: los roles que ya tenían un permiso heredan el nuevo.
        bool Pendiente(string clave) =>
            Scalar<string>(cn, "SELECT valor FROM ui_prefs WHERE clave = $k", ("$k", clave)) == null;
        // Stores the value '1' under the key with a plain INSERT. It is only called inside a block
        // that Pendiente has just found to have no row for that key.
        void Marcar(string clave) =>
            Execute(cn, "INSERT INTO ui_prefs (clave, valor) VALUES ($k, '1')", ("$k", clave));
        // For every role that has the permission with flag desde at access 1, this grants the
        // permission with flag hacia at access 1. Roles with access 0 on desde get nothing. A role
        // that already has a row for hacia keeps it as it is, because OR IGNORE skips colliding
        // rows. If either flag is missing from permisos, the joins yield no rows and nothing is
        // granted.
        void Heredar(string desde, string hacia) =>
            Execute(cn, @"INSERT OR IGNORE INTO rol_permiso (role_id, permiso_id, acceso)
                          SELECT rp.role_id, p.id, 1
                            FROM rol_permiso rp
                            JOIN permisos pv ON pv.id = rp.permiso_id AND pv.flag = $v AND rp.acceso = 1
                            JOIN permisos p ON p.flag = $n", ("$v", desde), ("$n", hacia));

        // All marker blocks below run after the catalog loop. Otherwise Heredar would find no row
        // for the new flag, grant nothing, and still set the marker, so the grant would never be
        // retried.
        if (Pendiente("permisos_rrhh_heredados"))
        {
            // Roles that could manage users gain access to personnel, and roles with work orders
            // under Servicios gain the work_order flag under Configuración.
            foreach (var (desde, hacia) in new[] { ("cfg_usuarios", "cfg_personal"), ("ot_trabajo", "work_order") })
                Heredar(desde, hacia);
            // Marks the migration as done even when no role held the source flags, so roles
            // created later do not inherit through this path.
            Marcar("permisos_rrhh_heredados");
        }

        // Splits the broad plant permissions into finer factory flags. Holders of fab_planta gain
        // quality, maintenance, people and engineering. Holders of fab_config also gain
        // engineering, and holders of fab_costos gain month-close approval.
        if (Pendiente("permisos_industria_finos"))
        {
            // A role that holds both fab_planta and fab_config ends up with a single
            // fab_ingenieria row, because the second grant is ignored.
            foreach (var (desde, hacia) in new[]
                     {
                         ("fab_planta", "fab_calidad"), ("fab_planta", "fab_mantener"), ("fab_planta", "fab_personas"),
                         ("fab_planta", "fab_ingenieria"), ("fab_config", "fab_ingenieria"), ("fab_costos", "fab_aprobar"),
                     })
                Heredar(desde, hacia);
            // Set only after all six grants in this block have run on this connection.
            Marcar("permisos_industria_finos");
        }

        // Permisos de partida para Vendedor y Bodega si el rol existe y aún no tiene ninguno.
        foreach (var (rol, flags) in new (long, string[])[]
                 {
                     (2L, new[] { "crear_venta", "consv_consultar", "caja_consultar", "caja_ingresos", "caja_egresos", "inv_consultar" }),
                     (4L, new[] { "inv_consultar", "inv_movimientos", "inv_auditoria", "trasp_acceso", "trasp_consulta", "prod_recetas", "prod_pedidos", "prod_ordenes" }),
                 })
        {
            // Starter permissions apply only to a role that exists and has no rol_permiso rows at
            // all. This is checked on every start, so once Vendedor (2) or Bodega (4) has any
            // permission, even after an admin removed all the defaults but one, nothing is added.
            // If every permission is removed, the defaults come back on the next start. When
            // linked to the cloud, these roles are not seeded here, so the step acts only if they
            // arrived another way.
            if (Scalar<long>(cn, "SELECT COUNT(*) FROM rol_permiso WHERE role_id = $r", ("$r", rol)) > 0
                || Scalar<long>(cn, "SELECT COUNT(*) FROM roles WHERE id = $r", ("$r", rol)) == 0)
                continue;
            // Each flag is resolved to its permission id. A flag missing from permisos inserts
            // nothing, so a partly applied default set is possible only if the catalog lacks some
            // of these flags.
            foreach (var flag in flags)
                Execute(cn, @"INSERT OR IGNORE INTO rol_permiso (role_id, permiso_id, acceso)
                              SELECT $r, id, 1 FROM permisos WHERE flag = $f", ("$r", rol), ("$f", flag));
        }

        // Runs after the starter permissions, so on a first start Bodega's fresh prod_ordenes
        // grant is inherited right away. Role 4 then gains prod_ordenes_editar, prod_entregas and
        // prod_mermas in the same run, while Vendedor gains none of them.
        if (Pendiente("permisos_prod_roles_heredados"))
        {
            // prod_entregas is inherited from both prod_ordenes and prod_facturar. A role holding
            // both still gets a single row.
            foreach (var (desde, hacia) in new[]
                     {
                         ("prod_ordenes", "prod_ordenes_editar"), ("prod_ordenes", "prod_entregas"), ("prod_ordenes", "prod_mermas"),
                         ("prod_facturar", "prod_entregas"), ("prod_facturar", "prod_precios"), ("prod_facturar", "prod_informe"),
                     })
                Heredar(desde, hacia);
            // Grants the business-figures view on the home screen to every role except id 1, at
            // access 1. Roles that already have a row for that permission keep their current
            // value.
            Execute(cn, @"INSERT OR IGNORE INTO rol_permiso (role_id, permiso_id, acceso)
                          SELECT r.id, p.id, 1 FROM roles r JOIN permisos p ON p.flag = 'inicio_cifras'
                           WHERE r.id <> 1");
            // Roles created after this marker is set do not receive inicio_cifras from this step.
            Marcar("permisos_prod_roles_heredados");
        }

        // Roles allowed to configure products gain the right to create a product from the new-sale
        // screen.
        if (Pendiente("permisos_crear_producto_heredados"))
        {
            // Only roles with access 1 on cfg_productos are affected. A role with an explicit 0 on
            // crear_producto keeps it, because its existing row is not overwritten.
            Heredar("cfg_productos", "crear_producto");
            // From here on, crear_producto is granted only by hand or through other paths.
            Marcar("permisos_crear_producto_heredados");
        }

        // Both sale-note editing flags come from the quote-viewing flag, so a role that could see
        // quotes keeps editing details and document state after the split.
        if (Pendiente("permisos_nv_heredados"))
        {
            // Each target flag gets its own Heredar pass against the same source cot_ver.
            foreach (var flag in new[] { "nv_edit_det", "nv_edit_estado" })
                Heredar("cot_ver", flag);
            // Set once both sale-note grants have been attempted.
            Marcar("permisos_nv_heredados");
        }

        // Maps the flags of the "Informes (iPhone)" group onto the matching desktop reports. For
        // example, a role with rep_rank_productos gains rep_rank_prod.
        if (Pendiente("permisos_rep_rankings_heredados"))
        {
            // Each pair is source first, then target. Swapping them would copy desktop grants onto
            // the phone flags instead.
            foreach (var (desde, hacia) in new[]
                     {
                         ("rep_rank_productos", "rep_rank_prod"), ("rep_rank_proveedores", "rep_rank_prov"),
                         ("rep_medios_pago", "rep_ingresos_medio_pago"), ("rep_margen", "rep_margen_productos"),
                     })
                Heredar(desde, hacia);
            // Marks the four ranking and margin mappings as applied.
            Marcar("permisos_rep_rankings_heredados");
        }

        // Same mapping for receivables ageing, inactive clients and products without turnover,
        // from the phone-report flags to the desktop ones.
        if (Pendiente("permisos_rep_cxc_heredados"))
        {
            // A role with only rep_cxc_antiguedad gains nothing here, because inheritance runs
            // only from the phone flag to the desktop flag.
            foreach (var (desde, hacia) in new[]
                     {
                         ("rep_antiguedad", "rep_cxc_antiguedad"), ("rep_cli_inactivos", "rep_clientes_inactivos"),
                         ("rep_sin_rotacion", "rep_productos_sin_rotacion"),
                     })
                Heredar(desde, hacia);
            // Kept separate from the ranking marker, so this block still runs on databases that
            // already carry permisos_rep_rankings_heredados.
            Marcar("permisos_rep_cxc_heredados");
        }

        // The yearly comparison report is granted to roles that had the phone version.
        if (Pendiente("permisos_comparativa_heredados"))
        {
            // Only roles with rep_comparativa at access 1 gain rep_comparativa_anual.
            Heredar("rep_comparativa", "rep_comparativa_anual");
            // Done once. Later changes to rep_comparativa no longer carry over.
            Marcar("permisos_comparativa_heredados");
        }

        // The payment-method, branch and commune settings screens inherit from the general
        // parameters permission.
        if (Pendiente("permisos_cfg_maestros_heredados"))
        {
            // Three separate Heredar calls share the same source flag cfg_parametros.
            foreach (var flag in new[] { "cfg_mediopago", "cfg_sucursales", "cfg_comunas" })
                Heredar("cfg_parametros", flag);
            // Marks the master-data split as applied.
            Marcar("permisos_cfg_maestros_heredados");
        }

        // Roles that could configure clients gain both viewing and editing of client locations.
        if (Pendiente("permisos_geo_heredados"))
        {
            // Editing is granted alongside viewing, so no role gets geo_editar without
            // geo_consultar from this step.
            foreach (var flag in new[] { "geo_consultar", "geo_editar" })
                Heredar("cfg_clientes", flag);
            // Set after both geo grants. Like the other markers, it is never cleared here.
            Marcar("permisos_geo_heredados");
        }

        // Encola una sola vez las filas ya existentes de tablas que empezaron a sincronizarse.
        void Encolar(string tabla) =>
            Execute(cn, $@"INSERT INTO sync_cola (tabla, fila_uuid, operacion, encolado_en)
                           SELECT '{tabla}', uuid, 'alta', datetime('now','localtime') FROM {tabla}
                            WHERE borrado = 0 AND uuid <> ''
                           ON CONFLICT (tabla, fila_uuid) WHERE enviado_en IS NULL DO NOTHING");

        // Encolar puts the table name straight into the SQL text, so only fixed names are passed.
        // For each row with borrado = 0 and a non-empty uuid, it queues an 'alta' operation
        // stamped with local time. The ON CONFLICT clause with the enviado_en IS NULL condition
        // skips rows that already have an unsent queue entry.
        if (Pendiente("sync_crm_encolado"))
        {
            // These tables are queued even when the cloud link is active, since no marker block
            // checks servidor.
            foreach (var tabla in new[] { "tareas_tipos", "territorios_venta", "clientes_actividades", "clientes_tareas", "clientes_ubicaciones" })
                Encolar(tabla);
            // After this marker, new rows in these tables must be queued by other code, because
            // this bulk enqueue does not repeat.
            Marcar("sync_crm_encolado");
        }

        // Comments and attachments on tasks are queued in their own step, under their own marker,
        // after the CRM tables.
        if (Pendiente("sync_tareas_conversacion_encolado"))
        {
            // Each table is queued with one INSERT ... SELECT, so a large table adds one queue row
            // per live row with a uuid.
            foreach (var tabla in new[] { "tareas_comentarios", "tareas_adjuntos" })
                Encolar(tabla);
            // Marks the task conversation tables as queued.
            Marcar("sync_tareas_conversacion_encolado");
        }

        // Contract templates, staff contracts and their PDFs are queued once, in that list order.
        if (Pendiente("sync_contratos_encolado"))
        {
            // Rows marked as deleted or lacking a uuid are not queued and stay out of the sync
            // queue.
            foreach (var tabla in new[] { "contrato_plantillas", "personal_contratos", "personal_contratos_pdf" })
                Encolar(tabla);
            // This is the last marker. The admin user that follows is created only when the cloud
            // link is absent and no users exist, and it must change its password at first login.
            Marcar("sync_contratos_encolado");
        }

        // Usuario inicial; debe cambiar la clave al primer ingreso.
        if (!servidor && Scalar<long>(cn, "SELECT COUNT(*) FROM usuarios") == 0)
            Execute(cn, "INSERT INTO usuarios (usuario, password, nombre_completo, role_id, debe_cambiar_clave) VALUES ('admin', $p, 'Administrador', 1, 1)",
                ("$p", BCrypt.Net.BCrypt.HashPassword("admin")));
    }
}
