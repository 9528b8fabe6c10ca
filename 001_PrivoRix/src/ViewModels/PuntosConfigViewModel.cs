/*
 * Backs the points program settings screen. Cargar fills the observable fields and the rule and
 * category rows from PuntosService. Armar turns the text fields back into an AjustesPuntos, which
 * Explicar and Guardar send to the service together with the rows. The _cargando flag silences the
 * change hooks while values are loaded or reverted, so loading neither saves nor rebuilds the
 * explanation field by field. Each rule row calls back into Explicar through AlCambiar when its
 * pesos text changes.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una regla de puntos: pesos de venta que dan un punto, para un medio de pago.</summary>
public sealed partial class FilaReglaPuntos : ObservableObject
{
    public long MedioId { get; init; }
    public string Medio { get; init; } = "";

    /// <summary>
    /// Parsed again on every read. A row loaded with no positive pesos per point has an empty Pesos
    /// string.
    /// </summary>
    public double Valor => LineaFacturaSii.Num(Pesos);

    [ObservableProperty] private string _pesos = "";

    /// <summary>
    /// Set by PuntosConfigViewModel to its Explicar method, so editing a row's pesos refreshes the
    /// rules explanation.
    /// </summary>
    public Action? AlCambiar { get; init; }
    partial void OnPesosChanged(string value) => AlCambiar?.Invoke();
}

/// <summary>Una categoría de productos y si queda fuera del programa de puntos.</summary>
public sealed partial class FilaCategoriaPuntos : ObservableObject
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    /// <summary>
    /// Only rows with this set to true are sent on save, as the ids of excluded categories.
    /// </summary>
    [ObservableProperty] private bool _excluida;
}

public partial class PuntosConfigViewModel : ViewModelBase
{
    public PuntosConfigViewModel() => Cargar();

    /// <summary>Cómo lo lee el cliente: texto del programa y consentimiento ya resueltos.</summary>
    public string VistaCliente => PuntosService.Resolver(TextoPrograma + "\n\n" + TextoConsentimiento);

    public ObservableCollection<FilaReglaPuntos> Reglas { get; } = new();
    public ObservableCollection<FilaCategoriaPuntos> Categorias { get; } = new();

    [ObservableProperty] private bool _activo;
    [ObservableProperty] private string _valorPunto = "1";
    [ObservableProperty] private string _minimo = "0";
    [ObservableProperty] private string _tope = "100";

    [ObservableProperty] private bool _expirable;
    [ObservableProperty] private string _vigencia = "12";
    [ObservableProperty] private string _inactivos = "24";

    [ObservableProperty] private string _textoPrograma = "";
    [ObservableProperty] private string _textoConsentimiento = "";
    [ObservableProperty] private string _textoAnalisis = "";

    [ObservableProperty] private string _explicacion = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    /// <summary>Carga inicial y "volver": no guarda nada, salvo que alguien cambie un valor a propósito.</summary>
    private bool _cargando;
    /// <summary>
    /// Settings version read at load and passed in every Armar. It is re-read after each successful
    /// save.
    /// </summary>
    private int _version;

    private void Cargar()
    {
        // Raised first so that assigning Activo below does not trigger OnActivoChanged and save,
        // and the other hooks skip Explicar while fields are half loaded.
        _cargando = true;
        var a = PuntosService.Ajustes();
        Activo = a.Activo;
        ValorPunto = a.ValorPunto.ToString("0.##", EmisionFacturas.Cl);
        Minimo = a.MinimoCanje.ToString(EmisionFacturas.Cl);
        Tope = a.TopeCanjePct.ToString("0.##", EmisionFacturas.Cl);
        Expirable = a.VigenciaMeses > 0;
        // A VigenciaMeses of 0 means no expiry. Expirable is then false, and Vigencia still shows
        // 12 as the starting value if expiry is switched on.
        Vigencia = (a.VigenciaMeses > 0 ? a.VigenciaMeses : 12).ToString();
        Inactivos = a.InactivosMeses.ToString();
        TextoPrograma = a.TextoPrograma;
        TextoConsentimiento = a.TextoConsentimiento;
        TextoAnalisis = a.TextoAnalisis;
        _version = a.Version;

        Reglas.Clear();
        // Each rule's pesos per point is shown formatted with N0, or left empty when it is not
        // positive.
        foreach (var f in PuntosService.Reglas())
            Reglas.Add(new FilaReglaPuntos
            {
                MedioId = f.MedioId, Medio = f.Medio,
                Pesos = f.PesosPorPunto > 0 ? f.PesosPorPunto.ToString("N0", EmisionFacturas.Cl) : "",
                AlCambiar = Explicar,
            });

        Categorias.Clear();
        foreach (var (id, nombre, excluida) in PuntosService.Categorias())
            Categorias.Add(new FilaCategoriaPuntos { Id = id, Nombre = nombre, Excluida = excluida });

        _cargando = false;
        // One explanation built from the fully loaded state.
        Explicar();
    }

    /// <summary>
    /// The casts truncate toward zero, so a parsed Minimo of 150.7 becomes 150. Vigencia is sent as
    /// 0 whenever Expirable is off.
    /// </summary>
    private AjustesPuntos Armar() => new(
        Activo,
        LineaFacturaSii.Num(ValorPunto),
        (long)LineaFacturaSii.Num(Minimo),
        LineaFacturaSii.Num(Tope),
        Expirable ? (int)LineaFacturaSii.Num(Vigencia) : 0,
        (int)LineaFacturaSii.Num(Inactivos),
        TextoPrograma, TextoConsentimiento, TextoAnalisis, _version);

    private void Explicar()
    {
        if (_cargando) return;
        Explicacion = PuntosService.ExplicarReglas(
            Armar(),
            Reglas.Select(r => new ReglaPuntos(r.MedioId, r.Medio, r.Valor)));
    }

    [RelayCommand]
    private void Guardar()
    {
        if (Expirable && LineaFacturaSii.Num(Vigencia) < 1)
        {
            EstadoEsError = true;
            Estado = "Escribe a cuántos meses de la compra expiran los puntos.";
            return;
        }

        // A null result means the save succeeded; otherwise the result is the message shown in
        // Estado.
        var error = PuntosService.GuardarAjustes(
            Armar(),
            Reglas.Select(r => new ReglaPuntos(r.MedioId, r.Medio, r.Valor)),
            Categorias.Where(c => c.Excluida).Select(c => c.Id));

        EstadoEsError = error is not null;
        Estado = error ?? (Activo
            ? "Guardado. El programa de puntos ya aparece en la caja."
            : "Guardado. El programa sigue apagado.");
        // Refreshing _version lets the next save carry the version just stored.
        if (error is null) _version = PuntosService.Ajustes().Version;
    }

    [RelayCommand]
    private void RestablecerTextos()
    {
        // Only replaces the three texts; nothing is stored until Guardar runs.
        var (programa, consentimiento, analisis) = PuntosService.TextosBase();
        TextoPrograma = programa;
        TextoConsentimiento = consentimiento;
        TextoAnalisis = analisis;
        EstadoEsError = false;
        Estado = "Textos de partida cargados. Revísalos y presiona Guardar.";
    }

    /// <summary>Apaga o enciende el programa guardando de inmediato: el interruptor donde está también es el aviso.</summary>
    partial void OnActivoChanged(bool value)
    {
        if (_cargando) return;
        Guardar();
        // If the save failed, the switch is flipped back under _cargando so the revert does not
        // save again, and Guardar's error stays in Estado.
        if (EstadoEsError) { _cargando = true; Activo = !value; _cargando = false; return; }
        // Replaces Guardar's generic success message with one about the switch.
        Estado = value
            ? "Programa encendido y guardado: ya suma puntos en la caja."
            : "Programa apagado y guardado: la caja deja de sumar puntos.";
    }

    partial void OnValorPuntoChanged(string value) => Explicar();
    partial void OnMinimoChanged(string value) => Explicar();
    partial void OnTopeChanged(string value) => Explicar();
    partial void OnExpirableChanged(bool value) => Explicar();
    partial void OnVigenciaChanged(string value) => Explicar();
    /// <summary>
    /// VistaCliente is computed, so its change must be announced whenever either of its source
    /// texts changes.
    /// </summary>
    partial void OnTextoProgramaChanged(string value) => OnPropertyChanged(nameof(VistaCliente));
    partial void OnTextoConsentimientoChanged(string value) => OnPropertyChanged(nameof(VistaCliente));

    /// <summary>Agrega al cuerpo del texto la sección de reglas, para el negocio que arma su propio
    /// texto y solo quiere que las reglas que configuró queden en él.</summary>
    [RelayCommand]
    private void AgregarReglasAlTexto()
    {
        var sec = Explicacion.Trim();
        // An empty explanation, or one already present in the text, adds nothing, so pressing the
        // command twice does not duplicate the section.
        if (sec.Length == 0 || TextoPrograma.Contains(sec)) return;
        TextoPrograma = TextoPrograma.TrimEnd() + "\n\n" + sec;
    }
}
