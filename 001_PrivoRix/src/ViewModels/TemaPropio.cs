using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PrivoRix.ViewModels;

/// <summary>El tema que el cliente arma en <c>Configuración Avanzada &gt; Apariencia</c>: su nombre y sus colores
/// en modo claro y en modo oscuro.</summary>
public partial class TemaPropio : ObservableObject
{
    public string Id { get; set; } = "";
    [ObservableProperty] private string _nombre = "";

    /// <summary>Todos los colores que el tema edita, en el orden de la tabla.</summary>
    public System.Collections.ObjectModel.ObservableCollection<ColorTema> Colores { get; } = new();

    /// <summary>La lista de colores válidos de un modo, lista para guardar o probar.</summary>
    public Dictionary<string, string> Claro() => Colores.Where(c => TemasTienda.Hex(c.Claro) != null).ToDictionary(c => c.Clave, c => TemasTienda.Hex(c.Claro)!);
    /// <summary>
    /// Values that Hex rejects are dropped rather than saved, so an invalid entry in the table
    /// never reaches the JSON or the preview.
    /// </summary>
    public Dictionary<string, string> Oscuro() => Colores.Where(c => TemasTienda.Hex(c.Oscuro) != null).ToDictionary(c => c.Clave, c => TemasTienda.Hex(c.Oscuro)!);

    /// <summary>Pone los dos modos de una (al abrir un tema ya guardado para editarlo).</summary>
    public void Fijar(IReadOnlyDictionary<string, string> claro, IReadOnlyDictionary<string, string>? oscuro = null)
    {
        // Each assignment below would trigger Recalcular through AlCambiar; the flag makes the
        // whole load cost one recalculation at the end.
        _enLote = true;
        try
        {
            var enClaro = TemasTienda.Completar(claro, oscuro: false);
            // A missing or empty dark set is derived from the completed light one, so older themes
            // saved with only light colours still open with both modes.
            var enOscuro = oscuro is { Count: > 0 } ? TemasTienda.Completar(oscuro, oscuro: true) : TemasTienda.CalcularOscuro(enClaro);
            foreach (var c in Colores)
            {
                // Keys absent after Completar leave the cell empty instead of keeping a previous
                // value.
                c.Claro = enClaro.TryGetValue(c.Clave, out var a) ? a : "";
                c.Oscuro = enOscuro.TryGetValue(c.Clave, out var b) ? b : "";
            }
        }
        finally { _enLote = false; }
        // Runs after the finally, once the flag is cleared, or the guard would skip it.
        Recalcular();
    }

    /// <summary>Arma el modo oscuro a partir del claro.</summary>
    public void CalcularOscuro()
    {
        // Built from the valid light colours only; keys the result lacks keep their current dark
        // value.
        var o = TemasTienda.CalcularOscuro(Claro());
        _enLote = true;
        try
        {
            foreach (var c in Colores) if (o.TryGetValue(c.Clave, out var v)) c.Oscuro = v;
        }
        finally { _enLote = false; }
        Recalcular();
    }

    private bool _enLote;
    /// <summary>
    /// Start with empty views so bindings have an object before the constructor's first Recalcular.
    /// </summary>
    [ObservableProperty] private VistaTema _vistaClaro = new(new Dictionary<string, string>());
    [ObservableProperty] private VistaTema _vistaOscuro = new(new Dictionary<string, string>());
    [ObservableProperty] private string _avisos = "";
    [ObservableProperty] private bool _hayAvisos;

    public TemaPropio()
    {
        foreach (var d in TemasTienda.Tokens)
        {
            var c = new ColorTema(d);
            c.AlCambiar = Recalcular;
            Colores.Add(c);
        }
        // Colour cells start empty, so this produces the views and warnings for an empty theme.
        Recalcular();
    }

    /// <summary>Copia (al editar uno ya guardado: así "Cancelar" deja el anterior intacto).</summary>
    public TemaPropio Copia()
    {
        // Fijar goes through Claro and Oscuro, so invalid colours are not carried into the copy.
        var t = new TemaPropio { Id = Id, Nombre = Nombre };
        t.Fijar(Claro(), Oscuro());
        return t;
    }

    /// <summary>El tema como objeto, con su id, su nombre y los colores de cada modo.</summary>
    public Dictionary<string, object?> AObjeto() => new()
    {
        ["id"] = Id,
        ["nombre"] = Nombre.Trim(),
        ["light"] = Claro(),
        ["dark"] = Oscuro(),
    };

    /// <summary>Temas → JSON (sin temas, texto vacío).</summary>
    public static string AJson(IEnumerable<TemaPropio> temas)
    {
        var lista = temas.Select(t => t.AObjeto()).ToList();
        // An empty list stores empty text rather than "[]"; DeJson treats both as no themes.
        return lista.Count == 0 ? "" : System.Text.Json.JsonSerializer.Serialize(lista, OpJson);
    }

    /// <summary>El JSON guardado → temas (un campo viejo o dañado da lista vacía, nunca rompe el menú).</summary>
    public static List<TemaPropio> DeJson(string? json)
    {
        var r = new List<TemaPropio>();
        if (string.IsNullOrWhiteSpace(json)) return r;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return r;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // Entries that are not objects or lack a string id are skipped one by one, without
                // discarding the rest.
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String)
                    continue;
                var t = new TemaPropio
                {
                    Id = id.GetString() ?? "",
                    Nombre = item.TryGetProperty("nombre", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "Tema propio",
                };
                // Empty ids and repeated ids are skipped, so only the first theme with a given id
                // survives.
                if (t.Id.Length == 0 || r.Any(x => x.Id == t.Id)) continue;
                t.Fijar(item.TryGetProperty("light", out var l) ? TemasTienda.Colores(l) : new Dictionary<string, string>(),
                        item.TryGetProperty("dark", out var d) ? TemasTienda.Colores(d) : null);
                r.Add(t);
            }
        }
        catch (JsonException) { /* un campo dañado da lista vacía, nunca rompe el menú */ }
        return r;
    }

    private static readonly JsonSerializerOptions OpJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>La vista de cada modo y los avisos de contraste del tema como está ahora.</summary>
    private void Recalcular()
    {
        // Skipped during batch loads; the caller recalculates once after clearing the flag.
        if (_enLote) return;
        var cl = Claro();
        var os = Oscuro();
        VistaClaro = new VistaTema(cl);
        VistaOscuro = new VistaTema(os);
        // Warnings from both modes go into one list, each tagged with its mode name, so a single
        // panel can show them all.
        var av = TemasTienda.AvisosContraste(cl, "Modo claro").Concat(TemasTienda.AvisosContraste(os, "Modo oscuro")).ToList();
        HayAvisos = av.Count > 0;
        Avisos = HayAvisos ? string.Join("\n", av.Select(a => "• " + a)) : "Todo se lee bien: los textos cumplen el contraste mínimo (WCAG AA) en claro y en oscuro.";
    }
}
