using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using Avalonia.Media;
using PrivoRix.Views;
namespace PrivoRix.ViewModels;

/// <summary>Una fila del plan de líneas de un producto mixto.</summary>
public class ElementoBalRow
{
    public BalanceoService.Elemento E { get; init; } = null!;
    public BalanceoService.Puesto P { get; init; } = null!;
    public bool EsPrimero { get; init; }
    public bool EsUltimo { get; init; }
    public double Takt { get; init; }

    public string Puesto => P.Nombre;
    public string Etapa => E.Etapa;
    public string Elemento => E.Nombre;
    public string Maquina => E.Centro.Length > 0 ? E.Centro : "—";
    public string Tiempo => BalanceoService.Min(E.Minutos);
    /// <summary>Un tiempo mayor que tu ritmo frena toda la línea: se pinta rojo.</summary>
    public IBrush TiempoFg => Takt > 0 && E.Minutos > Takt + 1e-9 ? Paleta.Rojo : Paleta.Texto;
    public IBrush Color
    {
        get
        {
            var c = E.Color;
            // An empty or unparseable colour text falls back to SteelBlue instead of failing. A
            // new brush is created on every read.
            return new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
                Avalonia.Media.Color.TryParse(c, out var col) ? col : Avalonia.Media.Colors.SteelBlue);
        }
    }
}

/// <summary>Una fila del detalle de un puesto (PRO o mixto).</summary>
public class PuestoBalRow
{
    public BalanceoService.Puesto P { get; init; } = null!;
    public double Takt { get; init; }

    public string Puesto => P.Nombre;
    public string Etapas => string.Join(", ", P.Etapas);
    public string Elementos => P.Elementos.Count.ToString();
    public string Tiempo => BalanceoService.Min(P.Minutos);
    /// <summary>
    /// Load as a whole percentage of the takt, e.g. 4.5 min against a takt of 5 gives "90 %";
    /// without a takt it shows "—".
    /// </summary>
    public string Carga => Takt > 0 ? (P.Minutos / Takt * 100).ToString("0", InvComun.Cl) + " %" : "—";
    /// <summary>
    /// Thresholds: over the takt is red, 85 % to 100 % is green, under 85 % is amber, and gray when
    /// there is no takt.
    /// </summary>
    public IBrush CargaFg => Takt <= 0 ? Paleta.Gris
        : (P.Minutos > Takt + 1e-9 ? Paleta.Rojo
            : (P.Minutos >= Takt * 0.85 ? Paleta.Verde : Paleta.Ambar));
    /// <summary>Cuántas personas hacen falta para que ese grupo sostenga el ritmo:
    /// el tiempo de su trabajo dividido por tu takt, hacia arriba.</summary>
    public string Personas
        => Takt > 0 ? Math.Max(1, Math.Ceiling(P.Minutos / Takt - 1e-9)).ToString("0") : "1";
}

/// <summary>
/// Tarjeta de un puesto del plan: su tiempo y su carga frente al ritmo, de un vistazo.
/// </summary>
public class PuestoTarjetaRow
{
    public BalanceoService.Puesto P { get; init; } = null!;
    public double Takt { get; init; }
    public bool EsCuello { get; init; }

    public string Titulo => P.Nombre;
    public string Etapas => string.Join(" · ", P.Etapas);
    public string Tiempo => BalanceoService.Min(P.Minutos);

    /// <summary>qué tan cargado está comparado con tu ritmo: 100% justo, más frena a tu línea.</summary>
    public double Pct => Takt > 0 ? P.Minutos / Takt * 100 : 0;

    /// <summary>para la barra: acotado a 100 porque la barra no se sale del cartel.</summary>
    public double Progreso => Math.Min(100, Pct);

    public string Carga => Takt > 0 ? Pct.ToString("0", InvComun.Cl) + " % del ritmo" : "sin ritmo";
    /// <summary>
    /// The same colour bands as CargaFg in PuestoBalRow; if one set of thresholds changes, the
    /// other should match.
    /// </summary>
    public IBrush Color
        => Takt <= 0 ? Paleta.Gris
        : P.Minutos > Takt + 1e-9 ? Paleta.Rojo
        : P.Minutos >= Takt * 0.85 ? Paleta.Verde : Paleta.Ambar;

    /// <summary>Palabra para lo que importa de un vistazo: ¿aguanta el ritmo, le sobra o frena todo?</summary>
    public string Estado
        => Takt <= 0 ? ""
        : P.Minutos > Takt + 1e-9 ? "No alcanza"
        : P.Minutos >= Takt * 0.85 ? "Bien cargado" : "Le sobra tiempo";

    /// <summary>Gente que hace falta para que este grupo no atrase la línea.</summary>
    public string Personas
        => Takt > 0 ? Math.Max(1, Math.Ceiling(P.Minutos / Takt - 1e-9)).ToString("0") : "1";
    /// <summary>
    /// Compares the formatted text, so it depends on Personas formatting exactly one person as "1".
    /// </summary>
    public string PersonasTexto
        => Personas == "1" ? "1 persona" : Personas + " personas";

    /// <summary>La etiqueta del puesto más cargado de la línea.</summary>
    public string Insignia
        => !EsCuello ? ""
        : Takt <= 0 || P.Minutos <= Takt + 1e-9 ? "EL MÁS CARGADO" : "FRENA LA LÍNEA";
    public bool TieneInsignia => EsCuello;

    /// <summary>Cada trabajo suelto, en orden, con su cronómetro.</summary>
    public List<ElementoBalRow> Elementos { get; init; } = new();
}
