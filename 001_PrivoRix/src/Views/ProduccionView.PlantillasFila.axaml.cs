/*
 * Builds six small Avalonia control trees, one per static method of a nested class of
 * ProduccionView. Each method ignores its service-provider argument and returns a fresh control
 * typed as object. The methods share no state, so every call makes new controls. Their bindings
 * name no source here, so they resolve against whatever DataContext the returned control ends up
 * with.
 */
#pragma warning disable
#nullable disable
#nullable disable
namespace PrivoRix.Views
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Data;
    using global::Avalonia.Input;
    using global::Avalonia.Media;
    using global::Avalonia.Media.Imaging;
    using global::Avalonia.Media.Transformation;
    using global::Avalonia.Platform;
    using global::Avalonia.Styling;
    using global::Avalonia.Threading;
    using global::System.ComponentModel;
    using global::Avalonia.Data.Converters;
    using global::Avalonia.Interactivity;
    using global::Avalonia.Controls.ApplicationLifetimes;
    using global::Avalonia.Animation;
    using global::Avalonia.Animation.Easings;
    using global::Avalonia.Layout;
    using global::Avalonia.Markup.Xaml;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    public partial class ProduccionView : UserControl
    {
        private partial class XamlClosure_199
        {
            /// <summary>
            /// Builds a round red trash-icon button. The icon's geometry is looked up from
            /// resources, the command comes from the enclosing view, and Tag carries the row's own
            /// data.
            /// </summary>
            public static object Build_1(IServiceProvider _)
            {
                var __2 = new global::Avalonia.Controls.PathIcon
                {
                    Width = 12,
                    Height = 12,
                };
                // Binding to the resource observable for IconBasurero, rather than assigning the
                // geometry once, lets the icon follow later changes to that resource.
                __2.Bind(global::Avalonia.Controls.PathIcon.DataProperty, __2.GetResourceObservable("IconBasurero"));
                var __1 = new global::Avalonia.Controls.Button
                {
                    Classes =
                    {
                        "icono",
                        "rojo",
                        "quitar-linea"
                    },
                    [!global::Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Data.Binding("DataContext.AlPresionarXComando")
                    {
                        // FindAncestor with AncestorType UserControl stops at the nearest
                        // UserControl above the button. So AlPresionarXComando is read from that
                        // control's DataContext, not from the row item the button is bound under.
                        RelativeSource = new global::Avalonia.Data.RelativeSource(global::Avalonia.Data.RelativeSourceMode.FindAncestor)
                        {
                            AncestorType = typeof(global::Avalonia.Controls.UserControl),
                        },
                    },
                    Padding = new global::Avalonia.Thickness(6,4,6,4),
                    CornerRadius = new global::Avalonia.CornerRadius(16,16,16,16),
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                    [ToolTip.TipProperty] = "Quitar",
                    [!global::Avalonia.Controls.Button.TagProperty] = new global::Avalonia.Data.Binding("."),
                    Content = __2,
                };
                return __1;
            }

            /// <summary>
            /// Lays out Descripcion and AvisoReceta side by side in a horizontal panel. The notice
            /// uses a smaller font, and its brush comes from the TextoAdvertencia resource so it
            /// follows resource changes.
            /// </summary>
            public static object Build_2(IServiceProvider _)
            {
                var __3 = new global::Avalonia.Controls.TextBlock
                {
                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("AvisoReceta"),
                    FontSize = 11,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                };
                __3.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, __3.GetResourceObservable("TextoAdvertencia"));
                var __1 = new global::Avalonia.Controls.StackPanel
                {
                    Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new global::Avalonia.Thickness(6,0,6,0),
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                    Children =
                    {
                        new global::Avalonia.Controls.TextBlock
                        {
                            [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Descripcion"),
                            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                        },
                        __3,
                    },
                };
                return __1;
            }

            /// <summary>
            /// TextBox.Text binds two-way by default in Avalonia, so text typed here is written
            /// back to BusquedaROI on the current item. It is shown right-aligned.
            /// </summary>
            public static object Build_3(IServiceProvider _) => new global::Avalonia.Controls.TextBox
            {
                [!global::Avalonia.Controls.TextBox.TextProperty] = new global::Avalonia.Data.Binding("BusquedaROI"),
                TextAlignment = global::Avalonia.Media.TextAlignment.Right,
                Margin = new global::Avalonia.Thickness(4,2,4,2),
            };

            /// <summary>
            /// Read-only text for DescripcionCodigo, at a fixed 12-point size.
            /// </summary>
            public static object Build_4(IServiceProvider _) => new global::Avalonia.Controls.TextBlock
            {
                [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("DescripcionCodigo"),
                FontSize = 12,
                Padding = new global::Avalonia.Thickness(4,2,4,2),
            };

            /// <summary>
            /// Both the text and its colour come from the item. ColorLetraMiniPlanProd must yield a
            /// value the binding can turn into a brush for Foreground.
            /// </summary>
            public static object Build_5(IServiceProvider _) => new global::Avalonia.Controls.TextBlock
            {
                [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("CodigoCompleto"),
                [!global::Avalonia.Controls.TextBlock.ForegroundProperty] = new global::Avalonia.Data.Binding("ColorLetraMiniPlanProd"),
                FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
                Margin = new global::Avalonia.Thickness(6,0,6,0),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            };

            /// <summary>
            /// Returns an empty panel; any children must be added by whatever consumes it.
            /// </summary>
            public static object Build_6(IServiceProvider _)
            {
                var __1 = new global::Avalonia.Controls.StackPanel();
                // Spacing is set at Template priority rather than as a local value. Plain style
                // setters cannot replace this 8.0, but a local value or a style trigger can. The
                // literal must be a double because SpacingProperty is typed as double.
                __1.SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 8.0, global::Avalonia.Data.BindingPriority.Template);
                return __1;
            }
        }
    }
}
