/*
 * Reacts to changes of the view model's observable properties through the partial On...Changed
 * hooks that CommunityToolkit.Mvvm generates. Switching tabs loads that tab's data. Filter and
 * search properties re-run filtering or reloading. Selection changes raise PropertyChanged for the
 * computed properties that depend on them. Several hooks check the _cargando and _moviendoRango
 * flags to skip saving or reloading while values are being set, and keep the Busca... search
 * helpers in step with the matching combo selection.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.Views;

namespace PrivoRix.ViewModels;

public partial class CilindrosViewModel : ViewModelBase
{
    partial void OnPestaniaChanged(int value)
    {
        // For the billing tab, charges up to today are generated before CargarFacturacion runs, so
        // the loaded list includes them.
        if (value == 3)
        {
            CilindrosService.GenerarCargosAlDia(null);
            CargarFacturacion();
        }
        if (value == 2) CargarMovimientos();
        if (value == 5) CargarGarantias();
        // The trace tab only reloads when HayTraza is set, and it reuses the current TrazaCodigo.
        if (value == 6 && HayTraza) VerTraza(TrazaCodigo);
    }

    partial void OnBuscarChanged(string value) => FiltrarCilindros();

    partial void OnFiltroEstadoChanged(ComboItem? value) => FiltrarCilindros();

    partial void OnFiltroGasChanged(ComboItem? value) => FiltrarCilindros();

    partial void OnFiltroClienteChanged(ComboItem? value)
    {
        // A null item, or one whose Id is 0 or below, means no client, so the helper's selection
        // is compared against null in that case.
        long? id = value != null && value.Id > 0 ? value.Id : null;
        // Fijar is only called when the helper holds a different id, so syncing the helper does
        // not set the same value again on every change.
        if (BuscaFiltro.Elegido?.Id != id) BuscaFiltro.Fijar(value);
        FiltrarCilindros();
    }

    partial void OnImpresoraSelChanged(string? value)
    {
        // While _cargando is set, or when nothing is selected, the printer setting is left
        // untouched.
        if (_cargando || value == null) return;
        // The default-printer entry is stored as an empty string rather than as its display text.
        ImpresionDirecta.ImpresoraEtiquetas = value == ImpresionVoucher.Predeterminada ? "" : value;
    }

    partial void OnFormatoSelChanged(EtiquetasService.Formato? value)
    {
        OnPropertyChanged(nameof(EsTermica));
        if (!_cargando && value != null)
            Prefs.SetTexto("cilindros_formato_etiqueta_v2", value.Clave);
    }

    partial void OnDisenoSelChanged(CilDiseno? value)
    {
        OnPropertyChanged(nameof(DisenoEstandar));
        if (!_cargando && value != null)
            Prefs.SetTexto("cilindros_diseno_etiqueta", value.P?.Nombre ?? "");
    }

    partial void OnAccionSelChanged((string Clave, string Nombre, string Ayuda) value)
    {
        OnPropertyChanged(nameof(AyudaAccion));
        OnPropertyChanged(nameof(PideGas));
        OnPropertyChanged(nameof(PideCliente));
        OnPropertyChanged(nameof(ReglaClienteTxt));
        OnPropertyChanged(nameof(GarantiaInfoTxt));
        OnPropertyChanged(nameof(PideRetira));
        OnPropertyChanged(nameof(RetiraRotulo));
        OnPropertyChanged(nameof(EsIngreso));
        OnPropertyChanged(nameof(EsArriendo));
        OnPropertyChanged(nameof(EsRetorno));
        OnPropertyChanged(nameof(EsReingreso));
        OnPropertyChanged(nameof(EsBaja));
        OnPropertyChanged(nameof(NombreAccion));
    }

    partial void OnAccionIndiceChanged(int value)
    {
        // Clamping keeps an out-of-range index valid, e.g. index 7 with five actions selects index
        // 4, and -1 selects index 0.
        AccionSel = Acciones[Math.Clamp(value, 0, Acciones.Length - 1)];
    }

    partial void OnClienteSelChanged(ComboItem? value)
    {
        if (BuscaEscaneo.Elegido?.Id != value?.Id) BuscaEscaneo.Fijar(value);
        OnPropertyChanged(nameof(ReglaClienteTxt));
        OnPropertyChanged(nameof(GarantiaInfoTxt));
    }

    partial void OnGarantiaMedioChanged(string value) => OnPropertyChanged(nameof(GarantiaInfoTxt));

    partial void OnNuevoGasChanged(CilindrosService.TipoGas? value) => OnPropertyChanged(nameof(NuevosEjemplo));

    partial void OnMovDesdeChanged(DateTime? value)
    {
        // While _moviendoRango is set, changing this date neither calls MarcarAtajo nor reloads
        // movements.
        if (_moviendoRango) return;
        MarcarAtajo();
        CargarMovimientos();
    }

    partial void OnMovHastaChanged(DateTime? value)
    {
        if (_moviendoRango) return;
        MarcarAtajo();
        CargarMovimientos();
    }

    partial void OnMovBuscarChanged(string value) => CargarMovimientos();

    partial void OnMovClienteChanged(ComboItem? value)
    {
        long? id = value != null && value.Id > 0 ? value.Id : null;
        if (BuscaHistorial.Elegido?.Id != id) BuscaHistorial.Fijar(value);
        CargarMovimientos();
    }

    partial void OnFactSelChanged(CilFactCliente? value) => CargarCargosCliente();

    partial void OnVerTraspasadosChanged(bool value) => CargarTraspasados();

    partial void OnFactDesdeChanged(DateTime? value) => CargarTraspasados();

    partial void OnFactHastaChanged(DateTime? value) => CargarTraspasados();

    partial void OnGModoChanged(ComboItemTexto? value)
    {
        OnPropertyChanged(nameof(GModoMensual));
        OnPropertyChanged(nameof(CModoMensual));
    }

    partial void OnReglaClienteChanged(ComboItem? value)
    {
        // The same guard as the other helpers, after which the rule for the chosen client is
        // reloaded.
        if (BuscaRegla.Elegido?.Id != value?.Id) BuscaRegla.Fijar(value);
        OnPropertyChanged(nameof(HayReglaCliente));
        CargarReglaCliente();
    }

    partial void OnCModoChanged(ComboItemTexto? value) => OnPropertyChanged(nameof(CModoMensual));
}
