using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class EtiquetadorView : UserControl
{
    /// <summary>El cuentagotas que recoge un color de la pantalla.</summary>
    private Cuentagotas _gotero = null!;

    // Elegir una imagen e insertarla en la etiqueta
    private async void ElegirImagen(object? o, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Each extension gets a leading "*" to become a picker pattern.
        var ext = PrivoRix.Services.Etiquetador.ExtensionesImagen.Select(x => "*" + x).ToArray();
        var ruta = await Elegir("Elegir una imagen", "Imágenes", ext);
        if (ruta != null) Vm?.InsertarImagen(ruta);
    }

    private async void AbrirEtiqueta(object? o, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var ruta = await Elegir("Abrir una etiqueta", "Etiquetas (Gescom, ZPL, DYMO)",
            new[] { "*.etiqueta", "*.zpl", "*.prn", "*.label", "*.dymo" });
        if (ruta != null) Vm?.AbrirEtiqueta(ruta);
    }

    /// <summary>El color recogido en la pantalla pasa al modelo.</summary>
    private void ColorDePantalla(string hex) => Vm?.ColorDesdePantalla(hex);

    /// <summary>Empieza a recoger un color de la pantalla sobre el contenido de la vista.</summary>
    private void CogerColor(object? o, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The picker works over the first child of the root panel; if there is none, nothing
        // starts.
        if (this.Content is Panel ra && ra.Children?.Count > 0)
            _gotero.Empezar(ra.Children[0]);
    }

    /// <summary>Soltar archivos sobre el lienzo: las coordenadas se miden sobre el propio lienzo,
    /// descontado su margen y su escala. Fuera de la plantilla se sueltan sin posición.</summary>
    private void SoltarEnLienzo(object? s, DragEventArgs e)
    {
        var vm = Vm; if (vm == null) return;
        // Items that have no local path are dropped before the paths are used.
        var rutas = (e.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>())
            .Select(i => i.TryGetLocalPath()).Where(r => r != null && r.Length > 0).Cast<string>()
            .ToList();
        // With no usable file, the event is left unhandled.
        if (rutas.Count == 0) return;

        double? x = null, y = null;
        var lienzo = _lienzo;
        if (lienzo != null && vm.Actual is { } pla)
        {
            var p = e.GetPosition(lienzo);
            // The pointer is taken into template units after removing the 18-unit offset. For
            // example, p.X = 118 at Escala 2 gives rx = 50.
            double rx = (p.X - 18) / lienzo.Escala;
            double ry = (p.Y - 18) / lienzo.Escala;
            // A drop outside the template still reaches Soltar, but with no position.
            if (rx >= 0 && ry >= 0 && rx <= pla.Ancho && ry <= pla.Alto) { x = rx; y = ry; }
        }
        vm.Soltar(rutas, x, y);
        e.Handled = true;
    }

    /// <summary>El menú de la vista previa.</summary>
    private MenuFlyout? menu;

    private void AntesDeVistaPrevia(object? o, EventArgs e)
    {
        // The flyout items take the view's DataContext so their bindings reach the model before
        // the menu shows.
        foreach (var mi in menu.Items.OfType<MenuItem>())
            mi.DataContext = this.DataContext;
    }

    /// <summary>La tabla del archivo.</summary>
    private DataGrid? tabla;

    /// <summary>La tabla de los ítems.</summary>
    private DataGrid? tablaItems;

    /// <summary>La caja del registro.</summary>
    private TextBox? caja;

    private bool escribiendo;

    // --- El campo que se arrastra desde la lista de campos ---

    /// <summary>El rótulo que sigue al ratón mientras se arrastra un campo.</summary>
    private Border? vuelo;

    /// <summary>La lista de los campos.</summary>
    private ItemsControl? campos;
    private TextBlock? vueloTexto;

    private EtqOpcion? campoArrastrado;
    private bool volando;
    private Point desde;

    /// <summary>Elegir la planilla de datos (Excel o CSV) y cargarla.</summary>
    private async void ElegirPlanilla(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var vm = Vm; if (vm == null) return;
        var top = TopLevel.GetTopLevel(this); if (top == null) return;
        try
        {
            var archivos = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Elegir la planilla (Excel o CSV)",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Excel o CSV") { Patterns = new[] { "*.xlsx", "*.csv", "*.txt" } },
                },
            });
            // A cancelled picker gives an empty list, so nothing is loaded.
            var ruta = archivos.FirstOrDefault()?.TryGetLocalPath();
            if (ruta != null) vm.CargarArchivo(ruta);
        }
        catch (Exception ex)
        {
            // Errors are logged so they do not escape this async void handler.
            PrivoRix.Services.Bitacora.Escribir("Etiquetador: elegir archivo", ex);
        }
    }

    /// <summary>Elegir una fila de la tabla del archivo muestra su registro.</summary>
    private void AlElegirFilaArchivo(object? s, SelectionChangedEventArgs e)
    {
        if (tabla.SelectedItem is EtqFilaArchivo fila) Vm?.VerRegistro(fila.Numero);
    }

    /// <summary>Elegir un ítem muestra su registro.</summary>
    private void AlElegirItem(object? s, SelectionChangedEventArgs e)
    {
        // SelectedIndex starts at zero and records start at one, so index 0 shows record 1.
        if (tablaItems.SelectedIndex >= 0) Vm?.VerRegistro(tablaItems.SelectedIndex + 1);
    }

    /// <summary>Con la modalidad de datos, las columnas de marcar se ocultan.</summary>
    private void AlCambiarModal()
    {
        var vm = Vm; if (vm == null) return;
        if (tabla.Columns.Count > 0) tabla.Columns[0].IsVisible = !vm.ModalDatos;
        // In the items table the first two columns are the marking ones and are hidden together.
        if (tablaItems?.Columns is { Count: > 1 } cols)
            tablaItems.Columns[0].IsVisible = tablaItems.Columns[1].IsVisible = !vm.ModalDatos;
    }

    /// <summary>
    /// Las columnas de la tabla del archivo: un marcador por registro (la casilla de arriba las
    /// marca todas), el número de fila y una columna por cada título del archivo.</summary>
    private void ConstruirArchivo()
    {
        var vm = Vm; if (vm == null) return;
        tabla.Columns.Clear();
        // La casilla para marcarlas todas, en el encabezado de la primera columna.
        var casilla = new CheckBox
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, -8, 0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            IsChecked = vm.ArchivoTodas,
        };
        // The header checkbox is kept so DibujarCasillas can follow ArchivoTodas when the model
        // changes it.
        todas = casilla;
        ToolTip.SetTip(casilla, "Marcar o desmarcar todas");
        // Click fires only on user interaction, so setting IsChecked from DibujarCasillas does not
        // write back to ArchivoTodas.
        casilla.Click += (_, _) => { if (Vm != null) Vm.ArchivoTodas = casilla.IsChecked ?? false; };
        tabla.Columns.Add(new DataGridTemplateColumn
        {
            Header = casilla, Width = new DataGridLength(46), CanUserSort = false,
            CellTemplate = new FuncDataTemplate<EtqFilaArchivo>((f, _) => CasillaFila(f!), false),
        });
        tabla.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Fila",
            CellTemplate = new FuncDataTemplate<EtqFilaArchivo>((f, _) => CeldaFila(f, f?.Numero.ToString() ?? "", false), false),
        });
        for (var i = 0; i < vm.ArchivoTitulos.Count; i++)
        {
            // The loop variable is shared by every pass, so each template needs its own copy of
            // the index; capturing i would make every column read Celda at the final value of i,
            // which equals ArchivoTitulos.Count.
            var n = i;
            tabla.Columns.Add(new DataGridTemplateColumn
            {
                Header = vm.ArchivoTitulos[i], MinWidth = 90,
                CellTemplate = new FuncDataTemplate<EtqFilaArchivo>(
                    (f, _) => CeldaFila(f, f?.Celda(n) ?? "", false), false),
            });
        }
        // New columns start visible, so visibility is reapplied after each rebuild.
        AlCambiarModal();
    }

    /// <summary>La casilla que marca una fila, enlazada en los dos sentidos con su marca.</summary>
    private static Control CasillaFila(EtqFilaArchivo f)
    {
        var casilla = new CheckBox { IsChecked = f.Marcada };
        casilla.Click += (_, _) =>
        {
            // The mark is set only when it differs. The PropertyChanged handler below also
            // compares before writing, so the checkbox and the row never echo each other in a
            // loop.
            if (f.Marcada != casilla.IsChecked.GetValueOrDefault()) f.Marcada = casilla.IsChecked.GetValueOrDefault();
        };
        f.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(EtqFilaArchivo.Marcada) && casilla.IsChecked != f.Marcada)
                casilla.IsChecked = f.Marcada;
        };
        return casilla;
    }

    // --- La caja del registro ---

    /// <summary>Vuelca en la caja el registro del recorrido, en número puro.</summary>
    private void ActualizarCaja()
    {
        if (caja == null || Vm is not { } vm) return;
        // The flag stops CajaCambia from treating text written here as user input and sending it
        // back to EscribirRegistro.
        escribiendo = true;
        // With no records the box stays empty.
        caja.Text = vm.RegistroTotal > 0 ? vm.RegistroN.ToString() : "";
        escribiendo = false;
    }

    private void CajaCambia(object? s, TextChangedEventArgs e)
    {
        if (escribiendo || Vm is not { } vm) return;
        var pedido = vm.EscribirRegistro(caja.Text);
        // EscribirRegistro returns the text it accepted. The box is rewritten only when that
        // differs, and the caret goes to the end so typing can continue.
        if (pedido != (caja.Text ?? ""))   // lo que se pasa de registros se corrige en la caja
        {
            escribiendo = true;
            caja.Text = pedido;
            caja.CaretIndex = pedido.Length;
            escribiendo = false;
        }
    }

    // Al cambiar el foco de la caja se vuelve a escribir en ella el registro del recorrido.
    private void CajaEntra(object? s, Avalonia.Input.FocusChangedEventArgs e) => ActualizarCaja();
    private void CajaTeclas(object? s, KeyEventArgs e)
    {
        // Typed text is discarded, and the current record is shown again.
        if (e.Key is Key.Enter or Key.Escape)     // con Intro o Escape se vuelve al registro y se selecciona
        {
            ActualizarCaja();
            caja.SelectAll();
            e.Handled = true;
        }
    }

    // Al cambiar el modelo, se cambia la suscripción y se rehacen la tabla y la caja.
    private void AlCambiarVmArchivo(object? s, EventArgs e)
    {
        // The previous model is unsubscribed first; otherwise it would keep rebuilding this view's
        // table.
        if (_vmArchivo != null) _vmArchivo.PropertyChanged -= DibujarCasillas;
        _vmArchivo = Vm;
        if (_vmArchivo != null) { _vmArchivo.PropertyChanged += DibujarCasillas; ConstruirArchivo(); ActualizarCaja(); }
    }

    private void DibujarCasillas(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PrivoRix.ViewModels.EtiquetadorViewModel.ArchivoVersion))
            ConstruirArchivo();
        else if (e.PropertyName is nameof(PrivoRix.ViewModels.EtiquetadorViewModel.ModalDatos)
                                or nameof(PrivoRix.ViewModels.EtiquetadorViewModel.ImprimirAbierto))
            AlCambiarModal();
        else if (e.PropertyName == nameof(PrivoRix.ViewModels.EtiquetadorViewModel.ArchivoTodas) && todas != null
                 && Vm is { } vm && todas.IsChecked != vm.ArchivoTodas) todas.IsChecked = vm.ArchivoTodas;

        // La caja sigue el registro que se ve, sin pisar lo que se está tecleando en ella.
        if (e.PropertyName is nameof(PrivoRix.ViewModels.EtiquetadorViewModel.RegistroN)
                           or nameof(PrivoRix.ViewModels.EtiquetadorViewModel.RegistroTotal)
            && !escribiendo && caja != null && !caja.IsFocused)
            ActualizarCaja();
        // Con la caja en foco, solo se reescribe si tiene texto distinto del registro.
        if (e.PropertyName == nameof(PrivoRix.ViewModels.EtiquetadorViewModel.RegistroN)
            && !escribiendo && caja != null
            && caja.Text != Vm?.RegistroN.ToString())
        {
            // An empty focused box is left alone, so the user can clear it and type a new number
            // without it being refilled.
            if ((caja.Text ?? "").Length > 0) ActualizarCaja();
        }
    }

    // --- Arrastrar un campo de datos al lienzo ---

    private void SoltarCampo()
    {
        campoArrastrado = null;
        volando = false;
        vuelo.IsVisible = false;
        campos.Cursor = Cursor.Default;
    }

    private void CampoPulsado(object? s, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(campos).Properties.IsLeftButtonPressed) return;
        // The press may land on an inner element, so the ancestors are searched for the Border
        // with the "campo" class.
        var borde = (e.Source as Visual)?.GetSelfAndVisualAncestors().OfType<Border>()
            .FirstOrDefault(b => b.Classes.Contains("campo"));
        if (borde?.DataContext is not EtqOpcion campo) return;
        campoArrastrado = campo;
        desde = e.GetPosition(this);
        volando = false;
        // Capture keeps the move and release events on the list while the pointer travels over the
        // canvas.
        e.Pointer.Capture(campos);
        e.Handled = true;
    }

    private void CampoMovido(object? s, PointerEventArgs e)
    {
        if (campoArrastrado == null) return;
        var p = e.GetPosition(this);
        // The move must reach 5 units, measured as |dx| + |dy|, before it counts as a drag. Moving
        // 3 right and 1 down gives 4, so a release there is still a click.
        if (!volando && Math.Abs(p.X - desde.X) + Math.Abs(p.Y - desde.Y) < 5) return;
        if (!volando)
        {
            volando = true;
            vueloTexto.Text = campoArrastrado.Nombre;
            vuelo.IsVisible = true;
            campos.Cursor = CursoresDiseno.ManoCerrada;
        }
        Canvas.SetLeft(vuelo, p.X + 10);
        Canvas.SetTop(vuelo, p.Y - 14);
    }

    /// <summary>Un clic sin arrastrar añade el campo sin posición; soltado dentro de la plantilla,
    /// en el punto donde se suelta.</summary>
    private void CampoSoltado(object? s, PointerReleasedEventArgs e)
    {
        if (campoArrastrado is not { } campo) return;
        // Both values are read before SoltarCampo, because it clears campoArrastrado and volando.
        var arrastrado = volando;
        e.Pointer.Capture(null);
        SoltarCampo();
        var vm = Vm;
        // With no template open, neither a click nor a drop adds anything.
        if (vm?.Actual is not { } pla) return;
        if (!arrastrado)
        {
            vm.AgregarDatoEn(campo.Clave, null, null);
            return;
        }
        var lienzo = _lienzo; if (lienzo == null) return;
        var p = e.GetPosition(lienzo);
        double x = (p.X - 18) / lienzo.Escala;
        double y = (p.Y - 18) / lienzo.Escala;
        // Unlike a file drop, a field dropped outside the template is not added at all.
        if (x >= 0 && y >= 0 && x <= pla.Ancho && y <= pla.Alto)
            vm.AgregarDatoEn(campo.Clave, x, y);
    }

    private void CampoPerdido(object? s, PointerCaptureLostEventArgs e) => SoltarCampo();

    /// <summary>Da el foco a la caja y selecciona su texto.</summary>
    private static void EnfocarYSeleccionar(TextBox ed)
    {
        ed.Focus();
        ed.SelectAll();
    }
}
