/*
 * Helpers for ProductosViewModel: a fixed set of Spanish minor words, and a lookup that returns
 * the per-supplier accumulation tuple keyed by supplier id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using Microsoft.Data.Sqlite;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.PrototipoCompras;

namespace PrivoRix.ViewModels;

public partial class ProductosViewModel : ViewModelBase
{
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so only lowercase words match.
    /// </summary>
    private static readonly HashSet<string> PalabrasMenores = new(StringComparer.Ordinal)
    { "de", "del", "la", "las", "los", "para", "a", "al", "y", "o", "u", "en", "con", "sin", "por", "sobre", "entre", "hacia", "hasta" };

    private static (string Nombre, List<string> ProdIds, List<NombreDeProveedor> Nombres, double MejorCosto, string MejorSku, int MejorCat) EntradaDeProveedor(
        string rut, string nombre,
        Dictionary<string, (string Nombre, List<string> ProdIds, List<NombreDeProveedor> Nombres, double MejorCosto, string MejorSku, int MejorCat)> porRut)
    {
        // A missing supplier gets a fresh empty entry that is not stored in porRut. The tuple is a
        // value type, so the caller must write the result back for any change to persist.
        if (!porRut.TryGetValue(rut, out var x))
            x = (nombre, new List<string>(), new List<NombreDeProveedor>(), 0, "", 0);
        // An existing entry with an empty name takes the name passed in, but a known name is never
        // overwritten.
        if (x.Nombre.Length == 0 && nombre.Length > 0)
            x.Nombre = nombre;
        return x;
    }
}
