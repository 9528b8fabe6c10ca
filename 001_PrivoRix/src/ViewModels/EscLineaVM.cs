using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using Avalonia.Input.Platform;
using PdfPigDoc = UglyToad.PdfPig.PdfDocument;


namespace PrivoRix.ViewModels
{
    // Línea editable del preview antes de guardar (caja "A revisar")
    public partial class EscLineaVM : ObservableObject
    {
        [ObservableProperty] string _codigo = "", _descripcion = "", _cantidad = "1", _unitario = "", _total = "";
        public Action? AlCambiar { get; set; }

        // Cantidad y Unitario son independientes: si se modifica uno, recalcula el Total.
        // El Unitario se guarda tal cual se escribió; Total = Cantidad × Unitario.
        public double CantidadNum => ComprasViewModel.Num(Cantidad);
        public double UnitarioNum => ComprasViewModel.Num(Unitario);
        public double TotalNum => ComprasViewModel.Num(Total);

        private bool _calculando;
        private void Recalcular()
        {
            // Setting Total below triggers OnTotalChanged. This flag keeps that from raising
            // AlCambiar, so the owner is notified once, at the end.
            if (_calculando) return;
            _calculando = true;
            try
            {
                var c = CantidadNum; var u = UnitarioNum;
                // The total is only replaced when both values are positive; otherwise the old
                // Total stays. Math.Round rounds half to even, so 3 × 1.5 = 4.5 becomes 4.
                if (c > 0 && u > 0) Total = System.Math.Round(c * u).ToString("#,##0", EscanerFacturas.Cl);
            }
            finally { _calculando = false; }
            AlCambiar?.Invoke();
        }

        // Firmas requeridas por las partial methods generadas por [ObservableProperty]
        partial void OnDescripcionChanged(string value) => AlCambiar?.Invoke();
        partial void OnCantidadChanged(string value) => Recalcular();
        partial void OnUnitarioChanged(string value) => Recalcular();
        /// <summary>
        /// Outside a recompute, a hand-edited Total notifies the owner directly.
        /// </summary>
        partial void OnTotalChanged(string value) { if (!_calculando) AlCambiar?.Invoke(); }
    }
}
