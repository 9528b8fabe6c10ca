/*
 * Hooks that the toolkit's generated setters call after an observable property changes. Most of
 * them only raise change notifications for the computed properties that depend on the new value.
 * The search hook rebuilds the menu results, and the selection hook folds groups, records
 * back-navigation history and opens the page, either at once or behind a loading page. Setting
 * CurrentPage in turn switches the cloud service's fast download. The static fields hold badge
 * brushes, shortcut colors and table names shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    partial void OnBuscarMenuChanged(string value)
    {
        // Clearing first means a query with no usable words leaves the menu empty rather than
        // showing stale results.
        ResultadosMenu.Clear();

        // Words are split, stripped of accents, and empty ones dropped, so "  é " and "" both end
        // with no words.
        var palabras = BusquedaTexto.Palabras(value).Select(BusquedaTexto.SinTildes).Where(p => p.Length > 0).ToList();
        if (palabras.Count > 0)
        {
            // The whole trimmed, accent-free query goes to Puntuar along with the separate words,
            // so an item can be scored against both.
            var frase = BusquedaTexto.SinTildes(value.Trim());

            // Negated keys give descending order: highest score first, then most-used title, then
            // title by culture. For example, two items scoring 5 with usage 3 and 7 come out as 7
            // then 3. Distinct keeps the first copy of a repeated item, and Take caps the list at
            // MaxResultadosMenu.
            foreach (var r in Navegables()
                         .Where(n => !n.EsGrupo)
                         .Select(n => (Item: n, Puntuacion: BusquedaTexto.Puntuar(frase, palabras, n.Texto)))
                         .Where(x => x.Puntuacion > 0)
                         .OrderBy(x => -x.Puntuacion)
                         .ThenBy(x => -UsoVentanaService.Uso(x.Item.Titulo))
                         .ThenBy(x => x.Item.Titulo, StringComparer.CurrentCulture)
                         .Select(x => x.Item)
                         .Distinct()
                         .Take(MaxResultadosMenu))
                ResultadosMenu.Add(new ResultadoMenu { Item = r });
            // The top result starts out chosen, so something is highlighted as soon as results
            // appear.
            if (ResultadosMenu.Count > 0) ResultadosMenu[0].Elegido = true;
        }

        OnPropertyChanged(nameof(HayBusqueda));
        OnPropertyChanged(nameof(SinBusqueda));
        OnPropertyChanged(nameof(SinResultadosMenu));
    }

    partial void OnTotalAlertasChanged(int value)
    {
        OnPropertyChanged(nameof(HayAlertas));
        OnPropertyChanged(nameof(SinAlertas));
        OnPropertyChanged(nameof(ContadorCampana));
        OnPropertyChanged(nameof(AyudaCampana));
        OnPropertyChanged(nameof(HayRecortadas));
    }

    partial void OnTotalCriticosChanged(int value)
    {
        OnPropertyChanged(nameof(HayCriticos));
        OnPropertyChanged(nameof(TituloCriticos));
        OnPropertyChanged(nameof(ContadorFondo));
        OnPropertyChanged(nameof(ContadorTexto));
    }

    partial void OnTotalBajoMinimoChanged(int value)
    {
        OnPropertyChanged(nameof(HayBajoMinimo));
        OnPropertyChanged(nameof(TituloBajoMinimo));
    }

    partial void OnTotalSobreMaximoChanged(int value)
    {
        OnPropertyChanged(nameof(HaySobreMaximo));
        OnPropertyChanged(nameof(TituloSobreMaximo));
    }

    /// <summary>
    /// Plant warnings count toward the general bell counters as well as the plant ones, so this
    /// repeats notifications also raised by the alert and critical hooks.
    /// </summary>
    partial void OnAvisosPlantaChanged(IReadOnlyList<AvisoPlantaFila> value)
    {
        OnPropertyChanged(nameof(HayAvisosPlanta));
        OnPropertyChanged(nameof(HayPlantaUrgente));
        OnPropertyChanged(nameof(TituloPlanta));
        OnPropertyChanged(nameof(HayAlertas));
        OnPropertyChanged(nameof(ContadorCampana));
        OnPropertyChanged(nameof(ContadorFondo));
        OnPropertyChanged(nameof(ContadorTexto));
        OnPropertyChanged(nameof(AyudaCampana));
    }

    partial void OnSelectedItemChanged(NavItem? value)
    {
        // Set while this hook writes SelectedItem back to the last page, so that write does not
        // run the hook a second time.
        if (_restaurandoSeleccion) return;
        _navegoEnEsteClic = true;

        // Un grupo no abre nada: se pliega o despliega y la selección vuelve a la última página.
        if (value?.EsGrupo == true)
        {
            Plegar(value, !value.Expandido);
            _restaurandoSeleccion = true;
            SelectedItem = _ultimaConPagina;
            _restaurandoSeleccion = false;
            return;
        }

        // Only the branch of the new item stays open. The group itself and its parent are spared,
        // and ToList snapshots the groups before any folding starts.
        foreach (var abierto in Items.Where(i => i.TieneHijos && i.Expandido).ToList())
        {
            if (abierto != value && abierto != value?.Padre)
                Plegar(abierto, false);
        }
        if (value?.TieneHijos == true) Plegar(value, true);

        // History records only moves made outside link navigation to a different item.
        if (!_navegandoPorEnlace && value is not null && value != _ultimaConPagina)
        {
            Recordar(_ultimaConPagina, value);
            ActualizarVolver();
        }
        // A null selection leaves the last page intact, so a later group click can still restore
        // it.
        if (value is not null) _ultimaConPagina = value;

        MarcarAtajoActual(value);
        PaginaIndustria = value?.Padre?.Titulo == "Industria";

        // The deferral flag is one-shot: it is cleared here, so it affects only this selection,
        // and only when background pages are on and the page is not yet live.
        bool diferir = _abrirDiferido && PaginasEnSegundoPlano && value is not null && !value.EsGrupo && !value.PaginaViva;
        _abrirDiferido = false;
        if (PaginasEnSegundoPlano) SoltarPaginasQueSobran(value);

        if (diferir)
        {
            // A loading placeholder is shown while the page is built in the background, and the
            // method returns before DespuesDeAbrir.
            CurrentPage = new CargandoPaginaViewModel(value!.Nombre);
            ArmarEnSegundoPlano(value);
            CampanaAbierta = false;
            RefrescarCampana(false);
            return;
        }

        // With no selection, CurrentPage becomes null.
        CurrentPage = value?.Page;
        DespuesDeAbrir(value);
    }

    partial void OnCurrentPageChanged(ViewModelBase? value)
    {
        // Fast download is on only for a live page that watches a table whose name starts with
        // "terr_", in any letter case.
        NubeService.BajadaRapida = value is IEnVivo enVivo
            && enVivo.TablasQueMira.Any(t => t.StartsWith("terr_", StringComparison.OrdinalIgnoreCase));
    }

    partial void OnEstadoNubeChanged(string value) => OnPropertyChanged(nameof(NubeVisible));

    partial void OnAutoErrorChanged(string value) => OnPropertyChanged(nameof(AutoConError));

    partial void OnPuedeVolverChanged(bool value)
    {
        OnPropertyChanged(nameof(BarraSuperiorVisible));
    }

    partial void OnAvisoModulosChanged(string? value) => OnPropertyChanged(nameof(HayAvisoModulos));

    partial void OnSolicitudesWebPendientesChanged(int value) => AvisarSolicitudesWeb();

    partial void OnSolicitudesWebMensajesChanged(int value) => AvisarSolicitudesWeb();

    /// <summary>
    /// Immutable brushes are built once and shared by every instance.
    /// </summary>
    private static readonly IBrush BadgeRojo = new ImmutableSolidColorBrush(Color.Parse("#DC3545"));
    private static readonly IBrush BadgeAmbar = new ImmutableSolidColorBrush(Color.Parse("#FFC107"));
    private static readonly IBrush TextoBlanco = new ImmutableSolidColorBrush(Colors.White);
    private static readonly IBrush TextoOscuroBadge = new ImmutableSolidColorBrush(Color.Parse("#212529"));

    private static readonly TimeSpan RecalculoForzado = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Lookups ignore letter case.
    /// </summary>
    private static readonly HashSet<string> TablasPlanta = new(StringComparer.OrdinalIgnoreCase)
    {
        "fabrica_tiempos", "fabrica_avance", "fabrica_tareas_hechas", "fabrica_inspecciones",
        "fabrica_paradas", "produccion_ordenes", "fabrica_no_conformidades",
    };

    private static readonly Dictionary<string, string[]?> AppCilindros = new()
    {
        ["Cilindros"] = null,
        ["Clientes"] = ["Lista de clientes"],
        ["Configuración"] = ["Usuarios", "Permisos", "Parámetros", "Impresión"],
    };

    public static readonly TimeSpan DuracionSubmenu = TimeSpan.FromMilliseconds(240);

    public static readonly string[] ColoresAtajo =
    [
        "#2563EB", "#16A34A", "#EA580C", "#DC2626", "#7C3AED", "#DB2777",
        "#0891B2", "#CA8A04", "#4F46E5", "#0F766E", "#9333EA", "#334155",
    ];

    public readonly record struct VistaNube(string Estado, bool ConProblema, bool EnCurso, double Avance, string Detalle);
}
