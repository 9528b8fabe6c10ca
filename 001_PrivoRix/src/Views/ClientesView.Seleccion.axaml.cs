/*
 * Routes clicks from the clients view's buttons to the view model, choosing the action from the
 * button's style class together with the runtime type of its Tag. A helper class places a card
 * panel beside the last tab. Its two fields must be set before Reposicionar runs.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Clientes: acciones de fila con botón dedicado (<c>accion-*</c>).
/// </summary>
public partial class ClientesView : UserControl
{
    public ClientesView() => InitializeComponent();

    private async void OnSelectClicked(object? sender, RoutedEventArgs e)
    {
        // Walks up from the event source to the nearest Button, so a click on text or an icon
        // inside a button still resolves to that button.
        if (e.Source is not Visual src ||
            src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault() is not { } btn ||
            DataContext is not ClientesViewModel vm) return;

        if (btn.Classes.Contains("abrir-url") && btn.Tag is string url && url.Length > 0)
        {
            var top = TopLevel.GetTopLevel(this);
            if (top != null && System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri))
            {
                try { await top.Launcher.LaunchUriAsync(uri); } catch { /* no hay manejador de URLs */ }
            }
            // Returns even when the URL is not absolute, so link buttons never fall through to the
            // row actions below.
            return;
        }

        // Only the first matching class runs; a button whose class matches but whose Tag has
        // another type does nothing.
        if (btn.Classes.Contains("accion-editar") && btn.Tag is ClienteRow r1) vm.Editar(r1);
        else if (btn.Classes.Contains("accion-toggle") && btn.Tag is ClienteRow r2) vm.AlternarEstado(r2);
        else if (btn.Classes.Contains("cat-editar") && btn.Tag is CategoriaClienteRow cr1) vm.EditarCategoria(cr1);
        else if (btn.Classes.Contains("cat-eliminar") && btn.Tag is CategoriaClienteRow cr2) vm.EliminarCategoria(cr2);
        else if (btn.Classes.Contains("cat-pin") && btn.Tag is PinItem cr3) vm.ElegirPin(cr3);
        else if (btn.Classes.Contains("giro-editar") && btn.Tag is GiroRow g1) vm.EditarGiro(g1);
        else if (btn.Classes.Contains("giro-toggle") && btn.Tag is GiroRow g2) vm.AlternarGiro(g2);
        else if (btn.Classes.Contains("hist-sugerencia") && btn.Tag is ClienteRow h1) vm.ElegirHistCliente(h1);
        else if (btn.Classes.Contains("pagos-sugerencia") && btn.Tag is ClienteRow p1) vm.ElegirPagosCliente(p1);
    }

    /// <summary>Coloca las tarjetas a la derecha de la última pestaña, centradas en vertical respecto a ella.</summary>
    private sealed class PosicionTarjetas
    {
        public TabControl pestanias = null!;
        public StackPanel tarjetas = null!;
        internal void Reposicionar(object? a, System.EventArgs b)
        {
            var last = pestanias.ContainerFromIndex(pestanias.ItemCount - 1);
            if (last == null) return;
            var ofs = last.TranslatePoint(new Avalonia.Point(last.Bounds.Width, 0), pestanias);   // borde derecho de esa pestaña
            if (ofs == null) return;
            // Example: if the right edge is at X=100, then x=128.
            var x = System.Math.Round(ofs.Value.X + 28);
            // Example: tab height 40, cards 100, Y=10 gives 10+(40-100)/2=-20, clamped to 0.
            var y = System.Math.Max(0, System.Math.Round(ofs.Value.Y + (last.Bounds.Height - tarjetas.Bounds.Height) / 2));
            // Leaves the margin untouched when both offsets are within half a pixel.
            if (System.Math.Abs(tarjetas.Margin.Left - x) > 0.5 || System.Math.Abs(tarjetas.Margin.Top - y) > 0.5)
                tarjetas.Margin = new global::Avalonia.Thickness(x, y, 0, 0);
        }
    }
}
