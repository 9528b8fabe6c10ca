/*
 * Code-behind for the photo viewer. It passes mark events from the Zoom control to the view model.
 * It runs a text overlay, CapaTexto with TextoNuevo, that either writes new text at a clicked
 * point or changes an existing mark's text. It also maps keys to view-model commands. The fields
 * _tx, _ty and _tCuadro hold a pending text until PonerTexto uses it.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class VisorFotos : UserControl
{
    public VisorFotos()
    {
        InitializeComponent();

        // Asegurar el foco de teclado (atajos) al entrar en el visor.
        PropertyChanged += (_, e) =>
        {
            // The focus call is posted at Background priority so it runs after this change is
            // handled. Focusing Zoom lets shortcut keys reach Root_KeyDown.
            if (e.Property == IsVisibleProperty && IsVisible)
                Dispatcher.UIThread.Post(() => Zoom.Focus(), DispatcherPriority.Background);
            // Hiding the viewer also closes any open text overlay.
            if (e.Property == IsVisibleProperty && !IsVisible)
                CerrarTexto();
        };
    }

    // ---------- marcas sobre la foto ----------
    void Zoom_MarcaNueva(Marca m) =>
        (DataContext as VisorFotosViewModel)?.Agregar(m);
    void Zoom_MarcaCambiada() =>
        (DataContext as VisorFotosViewModel)?.MarcaModificada();
    void Zoom_EditarTexto(Marca m, Avalonia.Point punto) =>
        AbrirTexto(m.Tipo == "cuadro" ? "Corregir el cuadro de texto" : "Corregir el texto",
                   m.Escrito ?? "", punto, m);

    // Escribir texto / cuadro de texto donde se hizo clic en la foto.
    double _tx, _ty;
    bool _tCuadro;
    Marca? _tEditando;
    void Zoom_PedirTexto(double x, double y, Avalonia.Point punto, bool cuadro)
    {
        // The position and kind are kept until PonerTexto confirms the text.
        _tx = x; _ty = y; _tCuadro = cuadro;
        AbrirTexto(cuadro ? "Cuadro de texto" : "Texto en la foto", "", punto, null);
    }
    void PonerTexto_Click(object? a, RoutedEventArgs e) { PonerTexto(); e.Handled = true; }
    void CancelarTexto_Click(object? a, RoutedEventArgs e) { CerrarTexto(); e.Handled = true; }
    void TextoNuevo_KeyDown(object? a, KeyEventArgs e)
    {
        // Shift+Enter is left unhandled, so it goes to the TextBox instead of confirming.
        if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        { PonerTexto(); e.Handled = true; }
    }
    void PonerTexto()
    {
        // A non-null _tEditando means an existing mark is being corrected, not new text added.
        if (_tEditando != null)
            Zoom.CambiarTexto(_tEditando, TextoNuevo.Text ?? "");
        else if (DataContext is VisorFotosViewModel vm)
            vm.AgregarTexto(_tx, _ty, TextoNuevo.Text ?? "", _tCuadro);
        // Clearing the edit target means the next confirm adds new text.
        _tEditando = null;
        CerrarTexto();
    }

    // Tecla Escape = cerrar el visor; flechas y +/- en el zoom.
    void Root_KeyDown(object? a, KeyEventArgs e)
    {
        if (DataContext is not VisorFotosViewModel vm || !vm.Abierto) return;

        // Si se está escribiendo el texto de una foto, el visor no debe interferir.
        if ((e.Source as Visual)?.GetSelfAndVisualAncestors().OfType<TextBox>().Any() == true)
        {
            // Inside a TextBox, Escape only closes the overlay. Arrows and +/- then act on the
            // text, not the photos.
            if (e.Key == Key.Escape && CapaTexto.IsVisible) { CerrarTexto(); e.Handled = true; }
            return;
        }
        // Meta counts as Control, so Cmd+Z undoes too.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        switch (e.Key)
        {
            case Key.Z when ctrl: vm.DeshacerCommand.Execute(null); break;
            case Key.Escape: vm.CerrarCommand.Execute(null); break;
            case Key.Left: vm.AnteriorCommand.Execute(null); break;
            case Key.Right: vm.SiguienteCommand.Execute(null); break;
            case Key.Add: case Key.OemPlus: // zoom +
                vm.ZoomMasCommand.Execute(null); break;
            case Key.Subtract: case Key.OemMinus: // zoom -
                vm.ZoomMenosCommand.Execute(null); break;
            // Keys not listed are left unhandled and keep bubbling.
            default: return;
        }
        e.Handled = true;
    }
}
