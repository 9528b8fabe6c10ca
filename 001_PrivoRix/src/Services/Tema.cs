using Avalonia;
using Avalonia.Platform;
using Avalonia.Styling;

namespace PrivoRix.Services;

/// <summary>
/// Tema visual de Gescom. Tres modos:
///   Automático — sigue el claro/oscuro del SISTEMA OPERATIVO.
///   Claro      — siempre claro.
///   Oscuro     — siempre oscuro.
/// El modo se guarda en Prefs (tema_modo) y el tema se aplica con RequestedThemeVariant.
/// </summary>
public static class Tema
{
    /// <summary>
    /// Key shared by the read in Actual and the write in Aplicar.
    /// </summary>
    public const string Pref = "tema_modo";

    public enum Modo
    {
        /// <summary>Sigue el tema claro/oscuro del escritorio.</summary>
        Automatico,
        /// <summary>Siempre claro, ignorando el del sistema.</summary>
        Claro,
        /// <summary>Siempre oscuro, ignorando el del sistema.</summary>
        Oscuro,
    }

    /// <summary>
    /// Modo EFECTIVO según lo guardado. Si el guardado es "automático" (o no hay nada guardado),
    /// se traduce al claro/oscuro que use el escritorio en este momento.
    /// </summary>
    public static Modo Actual
    {
        // Never yields Automatico: auto is resolved to the desktop's current light or dark, so a
        // toggle always starts from the theme actually shown.
        get
        {
            try
            {
                return Prefs.GetTexto(Pref, "auto") switch
                {
                    "claro"  => Modo.Claro,
                    "oscuro" => Modo.Oscuro,
                    _        => DelSistema(),      // "auto", vacío o desconocido → sigue al SO
                };
            }
            catch { return DelSistema(); }          // si Prefs falla, sigue al SO
        }
    }

    /// <summary>Tema actual del escritorio: ¿claro u oscuro? Si no se sabe, se asume claro.</summary>
    public static Modo DelSistema()
    {
        try
        {
            var tv = Avalonia.Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant;
            // A missing application or missing platform settings leaves tv null, which falls to
            // Claro like any non-dark value.
            return tv == PlatformThemeVariant.Dark ? Modo.Oscuro : Modo.Claro;
        }
        catch { return Modo.Claro; }
    }

    /// <summary>Siguiente modo al pulsar el botón de tema: el OPUESTO al que se está viendo.</summary>
    public static Modo Siguiente(Modo m) => m == Modo.Oscuro ? Modo.Claro : Modo.Oscuro;

    /// <summary>
    /// Default lets Avalonia follow the platform variant, so auto keeps tracking later desktop
    /// changes rather than freezing today's value.
    /// </summary>
    public static ThemeVariant Variante(Modo m) => m switch
    {
        Modo.Claro  => ThemeVariant.Light,
        Modo.Oscuro => ThemeVariant.Dark,
        _           => ThemeVariant.Default,        // automático: sigue la variante del SO
    };

    public static string Nombre(Modo m) => m switch
    {
        Modo.Claro => "Claro",
        Modo.Oscuro => "Oscuro",
        _ => "Automático",
    };

    /// <summary>Aplica el tema al instante y lo guarda (salvo que se indique lo contrario).</summary>
    public static void Aplicar(Modo m, bool guardar = true)
    {
        if (guardar)
        {
            try
            {
                // These texts must match those matched in Actual; any other stored text is read
                // back as auto.
                var txt = m == Modo.Claro ? "claro" : m == Modo.Oscuro ? "oscuro" : "auto";
                Prefs.SetTexto(Pref, txt);
            }
            catch (System.Exception ex) { Bitacora.Escribir("Tema.Aplicar", ex); }
        }

        // Application.Current puede ser null: protegido.
        var app = Avalonia.Application.Current;
        // Without an application the choice is still saved but not shown until Aplicar runs again.
        if (app != null) app.RequestedThemeVariant = Variante(m);
    }
}
