using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Miembro que su llamador (el toque sobre una tarjeta en ProgramaTrabajoView) usa y no estaba en ninguna pieza.
public partial class ProgramaTrabajoViewModel
{
    /// <summary>Abre el panel de una actividad: su día, cuadrilla, actividad, lugar y observación; la gente
    /// que trabaja ese día; las actividades del estado de avance de su obra y el avance de cada partida.</summary>
    public void AbrirPanel(TarjetaPrograma t)
    {
        var a = t.A;
        using var conn = Db.Open();
        _cuadrillas = TerrenoService.Cuadrillas(conn).ToDictionary(c => c.Id);
        CuadrillasCombo = _cuadrillas.Values
            .Select(c => new PrivoRix.Models.ComboItem(c.Id, c.Nombre + " · " + (c.Linea.Length > 0 ? c.Linea + " · " : "") + c.Integrantes)).ToList();
        OnPropertyChanged(nameof(CuadrillasCombo));

        // Las actividades del estado de avance de la obra, para sugerir y ligar la actividad a su partida.
        var items = TerrenoService.ItemsDeObra(conn, a.ObraId);
        _eItems = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in items)
            _eItems[(it.Grupo.Length > 0 ? it.Grupo + " · " : "") + it.Nombre] = it.Id;
        EActividades = _eItems.Keys.ToList();
        OnPropertyChanged(nameof(EActividades));

        // El avance de cada partida ligada: lugares hechos sobre lugares de la partida.
        var celdas = TerrenoService.Casilleros(conn, a.ObraId);
        EPartidas.Clear();
        foreach (var g in celdas.GroupBy(c => c.ItemId))
        {
            var c0 = g.First();
            int hechos = g.Count(c => c.Hecho);
            EPartidas.Add(new PartidaPanel
            {
                Nombre = c0.Item,
                Grupo = c0.Grupo,
                Detalle = $"{hechos} de {g.Count()}",
                Pct = Math.Round(hechos * 100.0 / g.Count(), 1),
                EsDeEstaActividad = a.ItemId == g.Key
            });
        }
        var (total, hechas, _, pct) = TerrenoService.AvanceObra(conn, a.ObraId);
        AvanceObraPct = pct;
        AvanceObraTxt = total == 0 ? "La obra no tiene lugares en su estado de avance."
            : $"Avance de la obra: {pct:0.#} % ({hechas} de {total} lugares)";

        _abriendo = true;
        Sel = t;
        EFecha = a.Fecha.Date;
        ECuadrilla = CuadrillasCombo.FirstOrDefault(c => c.Id == a.CuadrillaId);
        EActividad = a.Actividad;
        ETorre = a.Torre;
        EPiso = a.Piso > 0 ? a.Piso.ToString() : "";
        EObs = a.Observacion;
        EError = "";
        _abriendo = false;
        ArmarPersonal(a.CuadrillaId, a.Personal);
        foreach (var n in new[] { nameof(EEditable), nameof(ETitulo), nameof(EObra), nameof(EColor), nameof(EEstado), nameof(EEstadoFg) })
            OnPropertyChanged(n);
        PanelAbierto = true;
    }
}
