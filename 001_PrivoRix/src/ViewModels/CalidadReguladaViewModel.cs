/*
 * Wraps quality-service records (control plan steps, MSA studies and sheets, PPAP packages and
 * their elements) as rows with ready-made text, flags and brushes for the views. Each read-only
 * row holds one service record in an init-only property and derives its text by joining only the
 * parts that are not empty. That record must be set when the row is created, because the derived
 * properties read it directly. MSA cells and PPAP elements are observable so that edits raise
 * change notifications.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Fila del Plan de control (una característica dentro de una etapa).</summary>
public sealed class FilaPlanRow
{
    public CalidadReguladaService.FilaPlan F { get; init; } = null!;
    public bool PrimeraDelPaso { get; init; }
    /// <summary>
    /// Only the first characteristic of a step shows its number, stage and machine; later rows of
    /// the same step leave them blank so the grid reads as a group. For example, step 3 "Corte"
    /// gives "3. Corte".
    /// </summary>
    public string Paso => PrimeraDelPaso ? $"{F.Paso}. {F.Etapa}" : "";
    public string Maquina => PrimeraDelPaso ? F.Maquina : "";
    public string Caracteristica => F.Caracteristica;
    public string Clase => F.Clase;
    public bool HayClase => F.Clase.Length > 0;
    /// <summary>
    /// Any class other than "Crítica", including an empty one, gets amber; HayClase decides whether
    /// the badge is shown at all.
    /// </summary>
    public IBrush ClaseColor => F.Clase == "Crítica" ? Paleta.Rojo : Paleta.Ambar;
    public string Especificacion => F.Especificacion;
    public string Metodo => F.Metodo;
    /// <summary>
    /// The frequency is added only when there is a sample, so "5" and "cada hora" give "5 · cada
    /// hora", and an empty sample gives an empty cell.
    /// </summary>
    public string Muestra => F.Muestra.Length > 0 ? F.Muestra + " · " + F.Frecuencia : "";
    public string Reaccion => F.Reaccion;
    /// <summary>
    /// A characteristic that starts with an em dash marks a step that has no control.
    /// </summary>
    public bool SinControl => F.Caracteristica.StartsWith("—");
}

/// <summary>Celda editable de la planilla MSA (datos observados).</summary>
public partial class CeldaMsa : ObservableObject
{
    [ObservableProperty] private string _texto = "";
}

/// <summary>Fila de la planilla MSA: una corrida (operador + ensayo) y sus piezas.</summary>
public sealed class FilaMsa
{
    public string Titulo { get; init; } = "";
    public int Operador { get; init; }
    public int Ensayo { get; init; }
    public ObservableCollection<CeldaMsa> Celdas { get; } = new();
}

/// <summary>Fila del historial de estudios MSA.</summary>
public sealed class EstudioMsaRow
{
    public CalidadReguladaService.EstudioMsa E { get; init; } = null!;
    public string Titulo => (E.Caracteristica.Length > 0 ? E.Caracteristica : "Instrumento")
        + (E.Instrumento.Length > 0 ? " · " + E.Instrumento : "");
    public string Detalle => $"{E.Fecha:dd-MM-yyyy} · {E.Operadores} · {E.Piezas} piezas × {E.Repeticiones} veces";
    /// <summary>
    /// Shows at most one decimal with the InvComun.Cl culture, so 12.34 gives "%GRR 12.3 %". " ·
    /// ndc" is added only when Ndc has a value, and the text is empty when PctGrr is null.
    /// </summary>
    public string Grr => E.PctGrr is { } p
        ? "%GRR " + p.ToString("0.#", InvComun.Cl) + " %" + (E.Ndc is { } nd ? $" · ndc {nd:0}" : "") : "";
    public string Resultado => E.Resultado;
    /// <summary>
    /// Any result other than Aceptable or Condicional, including an empty one, is shown in red.
    /// </summary>
    public IBrush Color => E.Resultado switch { "Aceptable" => Paleta.Verde, "Condicional" => Paleta.Ambar, _ => Paleta.Rojo };
}

/// <summary>Fila del índice de PPAP.</summary>
public sealed class PpapRow
{
    public CalidadReguladaService.Ppap P { get; init; } = null!;
    public string Titulo => $"{P.Producto}{(P.NumeroParte.Length > 0 ? " · N° " + P.NumeroParte : "")}{(P.Revision.Length > 0 ? " rev. " + P.Revision : "")}";
    public string Detalle => $"{(P.Cliente.Length > 0 ? P.Cliente + " · " : "")}Nivel {P.Nivel} · {P.Listos} de {P.Requeridos} elementos listos";
    /// <summary>
    /// An unknown or empty state shows as in preparation.
    /// </summary>
    public string Estado => P.Estado switch
    {
        "ENVIADO" => "ENVIADO (firmado)",
        "APROBADO" => "APROBADO",
        "RECHAZADO" => "RECHAZADO",
        _ => "EN PREPARACIÓN",
    };
    public IBrush Color => P.Estado switch { "APROBADO" => Paleta.Verde, "RECHAZADO" => Paleta.Rojo, "ENVIADO" => Paleta.Azul, _ => Paleta.Ambar };
}

/// <summary>Elemento del PPAP en edición dentro de un paquete abierto.</summary>
public partial class ElementoPpapRow : ObservableObject
{
    public CalidadReguladaService.ElementoPpap E { get; init; } = null!;
    public bool Requerido { get; init; }
    public bool Editable { get; init; }
    public string Nombre => $"{E.N}. {E.Nombre}";
    public string Evidencia => E.Evidencia;
    public bool HayEvidencia => E.Evidencia.Length > 0;
    /// <summary>
    /// Elements that this PPAP level does not ask for are dimmed to half opacity.
    /// </summary>
    public double Opacidad => Requerido ? 1 : 0.5;
    public string RequeridoTxt => Requerido ? "" : "no se pide en este nivel";
    /// <summary>
    /// Listo, NoAplica and Nota are the only editable, notifying state here; the other properties
    /// are read from E and do not notify.
    /// </summary>
    [ObservableProperty] private bool _listo;
    [ObservableProperty] private bool _noAplica;
    [ObservableProperty] private string _nota = "";
}
