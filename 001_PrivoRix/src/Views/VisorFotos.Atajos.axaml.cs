using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class VisorFotos : UserControl
{
    private double _tx, _ty;
    private bool _tCuadro;
    private Marca? _tEditando; // si no es null, PonerTexto corrige ese texto en vez de poner uno nuevo

    public VisorFotos()
    {
        InitializeComponent();

        // Clics de las miniaturas y de los colores: se recogen burbujeando desde el boton pulsado.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v || DataContext is not VisorFotosViewModel m) return;
            // The source may be an inner element of the button, so walk up to the button itself.
            var boton = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (boton is { Tag: FotoVisor f } && boton.Classes.Contains("vf-elegir"))
            {
                CerrarTexto();              // si estaba escribiendo, abandona; manda la miniatura pulsada
                m.Elegir(f);
                e.Handled = true;
                return;
            }
            if (boton is { Tag: string color } && boton.Classes.Contains("vf-color"))
            {
                m.ElegirColorCommand.Execute(color);
                e.Handled = true;
            }
        },
        Avalonia.Interactivity.RoutingStrategies.Bubble);

        // Atajos con el raton dentro del visor, salvo donde se esta escribiendo un texto:
        // ahi Escape cierra el cuadrito sin poner el texto, y el resto de teclas es para escribir.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (DataContext is not VisorFotosViewModel m || !m.Abierto) return;
            if (e.Source is Visual vis &&
                vis.GetSelfAndVisualAncestors().OfType<TextBox>().Any())
            {
                // Escape here closes only the pop-up, never the viewer. Other keys stay unhandled
                // so arrows and +/- edit the text instead of changing photo or zoom.
                if (e.Key == Key.Escape && CapaTexto.IsVisible) { CerrarTexto(); e.Handled = true; }
                return;
            }
            // Ctrl+Z (o Cmd+Z) deshace; la Z sola no hace nada.
            bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control)
                        || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
            switch (e.Key)
            {
                case Key.Z when ctrl: m.DeshacerCommand.Execute(null); break;
                case Key.Escape:      m.CerrarCommand.Execute(null); break;
                case Key.Left:        m.AnteriorCommand.Execute(null); break;
                case Key.Right:       m.SiguienteCommand.Execute(null); break;
                case Key.OemPlus:
                case Key.Add:         m.ZoomMasCommand.Execute(null); break;
                case Key.OemMinus:
                case Key.Subtract:    m.ZoomMenosCommand.Execute(null); break;
                // Unlisted keys are left unhandled for other controls.
                default: return;
            }
            e.Handled = true;
        },
        Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble);

        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && IsVisible)
                Dispatcher.UIThread.Post(ColocarFoco, DispatcherPriority.Background);
            // Hiding the viewer discards any text being written.
            if (e.Property == IsVisibleProperty && !IsVisible) CerrarTexto();
        };

        Zoom.MarcaTerminada += m => (DataContext as VisorFotosViewModel)?.Agregar(m);
        Zoom.MarcaCambiada += () => (DataContext as VisorFotosViewModel)?.MarcaModificada();
        Zoom.EditarTexto += (m, punto) => PedirTexto(
            m.Tipo == "cuadro" ? "Corregir el cuadro de texto" : "Corregir el texto", m.Escrito ?? "",
            punto, editando: m);
        Zoom.PideTexto += (x, y, punto, cuadro) =>
        {
            // Kept until PonerTexto; only a new text uses them, a correction ignores them.
            _tx = x; _ty = y; _tCuadro = cuadro;
            PedirTexto(cuadro ? "Cuadro de texto" : "Texto en la foto", "", punto);
        };

        TextoPoner.Click += (_, e) => { PonerTexto(); e.Handled = true; };
        TextoCancelar.Click += (_, e) => { CerrarTexto(); e.Handled = true; };

        // Mayus+Intro añade un renglon sin cerrar: el Intro solo, manda el boton Poner
        TextoNuevo.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                PonerTexto();
                e.Handled = true;
            }
        },
        Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    // Si se estaba corrigiendo un texto, se cambia ese; si no, se pone uno nuevo
    private void PonerTexto()
    {
        if (_tEditando != null) Zoom.CambiarTexto(_tEditando, TextoNuevo.Text ?? "");
        else if (DataContext is VisorFotosViewModel m) m.AgregarTexto(_tx, _ty, TextoNuevo.Text ?? "", _tCuadro);
        _tEditando = null;
        CerrarTexto();
    }

    private void CerrarTexto()
    {
        // Does nothing when already closed, so thumbnail clicks and hiding don't clear the text or
        // pull focus to Zoom needlessly.
        if (!CapaTexto.IsVisible) return;
        CapaTexto.IsVisible = false;
        TextoNuevo.Text = "";
        Zoom.Focus();
    }

    // Al hacerse visible, el foco va al visor para que funcionen los atajos de teclado
    private void ColocarFoco() => Zoom.Focus();

    // El cuadrito de texto: se pone cerca de donde se pidio, dentro del visor, y se enfoca.
    private void PedirTexto(string titulo, string texto, Avalonia.Point punto, Marca? editando = null)
    {
        // Every opening overwrites it, so a cancelled correction can't carry over into the next
        // new text.
        _tEditando = editando;
        CajaTextoTitulo.Text = titulo;
        TextoNuevo.Text = texto;
        CapaTexto.IsVisible = true;
        double ancho = CajaTexto.Width, alto = 170;      // alto orientativo de la caja y los botones
        double areaW = Zoom.Bounds.Width, areaH = Zoom.Bounds.Height;
        // Math.Max keeps the upper bound at least 6, because Math.Clamp throws when min exceeds
        // max. Example: areaW 300 and ancho 320 give 300-320-6 = -26, so the box sits at 6; with
        // areaW 800 and punto.X 700 it goes at 800-320-6 = 474.
        Canvas.SetLeft(CajaTexto, Math.Clamp(punto.X + 12, 6, Math.Max(6, areaW - ancho - 6)));
        Canvas.SetTop(CajaTexto, Math.Clamp(punto.Y + 12, 6, Math.Max(6, areaH - alto - 6)));
        // al final de la cola, para que el foco no se lo quede el visor tras el clic
        Dispatcher.UIThread.Post(() => { TextoNuevo.Focus(); TextoNuevo.SelectAll(); }, DispatcherPriority.Background);
    }
}
