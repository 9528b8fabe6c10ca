/*
 * Builds, in code, one expandable row of a seller ranking report together with the detail panel
 * beneath it. Build_7 creates a root StackPanel holding two children: a button showing the row
 * summary and a bordered panel listing documents. The button's "abierto" class and the panel's
 * visibility are bound to the same NodoModel property, so the row's look and the panel's
 * visibility follow one value. Every value bound in the tree reads from the data context the root
 * inherits. Document items are built by calling Build_8 with the same service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using AvaPath = Avalonia.Controls.PathIcon;
namespace PrivoRix.Views
{
    public partial class ReporteRankingVendedorView : UserControl
    {
        private partial class XamlClosure_240
        {
            /// <summary>
            /// Returns the root StackPanel typed as object. The serviceProvider is not used
            /// directly here; it is only captured for the nested item template.
            /// </summary>
            public static object Build_7(IServiceProvider serviceProvider)
            {
                StackPanel root = new StackPanel();

                Button nodo = new Button();
                root.Children.Add(nodo);
                nodo.Classes.Add("nodo");
                // When NodoModel evaluates true the button gets the "abierto" class, which styles
                // can target. The same binding drives the detail panel's visibility below.
                nodo.BindClass("abierto", new Binding("NodoModel"), null);
                nodo.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
                nodo.Padding = new Thickness(8.0, 5.0, 8.0, 5.0);

                Grid fila = new Grid();
                nodo.Content = fila;
                // Column widths: 22 for the chevron, 20 for the person icon, star for the document
                // text, two Auto columns for the debt chip and net amount, and a fixed 130 for the
                // total. The star column absorbs leftover width, so the right-hand figures keep
                // their place.
                fila.ColumnDefinitions = new ColumnDefinitions("22,20,*,Auto,Auto,130");

                // The chevron has no Grid.SetColumn call and therefore sits in column 0.
                AvaPath chevron = new AvaPath();
                fila.Children.Add(chevron);
                chevron.Classes.Add("chevron");
                // Binding to the resource observable rather than reading the resource once lets
                // the icon update if the "IconChevronDer" resource changes.
                chevron.Bind(AvaPath.DataProperty, chevron.GetResourceObservable("IconChevronDer"));
                chevron.VerticalAlignment = VerticalAlignment.Center;

                AvaPath persona = new AvaPath();
                fila.Children.Add(persona);
                Grid.SetColumn(persona, 1);
                persona.Bind(AvaPath.DataProperty, persona.GetResourceObservable("IconPersonaCirculo"));
                persona.Width = 13.0;
                persona.Height = 13.0;
                persona.Opacity = 0.7;
                persona.VerticalAlignment = VerticalAlignment.Center;

                StackPanel documento = new StackPanel();
                fila.Children.Add(documento);
                Grid.SetColumn(documento, 2);
                documento.Orientation = Orientation.Horizontal;
                documento.Spacing = 8.0;
                documento.Margin = new Thickness(4.0, 0.0, 0.0, 0.0);

                TextBlock principal = new TextBlock();
                documento.Children.Add(principal);
                principal.Bind(TextBlock.TextProperty, new Binding("DocumentoPrincipal"));
                principal.FontWeight = FontWeight.SemiBold;
                principal.VerticalAlignment = VerticalAlignment.Center;
                // The document text sits in the star column and is cut with an ellipsis when it
                // exceeds the remaining width, so it does not push the Auto and fixed columns.
                principal.TextTrimming = TextTrimming.CharacterEllipsis;

                TextBlock puntero = new TextBlock();
                documento.Children.Add(puntero);
                puntero.Bind(TextBlock.TextProperty, new Binding("PunteroDetalle"));
                // The secondary detail text is shown only when MostrarPuntero is true; otherwise
                // it takes no space in the horizontal panel.
                puntero.Bind(Visual.IsVisibleProperty, new Binding("MostrarPuntero"));
                puntero.FontSize = 11.0;
                puntero.Bind(TextBlock.ForegroundProperty, puntero.GetResourceObservable("TextoTenue"));
                puntero.VerticalAlignment = VerticalAlignment.Center;

                Border chip = new Border();
                fila.Children.Add(chip);
                Grid.SetColumn(chip, 3);
                chip.Classes.Add("chip");
                chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("TonoAmbarFondo"));
                // The "Con deuda" chip appears only when TieneDeuda is true. Its Auto column then
                // collapses to zero width.
                chip.Bind(Visual.IsVisibleProperty, new Binding("TieneDeuda"));
                chip.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);

                TextBlock deuda = new TextBlock();
                chip.Child = deuda;
                deuda.Text = "Con deuda";
                deuda.FontSize = 10.0;
                deuda.FontWeight = FontWeight.SemiBold;
                deuda.Bind(TextBlock.ForegroundProperty, deuda.GetResourceObservable("TonoAmbarValor"));

                TextBlock neto = new TextBlock();
                fila.Children.Add(neto);
                Grid.SetColumn(neto, 4);
                neto.Bind(TextBlock.TextProperty, new Binding("NetoDisplay"));
                neto.Classes.Add("der");
                neto.FontSize = 11.0;
                neto.Bind(TextBlock.ForegroundProperty, neto.GetResourceObservable("TextoTenue"));
                neto.Margin = new Thickness(0.0, 0.0, 14.0, 0.0);

                TextBlock total = new TextBlock();
                fila.Children.Add(total);
                Grid.SetColumn(total, 5);
                total.Bind(TextBlock.TextProperty, new Binding("TotalDisplay"));
                total.Classes.Add("der");
                total.FontWeight = FontWeight.SemiBold;

                // Added second to the root, so the detail panel stacks directly under the row
                // button. Its 22-unit left margin matches the chevron column width, indenting the
                // details under the row.
                Border hijos = new Border();
                root.Children.Add(hijos);
                hijos.Classes.Add("hijos");
                hijos.Bind(Visual.IsVisibleProperty, new Binding("NodoModel"));
                hijos.Margin = new Thickness(22.0, 2.0, 0.0, 8.0);
                hijos.Bind(Border.BackgroundProperty, hijos.GetResourceObservable("FondoSuave"));
                hijos.CornerRadius = new CornerRadius(6.0, 6.0, 6.0, 6.0);
                hijos.Padding = new Thickness(6.0, 4.0, 6.0, 4.0);

                StackPanel contenido = new StackPanel();
                hijos.Child = contenido;

                Grid cabecera = new Grid();
                contenido.Children.Add(cabecera);
                // Column 0 is 22 wide and left empty, since each label below starts at column 1.
                // Net and Total carry the "der" class, as the row's amount cells do.
                cabecera.ColumnDefinitions = new ColumnDefinitions("22,92,*,90,110,120");
                cabecera.Margin = new Thickness(8.0, 4.0, 8.0, 4.0);

                TextBlock cabFecha = new TextBlock();
                cabecera.Children.Add(cabFecha);
                Grid.SetColumn(cabFecha, 1);
                cabFecha.Classes.Add("cab");
                cabFecha.Text = "Fecha";

                TextBlock cabDocumento = new TextBlock();
                cabecera.Children.Add(cabDocumento);
                Grid.SetColumn(cabDocumento, 2);
                cabDocumento.Classes.Add("cab");
                cabDocumento.Text = "Documento";

                TextBlock cabPago = new TextBlock();
                cabecera.Children.Add(cabPago);
                Grid.SetColumn(cabPago, 3);
                cabPago.Classes.Add("cab");
                cabPago.Text = "Pago";

                TextBlock cabNeto = new TextBlock();
                cabecera.Children.Add(cabNeto);
                Grid.SetColumn(cabNeto, 4);
                cabNeto.Classes.Add("cab");
                cabNeto.Classes.Add("der");
                cabNeto.Text = "Neto";

                TextBlock cabTotal = new TextBlock();
                cabecera.Children.Add(cabTotal);
                Grid.SetColumn(cabTotal, 5);
                cabTotal.Classes.Add("cab");
                cabTotal.Classes.Add("der");
                cabTotal.Text = "Total";

                ItemsControl documentos = new ItemsControl();
                contenido.Children.Add(documentos);
                // Items come from the Children property of the same data context that supplies the
                // row's own values.
                documentos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
                // The template targets NodoDocumentoVendedor items; for each one it ignores the
                // item and scope arguments and builds a fresh control via Build_8, leaving the
                // ItemsControl to set that control's data context.
                documentos.ItemTemplate = new FuncDataTemplate<PrivoRix.ViewModels.NodoDocumentoVendedor>(
                    (item, scope) => (Control)Build_8(serviceProvider));

                return root;
            }
        }
    }
}
