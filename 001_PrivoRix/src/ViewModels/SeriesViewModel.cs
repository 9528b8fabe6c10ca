using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una orden que se puede numerar: con el producto que lleva número de serie.</summary>
public sealed record OrdenSerieItem(long OrdenId, long Numero, long ProductoId, string Producto, double Cantidad, string Estado)
{
    public string Descripcion => $"N° {Numero} · {Producto} · {Cantidad:0.##} u." + (Estado == "TERMINADO" ? " · terminada" : "");
}

/// <summary>
/// Números de serie y garantías: cada unidad fabricada con su número, de qué orden y lote salió, a
/// quién se vendió, hasta cuándo tiene garantía y lo que le ha pasado.
/// </summary>
public partial class SeriesViewModel : ViewModelBase
{
    public SeriesViewModel()
    {
        Buscar();
    }

    // ─────────────────────────────── la lista ───────────────────────────────

    public ObservableCollection<SerieRow> Series { get; } = new();
    [ObservableProperty] private string _busqueda = "";
    /// <summary>TODAS, EN_STOCK o VENDIDA: la píldora marcada.</summary>
    [ObservableProperty] private string _filtro = "TODAS";
    [ObservableProperty] private string _resumen = "";
    [ObservableProperty] private bool _sinSeries;
    [ObservableProperty] private string _mensaje = "";
    [ObservableProperty] private bool _mensajeEsError;

    private void Aviso(string t, bool e) { Mensaje = t; MensajeEsError = e; }

    [RelayCommand]
    private void Buscar()
    {
        var estado = Filtro is "EN_STOCK" or "VENDIDA" ? Filtro : "";
        var lista = SeriesService.Lista(Busqueda.Trim(), estado);
        Series.Clear();
        foreach (var s in lista) Series.Add(new SerieRow { S = s });
        SinSeries = Series.Count == 0 && Busqueda.Trim().Length == 0 && estado.Length == 0;
        var enGarantia = lista.Count(s => s.EnGarantia(null));
        Resumen = lista.Count == 0 ? (Busqueda.Trim().Length > 0 ? "Nada con eso." : "")
            : $"{lista.Count} unidad(es) · {enGarantia} en garantía" + (lista.Count >= 500 ? " · se muestran las 500 más nuevas" : "");
        // Un número de serie escaneado abre su ficha de una vez.
        if (Busqueda.Trim().Length > 0 && lista.Count == 1 && lista[0].Numero.Equals(Busqueda.Trim(), StringComparison.OrdinalIgnoreCase))
            Abrir(Series[0]);
    }

    [RelayCommand]
    private void Filtrar(string? filtro)
    {
        Filtro = filtro ?? "TODAS";
        Buscar();
    }

    /// <summary>Las etiquetas de las unidades que se ven en la lista, en un PDF.</summary>
    [RelayCommand]
    private void ImprimirEtiquetas()
    {
        if (Series.Count == 0) { Aviso("No hay unidades en la lista.", true); return; }
        Imprimir(Series.Select(s => s.S).ToList());
    }

    private void Imprimir(IReadOnlyList<SeriesService.Serie> series)
    {
        try
        {
            var ruta = SeriesService.Etiquetas(series, Carpetas.Descargas);
            Plataforma.AbrirEnSistema(ruta);
            Aviso("Etiquetas en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta), false);
        }
        catch (Exception ex)
        {
            Aviso("No se pudieron hacer las etiquetas: " + ex.Message, true);
        }
    }

    // ─────────────────────────────── la ficha de una unidad ───────────────────────────────

    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private SerieRow? _seleccionada;
    [ObservableProperty] private int _pestanaDetalle;
    [ObservableProperty] private string _detalleSubtitulo = "";
    [ObservableProperty] private string _detalleOrigen = "";
    [ObservableProperty] private string _detalleEstado = "";
    [ObservableProperty] private string _garantiaEstado = "";
    [ObservableProperty] private IBrush _garantiaColor = Paleta.Gris;
    [ObservableProperty] private string _garantiaDetalle = "";
    [ObservableProperty] private bool _puedeVender;
    [ObservableProperty] private bool _puedeDarDeBaja;
    [ObservableProperty] private string _ventaCliente = "";
    [ObservableProperty] private DateTime? _ventaFecha = DateTime.Today;
    [ObservableProperty] private string? _tipoEvento = SeriesService.TiposEvento[0];
    [ObservableProperty] private string _eventoDescripcion = "";
    [ObservableProperty] private string _motivoBaja = "";
    [ObservableProperty] private string _mensajeDetalle = "";

    public IReadOnlyList<string> TiposEvento => SeriesService.TiposEvento;
    public ObservableCollection<EventoSerieRow> Eventos { get; } = new();

    /// <summary>Abre la ficha de una unidad.</summary>
    public void Abrir(SerieRow r)
    {
        Seleccionada = r;
        PestanaDetalle = 0;
        VentaCliente = "";
        VentaFecha = DateTime.Today;
        EventoDescripcion = MotivoBaja = MensajeDetalle = "";
        PintarFicha();
        FichaAbierta = true;
    }

    private void PintarFicha()
    {
        if (Seleccionada is not { } r) return;
        var s = r.S;
        DetalleSubtitulo = s.Producto;
        DetalleOrigen = (s.OrdenNumero is { } o ? $"Salió de la orden N° {o}" : "Sin orden")
            + (s.Lote.Length > 0 ? $", lote {s.Lote}" : "") + $", fabricada el {s.Fabricada:dd-MM-yyyy}.";
        DetalleEstado = s.EstadoTexto + (s.Cliente.Length > 0 ? " a " + s.Cliente : "")
            + (s.VendidaEl is { } v ? $" el {v:dd-MM-yyyy}" : "") + (s.Observacion.Length > 0 ? " · " + s.Observacion : "");
        PuedeVender = s.Estado == SeriesService.EnStock;
        PuedeDarDeBaja = s.Estado != SeriesService.DeBaja;
        var en = s.EnGarantia(null);
        GarantiaEstado = s.GarantiaMeses <= 0 ? "Sin garantía" : en ? "En garantía" : "Garantía vencida";
        GarantiaColor = en ? Paleta.Verde : s.GarantiaMeses <= 0 ? Paleta.Gris : Paleta.Rojo;
        GarantiaDetalle = s.GarantiaMeses <= 0 ? "Este producto no tiene garantía."
            : $"{s.GarantiaMeses} meses desde {(s.VendidaEl is null ? "la fabricación (aún no se vende)" : "la venta")}: "
              + $"del {s.GarantiaDesde:dd-MM-yyyy} al {s.GarantiaHasta:dd-MM-yyyy}.";
        Eventos.Clear();
        foreach (var e in SeriesService.Historia(s.Id)) Eventos.Add(new EventoSerieRow { E = e });
    }

    /// <summary>Vuelve a leer la unidad abierta (después de venderla o anotarle algo) y la lista.</summary>
    private void Releer()
    {
        if (Seleccionada is not { } r) return;
        var nueva = SeriesService.Buscar(r.S.Numero);
        Buscar();
        if (nueva is not null) Seleccionada = new SerieRow { S = nueva };
        PintarFicha();
    }

    [RelayCommand]
    private void MarcarVendida()
    {
        if (Seleccionada is not { } r) return;
        var err = SeriesService.Vender(r.S.Id, VentaCliente, (VentaFecha ?? DateTime.Today).Date);
        if (err is not null) { MensajeDetalle = err; return; }
        MensajeDetalle = "";
        Releer();
        Aviso($"{r.Numero}: vendida; la garantía corre desde hoy.", false);
    }

    [RelayCommand]
    private void AnotarEvento()
    {
        if (Seleccionada is not { } r) return;
        var err = SeriesService.AnotarEvento(r.S.Id, TipoEvento ?? "Nota", EventoDescripcion);
        if (err is not null) { MensajeDetalle = err; return; }
        EventoDescripcion = MensajeDetalle = "";
        Releer();
    }

    [RelayCommand]
    private void DarDeBaja()
    {
        if (Seleccionada is not { } r) return;
        var err = SeriesService.DarDeBaja(r.S.Id, MotivoBaja);
        if (err is not null) { MensajeDetalle = err; return; }
        MotivoBaja = MensajeDetalle = "";
        Releer();
        Aviso($"{r.Numero}: dada de baja.", false);
    }

    [RelayCommand]
    private void ImprimirEtiqueta()
    {
        if (Seleccionada is { } r) Imprimir(new[] { r.S });
    }

    [RelayCommand] private void CerrarFicha() => FichaAbierta = false;

    // ─────────────────────────────── numerar una orden ───────────────────────────────

    [ObservableProperty] private bool _numerarAbierto;
    [ObservableProperty] private OrdenSerieItem? _ordenSeleccionada;
    [ObservableProperty] private string _avisoNumerar = "";
    public List<OrdenSerieItem> Ordenes { get; private set; } = new();

    [RelayCommand]
    private void AbrirNumerar()
    {
        var conSerie = SeriesService.ProductosConSerie().Select(c => c.ProductoId).ToHashSet();
        using (var cn = Db.Open())
            Ordenes = Db.Query(cn, """
                SELECT o.id, o.numero, o.estado, d.producto_id, p.nombre,
                       SUM(CASE WHEN o.estado = 'TERMINADO' THEN d.cantidad_producida ELSE d.cantidad_pedida END) AS cant
                  FROM produccion_ordenes o JOIN produccion_ordenes_detalle d ON d.orden_id = o.id JOIN productos p ON p.id = d.producto_id
                 WHERE IFNULL(o.borrado,0) = 0 AND o.estado <> 'ANULADO' AND substr(o.fecha,1,10) >= $d
                 GROUP BY o.id, d.producto_id ORDER BY o.numero DESC LIMIT 400
                """, ("$d", DateTime.Today.AddDays(-120).ToString("yyyy-MM-dd")))
                .Where(r => conSerie.Contains(Convert.ToInt64(r["producto_id"])))
                .Select(r => new OrdenSerieItem(Convert.ToInt64(r["id"]), Convert.ToInt64(r["numero"]), Convert.ToInt64(r["producto_id"]),
                    Convert.ToString(r["nombre"]) ?? "", Convert.ToDouble(r["cant"] ?? 0), Convert.ToString(r["estado"]) ?? ""))
                .ToList();
        OnPropertyChanged(nameof(Ordenes));
        OrdenSeleccionada = Ordenes.FirstOrDefault();
        AvisoNumerar = conSerie.Count == 0
            ? "Ningún producto lleva número de serie todavía: actívalo en «Productos con serie»."
            : Ordenes.Count == 0 ? "No hay órdenes recientes de productos con número de serie." : "";
        NumerarAbierto = true;
    }

    [RelayCommand]
    private void Numerar()
    {
        if (OrdenSeleccionada is not { } o) { AvisoNumerar = "Elige la orden."; return; }
        var (generadas, error) = SeriesService.Generar(o.OrdenId, o.ProductoId);
        if (error is not null) { AvisoNumerar = error; return; }
        NumerarAbierto = false;
        Busqueda = "";
        Buscar();
        if (generadas.Count == 0) { Aviso("Esa orden ya tenía todos sus números.", false); return; }
        Aviso($"{generadas.Count} número(s) nuevo(s): {generadas[0]}" + (generadas.Count > 1 ? $" a {generadas[^1]}" : "") + ".", false);
        var nuevas = generadas.Select(SeriesService.Buscar).Where(s => s is not null).Select(s => s!).ToList();
        if (nuevas.Count > 0) Imprimir(nuevas);
    }

    [RelayCommand] private void CerrarNumerar() => NumerarAbierto = false;

    // ─────────────────────────────── productos con serie ───────────────────────────────

    [ObservableProperty] private bool _configAbierta;
    [ObservableProperty] private ComboItem? _productoSerie;
    [ObservableProperty] private string _prefijoSerie = "";
    [ObservableProperty] private string _garantiaMeses = "12";
    [ObservableProperty] private string _mensajeConSerie = "";
    public ObservableCollection<ConSerieRow> ProductosConSerie { get; } = new();
    public List<ComboItem> Productos { get; private set; } = new();

    [RelayCommand]
    private void AbrirConSerie()
    {
        using (var cn = Db.Open())
            Productos = Db.Query(cn, "SELECT id, nombre FROM productos WHERE activo = 1 ORDER BY nombre LIMIT 5000")
                .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
        OnPropertyChanged(nameof(Productos));
        CargarConSerie();
        ProductoSerie = null;
        PrefijoSerie = "";
        GarantiaMeses = "12";
        MensajeConSerie = "";
        ConfigAbierta = true;
    }

    private void CargarConSerie()
    {
        ProductosConSerie.Clear();
        foreach (var c in SeriesService.ProductosConSerie()) ProductosConSerie.Add(new ConSerieRow { C = c });
    }

    /// <summary>Trae a la ventana el producto elegido para cambiar su prefijo o su garantía.</summary>
    public void EditarConfig(ConSerieRow c)
    {
        if (!ConfigAbierta) AbrirConSerie();
        ProductoSerie = Productos.FirstOrDefault(p => p.Id == c.C.ProductoId) ?? new ComboItem(c.C.ProductoId, c.C.Producto);
        PrefijoSerie = c.C.Prefijo;
        GarantiaMeses = c.C.GarantiaMeses.ToString();
        MensajeConSerie = "";
    }

    /// <summary>Deja de numerar el producto; las unidades ya numeradas se quedan.</summary>
    public void QuitarConfig(ConSerieRow c)
    {
        SeriesService.QuitarConfig(c.C.ProductoId);
        CargarConSerie();
        Aviso($"{c.Producto} ya no lleva número de serie (los ya numerados se quedan).", false);
    }

    [RelayCommand]
    private void GuardarConSerie()
    {
        if (ProductoSerie is not { } p) { MensajeConSerie = "Elige el producto."; return; }
        if (!int.TryParse(GarantiaMeses.Trim(), out var meses) || meses < 0) { MensajeConSerie = "La garantía son meses enteros (0 = sin garantía)."; return; }
        var err = SeriesService.Configurar(p.Id, PrefijoSerie, meses);
        if (err is not null) { MensajeConSerie = err; return; }
        MensajeConSerie = "";
        CargarConSerie();
        ProductoSerie = null;
        PrefijoSerie = "";
        Aviso($"{p.Nombre} lleva número de serie.", false);
    }

    [RelayCommand] private void CerrarConfig() => ConfigAbierta = false;
}
