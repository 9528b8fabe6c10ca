using System;
using System.Collections.Generic;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.TerrenoService;

namespace PrivoRix.ViewModels;

// Miembros que sus llamadores usan y no estaban en ninguna pieza.
public partial class PersonalTerrenoViewModel
{
    /// <summary>Carga todo lo de la pantalla con los filtros de arriba: la situación de hoy, el visor,
    /// los movimientos y las jornadas del período, la bitácora del personal y los acuerdos.</summary>
    void Cargar()
    {
        // Mientras se arman los filtros no se carga: el constructor llama una vez al final.
        if (_cargando) return;
        try
        {
            using var cn = Db.Open();
            var d = Desde ?? DateTime.Today;
            var h = Hasta ?? DateTime.Today;
            if (h < d) (d, h) = (h, d);
            long obra = ObraFiltro?.Id ?? 0, trab = TrabajadorFiltro?.Id ?? 0;

            // — dónde está cada uno hoy
            var sit = TerrenoService.Situaciones(cn, obra, trab);
            Situaciones.Clear();
            foreach (var s in sit.OrderBy(s => s.Estado switch { "EN_OBRA" => 0, "EN_COLACION" => 1, "SALIO" => 2, "SIN_MARCA" => 3, _ => 4 })
                                 .ThenBy(s => s.T.Nombre))
                Situaciones.Add(new SituacionRow { S = s, Foto = s.T.ConFoto ? TerrenoComun.Miniatura(FotoTrabajador(s.T.Id)) : null });
            KEnObra = sit.Count(s => s.Estado == "EN_OBRA").ToString();
            KColacion = sit.Count(s => s.Estado == "EN_COLACION").ToString();
            KSalieron = sit.Count(s => s.Estado == "SALIO").ToString();
            KSinMarca = sit.Count(s => s.Estado == "SIN_MARCA").ToString();
            KAusentes = sit.Count(s => s.Estado == "AUSENTE").ToString();

            // — el visor: las geocercas de las obras y un pin por quien está dentro
            _obrasGeo = TerrenoService.Obras(cn, soloVigentes: true).Where(o => o.TieneGeocerca).ToList();
            Geocercas = _obrasGeo.Select(o => new TerritorioMapa
            {
                Id = o.Id, Nombre = o.Codigo.Length > 0 ? o.Codigo + " · " + o.Nombre : o.Nombre, Color = "#0a84ff",
                Puntos = Circulo(o.Latitud!.Value, o.Longitud!.Value, o.RadioM),
            }).ToList();
            Pines.Clear();
            foreach (var s in sit.Where(s => s.EnMapa))
                Pines.Add(new PinMapa
                {
                    Tipo = TipoPin.Parada, Datos = s, Lat = s.Latitud!.Value, Lng = s.Longitud!.Value, Color = "#2e7d32",
                    Texto = TerrenoComun.Iniciales(s.T.Nombre),
                    Titulo = $"{s.T.Nombre} · {s.Obra} · desde las {s.Desde:HH:mm}",
                });
            var antes = ObraVisor?.Id ?? 0;
            ObrasVisor = new List<ComboItem> { new(0, "(Todas las obras)") }
                .Concat(_obrasGeo.Select(o => new ComboItem(o.Id, o.Codigo.Length > 0 ? o.Codigo + " · " + o.Nombre : o.Nombre))).ToList();
            OnPropertyChanged(nameof(ObrasVisor));
            _cargando = true;
            ObraVisor = ObrasVisor.FirstOrDefault(o => o.Id == antes) ?? ObrasVisor[0];
            _cargando = false;
            VisorTexto = _obrasGeo.Count == 0 ? "Ninguna obra tiene su ubicación definida."
                : $"{Pines.Count} en obra dentro de la geocerca · {_obrasGeo.Count} obras con ubicación";
            if (Encuadre == null) EncuadrarVisor();

            // — los movimientos (marcaciones) del período
            var marcas = Marcaciones(cn, d, h, obra, trab);
            Movimientos.Clear();
            foreach (var m in marcas) Movimientos.Add(new MovimientoPersonalRow { M = m });
            KMarcas = marcas.Count.ToString();
            KAMano = marcas.Count(m => m.Origen == "OFICINA").ToString();

            // — las jornadas del período
            var jorn = TerrenoService.Jornadas(cn, d, h, obra, trab);
            Jornadas.Clear();
            foreach (var j in jorn) Jornadas.Add(new JornadaPersonalRow { J = j });
            KHoras = jorn.Count == 0 ? "—" : TerrenoComun.Horas(jorn.Where(j => !j.Abierta).Sum(j => j.Horas));

            // — la bitácora del personal
            Novedades.Clear();
            foreach (var n in TerrenoService.Novedades(cn, d, h, trab)) Novedades.Add(new NovedadRow { N = n, PuedeEditar = PuedeEditar });

            // — los acuerdos del uso del teléfono
            var trabs = TerrenoService.Trabajadores(cn, soloActivos: true).Where(t => trab <= 0 || t.Id == trab).ToList();
            Acuerdos.Clear();
            foreach (var t in trabs.OrderBy(t => t.UsaGeo && !t.ConsentEn.HasValue ? 0 : 1).ThenBy(t => t.Nombre))
                Acuerdos.Add(new AcuerdoRow { T = t, PuedeEditar = PuedeEditar });
            KPendientesAcuerdo = trabs.Count(t => t.UsaGeo && !t.ConsentEn.HasValue).ToString();
        }
        catch (Exception ex) { Aviso("Error al cargar: " + ex.Message, true); }
    }
}
