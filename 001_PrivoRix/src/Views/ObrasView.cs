/*
 * Code-behind that routes this view's button clicks, row taps, list selections and Escape key into
 * the ObrasViewModel held in DataContext. One shared click handler walks from the event source up
 * to the nearest Button. It then dispatches on the runtime type of the button's Tag together with
 * a style class, while the zoom buttons go straight to a map control. The file pickers read each
 * chosen file fully into a byte array paired with its name. One picker serves photo attachments
 * directly, and the other is handed to the view model as a delegate whenever DataContext changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ObrasView : Avalonia.Controls.UserControl
    {
        /// <summary>
        /// One handler serves many buttons, and the event source may be an icon or text inside a
        /// button rather than the button itself.
        /// </summary>
        private void Acciones_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (e.Source is not global::Avalonia.Visual origen || DataContext is not ObrasViewModel vm) return;
            // GetSelfAndVisualAncestors starts at the source itself, so the first Button found is
            // the nearest one enclosing the clicked element.
            var boton = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            // Zoom buttons are checked before the Tag, so they need no Tag, and they act only when
            // the control named MapaGeocercaObra is found.
            if (boton is not null
                && this.FindControl<PrivoRix.Controls.MapaTeselas>("MapaGeocercaObra") is { } mapa)
            {
                if (boton.Classes.Contains("zoom-mas")) { mapa.CambiarZoom(1); return; }
                if (boton.Classes.Contains("zoom-menos")) { mapa.CambiarZoom(-1); return; }
            }
            // With no button or no Tag there is nothing to dispatch on, and the event is left
            // unhandled.
            if (boton?.Tag is not { } etiqueta) return;
            // Cases are tried top to bottom and need both the Tag's type and the button class to
            // match. For example, a PartidaRow Tag with class pa-subir calls MoverPartida with -1,
            // and with pa-bajar it calls MoverPartida with 1.
            switch (etiqueta)
            {
                case ObraRow obraRow when boton.Classes.Contains("ob-abrir"): vm.Abrir(obraRow); break;
                case PartidaRow partidaRow when boton.Classes.Contains("pa-editar"): vm.EditarPartida(partidaRow); break;
                case PartidaRow partidaRow when boton.Classes.Contains("pa-sub"): vm.NuevaSubpartida(partidaRow); break;
                case PartidaRow partidaRow when boton.Classes.Contains("pa-quitar"): vm.PedirEliminarPartida(partidaRow); break;
                case PartidaRow partidaRow when boton.Classes.Contains("pa-subir"): vm.MoverPartida(partidaRow, -1); break;
                case PartidaRow partidaRow when boton.Classes.Contains("pa-bajar"): vm.MoverPartida(partidaRow, 1); break;
                case ApuEditRow apuEditRow when boton.Classes.Contains("apu-quitar"): vm.QuitarApu(apuEditRow); break;
                case AvanceRow avanceRow when boton.Classes.Contains("av-quitar"): vm.PedirQuitarAvance(avanceRow); break;
                case AvanceRow avanceRow when boton.Classes.Contains("av-editar"): vm.EditarAvance(avanceRow); break;
                case EstadoPagoRow estadoPagoRow when boton.Classes.Contains("ep-pdf"): vm.VerEp(estadoPagoRow); break;
                case EstadoPagoRow estadoPagoRow when boton.Classes.Contains("ep-ficha"): vm.AbrirEpFicha(estadoPagoRow); break;
                case AdjuntoEpRow adjuntoEpRow when boton.Classes.Contains("ad-abrir"):
                    vm.AbrirAdjuntoEp(adjuntoEpRow); break;
                case MaterialObraRow materialObraRow when boton.Classes.Contains("mo-lupa"): vm.VerMovimientosMaterial(materialObraRow); break;
                case MaterialObraRow materialObraRow when boton.Classes.Contains("mo-devolver"): vm.AbrirDevolucion(materialObraRow); break;
                // A Tag that is a plain string is taken as the chosen return reason when the
                // button carries dev-motivo.
                case String motivo when boton.Classes.Contains("dev-motivo"): vm.ElegirMotivoDevolucion(motivo); break;
                case AdjuntoEpRow adjuntoEpRow when boton.Classes.Contains("ad-quitar"):
                    vm.QuitarAdjuntoEp(adjuntoEpRow); break;
                case EstadoPagoRow estadoPagoRow when boton.Classes.Contains("ep-pagar"): vm.PagarEp(estadoPagoRow); break;
                case EstadoPagoRow estadoPagoRow when boton.Classes.Contains("ep-facturar"):
                    vm.FacturarEp(estadoPagoRow); break;
                case EstadoPagoRow estadoPagoRow when boton.Classes.Contains("ep-anular"):
                    vm.AnularEp(estadoPagoRow); break;
                case GastoRow gastoRow when boton.Classes.Contains("ga-quitar"): vm.PedirQuitarGasto(gastoRow); break;
                case GastoRow gastoRow when boton.Classes.Contains("ga-editar"): vm.EditarGasto(gastoRow); break;
                case FotoMini fotoMini when boton.Classes.Contains("nt-foto"):
                    vm.VerFoto(fotoMini); break;
                case FotoAdjunta fotoAdjunta when boton.Classes.Contains("nf-quitar"): vm.QuitarFotoNueva(fotoAdjunta); break;
                case FotoAdjunta fotoAdjunta when boton.Classes.Contains("ef-quitar"): vm.QuitarFotoEdicion(fotoAdjunta); break;
                case NotaRow notaRow when boton.Classes.Contains("nt-quitar"): vm.PedirQuitarNota(notaRow); break;
                case NotaRow notaRow when boton.Classes.Contains("nt-editar"): vm.EditarNota(notaRow); break;
                // Any unmatched Tag and class pair returns before the event is marked handled, so
                // the click keeps bubbling.
                default: return;
            }
            // Reached only after a case has dispatched, so the click does not also reach handlers
            // further up.
            e.Handled = true;
        }
        private void FilaEp_Tapped(object? sender, global::Avalonia.Input.TappedEventArgs e)
        {
            // A tap on or inside any button in the row is ignored, so the row's own buttons do not
            // also open the payment sheet.
            if (e.Source is global::Avalonia.Visual origen
                && origen.GetSelfAndVisualAncestors().OfType<Button>().Any()) return;
            // The tapped control may be a child element whose inherited DataContext is the row,
            // and only EstadoPagoRow rows open the sheet.
            if (e.Source is Control { DataContext: EstadoPagoRow fila }
                && DataContext is ObrasViewModel vm)
                vm.AbrirEpFicha(fila);
        }
        /// <summary>
        /// Nothing is wired if the named ListBox is not found. The view model is read when the
        /// selection changes, not when the handler is attached, so a later DataContext is used.
        /// Each call adds another handler.
        /// </summary>
        private void EnlazarSugerencias(String nombre, Action<ObrasViewModel, SugerenciaMov> elegir)
        {
            if (this.FindControl<ListBox>(nombre) is { } lista)
                lista.SelectionChanged += (_, _) =>
                {
                    if (lista.SelectedItem is SugerenciaMov sugerencia
                        && DataContext is ObrasViewModel vm)
                        elegir(vm, sugerencia);
                };
        }
        private async Task<List<(byte[] Datos, string Nombre)>> ElegirImagenesAsync()
        {
            var elegidas = new List<(byte[] Datos, string Nombre)>();
            // With no reachable storage provider, for example when the control is not attached to
            // a window, an empty list is returned.
            if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } sp) return elegidas;
            var archivos = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Imágenes para el libro de obra (hasta 3)",
                AllowMultiple = true,
                FileTypeFilter = new FilePickerFileType[]
                    { new("Imágenes") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.heic", "*.webp" } } }
            });
            // Each file is copied whole into memory, and its stream is disposed before the next
            // file is read.
            foreach (var archivo in archivos)
                await using (var flujo = await archivo.OpenReadAsync())
                using (var ms = new System.IO.MemoryStream())
                {
                    await flujo.CopyToAsync(ms);
                    // Each entry keeps the file's bytes and its name as returned by the picker.
                    elegidas.Add((ms.ToArray(), archivo.Name));
                }
            return elegidas;
        }
        private async void AdjuntarFotos_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (DataContext is not ObrasViewModel vm) return;
            var elegidas = await ElegirImagenesAsync();
            // An empty selection, such as a cancelled picker, never reaches the view model.
            if (elegidas.Count > 0) vm.AdjuntarFotos(elegidas);
        }
        private async void AdjuntarFotosEdicion_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (DataContext is not ObrasViewModel vm) return;
            var elegidas = await ElegirImagenesAsync();
            // Same flow as the photo attach above, but the images go to the photo set being
            // edited.
            if (elegidas.Count > 0) vm.AdjuntarFotosEdicion(elegidas);
        }
        private void Vista_DataContextChanged(object? sender, EventArgs e)
        {
            // The delegate is reassigned each time DataContext becomes an ObrasViewModel, and it
            // captures this view so the picker uses the view's top level at call time.
            if (DataContext is not ObrasViewModel vm) return;
            // El ViewModel pide los archivos a través de una función: el selector
            // del sistema es propio de la vista.
            vm.ElegirArchivosEp = new Func<Task<List<(byte[] Datos, string Nombre)>>>(async () =>
            {
                var lista = new List<(byte[] Datos, string Nombre)>();
                // Returns an empty list when there is no storage provider, matching the photo
                // picker.
                if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } sp) return lista;
                var archivos = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Documentos del estado de pago",
                    AllowMultiple = true,
                    FileTypeFilter = new[] { new FilePickerFileType("PDF o imágenes") { Patterns = new[] { "*.pdf", "*.jpg", "*.jpeg", "*.png", "*.heic", "*.webp", "*.xml" } } }
                });
                // As with images, each document is read fully into a byte array and its stream is
                // closed after copying.
                foreach (var archivo in archivos)
                    await using (var flujo = await archivo.OpenReadAsync())
                    using (var ms = new System.IO.MemoryStream())
                    {
                        await flujo.CopyToAsync(ms);
                        lista.Add((ms.ToArray(), archivo.Name));
                    }
                return lista;
            });
        }
        private void Vista_KeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key != global::Avalonia.Input.Key.Escape || DataContext is not ObrasViewModel vm) return;
            // The order matters: the confirmation dialog comes first, then the nested dialogs, and
            // the main sheet (FichaAbierta) comes last, so each Escape closes only the topmost
            // open layer.
            if (vm.ConfirmarAbierto)
                vm.CancelarConfirmarCommand.Execute(null);
            else if (vm.EpCambioAbierto)
                vm.CerrarCambioEstadoCommand.Execute(null);
            else if (vm.DevAbierto)
                vm.CerrarDevolucionCommand.Execute(null);
            else if (vm.MatHistAbierto) vm.CerrarMatHistCommand.Execute(null);
            else if (vm.EpFichaAbierta) vm.CerrarEpFichaCommand.Execute(null);
            else if (vm.EdAvAbierto) vm.CerrarEdAvCommand.Execute(null);
            else if (vm.EdGaAbierto) vm.CerrarEdGaCommand.Execute(null);
            else if (vm.EdNoAbierto) vm.CerrarEdNoCommand.Execute(null);
            else if (vm.FactAbierto) vm.CerrarFactCommand.Execute(null);
            else if (vm.EpAccionAbierta) vm.CerrarEpAccionCommand.Execute(null);
            else if (vm.EpAbierto) vm.CerrarEpCommand.Execute(null);
            else if (vm.PartidaAbierta) vm.CerrarPartidaCommand.Execute(null);
            else if (vm.DatosAbierto) vm.CerrarDatosCommand.Execute(null);
            else if (vm.FichaAbierta) vm.CerrarFichaCommand.Execute(null);
            else return;
            // Escape is consumed only when some panel was closed, otherwise it passes on to other
            // handlers.
            e.Handled = true;
        }
    }
}
