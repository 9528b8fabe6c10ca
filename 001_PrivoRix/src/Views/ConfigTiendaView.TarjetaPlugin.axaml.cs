#pragma warning disable 1591

namespace PrivoRix.Views {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    
    
    /// <summary>
    /// ConfigTiendaView
    /// </summary>
    public partial class ConfigTiendaView : UserControl {

        /// <summary>
        /// Carte du plugin avec ses champs de configuration.
        /// </summary>
        private Control BuildPluginCard() {
            return new Avalonia.Controls.Border {
                Classes = {
                    "card"
                },
                Padding = new Avalonia.Thickness(16, 16, 16, 16),
                Margin = new Avalonia.Thickness(0, 0, 0, 12),
                Child = new Avalonia.Controls.StackPanel {
                    Spacing = 8,
                    Children = {
                        new Avalonia.Controls.TextBlock {
                            Classes = {
                                "section-title"
                            },
                            [!Avalonia.Controls.TextBlock.TextProperty] = new Avalonia.Data.Binding("Plugin.Nombre"),
                        },
                        new Avalonia.Controls.TextBlock {
                            Classes = {
                                "hint"
                            },
                            [!Avalonia.Controls.TextBlock.TextProperty] = new Avalonia.Data.Binding("Plugin.Descripion"),
                            [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("Plugin.Plugin.Descripion"),
                        },
                        new Avalonia.Controls.ItemsControl {
                            [!Avalonia.Controls.ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Campos"),
                            ItemTemplate = this.FindResource("CampoTpl") as IDataTemplate,
                            Margin = new Avalonia.Thickness(0, 4, 0, 0),
                            ItemsPanel = new FuncTemplate<Panel>(BuildWrapPanel),
                        },
                    },
                },
            };
        }

        /// <summary>
        /// Panneau des champs.
        /// </summary>
        private Panel BuildWrapPanel() {
            return new Avalonia.Controls.WrapPanel();
        }

        /// <summary>
        /// Modèle d'affichage d'une liste web.
        /// </summary>
        private IDataTemplate BuildListaWebTemplate() {
            return new FuncDataTemplate<PrivoRix.ViewModels.ListaWeb>((item, scope) => BuildListaWebItem());
        }
    }
}
