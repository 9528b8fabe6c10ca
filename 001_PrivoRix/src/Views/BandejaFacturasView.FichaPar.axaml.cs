/*
 * Builds in code the card for one pair in the invoice tray: a 5-pixel colour strip beside a
 * five-row grid holding the name, status and action buttons, the source line, value pills, the
 * read lines and a single-approve button. The method sets no values itself; every text, colour and
 * visibility is a binding resolved against the DataContext the card receives, so the view model
 * decides what each control shows or hides. The buttons and the outer border bind Tag with an
 * empty path, which puts the bound item itself on the control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class BandejaFacturasView : UserControl
{
    // ------------------------------------------------------------------
    // Ficha de un PAR en la bandeja: franja de color + datos leídos
    // ------------------------------------------------------------------
    private Control ConstruirBarraPar()
    {
        // ───── Fila 0: nombre, estado y acciones ─────
        var panelInferior = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            Margin = new Thickness(11, 9, 6, 10),
            RowSpacing = 3
        };
        // The attached column is set before the outer grid exists; it takes effect once this panel
        // joins that grid, placing it in the star column next to the strip in column 0.
        Grid.SetColumn(panelInferior, 1);

        // Sits in the star column and trims with an ellipsis, so a long name gives up width
        // instead of pushing the status and buttons in the two Auto columns off the card.
        var txtNombre = new TextBlock
        {
            [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("NombreFacturaVisible"),
            FontSize = 13.5, FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        panelInferior.Children.Add(txtNombre);

        var txtEstado = new TextBlock
        {
            [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("EstadoVisiblePar"),
            FontSize = 13.5,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            Margin = new Thickness(8, 0, 2, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        // Column 1 is Auto, so the status takes exactly its text width, plus the 8/2 side margins,
        // between the name and the buttons.
        Grid.SetColumn(txtEstado, 1);
        panelInferior.Children.Add(txtEstado);

        // The empty-path Tag binding carries the whole item rather than one property; the "!Done"
        // path negates the boolean, so this button shows only while Done is false.
        var btnQuitarIA = new Button
        {
            Classes = { "quitar" },
            [!Button.TagProperty] = new global::Avalonia.Data.Binding(),
            Content = new PathIcon { Data = (Avalonia.Media.Geometry)this.FindResource("IconQuitar")!, Width = 10, Height = 10 },
            [!Button.IsVisibleProperty] = new global::Avalonia.Data.Binding("!Done")
        };
        ToolTip.SetTip(btnQuitarIA, "No va al inventario (queda en Facturas)");
        // This button, the approval button and the replace button all use row 0, column 2, so they
        // share one cell; which of them appears depends on Done, PendienteVisto and
        // MostrarReemplazar.
        Grid.SetRow(btnQuitarIA, 0);
        Grid.SetColumn(btnQuitarIA, 2);
        panelInferior.Children.Add(btnQuitarIA);

        // ───── Botón VISTO BUENO ─────
        var btnVb = new Button
        {
            Classes = { "quitar", "visar" },
            [!Button.TagProperty] = new global::Avalonia.Data.Binding(),
            Content = new PathIcon
            {
                Data = (Avalonia.Media.Geometry)this.FindResource("IconOk")!,
                Width = 14, Height = 14,
                Foreground = Paleta.Verde
            },
            [!Button.IsVisibleProperty] = new global::Avalonia.Data.Binding("PendienteVisto")
        };
        // Unlike the first button, this icon's colour is fixed to Paleta.Verde, not bound.
        ToolTip.SetTip(btnVb, "Dar el visto bueno a lo que leyó la IA");
        Grid.SetRow(btnVb, 0);
        Grid.SetColumn(btnVb, 2);
        panelInferior.Children.Add(btnVb);

        // This is the only row-0 button whose icon colour (ColorSobre) and tooltip
        // (TooltipQuitarVb) come from bindings, so both follow the view model as its state
        // changes.
        var btnReemplazarVb = new Button
        {
            Classes = { "quitar", "pedir" },
            [!Button.TagProperty] = new global::Avalonia.Data.Binding(),
            Content = new PathIcon { Data = (Avalonia.Media.Geometry)this.FindResource("IconSobre")!, Width = 14, Height = 14,
                [!PathIcon.ForegroundProperty] = new global::Avalonia.Data.Binding("ColorSobre") },
            [!Button.IsVisibleProperty] = new global::Avalonia.Data.Binding("MostrarReemplazar"),
            [!ToolTip.TipProperty]     = new global::Avalonia.Data.Binding("TooltipQuitarVb")
        };
        Grid.SetRow(btnReemplazarVb, 0);
        Grid.SetColumn(btnReemplazarVb, 2);
        panelInferior.Children.Add(btnReemplazarVb);

        // ───── Fila 1: quién la informó ─────
        var filaInforma = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
            Opacity = 0.72,
            Children =
            {
                new TextBlock { [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("EtiquetaInforma"), FontSize = 12 },
                new TextBlock { Text = "·", FontSize = 12 },
                new TextBlock { [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("OrigenInforma"), FontSize = 12 }
            }
        };
        // Spanning all three columns lets the source line use the full card width instead of only
        // the name column.
        Grid.SetRow(filaInforma, 1); Grid.SetColumnSpan(filaInforma, 3);
        panelInferior.Children.Add(filaInforma);

        // ───── Fila 2: pastillas ─────
        var pillFecha = new Border
        {
            Classes = { "pill", "gris" },
            Margin = new Thickness(0, 0, 6, 0),
            [!Border.IsVisibleProperty] = new global::Avalonia.Data.Binding("TieneFecha"),
            Child = new TextBlock { [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("FechaVisible") }
        };

        // Each pill hides through its own Tiene… flag, so missing data leaves no empty badge
        // behind.
        var pillNit = new Border
        {
            Classes = { "pill", "azul" },
            Margin = new Thickness(0, 0, 6, 0),
            [!Border.IsVisibleProperty] = new global::Avalonia.Data.Binding("TieneNit"),
            Child = new TextBlock { [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("NitVisible") }
        };

        var pillTotal = new Border
        {
            Classes = { "pill", "ambar" },
            Margin = new Thickness(0, 0, 6, 0),
            [!Border.IsVisibleProperty] = new global::Avalonia.Data.Binding("TieneTotal"),
            Child = new TextBlock { [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("TotalVisible") }
        };

        // Shown while Done is true; it displays the same TotalVisible text as the amber total
        // pill, but with the blue class.
        var pillIngresada = new Border
        {
            Classes = { "pill", "azul" },
            Margin = new Thickness(0, 0, 6, 0),
            [!Border.IsVisibleProperty] = new global::Avalonia.Data.Binding("Done"),
            Child = new TextBlock { [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("TotalVisible") }
        };

        var pillCorreo = new Border
        {
            Classes = { "pill", "ambar" },
            Margin = new Thickness(0, 0, 6, 0),
            [!Border.IsVisibleProperty] = new global::Avalonia.Data.Binding("PillCorreoVisible"),
            Child = new TextBlock { [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("PillCorreo") }
        };

        // A WrapPanel lets the pills move to a new line when the card is narrow; pills whose
        // IsVisible is false take no space, so the visible ones close up.
        var waPanelInferior = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        waPanelInferior.Children.Add(pillFecha);
        waPanelInferior.Children.Add(pillNit);
        waPanelInferior.Children.Add(pillTotal);
        waPanelInferior.Children.Add(pillIngresada);
        waPanelInferior.Children.Add(pillCorreo);
        Grid.SetRow(waPanelInferior, 2); Grid.SetColumnSpan(waPanelInferior, 3);
        panelInferior.Children.Add(waPanelInferior);

        // ───── Fila 3: Detalle (líneas leídas) ─────
        var detalle = new Border
        {
            Classes = { "detalle" },
            [!Border.IsVisibleProperty] = new global::Avalonia.Data.Binding("TieneDetalle"),
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new ItemsControl
                    {
                        // ItemsSource follows the pair's Lineas; the template ignores both its
                        // arguments and builds a new StackPanel for each line, whose bindings then
                        // resolve against that LineaBandejaVM.
                        [!ItemsControl.ItemsSourceProperty] = new global::Avalonia.Data.Binding("Lineas"),
                        ItemTemplate = new FuncDataTemplate<LineaBandejaVM>((_, _) => new StackPanel
                        {
                            Children =
                            {
                                new TextBlock
                                {
                                    // All three blocks in a row bind the line's Texto; the first
                                    // (smaller, dimmed) and the third (indented by 8) appear only
                                    // when TieneReferencia is true.
                                    FontSize = 11.5, Opacity = 0.65,
                                    Margin=new Thickness(0, 2, 0, 0),
                                    [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Texto"),
                    [!IsVisibleProperty] = new global::Avalonia.Data.Binding("TieneReferencia")
                                },
                                new TextBlock
                                {
                                    Margin = new Thickness(0, 2, 0, 0),
                                    [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Texto")
                                },
                                new TextBlock
                                {
                                    Margin = new Thickness(8, 2, 0, 0),
                                    [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Texto"),
                    [!IsVisibleProperty] = new global::Avalonia.Data.Binding("TieneReferencia")
                                },
                            }
                        })
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Acumulado"),
                        FontSize = 11.5,
                        Opacity = 0.65,
                        Margin = new Thickness(0, 2, 0, 0),
                        [!IsVisibleProperty] = new global::Avalonia.Data.Binding("TieneLineas")
                    }
                }
            }
        };
        // The Acumulado text lies outside the item template, so it binds to the pair, not to a
        // line; the whole border is hidden when TieneDetalle is false, whatever TieneLineas says.
        Grid.SetRow(detalle, 3); Grid.SetColumnSpan(detalle, 3);
        panelInferior.Children.Add(detalle);

        // ───── Botón "Aprobar ESTA sola" ─────
        var btnVistoUna = new Button
        {
            Classes = { "verde", "aprobar-una" },
            [!Button.TagProperty] = new global::Avalonia.Data.Binding(),
            [!Button.IsVisibleProperty] = new global::Avalonia.Data.Binding("MostrarAprobarUna"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 6, 4, 0),
            Content = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new PathIcon { Data = (Avalonia.Media.Geometry)this.FindResource("IconOk")!, Width = 12, Height = 12 },
                    new TextBlock { Text = "Aprobar esta", FontSize = 12.5, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                }
            }
        };
        ToolTip.SetTip(btnVistoUna, "Ingresar solo esta factura al inventario");
        // Row 4 spans all columns, and HorizontalAlignment Stretch makes the button as wide as the
        // card, less its 4-pixel right margin.
        Grid.SetRow(btnVistoUna, 4); Grid.SetColumnSpan(btnVistoUna, 3);
        panelInferior.Children.Add(btnVistoUna);

        // The outer grid's "5,*" columns give a fixed 5-pixel strip, whose Background is bound to
        // ColorFicha, and put the content panel in the rest.
        var ficha = new Border
        {
            Classes = { "ficha" },
            [!Border.TagProperty] = new global::Avalonia.Data.Binding(),
            [!ToolTip.TipProperty] = new global::Avalonia.Data.Binding("TooltipFicha"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("5,*"),
                Children =
                {
                    new Border { [!Border.BackgroundProperty] = new global::Avalonia.Data.Binding("ColorFicha") },
                    panelInferior
                }
            }
        };
        // The returned tree is not attached anywhere; its bindings have no source until the card
        // is given a DataContext.
        return ficha;
    }
}
