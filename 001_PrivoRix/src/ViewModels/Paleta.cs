using Avalonia.Media;

namespace PrivoRix.ViewModels;

/// <summary>
/// Paleta de colores del programa. CUALQUIER color del software se define
/// SOLO aquí; nadie escribe un hex suelto.
///
/// La paleta es semafórica y va así a propósito (es trabajo industrial):
///  - Verde = todo bien
///  - Rojo = error, no se puede continuar
///  - Ámbar = advertencia / acción necesaria
///  - Azul = información neutra / navegación
///  - Gris = deshabilitado o sin calificar
///
/// Regla de oro: el color solo no comunica. Cada verde/rojo/ámbar va
/// acompañado de un ícono o una palabra (Ok/Error/Parcial), para
/// personas daltónicas y para quien ve la pantalla de reojo.
/// </summary>
public static class Paleta
{
    /// <summary>
    /// The Hex constants are the light-theme values AplicarTema restores; only Verde, Rojo and Azul
    /// are read back there, Ambar and Gris are not.
    /// </summary>
    public const string HexVerde = "#107C10";
    public const string HexRojo  = "#D13438";
    public const string HexAmbar = "#B25E00";
    public const string HexAzul  = "#0078D4";
    public const string HexGris  = "#8A8A8A";

    // Brushes PUROS (el .Color se puede reasignar según el tema).
    public static readonly SolidColorBrush Verde = new(Color.Parse("#107C10"));
    public static readonly SolidColorBrush Rojo  = new(Color.Parse("#D13438"));
    /// <summary>
    /// Light Ambar starts as #A35600, darker than HexAmbar, and AplicarTema restores that same
    /// value; change both places together.
    /// </summary>
    public static readonly SolidColorBrush Ambar = new(Color.Parse("#A35600"));
    public static readonly SolidColorBrush Azul  = new(Color.Parse("#0067B8"));
    public static readonly IBrush Gris = new SolidColorBrush(Color.Parse("#8A8A8A"));

    /// <summary>
    /// Texto is near-black with alpha E4 in light theme; AplicarTema swaps it to opaque white in
    /// dark theme.
    /// </summary>
    public static readonly SolidColorBrush Texto = new(Color.Parse("#E4000000"));
    /// <summary>
    /// Relleno and Fondo brushes are not touched by AplicarTema, so they keep one colour across
    /// both themes.
    /// </summary>
    public static readonly IBrush RellenoVerde = new SolidColorBrush(Color.Parse("#107C10"));
    public static readonly IBrush RellenoRojo  = new SolidColorBrush(Color.Parse("#D13438"));
    public static readonly IBrush RellenoAmbar = new SolidColorBrush(Color.Parse("#B25E00"));

    // Colores de contacto (alineados con los logos oficiales): el ícono y
    // el logo de arriba comparten el mismo tono.
    public static readonly SolidColorBrush Telefono = new(Color.Parse("#E4000000"));
    public static readonly SolidColorBrush WhatsApp = new(Color.Parse("#14A84B"));
    public static readonly SolidColorBrush Correo   = new(Color.Parse("#1A8FD8"));
    public static readonly SolidColorBrush LogoGmail   = new(Color.Parse("#EA4335"));
    public static readonly SolidColorBrush LogoOutlook = new(Color.Parse("#0078D4"));
    public static readonly SolidColorBrush LogoYahoo   = new(Color.Parse("#6001D2"));

    // Rellenos suaves para barras, banners y fondos de tarjetas.
    public static readonly IBrush FondoVerde = new SolidColorBrush(Color.Parse("#22107C10"));
    public static readonly IBrush FondoRojo  = new SolidColorBrush(Color.Parse("#22D13438"));
    public static readonly IBrush FondoAmbar = new SolidColorBrush(Color.Parse("#26C77700"));
    public static readonly IBrush FondoGris  = new SolidColorBrush(Color.Parse("#1A8A8A8A"));
    public static readonly IBrush FondoAzul  = new SolidColorBrush(Color.Parse("#220078D4"));

    /// Cambia la paleta entera según el tema (clara/oscura).
    /// Los brushes se reasignan en vez de reemplazarse, para que las vistas ya
    /// pintadas por referencia estática sigan viéndose correctas.
    public static void AplicarTema(bool oscuro)
    {
        // Each light value must match its field initializer, or switching dark then back to light
        // would leave a different colour than startup.
        Texto.Color = Avalonia.Media.Color.Parse(oscuro ? "#FFFFFF" : "#E4000000");
        Verde.Color = Avalonia.Media.Color.Parse(oscuro ? "#6CCB5F" : Paleta.HexVerde);
        Rojo.Color  = Avalonia.Media.Color.Parse(oscuro ? "#F2686B" : Paleta.HexRojo);
        Ambar.Color = Avalonia.Media.Color.Parse(oscuro ? "#E0A24A" : "#A35600");
        Azul.Color  = Avalonia.Media.Color.Parse(oscuro ? "#4CA0E0" : "#0067B8");
        // Telefono follows Texto exactly in both themes, so the phone icon reads as body text.
        Telefono.Color = Avalonia.Media.Color.Parse(oscuro ? "#FFFFFF" : "#E4000000");
        WhatsApp.Color = Avalonia.Media.Color.Parse(oscuro ? "#3DDC84" : "#14A84B");
        Correo.Color   = Avalonia.Media.Color.Parse(oscuro ? "#5CBDF5" : "#1A8FD8");
        LogoGmail.Color   = Avalonia.Media.Color.Parse(oscuro ? "#FF6B5E" : "#EA4335");
        LogoOutlook.Color = Avalonia.Media.Color.Parse(oscuro ? "#4CA0E0" : Paleta.HexAzul);
        LogoYahoo.Color   = Avalonia.Media.Color.Parse(oscuro ? "#B07CFF" : "#6001D2");
    }
}
