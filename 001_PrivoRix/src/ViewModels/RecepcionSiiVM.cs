/*
 * Provides the editable rows for receiving an SII invoice and the rows of the product suggestion
 * list. SiiLinea wraps one ItemFacturaSii: RefrescarNumeros copies the item's numbers into text,
 * and edits to that text are parsed back into the same Item. After each accepted edit it reruns
 * FacturaSiiParser.ValidarItem and copies the warning out. SiiSugerencia shows one candidate
 * ProductoSii with its match score as a percent band, its stock and its sale price, all formatted
 * for es-CL.
 */
using System;
using System.Globalization;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    // ------------------------------------------------------------------
    // Fila editable de un ítem de la FACTURA SII.
    //   - "Quedarse con el del Sii": Accion = "link",  Producto=eléc. elegido
    //   - "A la cuenta" (genérico) : Accion = "generic", Producto=null
    // Precio/Cantidad se editan como TEXTO y se re-validan.
    // ------------------------------------------------------------------
    public partial class SiiLinea : ObservableObject
    {
        public ItemFacturaSii Item { get; init; } = new();
        public int Indice { get; init; }

        /// <summary>
        /// Setting Producto also raises change notifications for the name, the flags and the
        /// summary that are derived from it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Nombre), nameof(Vinculada),
                                  nameof(EsGenerico), nameof(ResumenTexto))]
        private ProductoSii? _producto;     // eléc. elegido (vincular)

        // "link" | "generic" | "skip"
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Vinculada), nameof(EsGenerico),
                                  nameof(Saltada), nameof(ResumenTexto))]
        private string _accion = "generic";

        [ObservableProperty] private bool _seleccionada;

        [ObservableProperty] private string _cantidadTexto = "";
        [ObservableProperty] private string _precioTexto   = "";

        [ObservableProperty] private bool _hayAviso;
        [ObservableProperty] private string _aviso = "";

        // ── Derivados ──────────────────────────────
        public string Nombre => Producto?.Nombre ?? Item.Descripcion;
        /// <summary>
        /// Accion is compared as an exact string. Any value other than the three leaves all flags
        /// false, and ResumenTexto then shows "Genérico".
        /// </summary>
        public bool   Vinculada => Accion == "link";
        public bool   EsGenerico => Accion == "generic";
        public bool   Saltada => Accion == "skip";
        public string ResumenTexto => Nombre + " — " +
            (Vinculada ? "Vincular" : Saltada ? "Saltar" : "Genérico");

        // Refresca los textos y el estado del aviso tras una revalidación.
        public void RefrescarNumeros()
        {
            var cl = CultureInfo.GetCultureInfo("es-CL");
            // Writing the texts fires the change handlers. When the parsed text equals the stored
            // number, the equality check there returns early, so no revalidation loop starts.
            CantidadTexto = Item.Cantidad.ToString("0.##########", cl);
            PrecioTexto   = Item.Precio.ToString("0.##########", cl);
            HayAviso = Item.HayAviso;
            Aviso    = Item.Aviso;
        }

        private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

        // Al editar, parsear y revalidar.
        partial void OnCantidadTextoChanged(string value)
        {
            // Text that cannot be parsed, or is zero or negative, is ignored. Item keeps its last
            // valid quantity while the field shows what was typed.
            if (!InvComun.LeerNumero(value, out double c) || c <= 0) return;
            if (c == Item.Cantidad) return;
            Item.Cantidad = c;
            Revalidar();
        }
        partial void OnPrecioTextoChanged(string value)
        {
            // Price accepts zero but rejects negatives.
            if (!InvComun.LeerNumero(value, out double p) || p < 0) return;
            if (p == Item.Precio) return;
            Item.Precio = p;
            Revalidar();
        }

        /// <summary>
        /// ValidarItem is expected to set Item.HayAviso and Item.Aviso. Copying them into the
        /// observable properties is what updates the bindings.
        /// </summary>
        private void Revalidar()
        {
            FacturaSiiParser.ValidarItem(Item);
            HayAviso = Item.HayAviso;
            Aviso    = Item.Aviso;
        }
    }

    // ══════════════════════════════════════════════════════════════════
    // Fila de la lista de sugerencias (vincular)
    // ══════════════════════════════════════════════════════════════════
    public class SiiSugerencia
    {
        private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

        public ProductoSii Producto { get; init; } = new();
        public double Puntaje { get; init; }
        /// <summary>
        /// The score is rounded half away from zero: Puntaje 0.125 becomes 12.5, then 13. The three
        /// bands below cover every integer with no overlap.
        /// </summary>
        public int Pct => (int)Math.Round(Puntaje * 100, MidpointRounding.AwayFromZero);

        public string PctTexto => Pct + "%";
        public bool PctAlto  => Pct >= 80;
        public bool PctMedio => Pct >= 50 && Pct < 80;
        public bool PctBajo  => Pct < 50;

        public string StockTexto  => "Stock: "
            + Producto.Stock.ToString("0.##", Cl);
        /// <summary>
        /// The price is rounded to whole units: 1234.5 becomes 1235, then "$1.235" with the es-CL
        /// group separator.
        /// </summary>
        public string PrecioTexto => "$"
            + Math.Round(Producto.PrecioVenta, MidpointRounding.AwayFromZero)
                  .ToString("N0", Cl);
    }
}
