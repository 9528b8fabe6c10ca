using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una fila de una lista editable: cuatro celdas de texto, que también
/// se pueden leer y escribir como sí/no.</summary>
public sealed partial class FilaLista : ObservableObject
{
    [ObservableProperty] private string _v1 = "", _v2 = "", _v3 = "", _v4 = "";
    [ObservableProperty] private string _nombre = "";
    [ObservableProperty] private ColorWidget _color = ColorWidget.Todos[1];
    [ObservableProperty] private int _cuenta;
    public string Clave { get; init; } = "";
    /// <summary>Casilla para marcar la fila.</summary>
    [ObservableProperty] private bool _elegida;
    /// <summary>
    /// Any value other than "1" or "true" reads as false, so "0", "" and "yes" all show unticked.
    /// Writing back always stores "1" or "0", never "true".
    /// </summary>
    public bool B1 { get => V1 is "1" or "true"; set { V1 = value ? "1" : "0"; OnPropertyChanged(); } }
    public bool B2 { get => V2 is "1" or "true"; set { V2 = value ? "1" : "0"; OnPropertyChanged(); } }
    public bool B3 { get => V3 is "1" or "true"; set { V3 = value ? "1" : "0"; OnPropertyChanged(); } }
    public bool B4 { get => V4 is "1" or "true"; set { V4 = value ? "1" : "0"; OnPropertyChanged(); } }
    /// <summary>
    /// V1 and B1 share one stored value, so a change to the text has to tell the binding that the
    /// tick changed too, and the other way round.
    /// </summary>
    partial void OnV1Changed(string value) => OnPropertyChanged(nameof(B1));
    partial void OnV2Changed(string value) => OnPropertyChanged(nameof(B2));
    partial void OnV3Changed(string value) => OnPropertyChanged(nameof(B3));
    partial void OnV4Changed(string value) => OnPropertyChanged(nameof(B4));
    public long Id { get; init; }
    /// <summary>Fila de obra: se mira, no se edita.</summary>
    public bool EsObra { get; init; }
    /// <summary>Fila que viene de un programa: se muestra, no se edita ni se borra.</summary>
    public string TipoPlan { get; init; } = "";
    /// <summary>
    /// Any non-empty TipoPlan makes the row a plan row. "PROGRAMA" only picks the icon and has no
    /// other meaning here.
    /// </summary>
    public bool EsPlan => TipoPlan.Length > 0;
    /// <summary>Icono de la fila, según su tipo.</summary>
    public string Icono => TipoPlan == "PROGRAMA" ? "IconPersonasLista"
                         : EsPlan ? "IconPortapapelesTarea"
                         : EsObra ? "IconEdificio"
                         : "IconListaVinetas";

    /// <summary>
    /// Obra rows and plan rows are both read-only. Borrable narrows this further, so a "General"
    /// row can be edited but not deleted.
    /// </summary>
    public bool Editable => !EsObra && !EsPlan;
    /// <summary>«General» vuelve a nacer sola: borrarla no es una decisión, es un accidente.</summary>
    public bool Borrable => !EsObra && !EsPlan
                         && !PrivoRix.Services.RecordatoriosService.EsGeneral(Nombre);

    /// <summary>La figura propia de cada fila, buscada entre los recursos por su icono.</summary>
    public Avalonia.Media.Geometry? Geometria
        => Avalonia.Application.Current?.TryGetResource(Icono, null, out var r) == true
           ? r as Avalonia.Media.Geometry : null;
}

/// <summary>Un campo que en vez de texto es una lista editable de filas, guardada
/// como JSON. Las columnas se describen y el editor se arma según ellas.</summary>
public class ListaWeb
{
    public string Clave { get; init; } = "";       // la clave del campo
    public string Titulo { get; init; } = "";
    public string Descripcion { get; init; } = ""; // la ayuda
    public ColumnaLista[] Columnas { get; init; } = Array.Empty<ColumnaLista>();
    public bool PermiteAgregar { get; init; } = true;
    public ObservableCollection<FilaLista> Filas { get; } = new();
    public bool HayDescripcion => Descripcion.Length > 0;

    /// <summary>
    /// A column index past the end gives false instead of throwing, so a list with two columns
    /// simply hides the controls for columns three and four.
    /// </summary>
    private bool Es(int i, TipoCampoWeb t) => i < Columnas.Length && Columnas[i].Tipo == t;
    private bool Hay(int i) => i < Columnas.Length;
    public bool Col1Texto => Es(0, TipoCampoWeb.Texto);
    public bool Col1Opcion => Es(0, TipoCampoWeb.Opcion);
    public bool Col1Bool => Es(0, TipoCampoWeb.Bool);
    public bool Col1Multi => Es(0, TipoCampoWeb.Multilinea);
    public bool Col2Texto => Es(1, TipoCampoWeb.Texto);
    public bool Col2Opcion => Es(1, TipoCampoWeb.Opcion);
    public bool Col2Bool => Es(1, TipoCampoWeb.Bool);
    public bool Col2Multi => Es(1, TipoCampoWeb.Multilinea);
    public bool Col3Texto => Es(2, TipoCampoWeb.Texto);
    public bool Col3Opcion => Es(2, TipoCampoWeb.Opcion);
    public bool Col3Bool => Es(2, TipoCampoWeb.Bool);
    public bool Col3Multi => Es(2, TipoCampoWeb.Multilinea);
    public bool Col4Texto => Es(3, TipoCampoWeb.Texto);
    public bool Col4Opcion => Es(3, TipoCampoWeb.Opcion);
    public bool Col4Bool => Es(3, TipoCampoWeb.Bool);
    public bool Col4Multi => Es(3, TipoCampoWeb.Multilinea);
    public bool HayCol2 => Hay(1);
    public bool HayCol3 => Hay(2);
    public bool HayCol4 => Hay(3);

    /// <summary>
    /// ElementAtOrDefault returns null for a missing column, so headers and options fall back to
    /// empty and the bindings never see null.
    /// </summary>
    public string Enc1 => Columnas.ElementAtOrDefault(0)?.Etiqueta ?? "";
    public string Enc2 => Columnas.ElementAtOrDefault(1)?.Etiqueta ?? "";
    public string Enc3 => Columnas.ElementAtOrDefault(2)?.Etiqueta ?? "";
    public string Enc4 => Columnas.ElementAtOrDefault(3)?.Etiqueta ?? "";
    public string[] Opciones1 => Columnas.ElementAtOrDefault(0)?.Opciones ?? Array.Empty<string>();
    public string[] Opciones2 => Columnas.ElementAtOrDefault(1)?.Opciones ?? Array.Empty<string>();
    public string[] Opciones3 => Columnas.ElementAtOrDefault(2)?.Opciones ?? Array.Empty<string>();
    public string[] Opciones4 => Columnas.ElementAtOrDefault(3)?.Opciones ?? Array.Empty<string>();

    /// <summary>Rellena las filas desde el JSON guardado (el de <see cref="Json"/>): una fila por
    /// objeto, cada celda con el valor de la clave de su columna. Un JSON vacío o dañado deja la
    /// lista vacía.</summary>
    public void Cargar(string? json)
    {
        Filas.Clear();
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return;
            foreach (var o in doc.RootElement.EnumerateArray())
            {
                if (o.ValueKind != JsonValueKind.Object) continue;
                var v = new string[4];
                for (int i = 0; i < Columnas.Length && i < 4; i++)
                    v[i] = o.TryGetProperty(Columnas[i].Clave, out var e) ? e.ValueKind switch
                    {
                        JsonValueKind.String => e.GetString() ?? "",
                        JsonValueKind.True => "1",
                        JsonValueKind.False => "0",
                        JsonValueKind.Null or JsonValueKind.Undefined => "",
                        _ => e.GetRawText(),
                    } : "";
                Filas.Add(new FilaLista { V1 = v[0] ?? "", V2 = v[1] ?? "", V3 = v[2] ?? "", V4 = v[3] ?? "" });
            }
        }
        catch (JsonException) { Filas.Clear(); }
    }

    /// <summary>Las filas, en JSON, omitiendo las que quedaron en blanco.</summary>
    public string Json()
    {
        var lista = new List<Dictionary<string, object?>>();
        foreach (var f in Filas)
        {
            // Rows always have four cells. Only the first Columnas.Length of them are used, so
            // anything in extra cells is never saved.
            var celdas = new[] { f.V1, f.V2, f.V3, f.V4 };
            // Solo cuentan las celdas que tienen columna.
            if (celdas.Take(Columnas.Length).All(string.IsNullOrWhiteSpace)) continue;
            var d = new Dictionary<string, object?>();
            for (int i = 0; i < Columnas.Length; i++)
            {
                var v = (celdas[i] ?? "").Trim();
                // Column keys become JSON property names. If two columns share a key, the later
                // column overwrites the earlier one in the same row.
                d[Columnas[i].Clave] = Columnas[i].Tipo == TipoCampoWeb.Bool
                    ? (v is "1" or "true") : v; // el sí/no sale «true», no «1»
            }
            lista.Add(d);
        }
        return JsonSerializer.Serialize(lista,
            new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>
    /// Lo que se manda al servidor: vacío si la lista queda igual al defecto
    /// o no tiene filas; si no, el JSON de las filas.
    /// </summary>
    public string ValorAGuardar()
    {
        var nuevo = Json();
        // The default is compared by structure, not by text. Spacing, property order and "1"
        // against 1 therefore do not count as a difference.
        if (Defecto.Length > 0)
        {
            try
            {
                using var a = JsonDocument.Parse(nuevo);
                using var b = JsonDocument.Parse(Defecto);
                if (JsonIgual(a.RootElement, b.RootElement))
                {
                    return ""; // igual al defecto: no se manda nada
                }
            }
            catch (JsonException)
            {
                // si el defecto no se puede leer, se manda lo que el formulario tiene
            }
        }
        // An empty list and a list equal to the default both send "", so the server cannot tell
        // them apart.
        return nuevo == "[]" ? "" : nuevo;
    }
    private static bool JsonIgual(JsonElement a, JsonElement b)
    {
        // When the kinds differ, the raw text is compared. The number 1 and the string "1" both
        // print as 1 and count as equal, but true and "1" do not.
        if (a.ValueKind != b.ValueKind)
        {
            return a.ToString() == b.ToString();
        }
        switch (a.ValueKind)
        {
            case JsonValueKind.Object:
                // ToDictionary throws if an object has a repeated property name, and that
                // exception is not a JsonException, so the catch above does not stop it.
                var da = a.EnumerateObject().ToDictionary(p => p.Name, p => p.Value);
                var db = b.EnumerateObject().ToDictionary(p => p.Name, p => p.Value);
                if (da.Count != db.Count)
                {
                    return false;
                }
                return da.All(kv => db.TryGetValue(kv.Key, out var x) && JsonIgual(kv.Value, x));
            case JsonValueKind.Array:
                if (a.GetArrayLength() != b.GetArrayLength())
                {
                    return false;
                }
                // Arrays are compared in order, so the same rows in a different order count as a
                // change and are sent.
                return a.EnumerateArray().Zip(b.EnumerateArray())
                        .All(p => JsonIgual(p.First, p.Second));
            default:
                return a.ToString() == b.ToString();
        }
    }
    /// <summary>El valor por defecto del campo, cuando lo tiene: si la lista queda
    /// igual a esto, no se manda nada.</summary>
    public string Defecto { get; set; } = "";

    /// <summary>El valor de la celda i de una fila leída del JSON, según la clave de su columna.</summary>
    private string Celda(int i, ref FilaJson fila)
    {
        // A missing column, a row that is not an object, or an absent key all give an empty cell,
        // the same as a blank one.
        if (i < Columnas.Length && fila.Elemento.ValueKind == JsonValueKind.Object
            && fila.Elemento.TryGetProperty(Columnas[i].Clave, out var p))
        {
            // Booleans come back as "1" or "0", matching what the B1 to B4 setters write. Numbers
            // keep their raw text, so 1 becomes "1" and is read as ticked.
            return p.ValueKind switch
            {
                JsonValueKind.String => p.GetString() ?? "",
                JsonValueKind.True => "1",
                JsonValueKind.False => "0",
                JsonValueKind.Null => "",
                _ => p.GetRawText(), // un valor anidado queda tal cual
            };
        }
        return "";
    }
    private struct FilaJson { public JsonElement Elemento; }
}
