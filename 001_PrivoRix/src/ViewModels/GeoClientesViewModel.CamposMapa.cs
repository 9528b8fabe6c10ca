using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Geo Clientes: mapa interactivo con los pines de Cuentas y Leads, filtros sobre el mapa,
/// ficha de edición rápida de la tarjeta seleccionada y alta rápida de leads.
/// </summary>
public partial class GeoClientesViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // ── Vista ──
    [ObservableProperty] private double _centroLat = GeoService.CentroNacional.Lat;
    /// <summary>
    /// Longitude pairs with the latitude above, so the first view opens on the national centre.
    /// </summary>
    [ObservableProperty] private double _centroLng = GeoService.CentroNacional.Lng;
    /// <summary>
    /// Starts at zoom 5, a wide view that matches the national centre.
    /// </summary>
    [ObservableProperty] private int _zoom = 5;
    [ObservableProperty] private GeoCaja? _vista;
    [ObservableProperty] private EncuadreMapa? _encuadre;
    /// <summary>
    /// Lists start as empty arrays rather than null, so bindings and loops can read them before the
    /// first load without null checks.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<PinMapa> _pines = Array.Empty<PinMapa>();
    [ObservableProperty] private IReadOnlyList<TerritorioMapa> _territoriosMapa = Array.Empty<TerritorioMapa>();
    [ObservableProperty] private bool _mapaCalor;
    [ObservableProperty] private bool _dibujando;
    [ObservableProperty] private bool _pantallaCompleta;
    [ObservableProperty] private PinMapa? _pinSeleccionado;
    [ObservableProperty] private PinMapa? _pinMoviendo;
    [ObservableProperty] private IReadOnlyList<GeoPunto> _ruta = Array.Empty<GeoPunto>();
    [ObservableProperty] private bool _rutaRecta;
    /// <summary>
    /// The count and the status message share the same loading text until geodata arrives.
    /// </summary>
    [ObservableProperty] private string _conteoTexto = "Cargando geodatos…";
    [ObservableProperty] private string _aviso = "Cargando geodatos…";
    [ObservableProperty] private bool _avisoEsError;
    /// <summary>
    /// The background is a hex colour string and starts as the pale tone of a non-error message.
    /// </summary>
    [ObservableProperty] private string _avisoFondo = "#EFF3FF";

    // ── Menú de filtros flotante sobre el mapa ──
    [ObservableProperty] private string _filtroNombre = "";                    // texto del campo «Nombre»
    [ObservableProperty] private string _comunaTexto = "";                     // texto del campo «Comuna»
    [ObservableProperty] private bool _hojaCategoriasAbierta;
    /// <summary>
    /// Null means no zone is chosen.
    /// </summary>
    [ObservableProperty] private ComboItem? _zonaElegida;

    // ── Ficha de la tarjeta Cliente/Lead seleccionada ──
    [ObservableProperty] private bool _editandoTarjeta;
    [ObservableProperty] private string _edAlias = "";
    /// <summary>
    /// Null means the card has no category selected.
    /// </summary>
    [ObservableProperty] private ComboItem? _edCategoria;
    [ObservableProperty] private string _edContacto = "";
    [ObservableProperty] private string _edEmail = "";
    [ObservableProperty] private string _edTelefono = "";
    [ObservableProperty] private string _edNota = "";
    [ObservableProperty] private string _direccionTexto = "";
    [ObservableProperty] private bool _buscandoDireccion;
    [ObservableProperty] private string _poiTexto = "";
    [ObservableProperty] private bool _buscandoPoi;

    // ── Lead rápido ──
    [ObservableProperty] private bool _leadAbierto;
    [ObservableProperty] private string _leadRazon = "";
    [ObservableProperty] private string _leadDireccion = "";
}
