using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Superficie de trabajo: cada fuente con sus facturas, parsing en vivo y
/// acciones. Las filas son portapapeles (clic = copia).
/// </summary>
public partial class BandejaFacturasView : UserControl
{
    public BandejaFacturasView()
    {
        InitializeComponent();

        // Botones de las fichas y de sus líneas: el Tag lleva el elemento
        // y la clase del botón decide la acción.
        AddHandler(Button.ClickEvent, async (_, e) =>
        {
            if (DataContext is BandejaFacturasViewModel { } vm
                && e.Source is Button { Tag: LineaBandejaVM l } b
                && b.Classes.Contains("linea"))
            {
                // Handled is set before the await, so the click stops bubbling while the view
                // model works.
                e.Handled = true;
                await vm.CambiarInventariable(l);
                return;
            }
            if (DataContext is BandejaFacturasViewModel { } vm2
                && e.Source is Button { Tag: FichaBandejaVM f } b2
                && b2.Classes.Contains("aprobar-una"))
            {
                e.Handled = true;
                await vm2.AprobarUna(f);
                return;
            }
            if (e.Source is Button { Tag: FichaBandejaVM f2 } b3
                && b3.Classes.Contains("quitar")
                && DataContext is BandejaFacturasViewModel { } vm3)
            {
                e.Handled = true;
                // Request, check and discard buttons all carry "quitar", and a second class picks
                // the action. "pedir" is tested before "visar", and a button with neither
                // discards.
                if (b3.Classes.Contains("pedir"))
                    vm3.PedirAlProveedor(f2);
                else if (b3.Classes.Contains("visar"))
                    await vm3.Visar(f2);
                else
                    await vm3.Descartar(f2);
            }
        }, handledEventsToo: false);

        // Tap de ficha → abrir card superpuesta.
        // NO tomamos Handled para no bloquear otros handlers.
        AddHandler(InputElement.TappedEvent, (_, e) =>
        {
            // Taps already handled elsewhere never open a card.
            if (e.Handled) return;
            if (DataContext is not BandejaFacturasViewModel vm) return;

            // Walks up from the tapped element. Hitting any Button first stops the walk, so a
            // button inside a card never also opens it.
            for (var c = e.Source as Control; c != null; c = c.Parent as Control)
            {
                if (c is Button) return; // los botones gestionan su propio click
                if (c is Border { } b && c.Tag is FichaBandejaVM f
                    && b.Classes.Contains("ficha"))
                {
                    vm.Abrir(f);
                    return;
                }
            }
        }, handledEventsToo: false);

        // Grilla de avisos: los detalles de cada fila siguen a `Abierta`
        // de su aviso, al cargarse la fila y cuando el VM avisa cambios.
        var grilla = this.FindControl<DataGrid>("GrillaAvisos")!;
        // Each row takes its details visibility from Abierta when it loads, which covers rows
        // realized later.
        grilla.LoadingRow += (_, e) =>
            e.Row.AreDetailsVisible = e.Row.DataContext is FilaAvisoVM f && f.Abierta;
        DataContextChanged += (_, _) =>
        {
            if (DataContext is BandejaFacturasViewModel vm)
                vm.DetallesAvisosCambiaron += () =>
                {
                    // Only rows currently in the visual tree are touched here; the rest are set by
                    // LoadingRow.
                    foreach (var r in grilla.GetVisualDescendants().OfType<DataGridRow>())
                        r.AreDetailsVisible = r.DataContext is FilaAvisoVM f && f.Abierta;
                };
        };

        // Copiar al portapapeles desde la vista (el VM no sabe del host).
        DataContextChanged += (_, _) =>
        {
            if (DataContext is BandejaFacturasViewModel b)
                b.CopiarTexto = async t =>
                {
                    // Before the view is attached to a TopLevel there is no clipboard, and the
                    // copy is skipped.
                    var cb = TopLevel.GetTopLevel(this)?.Clipboard;
                    if (cb != null) await cb.SetTextAsync(t);
                };
        };

        // Soltar en cualquier zona = cargar y parsear al instante.
        var zona = this.FindControl<Border>("ZonaSoltar")!;
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            var ok = e.DataTransfer.Contains(DataFormat.File);
            e.DragEffects = ok ? DragDropEffects.Copy : DragDropEffects.None;
            // The drop overlay shows only while the payload holds files.
            zona.IsVisible = ok;
        }, handledEventsToo: false);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => zona.IsVisible = false,
            handledEventsToo: false);
        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            zona.IsVisible = false;
            var paths = new System.Collections.Generic.List<string>();
            foreach (var item in e.DataTransfer.TryGetFiles() ?? Array.Empty<Avalonia.Platform.Storage.IStorageItem>())
            {
                var p = item.TryGetLocalPath();
                // Items without a local path are dropped, and if none remain nothing is loaded.
                if (!string.IsNullOrEmpty(p))
                    paths.Add(p);
            }
            if (paths.Count > 0 && DataContext is BandejaFacturasViewModel vm)
                await vm.CargarArchivos(System.Linq.Enumerable.ToList(paths));
        }, handledEventsToo: false);
    }
}
