using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Pedidos / Cotizaciones: las notas de venta y cotizaciones (ventas con es_venta = 0) del rango,
/// su edición (líneas, cliente y textos del documento), la anulación y la conversión en BOLETA o
/// FACTURA con su medio de pago (PedidoService). Una factura del SII importada en PDF fija el
/// documento en FACTURA y sus líneas se calzan con productos (SmartMatch).
/// </summary>
public partial class CotizacionesViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>Producto propuesto mientras se escribe en el buscador del editor.</summary>
    public sealed class SugerenciaProd
    {
        public long Id { get; init; }
        public string Codigo { get; init; } = "";
        public string Descripcion { get; init; } = "";
        public double Precio { get; init; }
    }

    /// <summary>Una línea del documento en edición.</summary>
    public sealed partial class LineaEdit : ObservableObject
    {
        public long ProductoId { get; init; }
        public string Codigo { get; init; } = "";
        [ObservableProperty] private string _descripcion = "";
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Subtotal), nameof(SubtotalTexto))] private string _cantidadTxt = "1";
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Subtotal), nameof(SubtotalTexto))] private string _precioTxt = "0";
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Subtotal), nameof(SubtotalTexto))] private string _descuentoTxt = "0";
        public Action? AlCambiar { get; set; }

        public double Cantidad => InvComun.LeerNumero(CantidadTxt, out var v) ? v : 0;
        public double Precio => InvComun.LeerNumero(PrecioTxt, out var v) ? v : 0;
        public double Descuento => InvComun.LeerNumero(DescuentoTxt, out var v) ? Math.Clamp(v, 0, 100) : 0;
        public double Subtotal => Math.Round(Cantidad * Precio * (1 - Descuento / 100), 2);
        public string SubtotalTexto => "$" + InvComun.N0(Subtotal);

        partial void OnCantidadTxtChanged(string value) => AlCambiar?.Invoke();
        partial void OnPrecioTxtChanged(string value) => AlCambiar?.Invoke();
        partial void OnDescuentoTxtChanged(string value) => AlCambiar?.Invoke();
    }

    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "ventas", "ventas_detalles", "clientes" };
    public bool PuedeRefrescarSolo => !ModalAbierto && !ConfirmAbierto;

    // ---- Listado ----
    public ObservableCollection<CotRow> Cotizaciones { get; } = new();
    public List<string> TiposFiltro { get; } = new() { "(Todos)", "COTIZACIÓN", "NOTA DE VENTA" };
    [ObservableProperty] private string _tipoFiltro = "(Todos)";
    [ObservableProperty] private DateTime? _desde = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private bool _soloPendientes = true;
    [ObservableProperty] private CotRow? _seleccionado;
    [ObservableProperty] private string _resumen = "";
    [ObservableProperty] private string _totalMarcado = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    // ---- Editor ----
    [ObservableProperty] private bool _modalAbierto;
    [ObservableProperty] private string _tituloEdicion = "";
    [ObservableProperty] private bool _editable;
    [ObservableProperty] private string _clienteTexto = "";
    [ObservableProperty] private string _rut = "";
    [ObservableProperty] private string _razonSocial = "";
    [ObservableProperty] private string _atencion = "";
    [ObservableProperty] private string _condiciones = "";
    [ObservableProperty] private string _validez = "";
    [ObservableProperty] private string _detalle = "";
    [ObservableProperty] private string _docNumero = "";
    [ObservableProperty] private string _buscarProducto = "";
    public ObservableCollection<LineaEdit> Lineas { get; } = new();
    public ObservableCollection<SugerenciaProd> Sugerencias { get; } = new();
    [ObservableProperty] private string _netoTexto = "$0";
    [ObservableProperty] private string _ivaTexto = "$0";
    [ObservableProperty] private string _totalTexto = "$0";
    [ObservableProperty] private string _errorEdicion = "";
    private long _editId;
    private long _idCliente;

    // ---- Emitir: documento y medio de pago ----
    [ObservableProperty] private string _tipoElegido = "BOLETA";
    [ObservableProperty] private string _medioElegido = "EFECTIVO";
    /// <summary>Se importó una factura del SII: el documento queda en FACTURA.</summary>
    [ObservableProperty] private bool _modoSii;

    // ---- Confirmación ----
    [ObservableProperty] private bool _confirmAbierto;
    [ObservableProperty] private string _confirmTitulo = "";
    [ObservableProperty] private string _confirmTexto = "";
    [ObservableProperty] private string _confirmBoton = "Aceptar";
    private Action? _alConfirmar;

    private SmartMatchSii? _smartMatch;
    public SmartMatchSii SmartMatch => _smartMatch ??= new SmartMatchSii
    {
        Buscador = SmartMatchSii.BuscarComoPedidos,
        AlAplicar = AplicarLineasSii,
    };

    public CotizacionesViewModel()
    {
        Lineas.CollectionChanged += (_, _) => Recalcular();
        Refrescar();
    }

    public void Refrescar() => Cargar();

    partial void OnTipoFiltroChanged(string value) => Cargar();
    partial void OnDesdeChanged(DateTime? value) => Cargar();
    partial void OnHastaChanged(DateTime? value) => Cargar();
    partial void OnSoloPendientesChanged(bool value) => Cargar();
    partial void OnBuscarChanged(string value) => Cargar();
    partial void OnBuscarProductoChanged(string value) => BuscarSugerencias(value);
    partial void OnModoSiiChanged(bool value) { if (value) TipoElegido = "FACTURA"; }

    private void Avisar(string texto, bool error = false)
    {
        Estado = texto;
        EstadoEsError = error;
    }

    /// <summary>Lee las notas de venta y cotizaciones del rango con los filtros.</summary>
    private void Cargar()
    {
        var prms = new List<(string, object?)>
        {
            ("$d", (Desde ?? DateTime.Today.AddMonths(-1)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("$h", (Hasta ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("$t", TipoFiltro == "(Todos)" ? "" : TipoFiltro),
            ("$q", Buscar.Trim()),
            ("$p", SoloPendientes ? 1 : 0),
        };
        bool puedeAnular = Session.HasPerm("cot_anular") || Session.HasPerm("ventas_anular");
        var marcados = Cotizaciones.Where(c => c.Marcado).Select(c => c.Id).ToHashSet();
        long? sel = Seleccionado?.Id;
        Cotizaciones.Clear();
        using var cn = Db.Open();
        foreach (var r in Db.Query(cn, @"
            SELECT v.id, v.fecha, v.tipo_documento, v.doc_numero, v.razon_social, v.rut_cliente,
                   v.neto, v.iva, v.total, IFNULL(v.estado_documento, '') AS estado, IFNULL(v.doc_final_id, 0) AS final,
                   IFNULL(s.nombre, '') AS sucursal
              FROM ventas v LEFT JOIN sucursales s ON s.id = v.sucursal_id
             WHERE v.es_venta = 0 AND v.borrado = 0
               AND v.tipo_documento IN ('COTIZACIÓN', 'NOTA DE VENTA')
               AND date(v.fecha) BETWEEN $d AND $h
               AND ($t = '' OR v.tipo_documento = $t)
               AND ($q = '' OR v.razon_social LIKE '%' || $q || '%' OR v.rut_cliente LIKE '%' || $q || '%'
                    OR v.doc_numero LIKE '%' || $q || '%')
               AND ($p = 0 OR (IFNULL(v.doc_final_id, 0) = 0 AND IFNULL(v.estado_documento, '') <> 'ANULADO'))
             ORDER BY v.fecha DESC, v.id DESC", prms.ToArray()))
        {
            string estado = (Convert.ToString(r["estado"]) ?? "").Trim().ToUpperInvariant();
            bool convertido = Convert.ToInt64(r["final"]) > 0;
            bool anulado = estado == "ANULADO";
            double neto = Convert.ToDouble(r["neto"] ?? 0), iva = Convert.ToDouble(r["iva"] ?? 0), total = Convert.ToDouble(r["total"] ?? 0);
            string fecha = Convert.ToString(r["fecha"]) ?? "";
            var fila = new CotRow
            {
                Id = Convert.ToInt64(r["id"]),
                Fecha = InvComun.Fecha(fecha),
                FechaOrden = fecha,
                Sucursal = Convert.ToString(r["sucursal"]) ?? "",
                Cliente = Convert.ToString(r["razon_social"]) ?? "",
                Rut = Convert.ToString(r["rut_cliente"]) ?? "",
                Documento = Convert.ToString(r["tipo_documento"]) ?? "",
                TipoDocumento = Convert.ToString(r["tipo_documento"]) ?? "",
                Numero = Convert.ToString(r["doc_numero"]) ?? "",
                NetoNum = neto, IvaNum = iva, TotalNum = total,
                Neto = "$" + InvComun.N0(neto), Iva = "$" + InvComun.N0(iva), Total = "$" + InvComun.N0(total),
                // Sin estado, la nota o cotización sigue pendiente de convertir.
                EstadoDocumento = anulado ? "ANULADO" : convertido ? (estado.Length > 0 ? estado : "CONVERTIDO") : "PENDIENTE",
                Anulado = anulado,
                Convertido = convertido,
                PuedeAnular = puedeAnular && !anulado && !convertido,
                Marcado = marcados.Contains(Convert.ToInt64(r["id"])),
            };
            fila.AlMarcar = SumarMarcados;
            Cotizaciones.Add(fila);
        }
        Resumen = Cotizaciones.Count == 1 ? "1 documento" : $"{Cotizaciones.Count} documentos";
        SumarMarcados();
        Seleccionado = sel is { } id ? Cotizaciones.FirstOrDefault(c => c.Id == id) : null;
    }

    private void SumarMarcados()
    {
        var m = Cotizaciones.Where(c => c.Marcado).ToList();
        TotalMarcado = m.Count == 0 ? "" : $"{m.Count} marcado(s) · ${InvComun.N0(m.Sum(c => c.TotalNum))}";
    }

    [RelayCommand]
    private void Actualizar() => Cargar();

    // ---- Anular ----

    [RelayCommand]
    private void Anular()
    {
        if (Seleccionado is not { } c) return;
        if (!c.PuedeAnular) { Avisar("Este documento no se puede anular.", true); return; }
        Preguntar("¿Anular el documento?", $"{c.Documento} N° {c.Numero} de {c.Cliente} quedará ANULADO.", "Anular", () =>
        {
            var err = PedidoService.CambiarDocumento(new[] { c.Id }, "", "ANULADO");
            if (err != null) { Avisar(err, true); return; }
            Cargar();
            Avisar($"{c.Documento} N° {c.Numero} anulado.");
        });
    }

    // ---- Editor ----

    [RelayCommand]
    private void AbrirEdicion()
    {
        if (Seleccionado is not { } c) return;
        using var cn = Db.Open();
        var v = Db.Query(cn, "SELECT * FROM ventas WHERE id = $id", ("$id", c.Id)).FirstOrDefault();
        if (v == null) { Avisar("El documento ya no existe.", true); Cargar(); return; }
        _editId = c.Id;
        _idCliente = Convert.ToInt64(v["id_cliente"] ?? 0L);
        Editable = !c.Anulado && !c.Convertido;
        TituloEdicion = $"{c.Documento} N° {c.Numero}";
        RazonSocial = Convert.ToString(v["razon_social"]) ?? "";
        Rut = Convert.ToString(v["rut_cliente"]) ?? "";
        ClienteTexto = RazonSocial.Length > 0 ? $"{RazonSocial} ({Rut})" : "Sin cliente";
        Atencion = Convert.ToString(v["atencion"]) ?? "";
        Condiciones = Convert.ToString(v["condiciones"]) ?? "";
        Validez = Convert.ToString(v["validez_doc"]) ?? "";
        Detalle = Convert.ToString(v["detalle"]) ?? "";
        DocNumero = "";
        ModoSii = false;
        TipoElegido = Rut.Trim().Length > 0 ? "FACTURA" : "BOLETA";
        MedioElegido = "EFECTIVO";
        Lineas.Clear();
        foreach (var d in Db.Query(cn, @"
            SELECT d.producto_id, IFNULL(p.codigo, '') AS codigo,
                   COALESCE(NULLIF(TRIM(d.descripcion), ''), p.nombre, '') AS nombre,
                   d.cantidad, d.precio_unitario, d.descuento
              FROM ventas_detalles d LEFT JOIN productos p ON p.id = d.producto_id
             WHERE d.venta_id = $id ORDER BY d.id", ("$id", c.Id)))
            AgregarLinea(Convert.ToInt64(d["producto_id"] ?? 0L), Convert.ToString(d["codigo"]) ?? "",
                Convert.ToString(d["nombre"]) ?? "", Convert.ToDouble(d["cantidad"] ?? 0),
                Convert.ToDouble(d["precio_unitario"] ?? 0), Convert.ToDouble(d["descuento"] ?? 0));
        BuscarProducto = "";
        Sugerencias.Clear();
        ErrorEdicion = "";
        ModalAbierto = true;
    }

    [RelayCommand]
    private void CerrarEdicion()
    {
        ModalAbierto = false;
        SmartMatch.Limpiar();
        Sugerencias.Clear();
    }

    private void AgregarLinea(long productoId, string codigo, string nombre, double cantidad, double precio, double descuento)
    {
        var l = new LineaEdit
        {
            ProductoId = productoId, Codigo = codigo, Descripcion = nombre,
            CantidadTxt = InvComun.TxtCantidad(cantidad),
            PrecioTxt = precio.ToString("0.##", InvComun.Cl),
            DescuentoTxt = descuento.ToString("0.##", InvComun.Cl),
        };
        l.AlCambiar = Recalcular;
        Lineas.Add(l);
    }

    private void Recalcular()
    {
        double total = Lineas.Sum(l => l.Subtotal);
        double neto = Math.Round(total / 1.19);
        NetoTexto = "$" + InvComun.N0(neto);
        IvaTexto = "$" + InvComun.N0(total - neto);
        TotalTexto = "$" + InvComun.N0(total);
    }

    private void BuscarSugerencias(string texto)
    {
        Sugerencias.Clear();
        var q = (texto ?? "").Trim();
        if (q.Length < 2 || !Editable) return;
        foreach (var p in SmartMatchSii.BuscarComoPedidos(q))
            Sugerencias.Add(new SugerenciaProd { Id = p.Id, Codigo = p.Codigo, Descripcion = p.Nombre, Precio = p.PrecioVigente });
    }

    public void AgregarProducto(SugerenciaProd sp)
    {
        if (!Editable) return;
        var ya = Lineas.FirstOrDefault(l => l.ProductoId == sp.Id);
        if (ya != null) ya.CantidadTxt = InvComun.TxtCantidad(ya.Cantidad + 1);
        else AgregarLinea(sp.Id, sp.Codigo, sp.Descripcion, 1, sp.Precio, 0);
        BuscarProducto = "";
        Sugerencias.Clear();
    }

    /// <summary>Enter en el buscador: el código exacto, si no la primera sugerencia.</summary>
    public void AgregarPorTexto()
    {
        var q = BuscarProducto.Trim();
        if (q.Length == 0) return;
        var sp = Sugerencias.FirstOrDefault(s => string.Equals(s.Codigo, q, StringComparison.OrdinalIgnoreCase))
                 ?? Sugerencias.FirstOrDefault();
        if (sp == null) { ErrorEdicion = "No hay un producto que calce con «" + q + "»."; return; }
        ErrorEdicion = "";
        AgregarProducto(sp);
    }

    public void QuitarLinea(LineaEdit le)
    {
        if (Editable) Lineas.Remove(le);
    }

    private List<LineaVenta> LineasVenta() => Lineas.Select(l => new LineaVenta
    {
        ProductoId = l.ProductoId, Codigo = l.Codigo, Nombre = l.Descripcion, Descripcion = l.Descripcion,
        Cantidad = l.Cantidad, PrecioUnitario = l.Precio, DescuentoPct = l.Descuento,
    }).ToList();

    /// <summary>Guarda las líneas y los textos del documento sin convertirlo.</summary>
    [RelayCommand]
    private void GuardarEdicion()
    {
        if (!Editable) return;
        if (Lineas.Count == 0 || Lineas.Any(l => l.Cantidad <= 0)) { ErrorEdicion = "Revisa las líneas: ninguna puede quedar en cero."; return; }
        double total = Math.Round(Lineas.Sum(l => l.Subtotal));
        double neto = Math.Round(total / 1.19);
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        Db.Execute(cn, "DELETE FROM ventas_detalles WHERE venta_id = $v", ("$v", _editId));
        foreach (var l in Lineas)
            Db.Execute(cn, @"INSERT INTO ventas_detalles (venta_id, producto_id, descripcion, cantidad, precio_unitario, descuento, subtotal)
                             VALUES ($v, $p, $d, $c, $pu, $ds, $s)",
                ("$v", _editId), ("$p", l.ProductoId > 0 ? l.ProductoId : null), ("$d", l.Descripcion),
                ("$c", l.Cantidad), ("$pu", l.Precio), ("$ds", l.Descuento), ("$s", l.Subtotal));
        Db.Execute(cn, @"UPDATE ventas SET neto = $n, iva = $i, total = $t, atencion = $a, condiciones = $co,
                                validez_doc = $va, detalle = $de, actualizado_en = datetime('now','localtime')
                          WHERE id = $v AND es_venta = 0",
            ("$n", neto), ("$i", total - neto), ("$t", total), ("$a", Atencion), ("$co", Condiciones),
            ("$va", Validez), ("$de", Detalle), ("$v", _editId));
        tx.Commit();
        ErrorEdicion = "";
        Cargar();
        Avisar(TituloEdicion + " guardado.");
    }

    /// <summary>Convierte el documento en la boleta o factura elegida, con el medio de pago elegido.</summary>
    [RelayCommand]
    private void Emitir()
    {
        if (!Editable) return;
        if (TipoElegido is not ("BOLETA" or "FACTURA")) { ErrorEdicion = "Elige Boleta o Factura."; return; }
        var lineas = LineasVenta();
        var falta = PedidoService.AntesDeEmitir(_editId, TipoElegido, lineas, Rut);
        if (falta != null) { ErrorEdicion = falta; return; }
        Preguntar($"¿Emitir {TipoElegido}?",
            $"{TituloEdicion} pasa a {TipoElegido} por ${InvComun.N0(lineas.Sum(l => l.Subtotal))} ({MedioElegido}).",
            "Emitir", () =>
            {
                long? medioId = null;
                if (MedioElegido != "DEBE")
                {
                    using var cn = Db.Open();
                    var prefijo = MedioElegido.Split(' ')[0];
                    medioId = Db.Query(cn, "SELECT id FROM medios_de_pago WHERE activado = 1 AND UPPER(tipo) LIKE $p || '%' ORDER BY id LIMIT 1",
                        ("$p", prefijo)).Select(r => (long?)Convert.ToInt64(r["id"])).FirstOrDefault();
                }
                var err = PedidoService.Convertir(_editId, TipoElegido, DocNumero.Trim(), medioId, MedioElegido,
                    lineas, Atencion, Condiciones, Validez, Detalle, out var ventaId,
                    _idCliente > 0 ? _idCliente : null, Rut, RazonSocial);
                if (err != null) { ErrorEdicion = err; return; }
                ModalAbierto = false;
                SmartMatch.Limpiar();
                Cargar();
                Avisar($"{TituloEdicion} emitido como {TipoElegido} (venta N° {ventaId}).");
            });
    }

    // ---- Factura del SII importada ----

    [RelayCommand]
    private async Task ImportarFacturaSii()
    {
        if (!Editable) return;
        var ruta = await Plataforma.ElegirArchivo.Invoke("Importar Factura SII (PDF)", "pdf");
        if (string.IsNullOrEmpty(ruta)) return;
        byte[] datos;
        try { datos = System.IO.File.ReadAllBytes(ruta); }
        catch (Exception ex) { ErrorEdicion = "No se pudo leer el PDF: " + ex.Message; return; }
        var err = SmartMatchSii.LeerFactura(datos, out var f);
        if (err != null || f == null) { ErrorEdicion = err ?? "No se pudo leer el PDF."; return; }
        ModoSii = true;
        if (f.Folio.Length > 0) DocNumero = f.Folio;
        if (f.RutCliente.Length > 0) Rut = f.RutCliente;
        if (f.NombreCliente.Length > 0) RazonSocial = f.NombreCliente;
        ClienteTexto = $"{RazonSocial} ({Rut})";
        SmartMatch.Abrir(f.Items);
    }

    /// <summary>Las líneas calzadas de la factura del SII reemplazan las del documento.</summary>
    private string? AplicarLineasSii(IReadOnlyList<SiiLinea> aplicar)
    {
        Lineas.Clear();
        foreach (var l in aplicar)
            AgregarLinea(l.Producto.Id, l.Producto.Codigo, l.Producto.Nombre, l.Item.Cantidad,
                SmartMatchSii.PrecioConIva(l.Item.Precio, 0.19), 0);
        ErrorEdicion = "";
        return null;
    }

    // ---- Confirmación ----

    private void Preguntar(string titulo, string texto, string boton, Action accion)
    {
        ConfirmTitulo = titulo;
        ConfirmTexto = texto;
        ConfirmBoton = boton;
        _alConfirmar = accion;
        ConfirmAbierto = true;
    }

    [RelayCommand]
    private void Confirmar()
    {
        var a = _alConfirmar;
        _alConfirmar = null;
        ConfirmAbierto = false;
        a?.Invoke();
    }

    [RelayCommand]
    private void CancelarConfirmacion()
    {
        _alConfirmar = null;
        ConfirmAbierto = false;
    }
}
