/*
 * Builds the label screen in code and binds its tabs, print panel and pallet overlay to
 * data-context properties by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Etiquetas: imprimir etiquetas (con precio y vencimiento) y códigos de barra
/// de productos, de lotes y de pallets. Térmica o carta autoadhesiva.
/// </summary>
public partial class EtiquetasView : UserControl
{
    private TextBox CajaLector;

    /// <summary>
    /// The overlay comes after the main grid so it draws on top, and the name scope lets CajaLector
    /// be found by name.
    /// </summary>
    private void InitializeComponent()
    {
        CajaLector = new TextBox
        {
            Name = "CajaLector",
            [!TextBox.TextProperty] = new Binding("TextoLector"),
            PlaceholderText = "Escanea un código",
            FontSize = 18,
            MinHeight = 44
        };

        var vistaPrevia = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            MinHeight = 140,
            Child = new Image
            {
                [!Image.SourceProperty] = new Binding("Vista"),
                Stretch = Stretch.Uniform,
                MaxHeight = 420,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        vistaPrevia.Bind(Border.BackgroundProperty, vistaPrevia.GetResourceObservable("SuperficieSuave"));

        var lineaLote = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,10,110,10,Auto"),
                Children =
                {
                    new ComboBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("LotesDisponibles"),
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("LotePallet"),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        PlaceholderText = "Lote de producto",
                        ItemTemplate = new FuncDataTemplate<EtqFila>((_, _) => new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Nombre")
                        })
                    },
                    new TextBox
                    {
                        [Grid.ColumnProperty] = 2,
                        [!TextBox.TextProperty] = new Binding("CantidadPallet"),
                        PlaceholderText = "Cantidad",
                        TextAlignment = TextAlignment.Right
                    },
                    new Button
                    {
                        [Grid.ColumnProperty] = 4,
                        Classes = { "verde" },
                        [!Button.CommandProperty] = new Binding("AgregarLineaPalletCommand"),
                        Content = new TextBlock { Text = "Agregar" }
                    }
                }
            }
        };
        lineaLote.Bind(Border.BackgroundProperty, lineaLote.GetResourceObservable("SuperficieSuave"));

        var pestanas = new TabControl
        {
            [!SelectingItemsControl.SelectedIndexProperty] = new Binding("Pestana"),
            Items =
            {
                new TabItem
                {
                    Header = "Productos",
                    Content = new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,*"),
                        Margin = new Thickness(0, 8, 0, 0),
                        Children =
                        {
                            new WrapPanel
                            {
                                Margin = new Thickness(2, 0, 2, 8),
                                Children =
                                {
                                    new TextBox
                                    {
                                        Classes = { "search" },
                                        [!TextBox.TextProperty] = new Binding("Busqueda"),
                                        PlaceholderText = "Buscar por nombre o código",
                                        Width = 280,
                                        Margin = new Thickness(0, 0, 12, 6)
                                    },
                                    new CheckBox
                                    {
                                        [!ToggleButton.IsCheckedProperty] = new Binding("ConPrecio"),
                                        Content = "Con precio",
                                        Margin = new Thickness(0, 0, 12, 6)
                                    },
                                    new CheckBox
                                    {
                                        [!ToggleButton.IsCheckedProperty] = new Binding("PrecioOferta"),
                                        Content = "Precio de oferta si tiene",
                                        Margin = new Thickness(0, 0, 12, 6)
                                    },
                                    new Button
                                    {
                                        [!Button.CommandProperty] = new Binding("UnoDeCadaCommand"),
                                        Margin = new Thickness(0, 0, 8, 6),
                                        Content = new TextBlock { Text = "1 de cada uno de la lista" }
                                    },
                                    new Button
                                    {
                                        [!Button.CommandProperty] = new Binding("LimpiarCopiasCommand"),
                                        Margin = new Thickness(0, 0, 8, 6),
                                        Content = new TextBlock { Text = "Limpiar copias" }
                                    }
                                }
                            },
                            new Border
                            {
                                [Grid.RowProperty] = 1,
                                Classes = { "card" },
                                Padding = new Thickness(4),
                                Child = new DataGrid
                                {
                                    [!DataGrid.ItemsSourceProperty] = new Binding("Productos"),
                                    GridLinesVisibility = DataGridGridLinesVisibility.All,
                                    Background = Brushes.Transparent,
                                    CanUserSortColumns = false,
                                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                    Columns =
                                    {
                                        new DataGridTextColumn
                                        {
                                            Header = "Código",
                                            Binding = new Binding("Codigo"),
                                            IsReadOnly = true,
                                            Width = DataGridLength.Auto,
                                            MinWidth = 130
                                        },
                                        new DataGridTextColumn
                                        {
                                            Header = "Producto",
                                            Binding = new Binding("Nombre"),
                                            IsReadOnly = true,
                                            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                                            MinWidth = 220
                                        },
                                        new DataGridTextColumn
                                        {
                                            Header = "Precio",
                                            Binding = new Binding("Detalle"),
                                            IsReadOnly = true,
                                            Width = DataGridLength.Auto,
                                            MinWidth = 140
                                        },
                                        new DataGridTextColumn
                                        {
                                            Header = "Barras",
                                            Binding = new Binding("Simbologia"),
                                            IsReadOnly = true,
                                            Width = DataGridLength.Auto,
                                            MinWidth = 85
                                        },
                                        new DataGridTemplateColumn
                                        {
                                            Header = "Copias",
                                            Width = DataGridLength.Auto,
                                            MinWidth = 90,
                                            CellTemplate = new FuncDataTemplate<EtqFila>((_, _) => new TextBox
                                            {
                                                [!TextBox.TextProperty] = new Binding("CopiasTxt"),
                                                TextAlignment = TextAlignment.Right
                                            })
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                new TabItem
                {
                    Header = "Lotes",
                    Content = new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,*"),
                        Margin = new Thickness(0, 8, 0, 0),
                        Children =
                        {
                            new TextBlock
                            {
                                Classes = { "hint" },
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(2, 0, 2, 8),
                                Text = "Los lotes de los últimos 4 meses (se registran al recibir insumos o al terminar una orden). El código del lote va en el código de barras: escanearlo lo identifica al recibir, al usarlo y al despachar."
                            },
                            new Border
                            {
                                [Grid.RowProperty] = 1,
                                Classes = { "card" },
                                Padding = new Thickness(4),
                                Child = new Panel
                                {
                                    Children =
                                    {
                                        new DataGrid
                                        {
                                            [!DataGrid.ItemsSourceProperty] = new Binding("Lotes"),
                                            GridLinesVisibility = DataGridGridLinesVisibility.All,
                                            Background = Brushes.Transparent,
                                            CanUserSortColumns = false,
                                            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                            Columns =
                                            {
                                                new DataGridTextColumn
                                                {
                                                    Header = "Lote",
                                                    Binding = new Binding("Codigo"),
                                                    IsReadOnly = true,
                                                    Width = DataGridLength.Auto,
                                                    MinWidth = 120
                                                },
                                                new DataGridTextColumn
                                                {
                                                    Header = "Producto",
                                                    Binding = new Binding("Nombre"),
                                                    IsReadOnly = true,
                                                    Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                                                    MinWidth = 200
                                                },
                                                new DataGridTemplateColumn
                                                {
                                                    Header = "Detalle",
                                                    Width = DataGridLength.Auto,
                                                    MinWidth = 240,
                                                    CellTemplate = new FuncDataTemplate<EtqFila>((_, _) => new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = new Binding("Detalle")
                                                    })
                                                },
                                                new DataGridTemplateColumn
                                                {
                                                    Header = "Copias",
                                                    Width = DataGridLength.Auto,
                                                    MinWidth = 90,
                                                    CellTemplate = new FuncDataTemplate<EtqFila>((_, _) => new TextBox
                                                    {
                                                        [!TextBox.TextProperty] = new Binding("CopiasTxt"),
                                                        TextAlignment = TextAlignment.Right
                                                    })
                                                }
                                            }
                                        },
                                        new TextBlock
                                        {
                                            Text = "Aún no hay lotes registrados.",
                                            [!Visual.IsVisibleProperty] = new Binding("SinLotes"),
                                            Classes = { "label" },
                                            HorizontalAlignment = HorizontalAlignment.Center,
                                            VerticalAlignment = VerticalAlignment.Center
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                new TabItem
                {
                    Header = "Pallets",
                    Content = new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,*"),
                        Margin = new Thickness(0, 8, 0, 0),
                        Children =
                        {
                            new WrapPanel
                            {
                                Margin = new Thickness(2, 0, 2, 8),
                                Children =
                                {
                                    new Button
                                    {
                                        Classes = { "verde" },
                                        [!Button.CommandProperty] = new Binding("AbrirArmarPalletCommand"),
                                        Margin = new Thickness(0, 0, 8, 6),
                                        Content = new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 7,
                                            Children =
                                            {
                                                new PathIcon
                                                {
                                                    Classes = { "btn-icon" },
                                                    Data = Application.Current?.FindResource("IconAgregar") as Geometry
                                                },
                                                new TextBlock { Text = "Armar pallet" }
                                            }
                                        }
                                    },
                                    new Button
                                    {
                                        Classes = { "azul" },
                                        [!Button.CommandProperty] = new Binding("DespacharPalletCommand"),
                                        Margin = new Thickness(0, 0, 8, 6),
                                        Content = new TextBlock { Text = "Despachar" }
                                    },
                                    new Button
                                    {
                                        [!Button.CommandProperty] = new Binding("RecibirPalletCommand"),
                                        Margin = new Thickness(0, 0, 8, 6),
                                        Content = new TextBlock { Text = "Recibir" }
                                    },
                                    new Button
                                    {
                                        Classes = { "rojo" },
                                        [!Button.CommandProperty] = new Binding("AnularPalletCommand"),
                                        Margin = new Thickness(0, 0, 16, 6),
                                        Content = new TextBlock { Text = "Anular" }
                                    },
                                    new CheckBox
                                    {
                                        [!ToggleButton.IsCheckedProperty] = new Binding("VerTodosPallets"),
                                        Content = "Ver también recibidos y anulados",
                                        Margin = new Thickness(0, 0, 0, 6)
                                    }
                                }
                            },
                            new Border
                            {
                                [Grid.RowProperty] = 1,
                                Classes = { "card" },
                                Padding = new Thickness(4),
                                Child = new Panel
                                {
                                    Children =
                                    {
                                        new DataGrid
                                        {
                                            [!DataGrid.ItemsSourceProperty] = new Binding("Pallets"),
                                            [!DataGrid.SelectedItemProperty] = new Binding("PalletSeleccionado"),
                                            IsReadOnly = true,
                                            GridLinesVisibility = DataGridGridLinesVisibility.All,
                                            Background = Brushes.Transparent,
                                            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                            Columns =
                                            {
                                                new DataGridTextColumn
                                                {
                                                    Header = "Pallet",
                                                    Binding = new Binding("Codigo"),
                                                    Width = DataGridLength.Auto,
                                                    MinWidth = 130
                                                },
                                                new DataGridTextColumn
                                                {
                                                    Header = "Armado",
                                                    Binding = new Binding("Fecha"),
                                                    Width = DataGridLength.Auto,
                                                    MinWidth = 120
                                                },
                                                new DataGridTextColumn
                                                {
                                                    Header = "Para",
                                                    Binding = new Binding("Destino"),
                                                    Width = DataGridLength.Auto,
                                                    MinWidth = 160
                                                },
                                                new DataGridTextColumn
                                                {
                                                    Header = "Contenido",
                                                    Binding = new Binding("Contenido"),
                                                    Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                                                    MinWidth = 220
                                                },
                                                new DataGridTemplateColumn
                                                {
                                                    Header = "Estado",
                                                    Width = DataGridLength.Auto,
                                                    MinWidth = 170,
                                                    CellTemplate = new FuncDataTemplate<PalletFila>((_, _) => new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = new Binding("Estado")
                                                    })
                                                }
                                            }
                                        },
                                        new TextBlock
                                        {
                                            Text = "Aún no hay pallets. «Armar pallet» junta lotes en un pallet con su etiqueta.",
                                            [!Visual.IsVisibleProperty] = new Binding("SinPallets"),
                                            Classes = { "label" },
                                            HorizontalAlignment = HorizontalAlignment.Center,
                                            VerticalAlignment = VerticalAlignment.Center
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                new TabItem
                {
                    Header = "Lector",
                    Content = new StackPanel
                    {
                        Spacing = 12,
                        Margin = new Thickness(0, 12, 0, 0),
                        MaxWidth = 760,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Children =
                        {
                            new TextBlock
                            {
                                Classes = { "hint" },
                                TextWrapping = TextWrapping.Wrap,
                                Text = "Escanea con la pistola (o escribe y presiona Enter) el código de un pallet, un lote, un producto o una orden (OP-123): Gescom dice qué es, dónde está y si está retenido o vencido. Un pallet se despacha o recibe desde aquí."
                            },
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,10,Auto"),
                                Children =
                                {
                                    CajaLector,
                                    new Button
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Classes = { "verde" },
                                        [!Button.CommandProperty] = new Binding("BuscarLectorCommand"),
                                        MinHeight = 44,
                                        Content = new TextBlock { Text = "Buscar" }
                                    }
                                }
                            },
                            new Border
                            {
                                Classes = { "card" },
                                Padding = new Thickness(16),
                                [!Visual.IsVisibleProperty] = new Binding("ResultadoLector") { Converter = ObjectConverters.IsNotNull },
                                Child = new StackPanel
                                {
                                    Spacing = 6,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("ResultadoLector.Titulo") { FallbackValue = "" },
                                            FontSize = 18,
                                            FontWeight = FontWeight.Bold,
                                            [!TextBlock.ForegroundProperty] = new Binding("ColorResultado"),
                                            TextWrapping = TextWrapping.Wrap
                                        },
                                        new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("ResultadoLector.Lineas") { FallbackValue = null },
                                            ItemTemplate = new FuncDataTemplate<string>((linea, _) => new TextBlock { Text = linea })
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 8,
                                            [!Visual.IsVisibleProperty] = new Binding("LectorEsPallet"),
                                            Margin = new Thickness(0, 6, 0, 0),
                                            Children =
                                            {
                                                new Button
                                                {
                                                    Classes = { "azul" },
                                                    [!Button.CommandProperty] = new Binding("DespacharLeidoCommand"),
                                                    Content = new TextBlock { Text = "Despachar este pallet" }
                                                },
                                                new Button
                                                {
                                                    Classes = { "verde" },
                                                    [!Button.CommandProperty] = new Binding("RecibirLeidoCommand"),
                                                    Content = new TextBlock { Text = "Recibir este pallet" }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };

        var impresion = new Border
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "card" },
            Padding = new Thickness(14),
            [!Visual.IsVisibleProperty] = new Binding("!EsPestanaLector"),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Classes = { "section-title" }, Text = "Imprimir" },
                    new StackPanel
                    {
                        Spacing = 4,
                        [!Visual.IsVisibleProperty] = new Binding("MostrarDisenos"),
                        Children =
                        {
                            new TextBlock { Classes = { "label" }, Text = "Diseño (los tuyos se crean en «Diseñador de etiquetas»)" },
                            new ComboBox
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("Disenos"),
                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("DisenoSeleccionado"),
                                HorizontalAlignment = HorizontalAlignment.Stretch
                            }
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 4,
                        [!Visual.IsVisibleProperty] = new Binding("MostrarFormatos"),
                        Children =
                        {
                            new TextBlock { Classes = { "label" }, Text = "Formato" },
                            new ComboBox
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("Formatos"),
                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("FormatoSeleccionado"),
                                DisplayMemberBinding = new Binding("Nombre"),
                                HorizontalAlignment = HorizontalAlignment.Stretch
                            }
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 4,
                        [!Visual.IsVisibleProperty] = new Binding("MostrarImpresoras"),
                        Children =
                        {
                            new TextBlock { Classes = { "label" }, Text = "Impresora de etiquetas (de este equipo)" },
                            new ComboBox
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("Impresoras"),
                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("ImpresoraSeleccionada"),
                                HorizontalAlignment = HorizontalAlignment.Stretch
                            }
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 4,
                        [!Visual.IsVisibleProperty] = new Binding("MostrarCopiasPallet"),
                        Children =
                        {
                            new TextBlock { Classes = { "label" }, Text = "Copias de la etiqueta del pallet" },
                            new NumericUpDown
                            {
                                [!NumericUpDown.ValueProperty] = new Binding("CopiasPallet"),
                                Minimum = 1,
                                Maximum = 10,
                                FormatString = "0"
                            }
                        }
                    },
                    vistaPrevia,
                    new TextBlock
                    {
                        Classes = { "hint" },
                        [!TextBlock.TextProperty] = new Binding("Resumen"),
                        TextWrapping = TextWrapping.Wrap
                    },
                    new Button
                    {
                        Classes = { "verde" },
                        [!Button.CommandProperty] = new Binding("ImprimirCommand"),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        Content = new TextBlock { [!TextBlock.TextProperty] = new Binding("TextoImprimir") }
                    }
                }
            }
        };

        var principal = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(18),
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 9,
                    Margin = new Thickness(2, 0, 2, 10),
                    Children =
                    {
                        new PathIcon
                        {
                            Data = Application.Current?.FindResource("IconEtiquetas") as Geometry,
                            Classes = { "title-icon" }
                        },
                        new StackPanel
                        {
                            Spacing = 2,
                            Children =
                            {
                                new TextBlock { Classes = { "page-title" }, Text = "Etiquetas y código de barras" },
                                new TextBlock
                                {
                                    Classes = { "label" },
                                    TextWrapping = TextWrapping.Wrap,
                                    Text = "Etiquetas de productos con su precio, de lotes con su vencimiento y de pallets, en la impresora térmica de etiquetas o en hojas carta autoadhesivas. El lector reconoce cualquier código."
                                }
                            }
                        }
                    }
                },
                new Grid
                {
                    [Grid.RowProperty] = 1,
                    ColumnDefinitions = new ColumnDefinitions("*,14,360"),
                    Children = { pestanas, impresion }
                },
                new AvisoLinea
                {
                    [!AvisoLinea.TextoProperty] = new Binding("Mensaje") { Mode = BindingMode.TwoWay },
                    [!AvisoLinea.EsErrorProperty] = new Binding("MensajeEsError"),
                    [Grid.RowProperty] = 2,
                    Margin = new Thickness(2, 8, 2, 0),
                    FontSize = 12
                }
            }
        };

        var armarPallet = new Panel
        {
            [!Visual.IsVisibleProperty] = new Binding("ArmandoPallet"),
            Children =
            {
                new Border { Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)) },
                new Border
                {
                    Classes = { "card", "elevated" },
                    Width = 720,
                    Padding = new Thickness(20),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Classes = { "section-title" },
                                        Text = "Armar pallet",
                                        VerticalAlignment = VerticalAlignment.Center
                                    },
                                    new Button
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Classes = { "plano" },
                                        [!Button.CommandProperty] = new Binding("CancelarArmadoCommand"),
                                        Content = new TextBlock { Text = "✕", FontSize = 15 }
                                    }
                                }
                            },
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,10,*"),
                                Children =
                                {
                                    new StackPanel
                                    {
                                        Spacing = 4,
                                        Children =
                                        {
                                            new TextBlock { Classes = { "label" }, Text = "Cliente" },
                                            new ComboBox
                                            {
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("Clientes"),
                                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("ClientePallet"),
                                                DisplayMemberBinding = new Binding("Nombre"),
                                                HorizontalAlignment = HorizontalAlignment.Stretch
                                            }
                                        }
                                    },
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Spacing = 4,
                                        Children =
                                        {
                                            new TextBlock { Classes = { "label" }, Text = "O destino" },
                                            new TextBox
                                            {
                                                [!TextBox.TextProperty] = new Binding("DestinoPallet"),
                                                PlaceholderText = "Bodega central, sucursal Temuco…"
                                            }
                                        }
                                    }
                                }
                            },
                            lineaLote,
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("LineasPallet"),
                                ItemTemplate = new FuncDataTemplate<PalletLinea>((_, _) => new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("Texto")
                                })
                            },
                            new StackPanel
                            {
                                Spacing = 4,
                                Children =
                                {
                                    new TextBlock { Classes = { "label" }, Text = "Observación" },
                                    new TextBox { [!TextBox.TextProperty] = new Binding("ObservacionPallet") }
                                }
                            },
                            new AvisoLinea
                            {
                                [!AvisoLinea.TextoProperty] = new Binding("ErrorPallet") { Mode = BindingMode.TwoWay },
                                EsError = true,
                                FontWeight = FontWeight.SemiBold
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Children =
                                {
                                    new Button
                                    {
                                        [!Button.CommandProperty] = new Binding("CancelarArmadoCommand"),
                                        Content = new TextBlock { Text = "Cancelar" }
                                    },
                                    new Button
                                    {
                                        Classes = { "verde" },
                                        [!Button.CommandProperty] = new Binding("ConfirmarPalletCommand"),
                                        Content = new TextBlock { Text = "Armar pallet" }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };

        Content = new Panel
        {
            Children = { principal, armarPallet }
        };

        var nombres = new NameScope();
        nombres.Register("CajaLector", CajaLector);
        NameScope.SetNameScope(this, nombres);
        nombres.Complete();
    }
}
