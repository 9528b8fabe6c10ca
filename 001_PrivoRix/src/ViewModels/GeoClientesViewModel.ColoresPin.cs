/*
 * Static helpers for the client map view model. They include a case-insensitive table from pin
 * colour names to hex colours, so "Red" and "red" both map to "#d9534f", with grey/gray and
 * violet/purple as synonyms.
 */
using System;
using System.Collections.Generic;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Mapa de los clientes geocodificados.
/// </summary>
public partial class GeoClientesViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>Colores conocidos del pin → hex.</summary>
    private static readonly Dictionary<string, string> NombreAHex =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = "#d9534f", ["blue"] = "#1e90ff", ["green"] = "#28a745",
            ["yellow"] = "#ffc107", ["orange"] = "#fd7e14", ["grey"] = "#6c757d",
            ["gray"] = "#6c757d", ["black"] = "#343a40", ["violet"] = "#a020f0",
            ["purple"] = "#a020f0",
        };

    /// <summary>
    /// This is static, so one instance is shared by every GeoClientesViewModel.
    /// </summary>
    private static readonly LimiteBusquedas Limite = new();

    /// <summary>Valor de la propiedad <paramref name="clave"/> como texto;
    /// "" si no existe.</summary>
    private static string LeerTexto(string clave, System.Text.Json.JsonElement elemento)
    {
        // A missing property yields "". A non-string value returns its text, so a number 42 gives
        // "42". TryGetProperty throws if elemento is not a JSON object.
        return !elemento.TryGetProperty(clave, out var v)
            ? ""
            : v.ValueKind != System.Text.Json.JsonValueKind.String
                ? v.ToString()
                : v.GetString() ?? "";
    }
}
