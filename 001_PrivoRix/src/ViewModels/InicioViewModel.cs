using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class InicioViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    private readonly Action<string> _navegar;

    [ObservableProperty] private string _saludo = "";
    [ObservableProperty] private string _fechaLarga = "";
    [ObservableProperty] private string _subtitulo = "";
    [ObservableProperty] private string _estadoCaja = "";
    [ObservableProperty] private bool _puedeAbrirCaja;
    [ObservableProperty] private string _fondoCajaTxt = "";
    [ObservableProperty] private string _errorCaja = "";
    [ObservableProperty] private string _detalleCaja = "";
    [ObservableProperty] private string _ventasHoy = "";
    [ObservableProperty] private string _docsHoy = "";
    [ObservableProperty] private string _ticketHoy = "";
    [ObservableProperty] private string _ticketDetalle = "";
    [ObservableProperty] private string _porCobrar = "";
    [ObservableProperty] private string _bajoMinimo = "";

    [ObservableProperty] private Grafico _chispaTicket;
    [ObservableProperty] private Grafico _chispaVentas;
    [ObservableProperty] private Grafico _chispaDocs;
    [ObservableProperty] private Grafico _chispaCobrar;
    [ObservableProperty] private Grafico _chispaStock;
    [ObservableProperty] private Grafico _ventasDelMes;
    [ObservableProperty] private Grafico _ventasDelAnio;
    [ObservableProperty] private Grafico _ventasVsCompras;
    [ObservableProperty] private Grafico _mediosDePago;

    [ObservableProperty] private bool _topVacio;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TableroVacio), nameof(MostrarVacio))]
    private bool _personalizando;

    [ObservableProperty] private bool _catalogoAbierto;
    [ObservableProperty] private bool _detalleAbierto;
    [ObservableProperty] private DetalleWidget _detalleActual;

    public ObservableCollection<TopProductoRow> TopProductos { get; } = new();

    private static readonly string[] MesesCortos =
        { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };

    public bool VerCifras { get; } = Session.HasPerm("inicio_cifras");
    public bool VerCaja { get; } = !Session.EsVendedor && !Session.CajaSinMontos
                                   && (Session.HasPerm("caja_consultar") || Session.HasPerm("crear_venta"));
    public bool VerTopVendedor { get; } = Session.EsVendedor;

    public ObservableCollection<AccesoItem> Accesos { get; } = new();
    public ObservableCollection<VentaRecienteRow> UltimasVentas { get; } = new();

    /// <summary>Flag del módulo que decide qué se construye al arrancar.</summary>
    public const string ClaveInicioEnBlanco = "inicio_en_blanco";

    public ObservableCollection<WidgetInicio> Widgets { get; } = new();

    public List<GrupoCatalogo> Catalogo { get; private set; } = new();

    public InicioViewModel(Action<string> navegar)
    {
        _navegar = navegar;
        AgregarAcceso("crear_venta", "Nueva Venta", "Vender", "Registrar una venta nueva", "IconVentas", "#4A90E2");
        AgregarAcceso("consv_consultar", "Consulta Venta", "Consultar ventas", "Buscar, cobrar o anular", "IconConsulta", "#8B6FD6");
        AgregarAcceso("caja_consultar", "Caja", "Caja", "Abrir, cerrar y arquear", "IconCaja", "#3FA45C");
        AgregarAcceso("compras_acceso", "Compras", "Compras", "Ingresar mercadería", "IconCompras", "#D08A2C");
        AgregarAcceso("inv_consultar", "Inventario", "Inventario", "Stock y movimientos", "IconInventario", "#35A3A8");
        AgregarAcceso("rep_resumen", "Resumen General", "Informes", "Ventas, compras y resultados", "IconInformes", "#D9607F");
        if (!Plataforma.EsTelefono && Session.ModulosActivos().Contains("produccion"))
        {
            AgregarAcceso("prod_ordenes", "Órdenes", "Órdenes de producción", "Hoja del día y terminar", "IconPortapapelesTarea", "#6B3FA0");
            AgregarAcceso("prod_entregas", "Entregas", "Entregas", "Lo que hay que llevar hoy", "IconCamion", "#2E86C1");
        }
        // While the board is built, GuardarDiseno returns early, so loading a layout never writes
        // it back over itself.
        _armando = true;
        try { CargarDiseno(); }
        finally { _armando = false; }
        // Refrescar runs after the build because classic widgets don't load their own data; they
        // read this view model's numbers.
        Refrescar();
    }

    private void AgregarAcceso(string flag, string destino, string titulo, string detalle, string icono, string color)
    {
        if (Session.HasPerm(flag))
            Accesos.Add(new AccesoItem
            {
                Titulo = titulo, Detalle = detalle, IconoKey = icono, Destino = destino, Color = color,
            });
    }

    /// <summary>True si el tablero está vacío: pasa al modo personalizar.</summary>
    public bool TableroVacio => Widgets.Count == 0;
    /// <summary>True sólo si está vacío de verdad: si estás personalizando no
    /// se muestra el aviso de «tablero vacío».</summary>
    public bool MostrarVacio => Widgets.Count == 0 && !Personalizando;

    /// <summary>Ancho máximo del tablero. Cuando todo lo que hay es clásico el
    /// tablero queda con el ancho de slivers de antes.</summary>
    public double AnchoMaximo
        => Widgets.Count > 0 && Widgets.All(w => w.Tipo.Clasico) ? 1100 : 1440;

    /// <summary>Mientras se arma no se vuelve a guardar, si no se va pisando.</summary>
    private bool _armando;

    /// <summary>Arma el tablero leyendo el guardado del usuario, o la plantilla
    /// por defecto si todavía no personalizó.</summary>
    public void CargarDiseno()
    {
        Widgets.Clear();
        List<Puesto> puestos = null;
        try
        {
            var txt = TableroInicio.Leer(Session.Usuario);
            if (!string.IsNullOrWhiteSpace(txt))
                puestos = JsonSerializer.Deserialize<List<Puesto>>(txt);
        }
        catch { puestos = null; }

        if (puestos == null)
        {
            // Primera vez: la plantilla sale del módulo de permisos.
            if (!Session.ModuloActivo(ClaveInicioEnBlanco))
                foreach (var t in CatalogoWidgets.Todos.Where(t => t.Clasico))
                    Poner(t, t.Ancho, null, null);
        }
        else
        {
            foreach (var p in puestos)
            {
                var tipo = CatalogoWidgets.Buscar(p.K);
                // Saved keys with no matching widget type are dropped; the next save leaves them
                // out.
                if (tipo == null) continue;   // una clave que ya no existe se descarta
                var w = Poner(tipo, p.A, p.F, p.X);
                if (w != null) w.Color = p.C ?? "";
            }
        }
        AvisarTablero();
    }

    /// <summary>Agrega un puesto al tablero. Si el tipo necesita datos, se trae.</summary>
    private WidgetInicio Poner(WidgetTipo t, int ancho, string filtro, string extra = null, int indice = -1)
    {
        // A permission check that throws counts as not allowed, so one broken widget type can't
        // stop the board from loading.
        try { if (!t.Permitido(this)) return null; } catch { return null; }
        var w = t.Crear();
        w.Tipo = t;
        w.Inicio = this;
        // A width of zero or less falls back to the type's default; the result is always kept
        // between 1 and 4.
        w.Ancho = Math.Clamp(ancho <= 0 ? t.Ancho : ancho, 1, 4);
        w.Extra = extra;
        w.PrepararFiltro(filtro);
        // An index of -1 or one past the end appends the widget, otherwise it is inserted at that
        // position.
        if (indice < 0 || indice > Widgets.Count) Widgets.Add(w);
        else Widgets.Insert(indice, w);
        // Los clásicos se refrescan con Refrescar(), no uno por uno.
        if (!t.Clasico) w.Recargar();
        return w;
    }

    private void AvisarTablero()
    {
        OnPropertyChanged(nameof(TableroVacio));
        OnPropertyChanged(nameof(MostrarVacio));
        OnPropertyChanged(nameof(AnchoMaximo));
        foreach (var w in Widgets) w.Avisar();
    }

    public void GuardarDiseno()
    {
        if (_armando) return;   // mientras se arma no se guarda, o se pisa solo
        try
        {
            var puestos = Widgets.Select(w => new Puesto
            {
                K = w.Clave, A = w.Ancho,
                F = w.TieneFiltro ? w.ValorFiltro : null,
                C = w.Color.Length > 0 ? w.Color : null,
                X = w.Extra,
            }).ToList();
            TableroInicio.Guardar(Session.Usuario, JsonSerializer.Serialize(puestos));
        }
        catch { }
    }

    private void RefrescarWidgets()
    {
        // The list is copied first so a widget changing the collection while it reloads doesn't
        // break the loop.
        foreach (var w in Widgets.ToList())
            if (w.Tipo.Clasico) w.Avisar();   // los números se vuelven a leer desde arriba
            else w.Recargar();
    }

    [RelayCommand]
    private void Personalizar()
    {
        Personalizando = true;
        AvisarTablero();
    }

    [RelayCommand]
    private void TerminarPersonalizar()
    {
        Personalizando = false;
        CatalogoAbierto = false;
        GuardarDiseno();
        AvisarTablero();
    }

    [RelayCommand]
    private void Restablecer()
    {
        TableroInicio.Restablecer(Session.Usuario);
        _armando = true;
        try { CargarDiseno(); }
        finally { _armando = false; }
        Refrescar();
    }

    public void QuitarWidget(WidgetInicio w)
    {
        Widgets.Remove(w);
        GuardarDiseno();
        AvisarTablero();
    }

    public void CambiarAncho(WidgetInicio w)
    {
        // Width cycles 1, 2, 3, 4 and then back to 1.
        w.Ancho = w.Ancho >= 4 ? 1 : w.Ancho + 1;
        if (!w.Tipo.Clasico) w.Recargar();
        GuardarDiseno();
    }

    public void CambiarAlto(WidgetInicio w)
    {
        w.CambiarAlto();
        GuardarDiseno();
    }

    /// <summary>Mueve un puesto hasta la casilla que toca dentro de la rejilla.</summary>
    public void MoverWidget(WidgetInicio w, int destino)
    {
        var origen = Widgets.IndexOf(w);
        if (origen < 0) return;
        // A drop past either end lands on the first or last slot. Moving does not save; the layout
        // is stored when customising ends.
        destino = Math.Clamp(destino, 0, Widgets.Count - 1);
        if (origen == destino) return;
        Widgets.Move(origen, destino);
    }

    // ---- Catálogo de números -------------------------------------------

    [RelayCommand]
    private void AbrirCatalogo()
    {
        var puestos = Widgets.Select(w => w.Clave).ToHashSet();
        Catalogo = CatalogoWidgets.Todos
            .Where(t => { try { return t.Permitido(this); } catch { return false; } })
            .GroupBy(t => t.Grupo)
            .Select(g => new GrupoCatalogo
            {
                Nombre = g.Key,
                Opciones = g.Select(t => new OpcionCatalogo { Tipo = t, YaEsta = puestos.Contains(t.Clave) }).ToList(),
            })
            .ToList();
        OnPropertyChanged(nameof(Catalogo));
        CatalogoAbierto = true;
    }

    [RelayCommand] private void CerrarCatalogo() => CatalogoAbierto = false;

    public bool DetalleVacio => DetalleActual?.Filas is { Count: 0 };

    partial void OnDetalleActualChanged(DetalleWidget value) => OnPropertyChanged(nameof(DetalleVacio));

    public void AgregarWidget(OpcionCatalogo o)
    {
        if (!o.SePuede) return;
        Poner(o.Tipo, o.Tipo.Ancho, null);
        // A newly added classic widget needs Refrescar to fill its numbers, since Poner does not
        // reload classic ones.
        if (o.Tipo.Clasico) Refrescar();   // el clásico toma sus datos afuera
        CatalogoAbierto = false;
        GuardarDiseno();
        AvisarTablero();
    }

    /// <summary>Toque sobre un puesto: si trae detalle se abre ahí, si no se va.</summary>
    public void TocarWidget(WidgetInicio w)
    {
        // While customising, a tap only arranges the board and never opens a detail or navigates.
        if (Personalizando) return;        // al acomodar no se sale de la página
        var d = w.Detalle();
        if (d != null)
        {
            DetalleActual = d;
            DetalleAbierto = true;
            return;
        }
        if (w.Destino.Length > 0) _navegar(w.Destino);
    }

    [RelayCommand] private void CerrarDetalle() => DetalleAbierto = false;

    public void IrA(string destino)
    {
        DetalleAbierto = false;
        if (destino.Length > 0) _navegar(destino);
    }

    [RelayCommand]
    private void IrDesdeDetalle()
    {
        var d = DetalleActual;
        DetalleAbierto = false;
        // Antes de saltar se deja el resumen comparable: la reporteria recoge lo
        // marcado y el reporte se arma sentado en el rango que trajo el puesto.
        if (d == null || d.Destino.Length == 0) return;
        // AntesDeIr runs before the jump so the report already has its marked range when it opens.
        d.AntesDeIr?.Invoke();
        _navegar(d.Destino);
    }

    /// <summary>Lo que se guarda de cada puesto. Ancho, filtro, color y el
    /// dato extra que usa el puesto.</summary>
    private sealed class Puesto
    {
        public string K { get; set; } = "";
        public int A { get; set; }
        public string F { get; set; }
        public string C { get; set; }
        public string X { get; set; }
    }

    private static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>Destino de cada indicador de la barra de arriba: total de
    /// ventas, documentos emitidos y ticket promedio se ven en Consulta Venta,
    /// lo que falta cobrar en Cobranzas, el bajo mínimo en Stock Bajo Mínimo.</summary>
    public static string DestinoIndicador(string cual) => cual switch
    {
        "ventas" => "Consulta Venta",
        "documentos" or "ticket" => "Consulta Venta",
        "cobrar" => "Cobranzas",
        "minimo" => "Stock Bajo Mínimo",
        _ => "",
    };

    /// <summary>Lleva al reporte detrás de un indicador; así los números de
    /// arriba no son sólo adorno.</summary>
    public void IrIndicador(string cual)
    {
        var destino = DestinoIndicador(cual);
        if (destino.Length > 0) _navegar(destino);
    }

    [RelayCommand]
    private void Ir(AccesoItem item)
    {
        if (item != null) _navegar(item.Destino);
    }

    public bool PuedeRefrescarSolo => true;

    /// <summary>
    /// Shows as open only when this user's own till is open: another user's open till leaves
    /// PuedeAbrirCaja true.
    /// </summary>
    public bool CajaPropiaAbierta => !PuedeAbrirCaja && EstadoCaja == "ABIERTA";
    partial void OnEstadoCajaChanged(string value) => OnPropertyChanged(nameof(CajaPropiaAbierta));
    partial void OnPuedeAbrirCajaChanged(bool value) => OnPropertyChanged(nameof(CajaPropiaAbierta));

    [RelayCommand]
    private void AbrirCaja()
    {
        ErrorCaja = "";
        var txt = FondoCajaTxt.Trim();
        double fondo = 0;
        // An empty amount means an opening float of 0; text that does not parse, or a negative
        // number, is rejected.
        if (txt.Length > 0 && (!InvComun.LeerNumero(txt, out fondo) || fondo < 0))
        {
            ErrorCaja = "Fondo inicial no válido.";
            return;
        }

        var error = CajaService.Abrir(fondo);
        if (error != null)
        {
            ErrorCaja = error;
            return;
        }

        FondoCajaTxt = "";
        // After opening, everything is reloaded so the till status and the button reflect the new
        // till.
        Refrescar();
    }

    [RelayCommand]
    private void IrACaja() => _navegar("Caja");

    private static string Plata(double m) => "$" + Math.Round(m).ToString("N0", Clp);

    public void Refrescar()
    {
        try { Cargar(); }
        catch (Exception ex) { DetalleCaja = "No se pudo cargar el resumen del día: " + ex.Message; }
        RefrescarWidgets();
    }

    /// <summary>Tablas que este tablero mira; si cambian se vuelve a pintar.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "ventas", "ventas_detalles", "compras_factura", "compras_boleta",
            "clientes", "productos", "inventarios", "cierres_caja", "ventas_abonos",
            "terr_avances",
            "terr_inconvenientes", "terr_maestranza", "terr_maestranza_revisiones",
            "terr_maestranza_horas", "terr_marcaciones", "obras" };

    /// <summary>El vendedor ve su propia venta del día y las mejores de lo que lleva el
    /// mes. El ranking de vendedores es de administración, no de este panel.</summary>
    private void CargarTop()
    {
        TopProductos.Clear();
        using var cn = Db.Open();
        // The month-to-date start as yyyy-MM-dd, compared with date(fecha) in the query.
        var desde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd");
        var pos = 0;
        // Rows are grouped by product id; the name comes from the product, or from the line
        // description if the product has no name or was not found.
        foreach (var r in Db.Query(cn, @"
            SELECT COALESCE(NULLIF(p.nombre,''), d.descripcion) AS nombre, SUM(d.cantidad) AS unidades
              FROM ventas_detalles d JOIN ventas v ON v.id = d.venta_id
              LEFT JOIN productos p ON p.id = d.producto_id
             WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO' AND v.borrado = 0 AND date(v.fecha) >= $d
             GROUP BY d.producto_id ORDER BY unidades DESC LIMIT 10",
            ("$d", desde)))
        {
            pos++;
            TopProductos.Add(new TopProductoRow
            {
                Puesto = pos,
                Nombre = Convert.ToString(r["nombre"]) ?? "",
                Unidades = Convert.ToDouble(r["unidades"]).ToString("#,##0.##", Clp),
            });
        }
        // TopVacio is set after filling, so an empty month shows the empty-list notice.
        TopVacio = TopProductos.Count == 0;
    }

    private void Cargar()
    {
        var ahora = DateTime.Now;
        Saludo = "Hola, " + (Session.NombreCompleto.Length > 0 ? Session.NombreCompleto : Session.Usuario);
        var larga = ahora.ToString("dddd d 'de' MMMM 'de' yyyy", Clp);
        // The culture writes the weekday in lower case, so the first letter is made upper case.
        FechaLarga = char.ToUpper(larga[0], Clp) + larga[1..];
        /* La sucursal actual queda marcada de entrada, así no se arriesga a
           facturar ni a vender por error desde la casa matriz por defecto. */
        Subtitulo = Session.SucursalNombre;

        // Sellers only see their own top products; the sales, till and stock figures are never
        // loaded for them.
        if (VerTopVendedor) { CargarTop(); return; }
        // Without the figures and without till permission there is nothing more to load.
        if (!VerCifras && !VerCaja) return;

        using var cn = Db.Open();
        var hoy = ahora.ToString("yyyy-MM-dd");
        // Sales are counted only when es_venta = 1 and the status, after trimming and
        // upper-casing, is not ANULADO; the same rule is used for documents, receivables, recent
        // sales and charts. Deleted sales are skipped everywhere too.
        VentasHoy = Plata(Db.Scalar<double>(cn, "SELECT IFNULL(SUM(total),0) FROM ventas WHERE es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO' AND borrado = 0 AND date(fecha) = $h", ("$h", hoy)));
        DocsHoy = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM ventas WHERE es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO' AND borrado = 0 AND date(fecha) = $h", ("$h", hoy)).ToString();
        // Receivables are not limited by date, so they include every unpaid sale.
        PorCobrar = Plata(Db.Scalar<double>(cn, "SELECT IFNULL(SUM(adeudado),0) FROM ventas WHERE es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO' AND borrado = 0 AND estado_pago = 'DEBE'"));
        /* Solo lo que se maneja y solo en esta sucursal, con el mismo criterio
           de "bajo mínimo" que Stock Bajo Mínimo. Antes contaba todo, de todas
           las sucursales, incluso lo que el reporte excluye por pedido propio. */
        BajoMinimo = Db.Scalar<long>(cn, @"
            SELECT COUNT(*) FROM productos p JOIN inventarios i ON i.producto_id = p.id
             WHERE p.activo = 1 AND p.manejainventario = 1 AND i.sucursal_id = $s
               AND (i.stock <= 0 OR (p.stock_minimo > 0 AND i.stock < p.stock_minimo))",
            ("$s", Session.SucursalId)).ToString();

        /* ¿Le servía el botón a este usuario? */
        var abierta = CajaService.AbiertaParaCobro(cn);
        // The open button is shown when no till is open, or when the open one belongs to someone
        // else, and only with caja_consultar permission.
        PuedeAbrirCaja = (abierta == null || abierta.UsuarioId != Session.UserId)
            && Session.HasPerm("caja_consultar");

        if (abierta != null && abierta.UsuarioId == Session.UserId)
        {
            EstadoCaja = "ABIERTA";
            // FechaApertura must parse as a date in the current culture or loading stops here.
            DetalleCaja = "Caja abierta desde las " + DateTime.Parse(abierta.FechaApertura).ToString("HH:mm") + ".";
        }
        else if (abierta != null)
        {
            EstadoCaja = "ABIERTA";
            DetalleCaja = "Otro usuario tiene un turno abierto. Abre el tuyo para vender.";
        }
        else
        {
            // With no open till, checks whether this user already closed one today at this branch,
            // to choose the message.
            var yaCerro = Db.Scalar<long>(cn, @"
                SELECT COUNT(*) FROM cierres_caja
                 WHERE sucursal_id = $s AND usuario_id = $u AND status = 'CERRADA'
                   AND date(fecha_cierre) = $h",
                ("$s", Session.SucursalId), ("$u", Session.UserId), ("$h", hoy)) > 0;
            EstadoCaja = "SIN CAJA";
            DetalleCaja = yaCerro ? "Ya cerraste tu caja de hoy." : "Aún no abres la caja de hoy.";
        }

        UltimasVentas.Clear();
        // The newest six of today's sales, ordered by id, so the most recently inserted come
        // first.
        var ultimas = Db.Query(cn, @"
            SELECT fecha, tipo_documento, doc_numero, razon_social, total
              FROM ventas WHERE es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO' AND borrado = 0 AND date(fecha) = $h
             ORDER BY id DESC LIMIT 6", ("$h", hoy));
        foreach (var r in ultimas)
        {
            var cliente = r["razon_social"] as string ?? "";
            UltimasVentas.Add(new VentaRecienteRow
            {
                Hora = DateTime.Parse((string)r["fecha"]).ToString("HH:mm"),
                Documento = $"{r["tipo_documento"]} {r["doc_numero"]}",
                Cliente = cliente.Length > 0 ? cliente : "—",
                Total = Plata(Convert.ToDouble(r["total"])),
            });
        }

        /* Gráficos: los de acá arriba cuentan ventas reales (sin anuladas). */
        CargarGraficos(cn, ahora, "es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO' AND borrado = 0");
    }

    /// <summary>Gráficos del margen de tendencias. Las chispas llevan los
    /// últimos 14 días; "ticket" es venta promedio por boleta/factura.
    /// <paramref name="filtro"/> es el criterio de qué cuenta como venta
    /// (sin prefijo de tabla, lo antepone).</summary>
    private void CargarGraficos(SqliteConnection cn, DateTime ahora, string filtro)
    {
        // The window is today plus the 13 days before it, so exactly 14 days. Example: on the 20th
        // it starts on the 7th.
        var desde = ahora.Date.AddDays(-13);
        var porDia = Db.Query(cn, @"
            SELECT date(fecha) AS d, COUNT(*) AS n, IFNULL(SUM(total),0) AS t
              FROM ventas WHERE " + filtro + @" AND date(fecha) >= $d GROUP BY d",
            ("$d", desde.ToString("yyyy-MM-dd")))
            .ToDictionary(r => (string)r["d"], r => (t: Convert.ToDouble(r["t"]), n: (long)r["n"]));

        var dias = new List<string>();
        var montos = new List<double>();
        var docs = new List<double>();
        for (var i = 0; i < 14; i++)
        {
            var d = desde.AddDays(i);
            // Days with no sales are missing from the query result, so they are filled with zero
            // and every chart keeps 14 points in date order.
            var v = porDia.TryGetValue(d.ToString("yyyy-MM-dd"), out var r) ? r : (t: 0.0, n: 0L);
            dias.Add(d.ToString("dd-MM"));
            montos.Add(v.t);
            docs.Add(v.n);
        }

        ChispaVentas = Grafico.Simple(TipoGrafico.Area,   "",               dias, montos, "#107C10", true);
        ChispaDocs   = Grafico.Simple(TipoGrafico.Barras, "",               dias, docs,   "#0078D4", false);
        // Ticket per day is the day's total divided by its document count, rounded; a day with no
        // documents gives 0 instead of dividing by zero. Example: 90000 over 3 documents gives
        // 30000.
        var ticketDias = montos.Zip(docs, (t, n) => n > 0 ? Math.Round(t / n) : 0).ToList();
        ChispaTicket = Grafico.Simple(TipoGrafico.Barras, "",               dias, ticketDias,"#0078D4", true);
        // The last slot of the 14-day lists is always today, so docs[^1] and montos[^1] are
        // today's figures.
        var hoyDocs  = docs[^1];
        TicketHoy    = Plata(hoyDocs > 0 ? montos[^1] / hoyDocs : 0);
        var docsSemana = docs.Sum();
        // The "weekly" ticket is really the mean over all 14 days: total amount divided by total
        // documents, not an average of the daily tickets.
        var ticketSemana = docsSemana > 0 ? montos.Sum() / docsSemana : 0;
        TicketDetalle = docsSemana > 0 ? "Promedio 14 días: " + Plata(ticketSemana) : "Sin ventas en los últimos 14 días";

        // Antigüedad del pendiente de cobro.
        var cobrarLabels = new[] { "0-30", "31-60", "61-90", "+90" };
        var cobrarVals = new double[4];
        foreach (var r in Db.Query(cn, @"
            SELECT fecha, adeudado FROM ventas
             WHERE " + filtro + @" AND estado_pago = 'DEBE' AND adeudado > 0"))
        {
            // Rows whose date cannot be parsed are skipped, so they count in PorCobrar but not in
            // this chart.
            if (!DateTime.TryParse(r["fecha"] as string, out var f)) continue;
            var antiguedad = (ahora.Date - f.Date).TotalDays;
            // Buckets are inclusive at the top: 30 days old falls in "0-30", 31 in "31-60", and
            // anything over 90 in "+90".
            var i = antiguedad <= 30 ? 0 : antiguedad <= 60 ? 1 : antiguedad <= 90 ? 2 : 3;
            cobrarVals[i] += Convert.ToDouble(r["adeudado"] ?? 0);
        }
        ChispaCobrar = Grafico.Simple(TipoGrafico.Barras, "", cobrarLabels, cobrarVals, "#B25E00", true,
            "", ["#107C10", "#0078D4", "#B25E00", "#D13438"]);

        // Bajo mínimo: cuánto le falta a cada producto de la sucursal para
        // llegar a su stock mínimo. Lo que más falta, a la izquierda.
        var faltan = Db.Query(cn, @"
            SELECT p.nombre, (p.stock_minimo - i.stock) AS falta
              FROM productos p JOIN inventarios i ON i.producto_id = p.id
             WHERE p.activo = 1 AND p.manejainventario = 1 AND i.sucursal_id = $s
               AND p.stock_minimo > 0 AND i.stock < p.stock_minimo
             ORDER BY falta DESC LIMIT 6", ("$s", Session.SucursalId));
        // Each bar label is only the first word of the product name, so long names fit; two
        // products that share a first word get the same label.
        ChispaStock = Grafico.Simple(TipoGrafico.Barras, "",
            faltan.Select(r => (r["nombre"] as string ?? "").Split(' ')[0]),
            faltan.Select(r => Convert.ToDouble(r["falta"] ?? 0)),
            "#D13438", false);

        // Ventas por día del mes en curso, relleno para los días sin venta.
        var primerDia = new DateTime(ahora.Year, ahora.Month, 1);
        var diasMes = DateTime.DaysInMonth(ahora.Year, ahora.Month);
        var vMes = new double[diasMes];
        foreach (var r in Db.Query(cn, @"
            SELECT CAST(strftime('%d', fecha) AS INTEGER) AS d, IFNULL(SUM(total),0) AS t
              FROM ventas WHERE " + filtro + @" AND strftime('%Y-%m', fecha) = $m GROUP BY d",
            ("$m", primerDia.ToString("yyyy-MM"))))
        {
            var dd = Convert.ToInt32(r["d"]);
            // Only days 1 to diasMes are written, so an odd strftime value can never index outside
            // the array.
            if (dd >= 1 && dd <= diasMes) vMes[dd - 1] = Convert.ToDouble(r["t"] ?? 0);
        }
        var etiquetasMes = Enumerable.Range(1, diasMes).Select(d => d.ToString());
        var nombreMes = primerDia.ToString("MMMM", Clp);
        VentasDelMes = Grafico.Simple(TipoGrafico.Area, "Evolución de Ventas", etiquetasMes, vMes, "#107C10", true,
            char.ToUpper(nombreMes[0], Clp) + nombreMes[1..] + " " + primerDia.Year);

        // Ventas por mes del año en curso.
        var vAnio = new double[12];
        foreach (var r in Db.Query(cn, @"
            SELECT CAST(strftime('%m', fecha) AS INTEGER) AS m, IFNULL(SUM(total),0) AS t
              FROM ventas WHERE " + filtro + @" AND strftime('%Y', fecha) = $a GROUP BY m",
            ("$a", ahora.Year.ToString())))
        {
            var mm = Convert.ToInt32(r["m"]);
            // Same guard for months: only 1 to 12 reaches the array.
            if (mm >= 1 && mm <= 12) vAnio[mm - 1] = Convert.ToDouble(r["t"] ?? 0);
        }
        VentasDelAnio = Grafico.Simple(TipoGrafico.Barras, "Ventas por mes", MesesCortos, vAnio, "#0078D4",
            true, "Año " + ahora.Year);

        // Ventas mes en curso vs total de compras registradas en el mismo mes.
        var comprasMes = Db.Scalar<double>(cn, @"
            SELECT IFNULL(SUM(total),0) FROM (SELECT fecha, total, pago FROM compras_factura
         WHERE tipo_doc <> 'Nota de Crédito Electrónica'
        UNION ALL SELECT fecha, total, pago FROM compras_boleta WHERE borrado = 0)
             WHERE pago <> 'ANULADO' AND strftime('%Y-%m', fecha) = $m",
            ("$m", primerDia.ToString("yyyy-MM")));
        // The sales side of the pie reuses the month's daily totals, so it matches the month chart
        // without another query.
        var ventasMesTotal = vMes.Sum();
        VentasVsCompras = Grafico.Composicion(TipoGrafico.Torta, "Ventas vs Compras",
            new[] { "Ventas", "Compras" }, new[] { ventasMesTotal, comprasMes }, true, "Mes en curso",
            ["#107C10", "#D13438"]);

        // Ingresos del mes repartidos por medio de pago (efectivo, débito…).
        var porMedio = Db.Query(cn, @"
            SELECT IFNULL(mp.tipo, 'Sin medio') AS medio, IFNULL(SUM(v.total),0) AS t
              FROM ventas v LEFT JOIN medios_de_pago mp ON mp.id = v.medio_pago_id
             WHERE " + ReemplazarPrefijo(filtro) + @" AND strftime('%Y-%m', v.fecha) = $m
             GROUP BY medio HAVING t > 0 ORDER BY t DESC", ("$m", primerDia.ToString("yyyy-MM")));
        MediosDePago = Grafico.Composicion(TipoGrafico.Dona, "Ingresos por medio de pago",
            porMedio.Select(r => r["medio"] as string ?? "—"),
            porMedio.Select(r => Convert.ToDouble(r["t"] ?? 0)), true, "Mes en curso");
    }

    /// <summary>El filtro usa `fecha` y los estados en este dialecto; en el SQL
    /// de medios de pago antepone el alias de ventas.</summary>
    private static string ReemplazarPrefijo(string filtro)
        => filtro.Replace("es_venta", "v.es_venta").Replace("estado_documento", "v.estado_documento");
}
