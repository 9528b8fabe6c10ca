/*
 * Holds the bindable state of the recipe book screen: observable properties generated from private
 * fields, the commands, and a row type for the recipe tree. Each [ObservableProperty] field
 * becomes a public property that raises change notifications, and the bound view relies on these.
 * Toggle commands drive the help panels. Opening the mechanic, operator or simulator panel through
 * its MostrarOcultar command first resets the mechanic and operator flags. The computed
 * PanelOperario follows the simulator flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>Fila del árbol de una receta, con su sangría, cantidad, tipo y costo.</summary>
public class NodoArbolRow
{
    public FontWeight Peso { get; init; }
    public Thickness Sangria { get; init; }
    public string CantidadTxt { get; init; } = "";
    public string Tipo { get; init; } = "";
    public IBrush? TipoFg { get; init; }
    public string CostoTxt { get; init; } = "";
}

/// <summary>
/// Módulo «Recetario».
/// </summary>
public partial class RecetasViewModel : ObservableObject
{
    public IAsyncRelayCommand LeerCommand { get; }

    public IAsyncRelayCommand RaizCommand { get; }

    public string Titulo { get; } = "Recetario";

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private string _total = "0 recetas";

    [ObservableProperty] private string _filtroTexto = "";

    [ObservableProperty] private string _arbolTotal = "";

    [ObservableProperty] private bool _huboPuente;
    [ObservableProperty] private bool _cerrarContenido1;
    [ObservableProperty] private bool _cerrarContenido2;

    [ObservableProperty] private DateTimeOffset? _texcab;
    [ObservableProperty] private string _texideg = "";

    [ObservableProperty] private int _consecRec;

    [ObservableProperty] private Receta? _recetaSeleccionada;

    [ObservableProperty] private Models.CompraLineaRow? _lineaCompraDeReceta;
    [ObservableProperty] private Gescom.ProducedByRow? _guiaRastreo;
    [ObservableProperty] private Gescom.ProducedByRow? _equipoCalibracion;
    [ObservableProperty] private string _estadoProgramacion = "";

    /// <summary>
    /// Read from IdecesoControlHelper on each access, and nothing here raises a change notification
    /// for it, so bindings see a new value only when they read it again.
    /// </summary>
    public bool OperarioSilenciado => IdecesoControlHelper.SilenciarOperario;

    [ObservableProperty] private string _arbolDetalle = "";

    [ObservableProperty] private string _arbolDetalleSinCant = "";

    [ObservableProperty] private int _idgUsuel;

    [ObservableProperty] private string _codigoUsuel = "";

    [ObservableProperty] private string _artiUsuel = "";

    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<MaterialArbolRow> _materialArbol = new();

    [ObservableProperty] private bool _swCampo;

    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<ProduccionRow> _producciones = new();

    /// <summary>
    /// A plain List, so adding or removing items raises no notification, and the view updates only
    /// when a new list is assigned.
    /// </summary>
    [ObservableProperty] private System.Collections.Generic.List<PrivoRix.Models.ComboItem> _recetas = new();

    [ObservableProperty] private string _textoReceta = "";

    [ObservableProperty] private string _textoJobProducedByImpr = "";

    [ObservableProperty] private int _iddocNumeroMarcado;

    [ObservableProperty] private bool _MostrarAyudaMec = false;
    [ObservableProperty] private bool _MostrarAyudaOper = false;
    [ObservableProperty] private bool _MostrarAyudaSimulador = false;

    /// <summary>Con el simulador abierto el panel de operario queda colapsado.</summary>
    public bool PanelOperario => !MostrarAyudaSimulador;

    /// <summary>
    /// PanelOperario is computed from MostrarAyudaSimulador, so it has to be announced here, or
    /// bindings to it would keep the old value.
    /// </summary>
    partial void OnMostrarAyudaSimuladorChanged(bool value)
    {
        OnPropertyChanged(nameof(PanelOperario));
    }

    /// <summary>
    /// Flips the simulator flag without calling CerrarAyudas, so an open mechanic or operator panel
    /// stays open.
    /// </summary>
    [RelayCommand]
    private void AbrirMiraOperario()
    {
        MostrarAyudaSimulador = !MostrarAyudaSimulador;
    }

    /// <summary>Las ayudas son mutuamente excluyentes.</summary>
    private void CerrarAyudas()
    {
        // Only the mechanic and operator flags are reset here, and the simulator flag keeps its
        // value.
        MostrarAyudaMec = false;
        MostrarAyudaOper = false;
    }

    [RelayCommand]
    private void MostrarOcultarSimulador()
    {
        // The other panels are reset only when this one opens: with Mec open and the simulator
        // closed, one call closes Mec and opens the simulator, and a second call just closes the
        // simulator.
        if (!MostrarAyudaSimulador) CerrarAyudas();
        MostrarAyudaSimulador = !MostrarAyudaSimulador;
    }

    [RelayCommand]
    private void MostrarOcultarMec()
    {
        if (!MostrarAyudaMec) CerrarAyudas();
        MostrarAyudaMec = !MostrarAyudaMec;
    }

    [RelayCommand]
    private void MostrarOcultarOper()
    {
        if (!MostrarAyudaOper) CerrarAyudas();
        MostrarAyudaOper = !MostrarAyudaOper;
    }

    [ObservableProperty] private string _detalleLote = "";

    [ObservableProperty] private string _cobrarReceta = "sin destino";

    /// <summary>
    /// Does no setup, so get-only commands without initializers, such as LeerCommand and
    /// RaizCommand, stay null when the object is built through this constructor.
    /// </summary>
    public RecetasViewModel() { }
}
