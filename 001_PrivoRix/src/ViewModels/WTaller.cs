using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using static PrivoRix.Services.TerrenoService;

namespace PrivoRix.ViewModels;

/// <summary>
/// El taller de fabricación en el escritorio: las órdenes de maestranza, cuántas en cada
/// etapa, cuáles tienen observaciones. Es la misma información del tablero Fabricación,
/// pero a la mano sin abrir nada.
/// </summary>
public sealed class WTaller : WidgetInicio
{
    public string EnFabricacion { get; private set; } = "0";
    public string EnRevision { get; private set; } = "0";
    public string Observadas { get; private set; } = "0";
    public string PorArmar { get; private set; } = "0";

    protected override List<OpcionFiltro> ArmarOpciones() => OpcionesObras(true);

    public override string Destino => "Órdenes de fabricación";

    protected override void Cargar(SqliteConnection cn)
    {
        var obra = ObraElegida(cn);
        _ordenes = TerrenoService.OrdenesMaestranza(cn, obraId: obra).Where(m => m.Viva).ToList();
        _observadas = TerrenoService.Revisiones(cn, obraId: obra)
            .GroupBy(r => r.OrdenId).Select(g => g.OrderBy(r => r.Momento).Last())
            .Where(r => r.Resultado == "OBSERVADA").Select(r => r.OrdenId).ToHashSet();
        // These two counts split the open orders by whether their stage is a review stage, so each
        // open order is counted exactly once.
        EnFabricacion = _ordenes.Count(m => m.Estado == "ABIERTA" && TerrenoService.EtapaDe(m.Etapa)?.EsRevision != true).ToString();
        EnRevision = _ordenes.Count(m => m.Estado == "ABIERTA" && TerrenoService.EtapaDe(m.Etapa)?.EsRevision == true).ToString();
        // Flagged orders are also counted in their stage, so the four cards can add up to more
        // than the number of orders.
        Observadas = _ordenes.Count(m => _observadas.Contains(m.Id)).ToString();
        // These three states count as outside the shop.
        PorArmar = _ordenes.Count(m => m.Estado is "TERMINADA" or "DESPACHADA" or "EN_OBRA").ToString();

        Fichas = [
            FichaWidget.Hacer(EnFabricacion, "En fabricación", "IconLlave", "azul"),
            FichaWidget.Hacer(EnRevision, "Esperando revisión", "IconReloj", "ambar"),
            FichaWidget.Hacer(Observadas, "Con observaciones", "IconAlerta", "rojo"),
            FichaWidget.Hacer(PorArmar, "Fuera del taller", "IconCamion", "verde"),
        ];
    }

    private List<OrdenMaestranza> _ordenes = [];
    private HashSet<long> _observadas = [];

    // ===== Versión grande: la lista donde se ve CUÁLES son (o abrirla y recorrerla) =====
    /// <summary>Estado visible de la orden, en palabras del taller: hace, color, si tiene
    /// observaciones.</summary>
    internal static (string hace, string color) Estado(OrdenMaestranza m, bool observada)
    {
        // Flags take priority over the stage color, so a flagged order always shows red.
        if (observada)
        {
            return ($"{TerrenoService.NombreEtapaTaller(m.Etapa)} · con observaciones", "rojo");
        }
        return m.Estado switch
        {
            "ABIERTA" => (TerrenoService.NombreEtapaTaller(m.Etapa),
                         TerrenoService.EtapaDe(m.Etapa)?.EsRevision == true ? "ambar" : "azul"),
            "TERMINADA" => ("Lista para despacho", "verde"),
            "DESPACHADA" => ("En camino", "verde"),
            _ => ("En obra, por armar", "verde"),
        };
    }

    /// <summary>Días en la etapa en que está: el número que delata a la que no se mueve.</summary>
    internal static int DiasEnEtapa(OrdenMaestranza m) => m.EtapaDesde.HasValue ? (int)(DateTime.Today - m.EtapaDesde.Value.Date).TotalDays : 0;

    private ItemDetalle Item(OrdenMaestranza m)
    {
        var (hace, color) = Estado(m, _observadas.Contains(m.Id));
        return new ItemDetalle
        {
            Titulo = $"OM N° {m.Numero} · {m.Descripcion}",
            Subtitulo = m.Obra,
            Etiqueta = hace,
            Color = color,
            Icono = "IconPortapapelesAjustes",
            Derecha = DiasEnEtapa(m) > 0 ? $"{DiasEnEtapa(m)} d" : "Hoy",
            DerechaSub = "en la etapa",
        };
    }

    private string[] Fila(OrdenMaestranza m) =>
        [$"OM N° {m.Numero}", m.Obra, m.Descripcion, Estado(m, false).hace, DiasEnEtapa(m).ToString(), _observadas.Contains(m.Id) ? "Con observaciones" : ""];

}
