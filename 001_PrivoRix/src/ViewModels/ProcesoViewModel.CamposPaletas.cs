using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Gescom.Data;
using PrivoRix.Models;

namespace PrivoRix.ViewModels
{
    /// <summary>Procesos: paletas estándar (perfiles) con sus piezas y cómo se hacen.</summary>
    public partial class ProcesoViewModel : ViewModelBase
    {
        // ── Control superior (solo perfiles) ──
        [ObservableProperty] private string _controlNombre = "Control";
        /// <summary>
        /// When this is false, the control counts units; ControlUnidad still starts as "mm".
        /// </summary>
        [ObservableProperty] private bool _controlEsMedida;   // medida (mili) / cantidad (un)
        [ObservableProperty] private string _controlUnidad  = "mm";
        [ObservableProperty] private string _controlMin     = "";
        [ObservableProperty] private string _controlMax     = "";
        /// <summary>Producto CRM que mide este control (null = manual).</summary>
        [ObservableProperty] private ComboItem? _rangoProducto;
        /// <summary>
        /// These are kept as text, the same as ControlMin and ControlMax, so an empty string means
        /// no bound was entered.
        /// </summary>
        [ObservableProperty] private string _rangoMin = "", _rangoMax = "";
        // Mensajes que el sensor CREALITY va proponiendo.
        [ObservableProperty] private string _sensorControlTxt = "(esperando al sensor CREALITY)";
        /// <summary>Hay controles medida/cantidad que el sensor puede rellenar en esta paleta.</summary>
        [ObservableProperty] private bool _puedeRangosControl;

        // ── Árbol jerárquico (TreeView) ──
        [ObservableProperty] private bool _editandoArbol;
        // ── Modal + Toolbox (biblioteca de productos/insumos del CRM) ──
        [ObservableProperty] private bool _modalIngrediente;
        [ObservableProperty] private string _tituloIngrediente = "";
        [ObservableProperty] private Models.ComboItem? _ingredienteElegido;
        [ObservableProperty] private string _ingredienteCantidad = "1";
        [ObservableProperty] private string _ingredienteUnidad = "tn";
        [ObservableProperty] private bool _insumoNuevo;           // el modal crea el insumo si escribís uno nuevo
        [ObservableProperty] private string _insumoNombre = "";
        [ObservableProperty] private string _insumoCosto = "";
        [ObservableProperty] private bool _toolboxAbierta;


        /// <summary>Panel derecho: QUÉ SE EDITA — Propiedades / Backcheck / Materiales.</summary>
        [ObservableProperty] private string _panelDerecho = "Propiedades";
        [ObservableProperty] private bool _paletaArbolAbierta;
        [ObservableProperty] private bool _pantallaCompleta;
        [ObservableProperty] private bool _verLeyenda;
        [ObservableProperty] private string _materialesTxt = "";

        // ── Importar / Excel ──
        [ObservableProperty] private bool _modalImportar;
        [ObservableProperty] private string _importarNombre = "";
        [ObservableProperty] private string _importarOrigen = "";
        [ObservableProperty] private bool _importarDeGescom;
        [ObservableProperty] private bool _modalExcel;
        [ObservableProperty] private string _excelOrigen = "";
        [ObservableProperty] private string _excelResumen = "";

        /// <summary>
        /// Every change to the pallet search text reloads the pieces, with no debounce.
        /// </summary>
        partial void OnBuscarPaletaChanged(string value) => CargarPiezas();
        partial void OnBuscarPiezaChanged(string value) => CargarPiezasInsumos();

        // Cambiar de paleta o de producto lo que se VE → redibujar (los datos son los de la paleta,
        // no cambian al usar estos dos combos).
        partial void OnPerfilSelChanged(ComboItem? value) { if (!_cargando) Dibujar(); }
        /// <summary>
        /// Changing the selected product only redraws: the loaded pallet data stays as it is, so
        /// nothing is reloaded here.
        /// </summary>
        partial void OnProductoSelChanged(ComboItem? value) { if (!_cargando) Dibujar(); }
        /// <summary>
        /// While _cargando is set, the date pickers can change without redrawing, so a load does
        /// not trigger a redraw for each property it fills.
        /// </summary>
        partial void OnDesdeChanged(DateTime? value) { if (!_cargando) Dibujar(); }
        partial void OnHastaChanged(DateTime? value) { if (!_cargando) Dibujar(); }

        /// <summary>
        /// Viendo, EditorVisible and SinCaminoVisible are raised by name, so a rename of those
        /// properties needs the strings here changed too.
        /// </summary>
        partial void OnEditandoChanged(bool value)
        {
            OnPropertyChanged("Viendo");
            OnPropertyChanged("EditorVisible");
            OnPropertyChanged("SinCaminoVisible");
        }

        /// <summary>
        /// HaySensorControl is read from SensorControlTxt, so the view needs to hear about it
        /// whenever the sensor message changes.
        /// </summary>
        partial void OnSensorControlTxtChanged(string value) => OnPropertyChanged(nameof(HaySensorControl));
        partial void OnEditandoArbolChanged(bool value) => OnPropertyChanged(nameof(ViendoArbol));
        /// <summary>
        /// The unit is only overwritten when the chosen supply has a known unit in _unidades; with
        /// a null choice or an unknown supply, the unit that was already typed stays.
        /// </summary>
        partial void OnIngredienteElegidoChanged(ComboItem? value)
        {
            // Sugerir la unidad conocida del insumo elegido.
            if (value != null && _unidades.TryGetValue(value.Id, out var uSug))
                IngredienteUnidad = uSug;
        }
    }
}
