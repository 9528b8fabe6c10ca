using System;
using Avalonia.Media;
using PrivoRix.Services;
using PrivoRix.Views;
using static PrivoRix.Services.TerrenoService;

namespace PrivoRix.ViewModels;

/// <summary>Una partida de la obra, lista para pintar.</summary>
public class PartidaEjecutadaRow
{
    public PartidaEjecutada P { get; init; } = null!;

    public bool PuedeEditar { get; init; }

    public string Protocolo => P.Protocolo;
    /// <summary>La partida cuelga de un asiento más grande (una estructura, un edificio):
    /// sólo ahí tiene sentido pronunciar su nombre — «Muro» no dice nada, «Muro · Sótano-2»
    /// sí.</summary>
    public string Partida => P.Grupo.Length > 0
        && !P.Nombre.StartsWith(P.Grupo, StringComparison.OrdinalIgnoreCase)
        ? $"{P.Nombre}  ·  {P.Grupo}" : P.Nombre;

    public bool Propia => P.Propia;
    public string Como => P.ComoSeRegistra;
    public string EjecutadoTxt => $"{P.Hechos} de {P.Total}";
    public double Pct => P.Pct;
    public string PctTxt => P.Pct.ToString("0", InvComun.Cl) + " %";

    public int Hechos => P.Hechos;
    public int Falta => P.Falta;
    /// <summary>
    /// Zero shows a dash instead of "0", so empty cells stand out; EnPeriodo does the same and
    /// prefixes "+", e.g. 3 becomes "+3".
    /// </summary>
    public string FaltaTxt => P.Falta == 0 ? "—" : P.Falta.ToString();
    public int EnPeriodo => P.EnPeriodo;
    public string EnPeriodoTxt => P.EnPeriodo == 0 ? "—" : "+" + P.EnPeriodo;
    /// <summary>
    /// Without a date the author is dropped too; with one, an empty author adds no separator.
    /// </summary>
    public string Ultimo => P.Ultima is DateTime d
        ? d.ToString("dd-MM-yyyy") + (P.UltimoQuien.Length > 0 ? " · " + P.UltimoQuien : "")
        : "Sin registros";

    /// <summary>
    /// Terminada is checked before Empezada, so a finished item always shows TERMINADA even though
    /// it also counts as started.
    /// </summary>
    public string Estado => P.Terminada ? "TERMINADA" : P.Empezada ? "EN CURSO" : "PENDIENTE";
    public IBrush EstadoFg =>
        P.Terminada ? Paleta.Verde : P.Empezada ? Paleta.Azul : Paleta.Gris;
    public IBrush EstadoBg =>
        P.Terminada ? Paleta.FondoVerde : P.Empezada ? Paleta.FondoAzul : Paleta.FondoGris;
    /// <summary>Lo que se registró frente a la obra se distingue.</summary>
    public static IBrush FondoPropia => Paleta.FondoAmbar;

    public IBrush Barra => P.Terminada ? Paleta.Verde : Paleta.Azul;

    /// <summary>
    /// Removal needs all three: the row is editable, the item is its own (Propia), and no units are
    /// done yet; any recorded unit blocks it.
    /// </summary>
    public bool PuedeQuitar => PuedeEditar && P.Propia && P.Hechos == 0;
}
