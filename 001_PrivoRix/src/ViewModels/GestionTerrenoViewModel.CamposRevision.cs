/*
 * Holds the bindable state for a review form, a rejection form, a set of summary figures, a review
 * detail panel and a sheet with editable fields, all on one partial view model. Each underscored
 * field becomes a public property that raises change notifications, so the view updates whenever
 * other code assigns it. The last property also reruns FiltrarAnalisis whenever its value changes.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class GestionTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// The initial strings are what the bindings show until other code assigns values; the button
    /// text starts as "✓ Revisar".
    /// </summary>
    [ObservableProperty] private string _revTitulo = "";
    [ObservableProperty] private string _revSub = "";
    [ObservableProperty] private string _revObservacion = "";
    [ObservableProperty] private string _revError = "";
    [ObservableProperty] private string _revBoton = "✓ Revisar";
    // Rechazo de revisión (A/C.5).
    [ObservableProperty] private bool _rechazoReqAbierto;
    [ObservableProperty] private string _rechazoReqMotivo = "";
    [ObservableProperty] private string _rechazoReqError = "";
    /// <summary>
    /// These figures are stored as ready-made strings, so any number formatting must happen before
    /// they are assigned.
    /// </summary>
    [ObservableProperty] private string _kMzRevision = "";
    [ObservableProperty] private string _kMzAtrasadas = "";
    [ObservableProperty] private string _kMzPorArmar = "";
    [ObservableProperty] private string _kRvTotal = "";
    [ObservableProperty] private string _kRvObservadas = "";
    [ObservableProperty] private string _kRvAprobadas = "";
    [ObservableProperty] private string _kRvFotos = "";
    [ObservableProperty] private bool _rvAbierta;
    [ObservableProperty] private string _rvTitulo = "";
    [ObservableProperty] private string _rvSub = "";
    [ObservableProperty] private string _rvResultado = "";
    [ObservableProperty] private string _rvRevisor = "";
    [ObservableProperty] private string _rvObservacion = "";
    [ObservableProperty] private string _rvError = "";
    [ObservableProperty] private bool _fichaMzAbierta;
    [ObservableProperty] private string _fichaMzTitulo = "";
    [ObservableProperty] private string _fichaMzSub = "";
    [ObservableProperty] private string _fichaMzPiezas = "";
    [ObservableProperty] private string _fComplejidad = "";
    [ObservableProperty] private string _fAnalisis = "";
    [ObservableProperty] private string _fzNota = "";
    [ObservableProperty] private string _fzMotivo = "";
    [ObservableProperty] private string _fichaMzError = "";
    [ObservableProperty] private string _fichaMzAviso = "";
    [ObservableProperty] private bool _fichaMzEditable;
    [ObservableProperty] private string _fSiguiente = "";
    [ObservableProperty] private bool _fHaySiguiente;

    /// <summary>
    /// The filter starts at "Todas".
    /// </summary>
    [ObservableProperty] private string _anComplejidad = "Todas";
    /// <summary>
    /// The generated setter calls this hook only when the new value differs from the old one, so
    /// assigning the same value again does not refilter.
    /// </summary>
    partial void OnAnComplejidadChanged(string value) => FiltrarAnalisis();
}
