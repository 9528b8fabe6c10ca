/*
 * Builds, in code, the visual tree of one home-screen widget card and returns its root panel.
 * Build_38 creates every control and sets its layout values. Data comes in through compiled
 * bindings made by Enlace, and theme values come from resources through Recurso. The stacked root
 * panel holds, in drawing order, a content host, the card itself, a highlight overlay and an edit
 * overlay with a toolbar. The color flyout builds its items panel and item controls later, through
 * Build_39 and Build_40, which receive the same service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class InicioView : UserControl
    {
        private partial class XamlClosure_126
        {
            /// <summary>
            /// Returns the root Panel. A Panel gives every child the full area, and a later child
            /// draws above an earlier one, so the order of the Children.Add calls decides what
            /// covers what. The edit toolbar is added last and so draws on top of everything else.
            /// </summary>
            public static object Build_38(IServiceProvider servicios)
            {
                var widget = new Panel();
                widget.Classes.Add("widget");
                // The "widget-nuevo" class and the card's visibility at the card border use the
                // same binding path, so both follow one source property.
                widget.BindClass("widget-nuevo", Enlace(XamlIlHelpers.cpcv()), null);
                widget.Bind(Visual.OpacityProperty, Enlace(XamlIlHelpers.cpcx()));

                // Added before the card, so when the card is shown it draws over this content.
                var contenido = new ContentControl();
                widget.Children.Add(contenido);
                contenido.Bind(ContentControl.ContentProperty, Enlace(XamlIlHelpers.cpcz()));

                var tarjeta = new Border();
                widget.Children.Add(tarjeta);
                tarjeta.Classes.Add("card");
                tarjeta.Padding = new Thickness(14, 12, 14, 12);
                tarjeta.Bind(Visual.IsVisibleProperty, Enlace(XamlIlHelpers.cpcv()));

                // DockPanel docks its children in the order they were added, and the last child
                // fills whatever space is left. Here the header takes the top, the hint takes the
                // bottom, the error line goes under the header, and detalle gets the rest. Moving
                // detalle earlier in the list would stop it from filling.
                var cuerpo = new DockPanel();
                tarjeta.Child = cuerpo;

                var cabecera = new Grid();
                cuerpo.Children.Add(cabecera);
                DockPanel.SetDock(cabecera, Dock.Top);
                // The title's star column gets whatever width the icon and the combo box leave. A
                // long title is cut with an ellipsis and does not push the combo box away.
                cabecera.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
                cabecera.Margin = new Thickness(0, 0, 0, 10);

                // No column is set, so the icon sits in column 0.
                var icono = new PathIcon();
                cabecera.Children.Add(icono);
                icono.Bind(PathIcon.DataProperty, Enlace(XamlIlHelpers.cosv()));
                icono.Width = 15;
                icono.Height = 15;
                icono.Margin = new Thickness(0, 0, 8, 0);
                icono.Opacity = 0.75;
                icono.VerticalAlignment = VerticalAlignment.Center;

                var titulo = new TextBlock();
                cabecera.Children.Add(titulo);
                Grid.SetColumn(titulo, 1);
                titulo.Bind(TextBlock.TextProperty, Enlace(XamlIlHelpers.cpdb()));
                titulo.FontSize = 13.5;
                titulo.FontWeight = FontWeight.SemiBold;
                titulo.VerticalAlignment = VerticalAlignment.Center;
                titulo.TextTrimming = TextTrimming.CharacterEllipsis;

                // The Auto column takes the combo box's own width, but MinWidth and MaxWidth keep
                // it between 130 and 230.
                var contenedores = new ComboBox();
                cabecera.Children.Add(contenedores);
                Grid.SetColumn(contenedores, 2);
                contenedores.Bind(ItemsControl.ItemsSourceProperty, Enlace(XamlIlHelpers.cpde()));
                contenedores.Bind(SelectingItemsControl.SelectedItemProperty, Enlace(XamlIlHelpers.cpdh()));
                contenedores.Bind(Visual.IsVisibleProperty, Enlace(XamlIlHelpers.cpdj()));
                contenedores.MinWidth = 130;
                contenedores.MaxWidth = 230;
                contenedores.FontSize = 12;
                contenedores.Padding = new Thickness(8, 3, 8, 3);
                contenedores.MinHeight = 28;
                contenedores.Margin = new Thickness(8, 0, 0, 0);

                var pie = new TextBlock();
                cuerpo.Children.Add(pie);
                DockPanel.SetDock(pie, Dock.Bottom);
                pie.Classes.Add("label");
                pie.FontSize = 10;
                pie.Opacity = 0.55;
                pie.Text = "Toca para ver el detalle";
                pie.Margin = new Thickness(0, 8, 0, 0);

                var aviso = new AvisoLinea();
                cuerpo.Children.Add(aviso);
                DockPanel.SetDock(aviso, Dock.Top);
                // The binding is two-way, so a change the control makes to Texto is written back
                // to the bound source.
                var enlaceAviso = Enlace(XamlIlHelpers.cpdm());
                enlaceAviso.Mode = BindingMode.TwoWay;
                aviso.Bind(AvisoLinea.TextoProperty, enlaceAviso);
                aviso.EsError = true;
                aviso.FontSize = 11.5;

                // This is the last DockPanel child, so it fills the space between the error line
                // and the hint.
                var detalle = new ContentControl();
                cuerpo.Children.Add(detalle);
                detalle.Bind(ContentControl.ContentProperty, Enlace(XamlIlHelpers.cpdo()));

                // Hit testing is turned off so that pointer input passes through the highlight to
                // the card under it.
                var resaltado = new Border();
                widget.Children.Add(resaltado);
                resaltado.IsHitTestVisible = false;
                resaltado.Bind(Visual.IsVisibleProperty, Enlace(XamlIlHelpers.cpdq()));
                resaltado.Bind(Border.BackgroundProperty, Enlace(XamlIlHelpers.cpds()));
                resaltado.Bind(Border.BorderBrushProperty, Enlace(XamlIlHelpers.cpdu()));
                resaltado.BorderThickness = new Thickness(1.5, 1.5, 1.5, 1.5);
                resaltado.CornerRadius = new CornerRadius(10, 10, 10, 10);

                var edicion = new Border();
                widget.Children.Add(edicion);
                edicion.Classes.Add("edicion");
                // A two-step path: the second property is read from the object the first one
                // returns. Each step listens for change notifications on its own object.
                edicion.Bind(Visual.IsVisibleProperty, Enlace(XamlIlHelpers.cork(), XamlIlHelpers.cpcj()));
                // A binding with no path binds Tag to the data context itself. The width, height
                // and remove buttons below do the same, so each one carries the widget's item.
                edicion.Bind(Control.TagProperty, Enlace());

                var barra = new StackPanel();
                edicion.Child = barra;
                barra.Orientation = Orientation.Horizontal;
                barra.Spacing = 5;
                barra.HorizontalAlignment = HorizontalAlignment.Right;
                barra.VerticalAlignment = VerticalAlignment.Top;
                barra.Margin = new Thickness(8, 8, 8, 8);

                var mover = new Border();
                barra.Children.Add(mover);
                // The value is bound to the resource, not read once, so it updates when the
                // resource changes.
                Recurso(mover, Border.BackgroundProperty, "Seleccion");
                mover.CornerRadius = new CornerRadius(7, 7, 7, 7);
                mover.Padding = new Thickness(7, 4, 7, 4);
                mover.VerticalAlignment = VerticalAlignment.Center;
                ToolTip.SetTip(mover, "Arrastra para ordenar");

                var iconoMover = new PathIcon();
                mover.Child = iconoMover;
                Recurso(iconoMover, PathIcon.DataProperty, "IconMover");
                iconoMover.Width = 13;
                iconoMover.Height = 13;
                Recurso(iconoMover, TemplatedControl.ForegroundProperty, "SeleccionTexto");

                var botonColor = new Button();
                barra.Children.Add(botonColor);
                botonColor.Classes.Add("mini-btn");
                ToolTip.SetTip(botonColor, "Color del widget");

                var menuColor = new Flyout();
                menuColor.Placement = PlacementMode.BottomEdgeAlignedRight;

                var panelColor = new StackPanel();
                menuColor.Content = panelColor;
                panelColor.Spacing = 8;
                panelColor.Width = 200;

                var etiquetaColor = new TextBlock();
                panelColor.Children.Add(etiquetaColor);
                etiquetaColor.Classes.Add("label");
                etiquetaColor.Text = "Color suave del widget";

                var colores = new ItemsControl();
                panelColor.Children.Add(colores);
                colores.Bind(ItemsControl.ItemsSourceProperty, Enlace(XamlIlHelpers.cpdw()));
                // The template calls Build_39 each time a panel is needed, passing along the
                // captured service provider.
                colores.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel?)Build_39(servicios));
                // The item and the second argument are not passed on. The built control gets the
                // color item as its data context from the items control.
                colores.ItemTemplate = new FuncDataTemplate<ColorWidget>((color, ambito) => (Control?)Build_40(servicios));

                botonColor.Flyout = menuColor;

                var contenidoColor = new Panel();
                botonColor.Content = contenidoColor;

                var iconoColor = new PathIcon();
                contenidoColor.Children.Add(iconoColor);
                Recurso(iconoColor, PathIcon.DataProperty, "IconColorTexto");
                iconoColor.Width = 13;
                iconoColor.Height = 13;

                var botonAncho = new Button();
                barra.Children.Add(botonAncho);
                botonAncho.Classes.Add("mini-btn");
                botonAncho.Classes.Add("ancho-widget");
                botonAncho.Bind(Control.TagProperty, Enlace());
                ToolTip.SetTip(botonAncho, "Cambiar el ancho");

                var textoAncho = new TextBlock();
                botonAncho.Content = textoAncho;
                textoAncho.Bind(TextBlock.TextProperty, Enlace(XamlIlHelpers.cpec()));
                textoAncho.FontSize = 11.5;

                var botonAlto = new Button();
                barra.Children.Add(botonAlto);
                botonAlto.Classes.Add("mini-btn");
                botonAlto.Classes.Add("alto-widget");
                botonAlto.Bind(Control.TagProperty, Enlace());
                ToolTip.SetTip(botonAlto, "Cambiar el alto");
                // Only the height button has a visibility binding. The width and remove buttons
                // are always shown while the edit overlay is visible.
                botonAlto.Bind(Visual.IsVisibleProperty, Enlace(XamlIlHelpers.cpee()));

                var textoAlto = new TextBlock();
                botonAlto.Content = textoAlto;
                textoAlto.Bind(TextBlock.TextProperty, Enlace(XamlIlHelpers.cpeg()));
                textoAlto.FontSize = 11.5;

                var botonQuitar = new Button();
                barra.Children.Add(botonQuitar);
                botonQuitar.Classes.Add("mini-btn");
                botonQuitar.Classes.Add("quitar-widget");
                botonQuitar.Bind(Control.TagProperty, Enlace());
                ToolTip.SetTip(botonQuitar, "Quitar del inicio");

                var iconoQuitar = new PathIcon();
                botonQuitar.Content = iconoQuitar;
                Recurso(iconoQuitar, PathIcon.DataProperty, "IconQuitar");
                iconoQuitar.Width = 10;
                iconoQuitar.Height = 10;

                return widget;
            }

            /// <summary>
            /// With no steps, this returns a binding with no path, which targets the data context.
            /// Otherwise each step is added in order with an accessor based on change
            /// notifications. For example, two steps give a path that reads the second property
            /// from the result of the first.
            /// </summary>
            private static CompiledBindingExtension Enlace(params IPropertyInfo[] pasos)
            {
                if (pasos.Length == 0)
                    return new CompiledBindingExtension();

                var ruta = new CompiledBindingPathBuilder();
                foreach (var paso in pasos)
                    ruta.Property(paso, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
                return new CompiledBindingExtension(ruta.Build());
            }

            /// <summary>
            /// Subscribes the property to the resource observable for the key. The element looks
            /// the key up through its own resources and those of its ancestors, so the value can
            /// change once the element is attached to the tree.
            /// </summary>
            private static void Recurso(StyledElement control, AvaloniaProperty propiedad, string clave)
            {
                control.Bind(propiedad, control.GetResourceObservable(clave));
            }
        }
    }
}
