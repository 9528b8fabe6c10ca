using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.CilindrosService;

namespace PrivoRix.ViewModels;

/// <summary>Fila del maestro de cilindros, con su estado ya en criollo.</summary>
public partial class CilFila : ObservableObject
{
    public required Cilindro C { get; init; }

    public string Codigo => C.Codigo;
    public string Gas => C.Gas;
    public string Estado => NombreEstado(C.Estado);
    public IBrush EstadoFg => C.Estado switch { "disponible" => Paleta.Verde, "arrendado" => Paleta.Azul, "vacio" => Paleta.Ambar, _ => Paleta.Gris };
    public string Cliente => C.Cliente;
    public string Salida => C.Salida is { } d ? d.ToString("dd-MM-yyyy") : "";
    /// <summary>Días fuera, vacía la columna cuando el cilindro no está arrendado.</summary>
    public string Dias => C.Estado == "arrendado" ? C.Dias.ToString() : "";
    /// <summary>Días fuera como número crudo, para ordenar la columna numéricamente.</summary>
    public double DiasOrden => C.Estado == "arrendado" ? C.Dias : -1;
    /// <summary>Texto del plazo según la luz del semáforo.</summary>
    public string Plazo => C.Luz switch
    {
        Luz.Roja     => $"Vencido · {C.DiasAtraso} día(s) de atraso",
        Luz.Amarilla => $"Por vencer · quedan {Math.Max(0, C.Limite - C.Dias)} día(s)",
        Luz.Verde    => $"En plazo · quedan {C.Limite - C.Dias} día(s)",
        _ => "",
    };
    public bool EsDisponible => C.Estado == "disponible";
    public bool EsArrendado => C.Estado == "arrendado";
    public bool EsVacio => C.Estado == "vacio";
    public bool EsEliminado => C.Estado == "eliminado";
    // Punto de color del semáforo en la tabla.
    public bool LuzVerde => C.Luz == Luz.Verde;
    public bool LuzAmarilla => C.Luz == Luz.Amarilla;
    public bool LuzRoja => C.Luz == Luz.Roja;
    public IBrush LuzFg => C.Luz switch { Luz.Roja => Paleta.Rojo, Luz.Amarilla => Paleta.Ambar, Luz.Verde => Paleta.Verde, _ => Brushes.Transparent };
    /// <summary>
    /// Rows with Luz.Ninguna show no dot; LuzFg is then transparent.
    /// </summary>
    public bool TieneLuz => C.Luz != Luz.Ninguna;
    [ObservableProperty] private bool _etiqueta;
}
