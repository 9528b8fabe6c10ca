/*
 * Loads the active, non-deleted clients that have a name from the database into an in-memory list
 * with search keys worked out in advance, then ranks them against typed text for an autocomplete
 * box. Sugerir matches each client either by RUT key or by name tokens, sorts by score, and may
 * add a final "create new" row; Poblar runs it on a worker thread. Choosing a row with Elegir
 * either raises AlCrear with the typed text or sets Elegido and raises AlElegir. Text written
 * through Escribir is not treated as a user edit, so it does not clear the choice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.ViewModels;

public sealed record CilSugerencia(long Id, string Nombre, string Rut, bool DeRama, bool EsCrear, string Detalle)
{
    public bool EsCliente => !EsCrear;
    public bool TieneDetalle => Detalle.Length > 0;
    /// <summary>
    /// A create row shows as empty text wherever a suggestion is turned into a string.
    /// </summary>
    public override string ToString() => EsCrear ? "" : Nombre;
}

public partial class CilBuscaCliente : ObservableObject
{
    /// <summary>
    /// With _soloRama, Cargar keeps only clients whose ramas list has the entry "cilindros"; with
    /// _ramaPrimero those clients get 1000 extra points in Sugerir, so they rank above all others.
    /// </summary>
    private readonly bool _soloRama;
    private readonly bool _ramaPrimero;

    public CilBuscaCliente(bool permiteTodos, bool puedeCrear, bool soloRama = false, bool ramaPrimero = false)
    {
        PermiteTodos = permiteTodos;
        PuedeCrear = puedeCrear;
        _soloRama = soloRama;
        _ramaPrimero = ramaPrimero;
        // The constructor queries the database synchronously.
        Cargar();
    }

    public bool PermiteTodos { get; }
    public bool PuedeCrear { get; }
    public string Marcador => PermiteTodos
        ? "Todos los clientes · busca por nombre o RUT"
        : "Busca el cliente por nombre o RUT";

    public ComboItem? Elegido { get; private set; }
    public Action<ComboItem?>? AlElegir { get; set; }
    public Action<string>? AlCrear { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HayTexto))] private string _texto = "";
    public bool HayTexto => Texto.Length > 0;
    private bool _fijando;

    partial void OnTextoChanged(string value)
    {
        // The choice is cleared only when the user leaves the box blank or whitespace; typing
        // other text keeps the previous Elegido.
        if (_fijando || value.Trim().Length > 0 || Elegido is null) return;
        Elegido = null;
        AlElegir?.Invoke(null);
    }

    // quita tildes y baja a minúsculas, para buscar sin fijarse en acentos
    public static string Normalizar(string? s)
    {
        var sb = new StringBuilder();
        // FormD splits "é" into "e" plus a combining mark, and the mark is dropped, so "José"
        // becomes "jose".
        foreach (var ch in (s ?? "").Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString();
    }
    /// <summary>
    /// For example, "12.345.678-k" becomes "12345678K".
    /// </summary>
    public static string ClaveRut(string? s)
        => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant(); // sin puntos ni guión, en mayúsculas

    /// <summary>
    /// "12.345-k" counts as a RUT; "Gas 12" does not, because of the letters.
    /// </summary>
    private static bool PareceRut(string t) => t.Any(char.IsDigit) && t.All(c => char.IsDigit(c) || c is ' ' or '-' or '.' or 'K' or 'k');

    private sealed record Ficha(long Id, string Nombre, string Rut, bool DeRama, string NombreNorm, string RutClave, string[] Palabras);
    private List<Ficha> _fichas = new();

    public void Cargar()
    {
        using var cn = Db.Open();
        var filas = Db.Query(cn, "SELECT id, razon_social, rut, ramas FROM clientes WHERE borrado = 0 AND IFNULL(razon_social,'') <> '' AND estado <> 'Inactivo'");
        _fichas = filas.Select(r =>
        {
            var razon = (Convert.ToString(r["razon_social"]) ?? "").Trim();
            var rut = (Convert.ToString(r["rut"]) ?? "").Trim();
            // DeRama needs an entry equal to "cilindros" after trimming, with case taken into
            // account.
            var ramas = (Convert.ToString(r["ramas"]) ?? "").Split(',', StringSplitOptions.TrimEntries);
            var norm = Normalizar(razon);
            return new Ficha(Convert.ToInt64(r["id"]), razon, rut, ramas.Contains("cilindros"), norm, ClaveRut(rut),
                             norm.Split(new[] { ' ', '.', ',', '-' }, StringSplitOptions.RemoveEmptyEntries));
        }).Where(f => !_soloRama || f.DeRama).ToList();
    }

    public List<CilSugerencia> Sugerir(string texto, int tope = 8)
    {
        var t = (texto ?? "").Trim();
        var lista = new List<CilSugerencia>();
        if (t.Length == 0) return lista;
        var esRut = PareceRut(t);
        var rutQ = ClaveRut(t);
        var tokens = Normalizar(t).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        var hits = new List<(Ficha f, int puntaje)>();
        foreach (var f in _fichas)
        {
            int p;
            if (esRut)
            {
                // Query "12345" against key "12345678K" is a prefix match and scores 60.
                if (rutQ.Length == 0 || !f.RutClave.Contains(rutQ)) continue;
                p = f.RutClave == rutQ ? 100 : f.RutClave.StartsWith(rutQ, StringComparison.Ordinal) ? 60 : 30;
            }
            else
            {
                p = 0;
                bool todos = true;
                foreach (var tok in tokens)
                {
                    // Every token must hit: a word prefix scores 20, a substring of the name 8,
                    // and a token with digits found in the RUT 8; one miss drops the client. For
                    // "gas sur" against "gases del sur", both tokens are prefixes, which gives 40.
                    if (f.Palabras.Any(x => x.StartsWith(tok, StringComparison.Ordinal))) p += 20;
                    else if (f.NombreNorm.Contains(tok)) p += 8;
                    else if (tok.Any(char.IsDigit) && f.RutClave.Contains(ClaveRut(tok))) p += 8;
                    else { todos = false; break; }
                }
                if (!todos) continue;
                // An exact name match gets both bonuses, 100 in total on top of the token points.
                if (f.NombreNorm.StartsWith(Normalizar(t), StringComparison.Ordinal)) p += 40;
                if (f.NombreNorm == Normalizar(t)) p += 60;
            }
            if (_ramaPrimero && f.DeRama) p += 1000;
            hits.Add((f, p));
        }
        // Equal scores fall back to the ordinal order of the normalized name. tope limits client
        // rows only, so with the create row a list can hold tope + 1 entries.
        foreach (var x in hits.OrderByDescending(x => x.puntaje).ThenBy(x => x.f.NombreNorm, StringComparer.Ordinal).Take(tope))
        {
            var f = x.f;
            lista.Add(new CilSugerencia(f.Id, f.Nombre, f.Rut, f.DeRama, false,
                              string.Join(" · ", new[] { f.Rut, _ramaPrimero && !f.DeRama ? "cliente de Gescom" : "" }.Where(z => z.Length > 0))));
        }
        // Sin la opción de crear solo se podría elegir un cliente que ya existe.
        bool existe = esRut ? _fichas.Any(f => f.RutClave == rutQ) : _fichas.Any(f => f.NombreNorm == Normalizar(t));
        // existe checks every loaded client, not just the rows shown, so an exact match further
        // down still hides the create row.
        if (PuedeCrear && !existe && t.Length >= 2)
            lista.Add(new CilSugerencia(0, t, "", false, true, esRut ? "Agregar un cliente nuevo con este RUT" : "Agregar como cliente nuevo"));
        return lista;
    }

    /// <summary>
    /// The token only stops the task from starting; Sugerir itself never checks it.
    /// </summary>
    public System.Threading.Tasks.Task<IEnumerable<object>> Poblar(string? texto, System.Threading.CancellationToken ct)
        => System.Threading.Tasks.Task.Run(() => (IEnumerable<object>)Sugerir(texto ?? "").Cast<object>().ToList(), ct);

    /// <summary>
    /// Elige la sugerencia: pide crear un cliente nuevo o fija el cliente elegido y avisa por AlElegir.
    /// </summary>
    public void Elegir(CilSugerencia s)
    {
        if (s.EsCrear)
        {
            var nombre = s.Nombre;
            Restaurar();
            AlCrear?.Invoke(nombre);
            return;
        }
        // The " · RUT" suffix is split off again by Fijar and Restaurar to get back the bare name.
        Elegido = new ComboItem(s.Id, s.Rut.Length > 0 ? s.Nombre + " · " + s.Rut : s.Nombre);
        Escribir(s.Nombre);
        AlElegir?.Invoke(Elegido);
    }

    /// <summary>Fija el cliente desde fuera (la edición de una venta) sin avisar por AlElegir.</summary>
    public void Fijar(ComboItem? c)
    {
        // An id of zero or below counts as no client.
        Elegido = c is null || c.Id <= 0 ? null : c;
        Escribir(Elegido is null ? "" : Elegido.Nombre.Split(" · ")[0]);
    }

    /// <summary>Deja el texto con el cliente elegido, al pedir crear un cliente.</summary>
    public void Restaurar() => Escribir(Elegido is null ? "" : Elegido.Nombre.Split(" · ")[0]);

    private void Escribir(string t)
    {
        _fijando = true;
        Texto = t;
        _fijando = false;
    }

    /// <summary>
    /// This assigns Texto directly rather than through Escribir, so OnTextoChanged clears Elegido
    /// and calls AlElegir with null.
    /// </summary>
    [RelayCommand]
    private void Limpiar() => Texto = "";
}
