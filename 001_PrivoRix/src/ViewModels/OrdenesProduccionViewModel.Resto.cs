using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>La búsqueda de la grilla y la apertura de una orden, que llaman los filtros, los
/// botones de cada fila y el refresco en vivo.</summary>
public partial class OrdenesProduccionViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>Órdenes del rango de fechas, del cliente (todos, local o uno) y de la etapa elegidos.</summary>
    [RelayCommand]
    private void Buscar()
    {
        Ordenes.Clear();
        var desde = (Desde ?? DateTime.Today).Date;
        var hasta = (Hasta ?? DateTime.Today).Date;
        if (hasta < desde) (desde, hasta) = (hasta, desde);
        RangoEtiqueta = desde == hasta ? $"{desde:dd-MM-yyyy}" : $"del {desde:dd-MM-yyyy} al {hasta:dd-MM-yyyy}";
        try
        {
            using var cn = Db.Open();
            // Cliente: 0 = todos, -1 = las del local (sin cliente), otro = ese cliente.
            long cli = ClienteFiltroSel?.Id ?? 0;
            var filas = Db.Query(cn, @"
                SELECT o.id, o.numero, substr(o.fecha,1,10) AS fecha, IFNULL(o.hora_entrega,'') AS hora,
                       IFNULL(o.version,1) AS version, o.cliente_id, IFNULL(c.razon_social,'') AS cliente,
                       IFNULL(s.nombre,'') AS sucursal, IFNULL(u.usuario,'') AS usuario, IFNULL(o.estado,'') AS estado,
                       IFNULL(o.observaciones,'') AS observaciones, o.venta_id,
                       IFNULL(v.neto,0) AS neto,
                       TRIM(IFNULL(v.tipo_documento,'') || ' ' || COALESCE(NULLIF(v.folio,''), v.doc_numero, '')) AS factura,
                       o.entregada_en, IFNULL(o.recibido_por,'') AS recibido_por, o.terminada_en,
                       (SELECT GROUP_CONCAT(p.nombre || ' ' || printf('%g', CASE WHEN o.estado = 'PENDIENTE' THEN d.cantidad_pedida
                                                                             ELSE IFNULL(d.cantidad_entregada, d.cantidad_producida) END)
                                            || CASE WHEN IFNULL(un.abreviatura,'') <> '' THEN ' ' || un.abreviatura ELSE '' END, ' · ')
                          FROM produccion_ordenes_detalle d JOIN productos p ON p.id = d.producto_id
                          LEFT JOIN unidades un ON un.id = p.unidad_id
                         WHERE d.orden_id = o.id) AS resumen
                  FROM produccion_ordenes o
                  LEFT JOIN clientes c ON c.id = o.cliente_id
                  LEFT JOIN sucursales s ON s.id = o.sucursal_id
                  LEFT JOIN usuarios u ON u.id = o.usuario_id
                  LEFT JOIN ventas v ON v.id = o.venta_id
                 WHERE IFNULL(o.borrado,0) = 0
                   AND substr(o.fecha,1,10) BETWEEN $d AND $h
                   AND ($cli = 0 OR ($cli = -1 AND o.cliente_id IS NULL) OR o.cliente_id = $cli)
                 ORDER BY substr(o.fecha,1,10) DESC, o.numero DESC
                 LIMIT 1000",
                ("$d", desde.ToString("yyyy-MM-dd")), ("$h", hasta.ToString("yyyy-MM-dd")), ("$cli", cli));
            foreach (var r in filas)
            {
                var fila = new OrdenProdRow
                {
                    Id = Convert.ToInt64(r["id"]),
                    Numero = Convert.ToInt64(r["numero"] ?? 0L),
                    FechaOrden = DateTime.TryParseExact(Convert.ToString(r["fecha"]), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var f) ? f : desde,
                    Hora = Convert.ToString(r["hora"]) ?? "",
                    Version = Convert.ToInt64(r["version"]),
                    Cliente = r["cliente_id"] is null ? "Local (stock propio)" : Convert.ToString(r["cliente"]) ?? "",
                    Sucursal = Convert.ToString(r["sucursal"]) ?? "",
                    Usuario = Convert.ToString(r["usuario"]) ?? "",
                    Resumen = Convert.ToString(r["resumen"]) ?? "",
                    Estado = Convert.ToString(r["estado"]) ?? "",
                    Observaciones = Convert.ToString(r["observaciones"]) ?? "",
                    VentaId = r["venta_id"] is null ? null : Convert.ToInt64(r["venta_id"]),
                    TotalNeto = Convert.ToDouble(r["neto"]),
                    Factura = r["venta_id"] is null ? "" : Convert.ToString(r["factura"]) ?? "",
                    EntregadaEn = r["entregada_en"] is null ? "" : InvComun.FechaHora(r["entregada_en"]),
                    RecibidoPor = Convert.ToString(r["recibido_por"]) ?? "",
                    TerminadaEn = r["terminada_en"] is null ? "" : InvComun.FechaHora(r["terminada_en"]),
                };
                // La etapa que se filtra es la que se muestra (POR ENTREGAR, EN STOCK, FACTURADA…).
                if (EstadoFiltroSel is null or "(Todos)" || fila.Etapa == EstadoFiltroSel)
                    Ordenes.Add(fila);
            }
            Mensaje = Ordenes.Count > 0 ? ""
                : filas.Count > 0 ? $"No hay órdenes «{EstadoFiltroSel}» con estos filtros."
                : $"No hay órdenes de producción {(desde == hasta ? "el " : "")}{RangoEtiqueta}.";
            var pendientes = Ordenes.Count(o => o.EsPendiente);
            Totales = $"{Ordenes.Count} orden(es) · pendientes: {pendientes}"
                + (VerValores ? $" · total neto facturado ${InvComun.N0(Ordenes.Sum(o => o.TotalNeto))}" : "");
        }
        catch (Exception ex)
        {
            Mensaje = "Error al consultar las órdenes: " + ex.Message;
            Totales = "";
        }
    }

    /// <summary>Abre la orden en el modal: sus líneas (editables según el estado) y lo que movió
    /// en el stock.</summary>
    public void Ver(OrdenProdRow fila)
    {
        OrdenSel = fila;
        ModalTitulo = $"Orden N° {fila.Numero} · {fila.Cliente} · {fila.Fecha}";
        ModalCodigo = fila.Codigo;
        ModalHoraTxt = fila.Hora;
        ModalObservaciones = fila.Observaciones;
        _obsOriginal = fila.Observaciones;
        ModalMotivo = "";
        EstadoModal = "";
        ModalLineas.Clear();
        ModalMovimientos.Clear();
        try
        {
            using var cn = Db.Open();
            foreach (var r in Db.Query(cn, @"
                SELECT d.id, IFNULL(p.codigo,'') AS codigo, IFNULL(p.nombre,'') AS nombre,
                       COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad,
                       IFNULL(d.cantidad_pedida,0) AS pedida, IFNULL(d.cantidad_producida,0) AS producida,
                       d.cantidad_entregada AS entregada,
                       EXISTS (SELECT 1 FROM produccion_recetas r WHERE r.producto_id = d.producto_id
                                  AND r.activo = 1 AND IFNULL(r.borrado,0) = 0) AS con_receta
                  FROM produccion_ordenes_detalle d
                  LEFT JOIN productos p ON p.id = d.producto_id
                  LEFT JOIN unidades u ON u.id = p.unidad_id
                 WHERE d.orden_id = $o
                 ORDER BY d.id", ("$o", fila.Id)))
            {
                double pedida = Convert.ToDouble(r["pedida"]);
                double producida = Convert.ToDouble(r["producida"]);
                double entregada = r["entregada"] is null ? producida : Convert.ToDouble(r["entregada"]);
                // Pendiente: lo que se va a producir (nada registrado aún). Entregada: lo que
                // recibió el cliente. Terminada: lo producido.
                double registrado = fila.EsPendiente ? 0 : fila.Entregada ? entregada : producida;
                double muestra = fila.EsPendiente ? pedida : registrado;
                ModalLineas.Add(new LineaOrdenRow
                {
                    Id = Convert.ToInt64(r["id"]),
                    Codigo = Convert.ToString(r["codigo"]) ?? "",
                    Nombre = Convert.ToString(r["nombre"]) ?? "",
                    Unidad = Convert.ToString(r["unidad"]) ?? "",
                    Pedida = pedida,
                    ConReceta = Convert.ToInt64(r["con_receta"]) == 1,
                    Original = registrado,
                    ProducidaTxt = muestra.ToString("0.###", InvComun.Cl),
                });
            }
            foreach (var m in Db.Query(cn, @"
                SELECT IFNULL(m.tipo,'') AS tipo, IFNULL(p.nombre,'') AS producto,
                       COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad,
                       IFNULL(m.entrada,0) AS entrada, IFNULL(m.salida,0) AS salida,
                       IFNULL((SELECT i.stock FROM inventarios i WHERE i.producto_id = m.producto_id
                                  AND i.sucursal_id = m.sucursal_id), 0) AS stock
                  FROM inventario_movimientos m
                  LEFT JOIN productos p ON p.id = m.producto_id
                  LEFT JOIN unidades u ON u.id = p.unidad_id
                 WHERE m.doc_ref_tipo = 'PRODUCCION' AND m.doc_ref_id = $o AND IFNULL(m.borrado,0) = 0
                 ORDER BY m.fecha, m.id", ("$o", fila.Id)))
                ModalMovimientos.Add(new MovOrdenRow
                {
                    Tipo = Convert.ToString(m["tipo"]) ?? "",
                    Producto = Convert.ToString(m["producto"]) ?? "",
                    Unidad = Convert.ToString(m["unidad"]) ?? "",
                    Entrada = Convert.ToDouble(m["entrada"]),
                    Salida = Convert.ToDouble(m["salida"]),
                    Stock = Convert.ToDouble(m["stock"]),
                });
        }
        catch (Exception ex) { AvisoModal("No se pudo leer la orden: " + ex.Message, true); }
        ModalMovTitulo = ModalMovimientos.Count == 0
            ? "Esta orden aún no mueve stock."
            : $"Movimientos de stock de la orden ({ModalMovimientos.Count})";
        // Las propiedades que dependen de la orden elegida se avisan a mano.
        foreach (var p in new[] { nameof(ModalEsPendiente), nameof(ModalEsAnulable), nameof(ModalEditable),
                     nameof(ModalPideMotivo), nameof(ModalCantidadAyuda), nameof(ModalEsEntregable),
                     nameof(ModalPuedeEntregar), nameof(ModalPuedeDeshacerEntrega), nameof(ModalEntregaTxt) })
            OnPropertyChanged(p);
        ModalAbierto = true;
    }
}
