using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>Formato del reporte de factibilidad: plata con "$ " delante,
    /// redondeada a entero, y números con separador de miles de la cultura común.</summary>
    internal static class FxFmt
    {
        private static readonly System.Globalization.CultureInfo Cl = InvComun.Cl;
        /// <summary>
        /// Halves round upward for negatives too. For example, -2.5 becomes -2, unlike AwayFromZero
        /// used for PctCostTxt.
        /// </summary>
        public static double Redondear(double n) => Math.Floor(n + 0.5);
        public static string Plata(double n) =>
            "$ " + Redondear(n).ToString("#,##0", Cl);
        public static string Num(double n, int d = 1) =>
            n.ToString(d > 0 ? "#,##0." + new string('#', d) : "#,##0", Cl);
        public static string Fecha(string? iso)
        {
            if (string.IsNullOrEmpty(iso)) return "—";
            // Only the dash-separated parts are reversed. Input that isn't yyyy-MM-dd comes out
            // reordered but not validated.
            return string.Join("-", iso.Split('-').Reverse()); // yyyy-MM-dd → dd-MM-yyyy
        }
        public static double Leer(string? t)
        { double d; return InvComun.LeerNumero(t, out d) ? d : 0; }
    }

    /// <summary>Slot del mini gráfico de barras.</summary>
    public class FxBarra
    {
        public double Alto { get; init; }
        public string Etiqueta { get; init; } = "";
        public string Tip { get; init; } = "";
        public bool SinCosto { get; init; }
    }

    /// <summary>Mini-tabla Compras/Clientes.</summary>
    public class FxMini
    {
        public string Texto { get; init; } = "";
        public string Valor { get; init; } = "";
    }

    /// <summary>Fila del cuadro "vs el período anterior".</summary>
    public class FxVsFila
    {
        public string Etiqueta { get; init; } = "";
        public string Real { get; init; } = "";
        public string Escenario { get; init; } = "";
    }

    /// <summary>Fila del autocomplete Producto.</summary>
    public class FxSugerencia
    {
        public string Nombre { get; init; } = "";
        public string Resto { get; init; } = "";
        public long Id { get; init; }
        public bool Local { get; init; }
        public ReporteFactibilidadService.ItemCatalogo? Cat { get; init; }
    }

    /// <summary>Fila del reporte: plana (display) + los calculados que la VISTA
    /// muestra en la card expandida.</summary>
    public partial class FxFila : ObservableObject
    {
        [ObservableProperty] private bool _abierto;
        [ObservableProperty] private bool _detalleListo;
        [ObservableProperty] private bool _haySerie;
        [ObservableProperty] private bool _hayCompras;
        [ObservableProperty] private bool _hayClientes;
        [ObservableProperty] private string _verdK = "";
        [ObservableProperty] private string _verdTxt = "";
        [ObservableProperty] private string _verdTip = "";
        [ObservableProperty] private string _detalleError = "";
        public ReporteFactibilidadService.FilaDato D { get; }
        public ObservableCollection<FxBarra> Barras { get; } = new();
        public ObservableCollection<FxMini> Compras { get; } = new();
        public ObservableCollection<FxMini> Clientes { get; } = new();
        [ObservableProperty] private string _notaSinCompras = "";
        public double IngNeto { get; }        // ingresos sin IVA del período
        public double PctCost { get; }        // % cost. real del período
        public double Contrib { get; }        // $ que cubren gastos (sin IVA)
        public double? MHist { get; }         // margen real del período
        public double? MAct { get; }          // margen actual (precio / costo hoy)
        public double? MPct { get; }          // margen evaluado (hist si PctCost ≥ 40%, si no actual)
        public string MOrigen { get; }        // "hist" | "actual" | null
        public double UdsMes { get; }         // unidades/mes (display)
        public int Dias { get; }              // días desde la última venta
        public string Tend { get; }           // sube | baja | igual | ""
        public double PrecioPromNeto { get; } // Ingreso sin IVA ÷ Unidades
        public double ValorStockNeto { get; } // Stock × Costo sin IVA

        public FxFila(ReporteFactibilidadService.FilaDato r, int meses, DateTime hoy, double ivaDiv)
        {
            D = r;
            // ivaDiv is the divisor that removes VAT (for example 1.21). It must not be zero, or
            // every net amount becomes infinite or NaN.
            IngNeto = r.Ing / ivaDiv;
            // The costed share is measured against all of the product's revenue, so uncosted sales
            // lower it. Example: Ing 1000, IngC 500 gives 50%, which also turns on PctCostAviso.
            PctCost = r.Ing > 0 ? r.IngC / r.Ing * 100 : 0;   // sobre lo TOTAL del producto
            Contrib = (r.IngC - r.CostC) / ivaDiv;            // C/P sobre lo TOTAL del producto
            MHist = r.IngC > 0 ? (r.IngC - r.CostC) / r.IngC * 100 : null;
            MAct = r.Pv > 0 && r.Costo > 0 ? (r.Pv - r.Costo) / r.Pv * 100 : null;
            // The historical margin is used only when at least 40% of revenue has a cost.
            // Otherwise the margin from today's price and cost is used. If neither exists, MPct
            // and MOrigen stay null and the card shows "s/costo".
            if (PctCost >= 40 && MHist != null) { MPct = MHist; MOrigen = "hist"; }
            else if (MAct != null) { MPct = MAct; MOrigen = "actual"; }
            // meses must be nonzero. Units are spread over the whole report span, not over the
            // months that had sales.
            UdsMes = r.Uds / meses;
            // 9999 marks "no sale or unparseable date". HaceTxt treats it as no text, so any real
            // gap must stay below it.
            Dias = r.Ult != null && DateTime.TryParseExact(r.Ult, "yyyy-MM-dd",
                       System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var ultD)
                ? (int)Math.Round((hoy - ultD).TotalDays) : 9999;
            // Units split by period half: mitad is the first half (total minus second half) and
            // segunda is the second half, Uds2. Example: Uds 20, Uds2 12 gives mitad 8, ratio 1.5,
            // so "sube".
            var mitad = r.Uds - r.Uds2;
            var segunda = r.Uds2;
            Tend = "";
            // Below 6 units the trend stays empty because the halves are too small to compare. A
            // first half of zero or less counts as "sube", which also keeps the ratio from
            // dividing by zero.
            if (r.Uds >= 6)
                Tend = mitad <= 0 ? "sube" : (segunda / mitad >= 1.25 ? "sube" : (segunda / mitad <= 0.75 ? "baja" : "igual"));
            // Precio y stock con CANTIDAD → sin IVA.
            PrecioPromNeto = r.Uds > 0 ? IngNeto / r.Uds : 0;
            ValorStockNeto = r.Stock > 0 && r.Costo > 0 ? r.Stock * r.Costo / ivaDiv : 0;
        }

        public string Nombre => D.Nombre;
        public string Sub => D.Codigo + " · " + D.Categoria + (D.Activo ? "" : " · inactivo");
        public bool Inactivo => !D.Activo;
        public string UdsTxt => FxFmt.Num(D.Uds, 1);
        public string UdsMesTxt => FxFmt.Num(UdsMes, 1);
        public string IngTxt => FxFmt.Plata(IngNeto);
        public bool SinMargen => MPct == null;
        public string MargenTxt => MPct != null ? FxFmt.Num(MPct.Value, 1) + "%" : "s/costo";
        public bool EsActual => MOrigen == "actual";
        /// <summary>C/P en $: sin IVA, sobre lo TOTAL del producto.</summary>
        public string ContribTxt => MPct != null ? FxFmt.Plata(Contrib) : "—";
        public string PctCostTxt => Math.Round(PctCost, MidpointRounding.AwayFromZero).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        public bool PctCostAviso => PctCost < 60 && PctCost > 0;
        public string StockTxt => FxFmt.Num(D.Stock, 1);
        public bool HayValorStock => ValorStockNeto > 0;
        public string ValorStockTxt => FxFmt.Plata(ValorStockNeto);
        public string UltTxt => FxFmt.Fecha(D.Ult);
        public string HaceTxt => Dias < 9999 ? $"hace {Dias} d" : "";
        public bool TendSube => Tend == "sube";
        public bool TendBaja => Tend == "baja";
        public bool TendIgual => Tend == "igual";
        /// <summary>
        /// HayDetalleError is computed, so it needs its own notification whenever the error text
        /// changes.
        /// </summary>
        partial void OnDetalleErrorChanged(string value) => OnPropertyChanged(nameof(HayDetalleError));
        public bool HayDetalleError => DetalleError.Length > 0;
    }
}
