using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.FabricaService;

namespace PrivoRix.ViewModels;

/// <summary>
/// La carga del tablero (columnas por etapa y carriles por proceso) y la ficha de una tarjeta,
/// que llaman el constructor, los filtros, las acciones y el refresco en vivo.
/// </summary>
public partial class PlantaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Las tarjetas del filtro elegido —hoy (con lo atrasado), mañana, la semana (con lo
    /// atrasado) o todas— y, con la industria activa, solo las del proceso elegido.
    /// </summary>
    private List<TarjetaPlantaRow> FilasHoy()
    {
        var hoy = DateTime.Today;
        var (desde, hasta, atrasadas) = Filtro switch
        {
            "manana" => (hoy.AddDays(1), hoy.AddDays(1), false),
            "semana" => (hoy, hoy.AddDays(6), true),
            "todas" => (new DateTime(2000, 1, 1), hoy.AddYears(10), true),
            _ => (hoy, hoy, true),
        };
        var tarjetas = Tablero(desde, hasta, atrasadas);
        if (PerfilFiltroSel is { Id: > 0 } pf) tarjetas = tarjetas.Where(t => t.PerfilId == pf.Id).ToList();

        var etapas = (_etapas.Count > 0 ? _etapas : Etapas(true)).ToDictionary(e => e.Id);
        var filas = new List<TarjetaPlantaRow>();
        var ahora = DateTime.Now;
        using var cn = Db.Open();
        var externas = SubcontratosService.EtapasExternas(cn);
        foreach (var t in tarjetas)
        {
            var etapa = t.EtapaId is long eid && etapas.TryGetValue(eid, out var e) ? e : null;
            bool externa = etapa != null && externas.ContainsKey(etapa.Id);
            var envio = etapa != null ? SubcontratosService.Abierto(cn, t.OrdenId, etapa.Id) : null;
            // Lo que avanzó la tarjeta: las etapas del camino hechas, la actual y las que faltan.
            var puntos = t.Camino.Where(etapas.ContainsKey).Select((id, i) => new PuntoEtapa
            {
                Nombre = etapas[id].Nombre,
                Relleno = i < t.EtapasHechas ? IconoEtapaGeo.Pincel(etapas[id].Color, 1.0)
                        : id == t.EtapaId ? IconoEtapaGeo.Pincel(etapas[id].Color, 0.35)
                        : Avalonia.Media.Brushes.Transparent,
                Borde = IconoEtapaGeo.Pincel(etapas[id].Color, 1.0),
            }).ToList();
            // Las tareas de la etapa en que está: cuántas van hechas.
            string tareas = "";
            if (ConIndustria && etapa != null
                && PerfilesFabricaService.Checklist(cn, t.OrdenId).TryGetValue(etapa.Id, out var items))
            {
                var principales = items.Where(i => !i.EsSubtarea).ToList();
                tareas = $"{principales.Count(i => i.Hecha)}/{principales.Count} tareas";
            }
            // Novedades: la firma cambia cuando la orden cambia de etapa o de gente.
            string firma = $"{t.EtapaId}|{t.EtapaEstado}|{string.Join(",", t.Trabajando.Select(w => w.OperarioId))}";
            string etapaNombre = etapa?.Nombre ?? "Lista";
            _novedades.Mirar(t.OrdenId, firma, _ => "Pasó a «" + etapaNombre + "»", ahora);
            filas.Add(new TarjetaPlantaRow
            {
                T = t,
                EtapaId = etapa?.Id ?? 0,
                EtapaNombre = etapaNombre,
                Color = etapa?.Color ?? "#27AE60",
                Puntos = puntos,
                EsExterna = externa,
                Envio = envio,
                ProveedorHabitual = externa && envio == null ? SubcontratosService.Sugerencia(etapa!.Id).Proveedor : "",
                TareasTxt = tareas,
                PerfilTxt = ConIndustria ? t.Perfil : "",
            });
        }
        _novedades.Cerrar();
        // La marca de novedad se pone después de cerrar la vuelta: recién ahí se sabe qué cambió.
        return filas.Select(f =>
        {
            var (cambio, texto) = _novedades.Marca(f.OrdenId, ahora);
            return cambio ? new TarjetaPlantaRow
            {
                T = f.T, EtapaId = f.EtapaId, EtapaNombre = f.EtapaNombre, Color = f.Color, Puntos = f.Puntos,
                EsExterna = f.EsExterna, Envio = f.Envio, ProveedorHabitual = f.ProveedorHabitual,
                TareasTxt = f.TareasTxt, PerfilTxt = f.PerfilTxt, Brilla = true, Cambio = texto,
            } : f;
        }).ToList();
    }

    /// <summary>
    /// Arma el tablero: una columna por etapa activa (más «Lista», la de las órdenes que ya
    /// pasaron todas sus etapas) y, con la industria activa, un carril por proceso.
    /// </summary>
    private void Cargar()
    {
        try
        {
            _etapas = Etapas(true);
            SinEtapas = _etapas.Count == 0;
            SinOperarios = Operarios(true).Count == 0;

            List<PerfilesFabricaService.Perfil> perfiles = new();
            if (ConIndustria)
            {
                using (var cn = Db.Open()) perfiles = PerfilesFabricaService.Perfiles(cn, true);
                long? sel = PerfilFiltroSel?.Id;
                PerfilesFiltro = new List<ComboItem> { new(0, "Todos los procesos") };
                PerfilesFiltro.AddRange(perfiles.Select(p => new ComboItem(p.Id, p.Nombre)));
                _cargandoFiltro = true;
                OnPropertyChanged(nameof(PerfilesFiltro));
                PerfilFiltroSel = PerfilesFiltro.FirstOrDefault(p => p.Id == sel) ?? PerfilesFiltro[0];
                _cargandoFiltro = false;
                OnPropertyChanged(nameof(HayFiltroPerfil));
            }

            var tarjetas = FilasHoy();
            Columnas.Clear();
            foreach (var col in ColumnasDe(_etapas, tarjetas)) Columnas.Add(col);

            Carriles.Clear();
            var sinOrdenes = new List<string>();
            if (ConIndustria)
            {
                foreach (var p in perfiles)
                {
                    var propias = tarjetas.Where(t => t.T.PerfilId == p.Id).ToList();
                    if (propias.Count == 0) { sinOrdenes.Add(p.Nombre); continue; }
                    var etapasPerfil = p.EtapaIds.Select(id => _etapas.FirstOrDefault(e => e.Id == id))
                                                 .Where(e => e != null).Select(e => e!).ToList();
                    Carriles.Add(CarrilDe(p.Id, p.Nombre, p.Color, etapasPerfil.Count > 0 ? etapasPerfil : _etapas, propias));
                }
                var sinPerfil = tarjetas.Where(t => t.T.PerfilId == null).ToList();
                if (sinPerfil.Count > 0) Carriles.Add(CarrilDe(0, "Sin proceso", "#5D6D7E", _etapas, sinPerfil));
            }
            LineasSinOrdenes = sinOrdenes.Count > 0 ? "Sin órdenes hoy: " + string.Join(", ", sinOrdenes) : "";

            int trabajando = tarjetas.Count(t => t.HayTrabajando);
            int atrasadas = tarjetas.Count(t => t.Atrasada);
            Resumen = tarjetas.Count == 0 ? "No hay órdenes en la planta con este filtro."
                : $"{tarjetas.Count} orden(es) en la planta · {trabajando} con gente trabajando"
                  + (atrasadas > 0 ? $" · {atrasadas} atrasada(s)" : "");
        }
        catch (Exception ex) { Aviso("No se pudo cargar la planta: " + ex.Message, true); }
    }

    /// <summary>Las columnas de un tablero: una por etapa, más «Lista» al final.</summary>
    private static List<ColumnaPlantaRow> ColumnasDe(IEnumerable<Etapa> etapas, List<TarjetaPlantaRow> tarjetas)
    {
        var cols = new List<ColumnaPlantaRow>();
        foreach (var e in etapas)
        {
            var col = new ColumnaPlantaRow { EtapaId = e.Id, Nombre = e.Nombre, Color = e.Color, IconoClave = e.Icono };
            foreach (var t in tarjetas.Where(t => t.EtapaId == e.Id)) col.Tarjetas.Add(t);
            cols.Add(col);
        }
        // EtapaId 0: la orden pasó todas sus etapas y queda lista para terminarla.
        var lista = new ColumnaPlantaRow { EtapaId = 0, Nombre = "Lista", Color = "#27AE60", IconoClave = "AccTerminar" };
        foreach (var t in tarjetas.Where(t => t.EtapaId == 0)) lista.Tarjetas.Add(t);
        cols.Add(lista);
        return cols;
    }

    private static CarrilPlantaRow CarrilDe(long perfilId, string nombre, string color, IEnumerable<Etapa> etapas, List<TarjetaPlantaRow> tarjetas)
        => new()
        {
            PerfilId = perfilId, Nombre = nombre, Color = color,
            Columnas = ColumnasDe(etapas, tarjetas),
            Trabajando = string.Join(" · ", tarjetas.SelectMany(t => t.T.Trabajando).Select(w => w.Operario).Distinct()),
        };

    /// <summary>
    /// Llena la ficha de una tarjeta: lo que pide la orden, cada etapa de su camino (con su
    /// checklist y si está afuera) y su historial. false si la orden ya no existe.
    /// </summary>
    private bool PintarFicha(TarjetaPlantaRow t)
    {
        var d = Detalle(t.OrdenId);
        if (d == null) { Aviso($"La orden {t.Titulo} ya no existe.", true); return false; }
        FichaTarjeta = t;
        FichaDetalle = d;
        Dictionary<long, List<PerfilesFabricaService.ItemCheck>> check;
        List<SubcontratosService.Subcontrato> envios;
        Dictionary<long, (bool Texto, bool Foto)> conInstruccion;
        using (var cn = Db.Open())
        {
            check = PerfilesFabricaService.Checklist(cn, t.OrdenId);
            envios = SubcontratosService.DeOrden(cn, t.OrdenId).Where(s => s.Abierto).ToList();
            conInstruccion = PerfilesFabricaService.ConInstruccion(cn);
        }
        FichaEtapas.Clear();
        foreach (var e in d.Etapas)
        {
            var envio = envios.FirstOrDefault(s => s.EtapaId == e.EtapaId);
            FichaEtapas.Add(new EtapaFichaRow
            {
                E = e,
                EsActual = e.EtapaId == t.EtapaId,
                Afuera = envio != null,
                Externo = envio != null ? $"en {envio.Proveedor}, vuelve el {envio.Comprometido:dd-MM}" : "",
                Items = check.TryGetValue(e.EtapaId, out var items)
                    ? items.Select(i => new ChecklistItemRow(i, MarcarTarea) { HayInstruccion = conInstruccion.ContainsKey(i.TareaId) }).ToList()
                    : new List<ChecklistItemRow>(),
            });
        }
        FichaHistorial.Clear();
        foreach (var h in EventoOrdenRow.De(t.OrdenId)) FichaHistorial.Add(h);
        if (ConIndustria) PintarIndustria(t, d, check);
        OnPropertyChanged(nameof(FichaHayChecklist));
        return true;
    }
}
