using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using SkiaSharp;
using E = PrivoRix.Services.EtiquetasService;

namespace PrivoRix.ViewModels;

/// <summary>
/// Etiquetas y código de barras: etiquetas de productos (con precio), de lotes (con vencimiento)
/// y de pallets, en hoja carta o en la térmica; el armado y el recorrido de los pallets; y el
/// lector, que dice qué es cualquier código escaneado.
/// </summary>
public partial class EtiquetasViewModel : ViewModelBase
{
    /// <summary>Puntos por milímetro de la vista previa y de las etiquetas térmicas (203 dpi).</summary>
    private const double PxMm = 8;
    private const string DisenoEstandar = "Estándar";

    // 0 productos · 1 lotes · 2 pallets · 3 lector
    [ObservableProperty] private int _pestana;
    public bool EsPestanaLector => Pestana == 3;

    [ObservableProperty] private string _mensaje = "";
    [ObservableProperty] private bool _mensajeEsError;

    // ── Productos ──
    [ObservableProperty] private string _busqueda = "";
    [ObservableProperty] private bool _conPrecio = true;
    [ObservableProperty] private bool _precioOferta;
    public ObservableCollection<EtqFila> Productos { get; } = new();

    // ── Lotes ──
    public ObservableCollection<EtqFila> Lotes { get; } = new();
    public bool SinLotes => Lotes.Count == 0;

    // ── Pallets ──
    public ObservableCollection<PalletFila> Pallets { get; } = new();
    [ObservableProperty] private PalletFila? _palletSeleccionado;
    [ObservableProperty] private bool _verTodosPallets;
    public bool SinPallets => Pallets.Count == 0;
    [ObservableProperty] private decimal? _copiasPallet = 1;
    public bool MostrarCopiasPallet => Pestana == 2;

    // Armar pallet
    [ObservableProperty] private bool _armandoPallet;
    public List<EtqFila> LotesDisponibles { get; private set; } = new();
    [ObservableProperty] private EtqFila? _lotePallet;
    [ObservableProperty] private string _cantidadPallet = "";
    public ObservableCollection<PalletLinea> LineasPallet { get; } = new();
    public List<ComboItem> Clientes { get; private set; } = new();
    [ObservableProperty] private ComboItem? _clientePallet;
    [ObservableProperty] private string _destinoPallet = "";
    [ObservableProperty] private string _observacionPallet = "";
    [ObservableProperty] private string _errorPallet = "";

    // ── Lector ──
    [ObservableProperty] private string _textoLector = "";
    [ObservableProperty] private E.Lectura? _resultadoLector;
    public bool LectorEsPallet => ResultadoLector?.Tipo == E.TPallet;
    public IBrush ColorResultado => ResultadoLector?.Alerta == true ? Paleta.Rojo : Paleta.Verde;

    // ── Imprimir ──
    public List<string> Disenos { get; } = new() { DisenoEstandar };
    [ObservableProperty] private string _disenoSeleccionado = DisenoEstandar;
    public bool MostrarDisenos => Disenos.Count > 1;
    [ObservableProperty] private List<E.Formato> _formatos = new();
    [ObservableProperty] private E.Formato? _formatoSeleccionado;
    public bool MostrarFormatos => !EsPestanaLector;
    public List<string> Impresoras { get; }
    [ObservableProperty] private string? _impresoraSeleccionada;
    public bool MostrarImpresoras => FormatoSeleccionado is { Hoja: false } && Impresoras.Count > 0;
    [ObservableProperty] private string _resumen = "";
    [ObservableProperty] private string _textoImprimir = "Imprimir";
    [ObservableProperty] private Bitmap? _vista;

    public EtiquetasViewModel()
    {
        try { Impresoras = ImpresionDirecta.Impresoras(); } catch { Impresoras = new(); }
        var guardada = ImpresionDirecta.ImpresoraEtiquetas;
        ImpresoraSeleccionada = Impresoras.Contains(guardada) ? guardada : Impresoras.FirstOrDefault();
        CargarProductos();
        CargarLotes();
        CargarPallets();
        PonerFormatos();
    }

    private void Aviso(string t, bool error) { Mensaje = t; MensajeEsError = error; }

    /// <summary>El tipo de etiqueta de la pestaña: define los formatos que sirven.</summary>
    private string TipoPestana => Pestana switch { 1 => E.TLote, 2 => E.TPallet, _ => E.TProducto };

    partial void OnPestanaChanged(int value)
    {
        OnPropertyChanged(nameof(EsPestanaLector));
        OnPropertyChanged(nameof(MostrarFormatos));
        OnPropertyChanged(nameof(MostrarCopiasPallet));
        if (value == 2) CargarPallets();
        PonerFormatos();
    }

    private void PonerFormatos()
    {
        var previo = FormatoSeleccionado?.Clave;
        Formatos = E.FormatosPara(TipoPestana).ToList();
        FormatoSeleccionado = Formatos.FirstOrDefault(f => f.Clave == previo) ?? Formatos.FirstOrDefault();
        Recalcular();
    }

    partial void OnFormatoSeleccionadoChanged(E.Formato? value)
    {
        OnPropertyChanged(nameof(MostrarImpresoras));
        Recalcular();
    }
    partial void OnImpresoraSeleccionadaChanged(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) ImpresionDirecta.ImpresoraEtiquetas = value;
    }
    partial void OnBusquedaChanged(string value) => CargarProductos();
    partial void OnConPrecioChanged(bool value) { PintarPrecios(); Recalcular(); }
    partial void OnPrecioOfertaChanged(bool value) { PintarPrecios(); Recalcular(); }
    partial void OnVerTodosPalletsChanged(bool value) => CargarPallets();
    partial void OnPalletSeleccionadoChanged(PalletFila? value) => Recalcular();
    partial void OnCopiasPalletChanged(decimal? value) => Recalcular();
    partial void OnResultadoLectorChanged(E.Lectura? value)
    {
        OnPropertyChanged(nameof(LectorEsPallet));
        OnPropertyChanged(nameof(ColorResultado));
    }

    // ── carga ──

    private void CargarProductos()
    {
        // Las copias ya escritas se conservan al volver a buscar.
        var copias = Productos.Where(f => f.CopiasTxt.Trim().Length > 0).ToDictionary(f => f.Id, f => f.CopiasTxt);
        Productos.Clear();
        try
        {
            foreach (var p in E.BuscarProductos(Busqueda))
                Productos.Add(new EtqFila
                {
                    Id = p.Id, Codigo = p.Codigo, Nombre = p.Nombre, Producto = p,
                    Detalle = TextoPrecio(p), AlCambiar = Recalcular,
                    CopiasTxt = copias.GetValueOrDefault(p.Id, ""),
                });
        }
        catch (Exception ex) { Aviso("No se pudieron leer los productos: " + ex.Message, true); }
        Recalcular();
    }

    private string TextoPrecio(E.ProductoEtq p)
    {
        var e = E.DeProducto(p, ConPrecio, PrecioOferta);
        return e.Precio.Length == 0 ? "" : e.Precio + (e.Linea1.Length > 0 ? " (" + e.Linea1.ToLowerInvariant() + ")" : "");
    }

    private void PintarPrecios()
    {
        // EtqFila guarda el detalle al crearse: se rehacen las filas con el precio nuevo.
        var filas = Productos.ToList();
        Productos.Clear();
        foreach (var f in filas)
            Productos.Add(new EtqFila
            {
                Id = f.Id, Codigo = f.Codigo, Nombre = f.Nombre, Producto = f.Producto,
                Detalle = f.Producto is { } p ? TextoPrecio(p) : f.Detalle, AlCambiar = Recalcular, CopiasTxt = f.CopiasTxt,
            });
    }

    private static EtqFila FilaLote(LotesService.Lote l, Action? alCambiar) => new()
    {
        Id = l.Id, Codigo = l.Codigo, Nombre = l.Producto, Lote = l, Retenido = l.Retenido, AlCambiar = alCambiar,
        Detalle = $"{(l.EsInsumo ? "Recibido" : "Elab.")} {l.Fecha:dd-MM-yyyy}"
                  + (l.Vencimiento is { } v ? $" · vence {v:dd-MM-yyyy}" : "")
                  + $" · saldo {l.Saldo.ToString("#,##0.###", InvComun.Cl)} {l.Unidad}".TrimEnd()
                  + (l.Retenido ? " · RETENIDO" : ""),
    };

    private void CargarLotes()
    {
        Lotes.Clear();
        try
        {
            // Los lotes de los últimos 4 meses.
            foreach (var l in LotesService.Lotes(DateTime.Today.AddMonths(-4), DateTime.Today))
                Lotes.Add(FilaLote(l, Recalcular));
        }
        catch (Exception ex) { Aviso("No se pudieron leer los lotes: " + ex.Message, true); }
        OnPropertyChanged(nameof(SinLotes));
    }

    private void CargarPallets()
    {
        var id = PalletSeleccionado?.P.Id;
        Pallets.Clear();
        try
        {
            foreach (var p in E.Pallets(VerTodosPallets)) Pallets.Add(new PalletFila { P = p });
        }
        catch (Exception ex) { Aviso("No se pudieron leer los pallets: " + ex.Message, true); }
        PalletSeleccionado = Pallets.FirstOrDefault(p => p.P.Id == id);
        OnPropertyChanged(nameof(SinPallets));
    }

    // ── copias ──

    [RelayCommand]
    private void UnoDeCada()
    {
        foreach (var f in Pestana == 1 ? Lotes : Productos) f.CopiasTxt = "1";
    }

    [RelayCommand]
    private void LimpiarCopias()
    {
        foreach (var f in Pestana == 1 ? Lotes : Productos) f.CopiasTxt = "";
    }

    /// <summary>Lo que se imprime con la pestaña y las copias de ahora.</summary>
    private List<E.Etiqueta> Pedidas()
    {
        return Pestana switch
        {
            0 => E.ConCopias(Productos.Where(f => f.Copias > 0 && f.Producto != null)
                    .Select(f => (E.DeProducto(f.Producto!, ConPrecio, PrecioOferta), f.Copias))),
            1 => E.ConCopias(Lotes.Where(f => f.Copias > 0 && f.Lote != null).Select(f => (E.DeLote(f.Lote!), f.Copias))),
            2 => PalletSeleccionado is { } p
                    ? E.ConCopias(new[] { (E.DePallet(p.P, E.Empresa()), (int)Math.Max(0, CopiasPallet ?? 0)) })
                    : new List<E.Etiqueta>(),
            _ => new List<E.Etiqueta>(),
        };
    }

    /// <summary>Cuenta lo que va a salir, arma el texto del botón y la vista previa de la primera.</summary>
    private void Recalcular()
    {
        List<E.Etiqueta> lista;
        try { lista = Pedidas(); } catch { lista = new(); }
        int codigos = lista.Select(e => e.Codigo).Distinct().Count();
        Resumen = lista.Count == 0
            ? (Pestana == 2 ? "Elige un pallet de la lista." : "Escribe las copias de lo que quieras etiquetar.")
            : $"{lista.Count} etiqueta(s) de {codigos} código(s)"
              + (FormatoSeleccionado is { Hoja: true } f ? $" · {Math.Ceiling(lista.Count / (double)f.PorHoja)} hoja(s)" : "");
        TextoImprimir = lista.Count == 0 ? "Imprimir" : $"Imprimir {lista.Count}";
        Vista = lista.Count > 0 && FormatoSeleccionado is { } fmt ? VistaPrevia(lista[0], fmt) : null;
    }

    // ── imprimir ──

    [RelayCommand]
    private void Imprimir()
    {
        var lista = Pedidas();
        if (lista.Count == 0) { Aviso(Pestana == 2 ? "Elige el pallet a etiquetar." : "No hay etiquetas: escribe las copias.", true); return; }
        if (FormatoSeleccionado is not { } f) { Aviso("Elige el formato.", true); return; }
        try
        {
            // La térmica con impresora elegida recibe las etiquetas dibujadas; lo demás va a un PDF.
            if (!f.Hoja && !string.IsNullOrWhiteSpace(ImpresoraSeleccionada))
            {
                var pngs = lista.Select(e => Png(e, f)).ToList();
                var error = ImpresionDirecta.ImprimirEtiquetas(pngs, ImpresoraSeleccionada!, f.Ancho, f.Alto);
                if (error != null) { Aviso(error, true); return; }
                Aviso($"Se mandaron {lista.Count} etiqueta(s) a {ImpresoraSeleccionada}.", false);
                return;
            }
            var ruta = E.HojaPdf(lista, f, Carpetas.Descargas, "Etiquetas " + TipoPestana.ToLowerInvariant());
            Plataforma.AbrirEnSistema(ruta);
            Aviso($"{lista.Count} etiqueta(s) en {Carpetas.DescargasNombre}: {Path.GetFileName(ruta)}", false);
        }
        catch (Exception ex) { Aviso("No se pudo imprimir: " + ex.Message, true); }
    }

    private static SKBitmap Dibujar(E.Etiqueta e, E.Formato f)
    {
        int w = (int)Math.Round(f.Ancho * PxMm), h = (int)Math.Round(f.Alto * PxMm);
        var bmp = new SKBitmap(w, h);
        using var c = new SKCanvas(bmp);
        c.Clear(SKColors.White);
        using var negro = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        foreach (var el in E.Disenar(e, f.Ancho, f.Alto))
        {
            if (!el.EsBarras)
            {
                using var fuente = new SKFont(SKTypeface.FromFamilyName(null,
                    el.Negrita ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                    (float)(el.Pt * E.PtAMm * PxMm));
                var align = el.Alinear switch { 1 => SKTextAlign.Center, 2 => SKTextAlign.Right, _ => SKTextAlign.Left };
                c.DrawText(el.Texto, (float)(el.X * PxMm), (float)(el.Y * PxMm), align, fuente, negro);
            }
            else if (el.Modulos is { Length: > 0 } m)
            {
                // Mismo ancho de módulo y zona tranquila que el PDF.
                const int zona = 10;
                double modulo = Math.Min(el.W / (m.Length + 2 * zona), el.H >= 25 ? 0.9 : 0.5);
                double x = el.X + (el.W - modulo * (m.Length + 2 * zona)) / 2 + zona * modulo;
                for (int i = 0; i < m.Length; i++)
                    if (m[i])
                        c.DrawRect((float)((x + i * modulo) * PxMm), (float)(el.Y * PxMm),
                            (float)(modulo * PxMm), (float)(el.H * PxMm), negro);
            }
        }
        return bmp;
    }

    private static byte[] Png(E.Etiqueta e, E.Formato f)
    {
        using var bmp = Dibujar(e, f);
        using var img = SKImage.FromBitmap(bmp);
        using var datos = img.Encode(SKEncodedImageFormat.Png, 100);
        return datos.ToArray();
    }

    private static Bitmap? VistaPrevia(E.Etiqueta e, E.Formato f)
    {
        try { return new Bitmap(new MemoryStream(Png(e, f))); }
        catch { return null; }
    }

    // ── pallets ──

    [RelayCommand]
    private void AbrirArmarPallet()
    {
        LotesDisponibles = new();
        try
        {
            // Solo los lotes con algo por usar.
            LotesDisponibles = LotesService.Lotes(DateTime.Today.AddMonths(-4), DateTime.Today)
                .Where(l => l.Saldo > 0 || !l.EsInsumo).Select(l => FilaLote(l, null)).ToList();
            using var cn = Db.Open();
            Clientes = Db.Query(cn, "SELECT id, razon_social FROM clientes WHERE IFNULL(borrado,0) = 0 ORDER BY razon_social")
                .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["razon_social"]) ?? "")).ToList();
        }
        catch (Exception ex) { Aviso("No se pudo preparar el pallet: " + ex.Message, true); return; }
        OnPropertyChanged(nameof(LotesDisponibles));
        OnPropertyChanged(nameof(Clientes));
        LineasPallet.Clear();
        LotePallet = null; CantidadPallet = ""; ClientePallet = null;
        DestinoPallet = ""; ObservacionPallet = ""; ErrorPallet = "";
        ArmandoPallet = true;
    }

    [RelayCommand]
    private void AgregarLineaPallet()
    {
        if (LotePallet?.Lote is not { } l) { ErrorPallet = "Elige el lote."; return; }
        if (!InvComun.LeerNumero(CantidadPallet, out var cant) || cant <= 0) { ErrorPallet = "Escribe la cantidad."; return; }
        LineasPallet.Add(new PalletLinea
        {
            ProductoId = l.ProductoId, LoteId = l.Id, Cantidad = cant,
            Texto = $"{l.Producto}: {cant.ToString("#,##0.###", InvComun.Cl)} {l.Unidad} (lote {l.Codigo})".Replace("  ", " "),
        });
        LotePallet = null; CantidadPallet = ""; ErrorPallet = "";
    }

    public void QuitarLinea(PalletLinea l) => LineasPallet.Remove(l);

    [RelayCommand]
    private void CancelarArmado() => ArmandoPallet = false;

    [RelayCommand]
    private void ConfirmarPallet()
    {
        var (id, codigo, error) = E.ArmarPallet(ClientePallet?.Id, DestinoPallet,
            LineasPallet.Select(l => (l.ProductoId, l.LoteId, l.Cantidad)).ToList(), ObservacionPallet);
        if (!string.IsNullOrEmpty(error)) { ErrorPallet = error; return; }
        ArmandoPallet = false;
        CargarPallets();
        PalletSeleccionado = Pallets.FirstOrDefault(p => p.P.Id == id);
        Aviso($"Pallet {codigo} armado: imprime su etiqueta.", false);
    }

    private void Avanzar(long id, string a, string hecho)
    {
        var error = E.Avanzar(id, a);
        if (error != null) { Aviso(error, true); return; }
        CargarPallets();
        Aviso(hecho, false);
    }

    [RelayCommand]
    private void DespacharPallet()
    {
        if (PalletSeleccionado is not { } p) { Aviso("Elige el pallet.", true); return; }
        Avanzar(p.P.Id, E.Despachado, $"Pallet {p.Codigo} despachado.");
    }

    [RelayCommand]
    private void RecibirPallet()
    {
        if (PalletSeleccionado is not { } p) { Aviso("Elige el pallet.", true); return; }
        Avanzar(p.P.Id, E.Recibido, $"Pallet {p.Codigo} recibido.");
    }

    [RelayCommand]
    private void AnularPallet()
    {
        if (PalletSeleccionado is not { } p) { Aviso("Elige el pallet.", true); return; }
        Avanzar(p.P.Id, E.Anulado, $"Pallet {p.Codigo} anulado.");
    }

    // ── lector ──

    [RelayCommand]
    private void BuscarLector()
    {
        try { ResultadoLector = E.Leer(TextoLector); }
        catch (Exception ex) { Aviso("No se pudo leer el código: " + ex.Message, true); }
    }

    private void AvanzarLeido(string a, string hecho)
    {
        if (ResultadoLector is not { Tipo: E.TPallet } r) return;
        var error = E.Avanzar(r.Id, a);
        if (error != null) { Aviso(error, true); return; }
        CargarPallets();
        ResultadoLector = E.Leer(TextoLector);
        Aviso(hecho, false);
    }

    [RelayCommand]
    private void DespacharLeido() => AvanzarLeido(E.Despachado, "Pallet despachado.");

    [RelayCommand]
    private void RecibirLeido() => AvanzarLeido(E.Recibido, "Pallet recibido.");
}
