/*
 * Holds bindable state for the purchases screen as plain fields. The CommunityToolkit.Mvvm source
 * generator turns each into a public property, such as FdTipoGasto or SiiMarcadas, that raises
 * change notifications. The fields are grouped into document loading, line matching, documentation
 * download and supplier invoice sections. Each section keeps open flags, date ranges, busy flags,
 * status text and error flags, and nothing here acts on them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using Gescom.Data;
using Gescom.Desktop;
using Gescom.Desktop.Models;
using Gescom.Desktop.Services;

namespace PrivoRix.ViewModels;

public partial class ComprasViewModel : ViewModelBase, IRefrescable
{
    // ---- carga documento compras ----
    [ObservableProperty] private string fdTipoGasto = "G";
    [ObservableProperty] private bool fdTieneDoc;
    [ObservableProperty] private string fdDocTexto = "";
    /// <summary>
    /// Nullable, so bound views must cope with no image being set.
    /// </summary>
    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? fdDocImagen;

    // ---- match líneas traspaso ----
    [ObservableProperty] private bool mlApareoAbierto;
    [ObservableProperty] private string mlApareoCodigo = "";
    [ObservableProperty] private string mlApareoEstado = "";
    [ObservableProperty] private bool mlApareoEstadoEsError;
    /// <summary>
    /// Starts as true, unlike every other bool here, which defaults to false.
    /// </summary>
    [ObservableProperty] private bool mlApareoEsperando = true;
    [ObservableProperty] private bool mlAbierto;
    /// <summary>
    /// Nullable dates, so either end of the range can be left unset.
    /// </summary>
    [ObservableProperty] private DateTime? mlDesde;
    [ObservableProperty] private DateTime? mlHasta;
    [ObservableProperty] private bool mlBuscando;
    [ObservableProperty] private bool mlImportando;
    [ObservableProperty] private string mlEstado = "";
    [ObservableProperty] private bool mlEstadoEsError;
    [ObservableProperty] private string mlVacio = "";
    [ObservableProperty] private bool mlMarcaGlobal;
    /// <summary>
    /// Null until a filter entry is selected.
    /// </summary>
    [ObservableProperty] private ComboItemTexto? mlFiltroSel;

    // ---- descargar documentación ----
    [ObservableProperty] private bool descargarAbierto;

    // ---- supplier invoices (SII) ----
    [ObservableProperty] private bool siiAbierto;
    [ObservableProperty] private DateTime? siiDesde;
    [ObservableProperty] private DateTime? siiHasta;
    [ObservableProperty] private ComboItemTexto? siiFiltroSel;
    [ObservableProperty] private bool siiCargando;
    [ObservableProperty] private bool siiImportando;
    [ObservableProperty] private bool siiSinMas;
    [ObservableProperty] private string siiEstado = "";
    [ObservableProperty] private bool siiEstadoEsError;
    [ObservableProperty] private string siiTotales = "";
    [ObservableProperty] private bool siiMarcaGlobal;
    [ObservableProperty] private int siiMarcadas;
    /// <summary>
    /// Initial button caption; assigning a new value updates the bound button text.
    /// </summary>
    [ObservableProperty] private string siiBotonImportar = "⚡ Marca y Envía";
    [ObservableProperty] private bool siiOfreceSubida;
    [ObservableProperty] private bool mlOfreceSubida;

    [ObservableProperty] private DateTime? fecha;
}
