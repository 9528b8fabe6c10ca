/*
 * Builds one row of the feasibility report table in code, as a Border whose 12-column Grid shows a
 * product's name, figures, margin, trend, recommendation chip and action buttons. Each cell binds
 * to a property of the row's own DataContext through compiled bindings with INPC accessors, so
 * cells refresh when the item raises PropertyChanged. Commands are resolved differently:
 * EnlazarComando climbs to the enclosing UserControl and reads them from its
 * ReporteFactibilidadViewModel, and passes the row item as the parameter. Brushes come from
 * dynamic resource lookups, and icons come from static resources resolved once through the service
 * provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views {
    public partial class ReporteFactibilidadView : UserControl {
        private partial class XamlClosure_232 {
            /// <summary>
            /// Returns the outer Border as the row's root. Every control is created and bound here,
            /// so any new column needs both a ColumnDefinitions entry and a Grid.SetColumn with a
            /// matching index.
            /// </summary>
            public static object Build_3(IServiceProvider serviceProvider) {
                // Only the bottom edge is 1 unit thick, so stacked rows share a single divider
                // line, and padding is vertical only.
                var fila = new Border {
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(0, 5, 0, 5)
                };
                // GetResourceObservable keeps the divider brush tied to the "LineaSuave" resource,
                // so the brush changes if the resource changes, for example when a theme switches.
                fila.Bind(Border.BorderBrushProperty, fila.GetResourceObservable("LineaSuave"));

                var contenedor = new StackPanel();
                fila.Child = contenedor;

                var grilla = new Grid {
                    ColumnDefinitions = new ColumnDefinitions("*,74,74,112,104,112,88,96,98,48,160,70")
                };
                contenedor.Children.Add(grilla);

                // Columna 0: nombre y detalle del producto
                var botonNombre = new Button();
                Grid.SetColumn(botonNombre, 0);
                botonNombre.Classes.Add("nombre-fila");
                ToolTip.SetTip(botonNombre, "Ver detalle");
                // This is the same command property that botonDetalle binds further down, so
                // clicking the name and clicking the chevron both run one command.
                EnlazarComando(botonNombre, XamlIlHelpers.dkpu());
                grilla.Children.Add(botonNombre);

                var nombrePanel = new StackPanel {
                    Margin = new Thickness(4, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // BindClass adds "inactivo" to the name panel while the bound value is true and
                // removes it when the value is false.
                nombrePanel.BindClass("inactivo", Enlazar(XamlIlHelpers.dkpw()), null);
                botonNombre.Content = nombrePanel;

                var nombre = new TextBlock {
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap
                };
                nombre.Classes.Add("nom");
                nombre.Bind(TextBlock.TextProperty, Enlazar(XamlIlHelpers.dkpy()));
                nombrePanel.Children.Add(nombre);

                var relacion = new TextBlock {
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };
                relacion.Classes.Add("rel");
                relacion.Bind(TextBlock.TextProperty, Enlazar(XamlIlHelpers.dkqa()));
                nombrePanel.Children.Add(relacion);

                // Columnas 1 a 3: cifras
                grilla.Children.Add(CeldaNumerica(1, XamlIlHelpers.dkqc()));
                grilla.Children.Add(CeldaNumerica(2, XamlIlHelpers.dkqe()));
                grilla.Children.Add(CeldaNumerica(3, XamlIlHelpers.dkqg()));

                // Columna 4: margen con indicador de fuente
                var margenPanel = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(margenPanel, 4);
                grilla.Children.Add(margenPanel);

                var margen = new TextBlock { Margin = new Thickness(0) };
                margen.Classes.Add("cel");
                // The same dkqi property drives the "rel" class here and on celda5, so both cells
                // change style together.
                margen.BindClass("rel", Enlazar(XamlIlHelpers.dkqi()), null);
                margen.Bind(TextBlock.TextProperty, Enlazar(XamlIlHelpers.dkqk()));
                margenPanel.Children.Add(margen);

                var fuente = new Border();
                fuente.Classes.Add("fuente");
                // The "ACTUAL" badge sits beside the margin text and is shown only while its bound
                // value is true. Its tooltip explains what that state means.
                fuente.Bind(Visual.IsVisibleProperty, Enlazar(XamlIlHelpers.dkqm()));
                ToolTip.SetTip(fuente, "Sin costo histórico suficiente: margen calculado con el precio y costo actuales de la ficha");
                fuente.Child = new TextBlock { Text = "ACTUAL" };
                margenPanel.Children.Add(fuente);

                // Columna 5
                var celda5 = CeldaNumerica(5, XamlIlHelpers.dkqo());
                // Extra class bindings are added to the TextBlock returned by CeldaNumerica before
                // it is put into the grid.
                celda5.BindClass("rel", Enlazar(XamlIlHelpers.dkqi()), null);
                grilla.Children.Add(celda5);

                // Columna 6
                var celda6 = CeldaNumerica(6, XamlIlHelpers.dkqs());
                // Column 6 is the only cell that gets the "aviso" class, through its own property.
                celda6.BindClass("aviso", Enlazar(XamlIlHelpers.dkqq()), null);
                grilla.Children.Add(celda6);

                // Columna 7
                var panel7 = new StackPanel {
                    Margin = new Thickness(4, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(panel7, 7);
                grilla.Children.Add(panel7);

                var valor7 = new TextBlock { Margin = new Thickness(0) };
                valor7.Classes.Add("cel");
                valor7.Classes.Add("der");
                valor7.Bind(TextBlock.TextProperty, Enlazar(XamlIlHelpers.dkqu()));
                panel7.Children.Add(valor7);

                var detalle7 = new TextBlock();
                detalle7.Classes.Add("rel");
                detalle7.Classes.Add("der");
                detalle7.Bind(TextBlock.TextProperty, Enlazar(XamlIlHelpers.dkqw()));
                // The secondary line's visibility is bound to a separate property from its text,
                // so a non-empty text can still be hidden.
                detalle7.Bind(Visual.IsVisibleProperty, Enlazar(XamlIlHelpers.dkqy()));
                panel7.Children.Add(detalle7);

                // Columna 8
                var panel8 = new StackPanel {
                    Margin = new Thickness(4, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(panel8, 8);
                grilla.Children.Add(panel8);

                var valor8 = new TextBlock { Margin = new Thickness(0) };
                valor8.Classes.Add("cel");
                valor8.Bind(TextBlock.TextProperty, Enlazar(XamlIlHelpers.dkra()));
                panel8.Children.Add(valor8);

                var detalle8 = new TextBlock();
                detalle8.Classes.Add("rel");
                detalle8.Bind(TextBlock.TextProperty, Enlazar(XamlIlHelpers.dkrc()));
                // The visibility path is two steps long: it reads brfa on the object that dkrc
                // returns. The text and the visibility therefore come from the same dkrc value.
                detalle8.Bind(Visual.IsVisibleProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(XamlIlHelpers.dkrc(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Property(XamlIlHelpers.brfa(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()));
                panel8.Children.Add(detalle8);

                // Columna 9: tendencia
                var tendencia = new Panel {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // A plain Panel stacks its children in the same spot. Only the visibility bindings
                // on the three arrows decide which one is seen, and any two that are visible at
                // once overlap.
                Grid.SetColumn(tendencia, 9);
                grilla.Children.Add(tendencia);

                var sube = new TextBlock { Text = "▲" };
                // The up and down arrows take their colours from dynamic resources, like the row
                // divider. The dash gets its style only from the "rel" class.
                sube.Bind(TextBlock.ForegroundProperty, sube.GetResourceObservable("TextoExito"));
                sube.Bind(Visual.IsVisibleProperty, Enlazar(XamlIlHelpers.dkre()));
                tendencia.Children.Add(sube);

                var baja = new TextBlock { Text = "▼" };
                baja.Bind(TextBlock.ForegroundProperty, baja.GetResourceObservable("TextoPeligro"));
                baja.Bind(Visual.IsVisibleProperty, Enlazar(XamlIlHelpers.dkrg()));
                tendencia.Children.Add(baja);

                var estable = new TextBlock { Text = "—" };
                estable.Classes.Add("rel");
                estable.Bind(Visual.IsVisibleProperty, Enlazar(XamlIlHelpers.dkri()));
                tendencia.Children.Add(estable);

                // Columna 10: recomendación
                var chip = new Border { Margin = new Thickness(4, 0, 4, 0) };
                Grid.SetColumn(chip, 10);
                // The chip's tooltip comes from its own bound property, separate from the chip
                // text bound below.
                chip.Bind(ToolTip.TipProperty, Enlazar(XamlIlHelpers.dkrl()));
                // After this class is added, a loop binds one class for each action name
                // ("mantener", "precio", "rotacion", "salir"). Each class uses EnlazarIgualA on
                // the same dkro property with that name as the converter parameter, so the
                // converter's result for each name switches that class on or off.
                chip.Classes.Add("chip");
                foreach (var accion in new[] { "mantener", "precio", "rotacion", "salir" })
                    chip.BindClass(accion, EnlazarIgualA(XamlIlHelpers.dkro(), accion), null);
                var textoChip = new TextBlock();
                textoChip.Bind(TextBlock.TextProperty, Enlazar(XamlIlHelpers.dkrr()));
                chip.Child = textoChip;
                grilla.Children.Add(chip);

                // Columna 11: acciones
                var acciones = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(acciones, 11);
                grilla.Children.Add(acciones);

                var botonSimulador = new Button();
                botonSimulador.Classes.Add("icono");
                botonSimulador.Classes.Add("chev");
                ToolTip.SetTip(botonSimulador, "Llevar al simulador");
                EnlazarComando(botonSimulador, XamlIlHelpers.dkrt());
                // StaticResourceExtension resolves "IcoSliders" once while the row is built,
                // unlike the dynamic brushes. If the resource is not a Geometry, the `as` cast
                // leaves Data null.
                botonSimulador.Content = new PathIcon {
                    Data = new StaticResourceExtension("IcoSliders").ProvideValue(serviceProvider) as Geometry,
                    Width = 14,
                    Height = 14
                };
                acciones.Children.Add(botonSimulador);

                var botonDetalle = new Button();
                botonDetalle.Classes.Add("chev");
                ToolTip.SetTip(botonDetalle, "Ver detalle");
                EnlazarComando(botonDetalle, XamlIlHelpers.dkpu());
                // The detail button holds two chevrons in one Panel, and exactly one of them is
                // visible because their bindings are opposites.
                var chevrones = new Panel();
                botonDetalle.Content = chevrones;
                acciones.Children.Add(botonDetalle);

                var chevronCerrado = new PathIcon {
                    Data = new StaticResourceExtension("IconChevron").ProvideValue(serviceProvider) as Geometry,
                    Width = 12,
                    Height = 12
                };
                // Not() negates the boolean from dkrw, so this closed chevron shows while dkrw is
                // false.
                chevronCerrado.Bind(Visual.IsVisibleProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Not()
                    .Property(XamlIlHelpers.dkrw(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()));
                chevrones.Children.Add(chevronCerrado);

                var chevronAbierto = new PathIcon {
                    Data = new StaticResourceExtension("IconChevron").ProvideValue(serviceProvider) as Geometry,
                    Width = 12,
                    Height = 12
                };
                chevronAbierto.Bind(Visual.IsVisibleProperty, Enlazar(XamlIlHelpers.dkrw()));
                // The open chevron is the same "IconChevron" geometry turned 180 degrees, and it
                // shows while dkrw is true.
                chevronAbierto.RenderTransform = new RotateTransform { Angle = 180 };
                chevrones.Children.Add(chevronAbierto);

                return fila;
            }

            /// <summary>
            /// Sets the column index and the "cel" and "der" classes, then binds Text to the given
            /// property on the row's DataContext. The caller still has to add the result to the
            /// grid.
            /// </summary>
            private static TextBlock CeldaNumerica(int columna, IPropertyInfo texto) {
                var celda = new TextBlock();
                Grid.SetColumn(celda, columna);
                celda.Classes.Add("cel");
                celda.Classes.Add("der");
                celda.Bind(TextBlock.TextProperty, Enlazar(texto));
                return celda;
            }

            /// <summary>
            /// Builds a one-step path on the current DataContext. The INPC accessor subscribes to
            /// PropertyChanged, so the bound value updates when the row item notifies.
            /// </summary>
            private static CompiledBindingExtension Enlazar(IPropertyInfo propiedad) {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(propiedad, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            /// <summary>
            /// Each call makes a new extension from Enlazar, so the converter and parameter set
            /// here apply only to this binding. In the chip loop, with "precio" as the parameter,
            /// IgualAConverter receives the dkro value together with "precio".
            /// </summary>
            private static CompiledBindingExtension EnlazarIgualA(IPropertyInfo propiedad, string valor) {
                var enlace = Enlazar(propiedad);
                enlace.Converter = IgualAConverter.Instancia;
                enlace.ConverterParameter = valor;
                return enlace;
            }

            /// <summary>
            /// The Ancestor step with level 0 finds the nearest UserControl above the button and
            /// reads its DataContext. That value is cast to ReporteFactibilidadViewModel before the
            /// command property is read, so commands come from the view's model and not from the
            /// row item. The binding resolves only when that ancestor's DataContext is of that
            /// type.
            /// </summary>
            private static void EnlazarComando(Button boton, IPropertyInfo comando) {
                boton.Bind(Button.CommandProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(UserControl), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<ReporteFactibilidadViewModel>()
                    .Property(comando, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()));
                // A CompiledBindingExtension with an empty path binds to the button's own
                // DataContext, so the command receives the row item as its parameter.
                boton.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());
            }
        }
    }
}
