/*
 * Builds, in code, the visual tree for one invoice row in the invoice tray: a clickable header, an
 * explanatory note and a nested list of lines. Build_9 creates a vertical StackPanel whose first
 * child is a button containing a six-column grid with an expand chevron, date, supplier, amount,
 * folio and status pill. The button's command is taken from the enclosing UserControl's data
 * context. Every other binding reads from the row's own data context. The line list is templated
 * through Build_10, and parentServiceProvider is handed on to it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class BandejaFacturasView : UserControl
{
    private partial class XamlClosure_19
    {
        /// <summary>
        /// Returns the row root as object. parentServiceProvider is used here only to build each
        /// nested line item.
        /// </summary>
        public static object Build_9(IServiceProvider parentServiceProvider)
        {
            var fila = new StackPanel();

            var boton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(6, 4, 6, 4)
            };
            boton.Classes.Add("plano");
            // The row's DataContext is the invoice item, so the command is found by walking up to
            // the nearest UserControl and reading VerDetalleCommand from its DataContext.
            boton.Bind(Button.CommandProperty, new Binding("DataContext.VerDetalleCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // An empty Binding resolves to the current DataContext, so the clicked invoice item
            // itself becomes the command parameter.
            boton.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(boton, "Ver el detalle de esta factura");
            fila.Children.Add(boton);

            // Fixed columns take 18+96+110+92+150 = 466 and five gaps of 8 take 40. The star
            // column for the supplier gets the rest, for example 600 − 466 − 40 = 94 on a 600-wide
            // grid.
            var rejilla = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("18,96,*,110,92,150"),
                ColumnSpacing = 8
            };
            boton.Content = rejilla;

            // Both chevrons share one cell in a Panel, so which icon appears depends only on the
            // Contraida and Expandida flags.
            var chevrones = new Panel { VerticalAlignment = VerticalAlignment.Center };
            rejilla.Children.Add(chevrones);

            var chevronDerecha = new PathIcon { Width = 9, Height = 9, Opacity = 0.7 };
            // The icon geometry comes from a resource observable, so it is resolved from the
            // resources visible to this icon and follows later changes to that resource.
            chevronDerecha.Bind(PathIcon.DataProperty, chevronDerecha.GetResourceObservable("IconChevronDer"));
            chevronDerecha.Bind(Visual.IsVisibleProperty, new Binding("Contraida"));
            chevrones.Children.Add(chevronDerecha);

            var chevronAbajo = new PathIcon { Width = 10, Height = 10, Opacity = 0.7 };
            chevronAbajo.Bind(PathIcon.DataProperty, chevronAbajo.GetResourceObservable("IconChevron"));
            chevronAbajo.Bind(Visual.IsVisibleProperty, new Binding("Expandida"));
            chevrones.Children.Add(chevronAbajo);

            var fecha = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(fecha, 1);
            fecha.Bind(TextBlock.TextProperty, new Binding("FechaTexto"));
            rejilla.Children.Add(fecha);

            var proveedor = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(proveedor, 2);
            proveedor.Bind(TextBlock.TextProperty, new Binding("Proveedor"));
            rejilla.Children.Add(proveedor);

            var monto = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(monto, 3);
            monto.Bind(TextBlock.TextProperty, new Binding("MontoTexto"));
            rejilla.Children.Add(monto);

            var folio = new TextBlock
            {
                FontSize = 11.5,
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(folio, 4);
            folio.Bind(TextBlock.TextProperty, new Binding("FolioTexto"));
            rejilla.Children.Add(folio);

            // The three pills overlap in one Panel and all show EstadoTexto. The EstadoAmbar,
            // EstadoVerde and EstadoAzul flags decide which colour-classed pill is visible.
            var estados = new Panel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Grid.SetColumn(estados, 5);
            rejilla.Children.Add(estados);

            var pillAmbar = new Border();
            pillAmbar.Classes.Add("pill");
            pillAmbar.Classes.Add("ambar");
            pillAmbar.Bind(Visual.IsVisibleProperty, new Binding("EstadoAmbar"));
            var textoAmbar = new TextBlock();
            textoAmbar.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
            pillAmbar.Child = textoAmbar;
            estados.Children.Add(pillAmbar);

            var pillVerde = new Border();
            pillVerde.Classes.Add("pill");
            pillVerde.Classes.Add("verde");
            pillVerde.Bind(Visual.IsVisibleProperty, new Binding("EstadoVerde"));
            var textoVerde = new TextBlock();
            textoVerde.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
            pillVerde.Child = textoVerde;
            estados.Children.Add(pillVerde);

            var pillAzul = new Border();
            pillAzul.Classes.Add("pill");
            pillAzul.Classes.Add("azul");
            pillAzul.Bind(Visual.IsVisibleProperty, new Binding("EstadoAzul"));
            var textoAzul = new TextBlock();
            textoAzul.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
            pillAzul.Child = textoAzul;
            estados.Children.Add(pillAzul);

            // The left margin of 32 equals the button's left padding 6, plus the 18 chevron
            // column, plus the 8 column gap. This aligns the note with the date column.
            var sinDetalle = new TextBlock
            {
                Margin = new Thickness(32, 0, 0, 6),
                FontSize = 11.5,
                Opacity = 0.65,
                TextWrapping = TextWrapping.Wrap,
                Text = "Sin detalle: solo está en el registro del SII (el SII no dice qué se compró). Pídesela al proveedor o espera que llegue a tu casilla."
            };
            sinDetalle.Bind(Visual.IsVisibleProperty, new Binding("SinDetalleVisible"));
            fila.Children.Add(sinDetalle);

            // The template ignores its item and namescope arguments and builds each LineaAvisoVM
            // row through Build_10, which receives the same service provider.
            var lineas = new ItemsControl
            {
                Margin = new Thickness(32, 0, 0, 6),
                ItemTemplate = new FuncDataTemplate<LineaAvisoVM>((_, _) => (Control)Build_10(parentServiceProvider))
            };
            lineas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lineas"));
            // The nested lines follow the same Expandida flag as the down chevron, so they show
            // only while that chevron does.
            lineas.Bind(Visual.IsVisibleProperty, new Binding("Expandida"));
            fila.Children.Add(lineas);

            return fila;
        }
    }
}
