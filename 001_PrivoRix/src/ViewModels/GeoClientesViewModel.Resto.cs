using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Lo propio de GeoClientesViewModel.ComandosMapa.cs: los manejadores de cambio. El resto de esa pieza es otra
// variante de la pantalla (StatusText, MapView, NivelService…) y repite comandos de las piezas .CargaFiltros/.Tarjeta/.RutaTerritorios.
public partial class GeoClientesViewModel
{
    // ============================ 1ra ola de geo: capa + sombreado de ventas ============================

    /// <summary>Sincroniza el enum Capa con el combo de capa.</summary>
    partial void OnCapaElegidaChanged(ComboItemTexto? value)
    {
        if (value != null && Enum.TryParse<CapaMapa>(value.Valor, out var c)) Capa = c;
    }

    /// <summary>Al seleccionar un pin, abre/actualiza su tarjeta en la lateral.</summary>
    partial void OnPinSeleccionadoChanged(PinMapa? value)
    {
        NotificarTarjeta();
    }

    partial void OnPinMoviendoChanged(PinMapa? value)
    {
        PublicarPines();
    }

    partial void OnRutaChanged(IReadOnlyList<GeoPunto>? value)
    {
        OnPropertyChanged(nameof(HayRuta));
    }

    partial void OnFiltroNombreChanged(string? value)
    {
        // Handlers set this flag when they change the text in code, so the change is not treated
        // as user input.
        if (_sincronizandoFiltros) return;
        // El nombre/dirección prima sobre la comuna: si escriben aquí, se limpia la comuna.
        if ((value ?? "").Trim().Length > 0 && _filtroComuna.Length > 0)
        {
            _filtroComuna = "";
            // The flag keeps this ComunaTexto change from re-entering OnComunaTextoChanged. That
            // handler would otherwise see empty text and apply the filters a second time.
            _sincronizandoFiltros = true; ComunaTexto = ""; _sincronizandoFiltros = false;
        }
        AplicarFiltros(encuadrar: false);
    }

    partial void OnComunaTextoChanged(string? value)
    {
        if (_sincronizandoFiltros) return;
        var txt = (value ?? "").Trim();
        if (txt.Length == 0)
        {
            // The commune box was already clear, so there is nothing to re-filter and nothing to
            // persist.
            if (_filtroComuna.Length == 0) return;
            _filtroComuna = "";
            AplicarFiltros(encuadrar: false);
            return;
        }

        // Commune names are matched exactly, ignoring case under the current culture. A default
        // tuple gives id 0, which means no match, so filtering waits until the text names a
        // commune fully.
        var (id, _) = _comunas.FirstOrDefault(c => string.Equals(c.Texto, txt, StringComparison.CurrentCultureIgnoreCase));
        if (id == 0) return; // el usuario sigue tipeando, aún sin coincidencia exacta

        // The filter holds the commune id as invariant-culture text, so it reads the same whatever
        // the user's locale. An empty string means no commune filter.
        _filtroComuna = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The guard flag stops OnFiltroNombreChanged from running again here. Without it, clearing
        // the name would trigger a second filter pass, and the two filters could clear each other.
        _sincronizandoFiltros = true; FiltroNombre = ""; _sincronizandoFiltros = false;
        AplicarFiltros(encuadrar: false);
    }


    // ============================ 2da ola de geo: zona de cobertura ============================

    /// <summary>Al elegir una zona del combo, ajusta el mapa a su bounds (una vez cargada).</summary>
    partial void OnZonaElegidaChanged(PrivoRix.Models.ComboItem? value)
    {
        // _cambiandoZona covers changes made in code, so the map is not moved. Ids of zero or less
        // do not stand for a stored zone.
        if (_cambiandoZona || value == null || value.Id <= 0) return;
        IrAZona(value.Id);
    }

    partial void OnEditandoTarjetaChanged(bool value)
    {
        NotificarTarjeta();
    }

    partial void OnTerrIdChanged(long value)
    {
        OnPropertyChanged(nameof(TerrPuedeEliminar));
    }

    partial void OnRutaBuscarChanged(string? value)
    {
        FiltrarRuta();
    }
}
