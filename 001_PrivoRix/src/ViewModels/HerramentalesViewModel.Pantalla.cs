/*
 * Drives a screen that lists the "herramentales" with four indicators, plus an edit form where one
 * record can be linked to products and stages, given history events and shown with its usage. The
 * constructor fills the combo lists and then calls Cargar. Cargar rebuilds the list and the
 * indicators from HerramentalesService, and nearly every command that changes data calls it again
 * afterward. The form depends on _fId: null means an unsaved record, and commands that need a
 * saved one either return or set FError. Abrir copies a record into text fields, and Guardar
 * parses them back with Num before saving.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Herramentales: lo que produce, dónde corre, su uso, su historial de mantenciones y su ciclo de vida.</summary>
public partial class HerramentalesViewModel : ViewModelBase
{
    public HerramentalesViewModel()
    {
        // The first entry, with Id 0 and "—", means "no center". Guardar turns Id 0 into null, and
        // Abrir maps a null CentroId back to 0 to select it. Only active, non-external centers
        // follow it.
        Centros = new System.Collections.Generic.List<Models.ComboItem> { new(0, "—") }
            .Concat(IndustriaService.Centros(soloActivos: true).Where(c => !c.EsExterno).Select(c => new Models.ComboItem(c.Id, c.Nombre))).ToList();
        Etapas = FabricaService.Etapas(soloActivas: true).Select(e => new Models.ComboItem(e.Id, e.Nombre)).ToList();
        // Lists only active products that have at least one active, non-deleted recipe. DISTINCT
        // is needed because one product can have several recipes; the result is sorted by name and
        // capped at 3000 rows.
        using (var conn = Data.Db.Open())
            Productos = Data.Db.Query(conn, @"SELECT DISTINCT p.id, p.nombre FROM productos p JOIN produccion_recetas r ON r.producto_id = p.id AND r.activo = 1 AND IFNULL(r.borrado,0) = 0
                                              WHERE p.activo = 1 ORDER BY p.nombre LIMIT 3000")
                .Select(r => new Models.ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
        Cargar();
    }

    /// <summary>
    /// Each tuple's Item1 becomes the stored value and Item2 the label. Nuevo and Abrir fall back
    /// to TiposH[0], so this list must not be empty.
    /// </summary>
    public System.Collections.Generic.List<ComboItemTexto> TiposH { get; } = HerramentalesService.Tipos.Select(t => new ComboItemTexto(t.Item1, t.Item2)).ToList();
    public System.Collections.Generic.List<ComboItemTexto> TiposEvento { get; } = HerramentalesService.TiposEvento.Select(t => new ComboItemTexto(t.Item1, t.Item2)).ToList();
    public System.Collections.Generic.List<Models.ComboItem> Centros { get; }
    public System.Collections.Generic.List<Models.ComboItem> Etapas { get; }
    public System.Collections.Generic.List<Models.ComboItem> Productos { get; }

    [ObservableProperty] private bool _verBajas;
    partial void OnVerBajasChanged(bool value) => Cargar();
    public ObservableCollection<HerramentalRow> Herramentales { get; } = new();

    // KPIs
    [ObservableProperty] private string _kpiTotal = "0";
    [ObservableProperty] private string _kpiEnMaquina = "0";
    [ObservableProperty] private string _kpiMantener = "0";
    [ObservableProperty] private string _kpiFin = "0";

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _sinHerramentales;

    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    [RelayCommand]
    private void Cargar()
    {
        var lista = HerramentalesService.Lista();
        Herramentales.Clear();
        // Inactive records appear only when VerBajas is set. Because true sorts first under
        // descending order, active records that reached end of life, are due for maintenance or
        // are in MANTENCION come first, then those nearing either limit, then the rest by code.
        foreach (var h in lista.Where(h => VerBajas || h.Activo)
                                .OrderByDescending(h => h.Activo && (h.VidaCumplida || h.TocaMantencion || h.Estado == "MANTENCION"))
                                .ThenByDescending(h => h.CercaDelFin || h.MantencionPronto).ThenBy(h => h.Codigo))
            Herramentales.Add(new HerramentalRow { H = h });
        // The indicators receive the unfiltered list from the service, not the filtered rows shown
        // on screen.
        var (total, enMaq, mantener, fin) = HerramentalesService.Indicadores(lista);
        KpiTotal = total.ToString(); KpiEnMaquina = enMaq.ToString(); KpiMantener = mantener.ToString(); KpiFin = fin.ToString();
        // Reflects the filtered list, so it becomes true when every record is inactive and
        // VerBajas is off.
        SinHerramentales = Herramentales.Count == 0;
    }

    // ------- ficha -------

    public bool FichaExiste => _fId != null;
    /// <summary>
    /// Derived from _fId, which is a plain field, so Refrescar must raise change notifications for
    /// this and FichaExiste after _fId changes.
    /// </summary>
    public string FichaTitulo => _fId == null ? "Nuevo herramental" : FCodigo + " · " + FNombre;
    private long? _fId;

    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private int _fichaPestania;
    /// <summary>
    /// The numeric fields are held as text and parsed only in Guardar. The defaults "1" and "90"
    /// match the defaults Num applies to blank cavity and warning fields.
    /// </summary>
    [ObservableProperty] private string _fCodigo = "", _fNombre = "", _fCavidadesTxt = "1", _fVidaTxt = "", _fInicialesTxt = "", _fMantTxt = "", _fAvisoTxt = "90", _fUbicacion = "", _fObs = "", _fError = "", _fResumen = "";
    [ObservableProperty] private ComboItemTexto _fTipo = null!;
    [ObservableProperty] private Models.ComboItem _fCentro = null!;

    public ObservableCollection<HerrVinculoRow> Vinculos { get; } = new();
    public ObservableCollection<HerrEventoRow> Eventos { get; } = new();
    public ObservableCollection<HerrUsoRow> Usos { get; } = new();

    // vincular
    [ObservableProperty] private Models.ComboItem _vProducto = null!, _vEtapa = null!;
    // evento
    [ObservableProperty] private ComboItemTexto _evTipo = null!;
    [ObservableProperty] private DateTime? _evFecha = DateTime.Today;
    [ObservableProperty] private string _evCostoTxt = "", _evDetalle = "", _evQuien = "";

    [RelayCommand]
    private void Nuevo()
    {
        _fId = null; FCodigo = ""; FNombre = ""; FTipo = TiposH[0]; FCavidadesTxt = "1"; FVidaTxt = ""; FInicialesTxt = ""; FMantTxt = ""; FAvisoTxt = "90";
        FUbicacion = ""; FCentro = Centros[0]; FObs = ""; FError = ""; FResumen = "";
        Vinculos.Clear(); Eventos.Clear(); Usos.Clear(); FichaPestania = 0;
        Refrescar();
        FichaAbierta = true;
    }

    public void Abrir(HerramentalRow r)
    {
        var h = r.H;
        _fId = h.Id; FCodigo = h.Codigo; FNombre = h.Nombre;
        FTipo = TiposH.FirstOrDefault(t => t.Valor == h.Tipo) ?? TiposH[0];
        FCavidadesTxt = h.Cavidades.ToString("0.##", InvComun.Cl);
        // Zero values are shown blank, and Num turns blank back into 0 on save, so an unset limit
        // round-trips unchanged.
        FVidaTxt = h.VidaUtil > 0 ? h.VidaUtil.ToString("0", InvComun.Cl) : "";
        FInicialesTxt = h.CiclosIniciales > 0 ? h.CiclosIniciales.ToString("0", InvComun.Cl) : "";
        FMantTxt = h.MantCada > 0 ? h.MantCada.ToString("0", InvComun.Cl) : "";
        FAvisoTxt = h.AvisoPct.ToString();
        FUbicacion = h.Ubicacion;
        FCentro = Centros.FirstOrDefault(c => c.Id == (h.CentroId ?? 0)) ?? Centros[0];
        FObs = h.Observacion; FError = "";
        // Assembled from the row's preformatted values. The maintenance, weekly-rate and
        // end-of-life parts are added only when the record has a maintenance interval, a positive
        // rate or a computed number of weeks.
        FResumen = h.EstadoTxt + " · " + r.Ciclos + " ciclos"
                   + (h.MantCada > 0 ? " · desde la última mantención " + r.Mantencion : "")
                   + (h.RitmoSemana > 0 ? " · ritmo " + h.RitmoSemana.ToString("#,##0.#", InvComun.Cl) + " ciclos por semana" : "")
                   + (h.SemanasParaFin is double ? " · a este ritmo cumple su vida en " + r.Fin : "");
        FichaPestania = 0;
        CargarDetalle();
        Refrescar();
        FichaAbierta = true;
    }

    private void CargarDetalle()
    {
        Vinculos.Clear(); Eventos.Clear(); Usos.Clear();
        // For an unsaved record the lists stay empty and the event defaults below are not set.
        if (_fId is not long id) return;
        foreach (var v in HerramentalesService.VinculosDe(id)) Vinculos.Add(new HerrVinculoRow { V = v });
        foreach (var e in HerramentalesService.EventosDe(id)) Eventos.Add(new HerrEventoRow { E = e });
        // Shows at most the first 200 usage rows the service returns.
        foreach (var u in HerramentalesService.UsosDe(id).Take(200)) Usos.Add(new HerrUsoRow { U = u });
        // ??= keeps the previous product, stage and event type selections when switching between
        // records.
        VProducto ??= Productos.FirstOrDefault();
        VEtapa ??= Etapas.FirstOrDefault();
        EvTipo ??= TiposEvento[0];
        EvFecha = DateTime.Today; EvCostoTxt = ""; EvDetalle = "";
        EvQuien = Services.Session.NombreCompleto.Length > 0 ? Services.Session.NombreCompleto : Services.Session.Usuario;
    }

    private void Refrescar()
    {
        OnPropertyChanged(nameof(FichaExiste)); OnPropertyChanged(nameof(FichaTitulo));
    }

    /// <summary>
    /// Null, empty or whitespace text counts as valid and yields porDefecto; other text goes to
    /// InvComun.LeerNumero. For example, "" for the warning gives 90, while "abc" returns false.
    /// </summary>
    private static bool Num(string? t, out double v, double porDefecto = 0)
    {
        if ((t ?? "").Trim().Length == 0) { v = porDefecto; return true; }
        return InvComun.LeerNumero(t, out v);
    }

    [RelayCommand]
    private void Guardar()
    {
        // Evaluation stops at the first field that fails, and one shared message covers all five
        // fields.
        if (!Num(FCavidadesTxt, out var cav, 1) || !Num(FVidaTxt, out var vida) || !Num(FInicialesTxt, out var ini) || !Num(FMantTxt, out var mant)
            || !Num(FAvisoTxt, out var aviso, 90))
        { FError = "Las cavidades, la vida útil, los ciclos y el aviso deben ser números."; return; }
        // The warning is rounded to an int, so 87.6 becomes 88. The "—" center becomes null, and a
        // missing type falls back to "MOLDE".
        var (id, err) = HerramentalesService.Guardar(_fId, FCodigo, FNombre, FTipo?.Valor ?? "MOLDE",
            cav, vida, ini, mant, (int)Math.Round(aviso), FUbicacion, FCentro is { Id: > 0 } c ? c.Id : null, FObs);
        if (err != null) { FError = err; return; }
        // Must be captured before _fId is overwritten with the id returned by the service.
        bool eraNuevo = _fId == null;
        _fId = id;
        FError = "";
        Cargar();
        Refrescar();
        // A new record keeps the form open on tab 1 so links can be added straight away. An edit
        // closes the form.
        if (eraNuevo)
        {
            CargarDetalle();
            FichaPestania = 1;
            Aviso("Herramental creado: ahora indica qué productos hace y en qué etapa.", false);
        }
        else
        {
            FichaAbierta = false;
            Aviso("Herramental guardado.", false);
        }
    }

    [RelayCommand]
    private void CerrarFicha() => FichaAbierta = false;

    [RelayCommand]
    private void Eliminar()
    {
        if (_fId is not long id) return;
        var err = HerramentalesService.Eliminar(id);
        // When deletion is refused, the form switches to tab 2 and preselects the BAJA event type
        // if it exists, keeping the current type otherwise.
        if (err != null) { FError = err; FichaPestania = 2; EvTipo = TiposEvento.FirstOrDefault(t => t.Valor == "BAJA") ?? EvTipo; return; }
        FichaAbierta = false;
        Cargar();
        Aviso("Herramental eliminado.", false);
    }

    [RelayCommand]
    private void AgregarVinculo()
    {
        if (_fId is not long id) { FError = "Guarda primero el herramental."; return; }
        if (VProducto == null || VEtapa == null) { FError = "Elige el producto y la etapa."; return; }
        var err = HerramentalesService.Vincular(id, VProducto.Id, VEtapa.Id);
        if (err != null) { FError = err; return; }
        FError = "";
        CargarDetalle();
        Cargar();
    }

    public void QuitarVinculo(HerrVinculoRow r)
    {
        // The result is not checked; both lists are reloaded regardless.
        HerramentalesService.Desvincular(r.V.Id);
        CargarDetalle();
        Cargar();
    }

    [RelayCommand]
    private void RegistrarEvento()
    {
        if (_fId is not long id) return;
        if (!Num(EvCostoTxt, out var costo)) { FError = "El costo debe ser un número."; return; }
        var err = HerramentalesService.RegistrarEvento(id, EvFecha ?? DateTime.Today, EvTipo?.Valor ?? "MANTENCION", costo, EvDetalle, EvQuien);
        if (err != null) { FError = err; return; }
        FError = "";
        Cargar();
        var r = Herramentales.FirstOrDefault(h => h.H.Id == id);
        // Abrir resets the tab to 0, so the current tab is saved and restored. If the record is no
        // longer in the filtered list, only the detail collections are reloaded.
        if (r != null) { int p = FichaPestania; Abrir(r); FichaPestania = p; } else CargarDetalle();
        Aviso("Anotado en el historial.", false);
    }

    [RelayCommand]
    private void EnviarAMantencion()
    {
        if (_fId is not long id) return;
        HerramentalesService.EnviarAMantencion(id);
        Cargar();
        var r = Herramentales.FirstOrDefault(h => h.H.Id == id);
        if (r != null) Abrir(r);
        // Set after Abrir because Abrir resets the tab to 0.
        FichaPestania = 2;   // al historial, para anotar la mantención al volver
        // Set explicitly because CargarDetalle assigns EvTipo only when it is null.
        EvTipo = TiposEvento[0];
        Aviso("Quedó en mantención: al volver, anota la mantención hecha en el historial (vuelve a estar disponible y reinicia su contador).", false);
    }
}
