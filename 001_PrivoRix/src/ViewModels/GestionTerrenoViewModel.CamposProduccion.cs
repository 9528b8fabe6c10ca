/*
 * Holds bindable state for parts of GestionTerrenoViewModel: form inputs, error texts, open flags
 * for panels, charts and preformatted indicator strings. Each [ObservableProperty] field makes the
 * CommunityToolkit generator emit a public property that raises change notifications when a new
 * value is assigned. PiezaFiltro is the only field with a change hook.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>Ficha científica de un terreno con curvas de drenaje en vivo (W).</summary>
public partial class GestionTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // ── W-2 Mi hallazgo ──
    [ObservableProperty] private DateTime? _mhFecha = DateTime.Today;
    [ObservableProperty] private string _mhNota = "";
    /// <summary>
    /// Error strings start empty, so nothing shows until a message is assigned.
    /// </summary>
    [ObservableProperty] private string _mhError = "";
    [ObservableProperty] private string _mhHorasTodos = "";
    [ObservableProperty] private string _mhPieza = "";

    // ── W-3 Mis necesidades ──
    [ObservableProperty] private bool _mzMaterialAbierto = false;
    [ObservableProperty] private string _mzMaterialTitulo = "";
    [ObservableProperty] private ComboItem? _mmTrabajador;
    [ObservableProperty] private string _mmProducto = "";
    /// <summary>
    /// Held as text with a default of "1", so the input shows one until edited.
    /// </summary>
    [ObservableProperty] private string _mmCantidad = "1";
    [ObservableProperty] private string _mmError = "";

    // ── Búsqueda de pieza fija (filtro en tiempo real) ──
    [ObservableProperty] private string _piezaFiltro = "";
    /// <summary>
    /// The generated setter calls this hook only when the new value differs from the old one, so
    /// AplicarFiltroPieza reruns on each real change.
    /// </summary>
    partial void OnPiezaFiltroChanged(string value) => AplicarFiltroPieza();

    // ── W-4 Curvas ──
    [ObservableProperty] private Grafico? _graficoCurvas;
    /// <summary>
    /// Both charts stay null until assigned.
    /// </summary>
    [ObservableProperty] private Grafico? _graficoComparativo;
    [ObservableProperty] private string _kPrTotal = "0";
    [ObservableProperty] private string _kPrOperarios = "0";
    /// <summary>
    /// Indicators are kept as display strings. "0,00" uses a comma as the decimal separator.
    /// </summary>
    [ObservableProperty] private string _kPrPorHora = "0,00";
    [ObservableProperty] private string _kPrMejor = "0s";
    [ObservableProperty] private string _kPrMejorSub = "";
    [ObservableProperty] private string _kReqPendientes = "—";
    [ObservableProperty] private string _kReqConFalta = "0";
    [ObservableProperty] private string _kReqAtrasadas = "0";
    [ObservableProperty] private string _kReqEntregadas = "0";

    // ── W-6 Solicitar corrección por correo ──
    [ObservableProperty] private string _correoGerenciaTxt = "";
    [ObservableProperty] private bool _correoAbierto = false;
    [ObservableProperty] private string _correoGerencia = "";
    [ObservableProperty] private string _correoError = "";

    // ── W-7 Requerimiento a Gerencia ──
    [ObservableProperty] private bool _reqAbierta = false;
    /// <summary>
    /// Unlike MhFecha, which defaults to today, these dates start null.
    /// </summary>
    [ObservableProperty] private DateTime? _qFecha;
    [ObservableProperty] private DateTime? _qRequerida;
    [ObservableProperty] private ComboItem? _qObra;
    [ObservableProperty] private ComboItem? _qSolicitante;
    [ObservableProperty] private string _qObservacion = "";
    [ObservableProperty] private string _qError = "";

    // ── W-5 Responder al laboratorio ──
    [ObservableProperty] private bool _revAbierta = false;
}
