/*
 * Holds the bindable state for the quality view model's nonconformity work: five-whys answers with
 * root cause and 6M category, six audit text fields, inputs for a new action, the nonconformity
 * form's selections and texts, and Pareto and control-chart data. Each private field is marked
 * ObservableProperty, so the CommunityToolkit generator emits a public property (for example,
 * _porque1 becomes Porque1) that raises change notification, and bindings must go through those
 * properties.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;
using static PrivoRix.Services.CalidadService;

namespace PrivoRix.ViewModels
{
    public partial class CalidadViewModel : ViewModelBase
    {
        // ===================== NO CONFORMIDADES =====================

        [ObservableProperty] private int _ncPestania;

        /// <summary>
        /// Five separate string properties with no initializer, so each starts as null.
        /// </summary>
        [ObservableProperty] private string _porque1;
        [ObservableProperty] private string _porque2;
        [ObservableProperty] private string _porque3;
        [ObservableProperty] private string _porque4;
        [ObservableProperty] private string _porque5;
        [ObservableProperty] private string _ncCausaRaiz;
        /// <summary>
        /// Enum-typed, so it starts at the enum's default value rather than null.
        /// </summary>
        [ObservableProperty] private Categoria6M _ncCategoria;

        // ===================== AUDITORIAS ISH0..ISH5 =====================

        [ObservableProperty] private string _ish0;
        [ObservableProperty] private string _ish1;
        [ObservableProperty] private string _ish2;
        [ObservableProperty] private string _ish3;
        [ObservableProperty] private string _ish4;
        [ObservableProperty] private string _ish5;

        // ===================== ACCIONES =====================

        [ObservableProperty] private string _nuevaAccion;
        [ObservableProperty] private string _nuevaAccionResponsable;
        /// <summary>
        /// Nullable, so null means no date has been chosen yet.
        /// </summary>
        [ObservableProperty] private DateTime? _nuevaAccionFecha;

        [ObservableProperty] private string _ncPaso;
        [ObservableProperty] private string _reincidenciasTxt;
        [ObservableProperty] private string _verificacionTxt;
        [ObservableProperty] private string _verificacionGuardada;
        [ObservableProperty] private string _estandarTxt;

        // ===================== FORM NC =====================

        [ObservableProperty] private ComboItem _ncOrdenSel;
        /// <summary>
        /// ComboItem selections start as null until the user picks an item.
        /// </summary>
        [ObservableProperty] private ComboItem _ncEtapaSel;
        [ObservableProperty] private ComboItem _ncProductoSel;
        [ObservableProperty] private string _ncMotivo;
        [ObservableProperty] private string _ncDescripcion;
        /// <summary>
        /// Stored as text, so typed input binds without conversion.
        /// </summary>
        [ObservableProperty] private string _ncCantidadTxt;
        [ObservableProperty] private ComboItemTexto _ncAccion;
        [ObservableProperty] private string _ncCierre;
        [ObservableProperty] private string _ncError;

        // ===================== PARETO / CARTA DE CONTROL =====================

        [ObservableProperty] private IReadOnlyList<BarraPareto> _pareto;
        /// <summary>
        /// The list raises notification only when a new list is assigned, not when items inside it
        /// change.
        /// </summary>
        [ObservableProperty] private bool _paretoPorCantidad;
        [ObservableProperty] private CartaControl _carta;
        [ObservableProperty] private ComboItem _puntoCartaSel;
    }
}
