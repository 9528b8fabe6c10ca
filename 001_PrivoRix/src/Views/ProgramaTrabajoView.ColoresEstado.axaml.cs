/*
 * Maps a program state string to solid brushes for a row's status dot and a card's background and
 * border, with any unmatched state falling back to a neutral brush. Pedido, Servido and Cerrado
 * share one green dot, but on cards only Pedido gets its own tint.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ProgramaTrabajoView : UserControl
    {
        // Renderer row: color of the program state dot.
        static IBrush DotBrush(string state) => state switch
        {
            ProgramaTrabajoViewModel.StateNecesidades => PgBrush("#9C6CD4"),
            ProgramaTrabajoViewModel.StatePresupuestado => PgBrush("#4A8BE0"),
            ProgramaTrabajoViewModel.StatePedido => PgBrush("#3E8E52"),
            ProgramaTrabajoViewModel.StateServido => PgBrush("#3E8E52"),
            ProgramaTrabajoViewModel.StateCerrado => PgBrush("#3E8E52"),
            _ => PgBrush("#8A836F") // Planning
        };

        // Renderer card: tinted background + border per state.
        static IBrush CardBg(string state) => state switch
        {
            ProgramaTrabajoViewModel.StateNecesidades => PgBrush("#2A1F3A"),
            ProgramaTrabajoViewModel.StatePresupuestado => PgBrush("#1B2A3E"),
            ProgramaTrabajoViewModel.StatePedido => PgBrush("#1B3024"),
            _ => PgBrush("#26231C")
        };
        /// <summary>
        /// Pairs with CardBg and covers the same three states; Servido, Cerrado and any other state
        /// share the default border.
        /// </summary>
        static IBrush CardBorder(string state) => state switch
        {
            ProgramaTrabajoViewModel.StateNecesidades => PgBrush("#5E3E8A"),
            ProgramaTrabajoViewModel.StatePresupuestado => PgBrush("#36587E"),
            ProgramaTrabajoViewModel.StatePedido => PgBrush("#33593D"),
            _ => PgBrush("#3A362A")
        };

        /// <summary>
        /// Parses a "#RRGGBB" literal and builds a new brush on every call, so each lookup returns
        /// a separate instance.
        /// </summary>
        static IBrush PgBrush(string hex) => new SolidColorBrush(Color.Parse(hex));
    }
}
