using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.Adjuntos;
using PrivoRix.Views;
using System;
using static PrivoRix.Services.TerrenoService;

namespace PrivoRix.ViewModels;

/// <summary>
/// Producción y Costos de Terreno: productividad de MO, Costos+Eficiencia (C4T) y Rendición de Horas.
/// </summary>
public partial class GestionTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Series take colours by index into this fixed list of eight; a chart with more series has to
    /// wrap around or reuse colours, since nothing here extends the list.
    /// </summary>
    private static readonly string[] ColoresSeries = { "#0078D4", "#107C10", "#B25E00", "#8764B8", "#D13438", "#038387", "#C239B3", "#6B6B6B" };

    /// <summary>Envía un correo (adjunto opcional). La app inyecta el SMTP configurado (builder).</summary>
    public static Func<string, string, string, string, string>? EnviarCorreo { get; set; } =
        (para, asunto, cuerpo, adjunto) => EnvioDocumento.Correo(EnvioDocumento.ServicioCorreo.Sistema, para, asunto, cuerpo, adjunto);
}

/// <summary>Envoltura que devuelve el análisis de un <see cref="AnalisisPlanoRow"/> solo si lo tiene.</summary>
internal static class AnalisisPlanoRowExt
{
    /// <summary>
    /// Returns an empty string rather than the stored text when ConAnalisis is false, so callers
    /// never see an analysis the row does not claim to have.
    /// </summary>
    public static string M_Analisis(this AnalisisPlanoRow r) => r.ConAnalisis ? r.Analisis : "";
}
