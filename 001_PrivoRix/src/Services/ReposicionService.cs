using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;
using static PrivoRix.Data.Db;

namespace PrivoRix.Services;

/// <summary>Resultado de una entrada de inventario (compra sin factura, regularización, saldo de apertura). Error ≠ null = no se grabó.</summary>
public sealed record ResultadoEntrada(string? Error, long? Numero = null, double StockAntes = 0,
                                      double StockDespues = 0, double Entrada = 0);

/// <summary>Servicios del cuadro de Reposición, sin UI: costo total de una línea, la compra de un producto
/// (TAB Compras) y la entrada manual de inventario.</summary>
public static class ReposicionService
{
    public const string PermCompra = "compras_acceso";
    public const string PermInventario = "inv_movimientos";
    public const string PermFijarStock = "inv_cambiar_stock";
    public static bool PuedeComprar => Session.HasPerm(PermCompra);
    public static bool PuedeEntrada => Session.HasPerm(PermInventario);
    public static bool PuedeFijarStock => Session.HasPerm(PermFijarStock);

    /// <summary>Costo total de una línea: la base (cantidad × neto) y, si el producto NO es exento, su IVA.</summary>
    public static (double Base, double Iva, double Total) Totales(double cantidad, double netoUnitario, bool ivaExento, double tasaIva)
    {
        var baseLn = Math.Round(cantidad * netoUnitario, 2);
        // Tax is rounded on the already rounded base. For example, 3 × 1.005 = 3.015 gives a base
        // of 3.02 (or 3.01 due to binary representation), and at 19% the tax is 0.57.
        var iva = ivaExento ? 0 : Math.Round(baseLn * tasaIva, 2);
        return (baseLn, iva, Math.Round(baseLn + iva, 2));
    }

    /// <summary>El TAB Compras: le compré un producto a un proveedor. Valida y graba una compra de una sola línea
    /// con <see cref="CompraService.Guardar"/>.</summary>
    public static (long Numero, string? Error) IngresarCompra(CompraReposicion c)
    {
        if (!PuedeComprar) return (0, "No tienes permiso para registrar compras.");
        if (c.RazonSocial.Trim().Length == 0) return (0, "Indica el proveedor.");
        if (!CompraService.TiposDoc.Contains(c.TipoDoc)) return (0, "Elige el tipo de documento.");
        if (!CompraService.Pagos.Contains(c.Pago)) return (0, "Elige si se pagó o queda debiendo.");
        // A payment method is required only when paid. A purchase left owing keeps whatever
        // MedioPago it brought.
        if (c.Pago == "PAGADO" && !CompraService.MediosPago.Contains(c.MedioPago)) return (0, "Elige el medio de pago.");
        if (double.IsNaN(c.Cantidad) || double.IsInfinity(c.Cantidad) || c.Cantidad <= 0)
            return (0, "La cantidad debe ser mayor que cero.");
        if (InvComun.TopeCantidad(c.Cantidad) is string t) return (0, t);
        if (double.IsNaN(c.NetoUnitario) || double.IsInfinity(c.NetoUnitario) || c.NetoUnitario < 0)
            return (0, "El costo unitario no puede ser negativo.");
        if (InvComun.TopePrecio(c.NetoUnitario) is string tp) return (0, tp);
        string nombre;
        using (var cn = Open())
        {
            // Takes the description from the current product name, since the id may no longer
            // exist by the time of saving.
            var p = Query(cn, "SELECT nombre FROM productos WHERE id = $p", ("$p", c.ProductoId));
            if (p.Count == 0) return (0, "El producto ya no existe.");
            nombre = p[0]["nombre"]?.ToString() ?? "";
        }
        // Passes a one-line purchase to CompraService.Guardar. The last argument is 0, and the
        // supplier fields are trimmed here because Guardar receives them as given.
        return CompraService.Guardar(c.Fecha.ToString("yyyy-MM-dd"), c.RutProveedor.Trim(), c.RazonSocial.Trim(),
                                     c.TipoDoc, c.Folio.Trim(), c.Pago, c.MedioPago, c.Nota,
                                     new List<LineaCompra> { new LineaCompra
                                     {
                                         ProductoId = c.ProductoId, Descripcion = nombre,
                                         Cantidad = c.Cantidad, NetoUnitario = c.NetoUnitario
                                     } },
                                     0);
    }

    /// <summary>¿La cantidad tiene más de 2 decimales? Se avisa antes de guardar.</summary>
    public static bool MasDeDosDecimales(double v) => Math.Abs(v - Math.Round(v, 2)) > 1e-9;

    /// <summary>El TAB «Entrada manual de inventario»: sumarle stock a un producto — una compra sin factura,
    /// una regularización, un ajuste por conteo, un saldo de apertura. Graba una ENTRADA con
    /// <see cref="MovimientosInventarioViewModel.Grabar"/>. Con <paramref name="fijar"/>, en cambio, deja el
    /// stock en el valor dado por <see cref="InvComun.NuevoSaldo"/>.</summary>
    public static ResultadoEntrada Entrada(long productoId, double valor, bool fijar, string motivo)
    {
        if (!PuedeEntrada) return new ResultadoEntrada("No tienes permiso para registrar movimientos de inventario.");
        // Setting the stock needs the inventory permission and also the stronger change-stock
        // permission.
        if (fijar && !PuedeFijarStock)
            return new ResultadoEntrada("«Dejar el stock en…» exige el permiso de cambiar stock (el mismo del lápiz de Inventario).");
        motivo = (motivo ?? "").Trim();
        // NaN would pass every comparison that follows, so it must be stopped before the sign
        // checks.
        if (double.IsNaN(valor) || double.IsInfinity(valor))
            return new ResultadoEntrada(fijar ? "Indica en cuánto debe quedar el stock." : "Indica la cantidad a sumar.");
        if (!fijar && valor <= 0) return new ResultadoEntrada("La cantidad a sumar debe ser mayor que cero.");
        // In "set" mode zero is allowed and means leave it empty. In add mode an amount of zero is
        // rejected one line above.
        if (fijar && valor < 0) return new ResultadoEntrada("El stock no puede quedar negativo.");
        // Amounts are limited to 2 decimals. The 1e-9 margin in MasDeDosDecimales keeps values
        // like 0.1 + 0.2 from being rejected by binary rounding.
        if (MasDeDosDecimales(valor))
            return new ResultadoEntrada("Los movimientos de inventario admiten hasta 2 decimales (como en Inventario).");
        if (InvComun.TopeCantidad(valor) is string tope) return new ResultadoEntrada(tope);
        if (motivo.Length == 0) return new ResultadoEntrada("Escribe el motivo de la entrada: queda registrado.");

        // Stock is per branch. The reading taken before saving and the one taken after must use
        // the same sid.
        long sid = Session.SucursalId;
        string nombre, codigo;
        double stockAntes;
        using (var cn = Open())
        {
            var rows = Query(cn, "SELECT nombre, codigo, manejainventario FROM productos WHERE id = $p",
                                ("$p", productoId));
            if (rows.Count == 0) return new ResultadoEntrada("El producto ya no existe.");
            // A missing or null flag counts as 0, so only products that explicitly track stock
            // accept an entry.
            if (Convert.ToInt64(rows[0]["manejainventario"] ?? 0) != 1)
                return new ResultadoEntrada("Este producto no maneja inventario.");
            nombre = rows[0]["nombre"]?.ToString() ?? "";
            codigo = rows[0]["codigo"]?.ToString() ?? "";
            stockAntes = InvComun.StockEn(cn, productoId, sid);
        }

        // A plain entry re-reads the stock after saving, so StockDespues shows what the branch
        // actually holds and not stockAntes + valor.
        if (!fijar)
        {
            var (numero, set, errs, error) = MovimientosInventarioViewModel.Grabar(
                new[] { (productoId, nombre, codigo, valor, "ENTRADA") }, motivo);
            if (error != null) return new ResultadoEntrada("No se pudo registrar la entrada: " + error);
            // Per-product rejections come back in errs even when error is null. Both must be
            // checked before reporting success.
            if (errs.TryGetValue(productoId, out var e)) return new ResultadoEntrada(e);
            using var cn = Open();
            return new ResultadoEntrada(null, numero, stockAntes, InvComun.StockEn(cn, productoId, sid), valor);
        }

        // Dejar el stock en un valor: una ENTRADA jamás baja el stock.
        if (valor <= stockAntes + 1e-9)
            return new ResultadoEntrada($"El stock ya está en {EstimadorComprasViewModel.Cant(stockAntes)}: " +
                $"una entrada no puede dejarlo en {EstimadorComprasViewModel.Cant(valor)}. Para bajarlo, usa Inventario.");
        // The new balance goes through one transaction, so any exception rolls it back and comes
        // back as an error instead of a half-written change.
        try
        {
            using var cn = Open();
            using var tx = cn.BeginTransaction();
            InvComun.NuevoSaldo(cn, productoId, sid, valor, motivo);
            tx.Commit();
        }
        catch (Exception ex) { return new ResultadoEntrada("No se pudo registrar la entrada: " + ex.Message); }
        // Reports the target and the difference, not a fresh read. For example, from 3.5 up to 10
        // the entry is 6.5, rounded to 4 decimals to drop float noise.
        return new ResultadoEntrada(null, null, stockAntes, valor, Math.Round(valor - stockAntes, 4));
    }
}
