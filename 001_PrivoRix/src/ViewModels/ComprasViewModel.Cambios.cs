using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class ComprasViewModel : ViewModelBase, IRefrescable
{

    // ------------------------------------------------------------------
    // Escaneo de facturas (wizard Entrada)
    // ------------------------------------------------------------------

    partial void OnEscColaChanged(string value) => OnPropertyChanged(nameof(EscSiguienteTexto));

    /// <summary>
    /// El combo "Tipo de documento" recalcula si la factura va a egresos y la línea
    /// de destino.
    /// </summary>
    partial void OnEscTipoChanged(string value)
    {
        OnPropertyChanged(nameof(EscVaAEgresos));
        OnPropertyChanged(nameof(EscDestinoTexto));
        // Cambiar el tipo de documento NO re-carga la factura: el escaneo ya está en
        // mano, y re-aplicarlo duplicaría líneas y costos.
    }

    /// <summary>
    /// Al cambiar el Rut del proveedor se recalculan el destino y si la factura va a
    /// egresos.
    /// </summary>
    partial void OnEscRutChanged(string value)
    {
        OnPropertyChanged(nameof(EscVaAEgresos));
        OnPropertyChanged(nameof(EscDestinoTexto));
        // Al RUT no se le aplica el escaneo (sería repetir la aplicación y las líneas);
        // el destino se recalcula solo con las propiedades de arriba.
    }

    /// <summary>
    /// Selector "Tipo de gasto" como interruptor maestro: elegir Mercadería activa
    /// EscEsMercaderia (que muestra el bloque de productos); quitarlo lo apaga.
    /// </summary>
    partial void OnEscTipoGastoChanged(string value)
    {
        // The two handlers call each other; each assignment is guarded by a comparison so the
        // second call finds the value already in place and the loop stops after one round.
        if (value == "Mercadería (inventario)")
        {
            if (!EscEsMercaderia) EscEsMercaderia = true;
        }
        else if (value.Length > 0 && EscEsMercaderia)
            EscEsMercaderia = false;
    }

    // El checkbox Mercadería y el selector Tipo de gasto se alinean entre ellos: si la
    // Mercadería queda marcada, el tipo es siempre Mercadería.
    partial void OnEscEsMercaderiaChanged(bool value)
    {
        if (value && EscTipoGasto != "Mercadería (inventario)")
            EscTipoGasto = "Mercadería (inventario)";
        else if (!value && EscTipoGasto == "Mercadería (inventario)")
            EscTipoGasto = "Otros gastos";

        OnPropertyChanged(nameof(EscDestinoTexto));
    }

    // ===== MARCA MASIVA =====

    /// <summary>El "Marcar todas" marca o desmarca todas las filas.</summary>
    partial void OnMarcaGlobalChanged(bool value)
    {
        // While MarcarTodas or the row checks are setting MarcaGlobal themselves, this guard stops
        // the change from marking or unmarking every row again.
        if (_marcandoTodas) return;
        MarcarTodas(value);
    }

    // ===== VISACIÓN =====

    /// <summary>El contador refresca el texto de pendientes por conciliar.</summary>
    partial void OnFacPendientesChanged(int value)
        => OnPropertyChanged(nameof(ConciliarPendientesTxt));

    /// <summary>El contador refresca el aviso de facturas por visar.</summary>
    partial void OnFacPorVisarChanged(int value)
    {
        OnPropertyChanged(nameof(HayPorVisar));
        OnPropertyChanged(nameof(PorVisarTxt));
    }

    /// <summary>La etiqueta "visada/pendiente" sigue al texto del campo.</summary>
    partial void OnFdVisadoTextoChanged(string value)
        => OnPropertyChanged(nameof(FdEsVisada));

    /// <summary>La leyenda de "aún sin clasificar" sigue al tipo de gasto.</summary>
    partial void OnFdTipoGastoChanged(string value)
        => OnPropertyChanged(nameof(FdHayTipoGasto));

    // ===== COMPRAR A PROVEEDOR (órdenes de ML) =====

    partial void OnMlMarcaGlobalChanged(bool value)
    {
        // Same guard as MarcaGlobal: when RevisarMlMarcaGlobal syncs the header box from the rows,
        // this handler must not push that value back onto the orders.
        if (_mlMarcandoTodas) return;
        // Only orders with Puede set are touched, so rows that cannot be bought keep their Sel
        // state.
        foreach (var o in MlOrdenes.Where(o => o.Puede)) o.Sel = value;
        RevisarMlMarcaGlobal();
    }

    partial void OnMlFiltroSelChanged(ComboItemTexto value)
    {
        // Changing the filter clears every Recien flag across all orders, including ones the new
        // filter hides, before repainting.
        foreach (var o in _mlTodas) o.Recien = false;
        PintarMl();
    }

    partial void OnSiiFiltroSelChanged(ComboItemTexto value) => PintarSii();

    partial void OnSiiMarcaGlobalChanged(bool value)
    {
        if (_siiMarcando) return;
        // The flag is held while rows are set so that per-row handlers checking _siiMarcando skip
        // their own work; ContarSii then recounts once after the loop.
        _siiMarcando = true;
        // Only visible rows that Puede are marked, so rows hidden by the current filter keep their
        // selection.
        foreach (var d in SiiVisibles.Where(d => d.Puede)) d.Sel = value;
        _siiMarcando = false;
        ContarSii();
    }

    partial void OnSiiMarcadasChanged(int value) => OnPropertyChanged(nameof(SiiPuedeImportar));

    /// <summary>Al elegir un proveedor, llena RUT y razón social.</summary>
    partial void OnProveedorSelChanged(ProveedorItem value)
    {
        if (value is null) return;
        RutProveedor = value.Rut;
        RazonProveedor = value.RazonSocial;
    }

    partial void OnPagoSelChanged(string value) => OnPropertyChanged(nameof(PagoContado));
    partial void OnSiiCargandoChanged(bool value) => OnPropertyChanged(nameof(SiiPuedeImportar));
    partial void OnSiiImportandoChanged(bool value) => OnPropertyChanged(nameof(SiiPuedeImportar));
    partial void OnExtrasChanged(string value) => RecalcularTotales();

    partial void OnBuscarChanged(string value)
    {
        // Results are cleared before the length check, so a search text shorter than two
        // characters after trimming leaves an empty list and runs no query.
        Resultados.Clear();
        string f = value.Trim();
        if (f.Length < 2) return;
        using var cn = Db.Open();
        // Packs and inactive products are excluded, the match is a substring on code or name, and
        // at most 30 rows come back ordered by name; stock defaults to 0 when the branch has no
        // inventory row.
        foreach (var r in Db.Query(cn,
            "SELECT p.id, p.codigo, p.nombre, p.plu_balanza, p.costo, p.precio_venta, p.precio_oferta,\n" +
            "       IFNULL((SELECT stock FROM inventarios i WHERE i.producto_id = p.id AND i.sucursal_id = $s), 0) stock\n" +
            "  FROM productos p\n" +
            " WHERE p.activo = 1 AND p.es_pack = 0\n" +
            "   AND (p.codigo LIKE '%' || $f || '%' OR p.nombre LIKE '%' || $f || '%')\n" +
            " ORDER BY p.nombre LIMIT 30",
            ("$f", f), ("$s", Session.SucursalId)))
        {
            Resultados.Add(new ResultadoBusqueda
            {
                Id = (long)r["id"],
                Codigo = (string)r["codigo"],
                Nombre = (string)r["nombre"],
                Precio = Convert.ToDouble(r["costo"]),
                Stock = Convert.ToDouble(r["stock"]),
            });
        }
    }

    // ===== Historial de compras =====

    // Cambiar cualquiera de los filtros recarga el historial al toque (sin botón
    // "Buscar"). _cargandoFiltros evita recargas mientras se cargan los filtros.
    partial void OnHistDesdeChanged(DateTime? value) { if (!_cargandoFiltros) CargarHistorial(); }
    partial void OnHistHastaChanged(DateTime? value) { if (!_cargandoFiltros) CargarHistorial(); }
    partial void OnHistEstadoChanged(string value) { if (!_cargandoFiltros) CargarHistorial(); }
    partial void OnHistMedioChanged(string value) { if (!_cargandoFiltros) CargarHistorial(); }
    partial void OnHistProveedorChanged(string value) { if (!_cargandoFiltros) CargarHistorial(); }

    // ----------------- Detalle y anulación -----------------
    partial void OnCompraSelChanged(CompraRow value)
    {
        // Detail, status and the pending cancel confirmation are reset before the null check, so
        // deselecting a purchase leaves an empty panel with no confirmation open.
        DetalleCompra.Clear();
        DetEstado = "";
        ConfirmandoAnulacion = false;
        OnPropertyChanged(nameof(PuedeAgregarLineas));

        if (value is null) return;

        DetFolio = value.Folio;
        DetPago = value.Pago == "ANULADO" ? "ANULADO" : value.Pago;
        // An empty payment method is shown as EFECTIVO.
        DetMedio = value.Medio.Length > 0 ? value.Medio : "EFECTIVO";
        DetNota = value.Nota;

        using var cn = Db.Open();
        // por_completar is read as 0 when NULL, so only a stored 1 marks the purchase as missing
        // detail.
        DetFaltaDetalle = Db.Scalar<long>(cn,
            "SELECT COALESCE(por_completar,0) FROM compras_factura WHERE id = $c",
            ("$c", value.Id)) == 1;
        foreach (var r in Db.Query(cn,
            "SELECT d.descripcion, d.cantidad, d.neto, d.subtotal, IFNULL(p.codigo,'') AS codigo\n" +
            "  FROM compras_factura_detalle d\n" +
            "  LEFT JOIN productos p ON p.id = d.producto_id\n" +
            " WHERE d.compra_id = $c ORDER BY d.id",
            ("$c", value.Id)))
        {
            DetalleCompra.Add(new LineaCompraDetalle
            {
                Codigo = (string)r["codigo"],
                Descripcion = (string)r["descripcion"],
                Cantidad = Convert.ToDouble(r["cantidad"]).ToString("0.##", Clp),
                NetoUnitario = Plata(Convert.ToDouble(r["neto"])),
                Subtotal = Plata(Convert.ToDouble(r["subtotal"])),
                // Valores exactos (sin perder decimales).
                CantidadExacta = Convert.ToDouble(r["cantidad"]).ToString("#,##0.###############", Clp),
                NetoExacto = "$" + Convert.ToDouble(r["neto"]).ToString("#,##0.###############", Clp),
            });
        }
    }

    partial void OnDetPagoChanged(string value) => OnPropertyChanged(nameof(DetPagoContado));

    // ===== Anulación y abono =====

    partial void OnConfirmandoAnulacionChanged(bool value) => OnPropertyChanged(nameof(TextoAnular));
}
