using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Lo que la vista usa y ninguna pieza trae: el constructor, el enganche del editor y el cursor.</summary>
public partial class UbicacionesClienteView : UserControl
{
    public UbicacionesClienteView()
    {
        InitializeComponent();
        Mapa.ClicEnMapa += AlClicEnMapa;
        Mapa.PinMovido += AlSoltarPin;
        Mapa.VistaCambiada += ReubicarTarjeta;
        Mapa.SizeChanged += AlCambiarTamanoAjuste;
        Tarjeta.SizeChanged += AlCambiarTamanoTarjeta;
        // Zoom: el botón lo dice su clase ("zoom-mas"/"zoom-menos").
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v || Editor is not { } ed) return;
            var b = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (b == null) return;
            if (b.Classes.Contains("zoom-mas")) ed.Zoom = System.Math.Min(ed.Zoom + 1, 19);
            else if (b.Classes.Contains("zoom-menos")) ed.Zoom = System.Math.Max(ed.Zoom - 1, MapaTeselas.ZoomMinimo);
            else return;
            e.Handled = true;
        });
        DataContextChanged += (_, _) => EngancharEditor();
    }

    /// <summary>Suelta los avisos del editor anterior y se engancha al nuevo.</summary>
    void EngancharEditor()
    {
        if (_editor != null)
        {
            _editor.PropertyChanged -= AlCambiarEditor;
            _editor.Pines.CollectionChanged -= AlCambiarPines;
        }
        _editor = Editor;
        if (_editor != null)
        {
            _editor.PropertyChanged += AlCambiarEditor;
            _editor.Pines.CollectionChanged += AlCambiarPines;
        }
        AplicarCursor();
        ReubicarTarjeta();
    }

    /// <summary>Mientras se agrega un pin, el mapa muestra la cruz.</summary>
    void AplicarCursor()
        => Mapa.Cursor = Editor?.AgregandoPin == true ? new Cursor(StandardCursorType.Cross) : Cursor.Default;
}
