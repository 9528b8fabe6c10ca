/*
 * Holds the row types for two stock grids: a read-only row for items under their minimum and an
 * editable row for replenishment levels. The read-only row turns its stored state into colours,
 * sort keys and display text through computed properties. The editable row compares its trimmed
 * texts with saved baselines after every edit, sets Modificado and calls AlCambiar so the owner
 * can react. After a save, MarcarGuardada must run so the current texts become the new baseline.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using static PrivoRix.ViewModels.InvComun;

namespace PrivoRix.ViewModels
{
    // =====================================================================
    // INFORMES > STOCK > RELEVAMIENTO DE STOCK BAJO Y NIVELES DE REPOSICIÓN
    // =====================================================================

    public class StockBajoRow
    {
        public long Id { get; init; }
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public double Stock { get; init; }
        public double Minimo { get; init; }
        public double Critico { get; init; }
        public double ConsumoMensual { get; init; }
        public long? DiasRestantes { get; init; }
        public double Sugerido { get; init; }
        public double CostoReposicion { get; init; }
        public string Categoria { get; init; } = "";
        public string Estado { get; init; } = "";
        public bool PuedeCompra { get; init; }
        public bool PuedeMov { get; init; }
        public bool PuedeTipo { get; init; }

        /// <summary>
        /// Sort key so the most urgent state comes first: SIN STOCK is 0, CRÍTICO 1 and BAJO 2; any
        /// other text, including an empty Estado, gets 9 and sorts last.
        /// </summary>
        public int EstadoOrden =>
            Estado == "SIN STOCK" ? 0 : Estado == "CRÍTICO" ? 1 : Estado == "BAJO" ? 2 : 9;

        // Colores del badge y de la fila.
        private static readonly IBrush FondoSinStock = Br("#DC3545");
        private static readonly IBrush FondoCritico = Br("#F5C400");
        private static readonly IBrush FondoBajo = Br("#FFC107");
        private static readonly IBrush TextoClaro = Br("#FFFFFF");
        private static readonly IBrush TextoOscuro = Br("#212529");
        /// <summary>
        /// These use the #AARRGGBB form, so the first pair is alpha: #24DC3545 is the badge red at
        /// 36/255 opacity and #1FFFC107 the badge amber at 31/255, giving a faint row tint.
        /// </summary>
        private static readonly IBrush FilaCritica = Br("#24DC3545");
        private static readonly IBrush FilaBaja = Br("#1FFFC107");

        /// <summary>
        /// Each brush is built once into a static field, so every row shares the same immutable
        /// instances.
        /// </summary>
        private static IBrush Br(string hex) => new ImmutableSolidColorBrush(Color.Parse(hex));

        /// <summary>
        /// Any state other than SIN STOCK or CRÍTICO falls to the BAJO colour, not only BAJO
        /// itself.
        /// </summary>
        public IBrush BadgeFondo => Estado == "SIN STOCK" ? FondoSinStock
            : Estado == "CRÍTICO" ? FondoCritico : FondoBajo;
        public IBrush BadgeTexto => Estado == "SIN STOCK" ? TextoClaro : TextoOscuro;
        /// <summary>
        /// Only BAJO gets the amber tint; every other state, SIN STOCK included, uses the red one.
        /// </summary>
        public IBrush FondoFila => Estado == "BAJO" ? FilaBaja : FilaCritica;
        /// <summary>
        /// An empty or whitespace-only code shows as "-"; otherwise the untrimmed value is shown.
        /// </summary>
        public string CodigoTexto => Codigo.Trim().Length == 0 ? "-" : Codigo;
        public string NombreTexto => Nombre.Trim().Length == 0 ? "-" : Nombre;
        public string StockTexto => StockBajoMinimoViewModel.Num(Stock);
        public bool StockEsBajo => Estado == "BAJO";
        public bool StockNoEsBajo => Estado != "BAJO";
        public string MinTexto => StockBajoMinimoViewModel.Num(Minimo);
        public string CritTexto => StockBajoMinimoViewModel.Num(Critico);
        public string ConsumoTexto => ConsumoMensual.ToString("#,##0.#", Cl);
        /// <summary>
        /// Rows with no consumption get 99999, so they sort after any real day count.
        /// </summary>
        public double DiasOrden => DiasRestantes ?? 99999;
        public string DiasTexto => DiasRestantes.HasValue ? $"{DiasRestantes}d" : "sin consumo";
        public bool DiasSinConsumo => !DiasRestantes.HasValue;
        /// <summary>
        /// Day bands: 7 or fewer is red, 8 to 30 amber and over 30 normal, so 7 is red and 30
        /// amber; a null count is in no band and is covered by DiasSinConsumo.
        /// </summary>
        public bool DiasRojo => DiasRestantes.HasValue && DiasRestantes.Value <= 7;
        public bool DiasAmbar => DiasRestantes.HasValue && DiasRestantes.Value > 7 && DiasRestantes.Value <= 30;
        public bool DiasNormal => DiasRestantes.HasValue && DiasRestantes.Value > 30;
        public string SugeridoTexto => StockBajoMinimoViewModel.Num(Sugerido);
        public bool NoPuedeTipo => !PuedeTipo;
        public string CostoRepTexto => "$" + N0(CostoReposicion);
    }

    public partial class NivelesRow : ObservableObject
    {
        public long Id { get; init; }
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public double Stock { get; init; }
        public string StockTexto => StockBajoMinimoViewModel.Num(Stock);
        public string Categoria { get; init; } = "";

        // Los campos de texto revisan si la fila quedó modificada y avisan al padre.
        [ObservableProperty] private string _minimoTexto = "";
        [ObservableProperty] private string _criticoTexto = "";
        [ObservableProperty] private string _maximoTexto = "";
        /// <summary>
        /// The generated setters call these hooks only when the value actually changes, so every
        /// edit to any of the three fields reruns Revisar.
        /// </summary>
        partial void OnMinimoTextoChanged(string value) => Revisar();
        partial void OnCriticoTextoChanged(string value) => Revisar();
        partial void OnMaximoTextoChanged(string value) => Revisar();

        /// <summary>
        /// The extra notification makes the grid re-read FondoFila whenever Modificado flips.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FondoFila))]
        private bool _modificado;

        /// <summary>
        /// Trimmed baselines that Revisar compares against; with the empty defaults, a row whose
        /// texts are also empty counts as unmodified.
        /// </summary>
        internal string MinimoOriginal = "";
        internal string CriticoOriginal = "";
        internal string MaximoOriginal = "";
        internal Action? AlCambiar;

        // Azul translúcido para las filas modificadas.
        private static readonly IBrush FondoModificada = new ImmutableSolidColorBrush(Color.Parse("#2E0D6EFD"));
        /// <summary>
        /// For unmodified rows UnsetValue leaves the background to the grid's own style.
        /// </summary>
        public object FondoFila => Modificado ? FondoModificada : AvaloniaProperty.UnsetValue;

        private void Revisar()
        {
            // Only the current text is trimmed here, so " 5 " against a saved "5" counts as
            // unchanged.
            Modificado = MinimoTexto.Trim() != MinimoOriginal
                      || CriticoTexto.Trim() != CriticoOriginal
                      || MaximoTexto.Trim() != MaximoOriginal;
            // Invoked after every recheck, even when Modificado did not change.
            AlCambiar?.Invoke();
        }

        internal void MarcarGuardada()
        {
            // Storing the trimmed current texts makes Revisar report no change until the next
            // edit; AlCambiar is not called here.
            MinimoOriginal = MinimoTexto.Trim();
            CriticoOriginal = CriticoTexto.Trim();
            MaximoOriginal = MaximoTexto.Trim();
            Modificado = false;
        }

        // Valor para ordenar: lo que no se puede leer como número va al final.
        internal static double Orden(string texto) =>
            LeerNumero(texto, out double n) ? n : double.PositiveInfinity;
    }
}
