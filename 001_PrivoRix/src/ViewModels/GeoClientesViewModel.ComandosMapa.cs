/*
 * Connects the map screen's generated property-change hooks and relay commands to helpers defined
 * elsewhere in this view model. The change hooks keep paired inputs consistent. The layer combo
 * sets the Capa enum. The name filter and the commune text clear each other, using the
 * _sincronizandoFiltros guard to stop echo calls. Choosing a zone moves the map to it. The
 * commands open and close panels, edit a selected pin's card on copies before writing them back,
 * remove or move locations, handle leads, tasks and activities, draw territories and build the
 * driver route.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class GeoClientesViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// AbrirFiltros clears FiltrosError and FiltroNuevoNombre before setting this to true, so the
    /// panel always opens without leftover input.
    /// </summary>
    [ObservableProperty]
    private bool _filtrosAbierto;

    /// <summary>
    /// [NotNull] tells nullable analysis that the generated property is not null; the field starts
    /// as an empty string.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    private string _filtroNuevoNombre = "";

    [ObservableProperty]
    [NotNull]
    private string _filtrosError = "";

    [ObservableProperty]
    private bool _exportarAbierto;

    // ============================ 1ra ola de geo: capa + sombreado de ventas ============================

    /// <summary>Sincroniza el enum Capa con el combo de capa.</summary>
    partial void OnCapaElegidaChanged(ComboItemTexto? value)
    {
        // A null selection, or a Valor that does not parse as a CapaMapa member, leaves Capa
        // unchanged.
        if (value != null && Enum.TryParse<CapaMapa>(value.Valor, out var c)) Capa = c;
    }

    /// <summary>Al seleccionar un pin, abre/actualiza su tarjeta en la lateral.</summary>
    partial void OnPinSeleccionadoChanged(PinMapa? value)
    {
        NotificarTarjeta();
    }

    partial void OnPinMoviendoChanged(PinMapa? value)
    {
        // Republishes the pin set whenever the pin being moved changes, including when it is
        // cleared to null.
        PublicarPines();
    }

    partial void OnRutaChanged(IReadOnlyList<GeoPunto>? value)
    {
        // HayRuta is derived, so its change notification has to be raised by hand whenever Ruta
        // changes.
        OnPropertyChanged(nameof(HayRuta));
    }

    partial void OnFiltroNombreChanged(string? value)
    {
        // Skips the echo when OnComunaTextoChanged clears FiltroNombre, so filters are not applied
        // twice.
        if (_sincronizandoFiltros) return;
        // El nombre/dirección prima sobre la comuna: si escriben aquí, se limpia la comuna.
        if ((value ?? "").Trim().Length > 0 && _filtroComuna.Length > 0)
        {
            // The backing field is cleared first. ComunaTexto is then set under the guard, so
            // OnComunaTextoChanged returns early. For example, with commune 5 active, typing "Av"
            // clears both and runs AplicarFiltros once.
            _filtroComuna = "";
            _sincronizandoFiltros = true; ComunaTexto = ""; _sincronizandoFiltros = false;
        }
        // Runs on every change, including when the text becomes blank, and persists the filters
        // each time.
        AplicarFiltros(persistir: true);
    }

    partial void OnComunaTextoChanged(string? value)
    {
        if (_sincronizandoFiltros) return;
        var txt = (value ?? "").Trim();
        if (txt.Length == 0)
        {
            // A blank text reapplies filters only if a commune was actually active; otherwise
            // nothing changed.
            if (_filtroComuna.Length == 0) return;
            _filtroComuna = "";
            AplicarFiltros(persistir: true);
            return;
        }

        // Needs an exact match on the display text, ignoring case under the current culture; with
        // no match FirstOrDefault yields a default tuple whose id is 0.
        var (id, _) = _comunas.FirstOrDefault(c => string.Equals(c.Texto, txt, StringComparison.CurrentCultureIgnoreCase));
        if (id == 0) return; // el usuario sigue tipeando, aún sin coincidencia exacta

        // Stored as an invariant string, so id 12 becomes "12" whatever the user's culture.
        _filtroComuna = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Clears the name filter under the guard so OnFiltroNombreChanged does not reapply or
        // touch the commune.
        _sincronizandoFiltros = true; FiltroNombre = ""; _sincronizandoFiltros = false;
        AplicarFiltros(persistir: true);
    }

    [RelayCommand]
    private void LimpiarComuna()
    {
        // Goes through OnComunaTextoChanged, which drops the commune filter and reapplies filters
        // only if one was set.
        ComunaTexto = "";
    }

    [RelayCommand]
    private void AbrirCategorias() => CategoriasAbierto = true;

    [RelayCommand]
    private void CerrarCategorias() => CategoriasAbierto = false;

    // ============================ 2da ola de geo: zona de cobertura ============================

    /// <summary>Al elegir una zona del combo, ajusta el mapa a su bounds (una vez cargada).</summary>
    partial void OnZonaElegidaChanged(PrivoRix.Models.ComboItem? value)
    {
        // _cambiandoZona suppresses the jump; null items and ids of zero or below are ignored.
        if (_cambiandoZona || value == null || value.Id <= 0) return;
        IrAZona(value.Id);
    }

    partial void OnEditandoTarjetaChanged(bool value)
    {
        NotificarTarjeta();
    }

    partial void OnTerrIdChanged(long value)
    {
        // TerrPuedeEliminar depends on TerrId, so its notification is raised here.
        OnPropertyChanged(nameof(TerrPuedeEliminar));
    }

    partial void OnRutaBuscarChanged(string? value)
    {
        FiltrarRuta();
    }

    /// <summary>
    /// Only switches the map back to Navegar mode.
    /// </summary>
    [RelayCommand] private void Compartir() => CambiarModo(ModoMapa.Navegar);

    /// <summary>Copiar la dirección del pin (con o sin distrito) al portapapeles.</summary>
    [RelayCommand]
    private async Task CopiarUbicacion()
    {
        var p = PinSeleccionado; if (p == null) return;
        ConfirmarEdicionAbierta();
        var texto = UbicacionConDistrito ? p.DireccionConDistrito : p.Direccion;
        // The clipboard comes from the main window's top level. Outside a classic desktop lifetime
        // there is none, and the copy is skipped.
        var top = Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime cd
            ? cd.MainWindow : null;
        var cb = Avalonia.Controls.TopLevel.GetTopLevel(top)?.Clipboard; // el portapapeles es de la ventana activa
        if (cb != null) await cb.SetTextAsync(texto);
        // Reports from the chosen text; an empty address gives the "no address" message.
        StatusText = string.IsNullOrEmpty(texto)
            ? "Este cliente no tiene dirección."
            : $"Ubicación copiada: {texto}";
    }

    /// <summary>Abre la URL de un campo de la taxonomía (web, fb…) en el navegador.</summary>
    [RelayCommand]
    private void AbrirEnlace(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = "https://" + url;
        try
        {
            // UseShellExecute hands the URL to the operating system's default handler; any
            // exception is shown in StatusText instead of propagating.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                { UseShellExecute = true });
            StatusText = $"Abriendo {url}…";
        }
        catch (Exception ex) { StatusText = $"No se pudo abrir: {ex.Message}"; }
    }

    [RelayCommand]
    private void CerrarTarjeta()
    {
        ConfirmarEdicionAbierta();
        PinSeleccionado = null;
        // Clears the neighborhood selection together with the pin so the side panel has nothing
        // selected.
        SeleccionarBarrio(null);
    }

    /// <summary>Abre el panel de edición de la tarjeta con copias (no toca el lead real hasta guardar).</summary>
    [RelayCommand]
    private void EditarTarjeta()
    {
        if (PinSeleccionado == null) return;
        // Copies go into the Tarjeta* fields, and the pin keeps its values until GuardarTarjeta.
        // Setting EditandoTarjeta then refreshes the card through OnEditandoTarjetaChanged.
        TarjetaNombre = PinSeleccionado.Nombre;
        TarjetaDireccion = PinSeleccionado.Direccion;
        TarjetaDireccionDistrito = PinSeleccionado.DireccionDistrito;
        TarjetaEstado = PinSeleccionado.Estado;
        TarjetaFechaEstado = NivelService.AFechaTarjeta(PinSeleccionado.FechaEstado);
        EditandoTarjeta = true;
    }

    [RelayCommand]
    private void CancelarEdicion() => EditandoTarjeta = false;

    [RelayCommand]
    private void GuardarTarjeta()
    {
        if (PinSeleccionado == null) return;
        // Null fields are written as empty strings and all text is trimmed. The date is converted
        // back through DesdeFechaTarjeta, which also takes EsLead.
        PinSeleccionado.Nombre = (TarjetaNombre ?? "").Trim();
        PinSeleccionado.Direccion = (TarjetaDireccion ?? "").Trim();
        PinSeleccionado.DireccionDistrito = (TarjetaDireccionDistrito ?? "").Trim();
        PinSeleccionado.Estado = TarjetaEstado;
        PinSeleccionado.FechaEstado = NivelService.DesdeFechaTarjeta(PinSeleccionado.EsLead, TarjetaFechaEstado);
        RefrescarTraduccionesTarjeta();
        EditandoTarjeta = false;
        NotificarTarjeta();
        PublicarPines(); // refresco inmediato de color/etiqueta en el mapa
    }

    /// <summary>Quitar la dirección → el pin vuelve a la bandeja sin ubicación.</summary>
    [RelayCommand]
    private void EliminarUbicacion()
    {
        var p = PinSeleccionado; if (p == null) return;
        // Blanks both address fields and zeroes the numeric arguments.
        _svc.ActualizarDireccion(p.ClienteId, "", "", 0, 0, 0, false);
        StatusText = $"Se quitó la ubicación de «{p.Nombre}» (ahora está en la bandeja).";
        // Closing the card before CargarPines leaves no selection pointing at the reloaded pin.
        CerrarTarjeta();
        CargarPines();
    }

    /// <summary>Activa el modo mover pin para el pin seleccionado (arrástralo; se guarda al soltar).</summary>
    [RelayCommand]
    private void MoverPin()
    {
        if (PinSeleccionado == null) return;
        CambiarModo(ModoMapa.MoverPin);
    }

    /// <summary>Abre la ficha del cliente del pin seleccionado.</summary>
    [RelayCommand]
    private void AbrirFicha()
    {
        if (PinSeleccionado == null) return;
        OpenFichaAction?.Invoke(PinSeleccionado);
    }

    [RelayCommand]
    private void RefrescarPines()
    {
        // Recalcular si el lead venció y cargar los datos nuevos, mostrando que se actualizó.
        _svc.ReclasificarVencidos();
        // Filters are reapplied without persisting before the pins are reloaded.
        AplicarFiltros(); CargarPines();
        StatusText = "Mapa actualizado";
    }

    [RelayCommand]
    private void AlternarCalor()
    {
        MostrarCalor = !MostrarCalor;
    }

    [RelayCommand] private void AlternarPantallaCompleta() => MapaPantallaCompleta = !MapaPantallaCompleta;
    [RelayCommand] private void AcercarMapa() => MapView?.ZoomIn();
    [RelayCommand] private void AlejarMapa() => MapView?.ZoomOut();

    [RelayCommand]
    private async Task BuscarDireccion()
    {
        // Completes immediately; the rest of the method runs synchronously.
        await Task.CompletedTask;
        GeoQuery = QueryDireccion.Trim();
        RefrescarDireccion();
        // The layer panel opens only when the trimmed query is non-empty.
        if (!string.IsNullOrEmpty(GeoQuery)) AbrirCapa = true;
    }

    [RelayCommand] private void QuitarDireccion() { GeoQuery = ""; DireccionElegida = null; }

    [RelayCommand]
    private async Task BuscarNegocios()
    {
        _motorPois = NivelService.GetMotorPois();
        // The "none" engine clears any lead markers and stops before geo activation or loading.
        if (_motorPois == "none") { LimpiarLeads(); StatusText = "No hay fuente de negocios para buscar."; AbrirCapa = true; return; }
        // Geo is activated and the columns notified before the first lead load.
        if (!GeoActiva) { await ActivarGeo(); NotifyCols(); }
        // Leads are loaded around RelCenter within RelRadio.
        await CargarLeadsAsync(0, RelCenter.Lat, RelCenter.Lng, RelRadio);
        AbrirCapa = true;
    }

    [RelayCommand] private void LimpiarLeads() => LimpiarMarcadoresLeads(true);

    [RelayCommand] private void CrearClienteLead() => CrearClienteDesdeLead(false);
    [RelayCommand] private void CrearClienteLeadYTarea() => CrearClienteDesdeLead(true);
    [RelayCommand] private void CerrarLead() { LeadSeleccionado = null; NotifyColumnas?.Invoke(); MapView?.InvalidateShapes(); }

    [RelayCommand] private void GuardarLead()
    {
        if (LeadSeleccionado == null) return;
        LeadSeleccionado.SetNota(EditLeadNota);
        // The note is stored both on the in-memory lead and through the service; contact fields
        // are saved by Ruc, not by Id.
        _svc.SetRelNota(LeadSeleccionado.Id, EditLeadNota.Trim());
        LeadSeleccionado.TareaPendiente = EditLeadTareaPend;
        _svc.SetLeadTareaPend(LeadSeleccionado.Id, EditLeadTareaPend);
        _svc.SetLeadContacto(LeadSeleccionado.Ruc, EditLeadWpp.Trim(), EditLeadEmail.Trim());
        // On the first save an unassigned lead is assigned to the current user with status
        // NivelService.EstD, then filters and pins are refreshed.
        if (!LeadSeleccionado.Asignado)
        {
            LeadSeleccionado.Asignado = true;
            _svc.AsignarRelevamiento(new List<long> { LeadSeleccionado.Id }, session.UsuarioId, NivelService.EstD);
            ReaplicarFiltroYPublicar();
        }
        MapView?.InvalidateShapes();
        StatusText = "Lead guardado (nota + tareas).";
    }

    [RelayCommand] private void NuevaTarea() => CrearTareaLead();
    [RelayCommand] private void CerrarTarea() => CancelarTareaLead();
    [RelayCommand] private void GuardarTarea()
    {
        // Builds the due time from the chosen day plus TareaLHora and TareaLMin with zero seconds;
        // hour 9 and minute 30 give 09:30:00 on that day.
        ConfirmarTareaLead(TareaLTitulo, new DateTime(TareaLFecha.Year, TareaLFecha.Month, TareaLFecha.Day, TareaLHora, TareaLMin, 0), TareaLDescripcion);
        TareaLNuevaAbierto = false;
    }

    [RelayCommand] private void NuevaActividad() => CrearActividadLead();
    [RelayCommand] private void CerrarActividad() => CancelarActividadLead();
    [RelayCommand] private void GuardarActividad() { GuardarActividadLead(); ActividadNuevaAbierto = false; }

    /// <summary>Alterna el modo dibujo de la zona (clic para agregar vértices, desliza para borrarlos).</summary>
    [RelayCommand]
    private void AlternarDibujo()
    {
        // Toggles between DibujarZona and Navegar; from any other mode it enters drawing.
        CambiarModo(ModoMapa == ModoMapa.DibujarZona ? ModoMapa.Navegar : ModoMapa.DibujarZona);
    }

    [RelayCommand]
    private void CerrarTerritorio() => CancelarEdicionTerritorio();

    [RelayCommand]
    private void GuardarTerritorio() => GuardarTerritorioAsync();

    [RelayCommand]
    private void EliminarTerritorio() => EliminarTerritorioActual();

    // ---------- Fase C: ruta del motorista ----------
    [RelayCommand] private void AbrirRuta() { RutaAbierta = true; RutaFiltradas ??= RutaCandidatos; }

    [RelayCommand] private void LimpiarBuscarRuta() => RutaBuscar = "";

    /// <summary>
    /// Only items whose state differs are passed to SetCheck, and a null list iterates nothing;
    /// RutaNinguno follows the same rule.
    /// </summary>
    [RelayCommand] private void RutaTodos() { foreach (var c in RutaFiltradas ?? new()) if (!c.Seleccionado) SetCheck(c, true); }
    [RelayCommand] private void RutaNinguno() { foreach (var c in RutaFiltradas ?? new()) if (c.Seleccionado) SetCheck(c, false); }

    [RelayCommand] private void CerrarRuta() => RutaAbierta = false;

    [RelayCommand]
    private async Task CalcularRuta() => await CalcularRutaAsync();

    [RelayCommand] private void LimpiarRuta() => LimpiarRutaInterna(true);

    [RelayCommand]
    private void AbrirFiltros()
    {
        FiltrosError = "";
        FiltroNuevoNombre = "";
        FiltrosAbierto = true;
    }
}
