/*
 * Code-behind for the works screen that wires keyboard, mouse and file-picker events to the
 * ObrasViewModel found in DataContext. All wiring happens in the constructor, which looks controls
 * up by name and skips any name it cannot find. Each handler reads DataContext when the event
 * fires and does nothing unless it is an ObrasViewModel. One bubbling Click handler routes row
 * buttons by their class and Tag, and one bubbling KeyDown handler closes a single open panel on
 * Escape. Two helpers read picked files into byte arrays and let Enter choose from the suggestion
 * lists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using static PrivoRix.Services.EnvioDocumento;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

public partial class ObrasView : UserControl
{
    public ObrasView()
    {
        // The lookups below must run after InitializeComponent, because named controls exist only
        // once the markup is loaded; if a name is not found, that feature is simply left unwired.
        InitializeComponent();

        // Geocerca de obra: Enter = buscar la dirección en el mapa.
        var busGeoc = this.FindControl<TextBox>("BuscarGeocercaObra");
        if (busGeoc != null)
            busGeoc.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && DataContext is ObrasViewModel vm)
                {
                    vm.GBuscarEnMapaCommand.Execute(null);
                    // Marking Enter handled stops it from bubbling on to the window-level KeyDown
                    // handler below.
                    e.Handled = true;
                }
            };

        // Igual que en Clientes: al abrir la búsqueda de cliente la caja coge el foco.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not ObrasViewModel vmC) return;
            // The focus call is posted at Background priority, so it runs after higher-priority
            // dispatcher work such as showing the search box.
            vmC.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "ClienteAbierto" && vmC.ClienteAbierto)
                    Dispatcher.UIThread.Post(() =>
                        this.FindControl<TextBox>("BuscarClienteObra")?.Focus(),
                        DispatcherPriority.Background);
            };
        };

        // Buscador de cliente (misma pauta que en Clientes): con una sola coincidencia Enter
        // la elige sola; Esc cierra la caja sin dejar elegida ninguna.
        var busCli = this.FindControl<TextBox>("BuscarClienteObra");
        if (busCli != null)
            busCli.KeyDown += (_, e) =>
            {
                if (DataContext is not ObrasViewModel vm) return;
                // With zero or several results Enter does nothing here, so two matches leave the
                // key unhandled and the user picks with the mouse.
                if (e.Key == Key.Enter && vm.CResultados.Count == 1)
                {
                    vm.ElegirClienteCommand.Execute(vm.CResultados[0]);
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    vm.CerrarClienteCommand.Execute(null);
                    e.Handled = true;
                }
            };

        // Un solo manejador para los botones de las filas: la acción la dice la clase del botón
        // y la fila, su Tag.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            // The click source can be an element inside the button, such as its text, so the walk
            // starts at the source and takes the nearest Button among it and its ancestors.
            if (e.Source is not Visual raiz || DataContext is not ObrasViewModel vm) return;
            var b = raiz.GetSelfAndVisualAncestors()
                .OfType<Button>().FirstOrDefault();
            if (b != null)
            {
                // El zoom del mapa de la geocerca va por la clase del botón ("zoom-mas"/"zoom-menos").
                var mapa = this.FindControl<MapaTeselas>("MapaGeocercaObra");
                if (mapa != null)
                {
                    // The zoom buttons are checked before the Tag switch and return early without
                    // marking the click handled.
                    if (b.Classes.Contains("zoom-mas"))    { mapa.CambiarZoom(1); return; }
                    if (b.Classes.Contains("zoom-menos"))  { mapa.CambiarZoom(-1); return; }
                }
            }
            // Each case needs both the Tag's type and a class, and the first case that matches
            // wins. If b is null the Tag is null and no type pattern matches, so it falls to
            // default.
            switch (b?.Tag)
            {
                case ObraRow o when b.Classes.Contains("ob-abrir"):    vm.Abrir(o); break;
                case PartidaRow p when b.Classes.Contains("pa-editar"): vm.EditarPartida(p); break;
                case PartidaRow p when b.Classes.Contains("pa-sub"):    vm.NuevaSubpartida(p); break;
                case PartidaRow p when b.Classes.Contains("pa-quitar"): vm.PedirEliminarPartida(p); break;
                case PartidaRow p when b.Classes.Contains("pa-subir"):  vm.MoverPartida(p, -1); break;
                case PartidaRow p when b.Classes.Contains("pa-bajar"):  vm.MoverPartida(p, 1); break;
                case ApuEditRow m when b.Classes.Contains("apu-quitar"): vm.QuitarApu(m); break;
                case AvanceRow a when b.Classes.Contains("av-quitar"): vm.PedirQuitarAvance(a); break;
                case AvanceRow a when b.Classes.Contains("av-editar"): vm.EditarAvance(a); break;
                case EstadoPagoRow ep when b.Classes.Contains("ep-pdf"): vm.VerEp(ep); break;
                case EstadoPagoRow ep when b.Classes.Contains("ep-ficha"): vm.AbrirEpFicha(ep); break;
                case AdjuntoEpRow ad when b.Classes.Contains("ad-abrir"): vm.AbrirAdjuntoEp(ad); break;
                case MaterialObraRow mo when b.Classes.Contains("mo-lupa"): vm.VerMovimientosMaterial(mo); break;
                case MaterialObraRow mo when b.Classes.Contains("mo-devolver"): vm.AbrirDevolucion(mo); break;
                // A plain string Tag carries a return reason, with no row object behind it.
                case string motivo when b.Classes.Contains("dev-motivo"): vm.ElegirMotivoDevolucion(motivo); break;
                case AdjuntoEpRow ad when b.Classes.Contains("ad-quitar"): vm.QuitarAdjuntoEp(ad); break;
                case EstadoPagoRow ep when b.Classes.Contains("ep-pagar"): vm.PagarEp(ep); break;
                case EstadoPagoRow ep when b.Classes.Contains("ep-facturar"): vm.FacturarEp(ep); break;
                case EstadoPagoRow ep when b.Classes.Contains("ep-anular"): vm.AnularEp(ep); break;
                case GastoRow g when b.Classes.Contains("ga-quitar"): vm.PedirQuitarGasto(g); break;
                case GastoRow g when b.Classes.Contains("ga-editar"): vm.EditarGasto(g); break;
                case FotoMini fm when b.Classes.Contains("nt-foto"): vm.VerFoto(fm); break;
                // Both photo lists use FotoAdjunta tags, so only the class decides whether the
                // new-note list or the edit list loses the photo.
                case FotoAdjunta nf when b.Classes.Contains("nf-quitar"): vm.QuitarFotoNueva(nf); break;
                case FotoAdjunta ef when b.Classes.Contains("ef-quitar"): vm.QuitarFotoEdicion(ef); break;
                case NotaRow n when b.Classes.Contains("nt-quitar"): vm.PedirQuitarNota(n); break;
                case NotaRow n when b.Classes.Contains("nt-editar"): vm.EditarNota(n); break;
                // When nothing matches, the click is left unhandled and keeps bubbling.
                default: return;
            }
            // The click is marked handled only when some view model action ran.
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // Clic sobre el estado de pago = abrir su ficha.
        var tablaEp = this.FindControl<DataGrid>("TablaEp");
        if (tablaEp != null)
            tablaEp.Tapped += (_, e) =>
            {
                // Los botones de la fila llevan su propio clic: no abren la ficha.
                if (e.Source is Visual v && v.GetSelfAndVisualAncestors()
                        .OfType<Button>().Any()) return;
                // The row comes from the tapped element's DataContext, which it inherits from its
                // row, not from the grid's SelectedItem.
                if ((e.Source as Control)?.DataContext is EstadoPagoRow ep && DataContext is ObrasViewModel vm)
                    vm.AbrirEpFicha(ep);
            };

        var tabla = this.FindControl<DataGrid>("TablaObras");
        if (tabla != null)
            tabla.DoubleTapped += (_, _) =>
            {
                // A double tap opens the selected row, whatever element was tapped.
                if (tabla.SelectedItem is ObraRow o && DataContext is ObrasViewModel vm)
                    vm.Abrir(o);
            };

        // Elegir del desplegable: Enter sobre la lista con la selección pone ese material.
        AlDespl("ListaApu", (vm, s) => vm.ElegirMaterialApu(s));
        AlDespl("ListaEnvio", (vm, s) => vm.ElegirMaterialEnvio(s));

        // Botones del clip: elegir fotos y adjuntarlas.
        var btnFoto = this.FindControl<Button>("BotonFoto");
        if (btnFoto != null)
            btnFoto.Click += async (_, _) =>
            {
                if (DataContext is ObrasViewModel vm)
                {
                    // ElegirFotos returns null when no storage provider can be reached, and an
                    // empty list when the picker is cancelled; in both cases the view model is
                    // left alone.
                    var ficheros = await ElegirFotos();
                    if (ficheros != null && ficheros.Count > 0)
                        vm.AdjuntarFotos(ficheros);
                }
            };
        var btnFotoEd = this.FindControl<Button>("BotonFotoEdicion");
        if (btnFotoEd != null)
            btnFotoEd.Click += async (_, _) =>
            {
                if (DataContext is ObrasViewModel vm)
                {
                    var ficheros = await ElegirFotos();
                    if (ficheros != null && ficheros.Count > 0)
                        vm.AdjuntarFotosEdicion(ficheros);
                }
            };

        // El botón del correo: el desplegable de elegir cuenta se abre pegado a él.
        var btnCorreo = this.FindControl<Button>("BotonCorreoContacto");
        if (btnCorreo != null)
            btnCorreo.Click += (_, _) =>
            {
                if (DataContext is not ObrasViewModel vm) return;
                var correo = vm.CorreoDelContacto();
                // A null address means the menu never opens.
                if (correo == null) return;
                MenuEnvio.MostrarCorreo(btnCorreo, new OpcionesEnvio
                {
                    Email = correo,
                    Correo = s => { vm.CorreoContacto(s); return System.Threading.Tasks.Task.CompletedTask; },
                });
            };

        // El diálogo de elegir ficheros para adjuntar a los estados de pago.
        DataContextChanged += (_, _) =>
        {
            // The view model gets a delegate to ask the view for files, so it never touches
            // storage types; the delegate is assigned to each new ObrasViewModel that becomes the
            // DataContext.
            if (DataContext is ObrasViewModel vm)
                vm.ElegirArchivosEp = async () =>
                {
                    var libros = TopLevel.GetTopLevel(this)?.StorageProvider;
                    // Returning null here, with no top level, is different from returning an empty
                    // list after a cancelled picker.
                    if (libros == null) return null;
                    var sel = await libros.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                    {
                        Title = "Añadir al estado de pago",
                        AllowMultiple = true,
                    });
                    var resultado = new System.Collections.Generic.List<(byte[] Datos, string Nombre)>();
                    // A null picker result is treated as no files.
                    foreach (var f in sel ?? [])
                    {
                        try
                        {
                            // Each file is copied whole into memory. A read error skips only that
                            // file, so three picked files with one unreadable give two entries.
                            using var s = await f.OpenReadAsync();
                            using var ms = new System.IO.MemoryStream();
                            await s.CopyToAsync(ms);
                            resultado.Add((ms.ToArray(), f.Name));
                        }
                        catch { /* un fichero ilegible no tumba la elección */ }
                    }
                    return resultado;
                };
        };

        this.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Each Escape press closes only the first open panel in this order. If
            // ConfirmarAbierto and FichaAbierta are both true, the first press closes the
            // confirmation and a second press closes the card.
            if (e.Key != Key.Escape || DataContext is not ObrasViewModel vm) return;
            if (vm.ConfirmarAbierto) vm.CancelarConfirmarCommand.Execute(null);
            else if (vm.EpCambioAbierto) vm.CerrarCambioEstadoCommand.Execute(null);
            else if (vm.DevAbierto) vm.CerrarDevolucionCommand.Execute(null);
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
            // The key is marked handled only when something closed; with every flag false it was
            // returned unhandled above.
            e.Handled = true;
        }, RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Same read loop as the payment-state picker, kept as a method because both photo buttons call
    /// it.
    /// </summary>
    private async System.Threading.Tasks.Task<System.Collections.Generic.List<(byte[] Datos, string Nombre)>?> ElegirFotos()
    {
        var libros = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (libros == null) return null;
        var sel = await libros.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Embellecer con carpa",
            AllowMultiple = true,
        });
        // The list is built with unnamed tuple elements but matches the named return type, because
        // tuple element names are not part of the type.
        var resultado = new System.Collections.Generic.List<(byte[], string)>();
        foreach (var f in sel ?? [])
        {
            try
            {
                using var s = await f.OpenReadAsync();
                using var ms = new System.IO.MemoryStream();
                await s.CopyToAsync(ms);
                resultado.Add((ms.ToArray(), f.Name));
            }
            catch { /* un fichero inaccesible no tumba la elección */ }
        }
        return resultado;
    }

    // Enter sobre la lista con una sugerencia seleccionada la elige.
    private void AlDespl(string nombre, System.Action<ObrasViewModel, SugerenciaMov> elegir)
    {
        var lista = this.FindControl<ListBox>(nombre);
        if (lista == null) return;
        lista.KeyDown += (_, e) =>
        {
            // Enter with no selection, or with a selected item that is not a SugerenciaMov, is
            // left unhandled.
            if (e.Key == Key.Enter && lista.SelectedItem is SugerenciaMov s
                && DataContext is ObrasViewModel vm)
            {
                elegir(vm, s);
                e.Handled = true;
            }
        };
    }
}
