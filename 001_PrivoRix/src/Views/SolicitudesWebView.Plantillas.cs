/*
 * Builds three cell templates in code, as control trees whose bindings resolve by property name
 * against whatever DataContext the host gives them. The request-row and last-activity cells bind
 * to SolicitudRow properties, while the empty-message cell binds to SolicitudesWebViewModel, so it
 * needs the view model as its context instead of a row. None of the builders reads its
 * IServiceProvider argument; each returns a fresh control tree per call.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class SolicitudesWebView : UserControl
{
    private partial class Plantillas
    {
        // Fila de la lista lateral: la celda muestra el asunto en negrita,
        // un indicador de respuestas sin leer, la fecha debajo y el estado.
        public static object BuildFilaSolicitud(IServiceProvider serviceProvider)
        {
            // The status pill is built apart from the row so its colour classes can be bound
            // before it is placed last in the stack.
            var estado = new Border
            {
                Classes = { "pill" },
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(nameof(SolicitudRow.EstadoTexto))
                }
            };
            // The two class bindings are complementary, because the "!" path prefix negates the
            // boolean: a pending row gets "verde" and any other row gets "ambar", so exactly one
            // colour class is on at a time.
            estado.BindClass("verde", new Binding(nameof(SolicitudRow.EsPendiente)), null);
            estado.BindClass("ambar", new Binding("!" + nameof(SolicitudRow.EsPendiente)), null);

            return new StackPanel
            {
                Margin = new Thickness(8, 4, 8, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding(nameof(SolicitudRow.Asunto)),
                                FontSize = 12,
                                FontWeight = FontWeight.SemiBold,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            },
                            new Border
                            {
                                Classes = { "pill", "rojo" },
                                [!Visual.IsVisibleProperty] = new Binding(nameof(SolicitudRow.SinLeer)),
                                [ToolTip.TipProperty] = "Respuestas sin leer",
                                Child = new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding(nameof(SolicitudRow.SinLeerTexto))
                                }
                            }
                        }
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding(nameof(SolicitudRow.FechaTexto)),
                        FontSize = 10.5,
                        Opacity = 0.65,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    },
                    estado
                }
            };
        }

        /// <summary>
        /// Shows a row's latest activity text in its own cell.
        /// </summary>
        public static object BuildUltimaActividad(IServiceProvider serviceProvider)
        {
            // Wrapping with MaxHeight caps the cell at a few lines, with an ellipsis where the
            // text is cut; the tooltip binds to the same property, so the full text can still be
            // read when clipped.
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(nameof(SolicitudRow.UltimaActividad)),
                FontSize = 11.5,
                Margin = new Thickness(8, 4, 8, 4),
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 48,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                [!ToolTip.TipProperty] = new Binding(nameof(SolicitudRow.UltimaActividad))
            };
        }

        public static object BuildMensajeVacio(IServiceProvider serviceProvider)
        {
            // Both text blocks overlap in one Panel, but their IsVisible bindings are opposite on
            // AnyVisibles, so only one shows at a time.
            return new Panel
            {
                Margin = new Thickness(8, 0, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        // When AnyVisibles is false this 12pt block shows in the default colour.
                        // When it is true, the 11pt block below shows the same text in the
                        // "TextoAdvertencia" brush; as a dynamic resource, that brush follows
                        // later changes to the resource.
                        [!TextBlock.TextProperty] = new Binding(nameof(SolicitudesWebViewModel.MensajeVacioTexto)),
                        FontSize = 12,
                        [!Visual.IsVisibleProperty] = new Binding("!" + nameof(SolicitudesWebViewModel.AnyVisibles))
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding(nameof(SolicitudesWebViewModel.MensajeVacioTexto)),
                        FontSize = 11,
                        [!Visual.IsVisibleProperty] = new Binding(nameof(SolicitudesWebViewModel.AnyVisibles)),
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextoAdvertencia")
                    }
                }
            };
        }
    }
}
