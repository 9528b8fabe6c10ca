/*
 * Builds one chat-style entry as a vertical stack of sender name, message bubble and time stamp,
 * with every piece bound by name to properties of the current data context. The name and the
 * bubble each come in two variants: an accent pair shown by Show and a success/surface pair shown
 * by ShowIzq. The item's values therefore pick the look, and if both flags are true both variants
 * render. The alignment of the stack and of each child follows AlignDer.
 */
namespace PrivoRix.Views {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using System;
    
    
    /// <summary>
    /// TareasView
    /// </summary>
    public partial class TareasView : UserControl
    {
        private partial class XamlClosure_268
        {
            
            /// <summary>
            /// Each call creates a fresh tree, so every item gets its own controls and bindings,
            /// and the finished panel is returned without a parent.
            /// </summary>
            public static object Build_11(System.IServiceProvider ctx)
            {
                StackPanel stackPanel = new StackPanel();
                // BeginInit and EndInit bracket the setup, and the panel's own EndInit comes only
                // after every child has closed its own.
                stackPanel.BeginInit();
                stackPanel.Bind(Layoutable.HorizontalAlignmentProperty, new Binding("AlignDer"));
                stackPanel.Margin = new Thickness(0D, 0D, 0D, 8D);
                // The 290 cap bounds the width, so the wrapping message text below breaks into
                // lines inside it instead of widening the bubble.
                stackPanel.MaxWidth = 290D;

                // Sender name, accent colour
                TextBlock clienteAcento = new TextBlock();
                clienteAcento.BeginInit();
                stackPanel.Children.Add(clienteAcento);
                clienteAcento.Bind(TextBlock.TextProperty, new Binding("Cliente"));
                clienteAcento.FontSize = 10.5D;
                clienteAcento.FontWeight = FontWeight.Bold;
                clienteAcento.Bind(Layoutable.HorizontalAlignmentProperty, new Binding("AlignDer"));
                clienteAcento.Margin = new Thickness(0D, 0D, 0D, 2D);
                // GetResourceObservable keeps the foreground tied to the resource Acento, so a
                // later change to that resource recolours the text without rebuilding the tree.
                clienteAcento.Bind(TextBlock.ForegroundProperty, clienteAcento.GetResourceObservable("Acento"));
                // Visibility follows Show, and an invisible element takes no layout space, so only
                // the shown variants add to the stack's height.
                clienteAcento.Bind(Visual.IsVisibleProperty, new Binding("Show"));
                clienteAcento.EndInit();

                // Sender name, success colour
                TextBlock clienteExito = new TextBlock();
                clienteExito.BeginInit();
                stackPanel.Children.Add(clienteExito);
                clienteExito.Bind(TextBlock.TextProperty, new Binding("Cliente"));
                clienteExito.FontSize = 10.5D;
                clienteExito.FontWeight = FontWeight.Bold;
                clienteExito.Bind(Layoutable.HorizontalAlignmentProperty, new Binding("AlignDer"));
                clienteExito.Margin = new Thickness(0D, 0D, 0D, 2D);
                clienteExito.Bind(TextBlock.ForegroundProperty, clienteExito.GetResourceObservable("TextoExito"));
                clienteExito.Bind(Visual.IsVisibleProperty, new Binding("ShowIzq"));
                clienteExito.EndInit();

                // Message bubble, soft accent background
                Border burbujaAcento = new Border();
                burbujaAcento.BeginInit();
                stackPanel.Children.Add(burbujaAcento);
                // The burbuja class lets any style selector that targets that class apply shared
                // bubble styling on top of the background set here.
                burbujaAcento.Classes.Add("burbuja");
                burbujaAcento.Bind(Border.BackgroundProperty, burbujaAcento.GetResourceObservable("AcentoSuave"));
                burbujaAcento.Bind(Layoutable.HorizontalAlignmentProperty, new Binding("AlignDer"));
                burbujaAcento.Bind(Visual.IsVisibleProperty, new Binding("Show"));
                {
                    TextBlock mensajeAcento = new TextBlock();
                    mensajeAcento.BeginInit();
                    // The text block is attached as the border's child before its bindings are
                    // set, the same order used for the stack's children.
                    burbujaAcento.Child = mensajeAcento;
                    mensajeAcento.Bind(TextBlock.TextProperty, new Binding("Mensaje"));
                    mensajeAcento.TextWrapping = TextWrapping.Wrap;
                    mensajeAcento.FontSize = 12D;
                    mensajeAcento.EndInit();
                }
                burbujaAcento.EndInit();

                // Message bubble, soft surface background
                Border burbujaSuperficie = new Border();
                burbujaSuperficie.BeginInit();
                stackPanel.Children.Add(burbujaSuperficie);
                burbujaSuperficie.Classes.Add("burbuja");
                burbujaSuperficie.Bind(Border.BackgroundProperty, burbujaSuperficie.GetResourceObservable("SuperficieSuave"));
                burbujaSuperficie.Bind(Layoutable.HorizontalAlignmentProperty, new Binding("AlignDer"));
                burbujaSuperficie.Bind(Visual.IsVisibleProperty, new Binding("ShowIzq"));
                {
                    TextBlock mensajeSuperficie = new TextBlock();
                    mensajeSuperficie.BeginInit();
                    burbujaSuperficie.Child = mensajeSuperficie;
                    mensajeSuperficie.Bind(TextBlock.TextProperty, new Binding("Mensaje"));
                    mensajeSuperficie.TextWrapping = TextWrapping.Wrap;
                    mensajeSuperficie.FontSize = 12D;
                    mensajeSuperficie.EndInit();
                }
                burbujaSuperficie.EndInit();

                // Time stamp
                TextBlock hora = new TextBlock();
                hora.BeginInit();
                stackPanel.Children.Add(hora);
                // Time is displayed exactly as bound, with no string formatting applied in this
                // method.
                hora.Bind(TextBlock.TextProperty, new Binding("Time"));
                hora.FontSize = 10D;
                // An opacity of 0.55 dims the stamp relative to the full-opacity name and message
                // text.
                hora.Opacity = 0.55D;
                hora.Margin = new Thickness(0D, 2D, 0D, 0D);
                hora.Bind(Layoutable.HorizontalAlignmentProperty, new Binding("AlignDer"));
                hora.EndInit();

                stackPanel.EndInit();
                // The panel is returned typed as object, and attaching it to a parent is left to
                // the caller.
                return stackPanel;
            }
        }
    }
}
