/*
 * Loads the staff of the current station through ApiClient when the view loads or the refresh
 * button is pressed, and rebuilds Filas with one Fila per worker. A tri-state signature filter is
 * set from the filter buttons' Tag and handed to every row. Static builders create the action and
 * status cells, whose bindings read properties of each row's data context.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.Services;

namespace PrivoRix.Views
{
    public partial class PersonalTerrenoView : UserControl
    {
        public ObservableCollection<Fila> Filas { get; } = new();

        // null = todos; true = solo firmaron; false = aún pendientes
        private bool? _filtroFirma = null;

        public PersonalTerrenoView()
        {
            AvaloniaXamlLoader.Load(this);
            // Bindings in the XAML resolve against this view, so they can reach Filas.
            DataContext = this;
            Loaded += async (_, _) => await RefrescarAsync();
        }

        private async void OnRefrescar(object? sender, RoutedEventArgs e) => await RefrescarAsync();

        private void OnFiltroFirma(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            // A Tag of "si" gives true and "no" gives false. Any other Tag, including null, gives
            // null, which shows every row.
            _filtroFirma = (string?)btn.Tag switch { "si" => true, "no" => false, _ => null };
            ActualizarFilasFiltro();
        }

        /// <summary>
        /// The collection itself is never filtered. Each row receives the filter value through
        /// AplicarFiltroFirma.
        /// </summary>
        private void ActualizarFilasFiltro()
        {
            foreach (var fila in Filas)
                fila.AplicarFiltroFirma(_filtroFirma);
        }

        private async System.Threading.Tasks.Task RefrescarAsync()
        {
            // Without a session token nothing is requested, and the current rows and message stay
            // as they are.
            if (string.IsNullOrWhiteSpace(App.Sesion.Token)) return;
            // Hides any earlier error before the new request.
            txtMensaje.IsVisible = false;
            try
            {
                var r = await ApiClient.ListarPersonalAsync(App.Sesion.Token, App.EstacionId);
                // On a failed response the existing rows are kept, and the raw response is shown
                // in red.
                if (!r.ok)
                {
                    txtMensaje.Foreground = new SolidColorBrush(Color.Parse("#e74c3c"));
                    txtMensaje.Text = "Error: " + r.raw;
                    txtMensaje.IsVisible = true;
                    return;
                }
                // The clear-and-fill runs on the UI thread. The filter is reapplied because the
                // rows are new Fila instances created after it was set.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    Filas.Clear();
                    foreach (var t in r.trabajadores)
                        Filas.Add(new Fila(t));
                    ActualizarFilasFiltro();
                });
            }
            catch (Exception ex)
            {
                txtMensaje.Foreground = new SolidColorBrush(Color.Parse("#e74c3c"));
                txtMensaje.Text = "Error: " + ex.Message;
                txtMensaje.IsVisible = true;
            }
        }

        // Celda de acciones de cada fila: ver PDF, firmó en papel, revocar
        private static Control CrearCeldaAcciones()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var btnVer = new Button();
            btnVer.Classes.Add("fila");
            btnVer.Classes.Add("ac-ver");
            // A Binding with no path binds Tag to the row's data context itself, so a click
            // handler can read the row from the button's Tag.
            btnVer.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(btnVer, "PDF");
            btnVer.Content = CrearIcono("IconDocumentoTexto");
            panel.Children.Add(btnVer);

            var btnPapel = new Button();
            btnPapel.Classes.Add("fila");
            btnPapel.Classes.Add("verde");
            btnPapel.Classes.Add("ac-papel");
            btnPapel.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(btnPapel, "Firmó en papel");
            // Whether this button is visible depends on the row's PuedeMarcarPapel value.
            btnPapel.Bind(Visual.IsVisibleProperty, new Binding("PuedeMarcarPapel"));
            btnPapel.Content = CrearIcono("IconOk");
            panel.Children.Add(btnPapel);

            var btnRevocar = new Button();
            btnRevocar.Classes.Add("fila");
            btnRevocar.Classes.Add("rojo");
            btnRevocar.Classes.Add("ac-revocar");
            btnRevocar.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(btnRevocar, "Revocar");
            btnRevocar.Bind(Visual.IsVisibleProperty, new Binding("PuedeRevocar"));
            btnRevocar.Content = CrearIcono("IconQuitar");
            panel.Children.Add(btnRevocar);

            return panel;
        }

        // Celda con la insignia de estado de la fila
        private static Control CrearCeldaEstado()
        {
            var borde = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 2),
                Margin = new Thickness(6, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Background, text and foreground all come from the row, so the badge's look is
            // decided by Fila.
            borde.Bind(Border.BackgroundProperty, new Binding("FondoEstado"));

            var texto = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
            texto.Bind(TextBlock.TextProperty, new Binding("TextoEstado"));
            texto.Bind(TextBlock.ForegroundProperty, new Binding("ColorEstado"));
            borde.Child = texto;

            return borde;
        }

        private static PathIcon CrearIcono(string clave)
        {
            var icono = new PathIcon { Width = 14, Height = 14 };
            // If the resource is missing or is not a Geometry, Data stays null and the icon
            // renders empty.
            if (Application.Current != null && Application.Current.TryFindResource(clave, out var recurso))
                icono.Data = recurso as Geometry;
            return icono;
        }
    }
}
