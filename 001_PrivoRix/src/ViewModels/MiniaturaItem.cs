using System;
using System.Globalization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

// Ítem de la galería de miniaturas de la sala de venta: un producto por tarjeta.
// Stock es observable: al cambiar, la tarjeta refresca sus textos de stock.
public partial class MiniaturaItem : ObservableObject
{
    public long Id { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public double Precio { get; init; }
    public double PrecioNormal { get; init; }
    public long? Plu { get; init; }
    public bool ManejaInventario { get; init; }

    [ObservableProperty]
    private double _stock;

    [ObservableProperty]
    private Bitmap? _imagen;

    // Marca de agua de la foto, “” si no hay foto o sin marca.
    public string MarcaFoto { get; init; } = "";

    // XAML: placeholder hasta que llegue el bitmap. Notifica en cada cambio de Imagen.
    public bool TieneImagen => Imagen is not null;

    // Oferta = hay precio normal y es mayor que el de hoy → tarjeta marcada.
    public bool EnOferta => Precio < PrecioNormal;
    /// <summary>
    /// es-CL groups thousands with a dot, so a price of 12345.6 rounds to 12346 and shows as
    /// "$12.346".
    /// </summary>
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
    public string PrecioTexto => "$" + Math.Round(Precio).ToString("N0", Cl);

    // Precio "rápido" del post-it: signo pesos y espacio (PrecioTexto queda para la línea de detalle).
    public string PrecioRapido => "$ " + Math.Round(Precio).ToString("N0", Cl);

    // Precio de oferta solo con números, sin signo: en el post-it va su propio
    // badge, separado del badge del precio normal (para que se lean independientes).
    public string OfertaNumero => Math.Round(Precio).ToString("N0", Cl);

    // La línea "antes" de la tarjeta: mismas cifras sin la palabra "antes".
    public string PrecioAntesNumero => Math.Round(PrecioNormal).ToString("N0", Cl);

    // Stock del detalle ("Stock: 12").
    public string StockTexto => "Stock: " + Stock.ToString("0.##");

    // Insignia compacta de stock del post-it ("12", "1.5", "-1"): entero sin decimales,
    // si no con uno; siempre con InvariantCulture.
    public string StockInsignia
    {
        get
        {
            // Whole values, including negatives, print with no decimals (12 → "12", -1 → "-1");
            // anything else prints with one decimal (1.5 → "1.5").
            return Stock % 1 == 0
                ? Stock.ToString("0", CultureInfo.InvariantCulture)
                : Stock.ToString("0.0", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Zero or negative stock counts as not OK.
    /// </summary>
    public bool StockOk => Stock > 0;

    /// <summary>
    /// The derived stock texts are plain getters, so they must be raised here or their bindings
    /// keep showing the old stock.
    /// </summary>
    partial void OnStockChanged(double value)
    {
        OnPropertyChanged(nameof(StockTexto));
        OnPropertyChanged(nameof(StockInsignia));
        OnPropertyChanged(nameof(StockOk));
    }

    /// <summary>
    /// TieneImagen is computed, so without this the placeholder would not hide when the bitmap
    /// arrives.
    /// </summary>
    partial void OnImagenChanged(Bitmap? value) => OnPropertyChanged(nameof(TieneImagen));
}
