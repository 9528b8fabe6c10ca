/*
 * Holds the bindable state of the cylinders view model as private fields. The CommunityToolkit
 * source generator turns each [ObservableProperty] field into a public property (for example
 * _fichaAbierta becomes FichaAbierta) that raises PropertyChanged only when the new value differs
 * from the old one, so views bound to these properties refresh automatically.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class CilindrosViewModel : ViewModelBase
    {
        [ObservableProperty] private bool _fichaAbierta;
        [ObservableProperty] private CilFila? _ficha;
        [ObservableProperty] private string _fichaNotas = "";
        /// <summary>
        /// Starts as a three-string tuple; the generated setter compares tuples element by element,
        /// so assigning an equal tuple raises no notification.
        /// </summary>
        [ObservableProperty] private (string, string, string) _accionSel = ("Permanentes", "Mover", "M");
        [ObservableProperty] private int _accionIndice;
        /// <summary>
        /// Nullable, so the property stays null until a value is assigned.
        /// </summary>
        [ObservableProperty] private CilindrosService.TipoGas? _gasSel;
        [ObservableProperty] private ComboItem? _clienteSel;
        [ObservableProperty] private string _codigoLeido = "";
        [ObservableProperty] private string _notaMov = "";
        [ObservableProperty] private string _retiraTxt = "";
        [ObservableProperty] private string _garantiaMedio = "";

        // El último código leído y el resultado del movimiento.
        [ObservableProperty] private string _ultimoCodigo = "";
        [ObservableProperty] private string _ultimoTexto = "";
        [ObservableProperty] private bool _ultimoOk;
        [ObservableProperty] private bool _hayUltimo;

        // Altas en bloque de cilindros nuevos.
        [ObservableProperty] private bool _nuevosAbierto;
        [ObservableProperty] private CilindrosService.TipoGas? _nuevoGas;
        /// <summary>
        /// Kept as text with "0" as its starting content, so the bound input opens showing zero
        /// instead of empty.
        /// </summary>
        [ObservableProperty] private string _nuevosCantidadTxt = "0";
        [ObservableProperty] private bool _nuevosImprimir = true;
        [ObservableProperty] private string _nuevosError = "";


        // Movimientos
        [ObservableProperty] private DateTime? _movDesde;
        [ObservableProperty] private DateTime? _movHasta;
        [ObservableProperty] private string _movBuscar = "";
        [ObservableProperty] private string _movTotal = "";
        [ObservableProperty] private ComboItem? _movCliente;
        /// <summary>
        /// Setting MovAtajo also raises PropertyChanged for AtajoHoy, AtajoAyer, AtajoMes,
        /// AtajoMesAnterior and Atajo3Meses, so bindings on those five properties are re-read.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AtajoHoy))]
        [NotifyPropertyChangedFor(nameof(AtajoAyer))]
        [NotifyPropertyChangedFor(nameof(AtajoMes))]
        [NotifyPropertyChangedFor(nameof(AtajoMesAnterior))]
        [NotifyPropertyChangedFor(nameof(Atajo3Meses))]
        private string _movAtajo = "";
        [ObservableProperty] private CilFactCliente? _factSel;
        [ObservableProperty] private CilCargoFila? _cargoSel;
        [ObservableProperty] private string _factTotal = "";

        [ObservableProperty] private bool _verTraspasados;
        /// <summary>
        /// These date bounds also start as null until assigned.
        /// </summary>
        [ObservableProperty] private DateTime? _factDesde;
        [ObservableProperty] private DateTime? _factHasta;
        [ObservableProperty] private string _traspasadosTotal = "";
        [ObservableProperty] private bool _confirmarTraspasoAbierto;
    }
}
