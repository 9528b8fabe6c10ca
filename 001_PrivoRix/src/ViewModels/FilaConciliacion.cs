/*
 * Holds one purchase-document line while it is reconciled against an inventory product. It keeps
 * quantity and unit cost both as typed text and as numbers, and derives display flags from the
 * selected, reconciled and proposed product ids. Edits to the text go through Aplicar, which
 * updates the numbers and tells the owner through AlCambiar. Edits to the search text go to the
 * owner through AlEscribir. The _silencio flag blocks both callbacks while the class rewrites its
 * own text, and Consolidar or CargarNumeros reset the saved baseline that Dirty compares against.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class FilaConciliacion : ObservableObject
    {
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(TieneProducto), nameof(MuestraConciliado), nameof(TituloQuitar), nameof(Pendiente))]
        private long? _productoSelId;
        [ObservableProperty] private string _productoSelNombre = "";
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(MuestraConciliado), nameof(TituloQuitar), nameof(Editable), nameof(Pendiente))]
        private bool _conciliado;
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(MuestraConciliado), nameof(Pendiente))]
        private long? _productoConciliadoId;
        [ObservableProperty] private string _buscarTexto = "";
        [ObservableProperty] private bool _revirtiendo;
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(Subtotal), nameof(SubtotalTexto), nameof(Dirty))]
        private double _cantidad, _costoUnit;
        [ObservableProperty] private string _cantidadTxt = "", _costoTxt = "";
        [ObservableProperty] private bool _cantidadInvalida, _costoInvalido;
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(TienePropuesta), nameof(PropuestaTexto), nameof(EsSegura), nameof(PropuestaOrigenTexto))]
        private long? _propuestaId;

        public long DetId { get; init; }
        public long CompraId { get; init; }
        public string FechaIso { get; init; } = "";
        public string FechaTexto { get; init; } = "";
        public string Proveedor { get; init; } = "";
        public string Rut { get; init; } = "";
        public string Folio { get; init; } = "";
        public string TipoDoc { get; init; } = "";
        public string DescProv { get; init; } = "";
        public string FolioTip => (TipoDoc.Length > 0 ? TipoDoc : "Documento") + " · RUT " + Rut;

        // nota de crédito
        public bool EsNotaCredito => (TipoDoc.Contains("CR", System.StringComparison.OrdinalIgnoreCase) &&
                                      TipoDoc.Contains("NOTA", System.StringComparison.OrdinalIgnoreCase)) ||
                                     TipoDoc.Trim() == "61";

        public bool TieneProducto => ProductoSelId.HasValue;
        /// <summary>
        /// The row counts as reconciled only while the reconciled product is still the selected
        /// one. With Conciliado true and both ids 5, MuestraConciliado is true and Pendiente is
        /// false. Selecting product 7 makes Pendiente true again.
        /// </summary>
        public bool MuestraConciliado => Conciliado && ProductoSelId.HasValue && ProductoSelId == ProductoConciliadoId;
        public string TituloQuitar => Conciliado ? "Revertir conciliación" : "Quitar producto";
        public bool Editable => !Conciliado;
        public bool Pendiente => ProductoSelId.HasValue && !(Conciliado && ProductoSelId == ProductoConciliadoId);

        public double OrigCantidad { get; set; }
        public double OrigCosto { get; set; }
        public double Subtotal => Math.Round(Cantidad * CostoUnit, 2);
        public string SubtotalTexto => ConciliacionComprasViewModel.ANum(Subtotal, 2);
        /// <summary>
        /// Each tolerance is half of the last stored digit. Quantity is rounded to 4 decimals, so
        /// the threshold is 0.00005. Cost is rounded to 2 decimals, so the threshold is 0.005.
        /// Rounding noise therefore never marks the row as changed.
        /// </summary>
        public bool Dirty => Math.Abs(Cantidad - OrigCantidad) > 0.00005 || Math.Abs(CostoUnit - OrigCosto) > 0.005;

        // la propuesta de emparejamiento
        public int PropuestaNivel { get; set; }                 // 2 = segura
        public string PropuestaNombre { get; set; } = "";
        public string PropuestaOrigen { get; set; } = "";
        public bool PareceServicio { get; init; }
        /// <summary>
        /// This property depends on ProductoSelId and Conciliado but is not listed in their
        /// attributes. The change handlers below raise its notification instead.
        /// </summary>
        public bool TienePropuesta => PropuestaId.HasValue && !TieneProducto && !Conciliado;
        public bool EsSegura => PropuestaNivel == 2;
        public string PropuestaTexto => PropuestaNombre + " · " + EmparejadorCompras.TextoOrigen(PropuestaOrigen);
        public string PropuestaOrigenTexto => EmparejadorCompras.TextoOrigen(PropuestaOrigen);

        // ── marcar una fila como "no es inventario" ──
        public bool MuestraNoInventario => !Conciliado && !TieneProducto;
        public string TextoNoInventario => PareceServicio ? "Parece un servicio: no es inventario" : "No es inventario";

        /// <summary>
        /// Sets the search box without calling AlEscribir, so a programmatic fill does not start a
        /// new search.
        /// </summary>
        public void FijarTextoBuscador(string texto) { _silencio = true; BuscarTexto = texto; _silencio = false; }

        /// <summary>
        /// While this is true, the text change handlers skip the callbacks and Aplicar.
        /// </summary>
        private bool _silencio;

        // la propuesta y la marca de no inventario dependen del producto y de la conciliación
        partial void OnProductoSelIdChanged(long? value)
        {
            OnPropertyChanged(nameof(TienePropuesta));
            OnPropertyChanged(nameof(MuestraNoInventario));
        }
        partial void OnConciliadoChanged(bool value)
        {
            OnPropertyChanged(nameof(TienePropuesta));
            OnPropertyChanged(nameof(MuestraNoInventario));
        }

        internal Action<FilaConciliacion>? AlEscribir;   // pide búsqueda
        internal Action? AlCambiar;                      // la cantidad o el costo cambió

        partial void OnBuscarTextoChanged(string value) { if (!_silencio) AlEscribir?.Invoke(this); }
        /// <summary>
        /// The second argument is false, so while the user is still typing the text is only
        /// validated and never rewritten.
        /// </summary>
        partial void OnCantidadTxtChanged(string value) { if (!_silencio) Aplicar(true, false); }
        partial void OnCostoTxtChanged(string value) { if (!_silencio) Aplicar(false, false); }

        // finalizar: al salir de la celda el texto se reescribe con el valor (el anterior si no se pudo leer)
        public void Aplicar(bool esCantidad, bool finalizar)
        {
            var valor = ConciliacionComprasViewModel.LeerDecimal(esCantidad ? CantidadTxt : CostoTxt);
            // Quantity must be strictly positive, while cost may be zero. A NaN result from
            // LeerDecimal counts as unreadable.
            var valido = !double.IsNaN(valor) && (esCantidad ? valor > 0 : valor >= 0);

            if (!valido)
            {
                // al salir de la celda se deja lo de antes; mientras escribe solo se marca como inválido
                if (finalizar)
                {
                    // Restoring the last good value would fire OnCantidadTxtChanged or
                    // OnCostoTxtChanged. Silencing stops that from calling Aplicar again.
                    _silencio = true;
                    if (esCantidad) { CantidadTxt = ConciliacionComprasViewModel.ANum(Cantidad, 4); CantidadInvalida = false; }
                    else { CostoTxt = ConciliacionComprasViewModel.ANum(CostoUnit, 2); CostoInvalido = false; }
                    _silencio = false;
                    return;
                }
                // The user's text stays as typed and is only flagged as invalid. The numbers and
                // AlCambiar are left untouched.
                if (esCantidad) CantidadInvalida = true; else CostoInvalido = true;
                return;
            }

            // Values are rounded to the stored precision. For example, typing 1.23456 gives a
            // Cantidad of 1.2346.
            if (esCantidad) { Cantidad = Math.Round(valor, 4); CantidadInvalida = false; }
            else { CostoUnit = Math.Round(valor, 2); CostoInvalido = false; }

            if (finalizar)
            {
                _silencio = true;
                // The text is rewritten in the same format the values are stored in. Entering
                // 1.23456 and leaving the cell shows 1.2346.
                if (esCantidad) CantidadTxt = ConciliacionComprasViewModel.ANum(Cantidad, 4);
                else CostoTxt = ConciliacionComprasViewModel.ANum(CostoUnit, 2);
                _silencio = false;
            }
            // This is reached only after a valid parse, so invalid input never reaches the owner.
            AlCambiar?.Invoke();
        }

        // guardado OK: lo escrito pasa a ser el valor original
        public void Consolidar()
        {
            // After this, Dirty is false until the next edit moves a value past its tolerance.
            OrigCantidad = Cantidad;
            OrigCosto = CostoUnit;
            OnPropertyChanged(nameof(Dirty));
        }

        // valores traídos de la base: dejan todo consistente SIN eventos en cascada
        public void CargarNumeros(double cantidad, double costo)
        {
            // Silence stops the CantidadTxt and CostoTxt assignments from running Aplicar and
            // calling AlCambiar.
            _silencio = true;
            Cantidad = cantidad;
            CostoUnit = costo;
            OrigCantidad = cantidad;
            OrigCosto = costo;
            CantidadTxt = ConciliacionComprasViewModel.ANum(cantidad, 4);
            CostoTxt = ConciliacionComprasViewModel.ANum(costo, 2);
            _silencio = false;
            // Setting Cantidad already raised Dirty before the originals were updated. This final
            // notification reports the consistent false state.
            OnPropertyChanged(nameof(Dirty));
        }
    }
}
