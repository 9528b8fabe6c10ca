/*
 * Builds one node row and a horizontal panel in code. Build_2 lays out a three-column Grid. Column
 * 0 holds a toggle button and icons. Column 1 holds the name text or an edit box. Column 2 holds
 * an amber "Sin guardar" pill. The margin, every visibility flag and every text come from Bindings
 * on the row's data context, so the controls keep no state of their own. Icon shapes are looked up
 * as resources rather than set as fixed geometry.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    partial class EtiquetadorView : global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_93
        {
            public static object Build_2(IServiceProvider param)
            {
                // "Auto,*,Auto" gives the icon strip and the pill only the width they need, and
                // the centre column takes the rest, so long names are trimmed instead of pushing
                // the pill off the row.
                var raiz = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
                };
                raiz.Bind(Layoutable.MarginProperty, new Binding("MargenNivel"));

                var iconos = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                raiz.Children.Add(iconos);

                var abrir = new Button
                {
                    MinHeight = 20,
                    MinWidth = 20,
                    Padding = new Thickness(3, 3, 3, 3),
                    Margin = new Thickness(0, 0, 2, 0)
                };
                abrir.Classes.Add("tb");
                abrir.Classes.Add("solo");
                abrir.Classes.Add("nodo-abrir");
                // The expand button and the folder icon share the EsCarpeta binding, so they
                // appear and disappear together.
                abrir.Bind(Visual.IsVisibleProperty, new Binding("EsCarpeta"));
                iconos.Children.Add(abrir);

                var chevron = new PathIcon
                {
                    Width = 10,
                    Height = 10
                };
                chevron.Classes.Add("chev");
                // The "abierta" class is added while AbiertaIzq is true and removed when it is
                // false, so styles can target the open chevron.
                chevron.BindClass("abierta", new Binding("AbiertaIzq"), null!);
                // GetResourceObservable resolves "IconChevronDer" from the icon's resource scope
                // and pushes a new value if that resource changes.
                chevron.Bind(PathIcon.DataProperty, chevron.GetResourceObservable("IconChevronDer"));
                abrir.Content = chevron;

                var carpeta = new PathIcon
                {
                    Width = 16,
                    Height = 16
                };
                carpeta.Bind(PathIcon.DataProperty, carpeta.GetResourceObservable("IconCarpeta"));
                carpeta.Bind(Visual.IsVisibleProperty, new Binding("EsCarpeta"));
                iconos.Children.Add(carpeta);

                var etiquetas = new PathIcon
                {
                    Width = 15,
                    Height = 15,
                    Opacity = 0.8
                };
                etiquetas.Bind(PathIcon.DataProperty, etiquetas.GetResourceObservable("IconEtiquetas"));
                etiquetas.Bind(Visual.IsVisibleProperty, new Binding("AbiertaDer"));
                iconos.Children.Add(etiquetas);

                var centro = new Panel
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                // iconos has no column set, so it falls into column 0 by default.
                Grid.SetColumn(centro, 1);
                raiz.Children.Add(centro);

                var textos = new StackPanel
                {
                    Spacing = 1
                };
                textos.Bind(Visual.IsVisibleProperty, new Binding("NoEditandoNombre"));
                // textos and edicion are both children of one Panel, which places them in the same
                // cell, so they overlap unless the NoEditandoNombre and EditandoNombre bindings
                // hide one of them.
                centro.Children.Add(textos);

                var nombre = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                nombre.Bind(TextBlock.TextProperty, new Binding("NombreNodoActual"));
                textos.Children.Add(nombre);

                var detalle = new TextBlock
                {
                    FontSize = 11.5,
                    Opacity = 0.8,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                detalle.Bind(TextBlock.TextProperty, new Binding("IconoNodoActual"));
                detalle.Bind(Visual.IsVisibleProperty, new Binding("AbiertaDer"));
                textos.Children.Add(detalle);

                var edicion = new TextBox
                {
                    MinHeight = 26,
                    Padding = new Thickness(5, 3, 5, 3)
                };
                edicion.Classes.Add("nodo-nombre");
                // The edit box binds to TituloDetal, not NombreNodoActual, and a TextBox Text
                // binding is two-way by default, so typing writes to TituloDetal.
                edicion.Bind(TextBox.TextProperty, new Binding("TituloDetal"));
                edicion.Bind(Visual.IsVisibleProperty, new Binding("EditandoNombre"));
                centro.Children.Add(edicion);

                var pendiente = new Border
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0),
                    Child = new TextBlock { Text = "Sin guardar" }
                };
                Grid.SetColumn(pendiente, 2);
                pendiente.Classes.Add("pill");
                pendiente.Classes.Add("ambar");
                // The pill's text is fixed; only its visibility follows HayCambiosPendientes.
                pendiente.Bind(Visual.IsVisibleProperty, new Binding("HayCambiosPendientes"));
                raiz.Children.Add(pendiente);

                return raiz;
            }

            public static object Build_3(IServiceProvider param)
            {
                var panel = new StackPanel();
                // Template priority ranks below a local value, so a value set directly on the
                // panel later replaces this horizontal orientation.
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }
        }
    }
}
