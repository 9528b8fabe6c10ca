using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using PrivoRix.Controls;

namespace PrivoRix.Views;

public partial class PersonalTerrenoView : UserControl
{
    // constructor: el de PersonalTerrenoView.Eventos.axaml.cs (con los botones de cada fila)

    // Los botones +/- del zoom se reconocen por sus classes.
    private void zoom_ClickTemporal(object sender, RoutedEventArgs e)
    {
        if (e.Source is not Visual origen) return;
        // The source may be content inside the button, so take the nearest Button among it and its
        // ancestors.
        var boton = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
        if (boton is null) return;
        // A button with neither class does nothing; one with both zooms in.
        if (boton.Classes.Contains("zoom-mas"))        mapa.CambiarZoom(1);
        else if (boton.Classes.Contains("zoom-menos")) mapa.CambiarZoom(-1);
    }
}
