/*
 * Builds the cells of a client table row, each returned as a fresh control whose bindings carry no
 * source and so resolve against the row item the control receives as its data context. The first
 * method shows a coloured status badge or a muted placeholder, the next three show single bound
 * text values, and the last shows status pills. Every cell takes the row's Opacidad value, so a
 * whole row fades together. The serviceProvider argument is not read by any of these methods.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using PrivoRix.ViewModels;
using System;

namespace PrivoRix.Views;

public partial class ClientesView : UserControl
{
    private partial class XamlClosure_35
    {
        public static object Build_4(IServiceProvider serviceProvider)
        {
            // A plain Panel draws the badge and the placeholder in the same spot, so only the
            // visibility bindings decide which one shows.
            var panel = new Panel
            {
                Margin = new Thickness(4d, 0d, 4d, 0d),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Opacity multiplies down to the children: with Opacidad 0.5 the placeholder's own
            // 0.55 gives an effective 0.275.
            panel.Bind(Visual.OpacityProperty, new Binding("Opacidad"));

            var insignia = new Border();
            panel.Children.Add(insignia);
            insignia.Classes.Add("insignia-estado");
            insignia.Bind(Border.BackgroundProperty, new Binding("ColorFondoEstado"));
            // TieneEstado and its negation below keep the badge and the placeholder mutually
            // exclusive for any value of the flag.
            insignia.Bind(Visual.IsVisibleProperty, new Binding("TieneEstado"));

            var contenido = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d
            };
            insignia.Child = contenido;

            var punto = new Ellipse
            {
                Width = 9d,
                Height = 9d,
                VerticalAlignment = VerticalAlignment.Center,
                StrokeThickness = 0.8
            };
            contenido.Children.Add(punto);
            punto.Bind(Shape.FillProperty, new Binding("ColorDotEstado"));
            // The stroke follows the BotonBordeFuerte resource through an observable, so it
            // updates when the resource changes, such as on a theme switch.
            punto.Bind(Shape.StrokeProperty, punto.GetResourceObservable("BotonBordeFuerte"));

            var textoEstado = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            contenido.Children.Add(textoEstado);
            // Character ellipsis trims long status text instead of letting it widen the badge past
            // the cell.
            textoEstado.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));

            var sinEstado = new TextBlock
            {
                Text = "Sin estado",
                FontSize = 11.5,
                Opacity = 0.55,
                FontStyle = FontStyle.Italic,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(sinEstado);
            // The leading "!" in the path negates the bound boolean.
            sinEstado.Bind(Visual.IsVisibleProperty, new Binding("!TieneEstado"));

            return panel;
        }

        public static object Build_5(IServiceProvider serviceProvider)
        {
            var texto = new TextBlock
            {
                Margin = new Thickness(4d, 0d, 4d, 0d),
                VerticalAlignment = VerticalAlignment.Center
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Credito"));
            texto.Bind(Visual.OpacityProperty, new Binding("Opacidad"));
            return texto;
        }

        public static object Build_6(IServiceProvider serviceProvider)
        {
            // Only this text cell trims with an ellipsis; the other two let their text run to full
            // width.
            var texto = new TextBlock
            {
                Margin = new Thickness(4d, 0d, 4d, 0d),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Credit"));
            texto.Bind(Visual.OpacityProperty, new Binding("Opacidad"));
            return texto;
        }

        public static object Build_7(IServiceProvider serviceProvider)
        {
            var texto = new TextBlock
            {
                Margin = new Thickness(4d, 0d, 4d, 0d),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Menlo,Consolas,monospace")
            };
            texto.Bind(TextBlock.TextProperty, new Binding("DescuentoPct"));
            texto.Bind(Visual.OpacityProperty, new Binding("Opacidad"));
            return texto;
        }

        public static object Build_8(IServiceProvider serviceProvider)
        {
            var panel = new Panel
            {
                Margin = new Thickness(4d, 0d, 4d, 0d),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            // Each pill's visibility is driven by its own flag alone, and the Panel stacks both
            // pills at the left edge.
            var pildoraVigente = new Border();
            panel.Children.Add(pildoraVigente);
            pildoraVigente.Classes.Add("pill");
            pildoraVigente.Bind(Visual.IsVisibleProperty, new Binding("EsVigente"));
            // The background is assigned once from Paleta rather than bound, unlike the text
            // colour, which tracks a resource.
            pildoraVigente.Background = Paleta.FondoVerde;

            var textoVigente = new TextBlock
            {
                Text = "Vigente",
                FontWeight = FontWeight.Bold
            };
            pildoraVigente.Child = textoVigente;
            textoVigente.Bind(TextBlock.ForegroundProperty, textoVigente.GetResourceObservable("TextoExito"));

            var pildoraInactivo = new Border();
            panel.Children.Add(pildoraInactivo);
            pildoraInactivo.Classes.Add("pill");
            pildoraInactivo.Bind(Visual.IsVisibleProperty, new Binding("TieneBajaCred"));
            pildoraInactivo.Background = Paleta.FondoGris;

            // The inactive label sets no resource foreground and is dimmed to 0.7 opacity instead.
            var textoInactivo = new TextBlock
            {
                Text = "Inactivo",
                FontWeight = FontWeight.Bold,
                Opacity = 0.7
            };
            pildoraInactivo.Child = textoInactivo;

            return panel;
        }
    }
}
