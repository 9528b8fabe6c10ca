/*
 * Handles the purchase screen's events: it classifies item descriptions, checks typed routes,
 * moves focus along a row's numeric fields on Enter, saves the selected purchase line and exports
 * labels. ClaseDescripcion_LostFocus tries three classification sources in order: the list read
 * once from a JSON file into _motorLocal, then the SQLite table Articulo_Clasificacion, then the
 * view model's remote evaluation. Enter reaches OnKeyDown or a field's own KeyDown handler. Each
 * handler either moves focus to the next field or calls VerificarClaseYSalvarProductoAsync, which
 * checks the class, saves, refreshes and refocuses the save button. Static builders create bound
 * controls for templates, and ComprasVisualConverters chooses black or white text for a hex
 * background.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity; // Requerido para RoutedEventArgs
using Avalonia.Layout;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using PrivoRix.Services;
using PrivoRix.Models; 
using System.Collections.Generic; 
using System.Diagnostics;
using System.IO; 
using System.Text.Json; 
using Microsoft.Data.Sqlite;
using Avalonia.Input;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ComprasView : UserControl
    {
        /// <summary>
        /// Created in the constructor and shared by every handler. Most handlers start its methods
        /// with a discard, so the handler returns before that work ends.
        /// </summary>
        private readonly ComprasViewModel _vm;
        
        // Cache de clasificaciones del motor local
        private List<ClasificacionLocalizacionModel> _motorLocal = new();
        
        /// <summary>
        /// Builds the XAML tree, then creates its own ComprasViewModel and binds it. It starts
        /// loading the classification JSON without awaiting it, so a handler that reads _motorLocal
        /// before the load finishes sees the empty initial list.
        /// </summary>
        public ComprasView()
        {
            // Must run before the handlers call FindControl, since the named controls only exist
            // after the markup is loaded.
            InitializeComponent();
            _vm = new ComprasViewModel();
            DataContext = _vm;

            // Disparar carga local del Motor JSON en segundo plano
            _ = CargarMotorLocalAsync();
        }

        // ==========================================
        // 🧠 INTELIGENCIA DE CLASIFICACIÓN Y BÚSQUEDA
        // ==========================================
        private async Task CargarMotorLocalAsync()
        {
            // The path comes from CatalogoArticulosService.RutaMotorGlobal. If the file is missing
            // nothing happens, and any read or parse exception is swallowed, so in both cases
            // _motorLocal keeps its empty list.
            try
            {
                var ruta = CatalogoArticulosService.RutaMotorGlobal;
                if (File.Exists(ruta))
                {
                    // Sincronización asíncrona inmediata: Sin bloquear interfaz
                    using var stream = File.OpenRead(ruta);
                    // ConfigureAwait(false) lets the assignment below run on a thread-pool thread.
                    // The field is replaced by a new list reference rather than filled in place.
                    var coleccion = await JsonSerializer.DeserializeAsync<ColeccionClasificacionesModel>(stream).ConfigureAwait(false);
                    // A null collection and a null Clasificaciones property both fall back to an
                    // empty list, so later LINQ over _motorLocal never sees null.
                    _motorLocal = coleccion?.Clasificaciones ?? new List<ClasificacionLocalizacionModel>();
                }
            }
            catch { }
        }

        /// <summary>
        /// Refills the suggestions on every keystroke with names that contain the typed text
        /// anywhere, ignoring case, kept in file order and capped at eight. Empty text matches
        /// every non-null name, so an empty box lists the first eight entries. Example: typing
        /// 'lij' lists every name containing 'LIJ', 'Lij' and so on, up to eight.
        /// </summary>
        private void TxtMotorClase_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (sender is AutoCompleteBox acb)
            {
                // Filtro instantáneo local en memoria
                acb.ItemsSource = _motorLocal
                    .Where(c => c.Nombre != null && c.Nombre.Contains(acb.Text ?? "", StringComparison.OrdinalIgnoreCase))
                    .Select(c => c.Nombre)
                    .Take(8)
                    .ToList();
            }
        }

        /// <summary>
        /// When a row's description box loses focus, tries the classification sources in order and
        /// stops at the first hit: the in-memory _motorLocal list, then the Articulo_Clasificacion
        /// table, then the view model's EvaluarClaseDescripcionAsync. The last one is started only
        /// if both local sources find nothing.
        /// </summary>
        private async void ClaseDescripcion_LostFocus(object? sender, RoutedEventArgs e)
        {
            // Acts only when the box sits in a row whose DataContext is a ComprasDetalleViewModel.
            // Other senders wired to this handler are ignored.
            if (sender is TextBox txt && txt.DataContext is PrivoRix.ViewModels.ComprasDetalleViewModel detalle)
            {
                // Si la fila ya está clasificada correctamente en local, abortar peticiones a red
                if (!string.IsNullOrWhiteSpace(txt.Text) && detalle.Clase != "...")
                {
                    // A box with text whose class is anything other than the '...' placeholder
                    // counts as already classified, so no lookup runs. An empty box always
                    // continues, even when a class is already set.
                    return;
                }

                // Evaluar en memoria si la descripción equivale a una clasificación local beneficiosa
                var match = _motorLocal.FirstOrDefault(x => x.Nombre != null && (txt.Text ?? "").Contains(x.Nombre, StringComparison.OrdinalIgnoreCase));
                
                // This containment test runs the opposite way from the autocomplete filter: the
                // description must contain a known class name. If several names occur in the text,
                // the one listed first in the file wins.
                if (match != null)
                {
                    // Fills the row from the entry: the class name, the remote-lookup flag
                    // cleared, the entry's color (or a fixed fallback when it has none) and
                    // Embalaje converted to text.
                    detalle.Clase = match.Nombre;
                    detalle.ClaseNecesitaSap = false;
                    detalle.ClaseColor = match.Color ?? "#94A3B8";
                    detalle.ClaseDireccionEmbalaje = match.Embalaje.ToString();
                    
                    // Awaited here, unlike the SQLite branch below, so the handler continues only
                    // after the view model has applied the class.
                    await _vm.SetClaseDetalle(detalle, match.Nombre);
                    return;
                }
                else if (!string.IsNullOrWhiteSpace(txt.Text))
                {
                    // Second source, used only for non-blank text. It opens a connection to the
                    // path from Conexion.ObtenerRutaBDActiva on each focus loss. A database error
                    // is swallowed and control falls through to the remote lookup.
                    try
                    {
                        using var conn = new SqliteConnection($"Data Source={Conexion.ObtenerRutaBDActiva()}");
                        await conn.OpenAsync();
                        
                        var cmd = conn.CreateCommand();
                        // Rows come back longest Prefijo first, and the first Clase found in the
                        // description, ignoring case, wins; Prefijo only sets the order. Null or
                        // blank Clase values are skipped.
                        cmd.CommandText = "SELECT Clase, GrupoEmpaque FROM Articulo_Clasificacion ORDER BY length(Prefijo) DESC";
                        using var reader = await cmd.ExecuteReaderAsync();
                        
                        while (await reader.ReadAsync())
                        {
                            var clase = reader.IsDBNull(0) ? "" : reader.GetString(0);
                            if (!string.IsNullOrWhiteSpace(clase) && txt.Text!.Contains(clase, StringComparison.OrdinalIgnoreCase))
                            {
                                // Unlike the JSON branch, only the class and the flag are set
                                // here. Color and packing direction keep their values, and
                                // SetClaseDetalle is not awaited.
                                detalle.Clase = clase;
                                detalle.ClaseNecesitaSap = false;
                                
                                _ = _vm.SetClaseDetalle(detalle, clase);
                                return; // Cortar ejecución al encontrar el primer match local
                            }
                        }
                    }
                    catch { }
                }

                // Si no hay match local, aplicamos la búsqueda en red (SAP)
                _ = _vm.EvaluarClaseDescripcionAsync(detalle, txt.Text);
            }
        }
        
        // ==========================================
        // ⚡ ENTER OPERATIVO: AUTOCOMPLETAR Y SALTAR
        // Exportamos el texto a la ficha y saltamos al campo numérico
        // ==========================================
        private void DescripcionBox_KeyDown(object? sender, KeyEventArgs e)
        {
            // Enter only. Copies the typed text into the row's Descripcion at once, schedules a
            // jump to a numeric field and starts polling for a route suggestion. The key is not
            // marked handled, so Enter still reaches OnKeyDown.
            if (e.Key == Key.Enter && sender is TextBox txt)
            {
                var valorInput = txt.Text ?? "";

                // Cambiamos forzosamente el ViewModel para que la ficha visual del producto se actualice de inmediato.
                if (txt.DataContext is ComprasDetalleViewModel fila)
                {
                    fila.Descripcion = valorInput;
                }

                // ValidarFocoBotonPermitido returns something other than 'save' only when the
                // focused element is a button tagged 'costo', 'cantidad' or 'desc1'. The jumps
                // below happen only in that case.
                var botonActual = ValidarFocoBotonPermitido();

                // [Lógica de Navegación]: Saltar al campo numérico correcto según columna visual activa
                if (botonActual == "costo" || botonActual == "desc1")
                {
                    // The 50 ms delay and the post back to the UI thread make the focus change run
                    // after the current key event. Both 'costo' and 'desc1' target TxtCosto, and
                    // the whole text is selected so typing replaces it.
                    System.Threading.Tasks.Task.Delay(50).ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (this.FindControl<TextBox>("TxtCosto") is TextBox t) 
                        { 
                            t.Focus(); 
                            t.SelectionStart = 0; 
                            t.SelectionEnd = t.Text?.Length ?? 0; 
                        }
                    }));
                }
                else if (botonActual == "cantidad")
                {
                    // Same deferred jump for 'cantidad', aimed at TxtCantidad with its text
                    // selected.
                    System.Threading.Tasks.Task.Delay(50).ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (this.FindControl<TextBox>("TxtCantidad") is TextBox t) 
                        { 
                            t.Focus(); 
                            t.SelectionStart = 0; 
                            t.SelectionEnd = t.Text?.Length ?? 0; 
                        }
                    }));
                }

                // Not awaited, so polling runs alongside the deferred focus jump.
                _ = EsperarAutocompletadoSap(txt);
            }
        }

        /// <summary>
        /// Polls the box's Tag every 100 ms, up to 25 times (about 2.5 s). The first non-blank Tag
        /// that is not a CatalogoRow is used, and its text is taken as the route. Input shorter
        /// than 3 characters stops at once. Example: 'ab' returns at once, and 'abc' with no usable
        /// Tag within 25 tries ends with nothing changed.
        /// </summary>
        private async System.Threading.Tasks.Task EsperarAutocompletadoSap(TextBox box)
        {
            string textoInput = box.Text ?? "";
            if (textoInput.Length < 3) return;

            for (int i = 0; i < 25; i++) // Esperar hasta 2.5 seg que el Backend responda
            {
                await System.Threading.Tasks.Task.Delay(100);
                var sugerencia = box.Tag?.ToString();

                // A Tag that holds a CatalogoRow does not count, and polling goes on.
                if (!string.IsNullOrWhiteSpace(sugerencia) && box.Tag is not CatalogoRow)
                {
                    var ruta = box.Tag.ToString();
                    
                    // Model changes and focus are posted to the UI thread. A purchase row gets the
                    // route, a cleared route flag, its class applied again and the macro house
                    // evaluated. A ProductoModel gets only the route, the flag and the macro
                    // evaluation.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (box.DataContext is ComprasDetalleViewModel fila)
                        {
                            fila.Ruta = ruta;
                            fila.RutaNecesitaSap = false;

                            // Si ya hay clase local o SAP para esta ruta, enganchamos igual
                            var clasePredefinida = box.Tag is ComprasDetalleViewModel ? ((ComprasDetalleViewModel)box.Tag).Clase : "";
                            // The class passed is the Tag's Clase only when the Tag is itself a
                            // ComprasDetalleViewModel; otherwise an empty string is passed.
                            _ = _vm.SetClaseDetalle(fila, clasePredefinida);
                            _ = _vm.EvaluarMacroCasaArticulo(fila);
                        }
                        else if (box.DataContext is ProductoModel prod)
                        {
                            // Caso Edición de Ficha Rápida: Actualizar el modelo de ficha en pantalla
                            prod.Ruta = ruta;
                            prod.RutaNecesitaSap = false;
                            _ = _vm.EvaluarMacroCasaArticulo(prod);
                        }

                        // In both cases focus then moves to TxtLoc, if a control by that name is
                        // found.
                        if (this.FindControl<TextBox>("TxtLoc") is TextBox po) po.Focus();
                    });
                    // Stops after the first usable Tag, so the updates run only once.
                    break;
                }
            }
        }

        // ==========================================
        // 🎯 CONTROL DE FOCO, RESALTADOS Y BLOQUEO DE BOTONES
        // ==========================================
        private string? ValidarFocoBotonPermitido()
        {
            // Reads the focused element from the top-level focus manager. If the top level or the
            // manager is null, the result is null and the method ends with 'save'.
            var focusedElement = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
            // Only these four tag values pass through. A focused button with any other tag falls
            // to the checks below.
            if (focusedElement is Button btn && (btn.Tag?.ToString() == "save" || btn.Tag?.ToString() == "costo" || btn.Tag?.ToString() == "cantidad" || btn.Tag?.ToString() == "desc1"))
            {
                return btn.Tag.ToString();
            }

            if (focusedElement is Control control)
            {
                // The Grid scan can only return 'save', the same value returned when nothing is
                // found. So every path except the tagged-button case returns 'save'.
                var myColumnContainer = control.FindAncestorOfType<Grid>();
                if (myColumnContainer != null)
                {
                    // Buscar el botón Guardar dentro del contenedor
                    foreach (Control child in myColumnContainer.Children.OfType<Control>())
                    {
                        if (child is Button btnHijo && btnHijo.Tag?.ToString() == "save")
                        {
                            return "save"; 
                        }
                    }
                }
            }
            return "save"; 
        }

        // Handler para AutoCompleteBox de Descripción
        private void Descripcion_LostFocus(object? sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Copies the column widths covered by the focused autocomplete box from its row grid to
        /// the list's 'HeaderVivo' header grid. It acts only when the box's parent is a Grid inside
        /// a ListBoxItem that a ListBox hosts through its ItemsPresenter.
        /// </summary>
        private void AutoCat_GotFocus(object? sender, GotFocusEventArgs e)
        {
            if (sender is AutoCompleteBox acb && acb.Parent is Grid autoGrid)
            {
                var myContainer = autoGrid.FindAncestorOfType<Avalonia.Controls.Primitives.TemplatedControl>();
                if (myContainer is ListBoxItem listBoxItem && listBoxItem.Parent is ItemsPresenter itemsPresenter && itemsPresenter.TemplatedParent is ListBox listBox)
                {
                    var rowHeader = listBox.FindControl<Grid>("HeaderVivo");
                    if (rowHeader != null)
                    {
                        // The starting column comes from child order and spans, not from
                        // Grid.Column. It starts at -1 and adds the span of each child placed
                        // before the box. Example: children A (span 1) and B (span 2), then the
                        // box, give -1 + 1 + 2 = 2.
                        int realCol = -1;
                        foreach (var child in autoGrid.Children)
                        {
                            if (ReferenceEquals(child, acb)) break;
                            realCol += Avalonia.Controls.Grid.GetColumnSpan(child);
                        }
                        int colSpan = Avalonia.Controls.Grid.GetColumnSpan(acb);
                        int colCount = autoGrid.ColumnDefinitions.Count;
                        if (colCount == 0 && listBox.DataContext is ComprasViewModel vm) colCount = vm.NumColumnas;

                        // Example: start 2, colSpan 2 and 6 row columns give endCol = min(5, 2 + 2
                        // - 1) = 3, so columns 2 and 3 are copied. When the row grid has no column
                        // definitions, NumColumnas bounds endCol, but the loop also stops at the
                        // row grid's own count of zero.
                        int endCol = Math.Min(colCount - 1, realCol + colSpan - 1);
                        // A negative start (the box is the first child) is clamped to 0. The loop
                        // also stops at the header's column count, so a shorter header is never
                        // indexed past its end.
                        for (int c = Math.Max(0, realCol); c <= endCol && c < autoGrid.ColumnDefinitions.Count && c < rowHeader.ColumnDefinitions.Count; c++)
                        {
                            rowHeader.ColumnDefinitions[c].Width = autoGrid.ColumnDefinitions[c].Width;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same width copy as AutoCat_GotFocus when the box loses focus, using the row
        /// grid's widths at that moment.
        /// </summary>
        private void AutoCat_LostFocus(object? sender, RoutedEventArgs e)
        {
            if (sender is AutoCompleteBox acb && acb.Parent is Grid autoGrid)
            {
                var myContainer = autoGrid.FindAncestorOfType<Avalonia.Controls.Primitives.TemplatedControl>();
                if (myContainer is ListBoxItem listBoxItem && listBoxItem.Parent is ItemsPresenter itemsPresenter && itemsPresenter.TemplatedParent is ListBox listBox)
                {
                    var rowHeader = listBox.FindControl<Grid>("HeaderVivo");
                    if (rowHeader != null)
                    {
                        int realCol = -1;
                        foreach (var child in autoGrid.Children)
                        {
                            if (ReferenceEquals(child, acb)) break;
                            realCol += Avalonia.Controls.Grid.GetColumnSpan(child);
                        }
                        int colSpan = Avalonia.Controls.Grid.GetColumnSpan(acb);
                        int colCount = autoGrid.ColumnDefinitions.Count;
                        if (colCount == 0 && listBox.DataContext is ComprasViewModel vm) colCount = vm.NumColumnas;

                        int endCol = Math.Min(colCount - 1, realCol + colSpan - 1);
                        for (int c = Math.Max(0, realCol); c <= endCol && c < autoGrid.ColumnDefinitions.Count && c < rowHeader.ColumnDefinitions.Count; c++)
                        {
                            rowHeader.ColumnDefinitions[c].Width = autoGrid.ColumnDefinitions[c].Width;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Arrow keys cycle the description box through its current suggestions. Enter closes the
        /// suggestions, moves focus to the save button and starts the description evaluation.
        /// </summary>
        private void AutoCat_KeyDown(object? sender, KeyEventArgs e)
        {
            if (sender is AutoCompleteBox acb)
            {
                // 1. Manejo de Flechas Inteligentes para Selector de SAP en Descripción
                if (acb.Name == "BoxDescripcionCompra" && acb.DataContext is ComprasDetalleViewModel fila && acb.ItemsSource is System.Collections.Generic.IList<string> itemsList && itemsList.Count > 0)
                {
                    // Only for BoxDescripcionCompra bound to a purchase row with a non-empty
                    // IList<string> ItemsSource. The position is kept on the row in
                    // SugerenciaIndex, so it carries over between key presses. Down wraps around:
                    // with 3 items, index 2 goes to 0.
                    if (e.Key == Key.Down)
                    {
                        int idx = fila.SugerenciaIndex;
                        idx++;
                        if (idx >= itemsList.Count) idx = 0;
                        fila.SugerenciaIndex = idx;
                        acb.Text = itemsList[idx];
                        e.Handled = true;
                        return;
                    }
                    else if (e.Key == Key.Up)
                    {
                        // Up wraps the other way: index 0 goes to Count - 1, which is 2 with 3
                        // items. Both arrows mark the event handled so later handlers skip it.
                        int idx = fila.SugerenciaIndex;
                        idx--;
                        if (idx < 0) idx = itemsList.Count - 1;
                        fila.SugerenciaIndex = idx;
                        acb.Text = itemsList[idx];
                        e.Handled = true;
                        return;
                    }
                }

                // The focused element is read before focus moves. So _pendingFocusTargetOnEnter
                // records where the user was, not the save button.
                if (e.Key == Key.Enter)
                {
                    var focusedElement = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
                    
                    // 1. Cancelar de inmediato el pop-up del AutoCompleteBox colapsándolo al limpiar su lista de datos.
                    acb.ItemsSource = null;

                    // Focus moves to BtnGuardarCompra, found by name in this view. If no such
                    // button is found, focus stays where it was.
                    if (this.FindControl<Button>("BtnGuardarCompra") is Button btnGuardar)
                    {
                        btnGuardar.Focus();
                    }

                    // Guardar objetivo de foco pendiente (opcional)
                    _pendingFocusTargetOnEnter = focusedElement is Control ctrl ? ctrl : null;
                    
                    // 2. Ejecutar inyección y evaluación directa sin depender de LostFocus
                    acb.IsTextCompletionEnabled = false;
                    acb.IsTextCompletionEnabled = true;
                    
                    // Evaluation starts here instead of on focus loss, only for non-blank text on
                    // a purchase row, and is not awaited.
                    if (acb.DataContext is ComprasDetalleViewModel detalle && !string.IsNullOrWhiteSpace(acb.Text))
                    {
                        _ = _vm.EvaluarClaseDescripcionAsync(detalle, acb.Text);
                    }
                    
                    // Enter is not marked handled in this branch.
                    return;
                }
            }
        }
        
        // ==========================================
        // ⚙️ ABASTO/REPO: RESTAR SUGERIDOS
        // ==========================================
        private string _ultimaRutaValidada = "";
        /// <summary>
        /// Checks a typed route on focus loss, for a purchase row or a ClasificacionModalViewModel.
        /// Manual routes go straight to ProcesarClasificacionRutaAsync. A route picked from the
        /// list first gets a SapHanaService lookup on a background thread and is then processed on
        /// the UI thread. _ultimaRutaValidada holds the last route handled, so focus losses with
        /// unchanged text do nothing.
        /// </summary>
        private async void Ruta_LostFocus(object? sender, RoutedEventArgs e)
        {
            if (sender is AutoCompleteBox acb)
            {
                string ruta = acb.Text ?? "";

                // Validar localmente contenido vacío o ceros estructurales
                if (string.IsNullOrWhiteSpace(ruta) || ruta == "0.00.0.0" || ruta == "0000000000000000000")
                {
                    // Si el setter ya la autocalculó (RutaNecesitaSap = false), respetarla para no colapsar la casilla
                    if (acb.DataContext is ComprasDetalleViewModel det && !det.RutaNecesitaSap)
                    {
                        // An empty or all-zero route stops here when the bound model's
                        // RutaNecesitaSap is already false, so leaving the box does not reprocess
                        // or clear that route.
                        return;
                    }
                    if (acb.DataContext is PrivoRix.ViewModels.ClasificacionModalViewModel clasModal1 && !clasModal1.RutaNecesitaSap)
                    {
                        return;
                    }
                    _ultimaRutaValidada = ""; // Limpiar caché para forzar pintado estándar
                }
                else
                {
                    // Ruta muy corta (sin descripción asociada) o cacheada: no consultar red
                    if (ruta.Length < 6 || ruta == _ultimaRutaValidada) return;
                }

                // Si el texto escrito coincide con el Tag guardado, es la opción válida del Picker, no es manual
                bool esOpcionValidaDePicker = false;
                // Non-blank routes shorter than 6 characters, or equal to the last one handled,
                // returned above. Example: '12345' is ignored, and a valid route entered twice in
                // a row is processed once. A string Tag equal to the text marks a pick from the
                // list; any other Tag, or edited text, counts as manual.
                if (acb.Tag is string tagStr && tagStr == ruta)
                {
                    esOpcionValidaDePicker = true;
                }

                // Recorded before any await, so a second focus loss with the same text during slow
                // processing is already skipped.
                _ultimaRutaValidada = ruta;
                // The 'modified' style class is removed on both paths below.
                acb.Classes.Remove("modified");

                // Si es manual puro (sin descripción), reposamos en Masters y NO disparamos red
                if (!esOpcionValidaDePicker)
                {
                     if (acb.DataContext is ComprasDetalleViewModel det)
                     {
                         // Awaited, and the remote lookup is never started for a manual route.
                         await _vm.ProcesarClasificacionRutaAsync(det, ruta);
                     }
                     else if (acb.DataContext is PrivoRix.ViewModels.ClasificacionModalViewModel clasModal2)
                     {
                         await _vm.ProcesarClasificacionRutaAsync(clasModal2, ruta);
                     }
                     return; // Cortar ejecución aquí: No se llama a SearchRouteFromSAPAsync()
                }

                // Evaluar red SAP en segundo plano SOLO si la ruta proviene del Picker
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // A new service instance is created for each lookup, on the thread pool.
                        // Exceptions from the lookup or the post are swallowed and leave the model
                        // unchanged.
                        var sapSvc = new SapHanaService();
                        var jerarquia = await sapSvc.SearchRouteFromSAPAsync(ruta);
                        // The result is applied on the UI thread, where the bound view-model
                        // properties are changed.
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            if (acb.DataContext is ComprasDetalleViewModel det2)
                            {
                                // Only a non-blank hierarchy clears the row's route flag, and the
                                // route is processed either way. The modal model is processed with
                                // no flag change.
                                if (!string.IsNullOrWhiteSpace(jerarquia))
                                {
                                    det2.RutaNecesitaSap = false;
                                }
                                _ = _vm.ProcesarClasificacionRutaAsync(det2, ruta);
                            }
                            else if (acb.DataContext is PrivoRix.ViewModels.ClasificacionModalViewModel clasModal2)
                            {
                                _ = _vm.ProcesarClasificacionRutaAsync(clasModal2, ruta);
                            }
                        });
                    }
                    catch { }
                });
            }
        }
        /// <summary>
        /// Matches the typed supply name against AbastosOptions, exactly and ignoring case. A match
        /// sets both the code and the option's own spelling of the name; no match keeps the text as
        /// typed with an empty code. Products that have a Codigo are then enriched from the local
        /// master; the rest only get the macro house evaluation.
        /// </summary>
        private void Origen_LostFocus(object? sender, RoutedEventArgs e)
        {
            if (sender is AutoCompleteBox acb && acb.DataContext is ProductoModel prod)
            {
                string nombre = acb.Text ?? "";
                var opcion = _vm.AbastosOptions.FirstOrDefault(o => (o.Abasto ?? "").Equals(nombre, StringComparison.OrdinalIgnoreCase));
                if (opcion != null)
                {
                    prod.CodOriMac = opcion.Codigo ?? "";
                    prod.Abasto = opcion.Abasto ?? "";
                }
                else
                {
                    prod.CodOriMac = ""; // Libre / Manual
                    prod.Abasto = nombre;
                }
                
                // Merge de casas de macros al salir de la columna Abasto
                if (!string.IsNullOrEmpty(prod.Codigo))
                    _ = _vm.EnriquecerProductoDesdeMaestroLocalAsync(prod);
                else
                    _ = _vm.EvaluarMacroCasaArticulo(prod);
            }
        }

        /// <summary>
        /// Acts only when the box's DataContext is a ComprasViewModel, and calls
        /// SeleccionarProveedorSapAsync on that bound instance rather than on _vm.
        /// </summary>
        private void Proveedor_LostFocus(object? sender, RoutedEventArgs e)
        {
            if (sender is AutoCompleteBox acb && acb.DataContext is ComprasViewModel vm)
            {
                // Forzar la evaluación del Proveedor al perder el foco (útil para catálogo vacío al inicio)
                _ = vm.SeleccionarProveedorSapAsync();
            }
        }

        // ==========================================
        // 🎯 SECUENCIA OPERATIVA DE ENTER
        // ==========================================
        private Control? _pendingFocusTargetOnEnter;

        /// <summary>
        /// Central Enter router for the view. The base handler runs first. A focused control that
        /// is enabled, focusable and visible, and is neither BtnGuardarCompra nor a Panel, is
        /// stored as the pending target, and the branch taken depends on its kind. With no such
        /// control, Enter saves through VerificarClaseYSalvarProductoAsync.
        /// </summary>
        protected override async void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Enter)
            {
                var focusedElement = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
                var btnSave = this.FindControl<Button>("BtnGuardarCompra");
                var boxRuta = this.FindControl<AutoCompleteBox>("BoxRuta");

                // Evaluación central de foco
                bool isFocusedFocusable = false;
                // All of these checks must pass. A disabled or hidden focused control counts as no
                // focus and leads to a save.
                if (focusedElement is Control ctrlFoc && ctrlFoc.IsEffectivelyEnabled && ctrlFoc.Focusable && ctrlFoc.IsEffectivelyVisible)
                {
                    // Evitar que se quede retenido en contenedores o el propio botón Guardar del scope actual
                    if (!(ctrlFoc is Button btn && btn.Name == "BtnGuardarCompra") && !(ctrlFoc is Panel))
                    {
                        isFocusedFocusable = true;
                    }
                }

                if (isFocusedFocusable)
                {
                    _pendingFocusTargetOnEnter = (focusedElement as Control);
                    // Marked handled before branching, so Enter stops here even in branches that
                    // then do nothing.
                    e.Handled = true;

                    // Si el usuario estaba posicionado en un campo manual, botón Costo o en la grilla REPO, forzar Guardar
                    if (focusedElement is Button btnFoc && (btnFoc.Name == "BtnCosto" || btnFoc.Classes.Contains("btn-calc-planta")))
                    {
                        // BtnCosto, or any button with the 'btn-calc-planta' class, saves at once.
                        _ = VerificarClaseYSalvarProductoAsync();
                        return;
                    }
                    else if (focusedElement is AutoCompleteBox acbFoc && acbFoc.Name == "BoxDescripcionCompra")
                    {
                        // Clearing ItemsSource closes the suggestion list. A Tag whose text is
                        // 'importado_sap', and which is not a CatalogoRow, saves at once.
                        acbFoc.ItemsSource = null;
                        
                        // Si el registro fue capturado por autocompletado, saltar de inmediato a Guardar
                        if (acbFoc.Tag is not CatalogoRow && acbFoc.Tag?.ToString() == "importado_sap")
                        {
                            _ = VerificarClaseYSalvarProductoAsync();
                            return;
                        }

                        // Disparar búsqueda en segundo plano
                        if (_vm != null && _vm.ComprasEditor != null)
                        {
                            // Otherwise the editor evaluates the description with no row argument,
                            // without awaiting, and focus moves to BoxRuta.
                            _ = _vm.ComprasEditor.EvaluarClaseDescripcionAsync(fila: null, descripcionActual: acbFoc.Text ?? "");
                        }

                        if (boxRuta != null) boxRuta.Focus();
                        return;
                    }
                    else if (focusedElement is AutoCompleteBox acbFoc2 && acbFoc2.Name == "BoxRuta")
                    {
                        acbFoc2.ItemsSource = null;
                        // For BoxRuta, suggestions are cleared, a route search starts and the
                        // selected row's macro house is evaluated again, none of it awaited.
                        _ = _vm.BuscarRutasAsync(acbFoc2.Text);
                        if (_vm != null && _vm.ComprasEditor != null && _vm.ComprasEditor.SeleccionComprasDetalle != null)
                        {
                            _ = _vm.ComprasEditor.SeleccionComprasDetalle.EvaluarMacroCasaArticulo(null);
                        }
                        
                        // Saltar directo a Costo en modo edición
                        Avalonia.Controls.TextBox? txtCosto = null;
                        // TxtCosto is looked up by name first. If that fails, it is searched
                        // inside the ListBoxItem whose DataContext is the selected row, and
                        // ContainerFromItem is the fallback.
                        if (this.FindControl<Avalonia.Controls.TextBox>("TxtCosto") is Avalonia.Controls.TextBox tdc)
                        {
                            txtCosto = tdc;
                        }
                        else
                        {
                            var listbox = this.GetVisualDescendants().OfType<Avalonia.Controls.ListBox>().FirstOrDefault(lb => lb.Name == "ComprasItemsListBox");
                            if (listbox != null)
                            {
                                var container = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(listbox).OfType<Avalonia.Controls.ListBoxItem>()
                                    .FirstOrDefault(c => c.DataContext == _vm.ComprasEditor.SeleccionComprasDetalle) ?? listbox.ContainerFromItem(_vm.ComprasEditor.SeleccionComprasDetalle);
                                if (container != null)
                                {
                                    txtCosto = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(container).OfType<Avalonia.Controls.TextBox>()
                                        .FirstOrDefault(t => t.Name == "TxtCosto");
                                }
                            }
                        }
                        // If no cost box is found, the branch ends without a further step, with
                        // Enter still handled.
                        if (txtCosto != null)
                        {
                            txtCosto.Focus();
                            txtCosto.SelectAll();
                            return;
                        }
                    }
                    else if (focusedElement is TextBox tbFoc)
                    {
                        // En columnas editables de la grilla (desc1, cantidad, etc) hacer salto normal hacia Guardar
                        if (tbFoc.Classes.Contains("col-editable") || tbFoc.Name == "TxtCosto")
                        {
                            // Only text boxes with the 'col-editable' class or named TxtCosto
                            // save. Other text boxes do nothing more.
                            _ = VerificarClaseYSalvarProductoAsync();
                            return;
                        }
                    }
                    else if (focusedElement is Button)
                    {
                        // Sobre cualquier otro botón, forzar Guardar
                        _ = VerificarClaseYSalvarProductoAsync();
                        // Any other button reaching this point saves, because the BtnCosto check
                        // above comes first.
                        return;
                    }
                    else if (focusedElement is AutoCompleteBox acbGrp && acbGrp.Name == "BoxGrupoCompra")
                    {
                        // Grupo de Compra es el campo final antes de Guardar
                        acbGrp.IsDropDownOpen = false;
                        // BoxGrupoCompra is tested before the general autocomplete branch. Its
                        // dropdown is closed, focus moves to the save button and the save starts.
                        if (btnSave != null) btnSave.Focus();
                        _ = VerificarClaseYSalvarProductoAsync();
                        return;
                    }
                    else if (focusedElement is AutoCompleteBox acbOther)
                    {
                        // Other autocomplete boxes only close their dropdown and move focus to the
                        // save button. No save starts.
                        acbOther.IsDropDownOpen = false;
                        if (btnSave != null) btnSave.Focus();
                    }
                }
                else
                {
                    // No usable focused control, so it saves directly.
                    _ = VerificarClaseYSalvarProductoAsync();
                }
            }
        }

        private void Control_GotFocusPersistence(object? sender, GotFocusEventArgs e)
        {

        }
        
        /// <summary>
        /// Checks the selected row's class, then saves through GuardarProductoDesdeEditorAsync,
        /// refreshes with BuscarAsync(false) and gives focus back to BtnGuardarCompra. Two paths
        /// skip the final save: a successful remote classification of a '...' row, and the dialog
        /// for a class outside the listed set, which saves itself on yes and focuses the class box
        /// on no. Exceptions are logged with the 'COMPRAS UIEVENT ERROR' prefix.
        /// </summary>
        private async System.Threading.Tasks.Task VerificarClaseYSalvarProductoAsync()
        {
            try {
                // With no selected row, the class checks are skipped and the save below still
                // runs.
                var sel = _vm.ComprasEditor.SeleccionComprasDetalle;
                if (sel != null)
                {
                    string desc = sel.Descripcion ?? "";
                    // Uses the same containment test as ClaseDescripcion_LostFocus. A local match
                    // sets the class and the color, then falls through to the save.
                    var match = _motorLocal.FirstOrDefault(x => x.Nombre != null && desc.Contains(x.Nombre, StringComparison.OrdinalIgnoreCase));
                    
                    if (match != null)
                    {
                        sel.Clase = match.Nombre;
                        sel.ClaseNecesitaSap = false;
                        sel.ClaseColor = match.Color ?? "#94A3B8";
                        await _vm.SetClaseDetalle(sel, match.Nombre);
                    }
                    else if (!desc.Contains("Buscando SAP...") && !desc.Contains("🔒 Modo"))
                    {
                        // Verificar si ya está clasificada de fábrica o si la tenemos localmente
                        if (sel.Clase == "..." || string.IsNullOrWhiteSpace(sel.Clase) || sel.Clase == "DISCOS" || sel.Clase == "BARNICES" || sel.Clase == "REPOS" || sel.Clase == "LIJAS")
                        {
                            // Forzar validación de red ultrarrápida si no se ha validado todavía
                            if (sel.Clase == "...")
                            {
                                // Descriptions that contain the 'Buscando SAP...' or '🔒 Modo'
                                // markers skip every check and go to the save. Blank, DISCOS,
                                // BARNICES, REPOS and LIJAS go to the save unchecked. Only '...'
                                // with a description of at least 5 characters asks
                                // ObtenerClaseSapAsync; with 4 characters the row is saved with
                                // '...'.
                                if (!string.IsNullOrWhiteSpace(desc) && desc.Length >= 5)
                                {
                                    var details = await _vm.ObtenerClaseSapAsync(desc);
                                    // An empty result, or 'DESCONOCIDA' in any letter case, counts
                                    // as no result, and the row is saved as it is. A real class is
                                    // applied and the method returns without saving.
                                    if (!string.IsNullOrEmpty(details.clase) && !details.clase.Equals("DESCONOCIDA", StringComparison.OrdinalIgnoreCase))
                                    {
                                        sel.Clase = details.clase;
                                        sel.ClaseNecesitaSap = false;
                                        await _vm.SetClaseDetalle(sel, details.clase);
                                        return;
                                    }
                                }
                            }
                        }
                        else
                        {
                        // Verificar si se digitó a mano dentro del modo edición
                        bool next = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () => await _vm.ComprasEditor._actionService.AskYesNoAsync("Clase No Validada", $"La mercancía '{(desc.Length > 30 ? desc.Substring(0, 30) : desc)}...' tiene clase no validada ('{sel.Clase}').\n¿Deseas guardar el producto y actualizar el Bloque de Maestros ahora?"));
                        
                        // Any other class brings up a yes/no dialog on the UI thread, quoting at
                        // most the first 30 characters of the description. On yes it saves; a
                        // failed save returns with no refresh and no refocus.
                        if (next)
                        {
                            bool exitoTarea = await _vm.GuardarProductoDesdeEditorAsync();
                            if (!exitoTarea) return;

                            // The focus change is posted only after the refresh has finished.
                            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () => await _vm.BuscarAsync(false));
                            Avalonia.Threading.Dispatcher.UIThread.Post(() => { var btnSave = this.FindControl<Button>("BtnGuardarCompra"); if (btnSave != null) btnSave.Focus(); });
                            return;
                        }
                        else
                        {
                            // Si el usuario se negó a guardar automáticamente, mover foco al AutoCompleteBox de clase para obligar la edición manual
                            var lb = this.FindControl<ListBox>("ComprasItemsListBox");
                            // On no, focus goes to the class box, named BoxClaseLista or TxtClase,
                            // in the ListBoxItem bound to the selected row, and nothing is saved.
                            if (lb != null) {
                                var container = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(lb).OfType<ListBoxItem>()
                                    .FirstOrDefault(c => c.DataContext == sel) ?? lb.ContainerFromItem(sel);
                                if (container != null) {
                                    var boxClase = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(container).OfType<AutoCompleteBox>()
                                        .FirstOrDefault(a => a.Name == "BoxClaseLista" || a.Name == "TxtClase");
                                    if (boxClase != null) boxClase.Focus();
                                }
                            }
                            return;
                        }
                        }
                    }
                }

                // The save runs through Task.Run, and the refresh returns to the UI thread through
                // InvokeAsync. A false result skips both the refresh and the refocus.
                bool okFinal = await System.Threading.Tasks.Task.Run(() => _vm.GuardarProductoDesdeEditorAsync());
                if (okFinal) 
                {
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () => await _vm.BuscarAsync(false));
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => { var btnSave = this.FindControl<Button>("BtnGuardarCompra"); if (btnSave != null) btnSave.Focus(); });
                }
            } catch(Exception ex) {
                // Failures anywhere above, including the dialog and the remote lookup, are only
                // logged; no message is set for the user.
                Pizarra.Config.AppSettingsCore.Log($"[COMPRAS UIEVENT ERROR] {ex.Message}");
            }
        }

        /// <summary>
        /// Enter in the first discount field starts ProcesarDescuentoInteligenteAsync for the row
        /// without awaiting it. Focus then moves to the same row's TxtCantidad, with its text
        /// selected. The row's ListBoxItem is found among the list's visual descendants by
        /// DataContext, with ContainerFromItem as the fallback.
        /// </summary>
        private void TxtDesc1_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && sender is TextBox txt && txt.DataContext is PrivoRix.ViewModels.ComprasDetalleViewModel fila)
            {
                _ = _vm.ProcesarDescuentoInteligenteAsync(fila);
                e.Handled = true;
                
                var listbox = this.FindControl<ListBox>("ComprasItemsListBox");
                if (listbox != null) {
                    var container = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(listbox).OfType<ListBoxItem>()
                        .FirstOrDefault(c => c.DataContext == fila) ?? listbox.ContainerFromItem(fila);
                    if (container != null) {
                        var tbCantidad = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(container).OfType<TextBox>()
                            .FirstOrDefault(t => t.Name == "TxtCantidad");
                        if (tbCantidad != null) {
                            tbCantidad.Focus();
                            tbCantidad.SelectAll();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same as the first discount handler, except that focus moves to the row's TxtLote.
        /// </summary>
        private void TxtDesc2_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && sender is TextBox txt && txt.DataContext is PrivoRix.ViewModels.ComprasDetalleViewModel fila)
            {
                _ = _vm.ProcesarDescuentoInteligenteAsync(fila);
                e.Handled = true;
                
                var listbox = this.FindControl<ListBox>("ComprasItemsListBox");
                if (listbox != null) {
                    var container = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(listbox).OfType<ListBoxItem>()
                        .FirstOrDefault(c => c.DataContext == fila) ?? listbox.ContainerFromItem(fila);
                    if (container != null) {
                        var tbLote = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(container).OfType<TextBox>()
                            .FirstOrDefault(t => t.Name == "TxtLote");
                        if (tbLote != null) {
                            tbLote.Focus();
                            tbLote.SelectAll();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On Enter or Tab, parses the cost, starts a price recalculation with the arguments
        /// 'Calculo' and 'Costo_Manual', and focuses TxtCantidad. Text that cannot be parsed leaves
        /// CostoConIva unchanged, but the recalculation still runs. Tab is marked handled as well,
        /// so this jump replaces the default tab order.
        /// </summary>
        private void TxtCosto_KeyDown(object? sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Enter || e.Key == Key.Tab) && sender is TextBox txt && txt.DataContext is PrivoRix.ViewModels.ComprasDetalleViewModel fila)
            {
                // Uses the current culture and NumberStyles.Any. Example: under a culture with
                // comma decimals and dot grouping, '1.234,50' parses to 1234.50.
                if (decimal.TryParse(txt.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out decimal cost)) 
                {
                    fila.CostoConIva = cost;
                }
                // The null-conditional call skips the recalculation when ComprasEditor is null.
                _ = _vm.ComprasEditor?.RecalcularPreciosFilaAsync(fila, "Calculo", "Costo_Manual");
                e.Handled = true;
                
                var listbox = this.FindControl<ListBox>("ComprasItemsListBox");
                if (listbox != null) {
                    var container = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(listbox).OfType<ListBoxItem>()
                        .FirstOrDefault(c => c.DataContext == fila) ?? listbox.ContainerFromItem(fila);
                    if (container != null) {
                        var tbCantidad = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(container).OfType<TextBox>()
                            .FirstOrDefault(t => t.Name == "TxtCantidad");
                        if (tbCantidad != null) {
                            tbCantidad.Focus();
                            tbCantidad.SelectAll();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On Enter or Tab, stores the parsed quantity in CantidadSugerida and moves focus to the
        /// row's TxtPorcentaje. Text that cannot be parsed leaves the value unchanged. The quantity
        /// recalculation runs later, in TxtPorcentaje_KeyDown.
        /// </summary>
        private void TxtCantidad_KeyDown(object? sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Enter || e.Key == Key.Tab) && sender is TextBox txt && txt.DataContext is PrivoRix.ViewModels.ComprasDetalleViewModel fila)
            {
                if (decimal.TryParse(txt.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out decimal cant)) 
                {
                    fila.CantidadSugerida = cant;
                }
                e.Handled = true;
                
                var listbox = this.FindControl<ListBox>("ComprasItemsListBox");
                if (listbox != null) {
                    var container = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(listbox).OfType<ListBoxItem>()
                        .FirstOrDefault(c => c.DataContext == fila) ?? listbox.ContainerFromItem(fila);
                    if (container != null) {
                        var tbPorcentaje = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(container).OfType<TextBox>()
                            .FirstOrDefault(t => t.Name == "TxtPorcentaje");
                        if (tbPorcentaje != null) {
                            tbPorcentaje.Focus();
                            tbPorcentaje.SelectAll();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On Enter or Tab in the percentage field, recalculates the row, quantity first and then
        /// financials, and focuses the row's BtnCosto. If the row's container is found but has no
        /// BtnCosto, the row is flagged with CalculoClasificacion and saved through the view model
        /// instead.
        /// </summary>
        private void TxtPorcentaje_KeyDown(object? sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Enter || e.Key == Key.Tab) && sender is TextBox txt && txt.DataContext is PrivoRix.ViewModels.ComprasDetalleViewModel fila)
            {
                // A zero or negative FactorCarga is reset to 1 before the recalculation; a value
                // such as 0.5 is kept.
                if (fila.FactorCarga <= 0) fila.FactorCarga = 1;
                fila.RecalcularDesdeCantidad();
                fila.RecalcularFinancieros();
                e.Handled = true;
                
                var listbox = this.FindControl<ListBox>("ComprasItemsListBox");
                if (listbox != null) {
                    var container = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(listbox).OfType<ListBoxItem>()
                        .FirstOrDefault(c => c.DataContext == fila) ?? listbox.ContainerFromItem(fila);
                    if (container != null) {
                        var btnCosto = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(container).OfType<Button>()
                            .FirstOrDefault(b => b.Name == "BtnCosto");
                        if (btnCosto != null) {
                            btnCosto.Focus();
                        }
                        else {
                            fila.CalculoClasificacion = true;
                            _ = _vm.VerificarClaseYSalvarAsync();
                        }
                    }
                }
            }
        }

        // Controlar KeyDown en TxtLote de la fila seleccionada
        private void TxtLote_KeyDown(object? sender, KeyEventArgs e)
        {
            // Enter in the lot field flags the row with CalculoClasificacion and starts the view
            // model's VerificarClaseYSalvarAsync, not this view's
            // VerificarClaseYSalvarProductoAsync.
            if (e.Key == Key.Enter && sender is TextBox txt && txt.DataContext is PrivoRix.ViewModels.ComprasDetalleViewModel fila)
            {
                e.Handled = true;
                fila.CalculoClasificacion = true;
                _ = _vm.VerificarClaseYSalvarAsync();
            }
        }

        // Seguimiento del hover por fila de la ListBox
        private void ComprasItemsListBox_PointerMoved(object? sender, PointerEventArgs e)
        {
            // On each pointer move, clears the hover flag on every row in ComprasDetallado, then
            // sets it on the row under the pointer. Each move walks the whole list.
            foreach (var child in _vm.ComprasDetallado)
            {
                child.IsMouseHover = false;
            }

            if (e.Source is Control control)
            {
                var listBoxItem = control.FindAncestorOfType<ListBoxItem>();
                if (listBoxItem != null)
                {
                    PrivoRix.ViewModels.ComprasDetalleViewModel? hoveredItem = null;
                    // The row model comes from one of three DataContext types: the row itself, or
                    // the Detalle of a classification modal or of a grouped entry. Any other
                    // context leaves all flags cleared.
                    if (listBoxItem.DataContext is PrivoRix.ViewModels.ComprasDetalleViewModel d)
                        hoveredItem = d;
                    else if (listBoxItem.DataContext is PrivoRix.ViewModels.ClasificacionModalViewModel m)
                        hoveredItem = m.Detalle;
                    else if (listBoxItem.DataContext is PrivoRix.ViewModels.GroupedCompraModel g)
                        hoveredItem = g.Detalle;

                    if (hoveredItem != null) {
                        hoveredItem.IsMouseHover = true;
                    }
                }
            }
        }

        // ==========================================
        // 🏷️ GENERACIÓN DE ETIQUETAS AVERY L7163
        // ==========================================
        private async void BtnGenerarEtiquetas_Click(object? sender, RoutedEventArgs e)
        {
            // With an empty list only a warning is shown. When some rows are ticked, the user
            // chooses between those rows and all rows; when none are ticked, all rows are exported
            // without asking.
            if (!_vm.ComprasDetallado.Any())
            {
                _vm.Mensaje = "⚠️ No hay artículos en el listado actual para generar etiquetas.";
                return;
            }

            int itemsSeleccionados = _vm.ComprasDetallado.Count(d => d.IsEtiquetaSelected);
            bool soloSeleccionados = false;

            if (itemsSeleccionados > 0)
            {
                soloSeleccionados = await _vm._actionService.AskYesNoAsync(
                    "Selección Parcial",
                    $"Se detectaron {itemsSeleccionados} artículos marcados en los checkboxes.\n¿Desea generar la imagen únicamente para estos artículos?",
                    "Sí", "No");
            }

            var itemsToPrint = soloSeleccionados
                ? _vm.ComprasDetallado.Where(d => d.IsEtiquetaSelected).ToList()
                : _vm.ComprasDetallado.ToList();

            _vm.Mensaje = $"⏳ Generando {itemsToPrint.Count} imagen(es) de etiquetas Avery L7163...";

            try
            {
                string downloadDir;
                // On iOS the target is MyDocuments. Elsewhere StorageService supplies the system
                // downloads folder, and a blank or missing result falls back to the private
                // downloads folder.
                if (OperatingSystem.IsIOS())
                    downloadDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                else
                    downloadDir = await StorageService.GetSystemDownloadsFolderAsync();
                
                if (string.IsNullOrWhiteSpace(downloadDir) || !Directory.Exists(downloadDir))
                {
                    downloadDir = await StorageService.GetPrivateDownloadsFolderAsync();
                }
                
                // The folder name carries the local time down to the minute, so two exports in the
                // same minute get the same folder name.
                var folderPath = Path.Combine(downloadDir, $"Etiquetas_Avery_{DateTime.Now:yyyyMMdd_HHmm}");
                
                // Label images are placed starting at position 1.
                await Services.LabelService.GenerarEtiquetasImagenAsync(itemsToPrint, folderPath, desdePosicion: 1);
                
                // Copiar el logo institucional a la carpeta generada
                try
                {
                    // logo.png is looked for next to the executable, then in the current
                    // directory. When found it is copied into the export folder, replacing any
                    // earlier copy, and copy errors are ignored.
                    var logoSrc = Path.Combine(AppContext.BaseDirectory, "logo.png");
                    if (!File.Exists(logoSrc))
                        logoSrc = Path.Combine(Directory.GetCurrentDirectory(), "logo.png");
                    if (File.Exists(logoSrc))
                        File.Copy(logoSrc, Path.Combine(folderPath, "logo.png"), true);
                }
                catch { }

                _vm.Mensaje = $"✅ Etiquetas Avery L7163 exportadas correctamente en: {folderPath}";

                // Opens the folder through the shell on a background thread. A failure there is
                // ignored and the success message stays.
                _ = Task.Run(() =>
                {
                    try { Process.Start(new ProcessStartInfo { FileName = folderPath, UseShellExecute = true }); } catch { }
                });
            }
            catch (Exception ex)
            {
                // Errors from the folder lookup or from image generation replace the progress
                // message.
                _vm.Mensaje = $"❌ Error generando imágenes de etiquetas: {ex.Message}";
            }
        }

        /// <summary>
        /// Builds the batch file through SapService and asks for confirmation with on-screen
        /// instructions. It then runs the paste on a background thread and shows the string it
        /// returns. After the first RunUIActionAsync call, every path sets IsLoading to false in
        /// this method.
        /// </summary>
        private async void BtnGenerarEtiquetasSap_Click(object? sender, RoutedEventArgs e)
        {
            string rutaTxt = "";
            int totalEnviadas = 0;

            await _vm.RunUIActionAsync(async () =>
            {
                try
                {
                    // If this step throws, totalEnviadas stays at 0, so the check below replaces
                    // the error text with the nothing-pending message.
                    rutaTxt = await _vm.SapService.GenerateZbarBatchFileAsync();
                    totalEnviadas = _vm.SapService.LastTransferCount;
                }
                catch (Exception ex)
                {
                    _vm.Mensaje = $"❌ Error al crear el archivo: {ex.Message}";
                }
            }, esBusqueda: false, iniciarCarga: true, finalizarCarga: false, textoCarga: "Generando archivo Powershell para SAP Business One...");

            if (totalEnviadas == 0)
            {
                _vm.IsLoading = false;
                _vm.Mensaje = "⚠️ No hay artículos pendientes por enviar a SAP en el resumen actual.";
                return;
            }

            // Confirmación previa al lanzamiento en SAP
            bool confirmar = await _vm.RunUIActionAsync(async () =>
            {
                return await _vm._actionService.AskYesNoAsync(
                    "Archivo VBS Generado",
                    $"Se ha generado el lote con {totalEnviadas} artículo(s) para carga en SAP Business One.\n\n" +
                    $"El archivo se encuentra en: {rutaTxt}\n\n" +
                    $"Al presionar 'Pegar', se abrirá la terminal VBS con tecleo ultra-rápido.\n\n" +
                    $"1. Abra SAP Business One y sitúese en el formulario 'Artículos'.\n" +
                    $"2. NO MUEVA EL MOUSE ni tecle nada manualmente durante los tres segundos previos.\n\n" +
                    $"¿Iniciar el pegado a SAP?",
                    "Sí (Iniciar)", "No (Cancelar)");
            }, esBusqueda: false, iniciarCarga: false, finalizarCarga: false, textoCarga: "");

            // The dialog shows the count and the file path. Declining clears the loading state and
            // reports the cancellation.
            if (!confirmar)
            {
                _vm.IsLoading = false;
                _vm.Mensaje = "Operación cancelada por el usuario.";
                return;
            }

            _vm.Mensaje = $"🚀 Iniciando pegado a SAP B1 de {totalEnviadas} artículos. Enfoque la ventana 'Artículos' ahora...";

            // Desbloquear interfaz para que el operador lea instrucciones y pueda actuar
            _vm.IsLoading = false;

            // Loading is cleared before the paste starts, so the screen is usable while the
            // instructions are followed. The returned string becomes the final message.
            try
            {
                // Ejecutar pegado asíncrono en segundo plano con feedback visual de terminal nativa
                var resultado = await Task.Run(async () => await _vm.SapService.LaunchSapPastingAsync(rutaTxt, OnUiFeedback));
                _vm.Mensaje = resultado;
            }
            catch (Exception ex)
            {
                _vm.Mensaje = $"❌ Error al lanzar el proceso VBS: {ex.Message}";
            }
        }

        // Callback de retorno desde SapHanaService que actualiza en vivo el mensaje de la vista
        private void OnUiFeedback(string msg, double percent)
        {
            // This callback is passed to LaunchSapPastingAsync, which runs inside Task.Run, so
            // each message is posted to the UI thread before it is assigned.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _vm.Mensaje = msg;
            });
        }

        // ==========================================
        // 🧩 PLANTILLAS DE CONTENIDO
        // ==========================================

        // Píldora de estado con fondo y texto según el estado
        private static Control CrearPildoraEstado()
        {
            // Builds a status pill: converters applied to the bound Estado set both the background
            // and the text color, and the text shows Estado itself.
            var pildora = new Border();
            pildora.Classes.Add("pill");
            pildora.Bind(Border.BackgroundProperty, new Binding("Estado") { Converter = PrivoRix.ViewModels.Converters.EstadoBg });

            var texto = new TextBlock();
            pildora.Child = texto;
            texto.Bind(TextBlock.TextProperty, new Binding("Estado"));
            texto.Bind(TextBlock.ForegroundProperty, new Binding("Estado") { Converter = PrivoRix.ViewModels.Converters.EstadoFg });
            return pildora;
        }

        // Fila de abono: documento, saldo y campo de abono
        private static Control CrearFilaAbono()
        {
            // Three equal star columns: Documento and Saldo as text, Abono as an editable TextBox.
            // The first child stays in the default column 0.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                Margin = new Thickness(0, 3, 0, 3)
            };

            var documento = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            grid.Children.Add(documento);
            documento.Bind(TextBlock.TextProperty, new Binding("Documento"));

            var saldo = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            grid.Children.Add(saldo);
            Grid.SetColumn(saldo, 1);
            saldo.Bind(TextBlock.TextProperty, new Binding("Saldo"));

            var abono = new TextBox { PlaceholderText = "Ingrese abono" };
            grid.Children.Add(abono);
            Grid.SetColumn(abono, 2);
            abono.Bind(TextBox.TextProperty, new Binding("Abono"));

            return grid;
        }

        /// <summary>
        /// These three warning-line builders differ only in the resource key used for the text
        /// color.
        /// </summary>
        private static Control CrearAvisoPeligro() => CrearLineaAviso("TextoPeligro");

        private static Control CrearAvisoAdvertencia() => CrearLineaAviso("TextoAdvertencia");

        private static Control CrearAvisoAcento() => CrearLineaAviso("Acento");

        // Línea de aviso con viñeta y color tomado de los recursos
        private static Control CrearLineaAviso(string claveColor)
        {
            // The binding has no path, so it shows the DataContext itself with a bullet in front.
            // The foreground is tied to the resource observable, so it follows later changes to
            // that resource.
            var texto = new TextBlock { TextWrapping = TextWrapping.Wrap };
            texto.Bind(TextBlock.TextProperty, new Binding { StringFormat = "• {0}" });
            texto.Bind(TextBlock.ForegroundProperty, texto.GetResourceObservable(claveColor));
            return texto;
        }

        // Casilla de selección de etiqueta
        private static Control CrearCheckEtiqueta()
        {
            // IsChecked is bound to IsEtiquetaSelected, the flag that BtnGenerarEtiquetas_Click
            // counts; visibility is bound to MostrarCheckEtiqueta.
            var check = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                MinHeight = 18,
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0)
            };
            check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEtiquetaSelected"));
            check.Bind(Visual.IsVisibleProperty, new Binding("MostrarCheckEtiqueta"));
            return check;
        }

        // Texto de detalle compacto
        private static Control CrearTextoDetalle()
        {
            // Compact description text at size 11.5 that wraps, bound to Descripcion.
            var texto = new TextBlock
            {
                FontSize = 11.5,
                Margin = new Thickness(8, 3, 8, 3),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            return texto;
        }
    }

    // ==========================================
    // 🧠 MOTOR DE ENLACE VISUAL DINÁMICO
    // ==========================================
    public static class ComprasVisualConverters
    {
        /// <summary>
        /// Devuelve un color que contrasta con el color de fondo de la clase
        /// </summary>
        public static readonly IValueConverter ContrastForeground = new FuncValueConverter<string?, Avalonia.Media.IBrush>(hexColor =>
        {
            // Picks black or white text for a hex background. Null, blank, or shorter than 7
            // characters gives white. The '#' is removed and the first three character pairs are
            // read as red, green and blue, so any characters after them are ignored.
            if (string.IsNullOrWhiteSpace(hexColor) || hexColor.Length < 7)
                return Avalonia.Media.Brushes.White;

            try
            {
                // Limpiar # si existe
                string hex = hexColor.Replace("#", "");
                int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                int b = Convert.ToInt32(hex.Substring(4, 2), 16);

                // Fórmula de luminancia percibida estándar
                double luminosidad = (0.299 * r + 0.587 * g + 0.114 * b) / 255;

                // Perceived luminance uses the weights 0.299, 0.587 and 0.114, scaled to 0..1.
                // Example: '#FFFFFF' gives 1.0, above 0.55, so black; '#808080' gives 128/255 ≈
                // 0.50, so white.
                return luminosidad > 0.55 ? Avalonia.Media.Brushes.Black : Avalonia.Media.Brushes.White;
            }
            catch
            {
                // Characters that are not hex digits make Convert.ToInt32 throw, and white is
                // returned.
                return Avalonia.Media.Brushes.White;
            }
        });
    }
}
