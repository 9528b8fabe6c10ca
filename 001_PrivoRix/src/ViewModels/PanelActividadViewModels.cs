using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una persona del día con casillita: sólo a los marcados se les avisa que se empieza.
/// El rol (contrato/reemplazo) acompaña al nombre cuando existe.
/// </summary>
public partial class PersonaDia : ObservableObject
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    public string Rol { get; init; } = "";
    /// <summary>
    /// Empty string means no role; the view shows the role beside the name only when this is true.
    /// </summary>
    public bool TieneRol => Rol.Length > 0;
    /// <summary>
    /// A person is only told the activity starts if checked, so nobody is notified until someone
    /// ticks them.
    /// </summary>
    [ObservableProperty] private bool _marcado;   // empieza DESMARCADO
    [ObservableProperty] private bool _visible = true;
}

/// <summary>
/// Una línea del panel de partidas ligadas: su nombre, su avance y su color.
/// La partida de ESTA actividad viene en negrita y con fondo de énfasis.
/// </summary>
public class PartidaPanel
{
    public string Nombre { get; init; } = "";
    public string Grupo { get; init; } = "";
    public string Detalle { get; init; } = "";
    public double Pct { get; init; }
    public bool EsDeEstaActividad { get; init; }

    /// <summary>
    /// Any percent at or above 100 counts as finished, including overshoot such as 120.
    /// </summary>
    public bool Terminada => Pct >= 100;
    public IBrush ColorAvance => RecordatoriosViewModel.ColorAvance(Pct);
    /// <summary>
    /// Rounds before formatting, so 99.6 shows "100 %" while Terminada is still false.
    /// </summary>
    public string PctTxt => $"{Math.Round(Pct):0} %";
    public FontWeight Peso => EsDeEstaActividad ? FontWeight.Bold : FontWeight.Normal;
    public IBrush Fondo => EsDeEstaActividad ? Paleta.FondoAzul : Brushes.Transparent;
}
