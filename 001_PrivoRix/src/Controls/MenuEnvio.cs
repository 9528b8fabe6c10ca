using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Services;
using PrivoRix.Services.EnvioDocumento;
using PrivoRix.ViewModels;

namespace PrivoRix.Controls;

/// <summary>Acciones frecuentes sobre un documento generado —venta, cotización, pedido, liquidación: ver, descargar, WhatsApp y correo— como un menú flotante que cuelga de su botón.</summary>
public sealed class OpcionesEnvio
{
    /// <summary>Ver el documento.</summary>
    public Func<Task>? Ver { get; init; }
    public string TextoVer { get; init; } = "Ver documento";

    public Func<Task>? Descargar { get; init; }

    /// <summary>Teléfonos guardados del tercero.</summary>
    public IReadOnlyList<string> Telefonos { get; init; } = Array.Empty<string>();

    /// <summary>Abre WhatsApp hacia el teléfono dado; sin teléfono, deja elegirlo.</summary>
    public Func<string?, Task>? WhatsApp { get; init; }

    /// <summary>Correo guardado del tercero.</summary>
    public string Email { get; init; } = "";

    /// <summary>Ofrece llamar al teléfono del tercero.</summary>
    public bool Llamar { get; init; }

    /// <summary>Prepara el correo en el programa que el usuario haya elegido.</summary>
    public Func<ServicioCorreo, Task>? Correo { get; init; }
}

public static class MenuEnvio
{
    /// <summary>Icono de la marca del programa, del de computador o del de la Web, según corresponda al renglón de que se trate.</summary>
    public static Control? Logo(ServicioCorreo s)
    {
        var (clave, color) = s switch
        {
            ServicioCorreo.Gmail => ("LogoGmail", Paleta.LogoGmail),
            ServicioCorreo.OutlookEscritorio or ServicioCorreo.OutlookWeb => ("LogoOutlook", Paleta.LogoOutlook),
            ServicioCorreo.Yahoo => ("LogoYahoo", Paleta.LogoYahoo),
            _ => (OperatingSystem.IsMacOS() ? "LogoApple" : "LogoComputador", Paleta.Telefono),
        };
        // Returns null when no application or resource exists or the resource is not a Geometry,
        // so callers must allow a row without a logo.
        return Application.Current?.TryGetResource(clave, null, out var g) == true && g is Geometry geom
            ? new PathIcon { Data = geom, Width = 15, Height = 15, Foreground = color }
            : null;
    }

    /// <summary>Abre el menú de WhatsApp cuando el tercero tiene más de un teléfono; si no, escribe directo al único.</summary>
    public static async Task MostrarWhatsApp(Control ancla, OpcionesEnvio o)
    {
        // Nullable WhatsApp is dereferenced with no check, so callers must set it before showing
        // this menu.
        if (o.Telefonos.Count <= 1)
        {
            // With zero phones the callback gets null, letting it ask for a number; with one phone
            // it goes straight there without showing a menu.
            await o.WhatsApp!(o.Telefonos.FirstOrDefault());
            return;
        }

        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var tel in o.Telefonos)
        {
            var item = new MenuItem { Header = tel };
            // Each handler captures its own tel from the foreach variable, so each item dials its
            // own number.
            item.Click += async (_, _) =>
            {
                // The exception is caught and logged here because an async void click handler
                // would otherwise let it escape onto the UI thread.
                try { await o.WhatsApp!(tel); }
                catch (Exception e) { Bitacora.Escribir("MenuEnvio.WhatsApp: " + tel, e); }
            };
            menu.Items.Add(item);
        }
        menu.ShowAt(ancla);
    }
}
