/*
 * Declares observable properties with CommunityToolkit's [ObservableProperty], which generates the
 * properties. Each property has a partial change hook that either raises change notifications for
 * computed properties or re-runs a rebuild step, such as MostrarRegistro, CargarItems,
 * AlCambiarPapel or RefrescarVistaImp. The flags _cargandoImp, _leyendoModelo, _leyendoPapel and
 * _cargando make some hooks return early during batch updates. Origen decides which hooks re-show
 * the record: typed fields do so only when Origen is 1, and file settings only when it is 2.
 */
using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class EtiquetadorViewModel : ViewModelBase
{
    [ObservableProperty] private bool _modalDatos;

    /// <summary>
    /// The modal flag feeds three computed properties, so bindings are told to re-read them.
    /// </summary>
    partial void OnModalDatosChanged(bool value)
    {
        OnPropertyChanged(nameof(ModalEsImprimir));
        OnPropertyChanged(nameof(ModalTitulo));
        OnPropertyChanged(nameof(ArchivoPista));
    }

    [ObservableProperty] private int _impModo;

    partial void OnImpModoChanged(int value)
    {
        OnPropertyChanged(nameof(ImpDesdeGescom));
        OnPropertyChanged(nameof(ImpEscrito));
        OnPropertyChanged(nameof(ImpArchivo));
        OnPropertyChanged(nameof(ImpTotal));
    }

    [ObservableProperty] private int _origen;

    /// <summary>
    /// Fields are rebuilt for the new origin before the current record is shown.
    /// </summary>
    partial void OnOrigenChanged(int value)
    {
        ArmarCampos();
        MostrarRegistro();
    }

    [ObservableProperty] private int _registroN = 1;

    partial void OnRegistroNChanged(int value) => MostrarRegistro();

    [ObservableProperty] private bool _archivoConTitulos;

    partial void OnArchivoConTitulosChanged(bool value)
    {
        // The file view is rebuilt only when a file is loaded, so toggling the option beforehand
        // does nothing.
        if (HayArchivo) ArmarArchivo();
    }

    [ObservableProperty] private int _desdeFila = 1;

    partial void OnDesdeFilaChanged(int value)
    {
        if (!HayArchivo) return;
        // The value is clamped to the range from 1 to the row count, with 1 as the floor even for
        // an empty list. For example, with 10 rows a value of 15 gives 10. Setting DesdeFila
        // re-enters this hook with 10, and the early return keeps the invalid value from being
        // processed.
        int f = Math.Clamp(value, 1, Math.Max(1, _archivoFilas.Count));
        if (f != value)
        {
            DesdeFila = f;
            return;
        }
        // Rows before the start row are marked as excluded; with f = 4, rows 1, 2 and 3 go into
        // _filasFuera. ArchivoVersion is then bumped.
        _filasFuera.Clear();
        for (int i = 1; i < f; i++) _filasFuera.Add(i);
        VerFilas();
        ArchivoVersion++;
        if (Origen == 2)
        {
            // The generated setter raises no change when the value is equal, so OnRegistroNChanged
            // would not run. When RegistroN already equals f, the record is shown directly.
            if (RegistroN == f) MostrarRegistro();
            else RegistroN = f;
        }
        OnPropertyChanged(nameof(ImpTotal));
        OnPropertyChanged(nameof(ArchivoTodas));
    }

    [ObservableProperty] private EtqOpcion? _columnaBarras;

    partial void OnColumnaBarrasChanged(EtqOpcion? value)
    {
        // Cleared selections are ignored, as are changes made with no file or outside origin 2.
        // Otherwise the record is re-shown and the choice is stored through GuardarConexion.
        if (!HayArchivo || value == null || Origen != 2) return;
        MostrarRegistro();
        GuardarConexion();
    }

    [ObservableProperty] private string _impCodigo = "0000000-MP";

    partial void OnImpCodigoChanged(string value)
    {
        // Typed values change the displayed record only in origin 1, but the print preview is
        // refreshed in every case.
        if (Origen == 1) MostrarRegistro();
        RefrescarVistaImp();
    }

    [ObservableProperty] private string _impNombre = "Producto muestra";

    partial void OnImpNombreChanged(string value)
    {
        if (Origen == 1) MostrarRegistro();
        RefrescarVistaImp();
    }

    [ObservableProperty] private string _impPrecio = "0,00";

    partial void OnImpPrecioChanged(string value)
    {
        if (Origen == 1) MostrarRegistro();
        RefrescarVistaImp();
    }

    [ObservableProperty] private int _copias = 1;

    partial void OnCopiasChanged(int value)
    {
        // The copy count affects the print total as well as the preview.
        OnPropertyChanged(nameof(ImpTotal));
        RefrescarVistaImp();
    }

    # region Selección de productos

    [ObservableProperty] private EtqOpcion? _impCategoria;

    partial void OnImpCategoriaChanged(EtqOpcion? value)
    {
        // While _cargandoImp is set, assigning ImpSubcategoria below does not trigger its own
        // CargarItems call, so items load once at the end.
        if (_cargandoImp || value == null) return;
        _cargandoImp = true;
        ImpSubcategorias.Clear();
        ImpSubcategorias.Add(TodasSub);
        try
        {
            // The category key is parsed as a long, and keys of zero or less add no subcategories.
            // A parse or lookup failure is logged, leaving the list with only TodasSub.
            long cat = long.Parse(value.Clave);
            if (cat > 0)
                foreach (var (n, nom) in Etiquetador.Subcategorias(cat))
                    ImpSubcategorias.Add(new EtqOpcion(n.ToString(), nom));
        }
        catch (Exception ex) { Bitacora.Escribir("Etiquetador: subcategorías", ex); }
        ImpSubcategoria = TodasSub;
        _cargandoImp = false;
        // Per-item copies and marks are cleared because the item list is about to be reloaded.
        _copiasImp.Clear();
        _marcasImp.Clear();
        CargarItems();
    }

    [ObservableProperty] private EtqOpcion? _impSubcategoria;

    partial void OnImpSubcategoriaChanged(EtqOpcion? value)
    {
        // The guard skips reloads while OnImpCategoriaChanged is rebuilding the subcategory list.
        if (_cargandoImp || value == null) return;
        _copiasImp.Clear();
        _marcasImp.Clear();
        CargarItems();
    }

    [ObservableProperty] private string _impBuscar = "";

    partial void OnImpBuscarChanged(string value)
    {
        if (!_cargandoImp) CargarItems();
    }

    # endregion

    # region Modelos

    [ObservableProperty] private bool _modelosParaNueva;

    partial void OnModelosParaNuevaChanged(bool value)
    {
        OnPropertyChanged(nameof(ModelosTitulo));
        OnPropertyChanged(nameof(ModelosAceptar));
    }

    [ObservableProperty] private string _modeloBuscar = "";

    partial void OnModeloBuscarChanged(string value)
    {
        OnPropertyChanged(nameof(HayModeloBuscar));
        LlenarModelos();
    }

    [ObservableProperty] private EtqModeloFila? _modeloSel;

    partial void OnModeloSelChanged(EtqModeloFila? value)
    {
        // Null rows and non-model rows are ignored. Only the selected row, compared by reference,
        // is flagged as chosen.
        if (value == null || !value.EsModelo) return;
        _modeloElegido = value;
        foreach (var f in ModeloFilas) f.Elegido = ReferenceEquals(f, value);
        OnPropertyChanged(nameof(ModeloAMedida));
        OnPropertyChanged(nameof(ModeloDeCatalogo));
        // When the selection is set while a model is being read, the paper is not re-applied.
        if (_leyendoModelo) return;
        if (value?.Modelo is ModeloEtiqueta m)
            LeerPapelEnVentana(new Etiquetador.Plantilla().TomarModelo(m));
        AlCambiarPapel();
    }

    # endregion

    # region Muestra

    [ObservableProperty] private EtqOpcion? _nuevaModelo;

    partial void OnNuevaModeloChanged(EtqOpcion? value)
    {
        ArmarMuestra();
    }

    # endregion

    # region Modelo (pestaña Config)

    /// <summary>
    /// Every paper geometry field in this region funnels into AlCambiarPapel.
    /// </summary>
    [ObservableProperty] private decimal? _mAncho;
    partial void OnMAnchoChanged(decimal? value) => AlCambiarPapel();

    [ObservableProperty] private decimal? _mAlto;
    partial void OnMAltoChanged(decimal? value) => AlCambiarPapel();

    [ObservableProperty] private double _mRadio;
    partial void OnMRadioChanged(double value) => AlCambiarPapel();

    [ObservableProperty] private bool _mRedonda;
    partial void OnMRedondaChanged(bool value) => AlCambiarPapel();

    [ObservableProperty] private bool _mEnHoja;
    partial void OnMEnHojaChanged(bool value) => AlCambiarPapel();

    [ObservableProperty] private EtqOpcion? _mPapel;
    partial void OnMPapelChanged(EtqOpcion? value) => AlCambiarPapel();

    [ObservableProperty] private decimal? _mColumnas;
    partial void OnMColumnasChanged(decimal? value) => AlCambiarPapel();

    [ObservableProperty] private decimal? _mFilas;
    partial void OnMFilasChanged(decimal? value) => AlCambiarPapel();

    [ObservableProperty] private decimal? _mMargenIzq;
    partial void OnMMargenIzqChanged(decimal? value) => AlCambiarPapel();

    [ObservableProperty] private decimal? _mMargenSup;
    partial void OnMMargenSupChanged(decimal? value) => AlCambiarPapel();

    [ObservableProperty] private decimal? _mSepX;
    partial void OnMSepXChanged(decimal? value) => AlCambiarPapel();

    [ObservableProperty] private decimal? _mSepY;
    partial void OnMSepYChanged(decimal? value) => AlCambiarPapel();

    [ObservableProperty] private string _modeloError = "";

    partial void OnModeloErrorChanged(string value) => OnPropertyChanged(nameof(HayModeloError));

    [ObservableProperty] private double _esquinas = 2;

    partial void OnEsquinasChanged(double value)
    {
        OnPropertyChanged(nameof(EsquinasTexto));
        // Nothing is written while paper is being read or while loading. Otherwise the selected
        // element's P.Radio is updated only when it differs by 0.001 or more, and the value is
        // rounded to one decimal; for example, 2.46 becomes 2.5. After the write, Version is
        // bumped and Tocar runs.
        if (_leyendoPapel || _cargando) return;
        var f = Sel;
        if (f == null || Math.Abs(f.P.Radio - value) < 0.001) return;
        f.P.Radio = Math.Round(value, 1);
        Version++;
        Tocar();
    }

    # endregion

    # region Imprimir (pestaña)

    /// <summary>
    /// Changing the first position updates ImpSaltar and refreshes the print preview.
    /// </summary>
    partial void OnImpPrimeraChanged(decimal? value)
    {
        OnPropertyChanged(nameof(ImpSaltar));
        RefrescarVistaImp();
    }

    # endregion
}
