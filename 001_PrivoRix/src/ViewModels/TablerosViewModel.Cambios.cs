/*
 * Reacts to changes in the boards' observable properties and runs their commands. Each generated
 * change hook announces the computed properties that depend on it, then rebuilds the calendar with
 * ArmarCalendario or reloads everything with Cargar. The event editor's fields are kept consistent
 * with each other: the crew, site, item, place and quick-pick causes each fill in or reset related
 * fields. Three flags, _cargando, _evCargando and _sincronizandoAvance, stop these hooks from
 * firing side effects while data is being loaded or while two paired fields update each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gescom.Shared.Models;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.Views;
using Microsoft.Data.Sqlite;
using Services = Gescom.Shared.Services;

namespace PrivoRix.ViewModels;

/// <summary>Pizarrones «Terreno» y «Planificación»: las mismas tarjetas en tres vistas —calendario mensual, kanban semanal (Plan/Solo plan) y avance de
/// Gantt—, y el registro del trabajo por evento. En «solo plan» solo se programa.</summary>
public partial class TablerosViewModel : ViewModelBase
{
    /// <summary>Qué vista está activa.</summary>
    [ObservableProperty] private int _modo; // 0 tablero · 1 calendario · 2 recordatorios

    /// <summary>Escala visible: <c>semana</c>, <c>mes</c>, <c>dia</c> o <c>gantt</c>.</summary>
    [ObservableProperty] private string _escala = "semana";

    /// <summary>«Lun–Vie» no es una escala aparte: es el modo de mostrar los mismos días sin sábados ni domingos.</summary>
    [ObservableProperty] private bool _cincoDias;
    /// <summary>
    /// When this changes, AnchoBarra is announced so the side bar width follows it.
    /// </summary>
    [ObservableProperty] private bool _barraAbierta;
    [ObservableProperty] private bool _cumpleMeta = true;
    /// <summary>
    /// Null means no KPI filter. Any change announces the filter text and flag and rebuilds the
    /// calendar.
    /// </summary>
    [ObservableProperty] private string? _filtroKpi;
    [ObservableProperty] private DateTime? _evFecha;
    [ObservableProperty] private string _evHorasExtraTxt = "";
    [ObservableProperty] private string _jornadaTxt = "08:00 - 14:00";
    [ObservableProperty] private bool _sabadoOrdinario;
    [ObservableProperty] private string _recargoTxt = "";
    /// <summary>El lugar por el que entra la sección a programar, como lo vio en el plano: con el de torre y piso preparados basta elegirlo.</summary>
    [ObservableProperty] private PrivoRix.Services.TerrenoService.LugarPartida? _evLugar;
    /// <summary>
    /// While true, the editor hooks skip their side effects (crew personnel, item title, place,
    /// inconveniences), so values loaded into the form are not rewritten.
    /// </summary>
    private bool _evCargando;
    [ObservableProperty] private bool _evVerAvanceObra;
    [ObservableProperty] private string _evAvanceObraTxt = "";
    [ObservableProperty] private double _evAvanceObraPct;
    [ObservableProperty] private bool _evHecha;
    [ObservableProperty] private bool _soloPlan;

    /// <summary>
    /// Besides announcing the view flags, mode 1 builds the calendar and mode 2 loads the
    /// reminders. Recordatorios is announced before Cargar is called on it.
    /// </summary>
    partial void OnModoChanged(int value)
    {
        foreach (var n in new[] { nameof(EsTablero), nameof(EsCalendario), nameof(EsRecordatorios),
                                  nameof(VerElegirTablero), nameof(VerAviso) })
            OnPropertyChanged(n);
        if (value == 1)
            ArmarCalendario();
        if (value == 2)
        {
            OnPropertyChanged(nameof(Recordatorios));
            Recordatorios.Cargar();
        }
    }

    /// <summary>
    /// Any scale change announces every scale flag and rebuilds the calendar, because the month,
    /// week, day and Gantt layouts are all built by ArmarCalendario.
    /// </summary>
    partial void OnEscalaChanged(string value)
    {
        foreach (var n in new[] { nameof(EsMes), nameof(EsSemana), nameof(EsDia), nameof(EsGantt), nameof(EsSemanaPlana), nameof(EsSemanaAgrupada) })
            OnPropertyChanged(n);
        ArmarCalendario();
    }

    // El ancla se corre apenas para que caiga sobre un día que se ve
    partial void OnCincoDiasChanged(bool value)
    {
        foreach (var n in new[] { nameof(ColumnasCal), nameof(NombresDias), nameof(TextoDias) })
            OnPropertyChanged(n);
        // This only applies in day scale when weekdays-only is switched on. A Saturday anchor
        // moves 2 days and a Sunday anchor moves 1, so both land on the following Monday.
        if (value && Escala == "dia" && Ancla.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday)
            Ancla = Ancla.AddDays(Ancla.DayOfWeek == DayOfWeek.Saturday ? 2 : 1);
        ArmarCalendario();
    }

    partial void OnBarraAbiertaChanged(bool value) => OnPropertyChanged(nameof(AnchoBarra));
    partial void OnCumpleMetaChanged(bool value) => OnPropertyChanged(nameof(ColorCumplimiento));

    partial void OnFiltroKpiChanged(string? value)
    {
        OnPropertyChanged(nameof(FiltroKpiTxt));
        OnPropertyChanged(nameof(HayFiltroKpi));
        ArmarCalendario();
    }
    partial void OnEvFechaChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(EvPersonalTxt));
        OnPropertyChanged(nameof(EvCambioDia));
    }

    partial void OnEvCuadrillaChanged(PrivoRix.Models.ComboItem? value)
    {
        // Only crew events react here, and only outside loading. Personnel is rebuilt for the new
        // crew with no one preselected, and a failure to open the database leaves the list as it
        // was.
        if (_evCargando || EvClase != "cuadrilla" || value is null) return;
        try
        {
            using var cn = Db.Open();
            ArmarPersonalEv(cn, value.Id, new List<long>());
        }
        catch { }
    }

    partial void OnEvAvanceChanged(double value)
    {
        OnPropertyChanged(nameof(EvColorAvance));
        OnPropertyChanged(nameof(EvAvanceTxt));
        // EvAvance and EvAvanceNum update each other. The flag stops each hook from re-entering
        // the other and looping.
        if (_sincronizandoAvance) return;
        _sincronizandoAvance = true;
        EvAvanceNum = Math.Round(value).ToString("0");   // el número que muestra el valor recién fijado, sin pasar por su validación
        _sincronizandoAvance = false;
    }

    partial void OnEvEditandoChanged(bool value)
    {
        OnPropertyChanged(nameof(EvVerClases));
        OnPropertyChanged(nameof(EvPuedeQuitar));
        OnPropertyChanged(nameof(EvVerAsignar));
    }

    partial void OnEvAvanceNumChanged(string value)
    {
        if (_sincronizandoAvance) return;
        // Text that LeerNumero rejects leaves EvAvance unchanged. If the text reads as 101%, the
        // sign is stripped and the value is clamped to 100.
        if (!Services.InvComun.LeerNumero((value ?? "").Replace("%", "").Trim(), out var n)) return;
        _sincronizandoAvance = true;
        EvAvance = Math.Clamp(Math.Round(n), 0, 100);
        _sincronizandoAvance = false;
    }

    partial void OnEvCausaEmpresaRapidaChanged(string? value)
    {
        // The picked quick cause is added to the text through Sumar. Resetting the selector to
        // null is posted for later, so it happens after this change completes and the same option
        // can be picked again.
        if (string.IsNullOrEmpty(value)) return;
        EvCausaEmpresa = Sumar(EvCausaEmpresa, value);
        Dispatcher.UIThread.Post(() => EvCausaEmpresaRapida = null);
    }

    partial void OnEvCausaMandanteRapidaChanged(string? value)
    {
        if (string.IsNullOrEmpty(value)) return;
        EvCausaMandante = Sumar(EvCausaMandante, value);
        Dispatcher.UIThread.Post(() => EvCausaMandanteRapida = null);
    }

    partial void OnEvObraChanged(PrivoRix.Models.ComboItem? value)
    {
        // Al cambiar la obra de una cuadrilla, sus partidas son las de la obra nueva
        if (EvClase == "cuadrilla" && !EvEsPlan) PartidasDeLaObra();
        // Los inconvenientes son de cada obra, y los que ya se eligieron pueden ser de la anterior
        if (!EvEsPlan && !_evCargando)
            InconvenientesDeLaObra(value is not null && value.Id > 0 ? value.Id : null, InconvenienteElegido());
    }

    partial void OnCalObraChanged(PrivoRix.Models.ComboItem? value) => ArmarCalendario();

    partial void OnEvHastaChanged(DateTime? value) => OnPropertyChanged(nameof(EvPersonalTxt));

    /// <summary>
    /// Marks which board tile is selected, announces the board-dependent properties, and falls back
    /// to the board view if the new board has no calendar.
    /// </summary>
    partial void OnElegidoChanged(DefTablero? value)
    {
        foreach (var o in Tableros)
            o.Elegido = o.Def == value;
        foreach (var n in new[] { nameof(Descripcion), nameof(Movible), nameof(VerObra), nameof(VerFechas), nameof(PuedeCalendario) })
            OnPropertyChanged(n);
        if (!PuedeCalendario && Modo == 1) Modo = 0;
        if (_cargando) return;
        // _cargando makes OnObraChanged skip its own Cargar while ArmarObras resets the work list.
        // This way a single Cargar runs at the end.
        _cargando = true;
        ArmarObras(Obra?.Valor);
        _cargando = false;
        Cargar();
    }

    partial void OnObraChanged(OpcionFiltro? value)
    {
        // Work and date changes reload only outside a board switch, which reloads once by itself.
        if (!_cargando)
            Cargar();
    }
    partial void OnDesdeChanged(DateTime? value) { if (!_cargando) Cargar(); }
    partial void OnHastaChanged(DateTime? value) { if (!_cargando) Cargar(); }

    partial void OnAvisoChanged(string value) => OnPropertyChanged(nameof(VerAviso));
    partial void OnAgrupacionChanged(ComboItemTexto value)
    {
        foreach (var n in new[] { nameof(Agrupar), nameof(EsSemanaPlana), nameof(EsSemanaAgrupada), nameof(TituloGrupo) })
            OnPropertyChanged(n);
        ArmarCalendario();
    }

    partial void OnEvItemChanged(PrivoRix.Models.ComboItem? value)
    {
        if (value is not null && value.Id > 0 && !_evCargando)
        {
            // Quita la obra del título (hasta el separador), para que el título pase a nombrar la partida elegida
            EvTitulo = value.Nombre.Contains(" · ") ? value.Nombre[(value.Nombre.IndexOf(" · ", StringComparison.Ordinal) + " · ".Length)..] : value.Nombre;
            EvTorre = ""; EvZonaNum = "";
        }
        // Runs even for a null item or during loading, so the place list always matches the
        // current item.
        LugaresDeLaPartida();
    }
    // Al elegir un inconveniente de la lista, su texto se copia al campo vacío de la causa de la empresa (si está marcada)
    // y al del mandante (si está marcado).
    partial void OnEvInconvenienteChanged(PrivoRix.Models.ComboItem? value)
    {
        if (_evCargando || value is null || value.Id <= 0 || !_evInconvTextos.TryGetValue(value.Id, out var txt)) return;
        if (EvNcEmpresa && EvCausaEmpresa.Trim().Length == 0) EvCausaEmpresa = txt;
        if (EvNcMandante && EvCausaMandante.Trim().Length == 0) EvCausaMandante = txt;
    }

    partial void OnEvBuscarPersonaChanged(string? value) => FiltrarPersonal();

    partial void OnEvCuadrillaCargaChanged(PrivoRix.Models.ComboItem? value)
    {
        // Marks the crew's people with false as the second argument, then resets the selector for
        // reuse, the same way the quick causes do.
        if (value is null || value.Id <= 0) return;
        MarcarCuadrilla(value.Id, false);
        Dispatcher.UIThread.Post(() => EvCuadrillaCarga = null);
    }

    partial void OnEvHorasExtraTxtChanged(string value) => OnPropertyChanged(nameof(EvPersonalTxt));

    partial void OnEvLugarChanged(PrivoRix.Services.TerrenoService.LugarPartida? value)
    {
        if (_evCargando || value is null) return;
        EvTorre = value.Torre;
        // A floor of 0 or less leaves the floor field blank.
        EvZonaNum = value.Piso > 0 ? value.Piso.ToString() : "";
    }
    partial void OnEvAvanceObraPctChanged(double value) => OnPropertyChanged(nameof(EvAvanceObraColor));
    partial void OnEvHechaChanged(bool value)
    {
        foreach (var n in new[] { nameof(EvTextoHecha), nameof(EvVerPartida), nameof(EvTituloFijo), nameof(EvPuedeQuitar) })
            OnPropertyChanged(n);
    }

    partial void OnSoloPlanChanged(bool value)
    {
        foreach (var n in new[] { nameof(TituloPagina), nameof(VerModos), nameof(PuedeEditarPlan), nameof(VerElegirTablero),
                                  nameof(VerCopiarSemana), nameof(EvPuedeQuitar) })
            OnPropertyChanged(n);
    }

    /// <summary>
    /// An unknown mode name falls back to the board view.
    /// </summary>
    [RelayCommand] private void VerModo(string m) => Modo = ModoVistas.TryGetValue(m, out var i) ? i : ModoTablero;
    [RelayCommand] private void AlternarDias() => CincoDias = !CincoDias;
    /// <summary>
    /// Null or empty parameters are ignored, so the scale is never blank.
    /// </summary>
    [RelayCommand] private void VerEscala(string? e) { if (!string.IsNullOrEmpty(e)) Escala = e; }
    [RelayCommand] private void CalAnterior() => Escalonar(-1);
    [RelayCommand] private void CalSiguiente() => Escalonar(1);
    [RelayCommand] private void CalHoy() => Ancla = DateTime.Today;
    [RelayCommand] private void AlternarBarra() => BarraAbierta = !BarraAbierta;
    [RelayCommand] private void GuardarMeta() => Services.MetasCumplimiento.Guardar(LunesActual, Meta);
    [RelayCommand] private void AbrirKpi(string k) => VerPlazoPlaneado(k);
    [RelayCommand] private void CerrarKpi() => FiltroKpi = null;
    /// <summary>
    /// TipoListado takes the KPI before the filter is cleared, and "proc" is used when no KPI is
    /// open.
    /// </summary>
    [RelayCommand] private void VerKpiEnCalendario() { Escala = "mes"; Modo = ModoCalendario; TipoListado = FiltroKpi ?? "proc"; FiltroKpi = null; }
    [RelayCommand] private void QuitarFiltroKpi() => FiltroKpi = null;
    /// <summary>
    /// A card is built from the current rows. Nothing opens if the category is empty, has no mapped
    /// type, or no card results.
    /// </summary>
    [RelayCommand] private async void ElegirClase(string category)
    {
        var tarjeta = ArmarTablero(_filas);
        if (string.IsNullOrEmpty(category) || !TipoPorCategoria.TryGetValue(category, out var type) || tarjeta is null) return;

        var titulos = new Dictionary<string, string>
        {
            ["e"]  = "Escalaciones de la tarjeta · A quién se lo dije",
            ["m"]  = "Comentarios al mandante · Con quién van",
            ["cn"] = "Novedades de la Constructora · Quiénes están al tanto",
        };
        var tit = titulos[category];

        var win = new NoticiasTarjetaWindow("Cargando…", VentanaDesdeFoco())
        {
            Tarea = tarjeta,
            PantallaOrigen = Avalonia.Controls.PopupPositioning.PopupAnchor.TopLeft,
            PantallaDestino = Avalonia.Controls.PopupPositioning.PopupAnchor.TopRight,
            Tipos = new[] { type },
            NotaDefectoDeAlta = tit,
        };
        var main = VentanaDesdeFoco() as Avalonia.Controls.Window;
        // The dialog is modal only when the focused owner is a Window. Otherwise it opens as a
        // plain window.
        if (main != null) await win.ShowDialog(main); else win.Show();
    }
    [RelayCommand] private async void NuevoEventoBoton()
    {
        // Only boards that allow moving cards can create events. In grouped mode the new event
        // goes to the current group.
        if (!Movible) return;
        try { await NuevoEvento(Agrupar ? GrupoActual : null); }
        catch (Exception ex) { LogUi.Escribir("NuevoEventoBoton", ex); }
    }
    [RelayCommand] private void CerrarEvento()
    {
        if (Evento == null) return;
        // A draft that was never saved is discarded through EventoBorrado. A saved event removes
        // itself with Borrar.
        if (Evento.EsBorrador)
            EventoBorrado(Evento);
        else Evento.Borrar();
    }
}
