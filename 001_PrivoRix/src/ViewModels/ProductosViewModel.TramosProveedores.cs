using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ProductosViewModel : ViewModelBase
{
    // ── Precios por cantidad (tramos), dentro de la ficha ──
    public int TramosUsados => Tramos.Count(t => t.TienePrecio);
    public string TextoBotonTramos => TramosUsados > 0 ? $"Precios por cantidad ({TramosUsados})" : "Precios por cantidad";
    public bool TramosPierden => Tramos.Any(t => t.TienePrecio && t.Celdas.Any(c => c.Pierde));
    public string AvisoTramos
    {
        get
        {
            if (!TramosPierden) return "";
            var listas = Tramos.Where(t => t.TienePrecio)
                               .SelectMany(t => t.Celdas.Where(c => c.Pierde).Select(c => c.Lista))
                               .Distinct().ToList();
            return "Hay precios por cantidad bajo el costo: se pierde plata (en rojo)"
                 + (listas.Count > 0 ? " · " + string.Join(", ", listas) : "") + ".";
        }
    }

    /// <summary>Los tres niveles de stock tienen que ser coherentes: crítico &lt;= mínimo &lt; máximo
    /// (si no, el aviso «Bajo mínimo / Crítico» —que compara contra el mínimo— NUNCA sale y el panel
    /// miente en silencio). Devuelve el aviso, o vacío si están bien o faltan datos.</summary>
    public string AvisoNivelesStock
    {
        get
        {
            InvComun.LeerNumero(EditStockCritico, out double cri);
            InvComun.LeerNumero(EditStockMinimo, out double min);
            InvComun.LeerNumero(EditStockMaximo, out double max);
            // Each check runs only when both values are above 0, because 0 means «not set» and
            // produces no warning.
            if (cri > 0 && min > 0 && cri > min)
                return $"Están al revés: el crítico ({cri:0.##}) debe ser menor o igual que el mínimo ({min:0.##}). Así el aviso «Bajo mínimo» nunca sale.";
            if (max > 0 && min > 0 && min >= max)
                return $"El mínimo ({min:0.##}) debe ser menor que el máximo ({max:0.##}).";
            if (max > 0 && cri > 0 && cri >= max)
                return $"El crítico ({cri:0.##}) debe ser menor que el máximo ({max:0.##}).";
            return "";
        }
    }

    /// <summary>Costo neto y IVA «en vivo» de la ficha, para la tabla de márgenes de tramos.</summary>
    private double CostoFicha => InvComun.LeerNumero(EditCosto, out var c) && c > 0 ? c : 0;
    private double IvaFicha => EditIvaExento ? 0 : _iva;
    private double? MargenTramo(double precio)
        => InvComun.LeerNumero(EditCosto, out var c) && c > 0
            ? PreciosCantidadService.Margen(precio, c, EditIvaExento ? 0 : _iva) : null;

    private void ArmarTramos(IReadOnlyList<PreciosCantidadService.Tramo> guardados)
    {
        // 1º las LISTAS: «Detallista» (lista 0) primero, después las demás (también las inactivas).
        var listas = new List<(long? Id, string Nombre)> { (null, "Detallista") };
        // If the lists can't be read, only Detallista is offered, so the tier screen still opens.
        try { listas.AddRange(ListasPrecioService.Listas(soloActivas: false).Select(l => ((long?)l.Id, l.Nombre))); } catch { }
        ListasTramo.Clear();
        foreach (var (_, nombre) in listas) ListasTramo.Add(nombre);

        // 2º los TRAMOS (cantidades «desde») que ya existen, en vertical: una fila por cada
        // cantidad, con el precio de cada lista al lado. Las cantidades no se repiten.
        Tramos.Clear();
        // The grid always has three rows. Repeated quantities collapse into one row and any saved
        // quantity beyond the third smallest is not shown.
        var desdes = guardados.Select(t => t.Desde).Distinct().OrderBy(d => d).Take(3).ToList();
        for (int i = 0; i < 3; i++)
        {
            var fila = new TramoFila { Numero = i + 1, AlCambiar = AvisarTramos };
            if (i < desdes.Count)
                fila.DesdeTxt = desdes[i].ToString("0.###", InvComun.Cl);
            foreach (var (listaId, nombre) in listas)
            {
                // Rows are matched by a tolerance on «desde» rather than by exact equality because
                // the quantities are doubles, and a null list id is compared as 0 so Detallista
                // rows line up with the null entry.
                var t = i < desdes.Count ? guardados.FirstOrDefault(t => Math.Abs(t.Desde - desdes[i]) < 0.0001 && (t.ListaId ?? 0) == (listaId ?? 0)) : null;
                // Copies the row into a local so that the Desde lambda reads that row's current
                // value whenever the cell asks for it, including after DesdeTxt is edited.
                var celda = fila;
                fila.Celdas.Add(new CeldaTramo
                {
                    ListaId = listaId, Lista = nombre,
                    Margen = MargenTramo,
                    AlCambiar = AvisarTramos,
                    Desde = () => celda.Desde,
                    Costo = () => CostoFicha, Iva = () => IvaFicha,
                    PrecioTxt = t?.Precio.ToString("0.##", InvComun.Cl) ?? "",
                });
            }
            Tramos.Add(fila);
        }
        // A previously chosen list may no longer exist after reloading, so the selection goes back
        // to Detallista.
        if (ListaTramoIdx >= ListasTramo.Count) ListaTramoIdx = 0;
        ElegirCeldas();
        OnPropertyChanged(nameof(HayVariasListasTramo));
        // Refreshes the counter and warning for the product just loaded, and also clears any
        // pending loss confirmation.
        AvisarTramos();   // contador / aviso REFLEJAN la cantidad de tramos vigente del producto cargado
    }

    /// <summary>Cambió un precio o un «desde»: avisos al día y vuelve a exigir la confirmación
    /// si el vendedor tocó precios en rojo (si corrige, no tiene por qué confirmar nada).</summary>
    private void AvisarTramos()
    {
        // Any edit invalidates an earlier loss confirmation, so the user has to confirm again on
        // whatever values are now present.
        _perdidaConfirmada = false;
        foreach (var n in new[] { nameof(TramosUsados), nameof(TextoBotonTramos), nameof(TramosPierden), nameof(AvisoTramos) })
            OnPropertyChanged(n);
    }

    /// <summary>Recalcula los márgenes de todas las celdas de la tabla.</summary>
    private void RecalcularMargenesTramos()
    {
        foreach (var f in Tramos) foreach (var c in f.Celdas) c.Recalcular();
        AvisarTramos();
    }

    // The saved tiers of the loaded product could not be read, so an empty grid must not replace them.
    private bool _tramosSinLeer;

    private void CargarTramos(long productoId)
    {
        try
        {
            using var cn = Db.Open();
            ArmarTramos(PreciosCantidadService.DeProducto(cn, productoId));
            _tramosSinLeer = false;
        }
        catch (Exception ex)
        {
            // sin tramos que leer: las listas salen igual
            Bitacora.Escribir("Productos.Tramos", ex);
            ArmarTramos(Array.Empty<PreciosCantidadService.Tramo>());
            _tramosSinLeer = true;
            Estado = "No se pudieron leer los precios por cantidad: " + ex.Message;
            EstadoEsError = true;
        }
    }

    private void LimpiarTramos() => ArmarTramos(Array.Empty<PreciosCantidadService.Tramo>());

    [RelayCommand]
    private void AbrirTramos()
    {
        TramosError = "";
        // Margins depend on the cost and VAT being edited on the card, so they are recalculated
        // every time the dialog opens.
        RecalcularMargenesTramos();
        TramosAbierto = true;
    }

    [RelayCommand]
    private void ListoTramos()
    {
        TramosError = ValidarTramos() ?? "";
        // The dialog stays open while there is a validation error.
        if (TramosError.Length == 0) TramosAbierto = false;
    }

    [RelayCommand]
    private void QuitarTramo(TramoFila f)
    {
        if (f is null) return;
        // Clearing the quantity and every price leaves the row as an unused one. ValidarTramos
        // then skips it and nothing from it is saved.
        f.DesdeTxt = "";
        foreach (var c in f.Celdas) c.PrecioTxt = "";
    }

    /// <summary>Valida antes de guardar: cantidades mínimas y repetidas, precios completos en la
    /// fila. Devuelve el mensaje de error o null.</summary>
    private string? ValidarTramos()
    {
        // Rows that are completely blank are ignored. Any row with only a quantity or only a price
        // still gets validated.
        var filas = Tramos.Where(t => t.TienePrecio || t.DesdeTxt.Trim().Length > 0).ToList();
        foreach (var f in filas)
        {
            // A tier applies from two units up, because one unit is the normal price. An empty or
            // unreadable «desde» also fails here when the row has a price.
            if (f.Desde < 2) return $"Tramo {f.Numero}: «Desde» debe ser 2 unidades o más.";
            if (!f.TienePrecio) return $"Tramo {f.Numero}: falta el precio en al menos una lista (o borra la cantidad).";
        }
        // Compares the parsed quantities, so "2" and "2.0" count as repeated.
        if (filas.Select(t => t.Desde).Distinct().Count() < filas.Count)
            return "Dos tramos tienen la misma cantidad «Desde».";
        return null;
    }

    /// <summary>Precios de venta CON IVA de las filas completas (un tramo por lista).</summary>
    private List<PreciosCantidadService.Tramo> TramosParaGuardar()
        => Tramos.Where(t => t.TienePrecio && t.Desde >= 2)
                 .SelectMany(t => t.Celdas.Where(c => c.Precio > 0)
                                  .Select(c => new PreciosCantidadService.Tramo(c.ListaId, t.Desde, c.Precio)))
                 .ToList();

    /// <summary>Para guardar la ficha: valida, y si hay precios a pérdida pide UNA confirmación
    /// («a propósito»); la segunda pulsada guarda. Corregir/cambiar un precio resetea la espera.</summary>
    private string? ValidarTramosAlGuardar()
    {
        var v = ValidarTramos();
        if (v is not null) return v;
        // Asks for confirmation once. The flag is set here and any price edit clears it in
        // AvisarTramos, so a second «Guardar» with no change goes ahead.
        if (TramosPierden && !_perdidaConfirmada)
        {
            _perdidaConfirmada = true;
            return "Ojo: hay precios por cantidad bajo el costo (se pierde plata). Si es a propósito, presiona «Guardar» otra vez.";
        }
        return null;
    }

    private void GuardarTramos(SqliteConnection cn, long productoId)
    {
        var tramos = TramosParaGuardar();
        // If the stored tiers could not be read, an empty grid leaves them as they are.
        if (_tramosSinLeer && tramos.Count == 0) return;
        PreciosCantidadService.Guardar(cn, productoId, tramos);
    }

    // ── Proveedores del producto ─────────────────────────────────────
    // Proveedores ya usados para este producto (entrada manual + facturas asentadas), con
    // los códigos y nombres por los que se lo reconocen.
    public bool HayProveedoresDelProducto => ProveedoresDelProducto.Count > 0;
    public bool SinProveedoresDelProducto => ProveedoresDelProducto.Count == 0;

    // RUT sin puntos ni espacios y en mayúsculas: el mismo RUT escrito de dos formas es una sola clave
    private static string RutNormal(string? r) => (r ?? "").Replace(".", "").Replace(" ", "").Trim().ToUpperInvariant();

    private void CargarProveedoresDelProducto(long productoId)
    {
        ProveedoresDelProducto.Clear();
        ProveedoresResumen = "";
        // With no product saved yet there is nothing to query, but the visibility flags are still
        // refreshed.
        if (productoId <= 0) { OnPropertyChanged(nameof(HayProveedoresDelProducto)); OnPropertyChanged(nameof(SinProveedoresDelProducto)); return; }
        try
        {
            using var cn = Db.Open();
            // porRut: rut → (nombre, códigos, nombres con que lo facturan, costo de la última vez, fecha, compras)
            var porRut = new Dictionary<string, (string Nombre, List<string> Codigos, List<NombreDeProveedor> Nombres, double Costo, string Fecha, int Compras)>(StringComparer.Ordinal);

            // la entrada ya conocida del proveedor, o una nueva con el nombre que trae
            (string Nombre, List<string> Codigos, List<NombreDeProveedor> Nombres, double Costo, string Fecha, int Compras) Entrada(string rut, string nombre)
            {
                // Returns a tuple copy, but the lists inside are shared references. The counters
                // and strings only persist because of the porRut[rut] = e write-back below.
                if (porRut.TryGetValue(rut, out var e)) return e;
                return (nombre.Trim(), new List<string>(), new List<NombreDeProveedor>(), 0, "", 0);
            }

            // 1) lo DICHO a mano: el proveedor + el código con el que él lo identifica.
            //    Los que quedaron sin código ni descripción NO cuentan.
            foreach (var r in Db.Query(cn,
                @"SELECT id, proveedor_rut, IFNULL(proveedor_nombre,'') AS nom, IFNULL(codigo,'') AS cod, IFNULL(descripcion,'') AS des
                    FROM productos_codigos_proveedor WHERE producto_id = $p AND IFNULL(borrado,0) = 0 ORDER BY id", ("$p", productoId)))
            {
                // The key is normalised before lookup, so a RUT typed with dots or spaces merges
                // with the same RUT written plainly.
                var rut = RutNormal(Convert.ToString(r["proveedor_rut"]));
                var e = Entrada(rut, Convert.ToString(r["nom"]) ?? "");
                var codigo = (Convert.ToString(r["cod"]) ?? "").Trim();
                var desc = (Convert.ToString(r["des"]) ?? "").Trim();
                if (codigo.Length > 0 && !e.Codigos.Contains(codigo)) e.Codigos.Add(codigo);
                if (desc.Length > 0 && e.Nombres.All(n => !string.Equals(n.Texto, desc, StringComparison.OrdinalIgnoreCase)))
                    e.Nombres.Add(new NombreDeProveedor(desc, Convert.ToInt64(r["id"])));
                // Without this write-back a new supplier would be lost and any changes to the
                // tuple's fields would be dropped.
                porRut[rut] = e;
            }
            // 2) lo ASENTADO: facturas conciliadas con este producto (las borradas no cuentan)
            foreach (var r in Db.Query(cn,
                @"SELECT f.rut_proveedor AS rut, IFNULL(f.razon_social_prov,'') AS nom, f.fecha, IFNULL(d.descripcion,'') AS des,
                         d.neto, IFNULL(d.unidades_por_pack, 1) AS up
                    FROM compras_factura_detalle d JOIN compras_factura f ON f.id = d.compra_id
                   WHERE d.producto_id_conciliado = $p AND d.conciliado = 1 AND IFNULL(f.borrado,0) = 0
                   ORDER BY f.fecha DESC, d.id DESC", ("$p", productoId)))
            {
                var rut = RutNormal(Convert.ToString(r["rut"]));
                var e = Entrada(rut, Convert.ToString(r["nom"]) ?? "");
                e.Compras++;
                // Invoices arrive newest first, so only the first one seen for a RUT sets cost and
                // date. Later rows only add to the purchase count and names.
                if (e.Fecha.Length == 0)
                {   // la última factura es el último precio (neto por UNIDAD suelta, como el resto)
                    var up = Convert.ToDouble(r["up"]);
                    // Invoice net is per pack, so it is divided by units per pack. With neto 1200
                    // and up 6 the cost is 200. Values below 2 count as single units.
                    e.Costo = Convert.ToDouble(r["neto"]) / (up >= 2 ? up : 1);
                    e.Fecha = DateTime.TryParse(Convert.ToString(r["fecha"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dF)
                        ? dF.ToString("dd-MM-yyyy") : Convert.ToString(r["fecha"]) ?? "";
                }
                var desc = (Convert.ToString(r["des"]) ?? "").Trim();
                if (desc.Length > 0 && e.Nombres.All(n => !string.Equals(n.Texto, desc, StringComparison.OrdinalIgnoreCase)))
                    e.Nombres.Add(new NombreDeProveedor(desc, 0));   // el nombre con que la factura lo escribió
                porRut[rut] = e;
            }

            // Suppliers that ended up with no code, no name and no purchase are left out.
            var filas = porRut.Where(kv => kv.Value.Codigos.Count + kv.Value.Nombres.Count + kv.Value.Compras > 0)
                .Select(kv => new ProveedorDelProducto
                {
                    Rut = kv.Key,
                    Nombre = kv.Value.Nombre.Length > 0 ? kv.Value.Nombre : kv.Key,
                    Codigos = string.Join(" · ", kv.Value.Codigos),
                    Nombres = kv.Value.Nombres, UltimoCosto = kv.Value.Costo, UltimaFecha = kv.Value.Fecha, Compras = kv.Value.Compras,
                })
                .OrderByDescending(f => f.Compras).ThenBy(f => f.Nombre).ToList();
            // el más barato SÓLO cuando hay dos o más proveedores con costo: comparar uno
            // solo con nada es no decir nada
            var conCosto = filas.Where(f => f.UltimoCosto > 0).ToList();
            // Only flags the cheapest when at least two suppliers have a cost. Zero costs, meaning
            // no invoice, never compete.
            if (conCosto.Count >= 2) conCosto.MinBy(f => f.UltimoCosto)!.MasBarato = true;
            foreach (var f in filas) ProveedoresDelProducto.Add(f);
            var nombresTotal = filas.Sum(f => f.Nombres.Count);
            ProveedoresResumen = filas.Count == 0 ? ""
                : (filas.Count == 1 ? "1 proveedor" : $"{filas.Count} proveedores") + " · "
                + (nombresTotal == 1 ? "1 nombre" : $"{nombresTotal} nombres") + " con que lo facturan"
                + (conCosto.Count >= 2 ? " · el último más barato: " + conCosto.MinBy(f => f.UltimoCosto)!.Nombre : "");
        }
        catch (Exception ex) { Bitacora.Escribir("Productos.Proveedores", ex); }
        // Raised even after an error, so the «no suppliers» state matches the list that was
        // cleared.
        OnPropertyChanged(nameof(HayProveedoresDelProducto)); OnPropertyChanged(nameof(SinProveedoresDelProducto));
    }

    /// <summary>El usuario no reconoce ese nombre: lo olvida. Si el código está vacío sale la
    /// fila entera; si tiene código, queda SOLO el código (con descripción vacía la
    /// conciliación vuelve a aprender con el nombre bueno cuando el código reaparezca).</summary>
    [RelayCommand]
    private void OlvidarNombreProveedor(NombreDeProveedor? n)
    {
        // Only learned names can be forgotten. Names taken from an invoice carry id 0 and have no
        // row to change.
        if (n is null || !n.Aprendido) return;
        try
        {
            using var cn = Db.Open();
            // The branch depends on whether the row still has a code. Keeping the code lets
            // reconciliation relearn the description, and a row with no code is soft-deleted with
            // borrado = 1.
            var codigo = (Db.Scalar<string>(cn, "SELECT IFNULL(codigo,'') FROM productos_codigos_proveedor WHERE id = $id", ("$id", n.AprendidoId)) ?? "").Trim();
            if (codigo.Length > 0)
                Db.Execute(cn, "UPDATE productos_codigos_proveedor SET descripcion = '', updated_at = datetime('now','localtime') WHERE id = $id", ("$id", n.AprendidoId));
            else
                Db.Execute(cn, "UPDATE productos_codigos_proveedor SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $id", ("$id", n.AprendidoId));
            // Reloads so the forgotten name leaves the list at once, using the product currently
            // being edited.
            CargarProveedoresDelProducto(EditId);
            Estado = $"Olvidado: «{n.Texto}». La próxima factura con ese nombre te preguntará a qué producto va.";
            EstadoEsError = false;
        }
        catch (Exception ex) { Estado = "No se pudo olvidar ese nombre: " + ex.Message; EstadoEsError = true; }
    }
}
