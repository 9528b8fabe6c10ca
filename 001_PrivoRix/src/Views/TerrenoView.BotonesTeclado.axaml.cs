/*
 * Routes button clicks and Enter key presses from anywhere inside the view to the TerrenoViewModel
 * set as DataContext. Each button holds its row object in Tag and a style class naming the action,
 * and together they pick which view-model method runs. An event is marked handled only when it
 * triggered an action, so other events keep bubbling.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

public partial class TerrenoView : UserControl
{
    public TerrenoView()
    {
        InitializeComponent();

        // A single bubbling handler covers every descendant button, and clicks that are already
        // handled are skipped.
        AddHandler(Button.ClickEvent, Botones, RoutingStrategies.Bubble, false);
        AddHandler(KeyDownEvent, Teclado, RoutingStrategies.Bubble, false);
    }

    private void Botones(object? _, RoutedEventArgs e)
    {
        if (e.Source is not Visual src || DataContext is not TerrenoViewModel v)
            return;
        // The nearest Button at or above the click source supplies the Tag and the classes.
        var boton = src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
        // A null button, another Tag type or an unmatched class reaches default, so the click
        // stays unhandled.
        switch (boton?.Tag)
        {
            case MarcacionRow m when boton.Classes.Contains("ma-foto"): v.VerFotoMarcacion(m); break;
            case MarcacionRow m when boton.Classes.Contains("ma-quitar"): v.PedirQuitarMarcacion(m); break;
            case CasilleroRow c when boton.Classes.Contains("ca-marcar"): v.MarcarTerminado(c); break;
            case CasilleroRow c when boton.Classes.Contains("ca-visar"): v.Visar(c, true); break;
            case CasilleroRow c when boton.Classes.Contains("ca-desvisar"): v.Visar(c, false); break;
            case CasilleroRow c when boton.Classes.Contains("ca-foto"): v.VerFotoAvance(c); break;
            case CasilleroRow c when boton.Classes.Contains("ca-deshacer"): v.PedirDeshacer(c); break;
            case InconvenienteRow c when boton.Classes.Contains("in-resolver"): v.Resolver(c); break;
            case InconvenienteRow c when boton.Classes.Contains("in-reabrir"): v.Reabrir(c); break;
            case InconvenienteRow c when boton.Classes.Contains("in-foto"): v.VerFotoInconveniente(c); break;
            default: return;
        }
        e.Handled = true;
    }

    private void Teclado(object? _, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter is consumed only when the view model reports it closed something; otherwise it
        // keeps bubbling.
        if (DataContext is TerrenoViewModel v && v.CerrarLoDeArriba())
            e.Handled = true;
    }
}
