/*
 * A floating product picker: each edit to Texto restarts a 160 ms DispatcherTimer that runs
 * Buscar. After AbrirEnLista, Buscar filters an in-memory list; after Abrir, it queries the
 * products database. Either way it matches up to six words, keeps at most Tope rows and marks the
 * first row through Indice. Mover and Confirmar drive the selection. Elegir and UsarTexto grab the
 * callback before Cerrar clears it, then pass either the product or null with the trimmed text.
 * Whether _lista is null decides which search Buscar runs.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace PrivoRix.ViewModels;

/// <summary>Producto mostrado en el buscador.</summary>
public sealed partial class ProductoHallado : ObservableObject
{
    public long Id { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";
    public double Stock { get; init; }
    /// <summary>
    /// Chilean formatting with "." for thousands and "," for decimals, and no trailing zeros:
    /// 1234.5 becomes "1.234,5" and 12 becomes "12".
    /// </summary>
    public string StockTxt => Stock.ToString("#,##0.##", CultureInfo.GetCultureInfo("es-CL"));
    public string Detalle => Codigo + (Unidad.Length > 0 ? " · " + Unidad : "");

    /// <summary>Registro tal cual (solo para buscadores sobre una lista cargada).</summary>
    public object? Objeto { get; init; }

    /// <summary>
    /// Observable on each row so that OnIndiceChanged can repaint just the rows whose highlight
    /// changes.
    /// </summary>
    [ObservableProperty] private bool _marcado;
}

/// <summary>
/// Buscador flotante de productos: una caja de texto, resultados en vivo y la primera
/// sugerencia marcada. Enter elige, Escape cierra, el resto sigue escribiendo.
/// Consulta la base de productos; si no hay ninguno, ofrece dejar el texto tal cual.
/// </summary>
public partial class BuscadorProductosViewModel : ObservableObject
{
    [ObservableProperty] private bool _abierto;
    [ObservableProperty] private string _titulo = "Buscar producto";
    [ObservableProperty] private string _texto = "";
    [ObservableProperty] private bool _buscando;

    public ObservableCollection<ProductoHallado> Resultados { get; } = [];

    /// <summary>
    /// -1 means no row is marked; Buscar sets it to 0 whenever there are results.
    /// </summary>
    [ObservableProperty] private int _indice = -1;

    /// <summary>Tope de filas: con «a» solo, pintarlas todas traba el control.</summary>
    public const int Tope = 40;

    /// <summary>Ofrecer dejar el texto escrito como está (piezas a medida, etc.).</summary>
    [ObservableProperty] private bool _permiteLibre = true;
    public string FormatoLibre { get; set; } = "Usar «{0}» como pieza a medida";

    private System.Action<ProductoHallado?, string>? _alElegir;
    private DispatcherTimer? _espera;
    private bool _cambiandoTexto;

    public bool HayTexto => Texto.Trim().Length > 0;
    /// <summary>
    /// Depends on Buscando and Resultados, which the generated setters don't track, so
    /// OnBuscandoChanged and the end of Buscar raise it by hand.
    /// </summary>
    public bool SinResultados => HayTexto && !Buscando && Resultados.Count == 0;
    public bool Vacio => !HayTexto && Resultados.Count == 0;
    public bool VerUsarTexto => PermiteLibre && HayTexto;
    public string UsarTextoTxt => string.Format(FormatoLibre, Texto.Trim());

    /// <summary>
    /// For example, 1 row gives "1 producto", 7 give "7 productos", and 40 or more give the capped
    /// hint.
    /// </summary>
    public string Cuenta => Resultados.Count == 0 ? ""
        : Resultados.Count >= Tope ? $"Los primeros {Tope}: escribe más para afinar"
        : $"{Resultados.Count} producto{(Resultados.Count == 1 ? "" : "s")}";

    /// <summary>Filtra una lista YA cargada en memoria (manifiesto, recepcion...):
    /// igual que el buscador de la base, pero sin consultas.</summary>
    private System.Collections.Generic.List<object>? _lista;
    private System.Func<object, string>? _textoDe = o => o.ToString() ?? "";
    private System.Func<object, string>? _codigoDe = _ => "";

    /// <summary>Abre el buscador sobre una lista cargada en memoria.</summary>
    public void AbrirEnLista(string titulo, System.Collections.IEnumerable items,
        System.Func<object, string> texto, System.Func<object, string> codigo,
        string inicial, System.Action<object> alElegir)
    {
        // Nulls are dropped here so the text and code selectors never receive null.
        _lista = items.Cast<object>().Where(x => x != null).ToList();
        _textoDe = texto; _codigoDe = codigo;
        Titulo = titulo; PermiteLibre = false;
        // Adapts the object callback; a null product, or one without Objeto, does nothing.
        _alElegir = (p, _) => { if (p?.Objeto is { } e) alElegir(e); };
        _cambiandoTexto = true; Texto = inicial ?? ""; _cambiandoTexto = false;
        // Raised explicitly because OnTextoChanged doesn't fire when inicial equals the current
        // text, and PermiteLibre just changed.
        foreach (var x in new[] { nameof(HayTexto), nameof(VerUsarTexto), nameof(UsarTextoTxt) })
            OnPropertyChanged(x);
        Buscar();
        Abierto = true;
    }

    private void BuscarEnLista()
    {
        var cmp = CultureInfo.GetCultureInfo("es-CL").CompareInfo;
        // Every word, up to six, must appear in the text or the code, ignoring case and accents:
        // "camion rojo" matches "Camión Rojo 4x4".
        var l = (Texto ?? "").Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
            .Take(6).ToList();
        const CompareOptions c = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
        foreach (var e in _lista!)
        {
            string t = _textoDe!(e), co = _codigoDe!(e);
            if (l.All(w => cmp.IndexOf(t, w, c) >= 0 || cmp.IndexOf(co, w, c) >= 0))
            {
                Resultados.Add(new ProductoHallado { Nombre = t, Codigo = co, Objeto = e });
                // Stops the scan once Tope rows are found, so a long list isn't walked to the end.
                if (Resultados.Count >= Tope) break;
            }
        }
    }

    /// <summary>Abre el buscador. <paramref name="alElegir"/> recibe el producto y,
    /// si no lo había, null con el texto escrito.</summary>
    public void Abrir(string titulo, string inicial,
        System.Action<ProductoHallado?, string> alElegir, bool permiteLibre = true,
        string? formatoLibre = null)
    {
        // Clearing the list sends Buscar to the database instead of the last list opened.
        _lista = null;
        // A null formatoLibre keeps the format from the previous open.
        if (formatoLibre != null) FormatoLibre = formatoLibre;
        Titulo = titulo;
        PermiteLibre = permiteLibre;
        _alElegir = alElegir;
        Texto = inicial ?? "";
        Buscar();
        Abierto = true;
    }

    partial void OnTextoChanged(string value)
    {
        foreach (var p in new[] { nameof(HayTexto), nameof(Vacio), nameof(VerUsarTexto), nameof(UsarTextoTxt) })
            OnPropertyChanged(p);
        _espera?.Stop();
        Buscando = HayTexto;
        // Each keystroke stops the previous timer and starts a new one, so the search runs only
        // after 160 ms without typing. Meanwhile Buscando is true, which hides SinResultados.
        _espera = new DispatcherTimer(TimeSpan.FromMilliseconds(160), DispatcherPriority.Normal,
            (_, _) => { _espera?.Stop(); Buscar(); });
        _espera.Start();
    }

    partial void OnBuscandoChanged(bool value) => OnPropertyChanged(nameof(SinResultados));

    /// <summary>Resalta la fila marcada sin repintar toda la lista.</summary>
    partial void OnIndiceChanged(int value)
    {
        // Only Marcado changes on each row; the collection itself is left alone.
        for (int i = 0; i < Resultados.Count; i++) Resultados[i].Marcado = i == value;
    }

    public void Buscar()
    {
        Resultados.Clear();
        // List mode does the same bookkeeping as the database path below, then returns early.
        if (_lista != null) { BuscarEnLista(); Buscando = false;
            Indice = Resultados.Count > 0 ? 0 : -1;
            foreach (var p in new[] { nameof(SinResultados), nameof(Cuenta), nameof(Vacio) })
                OnPropertyChanged(p);
            return; }
        var palabras = (Texto ?? "").Trim()
            .Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Take(6).ToList();
        // With empty text no query runs; the results stay empty and Indice becomes -1.
        if (palabras.Count > 0) try
        {
            using var c = Db.Open();
            // "tubo 20" becomes "(p.nombre LIKE $w0 OR p.codigo LIKE $w0) AND (… $w1 …)" with $w0
            // = "%tubo%" and $w1 = "%20%"; only indices are interpolated, the words go in as
            // parameters.
            string donde = string.Join(" AND ", palabras.Select((_, i) => $"(p.nombre LIKE $w{i} OR p.codigo LIKE $w{i})"));
            var prms = palabras.Select((w, i) => ($"$w{i}", (object)("%" + w + "%"))).ToList();
            prms.Add(("$exacto", palabras[0]));
            // Rows whose code equals the first word come first, then names starting with it, then
            // alphabetical order. Stock sums every inventory row, or 0 when there are none.
            foreach (var f in Db.Query(c,
                $@"SELECT p.id, p.codigo, p.nombre, IFNULL(u.abreviatura,'') AS unidad,
                                                       (SELECT IFNULL(SUM(stock),0) FROM inventarios i WHERE i.producto_id = p.id) AS stock
                                                  FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id
                                                 WHERE p.activo = 1 AND {donde}
                                                 ORDER BY (p.codigo = $exacto) DESC, (p.nombre LIKE $exacto || '%') DESC, p.nombre LIMIT {Tope}", prms.ToArray()))
            {
                Resultados.Add(new ProductoHallado
                {
                    Id = System.Convert.ToInt64(f["id"]),
                    Codigo = System.Convert.ToString(f["codigo"]) ?? "",
                    Nombre = System.Convert.ToString(f["nombre"]) ?? "",
                    Unidad = System.Convert.ToString(f["unidad"]) ?? "",
                    Stock = System.Convert.ToDouble(f["stock"] ?? 0),
                });
            }
        }
        catch { /* base ausente: queda el "usar este texto" */ }
        // Reached after success or any caught database error; on error the list stays empty and
        // only the free-text option remains.
        Buscando = false;
        Indice = Resultados.Count > 0 ? 0 : -1;
        foreach (var p in new[] { nameof(SinResultados), nameof(Cuenta), nameof(Vacio) })
            OnPropertyChanged(p);
    }

    public void Mover(int paso)
    {
        if (Resultados.Count == 0) return;
        // Clamped to the ends, so Up on the first row stays at 0 and Down on the last row stays
        // there.
        Indice = System.Math.Clamp(Indice + paso, 0, Resultados.Count - 1);
    }

    public void Confirmar()
    {
        // The free text is used only when no row is marked.
        if (Indice >= 0 && Indice < Resultados.Count) Elegir(Resultados[Indice]);
        else if (VerUsarTexto) UsarTexto();
    }

    [RelayCommand]
    public void Elegir(ProductoHallado p)
    {
        if (p == null) return;
        // The callback is captured before Cerrar nulls it. Because closing happens first, a
        // callback that reopens the picker keeps its new callback.
        var al = _alElegir;
        Cerrar();
        al?.Invoke(p, p.Nombre);
    }

    [RelayCommand]
    private void UsarTexto()
    {
        string t = Texto.Trim();
        if (t.Length == 0) return;
        var al = _alElegir;
        Cerrar();
        al?.Invoke(null, t);
    }

    [RelayCommand]
    private void Cerrar()
    {
        // Stopping the timer keeps a pending search from running after close.
        _espera?.Stop();
        Abierto = false;
        _alElegir = null;
    }
}
