using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.ViewModels;

/// <summary>
/// El color en lo que ve el vendedor, en un solo sitio: dentro de la ficha el pastilla y el punto llevan el
/// que el usuario puso.
/// </summary>
public static class EstadoCliente
{
    /// <summary>«Cliente Activo» es lo que el sistema pone y promete alcanzar: SIEMPRE existe, no se puede
    /// renombrar ni borrar, y si alguien lo borra vuelve solo. El resto de los fijos,
    /// identificados además por la fase — si un vendedor lo renombra o borra, se recrea.</summary>
    public const string NombreActivo = "Cliente Activo";
    public sealed record Fijo(string Clave, string Nombre, string Color);

    /// <summary>
    /// Collapses repeated spaces after removing accents so names differing only in spacing or
    /// accents give the same key.
    /// </summary>
    private static string Llave(string nombre)
    {
        var k = ClientesViewModel.SinTildes(nombre);
        while (k.Contains("  ")) k = k.Replace("  ", " ");
        return k;
    }
    /// <summary>
    /// An empty name is never fixed, even if a fixed name reduced to nothing.
    /// </summary>
    public static bool EsFijo(string nombre) { var k = Llave(nombre); return k.Length > 0 && Fijos.Any(f => Llave(f.Nombre) == k); }

    /// <summary>Deja los estados fijos como se definieron y, si desaparecieron, los vuelve a crear.
    /// Tilde y mayúsculas no importan («Cliente Interesado» y «Cliente interesado» es el mismo estado
    /// para el sistema). Lo demás se corrige y se recrea.</summary>
    public static void AsegurarFijos(SqliteConnection cn)
    {
        var cats = Db.Query(cn, "SELECT id, name, color FROM categories WHERE borrado = 0 ORDER BY id");
        foreach (var f in Fijos)
        {
            // Match first by accent- and case-insensitive name, then by a row whose name maps to
            // the same stage but is not itself a fixed name, so renamed fixed states are taken
            // back instead of duplicated.
            var c = cats.FirstOrDefault(r => Llave(r["name"] as string ?? "") == Llave(f.Nombre))
                 // misma fase con otro nombre que no es de un fijo: se renombra
                 ?? cats.FirstOrDefault(r => PipelineDe(r["name"] as string ?? "") == f.Clave && !EsFijo(r["name"] as string ?? ""));
            if (c != null)
            {
                if ((c["name"] as string ?? "") != f.Nombre || !string.Equals((c["color"] as string ?? "").Trim(), f.Color, StringComparison.OrdinalIgnoreCase))
                    Db.Execute(cn, "UPDATE categories SET name = $n, color = $c WHERE id = $id",
                        ("$n", f.Nombre), ("$c", f.Color), ("$id", c["id"]!));
                // Keeps the in-memory rows in step with the update, so a later fixed state in this
                // loop cannot claim the same row by its stage.
                c["name"] = f.Nombre;                  // en la foto en curso es el real
            }
            else
            {
                // With no live match, a soft-deleted row with the same name is revived before
                // inserting, so old customer links to that id keep working.
                var bajo = Db.Query(cn, "SELECT id FROM categories WHERE borrado = 1 AND lower(name) = lower($n) ORDER BY id LIMIT 1", ("$n", f.Nombre));
                if (bajo.Count > 0)
                    Db.Execute(cn, "UPDATE categories SET borrado = 0, name = $n, color = $c WHERE id = $id",
                        ("$n", f.Nombre), ("$c", f.Color), ("$id", bajo[0]["id"]!));
                else
                    Db.Execute(cn, "INSERT INTO categories (name, color) VALUES ($n, $c)", ("$n", f.Nombre), ("$c", f.Color));
            }
        }
    }

    /// <summary>El estado activo del vendedor — el activo, no el de la foto en memoria: ésta se toma una vez y un
    /// estado que se crea o se renombra mientras tanto no está en ella.</summary>
    public static long IdActivo(SqliteConnection cn) => Db.Scalar<long>(cn, "SELECT IFNULL((SELECT id FROM categories WHERE borrado = 0 AND name = $n ORDER BY id LIMIT 1), 0)", ("$n", NombreActivo));

    /// <summary>Pone el estado activo a un cliente que no tiene ninguno (recién creado, sin compra y sin visita),
    /// para que la ficha no quede sin estado y la foto y el informe lo cuenten. El estado que ya tenía no se toca.</summary>
    public static void PonerActivoSiFalta(SqliteConnection cn, long clienteId)
    {
        // Without a live Cliente Activo row the id is 0 and nothing is written; the IS NULL
        // condition leaves any existing state untouched.
        var id = IdActivo(cn);
        if (id <= 0 || clienteId <= 0) return;
        Db.Execute(cn, "UPDATE clientes SET categoria_id = $a, pipeline_estado = 'cliente_activo' "
                     + "WHERE id = $id AND categoria_id IS NULL", ("$a", id), ("$id", clienteId));
    }

    /// <summary>Todo cliente sin estado queda como Cliente Activo — active o no (lo que se le dé en la ficha se
    /// lo pone). Que la foto y el informe no escondan a nadie en «Sin estado». Devuelve cuántos cambió.</summary>
    public static int MarcarSinEstado(SqliteConnection cn)
    {
        var id = IdActivo(cn);
        if (id <= 0) return 0;
        // The EXISTS check skips the update when nothing needs it; customers pointing at a deleted
        // state also count as without state.
        if (Db.Scalar<long>(cn, "SELECT EXISTS(SELECT 1 FROM clientes WHERE borrado = 0 AND (categoria_id IS NULL OR categoria_id NOT IN (SELECT id FROM categories WHERE borrado = 0)))") == 0L) return 0;
        return Db.Execute(cn, "UPDATE clientes SET categoria_id = $a, pipeline_estado = 'cliente_activo' "
                            + "WHERE borrado = 0 AND (categoria_id IS NULL OR categoria_id NOT IN (SELECT id FROM categories WHERE borrado = 0))", ("$a", id));
    }

    private static DateTime _ultimaRevision = DateTime.MinValue;

    /// <summary>Lo de arriba como mucho cada 10 minutos — no en cada refresco de la lista y la foto.
    /// Que no se haga a mano y nadie se quede sin estado.</summary>
    public static void RevisarSinEstado()
    {
        // Only runs if ten minutes have passed since the last attempt; the time is stored before
        // trying, so a failing run also waits ten minutes.
        if ((DateTime.Now - _ultimaRevision).TotalMinutes < 10) return;      // no en cada refresco de la lista y la foto
        _ultimaRevision = DateTime.Now;
        // Errors are logged and swallowed so a list refresh never fails because of this background
        // fix.
        try { using var cn = Db.Open(); MarcarSinEstado(cn); }
        catch (Exception ex) { Bitacora.Escribir("Clientes: marcar sin estado como Cliente Activo", ex); }
    }

    // Los 7 estados fijos, cada uno con su color.
    public static readonly IReadOnlyList<Fijo> Fijos = new[]
    {
        new Fijo("cliente_activo",     "Cliente Activo",            "green"),
        new Fijo("cliente_interesado", "Cliente Interesado",        "blue"),
        new Fijo("cliente_perdido",    "Cliente Perdido",           "red"),
        new Fijo("cliente_recuperado", "Cliente Recuperado",        "#a020f0"),
        new Fijo("no_comprando",       "No compra hace tiempo",     "yellow"),
        new Fijo("no_contactar",       "No contactar más",          "#6c757d"),
        new Fijo("revisitar",          "Revisitar",                 "#d9534f"),
    };

    /// <summary>
    /// Keys are accent-free lowercase single-spaced names, the form PipelineDe and Llave produce;
    /// several old names map to one stage.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Mapeo =
        new Dictionary<string, string>
        {
            ["cliente activo"] = "cliente_activo",
            ["cliente perdido"] = "cliente_perdido",
            ["cliente interesado"] = "cliente_interesado",
            ["cliente recuperado"] = "cliente_recuperado",
            ["cliente recuperado (observar)"] = "cliente_recuperado",
            ["no compra hace tiempo"] = "no_comprando",
            ["no esta comprando"] = "no_comprando",
            ["revisitar"] = "revisitar",
            ["no contactar"] = "no_contactar",
            ["no contactar mas"] = "no_contactar",
        };

    public static string? PipelineDe(string nombreCategoria)
    {
        // Sin tildes y sin mayúsculas: «Cliente Interesado» ⇒ «cliente_interesado».
        var k = ClientesViewModel.SinTildes(nombreCategoria);
        while (k.Contains("  ")) k = k.Replace("  ", " ");
        // Names not in the map give null, so they never match a fixed state by stage.
        return k.Length > 0 && Mapeo.TryGetValue(k, out var p) ? p : null;
    }

    /// <summary>Fondo casi transparente del mismo color: como el de la página del cliente y el del informe.</summary>
    public static IBrush Fondo(string? color)
    {
        // Alpha 48 of 255 gives about 19% opacity over the same RGB; an unparseable or empty
        // colour gives a transparent brush.
        var c = GeoClientesViewModel.NormalizarColor(color);
        return c.Length > 0 && Color.TryParse(c, out var col)
            ? new ImmutableSolidColorBrush(Color.FromArgb(48, col.R, col.G, col.B))
            : Brushes.Transparent;
    }
}

public class EstadoClienteItem
{
    public string Nombre { get; init; } = "";
    public long Id { get; init; }
    public string Color { get; init; } = "";         // el que puso el usuario (puede ser "" o un nombre que no se reconoce)
    /// <summary>
    /// -1 means no count, so Etiqueta shows only the name; 0 still shows "(0)".
    /// </summary>
    public int Conteo { get; set; } = -1;            // clientes con ese estado, para la foto; -1 = no se cuenta
    public bool TieneColor => Color.Length > 0;
    /// <summary>
    /// Counts use Chilean grouping, e.g. 1234 shows as "1.234".
    /// </summary>
    public string Etiqueta => Conteo < 0 ? Nombre : $"{Nombre} ({Conteo.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("es-CL"))})";
    public Avalonia.Media.IBrush Punto => TieneColor && Avalonia.Media.Color.TryParse(Color, out var c)
        ? new Avalonia.Media.Immutable.ImmutableSolidColorBrush(c) : Avalonia.Media.Brushes.Transparent;
    public override string ToString() => Nombre;
}
