using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace PrivoRix.ViewModels;

/// <summary>Un color del tema propio: su nombre, una ayuda práctica (cuándo se ve) y su valor en cada modo.</summary>
public partial class ColorTema : ObservableObject
{
    /// <summary>
    /// Clave, Etiqueta and Ayuda are copied once from the token; only the two mode values change
    /// afterwards.
    /// </summary>
    public ColorTema(TemasTienda.Token t) { Clave = t.Clave; Etiqueta = t.Etiqueta; Ayuda = t.Ayuda; }

    public string Clave { get; }
    public string Etiqueta { get; }
    public string Ayuda { get; }
    /// <summary>
    /// Lets the view hide the help line for tokens that come with an empty Ayuda.
    /// </summary>
    public bool HayAyuda => Ayuda.Length > 0;
    /// <summary>
    /// Set by the owning theme so any edit here recomputes its preview and warnings; stays null
    /// until assigned.
    /// </summary>
    public Action? AlCambiar { get; set; }

    [ObservableProperty] private string _claro = "";
    [ObservableProperty] private string _oscuro = "";

    /// <summary>
    /// Fires on every change, including the batch loads in Fijar, which is why the theme suppresses
    /// recalculation while loading.
    /// </summary>
    partial void OnClaroChanged(string value) => AlCambiar?.Invoke();
    partial void OnOscuroChanged(string value) => AlCambiar?.Invoke();
}

/// <summary>Las piezas principales del menú, ya calculadas, para dibujar la muestra grande del tema.</summary>
public partial class VistaTema
{
    public string Bg { get; }
    public string Bg2 { get; }
    public string Surf { get; }
    public string Surf2 { get; }
    public string Text { get; }
    public string Muted { get; }
    public string Dim { get; }
    public string Accent { get; }
    public string Accent2 { get; }
    public string OnAccent { get; }
    public string Nav { get; }
    public string NavText { get; }
    public string Cta { get; }
    public string CtaText { get; }
    public string CtaMuted { get; }
    public string Footer { get; }
    public string FooterText { get; }
    public string FooterMuted { get; }
    public string Linea { get; }

    /// <summary>Las piezas de un juego de colores ya completado (TemasTienda.Completar); lo que falta queda vacío.</summary>
    public VistaTema(Dictionary<string, string> c)
    {
        string V(string k) => c.TryGetValue(k, out var v) ? v : "";
        Bg = V("bg"); Bg2 = V("bg2"); Surf = V("surf"); Surf2 = V("surf2");
        Text = V("text"); Muted = V("muted"); Dim = V("dim");
        Accent = V("accent"); Accent2 = V("accent2"); OnAccent = V("onAccent");
        Nav = V("nav"); NavText = V("navText");
        Cta = V("cta"); CtaText = V("ctaText"); CtaMuted = V("ctaMuted");
        Footer = V("footer"); FooterText = V("footerText"); FooterMuted = V("footerMuted");
        Linea = V("line");
    }
}
