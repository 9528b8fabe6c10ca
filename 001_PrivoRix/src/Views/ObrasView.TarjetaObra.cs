using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ObrasView : UserControl
    {
        private partial class XamlClosure_162
        {
            public static object Build_17(IServiceProvider provider)
            {
                var raya = new Border
                {
                    Classes =
                    {
                        "raya",
                    },
                };
                raya.BindClass("ambar", new Binding("ambar"), null);
                raya.BindClass("rojo", new Binding("rojo"), null);

                var estado = new Border
                {
                    Classes =
                    {
                        "pill",
                    },
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Estado.Mensaje"),
                    },
                };
                estado.BindClass("azul", new Binding("azul"), null);
                estado.BindClass("ambar", new Binding("ambar"), null);
                estado.BindClass("rojo", new Binding("rojo"), null);

                var root = new Border
                {
                    ClipToBounds = true,
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(0, 0, 0, 0),
                    Classes =
                    {
                        "card",
                    },
                    Child = new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition(new GridLength(5, GridUnitType.Pixel)),
                            new ColumnDefinition(new GridLength(112, GridUnitType.Pixel)),
                            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                            new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                        },
                        Children =
                        {
                            raya,
                            new StackPanel
                            {
                                Spacing = 2,
                                Margin = new Thickness(12, 10, 0, 10),
                                [Grid.ColumnProperty] = 1,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("Titulo"),
                                        FontWeight = FontWeight.Bold,
                                    },
                                    new TextBlock
                                    {
                                        Classes =
                                        {
                                            "label",
                                        },
                                        FontSize = 11,
                                        [!TextBlock.TextProperty] = new Binding("Subtitulo"),
                                    },
                                },
                            },
                            new StackPanel
                            {
                                Spacing = 6,
                                Margin = new Thickness(10, 10, 10, 10),
                                [Grid.ColumnProperty] = 2,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 6,
                                        Children =
                                        {
                                            estado,
                                            new Border
                                            {
                                                Classes =
                                                {
                                                    "pill",
                                                    "gris",
                                                },
                                                Child = new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("Tipo"),
                                                },
                                            },
                                        },
                                    },
                                    new TextBlock
                                    {
                                        FontSize = 11,
                                        TextWrapping = TextWrapping.Wrap,
                                        [!TextBlock.TextProperty] = new Binding("ResumenBreve"),
                                    },
                                    new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("Fotos"),
                                        [!Visual.IsVisibleProperty] = new Binding("PasadaLista"),
                                        ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_18(provider)),
                                        ItemTemplate = new FuncDataTemplate<FotoMini>((foto, scope) => (Control)Build_19(provider)),
                                    },
                                },
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 4,
                                VerticalAlignment = VerticalAlignment.Top,
                                Margin = new Thickness(0, 8, 10, 0),
                                [Grid.ColumnProperty] = 3,
                                Children =
                                {
                                    new Button
                                    {
                                        Classes =
                                        {
                                            "icono",
                                            "plano",
                                            "nt-editar",
                                        },
                                        [!Control.TagProperty] = new Binding(),
                                        Padding = new Thickness(6, 3, 6, 3),
                                        [ToolTip.TipProperty] = "Corregir",
                                        Content = new PathIcon
                                        {
                                            Width = 12,
                                            Height = 12,
                                            [!PathIcon.DataProperty] = new DynamicResourceExtension("IconEditar"),
                                        },
                                    },
                                    new Button
                                    {
                                        Classes =
                                        {
                                            "icono",
                                            "plano",
                                            "nt-quitar",
                                        },
                                        [!Control.TagProperty] = new Binding(),
                                        Padding = new Thickness(6, 3, 6, 3),
                                        [ToolTip.TipProperty] = "Quitar",
                                        Content = new PathIcon
                                        {
                                            Width = 11,
                                            Height = 11,
                                            [!PathIcon.DataProperty] = new DynamicResourceExtension("IconQuitar"),
                                        },
                                    },
                                },
                            },
                        },
                    },
                };
                return root;
            }
        }
    }
}
