/*
 * Builds a sales-by-seller report from the ventas table: a ranking, per-period totals, a breakdown
 * by document type, a seller → client → document tree and a commission sheet. Filter changes call
 * Generar, which snapshots the filters into a Parametros record and hands it to Cargar. Cargar
 * runs several queries that share one WHERE clause and its arguments, then fills the KPIs, charts
 * and matrix, rebuilds the tree and stores the documents and ranking for ArmarComisiones.
 * ArmarComisiones can later be rerun on its own when a commission preference changes, without
 * querying sales again. Expanded nodes and open commission rows are carried over between rebuilds.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Reporte de ventas por vendedor: ranking, evolución por periodo, matriz,
/// ventas por tipo de documento, árbol vendedor → cliente → documento y
/// comisiones. Todo sale de la tabla <c>ventas</c>, con el vendedor del
/// documento (<c>usuario_id</c>) y la comisión del módulo Personal
/// (<c>personal.comision</c>).
/// </summary>
public partial class ReporteRankingVendedorViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Marca el cliente de una venta: partiendo por la ficha
    /// (<c>id_cliente</c>); sin ficha, agrupa por RUT y por último por
    /// razón social en mayúsculas.
    /// </summary>
    private const string ClaveCliente =
        "CASE WHEN v.id_cliente > 0 THEN 'c' || v.id_cliente " +
        "WHEN TRIM(v.rut_cliente) <> '' THEN 'r' || UPPER(TRIM(v.rut_cliente)) " +
        "WHEN TRIM(v.razon_social) IN ('','-') THEN 'n' " +
        "ELSE 'n' || UPPER(TRIM(v.razon_social)) END";

    /// <summary>
    /// Client name: the name on the client file first, then the name typed on the sale, skipping
    /// blanks and '-', and "Sin cliente" if neither is usable. Needs JoinCliente in the same query
    /// for the cl alias.
    /// </summary>
    private const string NombreCliente =
        "COALESCE(NULLIF(NULLIF(TRIM(cl.razon_social),''),'-'), " +
        "NULLIF(NULLIF(TRIM(v.razon_social),''),'-'), 'Sin cliente')";

    /// <summary>RUT desde la ficha (canónico) con respaldo en el de la venta.</summary>
    private const string RutCliente = "COALESCE(NULLIF(TRIM(cl.rut),''), TRIM(v.rut_cliente))";

    /// <summary>
    /// LEFT JOIN, so sales whose id_cliente matches no file are still returned, with null cl
    /// columns.
    /// </summary>
    private const string JoinCliente = " LEFT JOIN clientes cl ON cl.id = v.id_cliente";

    /// <summary>
    /// Seller name, in order: first and last names from the personnel file, then the user's full
    /// name, then the login, and finally "Usuario" plus the id. Needs JoinVendedor for the u and pe
    /// aliases.
    /// </summary>
    private const string NombreExpr =
        "COALESCE(NULLIF(TRIM(COALESCE(pe.nombres,'') || ' ' || COALESCE(pe.apellidos,'')),''), " +
        "NULLIF(TRIM(u.nombre_completo),''), u.usuario, 'Usuario ' || v.usuario_id)";

    /// <summary>
    /// Both joins are LEFT, so a sale whose user or personnel file is missing still counts and
    /// falls back to the "Usuario N" name.
    /// </summary>
    private const string JoinVendedor =
        " LEFT JOIN usuarios u ON u.id = v.usuario_id LEFT JOIN personal pe ON pe.id = u.personal_id";

    public const string Flag = "rep_rank_vendedor";

    /// <summary>Clientes del filtro, ordenados por nombre.</summary>
    private static List<ComboItemTexto> LeerClientes()
    {
        // On a query failure the error is logged and the list is returned as it stands, so the
        // filter combo may show fewer clients or none.
        var lista = new List<ComboItemTexto>();
        try
        {
            using var cn = Db.Open();
            // Grouped by client key, so one client with several spellings across sales appears
            // once; MAX picks one of its names and RUTs.
            foreach (var r in Db.Query(cn,
                $@"
                SELECT {ClaveCliente} AS k, MAX({NombreCliente}) AS nombre, MAX({RutCliente}) AS rut
                  FROM ventas v {JoinCliente}
                 WHERE v.es_venta = 1
                 GROUP BY k
                 ORDER BY nombre COLLATE NOCASE"))
            {
                // The label appends the RUT with a middle dot only when one exists, as in
                // "Comercial Sur · 76.123-4".
                var nombre = Convert.ToString(r["nombre"]) ?? "";
                var rut = (Convert.ToString(r["rut"]) ?? "").Trim();
                lista.Add(new ComboItemTexto(Convert.ToString(r["k"]) ?? "",
                    rut.Length > 0 ? $"{nombre} · {rut}" : nombre));
            }
        }
        catch (Exception ex) { Bitacora.Escribir("Ranking vendedor: clientes del filtro", ex); }
        return lista;
    }

    /// <summary>
    /// Filled once in the constructor and not reloaded, so clients first seen after the view opens
    /// do not appear until it is created again.
    /// </summary>
    public List<ComboItemTexto> Clientes { get; }

    /// <summary>
    /// Built on first read and cached, which holds only because Clientes never changes after
    /// construction.
    /// </summary>
    private List<ComboItemTexto>? _clientesMovil;

    /// <summary>Clientes del combo del móvil, con "Todos los clientes" delante.</summary>
    public List<ComboItemTexto> ClientesMovil => _clientesMovil ??=
        new[] { new ComboItemTexto("", "Todos los clientes") }.Concat(Clientes).ToList();

    // Pestañas del móvil: 0 = resumen, 1 = árbol, 2 = comisiones.
    [ObservableProperty] private int _pestania;
    /// <summary>
    /// Derived from Pestania; OnPestaniaChanged raises their change events, because the generator
    /// only notifies Pestania itself.
    /// </summary>
    public bool EnComisiones => Pestania == 2;
    public bool EnResumen => Pestania == 0;
    public bool EnArbol => Pestania == 1;

    /// <summary>
    /// Keeps the three tab flags in step with the selected tab index.
    /// </summary>
    partial void OnPestaniaChanged(int value)
    {
        OnPropertyChanged(nameof(EnComisiones));
        OnPropertyChanged(nameof(EnResumen));
        OnPropertyChanged(nameof(EnArbol));
    }

    // Detalle de una venta en un cartel, con un boton para ir a su factura.
    [ObservableProperty] private DetalleVentaRanking? _ventaAbierta;
    /// <summary>
    /// Opened by VerDocumento and closed by CerrarVenta; while true, PuedeRefrescarSolo is false.
    /// </summary>
    [ObservableProperty] private bool _modalVenta;

    // Claves de configuracion de las preferencias de comision.
    private const string ClaveBase = "comisiones.base";
    /// <summary>
    /// Stored as the text "1" or "0"; any other stored value reads as off.
    /// </summary>
    private const string ClaveSoloPagadas = "comisiones.solo_pagadas";

    /// <summary>
    /// Read once when the view model is built, so a permission change takes effect only on the next
    /// open.
    /// </summary>
    public bool PuedeEditarComision { get; } = Session.HasPerm("cfg_personal");

    /// <summary>
    /// Base de la comision: sobre el neto sin IVA o sobre el total con IVA.
    /// Se guarda en la configuracion.
    /// </summary>
    [ObservableProperty] private bool _comisionSobreNeto = true;

    /// <summary>
    /// Solo los documentos de la venta que ya estan pagados: con el, los
    /// documentos por cobrar dejan de sumarse en la base.
    /// </summary>
    [ObservableProperty] private bool _comisionSoloPagadas;

    /// <summary>
    /// One row per ranked seller, sorted by commission and then by base; rebuilt by
    /// ArmarComisiones.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ComisionVendedorRow> _comisiones = Array.Empty<ComisionVendedorRow>();
    [ObservableProperty] private string _kpiComisionTotal = "$0";
    [ObservableProperty] private string _kpiComisionBase = "$0";
    [ObservableProperty] private string _kpiComisionNotas = "$0";
    /// <summary>
    /// Number of sellers whose row reports SinPct; HaySinPct shows whether any exist.
    /// </summary>
    [ObservableProperty] private string _kpiComisionSinPct = "0";
    [ObservableProperty] private bool _haySinPct;
    [ObservableProperty] private string _textoBaseComision = "";

    /// <summary>
    /// Order matters: index 0 is net and index 1 is total, matching ComisionBaseIndice.
    /// </summary>
    public string[] BasesComision { get; } = { "Neto (sin IVA)", "Total con IVA" };
    /// <summary>0 = sobre el neto sin IVA, 1 = sobre el total con IVA.</summary>
    public int ComisionBaseIndice { get => ComisionSobreNeto ? 0 : 1; set { if (value is 0 or 1) ComisionSobreNeto = value == 0; } }
    /// <summary>
    /// Maps the combo's text back to an index; text not in BasesComision is ignored.
    /// </summary>
    public string BaseComisionTexto { get => BasesComision[ComisionBaseIndice]; set { var i = Array.IndexOf(BasesComision, value); if (i >= 0) ComisionBaseIndice = i; } }

    /// <summary>
    /// Raised only by the generated setter: persists the choice as "neto" or "total" and rebuilds
    /// the commission rows right away.
    /// </summary>
    partial void OnComisionSobreNetoChanged(bool value)
    {
        OnPropertyChanged(nameof(ComisionBaseIndice));
        OnPropertyChanged(nameof(BaseComisionTexto));
        GuardarPreferencia(ClaveBase, value ? "neto" : "total");
        ArmarComisiones();
    }

    /// <summary>
    /// Persists the flag and rebuilds the rows so that unpaid documents drop out of, or come back
    /// into, the base.
    /// </summary>
    partial void OnComisionSoloPagadasChanged(bool value)
    {
        GuardarPreferencia(ClaveSoloPagadas, value ? "1" : "0");
        ArmarComisiones();
    }

    /// <summary>
    /// Writes the backing fields directly, so the generated change hooks do not run during
    /// construction: nothing is saved back and ArmarComisiones does not fire before any data
    /// exists. A missing key means net base and all documents; read errors are swallowed and the
    /// defaults stay.
    /// </summary>
    private void LeerPreferenciasComision()
    {
        try
        {
            using var cn = Db.Open();
            _comisionSobreNeto = (ConfigWeb.Get(cn, ClaveBase) ?? "neto") != "total";
            _comisionSoloPagadas = ConfigWeb.Get(cn, ClaveSoloPagadas) == "1";
        }
        catch { }
    }

    /// <summary>
    /// Opens its own connection for each save; a failure is logged and the in-memory choice still
    /// applies.
    /// </summary>
    private static void GuardarPreferencia(string clave, string valor)
    {
        try { using var cn = Db.Open(); ConfigWeb.Set(cn, clave, valor); }
        catch (Exception ex) { Bitacora.Escribir("Comisiones: preferencia " + clave, ex); }
    }

    /// <summary>Documentos guardados por vendedor, para rearmar las comisiones al cambiar la base.</summary>
    private List<(long Uid, string Clave, string Cliente, string Rut, NodoDocumentoVendedor Doc)> _docs = new();
    /// <summary>
    /// Ranking kept from the last load. Its sellers are the rows of the commission tab, even where
    /// the paid-only filter leaves a seller with no documents.
    /// </summary>
    private List<RankingVendedorRow> _rankingComision = new();

    /// <summary>
    /// Base de la comision de un documento menos sus notas de credito. Sobre
    /// el neto, la nota se descuenta en la proporcion neto/total del
    /// documento (o sin el IVA del 19% si el total es cero).
    /// </summary>
    private double BaseDe(NodoDocumentoVendedor d)
    {
        // On the total, the base is simply total minus notes: a total of 119000 with notes of
        // 11900 gives 107100.
        if (!ComisionSobreNeto)
            return d.Total - d.NotasCredito;
        // On the net, the notes are scaled by this document's own net/total ratio: a net of 100000
        // on a total of 119000 with notes of 11900 gives a factor of about 0.8403 and a base of
        // 100000 − 10000 = 90000. With a zero total, 1/1.19 is used instead.
        var factor = d.Total != 0 ? d.Neto / d.Total : 1 / 1.19;
        return d.Neto - d.NotasCredito * factor;
    }

    private void ArmarComisiones()
    {
        // With no ranking there is nothing to pay, so the list is cleared and the KPIs are not
        // recalculated.
        if (_rankingComision.Count == 0)
        {
            Comisiones = Array.Empty<ComisionVendedorRow>();
            return;
        }

        // Fichas de personal de cada usuario, con el porcentaje 0 por defecto.
        var fichas = new Dictionary<long, (long? PersonalId, double Pct)>();
        // Every user is read, not only those in the ranking. If the query fails, the dictionary
        // stays empty and every row is built with no file, a 0% rate and editing off.
        try
        {
            using var cn = Db.Open();
            foreach (var r in Db.Query(cn,
                $@"SELECT u.id, u.personal_id, COALESCE(pe.comision, 0) AS comision
                               FROM usuarios u LEFT JOIN personal pe ON pe.id = u.personal_id"))
                fichas[Convert.ToInt64(r["id"] ?? 0)] = (
                    r["personal_id"] is null ? null : Convert.ToInt64(r["personal_id"]),
                    Convert.ToDouble(r["comision"] ?? 0));
        }
        catch (Exception ex) { Bitacora.Escribir("Comisiones: fichas", ex); }

        // Ids of rows expanded before the rebuild, so toggling the base or the paid-only flag does
        // not collapse them.
        var cAbiertos = Comisiones.Where(c => c.Abierto).Select(c => c.UsuarioId).ToHashSet();

        var filas = new List<ComisionVendedorRow>();
        foreach (var v in _rankingComision)
        {
            // When the user is not found, ficha is the default tuple: no personnel id and 0%.
            var tiene = fichas.TryGetValue(v.Id, out var ficha);
            // With paid-only on, documents whose Doc.Debe is true are left out of sales, base,
            // notes and the document list alike.
            var usadas = _docs.Where(d => d.Uid == v.Id
                                          && (!ComisionSoloPagadas || !d.Doc.Debe))
                .Select(d => d.Doc).ToList();
            var bases = usadas.Select(d => (Doc: d, Base: BaseDe(d))).ToList();
            // The row gets GuardarPctVendedor and RecalcularKpiComision as callbacks, together
            // with the starting percentage from the file.
            var fila = new ComisionVendedorRow(GuardarPctVendedor, RecalcularKpiComision, ficha.Pct)
            {
                UsuarioId = v.Id,
                PersonalId = ficha.PersonalId,
                ExisteUsuario = tiene,
                PuedeEditar = PuedeEditarComision && tiene,
                Abierto = cAbiertos.Contains(v.Id),
                Vendedor = v.Vendedor,
                ColorHex = v.ColorHex,
                Ventas = usadas.Sum(d => d.Total),
                Base = bases.Sum(b => b.Base),
                NotasCredito = usadas.Sum(d => ComisionSobreNeto && d.Total != 0
                    ? d.NotasCredito * d.Neto / d.Total
                    : d.NotasCredito),
                Documentos = bases.Select(b => new ComisionDocumentoRow
                {
                    Doc = b.Doc,
                    Base = b.Base,
                    Comision = b.Base * ficha.Pct / 100.0,
                }).ToList(),
            };
            filas.Add(fila);
        }

        // Sorted by commission, then by base, so sellers at 0% are still ordered by how much they
        // sold.
        Comisiones = filas.OrderByDescending(f => f.Comision).ThenByDescending(f => f.Base).ToList();
        TextoBaseComision = (ComisionSobreNeto ? "Base: ventas netas (sin IVA)" : "Base: ventas con IVA")
                            + (ComisionSoloPagadas ? ", solo documentos pagados" : "")
                            + ", menos notas de crédito.";
        RecalcularKpiComision();
    }

    /// <summary>
    /// Sums straight from the current rows, so it also brings the totals up to date after one row's
    /// rate has changed.
    /// </summary>
    private void RecalcularKpiComision()
    {
        KpiComisionTotal = Clp(Comisiones.Sum(c => c.Comision));
        KpiComisionBase = Clp(Comisiones.Sum(c => c.Base));
        KpiComisionNotas = Clp(Comisiones.Sum(c => c.NotasCredito));
        var sin = Comisiones.Count(c => c.SinPct);
        KpiComisionSinPct = Num(sin);
        HaySinPct = sin > 0;
    }

    /// <summary>
    /// Returns null on success, or a message for the row to show. A seller with a personnel file
    /// only has its rate updated.
    /// </summary>
    private string? GuardarPctVendedor(ComisionVendedorRow fila, double pct)
    {
        if (!fila.PuedeEditar) return "Sin permiso para cambiar comisiones";
        try
        {
            using var cn = Db.Open();
            if (fila.PersonalId is { } idP)
            {
                Db.Execute(cn,
                    "UPDATE personal SET comision = $c WHERE id = $p",
                    ("$c", pct), ("$p", idP));
            }
            else
            {
                // With no file, one is created from the user record and linked back through
                // usuarios.personal_id.
                var user = Db.Query(cn, "SELECT usuario, rut, nombre_completo FROM usuarios WHERE id = $u",
                    ("$u", fila.UsuarioId));
                if (user.Count == 0) return "El usuario ya no existe";
                var nombre = (Convert.ToString(user[0]["nombre_completo"]) ?? "").Trim();
                // The name falls back from full name to login and then to the name shown in the
                // row.
                if (nombre.Length == 0) nombre = Convert.ToString(user[0]["usuario"]) ?? fila.Vendedor;
                Db.Execute(cn, @"INSERT INTO personal (rut, nombres, comision, vendedor, activo)
                                 VALUES ($r, $n, $c, 1, 1)",
                    ("$r", Convert.ToString(user[0]["rut"]) ?? ""),
                    ("$n", nombre), ("$c", pct));
                var id = Db.LastInsertId(cn);
                Db.Execute(cn, "UPDATE usuarios SET personal_id = $p WHERE id = $u",
                    ("$p", id), ("$u", fila.UsuarioId));
                // Storing the new id on the row means a second edit of the same row updates this
                // file instead of inserting another one.
                fila.PersonalId = id;
            }
            return null;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Comisiones: guardar % de " + fila.Vendedor, ex);
            return "No se pudo guardar";
        }
    }

    [RelayCommand]
    private void ExportarComisiones()
    {
        // Needs a successful load, because the file name is built from that load's date range.
        if (_ultimo == null || Comisiones.Count == 0) { Dialogo.Avisar("No hay comisiones para exportar."); return; }
        var p = _ultimo!;
        var cols = new List<string>
        {
            "Vendedor", "N° documentos", "Ventas con IVA", "Notas de crédito", "Base comisionable",
            "Comisión %", "Comisión $"
        };
        // Money columns are rounded to whole pesos; the rate is written as stored.
        var filas = Comisiones.Select(c => (IReadOnlyList<object>)new List<object>
        {
            c.Vendedor, c.Documentos.Count, Math.Round(c.Ventas), Math.Round(c.NotasCredito),
            Math.Round(c.Base), c.Pct, Math.Round(c.Comision)
        }).ToList();
        // The totals row leaves the rate column blank, since a sum of percentages has no meaning.
        filas.Add(new List<object> { "TOTAL", Comisiones.Sum(c => c.Documentos.Count),
            Math.Round(Comisiones.Sum(c => c.Ventas)), Math.Round(Comisiones.Sum(c => c.NotasCredito)),
            Math.Round(Comisiones.Sum(c => c.Base)), "", Math.Round(Comisiones.Sum(c => c.Comision)) });

        var cols2 = new List<string> { "Vendedor", "Fecha", "Documento", "Cliente", "Base", "Comisión $", "Estado de pago" };
        // Second sheet: one line per document from every seller, taken from the same rows as the
        // first sheet, so both reflect the current base and paid-only setting.
        var filas2 = Comisiones.SelectMany(c => c.Documentos.Select(d => (IReadOnlyList<object>)new List<object>
        {
            c.Vendedor, d.FechaTexto, d.Titulo, d.Cliente, Math.Round(d.Base), Math.Round(d.Comision), d.Doc.EstadoPago
        })).ToList();

        try
        {
            // The name carries the loaded range; RutaLibre is given that name and the .xlsx
            // extension.
            var archivo = Carpetas.RutaLibre($"comisiones_{p.Desde:yyyy-MM-dd}_a_{p.Hasta:yyyy-MM-dd}", ".xlsx");
            Xlsx.GuardarLibro(archivo,
                new HojaXlsx("Comisiones", cols, filas, cols.Select((_, i) => i == 0 ? 26d : 16d).ToList()),
                new HojaXlsx("Documentos", cols2, filas2, new[] { 24d, 12d, 24d, 30d, 14d, 14d, 14d }));
            Plataforma.AbrirEnSistema(archivo);
            Mensaje = $"Planilla guardada en {Carpetas.DescargasNombre}: {Path.GetFileName(archivo)}";
        }
        catch (Exception ex) { Dialogo.Avisar($"No se pudo exportar a Excel: {ex.Message}"); }
    }

    /// <summary>
    /// Árbol vendedor → cliente → documento del ranking. Vendedores y
    /// clientes van por monto vendido descendente; <c>PctDelTotal</c> se
    /// calcula en <see cref="ArmarArbol"/> sobre el total del ranking.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<NodoVendedorClientes> _arbol = Array.Empty<NodoVendedorClientes>();
    /// <summary>
    /// Text fields holding the tree's totals; ArmarArbol fills them from all loaded documents.
    /// </summary>
    [ObservableProperty] private string _arbolResumen = "";
    [ObservableProperty] private string _arbolClientes = "0";
    [ObservableProperty] private string _arbolDocumentos = "0";
    [ObservableProperty] private string _arbolTotal = "$0";
    [ObservableProperty] private string _arbolPorCobrar = "$0";

    /// <summary>
    /// Subscribes to each seller node so that opening or closing one by hand refreshes the
    /// "open/close all" button. The handlers are added to each new set of nodes.
    /// </summary>
    partial void OnArbolChanged(IReadOnlyList<NodoVendedorClientes> value)
    {
        foreach (var v in value)
            v.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(NodoVendedorClientes.Abierto)) AvisarAlternar();
            };
        AvisarAlternar();
    }

    /// <summary>
    /// Returns one entry per sale, newest first, carrying its seller, client key, name and RUT,
    /// which ArmarArbol groups and ArmarComisiones filters.
    /// </summary>
    private static List<(long Uid, string Clave, string Cliente, string Rut, NodoDocumentoVendedor Doc)> LeerDocumentos(
        SqliteConnection cn, string filtros, (string, object)[] args)
    {
        var lista = new List<(long Uid, string Clave, string Cliente, string Rut, NodoDocumentoVendedor Doc)>();
        // Each document gets two computed values: whether it has a file (a live attached document
        // with content, or an image stored as a data:image/ string) and its net notes, where rows
        // with tipo_dte 61 add their total and any other type subtracts it.
        foreach (var r in Db.Query(cn, $@"
            SELECT v.id, v.usuario_id AS uid, {ClaveCliente} AS ck, {NombreCliente} AS cliente, {RutCliente} AS rut,
                   v.fecha, COALESCE(NULLIF(TRIM(v.tipo_documento),''),'(sin documento)') AS tipo,
                   TRIM(v.doc_numero) AS num, v.total, v.neto, v.estado_pago,
                   (EXISTS (SELECT 1 FROM ventas_documentos vd
                             WHERE vd.venta_id = v.id AND vd.borrado = 0 AND vd.contenido IS NOT NULL)
                    OR substr(COALESCE(v.docu_imagen_base64,''), 1, 11) = 'data:image/') AS archivo,
                   COALESCE((SELECT SUM(CASE WHEN n.tipo_dte = 61 THEN n.total ELSE -n.total END)
                               FROM ventas_notas_sii n WHERE n.venta_id = v.id AND n.borrado = 0), 0) AS nc
              FROM ventas v {JoinCliente}
             WHERE {filtros}
             ORDER BY v.fecha DESC, v.id DESC", args))
        {
            // If the date cannot be parsed, fecha stays at DateTime's default value and the
            // document is still listed.
            DateTime.TryParse(Convert.ToString(r["fecha"]), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var fecha);
            var cliente = Convert.ToString(r["cliente"]) ?? "";
            lista.Add((Convert.ToInt64(r["uid"] ?? 0), Convert.ToString(r["ck"]) ?? "", cliente,
                (Convert.ToString(r["rut"]) ?? "").Trim(),
                new NodoDocumentoVendedor
                {
                    VentaId = Convert.ToInt64(r["id"] ?? 0),
                    Fecha = fecha,
                    Tipo = Convert.ToString(r["tipo"]) ?? "",
                    Numero = Convert.ToString(r["num"]) ?? "",
                    Total = Convert.ToDouble(r["total"] ?? 0),
                    Neto = Convert.ToDouble(r["neto"] ?? 0),
                    NotasCredito = Convert.ToDouble(r["nc"] ?? 0),
                    EstadoPago = Convert.ToString(r["estado_pago"]) ?? "",
                    TieneArchivo = Convert.ToInt64(r["archivo"] ?? 0) != 0,
                    Cliente = cliente,
                }));
        }
        return lista;
    }

    /// <summary>
    /// Builds new nodes from the fresh data instead of updating the old ones, so expanded states
    /// are first collected by identity: seller id, the (seller id, client key) pair and sale id.
    /// </summary>
    private void ArmarArbol(List<RankingVendedorRow> ranking,
                            List<(long Uid, string Clave, string Cliente, string Rut, NodoDocumentoVendedor Doc)> docs)
    {
        // Conserva qué nodos estaban expandidos tras regenerar el reporte.
        var vAbiertos = Arbol.Where(v => v.Abierto).Select(v => v.Id).ToHashSet();
        // A client node is matched to the seller that holds it, so the same client expanded under
        // one seller stays closed under another.
        var cAbiertos = Arbol.SelectMany(v => v.Clientes).Where(c => c.Abierto)
            .Select(c => (vid: Arbol.First(v => v.Clientes.Contains(c)).Id, c.Clave)).ToHashSet();
        var dAbiertos = Arbol.SelectMany(v => v.Clientes).SelectMany(c => c.Documentos)
            .Where(d => d.Abierto).Select(d => d.VentaId).ToHashSet();

        var totalGral = ranking.Sum(x => x.Total);
        var nodos = new List<NodoVendedorClientes>();
        foreach (var v in ranking)
        {
            // Clients are grouped per seller by client key; name and RUT come from the group's
            // first, that is newest, document.
            var clientes = docs.Where(d => d.Uid == v.Id)
                .GroupBy(d => d.Clave)
                .Select(g => new NodoClienteVendedor
                {
                    Clave = g.Key,
                    Abierto = cAbiertos.Contains((v.Id, g.Key)),
                    Nombre = g.First().Cliente,
                    Rut = g.First().Rut,
                    Documentos = g.Select(d => d.Doc).ToList(),
                })
                .OrderByDescending(c => c.Total)
                .ToList();
            // Documents that were open are reopened through their own toggle command, after the
            // nodes are built.
            foreach (var d in clientes.SelectMany(c => c.Documentos))
                if (dAbiertos.Contains(d.VentaId)) d.AlternarCommand.Execute(null);
            nodos.Add(new NodoVendedorClientes
            {
                Abierto = vAbiertos.Contains(v.Id),
                Id = v.Id,
                Vendedor = v.Vendedor,
                ColorHex = v.ColorHex,
                Clientes = clientes,
                PctDelTotal = totalGral > 0 ? clientes.Sum(c => c.Total) / totalGral * 100 : 0,
            });
        }

        // Con un solo vendedor, entra expandido.
        if (nodos.Count == 1 && vAbiertos.Count == 0) nodos[0].Abierto = true;

        Arbol = nodos;
        // Distinct keys across all sellers, so a client served by two sellers counts once.
        ArbolClientes = Num(docs.Select(d => d.Clave).Distinct().Count());
        ArbolDocumentos = Num(docs.Count);
        ArbolTotal = Clp(docs.Sum(d => d.Doc.Total));
        // Money still owed: the full total of each document marked Debe.
        ArbolPorCobrar = Clp(docs.Where(d => d.Doc.Debe).Sum(d => d.Doc.Total));
    }

    /// <summary>True si hay algún nodo expandido (define el texto del botón único).</summary>
    public bool ArbolAbierto => Arbol.Any(v => v.Abierto);
    public string TextoAlternarTodo => ArbolAbierto ? "Cerrar todo" : "Abrir todo";

    /// <summary>
    /// ArbolAbierto and TextoAlternarTodo are computed from the nodes, so they must be notified by
    /// hand whenever the tree or a node's state changes.
    /// </summary>
    private void AvisarAlternar()
    {
        OnPropertyChanged(nameof(ArbolAbierto));
        OnPropertyChanged(nameof(TextoAlternarTodo));
    }

    [RelayCommand]
    private void AlternarTodo()
    {
        // If anything is open, everything closes, documents included. Otherwise sellers and
        // clients open but documents stay closed.
        if (ArbolAbierto) { ContraerArbol(); return; }
        foreach (var v in Arbol) { v.Abierto = true; foreach (var c in v.Clientes) c.Abierto = true; }
    }

    [RelayCommand]
    private void ContraerArbol()
    {
        foreach (var v in Arbol)
        {
            v.Abierto = false;
            foreach (var c in v.Clientes)
            {
                c.Abierto = false;
                foreach (var d in c.Documentos) d.Abierto = false;
            }
        }
    }

    [RelayCommand]
    private void ExpandirVendedores()
    {
        // Opens only the seller level and leaves clients and documents as they are.
        foreach (var v in Arbol) v.Abierto = true;
    }

    [RelayCommand]
    private void VerDocumento(NodoDocumentoVendedor? doc)
    {
        if (doc == null) return;
        // Called before the modal opens, so the document's lines are ready to show.
        doc.AsegurarLineas();
        // Cabecera de la venta: vendedor, sucursal, medio de pago, hora, IVA,
        // resto por cobrar, detalle y RUT del cliente.
        string vend = "", suc = "", mp = "", hora = "", det = "", rut = "";
        double iva = 0, adeudado = 0;
        try
        {
            using var cn = Db.Open();
            // Reads the header of one sale, using the same name and RUT fallbacks as NombreExpr
            // and RutCliente, plus branch, payment method, VAT, amount owed and detail.
            var r = Db.Query(cn, @"
                SELECT COALESCE(NULLIF(TRIM(COALESCE(pe.nombres,'') || ' ' || COALESCE(pe.apellidos,'')),''), NULLIF(TRIM(u.nombre_completo),''), u.usuario, 'Usuario ' || v.usuario_id) AS vendedor, COALESCE(s.nombre,'') AS sucursal, COALESCE(m.tipo,'') AS medio,
                       v.fecha, v.iva, v.adeudado, TRIM(COALESCE(v.detalle,'')) AS detalle, COALESCE(NULLIF(TRIM(cl.rut),''), TRIM(v.rut_cliente)) AS rut
           FROM ventas v  LEFT JOIN usuarios u ON u.id = v.usuario_id LEFT JOIN personal pe ON pe.id = u.personal_id  LEFT JOIN clientes cl ON cl.id = v.id_cliente
                  LEFT JOIN sucursales s ON s.id = v.sucursal_id
                  LEFT JOIN medios_de_pago m ON m.id = v.medio_pago_id
                 WHERE v.id = $id", ("$id", doc.VentaId));
            if (r.Count > 0)
            {
                vend = Convert.ToString(r[0]["vendedor"]) ?? "";
                suc = Convert.ToString(r[0]["sucursal"]) ?? "";
                mp = Convert.ToString(r[0]["medio"]) ?? "";
                det = Convert.ToString(r[0]["detalle"]) ?? "";
                rut = (Convert.ToString(r[0]["rut"]) ?? "").Trim();
                iva = Convert.ToDouble(r[0]["iva"] ?? 0);
                adeudado = Convert.ToDouble(r[0]["adeudado"] ?? 0);
                // The time is shown only when it is not midnight, so dates stored without a time
                // show no hour.
                if (DateTime.TryParse(Convert.ToString(r[0]["fecha"]),
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var fd) && fd.TimeOfDay != TimeSpan.Zero)
                    hora = fd.ToString("HH:mm");
            }
        }
        catch (Exception ex) { Bitacora.Escribir("Ranking vendedor: detalle de la venta " + doc.VentaId, ex); }

        // A dash marks a missing payment method so the field never shows empty.
        VentaAbierta = new DetalleVentaRanking
        {
            Doc = doc, Vendedor = vend, Sucursal = suc,
            MedioPago = mp.Length > 0 ? mp : "—", Hora = hora,
            Iva = iva, Adeudado = adeudado, Detalle = det, Rut = rut,
        };
        ModalVenta = true;
    }

    [RelayCommand] private void CerrarVenta() => ModalVenta = false;

    [RelayCommand]
    private void VerFacturaVenta()
    {
        var v = VentaAbierta;
        if (v == null) return;
        // Hands off to the document's own open-file command; does nothing when no sale is open.
        v.Doc.AbrirArchivoCommand.Execute(null);
    }

    /// <summary>Formato chileno de un monto: <c>$1.234.567</c>.</summary>
    public static string Clp(double v) =>
        "$" + Math.Round(v, MidpointRounding.AwayFromZero).ToString("#,##0", ClCulture);

    /// <summary>Número con separador de miles y hasta dos decimales.</summary>
    public static string Num(double v) => Math.Round(v, 2).ToString("#,##0.##", ClCulture);

    /// <summary>
    /// Colors are given by ranking position modulo the palette length, so the eleventh seller
    /// reuses the first color. The chart, matrix, tree and commission rows all carry the same color
    /// for a seller.
    /// </summary>
    public static readonly string[] Paleta =
    {
        "#2563eb", "#16a34a", "#f59e0b", "#dc2626", "#7c3aed",
        "#0891b2", "#db2777", "#65a30d", "#ea580c", "#0d9488"
    };

    private static readonly System.Globalization.CultureInfo ClCulture =
        System.Globalization.CultureInfo.GetCultureInfo("es-CL");

    public DialogoInv Dialogo { get; } = new();

    /// <summary>
    /// Tables read by this report's queries for sales, users and personnel.
    /// </summary>
    public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "ventas", "usuarios", "personal" };

    /// <summary>
    /// Branch combo; it holds an "Todas" option, and an id of 0 or less applies no branch filter.
    /// </summary>
    public List<ComboItem> Sucursales { get; }
    /// <summary>
    /// The first item has id -1, meaning every seller, which Cargar tests with Vendedor &gt;= 0.
    /// </summary>
    public List<ComboItem> Vendedores { get; }

    /// <summary>
    /// Set to true only at the end of the constructor, so the change hooks on dates and combos do
    /// not each launch a report while the defaults are being set.
    /// </summary>
    private readonly bool _listo;
    // Momento en que termino de abrir: la actualizacion automatica espera
    // un poco antes de volver a correr el reporte.
    private readonly DateTime _abiertaEn;
    /// <summary>
    /// Parameters of the last load that succeeded. Refrescar and both exports use this snapshot,
    /// not the current filter fields.
    /// </summary>
    private Parametros? _ultimo;

    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private ComboItem? _sucursalSel;
    [ObservableProperty] private ComboItem? _vendedorSel;
    /// <summary>Cliente: vacío = todos (la clave de <see cref="ClaveCliente"/>).</summary>
    [ObservableProperty] private ComboItemTexto? _clienteSel;
    [ObservableProperty] private bool _hayReporte;
    [ObservableProperty] private bool _sinVentas;

    /// <summary>Barras horizontales del ranking.</summary>
    [ObservableProperty] private Grafico? _graficoRanking;
    /// <summary>Participación en dona del total vendido.</summary>
    [ObservableProperty] private Grafico? _graficoParticipacion;
    /// <summary>Evolución: una serie por vendedor, un punto por periodo de la vista.</summary>
    [ObservableProperty] private Grafico? _graficoEvolucion;
    [ObservableProperty] private double _altoRanking = 220;
    [ObservableProperty] private string _tituloEvolucion = "";
    [ObservableProperty] private string _tituloMatriz = "";

    // El selector de vista parte en mensual.
    [ObservableProperty] private string _vista = "mensual";
    [ObservableProperty] private IReadOnlyList<RankingVendedorRow> _ranking = Array.Empty<RankingVendedorRow>();
    [ObservableProperty] private IReadOnlyList<string> _periodos = Array.Empty<string>();
    [ObservableProperty] private IReadOnlyList<MatrizVendedorRow> _matriz = Array.Empty<MatrizVendedorRow>();
    [ObservableProperty] private IReadOnlyList<DocumentoVendedorRow> _porDocumento = Array.Empty<DocumentoVendedorRow>();
    /// <summary>
    /// Also notifies SpanMatriz, which depends on this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpanMatriz))]
    private bool _hayDocumentos;
    /// <summary>
    /// Columna de comisión de la tabla: solo se pinta (y en el Excel solo se
    /// agrega) si alguien del ranking trae % de comisión en su ficha.
    /// </summary>
    [ObservableProperty] private bool _mostrarComision;

    [ObservableProperty] private string _kpiTotal = "$0";
    [ObservableProperty] private string _kpiNVentas = "0";
    [ObservableProperty] private string _kpiTicket = "$0";
    [ObservableProperty] private string _kpiVendedores = "0";
    [ObservableProperty] private string _kpiLider = "";
    [ObservableProperty] private string _kpiLiderSub = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _mensaje = "";

    /// <summary>
    /// Radio-button bindings: only a true value changes the view, so unchecking one button, as
    /// happens when another is checked, does nothing.
    /// </summary>
    public bool VistaSemanal { get => Vista == "semanal"; set { if (value) Vista = "semanal"; } }
    public bool VistaMensual { get => Vista == "mensual"; set { if (value) Vista = "mensual"; } }
    public bool VistaAnual { get => Vista == "anual"; set { if (value) Vista = "anual"; } }

    /// <summary>La matriz ocupa las dos columnas cuando no hay tabla por documento.</summary>
    public int SpanMatriz => HayDocumentos ? 1 : 2;

    /// <summary>
    /// Setting the defaults here does not regenerate, because _listo is still false. The single
    /// explicit Generar runs after the combos, clients and commission preferences are loaded.
    /// </summary>
    public ReporteRankingVendedorViewModel()
    {
        var hoy = DateTime.Today;
        Desde = new DateTime(hoy.Year, hoy.Month, 1);
        Hasta = hoy;
        Sucursales = InvComun.Sucursales("Todas");
        // Starts on the session's branch if it is in the list, otherwise on the first entry.
        SucursalSel = Sucursales.FirstOrDefault(s => s.Id == Session.SucursalId) ?? Sucursales[0];
        Vendedores = new() { new ComboItem(-1, "Todos") };
        try
        {
            // Vendedores = usuarios que aparecen en ventas.
            using var cn = Db.Open();
            foreach (var r in Db.Query(cn,
                $@"SELECT v.usuario_id AS id, {NombreExpr} AS nombre, COUNT(*) AS n
                  FROM ventas v{JoinVendedor}
                 WHERE v.es_venta = 1
                 GROUP BY v.usuario_id
                 ORDER BY nombre"))
                Vendedores.Add(new ComboItem(Convert.ToInt64(r["id"] ?? 0),
                    $"{Convert.ToString(r["nombre"])} ({Convert.ToInt64(r["n"] ?? 0)})"));
        }
        catch { }
        VendedorSel = Vendedores[0];
        Clientes = LeerClientes();
        LeerPreferenciasComision();
        Generar();
        // Recorded after the first report, so Refrescar can skip calls that arrive right after
        // opening.
        _abiertaEn = DateTime.Now;
        _listo = true;
    }

    /// <summary>
    /// Automatic refresh waits while a dialog, the commissions tab or the sale modal is open, so it
    /// does not reset what the user is looking at or editing.
    /// </summary>
    public bool PuedeRefrescarSolo =>
        !Dialogo.Abierto && Pestania != 2 && !ModalVenta;

    public void Refrescar()
    {
        // Skipped within two seconds of opening or before any successful load; otherwise it reruns
        // the last parameters.
        if ((DateTime.Now - _abiertaEn).TotalSeconds < 2 || _ultimo == null) return;
        Cargar(_ultimo);
    }

    /// <summary>Cambiar el rango o cualquier filtro regenera solo: igual que en Ventas.</summary>
    partial void OnDesdeChanged(DateTime? value) { if (_listo) Generar(); }
    partial void OnHastaChanged(DateTime? value) { if (_listo) Generar(); }
    partial void OnSucursalSelChanged(ComboItem? value) { if (_listo) Generar(); }
    partial void OnVendedorSelChanged(ComboItem? value) { if (_listo) Generar(); }
    partial void OnClienteSelChanged(ComboItemTexto? value) { if (_listo) Generar(); }
    partial void OnVistaChanged(string value)
    {
        OnPropertyChanged(nameof(VistaSemanal));
        OnPropertyChanged(nameof(VistaMensual));
        OnPropertyChanged(nameof(VistaAnual));
        if (_listo) Generar();
    }

    /// <summary>
    /// Fills in missing values: no start date means the first of the current month, no end means
    /// today, no branch 0, no seller -1 and no client an empty key.
    /// </summary>
    [RelayCommand]
    private void Generar()
    {
        var hoy = DateTime.Today;
        var p = new Parametros(
            (Desde ?? new DateTime(hoy.Year, hoy.Month, 1)).Date,
            (Hasta ?? hoy).Date,
            SucursalSel?.Id ?? 0, VendedorSel?.Id ?? -1,
            Vista is "semanal" or "anual" ? Vista : "mensual",
            ClienteSel?.Valor ?? "");
        Cargar(p);
    }

    /// <summary>
    /// Every query below shares filtros and args, so the ranking, period totals, document types,
    /// tree and commissions always cover the same sales. Only fixed SQL text is joined into
    /// filtros; filter values go in as parameters.
    /// </summary>
    private void Cargar(Parametros p)
    {
        Mensaje = "";
        // Voided documents are left out whatever their case or surrounding spaces.
        var filtros = "v.fecha BETWEEN $desde AND $hasta AND v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'";
        var args = new List<(string, object)>
        {
            ("$desde", p.Desde.ToString("yyyy-MM-dd") + " 00:00:00"),
            ("$hasta", p.Hasta.ToString("yyyy-MM-dd") + " 23:59:59"),
        };
        if (p.Sucursal > 0)
        {
            filtros += " AND v.sucursal_id = $sucursal";
            args.Add(("$sucursal", p.Sucursal));
        }
        // Tests for >= 0 because -1 means all; a user id of 0 can still be chosen as a filter.
        if (p.Vendedor >= 0)
        {
            filtros += " AND v.usuario_id = $vendedor";
            args.Add(("$vendedor", p.Vendedor));
        }
        if (p.Cliente.Length > 0)
        {
            filtros += $" AND {ClaveCliente} = $cliente";
            args.Add(("$cliente", p.Cliente));
        }

        var ranking = new List<RankingVendedorRow>();
        var porDia = new List<(long Uid, DateTime Dia, double Total)>();
        var porDoc = new List<DocumentoVendedorRow>();
        var docs = new List<(long Uid, string Clave, string Cliente, string Rut, NodoDocumentoVendedor Doc)>();
        try
        {
            using var cn = Db.Open();
            // Ranking rows come back sorted by total descending, which gives the positions.
            // MAX(pe.comision) picks the seller's rate from the joined personnel row.
            var filas = Db.Query(cn, $@"
                SELECT v.usuario_id              AS id,
                       {NombreExpr}              AS vendedor,
                       COUNT(*)                  AS n_ventas,
                       COALESCE(SUM(v.total),0)  AS total,
                       COALESCE(SUM(v.neto),0)   AS neto,
                       MAX(pe.comision)          AS comision_pct,
                       MAX(date(v.fecha))        AS ultima_venta
                  FROM ventas v {JoinVendedor}
                 WHERE {filtros}
                 GROUP BY v.usuario_id
                 ORDER BY total DESC", args.ToArray());
            // Each seller's share: with totals of 600000 and 400000 the shares are 60 and 40.
            var sumaTotal = filas.Sum(r => Convert.ToDouble(r["total"] ?? 0));
            for (int i = 0; i < filas.Count; i++)
            {
                var fila = filas[i];
                var monto = Convert.ToDouble(fila["total"] ?? 0);
                var nVen = Convert.ToInt64(fila["n_ventas"] ?? 0);
                var pctComision = Convert.ToDouble(fila["comision_pct"] ?? 0);
                var idVendedor = Convert.ToInt64(fila["id"] ?? 0);
                var nombre = Convert.ToString(fila["vendedor"]);
                ranking.Add(new RankingVendedorRow
                {
                    Posicion = i + 1,
                    Id = idVendedor,
                    Vendedor = string.IsNullOrEmpty(nombre) ? "Usuario " + idVendedor : nombre,
                    NVentas = nVen,
                    Total = monto,
                    Neto = Convert.ToDouble(fila["neto"] ?? 0),
                    Ticket = nVen > 0 ? monto / nVen : 0,
                    ComisionPct = pctComision,
                    ComisionMonto = monto * pctComision / 100.0,
                    UltimaVenta = Convert.ToString(fila["ultima_venta"]) ?? "",
                    Pct = sumaTotal > 0 ? monto / sumaTotal * 100 : 0,
                    ColorHex = Paleta[i % Paleta.Length],
                });
            }

            // Totals per seller per calendar day, later folded into weekly, monthly or yearly
            // buckets. Days that fail to parse are skipped.
            foreach (var r in Db.Query(cn, @"
                SELECT v.usuario_id AS id, date(v.fecha) AS dia, COALESCE(SUM(v.total),0) AS total
                  FROM ventas v
                 WHERE " + filtros + @"
                 GROUP BY v.usuario_id, dia", args.ToArray()))
            {
                if (DateTime.TryParse(Convert.ToString(r["dia"]), CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var dia))
                    porDia.Add((Convert.ToInt64(r["id"] ?? 0), dia, Convert.ToDouble(r["total"] ?? 0)));
            }

            foreach (var r in Db.Query(cn, @"
                SELECT COALESCE(NULLIF(TRIM(v.tipo_documento),''),'(sin documento)') AS doc,
                       COUNT(*) AS n, COALESCE(SUM(v.total),0) AS total
                  FROM ventas v
                 WHERE " + filtros + @"
                 GROUP BY doc
                 ORDER BY total DESC", args.ToArray()))
                porDoc.Add(new DocumentoVendedorRow
                {
                    Doc = Convert.ToString(r["doc"]) ?? "",
                    N = Convert.ToInt64(r["n"] ?? 0),
                    Total = Convert.ToDouble(r["total"] ?? 0),
                });

            docs = LeerDocumentos(cn, filtros, args.ToArray());
        }
        catch (Exception ex)
        {
            Error = "No se pudo generar el reporte. " + ex.Message;
            HayReporte = false;
            SinVentas = false;
            return;
        }

        _ultimo = p;
        Error = "";
        // No sales in the range: lists, tree and commissions are cleared, while KPIs and charts
        // keep their last values; HayReporte false and SinVentas true decide what the view shows.
        if (ranking.Count == 0)
        {
            Ranking = ranking;
            Matriz = Array.Empty<MatrizVendedorRow>();
            Periodos = Array.Empty<string>();
            Arbol = Array.Empty<NodoVendedorClientes>();
            _docs = docs;
            _rankingComision = ranking;
            ArmarComisiones();
            HayReporte = false;
            SinVentas = true;
            return;
        }

        var totalVendido = ranking.Sum(x => x.Total);
        var totalVentas = ranking.Sum(x => x.NVentas);
        KpiTotal = Clp(totalVendido);
        KpiNVentas = Num(totalVentas);
        KpiTicket = Clp(totalVentas > 0 ? totalVendido / totalVentas : 0);
        KpiVendedores = Num(ranking.Count);
        KpiLider = ranking[0].Vendedor;
        KpiLiderSub = "Líder · " + Clp(ranking[0].Total);

        // Buckets exist only for periods with at least one sale, so an empty month leaves no
        // column instead of a zero one. The keys are zero-padded, so ordinal sorting puts them in
        // date order.
        var buckets = porDia.Select(s => Bucket(p.Vista, s.Dia))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(b => b, StringComparer.Ordinal)
            .ToList();
        var indice = buckets.Select((b, i) => (b, i)).ToDictionary(x => x.b, x => x.i);
        // One array per seller with a slot per bucket; the TryGetValue below leaves out any daily
        // row whose seller is not in the ranking.
        var porVendedor = ranking.ToDictionary(x => x.Id, _ => new double[buckets.Count]);
        foreach (var s in porDia)
            if (porVendedor.TryGetValue(s.Uid, out var serie))
                serie[indice[Bucket(p.Vista, s.Dia)]] += s.Total;

        var periodos = buckets.Select(b => Etiqueta(p.Vista, b)).ToList();
        var matriz = ranking.Select(x => new MatrizVendedorRow
        {
            Vendedor = x.Vendedor,
            ColorHex = x.ColorHex,
            Datos = porVendedor[x.Id].Select(v => Math.Round(v, 2)).ToList(),
        }).ToList();
        // Column totals add up the already rounded values and go in as the last row, marked
        // EsTotal.
        var totales = Enumerable.Range(0, buckets.Count).Select(ci => matriz.Sum(m => m.Datos[ci])).ToList();
        matriz.Add(new MatrizVendedorRow { Vendedor = "Total", Datos = totales, EsTotal = true });

        var vista = p.Vista;
        TituloEvolucion = "Evolución " + vista + " por vendedor";
        TituloMatriz = "Ventas por periodo (" + vista + ")";

        var nombres = ranking.Select(x => x.Vendedor).ToList();
        var colores = ranking.Select(x => x.ColorHex).ToList();
        // 46 units per seller with a floor of 220: three sellers stay at 220, six give 276.
        AltoRanking = Math.Max(220, ranking.Count * 46);
        GraficoRanking = new Grafico
        {
            Tipo = TipoGrafico.BarrasHorizontales,
            Titulo = "Ranking por monto vendido",
            SinLeyenda = true,
            Etiquetas = nombres,
            Series =
            {
                new SerieGrafico
                {
                    Nombre = "Total vendido",
                    Valores = ranking.Select(x => x.Total).ToList(),
                    Colores = colores,
                },
            },
        };
        GraficoParticipacion = Grafico.Composicion(TipoGrafico.Dona, "Participación", nombres,
            ranking.Select(x => x.Total), true, "", colores);

        var evolucion = new Grafico { Tipo = TipoGrafico.Linea, Titulo = TituloEvolucion, Etiquetas = periodos };
        // Stops one row short so that the Total row appended to the matrix does not become a line
        // in the chart.
        for (int i = 0; i < matriz.Count - 1; i++)
            evolucion.Series.Add(new SerieGrafico
            {
                Nombre = matriz[i].Vendedor,
                Color = matriz[i].ColorHex,
                Valores = matriz[i].Datos,
            });
        GraficoEvolucion = evolucion;

        // The commission column shows only if some ranked seller has a rate above zero.
        MostrarComision = ranking.Any(x => x.ComisionPct > 0);
        Ranking = ranking;
        Periodos = periodos;
        Matriz = matriz;
        PorDocumento = porDoc;
        HayDocumentos = porDoc.Count > 0;
        // The tree is built before _docs and _rankingComision change, and ArmarComisiones runs
        // after both are set, because it reads those fields and not its arguments.
        ArmarArbol(ranking, docs);
        _docs = docs;
        _rankingComision = ranking;
        ArmarComisiones();
        SinVentas = false;
        HayReporte = true;
    }

    // -------- buckets de periodo -------------------------------------------
    private static string Bucket(string vista, DateTime d) => vista switch
    {
        "anual" => d.ToString("yyyy"),
        "semanal" => $"{ISOWeek.GetYear(d):0000}-{ISOWeek.GetWeekOfYear(d):00}",
        _ => d.ToString("yyyy-MM"),
    };

    /// <summary>
    /// Turns a bucket key into a column label: years as they are, weeks as "Sem 03 · YYYY", months
    /// as the short month name plus the year. A key that does not parse as a month is returned
    /// unchanged.
    /// </summary>
    private static string Etiqueta(string vista, string bucket)
    {
        if (vista == "anual") return bucket;
        var partes = bucket.Split('-');
        if (vista == "semanal") return "Sem " + (partes.Length > 1 ? partes[1] : "") + " · " + partes[0];
        // Mensual "yyyy-MM" -> mes corto y año.
        if (partes.Length > 1 && int.TryParse(partes[1], out var mes) && mes is >= 1 and <= 12)
            return RepVentasComun.MesesCortos[mes - 1] + " " + partes[0];
        return bucket;
    }

    // -------- exportar a Excel ---------------------------------------------
    [RelayCommand]
    private void ExportarExcel()
    {
        // Needs a successful load; the file name includes its range and view.
        if (_ultimo == null || Ranking.Count == 0) { Dialogo.Avisar("Genera el reporte primero."); return; }
        var p = _ultimo!;
        // The commission columns follow the on-screen setting, so the sheet and the table match.
        bool comi = MostrarComision;
        var cols = new List<string> { "#", "Vendedor", "N° ventas", "Total", "Neto",
            "Ticket promedio", "% del total" };
        if (comi) { cols.Add("Comisión %"); cols.Add("Comisión $"); }
        cols.Add("Última venta");
        var filas = new List<IReadOnlyList<object>>();
        foreach (var r in Ranking)
        {
            // The share is rounded to one decimal, so 37.46 is written as 37.5.
            var f = new List<object> { r.Posicion, r.Vendedor, r.NVentas, r.Total, r.Neto, r.Ticket, Math.Round(r.Pct * 10) / 10.0 };
            if (comi) { f.Add(r.ComisionPct); f.Add(Math.Round(r.ComisionMonto)); }
            f.Add(r.UltimaVenta);
            filas.Add(f);
        }
        var tot = Ranking.Sum(x => x.Total);
        var nT = Ranking.Sum(x => x.NVentas);
        // The totals row puts the average ticket across all sales and a fixed 100% share; its
        // commission cells are left blank.
        var tot2 = new List<object> { "", "TOTAL", nT, tot, Ranking.Sum(x => x.Neto), nT > 0 ? tot / nT : 0, 100 };
        if (comi) { tot2.Add(""); tot2.Add(""); }
        tot2.Add("");
        filas.Add(tot2);
        var cols2 = new List<string> { "Vendedor" };
        cols2.AddRange(Periodos);
        cols2.Add("Total");
        var filas2 = new List<IReadOnlyList<object>>();
        // The period sheet copies the matrix, Total row included, and adds a row total for each
        // line.
        foreach (var m in Matriz)
        {
            var f = new List<object> { m.Vendedor };
            f.AddRange(m.Datos.Cast<object>());
            f.Add(m.Datos.Sum());
            filas2.Add(f);
        }

        try
        {
            var archivo = Carpetas.RutaLibre($"ventas_vendedor_{p.Desde:yyyy-MM-dd}_a_{p.Hasta:yyyy-MM-dd}_{p.Vista}", ".xlsx");
            Xlsx.GuardarLibro(archivo,
                new HojaXlsx("Ranking", cols, filas, cols.Select((_, i) => i == 1 ? 26d : 16d).ToList()),
                new HojaXlsx("Por periodo", cols2, filas2, new[] { 26d }.Concat(Periodos.Select(_ => 14d)).Append(16d).ToArray()));
            Plataforma.AbrirEnSistema(archivo);
            Mensaje = $"Planilla guardada en {Carpetas.DescargasNombre}: {Path.GetFileName(archivo)}";
        }
        catch (Exception ex) { Dialogo.Avisar($"No se pudo exportar a Excel: {ex.Message}"); }
    }

    /// <summary>
    /// Snapshot of the filters for one load, kept in _ultimo so refreshes and exports repeat the
    /// same query.
    /// </summary>
    private sealed record Parametros(DateTime Desde, DateTime Hasta, long Sucursal, long Vendedor, string Vista, string Cliente);
}
