/*
 * Builds the cylinder screen's combo lists, KPI texts and per-gas and per-client summary tables,
 * and filters the loaded cylinders into Lista. Recargar fetches the cylinders into _todos and then
 * runs the summary, the filter and the rules in that order, because the summary and the filter
 * read _todos. The _cargando flag is shared state: VerKpi, VerGas and CargarDisenos raise it while
 * they change several values, and FiltrarCilindros returns at once while it is set. CargarCombos
 * rebuilds the lists and reselects earlier choices by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using GC = PrivoRix.Services.CilindrosService;
using ET = PrivoRix.Services.EtiquetasService;

namespace PrivoRix.ViewModels
{
    public partial class CilindrosViewModel : ViewModelBase
    {
        /// <summary>
        /// Rebuilds every list and then matches old selections by Id, so a reload keeps a choice
        /// that still exists. Filter lists get an extra first entry with Id 0 meaning "all".
        /// ClienteSel and ReglaCliente have no fallback and become null when their client is gone.
        /// </summary>
        void CargarCombos()
        {
            // The RUT is appended only when it is non-empty, so a client shows as "Nombre · Rut"
            // or just "Nombre".
            var todos = GC.ClientesParaCombo(_soloRama).Select(c => new PrivoRix.Models.ComboItem(c.Id, c.Rut.Length > 0 ? c.Nombre + " · " + c.Rut : c.Nombre)).ToList();
            Clientes = todos;
            ClientesFiltro = new List<PrivoRix.Models.ComboItem>(new[] { new PrivoRix.Models.ComboItem(0, "Todos los clientes") }).Concat(todos).ToList();
            using (var conn = Db.Open()) Gases = GC.TiposGas(conn);
            MediosPago = GC.MediosDePago();
            GarantiaMedios = new List<string>(new[] { GarantiaDespues }).Concat(MediosPago).ToList();
            OnPropertyChanged(nameof(MediosPago)); OnPropertyChanged(nameof(GarantiaMedios));
            // A medium that is no longer offered resets to GarantiaDespues, and GarMedio resets to
            // the first payment medium, or to an empty string when there are none.
            if (!GarantiaMedios.Contains(GarantiaMedio)) GarantiaMedio = GarantiaDespues;
            if (!MediosPago.Contains(GarMedio)) GarMedio = MediosPago.FirstOrDefault() ?? "";
            GasesFiltro = new List<PrivoRix.Models.ComboItem>(new[] { new PrivoRix.Models.ComboItem(0, "Todos los gases") }).Concat(Gases.Select(g => new PrivoRix.Models.ComboItem(g.Id, g.Nombre))).ToList();
            OnPropertyChanged(nameof(Clientes)); OnPropertyChanged(nameof(ClientesFiltro)); OnPropertyChanged(nameof(Gases)); OnPropertyChanged(nameof(GasesFiltro));
            OnPropertyChanged(nameof(SinGases));
            FiltroEstado ??= EstadosFiltro[0];
            FiltroGas = GasesFiltro.FirstOrDefault(g => g.Id == FiltroGas?.Id) ?? GasesFiltro[0];
            FiltroCliente = ClientesFiltro.FirstOrDefault(c => c.Id == FiltroCliente?.Id) ?? ClientesFiltro[0];
            MovCliente = ClientesFiltro.FirstOrDefault(c => c.Id == MovCliente?.Id) ?? ClientesFiltro[0];
            GasSel = Gases.FirstOrDefault(g => g.Id == GasSel?.Id) ?? Gases.FirstOrDefault();
            NuevoGas = Gases.FirstOrDefault(g => g.Id == NuevoGas?.Id) ?? Gases.FirstOrDefault();
            ClienteSel = Clientes.FirstOrDefault(c => c.Id == ClienteSel?.Id);
            ReglaCliente = Clientes.FirstOrDefault(c => c.Id == ReglaCliente?.Id);
            // All four search helpers are loaded before any of them is given its client.
            foreach (var b in new[] { BuscaEscaneo, BuscaRegla, BuscaFiltro, BuscaHistorial }) b.Cargar();
            BuscaEscaneo.Fijar(ClienteSel); BuscaRegla.Fijar(ReglaCliente); BuscaFiltro.Fijar(FiltroCliente); BuscaHistorial.Fijar(MovCliente);
        }

        /// <summary>
        /// CargarCombos raises this by hand because it is derived from Gases.
        /// </summary>
        public bool SinGases => Gases.Count == 0;

    void Recargar()
    {
        // Must run before the three calls below, which all read _todos.
        _todos = GC.Cilindros(soloRama: _soloRama);
        CargarResumen();
        FiltrarCilindros();
        CargarReglas();
    }

    void CargarResumen()
    {
        // Counts cylinders whose Estado equals the given string exactly; totals are formatted with
        // N0 in culture Cl.
        int N(string s) => _todos.Count(c => c.Estado == s);
        KpiDisponibles = N("disponible").ToString("N0", Cl);
        KpiArrendados = N("arrendado").ToString("N0", Cl);
        KpiVacios = N("vacio").ToString("N0", Cl);
        KpiEliminados = N("eliminado").ToString("N0", Cl);
        // Vencidos and por vencer are counted by Luz regardless of Estado.
        KpiVencidos = _todos.Count(c => c.Luz == GC.Luz.Roja).ToString("N0", Cl);
        KpiPorVencer = _todos.Count(c => c.Luz == GC.Luz.Amarilla).ToString("N0", Cl);

        var cargos = GC.Cargos("pendiente");
        KpiPendiente = EnvioDocumento.Pesos(cargos.Sum(g => g.Monto));

        var arr = _todos.Where(c => c.Estado == "arrendado").ToList();
        // Average Dias over leased cylinders with at most one decimal, e.g. 3 and 4 days give 3.5;
        // empty when none are leased.
        KpiPromedioDias = arr.Count > 0 ? $"{arr.Average(c => c.Dias):0.#} días afuera en promedio" : "";
        SinCilindros = _todos.Count == 0;

        ResumenGas.Clear();
        // Cylinders with an empty gas name are grouped as "Sin tipo", and groups are sorted by
        // name.
        foreach (var g in _todos.GroupBy(c => c.Gas.Length > 0 ? c.Gas : "Sin tipo").OrderBy(g => g.Key))
            ResumenGas.Add(new(g.Key, g.Count(c => c.Estado == "disponible"), g.Count(c => c.Estado == "arrendado"), g.Count(c => c.Estado == "vacio"), g.Count(c => c.Estado == "eliminado")));
        // A Total row is put first only when there are at least two gases, since with one gas it
        // would repeat that row.
        if (ResumenGas.Count > 1)
            ResumenGas.Insert(0, new("Total", ResumenGas.Sum(r => r.Disponibles), ResumenGas.Sum(r => r.Arrendados), ResumenGas.Sum(r => r.Vacios), ResumenGas.Sum(r => r.Eliminados)));

        ResumenClientes.Clear();
        var arrPorCliente = cargos.GroupBy(g => g.ClienteId).ToDictionary(g => g.Key, g => g.Sum(x => x.Monto));
        // Clients with leased cylinders, ordered by overdue count and then by cylinder count; each
        // row carries its pending amount or 0.
        foreach (var g in arr.GroupBy(c => (c.ClienteId, c.Cliente)).OrderByDescending(g => g.Count(c => c.Luz == GC.Luz.Roja)).ThenByDescending(g => g.Count()))
            ResumenClientes.Add(new(g.Key.ClienteId, g.Key.Cliente, g.Count(), g.Count(c => c.Luz == GC.Luz.Roja), g.Count(c => c.Luz == GC.Luz.Amarilla), arrPorCliente.GetValueOrDefault(g.Key.ClienteId)));
        // Clients with pending charges but no leased cylinders get a row with zero counts, named
        // from their first charge.
        foreach (var (cid, monto) in arrPorCliente.Where(p => ResumenClientes.All(r => r.ClienteId != p.Key)))
            ResumenClientes.Add(new(cid, cargos.First(x => x.ClienteId == cid).Cliente, 0, 0, 0, monto));
    }

    /// <summary>
    /// Codes map to the EstadosFiltro Ids read by FiltrarCilindros; an unknown code gives 0, which
    /// shows everything but eliminated cylinders. "fact" and "gar" only switch tabs when the
    /// permission allows it.
    /// </summary>
    public void VerKpi(string cual)
    {
        if (cual == "fact") { if (PuedeFacturar) Pestania = 3; return; }
        if (cual == "gar") { if (PuedeGarantias) Pestania = 5; return; }
        int estado = cual switch
        {
            "disp" => 1, "arr" => 2, "vac" => 3, "elim" => 4, "venc" => 5, "porv" => 6,
            _ => 0,
        };
        // Filtering is held off while the four filters reset, and then runs once.
        _cargando = true;
        Buscar = ""; FiltroGas = GasesFiltro[0]; FiltroCliente = ClientesFiltro[0];
        FiltroEstado = EstadosFiltro.First(e => e.Id == estado);
        _cargando = false; FiltrarCilindros(); Pestania = 1;
    }

    public void VerGas(CilResumenGas r)
    {
        _cargando = true;
        Buscar = ""; FiltroCliente = ClientesFiltro[0]; FiltroEstado = EstadosFiltro[0];
        // The gas is matched by name, and a name that is not found falls back to all gases.
        FiltroGas = GasesFiltro.FirstOrDefault(g => g.Nombre == r.Gas) ?? GasesFiltro[0];
        _cargando = false; FiltrarCilindros(); Pestania = 1;
    }

    public void VerCliente(CilResumenCliente r)
    {
        // Unlike VerKpi, this neither clears Buscar or FiltroGas nor sets _cargando.
        FiltroCliente = ClientesFiltro.FirstOrDefault(c => c.Id == r.ClienteId) ?? ClientesFiltro[0];
        FiltroEstado = EstadosFiltro[2];
        Pestania = 1;
    }

    void FiltrarCilindros()
    {
        if (_cargando) return;
        // Cliente and Gas are uppercased before matching, but Codigo is compared as stored.
        var b = Buscar.Trim().ToUpperInvariant();
        IEnumerable<GC.Cilindro> q = _todos;
        long est = FiltroEstado?.Id ?? 0;
        // A null filter or Id 0 shows every cylinder except eliminated ones.
        q = est switch
        {
            1 => q.Where(c => c.Estado == "disponible"),
            2 => q.Where(c => c.Estado == "arrendado"),
            3 => q.Where(c => c.Estado == "vacio"),
            4 => q.Where(c => c.Estado == "eliminado"),
            5 => q.Where(c => c.Luz == GC.Luz.Roja),
            6 => q.Where(c => c.Luz == GC.Luz.Amarilla),
            _ => q.Where(c => c.Estado != "eliminado"),
        };
        if (FiltroGas is { Id: > 0 } g) q = q.Where(c => c.ProductoId == g.Id);
        if (FiltroCliente is { Id: > 0 } cl) q = q.Where(c => c.ClienteId == cl.Id);
        if (b.Length > 0) q = q.Where(c => c.Codigo.Contains(b) || c.Cliente.ToUpperInvariant().Contains(b) || c.Gas.ToUpperInvariant().Contains(b));

        // Label marks are kept by cylinder Id across the refill.
        var marcados = Lista.Where(f => f.Etiqueta).Select(f => f.C.Id).ToHashSet();
        Lista.Clear();
        foreach (var c in q) Lista.Add(new() { C = c, Etiqueta = marcados.Contains(c.Id) });
        var nArr = Lista.Count(f => f.C.Estado == "arrendado");
        // For example "12 cilindro(s) · 3 arrendado(s)"; the second part appears only when
        // something is leased.
        TotalLista = $"{Lista.Count:N0} cilindro(s)" + (nArr > 0 ? $" · {nArr:N0} arrendado(s)" : "");
    }

    public List<string> Impresoras { get; } = ImpresionVoucher.OpcionesImpresora();
    public List<ET.Formato> Formatos { get; } = EtiquetasService.Formatos.ToList();

    /// <summary>
    /// False when no format is selected.
    /// </summary>
    public bool EsTermica => FormatoSel is { Hoja: false };
    public bool DisenoEstandar => DisenoSel?.P == null;

    public void CargarDisenos()
    {
        // The previous _cargando value is restored rather than cleared, so a caller that already
        // holds the flag keeps it.
        var c = _cargando; _cargando = true;
        try
        {
            // Keeps the current design by name, or else uses the saved preference.
            var elegido = DisenoSel?.P?.Nombre ?? Prefs.GetTexto("cilindros_diseno_etiqueta", "");
            Disenos.Clear();
            Disenos.Add(new(null!, "Diseño estándar de Gescom"));
            // If loading templates fails, the error is logged and only the standard design
            // remains.
            try { foreach (var p in Etiquetador.Plantillas()) Disenos.Add(new(p, p.ToString()!)); }
            catch (Exception ex) { Bitacora.Escribir("Cilindros: plantillas de etiqueta", ex); }
            DisenoSel = Disenos.FirstOrDefault(d => d.P != null && d.P.Nombre == elegido) ?? Disenos[0];
        }
        finally { _cargando = c; }
        // Raised after the flag is restored, since it depends on DisenoSel.
        OnPropertyChanged(nameof(DisenoEstandar));
    }
    }
}
