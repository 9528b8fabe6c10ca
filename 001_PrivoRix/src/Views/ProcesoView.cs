using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Vista de Procesos: el flujo del proceso, el árbol de la receta y la cadena de valor, con
/// arrastrar y soltar para reorganizar lo que se ve.
/// </summary>
public partial class ProcesoView : UserControl
{
    // The drag state, the constructor and the press/move/release handlers live in
    // ProcesoView.Arrastre.axaml.cs; this piece keeps what they call (target search, auto-scroll,
    // cancel, Enter to confirm, the picture).

    /// <summary>
    /// La silueta sigue al puntero y, por debajo, se busca el blanco que queda bajo el puntero
    /// para engancharse. El anuncio dice qué va a pasar; si ningún lugar acepta lo que llevas,
    /// la marca se apaga.
    /// </summary>
    private void Actualizar(Point pos)
    {
        if (_silueta is null || _letrero is null || _marca is null || _letreroTxt is null
            || DataContext is not ProcesoViewModel vm || _fuente is null) return;

        // With a grab at (20,10) and _escala 1, a pointer at (200,150) puts the silhouette at
        // (180,140).
        Canvas.SetLeft(_silueta, pos.X - _agarre.X * _escala);
        Canvas.SetTop(_silueta, pos.Y - _agarre.Y * _escala);

        _destino = null;
        string? anuncio = null;

        // Entre todo lo que queda bajo el puntero no vale el de más afuera sino el que tiene MENOS
        // superficie (el blanco, no el lienzo que lo contiene), y por eso hay que recorrerlos todos
        // y quedarse con el más chico.
        var bajo = this.GetVisualDescendants().OfType<Control>()
            .Where(c => c.IsEffectivelyVisible && c.Tag is not null
                && DentroDeSuVista(c, pos) && RectEn(c) is { } r && r.Contains(pos))
            .Select(c => (ctl: c, rect: RectEn(c)))
            .Where(t => t.rect is not null)
            .OrderBy(t => t.rect!.Value.Width * t.rect.Value.Height);

        // The list is sorted smallest first. The first target the view model accepts wins, so a
        // small nested target beats its container.
        foreach (var (ctl, rect) in bajo)
        {
            var destino = DestinoDe(ctl);
            if (destino is null) continue;
            var que = vm.QueHaria(_fuente, destino);
            if (que is null) continue;
            // A target only counts if QueHaria returns an announcement for it.
            _destino = destino; _rectDestino = rect!.Value; anuncio = que;
            break;
        }

        if (_destino is not null)
        {
            _marca.IsVisible = true;
            // The mark sits 3 px outside the target on every side, which is why the width and
            // height grow by 6.
            Canvas.SetLeft(_marca, _rectDestino.X - 3);
            Canvas.SetTop(_marca, _rectDestino.Y - 3);
            _marca.Width = _rectDestino.Width + 6;
            _marca.Height = _rectDestino.Height + 6;

            _letrero.Background = new SolidColorBrush(Color.Parse("#107C10"));
            _letreroTxt.Text = "Soltar: " + anuncio;
        }
        else
        {
            _marca.IsVisible = false;
            _letrero.Background = new SolidColorBrush(Color.Parse("#5D6D7E"));
            _letreroTxt.Text = ProcesoViewModel.PistaDe(_fuente);
        }

        Canvas.SetLeft(_letrero, pos.X + 14);
        // The label sits 14 px right of the pointer and 46 px above it. It is clamped so it never
        // goes above the top edge.
        Canvas.SetTop(_letrero, Math.Max(0, pos.Y - 46));
    }

    /// <summary>
    /// Dónde está un control, en la coordenada de esta vista (que es en la que se posicionan la
    /// silueta y la marca).
    /// </summary>
    private Rect? RectEn(Control c)
    {
        var p = c.TranslatePoint(default, this);
        return p is { } ic ? new Rect(ic, c.Bounds.Size) : null;
    }

    /// <summary>
    /// El punto debe caer dentro del panel con desplazamiento que contiene al control; si no,
    /// el control queda fuera de la vista y no sirve de blanco.
    /// </summary>
    private bool DentroDeSuVista(Control c, Point pos)
    {
        var panel = c.GetVisualAncestors().OfType<ScrollViewer>().FirstOrDefault();
        if (panel is null) return true;                       // este visor no se recorta
        // If the viewer's rectangle cannot be computed, the control is treated as visible.
        return RectEn(panel) is not { } vista || vista.Contains(pos);
    }

    /// <summary>
    /// A qué puede engancharse un control. Un hueco entre etapas se vuelve un
    /// <c>HuecoEtapa</c> con su número; el hueco del inicio es el 0.
    /// </summary>
    private static object? DestinoDe(Control c)
    {
        // The start gap is 0. Any other gap carries the Numero of the step in its Tag, and without
        // a PasoEditRow it is no target.
        if (c.Classes.Contains("dd-hueco-inicio")) return new HuecoEtapa(0);
        if (c.Classes.Contains("dd-hueco")) return c.Tag is PasoEditRow pr ? new HuecoEtapa(pr.Numero) : null;
        return c.Tag;
    }

    /// <summary>
    /// Si el puntero está cerca de un borde de la vista mientras se arrastra, la vista se mueve
    /// sola: así se puede llevar algo de un sitio del proceso a otro que no cabe en pantalla.
    /// </summary>
    private void AutoDesplazar()
    {
        if (!_arrastrando) return;
        foreach (var nombre in new[] { "ScrollFlujo", "ScrollArbol" })
        {
            if (this.FindControl<ScrollViewer>(nombre) is not { } sv || !sv.IsEffectivelyVisible) continue;

            // Donde está el ScrollViewer en pantalla, y no su origen local
            // (que suele ser 0 en su propio sistema de coordenadas).
            if (RectEn(sv) is not { } b) continue;
            // Only a viewer the pointer is horizontally over gets scrolled.
            if (_ultimo.X < b.Left || _ultimo.X > b.Right) continue;

            double delta = 0;
            // The active band runs from 40 px outside the edge to 56 px inside it. Speed grows
            // with depth: a pointer 20 px below the top scrolls (56−20)/3 = 12 px up per tick.
            if (_ultimo.Y < b.Top + 56 && _ultimo.Y > b.Top - 40)
                delta = -(b.Top + 56 - _ultimo.Y) / 3;                      // más arriba se sube más rápido
            else if (_ultimo.Y > b.Bottom - 56 && _ultimo.Y < b.Bottom + 40)
                delta = (_ultimo.Y - (b.Bottom - 56)) / 3;
            // Steps under half a pixel are ignored.
            if (Math.Abs(delta) < .5) continue;

            // The offset is kept between 0 and extent minus viewport. When content is shorter than
            // the viewport, max is 0 and nothing scrolls.
            double max = Math.Max(0, sv.Extent.Height - sv.Viewport.Height);
            double y = Math.Clamp(sv.Offset.Y + delta, 0, max);
            // At either limit the clamp leaves the offset unchanged, so no update is done.
            if (Math.Abs(y - sv.Offset.Y) < .1) continue;

            sv.Offset = new Vector(sv.Offset.X, y);
            // The content moved under a still pointer, so the target under it is evaluated again.
            Actualizar(_ultimo);                      // la señal se queda abajo del dedo mientras el contenido se mueve
        }
    }

    private void CancelarArrastre()
    {
        Limpiar();
        (DataContext as ProcesoViewModel)?.TerminarArrastre();
    }

    // ---------------- Escribir y enter ---------------------------------------------------

    /// <summary>
    /// Guarda lo escrito en un campo del paso (el tiempo o la tarea nueva) o del nodo (la
    /// cantidad), según la clase del campo.
    /// </summary>
    private bool Confirmar(TextBox tb)
    {
        if (DataContext is not ProcesoViewModel vm) return false;

        if (tb.Tag is PasoEditRow pr)
        {
            // The text is copied into the row before the view model saves it, and an empty box is
            // passed as "".
            if (tb.Classes.Contains("pr-tiempo")) { pr.TiempoTxt = tb.Text ?? ""; vm.GuardarTiempo(pr); return true; }
            if (tb.Classes.Contains("pr-tarea")) { pr.NuevaTarea = tb.Text ?? ""; vm.AgregarTarea(pr); return true; }
        }
        else if (tb.Tag is NodoEditRow nr && tb.Classes.Contains("pr-cantidad"))
        {
            nr.CantidadTxt = tb.Text ?? ""; vm.GuardarCantidad(nr); return true;
        }
        return false;
    }

    // ---------------- Guardar la imagen --------------------------------------------------

    /// <summary>
    /// El PNG es de la pestaña que se ve: cada una tiene su propio dibujo.
    /// </summary>
    private void GuardarImagen()
    {
        var c = DataContext;
        if (c is not ProcesoViewModel vm) return;

        // En modo edición se apaga la edición de la pestaña, se guarda cuando el dibujo se
        // haya actualizado y se deja todo como estaba.
        if ((vm.Pestania == 0 && vm.Editando) || (vm.Pestania == 1 && vm.EditandoArbol))
        {
            bool d = vm.Editando, e = vm.EditandoArbol;
            if (vm.Pestania == 0) vm.Editando = false; else vm.EditandoArbol = false;
            // Background priority runs after layout and render have processed the change. The
            // recursive call then finds editing already off and goes straight to the render.
            Dispatcher.UIThread.Post(() => { GuardarImagen(); vm.Editando = d; vm.EditandoArbol = e; },
                DispatcherPriority.Background);
            return;
        }

        Control? target = vm.Pestania switch
        {
            1 => this.FindControl<Control>("DibujoArbol"),
            2 => this.FindControl<Control>("DibujoCadena"),
            _ => this.FindControl<Control>("DibujoFlujo"),
        };
        // A width under 2 is taken to mean the drawing has not been laid out yet.
        if (target is null || target.Bounds.Width < 2)
        {
            vm.Aviso("No hay nada dibujado todavía.", true);
            return;
        }
        try
        {
            // Measuring with infinite space gives the full size of content that may be clipped on
            // screen. Taking the larger of that and the bounds means the image is never smaller
            // than what is shown.
            target.Measure(Size.Infinity);
            var w0 = (int)Math.Ceiling(Math.Max(target.DesiredSize.Width, target.Bounds.Width));
            var h0 = (int)Math.Ceiling(Math.Max(target.DesiredSize.Height, target.Bounds.Height));

            // The bitmap is twice the control's size at 192 DPI, so drawing in DIPs still covers
            // it. A 150×80 control gives a 300×160 pixel PNG, and the fill rectangle of w0×h0 DIPs
            // covers the whole bitmap.
            using var rtb = new RenderTargetBitmap(new PixelSize(w0 * 2, h0 * 2), new Vector(192, 192));
            using (var ctx = rtb.CreateDrawingContext())
            {
                var bg = this.TryFindResource("FondoMiniatura", ActualThemeVariant, out var o) && o is IBrush b
                    ? b : Brushes.White;
                // Painting the background first keeps the PNG from having transparent areas where
                // the control draws nothing.
                ctx.FillRectangle(bg, new Rect(0, 0, w0, h0));
            }
            rtb.Render(target);

            // Every character not allowed in a file name is replaced with an underscore.
            var nombre = string.Join("_", vm.NombreImagen.Split(System.IO.Path.GetInvalidFileNameChars())).Trim();
            var ruta = Services.Carpetas.RutaLibre(nombre, ".png");
            rtb.Save(ruta);
            Services.Plataforma.AbrirEnSistema(ruta);
            vm.Aviso("Imagen guardada en " + Services.Carpetas.DescargasNombre + ": " + System.IO.Path.GetFileName(ruta), false);
        }
        catch (Exception ex) { vm.Aviso("No se pudo guardar la imagen: " + ex.Message, true); }
    }

    private void OnGuardarImagen(object? sender, RoutedEventArgs e) => GuardarImagen();

    private async void OnImportarProceso(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProcesoViewModel vm) return;
        var sp = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (sp is null) return;
        var archivos = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Proceso a importar (BPMN o draw.io)",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Procesos (BPMN 2.0, draw.io o Excel)")
                { Patterns = ["*.bpmn", "*.bpmn2", "*.drawio", "*.xml", "*.xlsx", "*.csv"] },
                FilePickerFileTypes.All,
            ],
        });
        // An empty list means the picker was cancelled. Only files with a local path are imported.
        if (archivos.Count > 0 && archivos[0].TryGetLocalPath() is { } ruta) vm.ImportarArchivo(ruta);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // During a drag, Escape only cancels the drag and closes nothing else.
        if (e.Key == Key.Escape && _arrastrando) { CancelarArrastre(); e.Handled = true; return; }
        if (e.Key == Key.Escape && DataContext is ProcesoViewModel vm)
        {
            // Escape cierra lo que esté abierto encima, de a uno.
            if (vm.ModalInsertar) { vm.CerrarInsertarCommand.Execute(null); return; }
            if (vm.ModalPaso) { vm.CerrarPasoCommand.Execute(null); return; }
            if (vm.ModalControl) { vm.CerrarControlCommand.Execute(null); return; }
            if (vm.ModalIngrediente) { vm.CerrarIngredienteCommand.Execute(null); return; }
            if (vm.ModalImportar) { vm.CerrarImportarCommand.Execute(null); return; }
            if (vm.ModalExcel) { vm.CerrarExcelCommand.Execute(null); return; }
            if (vm.VerLeyenda) { vm.VerLeyenda = false; return; }
            if (vm.PantallaCompleta) vm.PantallaCompleta = false;
            return;
        }
        // Enter is marked handled only when Confirmar actually saved something.
        if (e.Key == Key.Enter && e.Source is TextBox tb && Confirmar(tb)) e.Handled = true;
    }

    private void OnLostPointerCapture(object? sender, PointerCaptureLostEventArgs e) { if (_arrastrando) CancelarArrastre(); }

    // Un panel marcado con "pr-ir-arbol" lleva al Árbol.
    private void OnTapped(object? sender, TappedEventArgs e)
    {
        // A tap anywhere inside a panel with this class, including on its children, opens the
        // tree.
        if (e.Source is Visual src && src.GetSelfAndVisualAncestors().OfType<Panel>()
                .Any(p => p.Classes.Contains("pr-ir-arbol")) &&
            DataContext is ProcesoViewModel vm0) { vm0.IrAlArbolCommand.Execute(null); e.Handled = true; }
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e) => (DataContext as ProcesoViewModel)?.AlSalir();

    private void OnLostFocus(object? sender, RoutedEventArgs e)
    {
        if (e.Source is TextBox tb && (tb.Classes.Contains("pr-tiempo") || tb.Classes.Contains("pr-cantidad")))
            Confirmar(tb);
    }

    /// <summary>Mientras se arrastra, el <see cref="DispatcherTimer"/> desplaza la vista cerca de los bordes.</summary>
    private void OnTick(object? sender, EventArgs e) => AutoDesplazar();
}
