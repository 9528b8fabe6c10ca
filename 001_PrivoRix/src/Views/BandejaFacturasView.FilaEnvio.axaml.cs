#pragma warning disable 1591

namespace PrivoRix.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    
    
    /// <summary>
    /// BandejaFacturasView
    /// </summary>
    public partial class BandejaFacturasView : global::Avalonia.Controls.UserControl {
        
        private partial class XamlClosure_19 {
            
            public static object Build_10(global::System.IServiceProvider param) {
                Grid grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions {
                        new ColumnDefinition(1, GridUnitType.Star),
                        new ColumnDefinition(0, GridUnitType.Auto)
                    },
                    ColumnSpacing = 10,
                    Margin = new Thickness(0, 1, 0, 1)
                };

                StackPanel textos = new StackPanel();
                grid.Children.Add(textos);

                TextBlock textoFactura = new TextBlock {
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap
                };
                textoFactura.Bind(TextBlock.TextProperty, new Binding("TextoFactura"));
                textos.Children.Add(textoFactura);

                TextBlock infoLinea = new TextBlock {
                    FontSize = 11,
                    Opacity = 0.6
                };
                infoLinea.Bind(TextBlock.TextProperty, new Binding("InfoLinea"));
                infoLinea.Bind(Visual.IsVisibleProperty, new Binding("IsLinea"));
                textos.Children.Add(infoLinea);

                TextBlock subTotal = new TextBlock {
                    FontSize = 11.5,
                    Opacity = 0.8,
                    VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetColumn(subTotal, 1);
                subTotal.Bind(TextBlock.TextProperty, new Binding("SubTotalMostrar"));
                grid.Children.Add(subTotal);

                return grid;
            }
            
            public static object Build_11(global::System.IServiceProvider param) {
                Button boton = new Button {
                    Padding = new Thickness(6, 6, 6, 6),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                boton.Classes.Add("quitar");
                ToolTip.SetTip(boton, "Ver sus facturas");
                boton.Bind(Button.CommandProperty, new Binding("DataContext.VerCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                boton.Bind(Button.CommandParameterProperty, new Binding());

                Panel panel = new Panel();
                boton.Content = panel;

                PathIcon chevronDer = new PathIcon {
                    Width = 10,
                    Height = 10
                };
                chevronDer.Bind(PathIcon.DataProperty, chevronDer.GetResourceObservable("IconChevronDer"));
                chevronDer.Bind(Visual.IsVisibleProperty, new Binding("HayFactura"));
                panel.Children.Add(chevronDer);

                PathIcon chevron = new PathIcon {
                    Width = 11,
                    Height = 11
                };
                chevron.Bind(PathIcon.DataProperty, chevron.GetResourceObservable("IconChevron"));
                chevron.Bind(Visual.IsVisibleProperty, new Binding("HayLineas"));
                panel.Children.Add(chevron);

                return boton;
            }
            
            public static object Build_12(global::System.IServiceProvider param) {
                StackPanel botones = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                Button botonWhatsapp = new Button {
                    Padding = new Thickness(6, 6, 6, 6)
                };
                botonWhatsapp.Classes.Add("quitar");
                botonWhatsapp.Classes.Add("pedir");
                ToolTip.SetTip(botonWhatsapp, "Avisar por WhatsApp");
                botonWhatsapp.Bind(Button.CommandProperty, new Binding("DataContext.PedirWhatsappCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                botonWhatsapp.Bind(Button.CommandParameterProperty, new Binding());
                PathIcon iconoWhatsapp = new PathIcon {
                    Width = 15,
                    Height = 15,
                    Foreground = global::PrivoRix.ViewModels.Paleta.WhatsApp
                };
                iconoWhatsapp.Bind(PathIcon.DataProperty, iconoWhatsapp.GetResourceObservable("IconWhatsAppPlano"));
                botonWhatsapp.Content = iconoWhatsapp;
                botones.Children.Add(botonWhatsapp);

                Button botonCorreo = new Button {
                    Padding = new Thickness(6, 6, 6, 6)
                };
                botonCorreo.Classes.Add("quitar");
                botonCorreo.Classes.Add("pedir");
                ToolTip.SetTip(botonCorreo, "Avisar por correo");
                botonCorreo.Bind(Button.CommandProperty, new Binding("DataContext.PedirCorreoCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                botonCorreo.Bind(Button.CommandParameterProperty, new Binding());
                PathIcon iconoCorreo = new PathIcon {
                    Width = 15,
                    Height = 15,
                    Foreground = global::PrivoRix.ViewModels.Paleta.Correo
                };
                iconoCorreo.Bind(PathIcon.DataProperty, iconoCorreo.GetResourceObservable("IconSobrePlano"));
                botonCorreo.Content = iconoCorreo;
                botones.Children.Add(botonCorreo);

                return botones;
            }
        }
    }
}

#pragma warning restore 1591
