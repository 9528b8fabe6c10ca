using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.ViewModels;

/// <summary>
/// Los indicadores de la base (ventas de hoy, ticket promedio, cuentas por cobrar,
/// bajo el mínimo). Son cuatro widgets que se distinguen por el indicador.
/// </summary>
public sealed class WKpi : WidgetInicio
{
    public string Cual { get; init; } = "";
    public override string Titulo => Cual switch
    {
        "ventas" => "Ventas de hoy",
        "ticket" => "Ticket promedio",
        "cobrar" => "Por cobrar",
        _ => "Productos bajo mínimo",
    };
    public string Valor => Cual switch
    {
        "ventas" => Inicio.VentasHoy,
        "ticket" => Inicio.TicketHoy,
        "cobrar" => Inicio.PorCobrar,
        _ => Inicio.BajoMinimo,
    };
    /// <summary>La chispa de los últimos días.</summary>
    public Grafico Chispa => Cual switch
    {
        "ventas" => Inicio.ChispaVentas,
        "ticket" => Inicio.ChispaTicket,
        "cobrar" => Inicio.ChispaCobrar,
        _ => Inicio.ChispaStock,
    };
    public string Pie => Cual switch
    {
        "ventas" => "Últimos 14 días",
        "ticket" => Inicio.TicketDetalle,
        "cobrar" => "Por antigüedad (días)",
        _ => "Unidades que faltan",
    };
    /// <summary>Qué color de veta lleva por debajo: cada uno cuenta una cosa.</summary>
    public bool EsVerde => Cual == "ventas";
    public bool EsAcento => Cual == "ticket";
    public bool EsAmbar => Cual == "cobrar";
    /// <summary>
    /// Only "minimo" turns on the neutral stripe; any other unknown value gets no stripe at all,
    /// even though the title and value fall back to below-minimum.
    /// </summary>
    public bool EsNeutro => Cual == "minimo";
    public override string Destino => InicioViewModel.DestinoIndicador(Cual);
}

/// <summary>Gráficos chicos: barras de los meses y
/// la venta del año lado a lado con las compras.</summary>
public sealed class WGrafico : WidgetInicio
{
    public string Cual { get; init; } = "";
    public Grafico Grafico => Cual switch
    {
        "mes" => Inicio.VentasDelMes,
        "anio" => Inicio.VentasDelAnio,
        "vc" => Inicio.VentasVsCompras,
        _ => Inicio.MediosDePago,
    };
}

/// <summary>
/// El kanban de obras: la obra elegida desplegada en tarjetas, y el usuario cambia la
/// obra desde el propio widget. Las columnas y los colores de cada una se guardan en el diseño.
/// </summary>
public sealed class WKanban : WidgetInicio
{
    /// <summary>Colores de las cuatro columnas, en el orden de Columnas[i].</summary>
    public string[] ColoresEstado { get; private set; } = ["gris", "azul", "ambar", "verde"];

    public override string? Extra
    {
        get => string.Join(",", ColoresEstado);
        set
        {
            // El diseño guardado define los colores; algo ilegible se queda con el actual.
            var partes = (value ?? "").Split(',');
            // Only four known colors are accepted, so ColoresEstado always keeps one entry per
            // column.
            if (partes.Length == 4 && partes.All(c => ColorWidget.Buscar(c) != null))
            {
                ColoresEstado = partes;
            }
        }
    }

    /// <summary>Pinta una columna de un color y guarda el diseño.</summary>
    public void ColorDeEstado(int indice, string clave)
    {
        // Out-of-range indices and unknown keys are ignored, leaving the colors and the saved
        // layout untouched.
        if (indice is < 0 or > 3 || ColorWidget.Buscar(clave) == null)
        {
            return;
        }
        ColoresEstado[indice] = clave;
        // The reload runs before saving so the columns show the new color right away.
        Recargar();
        Inicio?.GuardarDiseno();
    }

    public bool SinObras => Opciones.Count == 0;
    protected override List<OpcionFiltro> ArmarOpciones() => OpcionesObras(false);

    public override string Destino => "Tableros";

    protected override void Cargar(SqliteConnection cn)
    {
        // Clearing first keeps cards from a previously chosen job out of the new one.
        _todas.Clear();
        var obra = ObraElegida(cn);
        ObraNombre = Filtro?.Nombre ?? "";
        if (obra > 0)
        {
            foreach (var p in TerrenoService.EjecutadoObra(cn, obra))
            {
                // A work item is "Por hacer" with nothing done, "En curso" while done is below
                // total, "En revisión" when all are done but not all approved, and "Terminado"
                // only when both reach the total. Example: 10 total, 10 done, 7 approved gives "En
                // revisión" with 3 left to approve.
                string estado = p.Hechos == 0 ? "Por hacer" : (p.Hechos < p.Total ? "En curso" : (p.Visados < p.Total ? "En revisión" : "Terminado"));
                _todas.Add((estado, new TarjetaKanban
                {
                    Titulo = p.Nombre,
                    Tipo = "Partida",
                    Pct = p.Total > 0 ? p.Pct : -1,
                    Detalle = estado == "En revisión"
                        ? $"Terminada · faltan {p.Total - p.Visados} por visar"
                        : $"{p.Hechos} de {p.Total} · {N0(p.Pct)} %",
                }));
            }
            // Las órdenes de fabricación de la misma obra, por etapa.
            foreach (var m in TerrenoService.OrdenesMaestranza(cn, obraId: obra)
                                            .Where(m => m.Estado != "ANULADA"))
            {
                var etapa = TerrenoService.EtapaDe(m.Etapa);
                // Cancelled orders were filtered out above, so every order here lands in one of
                // the four columns; any state not listed falls into "En curso".
                string columna = m.Estado switch
                {
                    "ARMADA" => "Terminado",
                    // Las de revisión van en su propia columna: ahí es donde hay que mirar.
                    "ABIERTA" when etapa?.EsRevision == true => "En revisión",
                    "ABIERTA" when m.Etapa is "" or "REQUERIMIENTO" or "ANALISIS" => "Por hacer",
                    _ => "En curso",
                };
                string hace = m.Estado switch
                {
                    "TERMINADA" => "Lista para despacho",
                    "DESPACHADA" => "En camino a la obra",
                    "EN_OBRA" => "En obra, por armar",
                    "ARMADA" => "Armada en la obra",
                    _ => TerrenoService.NombreEtapaTaller(m.Etapa),
                };
                _todas.Add((columna, new TarjetaKanban
                {
                    Titulo = $"OM N° {m.Numero} · {m.Descripcion}",
                    Tipo = "Taller",
                    Detalle = hace,
                }));
            }
        }
        // The column names must match the strings used when filling _todas exactly, or those cards
        // drop out of every column.
        Columnas = new[] { "Por hacer", "En curso", "En revisión", "Terminado" }
            .Select((c, i) =>
            {
                // The index lines up with ColoresEstado, which always holds four entries, so i
                // never goes out of range.
                var color = ColorWidget.Buscar(ColoresEstado[i]) ?? ColorWidget.Todos[1];
                return new ColumnaKanban
                {
                    Nombre = c,
                    Indice = i,
                    Kanban = this,
                    Color = color,
                    MaxTarjetas = Ancho >= 4 ? 6 : 3,
                    Todas = _todas.Where(t => t.Item1 == c)
                                  .Select(t => new TarjetaKanban
                                  {
                                      Titulo = t.Item2.Titulo, Detalle = t.Item2.Detalle,
                                      Tipo = t.Item2.Tipo, Pct = t.Item2.Pct, Color = color,
                                  })
                                  .ToList(),
                };
            }).ToList();
    }

    public List<ColumnaKanban> Columnas { get; private set; } = [];
    public string ObraNombre { get; private set; } = "";
    private readonly List<(string, TarjetaKanban)> _todas = [];

    public override DetalleWidget? Detalle()
    {
        // The board page reads these static fields; returning null means no detail panel opens
        // here.
        TablerosViewModel.TableroPedido = "partidas";
        TablerosViewModel.ObraPedida = ValorFiltro;
        return null;
    }

    /// <summary>Le deja la obra elegida a la página del ejecutado.</summary>
    private void PreparaObra()
    {
        using var cn = Db.Open();
        EjecutadoObraViewModel.ObraPedida = ObraElegida(cn);
    }
}
