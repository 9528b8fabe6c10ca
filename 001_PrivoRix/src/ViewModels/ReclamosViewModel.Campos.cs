/*
 * Declares the row types for the complaints list and for the per-discipline panel. It also holds
 * the bindable state of the complaints view model: lists, KPI texts, a status line and the fields
 * of the editing sheet. Each observable field generates a public property with change
 * notification. The get-only collections and lists keep one instance for the life of the view
 * model. The sheet holds its inputs, including quantity and cost, as text, so numeric values have
 * to be parsed from these strings.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PrivoRix.ViewModels;

/// <summary>
/// Pairs a severity label with its count.
/// </summary>
public record GravedadItem(string Gravedad, int Cantidad);

/// <summary>Fila de la lista de reclamos.</summary>
public class ReclamoRow
{
    public string Numero { get; init; } = "";
    public string Fecha { get; init; } = "";
    public string Cliente { get; init; } = "";
    public string Producto { get; init; } = "";
    public string Lote { get; init; } = "";
    public string Gravedad { get; init; } = "";
    public IBrush? GravedadFg { get; init; }
    public string Paso { get; init; } = "";
    public string Dias { get; init; } = "";
    public IBrush? DiasFg { get; init; }
    public string Alerta { get; init; } = "";
}

/// <summary>Disciplina de la ficha del reclamo.</summary>
public class Disciplina8dRow
{
    public IBrush? Fondo { get; init; }
    /// <summary>
    /// Unlike the other members, Nombre has a setter and can change after the row is built, but as
    /// a plain property it raises no change notification.
    /// </summary>
    public string Nombre { get; set; } = "";
    public IBrush? Fg { get; init; }
}

public partial class ReclamosViewModel : ObservableObject
{
    /// <summary>
    /// Get-only, so the instance can't be replaced, and any refresh has to clear and refill it to
    /// reach the bound view.
    /// </summary>
    public ObservableCollection<ReclamoRow> Reclamos { get; } = new();

    public ObservableCollection<Disciplina8dRow> Disciplinas { get; } = new();

    /// <summary>
    /// Plain lists, so item changes raise no notification to the view.
    /// </summary>
    public List<ComboItem> Clientes { get; } = new();
    public List<ComboItem> Lotes { get; } = new();

    /// <summary>
    /// Empty and get-only, so these stay empty unless a constructor assigns them.
    /// </summary>
    public IReadOnlyList<string> GravedadesTxt { get; } = Array.Empty<string>();
    public IReadOnlyList<string> ProcedeTxt { get; } = Array.Empty<string>();
    public IReadOnlyList<string> Categorias6M { get; } = Array.Empty<string>();

    [ObservableProperty] private PrivoRix.ViewModels.Grafico? _grafico;

    public IRelayCommand NuevoCommand { get; }
    public IRelayCommand CerrarFichaCommand { get; }

    [ObservableProperty] private string _kpiAbiertos = "";
    [ObservableProperty] private string _kpiSinContencion = "";
    [ObservableProperty] private string _kpiCierre = "";
    [ObservableProperty] private string _kpiProcede = "";
    [ObservableProperty] private string _kpiCosto = "";

    [ObservableProperty] private bool _soloAbiertos;

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    [ObservableProperty] private string? _mensaje;

    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private string _fichaTitulo = "";
    [ObservableProperty] private int _fichaPestania;

    [ObservableProperty] private DateTime? _fFecha;
    [ObservableProperty] private string _fCliente = "";
    [ObservableProperty] private ComboItem? _fLote;
    [ObservableProperty] private string _fCantidadTxt = "";
    [ObservableProperty] private string _fGravedad = "";
    [ObservableProperty] private int _fProcede;
    [ObservableProperty] private string _fDescripcion = "";
    /// <summary>
    /// Generates the property FaltaCerrar, without the F prefix that the neighbouring fields get,
    /// as in _fCliente becoming FCliente.
    /// </summary>
    [ObservableProperty] private string _faltaCerrar = "";
    [ObservableProperty] private string _fEquipo = "";
    [ObservableProperty] private string _fContencion = "";
    [ObservableProperty] private string _fPorques = "";
    [ObservableProperty] private string _fCategoria = "";
    [ObservableProperty] private string _fCausa = "";
    [ObservableProperty] private string _fPrevencion = "";
    [ObservableProperty] private string _fCierre = "";
    [ObservableProperty] private string _fRespuesta = "";
    [ObservableProperty] private string _fCostoTxt = "";
}
