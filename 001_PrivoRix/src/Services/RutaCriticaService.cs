using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Ruta crítica de una obra: cada partida con plazo (fecha_inicio..fecha_fin) y las partidas de
/// las que depende (obra_partidas.predecesoras, ids separados por coma). Escrito desde sus
/// llamadores (ObrasViewModel: Gantt, «Reprogramar según la ruta», «Empieza después de»).
/// </summary>
public static class RutaCriticaService
{
    /// <summary>Una partida en la red: sus predecesoras, si es crítica, su holgura en días y el
    /// aviso si empieza antes de que termine lo anterior.</summary>
    public sealed record Nodo(long Id, IReadOnlyList<long> Predecesoras, bool Critica, int? Holgura, string? Conflicto);

    /// <summary>El cálculo de la obra: cada partida por id, la ruta crítica en orden, el término y
    /// el error (un ciclo en las dependencias) si lo hay.</summary>
    public sealed record Resultado(Dictionary<long, Nodo> Partidas, List<Nodo> Ruta, DateTime? Termino, string? Error);

    private sealed record Fila(long Id, string Nombre, DateTime? Inicio, DateTime? Fin, List<long> Pred);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static DateTime? Fecha(object? v)
    {
        var s = Convert.ToString(v) ?? "";
        return DateTime.TryParseExact(s.Length >= 10 ? s[..10] : "", "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d) ? d : null;
    }

    private static List<long> Ids(object? v) =>
        (Convert.ToString(v) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => long.TryParse(x, out var n) ? n : 0).Where(n => n > 0).Distinct().ToList();

    private static List<Fila> Filas(SqliteConnection cn, long obraId) =>
        Db.Query(cn, "SELECT id, item, descripcion, fecha_inicio, fecha_fin, predecesoras FROM obra_partidas WHERE obra_id = $o ORDER BY id",
                ("$o", obraId))
            .Select(r => new Fila(Convert.ToInt64(r["id"]),
                ((Convert.ToString(r["item"]) ?? "") + " " + (Convert.ToString(r["descripcion"]) ?? "")).Trim(),
                Fecha(r["fecha_inicio"]), Fecha(r["fecha_fin"]), Ids(r["predecesoras"])))
            .ToList();

    /// <summary>Las predecesoras de cada partida de la obra (solo las que tienen alguna).</summary>
    public static Dictionary<long, List<long>> Predecesoras(SqliteConnection cn, long obraId) =>
        Filas(cn, obraId).Where(f => f.Pred.Count > 0).ToDictionary(f => f.Id, f => f.Pred);

    /// <summary>Orden topológico de las partidas con plazo; null si las dependencias forman un ciclo.</summary>
    private static List<Fila>? Orden(List<Fila> filas)
    {
        var porId = filas.ToDictionary(f => f.Id);
        var entrantes = filas.ToDictionary(f => f.Id, f => f.Pred.Count(p => porId.ContainsKey(p)));
        var cola = new Queue<Fila>(filas.Where(f => entrantes[f.Id] == 0));
        var orden = new List<Fila>();
        while (cola.Count > 0)
        {
            var f = cola.Dequeue();
            orden.Add(f);
            foreach (var s in filas.Where(x => x.Pred.Contains(f.Id)))
                if (--entrantes[s.Id] == 0) cola.Enqueue(s);
        }
        return orden.Count == filas.Count ? orden : null;
    }

    private static int Duracion(Fila f) => Math.Max(1, (f.Fin!.Value - f.Inicio!.Value).Days + 1);

    /// <summary>Inicio más temprano de cada partida: su propio inicio si no depende de nada; si
    /// depende, el día siguiente al término más tardío de sus predecesoras.</summary>
    private static Dictionary<long, (DateTime Ini, DateTime Fin)> Temprano(List<Fila> orden)
    {
        var t = new Dictionary<long, (DateTime Ini, DateTime Fin)>();
        foreach (var f in orden)
        {
            var previas = f.Pred.Where(t.ContainsKey).Select(p => t[p].Fin).ToList();
            var ini = previas.Count > 0 ? previas.Max().AddDays(1) : f.Inicio!.Value;
            t[f.Id] = (ini, ini.AddDays(Duracion(f) - 1));
        }
        return t;
    }

    public static Resultado DeObra(long obraId)
    {
        using var cn = Db.Open();
        var todas = Filas(cn, obraId);
        var conPlazo = todas.Where(f => f.Inicio is not null && f.Fin is not null).ToList();
        var orden = Orden(conPlazo);
        if (orden is null)
        {
            var nodos = todas.ToDictionary(f => f.Id, f => new Nodo(f.Id, f.Pred, false, null, null));
            return new Resultado(nodos, new List<Nodo>(), null,
                "Las dependencias forman un ciclo (una partida termina dependiendo de sí misma): revisa «Empieza después de».");
        }
        var temprano = Temprano(orden);
        DateTime? termino = temprano.Count > 0 ? temprano.Values.Max(v => v.Fin) : null;

        // Pasada hacia atrás: el término más tardío que no atrasa la obra.
        var tarde = new Dictionary<long, (DateTime Ini, DateTime Fin)>();
        foreach (var f in Enumerable.Reverse(orden))
        {
            var sucesoras = orden.Where(s => s.Pred.Contains(f.Id)).Select(s => tarde[s.Id].Ini).ToList();
            var fin = sucesoras.Count > 0 ? sucesoras.Min().AddDays(-1) : termino!.Value;
            tarde[f.Id] = (fin.AddDays(-(Duracion(f) - 1)), fin);
        }

        var porId = todas.ToDictionary(f => f.Id);
        var resultado = new Dictionary<long, Nodo>();
        foreach (var f in todas)
        {
            if (!temprano.TryGetValue(f.Id, out var t)) { resultado[f.Id] = new Nodo(f.Id, f.Pred, false, null, null); continue; }
            var holgura = (tarde[f.Id].Ini - t.Ini).Days;
            // Empieza (según lo programado) antes de que termine una de sus predecesoras.
            var choca = f.Pred.Where(p => porId.TryGetValue(p, out var q) && q.Fin is not null && f.Inicio!.Value <= q.Fin.Value)
                .Select(p => porId[p]).FirstOrDefault();
            var conflicto = choca is null ? null
                : $"«{f.Nombre}» empieza el {f.Inicio:dd-MM-yyyy} y «{choca.Nombre}» termina el {choca.Fin:dd-MM-yyyy}";
            resultado[f.Id] = new Nodo(f.Id, f.Pred, holgura <= 0, holgura, conflicto);
        }
        var ruta = orden.Where(f => resultado[f.Id].Critica).OrderBy(f => temprano[f.Id].Ini).Select(f => resultado[f.Id]).ToList();
        return new Resultado(resultado, ruta, termino, null);
    }

    /// <summary>Cada partida que depende de otras pasa a empezar lo antes posible, con su misma
    /// duración. Devuelve cuántas se movieron (0 si hay un ciclo).</summary>
    public static int Reprogramar(long obraId)
    {
        using var cn = Db.Open();
        var conPlazo = Filas(cn, obraId).Where(f => f.Inicio is not null && f.Fin is not null).ToList();
        var orden = Orden(conPlazo);
        if (orden is null) return 0;
        var temprano = Temprano(orden);
        int n = 0;
        foreach (var f in orden.Where(f => f.Pred.Count > 0 && temprano[f.Id].Ini != f.Inicio!.Value))
        {
            n += Db.Execute(cn, "UPDATE obra_partidas SET fecha_inicio = $i, fecha_fin = $f WHERE id = $id",
                ("$i", temprano[f.Id].Ini.ToString("yyyy-MM-dd", Inv)), ("$f", temprano[f.Id].Fin.ToString("yyyy-MM-dd", Inv)), ("$id", f.Id));
        }
        return n;
    }

    /// <summary>Guarda de qué partidas depende una; rechaza la que formaría un ciclo.</summary>
    public static string? GuardarPredecesoras(long partidaId, IReadOnlyList<long> predecesoras)
    {
        using var cn = Db.Open();
        var obraId = Db.Scalar<long>(cn, "SELECT IFNULL(obra_id, 0) FROM obra_partidas WHERE id = $i", ("$i", partidaId));
        if (obraId <= 0) return "La partida no existe.";
        var pred = predecesoras.Where(p => p != partidaId).Distinct().ToList();
        var filas = Filas(cn, obraId).Select(f => f.Id == partidaId ? f with { Pred = pred } : f).ToList();
        if (Orden(filas) is null)
            return "Esa dependencia formaría un ciclo: una de las partidas elegidas ya depende de esta.";
        Db.Execute(cn, "UPDATE obra_partidas SET predecesoras = $p WHERE id = $i",
            ("$p", string.Join(",", pred)), ("$i", partidaId));
        return null;
    }
}
