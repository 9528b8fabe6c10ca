/*
 * Supplies a shared items-panel template whose panels are virtualizing stack panels, which realize
 * containers only for items in view.
 */
#pragma warning disable 219, 419
namespace PrivoRix.Views
{
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Templates;
    using global::System;

    public partial class RentabilidadOtView :global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Static, so every view shares one template; each Build call runs the factory below and
        /// returns a new panel.
        /// </summary>
        private static readonly ITemplate<Panel> VirtualizingItemsPanel =
            new FuncTemplate<Panel>(BuildVirtualizingItemsPanel);

        private static Panel BuildVirtualizingItemsPanel()
        {
            return new global::Avalonia.Controls.VirtualizingStackPanel();
        }
    }
}
