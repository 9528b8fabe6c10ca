/*
 * Code-behind for the inventory count view: it turns button clicks into calls on the
 * ConteoInventarioViewModel found in DataContext and shows the dialogs around them. Validation
 * shows the view model's conversion plan in a confirmation dialog and publishes only after the
 * user accepts, then reports the result in a modal notice. A camera scan returns a code that goes
 * to the view model's code processing. Editing or removing a reading relies on the clicked
 * control's Tag carrying the LecturaItem. A nested helper builds icon geometries and a result-row
 * button whose Tag is bound to its own data item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Globalization;
using System.Threading.Tasks;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ConteoInventarioView : UserControl
    {
        public ConteoInventarioView() => InitializeComponent();

        // --- VALIDAR Y PUBLICAR ------------------------------------------
        private async void OnValidar(object sender, RoutedEventArgs e)
        {
            // With no ConteoInventarioViewModel as DataContext the click does nothing, so no plan
            // is computed and nothing is published.
            if (DataContext is not ConteoInventarioViewModel vm) return;

            // El ViewModel calcula el plan de conversión y la conversión decimal.
            var plan = vm.CalcularPlan();
            var dlg  = new ConteoConfirmDialog(plan);
            var win  = TopLevel.GetTopLevel(this) as Window;
            // With no owning Window the fallback dialog is used instead. Closing the dialog
            // without a result gives default(bool), false, which cancels.
            var ok   = win != null ? await dlg.ShowDialog<bool>(win) : await ShowAsDialogFallback(dlg);
            if (!ok) return;

            // Publishing runs only after confirmation. Its result carries Ok, Error, AjusteId, the
            // impact counts and a list of warnings.
            var r = await vm.PublicarAsync();
            // On failure the error text is shown and the success message is skipped.
            if (!r.Ok) { await Aviso("No se pudo confirmar", r.Error); return; }

            var txt = $"Conteo FÍSICO registrado #{r.AjusteId}.\n" +
                      $"POS impactado: {r.ProductosImpactados} productos, {r.PosicionesActualizadas} posiciones.\n" +
                      $"→ Inventario TORRENEX en 0. Vuelve a Pedidos y MANDA TODO AL PC para dejar el rescate coherente.";
            // Warnings go after a blank line, one per line. With an empty list the message ends at
            // the third line.
            if (r.Advertencias.Count > 0) txt += "\n\n" + string.Join("\n", r.Advertencias);
            await Aviso("✅ Conteo confirmado", txt);
        }

        /// <summary>
        /// Builds a fixed-width modal notice whose height follows the message text. Its only button
        /// is the default button, so Enter closes it.
        /// </summary>
        private async Task Aviso(string titulo, string msg)
        {
            var B = new Button { Content = "Cerrar", IsDefault = true, Padding = new Thickness(24, 9) };
            var dlg = new Window
            {
                Title = titulo, Width = 500, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false, Background = Theme.Card,
                Content = new StackPanel
                {
                    Margin = new Thickness(22), Spacing = 14,
                    Children =
                    {
                        new TextBlock { Text = msg, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                        new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Children = { B } },
                    },
                },
            };
            B.Click += (_, _) => dlg.Close();
            // The notice is shown only when this view sits in a Window. Otherwise the task ends
            // without showing anything.
            if (TopLevel.GetTopLevel(this) is Window w) await dlg.ShowDialog(w);
        }

        private async Task<bool> ShowAsDialogFallback(ConteoConfirmDialog d)
        {
            var w = new Window { SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false, Background = Theme.Card, Title = "Confirmar conteo físico", Content = d };
            return await d.ShowDialog<bool>(w);
        }

        // --- ESCÁNER POR CÁMARA (código de barras / QR) -------------------
        private async void OnScanCamara(object sender, RoutedEventArgs e)
        {
            // The camera dialog gets its detector id and script from CodigoDetector and returns
            // the decoded text as its dialog result.
            var dlg = new CamaraScanDialog
            {
                DetectorId = CodigoDetector.DetectorId,
                DetectorJs = CodigoDetector.Js
            };
            var win  = TopLevel.GetTopLevel(this) as Window;
            // Without a host Window no scan is started and the code stays null.
            var code = win != null ? await dlg.ShowDialog<string>(win) : null;
            // Null, empty or whitespace-only results, such as a cancelled scan, are ignored.
            if (string.IsNullOrWhiteSpace(code)) return;

            // La búsqueda y el alta de la lectura se procesan, por el código,
            // igual que si se leyera con el lector USB.
            if (DataContext is ConteoInventarioViewModel vm)
                _ = vm.ProcesarCodigoAsync(code);
        }

        // --- EDITAR / QUITAR lectura --------------------------------------
        private async void OnQuitarLinea(object sender, RoutedEventArgs e)
        {
            // The line's Tag holds the LecturaItem to act on. Any other sender or Tag is ignored.
            if (sender is not Control c) return;
            if (c.Tag is not LecturaItem l) return;
            // The view model changes only after the user confirms the deletion. The cast assumes
            // DataContext is the view model.
            if (await VPopupHelper.Confirmar(this, $"Se borra la lectura de {l.Cantidad} unidad(es) de {l.Nombre}."))
                ((ConteoInventarioViewModel)DataContext!).QuitarLectura(l);
        }

        private async void OnEditarLinea(object sender, RoutedEventArgs e)
        {
            if (sender is not Control c || c.Tag is not LecturaItem l) return;
            // The current quantity is pre-filled in invariant format with at most two decimals,
            // for example 2.50 becomes "2.5" and 3 becomes "3".
            string? txt = await VPopupHelper.ShowInput(this, "Cantidad contada", "Cantidad:", l.Cantidad.ToString("0.##", CultureInfo.InvariantCulture));
            // Null means the input popup was cancelled, so the reading is left unchanged.
            if (txt == null) return;
            // Trimming is needed because only a decimal point is allowed, with no spaces, sign or
            // thousands separator. A comma is turned into a point, so "1,5" parses as 1.5. A value
            // such as "-2", "0" or "1.000,5" is rejected.
            if (!decimal.TryParse(txt.Trim().Replace(",", "."), NumberStyles.AllowDecimalPoint,
                                  CultureInfo.InvariantCulture, out var cant) || cant <= 0)
            { await VPopupHelper.ShowMessage(this, "Error", "Cantidad inválida."); return; }
            ((ConteoInventarioViewModel)DataContext!).ActualizarLectura(l, cant);
        }

        // --- ICONOS Y FILA DE RESULTADO -----------------------------------
        private static partial class Recursos
        {
            /// <summary>
            /// Each icon is parsed from path markup into a new geometry on every call.
            /// </summary>
            public static Avalonia.Media.Geometry IconoCodigoBarras() =>
                Avalonia.Media.StreamGeometry.Parse("M3,3 H8 V4.5 H4.5 V8 H3 Z M16,3 H21 V8 H19.5 V4.5 H16 Z M3,16 H4.5 V19.5 H8 V21 H3 Z M19.5,16 H21 V21 H16 V19.5 H19.5 Z M7,7 H8.5 V17 H7 Z M10,7 H11 V17 H10 Z M12.5,7 H14.5 V17 H12.5 Z M16,7 H17 V17 H16 Z");

            public static Avalonia.Media.Geometry IconoBandera() =>
                Avalonia.Media.StreamGeometry.Parse("M5,2.5 H6.5 V21.5 H5 Z M7.5,3.6 C10,2.6 12,4.6 14.5,4.1 C16.5,3.7 18,3.1 19.5,3.3 V13.1 C18,12.9 16.5,13.5 14.5,13.9 C12,14.4 10,12.4 7.5,13.4 Z");

            /// <summary>
            /// The F0 prefix selects the even-odd fill rule, so overlapping subpaths leave holes
            /// instead of filling solid.
            /// </summary>
            public static Avalonia.Media.Geometry IconoIniciar() =>
                Avalonia.Media.StreamGeometry.Parse("F0 M12,2 A10,10 0 1 1 12,22 A10,10 0 1 1 12,2 Z M12,3.5 A8.5,8.5 0 1 0 12,20.5 A8.5,8.5 0 1 0 12,3.5 Z M10,8 L16,12 L10,16 Z");

            public static Avalonia.Media.Geometry IconoConfirmar() =>
                Avalonia.Media.StreamGeometry.Parse("F0 M12,2 A10,10 0 1 1 12,22 A10,10 0 1 1 12,2 Z M10.6,16.2 L6.4,12 L7.8,10.6 L10.6,13.4 L16.2,7.8 L17.6,9.2 Z");

            public static Button FilaResultado()
            {
                var boton = new Button();
                boton.Classes.Add("fila");
                boton.Classes.Add("resultado");
                // A binding with no path binds Tag to the row's own data context, so a click
                // handler can get the bound item from Tag.
                boton.Bind(Control.TagProperty, new Avalonia.Data.Binding());

                var grid = new Grid();
                // The star column holds the name and code and takes the spare width. The auto
                // column holds the system stock at its natural size on the right.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(GridLength.Auto),
                };
                boton.Content = grid;

                var datos = new StackPanel { Spacing = 1 };
                Grid.SetColumn(datos, 0);
                var nombre = new TextBlock();
                nombre.Classes.Add("nm");
                nombre.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Nombre"));
                datos.Children.Add(nombre);
                var codigo = new TextBlock();
                codigo.Classes.Add("cd");
                codigo.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Codigo"));
                datos.Children.Add(codigo);
                grid.Children.Add(datos);

                var stock = new StackPanel
                {
                    Margin = new Thickness(10, 0, 2, 0),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                };
                Grid.SetColumn(stock, 1);
                var etiqueta = new TextBlock { Text = "Sist.", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
                etiqueta.Classes.Add("muted");
                stock.Children.Add(etiqueta);
                var cantidad = new TextBlock
                {
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    FontSize = 13,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                };
                // Shows the item's StockSistema value under the "Sist." label. Any formatting
                // comes from the binding's default conversion.
                cantidad.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("StockSistema"));
                stock.Children.Add(cantidad);
                grid.Children.Add(stock);

                return boton;
            }
        }
    }
}
