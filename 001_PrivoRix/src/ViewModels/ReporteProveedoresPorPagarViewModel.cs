using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Reporte de Proveedores por Pagar (compras_factura + compras_boleta), en vivo: acordeón por proveedor + modal de detalle.</summary>
public partial class ReporteProveedoresPorPagarViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    private readonly bool _listo;
    private DateTime _abiertaEn;
    public DialogoInv Dialogo { get; } = new();

    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "compras_factura", "compras_boleta" };

    public List<OpcionTexto> Estados { get; } = new()
    {
        new("TODOS", "Todos los estados de Pago"), new("DEBE", "DEBE"), new("PAGADO", "Pagado"),
    };
    public List<ComboItem> Meses { get; } = new();

    [ObservableProperty] private List<ComboItem> _anios = new();
    [ObservableProperty] private OpcionTexto _estadoSel;
    [ObservableProperty] private ComboItem _mesSel;
    [ObservableProperty] private ComboItem _anioSel;
    private bool _cargandoAnios;
    [ObservableProperty] private IReadOnlyList<PagoProveedorBloque> _resumen = Array.Empty<PagoProveedorBloque>();
    [ObservableProperty] private IReadOnlyList<PagoProveedorBloque> _bloques = Array.Empty<PagoProveedorBloque>();
    [ObservableProperty] private string _totalFacturado = "0";
    [ObservableProperty] private string _totalAdeudado = "0";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HayFilas))] private bool _sinFilas;
    private readonly Dictionary<string, int> _direccion = new();

    /// <summary>Modal de detalle (solo facturas traen líneas).</summary>
    [ObservableProperty] private bool _detalleAbierto;
    [ObservableProperty] private FacturaCompraFila _detalleCab;
    [ObservableProperty] private string _detalleRazon = "", _detalleFecha = "", _detalleNeto = "", _detalleIva = "", _detalleTotal = "";
    public ObservableCollection<PagoDetalleLinea> DetalleLineas { get; } = new();

    public ReporteProveedoresPorPagarViewModel()
    {
        _estadoSel = Estados[0];
        Meses.Add(new ComboItem(0, "Todos los meses"));
        for (int m = 1; m <= 12; m++)
            Meses.Add(new ComboItem(m, ReporteAnalisisCostosViewModel.MesesNombres[m - 1]));
        _mesSel = Meses[0];
        /* Año desde MIN/MAX(fecha) en compras_factura y compras_boleta ORIGINALES (como `General::traer_min_anio`).
           Sin filas, el año de hoy. Default = año actual (o el mayor del rango si no, como el original). */
        CargarAnios(DateTime.Today.Year);
        // The partial change handlers ignore everything until this flag is set. That way, setting
        // the defaults above does not fire queries before the first Consultar below.
        _listo = true;
        Consultar();
        // This timestamp is taken after the first query, so the 2-second refresh guard is measured
        // from the moment data is loaded.
        _abiertaEn = DateTime.Now;
    }

    partial void OnEstadoSelChanged(OpcionTexto value)
    {
        if (_listo && value != null) Consultar();
    }

    partial void OnMesSelChanged(ComboItem value)
    {
        if (_listo && value != null) Consultar();
    }

    partial void OnAnioSelChanged(ComboItem value)
    {
        if (_listo && value != null && !_cargandoAnios) Consultar();
    }

    /* ===== En vivo ===== */
    public bool PuedeRefrescarSolo => !DetalleAbierto && !Dialogo.Abierto;

    public void Refrescar()
    {
        // Skips refreshes that arrive within 2 seconds of the screen opening, because the
        // constructor has just queried.
        if ((DateTime.Now - _abiertaEn).TotalSeconds < 2) return;
        /* 1.69.25: al volver a entrar a la pantalla las compras pueden haber cambiado el rango real
           (compras nuevas en otro año, o borrado de la única compra del último). Recargamos la lista
           de años conservando la selección anterior (acotada al rango) y releemos los documentos. */
        int anioAnterior = (int)(AnioSel?.Id ?? DateTime.Today.Year);
        // The year range is recalculated on every refresh, because documents may have been added
        // in a new year or removed from the last one.
        CargarAnios(anioAnterior);
        Consultar();
    }

    /// <summary>Carga la lista de años fiscales con rango real DB y conserva selección previa con fallback.</summary>
    private void CargarAnios(int anioPedido)
    {
        (int minAnio, int maxAnio) = RangoAnios();
        // Clamps the requested year into the stored range, so a year with no documents falls back
        // to the nearest edge. Example: a request for 2030 with the range 2021..2024 selects 2024.
        // This also guarantees that First below finds a match.
        int seleccionado = Math.Min(Math.Max(anioPedido, minAnio), maxAnio);
        // This flag keeps OnAnioSelChanged from querying while the list is rebuilt. Consultar runs
        // once afterwards, from the caller.
        _cargandoAnios = true;
        try
        {
            Anios = Enumerable.Range(minAnio, maxAnio - minAnio + 1)
                .Select(a => new ComboItem(a, a.ToString())).ToList();
            AnioSel = Anios.First(a => a.Id == seleccionado);
        }
        finally { _cargandoAnios = false; }
    }

    /// <summary>Rango de años fiscales del reporte desde MIN/MAX(fecha) en facturas+boletas no borradas — análogo a <c>ReportesFactura.RangoAniosRecepcion</c> (SSOT 68 por módulo fiscal).</summary>
    public static (int minAnio, int maxAnio) RangoAnios()
    {
        int hoy = DateTime.Today.Year;
        try
        {
            using var conn = Db.Open();
            var filas = Db.Query(conn, @"
                SELECT MIN(CAST(strftime('%Y', fecha) AS INTEGER)) AS min_anio,
                       MAX(CAST(strftime('%Y', fecha) AS INTEGER)) AS max_anio
                  FROM (SELECT fecha FROM compras_factura WHERE COALESCE(borrado, 0) = 0
                        UNION ALL
                        SELECT fecha FROM compras_boleta WHERE COALESCE(borrado, 0) = 0)");
            int minAnio = AnioValido(filas[0]["min_anio"], hoy), maxAnio = AnioValido(filas[0]["max_anio"], hoy);
            // If only one bound comes back as empty or zero, it is replaced by today's year, which
            // can leave max below min. Collapsing to a single year keeps Enumerable.Range from
            // getting a negative count.
            return maxAnio < minAnio ? (minAnio, minAnio) : (minAnio, maxAnio);
        }
        catch { return (hoy, hoy); }   /* BD inaccesible al armar la pantalla: el año actual, que igual revienta con mensaje claro al cargar */

        static int AnioValido(object o, int def)
            => o is null or DBNull || Convert.ToInt64(o) == 0 ? def : Convert.ToInt32(o);
    }

    /* ===== Datos (mismo criterio que el original: mes/año por strftime; estado TODOS = sin filtro) ===== */
    /// <summary>Los documentos del año (y estado) del reporte, de facturas y boletas — fiel a <c>cls_proveedorCC::traer_facturas_or_boletas</c>.</summary>
    public static List<PagoDocumento> Documentos(int anio, string estado, int mes)
    {
        estado = (estado ?? "").Trim().ToUpperInvariant();
        if (estado is not ("DEBE" or "PAGADO")) estado = "TODOS";     /* 1.69.26: CAD 68 — allowlist del estado al SQL */
        if (mes is < 1 or > 12) mes = 0;                              /* todos los meses: el SQL compara con 0 */

        using var conn = Db.Open();
        /* SSOT 68: notas de crédito, guías de despacho y facturas anuladas van FUERA del reporte. */
        return Db.Query(conn, @"
            SELECT 'fact-' || f.id AS doc_id,
                   f.razon_social_prov AS proveedor,
                   CAST(strftime('%m', f.fecha) AS INTEGER) AS mes,
                   f.folio AS num_doc,
                   f.total AS facturado,
                   -- Una factura PAGADO nunca suma deuda, aunque sea antigua y conserve el monto (como el web)
                   CASE WHEN f.pago = 'PAGADO' THEN 0 ELSE f.adeudado END AS adeudado
              FROM compras_factura f
             WHERE COALESCE(f.borrado, 0) = 0
               AND CAST(strftime('%Y', f.fecha) AS INTEGER) = $anio
               AND ($estado = 'TODOS' OR f.pago = $estado)
               AND ($mes = 0 OR CAST(strftime('%m', f.fecha) AS INTEGER) = $mes)
               AND f.tipo_doc NOT IN ('Nota de Crédito Electrónica', 'Guía de Despacho Electrónica')
               AND f.pago <> 'ANULADO'
            UNION ALL
            SELECT 'bol-' || b.id,
                   b.producto_comprado,
                   CAST(strftime('%m', b.fecha) AS INTEGER),
                   b.folio,
                   b.total,
                   CASE WHEN b.pago = 'PAGADO' THEN 0 ELSE b.adeudado END
              FROM compras_boleta b
             WHERE COALESCE(b.borrado, 0) = 0
               AND CAST(strftime('%Y', b.fecha) AS INTEGER) = $anio
               AND ($estado = 'TODOS' OR b.pago = $estado)
               AND ($mes = 0 OR CAST(strftime('%m', b.fecha) AS INTEGER) = $mes)
             ORDER BY proveedor, mes",
            ("$anio", anio), ("$estado", estado), ("$mes", mes))
            .Select(r => new PagoDocumento
            {
                DocId = r["doc_id"]?.ToString() ?? "",
                Proveedor = r["proveedor"]?.ToString() ?? "",
                Mes = Convert.ToInt32(r["mes"]),
                NumDoc = r["num_doc"]?.ToString() ?? "",
                Facturado = Convert.ToDouble(r["facturado"]),
                Adeudado = Convert.ToDouble(r["adeudado"]),
            }).ToList();
    }

    /// <summary>Agrupa por proveedor (clave exacta, comparación ordinal), ordena los proveedores con
    /// <c>OrdenNatural</c> y, dentro de cada proveedor, los documentos por mes conservando el orden de llegada.</summary>
    public static List<PagoProveedorBloque> Agrupar(IEnumerable<PagoDocumento> docs)
        => docs.GroupBy(d => d.Proveedor, StringComparer.Ordinal)
            .OrderBy(g => g.Key, OrdenNatural.Instancia)
            .Select(g => new PagoProveedorBloque
            {
                Proveedor = g.Key,
                Documentos = g.Select((d, i) => (Doc: d, Idx: i)).OrderBy(x => x.Doc.Mes)
                    .ThenBy(x => x.Idx).Select(x => x.Doc).ToList(),
            }).ToList();

    /* ===== Comandos ===== */
    public bool HayFilas => !SinFilas;     // A43: auxiliar propio del .axaml (evita el binding Not).

    [RelayCommand]
    private void Consultar()
    {
        List<PagoDocumento> docs;
        // If no selection exists yet, the query uses the current year, every state and every
        // month.
        try { docs = Documentos((int)(AnioSel?.Id ?? DateTime.Today.Year), EstadoSel?.Valor ?? "TODOS", (int)(MesSel?.Id ?? 0)); }
        catch (Exception ex) { Dialogo.Avisar("Error: " + ex.Message); return; }
        List<PagoProveedorBloque> b = Agrupar(docs);
        // Bloques and Resumen start as the same list. Sorting replaces Resumen with a new list, so
        // Bloques keeps the grouped order.
        Bloques = b; Resumen = b; _direccion.Clear();
        // The header totals add up the unrounded block totals before formatting.
        TotalFacturado = InvComun.N0(b.Sum(x => x.TotalFacturado));
        TotalAdeudado = InvComun.N0(b.Sum(x => x.TotalAdeudado));
        // This is based on the document count, so an empty result shows the empty state even
        // though the totals already read 0.
        SinFilas = docs.Count == 0;
    }

    /// <summary>Ordena el resumen por columna (alfabético por proveedor desde el clic; numérico con el sort del total — como el original).</summary>
    public void OrdenarResumen(string columna)
    {
        // Each column remembers its own direction. It starts ascending (1) and is flipped after
        // every sort, so repeated clicks toggle the order. Consultar clears this, so new data
        // starts ascending again.
        int dir = _direccion.GetValueOrDefault(columna, 1);
        /* 1.69.29: el resumen/totales FACTURADO y ADEUDADO del PHP redondean CADA bloque a 0 decimales
           ANTES de sumar; se ordena por el mismo valor redondeado (antes por el bruto). */
        IOrderedEnumerable<PagoProveedorBloque> ord = columna switch
        {
            "facturado" => dir > 0 ? Resumen.OrderBy(b => Math.Round(b.TotalFacturado)) : Resumen.OrderByDescending(b => Math.Round(b.TotalFacturado)),
            "adeudado" => dir > 0 ? Resumen.OrderBy(b => Math.Round(b.TotalAdeudado)) : Resumen.OrderByDescending(b => Math.Round(b.TotalAdeudado)),
            _ => dir > 0 ? Resumen.OrderBy(b => b.Proveedor.ToLowerInvariant(), StringComparer.Ordinal) : Resumen.OrderByDescending(b => b.Proveedor.ToLowerInvariant(), StringComparer.Ordinal),
        };
        // OrderBy is stable, so rows with equal rounded totals keep their previous relative order.
        Resumen = ord.ToList();
        _direccion[columna] = -dir;
    }

    /// <summary>Abre el modal con el detalle de las líneas de una factura (las boletas no tienen detalle).</summary>
    public void VerDocumento(PagoDocumento doc)
    {
        // Only ids with the fact- prefix that Documentos builds lead to invoice lines. Anything
        // after the 5-character prefix must parse as a long, or the generic message is shown.
        if (doc.DocId.StartsWith("fact-", StringComparison.Ordinal)
            && long.TryParse(doc.DocId[5..], out long id))
        {
            FacturaCompraFila cab;
            List<DetalleFacturaLinea> det;
            // Any failure while loading is reported with a fixed message, and the modal stays
            // closed.
            try { (cab, det) = FacturaCompraService.Detalle(id); }
            catch { Dialogo.Avisar("Error al cargar detalle"); return; }
            // A missing header counts as not found, so the modal is not opened with stale data.
            if (cab == null) { Dialogo.Avisar("No se pudo obtener el detalle"); return; }
            DetalleCab = cab;
            DetalleRazon = cab.RazonSocial;
            // Dates are shown with slashes, so 2024-03-15 becomes 2024/03/15.
            DetalleFecha = cab.Fecha.Replace('-', '/');
            DetalleNeto = InvComun.N0(cab.Neto); DetalleIva = InvComun.N0(cab.Iva); DetalleTotal = InvComun.N0(cab.Total);
            // Lines from the previously opened invoice are removed before the new ones are added.
            DetalleLineas.Clear();
            foreach (DetalleFacturaLinea l in det)
                DetalleLineas.Add(new PagoDetalleLinea
                {
                    Descripcion = l.Descripcion,
                    Cantidad = l.Cantidad.ToString("#,##0.###", InvComun.Cl),
                    Neto = l.Neto.ToString("#,##0.###", InvComun.Cl),
                    Subtotal = l.Subtotal.ToString("#,##0.###", InvComun.Cl),
                });
            DetalleAbierto = true;
            return;
        }
        Dialogo.Avisar("No se pudo obtener el detalle");
    }

    [RelayCommand] private void CerrarDetalle() => DetalleAbierto = false;

    /// <summary>Genera el PDF de la factura de compra y lo abre con la app del sistema.</summary>
    [RelayCommand]
    private void ImprimirDetalle()
    {
        // No PDF is generated unless an invoice header has been loaded in the modal.
        if (DetalleCab == null) return;
        try { Plataforma.AbrirEnSistema(FacturaCompraPdf.Generar(DetalleCab.Id)); }
        catch (Exception ex) { Dialogo.Avisar("No se pudo generar el PDF: " + ex.Message); }
    }
}
