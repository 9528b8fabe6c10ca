using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;
using PrivoRix.Models;

namespace PrivoRix.ViewModels
{
    public partial class CalidadViewModel : ViewModelBase
    {
        /// <summary>
        /// Indicator texts start as a dash, so the screen shows a placeholder until the first load
        /// fills them in.
        /// </summary>
        [ObservableProperty] private string _kpiAprobadas = "—";
        [ObservableProperty] private string _kpiInspecciones = "—";
        [ObservableProperty] private string _kpiAbiertas = "—";
        [ObservableProperty] private string _kpiRechazado = "—";
        [ObservableProperty] private string _cartaLectura = "";
        [ObservableProperty] private string _kpiFpy = "—";
        [ObservableProperty] private string _fpyLectura = "";
        [ObservableProperty] private Grafico _graficoFpy = new();
        [ObservableProperty] private Grafico _graficoCausas = new();
        /// <summary>
        /// Starts true so the empty-state message shows before any data arrives.
        /// </summary>
        [ObservableProperty] private bool _sinCapacidades = true;
        [ObservableProperty] private CartaSpcRow? _cartaSpcSel;
        [ObservableProperty] private PrivoRix.Services.SpcService.Carta? _cartaSpc;
        [ObservableProperty] private string _cartaSpcLectura = "";
        [ObservableProperty] private string _reaccionSpc = "";
        [ObservableProperty] private bool _verSenalesAtendidas = false;
        [ObservableProperty] private string _kpiSpcEnControl = "—";
        [ObservableProperty] private string _kpiSpcConSenales = "—";
        [ObservableProperty] private string _kpiSpcAprendiendo = "—";
        [ObservableProperty] private string _kpiSpcAbiertas = "—";
        [ObservableProperty] private bool _sinCartasSpc = true;
        [ObservableProperty] private bool _sinSenalesSpc = true;
        /// <summary>
        /// Starts true, so a signal is treated as open until it is loaded and marked otherwise.
        /// </summary>
        [ObservableProperty] private bool _senalAbierta = true;
        [ObservableProperty] private string _senalTitulo = "";
        [ObservableProperty] private string _senalDetalle = "";
        [ObservableProperty] private string _senalReaccion = "";
        [ObservableProperty] private string _senalAccion = "";
        [ObservableProperty] private string _senalQuien = "";
        [ObservableProperty] private bool _senalTodasDelPunto;
        [ObservableProperty] private int _senalOtras;
        [ObservableProperty] private string _senalError = "";
        /// <summary>
        /// The six risk inputs feed the computed properties AmfeNpr and AmfeNpr2, which have no
        /// backing field, so each setter below must raise their change notification by hand or the
        /// bound totals stay stale.
        /// </summary>
        [ObservableProperty] private int _amfeS, _amfeO, _amfeD;
        [ObservableProperty] private int _amfeS2, _amfeO2, _amfeD2;
        /// <summary>
        /// Changing either date reruns Buscar, except while _iniciando is set, so that assigning
        /// the initial values does not trigger one query per field.
        /// </summary>
        [ObservableProperty] private DateTime? _desde, _hasta;
        /// <summary>
        /// Choosing an order reloads only its points, and is also skipped during initialisation.
        /// </summary>
        [ObservableProperty] private ComboItem? _ordenSel;
        /// <summary>
        /// Toggling this reloads the non-conformity list at once, with no _iniciando guard.
        /// </summary>
        [ObservableProperty] private bool _soloAbiertas;
        /// <summary>
        /// The selected category and the six Ish texts together make up Ishikawa, so a change to
        /// any of them must notify that property.
        /// </summary>
        [ObservableProperty] private Categoria6M _ncCategoria;
        [ObservableProperty] private string _ish0 = "";
        [ObservableProperty] private string _ish1 = "";
        [ObservableProperty] private string _ish2 = "";
        [ObservableProperty] private string _ish3 = "";
        [ObservableProperty] private string _ish4 = "";
        [ObservableProperty] private string _ish5 = "";

        partial void OnAmfeSChanged(int value)  => OnPropertyChanged(nameof(AmfeNpr));
        partial void OnAmfeOChanged(int value)  => OnPropertyChanged(nameof(AmfeNpr));
        partial void OnAmfeDChanged(int value)  => OnPropertyChanged(nameof(AmfeNpr));
        partial void OnAmfeS2Changed(int value) => OnPropertyChanged(nameof(AmfeNpr2));
        partial void OnAmfeO2Changed(int value) => OnPropertyChanged(nameof(AmfeNpr2));
        partial void OnAmfeD2Changed(int value) => OnPropertyChanged(nameof(AmfeNpr2));
        partial void OnDesdeChanged(DateTime? value) { if (!_iniciando) Buscar(); }
        partial void OnHastaChanged(DateTime? value) { if (!_iniciando) Buscar(); }
        partial void OnOrdenSelChanged(ComboItem? value) { if (!_iniciando) CargarPuntosOrden(); }
        partial void OnSoloAbiertasChanged(bool value) => CargarNoConformidades();
        partial void OnNcCategoriaChanged(Categoria6M value) => OnPropertyChanged(nameof(Ishikawa));
        partial void OnIsh0Changed(string value) => OnPropertyChanged(nameof(Ishikawa));
        partial void OnIsh1Changed(string value) => OnPropertyChanged(nameof(Ishikawa));
        partial void OnIsh2Changed(string value) => OnPropertyChanged(nameof(Ishikawa));
        partial void OnIsh3Changed(string value) => OnPropertyChanged(nameof(Ishikawa));
        partial void OnIsh4Changed(string value) => OnPropertyChanged(nameof(Ishikawa));
        partial void OnIsh5Changed(string value) => OnPropertyChanged(nameof(Ishikawa));
    }
}
