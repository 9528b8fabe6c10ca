using System.Collections.Generic;
using System.Data.Common;
using System.Text.Json;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Una fila del ranking de "Productos más vendidos" del Inicio.
public class TopProductoRow
{
    public int Puesto { get; init; }
    public string Nombre { get; init; } = "";
    public string Unidades { get; init; } = "";
}

// Opción del catálogo para el diálogo "Añadir indicador": lo que ve el encargado en cada
// ficha. `YaEsta` se calcula al abrir el diálogo; `SePuede` combina con `Repetible`.
public sealed class OpcionCatalogo
{
    public WidgetTipo Tipo { get; init; } = null!;
    public bool YaEsta { get; init; }
    /// <summary>
    /// An option can be picked when it is not on the home screen yet, or when its type allows
    /// repeats.
    /// </summary>
    public bool SePuede => !YaEsta || Tipo.Repetible;
    /// <summary>
    /// Empty when the option is not on the home screen, so the note only shows for options already
    /// added.
    /// </summary>
    public string Nota => !YaEsta ? "" : Tipo.Repetible ? "Ya está; puedes poner otro con otro filtro" : "Ya está en tu inicio";
}

// Grupo de fichas en el diálogo del catálogo: su nombre y sus opciones.
public sealed class GrupoCatalogo
{
    public string Nombre { get; init; } = "";
    public List<OpcionCatalogo> Opciones { get; init; } = new();
}

// Los dos interruptores de la tienda online (venta online y modo catálogo). El nivel de la
// tienda decide cuál se puede tocar: el permitido se prende y se guarda; el que no, muestra
// lo que fija el nivel, con la nota debajo.
public partial class InterruptoresTienda : ObservableObject
{
    // La elección propia de esta tienda. El interruptor pinta `VentaOnline`, lo que resuelve
    // el nivel, y solo se guarda lo que el nivel no impide.
    [ObservableProperty] private bool _ventaOnlinePropia, _modoCatalogoPropio;
    [ObservableProperty] private NivelesTienda.Mando _mando = NivelesTienda.Mando.Libre;

    // Lo que hace la tienda: lo que el nivel fija y, si no, lo elegido. Si el nivel no deja
    // tocarlo, se avisa el cambio para que el interruptor vuelva a su sitio.
    public bool VentaOnline
    {
        // The level decides what is shown; the store's own choice only counts where the level
        // leaves it free.
        get => Mando.VentaOnlineEfectiva(VentaOnlinePropia);
        set
        {
            // When the level blocks the switch, the own choice is left untouched and the change
            // notice pushes the toggle back to the forced value.
            if (!Mando.VentaOnlineBloqueada) { VentaOnlinePropia = value; return; }
            OnPropertyChanged(nameof(VentaOnline));
        }
    }
    public bool ModoCatalogo
    {
        get => Mando.ModoCatalogoEfectivo(ModoCatalogoPropio);
        set
        {
            // Same rule as VentaOnline: a forced catalog mode keeps the own choice and only
            // re-notifies so the switch snaps back.
            if (!Mando.ModoCatalogoForzado) { ModoCatalogoPropio = value; return; }
            OnPropertyChanged(nameof(ModoCatalogo));
        }
    }
    public bool VentaOnlineHabilitada => !Mando.VentaOnlineBloqueada;
    public bool ModoCatalogoHabilitado => !Mando.ModoCatalogoForzado;
    public string NotaVentaOnline => Mando.NotaVentaOnline;
    public string NotaModoCatalogo => Mando.NotaModoCatalogo;
    public bool HayNotaVentaOnline => Mando.NotaVentaOnline.Length > 0;
    public bool HayNotaModoCatalogo => Mando.NotaModoCatalogo.Length > 0;

    /// <summary>
    /// VentaOnline is derived, so it has to be notified by hand whenever its source changes.
    /// </summary>
    partial void OnVentaOnlinePropiaChanged(bool value) => OnPropertyChanged(nameof(VentaOnline));

    partial void OnModoCatalogoPropioChanged(bool value) => OnPropertyChanged(nameof(ModoCatalogo));

    // Al cambiar el nivel cambia todo lo que se ve de los dos interruptores.
    partial void OnMandoChanged(NivelesTienda.Mando value)
    {
        OnPropertyChanged(nameof(VentaOnline));
        OnPropertyChanged(nameof(ModoCatalogo));
        OnPropertyChanged(nameof(VentaOnlineHabilitada));
        OnPropertyChanged(nameof(ModoCatalogoHabilitado));
        OnPropertyChanged(nameof(NotaVentaOnline));
        OnPropertyChanged(nameof(NotaModoCatalogo));
        OnPropertyChanged(nameof(HayNotaVentaOnline));
        OnPropertyChanged(nameof(HayNotaModoCatalogo));
    }

    public void Cargar(bool ventaOnline, bool modoCatalogo, NivelesTienda.Mando mando)
    {
        // The level goes in first so that, when the own choices are set, the derived values are
        // notified under the right level.
        Mando = mando;
        VentaOnlinePropia = ventaOnline;
        ModoCatalogoPropio = modoCatalogo;
    }
}
