using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace PrivoRix.Views
{
    /// <summary>
    /// Panel de detalle de un widget: un cajón con la lista o la tabla del detalle y sus
    /// filtros. Se cierra con el botón o tocando afuera.
    /// </summary>
    public partial class PanelDetalle : UserControl
    {
        private DispatcherTimer? _reloj;

        public event EventHandler? Cerrar;
        public event EventHandler? Ir;

        public PanelDetalle()
        {
            InitializeComponent();
            BotonCerrar.Click += (_, e) => { Cerrar?.Invoke(this, EventArgs.Empty); e.Handled = true; };
            BotonCerrar2.Click += (_, e) => { Cerrar?.Invoke(this, EventArgs.Empty); e.Handled = true; };
            BotonIr.Click += (_, e) => { Ir?.Invoke(this, EventArgs.Empty); e.Handled = true; };
            // Tocar afuera del cajón cierra.
            Fondo.PointerPressed += (_, e) => { Cerrar?.Invoke(this, EventArgs.Empty); e.Handled = true; };
            VerLista.Click += (_, _) => Vista(false);
            VerTabla.Click += (_, _) => Vista(true);

            // Cada vez que llega detalle nuevo, arma la vista tabla y la lista.
            DataContextChanged += (_, _) =>
            {
                // Detaching from the previous detail stops an old view model from still driving
                // this panel.
                if (_detalle != null) _detalle.VisiblesCambiaron -= AlCambiarVisibles;
                _detalle = DataContext as ViewModels.DetalleWidget;
                if (_detalle != null) _detalle.VisiblesCambiaron += AlCambiarVisibles;
                // The columns are rebuilt before Vista runs, so the chosen view always shows the
                // new detail's grid.
                ArmarTabla(_detalle);
                Vista(false);
                AlCambiarVisibles();
            };
            // Tocar una ficha del centro aplica su filtro. Los filtros viven en el
            // ViewModel del detalle.
            AddHandler(TappedEvent, (_, e) =>
            {
                // The nearest Border with class «ficha» supplies the chip through its Tag. Chips
                // whose Filtra is false leave the tap unhandled.
                if (e.Source is not Visual v || _detalle == null) return;
                var ficha = v.GetSelfAndVisualAncestors().OfType<Border>()
                    .FirstOrDefault(b => b.Classes.Contains("ficha"))?.Tag as ViewModels.FichaWidget;
                if (ficha != null && ficha.Filtra)
                {
                    _detalle.ElegirFicha(ficha);
                    e.Handled = true;
                }
            }, RoutingStrategies.Bubble);
            // El botón «marcar como hecho» de cada item: el item sabe qué marcar.
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Visual v) return;
                // Only the nearest Button counts. A click on a button nested inside a
                // «marcar-detalle» button does nothing here.
                var boton = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                if (boton?.Classes.Contains("marcar-detalle") == true && boton.Tag is ViewModels.ItemDetalle it)
                {
                    // Items without AlMarcar leave the click unhandled and never toggle.
                    // AlDesmarcar is optional.
                    if (it.AlMarcar is { } al)
                    {
                        // Un ciclo por botón: marcar ⇄ deshacer, sin salir del panel. Al
                        // deshacer avisa al llamador.
                        if (it.Hecho)
                        {
                            it.AlDesmarcar?.Invoke(it);
                            it.Hecho = false;
                        }
                        else
                        {
                            // The callback runs before Hecho flips. If it throws, the item keeps
                            // its previous state.
                            al(it);
                            it.Hecho = true;
                        }
                        e.Handled = true;
                    }
                }
            }, RoutingStrategies.Bubble);

            // Clic en la fila del listado: abre el comprobante / ficha del item. El DataGrid
            // maneja el clic (selecciona y marca el evento como Handled en la fase Bubble), por
            // eso se escucha en Bubble y se ignora cuando el toque cayó sobre un botón.
            Tabla.AddHandler(TappedEvent, (_, e) =>
            {
                if (e.Source is not Visual v) return;
                var ancestros = v.GetSelfAndVisualAncestors().ToList();
                // A tap on any button in the row, including the mark button, never opens the
                // document.
                if (ancestros.Any(a => a is Button)) return; // el botón de la celda maneja su click
                var item = ancestros.OfType<DataGridRow>().FirstOrDefault()?.DataContext as ViewModels.ItemDetalle;
                if (item?.AlTocar is { } al)
                {
                    al();
                    e.Handled = true;
                }
            }, RoutingStrategies.Bubble, true);
            // Mismo comportamiento en la vista de Lista, sobre las filas de la lista.
            AddHandler(TappedEvent, (_, e) =>
            {
                if (e.Source is not Visual v) return;
                if (v.GetSelfAndVisualAncestors().Any(a => a is Button)) return; // el botón maneja su click
                var item = v.GetSelfAndVisualAncestors().OfType<Border>()
                    .FirstOrDefault(b => b.Classes.Contains("fila-detalle"))?.Tag as ViewModels.ItemDetalle;
                if (item?.AlTocar is { } al)
                {
                    al();
                    e.Handled = true;
                }
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        private DispatcherTimer? _cascada;
        private bool _cerrando;

        // Cuando cambian las filas visibles: actualiza el aviso de vacío y anima la lista
        // en cascada.
        private void AlCambiarVisibles()
        {
            SinVisiblesTexto.IsVisible = _detalle?.SinVisibles == true;
            // Con la animación reducida (accesibilidad / MovimientoReducido), el relleno de la
            // lista es instantáneo: nada de la cascada de filas.
            if (_detalle == null || Controls.MovimientoReducido.Activo) return;
            // ListaItems puede no tener todavía los contenedores: la cascada se arma diferido.
            Dispatcher.UIThread.Post(() =>
            {
                // Forcing layout here realizes the containers, so ContainerFromIndex can return
                // them. Indexes that still have no container are dropped by OfType.
                ListaItems.UpdateLayout();
                // Hasta 14 filas en cascada.
                var filas = Enumerable.Range(0, _detalle.Visibles.Count).Select(i =>
                        ListaItems.ContainerFromIndex(i))
                    .OfType<Control>().Take(14).ToList();
                foreach (var f in filas)
                {
                    f.Opacity = 0;
                    f.RenderTransform = new TranslateTransform(0, 14);
                }
                var inicio = DateTime.UtcNow;
                _cascada?.Stop();
                _cascada = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Normal, (_, _) =>
                {
                    var f = (DateTime.UtcNow - inicio).TotalMilliseconds;
                    var terminadas = true;
                    for (var i = 0; i < filas.Count; i++)
                    {
                        // Row i starts i*35 ms after the cascade begins and takes 240 ms to
                        // arrive. With 14 rows the last one starts at 455 ms and settles at 695
                        // ms. The ease-out puts a row at u = 0.875 halfway through (p = 0.5).
                        var p = Math.Clamp((f - i * 35) / 240.0, 0, 1);
                        var u = 1 - Math.Pow(1 - p, 3);
                        filas[i].Opacity = u;
                        if (filas[i].RenderTransform is TranslateTransform t) t.Y = 14 * (1 - u);
                        if (p < 1) terminadas = false;
                    }
                    if (terminadas)
                    {
                        _cascada?.Stop();
                        // Soltar los transforms al terminar: el contenedor se recicla al scrollear.
                        foreach (var r in filas) r.RenderTransform = null;
                    }
                });
                _cascada.Start();
            }, DispatcherPriority.Background);
        }

        /// <summary>Muestra la vista tabla o la vista lista.</summary>
        private void Vista(bool tabla)
        {
            var det = DataContext as ViewModels.DetalleWidget;
            // Con ítems, la lista es la vista inicial; la tabla, solo si el detalle la tiene.
            var mostrarTabla = det?.TieneTabla == true && (tabla || det?.TieneItems != true);
            Tabla.IsVisible = mostrarTabla;
            Lista.IsVisible = !mostrarTabla;
            VerLista.Classes.Set("activa", !mostrarTabla);
            VerTabla.Classes.Set("activa", mostrarTabla);
        }

        /// <summary>Anima la apertura del cajón: fondo que aparece y cajón que se desliza a la izquierda.</summary>
        public void Animar()
        {
            var t = Cajon.RenderTransform as TranslateTransform ?? new TranslateTransform();
            Cajon.RenderTransform = t;
            // Reloj de pared: el resultado es el mismo en 60 y en 240 Hz.
            var inicio = DateTime.UtcNow;
            // The drawer starts 120 px to the right and invisible, and slides to 0.
            t.X = 120;
            Cajon.Opacity = 0;
            Fondo.Opacity = 0;
            _reloj?.Stop();
            _reloj = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Normal, (_, _) =>
            {
                var p = Math.Clamp((DateTime.UtcNow - inicio).TotalMilliseconds / 300.0, 0, 1);
                var u = 1 - Math.Pow(1 - p, 3);            // ease-out cúbico
                t.X = 120 * (1 - u);
                // Opacity grows 1.6 times faster than progress, so the drawer is fully opaque at p
                // = 0.625 (187.5 ms of 300), before the slide ends.
                Cajon.Opacity = Math.Min(1, p * 1.6);
                Fondo.Opacity = u;
                if (p >= 1) _reloj?.Stop();
            });
            _reloj.Start();
        }

        /// <summary>Anima el cierre del cajón y avisa al terminar (para retirar el overlay).</summary>
        public void AnimarCierre(Action alTerminar)
        {
            // A close request that arrives while closing is ignored, so alTerminar runs once per
            // close. With reduced motion the flag is never set, and every call invokes alTerminar
            // at once.
            if (_cerrando) return;
            if (Controls.MovimientoReducido.Activo) { alTerminar(); return; }
            _cerrando = true;

            var t = Cajon.RenderTransform as TranslateTransform ?? new TranslateTransform();
            Cajon.RenderTransform = t;
            var inicio = DateTime.UtcNow;
            // Stopping the opening timer keeps two timers from writing t.X and the opacities at
            // the same time.
            _reloj?.Stop();
            _reloj = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Normal, (_, _) =>
            {
                var p = Math.Clamp((DateTime.UtcNow - inicio).TotalMilliseconds / 220.0, 0, 1);
                // Cubic ease-in: at p = 0.5, u = 0.125, so the drawer has moved 17.5 of its 140
                // px.
                var u = p * p * p;                         // ease-in: arranca suave
                t.X = 140 * u;
                Cajon.Opacity = 1 - u;
                // The backdrop fades linearly, so it clears faster than the drawer early in the
                // close.
                Fondo.Opacity = 1 - p;
                if (p >= 1)
                {
                    _reloj?.Stop();
                    _cerrando = false;
                    // The reset below runs after the callback, so the drawer is made visible again
                    // only once alTerminar has returned.
                    alTerminar();
                    // Volver al estado inicial por si la instancia se reutiliza.
                    t.X = 0; Cajon.Opacity = 1; Fondo.Opacity = 1;
                }
            });
            _reloj.Start();
        }

        private ViewModels.DetalleWidget? _detalle;

        /// <summary>Arma las columnas de la vista tabla a partir del detalle.</summary>
        private void ArmarTabla(ViewModels.DetalleWidget? d)
        {
            // Columns and source are cleared first. A null detail leaves an empty grid.
            Tabla.Columns.Clear();
            Tabla.ItemsSource = null;
            if (d == null) return;

            if (d.TablaDeItems)
            {
                // Tabla de items: los atributos salen a columnas y la columna «Marcar»
                // (mismo círculo/check del item en lista) se materializa solo si algún item la
                // pide. El check sustituye al círculo al marcar.
                if (d.Items.Any(i => i.EsMarcable))
                    Tabla.Columns.Add(new DataGridTemplateColumn
                    {
                        Header = "", Width = new DataGridLength(44),
                        CellTemplate = new FuncDataTemplate<ViewModels.ItemDetalle>((it, _) =>
                        {
                            var vacio = new PathIcon { Width = 18, Height = 18, Opacity = 0.6 };
                            vacio.Classes.Add("circulo");
                            vacio.Data = (Geometry?)Application.Current!.FindResource("CrmCirculo");
                            // Both icons share one Panel. Pendiente shows the circle and Hecho
                            // shows the check in the same spot.
                            vacio.Bind(IsVisibleProperty, new Binding(nameof(ViewModels.ItemDetalle.Pendiente)));
                            var lleno = new PathIcon { Width = 18, Height = 18 };
                            lleno.Data = (Geometry?)Application.Current!.FindResource("CrmCheckCirculo");
                            lleno.Bind(TemplatedControl.ForegroundProperty,
                                lleno.GetResourceObservable("TextoExito"));
                            lleno.Bind(IsVisibleProperty, new Binding(nameof(ViewModels.ItemDetalle.Hecho)));
                            var btn = new Button();
                            btn.Classes.Add("marcar-detalle");
                            btn.Width = 30;
                            btn.Height = 30;
                            // The Click handler in the constructor reads the item from this Tag.
                            btn.Tag = it;
                            var pila = new Panel();
                            pila.Children.Add(vacio);
                            pila.Children.Add(lleno);
                            btn.Content = pila;
                            ToolTip.SetTip(btn, "Marcar o desmarcar");
                            return btn;
                        })
                    });
                for (var c = 0; c < d.Columnas.Length; c++)
                {
                    var col = new DataGridTextColumn
                    {
                        Header = d.Columnas[c].ToUpperInvariant(),
                        Binding = new Binding($"{nameof(ViewModels.ItemDetalle.Celdas)}[{c}]"),
                        Width = DataGridLength.Auto,
                        MaxWidth = 340
                    };
                    // Numericas holds column indexes. Those columns get the «num» cell class.
                    if (d.Numericas.Contains(c)) col.CellStyleClasses.Add("num");
                    Tabla.Columns.Add(col);
                }
                // La tabla toma Visibles y no Items, a propósito.
                Tabla.ItemsSource = d.Visibles;
                return;
            }
            for (var c = 0; c < d.Columnas.Length; c++)
            {
                var col = new DataGridTextColumn
                {
                    Header = d.Columnas[c].ToUpperInvariant(),
                    Binding = new Binding($"[{c}]"),
                    Width = DataGridLength.Auto,
                    MaxWidth = 340
                };
                if (d.Numericas.Contains(c)) col.CellStyleClasses.Add("num");
                Tabla.Columns.Add(col);
            }
            Tabla.ItemsSource = d.Filas;
        }
    }
}
